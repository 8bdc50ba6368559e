/*
 * Drives the Hotkeys and Tips info drawers through a live HomeScreen scene and checks them against
 * the Inbox drawer. It saves the reduced-motion flag and palette, puts TipsQueue in a known state,
 * and adds the HomeScreen and a bare host Control under the test node. For each palette and each
 * Settings row, it opens the drawer from Settings and checks its placement, its rows, its styling,
 * that it refuses to stack, its settle time, that it allocates nothing at rest, and every way of
 * closing it. It then checks the wordmark and the Shift+? toggle, and the finally block restores
 * the shared static state it changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using GC = System.GC;

namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest : Node
    {
        // The Tips and Hotkeys rows of the Settings drawer each open one bottom drawer
        // styled like the Inbox; the old full panel is gone, and a second drawer never
        // stacks over one that is already open.
        async Task CheckHotkeysTipsDrawer()
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Both flags are global and the loops below overwrite them, so they are captured here
            // for the finally block to put back.
            bool reducedBefore = MotionSettings.ReducedMotion;
            bool darkBefore = RouteStyle.IsDark;
            // Resetting and then marking every tip as seen gives TipsQueue the same starting state
            // on every run; the finally block resets it again.
            TipsQueue.ResetForTest();
            foreach (Tip t in Tips.All) TipsQueue.MarkSeen(t.Id);
            var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
            // The Inbox drawer is opened under this bare host rather than under home, so home's
            // BottomDrawer count only ever sees the info drawer under test.
            var host = new Control { Size = new Vector2(720, 1280) };
            try
            {
                AddChild(home);
                AddChild(host);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

                // The two nested loops give four passes: hotkeys then tips in the light palette,
                // then the same pair in the dark palette.
                foreach (bool dark in new[] { false, true })
                {
                    foreach (bool hotkeys in new[] { true, false })
                    {
                        // Palette and motion are set at the top of every pass, so a pass never
                        // depends on what the previous pass left behind.
                        RouteStyle.ApplyPalette(dark);
                        MotionSettings.ReducedMotion = false;
                        string row = hotkeys ? "hotkeys" : "tips";
                        string tag = $"({row}, {(dark ? "dark" : "light")})";
                        ClearOtherDrawers(home);
                        SettingsPanel.Toggle(home, true);
                        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                        // Single throws unless exactly one SettingsPanel is a direct child of
                        // home, so a stacked or missing Settings fails loudly here.
                        var settings = home.GetChildren(false).OfType<SettingsPanel>().Single();
                        // The recursive search with owned set to false reaches row buttons nested
                        // at any depth, including nodes created in code that have no owner.
                        var pressed = settings.FindChild(hotkeys ? "HotkeysRowBtn" : "TipsRowBtn", true, false) as Button;
                        Check(pressed != null, $"hotkeys/tips drawer {tag}: Settings carries the row");
                        // The null-conditional call leaves a missing row to fail the check above
                        // instead of throwing.
                        pressed?.EmitSignal(BaseButton.SignalName.Pressed);
                        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                        var opened = home.GetChildren(false).OfType<BottomDrawer>().ToArray();
                        ListSheet sheet = FindInfoDrawer(home, hotkeys);
                        // A later sibling index draws on top in Godot, so an index greater than
                        // Settings' means the drawer sits above it while Settings stays open.
                        Check(sheet != null && opened.Length == 1 && opened[0] == sheet && sheet.GetParent() == home
                            && sheet.GetIndex() > settings.GetIndex(),
                            $"hotkeys/tips drawer {tag}: the row opens one bottom drawer above Settings");
                        // The check goes by type name, so any direct child whose class is named
                        // HotkeysPanel or TipsPanel fails it.
                        Check(home.GetChildren(false).All(c => c.GetType().Name != "HotkeysPanel" && c.GetType().Name != "TipsPanel"),
                            $"hotkeys/tips drawer {tag}: the old full panel is gone");
                        if (sheet != null)
                        {
                            Check(sheet.GetNodeOrNull<Button>("DoneBtn") != null
                                && sheet.HeadingText == (hotkeys ? "Hotkeys" : "Tips"),
                                $"hotkeys/tips drawer {tag}: titled {sheet.HeadingText}, keeps a pinned Done button");
                            if (sheet is HotkeysSheet)
                            {
                                // The tuples are compared in order, so a reordered row or a
                                // changed label or key string fails, and ShownRows must equal the
                                // 11 expected rows.
                                Check(HotkeysSheet.Rows.Select(r => (r.Label, r.Keys)).SequenceEqual(ExpectedHotkeyRows)
                                    && sheet.ShownRows == ExpectedHotkeyRows.Length,
                                    $"hotkeys/tips drawer {tag}: every hotkey row is listed ({sheet.ShownRows})");
                                // The list must be taller than its scroll viewport, otherwise the
                                // scrolling case is not exercised.
                                Check(sheet.ListHeight > sheet.Scroll.Size.Y,
                                    $"hotkeys/tips drawer {tag}: the long list scrolls inside the drawer ({sheet.ListHeight} > {sheet.Scroll.Size.Y})");
                            }
                            else if (sheet is TipsSheet tipsSheet)
                            {
                                // Ids are compared in order against Tips.All, so the drawer must
                                // list every tip in catalogue order.
                                Check(tipsSheet.Listed.Select(t => t.Id).SequenceEqual(Tips.All.Select(t => t.Id))
                                    && tipsSheet.ShownRows == Tips.All.Count,
                                    $"hotkeys/tips drawer {tag}: every tip is listed ({tipsSheet.ShownRows} of {Tips.All.Count})");
                                List<float> rowTops = tipsSheet.RowButtonTops();
                                // Zipping the list with itself shifted by one pairs each top with
                                // the next; for tops 0, 60, 120 the pairs are (0,60) and (60,120),
                                // and all must increase.
                                Check(rowTops.Count == Tips.All.Count && rowTops.Zip(rowTops.Skip(1), (a, b) => b > a).All(x => x),
                                    $"hotkeys/tips drawer {tag}: each tip row is tappable, in order");
                                var tap = tipsSheet.FindChild("TipRow0", true, false);
                                tap.EmitSignal(BaseButton.SignalName.Pressed);
                                // Cards already queued for deletion are skipped, and
                                // SingleOrDefault throws if two live cards exist.
                                TipCard card = home.GetChildren(false).OfType<TipCard>().SingleOrDefault(c => !c.IsQueuedForDeletion());
                                Check(card != null && card.Current.Id == tipsSheet.Listed[0].Id
                                    && card.GetIndex() > tipsSheet.GetIndex(),
                                    $"hotkeys/tips drawer {tag}: a tip row opens that tip above the drawer");
                                card?.QueueFree();
                                // The card is freed and two frames pass before the shared styling
                                // checks resume.
                                await WaitFrames(2);
                            }
                            // The expected width is 640 plus whatever ScrollGutter.Extra reports
                            // for this scroll area.
                            Check(Mathf.IsEqualApprox(sheet.Scroll.Size.X, 640f + ScrollGutter.Extra(sheet.Scroll)),
                                $"hotkeys/tips drawer {tag}: the scroll area uses the shared gutter");
                            // The drawer is still mid-slide here, so a positive offset shows it
                            // starts below its resting place.
                            Check(sheet.IsAnimating && sheet.Offset > 0, $"hotkeys/tips drawer {tag}: slides up from the bottom");
                            // Each pass opens an Inbox drawer for side-by-side comparison of
                            // color, radius, slide time and sheet rectangle.
                            var inbox = InboxDrawer.Open(host);
                            Check(sheet.SurfaceColor == inbox.SurfaceColor && sheet.SurfaceColor == RouteStyle.PanelCream,
                                $"hotkeys/tips drawer {tag}: same surface color as the Inbox ({sheet.SurfaceColor} vs {inbox.SurfaceColor})");
                            Check(sheet.SurfaceRadius == inbox.SurfaceRadius && sheet.SurfaceRadius > 0,
                                $"hotkeys/tips drawer {tag}: same corner radius as the Inbox ({sheet.SurfaceRadius} vs {inbox.SurfaceRadius})");
                            // Slide time must match the Inbox and also equal InfoDrawerMaxOpenSec.
                            Check(Mathf.IsEqualApprox(sheet.SlideDuration, inbox.SlideDuration)
                                && Mathf.IsEqualApprox(sheet.SlideDuration, InfoDrawerMaxOpenSec),
                                $"hotkeys/tips drawer {tag}: same slide time as the Inbox ({sheet.SlideDuration} vs {inbox.SlideDuration})");
                            Check(sheet.SheetRect.Size == inbox.SheetRect.Size
                                && Mathf.IsEqualApprox(sheet.SheetRect.Position.X, inbox.SheetRect.Position.X),
                                $"hotkeys/tips drawer {tag}: same sheet size as the Inbox ({sheet.SheetRect.Size} vs {inbox.SheetRect.Size})");
                            // The host already holds the Inbox drawer, so the open must return
                            // null and the host must still have exactly one drawer.
                            Check(OpenInfoDrawer(host, hotkeys) == null
                                && host.GetChildren(false).OfType<BottomDrawer>().Count() == 1,
                                $"hotkeys/tips drawer {tag}: opening over the Inbox drawer opens nothing");
                            // Both the same drawer and the other info drawer must refuse to open
                            // while one is showing under home.
                            Check(OpenInfoDrawer(home, hotkeys) == null
                                && OpenOtherInfoDrawer(home, hotkeys) == null
                                && home.GetChildren(false).OfType<BottomDrawer>().Count() == 1,
                                $"hotkeys/tips drawer {tag}: opening again, or the other one, while it is open opens nothing");
                            // The Inbox is freed before the settle pump so only the info drawer is
                            // stepped.
                            inbox.QueueFree();
                            // Stepping in 0.001 s ticks gives a fine-grained settle time, which
                            // must not exceed 289.99997 ms.
                            int settleMs = PumpDrawer(sheet, 0.001);
                            Check(!sheet.IsAnimating && sheet.Offset == 0 && settleMs <= 289.99997f,
                                $"hotkeys/tips drawer {tag}: settled in {settleMs} ms");
                            // Five warm-up frames run first, so any one-off allocation in the
                            // early frames falls outside the measured window.
                            for (int i = 0; i < 5; i++) sheet._Process(0.016);
                            long hoard = GC.GetAllocatedBytesForCurrentThread();
                            for (int i = 0; i < 600; i++) sheet._Process(0.016);
                            // The difference in bytes allocated on this thread over 600 frames of
                            // 0.016 s must be exactly zero.
                            long resting = GC.GetAllocatedBytesForCurrentThread() - hoard;
                            Check(resting == 0, $"hotkeys/tips drawer {tag}: 600 resting frames allocate {resting} B (must be 0)");
                            // The drag starts 20 px below the sheet top, and the last move ends a
                            // quarter of the sheet height plus 30 px below the press; a 1000 px
                            // sheet means a 280 px drag.
                            float top = sheet.SheetRect.Position.Y;
                            sheet.PointerDown(new Vector2(360, top + 20));
                            sheet.PointerMove(new Vector2(360, top + 60));
                            sheet.PointerMove(new Vector2(360, top + 20 + sheet.SheetRect.Size.Y * 0.25f + 30));
                            sheet.PointerUp();
                            PumpDrawer(sheet, 0.016);
                            Check(sheet.IsQueuedForDeletion(), $"hotkeys/tips drawer {tag}: a swipe down closes it");
                            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                            // After one frame, Settings must still be a live, unqueued node, so
                            // closing the drawer does not take Settings with it.
                            Check(GodotObject.IsInstanceValid(settings) && !settings.IsQueuedForDeletion(),
                                $"hotkeys/tips drawer {tag}: Settings is still open behind it");
                            ClearOtherDrawers(home);
                            // Each close path below reopens a fresh sheet and pumps it to rest
                            // before sending its input.
                            sheet = OpenInfoDrawer(home, hotkeys);
                            PumpDrawer(sheet, 0.016);
                            // A press 150 px below the sheet top falls inside the sheet and must
                            // not close it.
                            sheet._GuiInput(new InputEventMouseButton
                            {
                                Pressed = true,
                                ButtonIndex = MouseButton.Left,
                                Position = new Vector2(360, sheet.SheetRect.Position.Y + 150)
                            });
                            PumpDrawer(sheet, 0.016);
                            Check(!sheet.IsQueuedForDeletion(), $"hotkeys/tips drawer {tag}: a tap on the sheet leaves it open");
                            // A press at y 40, near the screen top, is expected to fall outside
                            // the sheet.
                            sheet._GuiInput(new InputEventMouseButton
                            {
                                Pressed = true, ButtonIndex = MouseButton.Left, Position = new Vector2(360, 40)
                            });
                            PumpDrawer(sheet, 0.016);
                            Check(sheet.IsQueuedForDeletion(), $"hotkeys/tips drawer {tag}: a tap outside closes it");
                            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                            sheet = OpenInfoDrawer(home, hotkeys);
                            PumpDrawer(sheet, 0.016);
                            sheet._UnhandledKeyInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
                            PumpDrawer(sheet, 0.016);
                            Check(sheet.IsQueuedForDeletion(), $"hotkeys/tips drawer {tag}: Escape closes it");
                            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                            sheet = OpenInfoDrawer(home, hotkeys);
                            PumpDrawer(sheet, 0.016);
                            sheet.GetNode<Button>("DoneBtn").EmitSignal(BaseButton.SignalName.Pressed);
                            PumpDrawer(sheet, 0.016);
                            Check(sheet.IsQueuedForDeletion(), $"hotkeys/tips drawer {tag}: Done closes it");
                            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                            // After the four closes, home must hold no BottomDrawer at all, queued
                            // or not.
                            Check(FindInfoDrawer(home, hotkeys) == null
                                && home.GetChildren(false).OfType<BottomDrawer>().Count() == 0,
                                $"hotkeys/tips drawer {tag}: nothing is left open behind it");
                            // With reduced motion on, no pump runs, so the sheet must already be
                            // at rest on opening and queued for deletion straight after Escape.
                            MotionSettings.ReducedMotion = true;
                            sheet = OpenInfoDrawer(home, hotkeys);
                            Check(!sheet.IsAnimating && sheet.Offset == 0,
                                $"hotkeys/tips drawer {tag}: ReducedMotion opens at once, no slide");
                            sheet._UnhandledKeyInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
                            Check(sheet.IsQueuedForDeletion(), $"hotkeys/tips drawer {tag}: ReducedMotion closes at once");
                            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                            // Motion is restored and Settings toggled again before the next pass.
                            MotionSettings.ReducedMotion = false;
                            SettingsPanel.Toggle(home, true);
                            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                        }
                    }
                }

                RouteStyle.ApplyPalette(false);
                ClearOtherDrawers(home);
                // The wordmark drops away while a drawer is open and comes back once it has closed.
                foreach (bool dark in new[] { true, false })
                {
                    // The wordmark is forced visible first, so the hidden check below starts from
                    // a known visible state.
                    SceneTransition.Instance.ShowFixedWordmark();
                    // Here the loop flag picks the drawer, not the palette: true opens Hotkeys,
                    // false opens Tips, both in the light palette set above.
                    ListSheet sheet = dark ? (ListSheet)HotkeysSheet.Show(GetTree(), home) : TipsSheet.Show(home);
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                    Check(sheet != null && !SceneTransition.Instance.FixedWordmarkVisible,
                        $"hotkeys/tips drawer ({(dark ? "hotkeys" : "tips")}): the wordmark is hidden while the drawer is open");
                    sheet?._UnhandledKeyInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
                    if (sheet != null) PumpDrawer(sheet, 0.016);
                    // Two frames pass after the close before the wordmark is expected back.
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                    Check(SceneTransition.Instance.FixedWordmarkVisible,
                        $"hotkeys/tips drawer ({(dark ? "hotkeys" : "tips")}): the wordmark comes back once the drawer has closed");
                }

                // Shift with the slash key is the Shift+? hotkey; the event is fed straight to
                // MusicPlayer's unhandled-input handler.
                var shiftSlash = new InputEventKey { Keycode = Key.Slash, ShiftPressed = true };
                shiftSlash.Pressed = true;
                MusicPlayer.Instance._UnhandledInput(shiftSlash);
                // The drawer is looked for among the test node's own children, and
                // HotkeysSheet.Current must point at that same instance.
                HotkeysSheet k = GetChildren(false).OfType<HotkeysSheet>().SingleOrDefault(s => !s.IsQueuedForDeletion());
                Check(k != null && HotkeysSheet.Current == k,
                    "hotkeys/tips drawer: Shift+? opens the Hotkeys drawer");
                // The same key a second time must close the open Hotkeys drawer, and after one
                // frame Current must be null.
                MusicPlayer.Instance._UnhandledInput(shiftSlash);
                if (k != null) PumpDrawer(k, 0.016);
                Check(k == null || k.IsQueuedForDeletion(), "hotkeys/tips drawer: Shift+? again closes it");
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Check(HotkeysSheet.Current == null, "hotkeys/tips drawer: no Hotkeys drawer is left after the toggle");
                // With a Tips drawer open under the test node, Shift+? must leave
                // HotkeysSheet.Current null and exactly one live drawer.
                TipsSheet tip = TipsSheet.Show(this);
                MusicPlayer.Instance._UnhandledInput(shiftSlash);
                Check(tip != null && HotkeysSheet.Current == null
                    && GetChildren(false).OfType<BottomDrawer>().Count(d => !d.IsQueuedForDeletion()) == 1,
                    "hotkeys/tips drawer: Shift+? over another open drawer stacks nothing");
                tip?.QueueFree();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
            finally
            {
                // Restoring the saved flags and palette and resetting TipsQueue keeps later tests
                // from inheriting this test's global state.
                MotionSettings.ReducedMotion = reducedBefore;
                RouteStyle.ApplyPalette(darkBefore);
                TipsQueue.ResetForTest();
                // QueueFree only deletes at the end of the frame, so one frame is awaited before
                // the test returns.
                host.QueueFree();
                home.QueueFree();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
        }

        /// <summary>Every hotkey row, label and keys, in the order the drawer lists them.</summary>
        private static readonly (string Label, string Keys)[] ExpectedHotkeyRows =
        {
            ("Move the cursor", "Arrows  ·  WASD  ·  D-pad"),
            ("Fire an arrow", "Enter  ·  Space  ·  A"),
            ("Hint", "H  ·  Y"),
            ("Back", "Esc  ·  B"),
            ("Next track", "Media Next  ·  Shift+N"),
            ("Previous track", "Media Previous  ·  Shift+P"),
            ("Music on / off", "Media Play  ·  Ctrl+M"),
            ("Music off", "Media Stop"),
            ("SFX on / off", "Ctrl+S"),
            ("Send feedback", "F5"),
            ("This panel", "Shift+?"),
        };

        /// <summary>The Hotkeys (or Tips) drawer open under <paramref name="host"/>, or null.</summary>
        private static ListSheet FindInfoDrawer(Node host, bool hotkeys) => hotkeys
            ? host.GetChildren(false).OfType<HotkeysSheet>().FirstOrDefault(s => !s.IsQueuedForDeletion())
            : host.GetChildren(false).OfType<TipsSheet>().FirstOrDefault(s => !s.IsQueuedForDeletion());

        /// <summary>Opens the Hotkeys (or Tips) drawer under <paramref name="host"/>; null when it does not open.</summary>
        private ListSheet OpenInfoDrawer(Node host, bool hotkeys) =>
            hotkeys ? HotkeysSheet.Show(GetTree(), host) : TipsSheet.Show(host);

        /// <summary>Opens the other of the two info drawers under <paramref name="host"/>.</summary>
        private ListSheet OpenOtherInfoDrawer(Node host, bool hotkeys) => OpenInfoDrawer(host, !hotkeys);
    }
}
