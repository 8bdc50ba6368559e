/*
 * Checks the League screen's rules and drawing through the in-game test harness, recording each
 * expectation with Check. CheckLeagueRedesign runs its four checks in order, and
 * CheckLeagueRedesignRules also runs CheckLeagueMovementsAndRulesText. The ribbon check drives a
 * live LeagueScreen node frame by frame. It relies on process-wide statics,
 * MotionSettings.ReducedMotion and the cumulative LeagueArt.AnimatedRibbonDraws counter, so it
 * sets them before measuring and restores them afterwards. The rule checks call the static helpers
 * on LeaguePrizes and LeagueScreen directly with hand-built boards and JSON fixture strings, so no
 * server is needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest : Node
    {
        // The League screen's gold ribbons: the top three ranks animate while the screen shows, drawing
        // them is allocation free, and nothing animates on a hidden League or under ReducedMotion.
        private async Task CheckRibbonsAnimateOnTheLeagueScreen()
        {
            // ReducedMotion is a static shared by every check, so it is set here; a value left
            // over from an earlier check would turn the draw-count checks below into failures.
            MotionSettings.ReducedMotion = false;
            var league = new LeagueScreen();
            AddChild(league);
            // Two frames let the screen enter the tree and build its nodes before data is injected
            // into it.
            await WaitFrames(2);
            // The ladder and last week come from JSON text run through the same Parse methods a
            // reply would use, so parsing and layout are exercised together.
            league.InjectForTest(LiveLeague.Parse(LeagueTierJson("silver", 12)), LastWeek.Parse(MedalLastWeekJson()));
            await WaitFrames(3);
            // Only rows that are visible and whose rank HasRibbon are counted; ranks 1 to 3 wear
            // ribbons, so the parsed ladder should yield exactly three.
            var ribbons = Descendants<LeagueRow>(league).Where(r => r.IsVisibleInTree() && LeagueRow.HasRibbon(r.Entry.Rank)).ToList();
            Check(ribbons.Count == 3, $"league medals: the live ladder shows three ribbon rows ({ribbons.Count})");

            // The three ranks animate: animated draws keep coming on the settled board.
            int baseline = LeagueArt.AnimatedRibbonDraws;
            await WaitSeconds(0.5);
            int draws = LeagueArt.AnimatedRibbonDraws - baseline;
            // Fifteen draws in half a second across three ribbons means at least five redraws per
            // ribbon, about ten a second, which is well under a normal frame rate.
            Check(draws >= 15, $"league medals: the three live ribbons make animated draws over time ({draws} in 0.5 s)");

            // Last week's top 3 wear the same ribbons on the same clock.
            league.SelectWeek(true);
            await WaitFrames(3);
            int lastRibbons = Descendants<LeagueRow>(league).Count(r => r.IsVisibleInTree() && LeagueRow.HasRibbon(r.Entry.Rank));
            baseline = LeagueArt.AnimatedRibbonDraws;
            await WaitSeconds(0.5);
            Check(lastRibbons == 3 && LeagueArt.AnimatedRibbonDraws - baseline >= 15, $"league medals: Last week's ribbons animate too ({LeagueArt.AnimatedRibbonDraws - baseline} animated draws in 0.5 s for {lastRibbons} ribbons)");

            // Nothing draws rows the player cannot see: a hidden League makes no ribbon draw at all.
            league.SelectWeek(false);
            // The waits after switching back to the live week and after hiding let any redraw
            // already queued finish before the baseline is taken, so it is not counted against the
            // hidden screen.
            await WaitFrames(2);
            league.Visible = false;
            await WaitFrames(2);
            baseline = LeagueArt.AnimatedRibbonDraws;
            await WaitSeconds(0.3);
            Check(LeagueArt.AnimatedRibbonDraws == baseline, "league medals: a hidden League screen makes no ribbon draw");

            // Reduce Motion: the ribbons sit still too.
            league.Visible = true;
            await WaitFrames(2);
            // ReducedMotion is switched on while the screen is visible, so a zero count here comes
            // from the setting and not from visibility.
            MotionSettings.ReducedMotion = true;
            await WaitFrames(3);
            baseline = LeagueArt.AnimatedRibbonDraws;
            await WaitSeconds(0.3);
            Check(LeagueArt.AnimatedRibbonDraws == baseline, "league medals: under ReducedMotion the ribbons make no animated draw");
            // Motion is turned back on so later checks start from the default.
            MotionSettings.ReducedMotion = false;

            // Three ribbons of all three kinds, animated every frame for 600 frames, allocate nothing.
            await WaitFrames(2);
            // The probe is a drawing node whose Body callback receives its canvas item, so
            // DrawRibbon runs inside a real draw pass.
            var probe = new LeagueDrawProbe { Size = new Vector2(400, 200) };
            // Minus one marks "never measured", so a callback that never ran cannot pass as zero
            // bytes; the check also asks probe.Ran.
            long allocated = -1;
            probe.Body = ci =>
            {
                // Warm-up draws at six clock values for each rank, so first-call allocations
                // happen before the measured window opens.
                for (int i = 0; i < 6; i++) for (long rank = 1; rank <= 3; rank++) LeagueArt.DrawRibbon(ci, new Vector2(60 * rank, 60), rank, 1.5f, i * 0.4, RowMotionLayer.RibbonSeed(rank), true);
                // GC.GetAllocatedBytesForCurrentThread counts only this thread's allocations, and
                // the callback runs on that same thread, so the difference is what the loop itself
                // allocated.
                long before = GC.GetAllocatedBytesForCurrentThread();
                for (int i = 0; i < 600; i++)
                {
                    // Each step advances 1/30 s scaled by 1.7, so step 30 gives a clock of 1.7 and
                    // the 600 steps span 34 time units, covering many glint, twinkle and sway
                    // phases.
                    double clock = i * (1.0 / 30.0) * 1.7;
                    for (long rank = 1; rank <= 3; rank++) LeagueArt.DrawRibbon(ci, new Vector2(60 * rank, 60), rank, 1.5f, clock, RowMotionLayer.RibbonSeed(rank), true);
                }
                allocated = GC.GetAllocatedBytesForCurrentThread() - before;
            };
            AddChild(probe);
            probe.QueueRedraw();
            // QueueRedraw only schedules the draw, so the check waits three frames for Body to
            // run.
            await WaitFrames(3);
            Check(probe.Ran && allocated == 0, $"league medals: 600 frames of glint, twinkle and sway on the three ribbons allocate 0 B (allocated {allocated} bytes, ran {probe.Ran})");

            probe.QueueFree();
            league.QueueFree();
            SceneTransition.Instance.ShowFixedWordmark();
            await WaitFrames(1);
        }

        // --- League redesign --- rules, chest strip, countdown, swipe, crest path -----

        // A live league reply: five records with the player's own row among them or at rank 70, and
        // the board's prize table.
        private static string LeagueLiveJson(bool ownInRecords = true, string tier = "bronze")
            => "{\"tier\":\"" + tier + "\",\"cycle_end\":" + DateTimeOffset.UtcNow.AddDays(5).AddHours(16).ToUnixTimeSeconds() + ",\"records\":[{\"rank\":\"1\",\"username\":\"MossyFinch4127\",\"score\":\"350\",\"is_self\":false},{\"rank\":\"2\",\"username\":\"Later Please\",\"score\":\"320\",\"is_self\":" + (ownInRecords ? "true" : "false") + "},{\"rank\":\"3\",\"username\":\"BOLD-PEBBLE\",\"score\":\"100\",\"is_self\":false},{\"rank\":\"4\",\"username\":\"Thumper\",\"score\":\"70\",\"is_self\":false},{\"rank\":\"5\",\"username\":\"Quin\",\"score\":\"60\",\"is_self\":false}],\"own\":" + (ownInRecords ? "{\"rank\":\"2\",\"username\":\"Later Please\",\"score\":\"320\",\"is_self\":true}" : "{\"rank\":\"70\",\"username\":\"Later Please\",\"score\":\"4\",\"is_self\":true}") + ",\"prizes\":{\"min_ranked\":10,\"ranked\":12,\"coins\":[150,100,75,30,25,20,16,13,11,10]}}";

        /// <summary>
        /// The optional argument replaces the player's "you" object. The default is rank 2, moved
        /// up, 100 coins and next tier silver. The cycle bounds are fixed UTC instants, so parsed
        /// results do not depend on when the test runs.
        /// </summary>
        private static string LastWeekJson(string you = "{\"rank\":2,\"moved\":\"up\",\"coins\":100,\"next_tier\":\"silver\"}")
            => "{\"cycle_start\":" + new DateTimeOffset(2026, 09, 14, 12, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds() + ",\"cycle_end\":" + new DateTimeOffset(2026, 09, 20, 12, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds() + ",\"tier\":\"bronze\",\"players\":8,\"entries\":[{\"rank\":1,\"name\":\"MossyFinch4127\",\"country\":\"US\",\"score\":410,\"moved\":\"up\",\"coins\":150},{\"rank\":2,\"name\":\"Later Please\",\"country\":null,\"score\":380,\"moved\":\"up\",\"coins\":100},{\"rank\":3,\"name\":\"BOLD-PEBBLE\",\"country\":null,\"score\":240,\"moved\":\"up\",\"coins\":50},{\"rank\":4,\"name\":\"Thumper\",\"country\":null,\"score\":90,\"moved\":\"stay\",\"coins\":0}],\"you\":" + you + "}";

        /// <summary>
        /// The synchronous rule checks run first, then the awaited screen and ribbon checks, one
        /// after another.
        /// </summary>
        private async Task CheckLeagueRedesign()
        {
            CheckLeagueRedesignRules();
            CheckLeagueLastWeekParsing();
            await CheckLeagueRedesignScreen();
            await CheckLeagueRibbonMotion();
        }

        // Promotion and demotion against the server's cases and a rank-by-rank walk of the rule, the
        // reward table against the server's source, and the "how it works" lines.
        private void CheckLeagueMovementsAndRulesText()
        {
            // Each case is players, scorers, tier, expected promotions and expected demotions.
            // DemoteCount is given the zero scorers, players minus scorers. For example, (10, 2,
            // Silver) promotes only the 2 scorers and demotes the 8 zeros. (30, 20, Silver)
            // promotes a fifth, 6, while the 10 zeros at ranks 21 to 30 cover the bottom fifth,
            // giving 10 down.
            var cases = new (int Players, int Scorers, LeagueTier Tier, int Up, int Down)[]
            {
                (0, 0, LeagueTier.Bronze, 0, 0),
                (1, 1, LeagueTier.Bronze, 1, 0),
                (1, 0, LeagueTier.Bronze, 0, 0),
                (4, 4, LeagueTier.Bronze, 3, 0),
                (10, 10, LeagueTier.Bronze, 3, 0),
                (1, 1, LeagueTier.Silver, 1, 0),
                (1, 0, LeagueTier.Silver, 0, 1),
                (4, 4, LeagueTier.Silver, 3, 0),
                (5, 5, LeagueTier.Silver, 3, 1),
                (10, 10, LeagueTier.Silver, 3, 2),
                (12, 12, LeagueTier.Gold, 3, 2),
                (20, 20, LeagueTier.Gold, 4, 4),
                (5, 5, LeagueTier.Grandmaster, 0, 1),
                (3, 3, LeagueTier.Grandmaster, 0, 0),
                (101, 101, LeagueTier.Gold, 20, 20),
                (10, 2, LeagueTier.Silver, 2, 8),
                (10, 0, LeagueTier.Gold, 0, 10),
                (10, 0, LeagueTier.Bronze, 0, 0),
                (10, 9, LeagueTier.Silver, 3, 2),
                (30, 25, LeagueTier.Silver, 6, 6),
                (30, 20, LeagueTier.Silver, 6, 10),
                (4, 1, LeagueTier.Gold, 1, 3),
            };
            bool casesOk = true;
            // The &= keeps running every case after a failure, but the single message does not say
            // which case failed.
            foreach (var c in cases)
                casesOk &= LeaguePrizes.PromoteCount(c.Tier, c.Players, c.Scorers) == c.Up && LeaguePrizes.DemoteCount(c.Tier, c.Players, c.Players - c.Scorers) == c.Down;
            Check(casesOk, "league rules: promotion and demotion match the server's cases (only scorers up, bottom fifth and every zero down)");

            bool walkOk = true;
            foreach (LeagueTier tier in new[] { LeagueTier.Bronze, LeagueTier.Silver, LeagueTier.Gold, LeagueTier.Grandmaster })
            {
                for (int players = 1; players <= 30; players++)
                {
                    for (int scorers = 0; scorers <= players; scorers++)
                    {
                        int up = 0, down = 0;
                        // Promotion slots are min(players, max(3, players / 5)), and Grandmaster
                        // has none. For 20 players that is max(3, 4) = 4; for 2 players it is
                        // min(2, 3) = 2.
                        int upSlots = tier == LeagueTier.Grandmaster ? 0 : Math.Min(players, Math.Max(3, players / 5));
                        for (int rank = 1; rank <= players; rank++)
                        {
                            // The walk assumes scorers hold the top ranks. A rank moves up if it
                            // is inside the slots and is a scorer. Otherwise, outside Bronze, it
                            // moves down if it is in the bottom fifth or did not score. With 10
                            // Silver scorers, ranks 9 and 10 fall in the bottom fifth, giving 2
                            // down.
                            if (rank <= upSlots && rank <= scorers) up++;
                            else if (tier != LeagueTier.Bronze && (rank > players - players / 5 || rank > scorers)) down++;
                        }
                        walkOk &= LeaguePrizes.PromoteCount(tier, players, scorers) == up && LeaguePrizes.DemoteCount(tier, players, players - scorers) == down;
                    }
                }
            }
            Check(walkOk, "league rules: n = 1..30 on every tier, with every scorer count, agrees with a rank-by-rank walk of the rule");
            // A null scorer count treats everyone as a scorer. Silver with 12 players then
            // promotes max(3, 2) = 3 and demotes the bottom fifth, 12 / 5 = 2.
            Check(LeaguePrizes.PromoteCount(LeagueTier.Silver, 12, null) == 3 && LeaguePrizes.DemoteCount(LeagueTier.Silver, 12, 0) == 2, "league rules: with no scorer count given everyone counts as a scorer");

            // The table is compared with the server's Go source only when that file exists under
            // the project; without it this comparison is skipped and records no check.
            string serverFile = ProjectSettings.GlobalizePath("res://server/nakama-go/league.go");
            if (File.Exists(serverFile))
            {
                // Each match is a brace-enclosed list of ten integers followed by a line comment.
                // Group 1 is the list text, compared in order with the client's rows joined by ",
                // ".
                var rows = Regex.Matches(File.ReadAllText(serverFile), @"^\s*\{((?:\d+, ){9}\d+)\},\s*//", RegexOptions.Multiline);
                bool sameTable = rows.Count == LeaguePrizes.RewardCoins.Count;
                for (int i = 0; sameTable && i < rows.Count; i++)
                    sameTable = string.Join(", ", LeaguePrizes.RewardCoins[i]) == rows[i].Groups[1].Value;
                Check(sameTable, "league rules: the client's reward table is the server's leagueRewardCoins (server/nakama-go/league.go)");
            }

            bool falling = true;
            foreach (IReadOnlyList<long> coins in LeaguePrizes.RewardCoins)
            {
                // Every tier must have exactly ten prizes, each one smaller than the one before,
                // with #3 paying more than #4.
                falling &= coins.Count == 10 && coins[2] > coins[3];
                for (int i = 1; i < coins.Count; i++) falling &= coins[i] < coins[i - 1];
            }
            Check(falling, "league rules: every tier pays ten strictly falling prizes with #1-#3 well above #4");

            // weekEnd has a local DateTimeKind, so the reset line is built from its local weekday
            // and clock time; adding seven hours for the Bronze case moves 8:30 AM to 3:30 PM.
            var weekEnd = new DateTime(2026, 9, 30, 8, 30, 0, DateTimeKind.Local);
            var silver = LeaguePrizes.HowItWorksLines(LeagueTier.Silver, weekEnd);
            Check(silver.SequenceEqual(new[]
            {
                "Top 3 move up a league (top 20% in big leagues)",
                "Top 10 win coins once 10 players are ranked (#1 wins 250)",
                "The bottom 20% and anyone with 0 medals move down",
                "New week every Wednesday at 8:30 AM",
            }), "league rules text: Silver (" + string.Join(" | ", silver) + ")");
            var bronze = LeaguePrizes.HowItWorksLines(LeagueTier.Bronze, weekEnd.AddHours(7));
            var grandmaster = LeaguePrizes.HowItWorksLines(LeagueTier.Grandmaster, weekEnd);
            // Bronze replaces the move-down line with one starting "From Silver up, ", and
            // Grandmaster replaces the move-up line. The #1 prize in each case comes from that
            // tier's reward row.
            Check(bronze[1] == "Top 10 win coins once 10 players are ranked (#1 wins 150)" && bronze[2].StartsWith("From Silver up, ") && bronze[3] == "New week every Wednesday at 3:30 PM"
                && grandmaster[0] == "Grandmaster is the top league" && grandmaster[1].EndsWith("(#1 wins 600)"),
                $"league rules text: Bronze has nobody below it, Grandmaster nothing above (got {string.Join(" | ", bronze)} / {string.Join(" | ", grandmaster)})");
            // The overload without a week end still yields the same four lines.
            Check(LeaguePrizes.HowItWorksLines(LeagueTier.Gold).Count == 4, "league rules text: the live overload builds the same four lines");
        }

        // Prizes by rank, who moves up, the chest strip's lines, swipes, the reset countdown, the crest
        // header's tier path and which rows wear a ribbon.
        private void CheckLeagueRedesignRules()
        {
            // Minimum ranked 10, ranked 12, paid from the first reward row, the same shape as the
            // "prizes" object in LeagueLiveJson.
            var prizes = new LiveLeaguePrizes(10, 12, LeaguePrizes.RewardCoins[0]);
            Check(LeaguePrizes.CoinsForRank(prizes, 1) == 150 && LeaguePrizes.CoinsForRank(prizes, 2) == 100 && LeaguePrizes.CoinsForRank(prizes, 3) == 75
                && LeaguePrizes.CoinsForRank(prizes, 4) == 30 && LeaguePrizes.CoinsForRank(prizes, 10) == 10 && LeaguePrizes.CoinsForRank(prizes, 11) == 0
                && LeaguePrizes.CoinsForRank(prizes, 13) == 0 && LeaguePrizes.CoinsForRank(prizes, 0) == 0,
                "league rules: prize by rank mirrors the server (the top 10 win the tier's ladder, rank 11 nothing)");

            // A board of 100 still pays only ranks 1 to 10, and `with` copies change Ranked
            // without touching the shared prizes value.
            var bigBoard = new LiveLeaguePrizes(10, 100, LeaguePrizes.RewardCoins[0]);
            Check(LeaguePrizes.CoinsForRank(bigBoard, 10) == 10 && LeaguePrizes.CoinsForRank(bigBoard, 11) == 0 && LeaguePrizes.PaidRanks(bigBoard) == 10
                && LeaguePrizes.PaidRanks(prizes) == 10 && LeaguePrizes.PaidRanks(prizes with { Ranked = 10 }) == 10,
                "league rules: the same 10 ranks are paid on a board of 10, 12 or 100");
            // With 8 ranked, below the minimum of 10, even rank 1 earns nothing.
            Check(LeaguePrizes.CoinsForRank(prizes with { Ranked = 8 }, 1) == 0 && LeaguePrizes.PaidRanks(prizes with { Ranked = 8 }) == 0,
                "league rules: a board under the minimum pays nothing");
            Check(LeaguePrizes.PromoteCount(LeagueTier.Bronze, 12, null) == 3 && LeaguePrizes.PromoteCount(LeagueTier.Bronze, 3, null) == 3
                && LeaguePrizes.PromoteCount(LeagueTier.Bronze, 2, null) == 2 && LeaguePrizes.PromoteCount(LeagueTier.Silver, 100, null) == 20
                && LeaguePrizes.PromoteCount(LeagueTier.Grandmaster, 100, null) == 0 && LeaguePrizes.PromoteCount(LeagueTier.Bronze, 0, null) == 0,
                "league rules: max(3, a fifth of the board) moves up, never more than the board, nobody from Grandmaster");
            CheckLeagueMovementsAndRulesText();

            // Twelve entries with scores in falling order; index 1 is the player, rank 2 with 320
            // medals.
            LiveLeagueEntry[] board = new long[] { 350, 320, 100, 70, 60, 50, 45, 40, 35, 30, 25, 20 }
                .Select((score, i) => new LiveLeagueEntry(i + 1, i == 1 ? "me" : $"p{i + 1}", score, i == 1, 0, 0, 0, false))
                .ToArray();
            // ChestStrip returns three strings: the goal line, the player's line and a badge. The
            // int argument is the move-up rank, which the offline case below shows as "Finish top
            // 2".
            var second = LeagueScreen.ChestStrip(LeagueTier.Bronze, board[1], board, prizes, 2, true);
            Check(second.Item1 == "Finish top 10 to open the Bronze chest" && second.Item2 == "You're #2 · hold it to win +100 coins" && second.Item3 == "ON TRACK",
                $"chest strip: in the prize ranks it shows the real coins and ON TRACK (got {second})");
            var first = LeagueScreen.ChestStrip(LeagueTier.Bronze, board[0], board, prizes, 2, true);
            Check(first.Item2 == "You're #1 · hold it to win +150 coins", "chest strip: #1 sees the top prize");
            Check(LeagueScreen.ChestStrip(LeagueTier.Bronze, board[9], board, prizes, 2, true).Item2 == "You're #10 · hold it to win +10 coins", "chest strip: rank 10 still wins its prize");
            // Rank 12 has 20 medals and rank 10 has 30, so the gap is 30 - 20 + 1 = 11 medals.
            var twelfth = LeagueScreen.ChestStrip(LeagueTier.Bronze, board[11], board, prizes, 2, true);
            Check(twelfth.Item1 == "Finish top 10 to open the Bronze chest" && twelfth.Item2 == "You're #12 · 11 medals to reach #10" && twelfth.Item3 == "",
                $"chest strip: outside it says how many medals reach the last prize rank (got {twelfth})");
            // The player's own rank picks the prize, so a rank-3 entry wins +75 even though its
            // score differs from board[2]. With only two rows in the list, rank 10's score is
            // unknown, so no medal gap is shown.
            Check(LeagueScreen.ChestStrip(LeagueTier.Bronze, new LiveLeagueEntry(3, "me", 99, true, 0, 0, 0, false), board, prizes, 2, true).Item2 == "You're #3 · hold it to win +75 coins"
                && LeagueScreen.ChestStrip(LeagueTier.Bronze, new LiveLeagueEntry(12, "me", 99, true, 0, 0, 0, false), board.Take(2).ToArray(), prizes, 2, true).Item2 == "You're #12",
                "chest strip: a rank cut that is not in the list is left out instead of guessed");
            // With only 4 ranked, the player's line states the minimum and the current count
            // instead of a prize.
            Check(LeagueScreen.ChestStrip(LeagueTier.Silver, board[4], board, prizes with { Ranked = 4 }, 1, true).Item2 == "Top 10 win coins once 10 players are ranked (4 now)",
                "chest strip: a board under the minimum says what is needed");
            Check(LeagueScreen.ChestStrip(LeagueTier.Bronze, new LiveLeagueEntry(0, "me", 0, true, 0, 0, 0, false), board, prizes, 2, true).Item2 == "Score a medal to join the board",
                "chest strip: an unranked player is invited to score");
            // With offline mode and no prizes, the target is the move-up rank: rank 5 has 60
            // medals and rank 2 has 320, so 320 - 60 + 1 = 261.
            var offline = LeagueScreen.ChestStrip(LeagueTier.Bronze, board[4], board, null, 2, false);
            Check(offline.Item1 == "Finish top 2 to move up" && offline.Item2 == "You're #5 · 261 medals to reach #2",
                $"chest strip: the offline practice league promises no chest (got {offline})");

            // The sign of the horizontal component gives the direction. (200, 150) is too steep,
            // (40, 0) too short and (0, 300) purely vertical, so all three return 0.
            Check(LeagueScreen.SwipeDirection(new Vector2(200, 10)) == 1 && LeagueScreen.SwipeDirection(new Vector2(-200, -20)) == -1
                && LeagueScreen.SwipeDirection(new Vector2(200, 150)) == 0 && LeagueScreen.SwipeDirection(new Vector2(40, 0)) == 0
                && LeagueScreen.SwipeDirection(new Vector2(0, 300)) == 0,
                "week stepper: a long, mostly horizontal drag is a swipe; short or vertical drags are not");
            // Days appear only when nonzero, and the fields after the first are zero-padded to two
            // digits, as in "5h 04m 00s".
            Check(LeagueScreen.FormatCountdown(new TimeSpan(5, 16, 30, 12)) == "5d 16h 30m 12s" && LeagueScreen.FormatCountdown(new TimeSpan(5, 4, 0)) == "5h 04m 00s"
                && LeagueScreen.FormatCountdown(TimeSpan.FromMinutes(7)) == "7m 00s",
                "week stepper: the reset countdown always shows seconds: days, hours, minutes and seconds down to the last one");
            // The path is a three-tier window clamped at both ends, so Bronze and Silver share
            // Bronze–Silver–Gold.
            Check(LeagueScreen.PathTiers(LeagueTier.Bronze).SequenceEqual(new[] { LeagueTier.Bronze, LeagueTier.Silver, LeagueTier.Gold })
                && LeagueScreen.PathTiers(LeagueTier.Silver).SequenceEqual(new[] { LeagueTier.Bronze, LeagueTier.Silver, LeagueTier.Gold })
                && LeagueScreen.PathTiers(LeagueTier.Grandmaster).SequenceEqual(new[] { LeagueTier.Silver, LeagueTier.Gold, LeagueTier.Grandmaster }),
                "crest header: the tier path shows three tiers around the current one");
            // Ranks 0 to 7 are tried, so an unranked 0 and ranks 4 and up are confirmed to have no
            // ribbon.
            Check(Enumerable.Range(0, 8).Where(i => LeagueRow.HasRibbon(i)).SequenceEqual(new[] { 1, 2, 3 }), "league rows: only ranks 1-3 wear a ribbon medal");
        }
    }
}
