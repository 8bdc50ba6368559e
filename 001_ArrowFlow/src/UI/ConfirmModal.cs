using System;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// A two-action modal over the run scene: a cream card with a title, a body line and
/// a cancel / confirm button pair. Used for the duel resignation.
///
/// Keys use <see cref="ModalKeys"/>: both the cancel key and the primary key cancel,
/// with a debounce so the key that opened the sheet never also fires it.
/// </summary>
public partial class ConfirmModal : Control
{
    public string Title { get; set; } = "Leave the duel?";
    public string Body { get; set; } = "This forfeits the current round and ends the match.";
    public string CancelLabel { get; set; } = "Stay";
    public string ConfirmLabel { get; set; } = "Leave";

    public event Action? ConfirmPressed;
    public event Action? CancelPressed;

    /// <summary>
    /// Card centre: CardX 100 plus half of CardWidth 520 gives 360.
    /// </summary>
    private const float CenterX = 360f;
    private const float CardWidth = 520f;
    private const float CardX = 100f;
    private const float CardTop = 460f;
    private const float CardRadius = 32f;
    private const float TitleBaseline = 76f;
    private const float BodyBaseline = 116f;
    private const float ButtonsTop = 156f;
    private const float ButtonHeight = 96f;
    private const float ButtonGap = 16f;
    private const float PadBottom = 32f;
    /// <summary>
    /// Equals ButtonsTop 156 + ButtonHeight 96 + PadBottom 32, so changing any of those needs this
    /// updated too.
    /// </summary>
    private const float CardHeight = 284f;   // title+body+buttons one scale; card owns its density
    private ulong _openedAt;

    /// <summary>The confirm card in the tree, if one is.</summary>
    internal static ConfirmModal? Open { get; private set; }

    public override void _EnterTree() => Open = this;

    public override void _ExitTree()
    {
        if (Open == this) Open = null;
    }

    public override void _Ready()
    {
        // Reference time ModalKeys uses for the debounce, taken once when the sheet enters the
        // tree.
        _openedAt = ModalKeys.Now();
        // Cover the whole screen and swallow clicks; hide the fixed wordmark while this sheet is up.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        SceneTransition.Instance.HideFixedWordmark(this);
        // Invisible tap targets for the two drawn buttons.
        float buttonWidth = 232f, leaveX = CenterX - (buttonWidth * 2f + ButtonGap) / 2f, stayX = leaveX + buttonWidth + ButtonGap;
        // 616 is CardTop 460 + ButtonsTop 156; these rects must match the pills drawn in _Draw.
        // With 232-wide buttons and a 16 gap, the left one starts at 120 and the right at 368.
        Rect2 stayFlat = new(stayX, 616f, buttonWidth, ButtonHeight), leaveFlat = new(leaveX, 616f, buttonWidth, ButtonHeight);
        // The left target cancels and the right confirms, matching CancelLabel drawn left and
        // ConfirmLabel drawn right.
        Button cancelBtn = MakeButton("CancelBtn", leaveFlat, OnCancel);
        Button confirmBtn = MakeButton("ConfirmBtn", stayFlat, OnConfirm);
        // Arrow keys move between the two buttons; cancel holds the initial focus.
        AddChild(new KeyNav(vertical: false, cancelBtn, cancelBtn, confirmBtn));
    }

    private Button MakeButton(string name, Rect2 rect, Action onPressed)
    {
        // Empty styleboxes keep the button clickable and focusable but invisible; _Draw paints its
        // look.
        Button b = new() { Name = name, Position = rect.Position, Size = rect.Size };
        StyleBoxEmpty empty = new();
        b.AddThemeStyleboxOverride("normal", empty); b.AddThemeStyleboxOverride("hover", empty);
        b.AddThemeStyleboxOverride("pressed", empty); b.AddThemeStyleboxOverride("focus", empty);
        b.Pressed += () => { ArrowFlow.Gameplay.AudioManager.Instance?.PlaySfx("ui_open"); onPressed(); };
        AddChild(b);
        return b;
    }

    internal void OnConfirm() => ConfirmPressed?.Invoke();
    internal void OnCancel() => CancelPressed?.Invoke();

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        if (ModalKeys.IsCancel(@event, _openedAt) || ModalKeys.IsPrimary(@event, _openedAt))
        {
            OnCancel();
            // Marks the key consumed so no other node also reacts to it.
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _Draw()
    {
        // The shared atmosphere, centered above the card.
        CanvasDrawing.DrawAuraBackdrop(this, new Vector2(CenterX, 420f), 0d, false);
        Rect2 card = new(CardX, CardTop, CardWidth, CardHeight);
        StyleBoxFlat panel = new() { BgColor = RouteStyle.PanelCream };
        panel.SetCornerRadiusAll(32);
        DrawStyleBox(panel, card);

        // Title and body centered on the card, then the buttons inside its lower part.
        Vector2 titleSize = UiType.SemiBold.GetStringSize(Title, HorizontalAlignment.Center, -1f, UiType.Title);
        // The x is already centred by hand, so Left alignment with no width keeps it as the left
        // edge.
        DrawString(UiType.SemiBold, new Vector2(CenterX - titleSize.X / 2f, card.Position.Y + TitleBaseline), Title, HorizontalAlignment.Left, -1f, UiType.Title, RouteStyle.TextDark);
        Vector2 bodySize = UiType.Medium.GetStringSize(Body, HorizontalAlignment.Center, -1f, UiType.Body);
        DrawString(UiType.Medium, new Vector2(CenterX - bodySize.X / 2f, card.Position.Y + BodyBaseline), Body, HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TitleWarm);

        // Equal pair: a purple cancel pill and an inset confirm pill.
        float buttonWidth = 232f;
        Rect2 leaveRect = new(CenterX - (buttonWidth * 2f + ButtonGap) / 2f, card.Position.Y + ButtonsTop, buttonWidth, ButtonHeight);
        Rect2 stayRect = new(leaveRect.Position.X + buttonWidth + ButtonGap, card.Position.Y + ButtonsTop, buttonWidth, ButtonHeight);
        CanvasDrawing.DrawRoundedFlatRect(this, leaveRect, RouteStyle.AccentPurple, 20f);
        DrawCenteredLabel(leaveRect, CancelLabel, RouteStyle.CtaTitle);
        CanvasDrawing.DrawRoundedFlatRect(this, stayRect, RouteStyle.PanelInset, 20f);
        DrawCenteredLabel(stayRect, ConfirmLabel, RouteStyle.TextDark);
    }

    private void DrawCenteredLabel(Rect2 rect, string text, Color color)
    {
        Vector2 textSize = UiType.Bold.GetStringSize(text, HorizontalAlignment.Center, -1f, UiType.Title);
        // Adding a third of the font size to the vertical middle drops the baseline so the text
        // sits roughly centred.
        DrawString(UiType.Bold, new Vector2(rect.Position.X + (rect.Size.X - textSize.X) / 2f, rect.Position.Y + rect.Size.Y / 2f + UiType.Title / 3f), text, HorizontalAlignment.Left, -1f, UiType.Title, color);
    }
}
