/*
 * Checks that the client's economy numbers and screens agree with the server's rules. One check
 * loads the server's reward fixture and compares each client reward function to it row by row. The
 * others drive the live Progress singleton, ArenaMatch, the home screen and the Arena lobby, and
 * read back coins, toasts, labels and the RPC payloads that were sent. These checks share state:
 * Progress.Instance, OnlineEconomy's ticket count and its RpcForTest hook, and ArenaMatch.Active.
 * The checks that change this state either restore it in finally blocks or reset progress when
 * they finish. CheckArenaCardTicketBadge runs inside CheckTicketChipAndBuyFlow, so that method's
 * finally block also undoes what the badge check leaves behind.
 */
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// <summary>
/// Economy checks: the level-20 coin cut against the server's fixture and on the
/// client's texts, the Arena payout, and the ticket chip and its purchase flow.
/// </summary>
public partial class AutoFlowTest : Node
{
    private void CheckGrindMirrorsMatchFixture()
    {
        // The halving, its onset, and every daily reward cut, in both Daily modes.
        var fixture = (Godot.Collections.Dictionary)Json.ParseString(File.ReadAllText(
            ProjectSettings.GlobalizePath("res://server/nakama-go/testdata/rewards_parity.json")));
        // Pins the onset level. If the fixture moves it, this fails first and points at the
        // boundary rather than at individual payouts.
        Check((int)fixture["grind_start_level"] == 20,
            "economy v2: the coin cut starts at level 20");

        // Every row pairs an uncut coin amount with the cut the server expects for it.
        var cut = (Godot.Collections.Array)fixture["grind_cut"];
        // The row-count floor matters because All is true on an empty array, so a truncated
        // fixture would otherwise pass silently.
        Check(cut.Count > 100 && cut.All(r => Rewards.GrindCut((int)((Godot.Collections.Dictionary)r)["coins"])
                == (int)((Godot.Collections.Dictionary)r)["cut"]),
            $"economy v2: GrindCut matches the fixture on all {cut.Count} rows");
        // Worked values: 15 halves to 7.5 and rounds down to 7; 3 gives 1; 1 would round down to 0
        // but is held at 1; 0 stays 0, so a reward that pays nothing is never raised to 1.
        Check(Rewards.GrindCut(1) == 1 && Rewards.GrindCut(3) == 1 && Rewards.GrindCut(15) == 7
                && Rewards.GrindCut(0) == 0,
            "economy v2: halved, rounded down, never below 1 for a reward that pays");
        // The boundary is inclusive. Level 20 is already in the grind, and 19 is the last level at
        // full rate.
        Check(!Rewards.InGrind(19) && Rewards.InGrind(20) && Rewards.InGrind(21),
            "economy v2: below 19 and 19 full rate, 20 and above cut");

        // Each row names a mode and a grind flag. Any mode string other than "hardcore" is read as
        // Softcore.
        foreach (var entry in (Godot.Collections.Array)fixture["daily_reward_grind"])
        {
            var row = (Godot.Collections.Dictionary)entry;
            // A misspelled mode in the fixture would therefore be tested as Softcore instead of
            // failing.
            var mode = (string)row["mode"] == "hardcore" ? RunMode.Hardcore : RunMode.Softcore;
            Check(DailyChallenge.RewardCoinsFor(mode, (bool)row["grind"]) == (int)row["coins"],
                $"economy v2: Daily {row["mode"]} grind={row["grind"]} pays {row["coins"]}");
        }

        // The Quiver's cycle coins and milestone bonuses, cut.
        var quiver = (Godot.Collections.Dictionary)fixture["daily_quiver"];
        // Cycle days are 1-based, so day d reads fixture index d − 1.
        var byDay = (Godot.Collections.Array)quiver["coins_by_cycle_day_grind"];
        // The length comparison comes first so a shorter or longer fixture fails instead of being
        // compared only on its overlap.
        Check(byDay.Count == DailyQuiver.CoinsByCycleDay.Length
                && Enumerable.Range(1, byDay.Count).All(d => DailyQuiver.CoinsForCycleDay(d, true) == (int)byDay[d - 1]),
            "economy v2: the Quiver's cut cycle coins match the fixture");
        // Each milestone row is keyed by the streak total after the claim, not by the day of the
        // cycle.
        Check(((Godot.Collections.Array)quiver["milestone_bonus_grind"]).All(r =>
                DailyQuiver.MilestoneBonusFor((int)((Godot.Collections.Dictionary)r)["total_days_after_claim"], true)
                    == (int)((Godot.Collections.Dictionary)r)["bonus_coins"]),
            "economy v2: the Quiver's cut milestone bonuses match the fixture");
        // Literal anchors independent of the fixture. Day 7 of the cycle pays 150 uncut and 75
        // cut, and the day-7 milestone pays 100 uncut and 50 cut.
        Check(DailyQuiver.CoinsForCycleDay(7, false) == 150 && DailyQuiver.CoinsForCycleDay(7, true) == 75
                && DailyQuiver.MilestoneBonusFor(7, false) == 100 && DailyQuiver.MilestoneBonusFor(7, true) == 50,
            "economy v2: Full Quiver 150 → 75 and the day-7 bonus 100 → 50 from level 20");

        // Tickets cost a flat 20 and a win pays the Daily reward.
        var tickets = (Godot.Collections.Dictionary)fixture["arena_tickets"];
        // Free tickets, price and loss coins are checked against literals, while win coins are
        // checked against the client function in both grind states.
        Check((int)tickets["free_per_day"] == 3
                && (int)tickets["price_coins"] == 20
                && (int)tickets["loss_coins"] == 1
                && (int)tickets["win_coins"] == ArenaTickets.WinCoins(false)
                && (int)tickets["win_coins_grind"] == ArenaTickets.WinCoins(true),
            "tickets v2: the ticket numbers (3 free a day, 20 coins flat, loss 1) match the fixture");
        // Ties the Arena win to the Softcore Daily reward only, so a Hardcore Daily reward may
        // differ without breaking this.
        Check(ArenaTickets.WinCoins(false) == DailyChallenge.RewardCoinsFor(RunMode.Softcore, false)
                && ArenaTickets.WinCoins(true) == DailyChallenge.RewardCoinsFor(RunMode.Softcore, true),
            "economy v2: an Arena win pays exactly the Daily Challenge reward, cut or not");
    }

    /// <summary>
    /// Uses the real Progress singleton. ResetProgress runs before the steps and again in finally,
    /// so a thrown check cannot leave a grind-state profile behind for later tests.
    /// </summary>
    private void CheckGrindCutOnClientTexts()
    {
        // A fresh player starts outside the grind.
        var c = Core.Progress.Instance;
        // Starting from a reset profile is what makes the first clear of levels 19, 20 and 21 pay
        // anything.
        c.ResetProgress();
        try
        {
            // ReportCompletion returns the coins paid for this report. Three stars on a first
            // Softcore clear of 19 pays 15.
            Check(!c.InGrind && c.ReportCompletion(19, 3, RunMode.Softcore) == 15,
                "economy v2: level 19 still pays the full 15");
            // The grind flag is set by the clear of level 20 itself, and that same payment is
            // already cut: 15 → 7.
            Check(c.ReportCompletion(20, 3, RunMode.Softcore) == 7 && c.InGrind,
                "economy v2: level 20's own clear is already cut (15 → 7)");
            // Replaying 19 with the same three stars improves nothing, so it pays 0. The cut's
            // floor of 1 does not apply to a zero payment.
            Check(c.ReportCompletion(19, 3, RunMode.Softcore) == 0,
                "economy v2: a replay that improves nothing stays 0 (the cut never invents coins)");
            // Each payment is cut, never below 1.
            Check(c.ReportCompletion(21, 1, RunMode.Softcore) == 2
                    && c.ReportCompletion(21, 3, RunMode.Hardcore) == 5,
                "economy v2: 1 star 5 → 2, then the Hardcore 3-star improvement (20 − 10 = 10) pays 5: each payment is cut, never below 1");

            // The Daily's screen: 50 before, 25 from level 20 (the streak bonus stays whole), and the card text.
            int day = c.StreakCountedToday ? c.StreakCurrent : c.StreakCurrent + 1;
            // The second argument is false, yet the expected value uses the cut reward. The grind
            // state comes from Progress, which entered the grind at level 20. The streak bonus is
            // added uncut, using the day the clear would count toward: the current streak if today
            // already counted, or one more if not.
            Check(LevelScene.ProvisionalDailyCoins(RunMode.Softcore, false)
                    == DailyChallenge.RewardCoinsFor(RunMode.Softcore, true) + Rewards.StreakBonusCoins(day),
                "economy v2: the Daily's provisional coins are the cut reward once past level 20 (the streak bonus stays whole)");
            // The second rules line is where the card states the Daily reward, so it must name the
            // cut figure and no longer say 50.
            var rules = InfoModal.DailyRules;
            Check(rules[1].Contains($"{DailyChallenge.RewardCoinsFor(RunMode.Softcore, true)} coins")
                    && !rules[1].Contains("50 coins"),
                "economy v2: the Daily info card names the cut reward (\"" + rules[1] + "\")");

            // The League line shows the halved first prize past level 20.
            var newLines = LeaguePrizes.HowItWorksLines(LeagueTier.Bronze, new DateTime(2026, 9, 30, 15, 0, 0));
            // The same fixed date is passed here and after the reset, so the only difference
            // between the two lines is the grind state.
            Check(newLines[1].Contains("#1 wins 75"),
                "economy v2: the League rules line shows the halved first prize to a player past level 20");
        }
        finally { c.ResetProgress(); }

        // A new player sees the full 150.
        var oldLines = LeaguePrizes.HowItWorksLines(LeagueTier.Bronze, new DateTime(2026, 9, 30, 15, 0, 0));
        // Runs after the finally reset, so the profile is outside the grind and the full Bronze
        // first prize shows.
        Check(oldLines[1].Contains("#1 wins 150"),
            "economy v2: ...and the full 150 to a new player");
    }

    /// <summary>
    /// Builds one decided server body, a 2–0 win for the creator, and reads it from both sides by
    /// starting matches with different creator flags.
    /// </summary>
    private void CheckArenaPayoutMirror()
    {
        // The server's rule: a win pays the Daily reward, a loss pays a flat 1 coin.
        var a = new ArenaDuelBody
        {
            Status = "complete", Winner = "creator", CreatorWins = 2, OpponentWins = 0,
            Rounds = new List<ArenaRoundBody>
            {
                new ArenaRoundBody { LevelId = 1, YouSubmitted = true, YourElapsedMs = 2000,
                    OpponentElapsedMs = 3000, Winner = "you" },
                new ArenaRoundBody { LevelId = 2, YouSubmitted = true, YourElapsedMs = 2500,
                    OpponentElapsedMs = 3500, Winner = "you" },
            },
        };
        // Saves the active match because each Begin below replaces it, and the finally block
        // rebuilds it from these fields.
        var match = ArenaMatch.Active;
        try
        {
            // The creator flag is true, so the body's "creator" winner is this player and the
            // match reads as a win.
            var m = ArenaMatch.Begin("d-pay", "1234", 3, true, null);
            m.ApplyServerState(a);
            // The win pays the Daily reward: 50 outside the grind and 25 inside it.
            Check(m.PayoutCoins(false) == 50 && m.PayoutCoins(true) == 25,
                $"arena payout: a win pays the Daily reward, 50 below level 20 and 25 from it (got {m.PayoutCoins(false)}/{m.PayoutCoins(true)})");

            // The same body with the creator flag false makes this player the opponent, who lost
            // 0–2.
            var loser = ArenaMatch.Begin("d-pay2", "1235", 3, false, null);
            loser.ApplyServerState(a);
            // The loss pays a flat 1 coin whether or not the player is in the grind.
            Check(loser.YouWonDuel == false && loser.PayoutCoins(false) == 1
                    && loser.PayoutCoins(true) == 1,
                "arena payout: a loss pays 1 coin at every level");

            // A duel lost by forfeits alone pays nothing.
            a.Rounds[0] = new ArenaRoundBody { LevelId = 1, YouSubmitted = false, YouForfeit = true,
                OpponentSubmitted = true, OpponentElapsedMs = 3000, Winner = "opponent" };
            // Both rounds are now forfeits with no submission from this player, so nothing was
            // cleared.
            a.Rounds[1] = new ArenaRoundBody { LevelId = 2, YouSubmitted = false, YouForfeit = true,
                OpponentSubmitted = true, OpponentElapsedMs = 3500, Winner = "opponent" };
            var forfeited = ArenaMatch.Begin("d-pay3", "1236", 3, false, null);
            forfeited.ApplyServerState(a);
            // A loss with no cleared round pays 0, not the 1-coin loss payment.
            Check(forfeited.PayoutCoins(false) == 0,
                "arena payout: a duel lost by forfeits alone (nothing cleared) pays nothing, like the server");

            // Nothing is claimed before the duel is decided.
            var active = ArenaMatch.Begin("d-pay4", "1237", 3, true, null);
            // An active status with no rounds is an undecided duel.
            active.ApplyServerState(new ArenaDuelBody { Status = "active" });
            // Null, not 0, means no payout is claimed yet. That is how an undecided duel is told
            // apart from a decided one that pays nothing.
            Check(active.PayoutCoins(false) == null, "arena payout: nothing is claimed before the duel is decided");
        }
        finally
        {
            // The saved match is restored by beginning it again with its own fields. With no saved
            // match, the test's match is cancelled instead.
            if (match != null) ArenaMatch.Begin(match.DuelId, match.Code, match.BestOf, match.IsCreator, match.OpponentName);
            else ArenaMatch.Cancel();
        }

        // The result card's line under the reward graphic.
        Check(ArenaRoundResultPanel.PayoutLine(50) == "+50 coins" && ArenaRoundResultPanel.PayoutLine(1) == "+1 coin"
                && ArenaRoundResultPanel.PayoutLine(0) == null && ArenaRoundResultPanel.PayoutLine(null) == null,
            "arena payout: the result card says \"+50 coins\", and on a loss just \"+1 coin\"");
    }

    /// <summary>
    /// Clearing the RPC hook before building the home screen keeps any stub installed by the
    /// calling check from answering its requests.
    /// </summary>
    private void CheckArenaCardTicketBadge()
    {
        // The Arena card on the game's own home screen counts the player's tickets.
        OnlineEconomy.RpcForTest = null;
        var p = Core.Progress.Instance;
        p.ResetProgress();
        // Four one-star Softcore clears are what make the Arena card Available here.
        for (int level = 1; level <= 4; level++) p.ReportCompletion(level, 1, RunMode.Softcore);  // unlock Arena
        // The count is set before the scene is instantiated, so the first label reflects 2 without
        // waiting for a change.
        OnlineEconomy.SetTickets(2);
        var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
        // Adding the screen to the tree runs its _Ready, which is where the card property is
        // expected to be filled in.
        AddChild(home);
        var card = home.ArenaCard;
        Check(card != null && card.State == HomeModeCardState.Available
                && card.CornerLabel == "2" && card.CornerIconName == "ticket",
            "tickets: the Arena card shows the ticket glyph and \"2\" (\"" + card?.CornerLabel + "\")");

        // The same card instance is read again, which shows the label follows later SetTickets
        // calls without rebuilding the screen.
        OnlineEconomy.SetTickets(0);
        Check(card.CornerLabel == "0", "tickets: the card follows the count down to 0");
        OnlineEconomy.SetTickets(null);
        // A null count means the server never sent one. It clears the badge instead of showing 0.
        Check(card.CornerLabel == "", "tickets: with no count from the server the card shows no badge");

        // Frees the screen and resets progress. The ticket count and RPC hook stay as left here,
        // which the caller's finally block restores.
        home.QueueFree();
        p.ResetProgress();
    }

    /// <summary>
    /// Saves the RPC hook, the active match and the ticket count up front, because the steps below
    /// overwrite all three and create a duel through the lobby.
    /// </summary>
    private void CheckTicketChipAndBuyFlow()
    {
        // The ticket count shows on a chip in the Arena lobby; at 0 Create and
        // Join offer Get tickets, and the Tickets drawer buys through the
        // server's purchase RPC.
        var rpcBefore = OnlineEconomy.RpcForTest;
        var match = ArenaMatch.Active;
        int? ticketsBefore = OnlineEconomy.Tickets;
        try
        {
            // The glyph ships: no ticket emoji in the fonts.
            Check(Godot.FileAccess.FileExists("res://assets/icons/ticket.svg.txt")
                    && Icons.Tex("ticket", 50f) != null,
                "tickets: the ticket glyph ships as an icon source (no emoji, so no font gamble on a phone)");

            // --- the chip and its visibility rule ---------------------------
            OnlineEconomy.SetTickets(null);
            // A wallet with no Tickets field leaves the count null rather than setting it to 0.
            OnlineEconomy.ApplyWallet(new WalletBody { Coins = 100, Hearts = 1 }, WalletChange.Read, long.MaxValue);
            Check(OnlineEconomy.Tickets == null && !TicketChip.Visible(OnlineEconomy.Tickets)
                    && TicketChip.Text(null) == "",
                "tickets: a wallet without a count leaves it unknown and the chip hidden");
            // A wallet carrying a count replaces the unknown value.
            OnlineEconomy.ApplyWallet(new WalletBody { Coins = 100, Hearts = 1, Tickets = 2 }, WalletChange.Read, long.MaxValue);
            Check(OnlineEconomy.Tickets == 2 && TicketChip.Text(OnlineEconomy.Tickets) == "2",
                "tickets: get_wallet's count shows on the chip");

            // Every stubbed RPC is recorded, so later checks can assert what was sent and what was
            // not.
            var calls = new List<(string Rpc, string Payload)>();
            const string shopAnswer =
                "{\"wallet\":{\"coins\":100,\"hearts\":1,\"shields\":0,\"heart_cap\":3,\"next_heart_in_ms\":0,\"tickets\":5},\"owned\":[]}";
            // The stub answers purchase with shopAnswer, whose wallet holds 100 coins and 5
            // tickets. Any other RPC gets an empty wallet.
            OnlineEconomy.RpcForTest = (rpc, payload, done) =>
            {
                calls.Add((rpc, payload));
                done(rpc == "purchase"
                    ? new NakamaResponse(NakamaFailure.None, shopAnswer)
                    : new NakamaResponse(NakamaFailure.None, "{\"wallet\":{}}"));
                return true;
            };

            // 200 coins before buying five tickets at 20 each, so the expected balance afterwards
            // is 200 − 5 × 20 = 100, which matches shopAnswer.
            SetCoinBalance(200);
            var lobby = new ArenaLobbyScreen();
            AddChild(lobby);
            // With 2 tickets the lobby shows its normal choose view and no Get tickets offer.
            Check(lobby.IsChooseForTest && !lobby.GetTicketsOfferedForTest, "tickets: with 2 left Create and Join are themselves");

            OnlineEconomy.SetTickets(0);
            Check(lobby.GetTicketsOfferedForTest, "tickets: at 0 the lobby offers Get tickets");

            // --- 0 tickets: Create and Join buy instead of refusing ---------
            InfoToast.ResetForTest();
            // At 0 tickets, Create opens the Tickets drawer instead of calling arena_create_duel,
            // and it raises no toast.
            lobby.PressCreateDuelForTest();
            var drawer = lobby.TicketDrawerForTest;
            Check(lobby.IsChooseForTest && drawer != null
                    && !calls.Any(c => c.Rpc == "arena_create_duel") && InfoToast.CurrentText == "",
                "tickets: Create at 0 tickets opens the Tickets drawer, sends nothing and toasts nothing (\"" + InfoToast.CurrentText + "\")");
            // Frees Create's drawer so the drawer checked after Join must come from Join.
            drawer?.QueueFree();
            lobby.PressJoinDuelForTest();
            Check(lobby.IsChooseForTest && lobby.TicketDrawerForTest != null,
                "tickets: Join at 0 tickets opens the Tickets drawer, not the code entry");

            // --- the stepper, the totals, and one purchase per amount --------
            var open = lobby.TicketDrawerForTest;
            SettleDrawer(open);
            InfoToast.ResetForTest();
            // Five tickets at 20 each gives the 100 shown in both the total and the button label.
            open.PickQuantityForTest(5);
            Check(open.QuantityShown == 5 && open.TotalText == "5 tickets · 100"
                    && open.ActionText == TicketSheet.BuyLabel(5)
                    && TicketSheet.BuyLabel(5) == "Buy 5 · 100",
                $"tickets: the stepper picks 5, the total reads \"{open.TotalText}\" and the CTA \"{open.ActionText}\"");
            // The last recorded call must be the single purchase. It carries the kind, the
            // quantity and an idempotency key, and has no item_id or run_token.
            open.PressBuyForTest();
            var launch = calls.LastOrDefault();
            Check(launch.Rpc == "purchase" && launch.Payload.Contains("\"kind\":\"ticket\"")
                    && launch.Payload.Contains("\"quantity\":5") && launch.Payload.Contains("idempotency_key")
                    && !launch.Payload.Contains("item_id") && !launch.Payload.Contains("run_token"),
                "tickets: Buy sends one purchase kind \"ticket\" with the quantity and an idempotency key (payload " + launch.Payload + ")");
            // The count and coins come from the answer's wallet, and the lobby drops its Get
            // tickets offer once tickets are above 0.
            Check(OnlineEconomy.Tickets == 5 && !lobby.GetTicketsOfferedForTest
                    && Core.Progress.Instance.Coins == 100,
                $"tickets: the answer's wallet sets the count to 5, Create / Join come back and the coins follow (tickets {OnlineEconomy.Tickets}, coins {Core.Progress.Instance.Coins})");
            // BoughtToast(1) is checked separately to confirm the singular "ticket" wording.
            Check(InfoToast.CurrentText == $"+5 tickets · −{100} coins"
                    && TicketSheet.BoughtToast(1) == $"+1 ticket · −{20} coins",
                "tickets: the toast says what it gave and cost (\"" + InfoToast.CurrentText + "\")");

            // --- a refused buy adds nothing ----------------------------------
            OnlineEconomy.SetTickets(0);
            // Every call is now refused as an invalid argument.
            OnlineEconomy.RpcForTest = (rpc, payload, done) =>
            {
                calls.Add((rpc, payload));
                done(new NakamaResponse(NakamaFailure.InvalidArgument, "{\"message\":\"not enough coins\"}"));
                return true;
            };
            InfoToast.ResetForTest();
            open.PickQuantityForTest(1);
            open.PressBuyForTest();
            // After the refusal the count stays 0, a non-empty reason is toasted, and the offer
            // remains.
            Check(OnlineEconomy.Tickets == 0 && InfoToast.CurrentText.Length > 0 && lobby.GetTicketsOfferedForTest,
                "tickets: a refused buy keeps 0 tickets and toasts the reason (\"" + InfoToast.CurrentText + "\")");
            open.QueueFree();

            // --- a create with the count known to be wrong ------------------
            OnlineEconomy.SetTickets(2);
            // The create answer carries its own tickets field, so the count drops to 1 without a
            // separate wallet read.
            OnlineEconomy.RpcForTest = (rpc, payload, done) =>
            {
                calls.Add((rpc, payload));
                done(new NakamaResponse(NakamaFailure.None,
                    "{\"duel_id\":\"d-tk\",\"code\":\"4821\",\"best_of\":3,\"round_level_ids\":[1,2,3],\"expires_at\":1700000000,\"tickets\":1}"));
                return true;
            };
            lobby.PressCreateDuelForTest();
            Check(OnlineEconomy.Tickets == 1, $"tickets: creating a duel shows the ticket it cost (now {OnlineEconomy.Tickets})");

            // --- a create the server refuses: no ticket, toast ---------------
            lobby.PressBackForTest();
            // Cancels the match started by the previous create, and the log is cleared so the
            // get_wallet check below sees only this step's calls.
            ArenaMatch.Cancel();
            calls.Clear();
            OnlineEconomy.SetTickets(1);
            // Refuses only arena_create_duel. The get_wallet answer puts tickets at the top level
            // with a count of 0.
            OnlineEconomy.RpcForTest = (rpc, payload, done) =>
            {
                calls.Add((rpc, payload));
                done(rpc == "arena_create_duel"
                    ? new NakamaResponse(NakamaFailure.Server, "{\"message\":\"no arena ticket\"}")
                    : new NakamaResponse(NakamaFailure.None,
                        "{\"coins\":80,\"hearts\":1,\"shields\":0,\"heart_cap\":3,\"next_heart_in_ms\":0,\"tickets\":0,\"owned\":[]}"));
                return true;
            };
            InfoToast.ResetForTest();
            lobby.PressCreateDuelForTest();
            // The toast must name the ticket price of 20 alongside "Out of tickets".
            Check(lobby.IsChooseForTest && InfoToast.CurrentText.Contains("Out of tickets") && InfoToast.CurrentText.Contains($"{20}"),
                "tickets: a create without a ticket says so and names the price (toast rule: 6 words) (\"" + InfoToast.CurrentText + "\")");
            // The refused create triggers a wallet re-read, which corrects the stale count of 1 to
            // 0 and brings back the offer.
            Check(calls.Any(c => c.Rpc == "get_wallet") && OnlineEconomy.Tickets == 0 && lobby.GetTicketsOfferedForTest,
                "tickets: it re-reads the wallet, so the stale count becomes 0 and Get tickets appears");

            // The same wording when a JOIN is refused.
            Check(ArenaDuels.JoinErrorMessage(new NakamaResponse(NakamaFailure.Server, "{\"message\":\"no arena ticket\"}"))
                    .StartsWith("No tickets left"),
                "tickets: a join without a ticket reads \"No tickets left\"");

            // --- the chip's next ticket clock -------------------------------
            // The clock shows below 3 tickets and uses the Daily screen's countdown.
            var utcNow = DateTime.UtcNow;
            // Builds the expected clock the same way the lobby is expected to, from the time left
            // until the next game day.
            string sampleRefill = HomeScreen.DailyCountdown(GameDay.NextStartUtc(utcNow) - utcNow);
            // The clock shows only for a known count below 3, so it is hidden at 3 and at null.
            Check(lobby.ChipRefillForTest == sampleRefill
                    && TicketChip.ShowsRefill(0) && TicketChip.ShowsRefill(2)
                    && !TicketChip.ShowsRefill(3) && !TicketChip.ShowsRefill(null),
                $"tickets: at 0 the chip shows the refill clock \"{lobby.ChipRefillForTest}\" (want \"{sampleRefill}\")");
            // The clock makes the chip wider than a count alone, and the tappable rect matches the
            // drawn width to within half a pixel.
            Check(TicketChip.WidthFor(0, lobby.ChipRefillForTest) > TicketChip.WidthFor(3, "")
                    && Mathf.Abs(lobby.TicketButtonRectForTest.Size.X - TicketChip.WidthFor(0, lobby.ChipRefillForTest)) < 0.5f,
                "tickets: the chip widens for the clock and its tap target follows");
            // The timer rebuilds the clock only when its minute changes.
            string minuteBefore = lobby.ChipRefillForTest;
            int sample = (int)(GameDay.NextStartUtc(DateTime.UtcNow) - DateTime.UtcNow).TotalMinutes;
            for (int i = 0; i < 5; i++) lobby._Process(0.5);   // 2.5 seconds
            int sampleAfter = (int)(GameDay.NextStartUtc(DateTime.UtcNow) - DateTime.UtcNow).TotalMinutes;
            // If the minute did not roll over during the 2.5 simulated seconds, the string must be
            // the very same instance, which shows it was not rebuilt. If the minute did roll over,
            // the check passes regardless.
            Check(ReferenceEquals(minuteBefore, lobby.ChipRefillForTest) || sample != sampleAfter,
                "tickets: the refill clock is rebuilt only when its minute changes");
            // At 3 tickets or more the badge is the count alone.
            OnlineEconomy.SetTickets(3);
            // At 3 tickets the clock string is empty and the tap target shrinks back to the width
            // of the count alone.
            Check(lobby.ChipRefillForTest == ""
                    && Mathf.Abs(lobby.TicketButtonRectForTest.Size.X - TicketChip.WidthFor(OnlineEconomy.Tickets, "")) < 0.5f,
                "tickets: at 3 tickets the chip shows just the count");
            OnlineEconomy.SetTickets(7);
            Check(lobby.ChipRefillForTest == "",
                "tickets: bought tickets on top of 3 show just the count");
            OnlineEconomy.SetTickets(0);
            // The widest realistic clock ("23h 59m") puts its centred label's left edge clear of the title.
            float labelLeft = ArenaLobbyScreen.ProfileCenter(720, "23h 59m").X - 28f;
            // Measured at a width of 720 with the widest clock string, the left edge of the
            // avatar's centred label must sit right of the title rect's end.
            Check(labelLeft > ArenaLobbyScreen.TitleRect(720).End.X,
                $"tickets: with the clock the avatar ({ArenaLobbyScreen.ProfileCenter(720, "23h 59m").X:0}) stays clear of the title ({ArenaLobbyScreen.TitleRect(720).End.X:0})");

            // Frees the lobby before the home-screen badge check adds its own scene.
            lobby.QueueFree();

            // --- the Arena card's badge (home screen) ------------------------
            CheckArenaCardTicketBadge();

            // --- offline: the lobby offers nothing to buy --------------------
            OnlineEconomy.RpcForTest = null;
            OnlineEconomy.SetTickets(0);
            var offline = new ArenaLobbyScreen();
            AddChild(offline);
            // The check also passes if the economy reports itself online, since then a purchase
            // offer is allowed.
            Check(!offline.GetTicketsOfferedForTest || OnlineEconomy.IsOnline,
                "tickets: offline the lobby does not offer a purchase it cannot make");
            offline.QueueFree();
        }
        finally
        {
            OnlineEconomy.RpcForTest = rpcBefore;
            OnlineEconomy.SetTickets(ticketsBefore);
            if (match != null) ArenaMatch.Begin(match.DuelId, match.Code, match.BestOf, match.IsCreator, match.OpponentName);
            else ArenaMatch.Cancel();
            // After the saved hook, ticket count and match are put back, the economy caches are
            // reset as the last step.
            ResetEconomyCaches();
        }
    }
}
