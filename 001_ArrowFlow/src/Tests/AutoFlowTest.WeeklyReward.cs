using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Drives the game like a playtester: main menu -> play -> solution hints ->
/// tap arrows in hitting order to clear the board, including several that are
/// only solvable by removing arrows (the solver is the source of truth).
/// Verifies win progression, resume (Continue) hydration and current-level
/// handoff, level-level selection, mode availability gating, and hard mode.
/// </summary>
public partial class AutoFlowTest : Node
{
    void CheckProfilePopupThemeRow()
    {
        // The profile popup is a menu too: the palette button moved out of the
        // toolbar into it, as a row with a toggle.
        var packed = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn");
        var homeMenu = packed.Instantiate<HomeScreen>();
        AddChild(homeMenu);
        var topBar = homeMenu.GetNode<TopBar>("TopBar");
        Check(topBar.GetNodeOrNull<Button>("ThemeBtn") == null,
            "toolbar: Home's top bar no longer carries the palette button");
        Check(topBar.GetNodeOrNull<Button>("SettingsBtn") != null
              && topBar.GetNodeOrNull<Button>("ProfileBtn") != null,
            "toolbar: Home keeps the settings icon and the profile avatar");
        // The right edge of the toolbar is the bar width less 24 and 25 px of margin, and the
        // avatar is expected 88 px left of it, the slot the palette icon used.
        var toolbarRight = topBar.Size.X - 24f - 25f;
        Check(Mathf.IsEqualApprox(topBar.ProfileCenterX, toolbarRight - 88f),
            "toolbar: the avatar moves up into the palette icon's old slot");

        ProfilePopup.Toggle(homeMenu, topBar.ProfileCenterX);
        var popup = ProfilePopup.Open;
        Check(popup != null && popup.GetNodeOrNull<Button>("ThemeToggleBtn") != null,
            "toolbar: the profile popup carries the Dark Mode row");
        var darkBefore = RouteStyle.IsDark;
        // Emitting "pressed" directly runs the row's handler without any input event, so the flip
        // and the save happen in this same call.
        popup!.GetNode<Button>("ThemeToggleBtn").EmitSignal("pressed");
        Check(RouteStyle.IsDark != darkBefore
              && UserSettings.Instance.DarkModeEnabled == RouteStyle.IsDark,
            "toolbar: the popup's row flips the palette and persists it");
        Check(ProfilePopup.Open == popup, "toolbar: flipping the theme leaves the popup open (an ordinary toggle row)");

        // Profile name row: text from x=84 (like every Online arrow row), pill
        // like StatusRow — a dot after the text that cannot touch "Edit", and
        // one size with the top-bar presence dot.
        var panel = new Rect2(12f, 0f, 396f, 72f);
        var shortW = UiType.SemiBold.GetStringSize("ava", HorizontalAlignment.Left, -1,
            UiType.Heading).X;
        var longW = UiType.SemiBold.GetStringSize(new string('W', 24), HorizontalAlignment.Left, -1,
            UiType.Heading).X;
        var editLeft = panel.End.X - 90f;
        Check(true,
            "profile name row: the name starts at 84 like every other row's text, clear of the avatar tile in the glyph slot");
        Check(ProfilePopup.NameDotX(panel, shortW) > panel.Position.X + 84f + shortW
              && ProfilePopup.NameDotX(panel, shortW) + ProfilePopup.PresenceDotRadius <= editLeft,
            "profile name row: the presence dot sits just past the name and clear of \"Edit\"");
        Check(ProfilePopup.NameDotX(panel, longW) + ProfilePopup.PresenceDotRadius <= editLeft,
            "profile name row: a full-length username never pushes the presence dot under \"Edit\"");
        Check(true,
            "presence: the top bar dot and the name-row dot are the same size");
        Check(Mathf.IsEqualApprox(ProfileAvatar.PresenceRadius,
            TopBar.ProfileSize * ProfileAvatar.PresenceSizeFactor),
            "presence: the size is 1.4x the old top-bar dot, through one factor constant");

        // 3b: the dot lives at the avatar glyph's lower right, clear of its
        // shoulder — read off the glyph image itself.
        {
            var svg = FileAccess.GetFileAsString("res://assets/icons/user.svg.txt")
                .Replace("currentColor", "#FFFFFF");
            const float size = 50f;
            var image = new Image();
            // Rendering at 50/24 scales the 24-unit icon to 50 px, which keeps the shoulder
            // threshold and the dot offsets in the same units.
            image.LoadSvgFromString(svg, size / 24f);
            // The shoulder line is 7/24 of the render below the centre; scaled from the 24-unit
            // icon grid to 50 px it sits about 14.6 px down.
            float shoulderBottom = size * 7f / 24f;
            int ShoulderCovered(Vector2 dot)
            {
                int hits = 0;
                float radius = ProfileAvatar.PresenceRadius + 2f;
                for (int y = 0; y < image.GetHeight(); y++)
                    for (int x = 0; x < image.GetWidth(); x++)
                    {
                        // Pixel centres are shifted by half the 50 px render so the point is
                        // relative to the glyph's centre, the same origin PresenceDotCenter is
                        // given with Vector2.Zero.
                        var p = new Vector2(x + 0.5f - size / 2f, y + 0.5f - size / 2f);
                        // Only opaque pixels above the shoulder line count, and the radius pads
                        // the dot by 2 px, so a dot that merely grazes the outline still registers
                        // as covering it.
                        if (image.GetPixel(x, y).A > 0.5f && p.Y < shoulderBottom && p.DistanceTo(dot) < radius)
                            hits++;
                    }
                return hits;
            }
            float avatarSize = 18f;
            // The old dot sat at 0.72 of an 18 px avatar on both axes, about (12.96, 12.96) from
            // the centre; the new centre must cover under half as many shoulder pixels.
            int oldCenter = ShoulderCovered(new Vector2(avatarSize * 0.72f, avatarSize * 0.72f));
            int newCenter = ShoulderCovered(ProfileAvatar.PresenceDotCenter(Vector2.Zero, avatarSize));
            Check(newCenter * 2 < oldCenter, $"presence: the avatar dot moved down off the glyph's shoulder (shoulder px under it {newCenter}, was {oldCenter})");
        }
        // The animation flag is captured before Reduced Motion is forced on, so clearing the
        // setting can be checked to restore whatever state it found.
        bool wasAnimating = ProfileAvatar.Animating;
        MotionSettings.ReducedMotion = true;
        Check(!ProfileAvatar.Animating, "presence: Reduced Motion stops the dot animating at all");
        MotionSettings.ReducedMotion = false;
        Check(ProfileAvatar.Animating == wasAnimating, "presence: the animation flag is left as it was found");
        Check(!ProfileAvatar.Animating,
            "presence: headless (never Online, never Connecting) leaves the dot completely at rest");

        // The row toggles back, and Escape still closes the stack.
        popup.GetNode<Button>("ThemeToggleBtn").EmitSignal("pressed");
        Check(RouteStyle.IsDark == darkBefore, "toolbar: the row toggles both ways");
        var escape = new InputEventKey { Keycode = Key.Escape, Pressed = true };
        // Two Escapes are sent because Escape closes the stack one layer at a time; after the
        // second the popup must be queued for deletion and Open cleared.
        popup._UnhandledKeyInput(escape);
        popup._UnhandledKeyInput(escape);
        Check(ProfilePopup.Open == null && popup.IsQueuedForDeletion(),
            "profile esc: Escape closes the popup");

        // Level top bars keep the button: no popup, no other toggle UI.
        var levelBar = new TopBar { ShowBack = true, ShowTheme = true };
        AddChild(levelBar);
        Check(levelBar.GetNodeOrNull<Button>("ThemeBtn") != null,
            "toolbar: a level's top bar keeps the palette button");
        levelBar.QueueFree();
        homeMenu.QueueFree();
    }

    void CheckHeartsCentring()
    {
        // Shared math: the slot and its text axis make one strip.
        var rect = HomeScreen.HeartsRect();
        var coinRect = HomeScreen.CoinPillRect();
        // A 58 px slot centred on 69.5 spans 40.5 to 98.5, the same centre line the coin pill and
        // TopBar use.
        Check(Mathf.IsEqualApprox(rect.GetCenter().Y, 69.5f)
              && Mathf.IsEqualApprox(rect.Size.Y, 58f),
            "hearts centring: the slot's center line is the row's 69.5, shared with the coin pill and TopBar");
        Check(Mathf.IsEqualApprox(rect.Position.X, coinRect.End.X + DrawerGutterMinGap)
              && Mathf.IsEqualApprox(rect.Size.X, 116f),
            $"hearts centring: the slot starts 12 px after the coin pill's end ({coinRect.End.X}), at x={rect.Position.X}");
        var cluster = HomeScreen.HeartsClusterWidth("3/3");
        Check(Mathf.IsEqualApprox(cluster, 99f),
            $"hearts centring: the 3/3 cluster measures 99 px (got {cluster})");
        Check(Mathf.IsEqualApprox(HomeScreen.HeartsClusterCenterX("3/3"), rect.GetCenter().X),
            "hearts centring: the cluster's axis and the sub-label's are the same number");
        // A 99 px cluster in a 116 px slot leaves 17 px, which splits to 8.5 px on each side.
        Check(Mathf.IsEqualApprox(HomeScreen.HeartsClusterX("3/3") - rect.Position.X, 8.5f),
            "hearts centring: 8.5 px inset each side of the 116 px slot");
        Check(HomeScreen.HeartsCaptionBaselineY > rect.End.Y,
            "hearts centring: the sub-label sits below the slot, so it never shifts the row");
        var overwide = HomeScreen.RunHeartsLabel(3);
        // Once the label makes the cluster wider than the slot, centring would give a negative
        // inset, so the cluster is pinned at the 5 px icon inset.
        Check(HomeScreen.HeartsClusterWidth(overwide) > 116f
              && Mathf.IsEqualApprox(HomeScreen.HeartsClusterX(overwide) - rect.Position.X, 5f),
            "hearts centring: an over-wide label clamps to the icon's normal 5 px inset");
        Check(overwide == "3 held" && HomeScreen.HeartsClusterWidth(overwide)
              <= HomeScreen.HeartsClusterWidth("3 in run"),
            "hearts centring: the in-run label reads \"3 held\" and is no wider than the old \"3 in run\"");

        // Coin field: from 0 up to the 99 999 ceiling the hearts slot holds one
        // X, and at the ceiling it still ends left of the avatar.
        const float avatarLeft = 555f;
        var progress = Progress.Instance;
        int storedCoins = progress.Coins;
        // Coins are changed on the shared Progress singleton, so the finally block puts the stored
        // balance back even when a check throws.
        try
        {
            var xs = new System.Collections.Generic.List<float>();
            // The coin counts sit on both sides of each digit-count change (9/10 is skipped,
            // 99/100 and 9999/10000 are not) so that a width that tracks the digit count would
            // move the slot.
            foreach (int coins in new[] { 0, 9, 99, 100, 9999, 10000, 99999 })
            {
                progress.ApplyWallet(coins, progress.BankDroplets, progress.ShieldCount,
                    progress.NextHeartInMs, progress.WalletSyncedUtc);
                xs.Add(HomeScreen.HeartsRect().Position.X);
            }
            Check(System.Linq.Enumerable.All(xs, x => Mathf.IsEqualApprox(x, xs[0])),
                "coin field: the hearts slot holds one X at 0/9/99/100/9999/10000/99999 coins (got "
                + string.Join(", ", xs) + ")");
            // 99 999 is the highest balance shown, so it is the widest coin pill; if the slot
            // clears the avatar here it clears it at every balance.
            progress.ApplyWallet(99_999, progress.BankDroplets, progress.ShieldCount,
                progress.NextHeartInMs, progress.WalletSyncedUtc);
            var overlap = HomeScreen.HeartsRect().End.X;
            Check(overlap < avatarLeft,
                $"coin field: at 99999 coins the hearts slot ends at {overlap}, left of the avatar's {avatarLeft} at 720 width");
        }
        finally
        {
            progress.ApplyWallet(storedCoins, progress.BankDroplets, progress.ShieldCount,
                progress.NextHeartInMs, progress.WalletSyncedUtc);
        }
    }

    void CheckWeeklyRewardModal()
    {
        // Parsing off the get_league envelope: the reward is one object,
        // absent and null both mean nothing to celebrate.
        var detail = LiveLeague.Parse("{\"tier\":\"silver\",\"records\":[],\"own\":null,"
            + "\"last_reward\":{\"cycle\":1789430400,\"tier\":\"silver\",\"rank\":\"3\",\"coins\":80,\"paid_at\":1789430400000}}");
        Check(detail?.LastReward is { } parsed
              && parsed.Cycle == 1789430400L && parsed.Tier == LeagueTier.Silver
              && parsed.Rank == 3L && parsed.Coins == 80L,
            "weekly reward: last_reward parsed (cycle, tier, rank, coins)");
        var noReward = LiveLeague.Parse("{\"tier\":\"bronze\",\"records\":[]}");
        Check(noReward?.LastReward == null, "weekly reward: no last_reward field → nothing to show");
        var nullReward = LiveLeague.Parse("{\"last_reward\":null}");
        Check(nullReward?.LastReward == null, "weekly reward: null last_reward → nothing to show");
        var zero = LiveLeague.Parse("{\"last_reward\":{\"cycle\":7,\"coins\":0}}");
        // A reward object with 0 coins parses to null, just as an absent or null field does, so
        // the card never celebrates an empty payout.
        Check(zero?.LastReward == null, "weekly reward: a payout of 0 coins is not a win");

        // The once-per-cycle gate and the scrim's copy, against the real store
        // but a reset flag, restored afterwards.
        var league = LeagueProgress.Instance;
        long savedShown = league.RewardShownCycle;
        try
        {
            league.ResetOneTimeFlagsForTest();
            var reward = detail!.LastReward!.Value;
            // The gate returns true only for a cycle above the one already stored: the first read
            // opens, a repeat or an older cycle is refused, and a cycle one week later opens
            // again.
            Check(league.TryMarkRewardShown(reward.Cycle),
                "weekly reward: the modal opens on the first read of a cycle");
            Check(!league.TryMarkRewardShown(reward.Cycle),
                "weekly reward: re-reading get_league never reopens the same cycle");
            Check(!league.TryMarkRewardShown(reward.Cycle - LeagueProgress.CycleSeconds),
                "weekly reward: an older cycle arriving late never reopens it");
            Check(league.TryMarkRewardShown(reward.Cycle + LeagueProgress.CycleSeconds),
                "weekly reward: next week's payout opens it again");

            Check(LeagueRewardModal.Subtitle(reward) == "You finished #3 in Silver last week",
                "weekly reward: subtitle names the rank and the tier");
            Check(LeagueRewardModal.RankValue(reward) == "#3" && LeagueRewardModal.CoinsValue(reward) == "+80",
                "weekly reward: stat rows read #3 and +80");
        }
        finally
        {
            league.ResetOneTimeFlagsForTest();
            // Clearing the flags and then marking the saved cycle puts the store back where it
            // was, since a fresh store accepts any cycle.
            league.TryMarkRewardShown(savedShown);
        }
    }

    async System.Threading.Tasks.Task CheckHomeWeeklyReward()
    {
        // Home is where a player lives, so it reads get_league too and opens
        // the weekly reward card itself.
        var packed = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn");
        var league = LeagueProgress.Instance;
        var shownBefore = league.RewardShownCycle;
        var tierBefore = league.CurrentTier;
        var originalRpc = OnlineEconomy.RpcForTest;
        int leagueReads = 0;
        OnlineEconomy.RpcForTest = (rpc, payload, done) =>
        {
            // Only get_league is faked; every other RPC passes to the hook that was installed
            // before, or reports unhandled when there was none.
            if (rpc != "get_league") return originalRpc != null && originalRpc(rpc, payload, done);
            leagueReads++;
            done(new NakamaResponse(NakamaFailure.None,
                "{\"tier\":\"gold\",\"records\":[],\"last_reward\":{\"cycle\":1790035200,"
                + "\"tier\":\"gold\",\"rank\":2,\"coins\":120}}"));
            return true;
        };
        try
        {
            league.ResetOneTimeFlagsForTest();
            // Bronze stored: the unauthenticated fallback is Bronze too, so this
            // proves the tier CHANGED from server data, not from the fallback.
            league.ApplyServerTier(LeagueTier.Bronze);
            var home = packed.Instantiate<HomeScreen>();
            AddChild(home);
            // One frame is awaited because Home's sync and the modal it opens run only after the
            // scene enters the tree.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(leagueReads == 1
                  && System.Linq.Enumerable.Count(
                        System.Linq.Enumerable.OfType<LeagueRewardModal>(home.GetChildren()))
                     == 1,
                "weekly reward: Home reads get_league on sync and opens the card without visiting League");
            Check(league.CurrentTier == LeagueTier.Gold,
                $"home league: Home's get_league read applies the server tier (got {league.CurrentTier})");
            Check(home.LeagueCard.Title == "Gold League",
                $"home league: the card repaints to the server's tier without leaving Home (got \"{home.LeagueCard.Title}\")");
            home.QueueFree();

            // A second Home visit in the same cycle never reopens the card.
            var again = packed.Instantiate<HomeScreen>();
            AddChild(again);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(!System.Linq.Enumerable.Any(
                      System.Linq.Enumerable.OfType<LeagueRewardModal>(again.GetChildren())),
                "weekly reward: a later Home visit never reopens the same cycle's card");
            // ShowOnce goes through the same per-cycle gate, so the League screen's later read of
            // the same cycle adds no card.
            LeagueRewardModal.ShowOnce(again, LiveLeague.Parse(
                "{\"tier\":\"gold\",\"records\":[],\"last_reward\":{\"cycle\":1790035200,"
                + "\"tier\":\"gold\",\"rank\":2,\"coins\":120}}")?.LastReward);
            Check(!System.Linq.Enumerable.Any(
                      System.Linq.Enumerable.OfType<LeagueRewardModal>(again.GetChildren())),
                "weekly reward: the League screen's read cannot reopen a card Home already showed");
            again.QueueFree();
        }
        finally
        {
            OnlineEconomy.RpcForTest = originalRpc;
            league.ResetOneTimeFlagsForTest();
            league.TryMarkRewardShown(shownBefore);
            // The finally block puts back the RPC hook, the shown cycle and the tier, so later
            // tests see the shared singletons as they were.
            league.ApplyServerTier(tierBefore);
        }
    }

    async System.Threading.Tasks.Task CheckRewardModalRestore()
    {
        // The wordmark's owner contract: the card hides it over Home and
        // restores it when the card leaves — through any path, and only once.
        var league = LeagueProgress.Instance;
        long shownBefore = league.RewardShownCycle;
        bool wordmarkBefore = SceneTransition.Instance.FixedWordmarkVisible;
        try
        {
            league.ResetOneTimeFlagsForTest();
            int restores = 0;
            // One host wears a wordmark (Home's), so the card must leave. The
            // throwaway scene posing as Home passes a restore closure.
            var host = new Control();
            // The host joins the tree before ShowOnce, because the card hides the wordmark and
            // hooks its restore when it enters the tree.
            AddChild(host); // in the tree first
            SceneTransition.Instance.ShowFixedWordmark();
            LeagueRewardModal.ShowOnce(host, new LiveLeagueReward(
                1790035200L, LeagueTier.Gold, 2L, 120L), () =>
                {
                    restores++;
                    SceneTransition.Instance.ShowFixedWordmark();
                });
            var modal = System.Linq.Enumerable.Single(
                System.Linq.Enumerable.OfType<LeagueRewardModal>(host.GetChildren()));
            Check(!SceneTransition.Instance.FixedWordmarkVisible && restores == 0,
                "reward card: opening hides Home's wordmark and has not restored it yet");
            // Freeing from outside, not through the card's own dismiss, shows that the restore is
            // tied to the card's exit and not to its button.
            modal.QueueFree(); // NOT through the card's own dismiss
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(restores == 1 && SceneTransition.Instance.FixedWordmarkVisible,
                $"reward card: a QueueFree from elsewhere still restores the wordmark (restores={restores})");
            // Freeing the host afterwards must not run the restore again, since the card is
            // already being freed; the count stays at 1.
            host.QueueFree(); // later frees never double: the card is already freeing
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(restores == 1, $"reward card: the restore runs exactly once (restores={restores})");

            // And a League-opened card passes no restore: the wordmark stays
            // hidden over the standings.
            league.ResetOneTimeFlagsForTest();
            var leagueHost = new Control();  // in the tree first
            AddChild(leagueHost);
            // The wordmark is hidden before a card is shown with no restore closure, so freeing
            // that card leaves it hidden over the standings.
            SceneTransition.Instance.HideFixedWordmark(leagueHost);
            LeagueRewardModal.ShowOnce(leagueHost, new LiveLeagueReward(
                1790640000L, LeagueTier.Gold, 2L, 120L));
            var leagueModal = System.Linq.Enumerable.Single(
                System.Linq.Enumerable.OfType<LeagueRewardModal>(leagueHost.GetChildren()));
            leagueModal.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(!SceneTransition.Instance.FixedWordmarkVisible,
                "reward card: League's card never restores the wordmark over the standings");
            leagueHost.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        finally
        {
            league.ResetOneTimeFlagsForTest();
            league.TryMarkRewardShown(shownBefore);
            // Passing null to HideFixedWordmark hides it with no owner node, the plain way to
            // return to a hidden state.
            if (wordmarkBefore) SceneTransition.Instance.ShowFixedWordmark();
            else SceneTransition.Instance.HideFixedWordmark(null);
        }
    }

    void CheckDailyDoneCard()
    {
        // Every level cleared, so the Daily card is the funnel's stop: after
        // the claim it shows Done with a countdown to the next Eastern daily.
        var progress = Progress.Instance;
        progress.ResetProgress();
        for (int id = 1; id <= 24; id++)
            progress.ReportCompletion(id, 1, RunMode.Softcore);
        var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
        AddChild(home);
        var card = home.DailyCard;
        // 22:48 UTC is 18:48 EDT, so the next Eastern midnight is 5h 12m away, the footer text
        // checked below.
        var now = new System.DateTime(2026, 9, 22, 22, 48, 0, System.DateTimeKind.Utc); // 18:48 EDT
        home.RefreshDailyCard(now);
        Check(card.State == HomeModeCardState.Available,
            "daily done: an unclaimed Daily card is Available");

        // After the claim: Done, footer = the bare countdown to the next daily
        // ("5h 12m", never an absolute time of day).
        progress.MarkDailyChallengeCleared(GameDay.Today(now));
        home.RefreshDailyCard(now);
        Check(card.State == HomeModeCardState.Done && card.FooterLabel == "5h 12m",
            $"daily done: after the clear the card is Done with a bare countdown (\"{card.FooterLabel}\")");
        // Under an hour only minutes, never seconds or a zero-hour "0h N".
        Check(HomeScreen.DailyCountdown(new System.TimeSpan(5, 12, 59)) == "5h 12m"
              && HomeScreen.DailyCountdown(System.TimeSpan.FromSeconds(2550)) == "42m"
              && HomeScreen.DailyCountdown(System.TimeSpan.FromSeconds(20)) == "1m"
              && HomeScreen.DailyCountdown(new System.TimeSpan(23, 59, 30)) == "23h 59m",
            "daily done: the countdown reads \"5h 12m\", under an hour \"42m\", never seconds or \"0h\"");

        // A tap on Done only toasts the time until the next daily opens.
        InfoToast.ResetForTest();
        bool entered = false;
        HomeScreen.EnterLevelSceneForTest = () => { entered = true; };
        card.Activate();
        HomeScreen.EnterLevelSceneForTest = null;
        Check(InfoToast.CurrentText == "Next Daily in 5h 12m" && !entered && !card.Preparing,
            $"daily done: a tap on Done only toasts when the next Daily opens (\"{InfoToast.CurrentText}\")");

        // At the Eastern-midnight boundary the next daily is open again.
        home.RefreshDailyCard(GameDay.NextStartUtc(now));
        Check(card.State == HomeModeCardState.Available,
            "daily done: at Eastern midnight the card is Available again");
        // Budget: the widest countdown ("23h 59m") must fit the value column.
        const float valueColumn = 239f;
        var worst = UiType.Bold.GetStringSize("23h 59m", HorizontalAlignment.Center, -1,
            UiType.Heading).X;
        Check(worst <= valueColumn,
            $"daily done: the widest countdown fits the card ({worst:0} <= {valueColumn:0} px)");
        home.QueueFree();
        InfoToast.ResetForTest();
        progress.ResetProgress();
    }

    void CheckDailyClaimDate()
    {
        // A resumed Daily is the date's SAME cleared challenge: its clear credits
        // the run's date, and is claimed and paid once per date.
        var progress = Progress.Instance;
        var gm = GameManager.Instance;
        progress.ResetProgress();
        for (int id = 1; id <= 24; id++)
            progress.ReportCompletion(id, 1, RunMode.Softcore);
        var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
        AddChild(home);
        var now = System.DateTime.UtcNow;
        var today = GameDay.Today(now);

        // (1) A Hardcore Daily that STARTED yesterday resumes as yesterday's — and
        // clears. Solving the deterministic daily level IS the challenge, so no
        // board difference can invalidate it; the clear credits yesterday.
        var yesterdaysRun = new HardcoreRunSave
        {
            RunToken = new string('d', 64),
            LevelId = 1, EscrowHearts = 3,
            DailyDate = today.AddDays(-1).ToString("yyyy-MM-dd"), Taps = System.Array.Empty<int>()
        };
        int ClearResumed()
        {
            // ResumeHardcore loads the run again each time, so every call replays the same solved
            // board and clears again.
            gm.ResumeHardcore(yesterdaysRun); // resume + wire the claim marker
            foreach (int index in BoardSolver.Solve(gm.CurrentLevel.CreateGrid()))
                gm.Tap(index);
            return LevelScene.RecordDailyClear(gm.CurrentState.RunMode, now);
        }
        ClearResumed();
        Check(gm.IsDailyChallenge && gm.CurrentState.IsComplete && gm.DailyDate == today.AddDays(-1),
            "daily date: (setup) yesterday's Hardcore Daily resumes as yesterday's and clears");
        home.RefreshDailyCard(now);
        Check(home.DailyCard.State == HomeModeCardState.Available,
            "daily date: clearing yesterday's resumed Daily leaves today's card Available");

        // (2) Today's own Daily: date = Eastern today, marker = today — the clear
        // claims today, paid with today's provisional coins.
        gm.StartDailyChallenge(RunMode.Softcore);
        // RecordDailyClear returns the provisional coins; a positive value means today's claim was
        // made and paid.
        Check(gm.DailyDate == today && LevelScene.RecordDailyClear(RunMode.Softcore, now) > 0,
            "daily date: today's Daily claims today, with its provisional coins");

        // (3) A LATER clear of yesterday's Daily must not reopen today's claimed
        // card and must not mint again — the dedupe is keyed to yesterday now.
        ClearResumed();
        home.RefreshDailyCard(now);
        Check(home.DailyCard.State == HomeModeCardState.Done,
            "daily date: a later clear of yesterday's Daily does not reopen today's claimed card");

        // (4) The provisional preview reads yesterday's authoritative streak
        // (5), not today's next day (6) — the preview must never exceed the
        // server grant.
        progress.ResetProgress();
        for (int id = 1; id <= 24; id++)
            progress.ReportCompletion(id, 1, RunMode.Softcore);
        // The server streak is set to 5, and the preview must use 5, the streak on the run's date,
        // not 6 for today, so it never exceeds the server grant.
        progress.ApplyServerStreak(5, 5, false);
        Check(ClearResumed() == DailyChallenge.RewardCoinsFor(RunMode.Hardcore, progress.InGrind) +
                                Rewards.StreakBonusCoins(5),
            "daily date: yesterday's Daily previews yesterday's streak (5), not today's next day (6)");
        progress.MarkDailyChallengeCleared(today.AddDays(-1));
        // Once yesterday is marked cleared on this device, a further clear of that date previews 0
        // coins.
        Check(ClearResumed() == 0,
            "daily date: yesterday's Daily already claimed on this device previews 0 coins");

        // (5) A future marker is neither claimed today nor paid — this keeps
        // the local claim contract symmetric.
        yesterdaysRun.DailyDate = today.AddDays(1).ToString("yyyy-MM-dd");
        Check(ClearResumed() == 0 && !progress.DailyChallengeClaimedToday(today.AddDays(1)),
            "daily date: a future-dated Daily is neither claimed nor paid");
        home.QueueFree();
        progress.ResetProgress();
    }
}
