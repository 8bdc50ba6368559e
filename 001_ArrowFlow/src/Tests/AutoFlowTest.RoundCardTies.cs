using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Round card, duel end card and arena tie/draw checks. "tie" and "draw" are words,
/// not winners, and a tied round plus the sudden-death round it adds must both be
/// shown for what they are.
/// </summary>
public partial class AutoFlowTest
{
    private async Task CheckRoundCardFits(Control host)
    {
        // Long opponent names at notches 2, 3 and 5 must show whole, and so must
        // the duel line beside the avatar.
        foreach (var opponent in new[] { CardLong, "SuperLongPlayerName12345" })
        {
            // The player has not submitted, so the card shows the round-in-progress state whose
            // names and duel line are measured below.
            var match = CardMatch(recorded: false, opponent: opponent);
            var panel = await CardPanel(host, match, recorded: false);

            foreach (var notch in new[] { 2, 3, 5 })
            {
                // The text scale is global, so every notch changes every Control; it is put back
                // to 1 after the loop so later checks are not measured at a large notch.
                UiType.SetTextScale(UiType.ScaleForNotch(notch));
                var ((you, yourSize, yourFit), (them, theirSize, theirFit)) = panel.NamesForTest;
                var youWidth = UiType.SemiBold.GetStringSize(you, fontSize: yourSize).X;
                var themWidth = UiType.SemiBold.GetStringSize(them, fontSize: theirSize).X;

                Check(you == "Super-Turd" && them == opponent && youWidth <= yourFit && themWidth <= theirFit,
                    $"round card (c): notch {notch}: both names in full (\"{you}\" {youWidth:0}/{yourFit:0} px, \"{them}\" {themWidth:0}/{theirFit:0} px)");

                // The duel line fits its row whether the opponent is here, playing a
                // round or away, with the avatar on the text's middle line.
                foreach (var suffix in new[] { ",\"opponent_here\":true", ",\"opponent_here\":true,\"opponent_playing_round\":1", ",\"opponent_here\":false" })
                {
                    // Each suffix replaces the default opponent_here field, so one JSON template
                    // covers the here, playing-round and away states.
                    panel.OnPolledForTest(ArenaDuels.ParseDuel(CardRoundJson(false, opponent).Replace(",\"opponent_here\":true", suffix)));
                    var (line, second) = panel.LivePartsForTest;
                    var layout = panel.LiveLayoutForTest;
                    // The avatar counts as centred when its middle lies within half a pixel of the
                    // midpoint between the text's top and bottom.
                    var middle = (layout.TextTop + layout.TextBottom) / 2f;
                    var slot = panel.LiveRectForTest;
                    Check(OpponentLineView.Fits(layout, line, second) &&
                        Mathf.Abs(layout.AvatarRect.GetCenter().Y - middle) < 0.5f &&
                        layout.TextTop >= slot.Position.Y && layout.TextBottom <= slot.End.Y &&
                        (line.Contains(opponent) || second.Contains(opponent)),
                        $"round card (c): notch {notch}: \"{line}\" / \"{second}\" fits its row, the avatar centred on the text");
                }
            }

            UiType.SetTextScale(1f);
            panel.QueueFree();
            await WaitFrames(1);
        }
    }

    private async Task CheckRoundCardCountdown(Control host, List<(string Rpc, string Body, Action<NakamaResponse>? Done)> calls)
    {
        // (e) The countdown runs and starts the next round by itself, once, with
        // and without reduced motion.
        foreach (var reduced in new[] { false, true })
        {
            MotionSettings.ReducedMotion = reduced;
            var panel = await CardPanel(host, CardMatch(recorded: false, opponent: CardLong), recorded: false);
            var started = 0;
            panel.NextRoundPressed += () => started++;

            Check(panel.CountdownLine == "Next round in 5",
                $"round card (e): the countdown starts at 5 (\"{panel.CountdownLine}\", ReducedMotion {reduced})");
            panel.TickForTest(2);
            Check(panel.CountdownLine == "Next round in 3" && started == 0,
                "round card (e): two seconds later \"" + panel.CountdownLine + "\"");
            // 5 s minus the 2 already ticked is 3; 3.1 puts the clock just past zero, so the next
            // round must have started exactly once here.
            panel.TickForTest(3.1); // past 5
            Check(started == 1, $"round card (e): after 5 s the next round starts by itself ({started}, ReducedMotion {reduced})");
            // Ten more seconds after the start checks that an expired countdown stays spent and
            // does not fire NextRoundPressed a second time.
            panel.TickForTest(10); // and not again
            Check(started == 1, "round card (e): it starts the round once");
            panel.QueueFree();
        }

        // And Ready advances the moment it is pressed, rather than waiting out the
        // remaining seconds.
        MotionSettings.ReducedMotion = true;
        var skipped = 0;
        var skip = await CardPanel(host, CardMatch(recorded: false, opponent: CardLong), recorded: false);
        skip.NextRoundPressed += () => skipped++;
        skip.OnReady();
        Check(skipped == 1, "round card (e): Ready starts the next round at once");
        skip.QueueFree();

        // Holding the mic keeps the countdown waiting, and letting go lets it finish.
        var holdPanel = await CardPanel(host, CardMatch(recorded: false, opponent: CardLong), recorded: false);
        var held = 0;
        holdPanel.NextRoundPressed += () => held++;
        var strip = holdPanel.VoiceStripForTest;
        VoiceClips.RememberOpponent("d-card", "u-cardinal");
        strip.Refresh();
        // After 4 of the 5 seconds one second is left, so the line must still read "Next round in
        // 1" once the mic is pressed, however long it is then held.
        holdPanel.TickForTest(4); // 1 s left
        strip.Mic.Press(Vector2.Zero);
        holdPanel.TickForTest(10);
        Check(strip.Mic.Recording && held == 0 && holdPanel.CountdownLine == "Next round in 1",
            $"round card (e): while the mic is held the countdown waits (\"{holdPanel.CountdownLine}\", started {held})");
        // Six frames of 0.1 s give the recording 0.6 s of length before release, so the release
        // sends a clip rather than nothing.
        for (var i = 0; i < 6; i++) strip.Mic._Process(0.1);
        strip.Mic.Release();
        // The voice_send reply is answered by hand, because the fake server only records the call;
        // without this the strip could stay in its sending state.
        calls.LastOrDefault(c => c.Rpc == "voice_send").Done?.Invoke(new NakamaResponse(NakamaFailure.None, "{\"ok\":true,\"clip_id\":\"c2\"}"));
        // With 1 s left, 1.1 s takes the countdown past zero, so the round starts exactly once
        // after the mic is let go.
        holdPanel.TickForTest(1.1); // past the last second
        Check(held == 1, "round card (e): let go, the countdown finishes and the round starts");

        // Hidden, the countdown waits; shown again and polled, it runs on without
        // allocating.
        holdPanel.QueueFree();
        var hidden = await CardPanel(host, CardMatch(recorded: false, opponent: CardLong), recorded: false);
        var hiddenStarts = 0;
        hidden.NextRoundPressed += () => hiddenStarts++;
        hidden.Visible = false;
        // A hidden card must not count, so after 30 s it still reads 5 and nothing has started.
        hidden.TickForTest(30); // 30 s pass while nobody is looking
        Check(hiddenStarts == 0 && hidden.CountdownLine == "Next round in 5",
            "round card (e): hidden, the countdown waits");
        hidden.Visible = true;
        hidden.OnPolledForTest(ArenaDuels.ParseDuel(
            CardRoundJson(false, CardLong).Replace("\"opponent_here\":true", "\"opponent_here\":true,\"opponent_playing_round\":1")));
        // The first frame after the poll is left out of the allocation count.
        hidden.TickForTest(0.01);
        // GetAllocatedBytesForCurrentThread counts only this thread, so the figure covers the
        // ticks below and nothing the engine does on other threads.
        var beforeTicking = GC.GetAllocatedBytesForCurrentThread();
        // 600 frames of 0.004 s are 2.4 s; together with the 0.01 s above the 5 s countdown
        // reaches 3, which the check expects.
        for (var i = 0; i < 600; i++) hidden.TickForTest(0.004); // 2.4 s in all
        var ticking = GC.GetAllocatedBytesForCurrentThread() - beforeTicking;
        Check(ticking == 0 && hidden.CountdownLine == "Next round in 3",
            $"round card (e) perf: 600 countdown frames allocate {ticking} B (must be 0; \"{hidden.CountdownLine}\")");
        hidden.QueueFree();
        await WaitFrames(1);
    }

    /// <summary>
    /// Round 1 is 5400 ms against 12300 and round 2 is 6300 against 14800, so the duel ends 2–0 and
    /// round 3 is left unplayed.
    /// </summary>
    private static string CardEndJson(string opponent = CardLong, string extra = "") =>
        "{\"duel_id\":\"d-card\",\"status\":\"complete\",\"best_of\":3,\"round_level_ids\":[5,6,7],\"creator_wins\":2,\"opponent_wins\":0," +
        $"\"winner\":\"creator\",\"you_name\":\"Super-Turd\",\"opponent_name\":\"{opponent}\",\"opponent_here\":true{extra}," +
        "\"rounds\":[{\"level_id\":5,\"you_submitted\":true,\"opponent_submitted\":true,\"your_elapsed_ms\":5400,\"opponent_elapsed_ms\":12300,\"winner\":\"you\"}," +
        "{\"level_id\":6,\"you_submitted\":true,\"opponent_submitted\":true,\"your_elapsed_ms\":6300,\"opponent_elapsed_ms\":14800,\"winner\":\"you\"},{\"level_id\":7}]}";

    private static string CardJson(bool following = false, bool theyAdded = false) =>
        $"{{\"user_id\":\"u-cardinal\",\"username\":\"{CardLong}\",\"is_friend\":{(following ? "true" : "false")},\"they_added_me\":{(theyAdded ? "true" : "false")}}}";

    /// <summary>A duel's end card for the given server state, added to the host.</summary>
    private async Task<(CompletePanel Panel, Func<int> HomeCalls)> EndCard(Control host, string json)
    {
        // The match is begun from an empty code and then given the server state, so the card
        // reflects the JSON rather than the values passed to Begin.
        var match = ArenaMatch.Begin("d-card", "", 3, true, null);
        match.ApplyServerState(ArenaDuels.ParseDuel(json));
        var panel = new CompletePanel();
        var home = 0;
        panel.MenuPressed += () => home++;
        panel.ConfigureDuel(match);
        host.AddChild(panel);
        await WaitFrames(1);
        return (panel, () => home);
    }

    /// <summary>
    /// The duel end card looks up who you just played: <c>player_card</c> by their
    /// name, the follow through <c>friend_add</c>, <c>View profile</c> to their card
    /// with the Home countdown held while it is open, and no buttons at all for an
    /// opponent with no account.
    /// </summary>
    private async Task CheckDuelEndCard(Control host, List<(string Rpc, string Body, Action<NakamaResponse>? Done)> calls)
    {
        // Friends is shared state; it is cleared so a follow from an earlier check cannot make Add
        // friend start out as Requested or Friends.
        ArrowFlow.Core.Friends.Clear();
        calls.Clear();
        var (panel, home) = await EndCard(host, CardEndJson());
        var looked = calls.LastOrDefault(c => c.Rpc == "player_card");
        var addFriend = panel.AddFriendButtonForTest;
        var profile = panel.ProfileButtonForTest;
        Check(panel.GetNodeOrNull("DuelHomeBtn") == null && panel.GetNodeOrNull("ChallengeLaterBtn") == null &&
                !panel.GetNode<Control>("PrimaryBtn").Visible,
            "duel end card: no Waiting… / Host again CTA, no Home link, no Challenge later");
        // Until player_card answers there is no user id to follow, so Add friend must show but
        // stay disabled.
        Check(looked.Body != null && looked.Body.Contains(CardLong) && panel.HomeCountdownLine == "Home in 10" &&
                panel.AddFriendState == "Add friend" && !panel.AddFriendEnabled && addFriend.Disabled,
            $"duel end card: the opponent is looked up once (player_card), \"{panel.HomeCountdownLine}\", Add friend waits for the account");

        // The lookup's reply supplies u-cardinal, which is what the friend_add body below must
        // carry.
        looked.Done!.Invoke(new NakamaResponse(NakamaFailure.None, CardJson()));

        // Add friend and View profile: one size, one row, centred on the card.
        var addRect = addFriend.GetRect();
        var profileRect = profile.GetRect();
        // 360 is the card's horizontal centre, so the midpoint of the row's outer edges must fall
        // within half a pixel of it.
        Check(addFriend.Visible && profile.Visible && !addFriend.Disabled &&
              addRect.Size == profileRect.Size && addRect.Size.Y == 80f &&
              Mathf.IsEqualApprox(addRect.Position.Y, profileRect.Position.Y) &&
              Mathf.Abs((addRect.Position.X + profileRect.End.X) / 2f - 360f) < 0.5f &&
              addRect.Size.X == 248f,
            $"duel end card: Add friend {addRect} and View profile {profileRect}: one size (the round card's), one centred row");

        // Follow: friend_add, then the follow stays.
        addFriend.EmitSignal(BaseButton.SignalName.Pressed);
        var follow = calls.LastOrDefault(c => c.Rpc == "friend_add");
        Check(follow.Body == "{\"user_id\":\"u-cardinal\"}" && panel.AddFriendState == "Requested" && addFriend.Disabled,
            $"duel end card: Add friend sends friend_add ({follow.Body}) and reads \"{panel.AddFriendState}\", disabled");
        follow.Done!.Invoke(new NakamaResponse(NakamaFailure.None, "{\"ok\":true}"));
        // After a successful reply the label stays Requested instead of reverting, and the shared
        // Friends list now holds the user.
        Check(panel.AddFriendState == "Requested" && Friends.IsFriend("u-cardinal") == true, "duel end card: the follow stays (Requested)");

        // Three seconds in, View profile opens their card and holds the countdown
        // until it is closed.
        panel.TickDuelForTest(3);
        profile.EmitSignal(BaseButton.SignalName.Pressed);
        await WaitFrames(1);
        var card = panel.GetChildren().OfType<PlayerCardSheet>().FirstOrDefault();
        panel.TickDuelForTest(30);
        Check(card != null && home() == 0 && panel.HomeCountdownLine == "Home in 7",
            $"duel end card: View profile opens their card and the countdown waits (\"{panel.HomeCountdownLine}\", home {home()})");
        card?.QueueFree();
        // Two frames let the freed sheet leave the tree, so the panel sees it closed before
        // ticking again.
        await WaitFrames(2);
        // Six more seconds out of the remaining seven leave "Home in 1"; the 1.1 s below then
        // crosses zero.
        panel.TickDuelForTest(6);
        Check(home() == 0 && panel.HomeCountdownLine == "Home in 1", "duel end card: closed, it counts on (\"" + panel.HomeCountdownLine + "\")");
        panel.TickDuelForTest(1.1);
        // Twenty more seconds after Home fires checks that it fires exactly once and the line is
        // cleared.
        panel.TickDuelForTest(20); // and nothing later counts it again
        Check(home() == 1 && panel.HomeCountdownLine == "", $"duel end card: after 10 s on show it goes Home by itself, once ({home()})");
        panel.QueueFree();

        // A failed follow puts the button back and shows a toast.
        ArrowFlow.Core.Friends.Clear();
        (panel, _) = await EndCard(host, CardEndJson());
        calls.Last(c => c.Rpc == "player_card").Done!.Invoke(new NakamaResponse(NakamaFailure.None, CardJson()));
        panel.AddFriendButtonForTest.EmitSignal(BaseButton.SignalName.Pressed);
        // A Network failure means the follow never reached the server, so the button goes back to
        // Add friend rather than staying Requested.
        calls.Last(c => c.Rpc == "friend_add").Done!.Invoke(new NakamaResponse(NakamaFailure.Network, ""));
        Check(panel.AddFriendState == "Add friend" && panel.AddFriendEnabled && InfoToast.CurrentText == "Couldn't reach the server. Try again.",
            "duel end card: a follow that did not go out puts Add friend back, with one toast");
        panel.QueueFree();

        // Already requested, or friends both ways: the button is spent at once.
        ArrowFlow.Core.Friends.Clear();
        (panel, _) = await EndCard(host, CardEndJson());
        // is_friend true with they_added_me false is a one-way follow, read as Requested.
        calls.Last(c => c.Rpc == "player_card").Done!.Invoke(new NakamaResponse(NakamaFailure.None, CardJson(following: true)));
        var requested = panel.AddFriendState;
        var requestedOff = panel.AddFriendButtonForTest.Disabled;
        panel.QueueFree();

        ArrowFlow.Core.Friends.Clear();
        (panel, _) = await EndCard(host, CardEndJson(CardLong, ",\"opponent_friend_id\":\"u-cardinal\""));
        calls.Last(c => c.Rpc == "player_card").Done!
            .Invoke(new NakamaResponse(NakamaFailure.None, CardJson(following: true, theyAdded: true)));
        Check(requested == "Requested" && requestedOff && panel.AddFriendState == "Friends" && panel.AddFriendButtonForTest.Disabled,
            $"duel end card: already requested reads \"{requested}\", mutual friends read \"{panel.AddFriendState}\", both disabled");
        panel.QueueFree();

        // No account behind the opponent's name: no buttons, and the countdown
        // still runs.
        ArrowFlow.Core.Friends.Clear();
        (panel, home) = await EndCard(host, CardEndJson());
        // NotFound means no account stands behind the name, so both buttons are hidden and there
        // is no profile to open.
        calls.Last(c => c.Rpc == "player_card").Done!
            .Invoke(new NakamaResponse(NakamaFailure.NotFound, "{\"message\":\"player not found\"}"));
        Check(!panel.AddFriendButtonForTest.Visible && !panel.ProfileButtonForTest.Visible &&
                panel.OpenOpponentProfile() == null && panel.HomeCountdownLine == "Home in 10",
            "duel end card: an opponent with no account shows no Add friend and no View profile; the countdown still runs");
        panel.QueueFree();

        // The opponent line fits its slot at every notch, with and without a
        // rematch code, the avatar centred on the text.
        foreach (var opponent in new[] { CardLong, "SuperLongPlayerName12345" })
        {
            foreach (var extra in new[] { "", ",\"opponent_rematch_code\":\"8716\"" })
            {
                (panel, _) = await EndCard(host, CardEndJson(opponent, extra));
                foreach (var notch in new[] { 2, 3, 5 })
                {
                    UiType.SetTextScale(UiType.ScaleForNotch(notch));
                    var layout = panel.LiveLayoutForTest;
                    var line = panel.LiveLineForTest;
                    var slot = CompletePanel.LiveSlotForTest;
                    var middle = (layout.TextTop + layout.TextBottom) / 2f;
                    Check(line.Contains(opponent) && OpponentLineView.Fits(layout, line, "") &&
                        Mathf.Abs(layout.AvatarRect.GetCenter().Y - middle) < 0.5f &&
                        layout.TextTop >= slot.Position.Y && layout.TextBottom <= slot.End.Y,
                        $"duel end card: notch {notch}: \"{line}\" fits its slot, the avatar centred on the text");
                }
                UiType.SetTextScale(1f);
                panel.QueueFree();
            }
        }

        ArrowFlow.Core.Friends.Clear();
        await WaitFrames(1);
    }

    private static ArenaMatch TieMatch(string json, int roundInProgress)
    {
        // The begun match gives the duel id, code and opponent name; the server state below
        // supplies the rounds.
        var match = ArenaMatch.Begin("d-tie", "0077", 3, true, "Rival");
        match.ApplyServerState(ArenaDuels.ParseDuel(json));
        // The round in progress picks which round the result panel describes in the checks below.
        match.SetRoundInProgress(roundInProgress);
        return match;
    }

    /// <summary>
    /// Runs the tie checks, then puts back whatever arena match was active before.
    /// </summary>
    private async Task CheckArenaTieReveal()
    {
        // The checks replace ArenaMatch.Active, so the earlier match is kept here and started
        // again in the finally block.
        var matchBefore = ArenaMatch.Active;
        try
        {
            CheckArenaTieResults();
            await CheckArenaBoardHiddenUntilGo();
            CheckOpponentFinishedPill();
        }
        finally
        {
            // The match that was active before is begun again, or none is left.
            if (matchBefore != null)
                ArenaMatch.Begin(matchBefore.DuelId, matchBefore.Code, matchBefore.BestOf, matchBefore.IsCreator, matchBefore.OpponentName);
            else
                ArenaMatch.Cancel();
        }
    }

    /// <summary>Tied rounds, the sudden-death rounds they add, and drawn duels.</summary>
    private void CheckArenaTieResults()
    {
        // "tie" and "draw" are words, not winners.
        Check(ArenaWinnerParser.ParseRoundWinner("tie") is null &&
            ArenaWinnerParser.ParseDuelWinner("draw", true) is null && ArenaWinnerParser.IsTie("tie") && ArenaWinnerParser.IsDraw("draw"),
            "arena tie: \"tie\"/\"draw\" parse as no winner, and are recognised as a tie/draw");

        // The tied round and the sudden-death round it adds: the list grows, the
        // tied round is decided, and round 3 is what comes next.
        var tied = TieMatch(TieActiveJson, 0);
        // Best of 3 plus one sudden-death round gives four rounds and four level ids.
        Check(tied.Rounds.Count == 4 && tied.RoundLevelIds.Count == 4 &&
            tied.Rounds[0].Tie && tied.Rounds[0].IsDecided,
            "arena tie: the tied round is decided and the sudden-death round is in the round list");
        // Index 2 is round 3: the tie at index 0 is settled, so play goes on in order and the
        // added round comes last.
        Check(tied.NextUnplayedRoundIndex == 2,
            $"arena tie: next up is round 3, then the sudden-death round (got {tied.NextUnplayedRoundIndex})");

        // The round that was played, round 1: a tie says so and says a round was
        // added.
        var panel = new ArenaRoundResultPanel();
        // The panel is added to the tree so its labels lay out; the finally block removes and
        // frees it even when a check throws.
        AddChild(panel);
        try
        {
            // The 2.0 passed here is what puts a payout line under a drawn result further down.
            panel.ConfigureProgress(tied, 2.0, false);
            Check(panel.TitleForTest == "Tie!" && panel.SubtitleForTest == "Within 0.25 s · sudden-death round added" && panel.KickerForTest == "ROUND 1 OF 3" && panel.NextRoundOfferedForTest,
                $"arena tie: a tied round reads \"Tie!\" with the sudden-death line ({panel.TitleForTest} / {panel.SubtitleForTest} / {panel.KickerForTest})");

            // A won round says by how much.
            tied.SetRoundInProgress(1);
            panel.ConfigureProgress(tied, 2.0, false);
            Check(panel.TitleForTest == "Round won!" && panel.SubtitleForTest == "by 1.3 s", "arena tie: a won round says by how much (" + panel.SubtitleForTest + ")");

            // And on the added round itself, the kicker counts it.
            tied.SetRoundInProgress(3);
            // With no value here the payout is left out, so only the kicker of the added round is
            // checked.
            panel.ConfigureProgress(tied, null, false);
            Check(panel.KickerForTest == "ROUND 4 · SUDDEN DEATH", "arena tie: the added round's kicker counts it (" + panel.KickerForTest + ")");

            // The countdown names the sudden-death round.
            Check(new ArenaCountdown { RoundNumber = 4, BestOf = 3, SuddenDeath = true }.HeadlineText == "Round 4 · Sudden death", "arena tie: the countdown names the sudden-death round");

            // With every round tied, the last one adds no further round.
            var youTied = TieMatch(TieActiveJson.Replace("\"winner\":\"you\"", "\"winner\":\"tie\"")
                .Replace("{\"level_id\":9}", "{\"level_id\":9,\"you_submitted\":true,\"winner\":\"tie\"}")
                .Replace("{\"level_id\":10}", "{\"level_id\":10,\"you_submitted\":true,\"winner\":\"tie\"}"), 3);
            // With every round tied, the tie at index 2 adds a round but the one at index 3,
            // itself a sudden-death round, adds none.
            Check(!youTied.TieAddedRound(3) && youTied.TieAddedRound(2), "arena tie: only the first three ties add a round");

            var drawn = TieMatch(DrawJson, 2);
            panel.ConfigureProgress(drawn, 2.0, false);
            // The reward tier depends on the highest cleared level, so the draw payout is computed
            // the same way the panel does it.
            var payout = drawn.PayoutCoins(Rewards.InGrind(Progress.Instance.HighestClearedLevel));
            Check(drawn.IsDraw && drawn.IsDecided && drawn.YouWonDuel is null && panel.TitleForTest == "It's a draw" && payout > 0 &&
                panel.SubtitleForTest == ArenaRoundResultPanel.PayoutLine(payout) && !panel.PrimaryVisibleForTest,
                $"arena tie: a draw reads \"It's a draw\" with its payout ({panel.TitleForTest} / {panel.SubtitleForTest})");

            // A draw pays half a win, rounded down, and at least one coin.
            Check(drawn.PayoutCoins(false) == Math.Max(1, ArenaTickets.WinCoins(false) / 2) &&
                drawn.PayoutCoins(true) == Math.Max(1, ArenaTickets.WinCoins(true) / 2),
                "arena tie: a draw pays half the win, like the server");

            // My Duels lists and badges a draw, and the duel stats read the tied
            // round as Tie.
            var row = new MyDuelsRow { DuelId = "d-tie", Code = "0077", IsCreator = true, Duel = ArenaDuels.ParseDuel(DrawJson), Loading = false };
            // The draw rows read 1–1 because the tied round counts for neither side.
            Check(MyDuelsSheet.StatusText(row) == "Draw 1–1" && MyDuelsSheet.Badge(row, ArenaDuelStatus.Complete).Item1 == "Draw",
                "arena tie: My Duels lists a draw (" + MyDuelsSheet.StatusText(row) + ")");
            var statsSheet = new DuelStatsSheet(row);
            Check(statsSheet.RoundCount == 3 && statsSheet.RoundWinnerText(2) == "Tie" && statsSheet.RoundWinnerText(0) == "Won" && statsSheet.ResultText == "Draw",
                "arena tie: the duel stats mark the tied round");
            // The stats sheet was never added to the tree, so it is freed directly rather than
            // queued.
            statsSheet.Free();
        }
        finally { RemoveChild(panel); panel.QueueFree(); }
    }
}
