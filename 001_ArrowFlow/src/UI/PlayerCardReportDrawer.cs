using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// Report a player: a bottom drawer listing the reasons, with an optional short
/// note and a Send action. Sending itself is handed to the caller, which reports
/// back through the `done` callback.
internal sealed partial class PlayerCardReportDrawer : BottomDrawer
{
    internal const string SendName = "SendBtn";
    internal const string BrokenArrowsName = "BrokenArrowsBtn";

    readonly StyleBoxFlat _row = new();
    /// <summary>
    /// One slot per entry in PlayerCardReport.Reasons, so a reason's index is both its button and
    /// its drawn row.
    /// </summary>
    readonly Button[] _reasons = new Button[PlayerCardReport.Reasons.Length];
    Button? _cancel, _brokenArrows;
    string _who = "";
    float _whoWidth;

    /// <summary>
    /// UnderAction reuses RowHeight so the Cancel row below the action is exactly one row tall.
    /// </summary>
    const float SubtitleBaseline = 90f, RowsTop = 124f, RowHeight = 76f, RowGap = 10f, NoteGap = 8f, UnderAction = RowHeight;
    const float IconSize = 64f;
    /// <summary>
    /// Rows step by RowHeight + RowGap; e.g. row 2 starts at 124 + 2 × 86 = 296.
    /// </summary>
    static float RowTop(int i) => RowsTop + i * (RowHeight + RowGap);
    /// <summary>
    /// The note sits one gap below where a next reason row would start, so adding a reason pushes
    /// it down automatically.
    /// </summary>
    static float NoteTop => RowTop(PlayerCardReport.Reasons.Length) + NoteGap;

    /// True while a report is being sent; the action reads "Sending…" meanwhile.
    internal bool Sending { get; private set; }
    /// <summary>
    /// -1 means nothing picked; ReasonText returns "" and ActionReady stays false until a row is
    /// tapped.
    /// </summary>
    internal int Selected { get; private set; } = -1;
    internal LineEdit? Note { get; private set; }

    internal string TitleText => "Report";
    internal string Who => _who;

    readonly string _name;
    readonly System.Action<string, System.Action<bool>> _send;

    /// <summary>
    /// Parameterless form for the engine; its send reports failure at once, so Sending never sticks
    /// on.
    /// </summary>
    public PlayerCardReportDrawer() : this("", (_, done) => done(false)) { }
    internal PlayerCardReportDrawer(string name, System.Action<string, System.Action<bool>> send)
    {
        _name = name;
        _send = send;
    }

    /// The reason to send — the chosen one, plus the note when it isn't blank.
    internal string ReasonText => Selected < 0 ? ""
        : Note!.Text.Trim().Length == 0 ? PlayerCardReport.Reasons[Selected]
        : $"{PlayerCardReport.Reasons[Selected]}: {Note.Text.Trim()}";

    protected override string ActionLabel => Sending ? "Sending…" : "Send";
    protected override string ActionName => SendName;
    protected override float UnderActionHeight => UnderAction;
    // Disabled until a reason is picked.
    protected override bool ActionReady => Selected >= 0 && !Sending;

    internal void Close() => Dismiss();

    protected override void BuildContent()
    {
        // The name is interpolated into the same string we measure, so
        // centering _who uses its real width.
        _who = UiType.Ellipsize(UiType.Medium, $"What's wrong with {_name}?", UiType.Body, ContentWidth);
        _whoWidth = UiType.Medium.GetStringSize(_who, fontSize: UiType.Body).X;
        for (var i = 0; i < _reasons.Length; i++)
        {
            var pick = i; // capture the loop variable, not its final value
            _reasons[i] = AddQuietButton($"Reason{i}", () =>
            {
                Selected = pick;
                Core.HapticFeedback.Selection();
                AudioManager.Instance?.PlaySfx("ui_open");
                // Re-runs layout state so ActionReady and the Send label update as soon as a
                // reason is chosen.
                ApplyOffset();
            });
        }
        Note = new LineEdit
        {
            Name = "ReportNote",
            // ~3 short sentences (120 chars),
            // enough to describe what happened without inviting an essay.
            MaxLength = 120,
            PlaceholderText = "Add a short note (optional)",
        };
        Note.AddThemeFontOverride("font", UiType.Medium);
        Note.AddThemeFontSizeOverride("font_size", UiType.Body);
        var note = new StyleBoxFlat { BgColor = RouteStyle.PanelInset };
        note.SetCornerRadiusAll(20);
        note.SetContentMarginAll(20);
        Note.AddThemeStyleboxOverride("normal", note);
        Note.AddThemeStyleboxOverride("focus", note);
        AddChild(Note);

        _brokenArrows = AddQuietButton(BrokenArrowsName, () =>
        {
            Core.HapticFeedback.Selection();
            ShopPanel.OpenUrl("https://game.example/broken-arrows");
        });
        _brokenArrows.AccessibilityName = "Broken Arrows";
        _brokenArrows.TooltipText = "Broken Arrows";

        _cancel = AddQuietButton("CancelBtn", Dismiss);
        _cancel.Text = "Cancel";
        _cancel.AddThemeFontOverride("font", UiType.SemiBold);
        _cancel.AddThemeFontSizeOverride("font_size", UiType.Body);

        // Paired with the unsubscribe in _ExitTree so a freed drawer is not repainted on palette
        // changes.
        RouteStyle.PaletteChanged += ApplyTheme;
        ApplyTheme();
        ApplyLayout();
    }

    /// A flat, unfocusable button whose press is ignored when it ended a swipe.
    Button AddQuietButton(string name, System.Action pressed)
    {
        var b = new Button
        {
            Name = name,
            // Never "focused": these are taps, and a focus ring would be the only
            // system look in the card.
            FocusMode = Control.FocusModeEnum.None,
            Flat = true,
        };
        var none = new StyleBoxEmpty();
        foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            b.AddThemeStyleboxOverride(state, none);
        // A tap that ended a swipe of the drawer must not pick a reason or open the link.
        b.Pressed += () => { if (!PressWasSwipe) pressed(); };
        AddChild(b);
        return b;
    }

    void ApplyTheme()
    {
        // One note object — repainting `normal` is the whole job, because `focus`
        // holds the same instance.
        Note!.AddThemeColorOverride("font_color", RouteStyle.TextDark);
        Note.AddThemeColorOverride("font_placeholder_color", new Color(RouteStyle.TitleWarm, 0.7f));
        Note.AddThemeColorOverride("caret_color", RouteStyle.TextDark);
        ((StyleBoxFlat)Note.GetThemeStylebox("normal")).BgColor = RouteStyle.PanelInset;
        foreach (var c in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
            _cancel!.AddThemeColorOverride(c, RouteStyle.TitleWarm);
        QueueRedraw();
    }

    public override void _ExitTree() => RouteStyle.PaletteChanged -= ApplyTheme;

    protected override void ApplyLayout()
    {
        foreach (var r in _reasons) r.Size = new Vector2(ContentWidth, RowHeight);
        Note!.Size = new Vector2(ContentWidth, RowHeight);
        _cancel!.Size = new Vector2(ContentWidth, RowHeight);
        _brokenArrows!.Size = new Vector2(IconSize, IconSize);
    }

    protected override void MoveContent(float top)
    {
        // Same 48 offset as the pad in _Draw, so the transparent buttons land on the rows painted
        // there.
        var x = top + 48f;
        for (var i = 0; i < _reasons.Length; i++)
            _reasons[i].Position = new Vector2(40f, x + RowTop(i));
        Note!.Position = new Vector2(40f, x + NoteTop);
        // Cancel follows the action, not the note, so it moves with ActionTop and sits 12 below
        // the under-action band.
        _cancel!.Position = new Vector2(40f, top + ActionTop + (UnderAction + 12f));
        // 616 matches the icon rect in _Draw; the button is an invisible hit area over the drawn
        // icon.
        _brokenArrows!.Position = new Vector2(616f, x);
    }

    // OnAction — send. `done` can fire after the drawer is gone; the callback
    // checks IsInstanceValid before touching a control.
    protected override void OnAction()
    {
        // Guards against double sends and against a tap landing after dismissal.
        if (Selected < 0 || Sending || Dismissed) return;
        Core.HapticFeedback.Selection();
        AudioManager.Instance?.PlaySfx("ui_open");
        // Set before calling _send, because a caller that answers synchronously clears it again
        // inside the call.
        Sending = true;
        ApplyOffset();
        _send(ReasonText, _ =>
        {
            // done may arrive after the node is freed; touching Sending or layout then would hit a
            // disposed object.
            if (!GodotObject.IsInstanceValid(this)) return;
            // Success and failure both just re-enable the action; the result flag is ignored here.
            Sending = false;
            ApplyOffset();
        });
    }

    void DrawBrokenArrowsIcon(Rect2 rect)
    {
        DrawCircle(rect.GetCenter(), rect.Size.X / 2f, RouteStyle.PanelInset, true, -1f, true);
        var c = rect.GetCenter();
        var from = c + new Vector2(-9f, 9f);
        var to = c + new Vector2(9f, -9f);
        DrawLine(from, to, RouteStyle.TextDark, 2.5f, true);
        DrawLine(to, to + new Vector2(-10f, 0f), RouteStyle.TextDark, 2.5f, true);
        DrawLine(to, to + new Vector2(0f, 10f), RouteStyle.TextDark, 2.5f, true);
    }

    public override void _Draw()
    {
        base._Draw();
        var pad = SheetRect.Position.Y + 48f;
        DrawTitle(this, TitleText, pad, 40f, ContentWidth);
        DrawBrokenArrowsIcon(new Rect2(616f, pad, IconSize, IconSize));
        // Centred inside the 40-pixel left margin using the width measured in BuildContent.
        DrawString(UiType.Medium, new Vector2(40f + (ContentWidth - _whoWidth) / 2f, pad + SubtitleBaseline), _who,
            HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TitleWarm);
        _row.BgColor = RouteStyle.PanelInset;
        _row.BorderColor = RouteStyle.AccentOrange; // the chosen row's outline
        _row.SetCornerRadiusAll(20);
        for (var i = 0; i < _reasons.Length; i++)
        {
            var r = new Rect2(40f, pad + RowTop(i), ContentWidth, RowHeight);
            // Only the chosen row gets a border; others draw with width 0 from the same reused
            // stylebox.
            _row.SetBorderWidthAll(i == Selected ? 3 : 0);
            DrawStyleBox(_row, r);
            // +8 roughly drops the baseline to centre the text vertically in the 76-high row.
            DrawString(UiType.SemiBold, new Vector2(r.Position.X + 24f, r.GetCenter().Y + 8f), PlayerCardReport.Reasons[i],
                HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TextDark);
        }
        // The Note and the buttons draw themselves.
    }
}
