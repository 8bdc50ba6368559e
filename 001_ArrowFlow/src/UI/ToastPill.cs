/*
 * Draws a toast pill near the bottom centre of the screen. Each redraw truncates Text to fit,
 * sizes the pill to the label plus an optional icon and padding, then paints the rounded
 * background, the icon and the label. The control fills its parent, lets mouse input pass through
 * and starts hidden.
 */
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// A pill-shaped pop-up toast — a flat dark rounded pill with optional leading icon and
/// label, sitting near the bottom of the screen.
/// </summary>
internal sealed partial class ToastPill : Control
{
    private const float PillHeight = 76f;
    private const float PillPadX = 40f;
    private const float BottomMargin = 96f;
    private const float IconGapPx = 16f;
    private const float MaxPillWidth = 624f;

    public string Text { get; set; } = "";
    public string IconName { get; set; } = "";

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
    }

    public override void _Draw()
    {
        var font = UiType.SemiBold;
        // The icon slot is the 50px icon plus the gap, or zero without IconName; with an icon the
        // label gets 624 - 66 - 80 = 478px.
        float iconSize = IconName.Length > 0 ? 50f + IconGapPx : 0f;
        float labelMaxWidth = MaxPillWidth - iconSize - 2 * PillPadX;
        string label = Truncate(Text, font, labelMaxWidth);
        float labelWidth = font.GetStringSize(label, HorizontalAlignment.Left,
            fontSize: UiType.Heading).X;
        // The width follows the truncated label, so short text gives a narrow pill and truncation
        // keeps it within MaxPillWidth.
        float pillWidth = labelWidth + iconSize + 2 * PillPadX;
        var rect = new Rect2(
            (Size.X - pillWidth) / 2f,
            Size.Y - BottomMargin - PillHeight,
            pillWidth, PillHeight);
        // A radius of half the height makes both ends fully round.
        DrawRoundedRect(rect, PillHeight / 2f, RouteStyle.TooltipFill);
        float x = rect.Position.X + PillPadX;
        if (IconName.Length > 0)
        {
            Icons.Draw(this, IconName, new Vector2(x + 25, rect.Position.Y + PillHeight / 2f),
                25 * 2, RouteStyle.TooltipInk);
            x += 50f + IconGapPx;
        }
        DrawString(font, new Vector2(x, rect.Position.Y + PillHeight / 2f + 12),
            label, HorizontalAlignment.Left, fontSize: UiType.Heading,
            modulate: RouteStyle.TooltipInk);
    }

    /// <summary>
    /// Empty or fitting text comes back unchanged; otherwise characters are dropped until the
    /// prefix plus "…" fits, and at worst only "…" is left.
    /// </summary>
    private static string Truncate(string text, Font font, float maxWidth)
    {
        if (font.GetStringSize(text, HorizontalAlignment.Left, fontSize: UiType.Heading).X <= maxWidth)
            return text;
        while (text.Length > 1
               && font.GetStringSize(text.Substring(0, text.Length - 1) + "…",
                   HorizontalAlignment.Left, fontSize: UiType.Heading).X > maxWidth)
            text = text[..^1];
        return text.Substring(0, text.Length - 1) + "…";
    }

    private void DrawRoundedRect(Rect2 rect, float radius, Color color)
    {
        var style = new StyleBoxFlat { BgColor = color };
        // The 38px radius is cast to int before it is applied.
        style.SetCornerRadiusAll((int)radius);
        DrawStyleBox(style, rect);
    }
}
