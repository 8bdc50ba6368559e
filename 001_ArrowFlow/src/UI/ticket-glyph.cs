/*
 * Draws a purple ticket icon with gold V and S letters that, at large enough sizes, slide toward
 * each other and flash a spark once per cycle. TicketGlyph builds each letter's SVG at type load,
 * once per theme, and rasterizes it through Icons.SvgTexture under fixed keys. Phase maps time
 * into a repeating 0–1 cycle, and Nudge and Spark shape that cycle with smoothstep easing.
 * TicketGlyphView calls Draw from _Draw and queues a redraw each frame only while the glyph
 * animates and is visible.
 */
using System;
using System.Globalization;
using Godot;

namespace ArrowFlow.UI;

internal static class TicketGlyph {
    private const float ViewBox = 24f;
    private const float NudgeUnits = 1f;
    private const float VCenterX = 6.9f;
    private const float SCenterX = 11f;
    private const float SparkX = 9f;
    private const float SparkStroke = 0.029166667f;

    /// <summary>
    /// Two triples of gradient stops: MakeSvg reads indices 0–2 for dark and 3–5 for light.
    /// </summary>
    private static readonly string[] Gold = [
        "#FFE29A",
        "#E0A94A",
        "#B8741F",
        "#F2C25A",
        "#C98A2A",
        "#9A5E14",
    ];
    private static readonly Color[] SparkGold = [new Color("#FFE29A"), new Color("#F2C25A")];
    /// <summary>
    /// Endpoint pairs in view-box units relative to the spark centre, making four segments that
    /// Draw reads two points at a time.
    /// </summary>
    private static readonly Vector2[] SparkLines = [
        new(0, -4.75f), new(0, -3.25f), new(0, 3.25f), new(0, 4.75f),
        new(-1.25f, -4f), new(-0.75f, -3.25f), new(1.25f, -4f), new(0.75f, -3.25f),
    ];

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in the SVG path data whatever the
    /// system locale.
    /// </summary>
    private static string N(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// For the V at x=6.9 the path is M5.4 10.25 L6.9 13.75 L8.4 10.25. The userSpaceOnUse gradient
    /// spans y 9.6 to 14.4, the letters' vertical extent.
    /// </summary>
    private static string MakeSvg(bool dark, bool s) {
        int o = dark ? 0 : 3;
        float x = s ? SCenterX : VCenterX;
        string d = s
            ? $"M{N(x + 1.3f)} 10.85C{N(x + 1.15f)} 10.05 {N(x - 1.3f)} 9.95 {N(x - 1.3f)} 11.1"
                + $"C{N(x - 1.3f)} 12.05 {N(x + 1.3f)} 11.95 {N(x + 1.3f)} 12.9C{N(x + 1.3f)} 14.05"
                + $" {N(x - 1.15f)} 13.95 {N(x - 1.3f)} 13.15"
            : $"M{N(x - 1.5f)} 10.25L{N(x)} 13.75L{N(x + 1.5f)} 10.25";
        return "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\"><defs>"
            + "<linearGradient id=\"g\" gradientUnits=\"userSpaceOnUse\" x1=\"0\" y1=\"9.6\" x2=\"0\" y2=\"14.4\">"
            + $"<stop offset=\"0\" stop-color=\"{Gold[o]}\"/><stop offset=\".55\" stop-color=\"{Gold[o + 1]}\"/><stop offset=\"1\" stop-color=\"{Gold[o + 2]}\"/>"
            + "</linearGradient></defs>"
            + $"<path d=\"{d}\" fill=\"none\" stroke=\"url(#g)\" stroke-width=\"1.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/></svg>";
    }

    /// <summary>
    /// Index 0 is dark and 1 is light, matching the index that Letters picks from
    /// RouteStyle.IsDark.
    /// </summary>
    private static readonly string[] VSvg = [MakeSvg(true, false), MakeSvg(false, false)];
    private static readonly string[] SSvg = [MakeSvg(true, true), MakeSvg(false, true)];
    private static readonly string[] VKey = ["ticket-vs-v-dark", "ticket-vs-v-light"];
    private static readonly string[] SKey = ["ticket-vs-s-dark", "ticket-vs-s-light"];

    internal const float MotionMinPx = 40f;
    internal const double ClashPeriod = 2.2;
    internal const float DimAlpha = 0.45f;

    /// <summary>
    /// Smoothstep runs from 0 at t=0 to 1 at t=1, with zero slope at both ends.
    /// </summary>
    private static float Smooth(float t) => t * t * (3f - 2f * t);

    /// <summary>
    /// Time 5.0 gives 5/2.2 ≈ 2.27, so the phase is ≈ 0.27. Floor keeps negative times in [0,1) as
    /// well.
    /// </summary>
    internal static float Phase(double time) {
        double p = time / ClashPeriod;
        return (float)(p - Math.Floor(p));
    }

    /// <summary>
    /// Eases out to NudgeUnits by phase 0.45, recoils to -0.2 by 0.55, then settles to 0 at 1, so
    /// the loop has no jump.
    /// </summary>
    internal static float Nudge(double time) {
        float p = Phase(time);
        if (p < 0.45f) return NudgeUnits * Smooth(p / 0.45f);
        if (p < 0.55f) return Mathf.Lerp(NudgeUnits, -NudgeUnits / 5f, Smooth((p - 0.45f) / 0.1f));
        return Mathf.Lerp(-NudgeUnits / 5f, 0, Smooth((p - 0.55f) / 0.45f));
    }

    /// <summary>
    /// Rises from 0 to 1 between phase 0.4 and 0.5 and falls back to 0 by 0.65, so its peak
    /// overlaps the nudge's recoil.
    /// </summary>
    internal static float Spark(double time) {
        float p = Phase(time);
        if (p < 0.4f || p >= 0.65f) return 0;
        return p < 0.5f ? Smooth((p - 0.4f) / 0.1f) : 1 - Smooth((p - 0.5f) / 0.15f);
    }

    internal static bool Animates(float size) => size >= MotionMinPx && !MotionSettings.ReducedMotion;

    internal static float SparkAt(float size, double time) => Animates(size) ? Spark(time) : 0f;
    /// <summary>
    /// At size 48, a full nudge is 1 × 48 / 24 = 2 px.
    /// </summary>
    internal static float NudgePx(float size, double time) => Animates(size) ? Nudge(time) * size / ViewBox : 0f;
    /// <summary>
    /// The ticket at <paramref name="center"/>, <paramref name="size"/> px square: the filled
    /// ticket icon in purple with the gold V and S on it. From MotionMinPx up (and not under
    /// Reduced Motion) the letters nudge together, in whole pixels, and spark at the clash.
    /// <paramref name="dim"/> draws the whole glyph at DimAlpha, the no-tickets look.
    /// </summary>
    internal static void Draw(CanvasItem ci, Vector2 center, float size, bool dim = false, double time = 0) {
        float alpha = dim ? DimAlpha : 1f;
        Icons.Draw(ci, "ticket", center, size, new Color(RouteStyle.AccentPurple, alpha));
        // If either letter texture is missing, only the ticket is drawn.
        if (!Letters(size, out Texture2D v, out Texture2D s)) return;
        // The V moves right and the S left, toward each other.
        var nudge = new Vector2(Mathf.Round(NudgePx(size, time)), 0f);
        var tint = new Color(1f, 1f, 1f, alpha);
        Icons.DrawSharp(ci, v, center + nudge, tint);
        Icons.DrawSharp(ci, s, center - nudge, tint);
        float spark = SparkAt(size, time);
        if (spark <= 0f) return;
        // The spark sits between the letters, at SparkX on the view box's middle row.
        float unit = size / ViewBox;
        // SparkX 9 minus the midpoint 12 puts the spark 3 units left of centre, which is -6 px at
        // size 48.
        var at = center + new Vector2((SparkX - ViewBox / 2f) * unit, 0f);
        // At size 48 the width is 0.0292 × 48 ≈ 1.4 px, and it never goes below 1 px.
        float width = Mathf.Max(1f, SparkStroke * size);
        for (int i = 0; i < SparkLines.Length; i += 2)
            ci.DrawLine(at + SparkLines[i] * unit, at + SparkLines[i + 1] * unit,
                new Color(SparkGold[i / 2 % 2], spark * alpha), width, true);
    }

    /// <summary>
    /// Textures are keyed per theme and rasterized at the requested size.
    /// </summary>
    internal static bool Letters(float size, out Texture2D v, out Texture2D s) {
        int i = RouteStyle.IsDark ? 0 : 1;
        v = Icons.SvgTexture(VKey[i], VSvg[i], ViewBox, size);
        s = Icons.SvgTexture(SKey[i], SSvg[i], ViewBox, size);
        return v != null && s != null;
    }
}

internal sealed partial class TicketGlyphView : Control {
    public TicketGlyphView(float size) {
        Name = "TicketGlyph";
        Size = new Vector2(size, size);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public bool Dim { get; set; }

    public override void _Process(double delta) {
        // Only the width is checked, since the constructor sets a square size.
        if (TicketGlyph.Animates(Size.X) && IsVisibleInTree()) QueueRedraw();
    }

    public override void _Draw() {
        // Engine ticks in seconds drive the phase, so every view shares the same point in the
        // cycle.
        TicketGlyph.Draw(this, Size / 2, Size.X, Dim, Time.GetTicksMsec() / 1000.0);
    }
}
