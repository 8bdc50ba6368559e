/*
 * Checks the weekly league screen and its ribbon and medal motion through Check assertions on this
 * shared test node. Parsing of the last-week payload is checked first, with no scene. The screen
 * check then adds one LeagueScreen as a child and feeds it fixed JSON through InjectForTest,
 * waiting frames before it reads the screen's state. The motion checks change the global
 * MotionSettings.ReducedMotion and put it back in a finally block. Helpers build payload JSON and
 * collect typed nodes from a subtree for these checks.
 */
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest : Node
    {
        // ----- the weekly league screen ----------------------------------------

        // "Last week" in the week stepper.
        // Parsing and result claims first (pure UI logic, no screen).
        void CheckLeagueLastWeekParsing()
        {
            // All four inputs must parse to null: a "none" marker, non-JSON text, a JSON array
            // instead of an object, and a tier whose entries list is empty. One non-null result
            // fails the whole combined check.
            Check(LastWeek.Parse("{\"none\":true}") == null && LastWeek.Parse("not json") == null
                && LastWeek.Parse("[]") == null && LastWeek.Parse("{\"tier\":\"bronze\",\"entries\":[]}") == null,
                $"last week: none, garbage and an empty board all read as no last week");

            // The fixed sample is expected to hold tier bronze, 8 players and 4 entries. The
            // second entry has no country and is the player's own, and the player finished rank 2,
            // moved up and got 100 coins.
            var lw = LastWeek.Parse(LastWeekJson());
            // IsPlayer must pick out only the entry at index 1, which matches You.Rank 2.
            // ResultTier must follow NextTier (Silver), not the week's own Tier.
            Check(lw != null && lw.Tier == LeagueTier.Bronze && lw.Players == 8 && lw.Entries.Count == 4
                && lw.Entries[0].Country == "US" && lw.Entries[1].Country == null && lw.You is { Rank: 2, Moved: "up", Coins: 100, NextTier: LeagueTier.Silver }
                && lw.LastPromotedRank == 3 && lw.IsPlayer(lw.Entries[1]) && !lw.IsPlayer(lw.Entries[0])
                && lw.ResultTier == LeagueTier.Silver,
                $"last week: parses the board, the player's result and the last promoted rank");

            // ResultStrip returns a tuple of title, detail and badge strings, and tuple equality
            // compares all three in order.
            var claim = lw.ResultStrip();
            Check(claim == ("Bronze chest opened", "You finished #2 · +100 coins · Silver next week", "CLAIMED")
                && lw.ResultPill == "You moved up", $"last week: a paid, promoted week reads as an opened chest (got {lw.ResultStrip()})");

            // Only the "you" object is replaced, so the board stays the same. Any change in the
            // strip comes from rank 4, "stay" and zero coins. The badge must be empty, and the
            // detail has no coins or next-tier part.
            var stayed = LastWeek.Parse(LastWeekJson(you: "{\"rank\":4,\"moved\":\"stay\",\"coins\":0,\"next_tier\":\"bronze\"}"));
            claim = stayed.ResultStrip();
            Check(claim == ("Stayed in Bronze", "You finished #4", "")
                && stayed.ResultTier == LeagueTier.Bronze && stayed.ResultPill == "You stayed",
                $"last week: a week with no coins and no move reads as Stayed in Bronze (got {stayed.ResultStrip()})");

            // The literal null for "you" stands for a player with no result. Only the title is
            // checked, the pill is empty, and ResultTier falls back to the week's own tier.
            var afk = LastWeek.Parse(LastWeekJson(you: "null"));
            Check(afk.ResultStrip().Item1 == "Bronze week is over"
                    && afk.ResultPill == "" && afk.ResultTier == LeagueTier.Bronze,
                "last week: a player who sat it out gets no result claims");

            // MovedTag takes the tier the player moved from: up from Bronze names Silver, and down
            // from Silver names Bronze. Up from Grandmaster gets a bare arrow with no tier name.
            Check(LastWeek.MovedTag("up", LeagueTier.Bronze) == "▲ Silver" && LastWeek.MovedTag("down", LeagueTier.Silver) == "▼ Bronze"
                && LastWeek.MovedTag("stay", LeagueTier.Gold) == "Stayed" && LastWeek.MovedTag("up", LeagueTier.Grandmaster) == "▲",
                "last week: row tags name the tier moved to, or Stayed");

            // DateRange is checked for a range inside one month, where the month name appears once
            // before both days. It is also checked for a range that crosses a month boundary,
            // where both months are named.
            var start = new DateTime(2026, 9, 14, 12, 0, 0, DateTimeKind.Utc);
            Check(LastWeek.DateRange(start, start.AddDays(6)) == "Sep 14 – 20"
                && LastWeek.DateRange(start.AddDays(14), start.AddDays(20)) == "Sep 28 – Oct 4",
                "last week: the date range shares the month when it can");
        }

        /// <summary>
        /// One LeagueScreen instance is taken through several states in order. First offline with
        /// no data, then live data with a "none" last week, then live data with the player outside
        /// the records, then live data with a last week. The screen is freed at the end.
        /// </summary>
        async Task CheckLeagueRedesignScreen()
        {
            // ---- the three decisions that can be checked on their own ----
            Check(typeof(LeagueScreen).Assembly.GetType("ArrowFlow.UI.LeaguePodium") == null,
                "league screen: the podium is gone from the code");

            var screen = new LeagueScreen();
            AddChild(screen);
            // One frame lets the new screen set itself up before its children are looked up by
            // name.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // GetNodeOrNull looks only for a direct child named HalvingBtn. FindChildren with
            // owned false also finds nodes created in code, which have no owner.
            Check(screen.GetNodeOrNull("HalvingBtn") == null
                && screen.FindChildren("*Podium*", "", recursive: true, owned: false).Count == 0,
                "league screen: no orange ₿ button in the header and no podium node");

            // With no data at all, both stepper directions must read as disabled in the screen's
            // properties and on the actual Button nodes.
            Check(screen.ShowingLastWeek == false && screen.PrevEnabled == false && screen.NextEnabled == false
                && screen.StepperTitle == "This week" && screen.GetNode<Button>("WeekPrevBtn").Disabled
                && screen.GetNode<Button>("WeekNextBtn").Disabled,
                "week stepper: offline there is no last week, so ‹ is dim and disabled (and › has nothing after this week)");

            Check(screen.CtaLabel == "Let's Play" && screen.CtaColor == RouteStyle.AccentOrange && screen.CtaColor != RouteStyle.AccentPurple,
                "league screen: Let's Play is the accent orange");

            // ---- the fixed league.json sample, injected like any other scene's ----
            screen.InjectForTest(LiveLeague.Parse(LeagueLiveJson()), LastWeek.Parse("{\"none\":true}")); // no last week yet
            // Two frames are awaited after each injection before the rows, lines and sticky bar
            // are read.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            Check(screen.CurrentView == LeagueScreen.ViewState.Live && screen.HasLastWeek == false
                && screen.PrevEnabled == false && screen.GetNode<Button>("WeekPrevBtn").Disabled,
                "week stepper: a 'none' answer keeps ‹ disabled, no error");
            // Emitting Pressed directly ignores the button's Disabled flag, so this checks that
            // the screen's own handler does nothing when there is no last week.
            screen.GetNode<Button>("WeekPrevBtn").EmitSignal(BaseButton.SignalName.Pressed);
            Check(screen.ShowingLastWeek == false,
                "week stepper: pressing a disabled ‹ changes nothing");

            // IsVisibleInTree drops rows that exist but are hidden, so only rows actually shown
            // are counted.
            var rows = Descendants<LeagueRow>(screen).Where(r => r.IsVisibleInTree()).ToList();
            Check(rows.Count == 5 && rows.Select(r => r.Entry.Rank).SequenceEqual(new long[] { 1, 2, 3, 4, 5 }),
                "league rows: every rank is a ranked row, ranks 1-3 included");
            var own = screen.OwnRow;
            // Exactly one shown row may be the player's. The fill and outline helpers are checked
            // on their own, apart from any row instance. A non-player outline must have alpha 0,
            // which makes it fully transparent.
            Check(own != null && own.Entry.IsPlayer && own.Entry.Rank == 2
                && rows.Count(r => r.Entry.IsPlayer) == 1
                && LeagueRow.FillFor(true) != LeagueRow.FillFor(false)
                && LeagueRow.OutlineFor(true) == RouteStyle.AccentOrange && LeagueRow.OutlineFor(false).A == 0f,
                "league rows: the player's own row glows (orange tint and accent outline), the others do not");

            var lines = Descendants<PromotionLine>(screen).Where(p => p.IsVisibleInTree()).ToList();
            // The Promotion line must share the rows' parent and sit at rows[2].GetIndex() + 1,
            // right after the rank-3 row in child order.
            Check(lines.Count == 1 && lines[0].GetParent() == rows[0].GetParent()
                && lines[0].GetIndex() == rows[2].GetIndex() + 1,
                "league rows: one Promotion line, right after the last promoted rank (3 of 12 move up)");
            // The player's row is rank 2 and is in the list, so the sticky bar must not appear.
            Check(screen.StickyShown == false, "league rows: the sticky own-row bar stays away while the real row is in view");

            // With rank 2 inside the prize ranks, the detail names the coin amount to hold and the
            // badge reads ON TRACK.
            Check(screen.ChestText == ("Finish top 10 to open the Bronze chest", "You're #2 · hold it to win +100 coins", "ON TRACK"),
                $"chest strip: the screen shows the in-prize-ranks text from the real table (got {screen.ChestText})");
            Check(screen.ShowsHalvingChip && screen.HalvingChipText.StartsWith("Halving · "), "halving chip: shown on This week");

            // A player outside the shipped list: own row in the sticky bar, chest strip has no +coins line.
            screen.InjectForTest(LiveLeague.Parse(LeagueLiveJson(ownInRecords: false)), null);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // With ownInRecords false, the player appears only in "own". No shown row is the
            // player's, so the sticky bar carries the entry at rank 70.
            LeagueRow? ownRow = screen.OwnRow;
            Check(ownRow == null && screen.StickyShown && screen.StickyEntry.Rank == 70,
                "league rows: an own row outside the list shows in the sticky bar");
            // Outside the prize ranks, with rank 10 missing from the shown records, the detail is
            // only the rank and the badge is empty.
            Check(screen.ChestText.Item2 == "You're #70" && screen.ChestText.Item3 == "",
                $"chest strip: outside the prize ranks, with rank 10 not in the list, it shows only the rank (got {screen.ChestText.Item2})");

            // ---- last week: inject the week payload ----
            screen.InjectForTest(LiveLeague.Parse(LeagueLiveJson()), LastWeek.Parse(LastWeekJson()));
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // The two buttons are fetched once and pressed again later, so these checks assume the
            // screen keeps the same nodes when it switches views.
            var prev = screen.GetNode<Button>("WeekPrevBtn");
            var next = screen.GetNode<Button>("WeekNextBtn");

            Check(screen.HasLastWeek && screen.PrevEnabled && !prev.Disabled && next.Disabled,
                "week stepper: with a last week ‹ is enabled and › is disabled on This week");
            // After the press, two frames are awaited so the Last week list is built before it is
            // checked.
            prev.EmitSignal(BaseButton.SignalName.Pressed);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // The subtitle joins the payload's date range with its 8-player count. With a single
            // past week, ‹ turns off and › becomes the only way back.
            Check(screen.ShowingLastWeek && screen.StepperTitle == "Last week"
                && screen.StepperSubtitle == "Sep 14 – 20 · 8 players" && !screen.PrevEnabled && prev.Disabled
                && screen.NextEnabled && !next.Disabled,
                $"week stepper: ‹ shows Last week FINAL with its dates and player count, › becomes the way back (got \"{screen.StepperSubtitle}\")");
            // The chip is checked both through the screen's flag and through the Visible state of
            // the HalvingChipBtn node.
            Check(screen.ShowsHalvingChip == false && screen.GetNode<Button>("HalvingChipBtn").Visible == false,
                "halving chip: hidden on Last week");

            Check(screen.ChestText == ("Bronze chest opened", "You finished #2 · +100 coins · Silver next week", "CLAIMED"),
                $"chest strip: Last week shows the opened chest (got {screen.ChestText})");
            // Rows whose Result is not null are the ones built from last week's entries. Four
            // entries give four rows: the first moved up with 150 coins and the fourth stayed with
            // 0. OwnRow now points at rank 2 with 100 coins.
            var lastRows = Descendants<LeagueRow>(screen).Where(r => r.IsVisibleInTree() && r.Result != null).ToList();
            Check(lastRows.Count == 4 && lastRows[0].Result is { Moved: "up", Coins: 150 } && lastRows[3].Result is
                { Moved: "stay", Coins: 0 } && screen.OwnRow is { } ownWeek && ownWeek.Entry.Rank == 2 && ownWeek.Result is { Coins: 100 },
                "last week: rows come from the payload with their moved tag and coins, the player's own row is marked");
            // Lines are matched by parent, not by visibility, so only the line in the Last week
            // list is counted. It must follow the third row, in line with LastPromotedRank 3.
            var lastLines = Descendants<PromotionLine>(screen).Where(p => p.GetParent() == lastRows[0].GetParent()).ToList();
            Check(lastLines.Count == 1 && lastLines[0].GetIndex() == lastRows[2].GetIndex() + 1,
                "last week: the Promotion line follows the last promoted rank");
            Check(screen.CtaLabel == "Back to this week" && screen.CtaColor != RouteStyle.AccentOrange,
                "last week: the big button says Back to this week");

            // The big button returns to This week and keeps the screen open.
            screen.GetNode<Button>("PlayBtn").EmitSignal(BaseButton.SignalName.Pressed);
            // No frame is awaited after the press, so the switch back and the new label are
            // expected to be in place as soon as the handler returns.
            Check(screen.ShowingLastWeek == false && IsInstanceValid(screen) && screen.CtaLabel == "Let's Play",
                "last week: Back to this week returns to This week and keeps the screen open");
            prev.EmitSignal(BaseButton.SignalName.Pressed);
            Check(screen.ShowingLastWeek, "week stepper: ‹ opens Last week again");
            next.EmitSignal(BaseButton.SignalName.Pressed);
            Check(screen.ShowingLastWeek == false, "week stepper: › returns to This week");
            // A second › on This week must be a no-op, because there is no later week to step to.
            next.EmitSignal(BaseButton.SignalName.Pressed);
            Check(screen.ShowingLastWeek == false, "week stepper: › does nothing on This week");

            // Passing null for the last week removes it. Both flags are read straight after the
            // call, with no frame awaited.
            screen.InjectForTest(LiveLeague.Parse(LeagueLiveJson()), null);   // no last week payload any more
            Check(screen.HasLastWeek == false && screen.ShowingLastWeek == false,
                "week stepper: losing the last week (no payload) drops back to This week");

            // QueueFree removes the screen at the end of the frame. The wordmark call and the
            // frame wait that follow run before the next test.
            screen.QueueFree();
            SceneTransition.Instance.ShowFixedWordmark();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        // ----- league ribbon and medal motion -----------------------------------
        async Task WaitSeconds(double seconds) => await ToSignal(GetTree().CreateTimer(seconds, true, false, false), Timer.SignalName.Timeout);

        /// <summary>
        /// The "*" pattern matches every node name, and OfType keeps nodes of type T or a subclass.
        /// Owned false includes nodes added from code.
        /// </summary>
        static List<T> Descendants<T>(Node root) where T : Node => root.FindChildren("*", "", recursive: true, owned: false).OfType<T>().ToList();

        /// <summary>
        /// Builds a league payload with one record per player, with ranks and scores as strings.
        /// Rank 2 is marked is_self and repeated as "own". cycle_end is 5 days and 16 hours from
        /// now in Unix seconds, and the prize table lists 10 coin amounts.
        /// </summary>
        static string LeagueTierJson(string tier, int players, int zeroScorers = 0)
        {
            // Rank i scores 500 - 10i, except the last zeroScorers ranks, which score 0. For
            // example, with players 12 and zeroScorers 2, ranks 1 to 10 score 490 down to 400 and
            // ranks 11 and 12 score 0.
            var records = string.Join(",", Enumerable.Range(1, players).Select(i =>
                "{\"rank\":\"" + i + "\",\"username\":\"P" + i + "\",\"score\":\"" +
                (i > players - zeroScorers ? 0 : 500 - i * 10) + "\",\"is_self\":" + (i == 2 ? "true" : "false") + "}"));
            return "{\"tier\":\"" + tier + "\",\"cycle_end\":" + DateTimeOffset.UtcNow.AddDays(5).AddHours(16).ToUnixTimeSeconds()
                   + ",\"records\":[" + records + "],\"own\":{\"rank\":\"2\",\"username\":\"P2\",\"score\":\"480\",\"is_self\":true},"
                   + "\"prizes\":{\"min_ranked\":10,\"ranked\":" + players + ",\"coins\":[150,100,75,30,25,20,16,13,11,10]}}";
        }

        async Task CheckLeagueRibbonMotion()
        {
            // The global is saved before any step changes it. The steps run in this order, and
            // each sets ReducedMotion itself where it matters.
            var reducedBefore = MotionSettings.ReducedMotion;
            try
            {
                CheckRibbonMotionMath();
                await CheckRibbonDrawAllocation();
                CheckRowGeometry();
                CheckHalvingChipOneLine();
                await CheckPrimaryButtons();
                await CheckLeagueScreenMotionAndLayout();
            }
            finally
            {
                // Put the global back even if a step above threw, so nothing after this test runs with motion off.
                MotionSettings.ReducedMotion = reducedBefore;
            }
        }

        void CheckRibbonMotionMath()
        {
            // Sweeps tiers 1 to 3, seeds 0 to 11 and t from 0 to 30 s in steps of 0.41. still is
            // combined with &=, so a single nonzero tail angle or glint anywhere fails the check.
            MotionSettings.ReducedMotion = true;
            bool still = true;
            for (long tier = 1; tier <= 3; tier++)
            {
                for (int seed = 0; seed < 12; seed++)
                {
                    for (double t = 0; t < 30; t += 0.41)
                    {
                        var (left, right) = LeagueArt.TailAngles(t, seed, tier);
                        still &= left == 0f && right == 0f && AmbientMotion.Glint(t, seed, out float _, 1f, 5f, 8f) == 0f;
                    }
                }
            }
            Check(still, "league ribbons: under ReducedMotion every tail angle and every glint is zero (today's still look)");

            MotionSettings.ReducedMotion = false;
            // With motion on, 60 s are sampled in steps of 0.017 s with seed 5 for each tier. For
            // each tier the largest absolute angle of either tail is kept.
            float gold = 0f, silver = 0f, bronze = 0f;
            for (double t = 0; t < 60; t += 0.017)
            {
                var g = LeagueArt.TailAngles(t, 5, 1);
                var s = LeagueArt.TailAngles(t, 5, 2);
                var b = LeagueArt.TailAngles(t, 5, 3);
                gold = MathF.Max(gold, MathF.Max(MathF.Abs(g.Item1), MathF.Abs(g.Item2)));
                silver = MathF.Max(silver, MathF.Max(MathF.Abs(s.Item1), MathF.Abs(s.Item2)));
                bronze = MathF.Max(bronze, MathF.Max(MathF.Abs(b.Item1), MathF.Abs(b.Item2)));
            }
            float maxSway = 0.034906585f; // 2 degrees in radians
            // Gold must reach at least 90% of the 2-degree limit without passing it (1e-5 slack).
            // Silver and bronze must stay strictly below gold, and silver must stay above 40% of
            // the limit (0.5 × 0.8). Multiplying by 57.2958 turns radians into degrees for the
            // message.
            Check(gold <= maxSway + 1e-5f && gold > maxSway * 0.9f && silver < gold && bronze < gold && silver > 0.5f * maxSway * 0.8f,
                $"league ribbons: tails sway at most 2 degrees, gold the most, silver and bronze a touch calmer ({gold * 57.2958f:0.00} / {silver * 57.2958f:0.00} / {bronze * 57.2958f:0.00})");
            // The second item of RibbonMotion must be highest for gold and equal for silver and
            // bronze. The last term needs bronze × 1.3 > 0.5, which means bronze is above about
            // 0.385.
            Check(LeagueArt.RibbonMotion(1).Item2 > LeagueArt.RibbonMotion(2).Item2
                && LeagueArt.RibbonMotion(2).Item2 == LeagueArt.RibbonMotion(3).Item2
                && 0.5f < LeagueArt.RibbonMotion(3).Item2 * 1.3f,
                "league ribbons: the gold glint is brighter than silver and bronze, and the score medal's shimmer is the faintest");

            // Medal seeds for ranks 1 to 30 plus ribbon seeds for ranks 1 to 3 give 33 seeds, and
            // every pair is compared.
            var seeds = new List<int>();
            for (int rank = 1; rank <= 30; rank++)
            {
                seeds.Add(RowMotionLayer.MedalSeed(rank));
                if (rank <= 3)
                    seeds.Add(RowMotionLayer.RibbonSeed(rank));
            }
            float closest = 1f;
            for (int i = 0; i < seeds.Count; i++)
            {
                for (int j = i + 1; j < seeds.Count; j++)
                {
                    // Phase is a fraction of a cycle, so the distance is taken both ways round.
                    // For example, 0.99 and 0.01 count as 0.02 apart, not 0.98. Starting closest
                    // at 1 gives an upper bound that any pair lowers.
                    float gap = MathF.Abs(AmbientMotion.Phase(seeds[i]) - AmbientMotion.Phase(seeds[j]));
                    closest = MathF.Min(closest, MathF.Min(gap, 1f - gap));
                }
            }
            Check(closest > 0.005f, $"league rows: every ribbon and medal has its own phase (closest pair {closest:0.0000} of a cycle)");

            // Both samples use the same moment (1.3 s) and the gold tier. Only the seed differs,
            // between ranks 1 and 2, and the tuples are compared by value.
            var first = LeagueArt.TailAngles(1.3, RowMotionLayer.RibbonSeed(1), 1);
            var second = LeagueArt.TailAngles(1.3, RowMotionLayer.RibbonSeed(2), 1);
            Check(first != second && first.Item1 != first.Item2,
                "league rows: two ribbons are at different points of their sway at the same moment, and a ribbon's two tails on different beats");
        }

        async Task CheckRibbonDrawAllocation()
        {
            MotionSettings.ReducedMotion = false;
            var probe = new LeagueDrawProbe { Size = new Vector2(400f, 200f) };
            // allocated starts at -1, so the check fails if the draw body never ran, even apart
            // from probe.Ran.
            long allocated = -1;
            probe.Body = ci =>
            {
                // Warm up first so one-time setup is not counted.
                for (int i = 0; i < 4; i++)
                {
                    LeagueArt.DrawRibbon(ci, new Vector2(60f, 60f), 1 + i % 3, 1.5f, i * 0.9, 7, true);
                    LeagueArt.DrawMedal(ci, new Vector2(160f, 60f), 34f, i * 0.9, 9, true);
                }
                // The per-thread counter is read around 400 draws whose tier cycles 1, 2, 3 and
                // whose seed changes each time. Any heap allocation on those paths makes the
                // difference nonzero.
                long before = GC.GetAllocatedBytesForCurrentThread();
                for (int i = 0; i < 400; i++)
                {
                    double t = i * 0.037;
                    LeagueArt.DrawRibbon(ci, new Vector2(60f, 60f), 1 + i % 3, 1.5f, t, 7 + i % 5, true);
                    LeagueArt.DrawMedal(ci, new Vector2(160f, 60f), 34f, t, 9 + i % 5, true);
                }
                allocated = GC.GetAllocatedBytesForCurrentThread() - before;
            };
            AddChild(probe);
            probe.QueueRedraw();
            // QueueRedraw only asks for a draw, so three frames are awaited for the callback to
            // run before the result is read.
            await WaitFrames(3);
            Check(probe.Ran && allocated == 0,
                $"league ribbons: drawing 400 animated ribbons and medals allocates nothing (allocated {allocated} bytes, ran {probe.Ran})");
            probe.QueueFree();
            await WaitFrames(1);
        }

        void CheckRowGeometry()
        {
            const float homeAvatar = 44f;
            var rowRect = new Rect2(0f, 0f, 656f, 80f);
            // Slots is asked for a 656×80 row at scale 1. The second call uses the same row scaled
            // by 1.5 (984×120), so every offset should scale by the same factor.
            var slots = LeagueRow.Slots(rowRect, 320, 1f);
            Check(Mathf.IsEqualApprox(slots.Avatar.Position.X, 78f),
                $"league rows: the avatar's left edge is the old 68 px plus 10 (got {slots.Avatar.Position.X})");
            Check(Mathf.IsEqualApprox(slots.NameX - slots.Avatar.End.X, 18f),
                "league rows: the name keeps its 18 px gap to the avatar (it moved with it)");

            var scaled = LeagueRow.Slots(new Rect2(0f, 0f, 984f, 120f), 320, 1.5f);
            // 78 × 1.5 = 117 for the avatar's left edge, and 18 × 1.5 = 27 for the name gap.
            Check(Mathf.IsEqualApprox(scaled.Avatar.Position.X, 117f) && Mathf.IsEqualApprox(scaled.NameX - scaled.Avatar.End.X, 27f),
                "league rows: the avatar's offset and the name gap scale with the UI scale");
            Check(slots.Avatar.Size == new Vector2(homeAvatar, homeAvatar) && scaled.Avatar.Size == slots.Avatar.Size * 1.5f,
                $"league rows: the row avatar is exactly the home avatar button's size ({slots.Avatar.Size} vs {homeAvatar})");
            // The avatar must sit centred on the row. 14 px of room is left for the ring, and 44 +
            // 14 = 58 fits within 80.
            Check(Mathf.IsEqualApprox(slots.Avatar.GetCenter().Y, rowRect.GetCenter().Y) && slots.Avatar.Size.Y + 14f <= 80f,
                "league rows: the avatar is centered on the row and, gold ring included, fits its height");
            // The badge must end at least 16 px in from the row's right edge (0.01 slack). More
            // than 60 px must remain between the start of the name and the badge.
            Check(slots.Badge.End.X <= rowRect.End.X - 16f + 0.01f && slots.NameX < slots.Badge.Position.X - 60f,
                "league rows: the row keeps room for a name before the score badge");

            // The room for the name is the badge's left edge minus DrawerGutterMinGap minus the
            // name's start. Fit must shorten the name so its measured width in the same font and
            // size fits that room.
            float room = slots.Badge.Position.X - DrawerGutterMinGap - slots.NameX;
            string fitted = LeagueRow.Fit(UiType.SemiBold, "AVeryVeryLongPlayerNameThatCannotFit-1234567890", UiType.Body, room);
            Check(fitted.EndsWith("…") && LeagueArt.Width(UiType.SemiBold, fitted, UiType.Body) <= room + 0.01f,
                "league rows: a long name ends in an ellipsis before the score badge");
        }
    }
}
