/*
 * Headless Godot checks for the end-of-duel card and its Add friend / View profile row. Each check
 * swaps the RPC hooks on NetworkService and OnlineEconomy for lambdas that record the call with
 * its reply callback, so the test chooses when and how each server reply lands by invoking the
 * stored Done delegate. Duel state comes from JSON status bodies parsed into an ArenaMatch, which
 * ConfigureDuel hands to a fresh CompletePanel whose test getters are compared with expected
 * strings and numbers. Global state such as text scale, motion setting, tickets, coins, the
 * friends list and the active match is saved first and put back in finally blocks, so later checks
 * start from the same place.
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

/// <summary>
/// Headless checks for gameplay flow automation.
/// Friends Duels (arena.md) adds: CheckDuelEnd (the 2-0 score cells, the model's
/// best-round line and close loss, the what-next line's three live states, duel mode on
/// the level card's own layout, the draw's half pay, and the Coins cell count-up with its
/// reduce-motion final frame), and CheckDuelAddFriend (the Add friend / View profile row
/// for winner and loser, creator and joiner, the name arriving with a later poll, failed
/// lookups retried, and a removed account keeping the row hidden).
/// </summary>
public partial class AutoFlowTest : Node
{

    /// <summary>
    /// A 2–0 creator win where round 7 carries only its level id because it was never played. The
    /// two won rounds are 12400 vs 13100 ms (by 700) and 11000 vs 12300 ms (by 1300), and the check
    /// below expects the best round to be 11000 ms by 1300 ms. opponent_here and opponent_friend_id
    /// feed the live line and the friend checks.
    /// </summary>
    private const string DuelEndWonJson = """
        {"duel_id":"d-end","status":"complete","best_of":3,"round_level_ids":[5,6,7],"creator_wins":2,"opponent_wins":0,"winner":"creator","min_arrows":10,"you_name":"Me","opponent_name":"SunnyOtter","opponent_here":true,"opponent_friend_id":"u-sunny","rounds":[{"level_id":5,"you_submitted":true,"opponent_submitted":true,"your_elapsed_ms":12400,"opponent_elapsed_ms":13100,"winner":"you"},{"level_id":6,"you_submitted":true,"opponent_submitted":true,"your_elapsed_ms":11000,"opponent_elapsed_ms":12300,"winner":"you"},{"level_id":7}]}
        """;

    /// <summary>
    /// A 1–2 loss. The lost rounds are 14000 vs 11000 ms (by 3000) and 12900 vs 12100 ms (by 800).
    /// The check expects the close loss to be (2, 800) with the kicker "ROUND 3 BY 0.8 S", so the
    /// first value is one below the round number shown. The only won round is 12400 vs 13000 ms,
    /// which gives the grid's "by 0.6 s". There are no opponent_here fields, so the end line is
    /// None.
    /// </summary>
    private const string DuelEndCloseLossJson = """
        {"duel_id":"d-end","status":"complete","best_of":3,"round_level_ids":[5,6,7],"creator_wins":1,"opponent_wins":2,"winner":"opponent","opponent_name":"SunnyOtter","rounds":[{"level_id":5,"you_submitted":true,"opponent_submitted":true,"your_elapsed_ms":12400,"opponent_elapsed_ms":13000,"winner":"you"},{"level_id":6,"you_submitted":true,"opponent_submitted":true,"your_elapsed_ms":14000,"opponent_elapsed_ms":11000,"winner":"opponent"},{"level_id":7,"you_submitted":true,"opponent_submitted":true,"your_elapsed_ms":12900,"opponent_elapsed_ms":12100,"winner":"opponent"}]}
        """;

    /// <summary>
    /// A 1–1 draw that lists only two rounds. The draw check expects half the win payout, with a
    /// floor of 1 coin.
    /// </summary>
    private const string DuelEndDrawJson = """
        {"duel_id":"d-end","status":"complete","best_of":3,"round_level_ids":[5,6,7],"creator_wins":1,"opponent_wins":1,"winner":"draw","opponent_name":"SunnyOtter","rounds":[{"level_id":5,"you_submitted":true,"opponent_submitted":true,"your_elapsed_ms":12400,"opponent_elapsed_ms":13000,"winner":"you"},{"level_id":6,"you_submitted":true,"opponent_submitted":true,"your_elapsed_ms":14000,"opponent_elapsed_ms":11000,"winner":"opponent"}]}
        """;

    /// <summary>
    /// This is a template, not valid JSON until LiveBody replaces YOU and THEM with booleans and
    /// LIVE with extra fields. Any LIVE text must begin with a comma. An empty string leaves the
    /// body without live fields.
    /// </summary>
    private const string LiveRoundJson = """
        {"duel_id":"d-live","status":"active","best_of":3,"round_level_ids":[1,2,3],"creator_wins":1,"opponent_wins":0,"opponent_name":"SunnyOtter","rounds":[{"level_id":1,"you_submitted":true,"opponent_submitted":true,"your_elapsed_ms":10000,"opponent_elapsed_ms":12000,"winner":"you"},{"level_id":2,"you_submitted":YOU,"opponent_submitted":THEM},{"level_id":3}]LIVE}
        """;


    /// <summary>
    /// Duel mode's Add friend / View profile row is live for creator and joiner, winner and
    /// loser, at each notch; a late name starts the lookup, a failed lookup is retried, and a
    /// removed account hides the row for good.
    /// </summary>
    private async Task CheckDuelAddFriend()
    {
        // The original hooks are kept so the finally block can restore them even when a check
        // throws.
        var befores = ArrowFlow.Gameplay.NetworkService.FriendRpcForTest;
        var economyBefore = ArrowFlow.Gameplay.OnlineEconomy.RpcForTest;
        var scaleBefore = ArrowFlow.UI.UiType.TextScale;
        // Both hooks append to this one list and return true without calling done. A reply only
        // reaches the panel when the test calls the stored Done.
        var calls = new List<(string Rpc, string Payload, Action<ArrowFlow.Gameplay.NakamaResponse> Done)>();
        ArrowFlow.Gameplay.NetworkService.FriendRpcForTest =
            (rpc, payload, done) => { calls.Add((rpc, payload, done)); return true; };
        ArrowFlow.Gameplay.OnlineEconomy.RpcForTest =
            (rpc, payload, done) => { calls.Add((rpc, payload, done)); return true; };
        // Panels are measured inside this 720×1280 host. DuelFriendRowLive requires a non-zero
        // button size.
        var host = new Control { Name = "DuelAddFriendHost", Size = new Vector2(720, 1280) };
        AddChild(host);
        try
        {
            // Two notches × creator/joiner × win/loss gives eight cards, each checked under the
            // larger text scales.
            foreach (var notch in new[] { 2, 3 })
            {
                foreach (var creator in new[] { true, false })
                    foreach (var youWon in new[] { true, false })
                    {
                        // The scale is set before the panel is built so its layout uses it.
                        ArrowFlow.UI.UiType.SetTextScale(ArrowFlow.UI.UiType.ScaleForNotch(notch));
                        // Friends are cleared so the opponent never counts as a friend already,
                        // which keeps the expected state at "Add friend".
                        ArrowFlow.Core.Friends.Clear();
                        calls.Clear();
                        var panel = await DuelFriendCard(host, creator, DuelFriendBody(creator, youWon, "SunnyOtter"));
                        // Last throws when no player_card call was sent, so a card that never
                        // starts its lookup fails this check by exception.
                        calls.Last(c => c.Rpc == "player_card").Done(
                            new ArrowFlow.Gameplay.NakamaResponse(
                                ArrowFlow.Gameplay.NakamaFailure.None, DuelFriendCardJson()));
                        var label = $"{(creator ? "creator" : "joiner")} {(youWon ? "winner" : "loser")} notch {notch}";
                        Check(DuelFriendRowLive(panel), $"duel add friend: {label}: Add friend + View profile visible and tappable");
                        // QueueFree only takes effect at the end of the frame, so waiting one
                        // frame keeps two cards from sharing the host.
                        panel.QueueFree(); await WaitFrames(1);
                    }
            }
            // The name arrives with a later poll: the lookup starts then.
            foreach (var creator in new[] { true, false })
                foreach (var youWon in new[] { true, false })
                {
                    ArrowFlow.UI.UiType.SetTextScale(ArrowFlow.UI.UiType.ScaleForNotch(3));
                    ArrowFlow.Core.Friends.Clear();
                    calls.Clear();
                    // With a null opponent name the card has no one to look up when it is built.
                    // The poll on the next line supplies the name.
                    var panel = await DuelFriendCard(host, creator, DuelFriendBody(creator, youWon, null));
                    panel.OnDuelPolledForTest(ArrowFlow.Gameplay.ArenaDuels.ParseDuel(DuelFriendBody(creator, youWon, "SunnyOtter")));
                    // With no lookup sent, LastOrDefault yields a default tuple whose Payload and
                    // Done are null. The ?. then skips the reply, and the check fails on
                    // sent.Payload != null.
                    var sent = calls.LastOrDefault(c => c.Rpc == "player_card");
                    sent.Done?.Invoke(new ArrowFlow.Gameplay.NakamaResponse(
                        ArrowFlow.Gameplay.NakamaFailure.None, DuelFriendCardJson()));
                    var label = $"{(creator ? "creator" : "joiner")} {(youWon ? "winner" : "loser")}, name arrives late";
                    Check(sent.Payload != null && DuelFriendRowLive(panel),
                        $"duel add friend: {label}: looked up when the name arrives, Add friend tappable");
                    panel.QueueFree(); await WaitFrames(1);
                }
            // A lookup that cannot answer yet is retried, not cached: a poll, a failed
            // reply, then a poll again must start a second lookup.
            ArrowFlow.Core.Friends.Clear();
            calls.Clear();
            // A joiner who lost, answered with a network failure and an empty body instead of
            // success.
            var retried = await DuelFriendCard(host, false, DuelFriendBody(false, false, "SunnyOtter"));
            calls.Last(c => c.Rpc == "player_card").Done(
                new ArrowFlow.Gameplay.NakamaResponse(ArrowFlow.Gameplay.NakamaFailure.Network, ""));
            // The count is taken before the poll, so a retry shows up as exactly one more
            // player_card call.
            var sentBefore = calls.Count(c => c.Rpc == "player_card");
            retried.OnDuelPolledForTest(ArrowFlow.Gameplay.ArenaDuels.ParseDuel(DuelFriendBody(false, false, "SunnyOtter")));
            var sentAfter = calls.Count(c => c.Rpc == "player_card");
            // Answering the retry with success is what makes the row live for the check.
            calls.Last(c => c.Rpc == "player_card").Done(
                new ArrowFlow.Gameplay.NakamaResponse(ArrowFlow.Gameplay.NakamaFailure.None, DuelFriendCardJson()));
            Check(sentAfter == sentBefore + 1 && DuelFriendRowLive(retried), $"duel add friend: a failed lookup is retried on the next poll ({sentBefore} -> {sentAfter})");
            retried.QueueFree(); await WaitFrames(1);
            // A removed account: the server answers "Not found", the row is hidden,
            // and the next poll sends nothing.
            ArrowFlow.Core.Friends.Clear();
            calls.Clear();
            // A creator who won, answered with NotFound and an empty object.
            var removed = await DuelFriendCard(host, true, DuelFriendBody(true, true, "SunnyOtter"));
            calls.Last(c => c.Rpc == "player_card").Done(
                new ArrowFlow.Gameplay.NakamaResponse(ArrowFlow.Gameplay.NakamaFailure.NotFound, "{}"));
            // Any further lookup would raise the count past this value.
            var sentRemoved = calls.Count(c => c.Rpc == "player_card");
            removed.OnDuelPolledForTest(ArrowFlow.Gameplay.ArenaDuels.ParseDuel(DuelFriendBody(true, true, "SunnyOtter")));
            // Both the hidden button and the unchanged call count must hold after a fresh poll.
            Check(!removed.AddFriendButtonForTest.Visible &&
                  calls.Count(c => c.Rpc == "player_card") == sentRemoved,
                $"duel add friend: a removed account hides the row and is not looked up again");
            removed.QueueFree(); await WaitFrames(1);
        }
        finally
        {
            // The hooks, text scale, host and friends list are restored, so the friend checks
            // leave no trace for later tests.
            ArrowFlow.Gameplay.NetworkService.FriendRpcForTest = befores;
            ArrowFlow.Gameplay.OnlineEconomy.RpcForTest = economyBefore;
            ArrowFlow.UI.UiType.SetTextScale(scaleBefore);
            host.QueueFree(); ArrowFlow.Core.Friends.Clear();
        }
    }

    /// <summary>
    /// Builds a duel card for the given side from a status body, using duel id "d-af", an empty
    /// code and best of 3. ConfigureDuel runs before the panel enters the tree. One frame is
    /// awaited afterwards, and by then the initial player_card lookup has been recorded for callers
    /// to answer.
    /// </summary>
    private async Task<CompletePanel> DuelFriendCard(Control host, bool creator, string json)
    {
        var match = ArrowFlow.Core.ArenaMatch.Begin("d-af", "", 3, creator);
        match.ApplyServerState(ArrowFlow.Gameplay.ArenaDuels.ParseDuel(json));
        var panel = new CompletePanel();
        panel.ConfigureDuel(match);
        host.AddChild(panel);
        await WaitFrames(1);
        return panel;
    }

    /// <summary>visible + tappable (arena.md "Friends Duels"), at the measured size.</summary>
    private static bool DuelFriendRowLive(CompletePanel panel)
    {
        // The row counts as live only if both buttons are visible, Add friend is enabled both on
        // the button and in the panel's own flag, the state text is "Add friend", and the button
        // has a positive laid-out size.
        var add = panel.AddFriendButtonForTest;
        var profile = panel.ProfileButtonForTest;
        return add.Visible && profile.Visible && !add.Disabled && panel.AddFriendEnabled &&
               panel.AddFriendState == "Add friend" &&
               add.GetRect().Size.X > 0 && add.GetRect().Size.Y > 0;
    }

    /// <summary>A mid-duel round body: optional live field list and flags.</summary>
    private static ArrowFlow.Gameplay.ArenaDuelBody LiveBody(
        bool you = false, bool them = false, string live = "") =>
        ArrowFlow.Gameplay.ArenaDuels.ParseDuel(
            LiveRoundJson.Replace("YOU", you ? "true" : "false")
                .Replace("THEM", them ? "true" : "false").Replace("LIVE", live));

    /// <summary>Begins a finished-duel match ready to show, from a status body.</summary>
    private static ArrowFlow.Core.ArenaMatch DuelEndMatch(string json,
        string replaceFrom = "", string replaceTo = "")
    {
        // Every finished-duel match is begun as creator with code "0042", so "you" is the creator
        // side of the body. The Length guard matters because string.Replace throws on an empty
        // search string.
        var match = ArrowFlow.Core.ArenaMatch.Begin("d-end", "0042", 3, isCreator: true);
        match.ApplyServerState(ArrowFlow.Gameplay.ArenaDuels.ParseDuel(
            replaceFrom.Length > 0 ? json.Replace(replaceFrom, replaceTo) : json));
        return match;
    }

    /// <summary>A minimal player_card wallet body carrying exactly these tickets.</summary>
    private static string DuelEndWalletJson(int tickets)
    {
        // The wallet reuses the current coins, hearts and shields from Progress, so applying it
        // changes only the ticket count.
        var p = ArrowFlow.Core.Progress.Instance;
        // The doubled braces in the interpolated string produce literal JSON braces.
        return $"{{\"coins\":{p.Coins},\"hearts\":{p.BankDroplets},\"shields\":{p.ShieldCount}," +
               $"\"heart_cap\":3,\"next_heart_in_ms\":0,\"tickets\":{tickets}}}";
    }

    private static void SetWalletCoinsForTest(int coins)
    {
        // Only the coin count changes. Droplets and shields are passed through from Progress as
        // they are.
        ArrowFlow.Core.Progress.Instance.ApplyWallet(
            coins, ArrowFlow.Core.Progress.Instance.BankDroplets,
            ArrowFlow.Core.Progress.Instance.ShieldCount,
            0L, DateTime.UtcNow, false);
    }

    /// <summary>
    /// The duel end card: the model's best round, close loss and live line, the win, close
    /// loss and draw readings on the level card's own layout, and the Coins cell count-up.
    /// </summary>
    private async Task CheckDuelEnd()
    {
        // The active match, hooks, tickets, coins and motion setting are all captured so the
        // finally block can undo this check.
        var matchBefore = ArrowFlow.Core.ArenaMatch.Active;
        var rpcBefore = ArrowFlow.Gameplay.OnlineEconomy.RpcForTest;
        var friendBefore = ArrowFlow.Gameplay.NetworkService.FriendRpcForTest;
        var ticketsBefore = ArrowFlow.Gameplay.OnlineEconomy.Tickets;
        var coinsBefore = ArrowFlow.Core.Progress.Instance.Coins;
        var reducedBefore = ArrowFlow.UI.MotionSettings.ReducedMotion;
        var rpcCalls = new List<(string Rpc, string Payload, Action<ArrowFlow.Gameplay.NakamaResponse> Done)>();
        var friendCalls = new List<(string Rpc, string Payload, Action<ArrowFlow.Gameplay.NakamaResponse> Done)>();
        var host = new Control { Name = "DuelEndHost", Size = new Vector2(720, 1280) };
        AddChild(host);
        try
        {
            // Reduced motion makes the Coins cell jump to its target. It is switched off later
            // just for the count-up case.
            ArrowFlow.UI.MotionSettings.ReducedMotion = true;
            ArrowFlow.Gameplay.ArenaDuelStore.ResetForTest();
            ArrowFlow.UI.InfoToast.ResetForTest();
            // Unlike the friend hook, this one answers get_wallet and purchase at once.
            // TrimEnd('}') strips the wallet's closing brace so more fields can be appended. A
            // purchase reply carries one more ticket than now, for example 2 → 3. Other RPCs are
            // only recorded.
            ArrowFlow.Gameplay.OnlineEconomy.RpcForTest = (rpc, payload, done) =>
            {
                rpcCalls.Add((rpc, payload, done));
                if (rpc == "get_wallet")
                    done(new ArrowFlow.Gameplay.NakamaResponse(ArrowFlow.Gameplay.NakamaFailure.None,
                        DuelEndWalletJson(ArrowFlow.Gameplay.OnlineEconomy.Tickets.GetValueOrDefault()).TrimEnd('}') +
                        ",\"owned\":[],\"active_hardcore\":null}"));
                else if (rpc == "purchase")
                    done(new ArrowFlow.Gameplay.NakamaResponse(ArrowFlow.Gameplay.NakamaFailure.None,
                        "{\"wallet\":" + DuelEndWalletJson(ArrowFlow.Gameplay.OnlineEconomy.Tickets.GetValueOrDefault() + 1) +
                        ",\"owned\":[]}"));
                return true;
            };
            ArrowFlow.Gameplay.NetworkService.FriendRpcForTest =
                (rpc, payload, done) => { friendCalls.Add((rpc, payload, done)); return true; };
            ArrowFlow.Gameplay.OnlineEconomy.SetTickets(2);
            // The expected win payout depends on this grind flag, which is derived from the
            // highest cleared level.
            var grind = ArrowFlow.Core.Rewards.InGrind(ArrowFlow.Core.Progress.Instance.HighestClearedLevel);

            var won = DuelEndMatch(DuelEndWonJson);
            // `is { } best` rejects a null result and binds it in one step. Item1 is the round
            // time in ms and Item2 the winning margin in ms.
            Check(won.BestRound() is { } best && best.Item1 == 11000L && best.Item2 == 1300L &&
                  won.RoundsPlayed == 2 && won.CloseLoss() == null &&
                  won.EndLine == ArrowFlow.Core.ArenaEndLine.Here && won.OpponentIsFriend &&
                  won.OpponentFriendId == "u-sunny",
                "duel end: the model reads the best round (11.0 s, by 1.3 s), 2 rounds, a friend who is here");

            var lost = DuelEndMatch(DuelEndCloseLossJson);
            Check(lost.CloseLoss() is { } close && close.Item1 == 2 && close.Item2 == 800L &&
                  lost.EndLine == ArrowFlow.Core.ArenaEndLine.None && !lost.OpponentIsFriend,
                "duel end: a round lost by 0.8 s is a close loss; no live fields means no line");

            // Setting opponent_here to false should read as Left, while adding a rematch code next
            // to opponent_here true should read as WantsRematch.
            Check(DuelEndMatch(DuelEndWonJson, "\"opponent_here\":true", "\"opponent_here\":false").EndLine == ArrowFlow.Core.ArenaEndLine.Left &&
                  DuelEndMatch(DuelEndWonJson, "\"opponent_here\":true", "\"opponent_here\":true,\"opponent_rematch_code\":\"4821\"").EndLine == ArrowFlow.Core.ArenaEndLine.WantsRematch,
                "duel end: the three live states (here, wants a rematch, left)");

            // An unconfigured level card is the layout reference the duel card's rects are
            // compared against.
            var level = new CompletePanel();
            host.AddChild(level);
            var panel = new CompletePanel();
            panel.ConfigureDuel(won);
            host.AddChild(panel);
            // One process frame lets both panels lay out before their rects are read.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            var grid = panel.DuelGridForTest;
            // The grid's best-time cell must match FormatElapsed for 11 seconds, the 11000 ms
            // round traced above.
            Check(panel.DuelMode && panel.TitleTextForTest == "You won the duel!" && panel.ConfettiShownForTest &&
                  panel.DuelKickerForTest == "DUEL · BEST OF 3 · VS SUNNYOTTER" &&
                  grid.Item1 == "2 – 0" && grid.Item2 == ArrowFlow.Core.GameState.FormatElapsed(11d) &&
                  grid.Item3 == "by 1.3 s" && grid.Item4 == "2" &&
                  panel.DuelCoinsTarget == ArrowFlow.Core.ArenaTickets.WinCoins(grind) &&
                  panel.LiveLineForTest == "SunnyOtter is here",
                $"duel end: a win reads \"{panel.TitleTextForTest}\" / {panel.DuelKickerForTest} / {grid} / +{panel.DuelCoinsTarget} / \"{panel.LiveLineForTest}\"");

            // A local helper that reads a named child's rect from a card.
            Rect2 RectOf(CompletePanel card, string name) => card.GetNode<Control>(name).GetRect();
            Check(RectOf(level, "PrimaryBtn") == RectOf(panel, "PrimaryBtn") &&
                  RectOf(level, "StatCell0Btn") == RectOf(panel, "StatCell0Btn") &&
                  RectOf(level, "StatCell2Btn") == RectOf(panel, "StatCell2Btn") &&
                  CompletePanel.GridCellRect(CompletePanel.InsetRect(), 1, 1, 0f).End.Y <= CompletePanel.StripRect().Position.Y &&
                  !panel.GetNode<Control>("PrimaryBtn").Visible &&
                  CompletePanel.CtaRectForTest.Encloses(RectOf(panel, "AddFriendBtn")) &&
                  CompletePanel.CtaRectForTest.Encloses(RectOf(panel, "ViewProfileBtn")),
                "duel end: duel mode uses the level card's own layout (grid, strip rects are the same; its row sits where the CTA is)");
            level.QueueFree();

            // This panel never enters the tree, so it is disposed with Free, which releases it at
            // once, instead of QueueFree. A close loss is expected to pay exactly 1 coin.
            var closePanel = new CompletePanel();
            closePanel.ConfigureDuel(lost);
            Check(closePanel.TitleTextForTest == "Duel lost" && !closePanel.ConfettiShownForTest &&
                  closePanel.DuelKickerForTest == "SO CLOSE · ROUND 3 BY 0.8 S" &&
                  closePanel.DuelGridForTest.Item1 == "1 – 2" && closePanel.DuelGridForTest.Item3 == "by 0.6 s" &&
                  closePanel.DuelCoinsTarget == 1,
                $"duel end: a close loss reads \"{closePanel.TitleTextForTest}\", confetti {closePanel.ConfettiShownForTest}, \"{closePanel.DuelKickerForTest}\", {closePanel.DuelGridForTest}, +{closePanel.DuelCoinsTarget}");
            closePanel.Free();

            // With WinCoins at 1, the draw still pays 1 because of the Math.Max floor.
            var draw = DuelEndMatch(DuelEndDrawJson);
            var drawPanel = new CompletePanel();
            drawPanel.ConfigureDuel(draw);
            Check(drawPanel.TitleTextForTest == "It's a draw" && !drawPanel.ConfettiShownForTest &&
                  drawPanel.DuelCoinsTarget == Math.Max(1, ArrowFlow.Core.ArenaTickets.WinCoins(grind) / 2),
                $"duel end: a draw reads \"It's a draw\" and pays half (+{drawPanel.DuelCoinsTarget})");
            drawPanel.Free();

            // Reduced motion is off here so the count-up runs. The short tick must land between 0
            // and the target, and the long tick must reach the target.
            ArrowFlow.UI.MotionSettings.ReducedMotion = false;
            var counting = new CompletePanel();
            counting.ConfigureDuel(DuelEndMatch(DuelEndWonJson));
            var shownStart = counting.DuelCoinsShown;
            counting.TickDuelForTest(1.4);
            var shownMid = counting.DuelCoinsShown;
            counting.TickDuelForTest(5d);
            Check(shownStart == 0 && shownMid > 0 && shownMid < counting.DuelCoinsTarget &&
                  counting.DuelCoinsShown == counting.DuelCoinsTarget,
                $"duel end: the Coins cell counts 0 → {shownMid} → {counting.DuelCoinsShown} (target {counting.DuelCoinsTarget})");
            counting.Free();
            // Reduced motion is turned back on before the remaining checks run.
            ArrowFlow.UI.MotionSettings.ReducedMotion = true;
            // `panel` was configured back when reduced motion was on, so its payout should already
            // equal the target.
            Check(panel.DuelCoinsShown == panel.DuelCoinsTarget, "duel end: under ReducedMotion the payout shows at once");
            panel.QueueFree();

            // These checks run inside the same try, so they share the recording hooks and the
            // restore below.
            await CheckRoundLive(host, rpcCalls);
            await CheckDuelEndHandOff();
        }
        finally
        {
            ArrowFlow.UI.MotionSettings.ReducedMotion = reducedBefore;
            ArrowFlow.Gameplay.OnlineEconomy.RpcForTest = rpcBefore;
            ArrowFlow.Gameplay.NetworkService.FriendRpcForTest = friendBefore;
            ArrowFlow.Gameplay.OnlineEconomy.SetTickets(ticketsBefore);
            SetWalletCoinsForTest(coinsBefore);
            ArrowFlow.UI.VoiceClips.ResetForTest();
            ArrowFlow.UI.InfoToast.ResetForTest();
            // The previous match is rebuilt from its id, code, best-of, side and opponent name
            // alone. When there was none, the test match is cancelled.
            if (matchBefore != null)
                ArrowFlow.Core.ArenaMatch.Begin(matchBefore.DuelId, matchBefore.Code, matchBefore.BestOf,
                    matchBefore.IsCreator, matchBefore.OpponentName);
            else
                ArrowFlow.Core.ArenaMatch.Cancel();
            // The host goes last, taking any panels still attached to it.
            host.QueueFree();
        }
    }
}
