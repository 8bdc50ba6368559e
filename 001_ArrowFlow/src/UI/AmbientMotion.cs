using System;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Ambient motion: the seconds-scale idle loops. These are a gentle sway, a slow float, a
/// breathe, a glow loop, a periodic light glint across a disc, and sparse twinkles. Every
/// function is driven by a caller-supplied time and a per-element seed. Under reduced motion
/// each returns exact stillness (no alternate movement).
/// </summary>
public static class AmbientMotion
{
    /// <summary>Sway ceiling in radians (2°).</summary>
    public const float SwayMaxRad = 2f * Mathf.Pi / 180f;
    /// <summary>Float ceiling in project px (callers scale by displayScale).</summary>
    public const float FloatMaxPx = 2f;
    /// <summary>Breathe ceiling as a scale deviation (±3%).</summary>
    public const float BreatheMax = 0.03f;
    /// <summary>Glow breathe gain applied to the breathe value (±24% around 1.0 at BreatheMax).</summary>
    public const float GlowGain = 8f;
    /// <summary>Glint inter-arrival window, seconds.</summary>
    public const float GlintMinPeriod = 5f;
    public const float GlintMaxPeriod = 8f;
    /// <summary>How long one glint takes to travel the full width once, seconds.</summary>
    public const float GlintSweepSec = 1.1f;
    /// <summary>Twinkle inter-spawn window, seconds.</summary>
    public const float TwinkleMinPeriod = 4f;
    public const float TwinkleMaxPeriod = 6f;
    /// <summary>Lifetime of one twinkle, seconds (sine-squared fade in and out).</summary>
    public const float TwinkleLifeSec = 0.6f;

    // -------------------------------------------------------------------- timing
    private const float SwayBaseSec = 3.6f;
    private const float FloatBaseSec = 3.4f;
    private const float BreatheBaseSec = 4.2f;
    /// <summary>
    /// Example: a 3.6 s sway base gives a period anywhere from 3.24 s to 3.96 s.
    /// </summary>
    private const float PeriodJitter = 0.1f;        // per-element loop period ±10%

    // Hash salts keeping each purpose's draws independent
    private const int SaltPeriod = 2;
    private const int SaltGlint = 3;
    private const int SaltTwinkle = 5;
    private const int SaltTwinklePhase = 6;
    private const int SaltTwinkleSpot = 7;

    /// <summary>Deterministic 24-bit unit draw in [0,1) off an id seed (int32 overflow wraps).</summary>
    private static float Unit(int seed, int salt)
    {
        // The multiplies wrap in int32, and the shifts go through uint so they are logical and
        // pull in no sign bits.
        int h = seed * unchecked((int)0x9E3779B1) + salt * unchecked((int)0x85EBCA6B);
        h = (h ^ ((int)((uint)h >> 15))) * unchecked((int)0x2C1B3C6D);
        h = (h ^ ((int)((uint)h >> 12))) * unchecked((int)0x297A2D39);
        h = h ^ ((int)((uint)h >> 15));
        // Keeping the low 24 bits and dividing by 2^24 gives a value in [0,1), since 2^24 is the
        // most a float holds exactly.
        return ((int)((uint)h & 0xFFFFFF)) / 16777216f;   // [0,1)
    }

    /// <summary>A stable per-element phase in [0,1) (golden-ratio).</summary>
    public static float Phase(int seed)
        => (float)(seed * 0.6180339887498949 - Math.Floor(seed * 0.6180339887498949));

    /// <summary>The phase-shifted loop clock, 0..1 — each element's own period with ±10% jitter<br/>
    /// off its seed. Elements loop independently, so the field of motifs never breathes in unison.</summary>
    private static float Cycle(double t, float baseSec, int seed)
    {
        // Unit*2-1 lies in [-1,1), so the period lies in base*[0.9, 1.1).
        double period = baseSec * (1.0 + (Unit(seed, SaltPeriod) * 2f - 1f) * PeriodJitter);
        // The phase offset lets elements with the same period start at different points of the
        // loop.
        double x = t / period + Phase(seed);
        return (float)(x - Math.Floor(x));
    }

    /// <summary>One-axis sine sway in ±SwayMaxRad (the call site applies the angle to its art).</summary>
    public static float Sway(double t, int seed, float amount = 1f)
        => MotionSettings.ReducedMotion
            ? 0f : Mathf.Sin(Cycle(t, SwayBaseSec, seed) * Mathf.Tau) * SwayMaxRad * amount;

    /// <summary>One-axis sine float offset in ±FloatMaxPx project px (callers scale by displayScale).</summary>
    public static float Float(double t, int seed, float amount = 1f)
        => MotionSettings.ReducedMotion
            ? 0f : Mathf.Sin(Cycle(t, FloatBaseSec, seed) * Mathf.Tau) * FloatMaxPx * amount;

    /// <summary>The shared breathe value in ±BreatheMax (pixel-art sprites scale it by their own range).</summary>
    public static float Breathe(double t, int seed, float amount = 1f)
        => MotionSettings.ReducedMotion
            ? 0f : Mathf.Sin(Cycle(t, BreatheBaseSec, seed) * Mathf.Tau) * BreatheMax * amount;

    /// <summary>
    /// The breathe GLOW loop: a modulation factor around 1.0 sharing the breathe's cycle clock,
    /// so the glow is one multiply wherever the group is modulated anyway.
    /// </summary>
    public static float BreatheGlow(double t, int seed, float amount = 1f)
        => 1f + Breathe(t, seed, amount) * GlowGain;

    /// <summary>
    /// Periodic light glint: 0 outside a glint's short sweep window, else its 0..1 intensity
    /// (sine-squared ease) with pos ∈[0..1] sweeping the element's width — callers clip the
    /// drawing to the shape.
    /// </summary>
    public static float Glint(double t, int seed, out float pos, float amount = 1f,
        float minPeriod = GlintMinPeriod, float maxPeriod = GlintMaxPeriod)
    {
        pos = 0f;
        if (MotionSettings.ReducedMotion)
            return 0f;
        // Example: with draw 0.5 the period is 6.5 s, and the glint shows for the first 1.1 s of
        // each period.
        float period = minPeriod + (maxPeriod - minPeriod) * Unit(seed, SaltGlint);
        double x = t / period + Phase(seed);
        float offset = (float)(x - Math.Floor(x)) * period;
        if (offset >= GlintSweepSec)
            return 0f;
        pos = offset / GlintSweepSec;
        // Sine squared is 0 at both ends of the sweep, so the glint fades in and out without a
        // jump.
        float e = Mathf.Sin(pos * Mathf.Pi);
        return e * e * amount;
    }

    // reused band vertices (single-threaded draw callback)
    private static readonly Vector2[] Band = new Vector2[4];

    /// <summary>
    /// The shared glint DRAW: a chord-clipped sheen sweeping diagonally across the disc now and
    /// then. <paramref name="color"/> and <paramref name="peakAlpha"/> are the caller's call. The
    /// band stays inside 97% of the radius, off the disc's outer stroke. Per-frame calls gate by
    /// motion internally.
    /// </summary>
    public static void DrawDiscGlint(CanvasItem ci, Vector2 center, float radius,
        double t, int seed, float amount, Color color, float peakAlpha,
        float minPeriod = GlintMinPeriod, float maxPeriod = GlintMaxPeriod)
    {
        float p = Glint(t, seed, out float pos, amount, minPeriod, maxPeriod);
        if (p <= 0.001f)
            return;
        float a = peakAlpha * Mathf.Min(p, 1f);
        float half = radius * 0.13f;
        // The sweep starts and ends one broad band half-width beyond the disc, so the band enters
        // and leaves fully outside it.
        float s = Mathf.Lerp(-radius - half * 2.5f, radius + half * 2.5f, pos);
        // a faint broad veil, with the crisp body inside it
        DrawBand(ci, center, radius, s, half * 2.5f, new Color(color, a * 0.4f));
        DrawBand(ci, center, radius, s, half, new Color(color, a * 0.6f));
    }

    /// <summary>A 45°-diagonal band of the disc, its chords drawn as a 4-vertex polygon.</summary>
    private static void DrawBand(CanvasItem ci, Vector2 center, float radius,
        float s, float half, Color color)
    {
        float lim = radius * 0.97f;     // never reach the disc's outer stroke
        float w0 = Mathf.Max(s - half, -lim), w1 = Mathf.Min(s + half, lim);
        // Bands under a quarter pixel wide, including those clipped fully outside, are not drawn.
        if (w1 - w0 < 0.25f)
            return;
        Vector2 u = new(0.70710678f, -0.70710678f), v = new(0.70710678f, 0.70710678f);
        // w0 and w1 are clamped to within 0.97 radius, so the square roots stay real.
        float hc0 = MathF.Sqrt(radius * radius - w0 * w0);
        float hc1 = MathF.Sqrt(radius * radius - w1 * w1);
        Band[0] = center + u * w0 + v * hc0;
        Band[1] = center + u * w0 - v * hc0;
        Band[2] = center + u * w1 - v * hc1;
        Band[3] = center + u * w1 + v * hc1;
        ci.DrawColoredPolygon(Band, color);
    }

    // ---------------------------------------------------------- twinkle

    // Reused 4-vertex crosshair arrays — draw-callback code only, single-threaded
    private static readonly Vector2[] Arm = new Vector2[4];

    /// <summary>Star twinkle: 0 outside a twinkle's short lifetime, else its 0..1 brightness
    /// envelope, with angle naming its spot at radius×0.92. The spot is chosen deterministically
    /// per window.</summary>
    public static float Twinkle(double t, int seed, out float angle, float amount = 1f)
    {
        angle = 0f;
        if (MotionSettings.ReducedMotion)
            return 0f;
        float period = TwinkleMinPeriod
            + (TwinkleMaxPeriod - TwinkleMinPeriod) * Unit(seed, SaltTwinkle);
        // A separate phase draw keeps twinkle timing independent of the glint on the same seed.
        double x = t / period + Unit(seed, SaltTwinklePhase);
        double f = Math.Floor(x);
        float offset = (float)(x - f) * period;
        if (offset >= TwinkleLifeSec)
            return 0f;
        // the spot depends on the window too, so each life lands on a new spot
        angle = -Mathf.Pi * (0.2f + 0.6f
            * Unit(seed + (int)f * 31, SaltTwinkleSpot));
        float env = Mathf.Sin(offset / TwinkleLifeSec * Mathf.Pi);
        return env * env * amount;
    }

    /// <summary>Draws one twinkle crosshair (two overlapping quad cross pieces) from<br/>
    /// Twinkle's out-params; peakAlpha is the caller's call.</summary>
    public static void DrawTwinkle(CanvasItem ci, Vector2 center, float radius,
        double t, int seed, Color color, float peakAlpha)
    {
        // The envelope is taken at full amount, so peakAlpha alone sets the brightness.
        float env = Twinkle(t, seed, out float angle, 1f);
        if (env <= 0.001f)
            return;
        Vector2 dir = new(MathF.Cos(angle), MathF.Sin(angle));
        Vector2 spot = center + dir * radius * 0.92f;
        float arm = radius * 0.42f;
        float w = arm * 0.16f;
        Color c = new(color, peakAlpha * env);
        // Each quad is a thin diamond: long along one axis, w wide across it. The second quad is
        // the same at 90°.
        Arm[0] = spot + new Vector2(0f, -arm);
        Arm[1] = spot + new Vector2(w, 0f);
        Arm[2] = spot + new Vector2(0f, arm);
        Arm[3] = spot + new Vector2(-w, 0f);
        ci.DrawColoredPolygon(Arm, c);
        Arm[0] = spot + new Vector2(-arm, 0f);
        Arm[1] = spot + new Vector2(0f, -w);
        Arm[2] = spot + new Vector2(arm, 0f);
        Arm[3] = spot + new Vector2(0f, w);
        ci.DrawColoredPolygon(Arm, c);
    }
}
