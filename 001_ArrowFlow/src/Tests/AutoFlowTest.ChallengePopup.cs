/*
 * Drives the challenge pop-up end to end by feeding fake inbox rows through
 * InboxClient.ApplyForTest and reading ChallengePopup.Current after each step. Hooks stand in for
 * the lobby's join path and for the board-in-play check, so each outcome can be read without a
 * real lobby or level. The steps depend on their order: ids that already popped are fed again
 * later to prove they never pop twice. The finally block resets the hooks and static state the
 * test touched, so later tests start clean.
 */
using System;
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
    /// A challenge from the inbox pops up over Home and the Shop, counts down
    /// from 10 without allocating, joins through the normal path or closes
    /// quietly, never shows twice, and holds back while a level or an Arena
    /// duel is in play or the app is hidden.
    /// </summary>
    async Task CheckChallengePopup()
    {
        // Expiry far enough ahead that no row lapses while the test runs.
        const long NeverExpires = 99999999999999;

        // Static state left by earlier tests is cleared first; ArenaMatch.Cancel makes sure the
        // setup check that no board is in play holds.
        InboxClient.ResetForTest();
        ChallengePopup.ResetForTest();
        ArenaMatch.Cancel();
        InboxMessage? joined = null;
        // Records the joined message instead of opening the lobby, so the Join check can compare
        // its code.
        ArenaLobbyScreen.JoinChallengeForTest = message => joined = message;
        HomeScreen home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
        ShopPanel shop = null;
        AddChild(home);
        // Three frames let the Home scene settle in the tree before the inbox is fed.
        for (int frame = 0; frame < 3; frame++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        try
        {
            bool busy = false;
            // Parts are dropped when zero, so a minimum of 0 arrows gives just "Best of 5".
            Check(ChallengePopup.DetailFor(3, 10) == "Best of 3 · at least 10 arrows" && ChallengePopup.DetailFor(5, 0) == "Best of 5",
                "challenge popup: \"Best of 3 · at least 10 arrows\", parts the server did not send left out");
            // Partial seconds round up: 9.2 shows "10" and 0.3 shows "1", so the ring never shows
            // 0 while time is left.
            Check(ChallengeRing.DigitText(10.0) == "10" && ChallengeRing.DigitText(9.2) == "10" && ChallengeRing.DigitText(0.3) == "1",
                "challenge popup: the ring counts whole seconds from 10");
            Check(!InboxClient.BoardInPlay(), "challenge popup: (setup) no board in play");

            InboxClient.ApplyForTest(PopInbox([PopRow("p1", "Sam", "1111", 10, NeverExpires)]));
            ChallengePopup popup = ChallengePopup.Current;
            Check(popup != null && popup.TitleText == "Sam challenges you" && popup.DetailText == "Best of 3 · at least 10 arrows" && popup.GetParent() is CanvasLayer,
                $"challenge popup: pops on Home ({popup?.TitleText} / {popup?.DetailText})");
            // One frame so the ring draws at least once before it is measured.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            if (popup != null)
            {
                ChallengeRing ring = popup.RingForTest;
                // Draw measuring stays on across the two frames after a half-second tick; the draw
                // count must rise while the recorded draw allocation stays 0.
                ring.MeasureDrawForTest = true;
                int draws = ring.Draws;
                popup.TickForTest(0.5);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                ring.MeasureDrawForTest = false;
                Check(ring.Draws > draws && ring.DrawAllocatedForTest == 0,
                    $"challenge popup: the ring redraws with 0 bytes ({ring.DrawAllocatedForTest})");

                // Counts managed bytes on this thread over 120 ticks of 16 ms (about 1.9 s); the
                // total must be exactly zero.
                long before = GC.GetAllocatedBytesForCurrentThread();
                for (int i = 0; i < 120; i++)
                    popup.TickForTest(0.016);
                long allocated = GC.GetAllocatedBytesForCurrentThread() - before;
                Check(allocated == 0, $"challenge popup: 0 bytes per frame while it counts down ({allocated})");

                // The setting is saved and put back so the change does not leak into other tests.
                bool reducedMotion = MotionSettings.ReducedMotion;
                MotionSettings.ReducedMotion = true;
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                // About 10 − 0.5 − 1.92 = 7.58 s remain, and a 16 ms tick leaves 7.564 s, still
                // showing "8", so with reduced motion no redraw may happen.
                draws = ring.Draws;
                popup.TickForTest(0.016);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Check(ring.Draws == draws, "challenge popup: ReducedMotion redraws only when the number changes (no sweep)");
                MotionSettings.ReducedMotion = reducedMotion;

                popup.PressJoinForTest();
                Check(joined?.Code == "1111" && popup.IsClosed && ChallengePopup.Current == null,
                    "challenge popup: Join takes the normal join path and closes");
            }

            // p1 has already popped, so feeding it again must leave Current null.
            InboxClient.ApplyForTest(PopInbox([PopRow("p1", "Sam", "1111", 10, NeverExpires)]));
            Check(ChallengePopup.Current == null, "challenge popup: never shown twice for one challenge");

            // Home goes away and a Shop takes its place, to prove the pop-up also appears over the
            // Shop.
            home.QueueFree();
            shop = new ShopPanel();
            AddChild(shop);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // Only p2 is new here; p1 was shown before and is skipped.
            InboxClient.ApplyForTest(PopInbox([
                PopRow("p2", "Ada", "2222", 20, NeverExpires),
                PopRow("p1", "Sam", "1111", 10, NeverExpires)]));
            Check(ChallengePopup.Current?.Challenge.Id == "p2", "challenge popup: pops on the Shop");
            ChallengePopup.Current?.PressCloseForTest();
            Check(ChallengePopup.Current == null && InboxClient.Messages.Any(m => m.Id == "p2") && InboxClient.PendingChallenge?.Id == "p2",
                "challenge popup: ✕ closes it quietly, the challenge stays in the Inbox");

            // p2 was already shown; of the new rows, p4, the first listed, is the one expected to
            // pop.
            InboxClient.ApplyForTest(PopInbox([
                PopRow("p4", "Bo", "4444", 40, NeverExpires),
                PopRow("p3", "Cy", "3333", 30, NeverExpires),
                PopRow("p2", "Ada", "2222", 20, NeverExpires)]));
            Check(ChallengePopup.Current?.Challenge.Id == "p4", "challenge popup: several at once, the newest pops");
            // 10.1 s is past the 10 s countdown, so the pop-up closes by itself.
            ChallengePopup.Current?.TickForTest(10.1);
            Check(ChallengePopup.Current == null && InboxClient.Messages.Any(m => m.Id == "p4"),
                "challenge popup: after 10 s it goes quiet, still in the Inbox");
            // The second argument marks the app as visible; this tick must not pop p3, which was
            // skipped in the same batch.
            InboxClient.TickWatch(0.016, true);
            Check(ChallengePopup.Current == null, "challenge popup: the others stay in the Inbox, no second pop-up");

            busy = true;
            // Ties the board-in-play check to the local busy flag, so the test can start and end a
            // "level" at will.
            InboxClient.BoardInPlayForTest = () => busy;
            InboxClient.ApplyForTest(PopInbox([
                PopRow("p5", "Dee", "5555", 50, NeverExpires),
                PopRow("p4", "Bo", "4444", 40, NeverExpires)]));
            InboxClient.TickWatch(0.016, true);
            Check(ChallengePopup.Current == null && InboxClient.WaitingPopForTest?.Id == "p5",
                "challenge popup: never during a level; it waits");
            busy = false;
            InboxClient.TickWatch(0.016, false);
            Check(ChallengePopup.Current == null, "challenge popup: nothing pops while the app is hidden");
            InboxClient.TickWatch(0.016, true);
            Check(ChallengePopup.Current?.Challenge.Id == "p5", "challenge popup: pops on the finish screen once the board ends");
            ChallengePopup.Current?.PressCloseForTest();

            // p6 arrives while busy and is gone from the next inbox, so its waiting pop must be
            // dropped.
            busy = true;
            InboxClient.ApplyForTest(PopInbox([
                PopRow("p6", "Eve", "6666", 60, NeverExpires),
                PopRow("p5", "Dee", "5555", 50, NeverExpires)]));
            InboxClient.ApplyForTest(PopInbox([PopRow("p5", "Dee", "5555", 50, NeverExpires)]));
            busy = false;
            InboxClient.TickWatch(0.016, true);
            Check(ChallengePopup.Current == null && InboxClient.WaitingPopForTest == null,
                "challenge popup: a duel that closed during the level never pops");
            // The hook is removed so the real check, which includes Arena duels, decides.
            InboxClient.BoardInPlayForTest = null;

            // Starts a duel and applies the parsed server state; the next check expects it to
            // count as a board in play.
            ArenaMatch.Begin("d-pop", "0042", 3, false, null).ApplyServerState(ArenaDuels.ParseDuel(GhostActiveJson));
            Check(InboxClient.BoardInPlay(), "challenge popup: an Arena duel in progress counts as a board in play");
            InboxClient.ApplyForTest(PopInbox([PopRow("p7", "Fay", "7777", 70, NeverExpires)]));
            Check(ChallengePopup.Current == null, "challenge popup: not during an Arena round");
            // Ending the duel frees the next tick to release the held p7.
            ArenaMatch.Cancel();
            InboxClient.TickWatch(0.016, true);
            Check(ChallengePopup.Current?.Challenge.Id == "p7", "challenge popup: pops once the duel is over");
        }
        finally
        {
            InboxClient.BoardInPlayForTest = null;
            ArenaLobbyScreen.JoinChallengeForTest = null;
            ChallengePopup.ResetForTest();
            InboxClient.ResetForTest();
            ArenaMatch.Cancel();
            // Home may already have been freed after the Home checks, so it is checked before
            // QueueFree.
            if (IsInstanceValid(home))
                home.QueueFree();
            shop?.QueueFree();
            DailyQuiverModal.ResetAutoShownForTest();
            // One frame lets the queued frees finish before the next test runs.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }
}
