/*
 * Drives the Season Pass, Home card and League self-card screens through scripted scenarios, and
 * checks what each one shows. Each scenario swaps the network hooks on OnlineEconomy or
 * NetworkService for lambdas that answer straight away or hold the callback. The season answer
 * comes from a captured local string, so changing that string changes the next reply. Shared
 * statics such as the remembered season, the test clock, ReducedMotion, the palette and the window
 * scale are reset or put back, so the next scenario starts clean. Every node that is added is
 * freed, and frames are awaited before returning, so deferred frees finish first.
 */
using Godot;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node {
    // Scenario: the pass opened with no connection, then with one: the calm line and Retry, then the season.
    private async Task CheckSeasonPassOffline() {
        // Earlier scenarios' season fixtures must not open this screen pre-filled.
        SeasonPassScreen.Remember(null);
        // Nothing here reads this list; it is handed to SeasonServer only in the last step.
        List<(string Rpc, string Payload)> calls = new();
        // The hook returns false and never calls done; the check below expects the screen to read
        // that as no connection.
        OnlineEconomy.RpcForTest = (rpc, payload, done) => false;
        SeasonPassScreen screen = new();
        AddChild(screen);
        // Two frames let the screen's first load run before its state is read.
        await WaitFrames(2);
        Check(screen.State == SeasonPassScreen.ViewState.Offline && screen.GetNode<Button>("RetryBtn").Visible && !screen.CtaVisible, $"season offline: no connection shows the calm line with Retry (state {screen.State})");

        // A server error is a calm answer too.
        OnlineEconomy.RpcForTest = (rpc, payload, done) => {
            // done runs before the hook returns, so the state can be checked right after the press
            // with no frames awaited.
            done(new NakamaResponse(NakamaFailure.Server, "{\"message\":\"try again later\"}"));
            return true;
        };
        // Emitting Pressed calls the connected handler directly, with no input event.
        screen.GetNode<Button>("RetryBtn").EmitSignal(BaseButton.SignalName.Pressed);
        Check(screen.State == SeasonPassScreen.ViewState.Offline, "season offline: a server error keeps the Retry line, no throw");

        // Back online, tapping Retry shows the map: the same call, nothing more.
        string season = SeasonFixture(6, premium: false, founder: false, priceTier: "full", active: true);
        // The lambda reads season each time it is called, so reassigning the string changes the
        // next answer.
        OnlineEconomy.RpcForTest = SeasonServer(() => season, calls);
        screen.GetNode<Button>("RetryBtn").EmitSignal(BaseButton.SignalName.Pressed);
        // A Ready pass is expected to lay out 40 tier rows from this fixture.
        Check(screen.State == SeasonPassScreen.ViewState.Ready && screen.TierRowsForTest.Count == 40 && !screen.GetNode<Button>("RetryBtn").Visible,
            "season offline: Retry with the connection back shows the pass");
        // QueueFree is deferred; the two frames let the screen leave the tree before the next
        // scenario.
        screen.QueueFree();
        await WaitFrames(2);
    }

    // Scenario: the Home card polls the Season Pass, turns live with the season, and opens the screen.
    private async Task CheckSeasonPassHomeCard() {
        List<(string Rpc, string Payload)> calls = new();
        string season = SeasonFixture(6, premium: false, founder: false, priceTier: "full", active: true);
        SeasonPassScreen.Remember(null);
        OnlineEconomy.RpcForTest = SeasonServer(() => season, calls);
        HomeScreen home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
        AddChild(home);
        // Three frames give Home time to poll the season through the hook and update its card.
        await WaitFrames(3);

        HomeModeCard card = home.SeasonCard;
        // The footer is expected to echo the fixture's first argument, 6, as "Tier 6".
        Check(card.State == HomeModeCardState.Available && card.FooterLabel == "Tier 6" && card.AlwaysShowFooter && card.ShowNotificationDot,
            $"season home: the Season Pass card is live, reads \"{card.FooterLabel}\" and dots a ready reward");

        // Any drawer or Daily Quiver modal Home has opened on its own is freed, and one frame
        // passes, so the tap starts from a bare Home.
        foreach (Control leftover in home.GetChildren(false).OfType<Control>().Where(c => c is BottomDrawer or DailyQuiverModal)) {
            leftover.QueueFree();
        }
        await WaitFrames(1);
        card.Activate();
        // Exactly one screen is expected, so a tap that opened a second one would fail here.
        Check(home.GetChildren(false).OfType<SeasonPassScreen>().Count() == 1, "season home: tapping the card opens the Season Pass screen");

        // Before Season 1 the card says when it opens.
        season = SeasonFixture(6, premium: false, founder: false, priceTier: "full", active: false);
        // Pinning the test clock fixes the countdown; with it the card must read "Starts in 3d".
        SeasonPassScreen.NowMsForTest = 1790222401000;
        // The card is read right after Load with no frames awaited, so the answer has to reach the
        // card within this call.
        home.GetChildren(false).OfType<SeasonPassScreen>().First().Load();
        Check(card.FooterLabel == "Starts in 3d" && !card.ShowNotificationDot, $"season home: before Season 1 the card reads \"{card.FooterLabel}\"");
        // The clock goes back to the shared SeasonNowMs, which the later scenarios compare
        // against.
        SeasonPassScreen.NowMsForTest = SeasonNowMs;

        home.QueueFree();
        await WaitFrames(2);

        if (!OnlineEconomy.FounderOwned) {
            // A different account must never show the last one's season before its own answer lands.
            SeasonPassScreen.Remember(OnlineEconomy.Parse(SeasonFixture(6, false, false, "full", active: true), EconomyJsonContext.Default.SeasonBody));
            OnlineEconomy.ForgetAccount();
            Check(SeasonPassScreen.Last == null, "season home: an account change forgets the last account's season");
        }

        // Offline the card simply says "Season Pass", never "Offline" or "Error".
        OnlineEconomy.RpcForTest = null;
        SeasonPassScreen.Remember(null);
        HomeScreen offline = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
        AddChild(offline);
        await WaitFrames(2);
        Check(offline.SeasonCard.FooterLabel == "Season Pass" && offline.SeasonCard.State == HomeModeCardState.Available,
            $"season home: offline the card just says \"{offline.SeasonCard.FooterLabel}\", never an error");
        offline.QueueFree();
        await WaitFrames(2);
    }

    // Scenario: season polish - the live countdowns, the claim sound, the cosmetic previews, the quest links.
    private async Task CheckSeasonPassPolish() {
        // The server's countdown shape: "33d 04h 12m 09s", dropping leading zero units.
        Check(SeasonPassScreen.Countdown(1_793_866_329_000, SeasonNowMs) == "33d 04h 12m 09s" && SeasonPassScreen.Countdown(1_791_015_129_000, SeasonNowMs) == "4h 12m 09s" && SeasonPassScreen.Countdown(1_791_000_729_000, SeasonNowMs) == "12m 09s" && SeasonPassScreen.Countdown(1_791_000_009_000, SeasonNowMs) == "9s" && SeasonPassScreen.Countdown(1_790_999_999_995, SeasonNowMs) == "0s",
            $"season polish: the countdown reads 33d 04h 12m 09s and drops leading zero units (\"{SeasonPassScreen.Countdown(1_793_866_329_000, SeasonNowMs)}\")");
        List<(string Rpc, string Payload)> calls = new();
        string season = SeasonFixture(6, premium: false, founder: false, priceTier: "full", active: true);
        // The reply depends on the RPC. season_claim returns 50 coins with every free tier up to 6
        // claimed. Any other RPC, such as the chest claim, returns 300 coins with the week-2 chest
        // claimed.
        OnlineEconomy.RpcForTest = SeasonServer(() => season, calls, (rpc, payload) => rpc == "season_claim"
            ? SeasonClaimAnswer("{\"kind\":\"coins\",\"amount\":50}", SeasonFixture(6, premium: false, founder: false, priceTier: "full", active: true, freeState: t => t <= 6 ? "claimed" : "locked"))
            : SeasonClaimAnswer("{\"kind\":\"coins\",\"amount\":300}", SeasonFixture(6, premium: false, founder: false, priceTier: "full", active: true, week2Chest: "claimed")));
        SeasonPassScreen.Remember(null);
        SeasonPassScreen.NowMsForTest = SeasonNowMs;
        SeasonPassScreen screen = new();
        AddChild(screen);
        await WaitFrames(3);
        // The expected path comes from the same lookup the screen is meant to use, at index 0 with
        // the real file check.
        string claimPath = QuiverSeasons.ClaimSfxFor(QuiverSeasons.Active, 0, QuiverSeasons.SfxFileExists);

        // A claim plays the Pawn to King claim sound.
        SeasonPassScreen.ResetClaimSfxForTest();
        screen.TierRowsForTest[5].PressForTest(premium: false);
        Check(SeasonPassScreen.LastClaimSfx == claimPath, $"season polish: a tier claim plays the Pawn to King claim sound (\"{SeasonPassScreen.LastClaimSfx}\" vs \"{claimPath}\")");
        SeasonPassScreen.ResetClaimSfxForTest();
        screen.PressChestCardForTest();
        Check(SeasonPassScreen.LastClaimSfx == claimPath, $"season polish: a chest claim plays it too (\"{SeasonPassScreen.LastClaimSfx}\")");

        // A cosmetic cell opens the Shop grid's preview for that item id.
        screen.TierRowsForTest[9].PressForTest(premium: false);
        // SingleOrDefault throws if two sheets are open, so a doubled sheet fails loudly.
        SeasonRewardSheet sheet = screen.GetChildren(false).OfType<SeasonRewardSheet>().SingleOrDefault();
        Check(sheet?.ShopPreviewForTest?.Pieces?.Form?.Id == "diamond", "season polish: a cosmetic cell opens the Shop grid's preview for that item id (form diamond)");
        if (sheet != null) {
            // The drawer is settled before its action is pressed, and two frames pass, so the
            // sheet is gone before the next tap.
            SettleDrawer(sheet);
            sheet.PressActionForTest();
            await WaitFrames(2);
        }
        // The count is taken after the sheet's action, so only the premium tap below can raise it.
        int claimsBefore = calls.Count(c => c.Rpc == "season_claim");
        screen.TierRowsForTest[3].PressForTest(premium: true);
        // Sheets already queued for deletion are skipped, since a freed sheet can linger for a
        // frame.
        Check(!screen.GetChildren(false).OfType<SeasonRewardSheet>().Any(s => !s.IsQueuedForDeletion()) && calls.Count(c => c.Rpc == "season_claim") == claimsBefore,
            "season polish: coins, tickets and shields get no preview");

        // The two countdown labels run live once a second.
        string ends = screen.EndsTextForTest;
        string quests = screen.NewQuestsTextForTest;
        // The expected texts come from the same Countdown helper, so only the label wiring is
        // tested here.
        Check(ends == $"Ends in {SeasonPassScreen.Countdown(1_794_114_000_000, SeasonNowMs)}" && quests == $"New quests in {SeasonPassScreen.Countdown(1_791_691_200_000, SeasonNowMs)}",
            $"season polish: \"{ends}\" and \"{quests}\" are live countdowns");
        // Moving the test clock one second and waiting three frames lets the once-a-second update
        // redraw both labels.
        SeasonPassScreen.NowMsForTest = SeasonNowMs + 1000;
        await WaitFrames(3);
        Check(screen.EndsTextForTest != ends && screen.NewQuestsTextForTest != quests && screen.EndsTextForTest == $"Ends in {SeasonPassScreen.Countdown(1_794_114_000_000, SeasonNowMs + 1000)}",
            $"season polish: after one second the text moved on (\"{screen.EndsTextForTest}\")");

        // The quests (quiver_5, hardcore_10, arena_win_3, arena_play_5, daily_3) open their screens; the rest open none.
        SeasonPassScreen.NowMsForTest = SeasonNowMs;
        List<SeasonPassScreen.QuestRow> questRows = screen.QuestRowsForTest.ToList();
        Check(SeasonPassScreen.GoalOf("quiver_5") == SeasonPassScreen.QuestGoal.PawnToKing && SeasonPassScreen.GoalOf("hardcore_10") == SeasonPassScreen.QuestGoal.Hardcore
            && SeasonPassScreen.GoalOf("arena_win_3") == SeasonPassScreen.QuestGoal.Arena && SeasonPassScreen.GoalOf("arena_play_5") == SeasonPassScreen.QuestGoal.Arena
            && SeasonPassScreen.GoalOf("daily_3") == SeasonPassScreen.QuestGoal.Daily
            && SeasonPassScreen.GoalOf("clear_20") == SeasonPassScreen.QuestGoal.None,
            "season polish: every quest in the server pool maps to its screen, a quest with no screen to none");
        // The first quest row is expected to be the Pawn to King quest.
        questRows[0].Press();
        await WaitFrames(2);
        // The modal is looked up among this test node's own children, not the screen's.
        DailyQuiverModal caps = GetChildren(false).OfType<DailyQuiverModal>().FirstOrDefault();
        Check(caps != null, "season polish: tapping the Pawn to King quest opens the Pawn to King screen");
        caps?.QueueFree();
        screen.QueueFree();
        SeasonPassScreen.NowMsForTest = SeasonNowMs;
        await WaitFrames(2);
    }

    // Scenario: the own card carries only "Edit profile" and its hint: Add Friend, the mic button, Duel, Report
    // and Block are all gone, even with a head-to-head in the answer; another row still opens a normal card.
    private async Task CheckSelfCard() {
        // Waiting one process frame lets the earlier scenarios' deferred frees finish first.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // The old value is saved so the finally block can restore it for later scenarios.
        bool reducedBefore = MotionSettings.ReducedMotion;
        _friendCalls.Clear();
        // Calls are stored with their done callbacks rather than answered, so the test decides
        // when the card loads.
        NetworkService.FriendRpcForTest = (rpc, payload, done) => {
            _friendCalls.Add((rpc, payload, done));
            return true;
        };
        // Returning false leaves user lookups unanswered, so only player_card feeds the card.
        NetworkService.GetUsersForTest = (ids, done) => false;
        Friends.Clear();
        // A PollSender that returns false keeps the screen from polling, so the injected ladder
        // stays as given.
        LeagueScreen screen = new() { PollSender = done => false };
        try {
            // Reduced motion is set inside the try so the finally always restores it.
            MotionSettings.ReducedMotion = true;
            AddChild(screen);
            await WaitFrames(2);
            // The first argument marks "Me" as the player, so exactly one row has IsPlayer.
            screen.InjectForTest(LiveLeague.Parse(LadderJson("Me",
                ("Ann", 300L, true), ("Bob", 120L, false), ("Me", 50L, false))));
            await WaitFrames(3);
            List<LeagueRow> rows = Descendants<LeagueRow>(screen.LiveScroll);
            LeagueRow own = rows.Single(r => r.Entry.IsPlayer);
            LeagueRow other = rows.Single(r => r.Entry.Name == "Ann");

            // Tapping the row's centre goes through its hit test, not a direct call.
            PlayerCardSheet sheet = own.Tap(own.GetGlobalRect().GetCenter());
            await WaitFrames(1);
            Check(sheet is { IsSelf: true } && sheet.Seed is { Self: true, Name: "Me" }
                && Descendants<PlayerCardSheet>(screen).Count == 1,
                "self card: a tap on the own League row opens the player card in self mode");
            // Exactly one call is expected, and its payload must name the own player.
            Check(sheet != null && _friendCalls.Count == 1 && _friendCalls[0].Rpc == "player_card"
                && _friendCalls[0].Payload.Contains("\"Me\""),
                "self card: it asks player_card for the own name (" + string.Join(" | ", _friendCalls.Select(c => c.Rpc + " " + c.Payload)) + ")");
            // This guard keeps _friendCalls[0] and the sheet from being used when the earlier
            // checks already failed.
            if (sheet != null && _friendCalls.Count > 0) {
                AssertSelfMode(sheet, "while loading");

                // Completing the held callback now, after the loading checks, tests self mode both
                // before and after the data lands.
                _friendCalls[0].Done(new NakamaResponse(NakamaFailure.None, SelfCardJson));
                await WaitFrames(1);
                Check(!sheet.Loading && sheet.Body.LevelText == "42" && sheet.Body.TierText == "Silver" && sheet.Body.RankText == "#7"
                    && sheet.AvatarLayer.AvatarId == 3 && sheet.AvatarLayer.FrameId == AvatarFrames.FromKey("orbit")
                    && sheet.Body.Country == "DE",
                    "self card: the answer fills in level, league, rank, avatar, frame and flag, like anyone's card");
                // SelfCardJson carries head-to-head data, yet self mode must still hide it.
                AssertSelfMode(sheet, "after the card answered (even with head-to-head data)");

                // The Edit button opens the editor.
                Check(!Descendants<EditProfileScreen>(screen).Any(), "self card: no editor before the tap");
                sheet.EditButton.EmitSignal(BaseButton.SignalName.Pressed);
                await WaitFrames(2);
                Check(Descendants<EditProfileScreen>(screen).Count == 1, "self card: \"Edit profile\" opens the profile editor");
                foreach (EditProfileScreen editor in Descendants<EditProfileScreen>(screen).ToList()) {
                    editor.QueueFree();
                }
                await WaitFrames(2);
                // Clearing the calls means the count below sees only the request for Ann.
                _friendCalls.Clear();

                // Another player's row opens their normal card.
                PlayerCardSheet otherSheet = other.Tap(other.GetGlobalRect().GetCenter());
                await WaitFrames(1);
                // The menu is expected only when the other sheet knows a user id, so ShowsMenu
                // must match that.
                Check(otherSheet != null && !otherSheet.IsSelf && otherSheet.Seed is { Self: false } && otherSheet.CtaLabel == "+ Add Friend"
                    && !otherSheet.ShowsEdit && !otherSheet.ShowsHint && otherSheet.ShowsMenu == (otherSheet.UserId != null),
                    "self card: another player's row still opens their normal card");
                Check(_friendCalls.Count == 1 && _friendCalls[0].Payload.Contains("\"Ann\""),
                    "self card: another row asks player_card for its own player");
                otherSheet?.QueueFree();
                await WaitFrames(2);
            }
        } finally {
            // Editors are freed here too, in case a check threw before the loop inside the try.
            foreach (EditProfileScreen editor in Descendants<EditProfileScreen>(screen).ToList()) {
                editor.QueueFree();
            }
            screen.QueueFree();
            await WaitFrames(2);
            // Clearing the hooks and Friends keeps this scenario's fakes out of later ones.
            NetworkService.FriendRpcForTest = null;
            NetworkService.GetUsersForTest = null;
            Friends.Clear();
            MotionSettings.ReducedMotion = reducedBefore;
        }
    }

    // The self card has nobody to fight, friend or block: no menu, no Duel, no Add Friend, no head-to-head, no Remind.
    private void AssertSelfMode(PlayerCardSheet sheet, string when) {
        // Each check covers both the flag and the control's own visibility, so a mismatch between
        // them fails.
        Check(!sheet.ShowsMenu && !sheet.MenuButton.Visible, $"self card ({when}): no \"...\" menu, so no Report or Block");
        // A zero-width DuelRect shows no room was laid out for Duel, not just a hidden button.
        Check(!sheet.ShowsDuel && !sheet.DuelButton.Visible && sheet.Body.DuelRect.Size.X == 0,
            $"self card ({when}): no Duel");
        Check(sheet.RightAction == PlayerCardAction.None && sheet.CtaLabel == ""
            && !sheet.FriendButton.Visible && !sheet.MicButton.Visible,
            $"self card ({when}): no Add Friend");
        Check(!sheet.ShowsH2h && sheet.Body.H2hRect.Size.X == 0 && !sheet.ShowsRemind,
            $"self card ({when}): no head-to-head, no Remind");
        // RightRect must have width, since the Edit button takes that slot.
        Check(sheet.ShowsEdit && sheet.EditButton.Visible && sheet.Body.RightRect.Size.X > 0
            && sheet.Body.HintShown == "This is how others see you" && sheet.ShowsHint,
            $"self card ({when}): one \"Edit profile\" button and \"This is how others see you\"");
        // The hidden menu button opens nothing.
        sheet.MenuButton.EmitSignal(BaseButton.SignalName.Pressed);
        Check(sheet.Overlay == null, $"self card ({when}): the hidden menu opens nothing");
    }

    // Scenario: the Settings avatar section in both themes and at two UI scales.
    private async Task CheckSettingsAvatar() {
        // The old scale and theme are saved first, so the finally can restore them even after a
        // failed check.
        Window window = GetWindow();
        float oldScale = window.ContentScaleFactor;
        bool wasDark = RouteStyle.IsDark;
        try {
            // The two nested loops run all four combinations: light and dark, each at 1x and 1.5x.
            foreach (bool dark in new[] { false, true }) {
                foreach (float scaleFactor in new[] { 1f, 1.5f }) {
                    RouteStyle.ApplyPalette(dark);
                    window.ContentScaleFactor = scaleFactor;
                    // The label tells the four runs apart in the reported failures.
                    await CheckSettingsAvatarOnce($"{(dark ? "dark" : "light")} {scaleFactor}x");
                }
            }
        } finally {
            // Restoring in finally keeps a failed pass from leaving the window scaled or the
            // palette switched.
            window.ContentScaleFactor = oldScale;
            RouteStyle.ApplyPalette(wasDark);
        }
    }
}
