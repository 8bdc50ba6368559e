using System;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Billing;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest : Node
    {
        // ---------- the store is one scrolling page: every product is on one screen at its size ----------
        private async Task CheckShopSinglePage()
        {
            // Global settings and hooks are captured here and restored in finally, so later checks
            // start from the same state whether this check passes or throws.
            bool reducedWas = MotionSettings.ReducedMotion;
            InfoToast.ResetForTest();
            var toastOn = Iap.Toast;
            var toasts = new System.Collections.Generic.List<string>();
            Iap.Toast = toasts.Add;                          // no store here: the handoff toasts instead
            var store = new FakeStore();
            var server = new FakeEconomy { Coins = 500 };
            Control? host = null;
            try
            {
                OnlineEconomy.RefreshWallet(null);
                Iap.Init(store);
                store.LoadPrices("$4.99", "$24.99");

                host = new Control { Size = new Vector2(720, 1280) };
                AddChild(host);
                MotionSettings.ReducedMotion = true;         // wake the GridView and skip re-centering waits
                ShopPanel.Toggle(host);
                await WaitFrames(3);

                var shop = host.GetChildren().OfType<ShopPanel>().Single();
                var scroll = shop.List;
                // The search is recursive and includes nodes without an owner, so scroll
                // containers built at runtime are counted too.
                int scrollCount = shop.FindChildren("*", "ScrollContainer", true, false).Count;
                var anchorOrder = new[] { ShopPanel.Section.AlwaysInStock, ShopPanel.Section.ArrowGrid,
                                          ShopPanel.Section.Vault, ShopPanel.Section.Coins, ShopPanel.Section.Music };
                // The tops must rise strictly in this order for the sections to read top to bottom
                // on one page.
                var tops = anchorOrder.Select(s => shop.SectionAnchor(s).GlobalPosition.Y).ToArray();
                Check(scrollCount == 1 && anchorOrder.All(s => scroll.IsAncestorOf(shop.SectionAnchor(s)))
                      && tops.Zip(tops.Skip(1)).All(p => p.First < p.Second),
                    $"single-page shop: ONE scroll list, sections AlwaysInStock < ArrowGrid < Vault < Coins < Music ({scrollCount} scrolls, tops {string.Join(", ", tops.Select(t => (int)t))})");

                // No way left to browse or buy the looks outside the grid: every row the v16 shop offered
                // is gone except owned ones (which you wear), and those come after the music.
                var all = shop.FindChildren("*", "", true, false).OfType<Control>().ToList();
                var rows = all.Where(n => LookRowTypes.Contains(n.GetType().Name)).ToList();
                string[] strays = rows.Where(r => r.Visible && !Wearable(r)).Select(r => r.GetType().Name).ToArray();
                // Positions come from the depth-first child list, so "after Music" means later in
                // tree order.
                int musicAt = all.IndexOf(shop.SectionAnchor(ShopPanel.Section.Music));
                Check(rows.Count > 0 && strays.Length == 0
                      && (rows.Any(r => !r.Visible) && rows.All(r => all.IndexOf(r) > musicAt))
                      && !all.Any(n => n.GetType().Name == "ComingSoonRow"),
                    $"single-page shop: no look is for sale outside the grid (visible unowned rows: {string.Join(", ", strays)}), owned looks follow Music, no Coming Soon row");

                // The Vault keeps its name and its four cards, in order: Founder, Flag, Frame, Starter.
                var vault = shop.SectionAnchor(ShopPanel.Section.Vault) as ShopSectionHeader;
                string[] order = { "FounderBadgeRow", "FlagPackRow", "FramePackRow", "StarterPackRow" };
                Check(vault?.Category == "The Vault" && order.All(n => shop.FindChild(n, true, false) != null),
                    "single-page shop: The Vault keeps its name and holds Founder Badge, World Flag Pack, Frame Pack and Starter Pack");

                // Pills scroll to their section; the pill in view lights, and flicking lights the rest.
                Check(ShopPanel.TabLabels.SequenceEqual(new[] { "Grid", "Vault", "Coins" })
                      && shop.ActivePill == 0, $"single-page shop: the pills read Grid, Vault, Coins and Grid is lit at the top (lit {shop.ActivePill})");
                shop.GetNode<Button>("TabCoins").EmitSignal(BaseButton.SignalName.Pressed);
                await WaitFrames(2);
                Check(InView(scroll, shop.SectionAnchor(ShopPanel.Section.Coins)) && shop.ActivePill == 2,
                    $"single-page shop: the Coins pill scrolls Coins into view and lights (lit {shop.ActivePill}, scroll {scroll.ScrollVertical})");
                shop.GetNode<Button>("TabVault").EmitSignal(BaseButton.SignalName.Pressed);
                await WaitFrames(2);
                Check(InView(scroll, shop.SectionAnchor(ShopPanel.Section.Vault)) && shop.ActivePill == 1,
                    $"single-page shop: the Vault pill scrolls The Vault into view and lights (lit {shop.ActivePill})");

                // Grid glides (animated here), then settles on the Arrow Grid.
                MotionSettings.ReducedMotion = false;
                shop.GetNode<Button>("TabGrid").EmitSignal(BaseButton.SignalName.Pressed);
                await WaitFrames(2);
                // Two frames after the press the glide must still be under way. Either the grid is
                // not yet in view, or the scroll has not yet returned to zero.
                bool gliding = !InView(scroll, shop.SectionAnchor(ShopPanel.Section.ArrowGrid)) || scroll.ScrollVertical > 0;
                // 0.8 s gives the glide time to settle before the final position is checked.
                await ToSignal(GetTree().CreateTimer(0.8), SceneTreeTimer.SignalName.Timeout);
                Check(gliding && InView(scroll, shop.SectionAnchor(ShopPanel.Section.ArrowGrid))
                      && shop.ActivePill == 0, "single-page shop: the Grid pill glides back to the Arrow Grid");

                // The page scrolls; when the Arrow Grid is off screen, its board rests.
                MotionSettings.ReducedMotion = true;
                // Scrolling to the bottom moves the Arrow Grid off screen, so its board should
                // stop processing.
                scroll.ScrollVertical = (int)scroll.GetVScrollBar().MaxValue;
                await WaitFrames(2);
                bool pausedAway = !shop.GridView.IsProcessing();
                scroll.ScrollVertical = 0;
                await WaitFrames(2);
                Check(pausedAway && shop.GridView.IsProcessing(),
                    "single-page shop: the Arrow Grid rests while scrolled off screen and wakes in view");

                // Launch anchors survive the merge.
                shop.ShowCoinPacks();
                await WaitFrames(2);
                Check(InView(scroll, shop.SectionAnchor(ShopPanel.Section.Coins)),
                    "single-page shop: the coin pill (top up) lands on Coins");
                scroll.ScrollVertical = 0;
                await WaitFrames(2);
                shop.Strip.GetNode<Button>($"Stock{ShopStockStrip.TicketsIndex}").EmitSignal(BaseButton.SignalName.Pressed);
                await WaitFrames(2);
                Check(InView(scroll, shop.RefillsView.TicketsAnchor),
                    "single-page shop: the Tickets card lands on the ticket packs");

                // Every product buys from its page: founder badge (toast), flags, frames, starter pack,
                // and the 500-coin pack's head on the Coins page.
                (string node, string product)[] buys =
                {
                    ("FounderPriceBtn", IapProducts.Founder), ("FlagPackBuyBtn", IapProducts.FlagPack),
                    ("FramePackBuyBtn", IapProducts.FramePack), ("StarterPackBuyBtn", IapProducts.Starter),
                    ("FeaturedBuyBtn", IapProducts.Coins500),
                };
                foreach (var (node, product) in buys)
                {
                    ((Button)shop.FindChild(node, true, false)!).EmitSignal(BaseButton.SignalName.Pressed);
                    // Each handoff ends before the next button is pressed, so no purchase is left
                    // pending when the next one starts.
                    store.Fail(product, StoreError.Cancelled);       // the handoff completes at once
                }
                vault.GetNode<Button>("RestorePurchasesBtn").EmitSignal(BaseButton.SignalName.Pressed);
                Check(new[] { IapProducts.Founder, IapProducts.FlagPack, IapProducts.FramePack, IapProducts.Starter }.All(p => store.Log.Contains($"purchase:{p}"))
                      && store.Log.Contains("restore"),
                    $"single-page shop: the Vault's products buy and Restore purchases restores ({string.Join(" ", store.Log)})");
                Check(store.Log.Contains($"purchase:{IapProducts.Coins500}"),
                    "single-page shop: the 500 coins (Most popular) buys from Coins");

                // Scrolling the page across the Arrow Grid boundary allocates nothing (C# work only).
                int maxScroll = (int)scroll.GetVScrollBar().MaxValue;
                // Warm-up calls run first, so any one-time allocation on the first scroll calls is
                // not counted against the zero-byte budget below.
                for (int i = 0; i < 20; i++) shop.OnListScrolled();
                long memBefore = GC.GetAllocatedBytesForCurrentThread();
                for (int i = 0; i < 400; i++)
                {
                    // A stride of 37 modulo the range sweeps the page back and forth across the
                    // Arrow Grid boundary. With a range of 1000, i = 30 lands on 1110 % 1000 =
                    // 110. Math.Max(1, ...) keeps the modulus non-zero when the page is too short
                    // to scroll.
                    scroll.ScrollVertical = (i * 37) % Math.Max(1, maxScroll);
                    shop.OnListScrolled();
                }
                long perScrollAlloc = GC.GetAllocatedBytesForCurrentThread() - memBefore;
                // The count is read on the current thread only, so it covers the C# work of the
                // scroll handler and not engine-side memory.
                Check(perScrollAlloc == 0, $"single-page shop: scrolling allocates nothing ({perScrollAlloc} bytes over 400 steps)");

                // "Open on a skin" while the Arrow Grid waits below: owned skins land on their row
                // (wearable), the rest land on the grid too; a frame lands on the Frame Pack.
                shop.QueueFree();
                await WaitFrames(2);

                var s5 = await OpenShopOn(host, "skin", "ember");
                Check(s5.FocusedItemRow == (Control)s5.GridView && InView(s5.List, s5.SectionAnchor(ShopPanel.Section.ArrowGrid)),
                    "single-page shop: an \"open on a skin\" link for a skin not owned lands on the Arrow Grid (where looks are sold)");
                await CloseShop(s5);
                var s6 = await OpenShopOn(host, "skin", "default");
                var row = s6.FocusedItemRow;
                Check(row is ShopItemRow ir && row.Visible && ir.Skin.Id == "default" && InView(s6.List, ir),
                    "single-page shop: an \"open on a skin\" link for an owned skin lands on its row, to wear it");
                await CloseShop(s6);
                var s7 = await OpenShopOn(host, "frame", "");
                Check(s7.FocusedItemRow is FramePackRow && InView(s7.List, s7.FocusedItemRow),
                    "single-page shop: an \"open on a frame\" link lands on the Frame Pack");
                await CloseShop(s7);
            }
            finally
            {
                // Restoration runs even when a check throws, so a failure here does not leak
                // Reduced Motion or store hooks into later checks.
                MotionSettings.ReducedMotion = reducedWas;
                host?.QueueFree();
                Iap.Toast = toastOn;
                Iap.ResetForTest();
                ShopGridClient.SetForTest(null, null);
                OnlineEconomy.ApplyOwned(new System.Collections.Generic.List<OwnedItemBody>());
                ResetEconomyCaches();
                server.Dispose();
            }
        }

        // ---------- the speed slider behaves like the system sliders, and obeys ReducedMotion ----------
        private void CheckSliderSnap()
        {
            var settings = UserSettings.Instance;
            int priorNotch = settings.ArrowSpeedNotch;
            bool reducedMotionBefore = MotionSettings.ReducedMotion;
            bool vibrationBefore = settings.VibrationEnabled;
            var ticksBefore = HapticFeedback.TestVibrationCallback;
            int ticks = 0;
            HapticFeedback.TestVibrationCallback = _ => ticks++;
            MotionSettings.ReducedMotion = false;
            settings.SetVibrationEnabled(true);
            settings.SetArrowSpeedNotch(1);

            // The size is fixed so the notch positions from PipX do not depend on the window.
            var c = new ArrowSpeedControl { Size = new Vector2(290, 108) };
            AddChild(c);
            // At rest the knob is on its notch, unpulsed, and the display matches the knob.
            Check(Mathf.Abs(c.KnobDrawX - c.PipX(1)) < 0.01f && !c.IsGliding && c.KnobScale == 1f,
                "slider snap: at rest the knob sits on its notch, not gliding, unpulsed");

            // Drag: the knob is under the pointer, and each notch crossed ticks once and pulses once.
            c.FingerPress(c.PipX(1));
            // Pumping after the press leaves the control at rest, so the counters below start from
            // a settled state.
            PumpSlider(c, 0.50f);
            int changesBefore = c.ChangeCount, ticksAtStart = ticks;
            // Three-pixel steps from notch 1 to just past notch 4 cross exactly three notches.
            for (float x = c.PipX(1); x <= c.PipX(4) + 2f; x += 3f)
            {
                c.FingerMove(x);
                // The three pixels next to each end notch are excluded from the exact-position
                // check.
                if (x > c.PipX(1) + 3f && x < c.PipX(4) - 3f)
                    Check(Mathf.Abs(c.KnobDrawX - x) < 0.01f, "slider snap: while dragging the knob is exactly at the pointer");
            }
            Check(c.ChangeCount - changesBefore == 3 && settings.ArrowSpeedNotch == 4,
                $"slider snap: dragging across three notches makes exactly three changes ({c.ChangeCount - changesBefore})");
            Check(ticks - ticksAtStart == 3, $"slider snap: one haptic tick per notch change ({ticks - ticksAtStart})");
            // One pixel past notch 4 is still inside that notch, so no change may be counted.
            c.FingerMove(c.PipX(4) + 1f);
            Check(c.ChangeCount - changesBefore == 3, "slider snap: motion inside a notch changes nothing");
            c._Process(0.06f);
            Check(c.KnobScale > 1.05f && c.DotFlash(4) > 0f, "slider snap: a crossed notch pulses the knob and flashes its dot");

            // Release next to a notch glides there from where the knob was, ending on the capture notch.
            float releaseX = (c.PipX(4) + c.PipX(5)) / 2 - 4f;
            c.FingerMove(releaseX);
            float heldAt = c.KnobDrawX;
            c.FingerLift(releaseX);
            Check(c.IsGliding && Mathf.Abs(c.KnobDrawX - heldAt) < 0.01f, "slider snap: release starts a glide from where the knob was");
            c._Process(0.05f);
            Check(c.IsGliding && Mathf.Abs(c.KnobDrawX - c.PipX(4)) > 0.05f,
                "slider snap: the glide is in flight after 50 ms");
            PumpSlider(c, 0.20f);
            Check(!c.IsGliding && Mathf.Abs(c.KnobDrawX - c.PipX(4)) < 0.01f && settings.ArrowSpeedNotch == 4,
                "slider snap: release snaps to the nearest notch and the saved value is that notch");
            Check(c.KnobScale == 1f && c.DotFlash(4) == 0f, "slider snap: pulse and flash are over after the glide");

            c.FingerPress(c.PipX(4));
            c.FingerMove(c.PipX(4) - 20f);
            c.FingerLift(c.PipX(4) - 20f);
            float landedFrom = c.KnobDrawX, target = c.PipX(4);
            float overshoot = 0f; float previousX = landedFrom; bool monotone = true;
            // Forty steps at 1/240 s give the glide about 0.17 s to finish. Backward motion counts
            // against monotony only while the knob is more than 2 px short of the target.
            for (int i = 0; i < 40 && c.IsGliding; i++) { c._Process(1f / 240); overshoot = Mathf.Max(overshoot, c.KnobDrawX - target);
                if (c.KnobDrawX < previousX - 0.001f && c.KnobDrawX < target - 2f) monotone = false;
                previousX = c.KnobDrawX; }
            Check(monotone && overshoot <= 2f && !c.IsGliding,
                $"slider snap: eased glide, overshoot {overshoot:0.00}px, done within 40 frames at 240 fps");

            // A tap sets the notch at once, and the knob glides from where it was.
            c.FingerPress(c.PipX(1)); c.FingerLift(c.PipX(1));
            // Right after the tap the notch is already 1, but the knob has not yet left notch 4.
            Check(settings.ArrowSpeedNotch == 1 && c.IsGliding && Mathf.Abs(c.KnobDrawX - c.PipX(4)) < 0.01f,
                "slider snap: a tap sets the notch at once and the knob glides from where it was");
            PumpSlider(c, 0.3f);

            // Keyboard: one notch, animated, one tick each way, and nothing at the ends.
            c._GuiInput(new InputEventAction { Action = "ui_right", Pressed = true });
            Check(settings.ArrowSpeedNotch == 2 && c.IsGliding, "slider snap: Right steps one notch and animates");
            PumpSlider(c, 0.3f);
            Check(Mathf.Abs(c.KnobDrawX - c.PipX(2)) < 0.01f, "slider snap: the key step settles on its notch");
            c._GuiInput(new InputEventAction { Action = "ui_left", Pressed = true });
            Check(settings.ArrowSpeedNotch == 1 && c.IsGliding, "slider snap: Left steps back and animates");
            PumpSlider(c, 0.3f);
            int changedBefore = c.ChangeCount;
            // Notch 1 is the lowest, so stepping left here must change and animate nothing.
            c._GuiInput(new InputEventAction { Action = "ui_left", Pressed = true });
            Check(c.ChangeCount == changedBefore && !c.IsGliding, "slider snap: a step past the end changes and animates nothing");
            settings.SetVibrationEnabled(false);
            int ticksMuted = ticks;
            // This step moves from notch 1 to 2 with vibration off. The Reduced Motion step below
            // then goes from 2 to 3.
            c._GuiInput(new InputEventAction { Action = "ui_right", Pressed = true });
            Check(ticks == ticksMuted, "slider snap: no haptic tick when Vibration is off");
            settings.SetVibrationEnabled(true);
            PumpSlider(c, 0.3f);

            // ReducedMotion: the same release snaps - no glide, no pulse, the dot noting where it landed.
            MotionSettings.ReducedMotion = true;
            c._GuiInput(new InputEventAction { Action = "ui_right", Pressed = true });
            Check(!c.IsGliding && Mathf.Abs(c.KnobDrawX - c.PipX(3)) < 0.01f && c.KnobScale == 1f && c.DotFlash(3) > 0f,
                "slider snap: ReducedMotion snaps instantly, no pulse, dot flash only");
            c.FingerPress(c.PipX(5)); c.FingerLift(c.PipX(5));
            Check(!c.IsGliding && Mathf.Abs(c.KnobDrawX - c.PipX(5)) < 0.01f && settings.ArrowSpeedNotch == 5,
                "slider snap: ReducedMotion tap snaps instantly");
            // The finger is already lifted, so a later move must not act as a drag.
            c.FingerMove(c.PipX(1));
            Check(settings.ArrowSpeedNotch == 5, "slider snap: ReducedMotion release leaves no drag behind");
            c.FingerPress(c.PipX(5)); c.FingerMove(c.PipX(5) - 30f); c.FingerLift(c.PipX(5) - 30f);
            Check(!c.IsGliding && Mathf.Abs(c.KnobDrawX - c.PipX(settings.ArrowSpeedNotch)) < 0.01f,
                "slider snap: ReducedMotion release after a drag snaps instantly");

            c.QueueFree();
            HapticFeedback.TestVibrationCallback = ticksBefore;
            settings.SetVibrationEnabled(vibrationBefore);
            MotionSettings.ReducedMotion = reducedMotionBefore;
            settings.SetArrowSpeedNotch(priorNotch);
        }

        // ---------- the finale plays at half speed and leaves completion waiting for it ----------
        private async Task CheckSlowmoPitch()
        {
            bool reducedBefore = MotionSettings.ReducedMotion;
            var catcher = new EngineErrorCatcher();
            OS.AddLogger(catcher);
            var board = new GridNode { CellSize = 64 };
            AddChild(board);
            try
            {
                // The slow pitch is a beat, not a style: half speed, or the normal one under Reduced Motion.
                foreach (bool reduced in new[] { false, true })
                {
                    MotionSettings.ReducedMotion = reduced;
                    // The two visuals use the same route, size and grid, so only clearWave differs
                    // between them and the duration ratio isolates the slow-motion effect.
                    var normal = new ArrowVisual(Route(1, (2, 1), (3, 1)), 64, Vector2.Zero, 6, 3);
                    var finale = new ArrowVisual(Route(1, (2, 1), (3, 1)), 64, Vector2.Zero, 6, 3);
                    AddChild(normal);
                    AddChild(finale);
                    normal.BeginExit(clearWave: false);
                    finale.BeginExit(clearWave: true);
                    string case_ = reduced ? "reduced motion" : "full motion";
                    float ratio = finale.ExitDurationForTest / normal.ExitDurationForTest;
                    // The ratio is 2 with full motion (half speed) and 1 under Reduced Motion.
                    Check(reduced ? Mathf.IsEqualApprox(ratio, 1f) : Mathf.IsEqualApprox(ratio, 2f),
                        $"slow-mo ({case_}): the final route's exit takes {(reduced ? "the normal time" : "twice as long")} (ratio {ratio:0.00})");
                    // The glow is part of the beat, and never part of Reduced Motion.
                    Check(finale.FinaleGlowForTest == !reduced && !normal.FinaleGlowForTest,
                        $"slow-mo ({case_}): only the final route glows, and never under Reduced Motion");
                    normal.QueueFree();
                    finale.QueueFree();
                }
                MotionSettings.ReducedMotion = false;
                Check(true, "slow-mo: the final route moves at half speed");

                // The finale is the clear that leaves the board empty - and it plays at half speed
                // while the level waits for it, so completion has to be held for that long.
                var full = new Grid(6, 3);
                full.TryAdd(Route(1, (0, 0), (1, 0)));
                full.TryAdd(Route(2, (0, 2), (1, 2)));
                board.SetGrid(full);
                // Removing route 1 while route 2 stays gives a clear that does not empty the
                // board, which is the non-finale case.
                full.Remove(1);
                board.UpdateGrid(full);                           // route 2 remains on the board
                var normalExit = board.ExitingForTest.Single();
                Check(!normalExit.FinaleGlowForTest, "slow-mo: a clear that leaves routes on the board is not the finale");
                full.Remove(2);
                board.UpdateGrid(full);                           // the board is now empty: this is the finale
                // Last() picks the newest exit, because the earlier route's exit may still be
                // listed.
                var finaleExit = board.ExitingForTest.Last();
                Check(finaleExit.FinaleGlowForTest && finaleExit.ExitDurationForTest > normalExit.ExitDurationForTest * 1.9f,
                    "slow-mo: the route that empties the board leaves slow and glowing");
                float slow = finaleExit.ExitDurationForTest;
                int frames = 0;
                while (board.HasActiveExits && frames++ < 600) ((Node)board)._Process(AmbientFrame);
                Check(!board.HasActiveExits && frames <= Mathf.CeilToInt(slow * 60) + 2,
                    $"slow-mo: level complete is held no longer than the slow exit ({frames} frames for {slow:0.00} s)");

                // The slow run is frame-stepped like every other - no Tween, so the sweep's topmost()
                // never lets go. Steady frames allocate nothing, Draw included.
                full.TryAdd(Route(3, (0, 1), (1, 1), (2, 1)));    // the only route on this board: the finale
                board.SetGrid(full);
                full.Remove(3);
                board.UpdateGrid(full);
                var slowExit = board.ExitingForTest.Single();
                // Ten warm-up frames, drawn as well as processed, run before the counter is read,
                // so one-time allocations stay out of the measurement.
                for (int i = 0; i < 10; i++) { ((Node)board)._Process(0.001); slowExit.Notification((int)CanvasItem.NotificationDraw); }
                long before = GC.GetAllocatedBytesForCurrentThread();
                // A 1 ms step keeps all 300 frames (0.3 s) inside the slow exit. The check then
                // requires the exit to still be active, so the steady in-flight path is the one
                // measured.
                for (int i = 0; i < 300; i++) { ((Node)board)._Process(0.001); slowExit.Notification((int)CanvasItem.NotificationDraw); }
                long memPerFrame = GC.GetAllocatedBytesForCurrentThread() - before;
                Check(slowExit.FinaleGlowForTest && board.HasActiveExits && memPerFrame == 0,
                    $"slow-mo perf: {300} frames of the slow final exit allocate 0 bytes in _Process and _Draw ({memPerFrame} B)");

                // ...and it raises no engine error on the way.
                for (int i = 0; i < 20; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Check(catcher.Count == 0, $"slow-mo: real frames of the glowing exit log no engine error ({catcher.First})");
            }
            finally
            {
                MotionSettings.ReducedMotion = reducedBefore;
                OS.RemoveLogger(catcher);
                board.QueueFree();
                // One more frame lets the QueueFree calls complete before the next check starts.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
        }

        // ---------- one roomy drawer per kind: opening one covers the rest ----------

        /// <summary>Steps a drawer's animation until it settles (at most 2000 frames).
        /// Returns the number of frames stepped.</summary>
        private static int PumpDrawer(BottomDrawer drawer, double step = 0.016)
        {
            int frames = 0;
            // The 2000-frame cap stops a drawer that never settles from hanging the run.
            while (drawer.IsAnimating && frames < 2000) { drawer._Process(step); frames++; }
            return frames;
        }

        private static void ClearOtherDrawers(Node parent)
        {
            // Only direct children are searched, so drawers nested deeper are left in place.
            foreach (var drawer in parent.GetChildren(false).OfType<BottomDrawer>()
                .Where(d => d is not StreakSheet && d is not InboxDrawer))                // mail and the streak own their roles
                drawer.QueueFree();                                 // one open at a time
        }

        /// <summary>Open the streak drawer with every other drawer closed first. Returns the sheet.</summary>
        private static StreakSheet OpenStreakForTest(Node parent, int current, int best)
        {
            ClearOtherDrawers(parent);
            return StreakSheet.Open(parent, current, best, 0);
        }

        /// <summary>Opens the Shop on <paramref name="host"/> at an item, as an "open on" link does, and
        /// returns the one panel once it is laid out.</summary>
        private async Task<ShopPanel> OpenShopOn(Control host, string kind, string id)
        {
            ShopPanel.OpenAt(host, kind, id);
            // Three frames let the panel be added and laid out; Single throws if none or more than
            // one panel is open.
            await WaitFrames(3);
            return host.GetChildren().OfType<ShopPanel>().Single();
        }

        private async Task CloseShop(ShopPanel panel)
        {
            panel.QueueFree();
            await WaitFrames(2);
        }

        /// <summary>
        /// Runs the slider's frames for <paramref name="sec"/> seconds. The loop advances by
        /// ExitStepSec while each call processes 1/240 s, so the simulated time equals sec only while
        /// those two are equal.
        /// </summary>
        private static void PumpSlider(ArrowSpeedControl c, float sec)
        {
            for (float t = 0f; t < sec; t += ExitStepSec)
                c._Process(1f / 240f);
        }

        /// <summary>The shop's look rows by type name: the kinds <see cref="Wearable"/> tells owned from not.</summary>
        private static readonly string[] LookRowTypes =
            { nameof(ShopItemRow), nameof(ShopSurfaceRow), nameof(ShopEffectRow), nameof(ShopCosmeticRow) };
    }
}
