using System;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The Help screen's Tips list (UI brief §5.3): every contextual tip the games
/// raise (<see cref="Tips.All"/>), each row with its glyph and its
/// category, pushing that tip's card.
/// </summary>
internal sealed partial class TipsSheet : ListSheet
{
    internal const string Title = "Tips";

    // One icon column and a two-line row.
    private const float RowH = 88f;
    private const float IconX = 44f;
    private const float TextX = 92f;
    private const float RightPad = 24f;
    private const float NameBaseline = 40f;
    private const float GroupBaseline = 68f;

    private Tip[] _tips = Array.Empty<Tip>();

    private static TipsSheet _open;
    /// <summary>
    /// A sheet that has been freed or queued for deletion counts as closed, so a new one can open
    /// even while _open still holds the old reference.
    /// </summary>
    internal static TipsSheet Current =>
        _open is { } t && GodotObject.IsInstanceValid(t) && !t.IsQueuedForDeletion() ? t : null;

    /// <summary>The tips on offer, in list order.</summary>
    internal Tip[] Listed => _tips;

    public static TipsSheet Show(Node host)
    {
        // Returns null without haptics when a tips sheet is already open or a drawer is open under
        // the host, so callers must handle null.
        if (Current is not null || DrawerOpenUnder(host))
        {
            return null;
        }
        HapticFeedback.Selection();
        _open = new TipsSheet();
        host.AddChild(_open);
        return _open;
    }

    protected override string Heading => Title;
    protected override int RowCount => _tips.Length;
    protected override float RowHeight => RowH;

    protected override void BuildContent()
    {
        Name = nameof(TipsSheet);
        // The tips are copied once at build time; RowCount and DrawRow index this array, so it has
        // to be filled before base.BuildContent builds the rows.
        _tips = Tips.All.ToArray();
        base.BuildContent();
    }

    protected override void BuildRows()
    {
        for (int i = 0; i < _tips.Length; i++)
        {
            // Capture the tip's id, not the loop index.
            string id = _tips[i].Id;
            AddRowButton($"TipRow{i}", i, () => Open(id));
        }
    }

    /// <summary>
    /// Open a tip's card over this sheet's parent (main.md §7.9).
    /// </summary>
    internal TipCard Open(string tipId)
    {
        AudioManager.Instance?.PlaySfx("ui_open", 1f, false);
        // The card is added to the parent rather than to this sheet, so it can outlive the list.
        return TipCard.ShowOne(GetParent(), tipId, false);
    }

    protected override void DrawRow(CanvasItem ci, int index, Rect2 rect)
    {
        var tip = _tips[index];
        float tx = rect.Position.X + TextX;
        // The text width stops RightPad short of the row's edge, and both lines are ellipsized to
        // fit that width.
        float w = rect.Size.X - TextX - RightPad;

        // The icon's Y offset is half of RowH (88), so the icon is centred vertically in the row.
        Icons.Draw(ci, tip.Icon, new Vector2(rect.Position.X + IconX, rect.Position.Y + RowH / 2f), 50f,
            RouteStyle.TitleWarm);
        ci.DrawString(UiType.SemiBold, new Vector2(tx, rect.Position.Y + NameBaseline),
            UiType.Ellipsize(UiType.SemiBold, tip.Title, UiType.Heading, w), HorizontalAlignment.Left, -1,
            UiType.Heading, RouteStyle.TextDark);
        ci.DrawString(UiType.Medium, new Vector2(tx, rect.Position.Y + GroupBaseline),
            UiType.Ellipsize(UiType.Medium, tip.Group, UiType.Caption, w), HorizontalAlignment.Left, -1,
            UiType.Caption, RouteStyle.TitleWarm);
    }
}
