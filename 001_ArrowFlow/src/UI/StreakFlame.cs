using Godot;

namespace ArrowFlow.UI;

/// <summary>The daily-streak flame behind the achievements button. Lit while
/// the streak is active, faded otherwise.</summary>
public partial class StreakFlame : Control
{
    // The flame rests at 50% while idle.
    internal const float IdleAlpha = 0.5f;
    private const double BreathHz = 0.6;
    private const int CoreSteps = 10;

    private bool _active;
    private double _time;

    /// <summary>
    /// Setting the same value is a no-op, so the breathing clock only restarts when the flame
    /// actually switches between lit and faded.
    /// </summary>
    public bool StreakActive
    {
        get => _active;
        set
        {
            if (_active == value)
            {
                return;
            }

            _active = value;
            _time = 0;
            QueueRedraw();
        }
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta)
    {
        // An idle or reduced-motion flame stops advancing time and requesting redraws, so it stays
        // on its last drawn frame.
        if (!StreakActive || MotionSettings.ReducedMotion)
        {
            return;
        }

        _time += delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // The flame is centred in the control at a fixed size of 50, whatever the control's size.
        DrawFlame(this, Size / 2f, 50f, StreakActive, _time);
    }

    /// <summary>Shared with the streak sheet's badge (Mockup 05). `ci` is
    /// the CanvasItem that draws (this control, or a child's `_Draw`);
    /// `center` is where the flame icon is placed; `size` is its size.</summary>
    public static void DrawFlame(CanvasItem ci, Vector2 center, float size, bool active,
        double time)
    {
        Color color = active ? RouteStyle.TitleWarm : RouteStyle.DropletEmpty;
        // Only the faded flame is made translucent, at IdleAlpha; the lit flame keeps the full
        // alpha of TitleWarm.
        if (!active)
        {
            color = new Color(color, IdleAlpha);
        }

        Icons.Draw(ci, "flame", center, size, color);
    }
}
