using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    private void CheckArenaClientLogic()
    {
        // The RPC hook and the active match are process-wide statics, so both are saved here and
        // put back in the finally block; otherwise later checks would inherit this test's fake
        // server or a cancelled duel.
        var savedRpc = OnlineEconomy.RpcForTest;
        var savedMatch = ArenaMatch.Active;
        try
        {
            var plainStart = OnlineRunPayloads.BuildStart(5, RunMode.Softcore, false, false);
            var arenaStart = OnlineRunPayloads.BuildStart(5, RunMode.Softcore, false, false,
                ("d1", 2));
            Check(!plainStart.Contains("duel_round"),
                "arena client: a plain start_level has no duel_round field");
            // The duel round is written as a nested object holding the duel id and the round
            // index, and the check matches the exact serialised text, so any change to key order
            // or spacing fails here.
            Check(arenaStart.Contains("\"duel_round\":{\"duel_id\":\"d1\",\"round_index\":2}"),
                "arena client: a duel round start_level carries duel_round (got " + arenaStart + ")");

            // An in-progress body parses: no opponent time, no winner yet.
            var body = ArenaDuels.ParseDuel(
                "{\"duel_id\":\"d1\",\"code\":\"K3P9QX\",\"best_of\":3,\"status\":\"active\"," +
                "\"round_level_ids\":[1,2,3],\"rounds\":[{\"level_id\":1,\"you_submitted\":true," +
                "\"opponent_submitted\":false,\"your_elapsed_ms\":1200,\"opponent_elapsed_ms\":null," +
                "\"winner\":null}],\"creator_wins\":0,\"opponent_wins\":0,\"winner\":null," +
                "\"expires_at\":1700000000}");
            // The null-conditional on Rounds guards against a body that parsed without a rounds
            // list; the later indexes run only once that first clause holds.
            Check(body != null && body.Rounds?[0].YourElapsedMs == 1200 &&
                  body.Rounds[0].OpponentElapsedMs == null && body.Winner == null,
                "arena client: a server duel body with null opponent time and winner parses");
            Check(ArenaDuels.ParseDuel("not json") == null,
                "arena client: an unreadable duel body is null, not a crash");

            // Join refusals each read as words, never a bare {"error":"…"}.
            Check(ArenaDuels.JoinErrorMessage(new NakamaResponse(
                      NakamaFailure.Conflict, "already_full")) == "That duel is already full",
                "arena client: already_full reads as a full duel");
            Check(ArenaDuels.JoinErrorMessage(new NakamaResponse(
                      NakamaFailure.Server, "self_join")) == "You can't join your own duel",
                "arena client: self_join reads as your own duel");
            // The host_away reason is sent wrapped in a JSON message object, not as a bare string,
            // so JoinErrorMessage has to read both forms.
            Check(ArenaDuels.JoinErrorMessage(new NakamaResponse(
                      NakamaFailure.Server, "{\"message\":\"host_away\"}")) ==
                      "The host isn't waiting right now",
                "arena client: host_away says the host isn't waiting (no ghost-host round 1)");
            Check(ArenaDuels.JoinErrorMessage(new NakamaResponse(
                      NakamaFailure.Network, "")) == "No connection — try again",
                "arena client: a network failure asks to try again");

            // The duels list: newest first, one row per duel.
            ArenaDuelStore.ResetForTest();
            ArenaDuelStore.Remember("a", "AAAAAA", ArenaDuelRole.Creator);
            ArenaDuelStore.Remember("b", "BBBBBB", ArenaDuelRole.Opponent);
            // Remembering "a" again must move it back to the top, not add a second row: the store
            // keys on the duel id and orders by the most recent Remember.
            ArenaDuelStore.Remember("a", "AAAAAA", ArenaDuelRole.Creator);
            Check(ArenaDuelStore.All.Count == 2 && ArenaDuelStore.All[0].DuelId == "a" &&
                  ArenaDuelStore.All[1].Role == "opponent",
                "arena client: my duels lists each duel once, newest first");
            // Finished duels stay listed (D136), so the cap is what keeps the
            // save bounded: 100, newest first.
            for (var i = 0; i < 110; i++)
            {
                ArenaDuelStore.Remember("x" + i, "CODE" + i, ArenaDuelRole.Creator);
            }

            // 110 inserts named x0 to x109 against a cap of 100 leave exactly 100 rows. The
            // newest, x109, comes first, and x0 to x9 are the ones dropped.
            Check(ArenaDuelStore.All.Count == 100 && ArenaDuelStore.All[0].DuelId == "x109",
                $"arena client: my duels keeps the newest 100 (finished duels stay; owner D136) (got {ArenaDuelStore.All.Count})");
            ArenaDuelStore.ResetForTest();

            // Entry points degrade instead of dead-ending: offline, Create
            // starts nothing and Join says why.
            OnlineEconomy.RpcForTest = null;
            // The offline checks below rely on IsOnline turning false once the RPC hook is null;
            // this setup check stops them from passing for the wrong reason.
            Check(!OnlineEconomy.IsOnline, "arena client: (setup) the harness is offline");
            var entrySheet = new ArenaLobbyScreen();
            AddChild(entrySheet);
            entrySheet.PressCreateDuelForTest();
            // Offline Create must neither leave the chooser nor begin a match, so a player without
            // a connection never reaches a waiting screen with no duel behind it.
            Check(entrySheet.IsChooseForTest && ArenaMatch.Active == null,
                "arena client: offline Create stays on the chooser and starts nothing");
            entrySheet.PressJoinDuelForTest();
            entrySheet.EnterJoinCodeForTest("4821");
            Check(entrySheet.IsJoinForTest &&
                  entrySheet.JoinErrorForTest == "Arena needs a connection",
                "arena client: offline Join says why on screen (got \"" +
                entrySheet.JoinErrorForTest + "\")");

            entrySheet.PressMyDuelsForTest();
            var myDuels = entrySheet.MyDuelsSheetForTest;
            Check(myDuels != null && myDuels.RowCount == 0 && myDuels.EmptyState,
                "arena client: offline My Duels opens (empty list, no dead end)");
            entrySheet.QueueFree();

            // A successful create leads to the waiting screen; Back from there
            // drops the Active match.
            OnlineEconomy.RpcForTest = (rpc, payload, done) =>
            {
                done(new NakamaResponse(NakamaFailure.None,
                    "{\"duel_id\":\"d9\",\"code\":\"ABCDEF\",\"best_of\":3," +
                    "\"round_level_ids\":[1,2,3],\"expires_at\":1700000000}"));
                return true;
            };
            var createSheet = new ArenaLobbyScreen();
            AddChild(createSheet);
            createSheet.PressCreateDuelForTest();
            Check(ArenaMatch.Active != null && createSheet.IsCreateWaitForTest,
                "arena client: (setup) a created duel is Active");
            createSheet.PressBackForTest();
            Check(ArenaMatch.Active == null && createSheet.IsChooseForTest,
                "arena client: Back from the waiting screen drops the Active match");
            createSheet.QueueFree();

            // Back while create_duel is in flight: the answer must still land
            // in the local duels list (the player can find the code under
            // My Duels) while Back's "nothing changes" promise holds.
            ArenaDuelStore.ResetForTest();
            // This hook holds the callback instead of answering right away, so the test decides
            // when the server's reply arrives.
            Action<NakamaResponse> lateAnswer = null;
            OnlineEconomy.RpcForTest = (rpc, payload, done) =>
            {
                lateAnswer = done;
                return true;
            };
            var abandonSheet = new ArenaLobbyScreen();
            AddChild(abandonSheet);
            abandonSheet.PressCreateDuelForTest();
            abandonSheet.PressBackForTest();
            // The stored callback is answered only after Back, which reproduces a create_duel
            // reply arriving after the player left the waiting screen. The null-forgiving call
            // assumes PressCreateDuelForTest issued the RPC synchronously.
            lateAnswer!(new NakamaResponse(NakamaFailure.None,
                "{\"duel_id\":\"d10\",\"code\":\"LATE42\",\"best_of\":3," +
                "\"round_level_ids\":[1,2,3],\"expires_at\":1700000000}"));
            // Two rules are checked together: the late duel is still stored, so its code can be
            // found under My Duels, and it does not become the active match, because Back promised
            // nothing would change.
            Check(ArenaDuelStore.All.Count == 1 && ArenaDuelStore.All[0].DuelId == "d10" &&
                  ArenaMatch.Active == null,
                "arena client: a duel created after the player backed out is still remembered, and starts nothing");
            abandonSheet.QueueFree();
            ArenaDuelStore.ResetForTest();
        }
        finally
        {
            // Restoring runs even when a Check throws, so one failing arena assertion cannot leave
            // the harness pointed at a stub that answers every RPC.
            OnlineEconomy.RpcForTest = savedRpc;
            ArenaDuelStore.ResetForTest();
            // An active match that existed before the test is rebuilt through Begin with its own
            // fields; with none, Cancel clears whatever the lobby screens left behind.
            if (savedMatch != null)
            {
                ArenaMatch.Begin(savedMatch.DuelId, savedMatch.Code, savedMatch.BestOf,
                    savedMatch.IsCreator, savedMatch.OpponentName);
            }
            else
            {
                ArenaMatch.Cancel();
            }
        }
    }

    private static ArenaRoundBody MakeRound(int levelId, bool youSubmitted,
        bool oppSubmitted, long? yourMs = null, long? oppMs = null, string? winner = null) => new()
        {
            LevelId = levelId,
            YouSubmitted = youSubmitted,
            OpponentSubmitted = oppSubmitted,
            YourElapsedMs = yourMs,
            OpponentElapsedMs = oppMs,
            Winner = winner,
        };

    /// <summary>
    /// Builds a duel body without JSON; the round array is copied into a new list, so the caller's
    /// array is not aliased.
    /// </summary>
    private static ArenaDuelBody MakeDuelBody(string status, int creatorWins, int opponentWins,
        string? winner, params ArenaRoundBody[] rounds) => new()
        {
            Status = status,
            CreatorWins = creatorWins,
            OpponentWins = opponentWins,
            Winner = winner,
            Rounds = new List<ArenaRoundBody>(rounds),
        };

    private async Task CheckUnlockToastsAndQueue()
    {
        InfoToast.ResetForTest();

        // Duration contract: unlock toasts stay 3× a routine toast, with tap-away.
        Check(Mathf.IsEqualApprox(InfoToast.UnlockSec,
                  InfoToast.RoutineSec * 3f) &&
              Mathf.IsEqualApprox(InfoToast.RoutineSec, 3f),
            $"unlock toast: on screen 3× a routine toast ({InfoToast.UnlockSec:0.0} s vs {InfoToast.RoutineSec:0.0} s)");

        // Three announcements fire before the next frame. Routine copy is
        // never evicted, and the tap target stays off for routine messages.
        var taps = 0;
        // Each unlock toast's action changes taps by a different amount (1 or 10), so the final
        // count shows which action ran and how many times.
        InfoToast.ShowUnlock("Arena unlocked!", "flame", () => taps++);
        InfoToast.Show("Not enough coins");
        InfoToast.ShowUnlock("Daily Challenge unlocked!", "trophy", () => taps += 10);
        // Three announcements are queued within one frame; the first unlock stays on screen
        // because routine copy never evicts, and a later unlock waits its turn.
        Check(InfoToast.CurrentText == "Arena unlocked!" && InfoToast.UnlockShowing,
            "toast queue: neither a routine toast nor a second unlock replaces the showing unlock toast");

        // 3.4 s > 3 s: after a routine toast's whole duration the unlock is still
        // on screen and the queued copy has not replaced it.
        await ToSignal(GetTree().CreateTimer(3.4), SceneTreeTimer.SignalName.Timeout);
        Check(InfoToast.CurrentText == "Arena unlocked!",
            "unlock toast: still on screen after a routine toast's whole duration");

        // The pill's tap target runs the destination and lets the queued
        // announcement through.
        var tapButton = GetTree().Root.GetNode<Button>(
            "InfoToastLayer/InfoToastPill/UnlockTapBtn");
        Check(tapButton.Visible, "unlock toast: the pill has a visible tap target");
        tapButton.EmitSignal(BaseButton.SignalName.Pressed);
        // The tap runs only the first unlock's action (taps goes from 0 to 1) and moves straight
        // to the queued unlock, ahead of the routine toast queued before it.
        Check(taps == 1 && InfoToast.CurrentText == "Daily Challenge unlocked!",
            "unlock toast: a tap runs its action; the queued unlock follows");

        // 12.7 s in: an unlock the user never dismisses runs its course. The
        // queued routine copy follows automatically and the tap target goes away.
        await ToSignal(GetTree().CreateTimer(9.3), SceneTreeTimer.SignalName.Timeout);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Check(taps == 1 && InfoToast.CurrentText == "Not enough coins" &&
              !InfoToast.UnlockShowing && !tapButton.Visible,
            "toast queue: after the unlock times out, the waiting routine toast shows (not tappable)");
        InfoToast.ResetForTest();

        // Clearing the story levels raises the announcements, and the pill's
        // destination leaves for Home with that card pending (Arena after
        // level 4). The routing stops at Home.
        string left = null;
        // This hook swaps the real scene change for a capture of the pending destination, so the
        // routing can be checked without leaving the test scene.
        HomeScreen.LeaveForHomeForTest = () => left = HomeScreen.PendingDestination.ToString();
        // Each call passes the previous and the new cleared level; crossing 4 raises Arena and
        // crossing 9 raises Bronze, queued in that order.
        LevelScene.CheckUnlockToasts(3, 4);
        LevelScene.CheckUnlockToasts(8, 9);
        Check(InfoToast.CurrentText == "Arena unlocked!",
            "unlock gates: clearing level 4 raises the Arena unlock toast");
        InfoToast.Tap();
        Check(left == "Arena" && InfoToast.CurrentText == "Bronze League unlocked!",
            "unlock routing: a tap away from Home goes Home with the Arena card pending; Bronze copy names level 10");
        InfoToast.Tap();
        Check(left == "League", "unlock routing: the Bronze toast leads to the League");
        HomeScreen.LeaveForHomeForTest = null;
        InfoToast.ResetForTest();

        // Daily cards appear after level 24.
        LevelScene.CheckUnlockToasts(0, 1);
        Check(InfoToast.CurrentText == "",
            "daily unlock: clearing level 1 raises no Daily toast");
        LevelScene.CheckUnlockToasts(23, 24);
        Check(InfoToast.CurrentText == "Daily Challenge unlocked!" && InfoToast.UnlockShowing,
            "daily unlock: clearing level 24 raises the tappable Daily unlock toast");
        InfoToast.ResetForTest();

        // Three unlocks queue, an end-of-tween advance is already scheduled,
        // then a tap advances in the same frame. The stale advance must not
        // skip the next unlock, not even after a further frame.
        InfoToast.ShowUnlock("Arena unlocked!", "flame", () => { });
        InfoToast.ShowUnlock("Daily Challenge unlocked!", "trophy", () => { });
        InfoToast.ShowUnlock("Bronze League unlocked!", "trophy", () => { });
        // This simulates an end-of-tween advance that is already scheduled when the tap advances
        // the queue in the same frame. Two frames are awaited so a late-running stale advance
        // would have had its chance to skip Daily.
        InfoToast.ScheduleAdvance();
        InfoToast.Tap();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Check(InfoToast.CurrentText == "Daily Challenge unlocked!",
            $"toast queue: a stale end-of-tween advance after a same-frame tap never skips the next unlock (showing \"{InfoToast.CurrentText}\")");
        InfoToast.ResetForTest();
    }

    private async Task CheckOnlineToastHold()
    {
        // The connection announcement waits for a settled Home screen. A
        // settled Home and any other screen read as "show now"; with no
        // current scene it holds.
        var plain = new Control();
        // The hold applies only when there is no scene or Home has not settled; any other Control
        // reads as ready, so the toast is never held forever on another screen.
        Check(NetworkService.ShouldHoldToast(null) && !NetworkService.ShouldHoldToast(plain),
            "online toast hold: held with no scene, shown on any other screen");
        plain.Free();

        // Mid-intro: Home is the current scene but its reveal tween still
        // runs, so the toast is held.
        var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
        AddChild(home);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // After one frame the intro may already be settled on a fast run, so either state is
        // accepted as long as an unsettled Home holds the toast.
        Check(home.IntroSettled || NetworkService.ShouldHoldToast(home),
            "online toast hold: held while Home's intro is still playing");

        // After the intro settles, the same check passes.
        await ToSignal(GetTree().CreateTimer(0.7), SceneTreeTimer.SignalName.Timeout);
        Check(home.IntroSettled && !NetworkService.ShouldHoldToast(home),
            "online toast hold: shown once Home's intro has settled");

        home.QueueFree();
        // QueueFree only takes effect at the end of the frame, so the frame is awaited before the
        // next check runs.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private void CheckOnlineToasts()
    {
        // A logged-out player across a plain app restart (Disabled at
        // startup) must see no toast at all.
        var loggedOut = new OnlineToasts();
        Check(loggedOut.Next(OnlineState.Disabled) == null,
            "online toasts: starting with Online features off shows nothing");

        // A normal successful startup shows nothing.
        var healthy = new OnlineToasts();
        Check(healthy.Next(OnlineState.Connecting) == null &&
              healthy.Next(OnlineState.Online) == null,
            "online toasts: a normal successful startup shows nothing");
        // OnlineToasts is a state machine over successive states. The same Offline state reads
        // "Connection lost" after Online but "Couldn't connect" after a failed sign-in, so the
        // order of calls matters.
        Check(healthy.Next(OnlineState.Offline) == "Connection lost — playing offline",
            "online toasts: going offline after being signed in says \"Connection lost — playing offline\"");
        // Retries while offline never repeat the toast: it fires once per cut.
        Check(healthy.Next(OnlineState.Connecting) == null &&
              healthy.Next(OnlineState.Offline) == null,
            "online toasts: retries while offline never repeat the toast");
        Check(healthy.Next(OnlineState.Disabled) ==
              "Online features off — playing offline",
            "online toasts: turning Online features off says \"Online features off — playing offline\"");

        // Turning the feature on mid-session gets the same honesty: the first
        // offline announcement is the sign-in giving up after retries.
        Check(healthy.Next(OnlineState.Connecting) == null &&
              healthy.Next(OnlineState.Offline) ==
              "Couldn't connect — playing offline",
            "online toasts: turning them on and failing to sign in says \"Couldn't connect — playing offline\"");

        // And a failed startup sign-in reads as a failed connection too.
        var failedStart = new OnlineToasts();
        failedStart.Next(OnlineState.Connecting);
        Check(failedStart.Next(OnlineState.Offline) ==
              "Couldn't connect — playing offline",
            "online toasts: a failed startup sign-in says Couldn't connect");
    }

    private void CheckLeaguePointsLine()
    {
        // League points count on Hardcore climbs only. Softcore-online reads
        // as an instruction, not a bare "Live league".
        CheckOnlineToasts();
        Check(LeagueScreen.BannerText(LeagueScreen.ViewState.Live, RunMode.Softcore) ==
                  "Switch to Hardcore to climb the ladder" &&
              LeagueScreen.BannerText(LeagueScreen.ViewState.LiveEmpty, RunMode.Softcore) ==
                  "Switch to Hardcore to climb the ladder" &&
              LeagueScreen.BannerText(LeagueScreen.ViewState.Live, RunMode.Hardcore) ==
                  "Live league" &&
              LeagueScreen.BannerText(LeagueScreen.ViewState.Offline, RunMode.Softcore)
                  .Contains("Offline"),
            "league: Softcore online shows \"Switch to Hardcore to climb the ladder\"; Hardcore and offline keep their banners");
        Check(LeagueScreen.LiveEmptyText(LeagueScreen.ViewState.LiveEmpty).Item2
                  .Contains("Hardcore"),
            "league: the empty board names Hardcore");

        // The server's league_points field is read from a valid submit
        // response only.
        Check(OnlineRunPayloads.ParseSubmitResult(
                  "{\"valid\":true,\"coins_granted\":20,\"league_points\":20}")?.LeaguePoints == 20 &&
              OnlineRunPayloads.ParseSubmitResult(
                  "{\"valid\":true,\"league_points\":0}")?.LeaguePoints == 0 &&
              OnlineRunPayloads.ParseSubmitResult(
                  "{\"valid\":false,\"league_points\":20}") == null &&
              OnlineRunPayloads.ParseSubmitResult("not json") == null,
            "league points: parsed from a valid submit response; invalid / unreadable → nothing");

        // The win card's "+N League points" is the value the submit
        // response grants, relayed only when the run was accepted.
        var run = new RunRecord(10, RunMode.Hardcore, false);
        RunRecord? got = null;
        int gotPoints = -1;
        void OnValidatedCapture(RunRecord validated, SubmitLevelResponseBody result)
        {
            got = validated;
            gotPoints = result?.LeaguePoints ?? -1;
        }

        OnlineRuns.RunValidated += OnValidatedCapture;
        var item = run.ToQueued(DateTime.UtcNow);
        OnlineRuns.Queue.Enqueue(item);
        // long.MaxValue is passed as the final argument, and the item is enqueued first so the
        // check can prove that a validated submit removes it from the queue.
        OnlineRuns.OnSubmittedForTest(item, run,
            new NakamaResponse(NakamaFailure.None,
                "{\"valid\":true,\"league_points\":25}"), long.MaxValue);
        // ReferenceEquals checks that the listener receives the very RunRecord that was submitted,
        // not a rebuilt copy.
        Check(ReferenceEquals(got, run) && gotPoints == 25 &&
              !OnlineRuns.Queue.Runs.Contains(item),
            "league points: server-granted points reach the win card listener; the synced run leaves the queue");
        OnlineRuns.RunValidated -= OnValidatedCapture;

        // First ladder clear: the win card introduces the league. Later
        // gains show the total plainly.
        Check(CompletePanel.LeaguePointsLine(25, true, LeagueTier.Bronze, 0) ==
                  "You're on the Bronze ladder — +25 league points" &&
              CompletePanel.LeaguePointsLine(15, false, LeagueTier.Silver, 0) ==
                  "+15 league points" &&
              CompletePanel.LeaguePointsLine(0, true, LeagueTier.Bronze, 0) == "",
            "win card: first ladder clear names the ladder, later clears show +N league points, 0 shows nothing");

        // League points scale with the gold arrows cleared: a scoring clear
        // leads with the gold it cleared.
        Check(CompletePanel.LeaguePointsLine(20, false, LeagueTier.Gold, 2) ==
                  "+2 gold ★ → +20 league score" &&
              CompletePanel.LeaguePointsLine(10, false, LeagueTier.Gold, 1) ==
                  "+1 gold ★ → +10 league score" &&
              CompletePanel.LeaguePointsLine(30, true, LeagueTier.Bronze, 3) ==
                  "You're on the Bronze ladder — +3 gold ★ → +30 league score" &&
              CompletePanel.LeaguePointsLine(0, false, LeagueTier.Gold, 2) == "",
            "win card: a scoring clear leads with the gold it cleared (\"+2 gold ★ → +20 league score\"); 0 points still shows nothing");

        var progress = LeagueProgress.Instance;
        progress.ResetOneTimeFlagsForTest();
        // The first TryMark returns true and every later call returns false, until
        // ResetOneTimeFlagsForTest clears it.
        Check(progress.TryMarkLadderJoined() && !progress.TryMarkLadderJoined(),
            "league: the ladder-joined line is one-time");

        // The gold-arrows explainer shows once.
        progress.ResetOneTimeFlagsForTest();
        Check(progress.TryMarkGoldArrowsExplained() &&
              !progress.TryMarkGoldArrowsExplained(),
            "league: the gold-arrows explainer is one-time");
        Check(InfoModal.LeagueRules.Any(r => r.Contains("gold arrow")) &&
              !InfoModal.LeagueRules.Any(r => r.Contains("coins a clear pays")),
            "league info: the scoring rule names gold arrows, not the retired points-equal-coins rule");
        // The one-time flags are shared with the real profile, so they are reset again to leave no
        // trace after the test.
        progress.ResetOneTimeFlagsForTest();
    }

    private void CheckIosPrivacyPreset()
    {
        // The App Privacy answers ship from the iOS export preset; this reads
        // that preset so a stale answer fails a check instead of shipping.
        var presets = new ConfigFile();
        Check(presets.Load(ExportPresetsPath) == Error.Ok,
            "ios preset: export_presets.cfg loads");
        // The iOS preset is found by its name value, not by a fixed section number, so reordering
        // presets does not break this. A missing preset turns into ".options" keys that read as
        // default values.
        var iosSection = presets.GetSections()
            .FirstOrDefault(s => presets.GetValue(s, "name").AsString() == "iOS");
        var iosOptions = iosSection + ".options";

        // The data categories the app collects, as iOS declares them.
        var expected = new[] { "user_id", "device_id", "gameplay_content",
            "product_interaction", "purchase_history", "customer_support",
            "audio_data", "other_user_content", "coarse_location" };
        var missing = expected.Where(ios => !HasCollectedType(presets, iosOptions, ios)).ToList();
        Check(iosSection != null && missing.Count == 0,
            "ios preset: identifiers, gameplay, purchases, support, voice clips, public profile and country are declared, linked, for app functionality (wrong: "
            + string.Join(", ", missing) + ")");
        // Crash data is collected, not linked to the user.
        Check(presets.GetValue(iosOptions, "privacy/collected_data/crash_data/collected").AsBool() &&
              !presets.GetValue(iosOptions, "privacy/collected_data/crash_data/linked_to_user").AsBool() &&
              presets.GetValue(iosOptions, "privacy/collected_data/crash_data/collection_purposes").AsInt32() == 2,
            "ios preset: crash data is declared collected, not linked to the user, for app functionality");
        // No tracking and no email collection: the feedback form has no
        // email field.
        var iosKeys = iosSection == null
            ? Array.Empty<string>()
            : presets.GetSectionKeys(iosOptions);
        Check(!presets.GetValue(iosOptions, "privacy/tracking_enabled").AsBool()
              && !iosKeys.Any(k => k.EndsWith("/email/collected"))
              && !iosKeys.Any(k => k.StartsWith("privacy/tracking/")),
            "ios preset: no tracking, and nothing else (email address included: the feedback form has no email field) is declared collected");
        // ITSAppUsesNonExemptEncryption = false comes from Godot's default
        // Info.plist template, not this preset — no duplicate key stands in.
        Check(!presets.GetValue(iosOptions, "application/additional_plist_content")
                  .AsString().Contains("ITSAppUsesNonExemptEncryption"),
            "ios preset: ITSAppUsesNonExemptEncryption = false comes from Godot's Info.plist template, not a duplicate here");
    }

    private void CheckIapExportPresets()
    {
        // Only the iOS preset exports godot-iap; desktop exports ship no
        // platform addon at all.
        var presets = new ConfigFile();
        presets.Load(ExportPresetsPath);
        // Only the preset headers are kept; their ".options" sections are looked up from each
        // header. The count of at least 4 makes sure the desktop presets were actually found.
        var sections = presets.GetSections()
            .Where(s => s.StartsWith("preset.") && !s.EndsWith(".options"))
            .ToList();
        var iosSection = sections.FirstOrDefault(s =>
            presets.GetValue(s, "name").AsString() == "iOS");
        Check(iosSection != null
              && HasIosIapPlugin(presets.GetValue(iosSection + ".options", "plugins/godot-iap", string.Empty).AsString())
              && sections.Where(s => s != iosSection).All(s =>
                  !HasIosIapPlugin(presets.GetValue(s + ".options", "plugins/godot-iap", string.Empty).AsString()))
              && sections.Count >= 4,
            "iap preset: only the iOS preset exports addons/godot-iap; every desktop preset excludes it");
        // The godot-iap frameworks' MinimumOSVersion is 17.0, so the preset's
        // iOS minimum must match it.
        Check(iosSection != null && presets
                  .GetValue(iosSection + ".options", "application/min_ios_version", string.Empty)
                  .AsString() == "17.0",
              "iap preset: the iOS minimum is 17.0, the godot-iap frameworks' MinimumOSVersion");
        // iPhone only: targeted device family 0.
        Check(iosSection != null && presets
                  .GetValue(iosSection + ".options", "application/targeted_device_family", -1)
                  .AsInt32() == 0,
              "ios preset: targeted device family is iPhone only (0), no iPad build for v1");
    }

    /// <summary>
    /// True when the iOS preset declares the data type collected, linked to the user, for app
    /// functionality (collection purpose 2).
    /// </summary>
    private static bool HasCollectedType(ConfigFile presets, string iosOptions, string type) =>
        presets.GetValue(iosOptions, $"privacy/collected_data/{type}/collected").AsBool()
        && presets.GetValue(iosOptions, $"privacy/collected_data/{type}/linked_to_user").AsBool()
        && presets.GetValue(iosOptions, $"privacy/collected_data/{type}/collection_purposes").AsInt32() == 2;

    /// <summary>True when a preset's plugins/godot-iap option turns the plugin on.</summary>
    private static bool HasIosIapPlugin(string option) => bool.TryParse(option, out bool on) && on;
}
