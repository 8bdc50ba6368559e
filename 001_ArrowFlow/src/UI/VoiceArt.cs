using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// A microphone drawn in vectors. Rasterising was blurry at every size.
/// </summary>
internal static class VoiceArt
{
    /// <summary>
    /// The record button's label, its glyph and its gap. A soft word beside
    /// a small mic, the two read as one prompt; a full-size icon shut the
    /// word out.
    /// </summary>
    private const float LabelGlyph = 24f;
    private const float LabelGlyphGap = 12f;

    /// <summary>The mic and its label edge to edge, centred on the rect.</summary>
    internal static void DrawMicLabel(CanvasItem ci, Rect2 rect, string label, Color ink)
    {
        var size = LabelSize(label, rect.Size.X);
        float label_width = UiType.SemiBold.GetStringSize(label, fontSize: size).X;
        // 36 is the glyph plus its gap (24 + 12), so the pair is centred as one block. LabelSize
        // takes off the same 36 again.
        float left = rect.GetCenter().X - (36f + label_width) / 2f;
        // The mic centre sits half the 24 glyph in, so the mic spans left..left+24, and the word
        // starts 12 further on, at left+36.
        DrawMic(ci, new Vector2(left + LabelGlyph / 2f, rect.GetCenter().Y), LabelGlyph, ink);
        // Adding 0.36 of the font size drops the baseline so the text reads as vertically centred
        // on the rect.
        ci.DrawString(UiType.SemiBold, new Vector2(left + LabelGlyph + LabelGlyphGap, rect.GetCenter().Y + size * 0.36f),
            label, fontSize: size, modulate: ink);
    }

    /// <summary>A <see cref="DuelButtons.LabelSize"/> that knows the mic beside the
    /// word, so the pair never overflows where a word alone would fit.</summary>
    internal static int LabelSize(string label, float width)
        => DuelButtons.LabelSize(label, width - 36f - LabelGlyph - LabelGlyphGap);

    /// <summary>A mic in pure vectors: capsule, stand arc, stem and foot.</summary>
    internal static void DrawMic(CanvasItem ci, Vector2 center, float size, Color color)
    {
        float head_w = size * 0.36f;
        float head_h = size * 0.50f;
        float stroke = Mathf.Max(2f, size * 0.09f);
        // The top circle's centre is offset by its radius, so the capsule's top edge lands at
        // 0.42·size above centre. At size 24 the head is 8.64 wide and 12 tall.
        var head_top = center + new Vector2(0, -size * 0.42f + head_w / 2);
        var head_bot = center + new Vector2(0, -size * 0.42f + head_h - head_w / 2);
        ci.DrawCircle(head_top, head_w / 2f, color, antialiased: true);
        ci.DrawCircle(head_bot, head_w / 2f, color, antialiased: true);
        ci.DrawRect(new Rect2(head_top.X - head_w / 2, head_top.Y, head_w, head_bot.Y - head_top.Y), color);

        // stand
        float arc_r = head_w * 0.95f;
        // In Godot's y-down space, 0..π sweeps under the lower circle, giving the U of the stand.
        ci.DrawArc(head_bot, arc_r, 0, Mathf.Pi, 16, color, stroke, true);
        // The stem starts at the bottom of the arc.
        float stand_top = head_bot.Y + arc_r;
        float foot = center.Y + size * 0.46f;
        ci.DrawLine(new Vector2(center.X, stand_top), new Vector2(center.X, foot), color, stroke, true);
        ci.DrawLine(new Vector2(center.X - head_w * 0.6f, foot), new Vector2(center.X + head_w * 0.6f, foot),
            color, stroke, true);
    }

    /// <summary>
    /// One buffer is reused by every call, so drawing allocates nothing. Each call overwrites all
    /// three points before use.
    /// </summary>
    private static readonly Vector2[] Tri = new Vector2[3];

    /// <summary>A play triangle in vectors.</summary>
    internal static void DrawPlay(CanvasItem ci, Vector2 center, float size, Color color)
    {
        float r = size / 2f;
        // 0.866 ≈ √3/2, the height of an equilateral triangle of side size. Splitting it 1/3
        // behind and 2/3 ahead puts the centroid on center.
        float s = size * 0.866f;
        Tri[0] = center + new Vector2(-s / 3, -r);
        Tri[1] = center + new Vector2(-s / 3, r);
        Tri[2] = center + new Vector2(s * 2 / 3, 0);
        ci.DrawColoredPolygon(Tri, color);
    }
}
