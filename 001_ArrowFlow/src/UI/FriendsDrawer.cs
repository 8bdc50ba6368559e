using System;
using System.Collections.Generic;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Friends: the people the player plays.
///
/// One list, two groups — <i>Online now</i> with its count, then an <i>Offline</i>
/// divider over everyone else. The list is fetched on every open and polled every twelve
/// seconds while the drawer is visible and the app has focus.
///
/// The head holds the drawer's one text field: Find looks the typed name up as a player
/// card and shows the answer as one row, or as a short message. A list row opens the
/// player's card; its pill sends a challenge, or opens the tickets sheet when none are left.
/// </summary>
public partial class FriendsDrawer : BottomDrawer
{
    // --- pure language & layout ----------------------------------------------------

    internal const string Title = "Friends";

    /// <summary>The online section header, followed by how many are online.</summary>
    internal const string OnlineHeaderPrefix = "ONLINE NOW · ";

    internal const string OfflineHeader = "OFFLINE";

    internal const string SendLabel = "Send challenge";

    internal const string InviteLabel = "+ Invite a friend";
    internal const string ShareLabel = "Share arrowVON";
    internal const string LoadingLine = "Loading your friends…";

    /// <summary>Shown while no list has arrived and the phone is offline.</summary>
    internal const string NoConnectionLine = "Friends need a connection";

    internal const string NamePlaceholder = "Add by name…";
    internal const string FindLabel = "Find";

    /// <summary>The link to the League screen.</summary>
    internal const string LadderLabel = "Find players on the League ladder ›";

    /// <summary>Nothing by that name.</summary>
    internal const string NotFoundTitle = "No player with that name";
    internal const string NotFoundSub = "Check the spelling.";

    internal const string SelfTitle = "That's you!";
    internal const string SelfSub = "Share your name so friends can add you.";

    /// <summary>The server's search rate limit, answered in words.</summary>
    internal const string SlowTitle = "Too many tries";
    internal const string SlowSub = "Wait a minute, then try again.";
    internal const string OfflineTitle = "Friends need a connection";
    internal const string OfflineSub = "Find works when you're back online.";
    internal const string FailTitle = "Couldn't reach the server";
    internal const string FailSub = "Try again.";
    internal const string SearchingLine = "Looking…";

    internal const string AlreadyFriendsSub = "Already in your list.";
    internal const string BlockedSub = "Unblock them on their card first.";

    internal const int DefaultBestOf = 3;

    // --- geometry ------------------------------------------------------------------

    /// <summary>Top of the name field inside the head.</summary>
    private const float HeadHeight = 92f;

    /// <summary>Room for the empty-list line under the ladder link.</summary>
    private const float EmptyExtra = 96f;

    /// <summary>The name field and the Find pill beside it.</summary>
    private const float FieldY = 88f;
    private const float FieldH = 64f;
    private const float FindW = 132f;

    /// <summary>Air between the field, the result and the ladder link.</summary>
    private const float ResultGap = 12f;

    /// <summary>Height of the message card (title over a quieter line).</summary>
    private const float MessageH = 96f;

    /// <summary>Height of the searching line that replaces the result.</summary>
    private const float SearchingH = 56f;

    /// <summary>Height of the ladder link row.</summary>
    private const float LinkH = 56f;

    internal const float SectionHeight = 56f;
    internal const float RowHeight = 104f;

    private const float AvatarR = 30f;
    private const float TextX = 96f;
    private const float PillW = 196f;
    private const float PillH = 56f;
    private const float FootGap = 16f;

    // --- the single fetch ----------------------------------------------------------

    private static bool _fetching;

    // --- instance state ------------------------------------------------------------

    private readonly List<Slot> _slots = new();
    private readonly List<Button> _rowButtons = new();
    private readonly StyleBoxFlat _box = new();
    private MyDuelsCanvas _head, _list, _foot;
    private ScrollContainer _scroll;
    private Button _invite;
    private Button _share;
    private LineEdit _name;
    private Button _find;
    private Button _result;
    private Button _ladder;

    /// <summary>The player Find returned. Null outside <see cref="FindState.Found"/>.</summary>
    private PlayerCard _card;

    private int _findToken;
    private string _messageTitle = "";
    private string _messageSub = "";
    private TicketSheet _tickets;

    private double _elapsed;
    private bool _stale;
    private bool _focused = true;

    internal enum FindState
    {
        Idle = 0,
        Searching = 1,
        Found = 2,
        Message = 3,
    }

    /// <summary>A list row: a section header (no face) or a player.</summary>
    internal readonly record struct Slot(string Text, FriendFace Face, float Y);

    internal FindState Finding { get; private set; }

    /// <summary>How many searches this drawer sent. Test seam.</summary>
    internal int FindsSent { get; private set; }

    // --- one-place write contract --------------------------------------------------

    /// <summary>The list changed. Every open drawer hears this and rebuilds.</summary>
    internal static event Action KnownChanged;

    internal static IReadOnlyList<FriendFace> Known => _known;
    private static FriendFace[] _known = Array.Empty<FriendFace>();

    /// <summary>Whether any list has arrived yet.</summary>
    internal static bool KnownLoaded { get; private set; }

    /// <summary>How many of <see cref="Known"/> are online.</summary>
    internal static int OnlineCount { get; private set; }

    /// <summary>Lifetime count of friend_list requests this phone sent.</summary>
    internal static int PollsSent { get; private set; }

    /// <summary>One fetch, however many callers ask: a second ask while one is in flight
    /// is refused.</summary>
    internal static void Fetch()
    {
        // The flag is static, so all drawers share one request in flight. Offline, nothing is sent
        // and PollsSent does not move.
        if (_fetching || !OnlineEconomy.IsOnline) return;
        _fetching = true;
        PollsSent++;
        // Clear the flag again when the request never left (no network service, or the send was
        // refused). Otherwise it stays set until OnList runs, and every later Fetch returns early.
        if (NetworkService.Instance?.TryFriendList(OnList) != true) _fetching = false;
    }

    private static void OnList(NakamaResponse response)
    {
        // Clear the flag before looking at the answer, so a failed or unreadable reply still lets
        // the next poll ask again.
        _fetching = false;
        if (!response.Ok) return; // the next poll asks again
        if (FriendsStrip.Parse(response.Body) is { } faces) SetKnown(faces);
        else GD.PushWarning($"FriendsDrawer: unreadable friend_list answer: {response.Body}");
    }

    /// <summary>Publish a parsed list, sorted once here, and tell every open drawer.</summary>
    internal static void SetKnown(IReadOnlyList<FriendFace> faces)
    {
        // The list is sorted only here, so readers of Known and Rebuild always see sorted order.
        _known = FriendsStrip.Sort(faces).ToArray();
        KnownLoaded = true;
        OnlineCount = System.Linq.Enumerable.Count(_known, f => f.Online);
        KnownChanged?.Invoke();
    }

    // --- factory -------------------------------------------------------------------

    /// <summary>The drawer, added under <paramref name="host"/>.</summary>
    internal static FriendsDrawer Open(Node host)
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        var friends = new FriendsDrawer();
        host.AddChild(friends);
        return friends;
    }

    /// <summary>Test seam: forget the cache the way a fresh process does.</summary>
    internal static void ResetForTest()
    {
        _known = Array.Empty<FriendFace>();
        _fetching = false;
        KnownLoaded = false;
        OnlineCount = 0;
        PollsSent = 0;
    }

    // --- BottomDrawer --------------------------------------------------------------

    protected override string ActionLabel => InviteLabel;
    protected override string ActionName => "DoneBtn";
    protected override bool ActionVisible => false; // the action is a two-button foot

    /// <summary>The rows in index order — a section header or a player. Test seam.</summary>
    internal IReadOnlyList<Slot> Slots => _slots;

    protected override void BuildContent()
    {
        Name = nameof(FriendsDrawer);
        _head = new MyDuelsCanvas(DrawHead) { Name = "Head" };
        AddChild(_head);
        BuildFindArea();

        _scroll = new ScrollContainer
        {
            Name = "FriendsScroll",
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
        };
        _list = new MyDuelsCanvas(DrawRows) { Name = Title };
        _scroll.AddChild(_list);
        AddChild(_scroll);
        DragScroll = _scroll;

        _foot = new MyDuelsCanvas(DrawFoot) { Name = "Foot" };
        AddChild(_foot);
        // Two 312-wide buttons with a 16 gap span 640.
        const float half = 312f;
        _invite = HitButton(_foot, "InviteFriendBtn", new Rect2(0, 0, half, 88), Invite);
        _share = HitButton(_foot, "ShareBtn", new Rect2(half + FootGap, 0, half, 88), Share);

        KnownChanged += Rebuild;
        OpenCount++;
        Rebuild();
        // Every open asks for the list, unless a fetch is already in flight or the phone is
        // offline.
        Fetch(); // an open always asks
    }

    public override void _ExitTree()
    {
        // The events are static and would keep this drawer reachable after it leaves the tree, so
        // both handlers are removed here.
        KnownChanged -= Rebuild;
        RouteStyle.PaletteChanged -= StyleField;
        // OpenCount is raised in BuildContent and lowered here, so it only balances when
        // BuildContent has run.
        OpenCount--;
        base._ExitTree();
    }

    /// <summary>Open drawers on this phone (0/1).</summary>
    internal static int OpenCount { get; private set; }

    // While open, the list is polled every twelve seconds; an unfocused app asks nothing
    // and owes a poll when focus returns.
    public override void _Notification(int what)
    {
        base._Notification(what);
        // Losing focus returns early. The next OnFrame sees _focused false and marks the poll as
        // owed.
        if (what == NotificationApplicationFocusOut) { _focused = false; return; }
        if (what == NotificationApplicationFocusIn) _focused = true;
    }

    protected override void OnFrame(double delta)
    {
        if (Dismissed || !_focused || !OnlineEconomy.IsOnline || !IsVisibleInTree())
        {
            // Any frame that cannot poll marks the drawer stale, so the first frame that can poll
            // fetches at once instead of waiting out the interval.
            _stale = true; // owe a poll when focus, the connection, and the tree all return
            return;
        }

        // a stale drawer asks right away instead of waiting out the interval
        if (!_stale && (_elapsed += delta) < 12d) return;
        _stale = false;
        _elapsed = 0;
        Fetch();
    }

    // --- widgets -------------------------------------------------------------------

    private static Button HitButton(Control parent, string name, Rect2 rect, Action pressed)
    {
        var button = new Button
        {
            Name = name,
            Position = rect.Position,
            Size = rect.Size,
            FocusMode = Control.FocusModeEnum.None,
            MouseFilter = Control.MouseFilterEnum.Pass,
        };
        var empty = new StyleBoxEmpty();
        foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            button.AddThemeStyleboxOverride(state, empty);
        button.Pressed += pressed;
        parent.AddChild(button);
        return button;
    }

    // --- rebuild -------------------------------------------------------------------

    /// <summary>Rebuilds the slots and the row buttons from the known list and repaints.</summary>
    private void Rebuild()
    {
        // KnownChanged is static and can fire for a drawer that has already been freed, so a dead
        // instance must not touch its nodes.
        if (!GodotObject.IsInstanceValid(this)) return;
        // Row buttons are rebuilt from scratch each time. The old ones are queued for freeing so
        // repeated rebuilds do not stack hit areas on the list canvas.
        foreach (var button in _rowButtons) button.QueueFree();
        _rowButtons.Clear();
        _slots.Clear();
        var y = 0f;
        var online = OnlineCount;
        if (online > 0)
        {
            _slots.Add(new Slot(OnlineHeaderPrefix + online, null, y));
            y += SectionHeight;
        }
        for (var i = 0; i < _known.Length; i++)
        {
            var face = _known[i];
            // An Offline header goes before an offline face that starts the list or follows an
            // online one. With the online faces grouped first, this gives exactly one Offline
            // divider.
            if (!face.Online && (i == 0 || _known[i - 1].Online))
            {
                _slots.Add(new Slot(OfflineHeader, null, y));
                y += SectionHeight;
            }
            _slots.Add(new Slot(UiType.Ellipsize(UiType.Bold, face.Name, UiType.Heading, 324f), face, y));
            var rowY = y;
            // Each face adds exactly two buttons, the name area and then the pill. RowButton
            // depends on that pair order.
            _rowButtons.Add(HitButton(_list, $"Name{i}", new Rect2(0, rowY, 428f, RowHeight),
                () => OpenCard(face)));
            var pill = HitButton(_list, $"Challenge{i}", PillRect(rowY), () => Challenge(face));
            pill.Disabled = face.Busy;
            _rowButtons.Add(pill);
            y += RowHeight;
        }
        _list.CustomMinimumSize = new Vector2(ContentWidth, y);
        ApplyLayout();
        ApplyOffset();
        _head.QueueRedraw();
        _list.QueueRedraw();
        _foot.QueueRedraw();
    }

    /// <summary>A list row's pill, at the row's right edge.</summary>
    private static Rect2 PillRect(float rowY) => new(444f, rowY + (RowHeight - PillH) / 2f, PillW, PillH);

    /// <summary>Full-width start of the result block under the field row.</summary>
    private float ResultY => FieldY + FieldH + ResultGap;

    /// <summary>Height of the result block, or 0 when no result is being shown.</summary>
    private float ResultH => Finding switch
    {
        FindState.Found => RowHeight,
        FindState.Message => MessageH,
        FindState.Searching => SearchingH,
        _ => 0f,
    };

    /// <summary>Top of the ladder link — under whatever the result block shows.</summary>
    private float LinkY => ResultY + ResultH + (ResultH > 0 ? ResultGap : 0f);

    /// <summary>Title + the field and its link + an empty state's line — the head's
    /// height, shared by the layout pass and the drawn pass.</summary>
    private float HeadH => LinkY + LinkH + ResultGap + (_slots.Count == 0 ? EmptyExtra : 0f);

    // --- the find area --------------------------------------------------------------

    /// <summary>The name field, the Find pill, the found row's button and the ladder link.</summary>
    private void BuildFindArea()
    {
        _name = new LineEdit
        {
            Name = "NameEdit",
            PlaceholderText = NamePlaceholder,
            MaxLength = 24,
            ContextMenuEnabled = false,
            CaretBlink = !MotionSettings.ReducedMotion,
        };
        var empty = new StyleBoxEmpty();
        foreach (var state in new[] { "normal", "focus", "read_only" })
            _name.AddThemeStyleboxOverride(state, empty);
        _name.AddThemeFontOverride("font", UiType.SemiBold);
        _name.AddThemeFontSizeOverride("font_size", UiType.Heading);
        _name.TextChanged += OnNameChanged;
        // Enter searches as the pill does.
        _name.TextSubmitted += _ => Find();
        _name.FocusEntered += _head.QueueRedraw;
        _name.FocusExited += _head.QueueRedraw;
        _head.AddChild(_name);

        _find = HitButton(_head, "FindBtn", default, Find);
        _result = HitButton(_head, "FoundBtn", default, OpenFound);
        _ladder = HitButton(_head, "LadderBtn", default, OpenLadder);
        StyleField();
        RouteStyle.PaletteChanged += StyleField;
        PlaceFindArea();
    }

    /// <summary>The field's ink — theme colours, reapplied on a palette change.</summary>
    private void StyleField()
    {
        _name.AddThemeColorOverride("font_color", RouteStyle.TextDark);
        _name.AddThemeColorOverride("caret_color", RouteStyle.TextDark);
        _name.AddThemeColorOverride("font_placeholder_color", new Color(RouteStyle.TitleWarm, 0.7f));
    }

    private Rect2 FieldRect => new(0, FieldY, ContentWidth, FieldH);
    /// <summary>
    /// The 48-tall Find pill is centred in the 64 field, at y 88+8=96.
    /// </summary>
    private Rect2 FindPillRect => new(500f, FieldY + (FieldH - 48) / 2f, FindW, 48);
    private Rect2 ResultRect => new(0, ResultY, ContentWidth, RowHeight);

    private void PlaceFindArea()
    {
        _name.Position = new Vector2(20f, HeadHeight);
        _name.Size = new Vector2(468f, 56f);
        SetRect(_find, FindPillRect);
        SetRect(_result, ResultRect);
        _result.Visible = Finding == FindState.Found;
        SetRect(_ladder, new Rect2(0, LinkY, ContentWidth, LinkH));
    }

    private static void SetRect(Control c, Rect2 r) { c.Position = r.Position; c.Size = r.Size; }

    private void OnNameChanged(string _)
    {
        // Editing the text after a result or message clears it back to Idle and drops the found
        // card. While Searching, typing keeps the pending search.
        if (Finding is not (FindState.Idle or FindState.Searching)) { SetFinding(FindState.Idle); return; }
        _head.QueueRedraw();
    }

    private void SetFinding(FindState state)
    {
        Finding = state;
        // Every state except Found drops the card, which keeps the rule that _card is null outside
        // Found.
        if (state != FindState.Found) { _card = null; }
        ApplyLayout();
        ApplyOffset();
        _head.QueueRedraw();
    }

    private void ShowMessage(string title, string sub)
    {
        _messageTitle = title;
        _messageSub = sub;
        SetFinding(FindState.Message);
    }

    // --- find ----------------------------------------------------------------------

    /// <summary>The search: the typed name through <c>player_card</c>. A second tap while
    /// one is searching is refused.</summary>
    internal void Find()
    {
        if (Dismissed || PressWasSwipe || Finding == FindState.Searching) return;
        var clean = Friends.CleanName(_name.Text);
        // The checked name is the cleaned one, so surrounding noise in the field does not decide
        // whether a search goes out.
        if (!Friends.CanFind(clean)) return; // short/blank: the pill already reads muted
        // Dropping focus also hides the on-screen keyboard.
        _name.ReleaseFocus(); // drop the keyboard as the search goes
        if (!OnlineEconomy.IsOnline)
        {
            ShowMessage(OfflineTitle, OfflineSub);
            return;
        }
        SetFinding(FindState.Searching);
        // Each search takes a fresh token. OnFound ignores any answer whose token is no longer the
        // latest.
        var token = ++_findToken;
        FindsSent++;
        // The state is already Searching. If the request cannot be sent, it moves to the failure
        // message at once instead of staying on Looking… forever.
        if (NetworkService.Instance?.TryPlayerCard(null, clean,
            response => OnFound(token, response)) != true)
            ShowMessage(FailTitle, FailSub);
    }

    /// <summary>The search's answer, dropped when a newer search or a dismissal
    /// overtook it.</summary>
    private void OnFound(int token, NakamaResponse response)
    {
        // An answer is dropped when a newer search was sent, when the node is gone, or when the
        // drawer was dismissed.
        if (token != _findToken || !GodotObject.IsInstanceValid(this) || Dismissed) return;
        if (!response.Ok)
        {
            // A NotFound failure is checked before the rate-limit body, so a missing name is never
            // reported as too many tries.
            if (response.Failure == NakamaFailure.NotFound)
            {
                ShowMessage(NotFoundTitle, NotFoundSub);
                return;
            }
            if (Friends.IsRateLimited(response.Body))
            {
                ShowMessage(SlowTitle, SlowSub);
                return;
            }
            ShowMessage(FailTitle, FailSub);
            return;
        }
        if (PlayerCard.Parse(response.Body) is not { } card)
        {
            ShowMessage(FailTitle, FailSub);
            return;
        }
        // Finding yourself shows a message, not a row, so the found row never offers an action
        // against the player's own card.
        if (card.IsSelf)
        {
            ShowMessage(SelfTitle, SelfSub);
            return;
        }
        _card = card;
        SetFinding(FindState.Found);
    }

    internal void OpenFound()
    {
        // The parent is taken before Dismiss, because the profile sheet opens under the same
        // parent that the drawer leaves.
        if (Dismissed || PressWasSwipe || _card is not { } card || GetParent() is not Control parent) return;
        var (avatar, frame) = AvatarArt.ParseServerValue(card.AvatarUrl);
        Dismiss(); // the page hands its place to the profile
        PlayerCardSheet.Open(parent, new PlayerCardSeed(card.UserId, card.Username, avatar, frame,
            card.Country, null, 0, card.Online, false));
    }

    /// <summary>The ladder link: the drawer closes and the home screen, found by walking
    /// up the tree, opens its League screen — from an arena lobby once the lobby is left,
    /// from the settings panel once it is closed. Under the League screen itself, or with
    /// no home above, it only closes.</summary>
    internal void OpenLadder()
    {
        if (Dismissed || PressWasSwipe) return;
        var above = GetParent();
        HomeScreen home = null;
        // Walks up from the direct parent to the nearest HomeScreen, stopping at the first one
        // found.
        for (var a = above; a != null && home == null; a = a.GetParent()) home = a as HomeScreen;
        Dismiss();
        // The drawer is dismissed before this check, so a missing home or a League parent still
        // closes it.
        if (home == null || above is LeagueScreen) return;
        switch (above)
        {
            case ArenaLobbyScreen lobby:
                // From the arena lobby, League opens only after the lobby is left, through the
                // callback.
                lobby.LeaveThen(home.OpenLeague);
                break;
            case SettingsPanel panel:
                panel.Close();
                home.OpenLeague();
                break;
            default:
                home.OpenLeague();
                break;
        }
    }

    // --- layout & drawing ----------------------------------------------------------

    protected override void ApplyLayout()
    {
        _head.Size = new Vector2(ContentWidth, HeadH);
        // The find area is placed only after its buttons exist, since this can run before
        // BuildFindArea finishes.
        if (_ladder != null) PlaceFindArea();
        // The scroll gets whatever height the head leaves, floored at 0 so a tall head cannot make
        // it negative.
        _scroll.Size = ScrollSize(_scroll, Mathf.Max(0f, ContentHeight - HeadH));
        _foot.Size = new Vector2(ContentWidth, 88f);
    }

    protected override void MoveContent(float top)
    {
        _head.Position = new Vector2(40f, top + 48);
        _scroll.Position = new Vector2(40f, top + 48 + HeadH);
        _foot.Position = new Vector2(40f, top + ActionTop);
    }

    protected override void OnAction() => Invite();

    /// <summary>A row's Challenge: a challenge to this friend at the default best-of.
    /// With no tickets left the tickets sheet opens instead; offline, a toast says why.</summary>
    internal void Challenge(FriendFace face)
    {
        // Busy faces are refused here as well as by the disabled pill, so calling this directly
        // cannot challenge a busy friend.
        if (Dismissed || PressWasSwipe || face.Busy || GetParent() is not { } parent) return;
        if (!OnlineEconomy.IsOnline)
        {
            InfoToast.Show("Arena needs a connection", "");
            return;
        }
        // With zero tickets the drawer stays open and the ticket sheet opens over it, so the
        // challenge can be tried again afterwards.
        if (OnlineEconomy.Tickets == 0)
        {
            OpenTickets();
            return;
        }
        Dismiss();
        DuelFriendSheet.Open(parent, new FriendChallenge(face.UserId, face.Name, DefaultBestOf, 0));
    }

    private void OpenTickets()
    {
        // One at a time — a second sheet over the first is what a mashed button becomes.
        if (_tickets != null && GodotObject.IsInstanceValid(_tickets) && !_tickets.IsQueuedForDeletion()) return;
        AudioManager.Instance?.PlaySfx("ui_open");
        _tickets = new TicketSheet();
        GetParent().AddChild(_tickets);
    }

    /// <summary>The card from a row.</summary>
    internal void OpenCard(FriendFace face)
    {
        if (Dismissed || PressWasSwipe || GetParent() is not Control parent) return;
        Dismiss();
        // A row's seed always passes online as false, whatever the face shows.
        PlayerCardSheet.Open(parent, new PlayerCardSeed(face.UserId, face.Name, face.AvatarId, face.FrameId,
            null, null, 0, false, false));
    }

    /// <summary>+ Invite a friend: opens the invite sheet.</summary>
    internal void Invite() => OpenInvite(share: false);

    /// <summary>Share: opens the invite sheet with its share already started.</summary>
    internal void Share() => OpenInvite(share: true);

    private void OpenInvite(bool share)
    {
        if (Dismissed || PressWasSwipe || GetParent() is not { } parent) return;
        Dismiss();
        var sheet = InviteFriendSheet.Open(parent);
        if (share) sheet.OnShare();
    }

    // --- the head: title, the find area, the result block, the ladder link ---------

    private void DrawHead(Control head)
    {
        var width = head.Size.X;
        DrawTitle(head, Title, 0f, 0f, width, 0f);
        DrawField(head);
        DrawFindResult(head, width);
        DrawCentered(head, LadderLabel, UiType.Bold, UiType.Body, width / 2f, LinkY + LinkH / 2f + UiType.Body / 3f, RouteStyle.TitleWarm);
        if (_slots.Count > 0) return;
        // An empty list: a loaded one invites adding, an unloaded one says why it is empty.
        var line = KnownLoaded ? "Add friends to challenge them" : OnlineEconomy.IsOnline ? LoadingLine : NoConnectionLine;
        DrawCentered(head, line, UiType.SemiBold, UiType.Heading, width / 2f, LinkY + LinkH + LinkH, KnownLoaded ? RouteStyle.TextDark : RouteStyle.TitleWarm);
    }

    /// <summary>The field's panel box behind the LineEdit, and the Find pill, muted while
    /// the typed name cannot be searched.</summary>
    private void DrawField(Control head)
    {
        var rect = FieldRect;
        _box.BgColor = new Color(RouteStyle.PanelInset, 0.6f);
        _box.BorderColor = _name.HasFocus() ? RouteStyle.AccentOrange : new Color(RouteStyle.TitleWarm, 0.35f);
        _box.SetBorderWidthAll(2);
        _box.SetCornerRadiusAll(24);
        head.DrawStyleBox(_box, rect);
        // _box is shared with Box, which never sets a border, so the border is reset to zero
        // before the next filled box uses it.
        _box.SetBorderWidthAll(0);
        var pill = FindPillRect;
        var live = Friends.CanFind(_name.Text);
        Box(head, pill, live ? RouteStyle.AccentOrange : RouteStyle.PanelInset, (int)(pill.Size.Y / 2f));
        DrawCentered(head, FindLabel, UiType.Bold, UiType.Body, pill.GetCenter().X, pill.GetCenter().Y + UiType.Body / 3f,
            live ? RouteStyle.CtaTitle : new Color(RouteStyle.TitleWarm, 0.7f));
    }

    private void DrawFindResult(Control head, float w)
    {
        var rect = ResultRect;
        switch (Finding)
        {
            case FindState.Searching:
                DrawCentered(head, SearchingLine, UiType.SemiBold, UiType.Body, w / 2f, ResultY + SearchingH / 2f + UiType.Body / 3f, RouteStyle.TitleWarm);
                break;
            case FindState.Message:
                Box(head, new Rect2(0, ResultY, w, MessageH), new Color(RouteStyle.PanelInset, 0.6f), 24);
                DrawCentered(head, _messageTitle, UiType.Bold, UiType.Heading, w / 2f, ResultY + 40, RouteStyle.TextDark);
                DrawCentered(head, _messageSub, UiType.Medium, UiType.Body, w / 2f, ResultY + 40 + 34, RouteStyle.TitleWarm);
                break;
            case FindState.Found when _card is { } card:
                DrawFound(head, rect, card);
                break;
        }
    }

    /// <summary>The found row: avatar, name, a line saying whether they are blocked,
    /// already a friend, or their level, and the card's action pill.</summary>
    private void DrawFound(Control head, Rect2 r, PlayerCard card)
    {
        Box(head, r, new Color(RouteStyle.PanelInset, 0.6f), 24);
        var (avatar, frame) = AvatarArt.ParseServerValue(card.AvatarUrl);
        var center = r.GetCenter().Y;
        var face = new FriendFace(card.UserId, card.Username, avatar, frame, card.Online, card.Level, false);
        FriendStatus.DrawAvatar(head, face, new Vector2(r.Position.X + FootGap + AvatarR, center), AvatarR, RouteStyle.PanelCream);
        var action = PlayerCardSheet.ActionFor(false, card.Blocked, card.IsFriend, card.TheyAddedMe);
        var sub = card.Blocked ? BlockedSub : card.IsFriend ? AlreadyFriendsSub : LevelLine(card);
        var nameX = r.Position.X + FootGap + AvatarR * 2 + 20f;
        head.DrawString(UiType.Bold, new Vector2(nameX, center - 4),
            UiType.Ellipsize(UiType.Bold, card.Username, UiType.Heading, r.Size.X - nameX - PillW - 40),
            HorizontalAlignment.Left, -1, UiType.Heading, RouteStyle.TextDark);
        head.DrawString(UiType.Medium, new Vector2(nameX, center + 26),
            UiType.Ellipsize(UiType.Medium, sub, UiType.Body, r.Size.X - nameX - PillW - 40),
            HorizontalAlignment.Left, -1, UiType.Body, RouteStyle.TitleWarm);
        var pill = new Rect2(r.End.X - PillW - FootGap, center - PillH / 2f, PillW, PillH);
        // Add and Add Back (the actions that can be taken) draw as the orange primary pill, and
        // every other action draws muted.
        var primary = action is PlayerCardAction.Add or PlayerCardAction.AddBack;
        Box(head, pill, primary ? RouteStyle.AccentOrange : RouteStyle.PanelInset, 28);
        DrawCentered(head, PlayerCardSheet.LabelFor(action), UiType.Bold, UiType.Body, pill.GetCenter().X,
            pill.GetCenter().Y + UiType.Body / 3f, primary ? RouteStyle.CtaTitle : RouteStyle.TextDark);
    }

    /// <summary>The card's level beside its tier, spelled out ("Silver league").</summary>
    internal static string LevelLine(PlayerCard card)
    {
        // The tier's first letter is capitalised: "silver" becomes "Silver league". An empty tier
        // yields "".
        var tier = card.Tier.Length > 0 ? char.ToUpperInvariant(card.Tier[0]) + card.Tier[1..] + " league" : "";
        // A level of zero or less leaves only the tier text. Level 7 with silver gives "Lvl 7 ·
        // Silver league".
        if (card.Level <= 0) return tier;
        return tier.Length > 0 ? $"Lvl {card.Level} · {tier}" : $"Lvl {card.Level}";
    }

    private void DrawRows(Control list)
    {
        foreach (var slot in _slots)
        {
            if (slot.Face is not { } face)
            {
                list.DrawString(UiType.Bold, new Vector2(8f, slot.Y + 38f),
                    slot.Text, HorizontalAlignment.Left, -1, UiType.Caption, RouteStyle.TitleWarm);
                continue;
            }
            var center = slot.Y + RowHeight / 2f;
            FriendStatus.DrawAvatar(list, face, new Vector2(38f, center), AvatarR, RouteStyle.PanelCream);
            var nameColor = face.Online ? RouteStyle.TextDark : new Color(RouteStyle.TextDark, 0.55f);
            // A name with no status line below it is centred vertically in the row.
            var nameY = face.Status.Length > 0 ? center - 4 : center + UiType.Heading / 3f;
            list.DrawString(UiType.Bold, new Vector2(TextX, nameY), slot.Text, HorizontalAlignment.Left, -1,
                UiType.Heading, nameColor);
            if (face.Status.Length > 0)
                list.DrawString(UiType.Medium, new Vector2(TextX, center + 26), face.Status, HorizontalAlignment.Left, -1,
                    UiType.Body, FriendStatus.ColorFor(face.Online, face.InDuel));
            var pill = PillRect(slot.Y);
            var busy = face.Busy;
            var label = busy ? "Busy" : face.Online ? "Challenge" : SendLabel;
            var fill = face.Online && !busy ? RouteStyle.AccentOrange : RouteStyle.PanelInset;
            var ink = busy ? new Color(RouteStyle.TitleWarm, 0.7f) : face.Online ? RouteStyle.CtaTitle : RouteStyle.TextDark;
            Box(list, pill, fill, 28);
            DrawCentered(list, label, UiType.Bold, UiType.Body, pill.GetCenter().X, pill.GetCenter().Y + UiType.Body / 3f, ink);
        }
    }

    private void DrawFoot(Control foot)
    {
        DrawQuiet(foot, _invite.GetRect(), InviteLabel);
        DrawQuiet(foot, _share.GetRect(), ShareLabel);
    }

    /// <summary>An outlined foot button — the panel-inset fill, a warm outline and a bold label.</summary>
    private void DrawQuiet(Control on, Rect2 r, string label)
    {
        _box.BgColor = new Color(RouteStyle.PanelInset, 0.6f);
        _box.BorderColor = new Color(RouteStyle.TitleWarm, 0.35f);
        _box.SetBorderWidthAll(2);
        _box.SetCornerRadiusAll(24);
        on.DrawStyleBox(_box, r);
        _box.SetBorderWidthAll(0);
        DrawCentered(on, label, UiType.Bold, UiType.Body, r.GetCenter().X, r.GetCenter().Y + UiType.Body / 3f, RouteStyle.TextDark);
    }

    private void Box(CanvasItem on, Rect2 r, Color c, int radius)
    {
        _box.BgColor = c;
        _box.SetCornerRadiusAll(radius);
        on.DrawStyleBox(_box, r);
    }

    private static void DrawCentered(CanvasItem on, string text, Font font, int size, float cx, float baseline, Color color)
    {
        var width = font.GetStringSize(text, HorizontalAlignment.Left, -1, size).X;
        on.DrawString(font, new Vector2(cx - width / 2f, baseline), text,
            HorizontalAlignment.Left, -1, size, color);
    }

    /// <summary>One row's button, for the behaviour tests: the name area or the pill —
    /// <paramref name="pill"/> picks which of the two.</summary>
    internal Button RowButton(int index, bool pill) => _rowButtons[index * 2 + (pill ? 1 : 0)];

    /// <summary>Tick the poll's clock the way a frame would. Test seam.</summary>
    internal void TickForTest(double delta) => OnFrame(delta);
    internal void SetFocusedForTest(bool focused) => _focused = focused;

    // --- test seams ----------------------------------------------------------------

    internal string MessageTitle => _messageTitle;
    internal PlayerCard FoundCard => _card;
    internal LineEdit NameEdit => _name;
    internal Button FoundButton => _result;
}
