/*
 * Scripted checks for the live league ladder screen: each one builds a `LeagueScreen`, feeds it
 * ladder JSON, and checks its rows, effects, slides and poll timing. The screen's `PollSender` and
 * `NetworkService.GetUsersForTest` are replaced by lambdas that store their callbacks, so the test
 * answers each ladder poll and avatar lookup by hand. The usual order is to tick the poll clock
 * with `TickPollForTest`, answer the newest stored callback, then wait frames. The shared field
 * `_ladderNow` is stepped forward before frame waits wherever an effect or slide is expected to
 * have ended. `CheckLiveLadderScreen` ends by running `CheckLiveLadderScroll` on a fresh screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest
{
    // ---- the live ladder ----

    private async Task CheckLiveLadderScreen()
    {
        // Start the clock at a fixed value so the later increments of 0.2, 0.3, 1.0 and so on are
        // measured from a known point.
        _ladderNow = 100.0;
        // Every list of logins the screen asks about is recorded, so the checks can see exactly
        // which players were looked up on each change.
        List<List<string>> userCalls = new();
        Action<NakamaResponse>? usersDone = null;
        // The lookup is not answered here; only the callback is kept, so the test chooses when
        // avatar data arrives. Returning true reports the request as sent.
        NetworkService.GetUsersForTest = (logins, done) => { userCalls.Add(logins.ToList()); usersDone = done; return true; };

        // One callback per poll request, in send order, so `sent[^1]` is always the newest
        // request.
        List<Action<NakamaResponse>> sent = new();
        LeagueScreen screen = new()
        {
            PollSender = done =>
            {
                sent.Add(done);
                return true;
            },
        };
        // The screen is added to the tree and given two frames to set up before any ladder is
        // injected.
        AddChild(screen);
        await WaitFrames(2);

        (string name, long score, bool online)[] start =
        {
            ("Ann", 300, true), ("Bob", 120, false), ("Cy", 100, false), ("Me", 50, false),
        };
        // The first ladder goes in directly rather than through a poll, so `sent` is still empty
        // for the poll-rhythm checks below.
        screen.InjectForTest(LiveLeague.Parse(LadderJson("Me", start)));
        await WaitFrames(3);
        // Answers the avatar lookup started by the first load; the check below expects Ann's
        // `avatar:03` to arrive as `AvatarId` 3.
        usersDone!(new NakamaResponse(NakamaFailure.None, "{\"users\":[{\"username\":\"Ann\",\"avatar_url\":\"avatar:03\"}]}"));
        _ladderNow += 1.0;
        await WaitFrames(3);
        Check(Names(screen).SequenceEqual(new[] { "Ann", "Bob", "Cy", "Me" })
              && Row(screen, "Ann").Entry.Online && !Row(screen, "Bob").Entry.Online
              && Row(screen, "Ann").Entry.AvatarId == 3,
            "live ladder: the first load shows the rows with their online flags and avatars");

        // ---- the polling rhythm ----
        Check(sent.Count == 0, "live ladder: no poll before the interval");
        // Five seconds alone is under the interval, so nothing is sent yet.
        screen.TickPollForTest(5.0);
        Check(sent.Count == 0, "live ladder: still none 5 s in");
        // The ticks add up to 5 + 8 = 13 s, which passes the 12 s interval exactly once.
        screen.TickPollForTest(8.0); // 13 s: one poll
        Check(sent.Count == 1 && screen.PollClock.InFlight, "live ladder: the first poll goes out at 12 s");
        // Sixty more seconds with the first request unanswered: `InFlight` must hold back any
        // second request.
        screen.TickPollForTest(60.0);
        Check(sent.Count == 1, "live ladder: no second request while the first is in flight");

        // ---- the same ladder back: nothing redraws, nothing runs ----
        Dictionary<string, int> drawsBefore = Rows(screen).ToDictionary(r => r.Entry.Name, r => r.Draws);
        int userCallsBefore = userCalls.Count;
        // Answering with the same JSON as the initial load must be a no-op: no draws, flips,
        // effects, lookups or slides.
        sent[0](new NakamaResponse(NakamaFailure.None, LadderJson("Me", start)));
        await WaitFrames(4);
        Check(Rows(screen).All(r => r.Draws == drawsBefore[r.Entry.Name] && r.Flip == null && !r.Fx.Running),
            "live ladder: an unchanged ladder redraws no row and starts no effect (idle = 0 redraws)");
        Check(userCalls.Count == userCallsBefore && screen.SlidingRows == 0,
            "live ladder: an unchanged ladder asks for no avatars and slides nothing");

        // ---- a score change: Bob 120 to 131 ----
        Dictionary<string, ulong> ids = Rows(screen).ToDictionary(r => r.Entry.Name, r => r.GetInstanceId());
        drawsBefore = Rows(screen).ToDictionary(r => r.Entry.Name, r => r.Draws);
        (string name, long score, bool online)[] bumped =
        {
            ("Ann", 300, true), ("Bob", 131, false), ("Cy", 100, true), ("Me", 50, false),
        };
        // Bob's score changes and Cy comes online; Ann and Me are untouched.
        Poll(LadderJson("Me", bumped), "{\"users\":[]}");
        await WaitFrames(2);
        LeagueRow bob = Row(screen, "Bob");
        // For 120 to 131 the hundreds digit stays 1, the tens go 2 to 3 and the units 0 to 1, so
        // two cells flip; the gain is 131 - 120 = 11.
        Check(bob.Entry.Score == 131 && bob.Flip is { Running: true, ActiveCells: 2, FadeMode: false }
            && bob.Fx is { Running: true } fx && fx.GainText == "+11",
            "live ladder: a score gain flips the changed digits (120 to 131 is two) and shows +11");
        Check(Rows(screen).All(r => ids.TryGetValue(r.Entry.Name, out ulong id) && r.GetInstanceId() == id),
            "live ladder: the rows were updated in place, none rebuilt");
        Check(Row(screen, "Cy").Entry.Online && Row(screen, "Cy").Flip == null
            && Row(screen, "Cy").Draws > drawsBefore["Cy"]
            && Row(screen, "Ann").Draws == drawsBefore["Ann"] && Row(screen, "Me").Draws == drawsBefore["Me"],
            "live ladder: coming online redraws just that row (dot on, no flip); untouched rows stay untouched");
        // Bob changed score and Cy changed online state, so only those two are looked up.
        Check(userCalls.Last().SequenceEqual(new[] { "Bob", "Cy" }),
            "live ladder: only the changed rows are asked about avatars (" + string.Join(",", userCalls.Last()) + ")");

        // ---- the effects end on their own ----
        _ladderNow += 3.0;
        await WaitFrames(3);
        // The redraw count is snapshotted after the flip ends, so the next four frames can prove
        // it stays idle.
        int redraws = bob.Flip!.RedrawRequests;
        Check(!bob.Flip.Running && !bob.Fx.Running && bob.Fx.GainText == "",
            "live ladder: the flip and the +N end by themselves");
        await WaitFrames(4);
        Check(bob.Flip.RedrawRequests == redraws, "live ladder: a finished flip asks for no more redraws");

        // ---- a rank change: Cy overtakes Bob ----
        ids = Rows(screen).ToDictionary(r => r.Entry.Name, r => r.GetInstanceId());
        (string name, long score, bool online)[] swapped =
        {
            ("Ann", 300, true), ("Cy", 140, true), ("Bob", 131, false), ("Me", 50, false),
        };
        // Ann's avatar changes from 03 to 07 in the same poll as the rank swap.
        Poll(LadderJson("Me", swapped), "{\"users\":[{\"username\":\"Ann\",\"avatar_url\":\"avatar:07\"}]}");
        LeagueRow cy = Row(screen, "Cy");
        LeagueRow ann = Row(screen, "Ann");
        Check(ann.Entry.AvatarId == 7 && ann.Fx is { Running: true },
            "live ladder: a changed avatar shows the new one and cross-fades from the old");
        Check(Names(screen).SequenceEqual(new[] { "Ann", "Cy", "Bob", "Me" })
              && Rows(screen).All(r => ids.TryGetValue(r.Entry.Name, out ulong id) && r.GetInstanceId() == id),
            "live ladder: a rank swap reorders the same row nodes, no rebuild");
        // Ranks follow list position: Cy moves to 2 and Bob drops to 3.
        Check(cy.Entry.Rank == 2 && bob.Entry.Rank == 3, "live ladder: the rank badge of both rows updates with the swap");
        Check(cy.Fx is { Running: true } && !bob.Fx.Running,
            "live ladder: the row that rose glows, the one that fell does not");
        // The rows and the promotion line sit in the `VBoxContainer` two levels under
        // `LiveScroll`; each child is mapped to a name, "line" or "?".
        string[] children = ((VBoxContainer)screen.LiveScroll.GetChild(0).GetChild(0)).GetChildren()
            .Select(n => n switch { LeagueRow r => r.Entry.Name, PromotionLine => "line", _ => "?" }).ToArray();
        Check(children.SequenceEqual(new[] { "Ann", "Cy", "Bob", "line", "Me" }),
            "live ladder: the promotion line is placed again (" + string.Join(",", children) + ")");
        // Three logins on this third poll: every player except the own row "Me".
        Check(userCalls.Last().Count == 3, "live ladder: the third poll sweeps every other player's avatar");

        // ---- the slide (Ann 300, Cy 140, Bob 131, Me 50) ----
        await WaitFrames(3);
        // Three frames after the swap, only Cy and Bob, the two rows that traded places, are
        // sliding.
        Check(screen.SlidingRows == 2, $"live ladder: the two rows that swapped slide (sliding {screen.SlidingRows})");
        _ladderNow += 0.2;
        await WaitFrames(2);
        // At 0.2 s, Cy and Bob are within 2 px of each other, so both rows are still sliding past
        // one another.
        Check(screen.SlidingRows == 2 && MathF.Abs(cy.Position.Y - bob.Position.Y) < 2f,
            "live ladder: halfway through the slide the two rows are passing each other");
        _ladderNow += 0.3;
        await WaitFrames(2);
        // After 0.5 s in all the slide is over, and Cy sits above Bob by exactly one slot:
        // `RowHeightPx` plus 10 px, within 1 px.
        Check(screen.SlidingRows == 0 && cy.Position.Y < bob.Position.Y
            && MathF.Abs(bob.Position.Y - cy.Position.Y - (screen.RowHeightPx + 10f)) < 1f,
            "live ladder: the slide ends with the rows exactly in the list's own slots");

        // ---- a position change: Dee joins on top ----
        ids = Rows(screen).ToDictionary(r => r.Entry.Name, r => r.GetInstanceId());
        (string name, long score, bool online)[] inserted =
        {
            ("Dee", 500, true), ("Cy", 140, true), ("Bob", 131, false), ("Me", 50, false),
        };
        // Ann leaves and Dee enters on top; Ann's node must then be freed or detached.
        Poll(LadderJson("Me", inserted), "{\"users\":[]}");
        await WaitFrames(2);
        Check(Names(screen).SequenceEqual(new[] { "Dee", "Cy", "Bob", "Me" })
              && (!GodotObject.IsInstanceValid(ann) || ann.GetParent() == null)
              && Row(screen, "Cy").GetInstanceId() == ids["Cy"] && Row(screen, "Me").GetInstanceId() == ids["Me"],
            "live ladder: a new player appears and the one who left goes, the others keep their rows");
        // `OwnRow` follows the login given to `LadderJson` ("Me"), not a list position.
        Check(screen.OwnRow != null && screen.OwnRow.Entry.Name == "Me" && screen.OwnRow == Row(screen, "Me"),
            "live ladder: the own row stays the own row");
        Check(userCalls.Last().Contains("Dee"), "live ladder: a new player's avatar is asked for");
        await WaitFrames(3);
        _ladderNow += 1.0;
        await WaitFrames(2);
        // A full second after the insert, nothing should still be sliding.
        Check(screen.SlidingRows == 0, "live ladder: the slide after an insert ends");

        // ---- Reduced Motion: at once, and no slide ----
        MotionSettings.ReducedMotion = true;
        (string name, long score, bool online)[] rankedSwap =
        {
            ("Dee", 500, true), ("Bob", 150, false), ("Cy", 140, true), ("Me", 50, false),
        };
        // Bob goes from 131 to 150 and passes Cy's 140: a rank change plus a gain of 19.
        Poll(LadderJson("Me", rankedSwap), "{\"users\":[]}");
        await WaitFrames(3);
        bob = Row(screen, "Bob");
        Check(Names(screen).SequenceEqual(new[] { "Dee", "Bob", "Cy", "Me" })
              && screen.SlidingRows == 0 && bob.Position.Y < Row(screen, "Cy").Position.Y,
            "live ladder: Reduced Motion swaps the rows at once, nothing slides");
        Check(bob.Flip is { Running: true, FadeMode: true } && bob.Fx is { Running: true } f2 && f2.GainText == "+19",
            "live ladder: Reduced Motion cross-fades the digits and still shows the +N");
        // At 0.2 s the 150 ms digit fade is over, while the +N and the glow still run.
        _ladderNow += 0.2; // past the 150 ms fade
        await WaitFrames(3);
        Check(!bob.Flip!.Running && bob.Fx.Running,
            "live ladder: the Reduced Motion fade is short (150 ms); the +N and the glow are still fading");
        // Another 1.6 s lets the +N and the glow finish too.
        _ladderNow += 1.6;
        await WaitFrames(3);
        Check(!bob.Fx.Running, "live ladder: and they end too");
        // `MotionSettings` is global, so it is switched back before the next checks run.
        MotionSettings.ReducedMotion = false;

        // ---- only on screen and in focus ----
        int sentBefore = sent.Count;
        screen.Visible = false;
        Check(!screen.PollAllowed, "live ladder: a hidden screen may not poll");
        // Two 100 s ticks are far past any interval, yet a hidden screen must send nothing.
        screen.TickPollForTest(100.0);
        screen.TickPollForTest(100.0);
        Check(sent.Count == sentBefore, "live ladder: nothing is sent while the screen is hidden");
        screen.Visible = true;
        // Visible again but unfocused: `PollAllowed` must stay false.
        screen.AppFocused = false;
        screen.TickPollForTest(100.0);
        Check(!screen.PollAllowed && sent.Count == sentBefore,
            "live ladder: nothing is sent while the app is unfocused");
        screen.AppFocused = true;
        // Once focus returns, a single 16 ms tick is enough to send the refresh.
        screen.TickPollForTest(0.016);
        Check(sent.Count == sentBefore + 1, "live ladder: back in front, the ladder refreshes at once");
        sent[^1](new NakamaResponse(NakamaFailure.None, LadderJson("Me", rankedSwap)));
        // The last stored avatar callback is called with an empty list, so the lookup side is
        // settled before the failure checks.
        usersDone!(new NakamaResponse(NakamaFailure.None, "{\"users\":[]}"));
        await WaitFrames(2);

        // ---- failed polls back off and leave the rows alone ----
        int[] rowsBefore = Rows(screen).Select(r => r.Draws).ToArray();
        // Each 13 s tick sends one poll, which is answered at once with a network failure; three
        // failures in a row.
        for (int i = 0; i < 3; i++)
        {
            screen.TickPollForTest(13.0);
            sent[^1](new NakamaResponse(NakamaFailure.Network, ""));
        }
        await WaitFrames(2);
        sentBefore = sent.Count;
        // Another 13 s tick now sends nothing, because the interval has grown to 60 s; the rows
        // keep their draw counts and all four names.
        screen.TickPollForTest(13.0);
        Check(screen.PollClock.Interval == 60.0 && sent.Count == sentBefore
              && Rows(screen).Select(r => r.Draws).SequenceEqual(rowsBefore) && Names(screen).Length == 4,
            "live ladder: three failed polls back off to 60 s and leave the rows exactly as they were");
        // 13 + 50 = 63 s since the last send, which passes the 60 s interval.
        screen.TickPollForTest(50.0);
        Check(sent.Count == sentBefore + 1, "live ladder: the slow poll goes out after 60 s");
        // A reply with no failure code but unparseable text still counts: 3 network failures plus
        // this one makes `Failures` 4.
        sent[^1](new NakamaResponse(NakamaFailure.None, "not json"));
        Check(!screen.PollClock.InFlight && screen.PollClock.Failures == 4,
            "live ladder: an unreadable answer counts as a failure");
        // 61 s passes the 60 s interval, so one more poll goes out, and a valid answer follows.
        screen.TickPollForTest(61.0);
        sent[^1](new NakamaResponse(NakamaFailure.None, LadderJson("Me", rankedSwap)));
        Check(screen.PollClock.Interval == 12.0, "live ladder: one good answer is back to 12 s");

        // ---- a swap in the middle of the list keeps the place: the list does not jump ----
        screen.QueueFree();
        await WaitFrames(2);
        await CheckLiveLadderScroll();

        // The helper ticks 13 s to send one poll, answers it with the ladder, then answers the
        // pending avatar lookup with the users JSON.
        void Poll(string ladderJson, string usersJson)
        {
            screen.TickPollForTest(13.0);
            sent[^1](new NakamaResponse(NakamaFailure.None, ladderJson));
            usersDone!(new NakamaResponse(NakamaFailure.None, usersJson));
        }
    }

    /// <summary>A long list scrolled down: a swap in the middle of it leaves the scroll where it is.</summary>
    private async Task CheckLiveLadderScroll()
    {
        List<Action<NakamaResponse>> sent = new();
        // Here avatar lookups are answered at once with no users, since this check only looks at
        // scrolling.
        NetworkService.GetUsersForTest = (_, done) => { done(new NakamaResponse(NakamaFailure.None, "{\"users\":[]}")); return true; };
        LeagueScreen screen = new()
        {
            PollSender = done =>
            {
                sent.Add(done);
                return true;
            },
        };
        AddChild(screen);
        await WaitFrames(2);

        (string name, long score, bool online)[] rows = Enumerable.Range(0, 30)
            .Select(i => ($"P{i:00}", 1000L - i * 10, i % 3 == 0)).ToArray();
        screen.InjectForTest(LiveLeague.Parse(LadderJson("P29", rows)));
        await WaitFrames(4);

        // Scroll far enough down that a jump would change the value.
        screen.LiveScroll.ScrollVertical = 300;
        await WaitFrames(2);
        // The value is read back after two frames, so the comparison uses what the container
        // actually kept.
        int before = screen.LiveScroll.ScrollVertical;

        // P15 (870) swaps with P14 (860): deep in the middle, far from both ends
        (string name, long score, bool online)[] swapped = rows.ToArray();
        // P15 rises from 850 to 870 and takes index 14, while P14 (860) moves to index 15.
        swapped[14] = ("P15", 870, false);
        swapped[15] = ("P14", 860, true);
        screen.TickPollForTest(13.0);
        sent[^1](new NakamaResponse(NakamaFailure.None, LadderJson("P29", swapped)));
        await WaitFrames(4);
        // `before > 0` shows the scroll really moved; the check needs it unchanged after the swap.
        Check(before > 0 && screen.LiveScroll.ScrollVertical == before,
            $"live ladder: a swap in the middle keeps the scroll position ({before} to {screen.LiveScroll.ScrollVertical})");
        // Let the swap's effects run out before the screen is freed.
        _ladderNow += 1.0;
        await WaitFrames(3);
        screen.QueueFree();
        await WaitFrames(2);
    }

    /// <summary>Score changes that come one after another, also across a re-rank, each roll the score
    /// and show their own +N.</summary>
    private async Task CheckLiveLadderRepeatedGains()
    {
        // The clock is reset here too, because this check can run apart from the ladder screen
        // test.
        _ladderNow = 100.0;
        NetworkService.GetUsersForTest = (_, done) => { done(new NakamaResponse(NakamaFailure.None, "{\"users\":[]}")); return true; };
        List<Action<NakamaResponse>> sent = new();
        LeagueScreen screen = new()
        {
            PollSender = done =>
            {
                sent.Add(done);
                return true;
            },
        };
        AddChild(screen);
        await WaitFrames(2);
        screen.InjectForTest(LiveLeague.Parse(LadderJson("Me", new (string, long, bool)[]
        {
            ("Ann", 300, true), ("SunnyOtter", 100, true), ("Cy", 90, false), ("Me", 50, false),
        })));
        await WaitFrames(3);
        // The name label node is kept, so every roll can check that the same label is reused.
        Godot.Label otter = Row(screen, "SunnyOtter").Player;

        await Roll(130, 30, "first", new (string, long, bool)[]
        {
            ("Ann", 300, true), ("SunnyOtter", 130, true), ("Cy", 90, false), ("Me", 50, false),
        });
        await Roll(160, 30, "second", new (string, long, bool)[]
        {
            ("Ann", 300, true), ("SunnyOtter", 160, true), ("Cy", 90, false), ("Me", 50, false),
        });
        // A smaller gain of 15 checks that each +N shows its own value, not a running total.
        await Roll(175, 15, "third", new (string, long, bool)[]
        {
            ("Ann", 300, true), ("SunnyOtter", 175, true), ("Cy", 90, false), ("Me", 50, false),
        });
        // 175 to 335 is a gain of 160, which moves SunnyOtter above Ann; the roll must still
        // happen across the re-rank.
        await Roll(335, 160, "re-rank", new (string, long, bool)[]
        {
            ("SunnyOtter", 335, true), ("Ann", 300, true), ("Cy", 90, false), ("Me", 50, false),
        });
        await Roll(365, 30, "after a re-rank", new (string, long, bool)[]
        {
            ("SunnyOtter", 365, true), ("Ann", 300, true), ("Cy", 90, false), ("Me", 50, false),
        });
        screen.QueueFree();
        await WaitFrames(2);

        // Ticks 13 s to send one poll, answers it with the ladder, waits two frames, then checks
        // the score, flip, gain text and name label.
        async Task Roll(long score, long gain, string what, (string, long, bool)[] ladder)
        {
            screen.TickPollForTest(13.0);
            sent[^1](new NakamaResponse(NakamaFailure.None, LadderJson("Me", ladder)));
            await WaitFrames(2);
            LeagueRow row = Row(screen, "SunnyOtter");
            Check(row.Entry.Score == score && row.Flip is { Running: true, FadeMode: false }
                && row.Fx is { Running: true } fx && fx.GainText == $"+{gain}",
                $"live ladder: after {what}, the score rolls {score - gain} to {score} with +{gain}");
            Check(GodotObject.IsInstanceValid(otter) && row.Player == otter,
                $"live ladder: after {what}, the player name is still the same label");
        }
    }
}
