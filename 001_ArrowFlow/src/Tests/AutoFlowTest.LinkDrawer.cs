using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Headless checks for the link drawer and for the carousel's chevrons and dots.
///
/// The link drawer must open, go, and stay closed the way the bottom drawer everywhere else does:
/// slide up from the bottom and land at rest in time, close on a swipe down, a tap on the dimmed area
/// and Escape, keep the code field and Continue above the keyboard seam, not allocate frame after
/// frame, stay open while a switch is in flight, and with ReducedMotion open and close at once.
///
/// The carousel checks put numbers on the chevrons and dots of the looks drawer's two strips: a right
/// chevron moves the strip one pill to the right, a left one moves it back, a tap on a chevron is not a
/// tap on a pill, the chevrons hide and the dots follow where the strip stops, and drawing chevrons and
/// dots allocates nothing.
/// </summary>
public partial class AutoFlowTest : Node
{
    private async Task CheckLinkDrawer()
    {
        var host = new Control { Name = "LinkDrawerHost", Size = new Vector2(720, 1280) };
        AddChild(host);
        InfoToast.ResetForTest();
        bool onlineWasOn = UserSettings.Instance.OnlineEnabled;
        bool reducedMotionWasOn = MotionSettings.ReducedMotion;
        // Online mode, motion and the clock are shared statics; each is saved here and put back in
        // finally so later checks see them as they were.
        var nowWas = LinkDeviceSheet.NowMs;
        // The link drawer runs with the online service on and with motion, so the slide can be timed.
        UserSettings.Instance.SetOnlineEnabled(true);
        MotionSettings.ReducedMotion = false;
        try
        {
            using var links = new LinkScript { Devices = 1 };

            // 1. The drawer opens in place, the old centered card is gone.
            Check(System.Type.GetType("ArrowFlow.UI.LinkDeviceModal") == null, "link drawer: the old centered card is gone (one way to show it)");
            LinkDeviceSheet.Open(host, LinkMode.Choose);
            var opened = host.GetChildren().OfType<LinkDeviceSheet>().Single();
            Check(opened != null && opened.Size.Y == 1280 && opened.IsAnimating, "link drawer: Save Your Progress opens a BottomDrawer that slides up from the bottom");
            opened._Process(0.016f);
            // Offset above zero after a single frame shows the sheet began off screen and moves up
            // rather than appearing in place.
            bool moving = opened.IsAnimating && opened.Offset > 0;
            int frames = 1;
            while (frames < 60 && opened.IsAnimating) { opened._Process(0.016f); frames++; }
            // Frames are counted from the first one, so a slide that lands on frame 15 reads 15 ×
            // 16 = 240 ms, which the check below still allows through its one-frame margin.
            float elapsed = frames * 0.016f;
            Check(moving && opened.Offset == 0 && !opened.IsAnimating && opened.SheetRect.End.Y == 1280 && elapsed <= 0.24f + 0.016f
                    && Mathf.IsEqualApprox(opened.SlideDuration, InfoDrawerMaxOpenSec),
                $"link drawer: it slides up off screen and lands at rest within the shared 240 ms ({elapsed * 1000:0} ms)");

            // The wait lets the drawer's own frames run past the slide before the sheet's top edge
            // is read for the swipe.
            await ToSignal(GetTree().CreateTimer(0.3, processAlways: true), SceneTreeTimer.SignalName.Timeout);

            // 2. A swipe down follows the drag and closes it at rest, the way every drawer does it.
            float top = opened.SheetRect.Position.Y;
            opened.PointerDown(new Vector2(360, top + 20));
            opened.PointerMove(new Vector2(360, top + 60));
            // The second move goes a quarter of the sheet's height plus 30 px past the press, so
            // the drag passes any quarter-height close threshold rather than landing on it.
            opened.PointerMove(new Vector2(360, top + 20 + opened.SheetRect.Size.Y * 0.25f + 30));
            opened.PointerUp();
            CloseDrawer(opened);
            Check(opened.IsQueuedForDeletion(), "link drawer: a swipe down closes it");
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // 3. A tap on the dimmed area above the sheet closes it, like any other drawer.
            LinkDeviceSheet.Open(host, LinkMode.Choose);
            var second = host.GetChildren().OfType<LinkDeviceSheet>().Single(m => !m.IsQueuedForDeletion());
            SettleDrawer(second);
            second._GuiInput(new InputEventMouseButton { Pressed = true, ButtonIndex = MouseButton.Left, Position = new Vector2(360, 60) });
            CloseDrawer(second);
            Check(second.IsQueuedForDeletion(), "link drawer: a tap on the dimmed area closes it");
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // 4. Escape (Android back) closes it, the same key a native control answers to.
            LinkDeviceSheet.Open(host, LinkMode.Choose);
            var third = host.GetChildren().OfType<LinkDeviceSheet>().Single(m => !m.IsQueuedForDeletion());
            SettleDrawer(third);
            await ToSignal(GetTree().CreateTimer(0.3, processAlways: true), SceneTreeTimer.SignalName.Timeout);
            third._UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = Key.Escape });
            CloseDrawer(third);
            Check(third.IsQueuedForDeletion(), "link drawer: back (Escape) closes it");
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // 5. The code field and Continue sit above the seam the keyboard takes, and the Enter step
            //    does not allocate, frame after frame.
            var entry = new LinkDeviceSheet { Kind = LinkMode.EnterCode };
            host.AddChild(entry);
            SettleDrawer(entry);
            // The keyboard is taken to cover the bottom 580 px of the sheet; on a 1280 px sheet
            // ending at 1280 the seam is at y = 700.
            float seam = entry.SheetRect.End.Y - 580;
            var field = new Rect2(entry.Input.Position, entry.Input.Size);
            var go = LinkButton(entry, "PrimaryBtn");
            Check(field.End.Y <= seam && entry.SheetRect.Encloses(field) && field.Size.X > 600,
                $"link drawer: the Enter a code field is above the keyboard seam (field bottom {field.End.Y}, seam {seam})");
            // The 0.01 margin lets a button whose bottom edge sits exactly on the seam pass
            // despite float rounding.
            Check(go.Visible && go.Position.Y + go.Size.Y <= seam + 0.01f && go.Position.Y > field.End.Y,
                $"link drawer: Continue sits below the field and above the keyboard seam (bottom {go.Position.Y + go.Size.Y}, seam {seam})");
            long grew = MeasureFrameAllocations(entry);
            Check(grew == 0, $"link drawer perf: {2000} frames on the Enter step allocate {grew} B (must be 0)");
            entry.Close();
            CloseDrawer(entry);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // 6. The choices and the code step do not allocate either, with the clock held on one tick.
            ulong now = 5000;
            LinkDeviceSheet.NowMs = () => now;
            LinkDeviceSheet.Open(host, LinkMode.Choose);
            var choose = host.GetChildren().OfType<LinkDeviceSheet>().Single(m => !m.IsQueuedForDeletion());
            SettleDrawer(choose);
            grew = MeasureFrameAllocations(choose);
            Check(grew == 0, $"link drawer perf: {2000} frames on the Save Your Progress choices allocate {grew} B (must be 0)");
            Press(LinkButton(choose, "ShowRowBtn"));
            grew = MeasureFrameAllocations(choose);
            Check(choose.Current == LinkDeviceSheet.Stage.Showing && grew == 0, $"link drawer perf: {2000} frames on the code step allocate {grew} B (must be 0)");
            choose.Close();
            CloseDrawer(choose);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // The clock is put back here and again in finally, so a failure before this point
            // still leaves the real clock in place.
            LinkDeviceSheet.NowMs = nowWas;

            // 7. A switch held in flight: a drag, a dim tap and Escape do not close it, the answer then
            //    asks about the other devices, and Keep both closes it.
            var inner = OnlineEconomy.RpcForTest;
            System.Action<NakamaResponse> held = null;
            // Only a request whose body and url both name linkCode is held; every other call goes
            // to the hook saved before it, and is reported unhandled when there was none.
            OnlineEconomy.RpcForTest = (body, url, send) =>
            {
                // The link request is held until the test answers it; everything else goes on as before.
                if (body.Contains("linkCode") && url.Contains("linkCode")) { held = send; return true; }
                return inner != null && inner(body, url, send);
            };
            var entry2 = new LinkDeviceSheet { Kind = LinkMode.EnterCode };
            host.AddChild(entry2);
            SettleDrawer(entry2);
            await ToSignal(GetTree().CreateTimer(0.3, processAlways: true), SceneTreeTimer.SignalName.Timeout);
            entry2.TypeForTest("12345678");
            Press(LinkButton(entry2, "PrimaryBtn"));
            // Continue is pressed twice so that a second press while the switch is in flight is
            // part of what the drawer must ride out.
            Press(LinkButton(entry2, "PrimaryBtn"));
            float linkTop = entry2.SheetRect.Position.Y;
            entry2.PointerDown(new Vector2(360, linkTop + 20));
            entry2.PointerMove(new Vector2(360, linkTop + 60));
            entry2.PointerMove(new Vector2(360, linkTop + 20 + entry2.SheetRect.Size.Y * 0.25f + 30));
            entry2.PointerUp();
            entry2._GuiInput(new InputEventMouseButton { Pressed = true, ButtonIndex = MouseButton.Left, Position = new Vector2(360, 60) });
            entry2._UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = Key.Escape });
            // Sixty frames at 16 ms give any slide a close gesture started about a second to
            // finish, so an Offset of 0 afterwards means the sheet never moved.
            for (int frame = 0; frame < 60; frame++) entry2._Process(0.016);
            Check(held != null && entry2.Current == LinkDeviceSheet.Stage.Linking && !entry2.IsQueuedForDeletion() && entry2.Offset == 0,
                "link drawer: while the switch is in flight a swipe, a dim tap and Escape do not close it");
            // The held callback is answered by hand here; if no link request was captured the
            // check above has already failed and this call throws.
            held(LinkScript.Ok("{\"name\":\"Veteran\",\"linked\":true,\"levels\":null}"));
            Check(entry2.Current == LinkDeviceSheet.Stage.Offer, "link drawer: the answer then asks about the other devices");
            Press(LinkButton(entry2, "SecondaryBtn"));
            CloseDrawer(entry2);
            Check(entry2.IsQueuedForDeletion(), "link drawer: Keep both closes it");
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // The forged link answer is followed by a fresh sign-in so the later checks run on a
            // normal session.
            ArrowFlow.Gameplay.NetworkService.Instance.ReauthenticateAfterLink();

            // 8. ReducedMotion opens and closes the link drawer at once.
            MotionSettings.ReducedMotion = true;
            LinkDeviceSheet.Open(host, LinkMode.Choose);
            var instant = host.GetChildren().OfType<LinkDeviceSheet>().Single(m => !m.IsQueuedForDeletion());
            Check(instant.Offset == 0 && !instant.IsAnimating, "link drawer: ReducedMotion opens it at once");
            // With ReducedMotion on, Close must free the drawer at once, so no CloseDrawer call or
            // frame comes between it and the check.
            instant.Close();
            Check(instant.IsQueuedForDeletion(), "link drawer: ReducedMotion closes it at once");
        }
        finally
        {
            LinkDeviceSheet.NowMs = nowWas;
            MotionSettings.ReducedMotion = reducedMotionWasOn;
            UserSettings.Instance.SetOnlineEnabled(onlineWasOn);
            host.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            InfoToast.ResetForTest();
        }
    }

    private async Task CheckLookDrawerCarouselHints()
    {
        // Chevrons and dots on the looks drawer's two strips: Tap Sounds and Gold Looks. A carousel moves
        // one whole pill per tap, never a pixel at a time, and the lit dot follows where the strip stops.
        var host = new Control { Size = new Vector2(720, 1280) };
        AddChild(host);
        var drawer = LookDrawer.Open(host);
        try
        {
            Check(drawer != null, "carousel hints: (setup) the drawer opens");
            if (drawer != null)
            {
                foreach (var carousel in new[] { drawer.TapSounds, drawer.GoldLooksRow })
                {
                    string name = carousel.Name;
                    carousel.ScrollToShow(0, instant: false);
                    // One chevron tap moves by a pill plus the gutter between pills, so pills of
                    // 300 px with a 20 px gap give a step of 320 px.
                    float step = carousel.PillWidth + DrawerGutterMinGap;
                    // One dot per scroll stop: with two pills fully shown, Count pills give Count
                    // − 1 stops, so 5 pills show 4 dots.
                    Check(carousel.PageCount == carousel.Count - 1 && carousel.Page == 0,
                        $"carousel hints {name}: {carousel.PageCount} dots for {carousel.Count} pills, the first lit");
                    Check(!carousel.ChevronVisible(-1) && carousel.ChevronVisible(1),
                        $"carousel hints {name}: at the start only the right chevron shows");
                    Check(carousel.Peek >= 36 && carousel.FullyVisibleCount() == 2,
                        $"carousel hints {name}: two pills and a {carousel.Peek:0} px peek of the next");

                    // The chosen tap sound and gold entrance are saved here so a chevron tap can
                    // be shown not to change them.
                    string tapWas = UserSettings.Instance.TapSound;
                    GoldEntranceStyle goldWas = UserSettings.Instance.GoldEntrance;
                    // ReducedMotion makes each chevron tap jump straight to its stop, so ScrollX
                    // can be checked without running frames.
                    MotionSettings.ReducedMotion = true;
                    var rightArrow = carousel.ChevronCenter(1);
                    carousel.Press(rightArrow);
                    carousel.Release(rightArrow);
                    Check(Mathf.IsEqualApprox(carousel.ScrollX, step) && carousel.Page == 1 && carousel.ChevronVisible(-1),
                        $"carousel hints {name}: the right chevron moves one pill ({carousel.ScrollX:0.0} of {step:0.0} px) and the dots follow");
                    Check(UserSettings.Instance.TapSound == tapWas && UserSettings.Instance.GoldEntrance == goldWas,
                        $"carousel hints {name}: a chevron tap is not a pill tap");

                    var leftArrow = carousel.ChevronCenter(-1);
                    carousel.Press(leftArrow);
                    carousel.Release(leftArrow);
                    Check(carousel.ScrollX == 0f && carousel.Page == 0 && !carousel.ChevronVisible(-1),
                        $"carousel hints {name}: the left chevron moves back one pill");

                    // Count + 2 taps are more than enough to reach the end, so any taps past
                    // MaxScroll must leave the strip clamped there.
                    for (int i = 0; i < carousel.Count + 2; i++)
                    {
                        var beyond = carousel.ChevronCenter(1);
                        carousel.Press(beyond);
                        carousel.Release(beyond);
                    }
                    Check(Mathf.IsEqualApprox(carousel.ScrollX, carousel.MaxScroll) && !carousel.ChevronVisible(1)
                            && carousel.ChevronVisible(-1) && carousel.Page == carousel.PageCount - 1,
                        $"carousel hints {name}: at the end the right chevron hides and the last dot is lit");

                    // A drag back lights the dot the strip stopped over, the same rule the chevrons use.
                    MotionSettings.ReducedMotion = false;
                    var last = carousel.PillCenter(carousel.Count - 1);
                    carousel.Press(last);
                    carousel.Move(last + new Vector2(40, 1));
                    carousel.Move(last + new Vector2(step * 1.2f, 2));
                    carousel.Release(last + new Vector2(step * 1.2f, 2));
                    // A cap of 240 frames stops the loop if the glide never settles, and then the
                    // page check below reports it.
                    for (int i = 0; i < 240 && carousel.Gliding; i++) carousel._Process(AmbientFrame);
                    // Two pages are accepted because a drag of 1.2 steps, with the glide after it,
                    // may stop over either neighbouring stop.
                    Check(carousel.Page == carousel.PageCount - 2 || carousel.Page == carousel.PageCount - 3,
                        $"carousel hints {name}: a drag back moves the lit dot with it (page {carousel.Page} of {carousel.PageCount})");
                }

                var hinted = drawer.TapSounds;
                hinted.ScrollToShow(2, instant: false);
                // One draw ahead of the measurement lets any first-draw setup allocate before
                // counting starts.
                hinted.Notification((int)CanvasItem.NotificationDraw);
                long grew = System.GC.GetAllocatedBytesForCurrentThread();
                for (int frame = 0; frame < 60; frame++)
                {
                    // The chevrons show here, so their two rings and the dots redraw on every one.
                    hinted.Notification((int)CanvasItem.NotificationDraw);
                    drawer.GoldLooksRow.Notification((int)CanvasItem.NotificationDraw);
                }
                long allocated = System.GC.GetAllocatedBytesForCurrentThread() - grew;
                Check(allocated == 0, $"carousel hints perf: 60 frames of chevrons and dots allocate 0 bytes ({allocated} B)");
            }
        }
        finally
        {
            MotionSettings.ReducedMotion = false;
            host.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }
}
