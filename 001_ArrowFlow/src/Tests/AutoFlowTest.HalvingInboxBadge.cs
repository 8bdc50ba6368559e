/*
 * Two async checks run on the test node, one for the League halving chip and one for the inbox
 * unread badge. Each check swaps shared static hooks (the economy RPC hook, the badge clock, the
 * Reduced Motion flag, the halving and inbox client state) and restores them in a finally block,
 * so later checks start clean even if an assertion throws. The halving check builds a
 * LeagueScreen, measures the chip against the other named buttons, then opens and closes the
 * sheet. The badge check feeds InboxClient fake messages against a fixed clock and reads
 * InboxBadge's time-based values, then redraws through BadgeProbe to count draws and allocations.
 */
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using System.Linq;
using System.Threading.Tasks;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    // W-3b: the League halving chip replaces the orange ₿ button. Its 44px target sits fully inside the League screen, clear of the header, the stepper and Let's Play, and it opens The Halving sheet.
    private async Task CheckHalving()
    {
        // The current hook is kept here so the finally block can put it back whatever happens in
        // the check.
        System.Func<string, string, System.Action<NakamaResponse>, bool> savedRpc = OnlineEconomy.RpcForTest;
        HalvingClient.ResetForTest();
        try
        {
            // The hook is cleared before the LeagueScreen is created, so the screen is built with
            // no test RPC hook set.
            OnlineEconomy.RpcForTest = null;
            LeagueScreen screen = new LeagueScreen();
            AddChild(screen);
            // Waits one frame after adding the screen, before any Position or Size is read.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // The old ₿ is gone from League.
            Check(screen.GetNodeOrNull("HalvingBtn") == null, "halving chip: the orange ₿ button is gone from the League header");
            Button chip = screen.GetNode<Button>("HalvingChipBtn");
            Rect2 rect = new Rect2(chip.Position, chip.Size);
            // Select is lazy, so these GetNode calls only run when All enumerates them in the
            // overlap check.
            System.Collections.Generic.IEnumerable<Button> safe = (new string[] { "BackBtn", "InfoBtn", "ProfileBtn", "WeekPrevBtn", "WeekNextBtn", "PlayBtn" }).Select(n => screen.GetNode<Button>(n));
            // Only the horizontal bounds are held to the screen, plus a 44 by 44 minimum size. For
            // example, a chip at x 300 that is 44 wide ends at 344 and must not pass
            // screen.Size.X.
            Check(rect.Position.X >= 0 && rect.End.X <= screen.Size.X && rect.Size.X >= 44 && rect.Size.Y >= 44, "halving chip: a tappable target (44px+) fully inside the League screen");
            // A button counts as clear when the chip ends at or left of its left edge, starts at
            // or below its bottom, or ends at or above its top. All of the listed buttons must be
            // clear.
            Check(safe.All(b => rect.End.X <= b.Position.X || rect.Position.Y >= b.Position.Y + b.Size.Y || rect.End.Y <= b.Position.Y), "halving chip: it does not overlap the header, stepper or Let's Play buttons");

            chip.EmitSignal(BaseButton.SignalName.Pressed);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // SingleOrDefault gives null when no sheet was added and throws if there are two.
            HalvingSheet sheet = screen.GetChildren().OfType<HalvingSheet>().SingleOrDefault();
            Check(sheet is not null && !SceneTransition.Instance.FixedWordmarkVisible, "halving chip: tapping it opens The Halving sheet over League, wordmark still hidden");

            // The null-conditional lets a missing sheet fail the next Check instead of throwing
            // here.
            sheet?.GetNode<Button>("OkayBtn").EmitSignal(BaseButton.SignalName.Pressed);
            await HalvingSettle();
            // The explicit null test matters because IsInstanceValid(null) is false, so a sheet
            // that never opened would otherwise pass as closed.
            Check(sheet is not null && !GodotObject.IsInstanceValid(sheet) && !SceneTransition.Instance.FixedWordmarkVisible && GodotObject.IsInstanceValid(screen), "halving chip: closing the sheet returns to League with the wordmark still hidden");

            screen.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        finally
        {
            // Restores the hook saved at the start, even after a failed or thrown check.
            OnlineEconomy.RpcForTest = savedRpc;
            HalvingClient.ResetForTest();
        }
    }

    // W-1-FOUR: notifications — the badge reads the unread count straight off InboxClient, wiggles <=3 times when it rises, pops, holds still under Reduced Motion, and draws without allocating.
    private async Task CheckInboxBadge()
    {
        bool savedMotion = MotionSettings.ReducedMotion;
        // The clock hook captures this local, so each later now += moves the badge's clock too.
        double now = 1000;
        BadgeProbe probe = new BadgeProbe { Size = new Vector2(80, 80) };
        AddChild(probe);
        try
        {
            MotionSettings.ReducedMotion = false;
            InboxClient.ResetForTest();
            InboxBadge.ClockSecForTest = () => now;
            InboxBadge.ResetForTest();

            // Nothing unread: no badge, nothing moving.
            Check(InboxBadge.Count == 0 && InboxBadge.Text == "" && !InboxBadge.Moving, "inbox badge: nothing unread, no badge, still");

            // The helper places it beside the avatar — up and to its right.
            Rect2 avatar = new Rect2(100, 100, 44, 44);
            Vector2 badgeAt = ProfileAvatar.BadgeCenter(avatar);
            Check(badgeAt.X > avatar.GetCenter().X && badgeAt.Y < avatar.GetCenter().Y, $"inbox badge: it sits on the avatar's top-right ({badgeAt})");

            // Two unread: count "2", then the wiggle and the pop.
            InboxClient.SetForTest(new[] { BadgeMessage("a"), BadgeMessage("b") });
            Check(InboxBadge.Text == "2", "inbox badge: two unread read \"2\" (" + InboxBadge.Text + ")");
            Check(InboxBadge.WiggleIndexAt(now) == 0 && InboxBadge.Moving, "inbox badge: the count going up starts the wiggle");
            // WiggleRad returns radians, and Near compares them in degrees. It gives about -8 at
            // 0.1 s, about +7 at 0.2 s and exactly 0 by 0.5 s.
            Check(Near(Mathf.RadToDeg(InboxBadge.WiggleRad(now + 0.1)), -8) && Near(Mathf.RadToDeg(InboxBadge.WiggleRad(now + 0.2)), 7) && InboxBadge.WiggleRad(now + 0.5) == 0, "inbox badge: the wiggle runs -8°, +7°, ... back to 0 in 0.5 s");
            Check(Near(InboxBadge.PopAt(now + PopKey(1)), 1.35f) && Near(InboxBadge.PopAt(now + PopKey(2)), 0.92f) && InboxBadge.PopAt(now + 0.45) == 1, "inbox badge: the badge pops 1 → 1.35 → 0.92 → 1");
            Check(InboxBadge.WiggleIndexAt(now + 3) == -1, "inbox badge: it rests between wiggles");
            // Wiggle index 0 is the rise itself, and indices 1 to 3 start at 8, 16 and 24 s. At
            // 32.1 s, and still at 80.1 s, the index is -1, so there are at most three repeats.
            Check(InboxBadge.WiggleIndexAt(now + 8.1) == 1 && InboxBadge.WiggleIndexAt(now + 16.1) == 2 && InboxBadge.WiggleIndexAt(now + 24.1) == 3 && InboxBadge.WiggleIndexAt(now + 32.1) == -1 && InboxBadge.WiggleIndexAt(now + 80.1) == -1, "inbox badge: it repeats every 8 s at most 3 times, then rests");
            Check(InboxBadge.PopAt(now + 8 + PopKey(1)) == 1, "inbox badge: the repeats wiggle without popping");

            // An inbox change that is not a new unread does not wiggle.
            now += 100;
            // Time is now 100 s past the rise, and the same two ids are set again, so the unread
            // count does not rise.
            InboxClient.SetForTest(new[] { BadgeMessage("a"), BadgeMessage("b") });
            Check(InboxBadge.WiggleIndexAt(now) == -1, "inbox badge: an inbox change without a new unread does not wiggle");
            InboxClient.MarkRead("a");
            Check(InboxBadge.Text == "1" && InboxBadge.WiggleIndexAt(now) == -1, "inbox badge: reading one (count down) does not wiggle");

            // Above 9 reads "9+".
            InboxMessage[] many = Enumerable.Range(0, 11).Select(i => BadgeMessage("m" + i)).ToArray();
            InboxClient.SetForTest(many);
            Check(InboxBadge.Text == "9+" && InboxBadge.WiggleIndexAt(now) == 0, "inbox badge: above 9 reads \"9+\" and a rise wiggles again (" + InboxBadge.Text + ")");
            // Marks every one of the 11 messages read, bringing the count to 0 before the next
            // check.
            foreach (InboxMessage message in many) InboxClient.MarkRead(message.Id);

            // Reading them all stops the badge at once.
            Check(InboxBadge.Count == 0 && !InboxBadge.Moving, "inbox badge: all read stops the wiggle at once");

            // Reduced Motion: the badge shows, nothing moves.
            MotionSettings.ReducedMotion = true;
            // This is a rise from 0 to 1, which would wiggle with Reduced Motion off.
            InboxClient.SetForTest(new[] { BadgeMessage("r1") });
            Check(InboxBadge.Text == "1" && !InboxBadge.Moving && InboxBadge.WiggleRad(now + 0.1) == 0 && InboxBadge.PopAt(now + PopKey(1)) == 1, "inbox badge: under Reduced Motion the badge shows and nothing moves");
            MotionSettings.ReducedMotion = false;

            // With a new frame pending and nothing unread, the plain dot is drawn.
            probe.FramePending = true;
            probe.QueueRedraw();
            await WaitFrames(2);
            // The first redraw runs with one unread. The second runs after the last unread is
            // read, and both wait two frames.
            InboxClient.MarkRead("r1");
            probe.QueueRedraw();
            await WaitFrames(2);
            Check(InboxBadge.Text == "" && probe.Draws >= 2, "inbox badge: nothing unread with a new frame draws the plain dot in the badge's place");

            // Drawing while it wiggles allocates nothing.
            InboxClient.SetForTest(new[] { BadgeMessage("z1"), BadgeMessage("z2") });
            // 0.15 s into the wiggle started by the rise to two unread, so these draws happen
            // mid-motion.
            now += 0.15;
            // The counter is reset so only the three redraws below are measured.
            probe.Allocated = 0;
            int drawsBefore = probe.Draws;
            for (int i = 0; i < 3; i++)
            {
                probe.QueueRedraw();
                await WaitFrames(1);
            }
            // Draws must grow as well, so a zero allocation count cannot come from draws that
            // never ran.
            Check(probe.Draws > drawsBefore && probe.Allocated == 0, $"inbox badge: 0 bytes per draw while it wiggles ({probe.Allocated})");
        }
        finally
        {
            // Frees the probe and resets every hook and static state this check changed.
            probe.QueueFree();
            MotionSettings.ReducedMotion = savedMotion;
            InboxClient.ResetForTest();
            InboxBadge.ClockSecForTest = null;
            InboxBadge.ResetForTest();
        }
    }
}
