using System;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Arena's own lobby (spec 10 layer 2). Three cards over the warm backdrop,
/// all one control: a best-of pill (fixed downstream), the Quick-match CTA
/// and its handshake (Searching, then Found for a beat), then two on-screen
/// paths - Create Duel (creates on the server now, then waits) and Join
/// Duel (four-digit code entry). Reached only Menu > Play > Arena, and only
/// while online - created on demand by <see cref="HomeScreen"/>, never the
/// autoload.
/// Draw order runs bottom to top: backdrop, per-state content, then the
/// header (brand and profile) whose actions stay tappable on every state.
/// </summary>
public partial class ArenaLobbyScreen : Control
{
    private enum State { Choose, CreateWait, Join, Searching, Found }

    private const float Margin = 24f;
    private const float HeaderCenterY = 69.5f;
    private const string NeedsConnection = "Arena needs a connection";

    private State _state = State.Choose;
    private int _bestOf = 3;
    // Least Arrows is a pill set: Auto (0) plus fixed counts, stepped
    // in place - never a number box (spec 11 section 4).
    private int _minArrows = 0;
    private string _chipRefill = "";
    private int _chipRefillMinute = -1;
    private Control _body = null!;
    private AnimatedBackdrop _backdrop = null!;

    private static readonly string[] ArrowsPillLabels =
        [.. ArenaMatch.MinArrowsChoices.Select(n => n == 0 ? "Auto" : n.ToString())];
    private LineEdit _codeEntry = null!;
    private Button _profileBtn = null!;
    private Button _ticketBtn = null!;
    private TicketSheet? _ticketSheet;
    private TicketSheet? OpenTicketDrawer => _ticketSheet != null && GodotObject.IsInstanceValid(_ticketSheet) && !_ticketSheet.IsQueuedForDeletion() ? _ticketSheet : null;
    private MyDuelsSheet? _myDuelsSheet;
    private MyDuelsSheet? OpenMyDuelsSheet => _myDuelsSheet != null && GodotObject.IsInstanceValid(_myDuelsSheet) && !_myDuelsSheet.IsQueuedForDeletion() ? _myDuelsSheet : null;
    // Spec 13 friends: faces at 108-200 over a panel at 220, so the lobby's
    // old 160 content line slides to 400 for the whole state (timing figure 4).
    private const float FriendsBandTop = 108f;
    private const float FriendsBandShift = 240f;
    private FriendsStrip _strip = null!;
    private FriendSheet? _friendSheet;
    private FriendSheet? OpenFriendSheet => _friendSheet != null && GodotObject.IsInstanceValid(_friendSheet) && !_friendSheet.IsQueuedForDeletion() ? _friendSheet : null;
    private string? _challengeJoinId;

    // The wording when the challenge was canceled under us.
    internal const string ChallengeEndedToast = "This challenge ended";

    // The friends strip sits centered under the header.
    private void PositionStrip()
    {
        _strip.Position = new Vector2((Size.X - 672f) / 2f, FriendsBandTop);
    }

    // A friend's face opens their sheet, only from the Choose state.
    private void OnFacePressed(FriendFace face)
    {
        // Only one friend sheet at a time, and only from Choose, where the strip is shown.
        if (OpenFriendSheet != null || _state != State.Choose)
        {
            return;
        }
        // The sheet gets the current best-of and min-arrows values at open. Later pill changes do
        // not reach it.
        _friendSheet = new FriendSheet(face, _bestOf, _minArrows, OpenTickets);
        AddChild(_friendSheet);
    }

    private void OnAddFriendPressed()
    {
        if (_state == State.Choose)
        {
            InviteFriendSheet.Open(this);
        }
    }

    // The refill drawer, opened at most once.
    private void OpenTickets()
    {
        if (OpenTicketDrawer != null)
        {
            return;
        }
        AudioManager.Instance?.PlaySfx("ui_open");
        _ticketSheet = new TicketSheet();
        AddChild(_ticketSheet);
    }

    // The server no longer has the challenged duel open to this player.
    private static bool ChallengeGone(NakamaResponse response)
        => !response.Ok
            && (response.Body.Contains("not_found", StringComparison.OrdinalIgnoreCase)
                || response.Body.Contains("already_full", StringComparison.OrdinalIgnoreCase)
                || response.Failure == NakamaFailure.NotFound);

    // The Inbox's Join on a challenge lands here - the Arena
    // lobby is entered now (its paused parent is reached through the back
    // chain), or the lobby already there is reused, so Leave keeps working.
    internal static System.Action<InboxMessage>? JoinChallengeForTest;

    internal static void JoinChallenge(InboxMessage challenge)
    {
        if (JoinChallengeForTest != null)
        {
            JoinChallengeForTest(challenge);
            return;
        }
        // Without a running SceneTree and a current scene there is nothing to attach a lobby to,
        // so the challenge is dropped without a message.
        if (Engine.GetMainLoop() is not SceneTree tree || tree.CurrentScene is not Node parent)
        {
            return;
        }
        // A live duel never changes hands - entering a join would silently
        // replace (or error on top of) the one in flight.
        if (ArenaMatch.Active is { Status: ArenaDuelStatus.Active })
        {
            InfoToast.Show("Finish your duel first", "");
            return;
        }
        // A lobby already queued for freeing is skipped. Reusing it would lose the join when the
        // node goes away at frame end.
        var lobby = tree.Root.FindChildren("ArenaLobbyScreen", "", true, false)
            .OfType<ArenaLobbyScreen>()
            .FirstOrDefault(l => !l.IsQueuedForDeletion());
        if (lobby == null)
        {
            lobby = new ArenaLobbyScreen();
            parent.AddChild(lobby);
        }
        lobby.StartChallengeJoin(challenge);
    }

    // Open the shared Join-the-duel view on this challenge.
    // No server call - the challenge already carries the code and the stake.
    internal void StartChallengeJoin(InboxMessage challenge)
    {
        if (!challenge.IsChallenge)
        {
            return;
        }
        // No ticket opens the refill drawer and the challenge is left unread, so it can be opened
        // again after buying.
        if (NeedsTicket)
        {
            OpenTickets();
            return;
        }
        InboxClient.MarkRead(challenge.Id);
        // BuildJoin clears _challengeJoinId, so the id is set after it, not before.
        BuildJoin(false);
        _challengeJoinId = challenge.Id;
        _codeEntry.Text = challenge.Code;
        // The change handler is called by hand because setting Text from code does not raise
        // TextChanged. Four digits then submit as if typed.
        OnCodeTextChanged(challenge.Code);
    }

    public override void _Ready()
    {
        Name = nameof(ArenaLobbyScreen);
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _poll = new ArenaDuelPoll(OnPolled);
        _matchPoll = new ArenaMatchPoll(OnMatchStatus, OnMatchPollGaveUp);
        MouseFilter = MouseFilterEnum.Stop;
        // Fixed amber brand only over a painted warm-cream lobby, never the
        // live gradient it would wash against.
        SceneTransition.Instance.HideFixedWordmark(this);
        _backdrop = new AnimatedBackdrop
        {
            Name = "Backdrop",
            Mode = AnimatedBackdrop.BackdropMode.GildedDust,
            PaintBase = true,
            ShowBehindParent = true,
        };
        AddChild(_backdrop);
        MakeInvisibleButton("BackBtn", TopBar.BackHitRect(0f)).Pressed += OnBackPressed;
        _profileBtn = MakeInvisibleButton("ProfileBtn",
            new Rect2(0, 0, 0, 0));
        _profileBtn.Pressed += OnProfilePressed;
        // Header ticket chip (spec 11 section 2a): drawn by HomeScreen's
        // convention with its online-only rule (hidden to guests/offline),
        // tapping it opens the refill drawer. Position is the measured
        // rightmost chip inside the header margin, computed from the chip
        // text like Home's star counter - the drawer's spend refreshes it
        // through QueueRedraw on TicketsChanged.
        _ticketBtn = MakeInvisibleButton("TicketChipBtn",
            new Rect2(0, 0, 0, 0));
        _ticketBtn.Pressed += OnTicketChipPressed;
        PositionHeaderButtons();
        // The countdown ticks by minute, not by app launch - a lobby left
        // open across midnight must show the next day's refill, and the
        // minute-gated poll keeps that free (<see cref="RefreshChipRefill"/>).
        RefreshChipRefill();
        Resized += PositionHeaderButtons;
        Resized += QueueRedraw;
        _body = new Control();
        _body.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _body.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_body);
        _strip = new FriendsStrip(OnFacePressed, OnAddFriendPressed,
            StartChallengeJoin);
        AddChild(_strip);
        PositionStrip();
        Resized += PositionStrip;
        BuildChoose();
        // The current poll count is taken as the baseline so the first frame does not fetch the
        // record at once.
        _stripPollsSeen = FriendsStrip.PollsSent;
        OnlineEconomy.TicketsChanged += OnTicketsChanged;
        RouteStyle.PaletteChanged += LayoutCreateWait;
        Resized += LayoutCreateWait;
        // A disconnect mid-lobby takes the My-Duels row with
        // it - the DuelStrip draw path checks IsOnline.
        var net = NetworkService.Instance;
        if (net != null)
        {
            net.OnlineStateChanged += QueueRedraw;
        }
        // The Online toggle flips off from the profile's sheet while this
        // lobby is already drawn - the arena controls must follow it live,
        // not wait for the next rebuild to say "Arena needs a connection".
        var settings = UserSettings.Instance;
        if (settings != null)
        {
            // The avatar image can change while the lobby is open, so the header redraws on that
            // signal as well as on the online toggle.
            settings.OnlineEnabledChanged += QueueRedraw;
            settings.AvatarChanged += QueueRedraw;
        }
        QueueRedraw();
    }

    /// <summary>
    /// Every subscription made in _Ready to static or singleton events is undone here. Those
    /// sources outlive the lobby and would otherwise call into a freed node.
    /// </summary>
    public override void _ExitTree()
    {
        OnlineEconomy.TicketsChanged -= OnTicketsChanged;
        // Resized handlers need no removal because they belong to this node.
        RouteStyle.PaletteChanged -= LayoutCreateWait;
        var net = NetworkService.Instance;
        if (net != null)
        {
            net.OnlineStateChanged -= QueueRedraw;
        }
        var settings = UserSettings.Instance;
        if (settings != null)
        {
            settings.OnlineEnabledChanged -= QueueRedraw;
            settings.AvatarChanged -= QueueRedraw;
        }
    }

    // The spend pill reads the wallet on every screen - Home's visible
    // counter and this header chip share one truth, so a ticket bought or
    // spent anywhere redraws both (spec 11 section 2).
    private void OnTicketsChanged()
    {
        PositionHeaderButtons();
        RefreshChipRefill(true);
        // Only Choose rebuilds, because its labels and buttons depend on the ticket count. Other
        // states just repaint the header chip.
        if (_state == State.Choose)
        {
            BuildChoose();
        }
        else
        {
            QueueRedraw();
        }
    }

    // Backing out mid-create (or from Arena at all) is routine, so the
    // server duel is abandoned quietly - no error is ever shown for it.
    public override void _UnhandledKeyInput(InputEvent @event)
    {
        if (@event is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
        {
            OnBackPressed();
            GetViewport().SetInputAsHandled();
        }
    }

    private void OnBackPressed()
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        // The back chain is synchronous: mutate local
        // state first, then navigate. No server call waits on this press.
        if (_state == State.Searching)
        {
            // React already: the search-end payload will arrive for nobody.
            OnCancelSearchPressed();
            return;
        }
        // Every other back press drops the active match before leaving or before returning to
        // Choose.
        ArenaMatch.Cancel();
        if (_state == State.Choose)
        {
            Leave();
        }
        else
        {
            BuildChoose();
        }
    }

    private void Leave()
    {
        SceneTransition.Instance.ShowFixedWordmark();
        QueueFree();
    }

    // Leave and run `then` - the one escape taken behind a trail (Match's
    // sheet). A live matchmaking ticket rides home and
    // cancels on arrival; an own open duel asks first.
    internal void LeaveThen(System.Action then)
    {
        // Searching ends the matchmaking ticket from here, because this screen is going away and
        // could not cancel it later.
        if (_state == State.Searching)
        {
            // The cancel gets a page from this screen - the ticket cannot
            // ride back with a navigation anymore.
            ArenaDuels.MatchCancel(ArenaDuels.RememberIfMatched);
        }
        // Only an own waiting duel asks for confirmation. Every other state leaves at once and
        // runs then.
        if (_state != State.CreateWait)
        {
            ArenaMatch.Cancel();
            Leave();
            then();
            return;
        }
        // A second press while the confirm modal is open does nothing, so modals do not stack.
        if (GetChildren(false).OfType<ConfirmModal>().Any())
        {
            return;
        }
        var confirm = new ConfirmModal
        {
            Title = LeaveDuelTitle,
            Body = LeaveDuelBody,
        };
        confirm.CancelPressed += () => confirm.QueueFree();
        confirm.ConfirmPressed += () =>
        {
            confirm.QueueFree();
            ArenaMatch.Cancel();
            Leave();
            then();
        };
        AddChild(confirm);
    }

    internal const string LeaveDuelTitle = "Leave the duel?";
    internal const string LeaveDuelBody = "It keeps waiting in My Duels.";

    // The header ticket pill (spec 11 section 2a): right-aligned against
    // the header margin, its width hugging the count and the refill
    // countdown.
    internal static Rect2 TicketChipRect(float width, string refill = "")
    {
        // The width depends on the live ticket count and the refill text. The chip, the ticket
        // button and the avatar position all move when either changes.
        var chipWidth = TicketChip.WidthFor(OnlineEconomy.Tickets, refill);
        return new Rect2(width - Margin - chipWidth, 40.5f, chipWidth,
            58f);
    }

    private const float AvatarChipGap = 16f;
    private double _chipRefillAccum;

    // The chip's countdown ticks without a roundtrip
    // but recomputes onto TEXT only when the minute moves. A wallet
    // change forces the recompute so the new count redraws at once.
    private void RefreshChipRefill(bool force = false)
    {
        // When the chip shows no countdown the text is cleared just once. Later ticks return early
        // and skip the redraw.
        if (!TicketChip.ShowsRefill(OnlineEconomy.Tickets))
        {
            if (_chipRefill.Length == 0) return;
            _chipRefill = "";
            _chipRefillMinute = -1;
            PositionHeaderButtons();
            QueueRedraw();
            return;
        }
        var now = System.DateTime.UtcNow;
        var remaining = GameDay.NextStartUtc(now) - now;
        // The remaining time is truncated to whole minutes, so a refresh happens only when that
        // number changes. Example: 3 h 59.9 min left gives 239 until the next minute passes.
        var minute = (int)remaining.TotalMinutes;
        // force skips the minute check so a wallet change redraws the count even within the same
        // minute.
        if (minute == _chipRefillMinute && !force) return;
        _chipRefillMinute = minute;
        _chipRefill = HomeScreen.DailyCountdown(remaining);
        PositionHeaderButtons();
        QueueRedraw();
    }

    // The header buttons' single geometry truth (spec 11 has no Arena port;
    // the HomeScreen values carry the scale-1 design). The avatar sits
    // centered 16 px left of the ticket chip, which stays right-aligned.
    internal static Vector2 ProfileCenter(float width, string refill = "")
        => new(TicketChipRect(width, refill).Position.X
            - AvatarChipGap - 56f * TopBar.Scale / 2f, HeaderCenterY);

    private const string HeaderTitle = "Arena";

    // The matchmaking view's "Find a match" swap and its toasts, now in
    // the screen's own control (spec 10 layer 2).
    internal const string FindMatchLabel = "Find a match";
    internal const string GetTicketsLabel = "Get tickets";
    internal const string GetTicketsToJoinLabel = "Get tickets to join";
    internal const string SearchEndedToast = "Search ended. Try again";
    internal const string SearchFailedToast = "Search failed. Nothing charged";
    internal const string SearchLostToast = "Connection lost. Nothing charged";

    internal static Rect2 TitleRect(float width)
    {
        Vector2 size = UiType.SemiBold.GetStringSize(HeaderTitle, HorizontalAlignment.Center,
            -1f, UiType.Title);
        return new Rect2((width - size.X) / 2f, HeaderCenterY - size.Y / 2f, size.X, size.Y);
    }

    private void PositionHeaderButtons()
    {
        var profileCenter = ProfileCenter(Size.X, _chipRefill);
        var buttonSide = TopBar.HitPx(56f);
        _profileBtn.Position = profileCenter - Vector2.One * buttonSide / 2f;
        _profileBtn.Size = Vector2.One * buttonSide;
        var chipRect = TicketChipRect(Size.X, _chipRefill);
        _ticketBtn.Position = chipRect.Position;
        _ticketBtn.Size = chipRect.Size;
    }

    private void OnProfilePressed()
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        // One branch now (profile sheet) - the Arena back
        // chain reads "Lobby > Arena > Profile" through CallerChain's
        // Match/Lobby climb.
        ProfilePopup.Toggle(this, ProfileCenter(Size.X, _chipRefill).X);
    }

    private void OnTicketChipPressed()
    {
        // A hidden chip still has its button in place, so taps are ignored while TicketChip would
        // not draw it.
        if (!TicketChip.Visible(OnlineEconomy.Tickets)) return;
        OpenTickets();
    }

    private Button MakeInvisibleButton(string name, Rect2 rect)
    {
        var button = new Button
        {
            Name = name,
            Position = rect.Position,
            Size = rect.Size,
        };
        var empty = new StyleBoxEmpty();
        button.AddThemeStyleboxOverride("normal", empty);
        button.AddThemeStyleboxOverride("hover", empty);
        button.AddThemeStyleboxOverride("pressed", empty);
        button.AddThemeStyleboxOverride("focus", empty);
        AddChild(button);
        return button;
    }

    private static void ClearChildren(Node parent)
    {
        foreach (var child in parent.GetChildren(false))
        {
            child.QueueFree();
        }
    }

    private float _cardsDy;

    internal const string QuickMatchTitle = "Quick match";
    internal const string QuickMatchSub = "Play anyone online";
    internal const string FriendCardTitle = "With a friend";
    internal const string FriendCardSub = "Send a code or type theirs";

    private Rect2 QuickCardRect(float width)
        => new(Margin, 392f + _cardsDy, width - 2f * Margin, 324f);

    // The friend card spans the lobby's content width. Static so it can
    // be measured at dy=0.
    internal static Rect2 FriendCardRect(float width, float dy = 0f)
        => new(Margin, 740f + dy, width - 2f * Margin, 308f);

    private Rect2 FindCtaRect(float width)
        => new(2f * Margin, FindCtaTop + _cardsDy, width - 4f * Margin, FindCtaHeight);

    private Rect2 FriendCtaRect(float width, int index)
    {
        const float CtaGap = 16f;
        float innerWidth = (width - 4f * Margin - CtaGap) / 2f;
        return new Rect2(
            2f * Margin + index * (innerWidth + CtaGap),
            936f + _cardsDy,
            innerWidth,
            88f);
    }

    private void BuildChoose()
    {
        _state = State.Choose;
        ClearChildren(_body);
        _strip.Visible = true;
        _challengeJoinId = null;
        ClearSearchView();
        // The online state is captured on each rebuild. _Process compares against it and rebuilds
        // when the connection flips while Choose is shown.
        _wasOnline = OnlineEconomy.IsOnline;
        // Offline, the cards lift by OfflineCardsLift. Every rect below uses _cardsDy, so the
        // buttons stay under the drawn cards.
        _cardsDy = _wasOnline ? 0f : -OfflineCardsLift;
        for (int i = 0; i < BestOfOptions.Length; i++)
        {
            // The option is copied into a local so each lambda captures its own value and not the
            // loop variable.
            int option = BestOfOptions[i];
            var rect = BestOfPillRect(i);
            MakeBodyButton(rect).Pressed += () =>
            {
                AudioManager.Instance?.PlaySfx("ui_open");
                _bestOf = option;
                QueueRedraw();
            };
        }
        for (int side = 0; side < 2; side++)
        {
            // step is local to the loop for the same reason: each stepper lambda keeps its own
            // direction.
            int step = side == 0 ? -1 : 1;
            var button = MakeBodyButton(step < 0
                ? ArrowsMinusRect(Size.X, _cardsDy)
                : ArrowsPlusRect(Size.X, _cardsDy));
            button.Name = step < 0 ? "ArrowsMinus" : "ArrowsPlus";
            button.Pressed += () => StepMinArrows(step);
        }
        MakeBodyButton(FindCtaRect(Size.X)).Pressed += OnFindMatchPressed;
        MakeBodyButton(FriendCtaRect(Size.X, 0)).Pressed += OnCreatePressed;
        MakeBodyButton(FriendCtaRect(Size.X, 1)).Pressed += OnJoinPressed;
        // The My-Duels / Record / Rules band (refine 2).
        MakeBodyButton(BarSegmentRect(Size.X, 0)).Pressed += OnMyDuelsPressed;
        MakeBodyButton(BarSegmentRect(Size.X, 1)).Pressed += OnRecordPressed;
        MakeBodyButton(BarSegmentRect(Size.X, 2)).Pressed += OnRulesPressed;
        QueueRedraw();
    }

    // The bottom command band split in thirds (refine 2): My Duels, Record,
    // Rules.
    internal static Rect2 BarSegmentRect(float width, int index)
    {
        const float Gap = 10f;
        // Three segments share the width left after the 24 px margins and two 10 px gaps. Example:
        // width 720 gives (720 - 48 - 20) / 3 ≈ 217.3 px each.
        float segment = (width - 2f * 24f - 2f * Gap) / 3f;
        return new Rect2(24f + index * (segment + Gap), BarTop,
            segment, BarHeight);
    }

    // Record and Rules (refine 2, measured against the PHP's record-rules
    // overlay and how-to-play scroll).
    private ArenaRecordSheet? _recordSheet;
    private ArenaRulesSheet? _rulesSheet;
    private ArenaRecordSheet? OpenRecordSheet => _recordSheet != null && GodotObject.IsInstanceValid(_recordSheet) && !_recordSheet.IsQueuedForDeletion() ? _recordSheet : null;
    private ArenaRulesSheet? OpenRulesSheet => _rulesSheet != null && GodotObject.IsInstanceValid(_rulesSheet) && !_rulesSheet.IsQueuedForDeletion() ? _rulesSheet : null;
    private int _badgeCount;
    private string _badgeText = "";
    private int _stripPollsSeen;
    private bool _recordInFlight;

    // The badge is a pure function of the count - unit-testable without a
    // live tree, and formatted off the invariant culture however the game's
    // other digits format.
    internal static string BadgeText(int count)
        => count <= 0 ? "" : count <= 9 ? count.ToString(System.Globalization.CultureInfo.InvariantCulture) : "9+";

    // One GET .../record - the badge and the sheet's stats share its
    // answer. No-ops with no session.
    private void FetchRecord()
    {
        // One record GET at a time. A false return means nothing was sent and no callback will
        // clear the flag, so it is cleared here.
        if (_recordInFlight) return;
        _recordInFlight = true;
        if (!ArenaDuels.RecordGet(OnRecord))
        {
            _recordInFlight = false;
        }
    }

    private void OnRecord(ArenaRecordBody? body)
    {
        _recordInFlight = false;
        // The callback can arrive after the lobby was freed, and a null body leaves the badge and
        // the sheet as they were.
        if (!GodotObject.IsInstanceValid(this) || body == null) return;
        SetBadge(body.BadgeCount);
        OpenRecordSheet?.SetStats(body.Record);
    }

    private void SetBadge(int count)
    {
        // The same count skips the redraw, since the poll trigger fetches again and again.
        if (count == _badgeCount) return;
        _badgeCount = count;
        _badgeText = BadgeText(count);
        QueueRedraw();
    }

    private void OnRecordPressed()
    {
        if (OpenRecordSheet != null) return;
        AudioManager.Instance?.PlaySfx("ui_open");
        // The sheet opens at once with the last known record, if any, and FetchRecord updates it
        // when the answer arrives.
        _recordSheet = new ArenaRecordSheet(ArenaDuels.LastRecord?.Record);
        AddChild(_recordSheet);
        FetchRecord();
    }

    private void OnRulesPressed()
    {
        if (OpenRulesSheet != null) return;
        AudioManager.Instance?.PlaySfx("ui_open");
        // The win coins read off today's roster, the 5-day wash's formula
        // (refine 2 step 15).
        int highest = Progress.Instance.HighestClearedLevel;
        _rulesSheet = new ArenaRulesSheet(
            ArenaTickets.WinCoins(Rewards.InGrind(highest)));
        AddChild(_rulesSheet);
    }

    private void DrawBar()
    {
        for (int i = 0; i < BarLabels.Length; i++)
        {
            var rect = BarSegmentRect(Size.X, i);
            bool my = i == 0;
            CanvasDrawing.DrawRoundedFlatRect(this, rect,
                my ? RouteStyle.AccentPurple : RouteStyle.PanelInset, CardRadius);
            Color ink = my ? RouteStyle.CtaTitle : RouteStyle.TextDark;
            string badge = my ? _badgeText : "";
            // A badge is never narrower than the icon, so one digit still reads as a pill.
            float badgeWidth = badge.Length == 0 ? 0f : Godot.Mathf.Max(BarIcon,
                UiType.Bold.GetStringSize(badge, HorizontalAlignment.Left, -1f,
                    UiType.Caption).X + BarPad);
            // The label's room is what remains after the corner inset, the icon, its gap and any
            // badge. FitSize shrinks the font to that room.
            float avail = rect.Size.X - CardRadius - BarIcon - BarIconGap
                - (badgeWidth > 0f ? badgeWidth + BarIconGap : 0f);
            string text = BarLabels[i];
            int lineFont = UiType.FitSize(UiType.SemiBold, text,
                UiType.Body, UiType.Caption, avail);
            float lineWidth = Godot.Mathf.Min(
                UiType.SemiBold.GetStringSize(text, HorizontalAlignment.Left,
                    -1f, lineFont).X,
                avail);
            float totalWidth = BarIcon + BarIconGap + lineWidth
                + (badgeWidth > 0f ? BarIconGap + badgeWidth : 0f);
            // The group centers as ONE unit (refine 3): left-anchoring each
            // segment's group read as three independently drifting columns.
            float groupLeft = rect.GetCenter().X - totalWidth / 2f;
            float centerY = rect.GetCenter().Y;

            var iconPosition = new Vector2(groupLeft + BarIcon / 2f, centerY);
            if (i == 2)
            {
                DrawInfoMark(iconPosition, ink);
            }
            else
            {
                Icons.Draw(this, i == 0 ? "swords" : "trophy", iconPosition, BarIcon, ink);
            }

            groupLeft += BarIcon + BarIconGap;
            // The label is clipped to avail, the same width lineWidth was capped at, so the badge
            // never overlaps the text.
            DrawString(UiType.SemiBold, new Vector2(groupLeft,
                    centerY + lineFont / 2.8f), text,
                HorizontalAlignment.Left, avail, lineFont, ink);
            if (badgeWidth > 0f)
            {
                var pill = new Rect2(groupLeft + lineWidth + BarIconGap,
                    centerY - 12f, badgeWidth, 24f);
                CanvasDrawing.DrawRoundedFlatRect(this, pill, RouteStyle.AccentOrange, 12f);
                float badgeTextWidth = UiType.Bold.GetStringSize(badge,
                    HorizontalAlignment.Left, -1f, UiType.Caption).X;
                DrawString(UiType.Bold, new Vector2(pill.GetCenter().X - badgeTextWidth / 2f, centerY + UiType.Caption / 2.8f),
                    badge, HorizontalAlignment.Left, -1f, UiType.Caption, RouteStyle.CtaTitle);
            }
        }
    }

    // Lucide info-circle, drawn as its two parts: a ring with a bold "i"
    // centered in it.
    private void DrawInfoMark(Vector2 center, Color ink)
    {
        DrawArc(center, 11f, 0f, Mathf.Tau, 32, ink, 2f, true);
        int fontSize = UiType.S(14);
        float textWidth = UiType.Bold.GetStringSize("i",
            HorizontalAlignment.Left, -1f, fontSize).X;
        DrawString(UiType.Bold, center + new Vector2(-textWidth / 2f,
            fontSize / 2.8f), "i", HorizontalAlignment.Left, -1f, fontSize, ink);
    }

    // The least-Arrows pill's stepper (spec 11 section 4.2): the two
    // icon-chips step a fixed set, the value pill reads the current choice.
    private int MinArrowsIndex => Math.Max(0,
        Array.IndexOf(ArenaMatch.MinArrowsChoices, _minArrows));

    private void StepMinArrows(int step)
    {
        int index = MinArrowsIndex + step;
        // Stepping past either end does nothing and plays no sound. The drawn chips dim at the
        // same bounds.
        if (index < 0 || index >= ArenaMatch.MinArrowsChoices.Length) return;
        AudioManager.Instance?.PlaySfx("ui_open");
        _minArrows = ArenaMatch.MinArrowsChoices[index];
        QueueRedraw();
    }

    // Online with an empty wallet: every spend path opens the refill
    // drawer instead of asking the server.
    private static bool NeedsTicket
        => OnlineEconomy.IsOnline && OnlineEconomy.Tickets == 0;

    // Only a no-ticket answer is wallet news: toast it and refresh.
    internal static bool ReportNoTicket(NakamaResponse response)
    {
        if (!ArenaDuels.IsNoTicket(response))
        {
            return false;
        }
        InfoToast.Show("Out of tickets · buy for 20", "");
        OnlineEconomy.RefreshWallet();
        return true;
    }

    private Rect2 BestOfPillRect(int index)
        => BestOfPillRect(Size.X, index, _cardsDy);

    internal static Rect2 BestOfPillRect(float width, int index, float dy = 0f)
    {
        int count = BestOfOptions.Length;
        // Pills are capped at BestOfPillW but shrink on narrow widths so the row fits within two
        // margins on each side.
        float pillWidth = Mathf.Min(BestOfPillW,
            (width - 4f * Margin - (count - 1) * BestOfGap) / count);
        float rowWidth = count * pillWidth + (count - 1) * BestOfGap;
        return new Rect2((width - rowWidth) / 2f + index * (pillWidth + BestOfGap),
            BestOfY + dy, pillWidth, BestOfPillH);
    }

    private static float CardInnerRight(float width)
        => width - CardX - CardInset;

    internal static Rect2 ArrowsPlusRect(float width, float dy = 0f)
        => new(CardInnerRight(width) - ArrowsStepW, ArrowsY + dy,
            ArrowsStepW, ArrowsPillH);

    internal static Rect2 ArrowsValueRect(float width, float dy = 0f)
        => new(CardInnerRight(width) - ArrowsStepW - ArrowsGap - ArrowsValueW,
            ArrowsY + dy, ArrowsValueW, ArrowsPillH);

    internal static Rect2 ArrowsMinusRect(float width, float dy = 0f)
        => new(ArrowsValueRect(width, dy).Position.X - ArrowsGap - ArrowsStepW,
            ArrowsY + dy, ArrowsStepW, ArrowsPillH);

    internal static Rect2 ArrowsLabelRect(float width, float dy = 0f)
        => new(CardX + CardInset, ArrowsY + dy, ArrowsLabelW, ArrowsPillH);

    internal static float BestOfBottomForTest
        => BestOfY + BestOfPillH;
    internal static float CreateCtaTopForTest => CreateCtaTop;

    private const float BestOfPillW = 140f;
    private const float BestOfPillH = 64f;
    private const float BestOfGap = 20f;
    private const float CtaWidth = 570f;
    private const float CtaMarginX = 75f;
    private const float CardX = 24f;
    private const float CardInset = 24f;
    private const float CardTitleDy = 60f;
    private const float CardSubDy = 98f;
    private const float CardRadius = 28f;
    private const float QuickCardTop = 392f;
    private const float BestOfY = 516f;
    private const float FindCtaTop = 604f;
    private const float FindCtaHeight = 88f;
    private const float QuickCardHeight = 324f;
    private const float FriendCardTop = 740f;
    private const float ArrowsPillH = 48f;
    private const float ArrowsStepW = 48f;
    private const float ArrowsValueW = 96f;
    private const float ArrowsGap = 8f;
    private const float ArrowsLabelW = 100f;
    private const float ArrowsY = 864f;
    private const string ArrowsLabel = "Arrows";
    private const float CreateCtaTop = 936f;
    private const float CtaHeight = 88f;
    private const float FriendCtaGap = 16f;
    private const float FriendCardHeight = 308f;
    private const float BarTop = 1072f;
    private const float BarHeight = 56f;
    private const float BarGap = 10f;
    private const float BarIcon = 24f;
    private const float BarIconGap = 8f;
    private const float BarPad = 14f;
    private const float CardsStackHeight = 656f;
    // Offline, both cards lift (spec 11 refine 4), freeing a clean hint
    // line over the bottom band.
    private const float OfflineCardsLift = 130f;
    internal const string MyDuelsLabel = "My Duels";
    internal const string RecordLabel = "Record";
    internal const string RulesLabel = "Rules";

    private static readonly string[] BarLabels = [MyDuelsLabel, RecordLabel, RulesLabel];
    private static readonly int[] BestOfOptions = [3, 5, 7];

    private Button MakeBodyButton(Rect2 rect)
    {
        var button = new Button
        {
            Position = rect.Position,
            Size = rect.Size,
        };
        var empty = new StyleBoxEmpty();
        button.AddThemeStyleboxOverride("normal", empty);
        button.AddThemeStyleboxOverride("hover", empty);
        button.AddThemeStyleboxOverride("pressed", empty);
        button.AddThemeStyleboxOverride("focus", empty);
        _body.AddChild(button);
        return button;
    }

    private void OnCreatePressed()
    {
        if (!OnlineEconomy.IsOnline)
        {
            InfoToast.Show(NeedsConnection, "");
            return;
        }
        // No ticket: the spend POST would only come back 409 - open the
        // refill drawer instead. Status-driven (the start response and the
        // next status poll both land here), never a toast (spec 11 ss4).
        if (NeedsTicket)
        {
            OpenTickets();
            return;
        }
        AudioManager.Instance?.PlaySfx("ui_open");
        BuildCreateWaiting(true);
        if (!ArenaDuels.Create(_bestOf, response =>
        {
            // The created body is taken before the state check. A duel created after the player
            // left is then still handed to ArenaDuels rather than lost.
            var body = ArenaDuels.TakeCreated(response);
            // The player may have backed out while the create POST was in flight. In that case the
            // waiting view is not rebuilt.
            if (_state != State.CreateWait)
            {
                return;
            }
            if (body == null)
            {
                // On a live server the spend's status alone distinguishes
                // a 409 from a network failure that never reached it
                // (spec 11 section 4) - the drawer, not a guess.
                if (!ReportNoTicket(response))
                {
                    InfoToast.Show("Couldn't create a duel — try again", "");
                }
                BuildChoose();
                return;
            }
            ArenaDuels.BeginCreated(body);
            _pendingCode = body.Code;
            BuildCreateWaiting(loading: false);
        }, false, _minArrows))
        {
            InfoToast.Show(NeedsConnection, "");
            BuildChoose();
        }
    }

    private void OnJoinPressed()
    {
        // Offline passes through - the drawer explains the outage - but
        // a missing ticket never reaches a 409 (spec 11 ss4).
        if (NeedsTicket)
        {
            OpenTickets();
            return;
        }
        AudioManager.Instance?.PlaySfx("ui_open");
        BuildJoin();
    }

    private void ClearSearchView()
    {
        if (_searchView != null && GodotObject.IsInstanceValid(_searchView))
        {
            _searchView.QueueFree();
        }
        _searchView = null;
        _cancelling = false;
        _foundMatch = null;
    }

    private void OnFindMatchPressed()
    {
        if (!OnlineEconomy.IsOnline)
        {
            InfoToast.Show(NeedsConnection, "");
            return;
        }
        if (NeedsTicket)
        {
            OpenTickets();
            return;
        }
        AudioManager.Instance?.PlaySfx("ui_open");
        BuildSearching();
        if (!ArenaDuels.MatchJoin(_bestOf, response =>
        {
            var body = response.Ok ? ArenaDuels.ParseMatchStatus(response.Body) : null;
            // The search view is gone, but a match the server has already made is remembered so
            // the duel is not dropped.
            if (_state != State.Searching)
            {
                // A match made after the player left still counts.
                if (body != null && body.IsMatched)
                {
                    ArenaDuels.RememberMatched(body);
                }
                return;
            }
            if (body == null)
            {
                if (!ReportNoTicket(response))
                {
                    // A rate-limit answer gets its own wording. Every other failure says nothing
                    // was charged.
                    InfoToast.Show(response.Body.Contains("too many", StringComparison.OrdinalIgnoreCase)
                        ? "Too many searches. Wait a moment"
                        : SearchFailedToast, "");
                }
                BuildChoose();
                return;
            }
            OnMatchStatus(body);
        }))
        {
            InfoToast.Show(NeedsConnection, "");
            BuildChoose();
        }
    }

    private void BuildSearching()
    {
        _state = State.Searching;
        ClearChildren(_body);
        ClearSearchView();
        _strip.Visible = false;
        _matchPoll.Reset();
        _searchView = new ArenaMatchSearchView { Name = "SearchView" };
        _body.AddChild(_searchView);
        var cancel = MakeBodyButton(ArenaMatchSearchView.CancelRect(Size.X));
        cancel.Name = "CancelSearchBtn";
        cancel.Pressed += OnCancelSearchPressed;
        QueueRedraw();
    }

    // A cancel that arrives after the server already matched takes the
    // match instead of dropping it.
    private void OnCancelSearchPressed()
    {
        if (_state != State.Searching || _cancelling)
        {
            return;
        }
        AudioManager.Instance?.PlaySfx("ui_open");
        _cancelling = true;
        _searchView?.SetCancelling(true);
        // If the cancel request cannot be sent at all, the view returns to Choose at once, because
        // no reply will come to do it.
        if (!ArenaDuels.MatchCancel(response =>
        {
            // The player left before the cancel reply arrived. Any match it reports is still
            // remembered.
            if (_state != State.Searching)
            {
                ArenaDuels.RememberIfMatched(response);
                return;
            }
            // The server may already have paired the player before the cancel reached it. That
            // match is entered instead of being thrown away.
            if (response.Ok)
            {
                var body = ArenaDuels.ParseMatchStatus(response.Body);
                if (body != null && body.IsMatched)
                {
                    OnMatched(body);
                    return;
                }
            }
            BuildChoose();
        }))
        {
            BuildChoose();
        }
    }

    private void OnMatchStatus(ArenaMatchStatusBody body)
    {
        // Late status from an abandoned search: only a made match is kept, everything else is
        // ignored.
        if (_state != State.Searching)
        {
            if (body.IsMatched)
            {
                ArenaDuels.RememberMatched(body);
            }
            return;
        }
        if (body.IsMatched)
        {
            OnMatched(body);
            return;
        }
        if (body.Status == "searching")
        {
            _searchView?.Sync(body.SearchingSeconds);
            return;
        }
        // "none" means the server ended the search. The no-ticket reason refreshes the wallet.
        // Without _cancelling, a cancel the player asked for would also show as "Search ended".
        if (body.Status == "none")
        {
            if (body.Reason == "no_ticket")
            {
                InfoToast.Show("Out of tickets · buy for 20", "");
                OnlineEconomy.RefreshWallet();
            }
            else if (!_cancelling)
            {
                InfoToast.Show(SearchEndedToast, "");
            }
            BuildChoose();
        }
    }

    private void OnMatchPollGaveUp()
    {
        if (_state != State.Searching)
        {
            return;
        }
        InfoToast.Show(SearchLostToast, "");
        BuildChoose();
    }

    // Found: the opponent shows for a beat, then the first round opens
    // from _Process.
    private void OnMatched(ArenaMatchStatusBody body)
    {
        // BeginMatched runs before the state change so that _foundMatch holds the match when
        // _Process counts down the Found beat.
        var match = ArenaDuels.BeginMatched(body);
        _state = State.Found;
        // Only the cancel button is removed. The search view stays to show the opponent during the
        // beat.
        _body.GetNodeOrNull("CancelSearchBtn")?.QueueFree();
        var view = _searchView;
        _foundMatch = match;
        _foundBeatLeft = FoundBeatSeconds;
        view?.ShowFound(body.Opponent?.Name ?? "", body.Opponent?.AvatarUrl,
            body.Opponent?.Country, body.Opponent?.Tier);
        QueueRedraw();
    }

    private void OnMyDuelsPressed()
    {
        if (OpenMyDuelsSheet != null) return;
        AudioManager.Instance?.PlaySfx("ui_open");
        _myDuelsSheet = new MyDuelsSheet(OnDuelPicked);
        AddChild(_myDuelsSheet);
    }

    // A picked duel resumes where it stands: an own pending duel goes
    // back to its wait, an active one to its next unplayed round, and
    // anything else only reports its status.
    private void OnDuelPicked(MyDuelsRow row)
    {
        var duel = row.Duel;
        var status = ArenaDuelStatusParser.Parse(duel.Status);
        // Starting the match replaces any active one. Status is parsed from the row before
        // ApplyServerState.
        var match = ArenaMatch.Begin(row.DuelId, row.Code, duel.BestOf, row.IsCreator, null);
        match.ApplyServerState(duel);
        if (status == ArenaDuelStatus.WaitingForOpponent)
        {
            _pendingCode = row.Code;
            BuildCreateWaiting(false);
            return;
        }
        // An active duel resumes only if a round is still unplayed. Any other state cancels the
        // match just begun and only reports its status.
        if (status == ArenaDuelStatus.Active && match.NextUnplayedRoundIndex is int round)
        {
            BeginRound(match, round);
            return;
        }
        ArenaMatch.Cancel();
        InfoToast.Show(MyDuelsSheet.StatusText(row), "");
    }

    /// <summary>
    /// The field initializer reads the online state at construction. BuildChoose then resets it in
    /// _Ready.
    /// </summary>
    private bool _wasOnline = OnlineEconomy.IsOnline;
    private string? _pendingCode;
    private bool _creatingLoading;
    private readonly DuelQr _qr = new();
    private ArenaDuelPoll _poll = null!;
    private double _waitAnimElapsed;
    private double _copyFeedbackLeft;
    private double _linkFeedbackLeft;

    // The matchmaking view (spec 11 section 16), its status poll and the
    // Found beat before the first round.
    private ArenaMatchSearchView? _searchView;
    private ArenaMatchPoll? _matchPoll;
    private bool _cancelling;
    private double _foundBeatLeft;
    private ArenaMatch? _foundMatch;
    internal const double FoundBeatSeconds = 1.2;

    private const float CodeCardTop = 260f;
    private const float CodeCardHeight = 220f;
    internal static Rect2 CodeCardRect => new(CtaMarginX, CodeCardTop, CtaWidth, CodeCardHeight);
    private const float CopyBtnTop = 504f;
    private const float CopyBtnWidth = 200f;
    private const float CopyBtnHeight = 64f;
    private const float QrGap = 24f;
    private const float QrMaxSide = 232f;
    private const float QrMinSide = 96f;
    private const float CaptionBelowQr = 34f;   // baseline to the QR bottom
    private const float RowBelowQr = 56f;       // share row top to the QR bottom
    private const float WaitingBelowRow = 60f;  // waiting baseline to the row
    private const float BottomRoom = 24f;
    private const float RowGap = 16f;           // between Copy and Share
    private const float ShareBtnWidth = 240f;

    private TextureRect? _qrView;
    private Button? _copyBtn;
    private Button? _shareBtn;

    // The QR and its actions sit as one band below the code card: the QR
    // takes the height left free, capped at QrMaxSide and snapped so each
    // module lands on whole device pixels; under QrMinSide it is left out
    // and the Copy / Share row moves up. Continuous with a floor and a
    // ceiling - never integer-step (refine 3 step 4).
    internal readonly record struct WaitLayout(
        Rect2 Qr, float CaptionY, Rect2 Copy, Rect2 Share, float WaitingY);

    internal static WaitLayout CreateWaitLayout(Vector2 size, float deviceScale,
        int modules)
    {
        var qr = new Rect2();
        float actionTop = CopyBtnTop;
        if (modules > 0 && deviceScale > 0f)
        {
            // A QR symbol needs a four-module quiet zone on each side, so the card spans the
            // module count plus 8. Example: 25 modules make a 33-cell card.
            int cell = modules + 8;
            float lowerFloor = CopyBtnTop;
            float room = size.Y - lowerFloor - RowBelowQr
                - CopyBtnHeight - WaitingBelowRow - BottomRoom;
            // The side is floored to a whole number of device pixels per cell and then divided
            // back to layout units. Example: room 232 at scale 2 with 33 cells gives floor(464 /
            // 33) = 14 px per cell, so 462 device px and a side of 231.
            float side = Mathf.Floor(Mathf.Min(QrMaxSide, room)
                * deviceScale / cell) * cell / deviceScale;
            // Below QrMinSide the QR is dropped completely, and actionTop stays at CopyBtnTop, so
            // the Copy / Share row moves up into the space the QR would have used.
            if (side >= QrMinSide)
            {
                qr = new Rect2(
                    Mathf.Round((size.X - side) / 2f * deviceScale) / deviceScale,
                    Mathf.Round(lowerFloor * deviceScale) / deviceScale,
                    side, side);
                actionTop = qr.End.Y + RowBelowQr;
            }
        }
        float rowLeft = (size.X - CopyBtnWidth - RowGap - ShareBtnWidth) / 2f;
        return new WaitLayout(
            Qr: qr,
            CaptionY: qr.End.Y + CaptionBelowQr,
            Copy: new Rect2(rowLeft, actionTop, CopyBtnWidth, CopyBtnHeight),
            Share: new Rect2(rowLeft + CopyBtnWidth + RowGap, actionTop,
                ShareBtnWidth, CopyBtnHeight),
            WaitingY: actionTop + CopyBtnHeight + WaitingBelowRow);
    }

    private WaitLayout _waitLayout;

    private const float RefreshBtnSize = 72f;
    private const float RefreshIconInset = 24f;
    private const int CodeFontSize = 88;
    private bool _refreshInFlight;

    private void BuildCreateWaiting(bool loading)
    {
        _state = State.CreateWait;
        _creatingLoading = loading;
        ClearChildren(_body);
        _strip.Visible = false;
        _qrView = null;
        _copyBtn = _shareBtn = null;
        _poll.Reset();
        _waitAnimElapsed = 0.0;
        _copyFeedbackLeft = 0.0;
        _linkFeedbackLeft = 0.0;
        if (!loading)
        {
            _qrView = new TextureRect
            {
                Name = "DuelQr",
                MouseFilter = MouseFilterEnum.Ignore,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.Scale,
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
                Visible = false,
            };
            _body.AddChild(_qrView);
            _copyBtn = MakeBodyButton(new Rect2(0, 0, 0, 0));
            _copyBtn.Pressed += OnCopyCodePressed;
            _shareBtn = MakeBodyButton(new Rect2(0, 0, 0, 0));
            _shareBtn.Pressed += OnShareLinkPressed;
            MakeBodyButton(RefreshBtnRect()).Pressed += OnRefreshCodePressed;
        }
        LayoutCreateWait();
        QueueRedraw();
    }

    private void LayoutCreateWait()
    {
        // The layout needs a finished create and a live QR node. It is also subscribed to resize
        // and palette signals that fire in every state, so this check filters those calls.
        if (_state != State.CreateWait || _creatingLoading
            || _pendingCode == null || _qrView == null || !GodotObject.IsInstanceValid(_qrView))
        {
            return;
        }
        // A null texture, meaning the QR could not be made, gives zero modules, and the layout
        // then leaves the QR out.
        Texture2D? texture = _qr.Texture(_pendingCode);
        _waitLayout = CreateWaitLayout(Size, Icons.DeviceScale(),
            texture?.GetWidth() ?? 0);
        // A dark theme only flips the card behind the quiet zone - the
        // QR itself is always pure dark on pure cream far above 4.5:1
        // (spec 11 refine 4.4), so no revoke path exists anymore.
        bool qrShown = texture != null && _waitLayout.Qr.Size.X > 0f;
        _qrView.Texture = qrShown ? texture : null;
        _qrView.Visible = qrShown;
        if (qrShown)
        {
            // The card is the Qr rect; the module grid sits four modules
            // (the quiet zone) inside it - float positions on the host
            // pixel grid at a fractional scale leave seam lines.
            float scaleStep = _waitLayout.Qr.Size.X / (texture!.GetWidth() + 8);
            _qrView.Position = _waitLayout.Qr.Position + Vector2.One * scaleStep * 4f;
            _qrView.Size = Vector2.One * scaleStep * texture.GetWidth();
        }
        if (_copyBtn != null)
        {
            _copyBtn.Position = _waitLayout.Copy.Position;
            _copyBtn.Size = _waitLayout.Copy.Size;
        }
        if (_shareBtn != null)
        {
            _shareBtn.Position = _waitLayout.Share.Position;
            _shareBtn.Size = _waitLayout.Share.Size;
        }
        QueueRedraw();
    }

    private bool QrShown => _qrView != null && GodotObject.IsInstanceValid(_qrView)
        && !_qrView.IsQueuedForDeletion() && _qrView.Visible && _qrView.Texture != null;

    private static Rect2 RefreshBtnRect()
        => new(CtaMarginX + CtaWidth - RefreshIconInset - RefreshBtnSize, 290f,
            RefreshBtnSize, RefreshBtnSize);

    // The code's digits spread with spaces between them; drawn at 88 px
    // and shrunk to fit the code card.
    internal static string SpacedCode(string code)
        => string.Join(' ', code.ToCharArray());

    // Regenerate the open duel's code without cancelling it (step 12.12):
    // one refresh_code POST, then the answer rides the same poll seam as a
    // Create would - a duel that filled or expired in the meantime keeps its
    // correct state and the error wording below. The old QR stops scanning
    // the instant the server retires its mapping.
    private void OnRefreshCodePressed()
    {
        // Refresh needs an active match and a code on screen. The in-flight flag blocks stacked
        // refresh POSTs while the icon is dimmed.
        if (_refreshInFlight || ArenaMatch.Active is not { } match || _pendingCode == null)
        {
            return;
        }
        if (!OnlineEconomy.IsOnline)
        {
            InfoToast.Show(NeedsConnection, "");
            return;
        }
        AudioManager.Instance?.PlaySfx("ui_open");
        _refreshInFlight = true;
        QueueRedraw();
        if (!ArenaDuels.RefreshCode(match.DuelId, response =>
        {
            _refreshInFlight = false;
            var body = response.Ok ? ArenaDuels.ParseCreate(response.Body) : null;
            // A new code is stored and set on the match even if the waiting view has closed, so
            // the duel's record matches the server's.
            if (body != null)
            {
                ArenaDuelStore.Remember(body.DuelId, body.Code, ArenaDuelRole.Creator);
                match.SetCode(body.Code);
            }
            if (_state != State.CreateWait)
            {
                return;
            }
            if (body != null)
            {
                _pendingCode = body.Code;
                LayoutCreateWait();
            }
            else
            {
                InfoToast.Show(response.Body.Contains("too many", StringComparison.OrdinalIgnoreCase)
                    ? "Too many codes. Try later"
                    : "Couldn't get a new code — try again", "");
            }
            QueueRedraw();
        }))
        {
            // A request that could not be sent gets no callback, so the flag is cleared here or
            // the button would stay locked.
            _refreshInFlight = false;
            InfoToast.Show(NeedsConnection, "");
            QueueRedraw();
        }
    }

    private void OnCopyCodePressed()
    {
        if (_pendingCode == null) return;
        AudioManager.Instance?.PlaySfx("ui_open");
        CopyToClipboard(_pendingCode);
        _copyFeedbackLeft = 1.5;
        QueueRedraw();
    }

    // Copies the duel's join link.
    private void OnShareLinkPressed()
    {
        if (_pendingCode == null) return;
        AudioManager.Instance?.PlaySfx("ui_open");
        CopyToClipboard(StoreLinks.DuelLink(_pendingCode));
        _linkFeedbackLeft = 1.5;
        QueueRedraw();
    }

    // DisplayServer is the clipboard seam that reaches the platform
    // clipboard on web, desktop and Android; platforms without the
    // feature skip the copy.
    internal static System.Action<string>? ClipboardForTest;

    internal static void CopyToClipboard(string text)
    {
        if (ClipboardForTest != null)
        {
            ClipboardForTest(text);
            return;
        }
        if (DisplayServer.HasFeature(DisplayServer.Feature.Clipboard))
        {
            DisplayServer.ClipboardSet(text);
        }
    }

    public override void _Process(double delta)
    {
        // The avatar animation repaints while it runs.
        if (ProfileAvatar.Animating && IsVisibleInTree())
        {
            QueueRedraw();
        }
        // The countdown text is checked about once a second; it only
        // changes when its minute moves.
        _chipRefillAccum += delta;
        if (_chipRefillAccum >= 1.0)
        {
            _chipRefillAccum = 0.0;
            RefreshChipRefill();
        }
        // Flip-flop inside one Choose episode (spec update 6 section 5.4):
        // the status poller's offline/online edges rebuild the whole body.
        if (_state == State.Choose
            && OnlineEconomy.IsOnline != _wasOnline)
        {
            BuildChoose();
        }
        // Friend cards freshen on their own arrival, not only on the next
        // rebuild (step 25.23).
        if (_state == State.Choose
            && FriendsStrip.PollsSent != _stripPollsSeen)
        {
            _stripPollsSeen = FriendsStrip.PollsSent;
            // Refine 2 step 11: the record badge-count GET rides this
            // trigger - no new interval, no per-visit recheck.
            FetchRecord();
        }
        if (_copyFeedbackLeft > 0.0)
        {
            _copyFeedbackLeft -= delta;
            QueueRedraw();
        }
        if (_linkFeedbackLeft > 0.0)
        {
            _linkFeedbackLeft -= delta;
            QueueRedraw();
        }
        // State entry mutates nothing here - the poll tick only asks, and
        // the reply's arrival is the single mutation point (spec rule 9).
        if (_state == State.Searching)
        {
            _matchPoll.Tick(delta, IsVisibleInTree());
        }
        else if (_state == State.Found && _foundMatch != null)
        {
            // The Found beat holds for FoundBeatSeconds before the first
            // round opens.
            if ((_foundBeatLeft -= delta) <= 0.0)
            {
                var match = _foundMatch;
                _foundMatch = null;
                BeginRound(match, 0);
            }
        }
        // Polling and the dots animation run only once a code exists. During create loading there
        // is no duel id to poll yet.
        if (_state != State.CreateWait || _creatingLoading)
        {
            return;
        }
        _waitAnimElapsed += delta;
        QueueRedraw();
        var active = ArenaMatch.Active;
        if (active != null)
        {
            _poll.Tick(delta, active.DuelId);
        }
    }

    private void OnPolled(ArenaDuelBody body)
    {
        // A poll reply counts only while this screen is still waiting on the active match.
        if (_state != State.CreateWait || ArenaMatch.Active is not { } match)
        {
            return;
        }
        match.ApplyServerState(body);
        if (match.Status == ArenaDuelStatus.Active)
        {
            BeginRound(match, 0);
        }
        else if (match.Status != ArenaDuelStatus.WaitingForOpponent)
        {
            ArenaMatch.Cancel();
            InfoToast.Show(ExpiredToast, "");
            BuildChoose();
        }
    }

    internal const string ExpiredToast = "Duel expired — nobody joined";

    internal const int CodeLength = 4;
    private const float CodeCellW = 84f;
    private const float CodeCellH = 112f;
    private const float CodeCellGap = 16f;
    private const float CodeEntryTop = 260f;
    private const float JoinErrorTop = 428f;
    private const float RetryLinkTop = 448f;
    private const float RetryLinkW = 200f;
    private const float RetryLinkH = 56f;

    private static float CodeCellsWidth => CodeLength * CodeCellW + (CodeLength - 1f) * CodeCellGap;

    private string? _joinError;
    private bool _joining;
    private Button _retryBtn = null!;

    private void BuildJoin(bool focus = true)
    {
        _state = State.Join;
        ClearChildren(_body);
        _strip.Visible = false;
        _challengeJoinId = null;
        _joinError = null;
        _joining = false;
        // The LineEdit is the real typing surface - the cell row is the
        // preview above it, never a second input (spec 11 section 17.2).
        var invisible = new Color(0, 0, 0, 0);
        var empty = new StyleBoxEmpty();
        _codeEntry = new LineEdit
        {
            Position = new Vector2((Size.X - CodeCellsWidth) / 2f, CodeEntryTop),
            Size = new Vector2(CodeCellsWidth, CodeCellH),
            MaxLength = CodeLength,
            VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.Number,
            ContextMenuEnabled = false,
        };
        // All styles and text colors are cleared. The LineEdit stays a hidden typing surface and
        // the cell row drawn in DrawJoin is all the player sees.
        foreach (var style in new[] { "normal", "focus", "read_only" })
        {
            _codeEntry.AddThemeStyleboxOverride(style, empty);
        }
        foreach (var color in new[] { "font_color", "caret_color",
            "selection_color", "font_selected_color" })
        {
            _codeEntry.AddThemeColorOverride(color, invisible);
        }
        _codeEntry.TextChanged += OnCodeTextChanged;
        _codeEntry.FocusEntered += QueueRedraw;
        _codeEntry.FocusExited += QueueRedraw;
        _body.AddChild(_codeEntry);
        if (focus)
        {
            // Focus is grabbed deferred because the node was only just added. A challenge join
            // passes false and skips it.
            _codeEntry.CallDeferred(Control.MethodName.GrabFocus);
        }
        _retryBtn = MakeBodyButton(new Rect2((Size.X - RetryLinkW) / 2f, RetryLinkTop,
            RetryLinkW, RetryLinkH));
        _retryBtn.Visible = false;
        _retryBtn.Pressed += OnRetryJoinPressed;
        QueueRedraw();
    }

    // Anything typed or pasted is cut to the first four digits, and four
    // digits auto-submit exactly as typing them would (step 12.9). A 5th
    // digit typed fast raced the join POST - Join was idempotent on
    // (user_id, duel_id), so the extra digit silently rejoined the same
    // duel (step 25.25; found by step 26's UI test).
    private void OnCodeTextChanged(string newText)
    {
        // Non-digits are removed and the rest is cut to four. Assigning Text from code does not
        // raise TextChanged again, so the handler does not run twice.
        var digits = new string(newText.Where(char.IsAsciiDigit).Take(CodeLength).ToArray());
        // Text is written back only when filtering changed it. A blind write would move the caret
        // on every keystroke.
        if (digits != newText)
        {
            _codeEntry.Text = digits;
            _codeEntry.CaretColumn = digits.Length;
        }
        _joinError = null;
        if (_retryBtn != null)
        {
            _retryBtn.Visible = false;
        }
        QueueRedraw();
        // Four digits submit right away. TryJoin's _joining guard stops a second POST while the
        // first is still in flight.
        if (digits.Length == CodeLength)
        {
            TryJoin();
        }
    }

    private void OnRetryJoinPressed() => TryJoin();

    private void ShowJoinError(string message)
    {
        _joinError = message;
        if (_retryBtn != null)
        {
            _retryBtn.Visible = true;
        }
        QueueRedraw();
    }

    private void TryJoin()
    {
        // _codeEntry can be null before the first BuildJoin. A short or in-flight code never
        // starts a join.
        if (_codeEntry == null || _codeEntry.Text.Length != CodeLength || _joining)
        {
            return;
        }
        if (!OnlineEconomy.IsOnline)
        {
            ShowJoinError(NeedsConnection);
            return;
        }
        AudioManager.Instance?.PlaySfx("ui_open");
        _joining = true;
        _joinError = null;
        if (_retryBtn != null)
        {
            _retryBtn.Visible = false;
        }
        QueueRedraw();
        if (!ArenaDuels.Join(_codeEntry.Text, response =>
        {
            _joining = false;
            var body = response.Ok ? ArenaDuels.ParseJoin(response.Body) : null;
            // The store and wallet are updated even after the player has left the Join state,
            // because the server has already joined and charged.
            if (body != null)
            {
                ArenaDuelStore.Remember(body.DuelId, body.Code, ArenaDuelRole.Opponent);
                ArenaDuels.ApplyTickets(body);
            }
            else if (!response.Ok && ArenaDuels.IsNoTicket(response))
            {
                // Only a 409 proves the wallet is empty - an unavailable
                // server is neither wallet news nor a join failure the player
                // is still waiting on (spec 11 section 4).
                OnlineEconomy.RefreshWallet();
            }
            // Everything below this check touches the Join view, so a reply that arrives after the
            // player navigated away stops here.
            if (_state != State.Join)
            {
                return;
            }
            // A challenge that ended under the player (created the entry
            // screen, the creator canceled meanwhile) is dropped from the
            // Inbox, as is one just joined.
            var challenge = _challengeJoinId;
            // The Inbox entry is deleted on success or when the challenge is gone. An ordinary
            // failure keeps it, so the player can retry from the Inbox.
            if (challenge != null && (body != null || ChallengeGone(response)))
            {
                InboxClient.Delete(challenge);
            }
            if (body == null)
            {
                // A vanished challenge goes back to Choose with a toast instead of showing the
                // retry row, since retrying could never work.
                if (_challengeJoinId != null && ChallengeGone(response))
                {
                    InfoToast.Show(ChallengeEndedToast, "");
                    BuildChoose();
                    return;
                }
                ShowJoinError(response.Ok
                    ? "Couldn't join that duel"
                    : ArenaDuels.JoinErrorMessage(response));
                return;
            }
            // The joiner starts from the server's answer: the duel is
            // active and its round levels are already fixed.
            var beginMatch = ArenaMatch.Begin(body.DuelId, body.Code, body.BestOf, false,
                body.CreatorUsername);
            // The joiner's match is seeded from the join answer and starts with zero wins, because
            // the server reports the duel as already active.
            beginMatch.ApplyServerState(new ArenaDuelBody
            {
                Status = "active",
                RoundLevelIds = body.RoundLevelIds,
                CreatorWins = 0,
                OpponentWins = 0,
                MinArrows = body.MinArrows,
            });
            // The joiner's one honest note (refine 3): the creator
            // declared the guidance, the joiner sees it here.
            string? minNote = ArenaMatch.MinArrowsNote(
                beginMatch.MinArrows);
            if (minNote != null)
            {
                InfoToast.Show($"Best of {beginMatch.BestOf} · {minNote}", "");
            }
            BeginRound(beginMatch, 0);
        }))
        {
            _joining = false;
            InfoToast.Show(NeedsConnection, "");
            QueueRedraw();
        }
    }

    // Enter the round's gameplay: once the
    // round is entered the lobby frees itself; if it cannot be entered the
    // lobby falls back to Choose.
    private void BeginRound(ArenaMatch match, int roundIndex)
    {
        // Entering the round is the step that may fail. The lobby frees itself only after
        // EnterRound succeeds; otherwise it stays and shows Choose.
        if (!ArenaDuels.EnterRound(match, roundIndex))
        {
            BuildChoose();
            return;
        }
        QueueFree();
    }

    public override void _Draw()
    {
        DrawHeader();
        switch (_state)
        {
            case State.Choose:
                DrawChoose();
                break;
            case State.CreateWait:
                DrawCreateWaiting();
                break;
            case State.Join:
                DrawJoin();
                break;
        }
    }

    private void DrawHeader()
    {
        TopBar.DrawRowIcon(this, "arrow-back-up", new Vector2(72f, HeaderCenterY), RouteStyle.TitleWarm);
        TopBar.DrawRowTitle(this, HeaderTitle, Size.X);
        TopBar.DrawRowAvatar(this, ProfileCenter(Size.X, _chipRefill));
        TicketChip.Draw(this, Size.X - Margin, HeaderCenterY, OnlineEconomy.Tickets, _chipRefill);
    }

    private void DrawChoose()
    {
        bool needsTicket = NeedsTicket;
        var card = QuickCardRect(Size.X);
        CanvasDrawing.DrawRoundedFlatRect(this, card, RouteStyle.PanelCream, CardRadius);
        DrawCardHead(card, QuickMatchTitle, QuickMatchSub);
        for (int i = 0; i < BestOfOptions.Length; i++)
        {
            int option = BestOfOptions[i];
            var rect = BestOfPillRect(i);
            bool selected = option == _bestOf;
            CanvasDrawing.DrawRoundedFlatRect(this, rect,
                selected ? RouteStyle.AccentPurple : RouteStyle.PanelInset, rect.Size.Y / 2f);
            string num = option.ToString();
            var size = UiType.SemiBold.GetStringSize(num, HorizontalAlignment.Center, -1f, UiType.Heading);
            DrawString(UiType.SemiBold, new Vector2(rect.Position.X + (rect.Size.X - size.X) / 2f, rect.Position.Y + rect.Size.Y / 2f + 9f),
                num, HorizontalAlignment.Left, -1f, UiType.Heading,
                selected ? RouteStyle.CtaTitle : RouteStyle.TextDark);
        }
        var find = FindCtaRect(Size.X);
        CanvasDrawing.DrawRoundedFlatRect(this, find, RouteStyle.AccentPurple, 20f);
        DrawCenteredLabel(find, needsTicket ? GetTicketsLabel : FindMatchLabel, UiType.Headline, RouteStyle.CtaTitle);

        var friend = FriendCardRect(Size.X, _cardsDy);
        CanvasDrawing.DrawRoundedFlatRect(this, friend, RouteStyle.PanelCream, CardRadius);
        DrawCardHead(friend, FriendCardTitle, FriendCardSub);
        // The read-only echo of the Quick pill's value (spec update 6
        // section 5.3).
        string bestOfLabel = $"Best of {_bestOf}";
        var labelSize = UiType.Medium.GetStringSize(bestOfLabel,
            HorizontalAlignment.Left, -1f, UiType.Body);
        DrawString(UiType.Medium, new Vector2(friend.End.X - CardInset - labelSize.X, friend.Position.Y + CardTitleDy),
            bestOfLabel, HorizontalAlignment.Left, -1f, UiType.Body,
            RouteStyle.TitleWarm);

        // The least-Arrows pill's separate row (spec 11 section 4): the
        // Arrows label on the left, the − / value / + chips at the card's
        // inner right; the value reads Auto until a count is chosen.
        var arrowsLabel = ArrowsLabelRect(Size.X, _cardsDy);
        DrawString(UiType.Medium, new Vector2(arrowsLabel.Position.X,
                arrowsLabel.Position.Y + arrowsLabel.Size.Y / 2f + 7f),
            ArrowsLabel, HorizontalAlignment.Left, -1f, UiType.Body,
            RouteStyle.TitleWarm);
        int minIndex = MinArrowsIndex;
        DrawArrowsChip(ArrowsMinusRect(Size.X, _cardsDy), "−", false,
            minIndex > 0);
        DrawArrowsChip(ArrowsValueRect(Size.X, _cardsDy),
            ArrowsPillLabels[minIndex], true, true);
        DrawArrowsChip(ArrowsPlusRect(Size.X, _cardsDy), "+",
            false, minIndex < ArrowsPillLabels.Length - 1);

        var create = FriendCtaRect(Size.X, 0);
        CanvasDrawing.DrawRoundedFlatRect(this, create, RouteStyle.PanelInset, 20f);
        DrawFitLabel(create, needsTicket ? GetTicketsLabel : "Create Duel");
        var join = FriendCtaRect(Size.X, 1);
        CanvasDrawing.DrawRoundedFlatRect(this, join, RouteStyle.PanelInset, 20f);
        DrawFitLabel(join, needsTicket ? GetTicketsLabel : "Join Duel");
        DrawBar();
        // Spec 11 section 11: state copy on RouteStyle inks over the backdrop,
        // never a card panel - TitleWarm online, AccentPurple offline.
        float noteY = 1168f; // The bottom band's 32 px one-line hint.
        bool win = Rewards.InGrind(Progress.Instance.HighestClearedLevel);
        DrawCenteredNote(OnlineEconomy.IsOnline
            ? $"Win: {ArenaTickets.WinCoins(win)} coins. Lose: 1."
            : NeedsConnection,
            noteY, OnlineEconomy.IsOnline ? RouteStyle.TitleWarm : RouteStyle.AccentPurple);
        DrawCenteredNote(OnlineEconomy.IsOnline
            ? "A duel costs 1 ticket. 3 free every day."
            : "Check your connection and Online features",
            noteY + 32f, RouteStyle.TitleWarm);
    }

    // A least-Arrows chip (spec 11 section 4.2): the selected purple pill
    // with cream ink for the current value, inset chips with dark ink for
    // the steps; a step that does nothing at its end is dimmed.
    private void DrawArrowsChip(Rect2 rect, string label, bool selected,
        bool enabled)
    {
        CanvasDrawing.DrawRoundedFlatRect(this, rect,
            selected ? RouteStyle.AccentPurple : RouteStyle.PanelInset, rect.Size.Y / 2f);
        var labelSize = UiType.SemiBold.GetStringSize(label, HorizontalAlignment.Left,
            -1f, UiType.Body);
        Color ink = selected ? RouteStyle.CtaTitle : RouteStyle.TextDark;
        DrawString(UiType.SemiBold,
            new Vector2(rect.Position.X + (rect.Size.X - labelSize.X) / 2f,
                rect.Position.Y + rect.Size.Y / 2f + 7f),
            label, HorizontalAlignment.Left, -1f, UiType.Body,
            enabled ? ink : new Color(ink, 0.35f));
    }

    private void DrawCardHead(Rect2 card, string title, string sub)
    {
        DrawString(UiType.SemiBold, new Vector2(card.Position.X + CardInset, card.Position.Y + CardTitleDy),
            title, HorizontalAlignment.Left, -1f, UiType.Heading, RouteStyle.TextDark);
        DrawString(UiType.Medium, new Vector2(card.Position.X + CardInset, card.Position.Y + CardSubDy),
            sub, HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TitleWarm);
    }

    private void DrawFitLabel(Rect2 rect, string text)
        => DrawCenteredLabel(rect, text,
            UiType.FitSize(UiType.Bold, text, UiType.Title, UiType.Body, rect.Size.X - 24f),
            RouteStyle.TextDark);

    private void DrawCreateWaiting()
    {
        // The waiting view: the cream code card with its refresh glyph,
        // the QR on its own card, the Copy / Share row and the animated
        // waiting line.
        var card = CodeCardRect;
        CanvasDrawing.DrawRoundedFlatRect(this, card, RouteStyle.PanelCream, CardRadius);
        if (_creatingLoading || _pendingCode == null)
        {
            const string Creating = "Creating your duel…";
            var creatingSize = UiType.SemiBold.GetStringSize(Creating, HorizontalAlignment.Center,
                -1f, UiType.Heading);
            DrawString(UiType.SemiBold, new Vector2(card.Position.X + (card.Size.X - creatingSize.X) / 2f,
                    card.Position.Y + card.Size.Y / 2f),
                Creating, HorizontalAlignment.Left, -1f, UiType.Heading, RouteStyle.TitleWarm);
            return;
        }
        string code = SpacedCode(_pendingCode);
        int codeFont = UiType.FitSize(UiType.Bold, code, CodeFontSize,
            UiType.Display, card.Size.X - 192f);
        var codeSize = UiType.Bold.GetStringSize(code, HorizontalAlignment.Left,
            -1f, codeFont);
        DrawString(UiType.Bold, new Vector2(card.Position.X
            + (card.Size.X - codeSize.X) / 2f,
            card.Position.Y + 108f), code, HorizontalAlignment.Left,
            -1f, codeFont, RouteStyle.AccentPurple);
        var refreshRect = RefreshBtnRect();
        Icons.Draw(this, "refresh",
            refreshRect.GetCenter(), 50f,
            new Color(RouteStyle.TitleWarm, _refreshInFlight ? 0.35f : 1f));

        const string ShareFooter = "Send this code to a friend";
        var footerSize = UiType.Medium.GetStringSize(ShareFooter, HorizontalAlignment.Center, -1f, UiType.Body);
        DrawString(UiType.Medium, new Vector2(card.Position.X + (card.Size.X - footerSize.X) / 2f, card.Position.Y + 160f),
            ShareFooter, HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TitleWarm);

        if (QrShown)
        {
            var qrRect = _waitLayout.Qr;
            // The QR sits on its own cream card (spec 11 refine 4.4) in
            // any lobby theme.
            CanvasDrawing.DrawRoundedFlatRect(this, qrRect, DuelQr.Paper, qrRect.Size.X / 16f);
            DrawCenteredNote("Scan to join",
                _waitLayout.CaptionY, RouteStyle.TitleWarm);
        }
        var copy = _waitLayout.Copy;
        CanvasDrawing.DrawRoundedFlatRect(this, copy, RouteStyle.PanelInset, copy.Size.Y / 2f);
        DrawCenteredLabel(copy, _copyFeedbackLeft > 0.0 ? "Copied!" : "Copy",
            UiType.Body, RouteStyle.TextDark);
        var share = _waitLayout.Share;
        CanvasDrawing.DrawRoundedFlatRect(this, share, RouteStyle.AccentOrange, share.Size.Y / 2f);
        DrawCenteredLabel(share, _linkFeedbackLeft > 0.0 ? "Link copied" : "Share link",
            UiType.Body, RouteStyle.CtaTitle);

        // Two steps a second cycle one to three dots: 0.0 s gives 1, 0.5 s gives 2, 1.0 s gives 3,
        // 1.5 s gives 1 again.
        int dots = 1 + (int)(_waitAnimElapsed * 2.0) % 3;
        string waiting = "Waiting for opponent" + new string('.', dots);
        var waitSize = UiType.SemiBold.GetStringSize(waiting, HorizontalAlignment.Center,
            -1f, UiType.Heading);
        DrawString(UiType.SemiBold, new Vector2((Size.X - waitSize.X) / 2f, _waitLayout.WaitingY),
            waiting, HorizontalAlignment.Left, -1f, UiType.Heading, RouteStyle.TextDark);
        // Leave is the header's shared back arrow - no own body button.
    }

    private void DrawJoin()
    {
        var hintSize = UiType.Medium.GetStringSize(
            "Enter your friend's 4-digit code", HorizontalAlignment.Center, -1f, UiType.Body);
        DrawString(UiType.Medium, new Vector2((Size.X - hintSize.X) / 2f, 230f),
            "Enter your friend's 4-digit code", HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TitleWarm);

        string typed = _codeEntry?.Text ?? "";
        bool focused = _codeEntry?.HasFocus() ?? false;
        float rowLeft = (Size.X - CodeCellsWidth) / 2f;
        for (int i = 0; i < CodeLength; i++)
        {
            var cell = new Rect2(rowLeft + i * (CodeCellW + CodeCellGap), CodeEntryTop,
                CodeCellW, CodeCellH);
            CanvasDrawing.DrawRoundedFlatRect(this, cell, RouteStyle.PanelInset, 24f);
            // The slot the NEXT digit lands in may own the purple focus
            // stroke; once all four are typed it stays on the last.
            // Joining freezes the cells like the old label row did.
            if (focused && !_joining && i == System.Math.Min(typed.Length, CodeLength - 1))
            {
                DrawRoundedOutline(cell, RouteStyle.AccentPurple, 24f, 3f);
            }
            if (i >= typed.Length)
            {
                continue;
            }
            string digit = typed[i].ToString();
            var digitSize = UiType.Bold.GetStringSize(digit, HorizontalAlignment.Left,
                -1f, UiType.Hero);
            DrawString(UiType.Bold, new Vector2(cell.Position.X + (cell.Size.X - digitSize.X) / 2f,
                    cell.Position.Y + cell.Size.Y / 2f + UiType.Hero / 3f),
                digit, HorizontalAlignment.Left, -1f, UiType.Hero,
                _joining ? new Color(RouteStyle.TextDark, 0.5f) : RouteStyle.TextDark);
        }
        if (_joining)
        {
            DrawCenteredNote("Connecting…", JoinErrorTop, RouteStyle.TitleWarm);
        }
        else if (!string.IsNullOrEmpty(_joinError))
        {
            DrawCenteredNote(_joinError, JoinErrorTop, RouteStyle.TitleWarm);
            DrawCenteredNote("Try again", 484f,
                RouteStyle.AccentPurple);
        }
    }

    // CanvasItem has no outline primitive - a transparent rounded StyleBox
    // with a border the cell's own corner radius.
    private void DrawRoundedOutline(Rect2 rect, Color color, float radius,
        float width)
    {
        var style = new StyleBoxFlat
        {
            BgColor = new Color(0, 0, 0, 0),
            BorderColor = color,
        };
        // StyleBoxFlat takes whole pixels only, so fractional widths and radii are truncated.
        style.SetBorderWidthAll((int)width);
        style.SetCornerRadiusAll((int)radius);
        DrawStyleBox(style, rect);
    }

    private void DrawCenteredNote(string text, float baselineY, Color color)
    {
        var size = UiType.Medium.GetStringSize(text, HorizontalAlignment.Center,
            -1f, UiType.Body);
        DrawString(UiType.Medium, new Vector2((Size.X - size.X) / 2f, baselineY), text,
            HorizontalAlignment.Left, -1f, UiType.Body, color);
    }

    private void DrawCenteredLabel(Rect2 rect, string text, int fontSize, Color color)
    {
        var size = UiType.Bold.GetStringSize(text, HorizontalAlignment.Center, -1f, fontSize);
        DrawString(UiType.Bold, new Vector2(rect.Position.X + (rect.Size.X - size.X) / 2f,
            rect.Position.Y + rect.Size.Y / 2f + fontSize / 3f),
            text, HorizontalAlignment.Left, -1f, fontSize, color);
    }

    // Test seams.
    internal bool IsChooseForTest => _state == State.Choose;
    internal bool IsCreateWaitForTest => _state == State.CreateWait;
    internal bool IsJoinForTest => _state == State.Join;
    internal bool IsSearchingForTest => _state == State.Searching;
    internal bool IsFoundForTest => _state == State.Found;
    internal ArenaMatchSearchView? SearchViewForTest => _searchView;
    internal void PressFindMatchForTest() => OnFindMatchPressed();
    internal void PressCancelSearchForTest() => OnCancelSearchPressed();
    internal int BestOfForTest => _bestOf;
    internal string? PendingCodeForTest => _pendingCode;
    internal string? JoinErrorForTest => _joinError;
    internal AnimatedBackdrop BackdropForTest => _backdrop;
    internal void PressCreateDuelForTest() => OnCreatePressed();
    internal int MinArrowsForTest => _minArrows;
    internal bool GetTicketsOfferedForTest
        => _state == State.Choose && NeedsTicket;
    internal string ChipRefillForTest => _chipRefill;
    internal void PressJoinDuelForTest() => OnJoinPressed();
    internal void PressMyDuelsForTest() => OnMyDuelsPressed();
    internal MyDuelsSheet? MyDuelsSheetForTest => OpenMyDuelsSheet;
    internal int BadgeCountForTest => _badgeCount;
    internal string BadgeTextForTest => _badgeText;
    internal void PressRecordForTest() => OnRecordPressed();
    internal void PressRulesForTest() => OnRulesPressed();
    internal ArenaRecordSheet? RecordSheetForTest => OpenRecordSheet;
    internal ArenaRulesSheet? RulesSheetForTest => OpenRulesSheet;
    internal void PressRetryJoinForTest() => OnRetryJoinPressed();
    internal void PressRefreshCodeForTest() => OnRefreshCodePressed();
    internal void PressShareLinkForTest() => OnShareLinkPressed();
    internal bool LinkCopiedShownForTest => _linkFeedbackLeft > 0.0;
    internal bool QrShownForTest => QrShown;
    internal TextureRect? QrViewForTest => _qrView;
    internal DuelQr QrForTest => _qr;
    internal WaitLayout WaitLayoutForTest => _waitLayout;
    internal LineEdit? CodeEntryForTest => _codeEntry;
    internal bool JoiningForTest => _joining;
    internal bool RetryVisibleForTest => _retryBtn?.Visible == true;
    internal void PressBackForTest() => OnBackPressed();
    internal void PressProfileForTest() => OnProfilePressed();
    internal void PressTicketChipForTest() => OnTicketChipPressed();
    internal Rect2 ProfileButtonRectForTest
        => new(_profileBtn.Position, _profileBtn.Size);
    internal Rect2 TicketButtonRectForTest
        => new(_ticketBtn.Position, _ticketBtn.Size);
    internal TicketSheet? TicketDrawerForTest => OpenTicketDrawer;
    internal FriendsStrip StripForTest => _strip;
    internal FriendSheet? FriendSheetForTest => OpenFriendSheet;
    internal string? ChallengeJoinIdForTest => _challengeJoinId;
    internal void EnterJoinCodeForTest(string code)
    {
        if (_codeEntry == null) return;
        _codeEntry.Text = code;
        OnCodeTextChanged(code);
    }
}
