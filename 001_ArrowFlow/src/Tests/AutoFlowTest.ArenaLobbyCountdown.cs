/*
 * Adds five private Arena checks to the partial AutoFlowTest node: the Home gate, lobby create and
 * join, result-panel layout, the countdown overlay and how it locks LevelScene, and result-panel
 * wording. Each check builds real scenes or nodes as children and swaps in test hooks: the arena
 * override, the RPC stub, the token-request hook and the audio callback. It then asserts through
 * Check. The checks share static state (ArenaMatch.Active, OnlineEconomy.RpcForTest,
 * OnlineRuns.TokenRequestForTest, Progress, InfoToast), so each restores or resets what it touched
 * in a finally block. Time moves by calling Advance or _Process with chosen deltas rather than
 * waiting on frames, so every timing threshold is hit exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    // -------------------------------------------------------------------------------
    // Home / arena gate.
    // -------------------------------------------------------------------------------

    /// <summary>
    /// Arena is gated by ArenaEnabled. With the override forced off, Home shows no Arena
    /// card, activating the Arena destination opens no lobby, and clearing a level raises
    /// no Arena toast. With no override the card is shown.
    /// </summary>
    private void CheckArenaHiddenInRelease()
    {
        // Local helper that searches every descendant (recursive, owned or not) for a HomeModeCard
        // titled "Arena", so the card is found however deep Home nests it.
        bool HasArena(Node home) => home.FindChildren("*", "", true, false).OfType<HomeModeCard>()
            .Any(d => d.Title == "Arena");
        var progress = Progress.Instance;
        // Starts from blank progress so unlocks from earlier checks can't decide what Home shows;
        // progress is reset again in finally.
        progress.ResetProgress();
        // Clears any toast left behind so the empty-text check below sees only what
        // CheckUnlockToasts raises.
        InfoToast.ResetForTest();
        try
        {
            // Forced OFF: no card, and no route into the screen.
            HomeScreen.ArenaEnabledForTest = false;
            // A fresh Home instance is loaded after the override is set; the same scene is loaded
            // again below for the no-override case.
            HomeScreen off = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
            AddChild(off);
            Check(!HasArena(off), "arena gate: forced off shows no Arena card");
            // Simulates a pending Arena unlock being activated; the check only looks at Home's
            // direct children for a lobby.
            off.ActivateCard(HomeScreen.UnlockDestination.Arena);
            Check(!off.GetChildren().OfType<ArenaLobbyScreen>().Any(), "arena gate: a pending Arena unlock opens nothing when forced off");
            off.QueueFree();
            // With the gate off, clearing a level raises no Arena toast.
            LevelScene.CheckUnlockToasts(campaign: 3, levelNumber: 4);
            // An empty string means nothing was raised since ResetForTest.
            Check(InfoToast.CurrentText == "", "arena gate: clearing level 4 raises no Arena toast when forced off");

            // No override: the shipping setting shows the card.
            HomeScreen.ArenaEnabledForTest = null;
            HomeScreen on = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
            AddChild(on);
            // Both halves must hold: the shipping ArenaEnabled flag is on and the card is actually
            // built, so a build with Arena switched off fails here.
            Check(HomeScreen.ArenaEnabled && HasArena(on), "arena gate: with no override every build shows the Arena card");
            on.QueueFree();
        }
        finally
        {
            // Restored to null even if a check throws, so later checks see the shipping setting
            // rather than the forced-off one.
            HomeScreen.ArenaEnabledForTest = null;
            InfoToast.ResetForTest();
            progress.ResetProgress();
        }
    }

    // -------------------------------------------------------------------------------
    // Arena lobby: create / join wiring against stubbed server responses.
    // -------------------------------------------------------------------------------

    /// <summary>
    /// Create calls `arena_create_duel` and its success — a real code, duel and round list —
    /// lands on the waiting screen with that code and leaves the match in `ArenaMatch.Active`;
    /// Join with a wrong code calls `arena_join_duel`, shows the NOT_FOUND copy and stays on
    /// the Join screen without starting a match.
    /// </summary>
    private void CheckArenaLobbyCreateJoin()
    {
        // The stub and the active match are saved so finally can put back whatever earlier code
        // had installed.
        var priorRpc = OnlineEconomy.RpcForTest;
        var priorMatch = ArenaMatch.Active;

        try
        {
            string calledRpc = null;
            // The stub records which RPC was named and calls done before returning true, so the
            // lobby's response handling finishes inside the press call and the checks below need
            // no frame wait.
            OnlineEconomy.RpcForTest = (rpc, payload, done) =>
            {
                calledRpc = rpc;
                // A success body with duel id d1, code 4821, best-of 3 and three round level ids;
                // the assertions below compare against these values.
                done(new NakamaResponse(NakamaFailure.None,
                    "{\"duel_id\":\"d1\",\"code\":\"4821\",\"best_of\":3,\"round_level_ids\":[214,88,401],\"expires_at\":1700000000}"));
                return true;
            };

            var lobby = new ArenaLobbyScreen();
            AddChild(lobby);
            lobby.PressCreateDuelForTest();
            Check(calledRpc == "arena_create_duel", $"arena create: calls arena_create_duel (got \"{calledRpc}\")");
            // "4821" must come from the server body, not from anything the lobby makes up locally.
            Check(lobby.IsCreateWaitForTest && lobby.PendingCodeForTest == "4821",
                $"arena create: a real duel's code shows on the waiting screen (got \"{lobby.PendingCodeForTest}\")");
            // Three round ids in the body give RoundLevelIds.Count == 3.
            Check(ArenaMatch.Active?.DuelId == "d1" && ArenaMatch.Active.RoundLevelIds.Count == 3,
                "arena create: ArenaMatch.Active carries the server's duel id and round list");
            lobby.QueueFree();
            // Clears Active so the join half starts with no match; the "never starts a match"
            // check below depends on this.
            ArenaMatch.Cancel();

            // The second stub answers every call with a NotFound failure, standing in for a wrong
            // code.
            OnlineEconomy.RpcForTest = (rpc, payload, done) =>
            {
                calledRpc = rpc;
                done(new NakamaResponse(NakamaFailure.NotFound, "not_found"));
                return true;
            };
            var join = new ArenaLobbyScreen();
            AddChild(join);
            // The join screen must be open before a code is entered; entering the code is what
            // triggers the RPC.
            join.PressJoinDuelForTest();
            join.EnterJoinCodeForTest("4821");
            Check(calledRpc == "arena_join_duel", $"arena join: calls arena_join_duel (got \"{calledRpc}\")");
            // NotFound must map to the "That code wasn't found" copy while the screen stays on
            // Join.
            Check(join.IsJoinForTest && join.JoinErrorForTest == "That code wasn't found",
                $"arena join: a bad code shows an error and stays on Join (got \"{join.JoinErrorForTest}\")");
            Check(ArenaMatch.Active == null, "arena join: a refused join never starts a match");
            join.QueueFree();
        }
        finally
        {
            OnlineEconomy.RpcForTest = priorRpc;
            // Begin is passed only id, code, best-of, creator flag and opponent name, so a saved
            // match is rebuilt from those fields alone.
            if (priorMatch != null)
                ArenaMatch.Begin(priorMatch.DuelId, priorMatch.Code, priorMatch.BestOf,
                    priorMatch.IsCreator, priorMatch.OpponentName);
            else
                ArenaMatch.Cancel();
        }
    }

    // -------------------------------------------------------------------------------
    // Arena panels: every state layout-checked.
    // -------------------------------------------------------------------------------

    /// <summary>
    /// Every arena panel state stays on screen with its title and buttons inside the card.
    /// </summary>
    private void CheckArenaPanelLayout()
    {
        // Saved so the finally block can rebuild or cancel the shared match.
        var priorMatch = ArenaMatch.Active;

        try
        {
            // The panel is built directly rather than from a scene, then added to the tree before
            // any state is configured.
            var panel = new ArenaRoundResultPanel();

            // Layout contract for every visible button set on every state: the title fits
            // inside the card, the card is on screen, and the buttons sit inside it.
            void CheckFits(string state)
            {
                // Layout rules checked after every configure: the title sits at least 16 px inside
                // both card edges, and the card lies within the 720×1280 screen.
                var card = panel.CardRectForTest;
                var title = panel.TitleRectForTest;
                Check(title.Position.X >= card.Position.X + 16f && title.End.X <= card.End.X - 16f,
                    $"arena layout ({state}): the title \"{panel.TitleForTest}\" fits inside the card " +
                    $"({title.Position.X:0}-{title.End.X:0} vs {card.Position.X:0}-{card.End.X:0})");
                Check(card.Position.Y >= 0f && card.End.Y <= 1280f &&
                    card.Position.X >= 0f && card.End.X <= 720f, $"arena layout ({state}): the card is on screen");
                // Secondary-button bounds only count while that button is visible; a hidden one
                // passes.
                var secondary = panel.SecondaryRectForTest;
                Check(!panel.SecondaryVisibleForTest ||
                    (secondary.End.Y <= card.End.Y && secondary.Position.X >= card.Position.X &&
                     secondary.End.X <= card.End.X),
                    $"arena layout ({state}): the buttons sit inside the card");
                // The primary button, when shown, must sit between the title's bottom and the
                // secondary button's top.
                if (panel.PrimaryVisibleForTest)
                {
                    var primary = panel.PrimaryRectForTest;
                    Check(primary.End.Y <= secondary.Position.Y && primary.Position.Y >= title.End.Y,
                        $"arena layout ({state}): the primary button sits below the title and above the secondary");
                }
            }

            AddChild(panel);
            // An over-long opponent name stresses the title and score layout.
            var match = ArenaMatch.Begin("d-layout", "LAYOUT", 3, isCreator: true,
                opponentName: "AVeryLongOpponentUsernameThatCannotFit");
            // Marks index 0 as the round in progress; MakeRound numbers that same round as 1.
            match.SetRoundInProgress(0);

            // (1) Not yet played: waiting on the opponent, online and offline.
            var waiting = MakeDuelBody("active", creatorWins: 0, opponentWins: 0, winner: null,
                MakeRound(1, true, false, 21300, null, null),
                MakeRound(2, false, false), MakeRound(3, false, false));
            // Only round 1 has your time (21300 ms, i.e. 21.3 s) and no opponent time, so the
            // round is undecided and the panel shows its waiting state.
            match.ApplyServerState(waiting);
            panel.ConfigureProgress(match, null, isOffline: false);
            CheckFits("waiting");
            // The short waiting title must keep at least Headline size, proving the auto-fit
            // leaves text alone when it already fits.
            Check(panel.TitleSizeForTest >= UiType.Headline,
                "arena layout: the short waiting title needs no shrinking");
            // The same match is reconfigured as offline, which changes the copy, so layout is
            // checked again.
            panel.ConfigureProgress(match, null, isOffline: true);
            CheckFits("waiting offline");

            // (2) Result: won round.
            var wonRound = MakeDuelBody("active", creatorWins: 1, opponentWins: 0, winner: null,
                MakeRound(1, true, true, 21300, 25000, "you"), MakeRound(2, false, false), MakeRound(3, false, false));
            // Round 1 now has both times, 21300 vs 25000 ms, with "you" as winner and a 1–0 score.
            match.ApplyServerState(wonRound);
            panel.ConfigureProgress(match, null, isOffline: false);
            CheckFits("round won");

            // (3) Duel result: Home only.
            var won = MakeDuelBody("complete", creatorWins: 2, opponentWins: 0, winner: "creator",
                MakeRound(1, true, true, 21300, 25000, "you"), MakeRound(2, true, true, 20000, 25000, "you"));
            // Status "complete" with creator at 2–0 gives a decided duel.
            match.ApplyServerState(won);
            panel.ConfigureProgress(match, null, isOffline: false);
            CheckFits("duel won");
            // A decided duel shows no primary button, leaving Home as the only action.
            Check(!panel.PrimaryVisibleForTest, "arena layout: a decided duel leaves Home as the only button");

            // (4) Expired duel.
            var expired = MakeDuelBody("expired", creatorWins: 0, opponentWins: 0, winner: "opponent",
                MakeRound(1, false, false));
            // An expired duel with no wins on either side, where the opponent is named winner.
            match.ApplyServerState(expired);
            panel.ConfigureProgress(match, null, isOffline: false);
            CheckFits("duel expired");

            // (5) Retry (the uncounted outcome).
            panel.ConfigureRetry("No connection to the server, so this round wasn't counted. Check your connection and try again.");
            CheckFits("retry");

            // (6) Submitting: the blocking indicator.
            panel.ConfigureSubmitting();
            CheckFits("submitting");

            // The shared auto-fit: a longer title shrinks rather than overflowing.
            Check(UiType.FitSize(UiType.Bold, "An absurdly long arena round title that never fits", UiType.Display,
                      UiType.Heading, 496f) < UiType.Display,
                "arena layout: the shared auto-fit shrinks an over-long title");
            panel.QueueFree();
        }
        finally
        {
            if (priorMatch != null)
                ArenaMatch.Begin(priorMatch.DuelId, priorMatch.Code, priorMatch.BestOf,
                    priorMatch.IsCreator, priorMatch.OpponentName);
            else
                ArenaMatch.Cancel();
        }
    }

    // -------------------------------------------------------------------------------
    // The three-second countdown.
    // -------------------------------------------------------------------------------

    /// <summary>
    /// The overlay itself: 3 → 2 → 1 → Go inside three seconds, a tick per number, one
    /// chime on Go, the headline that names the round. Driven by Advance(seconds).
    /// </summary>
    private void CheckArenaCountdownUnit()
    {
        var ticks = new List<string>();
        // Every sound name the AudioManager plays is collected in ticks, so the tick and chime
        // counts can be checked.
        AudioManager.TestPlayCallback = ticks.Add;
        try
        {
            // RoundNumber 2 and BestOf 3 feed the headline checked below.
            var cd = new ArenaCountdown { RoundNumber = 2, BestOf = 3 };
            AddChild(cd);
            int goes = 0;
            cd.Go += () => goes++;

            Check(cd.Number == 3 && !cd.IsGoReached, "arena countdown: starts on 3, not yet Go");
            // Elapsed time after each step: 0.016, then 1.016 (shows 2), 2.016 (shows 1), 2.916
            // (still locked), 3.066 (Go), 3.266 (lingering) and 3.866 (finished).
            cd.Advance(0.016);
            Check(cd.Number == 3 && goes == 0, "arena countdown: 3 holds for its full second");
            cd.Advance(1.0);
            Check(cd.Number == 2, $"arena countdown: then 2 (got {cd.Number})");
            cd.Advance(1.0);
            Check(cd.Number == 1 && goes == 0 && !cd.IsGoReached,
                $"arena countdown: then 1, still locked (got {cd.Number})");
            // Just under three seconds in, the board is still locked.
            cd.Advance(0.9);
            Check(!cd.IsGoReached && goes == 0, "arena countdown: just under 3 s the board is still locked");
            // Crossing 3.0 s reaches Go: Number becomes 0 and the Go event fires once.
            cd.Advance(0.15);
            Check(cd.IsGoReached && cd.Number == 0 && goes == 1, "arena countdown: Go fires at 3 s");
            cd.Advance(0.2);
            // Another 0.2 s (3.266 s) must not fire Go again, and the overlay is still up.
            Check(goes == 1 && !cd.IsFinished, "arena countdown: Go fires exactly once and the overlay lingers");
            cd.Advance(0.6);
            // By 3.866 s, about 0.87 s after Go, the linger is over.
            Check(cd.IsFinished, "arena countdown: the overlay finishes after the Go linger");
            // Three coin-click ticks, one each for 3, 2 and 1, and a single chime for Go.
            Check(ticks.Count(n => n == "coin-click") == 3 && ticks.Count(n => n == "chime") == 1,
                $"arena countdown: one tick per number and one chime on Go (heard {string.Join(",", ticks)})");

            // The headline must render no wider than 620 px.
            Check(cd.HeadlineText == "Round 2 of 3 · Make it count" && cd.HeadlineWidth <= 620f,
                $"arena countdown: the headline reads \"Round 2 of 3 · Make it count\" and fits the screen (got \"{cd.HeadlineText}\")");
            // With BestOf 0 the "of N" part is dropped; this instance is never added to the tree,
            // so the headline text can be read without it.
            var solo = new ArenaCountdown { RoundNumber = 1, BestOf = 0 };
            Check(solo.HeadlineText == "Round 1 · Make it count", "arena countdown: no best-of, no \"of N\"");
            cd.QueueFree();
        }
        finally
        {
            // Cleared in finally so later checks don't keep feeding a dead list.
            AudioManager.TestPlayCallback = null;
        }
    }

    /// <summary>
    /// The gates: LevelScene locks the board on a duel round behind the countdown — no taps
    /// at 2.9 s, the board visible — requests the run token at Go, releases the board when
    /// the token arrives, and a casual level is untouched.
    /// </summary>
    private void CheckArenaCountdownGate()
    {
        // GameManager is a shared singleton; finally starts a plain casual run so later checks get
        // a normal state.
        var gm = GameManager.Instance;
        var priorMatch = ArenaMatch.Active;
        LevelScene scene = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
        AddChild(scene);
        GridNode grid = scene.GetNode<GridNode>("GridNode");

        // Taps the first hint target, a move the game itself suggests, so a tap that isn't
        // recorded proves the board is locked rather than that the move was illegal.
        void TapMovable()
        {
            grid.EmitSignal(GridNode.SignalName.ArrowTapped, gm.CurrentState.HintTargets()[0]);
        }

        try
        {
            // A duel must be active before the level starts so the run can be tied to it.
            ArenaMatch.Begin("d-countdown", "CNTDWN", 3, isCreator: true);

            RunRecord requested = null;
            // The hook catches the token request instead of sending it, recording which run asked.
            OnlineRuns.TokenRequestForTest = run => requested = run;

            // The tuple ties level 6 to duel d-countdown at round index 1, which the countdown
            // shows as round 2 of 3.
            gm.StartCasual(6, RunMode.Softcore, ("d-countdown", 1));
            // Rebuilds the board for the new run; after this the countdown should be up.
            scene.RefreshGrid();
            RunRecord run1 = gm.CurrentRun;
            Check(run1.AwaitingGo && run1.TokenStatus == RunTokenStatus.None && requested == null,
                "arena gate: a duel round asks for no run token as it loads");
            Check(scene.IsCountingDown && scene.Countdown is { Number: 3, RoundNumber: 2, BestOf: 3 } &&
                  grid.Visible, "arena gate: the countdown is up over a visible board, for round 2 of 3");

            TapMovable();
            Check(run1.Taps.Count == 0 && gm.CurrentState.Moves == 0,
                "arena gate: a tap during the countdown does nothing");

            // Three frames add up to 2.9 s, just short of Go.
            scene._Process(1.0);
            scene._Process(1.0);
            scene._Process(0.9);
            // The duel clock stays at zero during the countdown and no token has been requested
            // yet.
            Check(scene.IsCountingDown && scene.DuelElapsed(gm.CurrentState) == 0.0 && requested == null,
                "arena gate: 2.9 s in the board is still locked, the duel clock is at zero and no token was requested");
            TapMovable();
            Check(run1.Taps.Count == 0, "arena gate: still no tap at 2.9 s");

            // Another 0.11 s brings the total to 3.01 s, past Go; only now is the token requested,
            // for this exact run.
            scene._Process(0.11);
            Check(!scene.IsCountingDown && ReferenceEquals(requested, run1) && !run1.AwaitingGo,
                "arena gate: at Go the run token is requested");
            Check(scene.IsHoldingForRunToken && grid.Visible,
                "arena gate: the board stays up (not hidden) while the token is on its way");
            TapMovable();
            Check(run1.Taps.Count == 0, "arena gate: no tap until the token arrives");
            // A further 0.3 s while the token is pending must not move the duel clock.
            scene._Process(0.3);
            Check(scene.DuelElapsed(gm.CurrentState) == 0.0, "arena gate: the duel clock waits for the token too");

            // Hands the token to the run, as a server reply would.
            OnlineRuns.FinishTokenRequest(run1, "tok-duel");
            // One short frame lets the scene notice the token and release input.
            scene._Process(0.016);
            Check(!scene.IsHoldingForRunToken && !scene.IsInputHeld && run1.Token == "tok-duel",
                "arena gate: the token releases the board");
            scene._Process(0.5);
            double elapsed = scene.DuelElapsed(gm.CurrentState);
            // The clock counts only time after release: 0.5 s plus at most the 0.016 s frame, so
            // it lands between 0.5 and 0.6 s, excluding both the 3 s countdown and the 0.3 s token
            // wait.
            Check(elapsed > 0.5 && elapsed < 0.6,
                $"arena gate: the duel clock counts only play time, not the 3 s countdown (got {elapsed:0.000})");
            TapMovable();
            Check(run1.Taps.Count == 1, "arena gate: the first tap after Go lands");

            // The Go overlay lingers ~0.6 s, then is gone.
            scene._Process(0.6);
            Check(scene.Countdown == null, "arena gate: the overlay is gone once Go has faded");

            // Restart gets its own fresh countdown.
            scene.OnRestartPressed();
            RunRecord run2 = gm.CurrentRun;
            // A restart makes a new RunRecord for the same duel round that again waits for Go.
            Check(!ReferenceEquals(run2, run1) && run2.DuelRound is ("d-countdown", 1) && run2.AwaitingGo &&
                  scene.IsCountingDown, "arena gate: a restart is the same duel round with a fresh countdown");

            // And a casual level has no countdown at all.
            ArenaMatch.Cancel();
            OnlineRuns.TokenRequestForTest = null;
            gm.StartCasual(6, RunMode.Softcore);
            scene.RefreshGrid();
            Check(scene.Countdown == null && !scene.IsInputHeld && !gm.CurrentRun.AwaitingGo,
                "arena gate: a casual level starts at once, no countdown");
        }
        finally
        {
            OnlineRuns.TokenRequestForTest = null;
            // Leaves GameManager in a plain casual run whatever happened above.
            gm.StartCasual(6, RunMode.Softcore); // restore GameManager state
            // Removed from the tree at once, because QueueFree only frees it at the end of the
            // frame.
            RemoveChild(scene);
            scene.QueueFree();
            if (priorMatch != null)
                ArenaMatch.Begin(priorMatch.DuelId, priorMatch.Code, priorMatch.BestOf,
                    priorMatch.IsCreator, priorMatch.OpponentName);
            else
                ArenaMatch.Cancel();
        }
    }


    /// <summary>
    /// Every result-panel state: a round waiting on the opponent, the offline copy, local
    /// round tracking, a won and a lost round, a decided and an expired duel, and the
    /// uncounted round's retry.
    /// </summary>
    private void CheckArenaRoundResultPanelStates()
    {
        // Saved so the finally block can rebuild or cancel the shared match.
        var priorMatch = ArenaMatch.Active;

        try
        {
            var panel = new ArenaRoundResultPanel();
            AddChild(panel);

            // Best-of 3 gives the "OF 3" in the kicker; round index 0 is the one reported.
            var match = ArenaMatch.Begin("d-panel", "PANEL1", 3, isCreator: true);
            match.SetRoundInProgress(0);

            // (1) An undecided round waits on the opponent: short copy, round kicker, and the
            // score header.
            match.ApplyServerState(MakeDuelBody("active", creatorWins: 0, opponentWins: 0, winner: null,
                MakeRound(1, true, false, 41230, null, null),
                MakeRound(2, false, false), MakeRound(3, false, false)));
            // A null time with online status gives the plain waiting copy.
            panel.ConfigureProgress(match, null, isOffline: false);
            Check(panel.TitleForTest == "Waiting on opponent", $"arena panel: an undecided round waits on the opponent in short copy (got \"{panel.TitleForTest}\")");
            // Round index 0 is shown as "ROUND 1 OF 3".
            Check(panel.KickerForTest == "ROUND 1 OF 3" && panel.ScoreVisibleForTest, $"arena panel: the card names the round and shows the score header (got \"{panel.KickerForTest}\")");
            // A later round is still offered while this one waits.
            Check(panel.NextRoundOfferedForTest && !panel.PrimaryVisibleForTest && !panel.SecondaryVisibleForTest,
                "arena panel: a later round is still free to play while round 0 waits (Ready and the countdown; no Next Round or Home)");

            // (2) Offline says so plainly — nothing is lost.
            panel.ConfigureProgress(match, 41.23, isOffline: true);
            Check(panel.SubtitleForTest == "Playing offline — this will count once you're back online. Nothing is lost.",
                $"arena panel: offline never claims to have lost the run (got \"{panel.SubtitleForTest}\")");

            // (3) Locally submitted rounds are skipped before the server lists them.
            var live = ArenaMatch.Begin("d-local", "LOCAL1", 3, isCreator: true);
            live.ApplyServerState(new ArenaDuelBody
            {
                Status = "active",
                RoundLevelIds = new List<int> { 5, 6, 7 },
            });
            // With nothing marked, index 0 comes first; each local mark moves the next index on,
            // and once all three are marked it is null.
            Check(live.NextUnplayedRoundIndex == 0, "arena match: with nothing submitted the first round is next");
            live.MarkRoundSubmittedLocally(0);
            Check(live.NextUnplayedRoundIndex == 1, "arena match: a locally submitted round is skipped before the server lists it");
            live.MarkRoundSubmittedLocally(1);
            live.MarkRoundSubmittedLocally(2);
            Check(live.NextUnplayedRoundIndex == null, "arena match: every round submitted locally leaves none to play");

            // (4) Round won / lost.
            match.ApplyServerState(MakeDuelBody("active", creatorWins: 1, opponentWins: 0, winner: null,
                MakeRound(1, true, true, yourMs: 40000, oppMs: 45000, winner: "you"),
                MakeRound(2, false, false), MakeRound(3, false, false)));
            panel.ConfigureProgress(match, null, false);
            Check(panel.TitleForTest == "Round won!", $"arena panel: a round you won says so (got \"{panel.TitleForTest}\")");
            match.ApplyServerState(MakeDuelBody("active", creatorWins: 0, opponentWins: 1, winner: null,
                MakeRound(1, true, true, yourMs: 50000, oppMs: 45000, winner: "opponent"),
                MakeRound(2, false, false), MakeRound(3, false, false)));
            panel.ConfigureProgress(match, null, false);
            Check(panel.TitleForTest == "Round lost", $"arena panel: a round you lost says so (got \"{panel.TitleForTest}\")");

            // (5) A decided duel.
            match.SetRoundInProgress(2);
            match.ApplyServerState(MakeDuelBody("complete", creatorWins: 2, opponentWins: 1, winner: "creator",
                MakeRound(1, true, true, yourMs: 40000, oppMs: 45000, winner: "you"),
                MakeRound(2, true, true, yourMs: 50000, oppMs: 45000, winner: "opponent"),
                MakeRound(3, true, true, yourMs: 39000, oppMs: 44000, winner: "you")));
            panel.ConfigureProgress(match, null, false);
            Check(panel.TitleForTest == "You won the duel!" && !panel.PrimaryVisibleForTest,
                $"arena panel: a decided duel shows the win and offers no next round (got \"{panel.TitleForTest}\")");

            // (6) An expired duel reads as a forfeit.
            match.ApplyServerState(MakeDuelBody("expired", creatorWins: 0, opponentWins: 0, winner: "opponent",
                MakeRound(1, false, false)));
            panel.ConfigureProgress(match, null, false);
            Check(panel.TitleForTest == "Duel lost" && panel.SubtitleForTest == "You didn't finish in time.",
                $"arena panel: an expired duel you lost reads as a forfeit (got \"{panel.TitleForTest}\"/\"{panel.SubtitleForTest}\")");

            // (7) An uncounted round offers a retry.
            panel.ConfigureRetry("Ran out of moves — try again.");
            Check(panel.TitleForTest == "Round not counted" && panel.SubtitleForTest == "Ran out of moves — try again."
                  && panel.PrimaryVisibleForTest && panel.PrimaryLabelForTest == "Retry Round",
                "arena panel: an uncounted round always offers a retry");
            panel.QueueFree();
        }
        finally
        {
            // Rebuilds the saved match from its fields, or cancels if there was none.
            if (priorMatch != null)
                ArenaMatch.Begin(priorMatch.DuelId, priorMatch.Code, priorMatch.BestOf,
                    priorMatch.IsCreator, priorMatch.OpponentName);
            else
                ArenaMatch.Cancel();
        }
    }
}
