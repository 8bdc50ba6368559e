/*
 * Runs the inbox as a bottom drawer with two views: a scrolling list of message rows, and one
 * opened message when OpenId is set. InboxClient supplies the messages and raises Changed. Rebuild
 * or ApplyView then lays out invisible hit buttons over rows that the InboxList and InboxHead
 * controls paint by calling back into DrawList and DrawHead. Deleting a row goes through three
 * stages: a short slide-out, then an undo window shown as a footer toast, then InboxClient.Delete.
 * Gift claims and friend add-backs update the open message through async callbacks that check the
 * drawer still exists before redrawing. Layout numbers are shared between the layout code and the
 * drawing code: MessageHeight, BodyTop, ClaimRect and the row heights place both the buttons and
 * the paint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.UI;

public partial class InboxDrawer : BottomDrawer {
    internal const string Title = "Inbox";
    internal const string DoneLabel = "Done";
    internal const string ReplyLabel = "Reply";
    internal const string DeleteLabel = "Delete";
    internal const string EmptyTitle = "No messages yet.";
    internal const string EmptyBody = "News from the gartaVan team shows up here.";
    internal const string OfflineNote = "Connect to see new messages";
    internal const string FooterNote = "Messages delete themselves after 30 days.";
    internal const string DeletedToast = "Message deleted";
    internal const string UndoLabel = "Undo";
    /// <summary>The coin-click a claimed gift plays.</summary>
    internal const string CoinSfx = "coin-click";
    /// <summary>Test hook: if set it receives the SFX name instead of the AudioManager.</summary>
    internal static Action<string> SfxForTest;
    internal const string ClaimedLabel = "Claimed ✓";
    internal const string ClaimOfflineNote = "Connect to claim your gift";
    internal const string ClaimFailedNote = "Couldn't claim it right now. Try again soon.";
    internal const string SoldOutLabel = "All claimed";
    internal const string AlreadyOwnedNote = "You already own it";
    internal const string GiftItemNote = "A gift from the gartaVan team";
    internal const string ViewProfileLabel = "View profile";
    internal const string AddBackLabel = "Add back";
    internal const string RequestedLabel = "Requested";
    internal const string FriendsLabel = "Friends";
    /// <summary>
    /// Extra height above the title of an opened friend-add message, which makes room for the
    /// sender's avatar circle; BodyTop and DrawMessage both add it.
    /// </summary>
    private const float FriendTopExtra = 72f;
    private const float FriendButtonsHeight = 96f;
    private const float AvatarHit = 80f;
    /// <summary>
    /// A coin-only gift names its amount, for example 50 coins gives "Claim 50 coins"; an item gift
    /// shows just "Claim", and GiftItemLine describes the item.
    /// </summary>
    internal static string ClaimLabel(InboxMessage m) =>
        m.HasGiftItem ? "Claim" : $"Claim {m.GiftCoins} coins";
    private const int PreviewMaxLines = 2;
    private const int PreviewMaxChars = 160;
    /// <summary>
    /// Width kept clear at the right of a normal row for the time and countdown text when fitting
    /// the preview; challenge rows reserve 128 for the Join pill instead.
    /// </summary>
    private const float CountdownReserve = 130f;
    internal const float TitleBaseline = 36f;
    internal const float NoteBaseline = 78f;
    internal const float HeadHeight = 100f;
    internal const float EmptyTop = 90f;
    internal const float RowHeight = 104f;
    internal const float FooterHeight = 72f;
    private const float RowGap = 8f;
    private const float TextX = 56f;
    private const float RowPadTop = 20f;
    private const float RowPadBottom = 24f;
    private const float DotRadius = 8f;
    private const float FriendAvatarRadius = 28f;
    private const float TrashHit = 80f;
    private const float TrashIcon = 30f;
    private const float BackHit = 80f;
    private const float DeleteRowHeight = 72f;
    private const float ToastHeight = 56f;
    private const float ToastPadX = 28f;
    private const float ToastGap = 28f;
    private const float ClaimPadX = 24f;
    private const float ClaimNoteHeight = 44f;
    private const float ClaimCoinSize = 40f;
    private const float RowCoinSize = 26f;
    private const float GiftItemHeight = 112f;
    private const float GiftArtSize = 72f;
    internal const float SlideOutSec = 0.14f;
    internal const float ToastSec = 4f;
    private const float SwipeBackDistance = 120f;
    /// <summary>
    /// Inline SVG markup for the trash icon, turned into a texture by Icons.SvgTexture under the
    /// "inbox-trash" key.
    /// </summary>
    private const string TrashSvg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"#FFFFFF\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M4 7l16 0\"/><path d=\"M10 11l0 6\"/><path d=\"M14 11l0 6\"/><path d=\"M5 7l1 12a2 2 0 0 0 2 2h8a2 2 0 0 0 2 -2l1 -12\"/><path d=\"M9 7v-3a1 1 0 0 1 1 -1h4a1 1 0 0 1 1 1v3\"/></svg>";
    private const float BulletIndent = 28f;
    private const float ItalicSkew = 0.2f;
    private const float LinkLineWidth = 2f;
    private const float DateLineHeight = 34f;
    private const float CountdownLineHeight = 28f;
    private const float DateGap = 12f;
    internal const string JoinLabel = "Join";
    private const float JoinPillW = 112f;
    private const float JoinPillH = 56f;

    /// <summary>
    /// Builds the gift card's bold line from the reward's name, adding " + N coins" only when the
    /// gift also carries coins.
    /// </summary>
    internal static string GiftItemLine(InboxMessage m) {
        string coins = m.GiftCoins > 0 ? $" + {m.GiftCoins} coins" : "";
        return SeasonPassScreen.RewardName(GiftReward(m)) + coins;
    }

    /// <summary>
    /// A single shared reward object that GiftReward overwrites on every call, so its contents are
    /// valid only until the next call.
    /// </summary>
    private static readonly SeasonRewardBody _giftReward = new();

    /// <summary>
    /// Copies the message's gift kind and id into the shared reward so SeasonPassScreen can name
    /// and draw it, without allocating a new object per frame.
    /// </summary>
    private static SeasonRewardBody GiftReward(InboxMessage m) {
        _giftReward.Kind = m.GiftItemKind;
        _giftReward.Id = m.GiftItemId;
        return _giftReward;
    }
    internal float ContentHeightForTest => _list.CustomMinimumSize.Y;

    /// <summary>The card-weight tier a message preview uses — it reads as a card body, not text.</summary>
    internal static int PreviewSize => UiType.Heading;
    /// <summary>
    /// Height of one preview line at the preview font size; RowHeightFor adds it once for a row
    /// whose preview wraps onto a second line.
    /// </summary>
    private static float PreviewLineHeight => UiType.Medium.GetHeight(PreviewSize);

    /// <summary>Where a row's text starts — challenges keep the avatar clear.</summary>
    private static float RowTextX(InboxMessage m) => m.IsFriendAdd || m.IsChallenge ? 128f : 56f;

    /// <summary>
    /// Width left for a row's preview text: the list width minus the trash hit area, the text's
    /// left offset, a 16 px gap and the right-hand reserve. For a plain message that is ListWidth -
    /// 80 - 56 - 16 - 130 = ListWidth - 282.
    /// </summary>
    internal static float PreviewRoom(InboxMessage m) =>
        ListWidth - AvatarHit - RowTextX(m) - 16f - (m.IsChallenge ? 128f : CountdownReserve);

    /// <summary>The row preview: the body as plain text, fitted to two lines (word-wrapped, the
    /// second ellipsized), so an unread message reads without opening it. Hard-capped at 160
    /// characters first so a pathological body can't stall the wrap.</summary>
    internal static string[] PreviewLines(InboxMessage m) {
        // Reduces the display body to plain text with the markup removed, then passes it through
        // InboxClient.Preview, before any measuring happens.
        string text = InboxClient.Preview(ArrowFlow.Core.InboxMarkup.Plain(InboxClient.DisplayBody(m)));
        // The cap bounds the work of the character-by-character FitLength scan that follows.
        if (text.Length > PreviewMaxChars)
            text = text.Substring(0, PreviewMaxChars);
        float room = PreviewRoom(m);
        Font font = UiType.Medium;
        int size = PreviewSize;
        // Empty text, or text that fits the width on one line, returns as a single line, which
        // keeps the row at the base 104 height.
        if (text.Length == 0 || font.GetStringSize(text, fontSize: size).X <= room)
            return [text];
        List<string> lines = new();
        // At most two lines: the first is a word-wrapped prefix and the second takes all remaining
        // text, shortened with an ellipsis.
        while (text.Length > 0 && lines.Count < PreviewMaxLines) {
            // The last permitted line gets everything left, ellipsized, so no text is silently
            // dropped without an ellipsis.
            if (lines.Count == PreviewMaxLines - 1) {
                lines.Add(UiType.Ellipsize(font, text, size, room));
                break;
            }
            // The split point can include a trailing space; TrimEnd removes it from the line, and
            // TrimStart removes leading spaces from the rest.
            int fit = FitLength(font, text, size, room);
            lines.Add(text.Substring(0, fit).TrimEnd());
            text = text.Substring(fit).TrimStart();
        }
        return lines.ToArray();
    }

    /// <summary>The longest prefix of <paramref name="text"/> (at least 1 char) whose width fits
    /// <paramref name="room"/>, broken after the last space that fits; one overlong run breaks
    /// mid-word.</summary>
    private static int FitLength(Font font, string text, int size, float room) {
        // Starts at one character so every call makes progress even when a single glyph is wider
        // than the room, which keeps the caller's loop finite.
        int n = 1;
        while (n < text.Length && font.GetStringSize(text.Substring(0, n + 1),
            fontSize: size).X <= room)
            n++;
        // Searches backwards from index n, the first character that did not fit, for a space. When
        // the whole text fits, n equals its length and there is no break to look for.
        int space = n < text.Length ? text.LastIndexOf(' ', n) : -1;
        // A space at index 0 is ignored, so the line is never empty. Example: for "hello world",
        // if "hello w" fits but "hello wo" does not, n is 7, the space is at index 5 and the
        // result is 6, giving "hello ".
        return space > 0 ? space + 1 : n;
    }

    /// <summary>A row's height: 104, plus one line per preview line beyond the first.</summary>
    internal static float RowHeightFor(InboxMessage m) => RowHeightFor(PreviewLines(m));
    /// <summary>
    /// A row grows only for a second preview line; PreviewLines never yields more than two, so the
    /// height takes one of two values.
    /// </summary>
    private static float RowHeightFor(string[] preview) =>
        preview.Length <= 1 ? RowHeight : RowHeight + PreviewLineHeight;

    internal static string EmptyText => $"{EmptyTitle} {EmptyBody}";

    /// <summary>
    /// Returns the tracked drawer only while its node is valid and not queued for freeing, so a
    /// dismissed drawer no longer blocks a new one from opening.
    /// </summary>
    internal static InboxDrawer Current =>
        _open != null && GodotObject.IsInstanceValid(_open) && !_open.IsQueuedForDeletion() ? _open : null;

    /// <summary>
    /// Opens at most one inbox at a time; a second call while one is live returns null and does
    /// nothing.
    /// </summary>
    public static InboxDrawer Open(Node parent) {
        if (Current != null)
            return null;
        HapticFeedback.Selection();
        _open = new InboxDrawer();
        parent.AddChild(_open);
        // Asks InboxClient for fresh messages. Any reply arrives through the Changed event, which
        // BuildContent subscribes to.
        InboxClient.Refresh();
        return _open;
    }

    /// <summary>
    /// The single live drawer. _ExitTree clears it only when it still points at this instance.
    /// </summary>
    private static InboxDrawer _open;
    private InboxHead _head;
    private ScrollContainer _scroll;
    private InboxList _list;
    private VoiceInboxRows _voice;
    private Button _backButton;
    private Button _deleteButton;
    private Button _undoButton;
    private Button _claimButton;
    /// <summary>
    /// True while a gift claim request is in flight; it hides the Claim button and blocks a second
    /// claim until the callback runs.
    /// </summary>
    private bool _claiming;
    private readonly StyleBoxFlat _toastBox = new();
    /// <summary>
    /// The three button lists below are parallel and indexed by row position in _rows; Rebuild
    /// creates them together, one of each per row.
    /// </summary>
    private readonly List<Button> _rowButtons = new();
    private readonly List<Button> _trashButtons = new();
    private readonly List<Button> _avatarButtons = new();
    /// <summary>
    /// Measured height and preview lines per row, filled by MeasureRows so drawing and layout do
    /// not re-wrap text every frame.
    /// </summary>
    private readonly List<float> _rowHeights = new();
    private readonly List<string[]> _rowPreviews = new();
    private Button _viewProfileBtn;
    private Button _addBackBtn;
    private Button _openAvatarBtn;
    /// <summary>The stranger being added back (their inbox row's id); the label reads Requested
    /// while their add is in flight, Friends once the server agrees.</summary>
    private string _addingBackId;
    /// <summary>
    /// Id of the row currently sliding out, or null. Only one row slides at a time.
    /// </summary>
    private string _slideId;
    /// <summary>
    /// Seconds elapsed in the current slide. OnFrame stages the delete once this reaches
    /// SlideOutSec.
    /// </summary>
    private float _slideT;
    /// <summary>
    /// Seconds left on the undo toast. The delete commits when this reaches zero.
    /// </summary>
    private float _toastLeft;
    /// <summary>
    /// Where a left press started in local coordinates, used to detect the swipe-down gesture that
    /// goes back to the list; null when no press is being tracked.
    /// </summary>
    private Vector2? _swipeFrom;
    private List<InboxMessage> _rows = new();
    /// <summary>
    /// A pool of link hit buttons reused across opened messages. It only grows; entries beyond the
    /// current link count are hidden.
    /// </summary>
    private readonly List<Button> _linkButtons = new();
    /// <summary>
    /// The list's scroll offset saved on opening a message, so going back restores the reader's
    /// place.
    /// </summary>
    private int _listScroll;

    /// <summary>
    /// Private so that construction goes through Open, which enforces the single-drawer rule.
    /// </summary>
    private InboxDrawer() {
    }

    internal string OpenId { get; private set; }
    /// <summary>
    /// Id of a message removed from view but not yet deleted on the server; Visible() filters it
    /// out while the undo toast runs.
    /// </summary>
    internal string UndoId { get; private set; }
    internal string ClaimNote { get; private set; }
    internal IReadOnlyList<InboxMessage> Rows => _rows;
    internal bool ShowsOfflineNote => !OnlineEconomy.IsOnline;
    /// <summary>
    /// The footer shows the fixed expiry note unless a delete is waiting for undo, when it reads as
    /// the deleted toast.
    /// </summary>
    internal string FooterText => UndoId == null ? FooterNote : DeletedToast;

    protected override string ActionLabel => OpenId == null ? DoneLabel : ReplyLabel;
    protected override string ActionName => "DoneBtn";
    /// <summary>
    /// The drawer refuses to dismiss while a message is open, so back actions return to the list
    /// first.
    /// </summary>
    protected override bool CanDismiss => OpenId == null;

    /// <summary>
    /// Builds the control tree once: head, a scroll container holding the list, the detail-view
    /// buttons inside the list so they scroll with the content, and the undo button outside the
    /// scroll so it stays fixed over the footer.
    /// </summary>
    protected override void BuildContent() {
        Name = nameof(InboxDrawer);
        _head = new InboxHead(this) { Name = "Head" };
        AddChild(_head);
        _backButton = MakeButton("BackBtn", ShowList);
        _backButton.Size = new Vector2(80, 80);
        _head.AddChild(_backButton);

        _scroll = new ScrollContainer {
            Name = "MessagesScroll",
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto
        };
        _list = new InboxList(this) { Name = "Messages" };
        _scroll.AddChild(_list);
        AddChild(_scroll);
        // Hands the scroll container to the base drawer so drag gestures scroll the messages.
        DragScroll = _scroll;

        // These buttons live inside the list and ApplyView toggles their visibility, so they exist
        // even while no message is open.
        _deleteButton = MakeButton("DeleteBtn", DeleteOpen);
        _list.AddChild(_deleteButton);
        _claimButton = MakeButton("ClaimBtn", ClaimOpen);
        _list.AddChild(_claimButton);
        _viewProfileBtn = MakeButton("ViewProfileBtn", ViewProfile);
        _list.AddChild(_viewProfileBtn);
        _addBackBtn = MakeButton("AddBackBtn", AddBack);
        _list.AddChild(_addBackBtn);
        _openAvatarBtn = MakeButton("OpenAvatarBtn", ViewProfile);
        _list.AddChild(_openAvatarBtn);
        _undoButton = MakeButton("UndoBtn", Undo);
        // Added to the drawer itself rather than the list, because the toast sits in the footer
        // below the scrolling area.
        AddChild(_undoButton);
        _toastBox.SetCornerRadiusAll(28);

        _voice = new VoiceInboxRows(OpenVoiceCard, ApplyView) { Name = "VoiceRows" };
        _list.AddChild(_voice);
        // Both subscriptions are undone in _ExitTree. The network handler only repaints the head,
        // which is where the offline note is drawn.
        InboxClient.Changed += OnInboxChanged;
        NetworkService.Instance.OnlineStateChanged += _head.QueueRedraw;
        // Rebuild fills rows and buttons first; ApplyLayout then sizes the head and scroll and
        // runs ApplyView again with the final sizes.
        Rebuild();
        ApplyLayout();
    }

    /// <summary>
    /// Unhooks events and clears the single-drawer slot before finishing any pending deletes.
    /// NetworkService.Instance may already be gone at this point, hence the null check.
    /// </summary>
    public override void _ExitTree() {
        InboxClient.Changed -= OnInboxChanged;
        if (NetworkService.Instance != null)
            NetworkService.Instance.OnlineStateChanged -= _head.QueueRedraw;
        if (_open == this)
            _open = null;
        // A delete waiting in the undo window becomes final when the drawer closes, since the Undo
        // button leaves with it.
        CommitDelete();
        // Leaving with the message still slimming out counts as the deletion it was heading for:
        // the Undo toast dies with the drawer, so commit it the way a timed-out toast would.
        if (_slideId != null)
            InboxClient.Delete(_slideId);
        base._ExitTree();
    }

    /// <summary>
    /// The action button doubles as Reply when a message is open and Done when the list is showing,
    /// matching ActionLabel.
    /// </summary>
    protected override void OnAction() {
        if (OpenId != null) {
            Reply();
            return;
        }
        Dismiss();
    }

    /// <summary>
    /// Every inbox message except the one waiting out its undo window, kept in InboxClient's order.
    /// </summary>
    private List<InboxMessage> Visible() => InboxClient.Messages.Where(m => m.Id != UndoId).ToList();

    /// <summary>
    /// Keeps the existing buttons when only message content or read state changed, which avoids
    /// recreating every row control on each refresh.
    /// </summary>
    private void OnInboxChanged() {
        List<InboxMessage> next = Visible();
        // Compares ids in order; any added, removed or reordered message falls through to a full
        // Rebuild.
        if (_rows.Select(r => r.Id).SequenceEqual(next.Select(m => m.Id))) {
            _rows = next; // same messages/order (read state changed): repaint, keep positions
            MeasureRows();
            ApplyView();
            return;
        }
        Rebuild();
    }

    /// <summary>
    /// Recreates all per-row buttons from the current visible messages and re-validates the slide
    /// and open ids against them.
    /// </summary>
    private void Rebuild() {
        _rows = Visible();
        // A sliding row that vanished, for example deleted elsewhere or expired, has nothing left
        // to animate, so the slide is dropped rather than staged.
        if (_slideId != null && _rows.All(r => r.Id != _slideId))
            _slideId = null; // row deleted/stale: nothing left to slide
        MeasureRows();
        // Old buttons are detached at once and freed later, so the new buttons can reuse the same
        // names without clashing.
        foreach (Button stale in _rowButtons.Concat(_trashButtons).Concat(_avatarButtons)) {
            _list.RemoveChild(stale);
            stale.QueueFree();
        }
        _rowButtons.Clear();
        _trashButtons.Clear();
        _avatarButtons.Clear();
        for (int i = 0; i < _rows.Count; i++) {
            string id = _rows[i].Id;
            // Each closure captures the message id rather than the index, so a press still targets
            // the right message if rows shift before it fires.
            Button button = MakeButton($"Msg{i}", () => OpenMessage(id));
            _rowButtons.Add(button);
            _list.AddChild(button);
            Button avatar = MakeButton($"RowAvatar{i}", () => ViewProfileOf(id));
            _avatarButtons.Add(avatar);
            _list.AddChild(avatar);
            Button trash = MakeButton($"Trash{i}", () => StartDelete(id));
            _trashButtons.Add(trash);
            _list.AddChild(trash);
        }
        // If the open message is no longer present, the drawer falls back to the list instead of
        // showing a missing row.
        if (OpenId != null && _rows.All(r => r.Id != OpenId))
            OpenId = null; // it expired while the drawer was open
        ApplyView();
        _head.QueueRedraw();
    }

    /// <summary>
    /// Makes a transparent hit button: all drawing happens in the list and head controls, and the
    /// button only catches presses.
    /// </summary>
    private Button MakeButton(string name, Action onPressed) {
        // Pass lets presses and drags also reach the parents, so dragging over a row still scrolls
        // the list.
        Button button = new() { Name = name, MouseFilter = Control.MouseFilterEnum.Pass };
        // One empty stylebox, shared across normal, hover, pressed and focus, removes every
        // visible button frame.
        StyleBoxEmpty empty = new();
        foreach (string state in new[] { "normal", "hover", "pressed", "focus" })
            button.AddThemeStyleboxOverride(state, empty);
        // Every drawer button plays the open sound and a selection haptic before its own action.
        button.Pressed += () => {
            AudioManager.Instance?.PlaySfx("ui_open");
            HapticFeedback.Selection();
            onPressed();
        };
        return button;
    }

    /// <summary>
    /// Ignores taps on a row that is sliding out. Challenge rows skip the detail view and hand off
    /// to the arena lobby.
    /// </summary>
    private void OpenMessage(string id) {
        // A row already sliding out is on its way to deletion, so tapping it does nothing.
        if (_slideId == id)
            return;
        InboxMessage m = _rows.FirstOrDefault(r => r.Id == id);
        // Challenges are marked read, the drawer closes, and then the lobby joins with the
        // message's data.
        if (m.IsChallenge) {
            InboxClient.MarkRead(id);
            Dismiss();
            ArenaLobbyScreen.JoinChallenge(m);
            return;
        }
        // Saves the list offset before switching; the detail view starts scrolled to the top.
        _listScroll = _scroll.ScrollVertical;
        OpenId = id;
        ClaimNote = null;
        InboxClient.MarkRead(id);
        ApplyView();
        // Runs after ApplyView has resized the list to the message height, so the new view opens
        // at its first line.
        _scroll.ScrollVertical = 0;
    }

    /// <summary>
    /// Returns from a message to the list. It does nothing when already on the list, so callers can
    /// call it unconditionally.
    /// </summary>
    private void ShowList() {
        if (OpenId == null)
            return;
        OpenId = null;
        ApplyView();
        // Deferred so the offset applies after the scroll container has taken the list view's
        // height, rather than against the shorter message view.
        Callable.From(() => {
            if (GodotObject.IsInstanceValid(_scroll))
                _scroll.ScrollVertical = _listScroll;
        }).CallDeferred();
    }

    /// <summary>
    /// The message for OpenId, or null when none is open or the id is not in _rows.
    /// </summary>
    private InboxMessage? OpenMessageRow =>
        OpenId == null ? null : _rows.FirstOrDefault(r => r.Id == OpenId);

    /// <summary>
    /// Only friend-add messages open a profile, and only when the drawer's parent is a Control that
    /// the player card can be attached to.
    /// </summary>
    private void ViewProfileOf(string id) {
        InboxMessage m = _rows.FirstOrDefault(r => r.Id == id);
        // With no Control parent there is nothing to attach the card to, so the tap is ignored.
        if (!m.IsFriendAdd || GetParent() is not Control screen)
            return;
        InboxClient.MarkRead(id);
        ShowList();
        Dismiss();
        PlayerCardSheet.Open(screen,
            new PlayerCardSeed(m.SenderUserId, m.SenderUsername, 0, 0, null, null, 0, false, false));
    }

    private void ViewProfile() {
        if (OpenId != null)
            ViewProfileOf(OpenId);
    }

    /// <summary>The Add back button's face: its stranger asks, their add is on its way, or they're
    /// a friend already.</summary>
    internal string AddBackState {
        // "Requested" wins while this drawer's add-back is in flight. Otherwise a confirmed
        // friendship shows "Friends"; an unknown (null) friend state keeps the button offering
        // "Add back".
        get {
            if (OpenMessageRow is { IsFriendAdd: true } m) {
                if (_addingBackId == m.Id) return RequestedLabel;
                // IsFriend returns a nullable result, and only an explicit true counts as friends.
                if (Friends.IsFriend(m.SenderUserId) == true) return FriendsLabel;
            }
            return AddBackLabel;
        }
    }

    /// <summary>
    /// Proceeds only from the "Add back" state, so a request in flight or an existing friendship
    /// makes the button inert.
    /// </summary>
    private void AddBack() {
        if (OpenMessageRow is not { IsFriendAdd: true } m || AddBackState != AddBackLabel)
            return;
        string id = m.Id;
        string sender = m.SenderUserId;
        // Sets the pending id and redraws before sending, so the label reads "Requested"
        // immediately.
        _addingBackId = id;
        ApplyView();
        // When the request cannot be sent (no network service, or TrySetFriend did not return
        // true), a synthetic network failure runs the same completion path and clears the pending
        // state.
        if (NetworkService.Instance?.TrySetFriend(
                sender, true, response => OnAddedBack(response, id, sender)) != true)
            OnAddedBack(new NakamaResponse(NakamaFailure.Network, "not sent"), id, sender);
    }

    /// <summary>
    /// Completion for an add-back: success records the friendship locally, failure shows a retry
    /// toast. Either way the pending marker clears.
    /// </summary>
    private void OnAddedBack(NakamaResponse response, string id, string sender) {
        // Their friend_add answer is the proof: no read-back.
        if (response.Ok)
            Friends.Remember(sender, true);
        else {
            // Cancelled requests are not logged as warnings, but the retry toast still shows.
            if (response.Failure != NakamaFailure.Cancelled)
                GD.PushWarning($"InboxDrawer: friend_add failed ({response.Failure}): {response.Body}");
            InfoToast.Show("Couldn't reach the server. Try again.", "");
        }
        // Clears the marker only if it still belongs to this message, so an older reply cannot
        // reset a newer add-back.
        if (_addingBackId == id)
            _addingBackId = null;
        // The reply can arrive after the drawer was freed or queued for freeing; redrawing is
        // skipped then.
        if (GodotObject.IsInstanceValid(this) && !IsQueuedForDeletion())
            ApplyView();
    }

    /// <summary>
    /// Opens a player card for a voice row's sender and closes the inbox. An empty user id is
    /// passed as null and only the name is kept.
    /// </summary>
    private void OpenVoiceCard(string userId, string name) {
        if (GetParent() is not Control screen)
            return;
        Dismiss();
        PlayerCardSheet.Open(screen, new PlayerCardSeed(userId.Length > 0 ? userId : null, name, 0, 0, null, null, 0, false, false));
    }

    internal VoiceInboxRows VoiceRows => _voice;
    /// <summary>
    /// Rows start below the voice section, so its height offsets every row top and the list height;
    /// zero before the section exists.
    /// </summary>
    private float VoiceTop => _voice?.Height ?? 0;

    /// <summary>
    /// Closes the message and the drawer, then opens the feedback screen on the same parent with
    /// the message title as the reply subject.
    /// </summary>
    private void Reply() {
        if (OpenMessageRow is not { } m || GetParent() is not Node parent)
            return;
        ShowList();
        Dismiss();
        parent.AddChild(new FeedbackScreen {
            RestoreWordmarkOnClose = false,
            ReplyTo = m.Title
        });
    }

    /// <summary>
    /// Claims the open message's waiting gift once at a time. The callback sets the result note and
    /// plays the coin sound on a real grant.
    /// </summary>
    private void ClaimOpen() {
        if (_claiming || OpenMessageRow is not { GiftWaiting: true } m)
            return;
        ClaimNote = null;
        // Set before calling Claim so the ApplyView at the end hides the button for the duration
        // of the request.
        _claiming = true;
        // A false return means nothing was sent, so the callback will not run; the flag is reset
        // and the offline note is shown instead.
        if (!InboxClient.Claim(m.Id, claim => {
                _claiming = false;
                if (!GodotObject.IsInstanceValid(this)) // dismissed while the claim was in flight
                    return;
                // Claimed a real gift: say so, and keep "already owned" legible via the note.
                if (claim is { Coins: > 0 } or { ItemGranted: true })
                    PlaySfx(CoinSfx);
                // A null claim means the request failed. A claim of an item already owned still
                // succeeds but gets the owned note; any other claim clears the note.
                ClaimNote = claim == null ? ClaimFailedNote :
                    claim.Value.ItemAlreadyOwned ? AlreadyOwnedNote : null;
                ApplyView();
            })) {
            // Claim returned false, so the callback will never run and clear the flag itself.
            _claiming = false;
            ClaimNote = ClaimOfflineNote;
        }
        // Applies the hidden-button state, or the offline note when nothing was sent.
        ApplyView();
    }

    /// <summary>
    /// Sends the sound name to the test hook when one is set, and otherwise to the audio manager if
    /// present.
    /// </summary>
    private static void PlaySfx(string name) {
        var hook = SfxForTest;
        if (hook != null)
            hook(name);
        else
            AudioManager.Instance?.PlaySfx(name);
    }

    /// <summary>
    /// Deleting from the detail view returns to the list and stages the delete directly, skipping
    /// the slide-out animation.
    /// </summary>
    private void DeleteOpen() {
        string id = OpenId;
        if (id == null)
            return;
        ShowList();
        StageDelete(id);
    }

    /// <summary>
    /// Escape inside a message returns to the list and consumes the key. On the list it goes to the
    /// base drawer's handling.
    /// </summary>
    public override void _UnhandledKeyInput(InputEvent @event) {
        if (OpenId != null && @event is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape }) {
            ShowList();
            GetViewport().SetInputAsHandled();
            return;
        }
        base._UnhandledKeyInput(@event);
    }

    /// <summary>
    /// A left press outside the sheet while a message is open returns to the list, since CanDismiss
    /// blocks closing the drawer from the detail view.
    /// </summary>
    public override void _GuiInput(InputEvent @event) {
        if (OpenId != null && @event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } &&
            !SheetRect.HasPoint(((InputEventMouse)@event).Position)) {
            ShowList();
            AcceptEvent();
            return;
        }
        base._GuiInput(@event);
    }

    /// <summary>
    /// Tracks a left-button drag in the detail view as a swipe-down back gesture, checked before
    /// other controls see the input.
    /// </summary>
    public override void _Input(InputEvent @event) {
        if (OpenId != null) {
            // A press records the start point and a release clears it, so motion only counts while
            // the button is held.
            if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left } b)
                _swipeFrom = b.Pressed ? Local(b.Position) : (Vector2?)null;
            else if (@event is InputEventMouseMotion mv && (mv.ButtonMask & MouseButtonMask.Left) != 0 &&
                     _swipeFrom is { } from) {
                Vector2 d = Local(mv.Position) - from;
                // Needs at least 120 px downward, more than twice the sideways distance, with the
                // content scrolled to the top. For example (40, 130) qualifies, but (70, 130) does
                // not because 130 is not greater than 140.
                if (d.Y >= SwipeBackDistance && d.Y > 2f * Mathf.Abs(d.X) && _scroll.ScrollVertical <= 0) {
                    _swipeFrom = null;
                    ShowList();
                    GetViewport().SetInputAsHandled();
                    return;
                }
            }
        }
        base._Input(@event);
    }

    /// <summary>
    /// Converts a canvas position to this drawer's local space so the start and current swipe
    /// points share one frame.
    /// </summary>
    private Vector2 Local(Vector2 at) => GetGlobalTransformWithCanvas().AffineInverse() * at;

    /// <summary>
    /// Starts the slide-out for a row. A second trash tap while another row slides finishes the
    /// first one into the undo stage immediately.
    /// </summary>
    private void StartDelete(string id) {
        if (_slideId == id || UndoId == id)
            return;
        // Only one slide at a time: the row already sliding skips the rest of its animation and
        // moves to the undo stage.
        if (_slideId != null)
            StageDelete(_slideId); // one at a time: the sliding one deletes for real
        // With reduced motion the row goes straight to the undo stage without animating.
        if (MotionSettings.ReducedMotion) {
            StageDelete(id);
            return;
        }
        _slideId = id;
        _slideT = 0;
    }

    /// <summary>
    /// Moves a message into the undo window. Any earlier pending delete is committed first, so only
    /// one deletion can be undone at a time.
    /// </summary>
    private void StageDelete(string id) {
        _slideId = null;
        // Must run before UndoId is replaced, or the previous pending message would never be
        // deleted on the server.
        CommitDelete();
        // Setting UndoId before Rebuild makes Visible() drop this row from the list.
        UndoId = id;
        _toastLeft = ToastSec;
        Rebuild();
        QueueRedraw();
    }

    /// <summary>
    /// Finalises the pending delete on the server and hides the undo button. It does nothing when
    /// nothing is pending.
    /// </summary>
    private void CommitDelete() {
        if (UndoId == null)
            return;
        string id = UndoId;
        UndoId = null;
        _undoButton.Visible = false;
        InboxClient.Delete(id);
        // Also runs from _ExitTree, where a redraw request would have nothing to redraw.
        if (IsInsideTree())
            QueueRedraw();
    }

    /// <summary>
    /// Cancels the pending delete. Nothing was sent to the server, so clearing UndoId and
    /// rebuilding brings the row back in its place.
    /// </summary>
    private void Undo() {
        if (UndoId == null)
            return;
        UndoId = null;
        Rebuild();
        QueueRedraw();
    }

    /// <summary>
    /// Per-frame timers: the slide advances toward SlideOutSec, redrawing the list each frame, and
    /// the undo window counts down to its commit.
    /// </summary>
    protected override void OnFrame(double delta) {
        if (_slideId != null) {
            _slideT += (float)delta;
            // After 0.14 s the slide ends and the row enters the 4 s undo window.
            if (_slideT >= SlideOutSec)
                StageDelete(_slideId);
            else
                _list.QueueRedraw();
        }
        // Runs in the same frame that StageDelete started the window, which has just reset the
        // timer to the full ToastSec.
        if (UndoId != null) {
            _toastLeft -= (float)delta;
            if (_toastLeft <= 0)
                CommitDelete();
        }
    }

    /// <summary>
    /// A single cached layout, reused while the body, width and font size match. Opening a
    /// different message replaces it.
    /// </summary>
    private static BodyLayout _bodyLayout;

    /// <summary>
    /// Lays out markup into positioned text pieces. Both DrawBody and the link buttons use the same
    /// pieces, so link hit areas line up with the drawn text.
    /// </summary>
    internal static BodyLayout BodyLayoutFor(string body) {
        BodyLayout cached = _bodyLayout;
        // The same body is laid out several times per view (height, links and drawing), and the
        // cache makes the repeats free.
        if (cached != null && cached.Body == body && cached.Width == TextWidth && cached.Size == UiType.Body)
            return cached;
        BodyLayout layout = new() { Body = body, Width = TextWidth, Size = UiType.Body };
        Font medium = UiType.Medium;
        float lineH = medium.GetHeight(UiType.Body);
        float y = 0;
        foreach (InboxMarkup.Line line in InboxMarkup.Parse(body)) {
            // Bullet lines put a "•" piece at x 6 and indent their text by 28; wrapped lines
            // return to the same indent.
            float indent = line.Bullet ? BulletIndent : 0;
            if (line.Bullet)
                layout.Pieces.Add(new BodyPiece("•", false, false, null, 6, y, 0));
            float x = indent;
            foreach (InboxMarkup.Span span in line.Spans) {
                Font font = span.Bold ? UiType.Bold : medium;
                foreach (string word in Words(span.Text)) {
                    float w = font.GetStringSize(word, fontSize: UiType.Body).X;
                    float fit = font.GetStringSize(word.TrimEnd(), fontSize: UiType.Body).X;
                    // Wraps only when the line already holds something, and judges the word by its
                    // width without the trailing space, so a word ending exactly at the edge stays
                    // on the line.
                    if (x > indent && x + fit > layout.Width) {
                        x = indent;
                        y += lineH;
                    }
                    // A word wider than the whole line is placed one character at a time, wrapping
                    // at character boundaries.
                    if (fit > layout.Width - indent) {
                        foreach (char c in word) {
                            float cw = font.GetCharSize(c, UiType.Body).X;
                            if (x > indent && x + cw > layout.Width) {
                                x = indent;
                                y += lineH;
                            }
                            AddPiece(layout.Pieces, c.ToString(), span, x, y, cw);
                            x += cw;
                        }
                        continue;
                    }
                    // Advances x by the full width including the trailing space, which spaces the
                    // next word.
                    AddPiece(layout.Pieces, word, span, x, y, w);
                    x += w;
                }
            }
            // Each markup line ends with one line advance, so a body of two unwrapped lines has a
            // height of two line heights.
            y += lineH;
        }
        // Height is the y after the last line, which includes that line's full height.
        layout.Height = y;
        _bodyLayout = layout;
        return layout;
    }

    /// <summary>Words with their trailing space attached (the last word of a span has none).</summary>
    private static IEnumerable<string> Words(string text) {
        // Splits at each place where a space is followed by a non-space. For example "ab  cd"
        // yields "ab  " and "cd".
        int start = 0;
        for (int i = 1; i < text.Length; i++) {
            // A leading space stays attached to the first piece, because splitting begins at index
            // 1.
            if (text[i] != ' ' && text[i - 1] == ' ') {
                yield return text[start..i];
                start = i;
            }
        }
        // Emits the tail after the last split; an empty string yields nothing.
        if (start < text.Length)
            yield return text[start..];
    }

    /// <summary>
    /// Appends a piece, merging it into the previous one when the style, link and line match and
    /// the new piece starts exactly where the previous one ended.
    /// </summary>
    private static void AddPiece(List<BodyPiece> pieces, string text, InboxMarkup.Span span,
        float x, float y, float w) {
        if (pieces.Count > 0) {
            BodyPiece last = pieces[^1];
            // Merging keeps the piece count near one per styled run per line, so drawing and link
            // buttons cover whole phrases rather than single words.
            if (last.Bold == span.Bold && last.Italic == span.Italic && last.Url == span.Url &&
                last.Y == y && last.W > 0 && Mathf.IsEqualApprox(last.X + last.W, x)) {
                pieces[^1] = last with { Text = last.Text + text, W = last.W + w };
                return;
            }
        }
        pieces.Add(new BodyPiece(text, span.Bold, span.Italic, span.Url, x, y, w));
    }

    /// <summary>
    /// Paints laid-out pieces with piece offsets measured from TextX and the given top. Links are
    /// orange and underlined.
    /// </summary>
    private static void DrawBody(InboxList list, BodyLayout layout, float top) {
        float ascent = UiType.Medium.GetAscent(UiType.Body);
        foreach (BodyPiece piece in layout.Pieces) {
            Font font = piece.Bold ? UiType.Bold : UiType.Medium;
            Color color = piece.Url != null ? RouteStyle.AccentOrange : RouteStyle.TextDark;
            // Pieces store the line's top; adding the ascent gives the baseline that DrawString
            // expects.
            float baselineY = top + piece.Y + ascent;
            if (piece.Italic) {
                // Italic is faked by skewing the drawing transform around the piece's baseline
                // origin, then resetting it to identity for the next piece.
                list.DrawSetTransformMatrix(new Transform2D(new Vector2(1, 0), new Vector2(-ItalicSkew, 1),
                    new Vector2(TextX + piece.X, baselineY)));
                list.DrawString(font, Vector2.Zero, piece.Text, fontSize: UiType.Body, modulate: color);
                list.DrawSetTransformMatrix(Transform2D.Identity);
            }
            else
                list.DrawString(font, new Vector2(TextX + piece.X, baselineY), piece.Text, fontSize: UiType.Body,
                    modulate: color);
            if (piece.Url != null) {
                // The underline sits 4 px below the baseline and is one pixel shorter than the
                // piece width.
                float underlineY = baselineY + 4;
                list.DrawLine(new Vector2(TextX + piece.X, underlineY),
                    new Vector2(TextX + piece.X + piece.W - 1, underlineY), color, LinkLineWidth);
            }
        }
    }

    /// <summary>
    /// Places one invisible button over each link piece of the open message, growing the pool as
    /// needed and hiding unused buttons.
    /// </summary>
    private void ApplyLinkButtons() {
        List<BodyPiece> links = OpenMessageRow is { } m
            ? BodyLayoutFor(InboxClient.DisplayBody(m)).Pieces.Where(p => p.Url != null).ToList() : new();
        float start = OpenMessageRow is { } o ? BodyTop(o) : 0;
        float h = UiType.Medium.GetHeight(UiType.Body);
        while (_linkButtons.Count < links.Count) {
            // Declared before assignment so the closure can read this button's own "url" metadata
            // when pressed.
            Button button = null;
            button = MakeButton($"Link{_linkButtons.Count}", () => {
                // The URL is read from metadata at press time, so a reused button opens its
                // current link, and it opens only when InboxMarkup.IsSafeUrl accepts it.
                if (button.HasMeta("url") && button.GetMeta("url").AsString() is { } url &&
                    InboxMarkup.IsSafeUrl(url))
                    ShopPanel.OpenUrl(url);
            });
            _linkButtons.Add(button);
            _list.AddChild(button);
        }
        // Runs over the whole pool, so buttons left over from a message with more links are
        // hidden.
        for (int i = 0; i < _linkButtons.Count; i++) {
            bool shown = i < links.Count;
            _linkButtons[i].Visible = shown;
            if (!shown)
                continue;
            // Positions use the same TextX and BodyTop offsets as DrawBody, so each button covers
            // its drawn link text.
            _linkButtons[i].SetMeta("url", links[i].Url);
            _linkButtons[i].Position = new Vector2(TextX + links[i].X, start + links[i].Y);
            _linkButtons[i].Size = new Vector2(links[i].W, h);
        }
    }

    internal static float ListWidth => ContentWidth;
    /// <summary>
    /// A fixed wrap width for titles and bodies in the opened message. It also keys the body layout
    /// cache.
    /// </summary>
    private static float TextWidth => 560f;

    /// <summary>
    /// Top of row i: the voice section height, an 8 px gap per earlier row, and the earlier rows'
    /// heights. For example, with no voice section and heights 104 and 140, row 2 starts at 16 +
    /// 244 = 260.
    /// </summary>
    internal float RowTop(int i) {
        float y = VoiceTop + i * RowGap;
        for (int j = 0; j < i && j < _rowHeights.Count; j++)
            y += _rowHeights[j];
        return y;
    }

    /// <summary>Row heights for the rows the drawer holds now: single-line rows stay 104, a row
    /// whose preview wraps twice gets the second line's height.</summary>
    private void MeasureRows() {
        // Must run whenever _rows changes, because ApplyView and DrawList index these lists by row
        // position.
        _rowHeights.Clear();
        _rowPreviews.Clear();
        foreach (InboxMessage m in _rows) {
            _rowPreviews.Add(PreviewLines(m));
            _rowHeights.Add(RowHeightFor(_rowPreviews[^1]));
        }
    }

    /// <summary>The sum of the row heights (plus the gaps): what the list and its scroll fit.</summary>
    private float ListHeight => VoiceTop + Mathf.Max(0, _rowHeights.Sum() + (_rows.Count - 1) * RowGap);

    /// <summary>
    /// Rects for the friend message's two buttons, placed in the row above the delete row, with
    /// slots 0 and 1 split around the list's centre.
    /// </summary>
    private static Rect2 FriendButtonRect(float height, int index) =>
        DuelButtons.Slot(ListWidth / 2f, height - RowPadBottom - DeleteRowHeight - FriendButtonsHeight,
            248f, index, 2);
    private static Vector2 OpenAvatarCenter => new(TextX + FriendAvatarRadius, RowPadTop + FriendAvatarRadius);

    /// <summary>
    /// Syncs every hit button's visibility, position and size with the current view, and sets the
    /// list's minimum height so the scroll container matches the content.
    /// </summary>
    private void ApplyView() {
        bool list = OpenId == null;
        for (int i = 0; i < _rows.Count; i++) {
            _rowButtons[i].Visible = list;
            _rowButtons[i].Position = new Vector2(0, RowTop(i));
            _rowButtons[i].Size = new Vector2(ListWidth, _rowHeights[i]);
            _trashButtons[i].Visible = list;
            _trashButtons[i].Position = new Vector2(ListWidth - TrashHit, RowTop(i));
            _trashButtons[i].Size = new Vector2(TrashHit, _rowHeights[i]);
            // Only friend-add rows get a tappable avatar, centred vertically in the row over the
            // drawn avatar circle.
            _avatarButtons[i].Visible = list && _rows[i].IsFriendAdd;
            _avatarButtons[i].Size = new Vector2(AvatarHit, AvatarHit);
            // The centre matches the circle drawn at TextX + 28 and the row's middle.
            _avatarButtons[i].Position = new Vector2(TextX + FriendAvatarRadius - AvatarHit / 2f,
                RowTop(i) + _rowHeights[i] / 2f - AvatarHit / 2f);
        }
        bool friend = OpenMessageRow is { IsFriendAdd: true };
        _viewProfileBtn.Visible = friend;
        _addBackBtn.Visible = friend;
        _openAvatarBtn.Visible = friend;
        // Disabled while the add is pending or the sender is already a friend.
        _addBackBtn.Disabled = AddBackState != AddBackLabel;
        _backButton.Visible = !list;
        _deleteButton.Visible = !list;
        // The claim button hides while a claim is in flight; DrawClaim still paints a busy button
        // in its place.
        _claimButton.Visible = OpenMessageRow is { GiftWaiting: true } && !_claiming;
        if (_voice != null) {
            _voice.Visible = list;
            _voice.SetWidth(ListWidth);
        }

        // The list view uses the summed row height, and an open message replaces it with that
        // message's full height.
        float height = ListHeight;
        if (OpenMessageRow is { } m) {
            height = MessageHeight(m);
            if (m.IsFriendAdd) {
                Rect2 viewRect = FriendButtonRect(height, 0);
                Rect2 addRect = FriendButtonRect(height, 1);
                _viewProfileBtn.Position = viewRect.Position;
                _viewProfileBtn.Size = viewRect.Size;
                _addBackBtn.Position = addRect.Position;
                _addBackBtn.Size = addRect.Size;
                _openAvatarBtn.Size = new Vector2(AvatarHit, AvatarHit);
                _openAvatarBtn.Position = OpenAvatarCenter - new Vector2(AvatarHit, AvatarHit) / 2f;
            }
            _deleteButton.Position = new Vector2(0, height - RowPadBottom - DeleteRowHeight);
            _deleteButton.Size = new Vector2(ListWidth, DeleteRowHeight);
            Rect2 claimRect = ClaimRect(height);
            _claimButton.Position = claimRect.Position;
            _claimButton.Size = claimRect.Size;
        }
        ApplyLinkButtons();
        // This minimum size is what the ScrollContainer scrolls over, and ContentHeightForTest
        // reads it back.
        _list.CustomMinimumSize = new Vector2(ListWidth, height);
        _list.QueueRedraw();
        _head.QueueRedraw();
        ApplyOffset();
    }

    /// <summary>The title's height at the inbox's own font size and wrap width.</summary>
    internal static float TitleHeight(string title) => UiType.Bold.GetMultilineStringSize(title,
        width: TextWidth, fontSize: UiType.Heading).Y;

    /// <summary>
    /// Goes through the cached layout, so it agrees with what DrawBody paints.
    /// </summary>
    internal static float BodyHeight(string body) => BodyLayoutFor(body).Height;

    /// <summary>Where the body's first line starts inside a message.</summary>
    private static float BodyTop(InboxMessage m) =>
        RowPadTop + TopExtra(m) + TitleHeight(InboxClient.DisplayTitle(m)) + 4f + DateLineHeight + CountdownLineHeight + DateGap;

    /// <summary>
    /// Only friend-add messages get the extra avatar band above the title.
    /// </summary>
    private static float TopExtra(InboxMessage m) => m.IsFriendAdd ? FriendTopExtra : 0;

    /// <summary>
    /// Stacks the opened message from top to bottom: header and body, friend buttons, claim button
    /// and note, gift item card, delete row and bottom padding. DrawMessage and the rect helpers
    /// measure up from this bottom edge.
    /// </summary>
    internal static float MessageHeight(InboxMessage m) =>
        BodyTop(m) + BodyHeight(InboxClient.DisplayBody(m)) + 16f + (m.IsFriendAdd ? FriendButtonsHeight : 0) +
        (m.HasGift ? FriendButtonsHeight + ClaimNoteHeight : 0) + (m.HasGiftItem ? GiftItemHeight : 0) + DeleteRowHeight + RowPadBottom;

    /// <summary>
    /// The gift item card sits GiftItemHeight above the claim button's top.
    /// </summary>
    private static Rect2 GiftItemRect(float height) =>
        new(ClaimPadX, ClaimRect(height).Position.Y - GiftItemHeight, ListWidth - ClaimPadX * 2, FriendButtonsHeight);

    /// <summary>
    /// The claim button sits above the claim note and the delete row, measured up from the
    /// message's bottom edge.
    /// </summary>
    private static Rect2 ClaimRect(float height) =>
        new(ClaimPadX, height - RowPadBottom - DeleteRowHeight - ClaimNoteHeight - FriendButtonsHeight, ListWidth - ClaimPadX * 2, FriendButtonsHeight);

    /// <summary>
    /// Sizes the head and fits the scroll area between head and footer, clamped so a very short
    /// sheet gives zero rather than a negative height.
    /// </summary>
    protected override void ApplyLayout() {
        _head.Size = new Vector2(ContentWidth, HeadHeight);
        // ScrollSize comes from the base drawer and receives the height left after the head and
        // footer.
        _scroll.Size = ScrollSize(_scroll, Mathf.Max(0f, ContentHeight - HeadHeight - FooterHeight));
        ApplyView();
    }

    /// <summary>
    /// Follows the sheet's animated top: head and scroll sit 48 px below it, and the undo button
    /// tracks the toast rect.
    /// </summary>
    protected override void MoveContent(float top) {
        _head.Position = new Vector2(40, top + 48f);
        _scroll.Position = new Vector2(40, top + 48f + HeadHeight);
        Rect2 toast = ToastRect(top);
        _undoButton.Position = toast.Position;
        _undoButton.Size = toast.Size;
        // The undo button is visible exactly while a delete is pending.
        _undoButton.Visible = UndoId != null;
    }

    /// <summary>
    /// The footer strip at the bottom of the content area, also used for placing the toast.
    /// </summary>
    private Rect2 FooterRect(float top) => new(40, top + 48f + ContentHeight - FooterHeight, ContentWidth, FooterHeight);

    /// <summary>
    /// Sizes the toast to its two labels plus padding and the gap between them, centred in the
    /// footer both ways.
    /// </summary>
    private Rect2 ToastRect(float top) {
        Rect2 footer = FooterRect(top);
        // The width is measured with the same fonts _Draw uses, so the Undo label lands inside the
        // pill.
        float width = ToastPadX * 2 + ToastGap + UiType.SemiBold.GetStringSize(DeletedToast, fontSize: UiType.Body).X +
                      UiType.Bold.GetStringSize(UndoLabel, fontSize: UiType.Body).X;
        return new Rect2(footer.Position.X + (footer.Size.X - width) / 2f,
            footer.Position.Y + (footer.Size.Y - ToastHeight) / 2f, width, ToastHeight);
    }

    internal string ActionText => ActionLabel;

    /// <summary>
    /// Finds a named descendant button anywhere under the drawer; returns null if the name is
    /// missing or is not a Button.
    /// </summary>
    internal Button ButtonNamed(string name) => FindChild(name, true, false) as Button;

    /// <summary>
    /// Paints the footer: the expiry note normally, or the toast pill with "Message deleted" and an
    /// orange Undo during the undo window.
    /// </summary>
    public override void _Draw() {
        base._Draw();
        float top = SheetRect.Position.Y;
        // The footer note and the toast share the same space, so only one of them is drawn.
        if (UndoId == null) {
            Rect2 footer = FooterRect(top);
            float x = footer.Position.X + (footer.Size.X -
                UiType.Medium.GetStringSize(FooterNote, fontSize: UiType.Body).X) / 2f;
            DrawString(UiType.Medium, new Vector2(x, footer.Position.Y + footer.Size.Y / 2f + 7),
                FooterNote, fontSize: UiType.Body, modulate: new Color(RouteStyle.TitleWarm, 0.85f));
            return;
        }
        Rect2 rect = ToastRect(top);
        _toastBox.BgColor = RouteStyle.TooltipFill;
        DrawStyleBox(_toastBox, rect);
        float baseline = rect.Position.Y + rect.Size.Y / 2f + 7;
        DrawString(UiType.SemiBold, new Vector2(rect.Position.X + ToastPadX, baseline), DeletedToast,
            fontSize: UiType.Body, modulate: RouteStyle.TooltipInk);
        float undoWidth = UiType.Bold.GetStringSize(UndoLabel, fontSize: UiType.Body).X;
        DrawString(UiType.Bold, new Vector2(rect.End.X - ToastPadX - undoWidth, baseline), UndoLabel,
            fontSize: UiType.Body, modulate: RouteStyle.AccentOrange);
    }

    /// <summary>The scroll column's head drawing: it draws into the head control.</summary>
    internal void DrawHead(InboxHead head) {
        // Draws the centred title, the back arrow in the detail view, the offline note, and the
        // empty state. The empty state appears only when there are no messages and no voice rows.
        float width = head.Size.X;
        DrawCentered(head, UiType.Bold, UiType.Title, Title, 36, width, RouteStyle.TextDark);
        if (OpenId != null) {
            Icons.Draw(head, "arrow-back-up", new Vector2(40, 24), 40f, RouteStyle.TitleWarm);
        }
        if (ShowsOfflineNote)
            DrawCentered(head, UiType.Medium, UiType.Body, OfflineNote, NoteBaseline, width, RouteStyle.TitleWarm);
        // The empty state is drawn in the head control at fixed baselines 190 and 234, below its
        // 100 px height, when the list has nothing to show.
        if (_rows.Count == 0 && OpenId == null) {
            // The Voice section keeps the empty inbox readable: no stranded head over blank space.
            if ((_voice?.Count ?? 0) == 0) {
                DrawCentered(head, UiType.SemiBold, UiType.Heading, EmptyTitle, 190, width, RouteStyle.TextDark);
                head.DrawMultilineString(UiType.Medium, new Vector2(0, 234), EmptyBody,
                    HorizontalAlignment.Center, width, UiType.Body, modulate: RouteStyle.TitleWarm);
            }
        }
    }

    /// <summary>
    /// Ellipsizes text to the width before centring, so long text never runs past the edges.
    /// </summary>
    private static void DrawCentered(CanvasItem ci, Font font, int size, string text, float baseline,
        float width, Color color) {
        string shown = UiType.Ellipsize(font, text, size, width);
        float x = (width - font.GetStringSize(shown, fontSize: size).X) / 2f;
        ci.DrawString(font, new Vector2(x, baseline), shown, fontSize: size, modulate: color);
    }

    /// <summary>
    /// Draws nothing if the icon texture could not be built.
    /// </summary>
    private static void DrawTrash(CanvasItem ci, Vector2 center, Color tint) {
        Texture2D trash = Icons.SvgTexture("inbox-trash", TrashSvg, 24, TrashIcon);
        if (trash != null)
            Icons.DrawSharp(ci, trash, center, tint);
    }

    /// <summary>The message cards: unread dot, time, bold title, preview or countdown.</summary>
    internal void DrawList(InboxList list, StyleBoxFlat box) {
        // One timestamp per paint, so every row's relative time and countdown agree.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (OpenMessageRow is { } open) {
            DrawMessage(list, box, open, now);
            if (open.HasGiftItem)
                DrawGiftItem(list, open, GiftItemRect(MessageHeight(open)));
            if (open.HasGift)
                DrawClaim(list, open, ClaimRect(MessageHeight(open)));
            return;
        }
        // List view: each row is drawn at its measured top with its cached preview lines.
        for (int i = 0; i < _rows.Count; i++) {
            bool sliding = _rows[i].Id == _slideId;
            // The sliding row is shifted right by the eased slide offset, moving from 0 toward the
            // full list width as the slide progresses, then the transform resets for later rows.
            if (sliding)
                list.DrawSetTransform(new Vector2(SlideOffset(0f, ListWidth, _slideT / SlideOutSec), 0));
            DrawRow(list, box, _rows[i], RowTop(i), _rowHeights[i], _rowPreviews[i], now);
            if (sliding)
                list.DrawSetTransform(Vector2.Zero);
        }
    }

    /// <summary>
    /// Paints one list row: panel, unread dot, gift coin, trash icon, then either the challenge
    /// layout or the time, countdown, optional avatar, title and preview.
    /// </summary>
    private static void DrawRow(InboxList list, StyleBoxFlat box, InboxMessage m, float top, float rowH,
        string[] preview, DateTimeOffset now) {
        float width = ListWidth;
        bool unread = InboxClient.IsUnread(m);
        box.BgColor = RouteStyle.PanelInset;
        list.DrawStyleBox(box, new Rect2(0, top, width, rowH));
        Font titleFont = unread ? UiType.Bold : UiType.SemiBold;
        // The unread dot sits at the row's top left; a waiting gift adds a coin below it.
        if (unread)
            list.DrawCircle(new Vector2(28, top + 32), DotRadius, RouteStyle.AccentOrange, true, -1f, true);
        if (m.GiftWaiting)
            CoinIcon.DrawCoin(list, new Vector2(28, top + 70), RowCoinSize, alpha: 1);
        // Right edge of the text area, leaving the 80 px trash hit zone clear.
        float right = width - TrashHit;
        DrawTrash(list, new Vector2(width - 40, top + rowH / 2f), RouteStyle.TitleWarm);
        if (m.IsChallenge) {
            DrawChallengeRow(list, box, m, top, rowH, preview, right);
            return;
        }
        string time = InboxClient.RelativeTime(m.CreatedMs, now);
        float timeWidth = UiType.Medium.GetStringSize(time, fontSize: UiType.Body).X;
        list.DrawString(UiType.Medium, new Vector2(right - timeWidth, top + 40), time,
            fontSize: UiType.Body, modulate: RouteStyle.TitleWarm);
        string countdown = InboxClient.Countdown(InboxClient.ExpiresAt(m), now);
        float countdownWidth = UiType.Medium.GetStringSize(countdown, fontSize: UiType.Caption).X;
        list.DrawString(UiType.Medium, new Vector2(right - countdownWidth, top + 76), countdown,
            fontSize: UiType.Caption, modulate: new Color(RouteStyle.TitleWarm, 0.8f));
        // Friend-add and challenge rows start their text at 128 to clear the avatar, and other
        // rows at 56.
        float textX = RowTextX(m);
        if (m.IsFriendAdd) {
            Vector2 center = new(TextX + FriendAvatarRadius, top + rowH / 2f);
            list.DrawCircle(center, FriendAvatarRadius, LeagueRow.AvatarColorFor(m.SenderUsername), true, -1f, true);
            LeagueArt.TextCentered(list, UiType.Bold, LeagueRow.InitialFor(m.SenderUsername), center,
                UiType.Heading, RouteStyle.PanelCream);
        }
        // The title's room excludes the time text and a 16 px gap, so the two never overlap.
        string title = UiType.Ellipsize(titleFont, InboxClient.DisplayTitle(m), UiType.Heading, right - textX - timeWidth - 16);
        list.DrawString(titleFont, new Vector2(textX, top + 40), title, fontSize: UiType.Heading,
            modulate: RouteStyle.TextDark);
        DrawPreview(list, preview, textX, top);
    }

    /// <summary>The preview's lines, word-wrapped and ellipsized to the message-card size.</summary>
    private static void DrawPreview(InboxList list, string[] lines, float textX, float top) {
        // Lines start 80 px below the row top and step by the preview line height, matching the
        // extra height RowHeightFor added.
        for (int l = 0; l < lines.Length; l++)
            list.DrawString(UiType.Medium, new Vector2(textX, top + 80f + l * PreviewLineHeight),
                lines[l], fontSize: PreviewSize, modulate: RouteStyle.TitleWarm);
    }

    /// <summary>
    /// Challenge rows swap the time and countdown for an orange Join pill, centred vertically at
    /// the right, and fit the title up to the pill's left edge.
    /// </summary>
    private static void DrawChallengeRow(InboxList list, StyleBoxFlat box, InboxMessage m,
        float top, float rowH, string[] preview, float right) {
        float textX = RowTextX(m);
        Vector2 center = new(TextX + FriendAvatarRadius, top + rowH / 2f);
        list.DrawCircle(center, FriendAvatarRadius, LeagueRow.AvatarColorFor(m.SenderUsername), true, -1f, true);
        LeagueArt.TextCentered(list, UiType.Bold, LeagueRow.InitialFor(m.SenderUsername), center,
            UiType.Heading, RouteStyle.PanelCream);
        // The pill is only painted. Tapping anywhere on the row opens the challenge through
        // OpenMessage.
        Rect2 button = new(right - JoinPillW, top + (rowH - JoinPillH) / 2f, JoinPillW, JoinPillH);
        box.BgColor = RouteStyle.AccentOrange;
        list.DrawStyleBox(box, button);
        LeagueArt.TextCentered(list, UiType.Bold, JoinLabel, button.GetCenter() + new Vector2(0, 7),
            UiType.Body, RouteStyle.CtaTitle);
        Font titleFont = InboxClient.IsUnread(m) ? UiType.Bold : UiType.SemiBold;
        // The title keeps a 16 px gap from the pill.
        float titleWidth = button.Position.X - textX - 16;
        list.DrawString(titleFont, new Vector2(textX, top + 40),
            UiType.Ellipsize(titleFont, InboxClient.DisplayTitle(m), UiType.Heading, titleWidth),
            fontSize: UiType.Heading, modulate: RouteStyle.TextDark);
        DrawPreview(list, preview, textX, top);
    }

    /// <summary>
    /// Draws the gift item card: a ring outline, the reward art on the left, and the item line with
    /// a note to its right.
    /// </summary>
    private static void DrawGiftItem(InboxList list, InboxMessage m, Rect2 rect) {
        AvatarArt.DrawRing(list, rect, new Color(RouteStyle.TitleWarm, 0.3f), 2, 20f);
        Vector2 center = new(rect.Position.X + ClaimPadX + GiftArtSize / 2f, rect.GetCenter().Y);
        SeasonPassScreen.DrawRewardArt(list, GiftReward(m), center, GiftArtSize);
        // Uses RowPadTop as the gap on both sides of the text.
        float textX = center.X + GiftArtSize / 2f + RowPadTop;
        float textW = rect.End.X - textX - RowPadTop;
        list.DrawString(UiType.Bold, new Vector2(textX, rect.GetCenter().Y - 6), UiType.Ellipsize(UiType.Bold,
            GiftItemLine(m), UiType.Heading, textW), fontSize: UiType.Heading, modulate: RouteStyle.TextDark);
        list.DrawString(UiType.Medium, new Vector2(textX, rect.GetCenter().Y + 30),
            UiType.Ellipsize(UiType.Medium, GiftItemNote, UiType.Body, textW), fontSize: UiType.Body,
            modulate: RouteStyle.TitleWarm);
    }

    /// <summary>
    /// The button face has three states: claimed, sold out, or the claim label with a busy look
    /// during a request and a coin for coin-only gifts. Any claim note is centred below it.
    /// </summary>
    private void DrawClaim(InboxList list, InboxMessage m, Rect2 rect) {
        // Claimed and sold-out faces are drawn disabled-looking and have no coin.
        if (m.GiftClaimed) {
            CanvasDrawing.DrawPrimaryButton(list, rect, ClaimedLabel, false, true, false);
        } else if (m.GiftSoldOut) {
            CanvasDrawing.DrawPrimaryButton(list, rect, SoldOutLabel, false, true, false);
        } else {
            string label = ClaimLabel(m);
            CanvasDrawing.DrawPrimaryButton(list, rect, label, false, _claiming, false);
            // The coin inside the button — gift buttons indicate the gift just like the offer's.
            if (!m.HasGiftItem) {
                float labelW = UiType.Bold.GetStringSize(label, fontSize: CanvasDrawing.PrimaryButtonFontSize).X;
                CoinIcon.DrawCoin(list,
                    new Vector2(rect.GetCenter().X - labelW / 2f - 30, rect.GetCenter().Y), 40, alpha: _claiming ? 0.5f : 1);
            }
        }
        // The note sits in the space reserved by ClaimNoteHeight under the button.
        if (ClaimNote is { } note)
            DrawCentered(list, UiType.Medium, UiType.Body, note, rect.End.Y + ClaimNoteHeight / 2f + 8, ListWidth,
                RouteStyle.TitleWarm);
    }

    /// <summary>
    /// Paints the opened message down a running y that follows BodyTop's sum: avatar band, wrapped
    /// title, full date, countdown, then the body, friend buttons and centred delete row.
    /// </summary>
    private void DrawMessage(InboxList list, StyleBoxFlat box, InboxMessage m, DateTimeOffset now) {
        float width = ListWidth;
        float height = MessageHeight(m);
        box.BgColor = RouteStyle.PanelInset;
        list.DrawStyleBox(box, new Rect2(0, 0, width, height));
        float y = RowPadTop;
        // Matches TopExtra, so BodyTop and this drawing agree on where the title starts.
        if (m.IsFriendAdd) {
            Vector2 avatarCenter = OpenAvatarCenter;
            list.DrawCircle(avatarCenter, FriendAvatarRadius,
                LeagueRow.AvatarColorFor(m.SenderUsername), true, -1f, true);
            LeagueArt.TextCentered(list, UiType.Bold, LeagueRow.InitialFor(m.SenderUsername), avatarCenter,
                UiType.Heading, RouteStyle.PanelCream);
            y += FriendTopExtra;
        }
        string title = InboxClient.DisplayTitle(m);
        list.DrawMultilineString(UiType.Bold, new Vector2(TextX, y + UiType.Bold.GetAscent(UiType.Heading)),
            title, width: TextWidth, fontSize: UiType.Heading, modulate: RouteStyle.TextDark);
        // Same title height and 4 px gap as BodyTop, keeping the link buttons aligned with the
        // drawn body.
        y += TitleHeight(title) + 4f;
        list.DrawString(UiType.Medium, new Vector2(TextX, y + UiType.Medium.GetAscent(UiType.Body) + 4),
            InboxClient.FullDate(m.CreatedMs), fontSize: UiType.Body, modulate: RouteStyle.TitleWarm);
        y += DateLineHeight;
        list.DrawString(UiType.Medium, new Vector2(TextX, y + UiType.Medium.GetAscent(UiType.Caption)),
            InboxClient.Countdown(InboxClient.ExpiresAt(m), now), fontSize: UiType.Caption,
            modulate: new Color(RouteStyle.TitleWarm, 0.8f));
        // After this step y equals BodyTop(m), where the body and its link buttons begin.
        y += CountdownLineHeight + DateGap;
        DrawBody(list, BodyLayoutFor(InboxClient.DisplayBody(m)), y);
        if (m.IsFriendAdd) {
            DuelButtons.Draw(list, FriendButtonRect(height, 0), ViewProfileLabel, false);
            string addLabel = AddBackState;
            DuelButtons.Draw(list, FriendButtonRect(height, 1), addLabel, addLabel != AddBackLabel);
        }
        // The delete row's top, matching where ApplyView places the delete button.
        float controlsTop = height - RowPadBottom - DeleteRowHeight;
        // Icon + label pair centered as a unit.
        float labelW = UiType.SemiBold.GetStringSize(DeleteLabel, fontSize: UiType.Body).X;
        // Centres the 30 px icon, a 10 px gap and the label as one group. The icon's centre is
        // half the icon width, 15 px, into the group.
        float groupX = (width - TrashIcon - 10 - labelW) / 2f;
        float rowY = controlsTop + 36;
        DrawTrash(list, new Vector2(groupX + 15, rowY), RouteStyle.TitleWarm);
        list.DrawString(UiType.SemiBold, new Vector2(groupX + TrashIcon + 10, rowY + 7), DeleteLabel,
            fontSize: UiType.Body, modulate: RouteStyle.TitleWarm);
    }

    /// <summary>
    /// One run of same-styled text on one line. X and W are relative to the body's left edge and Y
    /// to its top; Url is null for plain text.
    /// </summary>
    internal readonly record struct BodyPiece(string Text, bool Bold, bool Italic, string Url, float X, float Y, float W);

    /// <summary>
    /// Cached body layout. Body, Width and Size are the cache key checked by BodyLayoutFor; Height
    /// is the total laid-out height.
    /// </summary>
    internal sealed class BodyLayout {
        public float Width;
        public int Size;
        public float Height;
        public string Body = "";
        public List<BodyPiece> Pieces = new();
    }
}
