using Godot;

namespace ArrowFlow.UI;

/// <summary>Geometry shared by the pair that sits below the Find Match button —
/// Cancel Search and Leave Game. One formula for the width, the split, the
/// frame and the label size, because the two of them read as one control.</summary>
internal static class DuelButtons
{
    internal const float Height = 80f, Gap = 16f, SlotWidth = 248f, Pad = 18f;

    internal static float Radius => 20f;

    /// <summary>
    /// Lays count slots of equal width side by side, centred on centerX with Gap between; e.g. two
    /// at 248 wide span 512, so index 0 starts at centerX - 256.
    /// </summary>
    internal static Rect2 Slot(float centerX, float top, float width, int index, int count)
    {
        float total = count * width + (count - 1) * Gap;
        return new Rect2(centerX - total / 2f + index * (width + Gap), top, width, Height);
    }

    internal static int LabelSize(string label, float room) =>
        UiType.FitSize(UiType.SemiBold, label, UiType.Heading, UiType.Body, room);

    internal static void Draw(CanvasItem ci, Rect2 rect, string label, bool disabled = false, float alpha = 1f)
    {
        Color fill = CanvasDrawing.PrimaryButtonFill(false, disabled);
        CanvasDrawing.DrawRoundedFlatRect(ci, rect, new Color(fill, fill.A * alpha), Radius);

        // The label fits inside the button less Pad on each side, so a long label shrinks rather
        // than touching the rounded edge.
        int size = LabelSize(label, rect.Size.X - 2 * Pad);
        float w = UiType.SemiBold.GetStringSize(label, HorizontalAlignment.Left, -1, size).X;
        Color ink = CanvasDrawing.PrimaryButtonInk(disabled);
        // The label is centred by measured width and its baseline sits 0.36 of the size below the
        // centre, which places the text visually mid-button.
        ci.DrawString(UiType.SemiBold,
            new Vector2(rect.GetCenter().X - w / 2f, rect.GetCenter().Y + size * 0.36f), label,
            HorizontalAlignment.Left, -1, size, new Color(ink, ink.A * alpha));
    }
}
