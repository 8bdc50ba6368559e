using System;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Pull-to-refresh: the rubber-banded drag, the held 60px gap with the rotating spinner, and the down-slide when
/// the fetch settles. A pure state machine — no Godot node, no clock of its own: every gesture, fetch, and frame
/// is fed with the time, so it is tested without a window and drawn by the screen through PullSpinner.
/// </summary>
internal sealed class PullToRefresh
{
    internal enum Phase
    {
        Idle,
        Dragging,
        Holding,
        Settling,
    }

    /// <summary>
    /// Raw pull distance, before rubber-banding, at which a release triggers a refresh.
    /// </summary>
    internal const float ThresholdPx = 70f;
    internal const float HoldGapPx = 60f;
    internal const float ResistPx = 400f;
    internal const double MinGapSec = 4;
    internal const double HoldInSec = 0.2;
    internal const double SettleSec = 0.35;
    internal const double MinHoldSec = 0.5;
    internal const double ErrorSec = 2;
    internal const double SnapSec = 0.16;
    internal const double MaxHoldSec = 12;
    internal const int Spokes = 12;

    internal Phase State { get; private set; }
    internal float Raw { get; private set; }
    internal float Offset { get; private set; }
    internal bool Eligible { get; private set; }

    /// <summary>
    /// Starting at negative infinity makes the very first pull eligible.
    /// </summary>
    private double _lastRefresh = double.NegativeInfinity;
    private double _t0;
    private double _snapAt;
    private double _spinAt;
    private double _settleAt;
    private float _anchorY;
    private float _from;
    private bool _wasArmed;
    private bool _snap;
    private bool _reduced;
    private bool _done;
    private bool _ok;
    private bool _refreshed;

    /// <summary>iOS-style resistance: d·0.5/(1 + d/400).</summary>
    internal static float Rubber(float d) => d <= 0 ? 0 : d * 0.5f / (1 + d / ResistPx);

    /// <summary>Cubic ease-out: 1 − (1−p)³.</summary>
    internal static float EaseOut(double p)
    {
        var q = 1 - Math.Clamp(p, 0.0, 1.0);
        return (float)(1 - q * q * q);
    }

    /// <summary>Past the threshold while the finger is still down.</summary>
    internal bool Armed => State == Phase.Dragging && Eligible && Raw >= ThresholdPx;

    /// <summary>Progress of the arrow ticket: zero at rest, grows with the pull, full while held and through the
    /// release after a refresh.</summary>
    internal float Progress => State switch
    {
        Phase.Idle => 0,
        Phase.Holding or Phase.Settling when _refreshed => 1,
        _ => Math.Clamp(Raw / ThresholdPx, 0f, 1f),
    };

    /// <summary>True while the row holds the gap or is releasing it — the ticket shows its spoke spinner
    /// instead of the plain retry arrow, so the rotation runs the whole way out, not just while held.</summary>
    internal bool Spinning => Armed || (_refreshed && State is Phase.Holding or Phase.Settling);

    /// <summary>The two-second error line, between the fetch failing and the release after it — no phase flag
    /// between them that could strand the text on screen.</summary>
    internal bool ErrorVisible(double now) => State == Phase.Holding && _done && !_ok && now < _settleAt;

    internal bool Active => State != Phase.Idle;

    /// <summary>Begin tracking at this y. False while a cycle is underway — the guard against a second refresh
    /// behind the first. Eligibility (the 4s gap) is the caller's question, asked at the same moment.</summary>
    internal bool Begin(double now, float y, bool reducedMotion)
    {
        if (State != Phase.Idle)
            return false;
        State = Phase.Dragging;
        _anchorY = y;
        _reduced = reducedMotion;
        Raw = 0;
        Offset = 0;
        _wasArmed = _refreshed = false;
        // Checked once per gesture. A pull that starts too soon after the last refresh can never
        // arm, however far it goes.
        Eligible = now - _lastRefresh >= MinGapSec;
        return true;
    }

    /// <summary>The drag's own samples; a reversal re-anchors so the pull restarts without a jump.</summary>
    internal void Drag(double now, float y)
    {
        if (State != Phase.Dragging)
            return;
        // Moving above the anchor drags the anchor up with it, so Raw never goes negative and a
        // later pull counts from the new top.
        if (y < _anchorY)
            _anchorY = y;
        SetRaw(now, y - _anchorY);
    }

    /// <summary>Synthetic pull progress for the test helper — stepped the way Drag steps.</summary>
    internal void Add(double now, float px)
    {
        if (State == Phase.Dragging)
            SetRaw(now, Math.Max(0, Raw + px));
    }

    private void SetRaw(double now, float raw)
    {
        Raw = raw;
        Offset = _reduced ? 0f : Rubber(raw);
        var armed = Armed;
        // The snap and spinner clock start only on the rising edge of arming. Re-crossing the
        // threshold in the same drag starts them again.
        if (armed && !_wasArmed)
        {
            _snap = true;
            _snapAt = _spinAt = now;
        }

        _wasArmed = armed;
    }

    /// <summary>Let go. Returns true only on the armed release — that one hardens and asks for the data; every
    /// other release slides back to 0.</summary>
    internal bool Release(double now)
    {
        if (State != Phase.Dragging)
            return false;
        if (Armed)
        {
            State = Phase.Holding;
            _refreshed = true;
            // The 4s gap is measured from the release that asks for data, not from when the fetch
            // finishes.
            _lastRefresh = now;
            _from = Offset;
            _t0 = now;
            _done = _ok = false;
            // Kept at infinity until FetchDone, so a hold with no verdict never settles before the
            // MaxHoldSec timeout.
            _settleAt = double.PositiveInfinity;
            if (_reduced)
                Offset = HoldGapPx;
            return true;
        }

        BeginSettle(now);
        return false;
    }

    /// <summary>The lane ended the pull without releasing (iOS did) — settle away quietly.</summary>
    internal void Cancel(double now)
    {
        if (State == Phase.Dragging)
            BeginSettle(now);
    }

    /// <summary>The screen rebuilt away under the gesture — drop back to rest without a fetch.</summary>
    internal void Reset()
    {
        State = Phase.Idle;
        Raw = Offset = 0;
        _snap = _wasArmed = _refreshed = false;
    }

    private void BeginSettle(double now)
    {
        // With reduced motion, or when the offset is about half a pixel or less, there is nothing
        // worth animating, so it drops straight to Idle.
        if (_reduced || Offset <= 0.5f)
        {
            Reset();
            return;
        }

        State = Phase.Settling;
        _from = Offset;
        _t0 = now;
    }

    /// <summary>The fetch's verdict. On success the release waits until 0.5s of hold has passed; on failure the
    /// error line shows at once and the release waits 2s.</summary>
    internal void FetchDone(double now, bool ok)
    {
        // Only the first verdict per hold counts. A late answer after the timeout has already
        // failed it is ignored.
        if (State != Phase.Holding || _done)
            return;
        _done = true;
        _ok = ok;
        // On success the release waits until MinHoldSec after the release, or happens now if that
        // time has passed. For example, a success 0.2s in settles at 0.5s.
        _settleAt = ok ? Math.Max(_t0 + MinHoldSec, now) : now + ErrorSec;
    }

    /// <summary>Advance the gap, the settle, and the hold deadline to the frame's time.</summary>
    internal void Tick(double now)
    {
        switch (State)
        {
            case Phase.Holding:
            {
                // Eases from the release offset to the 60px gap over 0.2s, then holds at 60px
                // because EaseOut clamps p to 1.
                if (!_reduced)
                    Offset = _from + (HoldGapPx - _from) * EaseOut((now - _t0) / HoldInSec);
                // A fetch that never reports is treated as failed after 12s, so the error line
                // shows and the gap releases.
                if (!_done && now - _t0 > MaxHoldSec)
                    FetchDone(now, false);
                if (_done && now >= _settleAt)
                    BeginSettle(now);
                break;
            }

            case Phase.Settling:
            {
                var p = (now - _t0) / SettleSec;
                // Slides the offset from the captured value down to 0. Reset at p ≥ 1 returns the
                // state to Idle.
                Offset = _from * (1 - EaseOut(p));
                if (p >= 1)
                    Reset();
                break;
            }
        }
    }

    /// <summary>The arming kick: a small Back overshoot sin(π·p)·0.2 over 160ms, then 1.0× steady. Consumed
    /// once — it plays at the 70px crossing, not at every frame while past it.</summary>
    internal bool ConsumeSnap()
    {
        var snap = _snap;
        _snap = false;
        return snap;
    }

    /// <summary>Current scale of that overshoot (1 outside it).</summary>
    internal float SnapScale(double now)
    {
        var p = (now - _snapAt) / SnapSec;
        // Evaluates to 1 whenever the spinner is off, so a stale snap time has no effect.
        return Spinning && p >= 0 && p < 1
            ? 1 + 0.2f * Mathf.Sin((float)(p * Math.PI))
            : 1f;
    }

    /// <summary>The lit run's head position while spinning — one spoke per step, twelve steps a second, counted
    /// from the arming moment.</summary>
    internal int SpinHead(double now) => (int)Math.Max(0, (now - _spinAt) * Spokes) % Spokes;
}

/// <summary>
/// The 24px retry ticket's spinner: twelve warm spokes, filled clockwise with the pull's progress, or lit from a
/// head with a fading tail while spinning. A pure draw helper.
/// </summary>
internal sealed partial class PullSpinner : Control
{
    private const float InnerRadius = 8f;
    private const float OuterRadius = 15f;
    private const float SpokeWidth = 3.4f;

    private static readonly Vector2[] Dirs = MakeDirs();

    internal LeagueScreen Host;

    public PullSpinner()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
    }

    private static Vector2[] MakeDirs()
    {
        var dirs = new Vector2[PullToRefresh.Spokes];
        for (var i = 0; i < dirs.Length; i++)
        {
            var a = i * Mathf.Tau / dirs.Length;
            // Angle 0 points straight up on screen, where y grows downward, and increasing i runs
            // clockwise.
            dirs[i] = new Vector2(Mathf.Sin(a), -Mathf.Cos(a));
        }

        return dirs;
    }

    /// <summary>Draw the spinner opacity map: a head below 0 lights the spokes clockwise in step with progress; a
    /// head index lights all of them, brightest at the head and fading to a quarter along the tail behind it.
    /// scale multiplies the inner/outer radii and the stroke width; alpha scales the run.</summary>
    internal static void DrawSpinner(CanvasItem ci, Vector2 center, float progress, int head, float alpha, float scale)
    {
        var warm = RouteStyle.TitleWarm;
        for (var i = 0; i < Dirs.Length; i++)
        {
            // In fill mode each spoke's opacity ramps over one twelfth of progress, so 0.5 fully
            // lights spokes 0 to 5.
            var op = head < 0
                ? Math.Clamp(progress * Dirs.Length - i, 0f, 1f)
                : 1 - 0.75f * ((head - i + Dirs.Length) % Dirs.Length) / (Dirs.Length - 1);
            if (op <= 0)
                continue;
            var dir = Dirs[i];
            ci.DrawLine(center + dir * (InnerRadius * scale), center + dir * (OuterRadius * scale),
                new Color(warm, op * alpha), SpokeWidth * scale, true);
        }
    }

    /// <summary>
    /// Drawing is delegated to the host screen, which reads the pull state. With no host nothing is
    /// drawn.
    /// </summary>
    public override void _Draw() => Host?.DrawPull(this);
}
