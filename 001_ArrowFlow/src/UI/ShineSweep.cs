/*
 * Draws a translucent white band across the control's width, inset by Radius at each side, during
 * the first SweepSec of every PeriodSec. _Process adds up elapsed time and asks for a redraw only
 * while a sweep is running, or once more to erase a band that was drawn. _Draw records in _drawn
 * whether it painted, which drives that erase. Becoming visible or hidden resets the clock and
 * switches processing on or off.
 */
using Godot;

namespace ArrowFlow.UI;

/// Soft light band that sweeps across the control once per period; idle while reduced motion is on.
internal sealed partial class ShineSweep : Control
{
    internal const double PeriodSec = 4.5;
    internal const double SweepSec = 0.9;
    private const float BandW = 64f;

    private static readonly Color Soft = new(1f, 1f, 1f, 0.1f);
    private static readonly Color Core = new(1f, 1f, 1f, 0.14f);

    private double _time;
    private bool _drawn;

    /// Sweep progress 0..1 inside the sweep window of each period, -1 outside it.
    internal static float Phase(double t)
    {
        // Modulo and division run left to right; for example t = 5.0 gives 0.5 / 0.9 ≈ 0.56, and t
        // = 1.0 gives 1.11, which returns -1.
        double p = t % PeriodSec / SweepSec;
        return p < 1d ? (float)p : -1f;
    }

    internal double Time => _time;

    internal bool BandDrawn => _drawn;

    internal float Radius { get; init; } = 20f;

    public ShineSweep()
    {
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Ready()
    {
        SetProcess(IsVisibleInTree());
    }

    public override void _Notification(int what)
    {
        if (what == NotificationVisibilityChanged)
        {
            SetProcess(IsVisibleInTree());
            // Phase(0) is 0, so each time the control is shown a sweep starts at once.
            _time = 0d;
        }
    }

    public override void _Process(double delta)
    {
        if (MotionSettings.ReducedMotion)
        {
            // One redraw lets _Draw see phase -1 and clear the band that was left on screen.
            if (_drawn) QueueRedraw();
            return;
        }
        _time += delta;
        // The `|| _drawn` part asks for one last redraw after the sweep window ends, so the final
        // band frame is erased.
        if (Phase(_time) >= 0f || _drawn) QueueRedraw();
    }

    public override void _Draw()
    {
        float phase = MotionSettings.ReducedMotion ? -1f : Phase(_time);
        _drawn = phase >= 0f;
        if (!_drawn) return;
        float left = Radius;
        float right = Size.X - Radius;
        // The center runs from BandW outside the left inset to BandW outside the right one, so the
        // band enters and leaves the edges gradually; for example, width 300 gives a center moving
        // from -44 to 344.
        float center = Mathf.Lerp(left - BandW, right + BandW, phase);
        Band(center, BandW, left, right, Soft);
        Band(center, 25.6f, left, right, Core);
    }

    private void Band(float center, float width, float left, float right, Color color)
    {
        float from = Mathf.Clamp(center - width / 2f, left, right);
        float to = Mathf.Clamp(center + width / 2f, left, right);
        // This skips slivers, including the case where clamping collapses the band onto one edge
        // and from equals to.
        if (to - from > 0.5f)
            DrawRect(new Rect2(from, 0f, to - from, Size.Y), color);
    }
}
