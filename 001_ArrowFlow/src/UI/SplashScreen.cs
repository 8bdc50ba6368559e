using System;
using System.Collections.Generic;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>The "drawn logo" boot splash: one continuous line DRAWS ITSELF along one continuous
/// path; as the tip goes it dawns into the home route (the stroke dissolving into that line's
/// dots + orange head), then the <c>arrowVON</c> wordmark drops letter by letter; a soft chime
/// at ~2.95 s and it fades out to home — no logo, no CTA, no buttons 2K8 §4.4. Reduced motion
/// plays the word as a brief fade and no chime. Code-drawn, no art. Any deliberate input skips
/// and fades early; otherwise it fades from 3.4 s to 4 s 2K8 §4.7.</summary>
public partial class SplashScreen : Control
{
    /// <summary>
    /// The near-black ink used for the boot splash.
    /// </summary>
    private static readonly Color BootInk = new("#0D0D0D");

    private const string Word = "arrowVON";
    private static int WordSize => UiType.Hero;   // same size as the home logo
    private const float WordRisePx = 14f;

    // Timeline (s) — 2K8 máster, 2K13: stroke draw → snap-dissolve into the dots → dawn →
    // the arrowVON wordmark drops letter by letter → chime. No logo, no CTA, no outline
    // stroke, no "swipe" indicator (redundant with the straight start).
    private const double TraceStartSec = 0.30;          // 2K13 §6: draw starts just after any motion
    private const double TraceDurationSec = 1.20;       // the stroke draws along its path
    private const double StrokeDissolveStartSec = 1.35; // it snap-dissolves as the line's dots take over
    private const double StrokeDissolveSec = 0.45;
    private const double DawnStartSec = 1.60;           // the boot white dawns into the home route
    private const double DawnDurationSec = 1.20;
    private const double WordStartSec = 2.00;            // the bottom arrowVON drops letter by letter
    private const double WordStaggerSec = 0.06;
    private const double WordLetterSec = 0.45;
    private const double ReducedWordStartSec = 0.40;     // reduced motion: a brief word fade
    private const double ReducedWordDurSec = 0.80;
    private const double ChimeAtSec = 2.95;              // the sweep lands mid-word
    private const double FadeStartSec = 3.40;            // 0.6 s out after the word settles
    private const double AutoSwitchSec = 4.00;           // hard switch 2K8 §4.1; skip → 0.3 fade
    private const double SkipFadeSec = 0.30;
    private const float StrokeFadeInSec = 0.15f;

    // The path — one continuous guide route: from the start →R→ corner 1 ↓ corner 2 →R→ out
    // toward the exit, a clean fillet at every corner, the home route's own language.
    private static readonly Vector2 RouteStart = new(110f, 480f);
    private static readonly Vector2 RouteCorner1 = new(380f, 480f);
    private static readonly Vector2 RouteCorner2 = new(380f, 580f);
    private const float RouteExitX = 820f;
    private const float FilletRadiusPx = 20f;            // each corner's rounding along its legs

    // The visible line (2K3 §12 anatomy): crimson core + trail dots + orange head.
    private const float StrokeWidthPx = 11f;
    private const float DotSpacingPx = 30f;
    private const float DotRadiusPx = 4.5f;
    private const float DotFadeBehindFrontPx = 40f;     // trail dot alpha over this arc back of the front
    private const float DotStartArcPx = 34f;            // path length-1 home-route start inset
    private const float DotEdgeMarginPx = 20f;          // route-1 start/goal edge margins
    private const float HeadLengthPx = 30f;
    private const float HeadHalfWidthPx = 15f;

    private readonly bool _reduced = MotionSettings.ReducedMotion;

    private Vector2[] _path = Array.Empty<Vector2>();
    private float[] _cum = Array.Empty<float>();
    private float _pathLength;
    private readonly List<float> _dotArcs = new();            // dot arc positions, fixed after path build
    private readonly List<Vector2> _dotPos = new();           // their positions — cached once the path
                                                              //   is fixed, so the per-frame trail pass
                                                              //   never re-walks the path.
    private float _wordWidth;
    private float[] _charX = Array.Empty<float>();            // per-letter offsets (measured model)
    private double _wordStart = WordStartSec;
    private double _wordStagger = WordStaggerSec;
    private double _wordDur = WordLetterSec;

    private double _elapsed;
    private bool _skipped;
    private bool _fadeStarted;
    private double _fadeStart;
    /// <summary>
    /// The auto fade length is 4.0 − 3.4 = 0.6 s. Skip() changes it to 0.3 s.
    /// </summary>
    private double _fadeDuration = AutoSwitchSec - FadeStartSec;
    private double _fadeAlpha = 1.0;
    private bool _chimePlayed;
    private bool _finished;

    // ── Test hooks ──────────────────────────────────────────────────────────
    internal (bool Skipped, bool FadeStarted, double FadeStart, double FadeDuration, double FadeAlpha) SkipState
        => (_skipped, _fadeStarted, _fadeStart, _fadeDuration, _fadeAlpha);

    public override void _Ready()
    {
        if (_reduced)
        {
            _wordStart = ReducedWordStartSec;
            // With zero stagger, every letter starts at 0.4 s and settles at 1.2 s, so the word
            // fades in as one piece.
            _wordStagger = 0.0;
            _wordDur = ReducedWordDurSec;
        }

        // BuildDots reads _path and _cum, so BuildPath must run first.
        BuildPath();
        BuildWordLayout();
        BuildDots();
    }

    public override void _Process(double delta)
    {
        // The _finished flag makes sure TransitionTo is called only once, even if frames keep
        // coming before the scene changes.
        if (_finished)
        {
            return;
        }

        _elapsed += delta;
        var t = CurrentT;

        // The chime at the sweep landing (mid-draw; reduced motion plays none — 2K11 §3.5).
        if (!_chimePlayed && !_skipped && !_reduced && t >= ChimeAtSec)
        {
            _chimePlayed = true;
            AudioManager.Instance?.Play("chime", 0.5f);
        }

        // The fade-out starts at 3.4 s (2K8 §4.6: 0.6 s).
        if (!_fadeStarted && !_skipped && _elapsed >= FadeStartSec)
        {
            _fadeStarted = true;
            _fadeStart = FadeStartSec;
            _fadeDuration = AutoSwitchSec - FadeStartSec;
            _fadeAlpha = 1.0;
        }

        if (_fadeStarted && ContentAlpha() <= 0.0)
        {
            _finished = true;
            SceneTransition.Instance.TransitionTo("res://src/Gameplay/HomeScreen.tscn");
            return;
        }

        QueueRedraw();
    }

    // — Skip: any touch / left double-click / key / gamepad from the first frame → fade into
    // home (0.3 s, 2K3 §12). Reduced motion has no draw to fill: the pre-word sits still and
    // holds long, so ANY deliberate input must end it 2K13 §6.
    public override void _UnhandledInput(InputEvent @event)
    {
        // Echo key events are ignored, so a held key counts only once. The mouse skips only on a
        // left double-click. Touch and gamepad skip on any press.
        if ((@event is InputEventMouseButton { Pressed: true, DoubleClick: true, ButtonIndex: MouseButton.Left })
            || (@event is InputEventScreenTouch { Pressed: true })
            || (@event is InputEventKey { Pressed: true, Echo: false })
            || (@event is InputEventJoypadButton { Pressed: true }))
        {
            if (!_skipped && !_finished)
            {
                Skip();
            }
        }
    }

    private void Skip()
    {
        // Lock the currently composed alpha ONCE, then fade from that value to zero — so a
        // second Skip during the 0.3 s fade doesn't snap to ~0.
        _fadeAlpha = _fadeStarted ? _fadeAlpha * (1.0 - FadeProgress(_elapsed, _fadeStart, _fadeDuration)) : 1.0;
        // The _skipped flag also stops the chime and the auto fade from starting later, and
        // freezes CurrentT at FadeStartSec.
        _skipped = true;
        _fadeStart = _elapsed;
        _fadeDuration = SkipFadeSec;
        _fadeStarted = true;
    }

    /// <summary>
    /// The timeline stops at FadeStartSec. During any fade the picture is the settled final frame,
    /// and only its alpha changes. A skip jumps straight to that frame, so the stroke, dots and
    /// word are already complete.
    /// </summary>
    private double CurrentT => _skipped ? FadeStartSec : Math.Min(_elapsed, FadeStartSec);

    private double ContentAlpha()
    {
        if (!_fadeStarted)
        {
            return 1.0;
        }

        // The alpha runs from the locked _fadeAlpha down to zero as progress goes 0 → 1. With the
        // auto fade, that is 1.0 at 3.4 s, 0.5 at 3.7 s and 0 at 4.0 s.
        return _fadeAlpha * (1.0 - FadeProgress(_elapsed, _fadeStart, _fadeDuration));
    }

    private static double FadeProgress(double now, double start, double duration)
        => Math.Clamp((now - start) / duration, 0.0, 1.0);

    // ── Animations by phase arithmetic — skip / pause / relaunch compose naturally ──────────

    private float DawnP(double t) => EaseInOutSine(Mathf.Clamp((float)((t - DawnStartSec) / DawnDurationSec), 0f, 1f));

    private float FrontLength(double t)
        => EaseInOutSine(Mathf.Clamp((float)((t - TraceStartSec) / TraceDurationSec), 0f, 1f)) * _pathLength;

    private float StrokeAlpha(double t)
    {
        var fadeIn = Mathf.Clamp((float)((t - TraceStartSec) / StrokeFadeInSec), 0f, 1f);
        // The stroke fades in from 0.30 s to 0.45 s. It dissolves from 1.35 s to 1.80 s, before
        // the trace has ended at 1.50 s plus easing.
        var dissolve = Mathf.Clamp((float)((t - StrokeDissolveStartSec) / StrokeDissolveSec), 0f, 1f);
        return fadeIn * (1f - dissolve);
    }

    private static float EaseOutCubic(float p) => 1f - MathF.Pow(1f - p, 3f);
    private static float EaseInOutSine(float p) => 0.5f - 0.5f * MathF.Cos(MathF.PI * p);

    // ── Geometry helpers ────────────────────────────────────────────────────

    private void BuildPath()
    {
        const float r = FilletRadiusPx;                  // rounded corners ↔ the home route's language
        var points = new List<Vector2> { RouteStart };

        void Straight(Vector2 from, Vector2 to, int steps)
        {
            for (var n = 1; n <= steps; n++)
            {
                points.Add(from.Lerp(to, (float)n / steps));
            }
        }

        void Fillet(Vector2 corner, Vector2 inDir, Vector2 outDir, int steps)
        {
            var p1 = corner - inDir * r;
            var p2 = corner + outDir * r;
            for (var n = 1; n <= steps; n++)
            {
                var s = (float)n / steps;
                // This is a quadratic Bézier from p1 to p2 with the corner as its control point.
                // The curve runs tangent to both legs, each cut back by r. As with Straight, each
                // call adds only its end points, never the start, so no point is duplicated.
                points.Add(p1.Lerp(corner, s).Lerp(corner.Lerp(p2, s), s));   // quadratic corner
            }
        }

        // Each leg stops r short of the corner, where the fillet begins. The points before it run
        // 110 → 360 on the first leg, 500 → 560 going down, and 400 → 820 on the exit.
        Straight(RouteStart, RouteCorner1 - new Vector2(r, 0f), 10);
        Fillet(RouteCorner1, Vector2.Right, Vector2.Down, 10);
        Straight(RouteCorner1 + new Vector2(0f, r), RouteCorner2 - new Vector2(0f, r), 6);
        Fillet(RouteCorner2, Vector2.Down, Vector2.Right, 10);
        // The exit leg runs straight right toward the home route's exit.
        Straight(RouteCorner2 + new Vector2(r, 0f), new Vector2(RouteExitX, RouteCorner2.Y), 16);

        _path = points.ToArray();
        _cum = new float[_path.Length];
        var len = 0f;
        // _cum[i] is the arc length up to _path[i], with _cum[0] = 0. PointAt and
        // VisiblePathPoints both depend on it rising steadily.
        for (var i = 1; i < _path.Length; i++)
        {
            len += _path[i].DistanceTo(_path[i - 1]);
            _cum[i] = len;
        }

        _pathLength = len;
    }

    private void PointAt(float arc, out Vector2 point, out Vector2 dir)
    {
        // Arcs beyond either end are clamped, so the head stops at the exit.
        arc = Mathf.Clamp(arc, 0f, _pathLength);
        point = _path[0];
        dir = Vector2.Right;
        for (var i = 1; i < _path.Length; i++)
        {
            if (_cum[i] >= arc)
            {
                var segLen = _cum[i] - _cum[i - 1];
                // A zero-length segment would divide by zero, so it uses f = 0 and falls back to
                // the Right direction.
                var f = segLen <= 0.001f ? 0f : (arc - _cum[i - 1]) / segLen;
                point = _path[i - 1].Lerp(_path[i], f);
                dir = (_path[i] - _path[i - 1]).Normalized();
                if (dir == Vector2.Zero)
                {
                    dir = Vector2.Right;
                }

                return;
            }
        }

        // This point is reached only when rounding leaves arc above the last _cum. The point stays
        // _path[0] while dir comes from the final segment.
        var last = _path[^1];
        dir = (last - _path[^2]).Normalized();
        if (dir == Vector2.Zero)
        {
            dir = Vector2.Right;
        }
    }

    private Vector2[] VisiblePathPoints(float front)
    {
        var points = new List<Vector2> { _path[0] };
        for (var i = 1; i < _path.Length; i++)
        {
            if (_cum[i] <= front)
            {
                points.Add(_path[i]);
                continue;
            }

            var segLen = _cum[i] - _cum[i - 1];
            var f = segLen <= 0.001f ? 0f : (front - _cum[i - 1]) / segLen;
            // When f = 0, the front sits exactly on _path[i−1], which is already in the list, so
            // it is not added again.
            if (f > 0f)
            {
                points.Add(_path[i - 1].Lerp(_path[i], f));
            }

            break;
        }

        return points.ToArray();
    }

    private void BuildWordLayout()
    {
        _wordWidth = Wordmark.Width;
        _charX = Wordmark.LetterOffsets(Word, UiType.ExtraBold, WordSize);
    }

    private void BuildDots()
    {
        // The trail dots cover only the splash's own length (lead-in + route 1), 2K3 §12;
        // past route 1's dots the stroke dissolves into the home system's dots.
        const float route1End = 700f;
        var trailEnd = _pathLength;
        for (var i = 1; i < _path.Length; i++)
        {
            if (_path[i].X > route1End)
            {
                // The trail ends at the last path point with X ≤ 700. Dots are then placed every
                // 30 px from arc 34 up to that point.
                trailEnd = _cum[i - 1];
                break;
            }
        }

        for (var arc = DotStartArcPx; arc < trailEnd; arc += DotSpacingPx)
        {
            PointAt(arc, out var pt, out _);
            _dotArcs.Add(arc);
            _dotPos.Add(pt);
        }
    }

    // ── Drawing ─────────────────────────────────────────────────────────────

    public override void _Draw()
    {
        var t = CurrentT;
        var dawn = DawnP(t);
        var master = (float)ContentAlpha();

        // Paper dominates: the boot white dawns into the home ground (2K3 §12).
        DrawRect(new Rect2(0f, 0f, 1280f, 1200f), BootInk.Lerp(RouteStyle.Background, dawn));

        var front = FrontLength(t);
        DrawTrailDots(front, master);

        var strokeAlpha = StrokeAlpha(t) * master;
        // Near-zero alphas are skipped so no invisible line segments are drawn.
        if (strokeAlpha > 0.003f)
        {
            var visible = VisiblePathPoints(front);
            for (var i = 1; i < visible.Length; i++)
            {
                DrawLine(visible[i - 1], visible[i], new Color(RouteStyle.LockedPiece, strokeAlpha), StrokeWidthPx, true);
            }
        }

        // The head shares the dawn alpha, so it fades in with the dawn rather than with the
        // stroke.
        DrawArrowHead(front, dawn * master);
        DrawWordmark(t, dawn);
    }

    private void DrawTrailDots(float front, float master)
    {
        if (master <= 0.003f)
        {
            return;
        }

        for (var i = 0; i < _dotArcs.Count; i++)
        {
            // A dot appears once the front passes it and is fully visible 40 px later. The first
            // dot, at arc 34, reaches full alpha when the front is at 74.
            var fade = Mathf.Clamp((front - _dotArcs[i]) / DotFadeBehindFrontPx, 0f, 1f) * master;
            if (fade <= 0.003f)
            {
                continue;
            }

            DrawCircle(_dotPos[i], DotRadiusPx, new Color(RouteStyle.TrailDot, fade), true, -1f, true);
        }
    }

    private void DrawArrowHead(float arc, float alpha)
    {
        PointAt(arc, out var pt, out var dir);
        var nose = pt + dir * HeadLengthPx;
        // Turning dir by 90° gives the base width. The base is centred on the front, and the nose
        // points 30 px ahead of it.
        var perp = new Vector2(-dir.Y, dir.X);
        var a = pt + perp * HeadHalfWidthPx;
        var b = pt - perp * HeadHalfWidthPx;
        DrawColoredPolygon(new[] { nose, a, b }, new Color(RouteStyle.AccentOrange, alpha));
    }

    private void DrawWordmark(double t, float dawn)
    {
        // The CTA title colour while the stroke leads, dawning to the home wordmark's warm title colour.
        var wordColor = RouteStyle.CtaTitle.Lerp(RouteStyle.TitleWarm, dawn);
        var originX = (base.Size.X - _wordWidth) / 2f;
        var settled = true;
        // The loop stops at the first letter that has not settled. The last letter settles at 2.00
        // + 7 × 0.06 + 0.45 = 2.87 s.
        for (var i = 0; i < Word.Length && settled; i++)
        {
            settled = (t - (_wordStart + (i * _wordStagger))) / _wordDur >= 1.0;
        }

        // Once fully composed, the fixed home wordmark takes over.
        if (settled)
        {
            // While the word is settled, this is called again on every redraw, and the per-letter
            // drawing is skipped.
            SceneTransition.Instance.ShowFixedWordmark();
            return;
        }

        for (var i = 0; i < Word.Length; i++)
        {
            var p = Mathf.Clamp((float)((t - (_wordStart + (i * _wordStagger))) / _wordDur), 0f, 1f);
            if (p <= 0f)
            {
                continue;
            }

            var e = EaseOutCubic(p);
            if (e <= 0.003f)
            {
                continue;
            }

            // Each letter falls 14 px into place and fades in with the same eased value.
            var rise = WordRisePx * (1f - e);
            DrawString(UiType.ExtraBold, new Vector2(originX + _charX[i], Wordmark.BaselineY + rise),
                Word[i].ToString(), HorizontalAlignment.Left, -1, WordSize, new Color(wordColor, e));
        }
    }
}
