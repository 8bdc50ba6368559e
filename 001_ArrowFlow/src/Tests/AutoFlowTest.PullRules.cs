using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;

namespace ArrowFlow.Tests
{
    /// <summary>
    /// League screen checks: the ladder's avatars, fetched with one batched get-users call
    /// and kept across a reload; the online dot and its ping; and the pull-to-refresh
    /// gesture's rules. The clocks, Reduced Motion and the get-users hook are put back
    /// afterwards, and engine errors and warnings are counted through the run.
    /// </summary>
    public partial class AutoFlowTest : Node
    {
        /// <summary>
        /// bob sets Bob's XP, so a caller can move him on the ladder. Ann is the only row with an
        /// avatar.
        /// </summary>
        private static (string name, long xp, bool avatar)[] PullRows(long bob = 120L)
        {
            return new[]
            {
                ("Ann", 300L, true), ("Bob", bob, false),
                ("Cy", 100L, false), ("Me", 50L, false),
            };
        }

        private async Task CheckLadderAvatarScreen(UserSettings settings)
        {
            var calls = new List<IReadOnlyList<string>>();
            // The answer callback is kept rather than called, so the test decides when avatars
            // arrive and can check the initials state first.
            Action<NakamaResponse> pending = null;
            NetworkService.GetUsersForTest = (names, done) =>
            {
                calls.Add(names);
                pending = done;
                return true;
            };
            var screen = new LeagueScreen();
            AddChild(screen);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            screen.InjectForTest(LiveLeague.Parse(LeagueLiveJson(true, "bronze")),
                LastWeek.Parse(LastWeekJson("{\"rank\":2,\"moved\":\"up\",\"coins\":100,\"next_tier\":\"silver\"}")));
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Five rows but four names: the own row, Not Now Mom, is never asked for.
            Check(calls.Count == 1 && calls[0].Count == 4
                && !calls[0].Contains("Not Now Mom"),
                $"ladder avatars: five rows cost ONE get-users call for the four other players (calls {calls.Count})");
            Check(screen.LiveRows.All(r => r.AvatarId == 0),
                "ladder avatars: until the answer arrives every row is initials");
            pending(new NakamaResponse(NakamaFailure.None, UsersJson));
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            var byName = screen.LiveRows.ToDictionary(r => r.Name, r => r.AvatarId);
            // The reply's sunnyotter5034 fills SunnyOtter5034, so names are matched regardless of
            // case. avatar:99 and an empty avatar_url both leave 0, the initials. Not Now Mom was
            // never asked for and stays 0.
            Check(byName["SunnyOtter5034"] == 3 && byName["Zed"] == 12
                && byName["BRAVE-TURD"] == 0 && byName["Pounder"] == 0 && byName["Not Now Mom"] == 0,
                "ladder avatars: rows take the reported avatars; an unknown value or none stays initials");
            var visible = screen.FindChildren("*", "", true, false).OfType<LeagueRow>().Where(r => r.IsVisibleInTree()).ToList();
            // This checks the LeagueRow nodes already on screen, not just LiveRows, so a
            // rebuild-only update would fail.
            Check(visible.Single(r => r.Entry.Name == "Zed").Entry.AvatarId == 12
                && visible.Single(r => r.Entry.Name == "Pounder").Entry.AvatarId == 0,
                "ladder avatars: the rows already on screen were updated in place");
            // The same league again: no next call, and the rows keep what they were shown.
            screen.InjectForTest(LiveLeague.Parse(LeagueLiveJson(true, "bronze")), null);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Still exactly one call: the reload is served from what the screen already learned.
            Check(calls.Count == 1 && screen.LiveRows.Single(r => r.Name == "Zed").AvatarId == 12,
                "ladder avatars: a reload reuses what the screen already learned instead of asking again");
            // case 16: no avatar chosen — the own row is the initial circle.
            var own = screen.OwnRow;
            Check(LeagueRow.AvatarFor(own.Entry) == 0,
                "ladder avatars: with no avatar chosen the own row is the initial circle");
            // case 4: a save on the profile repaints the own row in place, nothing asked.
            var drawn = AvatarArt.EmblemsDrawn;
            settings.SetAvatar(5);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Two frames let the settings change reach the row and its repaint. EmblemsDrawn
            // rising shows that a repaint happened, not just that the data changed.
            Check(LeagueRow.AvatarFor(own.Entry) == 5 && AvatarArt.EmblemsDrawn > drawn,
                "ladder avatars: saving a new avatar repaints the own row with it, no reopen needed");
            // case 5: LAST WEEK has no user ids, so only the own row wears an avatar.
            screen.InjectForTest(LiveLeague.Parse(LeagueLiveJson(true, "bronze")),
                LastWeek.Parse(LastWeekJson("{\"rank\":2,\"moved\":\"up\",\"coins\":100,\"next_tier\":\"silver\"}")));
            // true selects last week's table.
            screen.SelectWeek(true);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            var past = screen.FindChildren("*", "", true, false).OfType<LeagueRow>().Where(r => r.IsVisibleInTree()).ToList();
            Check(screen.ShowingLastWeek && past.Count > 0
                && past.Where(r => r.Entry.IsPlayer).All(r => LeagueRow.AvatarFor(r.Entry) == 5)
                && past.Where(r => !r.Entry.IsPlayer).All(r => LeagueRow.AvatarFor(r.Entry) == 0),
                "ladder avatars: last week has no user ids, so only the own row wears an avatar");
            screen.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Case 17: no call could be sent — every other row keeps its initial circle.
            var before = calls.Count;
            // Returning false means the call could not be sent. The callback is dropped and never
            // answered.
            NetworkService.GetUsersForTest = (names, _) => { calls.Add(names); return false; };
            var offline = new LeagueScreen();
            AddChild(offline);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            offline.InjectForTest(LiveLeague.Parse(LeagueLiveJson(true, "bronze")), null);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // The attempt is still counted, exactly one more, but no row gets an avatar.
            Check(calls.Count == before + 1 && offline.LiveRows.All(r => r.AvatarId == 0),
                "ladder avatars: when the call cannot be sent every other row keeps its initial circle");
            offline.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        private async Task CheckLeagueHeaderTidy()
        {
            var reducedBefore = MotionSettings.ReducedMotion;
            var flipClock = FlipDigits.NowSec;
            var dotClock = OnlineDot.NowSec;
            var catcher = new EngineErrorCatcher();
            OS.AddLogger(catcher);
            // The flip-digit clock reads this field, so every step under test sees a fixed time.
            FlipDigits.NowSec = () => _ladderNow;
            try
            {
                MotionSettings.ReducedMotion = false;
                // Every get-users call is answered at once, with no users.
                NetworkService.GetUsersForTest = (_, done) =>
                {
                    done(new NakamaResponse(NakamaFailure.None, "{\"users\":[]}"));
                    return true;
                };
                await CheckOnlineDots();
                CheckPullRules();
                await CheckPullToRefresh();
                await CheckPullNotAtTop();
                await CheckPullOtherInputs();
                await CheckUnfocusedWindowPolls();
            }
            finally
            {
                FlipDigits.NowSec = flipClock;
                OnlineDot.NowSec = dotClock;
                MotionSettings.ReducedMotion = reducedBefore;
                NetworkService.GetUsersForTest = null;
                OS.RemoveLogger(catcher);
            }
            // The count is read after the logger is removed, so it covers exactly the run above.
            Check(catcher.Count == 0,
                $"league header tidy: no engine error or warning through the whole run ({catcher.Count}: {catcher.First})");
        }

        // Case 1 of the online-index contract: the dot is one green everywhere — the League
        // row's own constant and the shared helper's.
        private async Task CheckOnlineDots()
        {
            Check(OnlineDot.Green == new Color("#3FAE5A") && LeagueRow.OnlineDot == OnlineDot.Green,
                "online dot: one green, the League row's and the shared helper's");
            // The ping runs on one shared 6 s loop, and a phase offset moves it in time.
            double start = Math.Floor(100d / 6d) * 6d;
            var now = start + 0.5;
            OnlineDot.NowSec = () => now;
            MotionSettings.ReducedMotion = false;
            Check(Mathf.IsEqualApprox(OnlineDot.PingProgress(0f), 0.5f),
                "online dot: half way through its ping at 0.5 s into the period");
            now = start + 3d;
            Check(OnlineDot.PingProgress(0f) < 0f,
                "online dot: no ping between pings (one soft ring every 6 s)");
            now = start + 0.5;
            // This is taken at the same instant as the 0.5 progress above, so only the 5.6 s
            // offset differs. The result must be a ping just begun (0 to 0.2), not none and not
            // half way.
            var shifted = OnlineDot.PingProgress(5.6f);
            Check(shifted >= 0f && shifted < 0.2f,
                "online dot: a phase offset moves the ping in time");
            MotionSettings.ReducedMotion = true;
            Check(OnlineDot.PingProgress(0f) < 0f,
                "online dot: Reduced Motion draws no ping (a still dot)");
            MotionSettings.ReducedMotion = false;
            // Case 12: neighbours never move in lockstep — the circular distance between
            // any two is over 1 s.
            var interleaved = true;
            for (var rank = 1; rank < 40; rank++)
            {
                // The loop is 6 s, so phases wrap. Two phases 5.5 and 0.3 are 0.8 s apart, not
                // 5.2, which is why the check takes the smaller of gap and 6 - gap.
                var gap = Math.Abs(OnlineDot.PhaseFor(rank) - OnlineDot.PhaseFor(rank + 1));
                // A single pair of neighbours 1 s or less apart fails the whole sweep over ranks 1
                // to 40.
                interleaved &= Math.Min(gap, 6f - gap) > 1f;
            }
            Check(interleaved && OnlineDot.PhaseFor(1) != OnlineDot.PhaseFor(2),
                "online dot: neighbouring ranks ping more than one ping apart, never in lockstep");

            // The League screen: a live row's entry arrives with its online index, one
            // repaint pass draws the dot from OnlineDot and the ping rides on the same cheap
            // pass — and only while the screen is on screen.
            var sent = new List<Action<NakamaResponse>>();
            var screen = new LeagueScreen { PollSender = done => { sent.Add(done); return true; } };
            AddChild(screen);
            await WaitFrames(2);
            // With Reduced Motion on there is no ping repaint, so the draw count moves only with
            // the explicit redraws below.
            MotionSettings.ReducedMotion = true;
            screen.InjectForTest(LiveLeague.Parse(LadderJson("Me",
                ("Ann", 300L, true), ("Bob", 120L, false), ("Cy", 100L, true), ("Me", 50L, false))), null);
            await WaitFrames(4);
            var rows = Descendants<LeagueRow>(screen.LiveScroll);
            var online = rows.First(r => r.Entry.Name == "Ann");
            var offline = rows.First(r => r.Entry.Name == "Bob");
            var before = OnlineDot.Draws;
            Descendants<RowMotionLayer>(offline).Single().QueueRedraw();
            await WaitFrames(2);
            // Bob is offline, so redrawing his row must not reach OnlineDot at all.
            Check(OnlineDot.Draws == before,
                "league online dot: an offline row draws no dot");
            Descendants<RowMotionLayer>(online).Single().QueueRedraw();
            await WaitFrames(2);
            // One redraw of Ann's row draws exactly one dot.
            Check(OnlineDot.Draws == before + 1,
                $"league online dot: an online row's dot is drawn by OnlineDot (draws {OnlineDot.Draws - before})");
            MotionSettings.ReducedMotion = false;
            await WaitFrames(3);
            before = OnlineDot.Draws;
            var requests = screen.MotionRedrawRequests;
            await WaitSeconds(0.25);
            // With motion back on, the screen must request repaints by itself over 0.25 s, with no
            // QueueRedraw from the test.
            Check(screen.MotionRedrawRequests > requests && OnlineDot.Draws > before,
                "league online dot: on screen and online, it repaints with the row's motion");
            // A hidden screen must stop the ping repaints even though its rows are still online.
            screen.Visible = false;
            await WaitFrames(2);
            before = OnlineDot.Draws;
            await WaitSeconds(0.2);
            Check(OnlineDot.Draws == before, "league online dot: a hidden screen draws no dot");
            screen.Visible = true;

            // Case 14: 20 online rows, 400 frames of dot and ping — nothing allocated.
            var probe = new LeagueDrawProbe { Size = new Vector2(720, 1200) };
            AddChild(probe);
            long allocated = -1;
            probe.Body = ci =>
            {
                var rect = new Rect2(20, 0, 44, 44);
                var entries = new LiveLeagueEntry[20];
                for (var i = 0; i < entries.Length; i++)
                {
                    entries[i] = new LiveLeagueEntry(i + 1, "P" + i, 100 - i, i == 2, 0, 0, 0, true);
                }
                // Warm-up passes run before the counter is read, so one-time work on the first
                // calls is not counted as a per-frame allocation.
                for (var warm = 0; warm < 3; warm++)
                {
                    for (var i = 0; i < entries.Length; i++)
                    {
                        LeagueRow.DrawOnlineDot(ci, entries[i], rect with { Position = new Vector2(20, i * 56) }, entries[i].IsPlayer);
                    }
                }
                // The body runs inside the probe's draw, so it is measured on the thread that does
                // the drawing.
                var before_ = System.GC.GetAllocatedBytesForCurrentThread();
                for (var frame = 0; frame < 400; frame++)
                {
                    // Eight seconds of the loop, the pings in and out; the last 100 frames
                    // run under Reduced Motion, the still dot.
                    now = start + frame * 0.02;
                    // Frames 300 to 399 take the still-dot path, so that path is measured as well.
                    MotionSettings.ReducedMotion = frame >= 300;
                    for (var i = 0; i < entries.Length; i++)
                    {
                        LeagueRow.DrawOnlineDot(ci, entries[i], rect with { Position = new Vector2(20, i * 56) }, entries[i].IsPlayer);
                    }
                }
                allocated = System.GC.GetAllocatedBytesForCurrentThread() - before_;
            };
            probe.QueueRedraw();
            await WaitFrames(3);
            // probe.Ran guards against a zero that only means the draw body never ran.
            Check(probe.Ran && allocated == 0,
                $"league online dot: 20 online rows, 400 frames of dot and ping, allocate nothing (allocated {allocated} bytes, ran {probe.Ran})");
            MotionSettings.ReducedMotion = false;
            probe.QueueFree();
            screen.QueueFree();
            await WaitFrames(2);
        }

        // Case 10: the rubber band and the gesture's rules, with no screen, clock or press
        // path involved.
        private void CheckPullRules()
        {
            // 100 * 0.5 / (1 + 100 / 400) = 50 / 1.25 = 40. At 800 the band gives 400 / 3 ≈ 133,
            // still growing but always short of half the finger's travel.
            Check(Mathf.IsEqualApprox(PullToRefresh.Rubber(100f), 40f)
                && PullToRefresh.Rubber(0f) == 0f
                && PullToRefresh.Rubber(-5f) == 0f
                && PullToRefresh.Rubber(800f) < 400
                && PullToRefresh.Rubber(800f) > PullToRefresh.Rubber(400f),
                "pull to refresh: the list follows the finger with rubber-band resistance (d * 0.5 / (1 + d / 400)), always growing, never as far as the finger");

            // The gesture: pressed at the top, dragged past the threshold and back, released
            // before it — springs back, no fetch.
            var g = new PullToRefresh();
            var started = g.Begin(10d, 500f, false);
            Check(started && g.State == PullToRefresh.Phase.Dragging && !g.Begin(10d, 500f, false),
                "pull to refresh: a pull starts once");
            g.Drag(10d, 560f); // 60 px: short of the threshold
            // The threshold is 70 px, so 60 px gives about 0.86 progress, which falls between 0.8
            // and 1. No snap may be pending yet.
            Check(g.Raw == 60f && !g.Armed && g.Progress > 0.8f && g.Progress < 1f && !g.ConsumeSnap(),
                "pull to refresh: 60 px is short of the threshold, the spinner is not full");
            g.Drag(10d, 575f); // 75 px: past it
            // ConsumeSnap reports the snap once and then clears it, so the second call must be
            // false.
            Check(g.Armed && g.Spinning && g.Progress == 1f && g.ConsumeSnap() && !g.ConsumeSnap(),
                "pull to refresh: past 70 px it snaps to spinning, one tick");
            // The pop: the spinner oversizes a touch, and settles back to its size.
            Check(g.SnapScale(10.05) > 1f && g.SnapScale(10.3) == 1f,
                "pull to refresh: the spinner pops for a moment when it snaps");
            // Dragging back up above the start is not a pull, and the list rests again.
            g.Drag(10d, 480f);
            // Going 20 px above the 500 press point clamps the pull to zero instead of turning
            // negative.
            Check(g.Raw == 0f && g.Offset == 0f && !g.Armed,
                "pull to refresh: moving back above where it started lets the list rest at its place");
            g.Drag(10d, 500f); // the same finger again: a pull from here
            Check(g.Raw == 20f, "pull to refresh: and the pull starts again from there");
            var fired = g.Release(10.5);
            Check(!fired && g.State == PullToRefresh.Phase.Settling,
                "pull to refresh: a release before the threshold springs back, no refresh");
            // Released at 10.5 with a 0.35 s spring, so it settles at 10.85. The tick at 10.86 is
            // just past that.
            g.Tick(10.86); // springs settle in 0.35 s
            Check(g.State == PullToRefresh.Phase.Idle && g.Offset == 0f && !g.Active,
                "pull to refresh: and rests after 0.35 s");

            // A fetch: past the threshold, a release refreshes and holds the gap until the
            // answer has been in for half a second.
            g.Begin(20d, 0f, false);
            g.Drag(20d, 200f);
            fired = g.Release(20.1);
            Check(fired && g.State == PullToRefresh.Phase.Holding,
                "pull to refresh: past the threshold a release refreshes");
            g.Tick(20.31);
            Check(Mathf.IsEqualApprox(g.Offset, 60f) && g.Spinning,
                "pull to refresh: the list holds a 60 px gap while it fetches, the spinner turning");
            // The answer arrives at 20.2 but the hold lasts until 20.2 + 0.5 = 20.7. So the tick
            // at 20.3 must still be Holding, and the one at 20.7 starts the ease.
            g.FetchDone(20.2, true);
            g.Tick(20.3);
            Check(g.State == PullToRefresh.Phase.Holding,
                "pull to refresh: an answer in a flash still holds for half a second (no flicker)");
            g.Tick(20.7);
            Check(g.State == PullToRefresh.Phase.Settling && g.Spinning,
                "pull to refresh: then the list eases back, the spinner still turning");
            // The ease runs from 20.7 for 0.35 s, so it ends at 21.05 and 20.875 is its midpoint.
            // An ease-out is past half of the 60 px gap by then, which means under 31 px.
            g.Tick(20.875);
            Check(g.Offset > 0f && g.Offset < 31f,
                $"pull to refresh: the ease-out is under way half way through (offset {g.Offset})");
            g.Tick(21.06);
            Check(!g.Active, "pull to refresh: and done");

            // The cooldown: a pull within 4 s of the last refresh bounces and fetches nothing.
            g.Begin(22d, 0f, false);
            g.Drag(22d, 200f);
            var armedAgain = g.Armed;
            fired = g.Release(22.1);
            Check(!armedAgain && !fired, "pull to refresh: a second pull within 4 s of the last refresh only bounces");
            // Reset clears the bounced gesture, but the cooldown still counts from the 20.1
            // refresh, as the pull at 24.2 relies on.
            g.Reset();
            g.Begin(24.2, 0f, false);
            g.Drag(24.2, 200f);
            armedAgain = g.Armed;
            fired = g.Release(24.3);
            Check(armedAgain && fired, "pull to refresh: 4 s after the last refresh it works again");

            // A fetch that fails: the line shows while the list comes back, then clears.
            g.FetchDone(24.5, false);
            // The failure lands at 24.5, so the line shows until 26.5. It is checked just inside
            // (26.4) and just outside (26.6) that edge.
            Check(g.ErrorVisible(25) && g.ErrorVisible(26.4) && !g.ErrorVisible(26.6),
                "pull to refresh: a failed fetch shows its line for 2 s");
            g.Tick(26.6);
            Check(g.State == PullToRefresh.Phase.Settling, "pull to refresh: and then the list eases back, unchanged");

            // The unreachable case: the answer never comes — it gives up and shows the
            // failed line.
            g.Reset();
            g.Begin(40d, 0f, false);
            // Begin with no Drag leaves a zero pull, which never arms.
            Check(!g.Release(40.1), "pull to refresh: a press with no pull refreshes nothing");
            g.Reset();
            g.Begin(50d, 0f, false);
            g.Drag(50d, 200f);
            g.Release(50.1);
            // Released at 50.1 with a 12 s timeout, the gesture gives up at 62.1. 63.1 is past
            // that, so no FetchDone is ever sent.
            var overdue = 63.1;
            g.Tick(overdue);
            Check(g.ErrorVisible(overdue),
                "pull to refresh: an answer that never comes ends as a failed one after 12 s");

            // Reduced Motion: the same gesture and gap, moved at once — no band, no ease, no
            // spinner motion.
            g.Reset();
            // The third argument turns on Reduced Motion for this gesture only. The global setting
            // is left alone.
            g.Begin(60d, 0f, true);
            g.Drag(60d, 200f);
            armedAgain = g.Armed;
            var previous = g.Offset;
            fired = g.Release(60.1);
            // With no band the offset stays 0 while dragging and jumps straight to the 60 px gap
            // on release.
            Check(armedAgain && previous == 0f && fired && g.Offset == 60f,
                "pull to refresh (Reduced Motion): no rubber band, the gap opens at once");
            g.FetchDone(60.2, true);
            g.Tick(60.7);
            Check(!g.Active && g.Offset == 0f,
                "pull to refresh (Reduced Motion): and closes at once, with no ease");

            // The gesture's allocations: 2000 pulls and answers through every leg, nothing
            // allocated.
            var before = System.GC.GetAllocatedBytesForCurrentThread();
            for (var i = 0; i < 2000; i++)
            {
                // Pulls start 10 s apart, more than the 4 s cooldown, so every one can arm. i % 2
                // alternates between a good answer and a failed one, so both legs are measured.
                var t = 100d + i * 10d;
                g.Begin(t, 0f, false);
                g.Drag(t, 50f);
                g.Drag(t, 120f);
                g.ConsumeSnap();
                g.SpinHead(t + 0.3);
                g.SnapScale(t + 0.05);
                if (g.Release(t + 0.1))
                {
                    g.FetchDone(t + 0.3, i % 2 == 0);
                }
                g.Tick(t + 0.4);
                g.Tick(t + 3.5);
                g.Tick(t + 4.5);
                g.ErrorVisible(t + 1);
                g.Reset();
            }
            var allocated = System.GC.GetAllocatedBytesForCurrentThread() - before;
            Check(allocated == 0,
                $"pull to refresh: the rules allocate nothing over 2000 pulls (allocated {allocated} bytes)");
        }
    }
}
