/*
 * Draws a dashed gold-bordered note bar holding a ticket glyph and up to three lines of Body text.
 * NoteContent works out where the glyph and text go: left-aligned from a 24-unit inset, or, with
 * center set, shrunk to the measured text width and centred in the bar. DrawTicketNote draws the
 * border, then places the glyph and text from that rectangle.
 */
using Godot;

namespace ArrowFlow.UI;

// Shared drawing helpers for the invite drawer's bodies: the dashed gold ticket-note bar and its
// content-hugging layout (`center` centres the hugged content).
internal static class InviteDrawing {
  internal const float NoteHeight = 104;
  const float GlyphSize = 36, Dash = 10;

  internal static Rect2 NoteContent(Rect2 r, string text, bool center) {
    float edge = r.Position.X + 24;
    // Left mode: the content runs from 24 in to 20 short of the right edge.
    if (!center) return new(edge, r.Position.Y, r.End.X - edge - 20, r.Size.Y);
    // Example: a 600-wide bar leaves 600 - 24 - 36 - 20 - 20 = 500 for text.
    float width = r.End.X - edge - GlyphSize - 20 - 20;
    // The measured text width gets 2 units of slack, capped at the available width.
    float textWidth = Mathf.Min(width, UiType.Medium.GetMultilineStringSize(text, width: width, fontSize: UiType.Body).X + 2);
    float content = GlyphSize + 20 + textWidth;
    return new(r.Position.X + (r.Size.X - content) / 2, r.Position.Y, content, r.Size.Y);
  }

  internal static void DrawTicketNote(CanvasItem ci, StyleBoxFlat box, Rect2 r, string text, bool center = false) {
    var dash = new Color(RouteStyle.TextGold, 0.55f);
    Vector2 a = r.Position, b = new(r.End.X, r.Position.Y), c = r.End, d = new(r.Position.X, r.End.Y);
    ci.DrawDashedLine(a, b, dash, 2, Dash); ci.DrawDashedLine(b, c, dash, 2, Dash);
    ci.DrawDashedLine(c, d, dash, 2, Dash); ci.DrawDashedLine(d, a, dash, 2, Dash);
    Rect2 content = NoteContent(r, text, center);
    TicketGlyph.Draw(ci, new Vector2(content.Position.X + GlyphSize / 2, r.Position.Y + r.Size.Y / 2), GlyphSize, false);
    float textX = content.Position.X + GlyphSize + 20;
    // In centred mode the text ends where the hugged content ends; otherwise it runs to 20 short
    // of the bar's right edge.
    float width = center ? content.End.X - textX : r.End.X - textX - 20;
    float lines = UiType.Medium.GetMultilineStringSize(text, width: width, fontSize: UiType.Body).Y;
    // The measured block height centres the text vertically, and adding the ascent turns that top
    // edge into the first baseline.
    ci.DrawMultilineString(UiType.Medium, new Vector2(textX, r.Position.Y + (r.Size.Y - lines) / 2 + UiType.Medium.GetAscent(UiType.Body)),
      text, width: width, fontSize: UiType.Body, maxLines: 3, modulate: RouteStyle.TextDark);
  }
}
