using System;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

// Tap a friend → card + Challenge. Challenge closes this sheet and opens the
// duel sheet with the friend seeded in, using the picked best-of and arrow
// count.
//
// The handle takes a 48px strip at the top of the sheet. Challenge stays
// DISABLED while the friend is busy; when the player has no tickets the green
// action routes to the ticket top-up instead.
internal sealed partial class FriendSheet : BottomDrawer
{
    internal const string ChallengeLabel = "Challenge";
    internal const string BusyLabel = "Busy";
    internal const string ViewCardLabel = "View card";
    internal const string GetTicketsLabel = "Get tickets";

    private readonly FriendFace _face;
    private readonly int _bestOf;
    private readonly int _minArrows;
    private readonly string _picks;
    private readonly Action _getTickets;
    private FriendSheetBody _body;

    // `getTickets` routes the dead-end out, so the sheet keeps no
    // economy-refresh plumbing of its own.
    internal FriendSheet(FriendFace face, int bestOf, int minArrows, Action getTickets)
    {
        _face = face;
        _bestOf = bestOf;
        _minArrows = minArrows;
        _getTickets = getTickets;
        // With bestOf 5 and minArrows 0 this reads "Best of 5 · Auto arrows · 1 ticket"; any
        // positive count, e.g. 12, gives "12+ arrows".
        _picks = $"Best of {bestOf} · {(minArrows > 0 ? $"{minArrows}+ arrows" : "Auto arrows")} · 1 ticket";
    }

    // Parameterless constructor so Godot can instance the node.
    public FriendSheet() : this(new FriendFace("", "", 0, 0, false, 0, false), 3,
        0, () => { }) { }

    internal FriendFace Face => _face;
    internal string Picks => _picks;
    internal bool Busy => _face.Busy;

    // Online and broke → the green doubles as the top-up route.
    internal bool NeedsTickets => !Busy && OnlineEconomy.Tickets == 0;

    // Tappable only while it's a duel, not a top-up.
    internal bool ChallengeTappable => !Busy && !NeedsTickets;

    /// <summary>
    /// Busy wins over the ticket state, so a busy friend shows "Busy" even when the player has no
    /// tickets.
    /// </summary>
    protected override string ActionLabel => Busy ? BusyLabel : NeedsTickets ? GetTicketsLabel : ChallengeLabel;
    protected override string ActionName => "ChallengeBtn";
    /// <summary>
    /// Ready stays true at zero tickets so the same button can carry the top-up route; only a busy
    /// friend disables it.
    /// </summary>
    protected override bool ActionReady => !Busy;

    protected override void BuildContent()
    {
        Name = nameof(FriendSheet);
        _body = new FriendSheetBody(this) { Name = "Body" };
        AddChild(_body);
        // Refresh the action right away when the ticket count changes
        // instead of showing the stale one.
        OnlineEconomy.TicketsChanged += OnTicketsChanged;
        ApplyLayout();
    }

    public override void _ExitTree()
    {
        // Must mirror the subscription in BuildContent, or the static event keeps this freed sheet
        // alive and calls into it.
        OnlineEconomy.TicketsChanged -= OnTicketsChanged;
        base._ExitTree();
    }

    private void OnTicketsChanged()
    {
        // The green doubles as the top-up route, so its label flips to
        // "Get tickets" the moment the count hits zero.
        ApplyOffset();
        _body.Refresh();
    }

    /// <summary>
    /// The 48px handle strip is taken off the height here and added to the offset in MoveContent;
    /// the two must stay equal.
    /// </summary>
    protected override void ApplyLayout() => _body.Layout(new Vector2(ContentWidth, SheetHeight - 48f));
    protected override void MoveContent(float top) => _body.Position = new Vector2(40f, top + 48f);

    protected override void OnAction()
    {
        if (NeedsTickets) { OnGetTickets(); return; }
        Challenge();
    }

    // Close this sheet FIRST, then open the duel sheet on the same parent
    // with the friend seeded in.
    private void Challenge()
    {
        // Tapping Challenge more than once, or after detach, does nothing: a dismissed sheet, a
        // busy friend, zero tickets or a missing parent all return before any side effect.
        if (Dismissed || !ChallengeTappable || GetParent() is not Node parent) return;
        // The offline check runs before Dismiss, so the toast shows while this sheet stays open
        // for a retry.
        if (!OnlineEconomy.IsOnline) { InfoToast.Show("Arena needs a connection", ""); return; }
        // The parent is captured before Dismiss so the duel sheet can still be opened on it after
        // this sheet leaves.
        Dismiss();
        DuelFriendSheet.Open(parent, new FriendChallenge(_face.UserId, _face.Name, _bestOf, _minArrows));
    }

    internal void OnViewCard()
    {
        // PressWasSwipe drops a press that ended a drag, so scrolling the sheet doesn't open the
        // card.
        if (Dismissed || PressWasSwipe || GetParent() is not Control parent) return;
        Dismiss();
        PlayerCardSheet.Open(parent, new PlayerCardSeed(_face.UserId, _face.Name, _face.AvatarId, _face.FrameId, null, null, 0L, false, false));
    }

    // The green action doubles as a top-up prompt: send the player to the
    // tickets route instead of dead-ending on a disabled button.
    void OnGetTickets()
    {
        // The ticket count may have changed since the label was drawn, so the state is rechecked
        // before routing.
        if (Dismissed || !NeedsTickets) return;
        AudioManager.Instance?.PlaySfx("ui_open");
        _getTickets();
    }

    // Test seams.
    internal void PressGetTicketsForTest() => OnAction();
    internal void PressChallengeForTest() => Challenge();
    internal void PressViewCardForTest() => OnViewCard();
}

// The sheet's own draw + hit rects. Name and status baselines sit 40px apart;
// the name is ellipsized to 640px.
internal sealed partial class FriendSheetBody : Control
{
    // 1080-space, relative to the sheet body: avatar spans y 70–230,
    // name baseline 290, status baseline 330, View card pill at (180,420,280,72).
    private const float AvatarR = 80f;
    private const float AvatarCy = 150f;
    private const float NameBaseline = 290f;
    private const float StatusBaseline = 330f;
    private const float PicksBaseline = 386f;

    private static readonly Rect2 ViewCardRect = new(180f, 420f, 280f, 72f);

    private readonly FriendSheet _sheet;
    private readonly Button _viewCard;
    private readonly string _name;
    private readonly StyleBoxFlat _ghost = new();

    public FriendSheetBody(FriendSheet sheet)
    {
        _sheet = sheet;
        // Ignore lets presses outside the hit buttons reach the sheet for dragging.
        MouseFilter = MouseFilterEnum.Ignore;   // rows pass clicks through to the sheet
        _name = UiType.Ellipsize(UiType.Bold, sheet.Face.Name, UiType.Title, 640f);
        _ghost.SetBorderWidthAll(2);
        // Half the pill height, 36, gives fully rounded ends.
        _ghost.SetCornerRadiusAll((int)(ViewCardRect.Size.Y / 2));
        // The hit rect sits on top of the drawn view-card pill.
        _viewCard = HitButton("ViewCardBtn", ViewCardRect, sheet.OnViewCard);
        Refresh();
    }

    private Button HitButton(string name, Rect2 rect, Action pressed)
    {
        var b = new Button { Name = name, Position = rect.Position, Size = rect.Size, FocusMode = FocusModeEnum.None };
        var empty = new StyleBoxEmpty();
        // Every state gets the empty style so the button stays invisible and only the drawn pill
        // shows.
        foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            b.AddThemeStyleboxOverride(state, empty);
        b.Pressed += () => { AudioManager.Instance?.PlaySfx("ui_open"); pressed(); };
        AddChild(b);
        return b;
    }

    internal void Layout(Vector2 size)
    {
        Size = size;
        Refresh();
    }

    internal void Refresh() => QueueRedraw();

    /// <summary>
    /// Subscribed on enter and removed on exit so the static event never outlives the node.
    /// </summary>
    public override void _EnterTree() => RouteStyle.PaletteChanged += QueueRedraw;
    public override void _ExitTree() => RouteStyle.PaletteChanged -= QueueRedraw;

    private void DrawCentered(string text, Font font, int size, float baseline, Color color)
    {
        float width = font.GetStringSize(text, HorizontalAlignment.Left, -1, size).X;
        DrawString(font, new Vector2((Size.X - width) / 2f, baseline), text, HorizontalAlignment.Left, -1, size, color);
    }
}
