/*
 * Shows a full-screen Godot panel that lists every tip from TipsQueue.SeenTips, with at most one
 * instance open at a time through the static _open guard. _Ready hides the fixed wordmark,
 * snapshots the seen tips and places one invisible button over each row. _Draw paints the header,
 * the cream card and the rows using the same geometry as RowRect, so taps land on the row drawn
 * beneath them. A row press opens a TipCard under the panel's parent, and the back button or
 * Escape closes the panel, optionally restoring the wordmark.
 */
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// Full-screen scroll of every tip the player has seen so far.
/// Wordmark hidden while open (restored on close).
public partial class TipsPanel : Control
{
    /// <summary>
    /// Layout constants shared by RowRect and _Draw; changing one moves both the drawn rows and
    /// their buttons together.
    /// </summary>
    const float MarginX = 48f;
    const float HeaderCenterY = 69.5f;
    const float CardTop = 180f;            // cream card top.
    const float RowHeight = 88f;
    const float CardPad = 8f;
    const float CardRadius = 28f;
    const float EmptyCardHeight = 160f;
    internal const string EmptyText = "Tips you have seen show up here.";

    /// Second Show() while this is valid is a no-op.
    private static TipsPanel? _open;

    public bool RestoreWordmarkOnClose { get; set; } = true;

    /// What's on screen; hit rows use the same list.
    internal Tip[] Listed => _tips;
    /// <summary>
    /// Stays empty until _Ready fills it, so any draw before then shows the empty-state card.
    /// </summary>
    Tip[] _tips = System.Array.Empty<Tip>();

    /// Instantiates the full-screen panel under `host` and returns it,
    /// null when one is already open.
    public static TipsPanel? Show(Node host, bool restoreWordmarkOnClose = true)
    {
        // IsInstanceValid is false for null or a freed panel, so once a closed panel's QueueFree
        // has completed, Show can open a new one.
        if (GodotObject.IsInstanceValid(_open)) return null;
        _open = new TipsPanel { RestoreWordmarkOnClose = restoreWordmarkOnClose };
        host.AddChild(_open);
        return _open;
    }

    public override void _Ready()
    {
        Name = nameof(TipsPanel);
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        SceneTransition.Instance.HideFixedWordmark();

        var back = MakeButton("BackBtn", new Rect2(40f, 37.5f, 64f, 64f));
        back.Pressed += Close;

        // Snapshot taken once; tips seen while the panel is open are not listed until it is
        // reopened.
        _tips = TipsQueue.SeenTips.ToArray();
        for (int i = 0; i < _tips.Length; i++)
        {
            string id = _tips[i].Id;                    // capture per row.
            var row = MakeButton($"TipRow{i}", RowRect(i));
            row.Pressed += () => Open(id);
        }
    }

    /// Opens the card for one tip next to this panel.
    internal TipCard Open(string tipId)
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        return TipCard.ShowOne(GetParent(), tipId, false);
    }

    /// <summary>
    /// With Size.X still 0 the width falls back to 720: 720 - 96 - 16 = 608, and row 2's top is 180
    /// + 8 + 2 * 88 = 364.
    /// </summary>
    Rect2 RowRect(int i) => new(MarginX + CardPad, CardTop + CardPad + i * RowHeight,
        (Size.X > 0f ? Size.X : 720f) - MarginX * 2f - CardPad * 2f, RowHeight);

    Button MakeButton(string name, Rect2 rect)
    {
        var button = new Button();
        button.Name = name;
        button.Position = rect.Position;
        button.Size = rect.Size;
        var flat = new StyleBoxEmpty();
        // Every listed state gets an empty style so the button has no visible background; the
        // row's look comes only from _Draw.
        foreach (string state in new[] { "normal", "hover", "pressed", "focus" })
            button.AddThemeStyleboxOverride(state, flat);
        AddChild(button);
        return button;
    }

    void Close()
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        if (RestoreWordmarkOnClose) SceneTransition.Instance.ShowFixedWordmark();
        QueueFree();
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Echo events are ignored so a held Escape closes once, and the event is consumed so it
        // does not reach other handlers.
        if (@event is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.Escape)
        {
            Close();
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _Draw()
    {
        float width = Size.X;
        DrawRect(new Rect2(Vector2.Zero, Size), RouteStyle.Background);

        Icons.Draw(this, "arrow-back-up", new Vector2(MarginX + 24f, HeaderCenterY), 50f, RouteStyle.TitleWarm);
        var title = UiType.SemiBold.GetStringSize("Tips", HorizontalAlignment.Center, -1, 34);
        DrawString(UiType.SemiBold, new Vector2((width - title.X) / 2f, HeaderCenterY + 12f), "Tips",
            HorizontalAlignment.Left, -1f, 34, RouteStyle.TextDark);

        // Card grows with the list, for example 3 tips give 3 * 88 + 2 * 8 = 280 pixels tall.
        float cardHeight = _tips.Length == 0 ? EmptyCardHeight : _tips.Length * RowHeight + CardPad * 2f;
        DrawRoundedRect(new Rect2(MarginX, CardTop, width - MarginX * 2f, cardHeight),
            CardRadius, RouteStyle.PanelCream);

        if (_tips.Length == 0)
        {
            var empty = UiType.Medium.GetStringSize(EmptyText, HorizontalAlignment.Left, -1f, 20);
            // Centres the text horizontally and lowers the baseline by a third of the font size
            // below the card's middle.
            DrawString(UiType.Medium, new Vector2((width - empty.X) / 2f, CardTop + cardHeight / 2f + 20f / 3f),
                EmptyText, HorizontalAlignment.Left, -1f, 20, RouteStyle.TitleWarm);
            return;
        }
        for (int i = 0; i < _tips.Length; i++)
        {
            // Same row formula as RowRect, which keeps the drawn row and its button aligned.
            float rowTop = CardTop + CardPad + i * RowHeight;
            float centerY = rowTop + RowHeight / 2f;
            Icons.Draw(this, _tips[i].Icon, new Vector2(MarginX + 46f, centerY), 50f, RouteStyle.TitleWarm);
            DrawString(UiType.SemiBold, new Vector2(MarginX + 92f, centerY + 12f), _tips[i].Title,
                HorizontalAlignment.Left, -1f, 26, RouteStyle.TextDark);
        }
    }

    void DrawRoundedRect(Rect2 rect, float radius, Color color)
    {
        var box = new StyleBoxFlat { BgColor = color };
        // The radius is truncated to an int because the corner setter takes whole pixels.
        box.SetCornerRadiusAll((int)radius);
        DrawStyleBox(box, rect);
    }
}
