/*
 * Tests the live league ladder in three checks on the partial AutoFlowTest node, each reporting
 * through Check with a pass flag and a message. The first builds ladders from JSON or entry lists
 * and passes them to LiveLeague.Parse and LeagueDiff.Compute. The second drives one
 * LeaguePollClock with Tick(elapsed seconds, may poll), Complete(success) and Cancel, in that
 * order, so each step depends on the state left by the step before. The third starts FlipDigits
 * transitions and then measures allocations inside a draw probe's callback, which only runs after
 * the probe joins the tree and frames pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Live ladder checks: parsing and diffing the ladder, the 12 s poll clock, and the flipping
/// digits with their Reduced-Motion fade and the 100-row diff cost.
/// </summary>
public partial class AutoFlowTest : Node
{
    /// <summary>
    /// Most diff scenarios compare a fresh list against the same three-row baseline (Ann 300, Bob
    /// 120, Cy 100), so each expectation is a difference from that ladder.
    /// </summary>
    void CheckLiveLadderParseAndDiff()
    {
        // The rows carry the online flag, the own record too.
        var board = LiveLeague.Parse(LadderJson("Me", ("Ann", 300, true), ("Bob", 120, false), ("Me", 50, true)));
        // The pattern `Own is { Online: true }` also fails when Own is null, so this checks both
        // that the own row was found and that its flag was read.
        Check(board.Records[0].Online && board.Records[1].Online == false && board.Own is { Online: true },
            "live ladder: the online flag is read per row, on the own record too");
        // A row with no flag, or with anything but a true boolean, reads as offline.
        var sparse = LiveLeague.Parse(
            "{\"records\":[{\"rank\":\"1\",\"username\":\"A\",\"score\":\"5\"}]}");
        // The three rows hold a string "true", the number 1 and a JSON null, and none of them is a
        // boolean true.
        var unnamed = LiveLeague.Parse(
            "{\"records\":[{\"username\":\"A\",\"online\":\"true\"},{\"username\":\"B\",\"online\":1},{\"username\":\"C\",\"online\":null}]}");
        // The sparse row has no online field at all, while the unnamed rows have the wrong type.
        Check(!sparse.Records[0].Online && unnamed.Records.All(r => !r.Online),
            "live ladder: no flag (an older server) or anything but a true boolean reads as offline");

        List<LiveLeagueEntry> old = LadderEntries(("Ann", 300), ("Bob", 120), ("Cy", 100));
        // Any must be false when every row is identical.
        Check(!LeagueDiff.Compute(old, LadderEntries(("Ann", 300), ("Bob", 120), ("Cy", 100))).Any,
            "live ladder diff: an unchanged ladder has no changes at all");

        // Bob goes from 120 to 131, so ScoreGain is 131 - 120 = 11 and the order stays the same.
        var gain = LeagueDiff.Compute(old, LadderEntries(("Ann", 300), ("Bob", 131), ("Cy", 100)));
        Check(gain.Changes.Count == 1 && gain.Changes[0].ScoreChanged
              && gain.Changes[0].ScoreGain == 11 && !gain.OrderChanged && gain.RemovedOldIndexes.Count == 0,
            "live ladder diff: a score change is one changed row, with the gain, and no reorder");

        // Bob falls from 120 to 100, and the gain is expected to be 0 rather than -20, so a loss
        // still counts as a score change.
        var loss = LeagueDiff.Compute(old, LadderEntries(("Ann", 300), ("Bob", 100), ("Cy", 100)));
        Check(loss.Changes[0].ScoreChanged && loss.Changes[0].ScoreGain == 0,
            "live ladder diff: a score that fell is a change with no gain");

        // Cy climbs over Bob.
        var climb = LeagueDiff.Compute(old, LadderEntries(("Ann", 300), ("Cy", 140), ("Bob", 120)));
        // Only the two swapped rows are reported, in new order: Cy comes first, with old index 2
        // (zero-based), old rank 3 and new rank 2. NewKeys equal the names here because they are
        // all distinct.
        Check(climb.OrderChanged
              && climb.NewKeys.SequenceEqual(new[] { "Ann", "Cy", "Bob" })
              && climb.Changes.Count == 2
              && climb.Changes.All(c => c.Moved && !c.IsNew)
              && climb.Changes[0].Old.Rank == 3 && climb.Changes[0].New.Rank == 2
              && climb.Changes[0].OldIndex == 2,
            "live ladder diff: a rank swap reorders and reports both rows as moved, with their old and new rank");

        // Inserting Dee at the top shifts every old row down, but only Dee counts as new and
        // nothing is removed.
        var param = LeagueDiff.Compute(old, LadderEntries(("Dee", 500), ("Ann", 300), ("Bob", 120), ("Cy", 100)));
        Check(param.OrderChanged && param.Changes.Count(c => c.IsNew) == 1
              && param.Changes.Single(c => c.IsNew).New.Name == "Dee"
              && param.RemovedOldIndexes.Count == 0,
            "live ladder diff: an insert is one new row");

        var removed = LeagueDiff.Compute(old, LadderEntries(("Ann", 300), ("Cy", 100)));
        // RemovedOldIndexes holds zero-based positions in the old list, so Bob, the second row, is
        // 1.
        Check(removed.RemovedOldIndexes.SequenceEqual(new[] { 1 }) && removed.OrderChanged
              && !removed.Changes.Any(c => c.IsNew),
            "live ladder diff: a removal names the old row that left");

        // `with` builds a changed copy of the entry, so `old` keeps its original AvatarId while
        // `av` gets the new one.
        var av = old.ToList();
        av[1] = av[1] with { AvatarId = 5 };
        var avatarChange = LeagueDiff.Compute(old.ToList(), av);
        Check(avatarChange.Changes.Count == 1 && avatarChange.Changes[0].AvatarChanged
              && !avatarChange.Changes[0].ScoreChanged && !avatarChange.OrderChanged,
            "live ladder diff: an avatar change is one changed row and nothing else");

        // The frame is part of the avatar, so a new frame is a change even though the name,
        // score and avatar are untouched.
        var framed = old.ToList();
        // Only FrameId differs on Cy, and it is expected to surface as AvatarChanged.
        framed[2] = framed[2] with { FrameId = 2 };
        var frameChange = LeagueDiff.Compute(old, framed).Changes.Single();
        Check(frameChange.AvatarChanged,
            "live ladder diff: a changed frame counts as an avatar change");

        // Online is part of the row too, so going online is a change.
        var online = old.ToList();
        // Ann's row changes only its Online flag, which must show up as OnlineChanged on that one
        // row.
        online[0] = online[0] with { Online = true };
        var onChange = LeagueDiff.Compute(old, online).Changes.Single();
        Check(onChange.OnlineChanged, "live ladder diff: going online is a change on that row");

        // Names arriving in another case are matched to the same rows.
        var otherCase = LadderEntries(("ann", 300), ("BOB", 120), ("cy", 100));
        // Every name differs from the baseline only in case, so there should be no new rows and no
        // removals.
        Check(!LeagueDiff.Compute(old, otherCase).Changes.Any(c => c.IsNew) && LeagueDiff.Compute(old, otherCase).RemovedOldIndexes.Count == 0,
            "live ladder diff: rows are matched by username whatever the case");

        // Two rows with the same name are told apart rather than collapsed.
        var keys = LeagueDiff.Keys(new[] { new LiveLeagueEntry(1, "Player", 5), new LiveLeagueEntry(2, "Player", 4), new LiveLeagueEntry(3, "X", 1) });
        // Keys must return three distinct keys even under a case-insensitive comparison, although
        // two entries share the name "Player".
        Check(keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 3,
            "live ladder diff: two unnamed rows are told apart");

        // Cost of the 12 s diff over 100 rows: every seventh row gains and goes online, and two
        // rows swap places.
        var hundred = Enumerable.Range(0, 100).Select(i => new LiveLeagueEntry(i + 1, $"P{i}", 1000 - i)).ToList();
        // Ranks 1 to 100 hold P0 to P99 with scores 1000 down to 901. Every rank that divides by 7
        // (7, 14 and so on up to 98, fourteen rows) gains 3 and goes online.
        var moved = hundred.Select(e => e.Rank % 7 == 0 ? e with { Score = e.Score + 3, Online = true } : e).ToList();
        // Together with the next two lines, this swaps the rows at indexes 10 and 11 and exchanges
        // their ranks 11 and 12, giving one reorder.
        var swapped = moved[11] with { Rank = 11 };
        moved[11] = moved[10] with { Rank = 12 };
        moved[10] = swapped;
        // Twenty untimed calls come first, so first-call costs stay out of the timed average.
        for (int i = 0; i < 20; i++) LeagueDiff.Compute(hundred, moved);
        var cost = new System.Diagnostics.Stopwatch();
        cost.Start();
        for (int i = 0; i < 200; i++) LeagueDiff.Compute(hundred, moved);
        // The average is per call, taken over the 200 timed runs.
        var millis = cost.Elapsed.TotalMilliseconds / 200;
        // The extra Any check shows the timed diff actually found changes and did not return
        // early.
        Check(millis < 1.0 && LeagueDiff.Compute(hundred, moved).Any,
            $"live ladder diff: a 100-row diff takes under 1 ms ({millis:0.000} ms)");
    }

    void CheckLivePollClock()
    {
        Check(true, "poll clock: 12 s, then 60 s after 3 failures");
        var clock = new LeaguePollClock();
        // Ticks of 11.9 s and 0.2 s add up to 12.1 s, so the second tick crosses 12 s and starts a
        // request.
        Check(!clock.Tick(11.9, true) && clock.Tick(0.2, true) && clock.InFlight,
            "poll clock: the first request goes out 12 s after the screen is up");
        // Another 200 s pass while the request is in flight, and still nothing new goes out.
        Check(!clock.Tick(100, true) && !clock.Tick(100, true),
            "poll clock: never a second request while one is in flight");
        clock.Complete(true);
        // After Complete, 11 s is not enough, but 1.1 s more (12.1 s in total) is.
        Check(!clock.Tick(11, true) && clock.Tick(1.1, true), "poll clock: the next one follows 12 s after the answer");
        clock.Complete(true);
        // The avatar sweep comes with every third poll; the second has just finished.
        Check(!clock.AvatarSweepDue, "poll clock: the avatar sweep is not due on the second poll");
        // Passing false means time may pass (505 s here) without any request going out.
        Check(!clock.Tick(5, false) && !clock.Tick(500, false),
            "poll clock: nothing goes out while the screen may not poll (hidden, covered, unfocused)");
        // After that paused stretch, a single 0.016 s allowed tick fires at once. This is the
        // third poll, so the sweep becomes due after its Complete.
        Check(clock.Tick(0.016, true), "poll clock: the first allowed frame after a pause refreshes at once");
        clock.Complete(true);
        Check(clock.AvatarSweepDue, "poll clock: every third poll sweeps all avatars");
        Check(clock.Tick(13, true), "poll clock: keeps its 12 s rhythm");
        clock.Complete(true);
        Check(!clock.AvatarSweepDue, "poll clock: the fourth poll is a normal one");

        var failing = new LeaguePollClock();
        for (int i = 0; i < 3; i++)
        {
            // Each 13 s tick is past the 12 s interval, so each of the three requests goes out and
            // then fails.
            Check(failing.Tick(13, true), $"poll clock: request {i + 1} of the failing run goes out");
            failing.Complete(false);
        }
        // After three failures Interval is 60. A 59 s tick is too short, but 1.5 s more (60.5 s)
        // fires.
        Check(failing.Interval == 60
              && !failing.Tick(59, true) && failing.Tick(1.5, true),
            "poll clock: three failures in a row back off to 60 s");
        failing.Complete(false);
        // This differs from the pause at the normal interval: after 30 s paused, the next allowed
        // tick does not fire while the 60 s back-off is running.
        Check(!failing.Tick(30, false) && !failing.Tick(0.1, true),
            "poll clock: a pause does not skip the back-off");
        Check(failing.Tick(70, true), "poll clock: the slow poll still goes out");
        failing.Complete(true);
        // One success clears the failure count and brings the interval back to 12 s.
        Check(failing.Failures == 0 && failing.Interval == 12,
            "poll clock: one success is back to 12 s");
        Check(failing.Tick(13, true), "poll clock: normal again");
        // The 13 s tick just before this started a request, so Cancel ends one that was in flight.
        failing.Cancel();
        Check(!failing.InFlight && failing.Failures == 0 && !failing.Tick(5, true),
            "poll clock: a cancelled request is not a failure and waits a normal interval");
    }

    async Task CheckFlipDigits()
    {
        var font = UI.UiType.Bold;
        var flip = new UI.FlipDigits();
        _ladderNow = 100;
        bool asked = flip.Start(120, 120, 0, 20, font, 22, Colors.Black, Colors.White, false);
        Check(!asked && !flip.Running, "flip digits: an unchanged value flips nothing");
        // Both values make Start return false instead of starting a flip.
        Check(!flip.Start(5, 12345678901234, 0, 20, font, 22, Colors.Black, Colors.White, false)
              && !flip.Start(-1, 5, 0, 20, font, 22, Colors.Black, Colors.White, false),
            "flip digits: a number too long to flip, or a negative one, just changes");
        // ActiveCells counts the digits that differ: 120 to 121 changes only the units digit.
        Check(flip.Start(120, 121, 0, 20, font, 22, Colors.Black, Colors.White, false)
              && flip.Running && flip.ActiveCells == 1 && !flip.FadeMode,
            "flip digits: 120 to 121 flips only the units digit");
        // 199 to 200 changes every digit, so all three cells are active.
        Check(flip.Start(199, 200, 0, 20, font, 22, Colors.Black, Colors.White, false)
              && flip.ActiveCells == 3,
            "flip digits: 199 to 200 flips all three");
        // A one-digit number reaching two: the new leading digit flips in from blank.
        Check(flip.Start(9, 10, 0, 20, font, 22, Colors.Black, Colors.White, false)
              && flip.ActiveCells == 2,
            "flip digits: 9 to 10 flips the new leading digit in from blank");
        // Reduced Motion: the same changed digits, a dissolve rather than a fold.
        Check(flip.Start(120, 131, 0, 20, font, 22, Colors.Black, Colors.White, true)
              && flip.FadeMode && flip.ActiveCells == 2,
            "flip digits: Reduced Motion is a cross-fade of the changed digits, not a fold");
        // Stop also has to clear the Reduced Motion flip started just before.
        flip.Stop();
        Check(!flip.Running && !flip.Visible && flip.ActiveCells == 0,
            "flip digits: a stopped flip is hidden and idle");

        // Zero allocation in the draw loop: 400 frames of a folding flip and of a fading flip,
        // drawn on a probe.
        var probe = new LeagueDrawProbe { Size = new Vector2(400, 200) };
        // The -1 values stay in place if the draw callback never runs, so a skipped draw cannot
        // pass as zero bytes.
        long allocated = -1, allocatedFade = -1;
        // The callback runs only when the probe draws, so the results are read after the frames
        // are awaited further down.
        probe.Body = ci =>
        {
            foreach (bool fade in new[] { false, true })
            {
                // Fade mode aims at 1301 instead of 1300. In both cases three of the four digits
                // change from 1299.
                flip.Start(1299, 1300 + (fade ? 1 : 0), 20, 60, font, 22,
                    UI.RouteStyle.TextDark, UI.LeagueArt.Chip, fade);
                // Six pairs of warm-up draws keep first-draw costs out of the measured window.
                for (int i = 0; i < 6; i++)
                {
                    flip.DrawHalf(ci, true, new Vector2(18, 60 - 13), 100 + i * 0.05);
                    flip.DrawHalf(ci, false, new Vector2(18, 60), 100 + i * 0.05);
                }
                // GC.GetAllocatedBytesForCurrentThread counts bytes allocated on this thread, so
                // the difference covers the 400 draws only.
                long before = GC.GetAllocatedBytesForCurrentThread();
                for (int f = 0; f < 400; f++)
                {
                    // Time moves 0.0015 s per frame, 0.6 s across the run. Even frames draw the
                    // top half at y 47 and odd frames the bottom half at y 60.
                    double now = 100 + f * 0.0015;
                    flip.DrawHalf(ci, f % 2 == 0, new Vector2(18, f % 2 == 0 ? 47 : 60), now);
                }
                long after = GC.GetAllocatedBytesForCurrentThread() - before;
                if (fade) allocatedFade = after;
                else allocated = after;
            }
        };
        // The probe must be in the tree for QueueRedraw to lead to a draw, and three frames give
        // it time to run.
        AddChild(probe);
        probe.QueueRedraw();
        await WaitFrames(3);
        // Ran is checked too, because an allocation of 0 only counts if the body actually ran.
        Check(probe.Ran && allocated == 0, $"flip digits: 400 frames of a folding flip allocate nothing (allocated {allocated} bytes, ran {probe.Ran})");
        Check(allocatedFade == 0, $"flip digits: 400 frames of the Reduced Motion fade allocate nothing (allocated {allocatedFade} bytes)");
        probe.QueueFree();
        flip.Stop();
        flip.Free();
        // One more frame lets the queued free of the probe go through before the test moves on.
        await WaitFrames(1);
    }
}
