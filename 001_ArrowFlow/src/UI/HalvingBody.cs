using System;
using System.Collections.Generic;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The halving sheet's body: a Control that paints the header, the counter card, the parts,
/// the flavor line and the miners list. The same layout walk measures and paints, so the sheet's
/// height always matches what it draws.
/// </summary>
internal sealed partial class HalvingBody : Control
{
    private static readonly Color YouInk = new Color("FFFFFF");
    private static readonly FontVariation Italic = new() { BaseFont = UiType.Medium, VariationTransform = new Transform2D(new Vector2(1.0f, 0.0f), new Vector2(0.2f, 1.0f), Vector2.Zero) };

    internal float ContentWidth;
    private HalvingState _state;
    private HalvingSheet.Status _status;
    private float _shown;        // the live count (SetLive)
    private string _subtitle = "";
    private string _countText = "—";   // the counter's face
    private long _countShown = long.MinValue;
    private float _partsTop;     // the layout walk's landmarks (SectionTops): where each
    private float _funTop;       // section starts
    private float _minersTop;
    private readonly StyleBoxFlat _box = new();

    /// <summary>The miners rows fire on a press — the row index and whether the press came down a
    /// keyboard or a stick rather than a tap.</summary>
    internal event Action<int, bool> RowPressed;
    private readonly StyleBoxFlat _hitBox = new();
    private readonly StyleBoxFlat _focusBox = new() { BgColor = Colors.Transparent };
    private readonly List<Button> _rowButtons = new();
    private readonly List<float> _rowTops = new();
    private int _selectedRow = -1;

    public HalvingBody()
    {
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Called whenever the state or status changes. Resetting _countShown forces the next SetLive
    /// to rebuild the counter text against the new state, even when the rounded count is unchanged.
    /// </summary>
    internal void Set(HalvingState state, HalvingSheet.Status status)
    {
        _state = state;
        _status = status;
        _countShown = long.MinValue;
        // The minimum size must be set before SyncRowButtons. Height() runs the walk, and the walk
        // refills _rowTops, which the button sync counts and positions from.
        CustomMinimumSize = new Vector2(ContentWidth, Height());
        SyncRowButtons();
        QueueRedraw();
    }

    /// <summary>One button per row: surplus buttons are freed, missing ones made, and every one
    /// is moved onto its row.</summary>
    private void SyncRowButtons()
    {
        _hitBox.BgColor = new Color(RouteStyle.TextDark, 0.08f);
        _hitBox.SetCornerRadiusAll((int)RowRadius);
        _focusBox.BorderColor = RouteStyle.AccentOrange;
        _focusBox.SetBorderWidthAll(2);
        _focusBox.SetCornerRadiusAll((int)RowRadius);
        // The number of rows comes from the walk's _rowTops, not from Rows. When the list is empty
        // no tops are recorded, so every button is freed.
        int count = _rowTops.Count;
        while (_rowButtons.Count > count)
        {
            // Surplus buttons are taken from the end, so the buttons that stay keep their index.
            // Each button's captured index must match its row.
            Button gone = _rowButtons[^1];
            _rowButtons.RemoveAt(_rowButtons.Count - 1);
            // The button is detached right away so it stops counting as a child and taking input.
            // QueueFree only frees it at the end of the frame.
            RemoveChild(gone);
            gone.QueueFree();
        }

        while (_rowButtons.Count < count)
            _rowButtons.Add(MakeRowButton(_rowButtons.Count));

        for (int i = 0; i < count; i++)
        {
            Rect2 r = RowRect(i);
            _rowButtons[i].Position = r.Position;
            _rowButtons[i].Size = r.Size;
        }
    }

    private Button MakeRowButton(int index)
    {
        var button = new Button { Name = $"Miner{index}", MouseFilter = MouseFilterEnum.Pass };
        button.AddThemeStyleboxOverride("normal", new StyleBoxEmpty());
        button.AddThemeStyleboxOverride("disabled", new StyleBoxEmpty());
        button.AddThemeStyleboxOverride("hover", _hitBox);
        button.AddThemeStyleboxOverride("pressed", _hitBox);
        button.AddThemeStyleboxOverride("hover_pressed", _hitBox);
        button.AddThemeStyleboxOverride("focus", _focusBox);
        // byKey is captured per button. It keeps the kind of the last input event that reached
        // this button, and Pressed reads it when it fires. A mouse or touch event sets it back to
        // false.
        bool byKey = false;
        button.Pressed += () => RowPressed?.Invoke(index, byKey);
        button.GuiInput += e =>
        {
            byKey = e is InputEventKey || e is InputEventJoypadButton;
            // Only a mouse release triggers this. Keyboard and joypad presses keep the focus, so
            // the focus box stays visible while the player navigates by key.
            if (e is InputEventMouseButton mb && !mb.Pressed)    // a released click gives up
                button.CallDeferred(Control.MethodName.ReleaseFocus);  // the focus it took
        };
        AddChild(button);
        return button;
    }

    /// <summary>The highlighted row; changing it repaints.</summary>
    internal int SelectedRow
    {
        get => _selectedRow;
        set
        {
            if (_selectedRow == value) return;
            _selectedRow = value;
            QueueRedraw();
        }
    }

    /// <summary>How many rows the buttons serve: the listed rows plus the player's own when
    /// listed apart.</summary>
    internal int RowCount => _rowButtons.Count;

    /// <summary>One row's own button, or null outside the range.</summary>
    internal Button RowButton(int index) => index < 0 || index >= _rowButtons.Count ? null : _rowButtons[index];
    /// <summary>
    /// The hit rect is 40 tall inside a 46-tall row slot. That leaves a 6-unit gap between rows,
    /// which belongs to no row.
    /// </summary>
    internal Rect2 RowRect(int index) => new(0.0f, _rowTops[index], ContentWidth, 40.0f);

    internal int RowIndexAt(Vector2 local)
    {
        for (int i = 0; i < _rowTops.Count; i++)
            if (RowRect(i).HasPoint(local)) return i;
        return -1;
    }

    private const float CounterTop = 120.0f;
    private const float CounterPad = 28.0f;
    private const float CounterHeight = 250.0f;
    private const float RowHeight = 46.0f;
    private const float HeadingGap = 44.0f;
    private const float PartGap = 22.0f;
    private const float LabelWidth = 184.0f;
    private const float SectionGap = 44.0f;
    private const float RowRadius = 14.0f;
    private const float SubtitleBaseline = 94.0f;

    /// <summary>Updates the live count and subtitle, repainting only when either visibly changes.</summary>
    internal void SetLive(float shown, string subtitle)
    {
        // Rounding to the nearest whole count means the face only changes when a new integer is
        // reached. For example, 1234.4 shows as 1234 and 1234.6 shows as 1235.
        long count = (long)Mathf.Round(shown);
        // The repaint decision is made before the fields are overwritten, so it compares against
        // the values drawn last time.
        bool repaint = _subtitle != subtitle || count != _countShown;
        _shown = shown;
        _subtitle = subtitle;
        if (count != _countShown)
        {
            _countShown = count;
            _countText = HalvingSheet.CounterBig(_state, count);
        }

        if (repaint) QueueRedraw();
    }

    /// <summary>The sheet's height, measured by the same walk that paints.</summary>
    internal float Height()
    {
        Walk(draw: false, out float h);
        return h;
    }

    /// <summary>
    /// This runs a measuring walk only for its return value: the empty-list message, or "" when
    /// there are rows. As a side effect it also refreshes _rowTops and the section tops.
    /// </summary>
    internal string EmptyText => Walk(draw: false, out _);

    /// <summary>The listed miners: the top set, then the player's own row when it isn't
    /// among them.</summary>
    internal IReadOnlyList<HalvingMiner> Rows
    {
        get
        {
            if (_state == null) return System.Array.Empty<HalvingMiner>();
            var rows = new List<HalvingMiner>(_state.Miners);
            // The own row is appended only when no listed miner is already marked as the player.
            // This keeps the player from appearing twice.
            if (_state.Own is { } own && !rows.Exists(r => r.IsPlayer)) rows.Add(own);
            return rows;
        }
    }

    /// <summary>The section tops: where each major section starts — the caption, the parts, the
    /// flavor line, the miners. Read from the same walk Height runs, so they can't drift from
    /// what the sheet paints.</summary>
    internal (float caption, float parts, float fun, float miners) SectionTops
    {
        // Height() is called only for its side effect of refreshing _partsTop, _funTop and
        // _minersTop.
        get { Height(); return (CounterTop, _partsTop, _funTop, _minersTop); }
    }

    /// <summary>
    /// This is true exactly when the own row was appended by Rows. In that case the last row is the
    /// player's.
    /// </summary>
    private bool OwnListedApart => _state != null && Rows.Count > _state.Miners.Count;

    public override void _Draw() => Walk(draw: true, out _);

    /// <summary>
    /// One layout walk shared by drawing and measuring — the control and its sizer read the same
    /// rects, so the sheet can't outgrow what it paints.
    /// </summary>
    private string Walk(bool draw, out float height)
    {
        if (draw) DrawHeader();
        float y = CounterTop;
        if (draw) DrawCounter(y);
        // The 34 units are the gap between the counter card and the first part.
        y += CounterHeight + 34.0f;
        _partsTop = y;
        var parts = HalvingSheet.Parts(_state);
        float labelW = LabelWidth;
        // The label column widens to fit the widest label, never narrower than LabelWidth. The
        // extra 4 units keep the bold text from clipping at the column edge.
        foreach ((string label, _) in parts)
            labelW = Mathf.Max(labelW, UiType.Bold.GetStringSize(label, HorizontalAlignment.Left, -1f, UiType.Body).X + 4.0f);
        float valueLeft = labelW + 8.0f;
        float valueW = ContentWidth - valueLeft;
        foreach ((string label, string value) in parts)
        {
            // Each part is as tall as its wrapped value, but never shorter than one body line plus
            // 8. This keeps empty or short values from collapsing the row.
            float rowH = Mathf.Max(UiType.Medium.GetMultilineStringSize(value, HorizontalAlignment.Left, valueW, UiType.Body).Y, UiType.Body + 8.0f);
            if (draw)
            {
                DrawString(UiType.Bold, new Vector2(0.0f, y + UiType.Body), label, HorizontalAlignment.Left, labelW, UiType.Body, RouteStyle.AccentOrange);
                DrawMultilineString(UiType.Medium, new Vector2(valueLeft, y + UiType.Body), value, HorizontalAlignment.Left, valueW, UiType.Body, modulate: RouteStyle.TextDark);
            }

            y += rowH + PartGap;
        }

        _funTop = y;
        const string funText = "Just like Bitcoin, coins get rarer over time.";
        float funH = Italic.GetMultilineStringSize(funText, HorizontalAlignment.Center, ContentWidth, UiType.Body).Y;
        if (draw) DrawMultilineString(Italic, new Vector2(0.0f, y + UiType.Body), funText, HorizontalAlignment.Center, ContentWidth, UiType.Body, modulate: RouteStyle.TitleWarm);
        y += funH + SectionGap;
        _minersTop = y;
        if (draw)
        {
            // The miners' caption and the line beneath it.
            DrawString(UiType.SemiBold, new Vector2(0.0f, y + CounterPad * UiType.TextScale), "Top Miners", HorizontalAlignment.Left, -1, UiType.Heading, RouteStyle.TextDark);
            DrawString(UiType.Medium, new Vector2(0.0f, y + 56.0f * UiType.TextScale), "Most levels cleared this era", HorizontalAlignment.Left, -1, UiType.Body, RouteStyle.TitleWarm);
        }

        // 70 units are reserved, scaled, for the caption and subtitle. This space is taken whether
        // or not it is drawn, so measuring and painting agree.
        y += 70.0f * UiType.TextScale;
        var rows = Rows;
        // The row tops are rebuilt on every walk, including measure-only walks. Anything that
        // reads them depends on a walk having run after the last Set.
        _rowTops.Clear();
        string empty = "";
        if (rows.Count == 0)
        {
            // When there is no state, the message depends on the status: offline, failed, or still
            // loading. When state exists but has no miners, the list is simply empty.
            empty = _state == null
                ? (_status == HalvingSheet.Status.Offline ? "Connect to see the miners" : _status == HalvingSheet.Status.Failed ? "Couldn't load the miners" : "Loading…")
                : "No clears counted yet — be the first";
            if (draw) DrawString(UiType.Medium, new Vector2(0.0f, y + 30.0f), empty, HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TitleWarm);
            // A single row's height is reserved for the message, but no row top is added. This
            // keeps the empty message from being selectable.
            y += RowHeight;
        }

        for (int i = 0; i < rows.Count; i++)
        {
            // A 10-unit gap sets the appended own row apart from the top set. It is added before
            // the top is recorded, so the hit rect follows the gap.
            if (OwnListedApart && i == rows.Count - 1) y += 10.0f;    // the own row, set apart
            _rowTops.Add(y);
            if (draw)
            {
                // The selection highlight reuses the hover color, so a selected row looks the same
                // as a hovered one.
                if (i == _selectedRow) DrawFlat(RowRect(i), _hitBox.BgColor, (int)RowRadius);
                DrawRow(rows[i], y);
            }

            y += RowHeight;
        }

        // The trailing 8 units are bottom padding below the last row.
        height = y + 8.0f;
        return empty;
    }

    private void DrawFlat(Rect2 rect, Color color, int radius)
    {
        // One StyleBoxFlat is shared by all flat fills. Its color and radius are overwritten on
        // each call, before the style box is drawn.
        _box.BgColor = color;
        _box.SetCornerRadiusAll(radius);
        DrawStyleBox(_box, rect);
    }

    private void DrawHeader()
    {
        // The title with its coin icon, then the live subtitle centered beneath.
        Icons.Draw(this, "currency-bitcoin", BottomDrawer.DrawTitle(this, "The Halving", 0f, 0f, ContentWidth, 46.0f), 46.0f, HalvingSheet.CoinOrange);
        Vector2 subSize = UiType.Medium.GetStringSize(_subtitle, HorizontalAlignment.Left, -1f, UiType.Body);
        DrawString(UiType.Medium, new Vector2((ContentWidth - subSize.X) / 2.0f, SubtitleBaseline), _subtitle, HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TitleWarm);
    }

    private void DrawCounter(float top)
    {
        DrawFlat(new Rect2(0.0f, top, ContentWidth, CounterHeight), RouteStyle.PanelInset, 36);
        float left = CounterPad;
        // The bar width is the content width minus the card padding on both sides, 2 × 28.
        float barW = ContentWidth - 56.0f;
        float y = top + CounterPad + RowHeight;
        DrawString(UiType.Bold, new Vector2(left, y), _countText, HorizontalAlignment.Left, -1f, UiType.Hero, RouteStyle.TextDark);
        Vector2 scopeSize = UiType.Medium.GetStringSize("Levels cleared by all players", HorizontalAlignment.Left, -1f, UiType.Body);
        DrawString(UiType.Medium, new Vector2(left + barW - scopeSize.X, y), "Levels cleared by all players", HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TitleWarm);
        var bar = new Rect2(left, top + 102.0f, barW, 20.0f);
        DrawFlat(bar, RouteStyle.TitleWarm with { A = 0.22f }, 10);
        float fill = HalvingSheet.TrackFill(_state, _shown);
        // The fill is clamped to at least the bar's height, so a small nonzero fill still shows as
        // a full rounded cap instead of a sliver.
        if (fill > 0.0f) DrawFlat(new Rect2(bar.Position, new Vector2(Mathf.Max(bar.Size.Y, bar.Size.X * fill), bar.Size.Y)), HalvingSheet.CoinOrange, 10);
        // This is the midpoint tick. MarkerText is centered beneath it.
        DrawRect(new Rect2(bar.Position.X + bar.Size.X / 2.0f - 2.0f, bar.Position.Y - 8.0f, 4.0f, bar.Size.Y + 16.0f), RouteStyle.TextDark with { A = 0.6f });

        float ticksY = bar.End.Y + 36.0f;
        DrawString(UiType.Medium, new Vector2(left, ticksY), "0", HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TitleWarm);
        string marker = HalvingSheet.MarkerText(_state);
        Vector2 markerSize = UiType.Medium.GetStringSize(marker, HorizontalAlignment.Left, -1f, UiType.Body);
        DrawString(UiType.Medium, new Vector2(left + (barW - markerSize.X) / 2.0f, ticksY), marker, HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TitleWarm);
        string max = HalvingSheet.MaxText(_state);
        Vector2 maxSize = UiType.Medium.GetStringSize(max, HorizontalAlignment.Left, -1f, UiType.Body);
        DrawString(UiType.Medium, new Vector2(left + barW - maxSize.X, ticksY), max, HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TitleWarm);
        string reward = HalvingSheet.RewardValue(_state);
        Vector2 chipSize = UiType.Bold.GetStringSize(reward, HorizontalAlignment.Left, -1f, UiType.Body);
        var chip = new Rect2(left, ticksY + 24.0f, chipSize.X + 44.0f, 52.0f);
        DrawFlat(chip, HalvingSheet.CoinOrange with { A = 0.20f }, 26);
        DrawString(UiType.Bold, new Vector2(chip.Position.X + 22.0f, chip.Position.Y + 26.0f + UiType.Body / 2.8f), reward, HorizontalAlignment.Left, -1f, UiType.Body, HalvingSheet.CoinOrange);
        string small = HalvingSheet.CounterSmall(_state, _status);
        if (small.Length > 0)
        {
            Vector2 smallSize = UiType.SemiBold.GetStringSize(small, HorizontalAlignment.Left, -1f, UiType.Body);
            DrawString(UiType.SemiBold, new Vector2(left + barW - smallSize.X, chip.Position.Y + 26.0f + UiType.Body / 2.8f), small, HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.AccentOrange);
        }
    }

    /// <summary>The player's own row takes the accent tint; the rest paint plain.</summary>
    private void DrawRow(HalvingMiner miner, float y)
    {
        float rowH = 40.0f;
        if (miner.IsPlayer)
        {
            DrawFlat(new Rect2(0.0f, y, ContentWidth, rowH), RouteStyle.AccentOrange with { A = 0.22f }, (int)RowRadius);
            DrawRect(new Rect2(0.0f, y + 8.0f, 4.0f, rowH - 16.0f), RouteStyle.AccentOrange);
        }

        float baseline = y + rowH / 2.0f + UiType.Body / 2.8f;
        Color ink = miner.IsPlayer ? RouteStyle.AccentOrange : RouteStyle.TitleWarm;
        // A rank of zero or less means the player is unranked and shows as a dash.
        DrawString(UiType.SemiBold, new Vector2(16.0f, baseline), miner.Rank > 0 ? miner.Rank.ToString() : "–", HorizontalAlignment.Left, -1f, UiType.Body, ink);

        // The rank leads, then the name and its tags; the clears ride the trailing edge.
        float nameMax = ContentWidth - 300.0f;
        Font nameFont = miner.IsPlayer ? UiType.Bold : UiType.SemiBold;
        DrawString(nameFont, new Vector2(70.0f, baseline), miner.Name, HorizontalAlignment.Left, nameMax, UiType.Body, RouteStyle.TextDark);
        // Tags start just after the name's drawn width, capped at nameMax so a clipped name
        // doesn't push them further right.
        float tagX = 70.0f + Mathf.Min(nameFont.GetStringSize(miner.Name, HorizontalAlignment.Left, -1f, UiType.Body).X, nameMax) + 12.0f;
        if (miner.IsPlayer) tagX += DrawTag(tagX, y, rowH, "YOU", RouteStyle.AccentOrange, YouInk) + 8.0f;
        // The flag tag is drawn only for exactly two characters. Any other length is skipped.
        if (miner.Flag.Length == 2) DrawTag(tagX, y, rowH, miner.Flag, RouteStyle.PanelInset, RouteStyle.TitleWarm);
        string clears = HalvingClient.FormatCount(miner.Clears);
        Vector2 countWidth = UiType.SemiBold.GetStringSize(clears, HorizontalAlignment.Left, -1f, UiType.Body);
        DrawString(UiType.SemiBold, new Vector2(ContentWidth - 16.0f - countWidth.X, baseline), clears, HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TextDark);
    }

    /// <summary>A small rounded tag, left at x; returns its own width (the cursor's next seat).</summary>
    private float DrawTag(float x, float y, float rowH, string text, Color fill, Color ink)
    {
        Vector2 textSize = UiType.Bold.GetStringSize(text, HorizontalAlignment.Left, -1, UiType.Caption);
        // Pills are at least 40 wide, so short text such as two-letter flags gets the same width.
        var pill = new Rect2(x, y + 4.0f, Mathf.Max(40.0f, textSize.X + 20.0f), rowH - 8.0f);
        DrawFlat(pill, fill, 10);
        DrawString(UiType.Bold, new Vector2(pill.Position.X + (pill.Size.X - textSize.X) / 2.0f, pill.Position.Y + pill.Size.Y / 2.0f + UiType.Caption / 2.8f), text, HorizontalAlignment.Left, -1f, UiType.Caption, ink);
        return pill.Size.X;
    }
}
