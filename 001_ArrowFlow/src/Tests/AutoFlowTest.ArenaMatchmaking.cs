/*
 * Drives the arena screens through scripted scenarios and checks what they show. It covers
 * ghost-duel rounds on the level scene and the lobby's "Find a match" queue. Each scenario swaps
 * OnlineEconomy.RpcForTest for a stub that answers chosen RPC names with fixed JSON, usually
 * synchronously. The checks can therefore run right after the press or _Process tick that caused
 * the request. Each method saves the static state it touches (RPC hook, tickets, active match,
 * motion setting) and puts it back in a finally block. Because of that, the checks can run one
 * after another on the same shared statics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using Godot;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest : Node
    {
        /// <summary>
        /// Checks that a ghost duel that has already ended or cannot be read offers no next round,
        /// in both the waiting card and the level overlay. Checks that a live or unreachable duel
        /// still deals round 2, and that a refused submit shows the result or a retry depending on
        /// the duel's status.
        /// </summary>
        private async Task CheckArenaGhostRound()
        {
            // Saved so the finally block can rebuild the active match and restore the RPC hook for
            // the tests that run after this one.
            ArenaMatch matchBefore = ArenaMatch.Active;
            Func<string, string, Action<NakamaResponse>, bool> rpcBefore = OnlineEconomy.RpcForTest;
            LevelScene ls = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
            AddChild(ls);
            // Lets one frame pass with the level scene in the tree before GameManager.Instance is
            // read.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            GameManager game = GameManager.Instance;
            try
            {
                // 1) The lobby: a ghost duel that has been decided, that is not "active", or that cannot be
                //    read offers no next round.
                foreach (string status in new[] { "complete", "expired", "waiting_for_opponent" })
                {
                    // Reuses the active fixture and swaps only its quoted status word, so each
                    // pass differs from the live duel in nothing but its status.
                    ArenaMatch decided = GhostMatch(GhostActiveJson.Replace("\"active\"", "\"" + status + "\""));
                    Check(decided.NextUnplayedRoundIndex == null,
                        "arena ghost: a " + status + " duel offers no next round");
                }
                Check(GhostMatch(GhostActiveJson).NextUnplayedRoundIndex == 1,
                    "arena ghost: an active duel still offers its next round");
                // The waiting card (round played, opponent not yet) offers Next Round only
                // while the duel is live; once the opponent has finished the card turns to the opponent's result and Next goes.
                ArenaMatch decidedGhost = GhostMatch(GhostActiveJson);
                ArenaRoundResultPanel card = new ArenaRoundResultPanel();
                AddChild(card);
                card.ConfigureProgress(decidedGhost);
                Check(card.TitleForTest == "Waiting on opponent" && card.NextRoundOfferedForTest && card.PollingForTest,
                    "arena ghost: (setup) the waiting card offers the next round and polls");
                // Feeds a poll answer straight to the card instead of waiting for its timer, so
                // each answer's effect can be checked at once.
                card.OnPolledForTest(ArenaDuels.ParseDuel(GhostActiveJson));
                Check(card.TitleForTest == "Waiting on opponent" && card.PollingForTest,
                    "arena ghost: an answer that says the duel is still on changes nothing");
                card.OnPolledForTest(ArenaDuels.ParseDuel(GhostDecidedJson));
                Check(card.TitleForTest == "Duel lost" && !card.PrimaryVisibleForTest && !card.PollingForTest,
                    "arena ghost: the waiting card switches to \"Duel lost\" with no Next Round, and stops polling (got \"" + card.TitleForTest + "\")");
                // The card is a throwaway added to this node; freeing it keeps it from polling or
                // drawing in later scenarios.
                card.QueueFree();
                ArenaMatch decided2 = GhostMatch(GhostActiveJson);
                // A fresh casual run gives a new CurrentRun reference, so comparing it with
                // setupRun afterwards shows whether Next Round started another run.
                game.StartCasual(1, RunMode.Softcore);
                RunRecord setupRun = game.CurrentRun;
                ArenaRoundResultPanel overlay = ls.ShowArenaOverlayForTest();
                overlay.ConfigureProgress(decided2);
                // The duel answers "complete" when Next Round is pressed: show the duel result, load no board.
                OnlineEconomy.RpcForTest = (rpc, payload, done) =>
                {
                    done(new NakamaResponse(NakamaFailure.None, GhostDecidedJson));
                    return true;
                };
                overlay.OnNextRound();
                Check(ls.ArenaOverlay == overlay && overlay.TitleForTest == "Duel lost" && !overlay.PrimaryVisibleForTest && game.CurrentRun == setupRun,
                    "arena ghost: Next Round on a duel that just ended shows the duel result and loads no board (got \"" + overlay.TitleForTest + "\")");
                // A duel that cannot be reached keeps the current behaviour: round 2 is dealt. So does a
                // reply that does not say the duel is won or lost.
                foreach (var (failure, text) in new[]
                {
                    (NakamaFailure.None, GhostActiveJson),
                    (NakamaFailure.Network, "")
                })
                {
                    // Each pass rebuilds the match, the run and the overlay so that the previous
                    // pass's round 2 does not satisfy this pass's checks.
                    decided2 = GhostMatch(GhostActiveJson);
                    game.StartCasual(1, RunMode.Softcore);
                    setupRun = game.CurrentRun;
                    overlay = ls.ShowArenaOverlayForTest();
                    overlay.ConfigureProgress(decided2);
                    // Each pass's lambda captures that pass's own failure and text, because the
                    // foreach variable is fresh on every iteration.
                    OnlineEconomy.RpcForTest = (rpc, payload, done) => { done(new NakamaResponse(failure, text)); return true; };
                    overlay.OnNextRound();
                    // Round 2 counts as dealt only if three things hold: the overlay was closed, a
                    // new run replaced setupRun, and that run's DuelRound matches the positional
                    // pattern of duel "d-ghost" at round index 1.
                    bool nextRoundDealt = ls.ArenaOverlay == null && game.CurrentRun != setupRun
                        && game.CurrentRun?.DuelRound is ("d-ghost", 1);
                    Check(nextRoundDealt, "arena ghost: Next Round starts round 2 when the duel is still on or cannot be read (" + failure + ")");
                }
                // A move submitted on a duel that has already ended: the duel is reloaded and its result shown,
                // with no "Round not counted" and no retry. With the duel still live a retry is offered instead.
                decided2 = GhostMatch(GhostActiveJson);
                overlay = ls.ShowArenaOverlayForTest();
                // Clearing the toast first means an empty CurrentText afterwards proves this
                // refusal raised no toast.
                InfoToast.ResetForTest();
                OnlineEconomy.RpcForTest = (rpc, payload, done) =>
                {
                    done(new NakamaResponse(NakamaFailure.None, GhostDecidedJson));
                    return true;
                };
                // The refusal triggers a reload of the duel through the stubbed RPC, and that
                // reply decides between the result card and the retry card.
                ls.RejectArenaRunForTest(new RunRecord(1, RunMode.Softcore, false));
                Check(overlay.TitleForTest == "Duel lost" && InfoToast.CurrentText == "",
                    "arena ghost: a refused submit on a decided duel shows the duel result, no error (got \"" + overlay.TitleForTest + "\", toast \"" + InfoToast.CurrentText + "\")");
                decided2 = GhostMatch(GhostActiveJson);
                overlay = ls.ShowArenaOverlayForTest();
                OnlineEconomy.RpcForTest = (rpc, payload, done) =>
                {
                    done(new NakamaResponse(NakamaFailure.None, GhostActiveJson));
                    return true;
                };
                ls.RejectArenaRunForTest(new RunRecord(1, RunMode.Softcore, false));
                Check(overlay.TitleForTest == "Round not counted",
                    "arena ghost: a refused submit on a live duel still offers a retry");
            }
            finally
            {
                OnlineEconomy.RpcForTest = rpcBefore;
                InfoToast.ResetForTest();
                // Begin rebuilds the match only from the fields passed here. With no earlier
                // match, Cancel leaves none active.
                if (matchBefore != null)
                {
                    ArenaMatch.Begin(matchBefore.DuelId, matchBefore.Code, matchBefore.BestOf, matchBefore.IsCreator, matchBefore.OpponentName);
                }
                else
                {
                    ArenaMatch.Cancel();
                }
                // Leaves a plain casual run in place before the level scene is freed.
                game.StartCasual(1, RunMode.Softcore);
                ls.QueueFree();
            }
        }

        // The duel lobby's Find a match: join the queue, poll until matched, show the duel.

        private static NakamaResponse Answer(string body) => new NakamaResponse(NakamaFailure.None, body);

        /// <summary>
        /// Each check is awaited to completion before the next starts, since all of them share the
        /// static RPC hook, ticket count and active match.
        /// </summary>
        private async Task CheckArenaMatchmaking()
        {
            await CheckArenaMatchFlow();
            await CheckArenaMatchCancelAndErrors();
            await CheckArenaMatchHiddenAndGates();
            await CheckArenaMatchRecordedRun();
            CheckArenaMatchWording();
        }

        /// <summary>
        /// Walks the happy path of matchmaking: join, one searching poll, one matched poll, the
        /// found beat, then entry into round 0. The clock is advanced by calling _Process with
        /// chosen deltas instead of waiting real frames.
        /// </summary>
        private async Task CheckArenaMatchFlow()
        {
            Func<string, string, Action<NakamaResponse>, bool> rpcBefore = OnlineEconomy.RpcForTest;
            int? ticketsBefore = OnlineEconomy.Tickets;
            Action<ArenaMatch, int> enterBefore = ArenaDuels.EnterRoundForTest;
            ArenaLobbyScreen lobby = new ArenaLobbyScreen();
            List<string> calls = new List<string>();
            string joinPayload = null;
            int statusCalls = 0;
            (ArenaMatch, int)? entered = null;
            try
            {
                ArenaDuelStore.ResetForTest();
                OnlineEconomy.SetTickets(2);
                // Join answers "searching"; the first poll is still searching, the second matched.
                OnlineEconomy.RpcForTest = (rpc, payload, done) =>
                {
                    calls.Add(rpc);
                    if (rpc == "arena_match_join")
                    {
                        joinPayload = payload;
                        done(Answer(MatchSearchingJson));
                    }
                    else if (rpc == "arena_match_status")
                    {
                        // The pre-increment makes the first status call (statusCalls becomes 1)
                        // answer searching with searching_s set to 2, and the second (statusCalls
                        // becomes 2) answer matched.
                        done(Answer(++statusCalls < 2 ? MatchSearchingJson.Replace("\"searching_s\":0", "\"searching_s\":2") : MatchMatchedJson));
                    }
                    else
                    {
                        // Any other RPC is reported as not handled and is still logged in calls,
                        // which the last check uses to prove no friend-duel RPC was sent.
                        return false;
                    }
                    return true;
                };
                // Replaces the real round entry with a recorder, keeping the lobby from opening a
                // level during the test.
                ArenaDuels.EnterRoundForTest = (match, round) => entered = (match, round);
                AddChild(lobby);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Check(lobby.IsChooseForTest, "arena match: the lobby opens on the two cards");

                lobby.PressFindMatchForTest();
                Check(lobby.IsSearchingForTest && joinPayload == "{\"best_of\":3}",
                    "arena match: Find a match joins the queue with the best-of (" + joinPayload + ")");
                Check(OnlineEconomy.Tickets == 2, "arena match: joining spends no ticket");

                // 1.9 s is just under the poll interval, so no status call yet. Adding 0.2 s
                // brings the total to 2.1 s and triggers the first poll.
                lobby._Process(1.9);
                Check(statusCalls == 0, "arena match: no poll before ~2 s");
                lobby._Process(0.2);
                Check(statusCalls == 1 && lobby.IsSearchingForTest, "arena match: the first poll after ~2 s says still searching");
                ArenaMatchSearchView view = lobby.SearchViewForTest;
                Check(view != null && view.ClockText == "0:00", "arena match: the timer starts at 0:00");

                // Another 2.1 s crosses the interval again, so the second poll runs, answers
                // matched, and switches the lobby to the found screen.
                lobby._Process(2.1);
                Check(statusCalls == 2 && lobby.IsFoundForTest, "arena match: the second poll says matched, the found screen shows");
                Check(entered == null, "arena match: the duel does not open before the found beat");
                // Tickets were set to 2 and are 1 here. No local code spends a ticket, so the
                // count must come from the matched reply.
                Check(OnlineEconomy.Tickets == 1, "arena match: the ticket count follows the matched answer");
                Check(ArenaDuelStore.All.Any(e => e.DuelId == "d-match" && e.Role == "opponent"),
                    "arena match: the duel is remembered under My Duels with this player's side");

                // 1.3 s of found beat passes before the lobby hands the duel to EnterRoundForTest.
                lobby._Process(1.3);
                Check(entered.HasValue && entered.Value.Item2 == 0 && entered.Value.Item1.DuelId == "d-match"
                        && entered.Value.Item1.RoundLevelIds.SequenceEqual(new[] { 41, 17, 88 }),
                    "arena match: matched opens round 0 of the matched duel");
                Check(entered?.Item1.OpponentName == "BraveBison427" && entered?.Item1.OpponentCountry == "US"
                        && entered?.Item1.OpponentAvatarUrl == "avatar:07|frame:orbit",
                    "arena match: the opponent shows their real name, flag and avatar");
                Check(!calls.Contains("arena_create_duel") && !calls.Contains("arena_join_duel"),
                    "arena match: no friend-duel RPC is involved");
            }
            finally
            {
                lobby.QueueFree();
                ArenaDuels.EnterRoundForTest = enterBefore;
                OnlineEconomy.RpcForTest = rpcBefore;
                // Restores the saved nullable count as it was, null included.
                OnlineEconomy.SetTickets(ticketsBefore);
                ArenaMatch.Cancel();
            }
        }

        /// <summary>
        /// Covers the ways a search ends without a normal match: cancel, a late cancel or late join
        /// that still matched, a vanished queue entry, lost polls, refused or failed joins, being
        /// offline, and having no ticket. Scenarios run in order on one lobby, each starting from
        /// the lobby's choose screen.
        /// </summary>
        private async Task CheckArenaMatchCancelAndErrors()
        {
            Func<string, string, Action<NakamaResponse>, bool> rpcBefore = OnlineEconomy.RpcForTest;
            int? ticketsBefore = OnlineEconomy.Tickets;
            ArenaLobbyScreen lobby = new ArenaLobbyScreen();
            List<string> calls = new List<string>();
            // The stub reads these captured locals on every call, so each scenario reconfigures
            // the server by reassigning them.
            string join = MatchSearchingJson;
            string status = MatchSearchingJson;
            string cancel = "{\"status\":\"cancelled\"}";
            NakamaFailure joinFailure = NakamaFailure.None;
            NakamaFailure statusFailure = NakamaFailure.None;
            // Under the "defer" sentinel the join callback is kept here and not answered, so the
            // test can deliver the join reply after the player has already left.
            Action<NakamaResponse> lateJoin = null;
            try
            {
                ArenaDuelStore.ResetForTest();
                OnlineEconomy.SetTickets(2);
                OnlineEconomy.RpcForTest = (rpc, payload, done) =>
                {
                    calls.Add(rpc);
                    if (rpc == "arena_match_join" && join == "defer")
                    {
                        lateJoin = done;
                    }
                    else if (rpc == "arena_match_join")
                    {
                        done(new NakamaResponse(joinFailure, join));
                    }
                    else if (rpc == "arena_match_status")
                    {
                        done(new NakamaResponse(statusFailure, status));
                    }
                    else if (rpc == "arena_match_cancel")
                    {
                        done(Answer(cancel));
                    }
                    else
                    {
                        return false;
                    }
                    return true;
                };
                ArenaDuels.EnterRoundForTest = (match, round) => { };
                AddChild(lobby);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

                // Cancel: the server leaves the queue, the lobby returns, nothing is spent or remembered.
                lobby.PressFindMatchForTest();
                // One 2.1 s tick lets a searching poll run before Cancel is pressed.
                lobby._Process(2.1);
                lobby.PressCancelSearchForTest();
                Check(calls.Contains("arena_match_cancel") && lobby.IsChooseForTest && OnlineEconomy.Tickets == 2
                    && ArenaDuelStore.All.Count == 0,
                    "arena match: Cancel returns to the lobby, spends no ticket, makes no duel");

                // A cancel that comes back "matched" plays the match after all.
                cancel = MatchMatchedJson;
                lobby.PressFindMatchForTest();
                lobby.PressCancelSearchForTest();
                Check(lobby.IsFoundForTest && ArenaDuelStore.All.Count == 1,
                    "arena match: a cancel that comes too late plays the match");
                lobby.PressBackForTest();
                Check(lobby.IsChooseForTest, "arena match: Back from the found screen returns to the lobby");

                // A match made after the player left the search stays in My Duels and does not start.
                ArenaDuelStore.ResetForTest();
                OnlineEconomy.SetTickets(2);
                ArenaMatch.Cancel();
                cancel = "{\"status\":\"cancelled\"}";
                join = "defer";
                lobby.PressFindMatchForTest();
                lobby.PressBackForTest();
                // Delivers the held join reply only after Back, imitating a match the server made
                // once the player had left the search.
                lateJoin?.Invoke(Answer(MatchMatchedJson));
                Check(lobby.IsChooseForTest && ArenaMatch.Active == null
                    && ArenaDuelStore.All.Any(e => e.DuelId == "d-match") && OnlineEconomy.Tickets == 1,
                    "arena match: a match made after leaving the search waits in My Duels and does not start");
                // Puts the join reply back to searching so the later scenarios' Find presses start
                // a normal search.
                join = MatchSearchingJson;

                // A duel that vanished while queued ("none") returns to the lobby, charged nothing.
                ArenaDuelStore.ResetForTest();
                OnlineEconomy.SetTickets(2);
                // A queue answer of "none" must end the search. The 2.1 s tick makes the first
                // poll receive it.
                status = "{\"status\":\"none\"}";
                lobby.PressFindMatchForTest();
                lobby._Process(2.1);
                Check(lobby.IsChooseForTest && OnlineEconomy.Tickets == 2,
                    "arena match: a \"none\" answer returns to the lobby, nothing charged");

                // Three lost polls in a row end the search quietly instead of polling forever.
                status = MatchSearchingJson;
                statusFailure = NakamaFailure.Network;
                lobby.PressFindMatchForTest();
                for (int i = 0; i < 2; i++)
                {
                    lobby._Process(2.1);
                }
                Check(lobby.IsSearchingForTest, "arena match: one or two lost polls keep searching");
                lobby._Process(2.1);
                Check(lobby.IsChooseForTest && OnlineEconomy.Tickets == 2,
                    "arena match: repeated lost polls end the search quietly, nothing charged");
                statusFailure = NakamaFailure.None;

                // A refused join and a failed join return to the lobby, nothing charged.
                join = "{\"code\":9,\"message\":\"no arena ticket\"}";
                joinFailure = NakamaFailure.InvalidArgument;
                lobby.PressFindMatchForTest();
                Check(lobby.IsChooseForTest, "arena match: a refused join returns to the lobby");
                join = "oops";
                joinFailure = NakamaFailure.Network;
                lobby.PressFindMatchForTest();
                Check(lobby.IsChooseForTest && OnlineEconomy.Tickets == 2,
                    "arena match: a failed join returns to the lobby, nothing charged");

                // Not signed in: Find a match asks nothing and stays where it is.
                OnlineEconomy.RpcForTest = null;
                int callsBefore = calls.Count;
                lobby.PressFindMatchForTest();
                Check(lobby.IsChooseForTest && calls.Count == callsBefore,
                    "arena match: offline, Find a match asks nothing and stays in the lobby");

                // With no ticket, Find a match opens the tickets drawer instead.
                OnlineEconomy.RpcForTest = (rpc, payload, done) =>
                {
                    calls.Add(rpc);
                    return false;
                };
                OnlineEconomy.SetTickets(0);
                callsBefore = calls.Count;
                lobby.PressFindMatchForTest();
                Check(lobby.IsChooseForTest && calls.Count == callsBefore && lobby.TicketDrawerForTest != null,
                    "arena match: with no ticket, Find a match opens the tickets drawer instead");
            }
            finally
            {
                lobby.QueueFree();
                ArenaDuels.EnterRoundForTest = null;
                OnlineEconomy.RpcForTest = rpcBefore;
                OnlineEconomy.SetTickets(ticketsBefore);
                ArenaMatch.Cancel();
            }
        }

        /// <summary>
        /// Checks that the searching screen freezes its clock, pulse and polling while the lobby is
        /// hidden. It also checks that ReducedMotion stills the pulse, that steady-state frames
        /// allocate nothing, and that the clock reads m:ss.
        /// </summary>
        private async Task CheckArenaMatchHiddenAndGates()
        {
            Func<string, string, Action<NakamaResponse>, bool> rpcBefore = OnlineEconomy.RpcForTest;
            int? ticketsBefore = OnlineEconomy.Tickets;
            bool reducedBefore = ArrowFlow.UI.MotionSettings.ReducedMotion;
            ArenaLobbyScreen lobby = new ArenaLobbyScreen();
            int statusCalls = 0;
            try
            {
                ArenaDuelStore.ResetForTest();
                OnlineEconomy.SetTickets(2);
                OnlineEconomy.RpcForTest = (rpc, payload, done) =>
                {
                    // Only status calls are counted, so the join sent by Find a match does not
                    // show up in statusCalls.
                    if (rpc == "arena_match_status")
                    {
                        statusCalls++;
                    }
                    done(Answer(MatchSearchingJson));
                    return true;
                };
                // Motion is switched on first, so a still ring while hidden is down to hiding and
                // not to the motion setting.
                MotionSettings.ReducedMotion = false;
                AddChild(lobby);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                lobby.PressFindMatchForTest();
                ArenaMatchSearchView view = lobby.SearchViewForTest;
                // One more frame lets the search view enter the tree before its ring and clock are
                // read.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

                // Hidden: nothing moves and no poll runs, for as long as it stays hidden.
                lobby.Visible = false;
                double ringBefore = view.RingForTest.Elapsed;
                // Ten ticks of 2.1 s each add up to 21 s hidden, enough for several polls and a
                // clock change if hiding did not stop them.
                for (int i = 0; i < 10; i++)
                {
                    lobby._Process(2.1);
                    view._Process(2.1);
                    view.RingForTest._Process(2.1);
                }
                Check(statusCalls == 0, "arena match: no poll while the screen is hidden");
                Check(view.ClockText == "0:00" && view.RingForTest.Elapsed == ringBefore,
                    "arena match: the clock and the pulse stand still while hidden");
                lobby.Visible = true;
                // A single 2.1 s tick after showing gives exactly one poll, which also proves the
                // 21 s spent hidden did not build up into extra polls.
                lobby._Process(2.1);
                Check(statusCalls == 1, "arena match: polling resumes when the screen shows again");

                // ReducedMotion holds the pulse still.
                MotionSettings.ReducedMotion = true;
                double pulseBefore = view.RingForTest.Elapsed;
                view.RingForTest._Process(1.0);
                view._Process(1.0);
                Check(view.RingForTest.Elapsed == pulseBefore, "arena match: under ReducedMotion the ring does not animate");
                MotionSettings.ReducedMotion = false;

                // No allocation per frame on the searching screen, and the clock reads m:ss.
                for (int s = 0; s <= 150; s++)
                {
                    ArenaMatchSearchView.FormatClock(s);
                }
                for (int i = 0; i < 40; i++)
                {
                    view._Process(0.016);
                    view.RingForTest._Process(0.016);
                }
                // GC.GetAllocatedBytesForCurrentThread counts bytes allocated on this thread only,
                // so the difference covers exactly the frames run in between.
                long before = System.GC.GetAllocatedBytesForCurrentThread();
                for (int i = 0; i < 2000; i++)
                {
                    view._Process(0.016);
                    view.RingForTest._Process(0.016);
                }
                long delta = System.GC.GetAllocatedBytesForCurrentThread() - before;
                Check(delta == 0, "arena match perf: the searching screen allocates 0 bytes per frame (" + delta + " B over 2000 frames)");
                // 75 s is 1 whole minute and 15 s, giving "1:15". 5 s keeps the minute at 0 and
                // pads the seconds to two digits, giving "0:05".
                Check(ArenaMatchSearchView.FormatClock(75) == "1:15" && ArenaMatchSearchView.FormatClock(5) == "0:05",
                    "arena match: the timer reads m:ss");
            }
            finally
            {
                ArrowFlow.UI.MotionSettings.ReducedMotion = reducedBefore;
                lobby.QueueFree();
                OnlineEconomy.RpcForTest = rpcBefore;
                OnlineEconomy.SetTickets(ticketsBefore);
                ArenaMatch.Cancel();
            }
        }
    }
}
