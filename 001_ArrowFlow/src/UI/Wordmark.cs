/*
 * Draws the fixed game name centered on one baseline, measuring its width afresh on each access,
 * and shapes arbitrary text through Godot's primary TextServer to find where each character's pen
 * position starts.
 */
using System;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The game's wordmark, centered horizontally at a fixed baseline.
/// </summary>
public static class Wordmark
{
    public const float BaselineY = 719;
    public const string Text = "arrowVON";

    public static float Width => UiType.ExtraBold.GetStringSize(Text,
        HorizontalAlignment.Center, fontSize: UiType.Hero).X;

    public static void Draw(CanvasItem ci, float viewportWidth, Color color)
    {
        // Left edge that centers the measured text, e.g. viewport 1080 and width 400 give x 340.
        float x = (viewportWidth - Width) / 2;
        ci.DrawString(UiType.ExtraBold, new Vector2(x, BaselineY), Text,
            HorizontalAlignment.Left, fontSize: UiType.Hero, modulate: color);
    }

    /// <summary>
    /// The pen x where each character starts, per the font's shaping.
    /// </summary>
    public static float[] LetterOffsets(string text, Font font, int fontSize)
    {
        var offsets = new float[text.Length];
        var ts = TextServerManager.GetPrimaryInterface();
        var rid = ts.CreateShapedText();
        ts.ShapedTextAddString(rid, text, font.GetRids(), fontSize);
        ts.ShapedTextShape(rid);
        float pen = 0;
        int index = 0;
        foreach (var glyph in ts.ShapedTextGetGlyphs(rid))
        {
            long start = glyph["start"].AsInt64();
            // Clamped to at least 1 so every glyph advances the pen at least once.
            long repeat = Math.Max(1L, glyph["repeat"].AsInt64());
            float advance = (float)glyph["advance"].AsDouble();
            for (int r = 0; r < repeat; r++)
            {
                // Offsets fill in string order; entries that no glyph start reaches keep 0.
                if (index < text.Length && start == index)
                {
                    offsets[index] = pen;
                    index++;
                }
                pen += advance;
            }
        }
        // Releases the shaped-text resource created above.
        ts.FreeRid(rid);
        return offsets;
    }
}
