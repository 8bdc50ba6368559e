using System.Runtime.InteropServices;
using Godot;

namespace ArrowFlow.UI;

/// <summary>Entry-sigil coin: a constant gold sigil disk with a faint backlight breath and a highlight arc drifting once per 5.5 s.</summary>
public partial class CoinIcon : Control
{
    /// <summary>
    /// 0.25 Hz means one full backlight breath every four seconds.
    /// </summary>
    private const double GlowHz = 0.25;
    private const double GlintPeriodSec = 5.5;
    private const int CoreSteps = 8;
    private double _time;

    [StructLayout(LayoutKind.Auto)]
    private struct AlphaTint { public float alpha; }

    /// <summary>
    /// Scales the existing alpha instead of replacing it, so colours that are already translucent
    /// stay proportionally fainter.
    /// </summary>
    private static Color Tint(Color c, ref AlphaTint a) { return new Color(c, c.A * a.alpha); }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta)
    {
        // With reduced motion the clock stops and no redraw is queued, so the coin stays on its
        // last drawn frame.
        if (MotionSettings.ReducedMotion)
        {
            return;
        }

        _time += delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        DrawCoin(this, Size / 2f, 50f, _time);
    }

    /// <summary>Sigil coin centered at <paramref name="center"/> with authored diameter <paramref name="size"/> at time <paramref name="time"/> (0, a still coin, when not given). <paramref name="alpha"/> &lt; 1 modulates
    /// every colour, so no group alpha is needed behind a translucent backdrop.</summary>
    public static void DrawCoin(CanvasItem ci, Vector2 center, float size, double time = 0, float alpha = 1f)
    {
        AlphaTint A;
        A.alpha = alpha;
        float r = size * 0.46f;
        bool reduced = MotionSettings.ReducedMotion;
        // Pulse stays in 0..1; reduced motion pins it at the midpoint so the glow keeps a mid
        // brightness.
        float pulse = reduced ? 0.5f : 0.5f + 0.5f * Mathf.Sin((float)(time * Mathf.Tau * GlowHz));
        // The highlight starts at the top (-pi/2) and turns once per 5.5 s; reduced motion parks
        // it at the upper right.
        float sweep = reduced ? -Mathf.Pi * 0.25f : (float)(time / GlintPeriodSec * Mathf.Tau) - Mathf.Pi * 0.5f;
        ci.DrawCircle(center, r + size * 0.04f, Tint(RouteStyle.StarShadow, ref A));
        for (int i = 0; i < CoreSteps; i++)
        {
            // t runs 0..1 over the layers, so the last disk is 15% of r and the layers shade from
            // the bottom colour at the rim to the top colour at the centre.
            float t = (float)i / (CoreSteps - 1);
            float rr = Mathf.Lerp(r, r * 0.15f, t);
            Color layer = RouteStyle.CardGoldTop.Lerp(RouteStyle.CardGoldBottom, 1f - t);
            ci.DrawCircle(center, rr, Tint(layer, ref A));
        }
        Color backlight = RouteStyle.CardGoldTop.Lerp(RouteStyle.StarHighlight, 0.25f + 0.35f * pulse);
        ci.DrawArc(center, r * 0.62f, 0f, Mathf.Tau, 32, Tint(new Color(backlight, 0.35f + 0.25f * pulse), ref A), size * 0.05f, false);
        ci.DrawArc(center, r * 0.86f, sweep - 0.45f, sweep + 0.45f, 16, Tint(new Color(RouteStyle.StarHighlight, 0.8f), ref A), size * 0.06f, false);
    }
}
