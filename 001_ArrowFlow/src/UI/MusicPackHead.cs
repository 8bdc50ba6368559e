/*
 * Draws the header for the pack held by a MusicPackSheet. It shows a 112-px cover through
 * MusicPackRow.DrawCover, with the ellipsized name and a blurb-and-minutes line beside it. When
 * ProgressText returns a line, that text and a rounded progress bar are drawn underneath. Every
 * value is read from the sheet on each draw and nothing is cached, so the header only changes on
 * QueueRedraw or a palette change.
 */
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The selected pack's head: cover, name, length and
/// progress for a themed pack; name and owned count for the recordings.
/// </summary>
internal sealed partial class MusicPackHead : Control
{
    private readonly MusicPackSheet _sheet;

    public MusicPackHead(MusicPackSheet sheet)
    {
        _sheet = sheet;
        // Ignoring the mouse lets clicks over the header reach other controls.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Subscribing on enter and unsubscribing on exit keeps the static event from holding a
    /// delegate to a node that has left the tree.
    /// </summary>
    public override void _EnterTree() => RouteStyle.PaletteChanged += QueueRedraw;
    public override void _ExitTree() => RouteStyle.PaletteChanged -= QueueRedraw;

    public override void _Draw()
    {
        var pack = _sheet.Pack;
        MusicPackRow.DrawCover(this, pack, new Rect2(0, 0, 112, 112));
        const float textX = 136f;
        // Both text lines are ellipsized to the space right of the text column; a 600-px-wide
        // header leaves 464 px.
        float widest = Size.X - textX;
        string name = UiType.Ellipsize(UiType.Bold, pack.Name, UiType.Title, widest);
        DrawString(UiType.Bold, new Vector2(textX, 48f), name,
            HorizontalAlignment.Left, -1, UiType.Title, RouteStyle.TextDark);
        string detail = UiType.Ellipsize(UiType.Medium,
            $"{pack.Blurb} · {pack.TotalMinutes} min", UiType.Body, widest);
        DrawString(UiType.Medium, new Vector2(textX, 88f), detail,
            HorizontalAlignment.Left, -1, UiType.Body, RouteStyle.TitleWarm);

        int cleared = MusicPackSheet.HighestCleared;
        string? progress = MusicPackSheet.ProgressText(pack, MusicPackSheet.Owns, cleared);
        // A null progress line means neither the progress text nor the bar is drawn.
        if (progress == null) return;
        const float textY = 136f;
        DrawString(UiType.SemiBold, new Vector2(0, textY + 22f), progress,
            HorizontalAlignment.Left, -1, UiType.Body, RouteStyle.TextDark);
        // With a next unlock, the fill is the cleared progress toward it; with none, the bar is
        // full.
        float fraction = MusicPackSheet.NextUnlock(pack, cleared) is { } next
            ? MusicPackSheet.ProgressFraction(cleared, next)
            : 1f;
        var bar = new Rect2(0, textY + 38f, Size.X, 10f);
        CanvasDrawing.DrawRoundedFlatRect(this, bar, RouteStyle.PanelInset, 5f);
        // A zero fraction leaves only the empty track; any positive fraction fills at least 10 px
        // so the 5-px rounded ends fit, e.g. 0.01 of 500 px still draws 10 px.
        if (fraction > 0f)
        {
            CanvasDrawing.DrawRoundedFlatRect(this,
                new Rect2(bar.Position, new Vector2(Mathf.Max(10f, bar.Size.X * fraction), bar.Size.Y)),
                RouteStyle.AccentOrange, 5f);
        }
    }
}
