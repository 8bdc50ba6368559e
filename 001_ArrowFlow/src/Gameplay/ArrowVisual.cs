using System;
using System.Collections.Generic;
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

    private readonly List<Vector2> _shaft = new();
    private readonly Vector2[] _head;
    private readonly Vector2[] _tail;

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
    private bool _clearWave;
    private double _exitT;
    private double _exitLengthSec;
    private float _wakeFade;        // seconds of wake fade left once the arrow is off the board
    private ExitTrailFx? _trail;
    private bool _splashed;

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

    /// <summary>Starts the slide off the board. A clear wave (the whole board leaving at once)
    /// runs at the short duration and leaves no trail.</summary>
    public void BeginExit(bool clearWave)
    {
        if (_exiting) return;
        _exiting = true;
        _clearWave = clearWave;
        _entering = false;
        _exitT = 0;
        float cells = _exitLength / _cell;
        double length = clearWave
            ? RouteStyle.ExitDurationSec
            : Mathf.Clamp(RouteStyle.ExitDurationSec * cells / 4f, RouteStyle.ExitDurationSec, RouteStyle.ExitMaxDurationSec);
        _exitLengthSec = length / ExitSpeed.CurrentMultiplier;
        _wakeFade = _effect.Wake?.FadeSec ?? 0f;
        if (_effect.Trail != null && !clearWave)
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

        if (_skin.Glow != null && !MotionSettings.ReducedMotion) redraw = true;
        if (redraw) QueueRedraw();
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

    /// <summary>Fills the shaft with the track between <paramref name="from"/> and
    /// <paramref name="to"/>, rounding each bend by the bend radius.</summary>
    private void BuildShaft(float from, float to)
    {
        _shaft.Clear();
        _shaft.Add(PointAt(from));
        float radius = Mathf.Min(RouteStyle.BendRadiusPx, _cell / 2f);
        for (int i = 1; i < _route.Length; i++)
        {
            float at = i * _cell;
            if (at <= from || at >= to) continue;
            Vector2 corner = _route[i];
            Vector2 before = PointAt(Mathf.Max(from, at - radius));
            Vector2 after = PointAt(Mathf.Min(to, at + radius));
            // A straight joint needs no rounding.
            if ((corner - before).Normalized().IsEqualApprox((after - corner).Normalized()))
            {
                _shaft.Add(corner);
                continue;
            }
            for (int k = 0; k <= 3; k++)
            {
                float t = k / 3f;
                _shaft.Add(before.Lerp(corner, t).Lerp(corner.Lerp(after, t), t));
            }
        }
        _shaft.Add(PointAt(to));
    }

    private Vector2 TangentAt(float s)
    {
        if (s >= _routeLength) return _exitDir;
        int i = Mathf.Clamp((int)(s / _cell), 0, _route.Length - 2);
        return (_route[i + 1] - _route[i]).Normalized();
    }

    // ---- Drawing ----

    public override void _Draw()
    {
        if (ExitFinished) return;
        float alpha = 1f;
        float from = 0f, to = _routeLength;
        if (_entering)
        {
            if (_enterDelay > 0) return;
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

        Vector2 shake = Vector2.Zero;
        if (_shakeLeft > 0)
        {
            float k = (float)(_shakeLeft / RouteStyle.ShakeDurationSec);
            shake = new Vector2(Mathf.Sin((float)_time * 60f) * _cell * 0.06f * k, 0f);
        }
        // A press sinks the arrow slightly about its head.
        float scale = 1f - 0.06f * _press;
        DrawSetTransform(shake, 0f, new Vector2(scale, scale));

        if (_exiting) DrawWake(from);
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
        BuildShaft(from, to);
        Color color = CurrentColor;
        float width = StrokeWidth;
        float headLen = _cell * RouteStyle.ArrowHeadLengthRatio;
        float headHalf = _cell * RouteStyle.ArrowHeadHalfWidthRatio;
        Vector2 tangent = TangentAt(to - 0.01f);
        Vector2 tip = PointAt(to);

        // Glows under the stroke: the still gold glow, the ladder's rim, a skin's neon halo.
        if (GoldStillGlow)
            DrawPolyline(_shaft.ToArray(), new Color(LadderStyle.Gold, 0.3f * alpha), width * 3.2f, true);
        if (IsLadder && !_highlighted && !_locked)
            DrawPolyline(_shaft.ToArray(), new Color(LadderStyle.For(BaseColor).Rim, alpha), width * 1.8f, true);
        if (_skin.Glow is { } glow && _stroke == null && !IsLadder && !_highlighted && !_locked)
        {
            float breath = glow.Breath(_time, MotionSettings.ReducedMotion);
            for (int i = 0; i < glow.HaloWidths.Length; i++)
                DrawPolyline(_shaft.ToArray(), new Color(color, glow.HaloAlphas[i] * alpha),
                    width * glow.HaloWidths[i] * breath, true);
        }

        // The shaft stops where the head begins, so a translucent arrow never doubles up.
        float shaftEnd = Mathf.Max(from, to - headLen * (0.5f - ArrowFormArt.ShaftReach(_form)));
        if (shaftEnd > from)
        {
            BuildShaft(from, shaftEnd);
            if (_skin.Gradient is { Length: > 1 } && !IsLadder && !_highlighted && !_locked && _stroke == null)
            {
                for (int i = 0; i + 1 < _shaft.Count; i++)
                    DrawLine(_shaft[i], _shaft[i + 1],
                        new Color(_skin.ColorAt(i / (float)Mathf.Max(1, _shaft.Count - 2)), alpha), width, true);
            }
            else
            {
                DrawPolyline(_shaft.ToArray(), new Color(color, alpha), width, true);
            }
        }

        var ink = new Color(color, alpha);
        ArrowFormArt.Head(_form, tip, tangent, headLen, headHalf, _head);
        DrawColoredPolygon(_head, ink);

        // The tail: the form's own shape, or a round cap.
        Vector2 tailAt = PointAt(from);
        Vector2 tailDir = TangentAt(from);
        if (_tail.Length > 0)
        {
            ArrowFormArt.Tail(_form, tailAt, tailDir, width, _tail);
            DrawColoredPolygon(_tail, ink);
        }
        else
        {
            DrawCircle(tailAt, width * ArrowFormArt.TailDiscRadius(_form), ink);
        }
    }

    /// <summary>The wake stays on the cells the arrow passed, behind its tail.</summary>
    private void DrawWake(float tailAt)
    {
        WakeStyle? wake = _effect.Wake;
        float alpha = WakeAlpha;
        if (wake == null || alpha <= 0f) return;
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
                    DrawRect(new Rect2(c - Vector2.One * side / 2f, Vector2.One * side), new Color(color, alpha * k));
                }
                break;
            case WakeKind.Crumbs:
                for (float s = tailAt; s >= start; s -= WakeStyle.CrumbStepCells * _cell)
                {
                    float k = 1f - (tailAt - s) / length;
                    DrawCircle(PointAt(s), width * wake.CoreWidth, new Color(color, alpha * k));
                }
                break;
            case WakeKind.Prism:
                BuildShaft(start, tailAt);
                for (int i = 0; i + 1 < _shaft.Count; i++)
                {
                    float hue = Mathf.PosMod((float)_time * WakeStyle.PrismHuePerSec + i * WakeStyle.PrismHuePerCell, 1f);
                    DrawLine(_shaft[i], _shaft[i + 1], Color.FromHsv(hue, 0.55f, 0.95f, alpha * (i + 1f) / _shaft.Count),
                        width * wake.CoreWidth, true);
                }
                break;
            default:
                BuildShaft(start, tailAt);
                Vector2[] line = _shaft.ToArray();
                if (wake.GlowAlpha > 0f)
                    DrawPolyline(line, new Color(color, wake.GlowAlpha * alpha), width * wake.GlowWidth, true);
                DrawPolyline(line, new Color(color, alpha), width * wake.CoreWidth, true);
                break;
        }
    }
}
