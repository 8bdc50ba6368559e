/*
 * Runs the home screen from entry to leaving for a level. _Ready builds the Play button, a
 * randomly ordered row of mode cards, the level track, the top bar and the status pills, and
 * subscribes to progress, league, settings, network and economy events; _ExitTree removes each of
 * those subscriptions again. _Process plays a 0.45 s eased entrance fade. When the fade ends, or
 * at once under reduced motion, a one-time launch sequence runs, and per-frame ticks start for the
 * hearts group, the crash-report offer and the Daily Quiver auto-open. _Draw paints the pills, the
 * Play button and the founder chip, and moves the invisible hit buttons onto the painted rects. A
 * tap on Play starts the next level, and a 1.5 s hold switches the run mode instead; Hardcore
 * starts go through an online request and may be turned into a resume or an out-of-hearts prompt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Gameplay;

/// <summary>
/// Home screen: status pills, a row of mode cards, the level track and the
/// Play button.
/// </summary>
public partial class HomeScreen : Control
{
    /// <summary>
    /// Scene node fetched in _Ready. It gets an empty-stylebox theme, so it only takes input;
    /// DrawCta paints the face the player sees, and the down/up handlers drive both tap-to-start
    /// and hold-to-switch.
    /// </summary>
    private Button _ctaButton = null!;
    private Button _coinPillBtn = null!;
    private CardScrollRow _cardScroll = null!;
    private LevelTrackRow _levelTrack = null!;
    private TopBar _topBar = null!;
    private CoinIcon _coinIcon = null!;

    /// <summary>
    /// Fade length in seconds; _introElapsed counts up to it and _intro holds the eased 0..1
    /// progress, used as the alpha for children and for the painted layers.
    /// </summary>
    private const double IntroFadeSec = 0.45;
    private double _introElapsed;
    /// <summary>
    /// Under reduced motion the fade starts finished, so _Ready runs the launch sequence itself
    /// instead of waiting for _Process.
    /// </summary>
    private float _intro = ArrowFlow.UI.MotionSettings.ReducedMotion ? 1f : 0f;
    private bool _introDone = ArrowFlow.UI.MotionSettings.ReducedMotion;

    /// <summary>True once the entrance fade has finished.</summary>
    internal bool IntroSettled => _introDone;

    /// <summary>True while the daily board is being built in the background.</summary>
    private bool WaitingForDailyBoard => _dailyCard.Preparing;

    /// <summary>Cleared level needed before the Arena card unlocks.</summary>
    internal const int ArenaUnlockLevel = 5;
    /// <summary>False leaves the Arena card out of the row.</summary>
    internal static bool ArenaEnabled => ArenaEnabledForTest ?? true;
    /// <summary>
    /// Null means enabled. Tests set false to build the row without the Arena card, which leaves
    /// _arenaCard null.
    /// </summary>
    internal static bool? ArenaEnabledForTest;

    /// <summary>
    /// Assigned in BuildCardRow. _arenaCard stays null when Arena is disabled, so RefreshArenaCard
    /// and ActivateCard both handle a null card.
    /// </summary>
    private ArrowFlow.UI.HomeModeCard _seasonCard = null!;
    private ArrowFlow.UI.HomeModeCard _leagueCard = null!;
    private ArrowFlow.UI.HomeModeCard _arenaCard = null!;
    private ArrowFlow.UI.HomeModeCard _dailyCard = null!;
    private ArrowFlow.UI.HomeModeCard _quiverCard = null!;

    /// <summary>Test seams replacing the scene changes.</summary>
    internal static Action? LeaveForHomeForTest;
    /// <summary>
    /// When set, these callbacks run in place of the real scene change in RouteToUnlocked and
    /// StartDailyChallengeScene.
    /// </summary>
    internal static Action? EnterLevelSceneForTest;

    /// <summary>True once the league read has been sent; cleared again when it
    /// fails so the next online change retries it.</summary>
    private bool _weeklyRewardRead;
    /// <summary>
    /// Set on any answer, success or failure, and never cleared. LaunchCardsPending treats "read
    /// sent but not answered" as a launch card still to come, which holds back the crash and Quiver
    /// offers and the back key.
    /// </summary>
    private bool _weeklyRewardAnswered;
    /// <summary>
    /// Background art for the Daily Quiver card, not the Daily Challenge card.
    /// </summary>
    internal const string DailyCardArtPath = "res://assets/cards/card-pawn-to-king.jpg";
    /// <summary>
    /// Runs from _Ready and on every online-state change. The bool that Rpc returns is stored as
    /// the sent flag, so a request that never went out leaves it false and the next change tries
    /// again; once a request is out, later changes do nothing until it fails.
    /// </summary>
    private void CheckWeeklyReward()
    {
        if (_weeklyRewardRead || !OnlineEconomy.IsOnline)
            return;
        _weeklyRewardRead = OnlineEconomy.Rpc("get_league", "{}", response =>
        {
            _weeklyRewardAnswered = true;                       // settled — stop re-checking
            if (!response.Ok)
            {
                _weeklyRewardRead = false;                       // retry on the next online change
                GD.PushWarning($"HomeScreen: weekly reward check failed ({response.Failure}): {response.Body}");
                return;
            }
            // Parse may yield null. The tier is applied only when a board came back, but the
            // reward modal is still offered, with a null reward in that case.
            var board = LiveLeague.Parse(response.Body);
            if (board != null)
                LeagueProgress.Instance.ApplyServerTier(board.Tier);
            // The answer can arrive after Home has been freed or has left the tree, so the modal
            // is only attached to a live, mounted Home.
            if (GodotObject.IsInstanceValid(this) && IsInsideTree())
                LeagueRewardModal.ShowOnce(this, board?.LastReward, ArrowFlow.UI.SceneTransition.Instance.ShowFixedWordmark);
        });
    }

    internal HomeModeCard LeagueCard => _leagueCard;
    internal HomeModeCard ArenaCard => _arenaCard;

    /// <summary>
    /// Cards an unlock overlay can deep-link to. None means nothing is pending.
    /// </summary>
    internal enum UnlockDestination { None, DailyChallenge, Arena, League }
    /// <summary>
    /// Static so the value survives the scene change to Home. It is set only in RouteToUnlocked and
    /// read and cleared once in _Ready.
    /// </summary>
    internal static UnlockDestination PendingDestination { get; private set; }

    /// <summary>Deep-link handler for the unlock overlays: on Home the card
    /// opens in place; elsewhere the destination is remembered and Home is
    /// loaded, whose _Ready opens it.</summary>
    internal static void RouteToUnlocked(UnlockDestination destination)
    {
        // Does nothing unless the main loop is a SceneTree.
        if (Godot.Engine.GetMainLoop() is not SceneTree tree)
            return;
        // Already on Home: the card opens in place and PendingDestination is left untouched.
        if (tree.CurrentScene is HomeScreen home)
        {
            home.ActivateCard(destination);
            return;
        }
        PendingDestination = destination;
        // Runs only on the path that leaves the current scene for Home.
        ArenaMatch.Cancel();
        if (LeaveForHomeForTest is { } leave)
        {
            leave();
            return;
        }
        tree.ChangeSceneToFile("res://src/Gameplay/HomeScreen.tscn");
    }

    /// <summary>
    /// Strictly greater than 500: level 500 is not hard, level 501 is.
    /// </summary>
    public static bool IsHard(int levelId) => levelId > 500;

    /// <summary>
    /// Read fresh each time, so Play and the league page's Play always start the next level
    /// Progress reports.
    /// </summary>
    private static int CurrentLevelId => Progress.Instance.NextLevelId;

    /// <summary>
    /// The order matters. The Play button must exist before WireCardFocusNeighbors links the cards
    /// to it. The card row, track, top bar and coin icon must exist before ApplyIntroModulate
    /// touches their Modulate. The hearts button must exist before the first _Draw moves it.
    /// </summary>
    public override void _Ready()
    {
        _ctaButton = GetNode<Button>("CtaButton");
        SafeArea.Changed += QueueRedraw;
        _ctaButton.Position = new Vector2(CtaMarginX, CtaTop);
        _ctaButton.Size = new Vector2(CtaWidth, CtaHeight);
        _ctaButton.Theme = InvisibleButtonTheme();
        _ctaButton.ButtonDown += OnCtaDown;
        _ctaButton.ButtonUp += OnCtaUp;

        // These statics are shared by every card instance and may still be set from a previous
        // visit, so they are cleared before the new row is built.
        HomeModeCard.RowDragging = false;          // a fresh Home visit starts clean
        HomeModeCard.AnyHovered = false;

        _cardScroll = BuildCardRow();
        AddChild(_cardScroll);
        // Keeps the row's width tied to Home's width, with a fixed 413 px height that matches the
        // cards' minimum height.
        Resized += PositionCardRow;
        PositionCardRow();
        WireCardFocusNeighbors();

        _levelTrack = new LevelTrackRow
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Auto,
            VerticalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        // The scrollbar is transparent and ignores the mouse, so the track scrolls only by
        // dragging its content.
        _levelTrack.GetHScrollBar().Modulate = new Color(1, 1, 1, 0); // hide scrollbar
        _levelTrack.GetHScrollBar().MouseFilter = MouseFilterEnum.Ignore; // can't grab it
        // Tap starts that level, a tap on a locked node shows a nudge, and a hold shows its stars
        // and coins.
        _levelTrack.NodeTapped = GoToLevel;
        _levelTrack.LockedNodeTapped = ShowLockedNudge;
        _levelTrack.NodeHeld = ShowCoinBreakdown;
        AddChild(_levelTrack);
        Resized += PositionLevelTrack;
        PositionLevelTrack();
        _levelTrack.Rebuild();

        Progress.Instance.Changed += OnProgressChanged;
        LeagueProgress.Instance.Changed += OnLeagueProgressChanged;
        UserSettings.Instance.RunModeChanged += OnRunModeChanged;

        // The redraw handler is also subscribed to online-state changes, because the Play subtitle
        // and the hearts caption depend on connectivity.
        NetworkService.Instance.OnlineStateChanged += OnRunModeChanged;
        // Each online-dependent check below is run once now and again on every online-state
        // change.
        NetworkService.Instance.OnlineStateChanged += OnlineRuns.RefreshStreak;
        OnlineRuns.RefreshStreak();
        NetworkService.Instance.OnlineStateChanged += CheckWeeklyReward;
        CheckWeeklyReward();
        NetworkService.Instance.OnlineStateChanged += CheckDailyQuiver;
        DailyQuiverClient.StateChanged += RefreshQuiverCard;
        CheckDailyQuiver();
        NetworkService.Instance.OnlineStateChanged += CheckHalving;
        CheckHalving();
        // Ticket changes update the Arena corner chip; locked or missing Arena cards are skipped
        // inside the handler.
        OnlineEconomy.TicketsChanged += RefreshArenaCard;

        ArrowFlow.UI.SeasonPassScreen.Changed += RefreshSeasonCard;
        NetworkService.Instance.OnlineStateChanged += CheckSeasonPass;
        CheckSeasonPass();

        // Gift toast: a redemption result waiting for Home.
        if (Cosmetics.Instance.TakeGiftToast() is { } giftToast)
            NetworkService.Instance.ShowOrHoldToast(giftToast);

        NetworkService.Instance.OnlineStateChanged += CheckNameReleased;
        CheckNameReleased();

        ArrowFlow.UI.AvatarFrames.AnnounceNewlyUnlocked();
        InviteNudge.MaybeShow(this, false);

        // Home is the root screen, so the top bar has no back button.
        _topBar = new TopBar { ShowBack = false, ShowProfile = true, ShowTheme = false, SettingsPressed = OnSettingsPressed };
        if (ArrowFlow.UI.MusicControls.Available)
        {
            // The drawer gets a shop shortcut only when the shop is unlocked; otherwise it
            // receives null.
            _topBar.LeftIcons.Add(new TopBar.TopBarIcon("music", () =>
                MusicDrawer.Open(this, Progress.Instance.ShopUnlocked
                    ? () => ArrowFlow.UI.ShopPanel.Toggle(this, true)
                    : null)));
            _topBar.LeftIconsByProfile = true;
        }
        AddChild(_topBar);

        _coinIcon = new CoinIcon();
        // The 50×50 icon is centred 30 px inside the pill's left edge and on the pill row: with
        // the pill at x 24 the icon's left edge is 24 + 30 − 25 = 29. _Draw repeats this placement
        // because the pill can move.
        _coinIcon.Position = new Vector2(CoinPillRect().Position.X + PillIconX - 25f, PillRowCenterY - 25f);
        _coinIcon.Size = new Vector2(50f, 50f);
        AddChild(_coinIcon);

        // The hit button covers the drawn coin pill. _Draw re-applies the rect because the pill's
        // width grows with the coin count.
        _coinPillBtn = new Button { Name = "CoinPillBtn", Position = CoinPillRect().Position, Size = CoinPillRect().Size, Theme = InvisibleButtonTheme() };
        _coinPillBtn.Pressed += OnCoinPillPressed;
        AddChild(_coinPillBtn);

        BuildHeartsGroup();
        BuildFounderChip();

        SceneTransition.Instance.ShowFixedWordmark();

        // The pending-coins caption under the coin pill comes from OnlineRuns.PendingCoins, so
        // queue changes trigger a repaint.
        OnlineRuns.QueueChanged += QueueRedraw;
        OnlineEconomy.WalletRead += OnWalletRead;
        // When the read lands, OnWalletRead repaints and retries the resume offer, which may have
        // waited for this read.
        OnlineEconomy.RefreshWallet();
        // Applied before the first frame so the children start fully transparent, or fully visible
        // under reduced motion.
        ApplyIntroModulate();
        // With the intro already settled (reduced motion), the launch sequence runs here. It
        // repeats the block in _Process at the end of the fade, so changes must go in both places.
        if (_introDone)
        {
            PrepareDailyBoardIfUnlocked();
            CelebrateLeagueUnlockOnce();
            NetworkService.Instance.ShowPendingStateToast();
            TryOfferResume();
            if (!ArrowFlow.UI.WelcomeSheet.ShowOnce(this))
                ArrowFlow.UI.TipCard.ShowQueued(this);         // the welcome covers the basics — one first-launch card, not two
        }
        // Cleared before the deferred call so a later Home load doesn't open the same card again.
        if (PendingDestination != UnlockDestination.None)
        {
            var destination = PendingDestination;
            PendingDestination = UnlockDestination.None;
            // Deferred so the card row has settled first.
            Callable.From(() => ActivateCard(destination)).CallDeferred();
        }
        QuickActions.Poll(GetTree(), this);
        QueueRedraw();
    }

    /// <summary>
    /// The Play hold is ticked from the first frame. The hearts, crash-offer and Quiver ticks start
    /// only after the fade, so their 20 s windows count from the end of the intro.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_ctaHolding)
            OnCtaHoldTick(delta);
        if (_introDone)
        {
            TickHearts(delta);
            TickCrashOffer(delta);
            TickQuiverAutoOpen(delta);
            return;
        }

        _introElapsed += delta;
        // Example: at 0.225 s, raw = 0.5 and _intro = 1 − 0.5 × 0.5 = 0.75, so the fade runs fast
        // early and slows near the end.
        float raw = Mathf.Clamp((float)(_introElapsed / IntroFadeSec), 0f, 1f);
        _intro = 1f - (1f - raw) * (1f - raw); // ease-out quad
        ApplyIntroModulate();
        QueueRedraw();                          // _Draw layers fade together
        // Runs once: _introDone flips here, and later frames take the early-return branch above.
        if (raw >= 1f)
        {
            _introDone = true;
            PrepareDailyBoardIfUnlocked();
            CelebrateLeagueUnlockOnce();
            NetworkService.Instance.ShowPendingStateToast();
            TryOfferResume();
            if (!ArrowFlow.UI.WelcomeSheet.ShowOnce(this))
                ArrowFlow.UI.TipCard.ShowQueued(this);         // the welcome covers the basics — one first-launch card, not two
        }
    }

    /// <summary>
    /// Only child controls get a Modulate; the layers painted in _Draw use _intro directly. While
    /// the shop is locked the coin icon draws at 55% of the intro alpha, greyscaled, and with
    /// processing disabled so it stops animating. OnProgressChanged calls this again so the muting
    /// follows a shop unlock.
    /// </summary>
    private void ApplyIntroModulate()
    {
        var c = new Color(1, 1, 1, _intro);
        _cardScroll.Modulate = c;                // card row
        _levelTrack.Modulate = c;                // level track nodes + their labels
        _topBar.Modulate = c;                    // top bar
        _coinIcon.Modulate = CoinPillMuted ? new Color(1, 1, 1, _intro * 0.55f) : c;
        _coinIcon.Material = CoinPillMuted ? GreyMaterial : null;
        _coinIcon.ProcessMode = CoinPillMuted ? ProcessModeEnum.Disabled : ProcessModeEnum.Inherit;
    }

    /// <summary>Shop locked → the coin pill and coin art render muted and the
    /// coin stops animating.</summary>
    internal static bool CoinPillMuted => !Progress.Instance.ShopUnlocked;
    internal CoinIcon CoinIconForTest => _coinIcon;

    /// <summary>
    /// Built on first use and shared by every Home instance. The shader replaces each pixel's
    /// colour with its luma-weighted grey and keeps alpha.
    /// </summary>
    private static ShaderMaterial? _greyMaterial;
    private static ShaderMaterial GreyMaterial => _greyMaterial ??= new ShaderMaterial
    {
        Shader = new Shader { Code =
            "shader_type canvas_item;\n" +
            "void fragment() { COLOR.rgb = vec3(dot(COLOR.rgb, vec3(0.299, 0.587, 0.114))); }" },
    };

    /// <summary>Status-pill fill: the inset token, dimmed while muted.</summary>
    internal static Color CoinPillFill(bool muted, float alpha = 1f)
        => new(RouteStyle.PanelInset, alpha * (muted ? 0.55f : 1f));

    /// <summary>The card row: a horizontal ScrollContainer holding a
    /// MarginContainer → HBoxContainer whose separation is the card gap, with
    /// a spacer at each end. The cards are added in shuffled order; the
    /// scrollbar is hidden.</summary>
    private CardScrollRow BuildCardRow()
    {
        // EdgeSpacerPx matches the lead and trail spacers added below, so the row knows how much
        // blank space sits at each end.
        var scroll = new CardScrollRow
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Auto,
            VerticalScrollMode = ScrollContainer.ScrollMode.Disabled,
            EdgeSpacerPx = CardCenterSpacerPx,
        };
        scroll.GetHScrollBar().Modulate = new Color(1, 1, 1, 0); // hide scrollbar
        scroll.GetHScrollBar().MouseFilter = MouseFilterEnum.Ignore; // can't grab it
        // 16 px of margin on both sides of the card strip, inside the scroll area.
        int margin = 16;
        var band = new MarginContainer();
        band.AddThemeConstantOverride("margin_left", margin);
        band.AddThemeConstantOverride("margin_right", margin);
        var h = new HBoxContainer();
        // The 40 px card gap becomes the HBox separation, so it also applies between each end
        // spacer and its neighbouring card.
        h.AddThemeConstantOverride("separation", (int)CardGap);
        var leadSpacer = new Control { CustomMinimumSize = new Vector2(CardCenterSpacerPx, 1), MouseFilter = MouseFilterEnum.Ignore };
        h.AddChild(leadSpacer);
        var cardOrder = new System.Collections.Generic.List<HomeModeCard>();
        _seasonCard = BuildSeasonCard();
        cardOrder.Add(_seasonCard);
        _leagueCard = BuildLeagueCard();
        // The card is not built at all when Arena is disabled; the null skips it in the order list
        // below.
        _arenaCard = ArenaEnabled ? BuildArenaCard() : null!;
        _dailyCard = BuildDailyChallengeCard();
        _quiverCard = BuildDailyQuiverCard();
        cardOrder.Add(_leagueCard);
        if (_arenaCard != null)
            cardOrder.Add(_arenaCard);
        cardOrder.Add(_dailyCard);
        cardOrder.Add(_quiverCard);
        // Sorting by a fresh random key per card gives a random order on each visit. Focus wiring
        // reads the resulting child order, so keyboard focus follows whatever order came out.
        foreach (var card in cardOrder.OrderBy(_ => System.Random.Shared.Next()))
        {
            // Lets a card ask this row to scroll it into view.
            card.RequestScrollIntoView = c => scroll.ScrollCardIntoView(c);
            h.AddChild(card);
        }
        var trailSpacer = new Control { CustomMinimumSize = new Vector2(CardCenterSpacerPx, 1), MouseFilter = MouseFilterEnum.Ignore };
        h.AddChild(trailSpacer);
        band.AddChild(h);
        scroll.AddChild(band);
        return scroll;
    }

    /// <summary>Season Pass card: the footer always shows, and the dot marks
    /// claimable rewards while online.</summary>
    internal HomeModeCard SeasonCard => _seasonCard;

    /// <summary>
    /// Season Pass is always Available. Its face (footer and dot) is filled by ApplySeasonFace from
    /// the cached snapshot.
    /// </summary>
    private HomeModeCard BuildSeasonCard()
    {
        var card = new HomeModeCard
        {
            Title = "Season Pass",
            State = HomeModeCardState.Available,
            AlwaysShowFooter = true,
            IconName = "star",
            TopColor = RouteStyle.CardMossTop,
            BottomColor = RouteStyle.CardMossBottom,
            BackgroundTexture = GD.Load<Texture2D>("res://assets/cards/placeholder-card-season-pass.png"),
            CustomMinimumSize = new Vector2(CardWidth, 413f),
        };
        ApplySeasonFace(card);
        card.Activated = OpenSeasonPass;
        return card;
    }

    /// <summary>
    /// Reads only the cached SeasonPassScreen.Last snapshot, with no request. The dot needs both
    /// online state and a claimable reward, so the dot is off while offline.
    /// </summary>
    private static void ApplySeasonFace(HomeModeCard card)
    {
        card.FooterLabel = ArrowFlow.UI.SeasonPassScreen.HomeFooter(
            ArrowFlow.UI.SeasonPassScreen.Last, OnlineEconomy.IsOnline,
            ArrowFlow.UI.SeasonPassScreen.NowMs);
        card.ShowNotificationDot = OnlineEconomy.IsOnline && ArrowFlow.UI.SeasonPassScreen.HasClaimable(ArrowFlow.UI.SeasonPassScreen.Last);
    }

    /// <summary>
    /// Also subscribed to SeasonPassScreen.Changed, so any snapshot update repaints the card.
    /// </summary>
    private void RefreshSeasonCard()
    {
        ApplySeasonFace(_seasonCard);
        _seasonCard.Refresh();
    }

    /// <summary>Repaint the card from the cached snapshot, then refresh the
    /// snapshot from the server.</summary>
    private void CheckSeasonPass()
    {
        // The cached face is painted first, so the card reads correctly before, or without, a
        // server answer.
        RefreshSeasonCard();
        // Captured before the request goes out and handed to RememberRead together with the
        // answer. A null season leaves the cache as it was.
        long claimsAnswered = ArrowFlow.UI.SeasonPassScreen.ClaimsAnswered;
        OnlineEconomy.SeasonGet(season =>
        {
            if (season != null)
                ArrowFlow.UI.SeasonPassScreen.RememberRead(season, claimsAnswered);
        });
    }

    internal void OpenSeasonPass()
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        // The screen is a child of Home, so while it is full-screen and visible, OverlayUp can
        // count it.
        AddChild(new ArrowFlow.UI.SeasonPassScreen());
    }

    /// <summary>League card: named after the current tier, locked until Lv.10.</summary>
    private HomeModeCard BuildLeagueCard()
    {
        var card = new HomeModeCard
        {
            IconName = "circle-open-arrow-up",
            BackgroundTexture = GD.Load<Texture2D>("res://assets/cards/placeholder-card-league-v2.png"),
            CustomMinimumSize = new Vector2(CardWidth, 413f),
        };
        ApplyLeagueTier(card);
        card.Activated = OpenLeague;
        return card;
    }

    /// <summary>
    /// The card reflects the current tier only. Locked cards show the unlock footer, unlocked ones
    /// an empty footer, and both gradient ends use the same tier accent.
    /// </summary>
    private static void ApplyLeagueTier(HomeModeCard card)
    {
        var tier = LeagueProgress.Instance.CurrentTier;
        bool unlocked = LeagueProgress.Instance.IsUnlocked(tier);
        card.Title = $"{LeagueTierInfo.DisplayName(tier)} League";
        card.State = unlocked ? HomeModeCardState.Available : HomeModeCardState.Locked;
        card.FooterLabel = unlocked ? "" : $"Unlock Lv.{10}";
        card.TopColor = LeagueTierInfo.AccentColor(tier);
        card.BottomColor = LeagueTierInfo.AccentColor(tier);
    }

    /// <summary>
    /// Runs on any league progress change, so a tier move renames and recolours the card in place.
    /// </summary>
    private void OnLeagueProgressChanged()
    {
        ApplyLeagueTier(_leagueCard);
        _leagueCard.Refresh();
    }

    /// <summary>League unlock: scroll the card into view and celebrate it,
    /// once — the marker records that it has been shown.</summary>
    internal void CelebrateLeagueUnlockOnce()
    {
        if (!LeagueProgress.Instance.IsUnlocked(LeagueTier.Bronze))
            return;
        if (!LeagueProgress.Instance.TryMarkUnlockCelebrated())
            return;
        _cardScroll.ScrollCardIntoView(_leagueCard);
        _leagueCard.Celebrate();
    }

    private void CheckNameReleased() => EditProfileScreen.ShowReleasedNoticeOnce(this);

    /// <summary>
    /// The predicate lets HalvingClient check, at callback time, that Home is still live and
    /// mounted.
    /// </summary>
    private void CheckHalving() => HalvingClient.CheckOnHome(
        () => GodotObject.IsInstanceValid(this) && IsInsideTree());

    /// <summary>
    /// None, an unknown value, or a missing Arena card maps to null and does nothing. Otherwise the
    /// row scrolls first so the card is on screen when it activates.
    /// </summary>
    internal void ActivateCard(UnlockDestination destination)
    {
        var card = destination switch
        {
            UnlockDestination.DailyChallenge => _dailyCard,
            UnlockDestination.Arena => _arenaCard,
            UnlockDestination.League => _leagueCard,
            _ => null,
        };
        if (card == null)
            return;
        _cardScroll.ScrollCardIntoView(card);
        card.Activate();
    }

    internal void OpenLeague()
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        AddChild(new LeagueScreen
        {
            // The league page's Play starts the current level.
            OnPlay = () => GoToLevel(CurrentLevelId),
        });
    }

    /// <summary>Arena card: unlocked at Lv.5, showing the player's tickets in
    /// the corner and a footer that opens the friends list.</summary>
    private HomeModeCard BuildArenaCard()
    {
        // Unlocked when the next level is at least 5. Clearing level 4 gives 4 + 1 = 5 and unlocks
        // it; clearing level 3 gives 4 and keeps it locked. The state is fixed when the card is
        // built.
        bool unlocked = Progress.Instance.HighestClearedLevel + 1 >= ArenaUnlockLevel;
        return new HomeModeCard
        {
            Title = "Arena",
            State = unlocked ? HomeModeCardState.Available : HomeModeCardState.Locked,
            FooterLabel = unlocked ? "+ Duel a friend ›" : $"Unlock Lv.{ArenaUnlockLevel}",
            AlwaysShowFooter = unlocked,
            FooterPressed = unlocked ? () => FriendsDrawer.Open(this) : null,
            IconName = "flame",
            CornerLabel = unlocked ? TicketChip.Text(OnlineEconomy.Tickets) : "",
            CornerIconName = "ticket",
            TopColor = RouteStyle.CardClayTop,
            BottomColor = RouteStyle.CardClayBottom,
            BackgroundTexture = GD.Load<Texture2D>("res://assets/cards/placeholder-card-arena.png"),
            CustomMinimumSize = new Vector2(CardWidth, 413f),
            Activated = OpenArena,
        };
    }

    /// <summary>
    /// Skips a missing or locked card, so tickets never appear on a locked Arena card.
    /// </summary>
    private void RefreshArenaCard()
    {
        if (_arenaCard == null || _arenaCard.State != HomeModeCardState.Available)
            return;
        _arenaCard.CornerLabel = TicketChip.Text(OnlineEconomy.Tickets);
        _arenaCard.Refresh();
    }

    private void OpenArena()
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        AddChild(new ArenaLobbyScreen());
    }

    internal HomeModeCard DailyCard => _dailyCard;

    private HomeModeCard BuildDailyChallengeCard()
    {
        // Built from the current UTC time; TickHearts calls RefreshDailyCard every 0.25 s after
        // that to keep the face and ribbon current.
        var (state, footer) = DailyCardFace(System.DateTime.UtcNow);
        return new HomeModeCard
        {
            Title = "Daily Challenge",
            State = state,
            FooterLabel = footer,
            IconName = "trophy",
            TopColor = RouteStyle.CardRustTop,
            BottomColor = RouteStyle.CardRustBottom,
            BackgroundTexture = GD.Load<Texture2D>("res://assets/cards/placeholder-card-daily-challenge.png"),
            CustomMinimumSize = new Vector2(CardWidth, 413f),
            // Corner ribbon: today's number.
            CornerLabel = $"Daily #{Core.DailyChallenge.DailyNumber(
                Core.GameDay.Today(System.DateTime.UtcNow))}",
            ShowInfoIcon = true,                       // the rules live behind the card, not in its layout
            Activated = OpenDailyChallenge,
            InfoRequested = () => AddChild(InfoModal.Daily()),
        };
    }

    /// <summary>The Daily Challenge unlocks at Lv 25; before that the card
    /// shows locked.</summary>
    private static (HomeModeCardState State, string Footer) DailyCardFace(System.DateTime utcNow)
    {
        var p = Progress.Instance;
        if (p.HighestClearedLevel + 1 < 25)
            return (HomeModeCardState.Locked, $"Unlock Lv.{25}");
        string footer = DailyCountdown(Core.GameDay.NextStartUtc(utcNow) - utcNow);
        // A claim already made today marks the card Done. Both states show the countdown to the
        // next game day.
        return p.DailyChallengeClaimedToday(Core.GameDay.Today(utcNow))
            ? (HomeModeCardState.Done, footer)
            : (HomeModeCardState.Available, footer);
    }

    /// <summary>
    /// Whole hours are truncated. 5 h 7 m gives "5h 7m" and 26.5 h gives "26h 30m". Under an hour
    /// it shows minutes only, at least 1: 59 m 59 s gives "59m", and 30 s (or a negative span)
    /// gives "1m".
    /// </summary>
    internal static string DailyCountdown(System.TimeSpan remaining)
    {
        int h = (int)remaining.TotalHours;
        return h <= 0 ? $"{System.Math.Max(1, remaining.Minutes)}m" : $"{h}h {remaining.Minutes}m";
    }

    /// <summary>Roll the day: at UTC midnight the card's footer must read
    /// tomorrow's countdown and its ribbon tomorrow's number, polled from
    /// Home's own timer. `utcNow` is a parameter for tests; production passes
    /// DateTime.UtcNow. A no-op between day boundaries.</summary>
    internal void RefreshDailyCard(System.DateTime utcNow)
    {
        var (state, footer) = DailyCardFace(utcNow);
        string ribbon = $"Daily #{Core.DailyChallenge.DailyNumber(
            Core.GameDay.Today(utcNow))}";
        if (state == _dailyCard.State && footer == _dailyCard.FooterLabel
            && ribbon == _dailyCard.CornerLabel)
            return;
        _dailyCard.State = state;
        _dailyCard.FooterLabel = footer;
        _dailyCard.CornerLabel = ribbon;
        _dailyCard.Refresh();
    }

    /// <summary>
    /// Repeat taps are ignored while a board wait or Hardcore start is in flight. The daily run
    /// itself always starts in Softcore.
    /// </summary>
    internal void OpenDailyChallenge()
    {
        if (WaitingForDailyBoard || _startingHardcore)
            return;                                   // a board build or Hardcore start is already in flight
        AudioManager.Instance?.PlaySfx("ui_open");
        var gm = GameManager.Instance;
        // The board may still be building: prepare it now (a no-op if already
        // prepared) and, if still pending, start once it is ready.
        var today = Core.GameDay.Today(System.DateTime.UtcNow);
        // Asking for preparation again is the fallback for a tap that comes before, or without,
        // the background build started by the launch sequence.
        gm.PrepareDailyBoard(today);
        if (gm.IsDailyBoardPending(today))
        {
            WaitForDailyBoard();
            return;
        }
        StartDailyChallengeScene();
    }

    /// <summary>Enter the card's unavailable state and resume when the board
    /// actually lands — never before, so the player never sees a blank or
    /// half-drawn grid.</summary>
    internal void WaitForDailyBoard()
    {
        _dailyCard.Preparing = true;
        GameManager.Instance.DailyBoardReady += OnDailyBoardReady;
    }

    /// <summary>Daily Quiver card: the footer shows the claimable coins, the
    /// time until the next claim, or "Online only" while offline.</summary>
    internal HomeModeCard QuiverCard => _quiverCard;

    /// <summary>
    /// Title, icon and colours come from the active Quiver season; a season with no cell icon falls
    /// back to "star".
    /// </summary>
    private HomeModeCard BuildDailyQuiverCard()
    {
        var season = QuiverSeasons.Active;
        return new HomeModeCard
        {
            Title = season.CardTitle,
            State = HomeModeCardState.Available,
            FooterLabel = QuiverFooterLabel(),
            AlwaysShowFooter = true,
            ShowNotificationDot = QuiverShowDot(),
            IconName = season.CellIcon ?? "star",
            TopColor = season.CardTop(),
            BottomColor = season.CardBottom(),
            BackgroundTexture = GD.Load<Texture2D>(DailyCardArtPath),
            CustomMinimumSize = new Vector2(CardWidth, 413f),
            Activated = OpenDailyQuiver,
        };
    }

    internal void OpenDailyQuiver()
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        AddChild(new DailyQuiverModal());
    }

    /// <summary>
    /// A queued crash report is offered once launch settles; the same window
    /// bounds the Daily Quiver auto-open. Auto-send sends it without asking.
    /// </summary>
    private const double QuiverAutoOpenWindowSec = 20.0;
    private double _crashOfferWaited;
    private bool _crashOfferChecked;
    private bool _crashOfferResolved;
    private double _quiverAutoWaited;
    private bool _quiverAutoResolved;

    /// <summary>
    /// The first call checks CanOffer once. After that it waits for a frame with Home mounted, no
    /// full-screen overlay and no launch card pending, and gives up after 20 s. The first clear
    /// frame resolves the offer even with no report waiting. Example: an overlay held open for 25 s
    /// means the report is left alone this visit.
    /// </summary>
    private void TickCrashOffer(double delta)
    {
        if (_crashOfferResolved)
            return;
        if (!_crashOfferChecked)
        {
            _crashOfferChecked = true;
            if (!CrashReport.CanOffer())
            {
                _crashOfferResolved = true;
                return;
            }
        }
        _crashOfferWaited += delta;
        if (_crashOfferWaited > QuiverAutoOpenWindowSec)
        {
            _crashOfferResolved = true;       // the player is busy elsewhere — leave the report alone
            return;
        }
        if (!IsInsideTree() || OverlayUp || LaunchCardsPending)
            return;
        _crashOfferResolved = true;
        string? report = CrashReport.PeekPending();
        if (report == null)
            return;
        // Marked before either path runs, so the same report isn't offered again even if the sheet
        // is dismissed.
        CrashReport.MarkOffered();
        if (UserSettings.Instance.AutoSendCrashReports)
        {
            AddChild(new CrashAutoSend { ReportText = report });
            return;
        }
        OpenCrashReport(report);
    }

    internal void OpenCrashReport(string reportText)
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        AddChild(new CrashReportSheet { ReportText = reportText });
    }

    /// <summary>
    /// Waits for the crash offer to resolve so the two never open together. When TryMarkAutoShown
    /// returns false, the tick stays unresolved and asks again on later frames until its own 20 s
    /// run out.
    /// </summary>
    private void TickQuiverAutoOpen(double delta)
    {
        if (_quiverAutoResolved || !_crashOfferResolved)
            return;
        _quiverAutoWaited += delta;
        if (_quiverAutoWaited > QuiverAutoOpenWindowSec)
        {
            _quiverAutoResolved = true;
            return;
        }
        if (!IsInsideTree() || OverlayUp || LaunchCardsPending)
            return;
        if (!DailyQuiverModal.TryMarkAutoShown(DailyQuiverModal.TodayGameDay()))
            return;
        _quiverAutoResolved = true;
        OpenDailyQuiver();
    }

    /// <summary>
    /// True when any visible direct child Control is anchored to the right and bottom edges,
    /// excluding the top bar and children already queued for deletion. The card row and level track
    /// are placed by position and size only, so their anchors stay at the defaults and they don't
    /// count.
    /// </summary>
    internal bool OverlayUp
    {
        get
        {
            for (int i = 0; i < GetChildCount(); i++)
            {
                if (GetChild(i) is Control { Visible: true } c && c.AnchorRight >= 1f && c.AnchorBottom >= 1f
                    && c != _topBar && !c.IsQueuedForDeletion())
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// A launch card is still to come while a weekly-reward read is outstanding, or while a saved
    /// Hardcore run that wasn't left has not yet been offered for resume this visit.
    /// </summary>
    private bool LaunchCardsPending
    {
        get
        {
            if (_weeklyRewardRead && !_weeklyRewardAnswered)
                return true;
            if (!_resumeOfferedThisVisit)
            {
                var saved = HardcoreRuns.Saved;
                if (saved != null && !saved.Left)
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Checked in order: offline gives "Online only"; unknown state shows the day-1 amount;
    /// unclaimed today shows the amount for the current cycle day; claimed shows the wait, for
    /// example 3,600,000 ms gives "Back in 1h 0m", or "Back soon" once the claim time has passed.
    /// </summary>
    private static string QuiverFooterLabel()
    {
        if (!DailyQuiverClient.IsOnline)
            return "Online only";
        if (!DailyQuiverClient.StateKnown)
            return $"Claim +{Core.DailyQuiver.CoinsForCycleDay(1, Progress.Instance.InGrind)}";
        if (!DailyQuiverClient.ClaimedToday)
            return $"Claim +{Core.DailyQuiver.CoinsForCycleDay(DailyQuiverClient.DayInCycle, Progress.Instance.InGrind)}";
        long remainingMs = DailyQuiverClient.NextClaimAtMs
            - System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return remainingMs > 0 ? "Back in " + DailyCountdown(System.TimeSpan.FromMilliseconds(remainingMs)) : "Back soon";
    }

    /// <summary>The notification dot means "you can claim right now": online,
    /// state known and not yet claimed today.</summary>
    private static bool QuiverShowDot()
        => DailyQuiverClient.IsOnline && DailyQuiverClient.StateKnown && !DailyQuiverClient.ClaimedToday;

    /// <summary>Refresh the Quiver card from the server when online; offline
    /// just repaints it.</summary>
    private void CheckDailyQuiver()
    {
        if (!DailyQuiverClient.IsOnline)
        {
            RefreshQuiverCard();
            return;
        }
        DailyQuiverClient.RefreshState(_ =>
        {
            if (GodotObject.IsInstanceValid(this))
                RefreshQuiverCard();
        });
    }

    /// <summary>Repaint the card. Called on mount (with cache) and
    /// after every state change pushed by DailyQuiverClient.</summary>
    private void RefreshQuiverCard()
    {
        string footer = QuiverFooterLabel();
        bool showDot = QuiverShowDot();
        if (footer == _quiverCard.FooterLabel && showDot == _quiverCard.ShowNotificationDot)
            return;                            // no-op fast path
        _quiverCard.FooterLabel = footer;
        _quiverCard.ShowNotificationDot = showDot;
        _quiverCard.Refresh();
    }

    /// <summary>Start building today's daily board in the background once the
    /// Daily Challenge is unlocked, so it is ready when the player taps.</summary>
    private static void PrepareDailyBoardIfUnlocked()
    {
        if (Progress.Instance.HighestClearedLevel + 1 >= 25)
            GameManager.Instance.PrepareDailyBoard(Core.GameDay.Today(System.DateTime.UtcNow));
    }

    /// <summary>
    /// Unsubscribes first so a later ready event can't start a second scene change. Clearing
    /// Preparing also stops _ExitTree from trying to unsubscribe again.
    /// </summary>
    private void OnDailyBoardReady()
    {
        GameManager.Instance.DailyBoardReady -= OnDailyBoardReady;
        _dailyCard.Preparing = false;
        StartDailyChallengeScene();
    }

    /// <summary>
    /// Changes scene directly, without EnterLevelScene's wordmark hide and crossfade.
    /// </summary>
    private void StartDailyChallengeScene()
    {
        GameManager.Instance.StartDailyChallenge(RunMode.Softcore);
        if (EnterLevelSceneForTest is { } enter)
        {
            enter();
            return;
        }
        GetTree().ChangeSceneToFile("res://src/Gameplay/LevelScene.tscn");
    }

    /// <summary>
    /// The row spans Home's width minus 24 px on each side, so a 720 px wide Home gives a 672 px
    /// row at y 142.
    /// </summary>
    private void PositionCardRow()
    {
        _cardScroll.Position = new Vector2(Margin, CardTop);
        _cardScroll.Size = new Vector2(Size.X - Margin * 2, 413f);
    }

    /// <summary>Left/right focus neighbors linked across the card row, each
    /// card pointing down to the Play button and the button pointing up to
    /// the first card.</summary>
    private void WireCardFocusNeighbors()
    {
        var hbox = (HBoxContainer)_cardScroll.GetChild(0).GetChild(0);
        var cards = new System.Collections.Generic.List<HomeModeCard>();
        foreach (var child in hbox.GetChildren())
            if (child is HomeModeCard mode)
                cards.Add(mode);
        for (int i = 0; i < cards.Count; i++)
        {
            if (i > 0)
                cards[i].FocusNeighborLeft = cards[i].GetPathTo(cards[i - 1]);
            if (i < cards.Count - 1)
                cards[i].FocusNeighborRight = cards[i].GetPathTo(cards[i + 1]);
            cards[i].FocusNeighborBottom = cards[i].GetPathTo(_ctaButton);
        }
        // The Play button points up to whichever card was shuffled first.
        if (cards.Count > 0)
            _ctaButton.FocusNeighborTop = _ctaButton.GetPathTo(cards[0]);
    }

    /// <summary>
    /// A 70 px strip centred on y 866, so its top sits at 831, spanning the same inset width as the
    /// card row.
    /// </summary>
    private void PositionLevelTrack()
    {
        const float height = 70f;
        _levelTrack.Position = new Vector2(Margin, TrackY - height / 2f);
        _levelTrack.Size = new Vector2(Size.X - Margin * 2, height);
    }

    /// <summary>
    /// The system back key is left to overlays and pending launch cards. On a bare Home it is
    /// consumed and a quit confirmation is shown; Stay frees the modal and Quit ends the app.
    /// </summary>
    public override void _UnhandledKeyInput(InputEvent @event)
    {
        if (!BackNav.IsSystemBack(@event) || OverlayUp || LaunchCardsPending) return;
        GetViewport().SetInputAsHandled();
        var quit = new ConfirmModal
        {
            Title = "Quit arrowVON?",
            Body = "See you next time.",
            CancelLabel = "Stay",
            ConfirmLabel = "Quit",
        };
        quit.CancelPressed += quit.QueueFree;
        quit.ConfirmPressed += () => GetTree().Quit();
        AddChild(quit);
    }

    private void OnSettingsPressed()
    {
        HapticFeedback.Selection();
        SettingsPanel.Toggle(this, true);
    }

    /// <summary>
    /// When ShopOpens returns false for the current tick count, the press does nothing, so a locked
    /// shop gives no haptic or sound here.
    /// </summary>
    private void OnCoinPillPressed()
    {
        if (!ArrowFlow.UI.LockedFeedback.ShopOpens(Time.GetTicksMsec()))
            return;
        HapticFeedback.Selection();
        AudioManager.Instance?.PlaySfx("ui_open");
        ArrowFlow.UI.ShopPanel.Toggle(this);
    }

    /// <summary>Holding a level node shows its best stars and the coins it
    /// earned.</summary>
    private void ShowCoinBreakdown(int levelId)
    {
        var p = Progress.Instance;
        int bestStars = p.BestStars.GetValueOrDefault(levelId);
        int reward = p.CoinsEarnedForLevel(levelId);
        ArrowFlow.UI.InfoToast.Show($"Level {levelId} — {bestStars}★, +{reward} coins");
    }

    internal void OnStartPressed() => GoToLevel(CurrentLevelId);

    /// <summary>
    /// True while a Hardcore start request is outstanding. It blocks a second start, the Daily
    /// Challenge and the resume offer, and both request callbacks clear it.
    /// </summary>
    private bool _startingHardcore;

    /// <summary>
    /// Checked in order: with Hardcore selected, an active run is resumed whatever level was
    /// tapped; an offline gate refuses; an empty heart bank opens the refill prompt, which retries
    /// this same level; then Hardcore asks the server before starting; otherwise the level starts
    /// casually in the selected mode.
    /// </summary>
    private void GoToLevel(int levelId)
    {
        if (UserSettings.Instance.SelectedRunMode == RunMode.Hardcore && ActiveRun is { } active)
        {
            AudioManager.Instance?.PlaySfx("ui_open");
            ResumeRun(active);
            return;
        }
        if (HardcoreGate.Blocks(UserSettings.Instance.SelectedRunMode))
        {
            HapticFeedback.Error();
            InfoToast.Show(HardcoreRefusedToast("Hardcore needs a connection"));
            return;
        }
        if (UserSettings.Instance.SelectedRunMode == RunMode.Hardcore && !GameManager.Instance.CanStartHardcore)
        {
            ShowHardcoreBankEmpty(() => GoToLevel(levelId));
            return;
        }
        AudioManager.Instance?.PlaySfx("ui_open");
        if (UserSettings.Instance.SelectedRunMode == RunMode.Hardcore)
        {
            if (_startingHardcore)
                return;
            // The flag is cleared before the liveness check in both callbacks, so a late answer
            // after Home has left still ends the in-flight state.
            _startingHardcore = OnlineRuns.TryBeginHardcore(levelId, (token, hearts) =>
            {
                _startingHardcore = false;
                if (!GodotObject.IsInstanceValid(this) || !IsInsideTree())
                    return;
                GameManager.Instance.StartHardcoreRun(levelId, false, token, hearts);
                EnterLevelScene();
            }, message =>
            {
                _startingHardcore = false;
                if (!GodotObject.IsInstanceValid(this) || !IsInsideTree())
                    return;
                HapticFeedback.Error();
                InfoToast.Show(HardcoreRefusedToast(message));
            }, false);
            // A false return means the request didn't go out, so the refusal toast shows at once
            // instead of waiting for a callback.
            if (!_startingHardcore)
            {
                HapticFeedback.Error();
                InfoToast.Show(HardcoreRefusedToast("Hardcore needs a connection"));
            }
            return;
        }
        GameManager.Instance.StartCasual(levelId, UserSettings.Instance.SelectedRunMode);
        EnterLevelScene();
    }

    /// <summary>Hide the wordmark on the way out and crossfade to the level.</summary>
    private static void EnterLevelScene()
    {
        SceneTransition.Instance.HideFixedWordmark();
        SceneTransition.Instance.TransitionTo("res://src/Gameplay/LevelScene.tscn");
    }

    /// <summary>Hardcore with an empty heart bank: offer a refill (free if a
    /// heart is banked, else bought with coins) or switching to Softcore;
    /// either way `start` runs afterwards.</summary>
    private void ShowHardcoreBankEmpty(System.Action start)
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        var overlay = new OutOfHeartsModal
        {
            HardcoreBankEmpty = true,
            SecondaryLabel = "Play Softcore",
            Mode = RunMode.Hardcore,
        };
        void Proceed()
        {
            if (!GodotObject.IsInstanceValid(overlay))
                return;
            overlay.QueueFree();
            SceneTransition.Instance.ShowFixedWordmark();
            start();
        }
        overlay.RefillPressed += () =>
        {
            if (Progress.Instance.BankDroplets > 0)
            {
                Proceed();
                return;
            }
            LevelScene.BuyBankHeart(() =>
            {
                InfoToast.Show("+1 heart · −25 coins");
                Proceed();
            });
        };
        OnlineEconomy.RefreshWallet();
        overlay.HomePressed += () =>
        {
            overlay.QueueFree();
            SceneTransition.Instance.ShowFixedWordmark();
            UserSettings.Instance.SetRunMode(RunMode.Softcore);
            start();
        };
        AddChild(overlay);
    }

    /// <summary>
    /// The hearts button is moved because HeartsRect starts after the coin pill, whose width
    /// follows the coin count. ApplyIntroModulate re-checks coin muting in case the shop just
    /// unlocked.
    /// </summary>
    private void OnProgressChanged()
    {
        _levelTrack.Rebuild();
        ArrowFlow.UI.AvatarFrames.AnnounceNewlyUnlocked();
        if (_heartsBtn != null)
        {
            _heartsBtn.Position = HeartsRect().Position;
            _heartsBtn.Size = HeartsRect().Size;
        }
        ApplyIntroModulate();
        QueueRedraw();
    }

    /// <summary>
    /// The streak bonus coins today's Daily Challenge would pay: 0 while the
    /// challenge is locked or already claimed today, otherwise the bonus for
    /// the streak day a clear would count.
    /// </summary>
    internal static int DailyStreakBonusToday()
    {
        Core.Progress p = Core.Progress.Instance;
        if (p.HighestClearedLevel + 1 < 25
            || p.DailyChallengeClaimedToday(Core.GameDay.Today(System.DateTime.UtcNow)))
            return 0;
        return Core.Rewards.StreakBonusCoins(p.StreakCountedToday ? p.StreakCurrent : p.StreakCurrent + 1);
    }

    /// <summary>
    /// Shared by run-mode and online-state changes; both only change what _Draw paints.
    /// </summary>
    private void OnRunModeChanged()
    {
        QueueRedraw();
    }

    /// <summary>
    /// Hold time in seconds before a press switches the run mode instead of starting a level.
    /// </summary>
    private const float CtaHoldSwitchSec = 1.5f;
    private bool _ctaHolding;
    private bool _ctaHoldCompleted;
    private double _ctaHoldElapsed;

    /// <summary>
    /// Each press starts a fresh hold measured from zero.
    /// </summary>
    private void OnCtaDown()
    {
        _ctaHolding = true;
        _ctaHoldCompleted = false;
        _ctaHoldElapsed = 0;
    }

    /// <summary>
    /// The completion flag is read before the reset: a hold that reached the switch point does not
    /// start a level, and any shorter press starts one on release.
    /// </summary>
    private void OnCtaUp()
    {
        bool completed = _ctaHoldCompleted;
        _ctaHolding = false;
        _ctaHoldCompleted = false;
        _ctaHoldElapsed = 0;
        QueueRedraw();
        if (!completed)
            OnStartPressed();
    }

    /// <summary>
    /// At 1.5 s the hold completes once and the mode flips. Switching to Hardcore while gated shows
    /// a toast and keeps the mode, but still counts as completed, so the release won't start a
    /// level either.
    /// </summary>
    private void OnCtaHoldTick(double delta)
    {
        if (_ctaHoldCompleted)
            return;
        _ctaHoldElapsed += delta;
        if (_ctaHoldElapsed >= CtaHoldSwitchSec)
        {
            _ctaHoldCompleted = true;
            AudioManager.Instance?.PlaySfx("ui_open");
            var toMode = UserSettings.Instance.SelectedRunMode == RunMode.Hardcore ? RunMode.Softcore : RunMode.Hardcore;
            if (toMode == RunMode.Hardcore && HardcoreGate.Blocks(RunMode.Hardcore))
            {
                MusicToast.Show("Hardcore needs a connection", "shield-lock");
                QueueRedraw();
                return;
            }
            UserSettings.Instance.SetRunMode(toMode);
            MusicToast.Show(toMode == RunMode.Hardcore ? "Hardcore selected" : "Softcore selected", "swords");
        }
        QueueRedraw();
    }

    /// <summary>
    /// The fill fraction of the hold bar: 0.75 s into a hold gives 0.5, and 0 once the hold has
    /// completed or the finger is up.
    /// </summary>
    private float CtaHoldAmount
        => _ctaHolding && !_ctaHoldCompleted
            ? Mathf.Clamp((float)(_ctaHoldElapsed / CtaHoldSwitchSec), 0f, 1f)
            : 0f;

    public override void _ExitTree()
    {
        Progress.Instance.Changed -= OnProgressChanged;
        LeagueProgress.Instance.Changed -= OnLeagueProgressChanged;
        UserSettings.Instance.RunModeChanged -= OnRunModeChanged;
        SafeArea.Changed -= QueueRedraw;
        NetworkService.Instance.OnlineStateChanged -= OnRunModeChanged;
        NetworkService.Instance.OnlineStateChanged -= OnlineRuns.RefreshStreak;
        NetworkService.Instance.OnlineStateChanged -= CheckWeeklyReward;
        NetworkService.Instance.OnlineStateChanged -= CheckNameReleased;
        NetworkService.Instance.OnlineStateChanged -= CheckHalving;
        NetworkService.Instance.OnlineStateChanged -= CheckDailyQuiver;
        OnlineEconomy.TicketsChanged -= RefreshArenaCard;
        ArrowFlow.UI.SeasonPassScreen.Changed -= RefreshSeasonCard;
        NetworkService.Instance.OnlineStateChanged -= CheckSeasonPass;
        DailyQuiverClient.StateChanged -= RefreshQuiverCard;
        OnlineRuns.QueueChanged -= QueueRedraw;
        OnlineEconomy.WalletRead -= OnWalletRead;
        Core.Progress.Instance.HeartRefilled -= OnHeartRefilled;
        if (WaitingForDailyBoard)   // never entered the level (back out mid-build): don't leave a dangling subscription
            GameManager.Instance.DailyBoardReady -= OnDailyBoardReady;
    }

    /// <summary>
    /// The toast names the next level to clear, not the tapped locked one.
    /// </summary>
    private void ShowLockedNudge(int lockedLevelId)
    {
        MusicToast.Show($"Clear Level {CurrentLevelId} first", "shield-lock");
    }

    /// <summary>
    /// A new theme on each call, with empty styleboxes for the normal, hover, pressed and focus
    /// states, so buttons using it only catch input and the look comes from _Draw.
    /// </summary>
    private static Theme InvisibleButtonTheme()
    {
        var theme = new Theme();
        var empty = new StyleBoxEmpty();
        theme.SetStylebox("normal",   "Button", empty);
        theme.SetStylebox("hover",    "Button", empty);
        theme.SetStylebox("pressed",  "Button", empty);
        theme.SetStylebox("focus",    "Button", empty);
        return theme;
    }

    /// <summary>
    /// Buttons are re-placed on every paint because their rects depend on the coin count and the
    /// safe-area offset. Painting order puts the background first, then the status row (hearts,
    /// then coins), the Play button and the founder chip on top.
    /// </summary>
    public override void _Draw()
    {
        float w = Size.X;
        // Keep the pill buttons on their drawn rects; the coin pill grows with the count.
        _coinPillBtn.Position = CoinPillRect().Position;
        _coinPillBtn.Size = CoinPillRect().Size;
        _coinIcon.Position = new Vector2(CoinPillRect().Position.X + PillIconX - 25f, PillRowCenterY - 25f);
        _heartsBtn.Position = HeartsRect().Position;
        _heartsBtn.Size = HeartsRect().Size;

        DrawRect(new Rect2(Vector2.Zero, Size), RouteStyle.Background);

        DrawStatusRow(_intro);

        DrawCta(w, _intro);
        DrawFounderChip(_intro);
    }

    private const float FounderChipGap = 24f;
    private const float FounderChipHitPadY = 8f;
    internal const string FounderChipPrefix = "Founder Badge · ";
    private Button _founderChipBtn = null!;
    /// <summary>
    /// −1 matches no real count, so the first read always builds the label; after that it is
    /// rebuilt only when the remaining count changes.
    /// </summary>
    private int _founderChipN = -1;
    private string _founderChipLabel = "";

    /// <summary>Chip below the Play button while founder badges remain for
    /// sale: shop unlocked, badge not owned, online. Null hides it.</summary>
    internal string? FounderChipText
    {
        // Hidden unless the shop is unlocked, the badge isn't owned, Home is online and the
        // remaining supply is known and positive. This runs on every paint, so the cached label
        // avoids rebuilding the string each frame.
        get
        {
            if (!Progress.Instance.ShopUnlocked || OnlineEconomy.FounderOwned || !OnlineEconomy.IsOnline
                || OnlineEconomy.FounderRemaining is not int remaining || remaining <= 0)
                return null;
            if (remaining != _founderChipN)
            {
                _founderChipN = remaining;
                _founderChipLabel = FounderChipPrefix + FounderBadgeRow.SupplyLabel(remaining);
            }
            return _founderChipLabel;
        }
    }

    internal Button FounderChipButton => _founderChipBtn;

    /// <summary>
    /// Text width plus 28 px of padding, centred across Home, 24 px below the Play button's bottom:
    /// 943 + 104 + 24 = 1071, with a height of 32.
    /// </summary>
    internal Rect2 FounderChipRect(string text)
    {
        float width = UiType.SemiBold.GetStringSize(text, HorizontalAlignment.Left, -1, UiType.Caption).X + 28f;
        return new Rect2((Size.X - width) / 2f, CtaTop + CtaHeight + FounderChipGap, width, 32f);
    }

    private void BuildFounderChip()
    {
        // Starts hidden; DrawFounderChip shows it and places it on every paint.
        _founderChipBtn = new Button { Name = "FounderChipBtn", Theme = InvisibleButtonTheme(), Visible = false };
        _founderChipBtn.Pressed += () => ArrowFlow.UI.ShopPanel.OpenAt(this, "founder", null);
        AddChild(_founderChipBtn);
    }

    /// <summary>
    /// The hit button is 8 px taller above and below the painted chip, 48 px in all, and is hidden
    /// whenever the chip text is null.
    /// </summary>
    private void DrawFounderChip(float alpha)
    {
        string? text = FounderChipText;
        _founderChipBtn.Visible = text != null;
        if (text == null)
            return;
        var rect = FounderChipRect(text);
        _founderChipBtn.Position = rect.Position - new Vector2(0f, FounderChipHitPadY);
        _founderChipBtn.Size = rect.Size + new Vector2(0f, FounderChipHitPadY * 2);
        ShopPills.DrawSubPillFill(this, rect, new Color(RouteStyle.PanelInset, alpha));
        ShopPills.DrawSubPillText(this, rect, text, new Color(RouteStyle.TitleWarm, alpha));
    }

    /// <summary>
    /// Only the status row moves with the safe area's top chrome; SafeArea.Changed repaints, and
    /// _Draw re-places the pill buttons.
    /// </summary>
    private static float PillRowCenterY => 69.5f + ArrowFlow.UI.SafeArea.TopChrome;
    private const float PillW = 116f, PillH = 58f, PillIconX = 30f, HeartsGap = 12f;
    /// <summary>
    /// Reference width for the coin field, so the pill stays one size for counts up to this many
    /// digits.
    /// </summary>
    private const string CoinFieldReference = "99999";
    private const float CoinPillH = 58f;
    private const float HeartsFadeSec = 0.25f;
    private const float IconLeftPad = 5f;

    /// <summary>Width fits the widest the count normally gets, so the pill
    /// doesn't reflow as coins grow; larger counts widen it.</summary>
    private static float CoinPillW
        => GetTextStartX() + Mathf.Max(
            UiType.SemiBold.GetStringSize(CoinFieldReference, HorizontalAlignment.Left, -1, UiType.Heading).X,
            UiType.SemiBold.GetStringSize(Progress.Instance.Coins.ToString(), HorizontalAlignment.Left, -1, UiType.Heading).X) + 5f;

    /// <summary>
    /// Fixed at x 24 and centred on the pill row.
    /// </summary>
    internal static Rect2 CoinPillRect()
        => new(24, PillRowCenterY - PillH / 2, CoinPillW, PillH);

    /// <summary>Left offset of the coin count inside the pill.</summary>
    private static float GetTextStartX()
    {
        const float textCenterX = 61f;
        const float startMarginX = 106f;
        float maxTextWidth = UiType.SemiBold.GetStringSize("0/3", HorizontalAlignment.Left, -1, UiType.Heading).X;
        return Mathf.Max(textCenterX, (textCenterX + startMarginX - maxTextWidth) / 2f);
    }

    /// <summary>
    /// Coins + hearts pills, with the pending-coins caption under the coin pill.
    /// </summary>
    private void DrawStatusRow(float alpha)
    {
        DrawHeartsGroup(alpha * _heartsAlpha);
        Rect2 coin = CoinPillRect();
        CanvasDrawing.DrawRoundedFlatRect(this, coin, CoinPillFill(CoinPillMuted, alpha), PillH / 2);
        string num = Progress.Instance.Coins.ToString();
        DrawString(UiType.SemiBold, new Vector2(coin.Position.X + GetTextStartX(), coin.Position.Y + PillH / 2 + UiType.Heading / 2.8f), num, HorizontalAlignment.Left, -1, UiType.Heading, new Color(RouteStyle.TitleWarm, alpha));
        string pendingCaption = PendingCoinsCaption(OnlineRuns.PendingCoins);
        if (pendingCaption.Length > 0)
        {
            // Centered under the coin pill, on the hearts caption's baseline.
            var captionWidth = UiType.Medium.GetStringSize(pendingCaption, HorizontalAlignment.Left, -1, UiType.Caption);
            DrawString(UiType.Medium, new Vector2(coin.GetCenter().X - captionWidth.X / 2f, CaptionBaselineY), pendingCaption, HorizontalAlignment.Left, -1, UiType.Caption, new Color(RouteStyle.DropletEmpty, alpha));
        }
    }

    /// <summary>
    /// 15 px below the pill bottom. The pending-coins and hearts captions share this baseline so
    /// they line up.
    /// </summary>
    private static float CaptionBaselineY => PillRowCenterY + PillH / 2 + 15f;

    internal static float HeartsCaptionBaselineY => CaptionBaselineY;

    /// <summary>
    /// Starts 12 px right of the coin pill's end and keeps a fixed 116 px width.
    /// </summary>
    internal static Rect2 HeartsRect() => new(CoinPillRect().End.X + HeartsGap, PillRowCenterY - PillH / 2, PillW, PillH);

    /// <summary>
    /// 56 px covers the 50 px heart icon plus the 6 px gap before the label, as DrawHeartsGroup
    /// draws them.
    /// </summary>
    internal static float HeartsClusterWidth(string label)
        => 56f + UiType.SemiBold.GetStringSize(label, HorizontalAlignment.Left, -1, UiType.Heading).X;

    /// <summary>
    /// Centres the icon and label in the pill, but never closer than 5 px to its left edge. A 40 px
    /// label gives a 96 px cluster and (116 − 96) / 2 = 10; a 70 px label gives 126, so 5 is used.
    /// </summary>
    internal static float HeartsClusterX(string label)
    {
        Rect2 rect = HeartsRect();
        return rect.Position.X + Mathf.Max(IconLeftPad, (PillW - HeartsClusterWidth(label)) / 2);
    }

    internal static float HeartsClusterCenterX(string label) => HeartsClusterX(label) + HeartsClusterWidth(label) / 2;

    /// <summary>
    /// The hearts group appears only while Hardcore is the selected mode.
    /// </summary>
    private static bool HeartsWanted => UserSettings.Instance.SelectedRunMode == RunMode.Hardcore;

    internal static string HeartsLabel(int hearts) => $"{hearts}/{3}";
    internal static string RunHeartsLabel(int hearts) => $"{hearts} held";

    internal string HeartsLabelText => HeartsGroupLabel(HeartsWanted ? ActiveRun : null);

    /// Refill countdown text; "~" marks it approximate while offline.
    internal static string HeartCountdownCaption(int? seconds, bool online)
        => seconds is int s ? (online ? "" : "~") + Core.Progress.FormatCountdown(s) : "";

    /// <summary>
    /// Caption under the hearts pill: the refill countdown while no run is
    /// active, blank otherwise.
    /// </summary>
    internal string HeartsCaptionText => ActiveRun == null
        ? HeartsCaption(Core.Progress.Instance.BankDroplets,
            Core.Progress.Instance.SecondsUntilNextHeart(System.DateTime.UtcNow), OnlineEconomy.IsOnline)
        : "";

    /// <summary>
    /// Only below two hearts: 0 or 1 shows the countdown, while 2 or 3 show nothing.
    /// </summary>
    internal static string HeartsCaption(int hearts, int? seconds, bool online)
        => hearts < 2 ? HeartCountdownCaption(seconds, online) : "";

    /// The pending-coins caption under the coin pill, e.g. "+50 pending".
    internal static string PendingCoinsCaption(int coins) => coins > 0 ? $"+{coins} pending" : "";

    /// <summary>
    /// With no run, the banked count out of 3; with a run, the hearts held in escrow.
    /// </summary>
    private static string HeartsGroupLabel(HardcoreRunSave? run)
        => run == null ? HeartsLabel(Core.Progress.Instance.BankDroplets) : RunHeartsLabel(run.EscrowHearts);

    private float _heartsAlpha;
    private Button _heartsBtn = null!;
    private double _heartsTick;
    private int? _lastCountdown;
    /// <summary>
    /// Tick-count stamp of the last wallet re-read from TickHearts, used to space those reads at
    /// least 5 s apart.
    /// </summary>
    private ulong _lastWalletRefreshMs;

    /// <summary>Alpha the hearts group draws at: fades in for Hardcore, out for Softcore.</summary>
    internal float HeartsAlpha => _heartsAlpha;
    internal Button HeartsButton => _heartsBtn;

    /// <summary>
    /// The alpha snaps to the current mode at build, so the group doesn't fade in on entry.
    /// _ExitTree removes the refill subscription added here.
    /// </summary>
    private void BuildHeartsGroup()
    {
        _heartsAlpha = HeartsWanted ? 1f : 0f;
        _heartsBtn = new Button { Name = "HeartsBtn", Position = HeartsRect().Position, Size = HeartsRect().Size, Theme = InvisibleButtonTheme(), Visible = HeartsWanted };
        _heartsBtn.Pressed += OnHeartsPressed;
        AddChild(_heartsBtn);
        Core.Progress.Instance.HeartRefilled += OnHeartRefilled;
    }

    /// <summary>
    /// During an active Hardcore run the press explains the run's hearts; otherwise it opens the
    /// shop focused on a heart refill.
    /// </summary>
    private void OnHeartsPressed()
    {
        HapticFeedback.Selection();
        AudioManager.Instance?.PlaySfx("ui_open");
        if (OnlineEconomy.ActiveHardcore is { } activeRun)
        {
            AddChild(ArrowFlow.UI.InfoModal.HeartsInRun(activeRun.Hearts));
            return;
        }
        ArrowFlow.UI.ShopPanel.Open(this, ArrowFlow.UI.ShopPanel.ShopFocus.HeartRefill);
    }

    /// <summary>
    /// The refill toast shows only on a mounted Home that is the current scene, after the intro,
    /// with Hardcore selected.
    /// </summary>
    private void OnHeartRefilled(int hearts)
    {
        if (!IsInsideTree() || !_introDone || !HeartsWanted || GetTree().CurrentScene != this)
            return;
        InfoToast.Show(HeartRefilledToast(hearts));
    }

    /// <summary>
    /// Only this exact offline message is swapped for the hint to hold Play for Softcore; server
    /// refusal messages pass through unchanged.
    /// </summary>
    internal static string HardcoreRefusedToast(string message)
        => message == "Hardcore needs a connection" ? "Offline — hold Play for Softcore" : message;

    internal static string HeartRefilledToast(int hearts) => $"A heart refilled ({hearts}/{3})";

    /// Fades the hearts group, rolls the daily cards and redraws the refill
    /// countdown when it changes.
    private void TickHearts(double delta)
    {
        float target = HeartsWanted ? 1f : 0f;
        if (!Mathf.IsEqualApprox(_heartsAlpha, target))
        {
            _heartsAlpha = Mathf.MoveToward(_heartsAlpha, target, (float)(delta / HeartsFadeSec));
            _heartsBtn.Visible = target > 0f;
            QueueRedraw();
        }
        // The rest of the tick runs at most every 0.25 s, not every frame.
        _heartsTick += delta;
        if (_heartsTick < 0.25)
            return;
        _heartsTick = 0;
        var utc = System.DateTime.UtcNow;
        RefreshDailyCard(utc);                 // rolls the card's day the instant UTC does
        RefreshQuiverCard();
        int? seconds = Core.Progress.Instance.SecondsUntilNextHeart(utc);
        // The paint is only requested when the countdown value changes and the hearts group is at
        // least partly visible.
        if (seconds != _lastCountdown)
        {
            _lastCountdown = seconds;
            if (_heartsAlpha > 0f)
                QueueRedraw();
        }
        // No countdown while below two hearts: re-read the wallet, at most
        // once every 5s, once it has synced and while online.
        if (seconds == null && Core.Progress.Instance.BankDroplets < 2
            && Core.Progress.Instance.WalletSyncedUtc != default && OnlineEconomy.IsOnline
            && Time.GetTicksMsec() - _lastWalletRefreshMs > 5000)
        {
            _lastWalletRefreshMs = Time.GetTicksMsec();
            OnlineEconomy.RefreshWallet();
        }
    }

    /// <summary>
    /// A wallet read can reveal a run to resume, so the offer is retried here as well as at the end
    /// of the intro.
    /// </summary>
    private void OnWalletRead()
    {
        QueueRedraw();
        TryOfferResume();
    }

    internal string CtaSubtitleText => CtaSubtitle(_ctaHolding && !_ctaHoldCompleted);

    /// <summary>
    /// Checked in order: an active hold shows the mode a full hold would switch to, then a
    /// resumable Hardcore run, then the offline gate, then the next level number.
    /// </summary>
    private string CtaSubtitle(bool holding)
    {
        bool hard = UserSettings.Instance.SelectedRunMode == RunMode.Hardcore;
        if (holding) return "Hold for " + (hard ? "Softcore" : "Hardcore");
        if (hard && ActiveRun != null) return ResumeRunSubtitle;
        if (HardcoreGate.Blocks(UserSettings.Instance.SelectedRunMode))
            return "Hardcore needs a connection";
        return $"Level {CurrentLevelId}";
    }

    private ResumeRunSheet? _activeResumeSheet;
    internal ResumeRunSheet? ResumeOverlay => _activeResumeSheet;
    private bool _resumeOfferedThisVisit;
    internal void ResetResumeOfferForTest() => _resumeOfferedThisVisit = false;
    internal void ClearResumeOverlayForTest() => _activeResumeSheet = null;
    internal const string ResumeRunSubtitle = "Resume run";

    /// <summary>
    /// Tokens of runs still waiting in the online queue; queued runs without a token are skipped.
    /// </summary>
    private static System.Collections.Generic.HashSet<string> QueuedTokens()
    {
        var tokens = new System.Collections.Generic.HashSet<string>();
        foreach (var run in OnlineRuns.Queue.Runs)
            if (run.RunToken is { } token)
                tokens.Add(token);
        return tokens;
    }

    /// <summary>
    /// Recomputed on every read, building the queued-token set and reading the clock each time; the
    /// draw paths call it each paint.
    /// </summary>
    internal static HardcoreRunSave? ActiveRun
        => HardcoreRuns.ResumeCandidate(
            HardcoreRuns.Saved, OnlineEconomy.ActiveHardcore,
            OnlineEconomy.WalletReadThisSession, QueuedTokens(), System.DateTime.UtcNow);

    private static void ResumeRun(HardcoreRunSave run)
    {
        HardcoreRuns.Adopt(run);
        GameManager.Instance.ResumeHardcore(run);
        EnterLevelScene();
    }

    /// <summary>
    /// Offered once per visit, after the intro, never during a Hardcore start or over an existing
    /// sheet. It waits until the wallet has been read this session, a test RPC is set, or the
    /// network is connecting or online; OnWalletRead calls it again later.
    /// </summary>
    internal void TryOfferResume()
    {
        if (_resumeOfferedThisVisit || !_introDone || _startingHardcore || _activeResumeSheet != null
            || !IsInsideTree())
            return;
        var network = NetworkService.Instance?.State;
        bool readThisSession = OnlineEconomy.WalletReadThisSession;
        if (!readThisSession && OnlineEconomy.RpcForTest == null && network is not (OnlineState.Connecting or OnlineState.Online))
            return;
        var candidate = ActiveRun;
        // No candidate: a saved run that wasn't left is cleared when the wallet was read this
        // session, or when its token isn't in the online queue. In either case nothing is offered.
        if (candidate == null)
        {
            var saved = HardcoreRuns.Saved;
            if (saved != null && !saved.Left
                && (readThisSession || !QueuedTokens().Contains(saved.RunToken)))
                HardcoreRuns.Clear(saved.RunToken);
            return;
        }
        _resumeOfferedThisVisit = true;
        // Daily runs are labelled by mode; level runs by their level number.
        string label = candidate.DailyDate != null ? "Daily Challenge" : $"Level {candidate.LevelId}";
        var sheet = new ResumeRunSheet(label,
            () => ResumeRun(candidate),
            () => HardcoreRuns.Leave(candidate.RunToken));
        _activeResumeSheet = sheet;          // a second call must never stack a twin sheet
        // Cleared only if this sheet is still the tracked one, so an older sheet's exit can't drop
        // a newer reference.
        sheet.TreeExiting += () =>
        {
            if (ReferenceEquals(_activeResumeSheet, sheet))
                _activeResumeSheet = null;
        };
        AddChild(sheet);
    }

    /// <summary>
    /// Nothing is drawn below 0.001 alpha. The pill background shows only on hover or press. A
    /// broken heart is drawn when the bank is empty and no run is active, and the caption is
    /// suppressed during a run.
    /// </summary>
    private void DrawHeartsGroup(float alpha)
    {
        if (alpha <= 0.001f)
            return;                          // nothing to draw while faded out
        Rect2 b = HeartsRect();
        if (_heartsBtn.IsHovered() || _heartsBtn.IsPressed())
            CanvasDrawing.DrawRoundedFlatRect(this, b, new Color(RouteStyle.PanelInset, alpha), PillH / 2);
        var run = HeartsWanted ? ActiveRun : null;
        string label = HeartsGroupLabel(run);
        float x = HeartsClusterX(label);
        Icons.Draw(this, Progress.Instance.BankDroplets > 0 || run != null ? "heart" : "heart-broken", new Vector2(x + 25f, PillRowCenterY), 50f, new Color(RouteStyle.TitleWarm, alpha));
        DrawString(UiType.SemiBold, new Vector2(x + 50f + 6f, PillRowCenterY + UiType.Heading / 2.8f), label, HorizontalAlignment.Left, -1, UiType.Heading, new Color(RouteStyle.TitleWarm, alpha));
        string caption = run != null ? "" : HeartsCaptionText;
        if (caption.Length > 0)
        {
            var font = UiType.Medium;
            var size = font.GetStringSize(caption, HorizontalAlignment.Left, -1, UiType.Caption);
            DrawString(font, new Vector2(HeartsClusterCenterX(label) - size.X / 2, CaptionBaselineY), caption, HorizontalAlignment.Left, -1, UiType.Caption, new Color(RouteStyle.TitleWarm, alpha));
        }
    }

    /// <summary>
    /// Fixed positions in Home's own pixels. The card row, level track, Play button and founder
    /// chip use these y values directly; only the status row shifts with the safe area.
    /// </summary>
    private const float Margin = 24f;
    private const float CardTop = 142f;
    private const float CardHeight = 381f;
    internal const float CardWidth = 275f;
    private const float CardGap = 40f;
    private const float TrackY = 866f;
    private const float CtaTop = 943f;
    private const float CtaHeight = 104f;
    private const float CtaMarginX = 75f;
    private const float CtaWidth = 570f;
    private const float CtaTextMidY = 52f;
    private const float CtaMaxTextScale = 1.25f;
    private const float CtaRadius = 20f;
    private const float CardCenterSpacerPx = 198.5f;

    /// <summary>Play button: run mode as the title, the subtitle below, and a
    /// fill bar while the hold-to-switch is in progress.</summary>
    private void DrawCta(float w, float alpha)
    {
        var rect = new Rect2((w - CtaWidth) / 2, CtaTop, CtaWidth, CtaHeight);

        CanvasDrawing.DrawRoundedFlatRect(this, rect, new Color(RouteStyle.AccentPurple, alpha), CtaRadius);

        string title = UserSettings.Instance.SelectedRunMode == RunMode.Hardcore ? "Hardcore" : "Softcore";
        bool holdingCta = _ctaHolding && !_ctaHoldCompleted;
        string subtitle = CtaSubtitle(holdingCta);
        float scale = UiType.ScaleCapped(CtaMaxTextScale);
        int titleSize = Mathf.RoundToInt(40f * scale);
        int subtitleSize = Mathf.RoundToInt(26f * scale);
        var titleFont = UiType.Bold;
        var subFont = UiType.Medium;
        var titleSz = titleFont.GetStringSize(title, HorizontalAlignment.Center, -1, titleSize);
        var subSz = subFont.GetStringSize(subtitle, HorizontalAlignment.Center, -1, subtitleSize);
        float cx = rect.Position.X + rect.Size.X / 2;
        float titleBaselineOffset = -8f * scale;
        float subBaselineOffset = ((holdingCta ? 70f : 82f) - CtaTextMidY) * scale;
        DrawString(titleFont,
            new Vector2(cx - titleSz.X / 2, rect.Position.Y + CtaTextMidY + titleBaselineOffset),
            title, HorizontalAlignment.Left, -1, titleSize, new Color(RouteStyle.CtaTitle, alpha));
        DrawString(subFont,
            new Vector2(cx - subSz.X / 2, rect.Position.Y + CtaTextMidY + subBaselineOffset),
            subtitle, HorizontalAlignment.Left, -1, subtitleSize, new Color(RouteStyle.CtaSubtitle, alpha));
        float fill = CtaHoldAmount;
        if (fill > 0f)
        {
            var fillTrack = new Rect2(rect.Position.X + 12f, rect.End.Y - 12f - 6, (rect.Size.X - 12f * 2) * fill, 6);
            CanvasDrawing.DrawRoundedFlatRect(this, fillTrack, new Color(RouteStyle.CtaTitle, alpha), 3f);
        }
    }
}
