using Godot;

namespace ArrowFlow.UI;

/// <summary>The opponent line: an avatar with a status dot, a head line and an
/// optional tail beneath it, sized to fit the column they are given.</summary>
internal static class OpponentLineView
{
    internal const float Avatar = 32f;

    private const float LineGap = 4f;

    /// <summary><paramref name="tail"/> may be empty, which makes it a one-line
    /// layout, centred on the row like the two-line one.</summary>
    internal static Layout Measure(Rect2 row, string head, string tail)
    {
        // The text column starts after a 16 margin, the avatar and a 14 gap, and ends 12 short of
        // the row's right edge.
        float x = row.Position.X + 16f + Avatar + 14f;
        float room = row.End.X - 12f - x;
        int headSize = UiType.FitSize(UiType.SemiBold, head, UiType.Body, 16, room);
        // An empty tail gets size zero and no height, so it adds nothing to the block.
        int tailSize = tail.Length > 0
            ? UiType.FitSize(UiType.Medium, tail, UiType.Caption, 16, room) : 0;
        float lineH = UiType.SemiBold.GetAscent(headSize) + UiType.SemiBold.GetDescent(headSize);
        float tailH = tail.Length > 0
            ? LineGap + UiType.Medium.GetAscent(tailSize) + UiType.Medium.GetDescent(tailSize) : 0f;
        // Head and tail are centred as one block on the row, so a one-line layout sits at the same
        // centre as a two-line one.
        float top = row.GetCenter().Y - (lineH + tailH) / 2f;
        // The avatar is centred on the text block rather than the row, keeping it level with the
        // text whether the tail is there or not.
        return new Layout(
            new Rect2(row.Position.X + 16f, (top + top + lineH + tailH) / 2f - Avatar / 2f,
                Avatar, Avatar), x, room,
            headSize, top + UiType.SemiBold.GetAscent(headSize),
            tailSize, tail.Length > 0 ? top + lineH + LineGap + UiType.Medium.GetAscent(tailSize) : 0,
            top, top + lineH + tailH);
    }

    /// <summary>Whether the head and the tail fit in the text column at the sizes
    /// the layout measured.</summary>
    internal static bool Fits(Layout l, string head, string tail) =>
        UiType.SemiBold.GetStringSize(head, HorizontalAlignment.Left, -1, l.HeadSize).X <= l.Room
        && (tail.Length == 0
            || UiType.Medium.GetStringSize(tail, HorizontalAlignment.Left, -1, l.TailSize).X <= l.Room);

    /// <summary><paramref name="l"/> comes from <see cref="Measure"/> on the same
    /// row, so every line draws on a baseline and inside a column that are known to
    /// belong together — the caller is never sizing text itself.</summary>
    internal static void Draw(CanvasItem ci, Layout l, string head, string tail,
        int avatarId, Color dot, Color ink, Color muted, float alpha = 1f)
    {
        AvatarArt.Draw(ci, avatarId, l.AvatarRect, alpha);
        // The status dot is centred 3 in from the avatar's bottom-right corner, so it overlaps the
        // avatar edge.
        ci.DrawCircle(l.AvatarRect.End - new Vector2(3, 3), 6, new Color(dot, dot.A * alpha), true, -1, true);
        ci.DrawString(UiType.SemiBold, new Vector2(l.TextX, l.HeadBaseline), head,
            HorizontalAlignment.Left, -1, l.HeadSize, new Color(ink, ink.A * alpha));
        // Only draws the tail when there is one; an empty tail's baseline from Measure is zero and
        // must not be used.
        if (tail.Length > 0)
            ci.DrawString(UiType.Medium, new Vector2(l.TextX, l.TailBaseline), tail,
                HorizontalAlignment.Left, -1, l.TailSize, new Color(muted, muted.A * alpha));
    }

    internal readonly record struct Layout(Rect2 AvatarRect, float TextX, float Room,
        int HeadSize, float HeadBaseline, int TailSize, float TailBaseline,
        float TextTop, float TextBottom);
}
