/*
 * Exercises the arena duel flow: the per-level time cap and server-sent round limits on
 * ArenaMatch, the race bar's fill and warning threshold, the level scene's guarded leave and loss
 * on time, and the between-round result card with its voice strip, Ready and Home buttons. Each
 * check saves the static state it changes (the active ArenaMatch, RPC hooks, voice and text
 * settings) and puts it back in a finally block, so later checks start from the same globals. RPC
 * hooks are swapped for lambdas that record every call and either answer at once with a canned
 * duel body or keep the callback for the test to invoke. CardRoundJson, CardMatch and CardPanel
 * build one mid-duel fixture that the round-card checks reshape with string replacements.
 */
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
    /// <summary>
    /// Default opponent name for the card fixtures; CardPanel also falls back to it when the match
    /// carries no opponent name.
    /// </summary>
    private const string CardLong = "NorthernCardinal6364";

    /// <summary>
    /// Pins the cap table and how server round data overrides it. The expected caps rise 5 s per
    /// level id from 1 to 10 (80 s to 125 s), and levels 33 and 500 both give 240 s, so the cap
    /// stops growing there.
    /// </summary>
    private void CheckArenaLimitLogic()
    {
        // Begin replaces the static Active match, so the one in place before the test is kept here
        // and rebuilt in finally.
        ArenaMatch before = ArenaMatch.Active;
        try
        {
            Check(ArenaMatch.FirstPlayerCapMs(1) == 80000 &&
                  ArenaMatch.FirstPlayerCapMs(10) == 125000 &&
                  ArenaMatch.FirstPlayerCapMs(33) == 240000 && ArenaMatch.FirstPlayerCapMs(500) == 240000,
                "arena limit: the first-player cap is 60 s + 5 s per arrow, 80 s on level 1 up to 240 s on a full board");

            // Arguments, by the fields read back in finally: duel id, code, best-of 3, this side
            // is the creator, no opponent name yet.
            ArenaMatch match = ArenaMatch.Begin("d-limit", "0042", 3, true, null);
            match.ApplyServerState(new ArenaDuelBody
            {
                Status = "active", RoundLevelIds = new List<int> { 1, 10, 33 },
            });
            // No word from the server yet: the limit is the cap for each round's level.
            Check(Math.Abs(match.RoundLimitSeconds(0) - 80) < 1e-9 && Math.Abs(match.RoundLimitSeconds(1) - 125) < 1e-9,
                "arena limit: with no word from the server the limit is the cap for that level");

            // Round 0 now carries a 32000 ms limit, round 1 is already won by the opponent with
            // this side marked as forfeiting, and round 2 has no data.
            match.ApplyServerState(new ArenaDuelBody
            {
                Status = "active", RoundLevelIds = new List<int> { 1, 10, 33 },
                Rounds = new List<ArenaRoundBody>
                {
                    new ArenaRoundBody { LevelId = 1, LimitMs = 32000 },
                    new ArenaRoundBody { LevelId = 10, Winner = "opponent", YouForfeit = true },
                    new ArenaRoundBody { LevelId = 33 },
                },
                OpponentWins = 1, YouName = "Ada", OpponentName = "Bo", YouCountry = "US", OpponentCountry = null,
            });
            // 32000 ms gives 32 s, well under the 80 s level-1 cap, and the server value is still
            // the one used.
            Check(Math.Abs(match.RoundLimitSeconds(0) - 32) < 1e-9, "arena limit: the server's limit (opponent time + 30 s) wins over the cap");
            Check(match.RoundAt(1) is { YouWon: false, YouForfeit: true },
                "arena limit: a forfeited round reads as lost, by forfeit");
            // Nothing has been submitted yet, so the first unplayed round is index 0.
            Check(match.NextUnplayedRoundIndex is 0, "arena limit: round 0 is still yours to play");
            match.MarkRoundSubmittedLocally(0);
            // After round 0 is marked locally, index 1 is skipped because the opponent already won
            // it, leaving index 2, which players see as round 3.
            Check(match.NextUnplayedRoundIndex is 2, "arena limit: a round the other side already took is closed to you — next is round 3");

            Check(match.YouName == "Ada" && match.OpponentName == "Bo" && match.YouCountry == "US" && match.OpponentCountry is null,
                "arena card: both names and the visible flag reach the match (a hidden flag stays empty)");

            // The card is added to the tree before it is configured and is queued for freeing once
            // read.
            var card = new ArenaRoundResultPanel();
            AddChild(card);
            // Pointing the match at round index 1, the forfeited one, is what makes the card show
            // a loss on time.
            match.SetRoundInProgress(1);
            card.ConfigureProgress(match);
            Check(card.TitleForTest == "Round lost" && card.SubtitleForTest == "You ran out of time.",
                $"arena card: a round lost on time says so (got \"{card.TitleForTest}\" / \"{card.SubtitleForTest}\")");
            card.QueueFree();
        }
        finally
        {
            // Rebuilds a match from the saved identity fields only; with nothing saved, the active
            // match is cancelled instead.
            if (before != null) ArenaMatch.Begin(before.DuelId, before.Code, before.BestOf, before.IsCreator, before.OpponentName);
            else ArenaMatch.Cancel();
        }
    }

    /// <summary>
    /// FractionOf divides elapsed by limit and clamps to 0..1: 5/10 gives 0.5, 20/10 clamps to 1,
    /// -1/10 clamps to 0, and a zero limit gives 0.
    /// </summary>
    private void CheckArenaRaceBarUnit()
    {
        Check(ArenaRaceBar.FractionOf(5, 10) == 0.5 && ArenaRaceBar.FractionOf(20, 10) == 1 &&
              ArenaRaceBar.FractionOf(-1, 10) == 0 && ArenaRaceBar.FractionOf(5, 0) == 0,
            "race bar: the fill is elapsed / limit, clamped, and empty with no limit");

        // The bar is never added to the tree, which is why it is released with Free rather than
        // QueueFree.
        var bar = new ArenaRaceBar();
        Check(!bar.Visible, "race bar: hidden until a limit applies");
        bar.SetLimit(60);
        Check(bar.Visible && !bar.IsWarning, "race bar: shows once there is a limit");
        // 47 / 60 is about 0.783, just below the threshold.
        bar.SetElapsed(47);
        Check(!bar.IsWarning, "race bar: still gold at 78% of the limit");
        // 48 / 60 is exactly 0.8, so the warning threshold is inclusive.
        bar.SetElapsed(48);
        Check(bar.IsWarning && Math.Abs(bar.Fraction - 0.8) < 1e-9,
            "race bar: turns to the warning colour at 80% of the limit");
        bar.SetLimit(0);
        Check(!bar.Visible, "race bar: no limit, no bar");
        bar.Free();
    }

    /// <summary>
    /// Drives a real LevelScene through an arena round: race bar placement, the
    /// confirm-before-leave flow, and the loss when the server's limit runs out.
    /// </summary>
    private void CheckArenaRoundLimitAndLeave()
    {
        GameManager manager = GameManager.Instance;
        // The test swaps the RPC hook, so the previous one is kept and restored in finally.
        var savedRpc = OnlineEconomy.RpcForTest;
        ArenaMatch before = ArenaMatch.Active;
        // The scene is built from its packed file and added under the test node so its processing
        // and overlays work as in play.
        var scene = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn")
            .Instantiate<LevelScene>(PackedScene.GenEditState.Disabled);
        AddChild(scene);
        int wentHome = 0;
        // Going home is replaced by a counter, so leaving can be counted without changing screens.
        LevelScene.GoHomeForTest = () => wentHome++;
        try
        {
            var calls = new List<(string Rpc, string Payload)>();
            // The stub records each call and answers it within the call, returning true.
            OnlineEconomy.RpcForTest = (rpc, payload, done) =>
            {
                calls.Add((rpc, payload));
                // Reading the duel gives round 2 an 8 s limit; any other call answers with round 2 forfeited.
                string body = rpc == "arena_get_duel"
                    ? "{\"duel_id\":\"d-race\",\"status\":\"active\",\"round_level_ids\":[3,6,9],"
                      + "\"best_of\":3,\"creator_wins\":0,\"opponent_wins\":0,"
                      + "\"rounds\":[{\"level_id\":3},{\"level_id\":6,\"limit_ms\":8000},{\"level_id\":9}]}"
                    : "{\"duel_id\":\"d-race\",\"status\":\"active\",\"round_level_ids\":[3,6,9],"
                      + "\"best_of\":3,\"creator_wins\":0,\"opponent_wins\":1,"
                      + "\"rounds\":[{\"level_id\":3},{\"level_id\":6,\"winner\":\"opponent\",\"you_forfeit\":true},{\"level_id\":9}]}";
                // Answering before returning means any state from the reply is applied before the
                // caller's next line runs.
                done(new NakamaResponse(NakamaFailure.None, body));
                return true;
            };
            RunRecord? minted = null;
            // Captures the run for which a token is requested, so the test can complete that
            // request itself.
            OnlineRuns.TokenRequestForTest = run => minted = run;

            // Round index 1 is marked in progress and the casual run is tied to the same duel and
            // index; level 6 matches that round's level_id in the stub.
            ArenaMatch.Begin("d-race", "0007", 3, true, null).SetRoundInProgress(1);
            manager.StartCasual(6, RunMode.Softcore, ("d-race", 1));
            scene.RefreshGrid();
            RunRecord run = manager.CurrentRun!;

            // The race bar sits under the clock, with the server's 8 s limit.
            Check(scene.RaceBar.Visible && Math.Abs(scene.RaceBar.LimitSeconds - 8) < 1e-9,
                $"arena limit: the race bar shows under the clock with the server's limit (got {scene.RaceBar.LimitSeconds} s)");
            // The bar's top must be at or below 188 and its top plus 4 at or above-free of 194,
            // the gap named in the message.
            Check(scene.RaceBar.Position.Y >= 188 && scene.RaceBar.Position.Y + 4 <= 194,
                "arena limit: the bar sits between the clock and the round line, overlapping neither");

            // Guarded leave: Home asks, and forfeiting tells the server about round 2.
            calls.Clear();
            // With a duel round in progress, Home opens a confirm overlay instead of leaving.
            scene.OnHomePressed();
            Check(scene.ConfirmOverlay is { Title: "Leave the duel?" } && scene.ConfirmOverlay.Body == "You forfeit this round."
                && wentHome == 0, "arena leave: Home mid-duel asks \"Leave the duel? You forfeit this round.\" instead of leaving");
            // Cancel must close the overlay with no RPC and no navigation, checked by both
            // counters staying put.
            scene.ConfirmOverlay!.OnCancel();
            Check(scene.ConfirmOverlay is null && wentHome == 0 && calls.Count == 0,
                "arena leave: Cancel stays put and forfeits nothing");
            scene.OnHomePressed();
            // Confirming sends one arena_create_duel call carrying forfeit_duel_id and round_index
            // 1, then goes home.
            scene.ConfirmOverlay!.OnConfirm();
            Check(wentHome == 1 && calls.Count == 1 && calls[0].Rpc == "arena_create_duel"
                  && calls[0].Payload.Contains("\"forfeit_duel_id\":\"d-race\"") && calls[0].Payload.Contains("\"round_index\":1"),
                $"arena leave: Leave forfeits round 2 on the server, then goes home (calls {calls.Count}, home {wentHome})");

            // The limit in play: round 2's 8 s.
            ArenaMatch.Begin("d-race", "0007", 3, true, null).SetRoundInProgress(1);
            // The leave ended the earlier run, so the match and run are started again from the
            // same state.
            manager.StartCasual(6, RunMode.Softcore, ("d-race", 1));
            scene.RefreshGrid();
            run = manager.CurrentRun!;
            // A 3.05 s step carries the scene past its start so that Go asks for the run's token.
            scene._Process(3.05);
            Check(minted == run, "arena limit: (setup) Go requests the token");
            // Completing the token request with a fake token lets the run begin; the short frame
            // after it starts the clock.
            OnlineRuns.FinishTokenRequest(run, "tok-race");
            scene._Process(0.016);
            // Cleared so the next check only sees calls made when the limit runs out.
            calls.Clear();

            // About 7 s of 8 is roughly 0.875 of the limit, past the 0.8 warning mark.
            scene._Process(7.0);                                  // elapsed 7 — warning colour, run still on
            Check(scene.ArenaOverlay is null && scene.RaceBar.IsWarning,
                "arena limit: at 7 of 8 s the bar is in its warning colour and the round is still on");
            // The extra 1.2 s takes elapsed to about 8.2 s, past the 8 s limit.
            scene._Process(1.2);                                  // elapsed 8.2 — past the limit
            ArenaRoundResultPanel? card = scene.ArenaOverlay;
            Check(card != null && card.TitleForTest == "Round lost" && card.SubtitleForTest == "You ran out of time.",
                $"arena limit: at the limit the round ends as lost on time (card \"{scene.ArenaOverlay?.TitleForTest}\")");
            // Running out of time sends a forfeit through the RPC hook, just as a confirmed leave
            // does.
            Check(calls.Any(c => c.Payload.Contains("forfeit_duel_id")),
                "arena limit: the server is told, so the round is really lost");
            // Dismisses the result card through its Home action.
            scene.ArenaOverlay?.OnHomeForTest();

            // With no match and no token hook, a plain casual start gives the scene no limit to
            // show.
            ArenaMatch.Cancel();
            OnlineRuns.TokenRequestForTest = null;
            manager.StartCasual(6);
            scene.RefreshGrid();
            Check(!scene.RaceBar.Visible, "arena limit: a casual level shows no race bar");
        }
        finally
        {
            LevelScene.GoHomeForTest = null;
            OnlineRuns.TokenRequestForTest = null;
            OnlineEconomy.RpcForTest = savedRpc;
            // A casual level 6 run leaves the shared GameManager in a non-arena state for later
            // checks.
            manager.StartCasual(6);
            RemoveChild(scene);
            scene.QueueFree();
            if (before != null) ArenaMatch.Begin(before.DuelId, before.Code, before.BestOf, before.IsCreator, before.OpponentName);
            else ArenaMatch.Cancel();
        }
    }

    // Round 1 of `CardLong`'s duel, both runs in: the screen that decides whether a round goes ahead.
    private static string CardRoundJson(bool recorded, string opponent = CardLong)
    {
        // Round 0 is finished and won (6300 ms against 14800 ms); rounds 1 and 2 have only the
        // opponent's submission, and creator_wins is 1.
        string run = CardRun(recorded);
        return "{\"duel_id\":\"d-card\",\"status\":\"active\",\"best_of\":3,\"round_level_ids\":[1,2,3],"
             + "\"creator_wins\":1,\"opponent_wins\":0,\"you_name\":\"Super-Turd\",\"you_country\":\"US\","
             + $"\"opponent_name\":\"{opponent}\",\"opponent_country\":\"JP\",\"opponent_here\":true,"
             + "\"rounds\":[{\"level_id\":1,\"you_submitted\":true,\"opponent_submitted\":true,\"your_elapsed_ms\":6300,"
             + "\"opponent_elapsed_ms\":14800,\"winner\":\"you\"" + run + "},"
             + "{\"level_id\":2,\"you_submitted\":false,\"opponent_submitted\":true" + run + "},"
             + "{\"level_id\":3,\"you_submitted\":false,\"opponent_submitted\":true" + run + "}]}";
    }

    /// <summary>
    /// Returns a fragment with a leading comma that is spliced in just before each round's closing
    /// brace; the empty string keeps the JSON valid when there is no recording.
    /// </summary>
    private static string CardRun(bool recorded)
    {
        if (!recorded)
            return string.Empty;
        return ",\"opponent_run\":{\"taps\":[1,2,3],\"tap_ms\":[500,900,1400],\"elapsed_ms\":14800}";
    }

    // A duel in mid-flight: round 1 yours and theirs, nothing started.
    private static ArenaMatch CardMatch(bool recorded, string opponent = CardLong)
    {
        // Begin comes first because ApplyServerState is called on the match it returns.
        ArenaMatch match = ArenaMatch.Begin("d-card", string.Empty, 3, true, opponent);
        match.ApplyServerState(ArenaDuels.ParseDuel(CardRoundJson(recorded, opponent)));
        // Round index 0 is the one just finished, which is the moment the card shows.
        match.SetRoundInProgress(0);
        return match;
    }

    private async Task<ArenaRoundResultPanel> CardPanel(Control host, ArenaMatch match, bool recorded)
    {
        // 720 by 1280 matches the host size, so its centre is at x 360, the value the layout
        // checks use.
        var panel = new ArenaRoundResultPanel { Size = new Vector2(720, 1280) };
        host.AddChild(panel);
        // 6.3 matches round 0's your_elapsed_ms of 6300.
        panel.ConfigureProgress(match, 6.3);
        // Feeds the same duel JSON in as a poll result before the panel is read.
        panel.OnPolledForTest(ArenaDuels.ParseDuel(CardRoundJson(recorded, match.OpponentName ?? CardLong)));
        // Two frames pass before the caller reads the panel's sizes and positions.
        await WaitFrames(2);
        return panel;
    }

    /// <summary>
    /// Runs the round-card checks in order against one host and one shared RPC list.
    /// </summary>
    private async Task CheckArenaRoundCard()
    {
        var savedVoiceRpc = NetworkService.VoiceRpcForTest;
        var savedFriendRpc = NetworkService.FriendRpcForTest;
        var savedEconomyRpc = OnlineEconomy.RpcForTest;
        bool reducedBefore = MotionSettings.ReducedMotion;
        float scaleBefore = UiType.TextScale;
        // The stubs store each callback without calling it, so replies come only where a check
        // invokes Done itself.
        var rpcs = new List<(string Rpc, string Payload, Action<NakamaResponse>? Done)>();
        NetworkService.VoiceRpcForTest = (rpc, payload, done) =>
        {
            rpcs.Add((rpc, payload, done));
            return true;
        };
        NetworkService.FriendRpcForTest = (rpc, payload, done) =>
        {
            rpcs.Add((rpc, payload, done));
            return true;
        };
        OnlineEconomy.RpcForTest = (rpc, payload, done) =>
        {
            rpcs.Add((rpc, payload, done));
            return true;
        };
        // Voice clips are reset, turned on, marked as explained, and given a fake mic so the strip
        // can record without a device.
        VoiceClips.ResetForTest();
        VoiceClips.SetEnabledForTest(true);
        VoiceClips.MicExplained = true;
        VoiceClips.SuppressAmbientNode = true;
        var mic = new FakeVoiceMic();
        VoiceClips.MicFactory = () => mic;
        var host = new Control { Name = "RoundCardHost", Size = new Vector2(720, 1280) };
        AddChild(host);

        try
        {
            // The sub-checks share the host and the RPC list; counts are taken relative to each
            // check's own baseline.
            await CheckRoundCardVoice(host, rpcs);
            await CheckRoundCardHome(host);
            await CheckRoundCardFits(host);
            await CheckRoundCardCountdown(host, rpcs);
            await CheckDuelEndCard(host, rpcs);
        }
        finally
        {
            NetworkService.VoiceRpcForTest = savedVoiceRpc;
            NetworkService.FriendRpcForTest = savedFriendRpc;
            OnlineEconomy.RpcForTest = savedEconomyRpc;
            MotionSettings.ReducedMotion = reducedBefore;
            UiType.SetTextScale(scaleBefore);
            VoiceClips.SuppressAmbientNode = false;
            VoiceClips.ResetForTest();
            ArenaMatch.Cancel();
            host.QueueFree();
            // Two frames let the queued host free before the next check runs.
            await WaitFrames(2);
        }
    }

    // The mic joins `Ready` only against a live player; against a recorded run only Ready shows.
    private async Task CheckRoundCardVoice(Control host,
        List<(string Rpc, string Payload, Action<NakamaResponse>? Done)> rpcs)
    {
        ArenaMatch vs = CardMatch(recorded: true);
        // opponent_run in the duel JSON is what marks the opponent as recorded.
        Check(vs.OpponentRecorded && !CardMatch(recorded: false).OpponentRecorded,
            "round card (a): a duel read with opponent_run marks the opponent as a recorded run; a live one does not");
        ArenaRoundResultPanel card = await CardPanel(host, vs, recorded: true);
        VoiceArenaStrip strip = card.VoiceStripForTest;
        // Ties the duel to an opponent user id, which the strip needs before a clip can be
        // addressed.
        VoiceClips.RememberOpponent("d-card", "u-cardinal");
        strip.Refresh();
        int sentBefore = rpcs.Count(c => c.Rpc == "voice_send");

        // Holding against their recording does nothing — and the play still goes ahead.
        strip.Mic.Press(Vector2.Zero);
        // Six 0.1 s ticks hold the mic for 0.6 s before release.
        for (int i = 0; i < 6; i++)
            strip.Mic._Process(0.1);
        strip.Mic.Release();
        Rect2 readyRect = card.ReadyRectForTest;
        Check(!strip.Shown && !strip.Visible && !strip.Mic.Visible && !strip.TurnOnButton.Visible
              && rpcs.Count(c => c.Rpc == "voice_send") == sentBefore,
            $"round card (a): a recorded opponent offers no Hold to talk and nothing is sent (strip shown {strip.Shown}, mic {strip.Mic.Visible})");
        // Against a recorded run Ready is centred at x 360 with height 80 and the mic slot has
        // zero size.
        Check(card.ReadyShown && Mathf.Abs(readyRect.GetCenter().X - 360) < 0.5f && readyRect.Size.Y == 80
              && card.MicSlotForTest.Size == Vector2.Zero,
            $"round card (a): against a recorded run only Ready shows, centred ({readyRect})");

        int nudgesBefore = rpcs.Count(c => c.Payload.Contains("ready_round"));
        int started = 0;
        card.NextRoundPressed += () => started++;
        // Ready fires NextRoundPressed once; no ready_round nudge is sent since there is no live
        // player.
        card.OnReady();
        Check(started == 1 && rpcs.Count(c => c.Payload.Contains("ready_round")) == nudgesBefore,
            "round card (a): Ready against a recorded run starts the round and sends no nudge (nobody to reach)");
        card.QueueFree();

        // Against a live player Ready moves over so the mic has a slot of the same size beside it, the pair centred.
        ArenaRoundResultPanel live = await CardPanel(host, CardMatch(recorded: false), recorded: false);
        VoiceArenaStrip liveStrip = live.VoiceStripForTest;
        VoiceClips.RememberOpponent("d-card", "u-cardinal");
        liveStrip.Refresh();
        Rect2 mic = new Rect2(liveStrip.Position + liveStrip.Mic.Position, liveStrip.Mic.Size);
        Rect2 ready = live.ReadyRectForTest;
        // The row middle is taken from the mic's left edge to Ready's right edge and must land at
        // x 360.
        float rowMiddle = (mic.Position.X + ready.End.X) / 2;
        Check(liveStrip.Shown && liveStrip.Mic.Visible && mic.Size == ready.Size && Mathf.IsEqualApprox(mic.Position.Y, ready.Position.Y)
              && mic.Size.Y == 80 && Mathf.Abs(rowMiddle - 360) < 0.5f
              && mic.End.X < ready.Position.X && ready.End.Y <= live.CardRectForTest.End.Y,
            $"round card (d): Hold to talk {mic} and Ready {ready} share a size and sit centred in the card (row middle {rowMiddle:0.0})");
        // Both labels keep the Heading size at the larger text notches.
        foreach (int notch in new[] { 2, 3 })
        {
            // At notches 2 and 3 each label size is measured against its button: the mic's full
            // width and Ready's width less 36.
            UiType.SetTextScale(UiType.ScaleForNotch(notch));
            int micText = VoiceArt.LabelSize("Hold to talk", mic.Size.X);
            int readyText = DuelButtons.LabelSize("Ready", ready.Size.X - 36);
            Check(micText == UiType.Heading && readyText == UiType.Heading,
                $"round card (d): both labels at the row's one size, SemiBold Heading, text notch {notch} (Hold to talk {micText}, Ready {readyText}, Heading {UiType.Heading})");
        }
        // Scale goes back to 1 so the rest of the check measures at the default size.
        UiType.SetTextScale(1f);
        int remembered = rpcs.Count(c => c.Rpc == "voice_send");
        liveStrip.Mic.Press(Vector2.Zero);
        for (int i = 0; i < 6; i++)
            liveStrip.Mic._Process(0.1);
        liveStrip.Mic.Release();
        // LastOrDefault picks the newest voice_send; its Done may be null, hence the
        // null-conditional call below.
        var carried = rpcs.LastOrDefault(c => c.Rpc == "voice_send");
        Check(rpcs.Count(c => c.Rpc == "voice_send") == remembered + 1
              && carried.Payload.Contains("\"to_user_id\":\"u-cardinal\"") && carried.Payload.Contains("arena:d-card"),
            "round card (a): against a live player Hold to talk sends to them in the duel's context");
        // Answers the held send with a success body carrying a clip id.
        carried.Done?.Invoke(new NakamaResponse(NakamaFailure.None, "{\"ok\":true,\"clip_id\":\"c1\"}"));

        // With Voice clips off, the strip shows Turn on in the exact rect the mic used.
        VoiceClips.SetEnabledForTest(false);
        liveStrip.Refresh();
        Check(liveStrip.TurnOnButton.Visible && !liveStrip.Mic.Visible && liveStrip.TurnOnButton.GetRect() == mic,
            "round card (d): with Voice clips off, Turn on sits in Hold to talk's slot");
        VoiceClips.SetEnabledForTest(true);
        live.QueueFree();
        await WaitFrames(1);
    }

    // Home hides between rounds and comes back once the duel is over.
    private async Task CheckRoundCardHome(Control host)
    {
        // Mid-duel card between rounds: neither Home nor Next Round is visible while the next
        // round is offered.
        ArenaMatch match = CardMatch(recorded: false);
        ArenaRoundResultPanel card = await CardPanel(host, match, recorded: false);
        Check(!card.SecondaryVisibleForTest && !card.PrimaryVisibleForTest && card.NextRoundOfferedForTest,
            $"round card (b): between rounds no Home and no Next Round (Home {card.SecondaryVisibleForTest}, Next Round {card.PrimaryVisibleForTest})");

        // The duel completes (they made up the rounds they missed) — now Home is back.
        string complete = CardRoundJson(recorded: false, CardLong).Replace("\"status\":\"active\"", "\"status\":\"complete\"")
            .Replace("\"creator_wins\":1", "\"creator_wins\":2").Replace("\"opponent_here\":true", "\"opponent_here\":true,\"winner\":\"creator\"");
        // This side began the duel as creator, so a creator winner reads as "You won the duel!".
        match.ApplyServerState(ArenaDuels.ParseDuel(complete));
        card.ConfigureProgress(match, 6.3);
        Check(card.SecondaryVisibleForTest && !card.NextRoundOfferedForTest && card.TitleForTest == "You won the duel!",
            "round card (b): once the match is complete, Home is back");
        card.QueueFree();

        // All your rounds played, waiting on them: no countdown — Home is the way out.
        ArenaMatch waiting = ArenaMatch.Begin("d-card", string.Empty, 3, true, CardLong);
        // Marking every round as submitted by this side leaves nothing to play while the opponent
        // still has rounds to finish.
        waiting.ApplyServerState(ArenaDuels.ParseDuel(
            CardRoundJson(recorded: false, CardLong).Replace("\"you_submitted\":false", "\"you_submitted\":true")));
        // Round index 2 is the last this side played; 9 is the elapsed value the card is given.
        waiting.SetRoundInProgress(2);
        var done = new ArenaRoundResultPanel { Size = new Vector2(720, 1280) };
        host.AddChild(done);
        done.ConfigureProgress(waiting, 9);
        // With no next round there is no countdown text, and Home is the way out.
        Check(!done.NextRoundOfferedForTest && done.SecondaryVisibleForTest && done.CountdownLine == string.Empty,
            "round card (b): all your rounds played, waiting on them: no countdown, Home shows");
        done.QueueFree();
        await WaitFrames(1);
    }
}
