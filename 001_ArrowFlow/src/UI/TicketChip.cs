using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The ticket counter: a rounded pill holding the ticket glyph and the count, optionally
/// followed by the refill countdown.
///
/// It lives once, in the static <see cref="Draw"/>, so every screen that shows the ticket
/// counter draws the same pill.
/// </summary>
internal static class TicketChip
{
    internal const string IconName = "ticket";
    /// <summary>
    /// The icon is centred vertically on centerY, not top-aligned within the chip.
    /// </summary>
    internal const float IconPx = 50f;   // icon size; anchored at the chip's center Y.
    internal const float Height = 58f;
    /// <summary>
    /// Radius is half of Height, so the ends of the pill are full semicircles.
    /// </summary>
    internal const float Radius = 29f;

    /// <summary>
    /// Refill wait after the tickets (e.g. "8:05"): the countdown to the next free ticket.
    /// Shown only below the 3-ticket cap (nothing is filling at the cap).
    /// </summary>
    private const string RefillSeparator = " · ";
    /// <summary>
    /// Read each time instead of cached so the countdown follows text-size changes.
    /// </summary>
    private static int RefillFont => UiType.Body;

    /// <summary>
    /// Half of the ticket glyph's horizontal extent, measured from the icon's anchor.
    /// </summary>
    internal const float GlyphHalfPx = 22.916666f;

    internal const float Pad = 14f;          // glyph-left / count-right margin
    /// <summary>
    /// Icon center X, inset so the glyph itself (not its empty box) respects <see cref="Pad"/>.
    /// </summary>
    internal const float IconCenterX = Pad + GlyphHalfPx;

    /// <summary>
    /// Gap from the icon's box to the count.
    /// </summary>
    internal const float Gap = 8f;

    /// <summary>
    /// Text column start, measured from the chip's left edge.
    /// </summary>
    internal const float TextStartX = IconCenterX + IconPx / 2f + Gap;

    /// <summary>Width of the count text alone.</summary>
    internal static float CountWidth(string text)
        => UiType.SemiBold.GetStringSize(text, Godot.HorizontalAlignment.Left, -1f, UiType.Heading).X;

    private static float ClockWidth(string refill)
        => UiType.Medium.GetStringSize(RefillSeparator, Godot.HorizontalAlignment.Left, -1f, RefillFont).X
         + UiType.Medium.GetStringSize(refill, Godot.HorizontalAlignment.Left, -1f, RefillFont).X;

    /// <summary>
    /// Width of a chip holding this ticket count: <see cref="TextStartX"/> + the count
    /// (+ the refill countdown when shown) + <see cref="Pad"/>. Content-fit, so a single digit
    /// doesn't reserve a double digit's empty gutter.
    /// </summary>
    internal static float WidthFor(int? tickets, string refill = "")
        => TextStartX + CountWidth(Text(tickets)) + (refill.Length > 0 && ShowsRefill(tickets) ? ClockWidth(refill) : 0f) + Pad;

    /// <summary>
    /// 3 is the ticket cap; at or above it there is no countdown to show.
    /// </summary>
    internal static bool ShowsRefill(int? tickets) => tickets.HasValue && tickets.Value < 3;

    internal static string Text(int? tickets) => tickets?.ToString() ?? "";

    internal static bool Visible(int? tickets) => tickets.HasValue;

    /// <summary>
    /// Draws the chip on <paramref name="ci"/>: right edge at <paramref name="rightX"/>,
    /// vertically centred at <paramref name="centerY"/>.
    /// </summary>
    /// <param name="ci">The canvas that draws the chip.</param>
    /// <param name="rightX">X coordinate the chip's right edge lands at.</param>
    /// <param name="centerY">Y coordinate the chip sits vertically centred at.</param>
    /// <param name="tickets">current ticket count; a null one hides the chip.</param>
    internal static void Draw(CanvasItem ci, float rightX, float centerY, int? tickets, string refill = "")
    {
        // A null count hides the chip entirely; zero still draws, with the glyph in its empty
        // state.
        if (tickets is not { } n) return;
        float w = WidthFor(tickets, refill);
        // The rect is centred on centerY because its top is centerY − Radius and Radius is half of
        // Height.
        var rect = new Rect2(rightX - w, centerY - Radius, w, Height);

        CanvasDrawing.DrawRoundedFlatRect(ci, rect, RouteStyle.PanelInset, Radius);

        TicketGlyph.Draw(ci, new Vector2(rect.Position.X + IconCenterX, centerY), IconPx, n == 0);

        var text = Text(n);
        // The count is left-anchored at the text column, on the shared text baseline.
        float tx = rect.Position.X + TextStartX;
        // The baseline drop is shared with CoinPill so both pills' text lines up when shown side
        // by side.
        float ty = centerY + CoinPill.TextBaselineDrop;
        ci.DrawString(UiType.SemiBold, new Vector2(tx, ty),
                      text, Godot.HorizontalAlignment.Left, -1f, UiType.Heading,
                      RouteStyle.TitleWarm);

        // Uses the same test as WidthFor, so the drawn text always fits the measured width.
        if (refill.Length == 0 || !ShowsRefill(tickets)) return;
        float rx = tx + CountWidth(text);
        ci.DrawString(UiType.Medium, new Vector2(rx, ty), RefillSeparator,
                      Godot.HorizontalAlignment.Left, -1f, RefillFont, RouteStyle.TitleWarm);
        // The separator is advanced by its measured width, the same term as in ClockWidth, so the
        // drawn and measured widths agree.
        rx += UiType.Medium.GetStringSize(RefillSeparator, Godot.HorizontalAlignment.Left, -1f, RefillFont).X;
        ci.DrawString(UiType.Medium, new Vector2(rx, ty), refill,
                      Godot.HorizontalAlignment.Left, -1f, RefillFont, RouteStyle.TitleWarm);
    }
}
