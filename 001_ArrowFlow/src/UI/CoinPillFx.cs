using System;
using Godot;

namespace ArrowFlow.UI;

/// <summary>Transient effects for the level-select coin pill: the backlight sweep/spin/breath/glint and the number roll.
/// Windows are mutually exclusive per 8 s cycle so nothing overlaps. All-static pure helpers; callers own the clock.</summary>
internal static class CoinPillFx
{
    internal const double CycleSec = 8.0;
    internal const double SweepSec = 0.9;
    internal const double SpinSec = 0.7;
    internal const double GlintSec = 0.5;
    internal const double BreathSec = 0.45;
    internal const double RollSec = 0.7;
    internal const float SpinMinScaleX = 0.15f;
    internal const float BreathPeak = 1.06f;
    internal const int StripSteps = 6;
    internal const int StripVertices = 2 * StripSteps + 2;

    /// <summary>
    /// Returns -1 outside [start, start+dur), so callers can test p &gt;= 0 to see whether the
    /// window is active.
    /// </summary>
    private static float Window(double t, double start, double dur)
    {
        double p = (t - start) / dur;
        return p >= 0.0 && p < 1.0 ? (float)p : -1f;
    }

    /// <summary>Progress of the sweep window at time <paramref name="t"/> (seconds) within the cycle, or -1 outside it.</summary>
    internal static float Sweep(double t) { double c = t % CycleSec; float p = Window(c, 0.5, SweepSec); return p >= 0f ? p : Window(c, 4.5, SweepSec); }

    internal static float Spin(double t) { return Window(t % CycleSec, 2.2, SpinSec); }

    internal static float Glint(double t) { double c = t % CycleSec; float p = Window(c, 3.3, GlintSec); return p >= 0f ? p : Window(c, 6.6, GlintSec); }

    internal static bool AnyActive(double t) { return Sweep(t) >= 0f || Spin(t) >= 0f || Glint(t) >= 0f; }

    /// <summary>Spin x-squash: 1 -> 0.15 -> 1 over p</summary>
    internal static float SpinScaleX(float p) { return SpinMinScaleX + (1f - SpinMinScaleX) * Mathf.Abs(Mathf.Cos(Mathf.Pi * p)); }

    /// <summary>Breath: sine envelope over an ease-out of the window, peaking at <see cref="BreathPeak"/>.</summary>
    internal static float BreathScale(float p)
    {
        // The ease-out moves the peak earlier: the sine reaches 1.06 when e=0.5, at p of about
        // 0.29.
        float e = 1f - (1f - p) * (1f - p);
        return 1f + (BreathPeak - 1f) * Mathf.Sin(Mathf.Pi * e);
    }

    /// <summary>Number roll: cubic ease-out from <paramref name="from"/> to <paramref name="to"/>, rounded to the nearest integer and clamped at both ends.</summary>
    internal static int RollValue(int from, int to, float p)
    {
        // Returns the endpoints exactly, so rounding can never stop one short of the target.
        if (p >= 1f) return to;
        if (p <= 0f) return from;
        float e = 1f - (1f - p) * (1f - p) * (1f - p);
        return from + Mathf.RoundToInt((to - from) * e);
    }

    /// <summary>Polygon vertices for the chord band x in [d0, d1] of a circle of <paramref name="radius"/> along the diagonal
    /// axis: one edge forward, then the opposite edge back. False when the clipped band is negligible.</summary>
    internal static bool StripDiskPolygon(Vector2[] buf, float radius, float d0, float d1)
    {
        // Clamping to 98% of the radius keeps the band off the rim, where the chord height drops
        // to zero.
        float a = MathF.Max(d0, -radius * 0.98f);
        float b = MathF.Min(d1, radius * 0.98f);
        if (b - a < 0.5f) return false;
        Vector2 axis = new Vector2(0.7071068f, 0.7071068f);
        Vector2 perp = new Vector2(-0.7071068f, 0.7071068f);
        // Points i and StripVertices-1-i mirror across the axis, filling the buffer as one closed
        // loop; buf needs at least StripVertices entries.
        for (int i = 0; i <= StripSteps; i++)
        {
            float x = Mathf.Lerp(a, b, (float)i / StripSteps);
            float h = Mathf.Sqrt(Mathf.Max(radius * radius - x * x, 0f));
            buf[i] = axis * x + perp * h;
            buf[StripVertices - 1 - i] = axis * x - perp * h;
        }
        return true;
    }
}
