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
    /// The league screen pulls to refresh at the top of its list: down past the
    /// threshold and letting go fetches; the list holds 60 pixels down until the row
    /// data is back; the answer updates the rows in place; a second fetch waits out
    /// the 4 second floor; the poll's clock starts over with the answer on screen;
    /// a failed fetch shows the line with nothing changed; dragging, holding and
    /// releasing allocate nothing.
    /// </summary>
    private async Task CheckPullToRefresh()
    {
        _ladderNow = 100;
        var sent = new List<Action<NakamaResponse>>();
        var screen = new LeagueScreen
        {
            PollSender = done => { sent.Add(done); return true; },
        };
        AddChild(screen);
        await WaitFrames(2);
        screen.InjectForTest(LiveLeague.Parse(LadderJson("Me", PullRows(120))),
            LastWeek.Parse(LastWeekJson("{\"rank\":2,\"moved\":\"up\",\"coins\":100,\"next_tier\":\"silver\"}")));
        await WaitFrames(4);
        float baseY = screen.LiveScroll.Position.Y;
        var viewport = screen.LiveScroll.GetGlobalRect();
        var at = viewport.Position + new Vector2(viewport.Size.X / 2f, 60);
        var spinner = screen.GetNode<Control>("PullSpinner");
        var pull = screen.Pull;

        // The list is at its top (the rows went in fresh). A drag down moves the
        // whole list with the finger, rubber-banded, and the spinner appears.
        var bobRow = BobRow();
        Touch(true, 0);                           // the finger lands on it, at the top
        Drag(60);
        Check(pull.State == PullToRefresh.Phase.Dragging
              && Mathf.IsEqualApprox(pull.Offset, PullToRefresh.Rubber(60))
              && Mathf.IsEqualApprox(screen.LiveScroll.Position.Y, baseY + pull.Offset)
              && spinner.Visible && !pull.Armed,
            $"pull on screen: 60 px down moves the list {pull.Offset:0.0} px (rubber band), the spinner fades in");
        // The foot is pinned: the list's height follows its top however far it comes
        // down, so the list ends shorter by the pull distance.
        Check(Mathf.IsEqualApprox(screen.LiveScroll.GetGlobalRect().End.Y, viewport.End.Y),
            $"pull on screen: the list's foot stays put (it gets shorter as it moves down)");
        // Letting go short of the threshold fetches nothing: the list springs back to
        // its place and the spinner fades.
        Touch(false, 60);
        await Wait(0.2);
        Check(sent.Count == 0 && screen.LiveScroll.Position.Y > baseY,
            "pull on screen: letting go short of the threshold fetches nothing, the list is springing back");
        await Wait(0.3);
        Check(sent.Count == 0 && Mathf.IsEqualApprox(screen.LiveScroll.Position.Y, baseY)
              && !spinner.Visible && !pull.Active,
            "pull on screen: and rests at its place, the spinner gone");
        await Wait(1.0);

        // Past the threshold and letting go: one fetch, the list holds 60 px down,
        // the spinner spins.
        Touch(true, 0);
        Drag(40);
        Drag(120);
        Check(pull.Armed && pull.Spinning, "pull on screen: 120 px is past the threshold, the spinner is spinning");
        // A frame of dragging and a frame of holding allocate nothing.
        for (int warm = 0; warm < 3; warm++) screen.TickPullForTest();
        long before = GC.GetAllocatedBytesForCurrentThread();
        // Each call here is one frame of holding the drag at 120 px, so any per-frame allocation
        // in the pull's update shows up as a nonzero difference on this thread's counter.
        for (int frame = 0; frame < 300; frame++) screen.TickPullForTest();
        long dragBytes = GC.GetAllocatedBytesForCurrentThread() - before;
        Touch(false, 120);
        Check(sent.Count == 1 && screen.PollClock.InFlight,
            "pull on screen: letting go past the threshold sends exactly one fetch (the poll's own request)");
        await Wait(0.3);
        Check(Mathf.IsEqualApprox(screen.LiveScroll.Position.Y, baseY + 60f) && spinner.Visible,
              "pull on screen: the list settles to a 60 px gap and holds while it fetches");
        before = GC.GetAllocatedBytesForCurrentThread();
        for (int frame = 0; frame < 300; frame++) screen.TickPullForTest();
        long holdBytes = GC.GetAllocatedBytesForCurrentThread() - before;
        Check(dragBytes == 0 && holdBytes == 0,
              $"pull on screen: a frame of dragging or holding allocates nothing (dragging {dragBytes} bytes, holding {holdBytes} bytes over 300 frames)");

        // A second touch while it fetches starts no second fetch.
        Touch(true, 0);
        Drag(200);
        Touch(false, 200);
        Check(sent.Count == 1, "pull on screen: a touch while it refreshes starts no second fetch");
        // The reply must come after the second touch: a fetch in flight is what keeps that touch
        // from sending, so answering earlier would let it fetch.
        await ReplyPoll(true, 150);               // the fetch returns
        // The two waits together give the spring time to finish before the row is checked; the
        // check then confirms the same row object was updated rather than rebuilt.
        await Wait(0.6);
        await Wait(0.2);
        Check(bobRow.Entry.Score == 150 && BobRow() == bobRow,
              "pull on screen: the answer updates the rows in place");
        // Then the list eases back to 0 and the spinner goes.
        await Wait(0.4);
        Check(Mathf.IsEqualApprox(screen.LiveScroll.Position.Y, baseY)
              && !spinner.Visible && !screen.PollClock.InFlight,
            "pull on screen: then the list eases back up and the spinner goes");
        // The poll's clock started over with the answer: 5 s on is no fetch, 13 s on is one.
        screen.TickPollForTest(5);
        Check(sent.Count == 1, "pull on screen: the poll's clock started over with the answer (nothing 5 s after)");
        screen.TickPollForTest(8);
        // Counts that a timed poll went out because 13 s total passed the 12 s period; it would
        // not fire if the clock had kept counting from before the pull.
        Check(sent.Count == 2, "pull on screen: and the next timed poll comes 12 s after the refresh");
        // Answering this timed poll clears the in-flight fetch, so the pulls below are not blocked
        // for that reason and only the 4 s floor is under test.
        await ReplyPoll(true, 150);

        // A second pull inside 4 s of the first fetch never arms; after 4 s it does.
        int sentBefore = sent.Count;
        // This pull comes well inside 4 s of the timed poll just sent, so the floor counts from
        // any fetch, not only from a pulled one.
        Touch(true, 0);
        Drag(120);
        Check(!pull.Armed && !pull.Spinning, "pull on screen: a second pull within 4 s never arms");
        Touch(false, 120);
        await Wait(0.5);
        Check(sent.Count == sentBefore && !pull.Active,
              "pull on screen: a second pull within 4 s only bounces, nothing is fetched");
        // Five seconds clears the 4 s floor with a second to spare for frame timing.
        await Wait(5.0);
        int drawsBefore = bobRow.Draws;
        Touch(true, 0);
        Drag(120);
        Touch(false, 120);
        Check(sent.Count == sentBefore + 1, "pull on screen: after 4 s another pull fetches again");
        // An empty body with status 0 stands for a failed fetch; the rows must keep score 150 and
        // Bob's row must not have redrawn.
        await ReplyPoll(false);
        Check(pull.ErrorVisible(_ladderNow) && bobRow.Entry.Score == 150
              && bobRow.Draws == drawsBefore,
            "pull on screen: a failed fetch shows \"Couldn't refresh\" and changes no row");
        // Together with the next two waits this adds up to 3 s, past the 2 s line plus the ease
        // back.
        await Wait(1.5);                          // about half the 2 s line
        Check(pull.State == PullToRefresh.Phase.Holding && pull.ErrorVisible(_ladderNow),
              "pull on screen: the line stays about 2 s");
        await Wait(1.0);
        await Wait(0.5);
        Check(!pull.Active && Mathf.IsEqualApprox(screen.LiveScroll.Position.Y, baseY),
              "pull on screen: then the list eases back");
        // Clears the 4 s floor again before the Reduced Motion pull, which has to arm.
        await Wait(5.0);

        // Reduced Motion leaves the list where it is under the finger, puts the
        // spinner up and waits for the letting go.
        MotionSettings.ReducedMotion = true;
        sentBefore = sent.Count;
        Touch(true, 0);
        Drag(120);
        Check(pull.Offset == 0 && Mathf.IsEqualApprox(screen.LiveScroll.Position.Y, baseY)
              && spinner.Visible && pull.Armed,
            "pull on screen (Reduced Motion): the list stays put under the finger, the spinner shows");
        Touch(false, 120);
        Check(sent.Count == sentBefore + 1 && Mathf.IsEqualApprox(screen.LiveScroll.Position.Y, baseY + 60f),
            "pull on screen (Reduced Motion): one fetch, the gap opens at once");
        await ReplyPoll(true, 150);
        await Wait(0.6);
        Check(!pull.Active && Mathf.IsEqualApprox(screen.LiveScroll.Position.Y, baseY) && !spinner.Visible,
            "pull on screen (Reduced Motion): and closes at once");
        MotionSettings.ReducedMotion = false;

        // Last week has no pull, and switching week mid-pull ends the pull.
        screen.SelectWeek(true);                  // Last week
        // Waiting 5 s here keeps the floor out of the way, so the only thing stopping this pull is
        // the Last week tab.
        await Wait(5.0);
        sentBefore = sent.Count;
        Touch(true, 0);
        Drag(120);
        Touch(false, 120);
        Check(screen.ShowingLastWeek && !pull.Active && !spinner.Visible && sent.Count == sentBefore,
              "pull on screen: Last week has no pull, nothing moves and no request is sent");
        screen.SelectWeek(false);                 // back to This week
        await WaitFrames(2);
        Touch(true, 0);
        Drag(60);
        Check(pull.Active && spinner.Visible, "pull on screen: a pull is held for the week-switch check");
        // Switching week while the finger is still down must end the pull at once; the release
        // that follows then lands with no pull active.
        screen.SelectWeek(true);
        Check(!pull.Active && !spinner.Visible, "pull on screen: switching week mid-pull hides the spinner");
        Touch(false, 60);
        screen.SelectWeek(false);
        await WaitFrames(2);
        Touch(true, 0);
        Drag(90);
        // The header sits above the list's resting top, so with a 90 px pull it must still end
        // above baseY; if it moved with the list it would cross.
        Check(screen.ChipRect().End.Y < baseY && screen.CrestRect().End.Y <= baseY,
              "pull on screen: the header (stepper, Halving card, crest) stays put above the moving list");
        Touch(false, 90);
        await Wait(1.0);

        // The spinner's geometry makes no garbage per frame: 400 frames of it
        // spinning allocate nothing.
        var probe = new LeagueDrawProbe { Size = new Vector2(720, 200) };
        AddChild(probe);
        long allocated = -1;
        // The draw calls need a live canvas, so they run inside the probe's draw callback;
        // allocated stays -1 if the callback never ran, which fails the check.
        probe.Body = canvas =>
        {
            // One call before the measurement takes any first-draw setup out of the count.
            DrawPullSpinner(canvas, screen.PullSpinnerCenter(), PullToRefresh.SpinnerRadius, 1.0, 0);
            long start = GC.GetAllocatedBytesForCurrentThread();
            for (int frame = 0; frame < 400; frame++)
                DrawPullSpinner(canvas, screen.PullSpinnerCenter(), PullToRefresh.SpinnerRadius, 1.0, frame);
            allocated = GC.GetAllocatedBytesForCurrentThread() - start;
        };
        probe.QueueRedraw();
        await WaitFrames(3);
        Check(probe.Ran && allocated == 0, $"pull on screen: 400 frames of the spinner allocate nothing (allocated {allocated} bytes)");
        probe.QueueFree();
        screen.QueueFree();
        await WaitFrames(2);

        LeagueRow BobRow() => Row(screen, "Bob");
        async Task Wait(double seconds)
        {
            double elapsed = 0;
            while (elapsed < seconds)
            {
                // Real time passes in 50 ms steps and a frame is awaited each time, so springs and
                // timers driven by frame time move forward; elapsed counts nominal time, not
                // measured time.
                await Task.Delay(50);
                elapsed += 0.05;
                await WaitFrames(1);
            }
        }
        void Touch(bool pressed, float dy)
        {
            screen._Input(new InputEventScreenTouch { Pressed = pressed, Position = at + new Vector2(0, dy) });
        }
        void Drag(float dy)
        {
            screen._Input(new InputEventScreenDrag { Position = at + new Vector2(0, dy) });
            // The pull's offset updates on its tick rather than on input, so each drag ticks once
            // and the checks right after see the new offset.
            screen.TickPullForTest();
        }
        // Answers the last fetch handed to the sender.
        async Task ReplyPoll(bool ok, long score = 0)
        {
            Check(sent.Count > 0, "league poll: a fetch was handed to the sender");
            var done = sent[^1];
            // Failure replies carry status 0 and an empty body; success carries 200 and a fresh
            // ladder with Bob's score set to score.
            done(new NakamaResponse(ok ? 200 : 0, ok ? LadderJson("Me", PullRows(score)) : ""));
            await WaitFrames(2);
        }
    }

    /// <summary>
    /// A drag that does not start at the list's top is no pull: a drag down from the
    /// middle of a scrolled list, a drag that began as a scroll up and comes back
    /// down, and a drag that starts on the header all leave the list in place and
    /// fetch nothing.
    /// </summary>
    private async Task CheckPullNotAtTop()
    {
        _ladderNow = 100;
        var sent = new List<Action<NakamaResponse>>();
        var screen = new LeagueScreen
        {
            PollSender = done => { sent.Add(done); return true; },
        };
        AddChild(screen);
        await WaitFrames(2);
        // 30 rows: the list scrolls.
        var entries = Enumerable.Range(0, 30)
            .Select(i => ($"P{i:00}", 1000L - i * 10, i % 3 == 0))
            .ToArray();
        screen.InjectForTest(LiveLeague.Parse(LadderJson("P29", entries)), null);
        await WaitFrames(4);
        // Scrolling 300 px down puts the drag start in the middle of the list, where a downward
        // drag is the list's own scroll and not a pull.
        screen.LiveScroll.ScrollVertical = 300;
        await WaitFrames(2);
        float baseY = screen.LiveScroll.Position.Y;
        var viewport = screen.LiveScroll.GetGlobalRect();
        var at = viewport.Position + new Vector2(viewport.Size.X / 2f, 60);

        // The drag begins in the middle of a scrolled list and goes 150 px down:
        // the live strip does not move and no pull arms.
        screen._Input(new InputEventScreenTouch { Pressed = true, Position = at });
        screen._Input(new InputEventScreenDrag { Position = at + new Vector2(0, 150) });
        Check(!screen.Pull.Active && screen.LiveScroll.Position.Y == baseY,
            "pull when scrolled: a drag down from the middle of the list moves nothing but the list's own scroll");
        screen._Input(new InputEventScreenTouch { Pressed = false, Position = at + new Vector2(0, 150) });
        await WaitFrames(2);
        Check(sent.Count == 0 && !screen.Pull.Active, "pull when scrolled: and fetches nothing");

        // From the top, a drag that starts as a scroll up stays a scroll, even when
        // it comes back down.
        screen.LiveScroll.ScrollVertical = 0;
        await WaitFrames(2);
        screen._Input(new InputEventScreenTouch { Pressed = true, Position = at });
        screen._Input(new InputEventScreenDrag { Position = at + new Vector2(0, -80) });     // up
        // The scroll offset is set directly to stand in for the list having moved up, so the later
        // drag down starts away from the top.
        screen.LiveScroll.ScrollVertical = 80;                                              // and a little scroll
        await WaitFrames(2);
        screen._Input(new InputEventScreenDrag { Position = at + new Vector2(0, 200) });    // back down
        Check(!screen.Pull.Active && screen.LiveScroll.Position.Y == baseY,
            "pull when scrolled: a drag that started as a scroll up is a scroll all the way, even when it comes back down");
        screen._Input(new InputEventScreenTouch { Pressed = false, Position = at + new Vector2(0, 200) });
        await WaitFrames(2);
        Check(sent.Count == 0, "pull when scrolled: nothing fetched");

        // A pull that starts on the header is the same: not a pull.
        screen.LiveScroll.ScrollVertical = 0;
        await WaitFrames(2);
        // 40 px above the list's global top edge lands on the header; the header's coordinates are
        // taken from the viewport rect measured before any scroll.
        var header = new Vector2(viewport.Size.X / 2f, viewport.Position.Y - 40);        // above the list's top edge, on the header
        screen._Input(new InputEventScreenTouch { Pressed = true, Position = header });
        screen._Input(new InputEventScreenDrag { Position = header + new Vector2(0, 150) });
        Check(!screen.Pull.Active, "pull when scrolled: a drag that starts on the header is not a pull");
        screen._Input(new InputEventScreenTouch { Pressed = false, Position = header + new Vector2(0, 150) });

        screen.QueueFree();
        await WaitFrames(2);
    }

    /// <summary>
    /// The pull's other inputs: a mouse drag pulls, a finger's touch and its
    /// emulated mouse events fetch once, three wheel notches up at the top pull
    /// while one notch only bounces, and a trackpad swipe down at the top pulls.
    /// </summary>
    private async Task CheckPullOtherInputs()
    {
        _ladderNow = 100;
        var sent = new List<Action<NakamaResponse>>();
        var screen = new LeagueScreen
        {
            PollSender = done => { sent.Add(done); return true; },
        };
        AddChild(screen);
        await WaitFrames(2);
        screen.InjectForTest(LiveLeague.Parse(LadderJson("Me", PullRows(120))), null);
        await WaitFrames(4);
        var viewport = screen.LiveScroll.GetGlobalRect();
        var at = viewport.Position + new Vector2(viewport.Size.X / 2f, 60);

        // The mouse drags it: a press and a 130 px drag down from the top, and
        // letting go fetches.
        screen._Input(new InputEventMouseButton { ButtonIndex = MouseButton.Left,
            Pressed = true, Position = at });
        screen._Input(new InputEventMouseMotion { Position = at + new Vector2(0, 130), ButtonMask = MouseButtonMask.Left });
        Check(screen.Pull.Armed, "pull with the mouse: a drag down at the top pulls the list");
        screen._Input(new InputEventMouseButton { ButtonIndex = MouseButton.Left,
            Pressed = false, Position = at + new Vector2(0, 130) });
        Check(sent.Count == 1, "pull with the mouse: letting go fetches once");
        // Waiting lets the spring settle at the gap before the reply, matching the touch case.
        await Wait(0.6);                                                    // the spring has settled at the 60 px gap
        await ReplyPoll();                                                  // the poll's own answer refreshes the rows
        // The floor is 4 s from the fetch; 5 s leaves room so the next input method can arm.
        await Wait(5.0);                                                    // 4 s past the fetch, another pull is allowed
        // Device -1 marks the mouse events as emulated from touch, which the screen must fold into
        // the same drag.
        int showing = -1;

        // A finger's drag arrives as touch and as its emulated mouse events
        // (device -1); the drag is one.
        screen._Input(new InputEventScreenTouch { Pressed = true, Position = at });
        screen._Input(new InputEventMouseButton { ButtonIndex = MouseButton.Left,
            Pressed = true, Position = at, Device = showing });
        screen._Input(new InputEventScreenDrag { Position = at + new Vector2(0, 130) });
        screen._Input(new InputEventMouseMotion { Position = at + new Vector2(0, 130),
            ButtonMask = MouseButtonMask.Left, Device = showing });
        screen._Input(new InputEventScreenTouch { Pressed = false, Position = at + new Vector2(0, 130) });
        screen._Input(new InputEventMouseButton { ButtonIndex = MouseButton.Left,
            Pressed = false, Position = at + new Vector2(0, 130), Device = showing });
        // The message subtracts the one earlier fetch, so it reports how many this finger drag
        // sent.
        Check(sent.Count == 2, $"pull with a finger: the touch and its emulated mouse events fetch once, not twice (fetches {sent.Count - 1})");
        await Wait(0.6);
        await ReplyPoll();
        await Wait(5.0);

        // Three wheel notches up at the top arm the pull.
        for (int notch = 0; notch < 3; notch++)
        {
            screen._Input(new InputEventMouseButton { ButtonIndex = MouseButton.WheelUp,
                Pressed = true, Position = at, Factor = 1f });
        }
        Check(screen.Pull.Armed && sent.Count == 2, "pull with the wheel: three notches up while already at the top arm it");
        // The wheel pull has no release event; it lets go when no notch has come for a short
        // while, which this wait covers.
        await Wait(0.3);                                                    // the notches stop
        Check(sent.Count == 3, "pull with the wheel: it lets go when the notches stop, and fetches once");
        await Wait(0.6);
        await ReplyPoll();
        await Wait(5.0);

        // One notch reads as a normal little scroll: the bounce comes back on
        // its own with no fetch.
        screen._Input(new InputEventMouseButton { ButtonIndex = MouseButton.WheelDown,
            Pressed = true, Position = at, Factor = 1f });
        screen._Input(new InputEventMouseButton { ButtonIndex = MouseButton.WheelUp,
            Pressed = true, Position = at, Factor = 1f });
        await Wait(0.3);
        await Wait(0.5);
        Check(sent.Count == 3 && !screen.Pull.Active, "pull with the wheel: one notch is a small bounce, no fetch");

        // The trackpad's scroll gesture pulls the same way as the drag.
        screen._Input(new InputEventPanGesture { Position = at, Delta = new Vector2(0, -7) });
        Check(screen.Pull.Armed, "pull with a trackpad: a swipe down at the top pulls");
        await Wait(0.3);                                     // the swipe stops
        Check(sent.Count == 4, "pull with a trackpad: and fetches once when the swipe stops");
        await Wait(0.6);
        await ReplyPoll();
        screen.QueueFree();
        await WaitFrames(2);

        async Task Wait(double seconds)
        {
            double elapsed = 0;
            while (elapsed < seconds)
            {
                await Task.Delay(50);
                elapsed += 0.05;
                await WaitFrames(1);
            }
        }

        // Answers the last fetch handed to the sender.
        async Task ReplyPoll()
        {
            Check(sent.Count > 0, "league poll: a fetch was handed to the sender");
            var done = sent[^1];
            done(new NakamaResponse(200, LadderJson("Me", PullRows(120))));
            await WaitFrames(2);
        }
    }

    /// <summary>
    /// A desktop window that loses focus is still on screen and keeps polling the
    /// league; on a phone, the app leaving the front stops the poll.
    /// </summary>
    private async Task CheckUnfocusedWindowPolls()
    {
        _ladderNow = 100;
        var sent = new List<Action<NakamaResponse>>();
        var screen = new LeagueScreen
        {
            PollSender = done => { sent.Add(done); return true; },
        };
        AddChild(screen);
        await WaitFrames(2);
        screen.InjectForTest(LiveLeague.Parse(LadderJson("Me", PullRows(120))), null);
        await WaitFrames(3);
        // The window loses focus while the screen is still up.
        screen.Notification((int)NotificationApplicationFocusOut);
        bool desktop = !OS.HasFeature("mobile");
        if (desktop)
        {
            Check(screen.PollAllowed, "league poll: a desktop window that lost focus to another window is still on screen and keeps polling");
            // 13 s is past the 12 s period, so one timed poll must be sent even with the window
            // unfocused.
            screen.TickPollForTest(13);
            Check(sent.Count == 1, "league poll: and its timed poll goes out");
        }
        else
        {
            Check(!screen.PollAllowed, "league poll: a phone app that left the front stops polling");
        }
        screen.QueueFree();
        await WaitFrames(2);
    }

    /// <summary>
    /// Medals: the twinkle and glint calibration, then the ribbons animating on
    /// the league screen, with no engine error along the way.
    /// </summary>
    private async Task CheckLeagueMedalTwinkle()
    {
        bool reducedBefore = MotionSettings.ReducedMotion;
        var catcher = new EngineErrorCatcher();
        // The logger collects engine errors raised during both checks; the finally removes it and
        // restores Reduced Motion, so a failing check leaves neither behind.
        OS.AddLogger(catcher);
        try
        {
            CheckTwinkleMath();
            await CheckRibbonsAnimateOnTheLeagueScreen();
            Check(catcher.Count == 0, $"league medals: no engine errors ({catcher.Count}: {catcher.First})");
        }
        finally
        {
            OS.RemoveLogger(catcher);
            MotionSettings.ReducedMotion = reducedBefore;
        }
    }

    /// <summary>
    /// Counts rising edges, moments where strength goes from zero to above zero, sampled every 10
    /// ms; a burst shorter than one sample can be missed.
    /// </summary>
    private static int CountBursts(Func<double, float> strength, double span)
    {
        int count = 0;
        bool lit = false;
        for (double t = 0; t < span; t += 0.01)
        {
            bool on = strength(t) > 0;
            if (on && !lit) count++;
            lit = on;
        }
        return count;
    }

    /// <summary>
    /// Returns the time of the first lit sample in the first 10 s, or -1 if there is none; -1 would
    /// then fail the phase check only if it happened to fall close to another rank's value.
    /// </summary>
    private static double FirstBurst(Func<double, float> strength)
    {
        for (double t = 0; t < 10; t += 0.01)
        {
            if (strength(t) > 0) return t;
        }
        return -1;
    }

    /// <summary>
    /// The ribbons' star math: zero for most of the sixty seconds with short
    /// bursts to a full peak, the upper half of the disc, four to six seconds
    /// apart per medal, the seed's own phase, the glint's sweeping pass, and
    /// nothing at all under Reduced Motion.
    /// </summary>
    private void CheckTwinkleMath()
    {
        MotionSettings.ReducedMotion = false;
        // Each medal rank gets its own seed, and the seed sets that rank's phase, so the three
        // first bursts are compared below.
        var seeds = new[] { RowMotionLayer.RibbonSeed(1), RowMotionLayer.RibbonSeed(2), RowMotionLayer.RibbonSeed(3) };
        var firstBursts = new double[3];
        for (int rank = 0; rank < 3; rank++)
        {
            int seed = seeds[rank];

            // At its peak a full flash: alpha above zero at some moments and
            // zero at most of them, the star on the upper half of its disc.
            float peak = 0;
            int lit = 0, dark = 0;
            bool upperHalf = true;
            for (double t = 0; t < 60; t += 0.01)
            {
                float scale = AmbientMotion.Twinkle(t, seed, out float phase);
                peak = Math.Max(peak, scale);
                // The star sits on the upper half exactly when the sine of its angle is negative,
                // which matches y growing downward on screen.
                if (scale > 0) { lit++; upperHalf &= MathF.Sin(phase) < 0; }
                else dark++;
            }
            // dark > lit means the star is off for most samples: the bursts are short, not a
            // steady glow.
            Check(peak > 0.95f && peak <= 1 && lit > 0 && dark > lit * 1,
                $"league medals: rank {rank + 1}'s twinkle alpha is above 0 at some moments and 0 at others, peaking at 1 ({lit} lit / {dark} dark samples)");
            Check(upperHalf, $"league medals: rank {rank + 1}'s star sits on the upper half of the disc");
            int flashes = CountBursts(t => AmbientMotion.Twinkle(t, seed, out _), 60);
            // 60 s at one burst every 4 to 6 s is 10 to 15; the range allows one either way for
            // where the window starts and ends.
            Check(flashes is >= 9 and <= 16, $"league medals: rank {rank + 1} twinkles about every 4-6 s ({flashes} times in 60 s)");
            int glints = CountBursts(t => AmbientMotion.Glint(t, seed, out _), 60);
            // 60 s at one glint every 3 to 5 s is 12 to 20, again with one either way.
            Check(glints is >= 11 and <= 21, $"league medals: rank {rank + 1}'s glint sweeps about every 3-5 s ({glints} times in 60 s)");
            firstBursts[rank] = FirstBurst(t => AmbientMotion.Twinkle(t, seed, out _));
        }
        // A gap over 0.2 s between every pair of first flashes means no two ranks twinkle in step.
        Check(Math.Abs(firstBursts[0] - firstBursts[1]) > 0.2 && Math.Abs(firstBursts[1] - firstBursts[2]) > 0.2 && Math.Abs(firstBursts[0] - firstBursts[2]) > 0.2,
            $"league medals: each rank twinkles on its own phase (first flashes at {firstBursts[0]:0.00} / {firstBursts[1]:0.00} / {firstBursts[2]:0.00} s)");

        // The star's tint follows the medal: warm for gold and bronze and its own
        // for silver.
        Check(LeagueArt.TwinkleColor(1) != LeagueArt.TwinkleColor(2) && LeagueArt.TwinkleColor(2) != LeagueArt.TwinkleColor(3)
            && LeagueArt.TwinkleColor(1).R > LeagueArt.TwinkleColor(1).B && LeagueArt.TwinkleColor(3).R > LeagueArt.TwinkleColor(3).B,
            "league medals: the star is low alpha and tinted per rank (gold and bronze warm, silver its own)");

        MotionSettings.ReducedMotion = true;
        bool quiet = true;
        foreach (int seed in seeds)
        {
            // A 13 ms step keeps the samples from lining up with 10 ms grids or whole seconds, so
            // short bursts are less likely to fall between them.
            for (double t = 0; t < 30; t += 0.013)
            {
                quiet &= AmbientMotion.Twinkle(t, seed, out _) == 0 && AmbientMotion.Glint(t, seed, out _) == 0;
            }
        }
        Check(quiet, "league medals: under ReducedMotion there is no twinkle and no glint at any time");
        MotionSettings.ReducedMotion = false;
    }
}

public partial class AutoFlowTest
{
}
