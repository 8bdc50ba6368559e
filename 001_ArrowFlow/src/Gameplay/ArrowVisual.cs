using System;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Gameplay;

/// <summary>
/// One arrow on the board: its route drawn as a stroke through the cell centres with rounded
/// bends, a head of the equipped form at the head cell and the form's tail. The node sits on the
/// head cell's centre. It grows in along its route when a board starts (the gold entrance for a
/// ladder arrow), dims or shakes on a press, wears the hint, locked or ladder colour, and on a
/// clear slides out along its own route and straight on through its exit, off the board, leaving
/// the equipped wake or exit trail behind it. The board drives it through <see cref="Step"/>.
/// </summary>
public partial class ArrowVisual : Node2D
{
    private readonly float _cell;
    private readonly int _gridWidth;
    private readonly int _gridHeight;
    private readonly Color? _stroke;
    private readonly ArrowEffect _effect;
    private readonly ArrowForm _form;
    private readonly RoutePalette _palette;
    private readonly ArrowSkin _skin;

    // The route in local space, tail first, then the straight run out through the exit.
    private readonly Vector2[] _route;
    private readonly float _routeLength;
    private readonly Vector2 _exitDir;
    private readonly float _exitLength;

    // The drawn stroke and the wake's line: fixed arrays refilled in place (see FillTrack).
    private readonly Vector2[] _shaft;
    private readonly Vector2[] _wakeLine;
    private readonly Vector2[] _head;
    private readonly Vector2[] _tail;
    // What the shaft, head and tail were last built for; a resting arrow keeps them.
    private float _geomFrom = float.NaN, _geomTo, _geomHeadLen, _geomHeadHalf;

    private bool _highlighted;
    private bool _locked;
    private bool _pressed;
    private float _press;          // 0 resting .. 1 fully pressed
    private double _time;

    private bool _entering;
    private double _enterDelay;
    private double _enterT;
    private double _enterLength;

    private GoldEntranceStyle _goldStyle = GoldEntranceStyle.Off;
    private bool _goldLandingPending;

    private double _shakeLeft;

    private bool _exiting;
    private double _exitT;
    private double _exitLengthSec;
    private float _wakeFade;        // seconds of wake fade left once the arrow is off the board
    private ExitTrailFx? _trail;
    private bool _splashed;
    private bool _finaleGlow;
    private ArrowWake? _wake;
    private int _wakeShapes;

    /// <summary>The ladder rim's pulse, as shares of the stroke it outlines, and its period.</summary>
    private const float LadderRimMin = 0.12f;
    private const float LadderRimMax = 0.30f;
    private const double LadderRimPeriodSec = 2.0;

    /// <summary>The finale (the clear that empties the board) takes this many times as long to leave.</summary>
    private const float FinaleSlowdown = 2f;

    /// <summary>The route this arrow draws.</summary>
    public ArrowPath Route { get; }

    /// <summary>A ladder (gold) arrow, picked when the board was made.</summary>
    public bool IsLadder { get; }

    /// <summary>Under reduced motion a ladder keeps its gold identity as a still glow.</summary>
    public bool GoldStillGlow { get; set; }

    /// <summary>True once the exit has run its course and nothing of it is left to draw.</summary>
    public bool ExitFinished { get; private set; }

    /// <summary>True while the equipped wake is drawn behind a leaving arrow.</summary>
    public bool WakeVisible => _exiting && _effect.Wake != null && WakeAlpha > 0f;

    internal ExitTrailFx? TrailFxForTest => _trail;
    internal ArrowForm FormForTest => _form;
    internal bool EnteringForTest => _entering;
    internal float ExitDurationForTest => (float)_exitLengthSec;
    internal bool FinaleGlowForTest => _finaleGlow;
    internal Vector2[] ShaftForTest => _shaft;
    /// <summary>How many shapes the last <see cref="DrawWake"/> drew.</summary>
    internal int WakeShapesForTest => _wakeShapes;
    /// <summary>The skin's halo when <see cref="DrawArrow"/> draws it under this piece.</summary>
    internal SkinGlow? GlowForTest => _stroke == null && !IsLadder && !_highlighted && !_locked ? _skin.Glow : null;
    internal float GlowBreathForTest => _skin.Glow?.Breath(_time, MotionSettings.ReducedMotion) ?? 1f;

    public ArrowVisual(ArrowPath route, float cellSize, Vector2 origin, int gridWidth, int gridHeight,
        Color? stroke = null, bool ladder = false, ArrowEffect? effect = null, ArrowForm? form = null,
        RoutePalette? palette = null)
    {
        Route = route;
        IsLadder = ladder;
        Position = origin;
        _cell = cellSize;
        _gridWidth = gridWidth;
        _gridHeight = gridHeight;
        _stroke = stroke;
        var cosmetics = Cosmetics.Instance;
        _effect = effect ?? ArrowEffect.Resolve(cosmetics?.EquippedEffectId ?? ArrowEffect.DefaultId);
        _form = form ?? ArrowForm.Resolve(cosmetics?.EquippedFormId ?? ArrowForm.DefaultId);
        _palette = palette ?? RoutePalette.Resolve(cosmetics?.EquippedPaletteId ?? RoutePalette.NoneId);
        _skin = ArrowSkin.Resolve(cosmetics?.EquippedSkinId ?? ArrowSkin.DefaultId);

        // Cells are stored head first; the stroke is drawn from the tail.
        int n = route.Cells.Count;
        _route = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            GridPos c = route.Cells[n - 1 - i];
            _route[i] = new Vector2((c.X - route.X) * cellSize, (c.Y - route.Y) * cellSize);
        }
        _routeLength = (n - 1) * cellSize;
        var (dx, dy) = route.ExitDir.ToVector();
        _exitDir = new Vector2(dx, dy);
        // Far enough that the whole route clears the board edge by the margin.
        int toEdge = dx > 0 ? gridWidth - route.X : dx < 0 ? route.X + 1 : dy > 0 ? gridHeight - route.Y : route.Y + 1;
        _exitLength = (toEdge + n + RouteStyle.ExitEdgeMarginCells) * cellSize;
        _head = new Vector2[ArrowFormArt.HeadPointCount(_form)];
        _tail = new Vector2[ArrowFormArt.TailPointCount(_form)];
        // Both ends, and four points for each rounded bend (the exit runs straight on from the head).
        int bends = 0;
        for (int i = 1; i + 1 < n; i++)
            if (IsBend(i)) bends++;
        _shaft = new Vector2[2 + 4 * bends];
        _wakeLine = new Vector2[_shaft.Length];
    }

    /// <summary>The colour the route is drawn in right now: the hint, the locked tint, the ladder's
    /// gold, or the route's own colour.</summary>
    public Color CurrentColor
    {
        get
        {
            if (_highlighted) return RouteStyle.GuidanceArrow;
            if (_locked) return RouteStyle.LockedPiece;
            if (IsLadder) return LadderStyle.For(BaseColor).Fill;
            return BaseColor;
        }
    }

    private Color BaseColor =>
        _stroke
        ?? _palette.ColorFor(Route.Id, RouteStyle.IsDark)
        ?? _skin.FixedStroke
        ?? RouteStyle.Stroke;

    private float StrokeWidth => Mathf.Max(2f, _cell * RouteStyle.PathStrokeRatio);

    // ---- State changes ----

    public void SetHighlighted(bool on)
    {
        if (_highlighted == on) return;
        _highlighted = on;
        QueueRedraw();
    }

    /// <summary>Marks a blocked, charged arrow; it keeps the tint until it leaves.</summary>
    public void MarkLocked()
    {
        _locked = true;
        QueueRedraw();
    }

    public void SetPressed(bool pressed) => _pressed = pressed;

    public void BeginShake()
    {
        if (MotionSettings.ReducedMotion) return;
        _shakeLeft = RouteStyle.ShakeDurationSec;
    }

    /// <summary>Grows the arrow in along its route after <paramref name="delay"/> seconds.</summary>
    public void BeginEnter(double delay)
    {
        _entering = true;
        _enterDelay = delay;
        _enterT = 0;
        int cells = Route.Cells.Count;
        _enterLength = Math.Clamp(RouteStyle.EnterBaseSec + RouteStyle.EnterPerCellSec * cells,
            RouteStyle.EnterMinSec, RouteStyle.EnterMaxSec);
        QueueRedraw();
    }

    /// <summary>The ladder's own entrance in <paramref name="style"/>, starting after
    /// <paramref name="delay"/>; it lands once, which <see cref="TakeGoldLanding"/> reports.</summary>
    public void BeginGoldEnter(GoldEntranceStyle style, double delay)
    {
        if (style == GoldEntranceStyle.Off)
        {
            BeginEnter(delay);
            return;
        }
        _goldStyle = style;
        _entering = true;
        _enterDelay = delay;
        _enterT = 0;
        _enterLength = style switch
        {
            GoldEntranceStyle.Teleport => RouteStyle.GoldEnterTeleportSec,
            GoldEntranceStyle.InkDraw => RouteStyle.GoldEnterInkDrawSec,
            GoldEntranceStyle.ShootingStar => RouteStyle.GoldEnterShootingStarSec,
            GoldEntranceStyle.CoinMint => RouteStyle.GoldEnterCoinMintSec,
            _ => RouteStyle.GoldEnterRailSwooshSec,
        };
        _goldLandingPending = true;
        QueueRedraw();
    }

    /// <summary>True once, on the first call after the gold entrance landed.</summary>
    public bool TakeGoldLanding()
    {
        if (!_goldLandingPending || _entering) return false;
        _goldLandingPending = false;
        return true;
    }

    /// <summary>Starts the slide off the board. A clear wave (the clear that leaves the board
    /// empty: the finale) leaves at half speed and glowing, except under reduced motion. An
    /// equipped wake gets its own <see cref="ArrowWake"/> node behind the arrow.</summary>
    public void BeginExit(bool clearWave)
    {
        if (_exiting) return;
        _exiting = true;
        _entering = false;
        _exitT = 0;
        _finaleGlow = clearWave && !MotionSettings.ReducedMotion;
        float cells = _exitLength / _cell;
        double length = Mathf.Clamp(RouteStyle.ExitDurationSec * cells / 4f, RouteStyle.ExitDurationSec, RouteStyle.ExitMaxDurationSec);
        if (_finaleGlow) length *= FinaleSlowdown;
        _exitLengthSec = length / ExitSpeed.CurrentMultiplier;
        _wakeFade = _effect.Wake?.FadeSec ?? 0f;
        if (_effect.Wake != null)
        {
            _wake = new ArrowWake(this);
            AddChild(_wake);
        }
        if (_effect.Trail != null)
        {
            _trail = new ExitTrailFx(_effect.Trail, (uint)(Route.Id * 2654435761u + 1u), _cell,
                _effect.Trail.FadeSec, MotionSettings.ReducedMotion, _exitLength, TrailStrength.CurrentNotch);
        }
        QueueRedraw();
    }

    // ---- Frame ----

    /// <summary>Advances every running animation by <paramref name="dt"/> seconds.</summary>
    public void Step(float dt)
    {
        _time += dt;
        bool redraw = false;

        float pressTarget = _pressed ? 1f : 0f;
        if (!Mathf.IsEqualApprox(_press, pressTarget))
        {
            _press = Mathf.MoveToward(_press, pressTarget, dt / (float)RouteStyle.PressDurationSec);
            redraw = true;
        }

        if (_entering)
        {
            if (_enterDelay > 0) _enterDelay -= dt;
            else _enterT += dt;
            if (_enterT >= _enterLength) _entering = false;
            redraw = true;
        }

        if (_shakeLeft > 0)
        {
            _shakeLeft = Math.Max(0, _shakeLeft - dt);
            redraw = true;
        }

        if (_exiting && !ExitFinished)
        {
            _exitT += dt;
            float travel = ExitTravel;
            if (_trail != null)
            {
                Vector2 tip = PointAt(travel + _routeLength);
                _trail.Advance(dt, travel, tip.X, tip.Y, _exitDir.X, _exitDir.Y);
                // The head crossing the board edge is the trail's moment of impact.
                if (!_splashed && travel >= _exitLength - (Route.Cells.Count + RouteStyle.ExitEdgeMarginCells) * _cell)
                {
                    _splashed = true;
                    _trail.Splash(tip.X, tip.Y, _exitDir.X, _exitDir.Y);
                }
            }
            if (_exitT >= _exitLengthSec)
            {
                _wakeFade = Math.Max(0f, _wakeFade - dt);
                bool trailDone = _trail == null || _trail.Live == 0;
                if (_wakeFade <= 0f && trailDone)
                {
                    ExitFinished = true;
                    _trail?.Release();
                }
            }
            redraw = true;
        }

        if ((_skin.Glow != null || IsLadder) && !MotionSettings.ReducedMotion) redraw = true;
        if (redraw)
        {
            QueueRedraw();
            _wake?.QueueRedraw();
        }
    }

    /// <summary>The width of a ladder's rim for a stroke <paramref name="core"/> wide: it breathes
    /// between its two shares of the core, and under reduced motion holds still mid-breath.</summary>
    public static float LadderRimWidth(float core, double timeSec, bool reducedMotion)
    {
        float mid = (LadderRimMin + LadderRimMax) / 2f;
        if (reducedMotion) return core * mid;
        float s = MathF.Sin((float)(timeSec / LadderRimPeriodSec * Math.PI * 2.0));
        return core * (mid + (LadderRimMax - LadderRimMin) / 2f * s);
    }

    /// <summary>The radius of a breadcrumb at freshness <paramref name="k"/> (1 at the tail, 0 at
    /// the wake's far end): crumbs shrink as they fall behind, except under reduced motion.</summary>
    internal float CrumbRadius(float k) =>
        StrokeWidth * (_effect.Wake?.CoreWidth ?? 0f) * (MotionSettings.ReducedMotion ? 1f : k);

    /// <summary>The Prism Thread's colour <paramref name="s"/> pixels along the track: the route's
    /// hue sliding round the wheel per cell and over time (held still under reduced motion), pale
    /// on a dark board and deeper on a light one. A ladder keeps its gold.</summary>
    internal Color PrismColorAt(float s)
    {
        if (IsLadder) return CurrentColor;
        float hue = BaseColor.H;
        if (!MotionSettings.ReducedMotion)
            hue += (float)_time * WakeStyle.PrismHuePerSec + s / _cell * WakeStyle.PrismHuePerCell;
        hue = Mathf.PosMod(hue, 1f);
        return RouteStyle.IsDark ? Color.FromHsv(hue, 0.4f, 0.95f) : Color.FromHsv(hue, 0.45f, 0.75f);
    }

    public override void _ExitTree()
    {
        // Live particles count toward the shared cap, which only knows they are gone once released.
        _trail?.Release();
    }

    /// <summary>How far the route has slid along its track: eases in, so the arrow picks up speed.</summary>
    private float ExitTravel
    {
        get
        {
            float t = _exitLengthSec > 0 ? Mathf.Clamp((float)(_exitT / _exitLengthSec), 0f, 1f) : 1f;
            return _exitLength * t * t;
        }
    }

    private float WakeAlpha
    {
        get
        {
            WakeStyle? wake = _effect.Wake;
            if (wake == null || !_exiting) return 0f;
            if (_exitT < _exitLengthSec) return wake.MaxAlpha;
            return wake.FadeSec > 0 ? wake.MaxAlpha * _wakeFade / wake.FadeSec : 0f;
        }
    }

    // ---- Track geometry ----

    /// <summary>The point <paramref name="s"/> pixels along the track: the route from its tail,
    /// then straight on through the exit.</summary>
    private Vector2 PointAt(float s)
    {
        if (s <= 0f) return _route[0];
        if (s >= _routeLength) return _route[^1] + _exitDir * (s - _routeLength);
        int i = Mathf.Min((int)(s / _cell), _route.Length - 2);
        return _route[i].Lerp(_route[i + 1], (s - i * _cell) / _cell);
    }

    /// <summary>True where the route turns at its point <paramref name="i"/>.</summary>
    private bool IsBend(int i) => !(_route[i] - _route[i - 1]).IsEqualApprox(_route[i + 1] - _route[i]);

    /// <summary>Fills <paramref name="line"/> with the track between <paramref name="from"/> and
    /// <paramref name="to"/>, rounding each bend by the bend radius. The array keeps its size: a
    /// bend outside the span folds onto the span's nearer end, so nothing is allocated per frame.</summary>
    private void FillTrack(Vector2[] line, float from, float to)
    {
        int k = 0;
        line[k++] = PointAt(from);
        float radius = Mathf.Min(RouteStyle.BendRadiusPx, _cell / 2f);
        for (int i = 1; i + 1 < _route.Length; i++)
        {
            if (!IsBend(i)) continue;
            float at = i * _cell;
            Vector2 corner = PointAt(Mathf.Clamp(at, from, to));
            Vector2 before = PointAt(Mathf.Clamp(at - radius, from, to));
            Vector2 after = PointAt(Mathf.Clamp(at + radius, from, to));
            for (int j = 0; j <= 3; j++)
            {
                float t = j / 3f;
                line[k++] = before.Lerp(corner, t).Lerp(corner.Lerp(after, t), t);
            }
        }
        line[k] = PointAt(to);
    }

    /// <summary>Builds the shaft, head and tail for the part of the track drawn now, with a head
    /// <paramref name="headLen"/> long and <paramref name="headHalf"/> half wide; the shaft stops
    /// where the form's head begins. A resting arrow keeps what it built.</summary>
    internal void UpdateGeometry(float headLen, float headHalf)
    {
        var (from, to, _) = Span();
        if (from == _geomFrom && to == _geomTo && headLen == _geomHeadLen && headHalf == _geomHeadHalf) return;
        (_geomFrom, _geomTo, _geomHeadLen, _geomHeadHalf) = (from, to, headLen, headHalf);
        FillTrack(_shaft, from, ShaftEnd(from, to, headLen));
        ArrowFormArt.Head(_form, PointAt(to), TangentAt(to - 0.01f), headLen, headHalf, _head);
        if (_tail.Length > 0)
            ArrowFormArt.Tail(_form, PointAt(from), TangentAt(from), StrokeWidth, _tail);
    }

    // The shaft stops where the head begins, so a translucent arrow never doubles up.
    private float ShaftEnd(float from, float to, float headLen) =>
        Mathf.Max(from, to - headLen * (0.5f - ArrowFormArt.ShaftReach(_form)));

    private Vector2 TangentAt(float s)
    {
        if (s >= _routeLength) return _exitDir;
        int i = Mathf.Clamp((int)(s / _cell), 0, _route.Length - 2);
        return (_route[i + 1] - _route[i]).Normalized();
    }

    // ---- Drawing ----

    /// <summary>The stretch of track drawn now and its opacity: the whole route at rest, the part
    /// grown so far while entering (nothing before the delay ends), the sliding window while leaving.</summary>
    private (float From, float To, float Alpha) Span()
    {
        float alpha = 1f;
        float from = 0f, to = _routeLength;
        if (_entering)
        {
            if (_enterDelay > 0) return (0f, 0f, 0f);
            float t = _enterLength > 0 ? Mathf.Clamp((float)(_enterT / _enterLength), 0f, 1f) : 1f;
            float eased = 1f - (1f - t) * (1f - t);
            alpha = Mathf.Clamp((float)(_enterT / RouteStyle.EnterFadeInSec), 0f, 1f);
            // The teleport and the mint pop in whole; every other entrance grows along the route.
            if (_goldStyle is GoldEntranceStyle.Teleport or GoldEntranceStyle.CoinMint)
                alpha *= eased;
            else
                to = _routeLength * eased;
        }
        if (_exiting)
        {
            float travel = ExitTravel;
            from = travel;
            to = travel + _routeLength;
            float fadeFrom = _exitLength - RouteStyle.ExitFadeTravelCells * _cell;
            if (travel > fadeFrom)
                alpha *= Mathf.Clamp(1f - (travel - fadeFrom) / (RouteStyle.ExitFadeTravelCells * _cell), 0f, 1f);
        }
        return (from, to, alpha);
    }

    public override void _Draw()
    {
        if (ExitFinished) return;
        var (from, to, alpha) = Span();

        Vector2 shake = Vector2.Zero;
        if (_shakeLeft > 0)
        {
            float k = (float)(_shakeLeft / RouteStyle.ShakeDurationSec);
            shake = new Vector2(Mathf.Sin((float)_time * 60f) * _cell * 0.06f * k, 0f);
        }
        // A press sinks the arrow slightly about its head.
        float scale = 1f - 0.06f * _press;
        DrawSetTransform(shake, 0f, new Vector2(scale, scale));

        if (alpha > 0f && to > from) DrawArrow(from, to, alpha);
        if (_trail != null)
        {
            var (main, accent) = ExitTrailPainter.Tints(_trail.Style, BaseColor, RouteStyle.IsDark);
            ExitTrailPainter.Draw(this, _trail, main, accent, _cell);
        }
        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    private void DrawArrow(float from, float to, float alpha)
    {
        float headLen = _cell * RouteStyle.ArrowHeadLengthRatio;
        UpdateGeometry(headLen, _cell * RouteStyle.ArrowHeadHalfWidthRatio);
        Color color = CurrentColor;
        float width = StrokeWidth;

        if (ShaftEnd(from, to, headLen) > from)
        {
            // Glows under the stroke: the still gold glow, the finale's glow, the ladder's rim, a
            // skin's neon halo.
            if (GoldStillGlow)
                DrawPolyline(_shaft, new Color(LadderStyle.Gold, 0.3f * alpha), width * 3.2f, true);
            if (_finaleGlow)
                DrawPolyline(_shaft, new Color(color, 0.3f * alpha), width * 3.2f, true);
            if (IsLadder && !_highlighted && !_locked)
                DrawPolyline(_shaft, new Color(LadderStyle.For(BaseColor).Rim, alpha),
                    width + 2f * LadderRimWidth(width, _time, MotionSettings.ReducedMotion), true);
            if (_skin.Glow is { } glow && _stroke == null && !IsLadder && !_highlighted && !_locked)
            {
                float breath = glow.Breath(_time, MotionSettings.ReducedMotion);
                for (int i = 0; i < glow.HaloWidths.Length; i++)
                    DrawPolyline(_shaft, new Color(color, glow.HaloAlphas[i] * alpha),
                        width * glow.HaloWidths[i] * breath, true);
            }

            if (_skin.Gradient is { Length: > 1 } && !IsLadder && !_highlighted && !_locked && _stroke == null)
            {
                for (int i = 0; i + 1 < _shaft.Length; i++)
                    DrawLine(_shaft[i], _shaft[i + 1],
                        new Color(_skin.ColorAt(i / (float)Mathf.Max(1, _shaft.Length - 2)), alpha), width, true);
            }
            else
            {
                DrawPolyline(_shaft, new Color(color, alpha), width, true);
            }
        }

        var ink = new Color(color, alpha);
        DrawColoredPolygon(_head, ink);

        // The tail: the form's own shape, or a round cap.
        if (_tail.Length > 0)
            DrawColoredPolygon(_tail, ink);
        else
            DrawCircle(PointAt(from), width * ArrowFormArt.TailDiscRadius(_form), ink);
    }

    /// <summary>A lantern tile's brightness at freshness <paramref name="k"/>: it glows up over
    /// the first share of its life, then goes dark; under reduced motion it only fades.</summary>
    private static float LanternGlow(float k) =>
        MotionSettings.ReducedMotion ? k : k * Mathf.Min(1f, (1f - k) / LanternRiseShare);

    private const float LanternRiseShare = 0.25f;

    /// <summary>Draws the wake onto <paramref name="ci"/> (the piece's <see cref="ArrowWake"/>): it
    /// stays on the cells the arrow passed, behind its tail.</summary>
    internal void DrawWake(CanvasItem ci)
    {
        _wakeShapes = 0;
        WakeStyle? wake = _effect.Wake;
        float alpha = WakeAlpha;
        if (wake == null || alpha <= 0f) return;
        float tailAt = ExitTravel;
        float length = wake.Cells * _cell * ExitSpeed.WakeLengthScale(ExitSpeed.CurrentMultiplier);
        float start = Mathf.Max(0f, tailAt - length);
        if (tailAt <= start) return;
        Color color = BaseColor;
        float width = StrokeWidth;
        switch (wake.Kind)
        {
            case WakeKind.Tiles:
                for (float s = Mathf.Ceil(start / _cell) * _cell; s <= tailAt; s += _cell)
                {
                    float k = 1f - (tailAt - s) / length;
                    Vector2 c = PointAt(s);
                    float side = _cell * wake.CoreWidth;
                    ci.DrawRect(new Rect2(c - Vector2.One * side / 2f, Vector2.One * side), new Color(color, alpha * LanternGlow(k)));
                    _wakeShapes++;
                }
                break;
            case WakeKind.Crumbs:
                for (float s = tailAt; s >= start; s -= WakeStyle.CrumbStepCells * _cell)
                {
                    float k = 1f - (tailAt - s) / length;
                    ci.DrawCircle(PointAt(s), CrumbRadius(k), new Color(color, alpha * k));
                    _wakeShapes++;
                }
                break;
            case WakeKind.Prism:
                // Stamped per cell, each cell in its own hue.
                for (int cell = (int)(start / _cell); cell <= (int)(tailAt / _cell); cell++)
                {
                    float a = Mathf.Max(start, cell * _cell), b = Mathf.Min(tailAt, (cell + 1) * _cell);
                    if (b <= a) continue;
                    float k = 1f - (tailAt - a) / length;
                    ci.DrawLine(PointAt(a), PointAt(b), new Color(PrismColorAt(a), alpha * k), width * wake.CoreWidth, true);
                    _wakeShapes++;
                }
                break;
            default:
                FillTrack(_wakeLine, start, tailAt);
                if (wake.GlowAlpha > 0f)
                {
                    ci.DrawPolyline(_wakeLine, new Color(color, wake.GlowAlpha * alpha), width * wake.GlowWidth, true);
                    _wakeShapes++;
                }
                ci.DrawPolyline(_wakeLine, new Color(color, alpha), width * wake.CoreWidth, true);
                _wakeShapes++;
                break;
        }
    }
}
