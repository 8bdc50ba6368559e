/*
 * Draws league artwork straight onto a CanvasItem with Godot draw calls: a shield crest on a
 * 64-unit grid, a rank ribbon and a reward medal on 24-unit grids, and a chest laid out on a
 * 120x100 grid. Each shape is written in grid units, then scaled by a factor and offset from an
 * origin, so changing the size only multiplies coordinates. Curved outlines are flattened into
 * point lists by Bezier and mapped to the canvas by Place or PlaceRotated. The ribbon and medal
 * write into static arrays that every call shares, so each draw overwrites the last one's points.
 * Their animated overloads take a time and a seed and pass the glint and twinkle work to
 * AmbientMotion.
 */
namespace ArrowFlow.UI;

using System;
using System.Collections.Generic;
using ArrowFlow.Core;
using Godot;

/// <summary>
/// League artwork: crest per tier, rank ribbon, reward medal and chest,
/// drawn straight onto a canvas item.
/// </summary>
internal static class LeagueArt
{
    private static readonly Color MedalInk = new("#4A3510");
    private static readonly Color GlyphBrown = new("#6B4A12");
    private static readonly Color ChestWood = new("#8A5634");
    private static readonly Color ChestBand = new("#6D4228");

    /// <summary>
    /// Read fresh on every access, so it follows the current RouteStyle.IsDark: a lighter green on
    /// dark themes and a deeper green on light ones.
    /// </summary>
    internal static Color UpInk => RouteStyle.IsDark ? new Color("#7FBF7A") : new Color("#3F8F45");

    /// <summary>
    /// Theme background moved 10% toward the dark text colour, a faint fill that tracks the theme.
    /// </summary>
    internal static Color Chip => RouteStyle.Background.Lerp(RouteStyle.TextDark, 0.10f);

    /// <summary>
    /// center.X is the left edge of the string; only Y is centred, by moving the baseline down 0.35
    /// of the font size (size 20 puts the baseline 7 px below center.Y).
    /// </summary>
    internal static void Text(CanvasItem ci, Font font, string text, Vector2 center, int size, Color color) =>
        ci.DrawString(font, new Vector2(center.X, center.Y + size * 0.35f), text,
            HorizontalAlignment.Left, -1, size, color);

    /// <summary>
    /// Measured at the given size with no width limit (-1), so the result matches what Text draws.
    /// </summary>
    internal static float Width(Font font, string text, int size) =>
        font.GetStringSize(text, HorizontalAlignment.Left, -1, size).X;

    /// <summary>
    /// Moves the left edge back by half the measured width: a 40 px string centred at X 100 starts
    /// at 80.
    /// </summary>
    internal static void TextCentered(CanvasItem ci, Font font, string text, Vector2 center, int size, Color color) =>
        Text(
            ci,
            font,
            text,
            new Vector2(center.X - Width(font, text, size) / 2, center.Y),
            size,
            color);

    /// <summary>
    /// Moves the left edge back by the full width so the string ends at right.
    /// </summary>
    internal static void TextRight(CanvasItem ci, Font font, string text, float right, float centerY, int size, Color color) =>
        Text(ci, font, text, new Vector2(right - Width(font, text, size), centerY), size, color);

    // ---- Crest: soft shield on a 64-grid, tier-tinted.

    private const float BezierSteps = 10f;

    /// <summary>
    /// Appends BezierSteps points at t = 0.1 … 1.0 and skips t = 0, so the caller must already hold
    /// the start point, and chained segments don't repeat their shared joint.
    /// </summary>
    private static void Bezier(List<Vector2> into, Vector2 a, Vector2 b, Vector2 c, Vector2 d)
    {
        for (float s = 1; s <= BezierSteps; s++)
        {
            float t = s / BezierSteps, u = 1 - t;
            into.Add(u * u * u * a + 3 * u * u * t * b + 3 * u * t * t * c + t * t * t * d);
        }
    }

    /// <summary>
    /// Maps grid points to the canvas as origin + p * s and returns a new array, leaving the list
    /// unchanged.
    /// </summary>
    private static Vector2[] Place(List<Vector2> points, Vector2 origin, float s)
    {
        var output = new Vector2[points.Count];
        for (int i = 0; i < output.Length; i++) output[i] = origin + points[i] * s;
        return output;
    }

    /// <summary>
    /// Size is the crest's full width on the canvas: size 128 gives s = 2 and puts the grid's
    /// top-left at center - (64, 64). A mute of 0..1 blends the tint toward its own grey.
    /// </summary>
    internal static void DrawCrest(CanvasItem ci, Vector2 center, float size, Color tier, float mute = 0f)
    {
        float s = size / 64f;
        Vector2 origin = center - new Vector2(32, 32) * s;
        if (mute > 0)
        {
            // Lightly desaturate toward its luminance grey so the crest does not
            // out-weight the league line above it on the home banner.
            float lightness = tier.Luminance;
            tier = tier.Lerp(new Color(lightness, lightness, lightness, 1), mute);
        }

        // Outer shield is 24 points: three for the flat shoulders, ten per curve down to the tip
        // at (32, 60) and back up, and one closing corner.
        var outer = new List<Vector2> { new(32, 4), new(56, 13), new(56, 30) };
        Bezier(outer, new Vector2(56, 30), new Vector2(56, 45), new Vector2(46, 56), new Vector2(32, 60));
        Bezier(outer, new Vector2(32, 60), new Vector2(18, 56), new Vector2(8, 45), new Vector2(8, 30));
        outer.Add(new Vector2(8, 13));
        ci.DrawColoredPolygon(Place(outer, origin, s), tier);

        // Same outline inset about five units and darkened 20%, which reads as a bevelled rim
        // around the face.
        var inner = new List<Vector2> { new(32, 9), new(51, 16), new(51, 30) };
        Bezier(inner, new Vector2(51, 30), new Vector2(51, 42), new Vector2(43, 51), new Vector2(32, 55));
        Bezier(inner, new Vector2(32, 55), new Vector2(21, 51), new Vector2(13, 42), new Vector2(13, 30));
        inner.Add(new Vector2(13, 16));
        ci.DrawColoredPolygon(Place(inner, origin, s), tier.Darkened(0.20f));

        // Up-chevron: quiet "climbing" cue inside the mark.
        var ink = RouteStyle.CtaTitle;
        // Stroke is 4 grid units wide, so it keeps its weight relative to the shield at any size.
        float width = 4 * s;
        ci.DrawPolyline(Place(new List<Vector2> { new(22, 36), new(36, 36), new(36, 26) }, origin, s), ink, width, true);
        ci.DrawPolyline(Place(new List<Vector2> { new(30, 20), new(38, 26), new(30, 32) }, origin, s), ink, width, true);
        // A circle of half the stroke width at each of the four free polyline ends rounds the
        // chevron's tips.
        foreach (var cap in new[] { new Vector2(22, 36), new Vector2(36, 26), new Vector2(30, 20), new Vector2(30, 32) })
            ci.DrawCircle(origin + cap * s, width / 2, ink);
    }

    // ---- Ribbon: rank chip flanked by two folded spade tails.

    internal static Color RibbonColor(long rank) => rank switch
    {
        1 => RouteStyle.LeagueGold,
        2 => RouteStyle.LeagueSilver,
        _ => RouteStyle.LeagueBronze,
    };

    /// <summary>
    /// First place sways and twinkles harder; every other rank shares (0.8, 0.6).
    /// </summary>
    internal static (float Sway, float Twinkle) RibbonMotion(long rank) =>
        rank == 1 ? (1f, 0.8f) : (0.8f, 0.6f);

    /// <summary>
    /// Ribbon colour moved 55% toward white, for the sparkle drawn over the chip.
    /// </summary>
    internal static Color TwinkleColor(long rank) =>
        RibbonColor(rank).Lerp(Colors.White, 0.55f);

    // Tail geometry is stated once, on the 24-grid, in the drawn shape's own
    // units; scaling multiplies exact values rather than re-deriving points.
    private static readonly Vector2[] TailLeftUnits =
    {
        new(7, 16), new(12, 16), new(12, 23), new(5, 27),
    };

    /// <summary>
    /// Mirror of the left tail about x = 12: the left tail's x values 7, 12, 12, 5 become 17, 12,
    /// 12, 19.
    /// </summary>
    private static readonly Vector2[] TailRightUnits =
    {
        new(12, 16), new(17, 16), new(19, 27), new(12, 23),
    };

    /// <summary>
    /// Each pivot is the middle of its tail's top edge ((7 + 12) / 2 = 9.5), so the tails swing
    /// from where they tuck under the chip.
    /// </summary>
    private static readonly Vector2 TailLeftPivot = new(9.5f, 16f);
    private static readonly Vector2 TailRightPivot = new(14.5f, 16f);

    // Scratch buffers, rewritten in place every redraw rather than allocated.
    // Nothing retains the array handed to a draw call past its return.
    private static readonly Vector2[] TailLeft = new Vector2[4];
    private static readonly Vector2[] TailRight = new Vector2[4];

    /// <summary>
    /// DrawRibbon clamps the rank into 0..3 before indexing this table.
    /// </summary>
    private static readonly string[] RankText = { "0", "1", "2", "3" };

    /// <summary>
    /// Counts ribbon draws that animate after reduced motion is applied; nothing in this class
    /// resets it.
    /// </summary>
    internal static int AnimatedRibbonDraws;

    /// <summary>
    /// Rotates each grid point about the pivot by angle radians with the standard 2D rotation, then
    /// scales and offsets it into the given array; an angle of 0 reduces to plain scaling.
    /// </summary>
    private static void PlaceRotated(Vector2[] into, Vector2[] units, Vector2 pivot, float angle, Vector2 origin, float s)
    {
        float cos = MathF.Cos(angle);
        float sin = MathF.Sin(angle);
        for (int i = 0; i < units.Length; i++)
        {
            var offset = units[i] - pivot;
            into[i] = origin + (pivot + new Vector2(offset.X * cos - offset.Y * sin, offset.X * sin + offset.Y * cos)) * s;
        }
    }

    /// <summary>
    /// Seeds 2·seed and 2·seed + 1 give each tail its own seed value, and ribbons with different
    /// seeds never share one.
    /// </summary>
    internal static (float Left, float Right) TailAngles(double t, int seed, long rank)
    {
        float sway = RibbonMotion(rank).Sway;
        return (AmbientMotion.Sway(t, seed * 2, sway), AmbientMotion.Sway(t, seed * 2 + 1, sway));
    }

    /// <summary>
    /// Still ribbon: zero tail angles and no glint or twinkle.
    /// </summary>
    internal static void DrawRibbon(CanvasItem ci, Vector2 center, long rank, float scale)
        => DrawRibbon(ci, center, rank, scale, 0, 0, animate: false);

    /// <summary>
    /// Period bounds handed to AmbientMotion.DrawDiscGlint for the chip's gleam.
    /// </summary>
    internal const float RibbonGlintMinPeriod = 3.0f;
    internal const float RibbonGlintMaxPeriod = 5.0f;
    internal const float RibbonTwinkleAlpha = 0.75f;

    internal static void DrawRibbon(
        CanvasItem ci,
        Vector2 center,
        long rank,
        float scale,
        double t,
        int seed,
        bool animate = true)
    {
        // Reduced motion draws a still ribbon.
        animate &= !MotionSettings.ReducedMotion;
        // Incremented only after the reduced-motion check, so a call asking for animation under
        // reduced motion is not counted.
        if (animate) AnimatedRibbonDraws++;

        // Anchors the 24-grid so center lands on grid point (12, 14): with scale 2 and center
        // (100, 100) the origin is (76, 72) and the chip centre is (100, 92).
        var origin = center - new Vector2(12, 14) * scale;
        var color = RibbonColor(rank);
        var (_, twinkleStrength) = RibbonMotion(rank);
        float leftAngle;
        float rightAngle;
        if (animate)
        {
            (leftAngle, rightAngle) = TailAngles(t, seed, rank);
        }
        else
        {
            // Without animation both tails hang at their rest shape.
            leftAngle = 0f;
            rightAngle = 0f;
        }
        // Tails go down before the chip, so the chip's disc (y 1..19) covers their top edges at y
        // 16.
        PlaceRotated(TailLeft, TailLeftUnits, TailLeftPivot, leftAngle, origin, scale);
        PlaceRotated(TailRight, TailRightUnits, TailRightPivot, rightAngle, origin, scale);
        var tail = color.Darkened(0.25f);
        ci.DrawColoredPolygon(TailLeft, tail);
        ci.DrawColoredPolygon(TailRight, tail);
        var chipCenter = origin + new Vector2(12, 10) * scale;
        ci.DrawCircle(chipCenter, 9 * scale, color);
        // Font size is 13 grid units, truncated to an int.
        TextCentered(ci, UiType.Bold, RankText[(int)Math.Clamp(rank, 0, 3)], chipCenter, (int)(13 * scale), MedalInk);
        // The still ribbon ends here, with no gleam or sparkle.
        if (!animate) return;

        // One gleam wipe across the chip, then a sparkle tinted from the
        // ribbon colour toward white.
        AmbientMotion.DrawDiscGlint(
            ci,
            chipCenter,
            9f * scale,
            t,
            seed,
            1f,
            Colors.White,
            twinkleStrength,
            RibbonGlintMinPeriod,
            RibbonGlintMaxPeriod);
        AmbientMotion.DrawTwinkle(
            ci,
            chipCenter,
            9f * scale,
            t,
            seed,
            TwinkleColor(rank),
            RibbonTwinkleAlpha);
    }

    // ---- Reward medal: reuse the AF coin lockup with a pill tab.

    private static readonly Vector2[] MedalTab = new Vector2[4];
    private static readonly Vector2[] MedalArrowA = new Vector2[3];
    private static readonly Vector2[] MedalArrowB = new Vector2[3];

    /// <summary>
    /// Alpha and amount for the medal's sheen, passed to DrawDiscGlint.
    /// </summary>
    internal const float MedalGlintAlpha = 0.5f;
    internal const float MedalGlintAmount = 0.7f;

    /// <summary>
    /// Still medal: no sheen.
    /// </summary>
    internal static void DrawMedal(CanvasItem ci, Vector2 center, float size)
        => DrawMedal(ci, center, size, 0, 0, animate: false);

    internal static void DrawMedal(
        CanvasItem ci,
        Vector2 center,
        float size,
        double t,
        int seed,
        bool animate = true)
    {
        // The 24-grid is scaled to size: size 48 gives s = 2 and origin center - (24, 24).
        float s = size / 24f;
        var origin = center - new Vector2(12, 12) * s;
        // Tab is a trapezoid, 8 units wide at the top (x 8..16) and 4 at its lower edge (x 10..14,
        // y 8).
        MedalTab[0] = origin + new Vector2(8, 2) * s;
        MedalTab[1] = origin + new Vector2(16, 2) * s;
        MedalTab[2] = origin + new Vector2(14, 8) * s;
        MedalTab[3] = origin + new Vector2(10, 8) * s;
        ci.DrawColoredPolygon(MedalTab, RouteStyle.AccentOrange);
        // Coin of radius 6.5 centred at (12, 15) spans y 8.5..21.5, so its top sits just under the
        // tab's lower edge at y 8.
        var coin = origin + new Vector2(12, 15) * s;
        ci.DrawCircle(coin, 6.5f * s, RouteStyle.LeagueGold);
        // Tiny up chevron in the coin — re-centred for the 1.5 unit drop so
        // it still reads near the middle of the disc.
        MedalArrowA[0] = origin + new Vector2(9.5f, 15.5f) * s;
        MedalArrowA[1] = origin + new Vector2(13.5f, 15.5f) * s;
        MedalArrowA[2] = origin + new Vector2(13.5f, 13) * s;
        ci.DrawPolyline(MedalArrowA, GlyphBrown, 1.6f * s, true);
        MedalArrowB[0] = origin + new Vector2(12.4f, 12) * s;
        MedalArrowB[1] = origin + new Vector2(14, 13) * s;
        MedalArrowB[2] = origin + new Vector2(12.4f, 14) * s;
        ci.DrawPolyline(MedalArrowB, GlyphBrown, 1.6f * s, true);
        // Static medals stop before the sheen.
        if (!animate) return;

        // One soft sheen across the coin, locked to its disc.
        AmbientMotion.DrawDiscGlint(ci, coin, 6.5f * s, t, seed, MedalGlintAmount, Colors.White, MedalGlintAlpha, 5f, 8f);
    }

    // ---- Chest: rounded wood card with a tinted wrap band and lock.

    internal static void DrawChest(CanvasItem ci, Rect2 area, Color tier)
    {
        // Fit a 120x100 composition into the hero tile.
        float s = Mathf.Min(area.Size.X / 120f, area.Size.Y / 100f);
        // Scale is the smaller of the two fits, so the grid keeps its 6:5 shape and is centred in
        // area: a 240x100 area gives s = 1 with 60 px spare on each side.
        var origin = area.GetCenter() - new Vector2(60, 50) * s;
        Rect2 R(float x, float y, float w, float h) => new(origin + new Vector2(x, y) * s, new Vector2(w, h) * s);

        // Body first, then its top band; the lid polygon drawn next overlaps the band down to y
        // 46.
        CanvasDrawing.DrawRoundedFlatRect(ci, R(10, 44, 100, 50), ChestWood, 8 * s);
        ci.DrawRect(R(10, 44, 100, 10), ChestBand);
        var lid = new List<Vector2> { new(10, 46) };
        Bezier(lid, new Vector2(10, 46), new Vector2(10, 22), new Vector2(26, 8), new Vector2(60, 8));
        Bezier(lid, new Vector2(60, 8), new Vector2(94, 8), new Vector2(110, 22), new Vector2(110, 46));
        ci.DrawColoredPolygon(Place(lid, origin, s), tier.Darkened(0.10f));
        var wrap = new List<Vector2> { new(22, 44) };
        Bezier(wrap, new Vector2(22, 44), new Vector2(24, 28), new Vector2(36, 18), new Vector2(60, 18));
        Bezier(wrap, new Vector2(60, 18), new Vector2(84, 18), new Vector2(96, 28), new Vector2(98, 44));
        ci.DrawPolyline(Place(wrap, origin, s), tier, 4 * s, true);
        // Lock plate is drawn after the lid and wrap so it sits on top of both.
        CanvasDrawing.DrawRoundedFlatRect(ci, R(50, 40, 20, 26), RouteStyle.LeagueGold, 5 * s);
        ci.DrawPolyline(Place(new List<Vector2> { new(55, 54), new(63, 54), new(63, 49) }, origin, s), GlyphBrown, 2.2f * s, true);
        ci.DrawPolyline(Place(new List<Vector2> { new(60, 46), new(64, 49), new(60, 52) }, origin, s), GlyphBrown, 2.2f * s, true);
        // Bottom band is drawn last, over the body's lower 10 units.
        CanvasDrawing.DrawRoundedFlatRect(ci, R(10, 84, 100, 10), ChestBand, 4 * s);
    }
}
