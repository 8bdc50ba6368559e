/*
 * Runs automated checks from a Godot node on three features: the Streak bottom drawer opened from
 * Home's profile popup, buying a tap sound through the Look drawer against a fake economy, and
 * saving and loading the tap sound setting. Each entry check first snapshots the global state it
 * changes, such as streak progress, palette, ReducedMotion, user settings, the audio play callback
 * and an engine error logger. It restores that state in a finally block, then waits one process
 * frame so queued frees run. The buy flow returns how many engine errors it caused on purpose, and
 * its caller compares that with the logger's count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest : Node
    {

        /// <summary>
        /// The Streak number is a bottom drawer: same container the Inbox uses, same
        /// slide, count and best, the daily bonus line, and one Okay that closes
        /// it. ReducedMotion opens and closes at once.
        /// </summary>
        private async Task CheckStreakDrawer()
        {
            // Waiting one frame first lets nodes queued for deletion by earlier checks be freed
            // before the drawer count is read.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // Snapshot of the streak, motion and palette state; the finally block puts all of it
            // back even when a check throws.
            var progress = Progress.Instance;
            int curBefore = progress.StreakCurrent;
            int bestBefore = progress.StreakBest;
            bool countedBefore = progress.StreakCountedToday;
            bool reducedBefore = MotionSettings.ReducedMotion;
            bool darkBefore = RouteStyle.IsDark;
            HomeScreen home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
            // A bare 720x1280 control gives the Inbox and the blocked-open attempt a second
            // parent, so they never count among Home's own drawers.
            Control host = new Control { Size = new Vector2(720, 1280) };
            try
            {
                AddChild(home);
                AddChild(host);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

                // Four passes: light and dark palettes, each with a zero streak (gray flame, best
                // 0) and a 14-day streak with best 20 (lit flame).
                foreach (bool dark in new[] { false, true })
                foreach (var f in new[] { (current: 0, best: 0), (current: 14, best: 20) })
                {
                    int current = f.current;
                    int best = f.best;
                    RouteStyle.ApplyPalette(dark); // both palettes, same check
                    MotionSettings.ReducedMotion = false;
                    // Seeds progress with the pass's numbers and "not counted today", so the popup
                    // row and the sheet read the same values.
                    progress.ApplyServerStreak(current, best, false);
                    string tag = $"({(dark ? "dark" : "light")}, {current} days)";
                    // Starting with no other drawers on Home matters because the next checks
                    // require exactly one BottomDrawer child.
                    ClearOtherDrawers(home);

                    // The Streak row is still a button and is still part of the popup.
                    Button streakRow = home.GetNode<Button>("TopBar/ProfileBtn");
                    // Emitting Pressed runs the button's handlers directly, without input events;
                    // ProfilePopup.Open then refers to the popup it opened.
                    streakRow.EmitSignal(BaseButton.SignalName.Pressed);
                    ProfilePopup popup = ProfilePopup.Open;
                    // The row text is captured before StreakBtn is pressed, because that press
                    // closes the popup; it is compared with the sheet's count below.
                    string rowLine = ProfilePopup.StreakLine(progress.StreakCurrent);
                    popup.GetNode<Button>("StreakBtn").EmitSignal(BaseButton.SignalName.Pressed);
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

                    // After one frame, only Home's direct children are scanned for drawers.
                    BottomDrawer[] drawers = home.GetChildren().OfType<BottomDrawer>().ToArray();
                    var sheet = StreakSheet.Current;
                    // Passes only when the popup is closed and the single drawer on Home is the
                    // current StreakSheet.
                    Check(ProfilePopup.Open == null && drawers.Length == 1 && sheet != null
                          && drawers[0] == sheet && sheet.GetParent() == home,
                        $"streak drawer {tag}: the Streak row closes the popup and opens one bottom drawer over Home");
                    // Looks for the old modal both by node name and by type name, so a renamed
                    // node of that type would still be caught.
                    Check(home.GetNodeOrNull("StreakModal") == null
                          && home.GetChildren().All(c => c.GetType().Name != "StreakModal"),
                        $"streak drawer {tag}: the old centered modal is gone");
                    // The rest needs a live sheet; if it failed to open, the checks above have
                    // already reported it.
                    if (sheet != null)
                    {
                        // The popup row must begin with the same number, e.g. "14" for the 14-day
                        // pass.
                        Check(sheet.CurrentText == current.ToString() && rowLine.StartsWith(current.ToString()),
                            $"streak drawer {tag}: shows the same count as the popup row " +
                            $"(\"{sheet.CurrentText}\" vs \"{rowLine}\")");
                        // With (0, 0) the best text must be "0" and the flame gray; with (14, 20)
                        // it must be "20" and lit.
                        bool recordsTrue = sheet.BestText == best.ToString()
                                           && sheet.FlameLit == (current > 0);
                        Check(recordsTrue,
                            $"streak drawer {tag}: best record {sheet.BestText}, flame " +
                            $"{(sheet.FlameLit ? "lit" : "gray")}");
                        // The expected line is built by the same Subtitle helper from today's
                        // bonus, so the bonus amount is not hard-coded.
                        Check(sheet.SubtitleText == StreakSheet.Subtitle(HomeScreen.DailyStreakBonusToday()),
                            $"streak drawer {tag}: keeps the Daily bonus line");
                        Check(sheet.GetNodeOrNull<Button>("OkayBtn") != null,
                            $"streak drawer {tag}: keeps its Okay button");
                        // Right after opening, the sheet is still mid-slide: animating, with a
                        // positive offset below its resting place.
                        Check(sheet.IsAnimating && sheet.Offset > 0f,
                            $"streak drawer {tag}: slides up from the bottom");

                        // Same container as the Inbox: same surface, same corners, same
                        // slide time and same sheet size.
                        InboxDrawer inbox = InboxDrawer.Open(host);
                        // The Inbox opens on the bare host; in both palettes its surface must
                        // match the streak sheet and RouteStyle.PanelCream.
                        Check(sheet.SurfaceColor == inbox.SurfaceColor
                              && sheet.SurfaceColor == RouteStyle.PanelCream,
                            $"streak drawer {tag}: same surface color as the Inbox " +
                            $"({sheet.SurfaceColor} vs {inbox.SurfaceColor})");
                        Check(sheet.SurfaceRadius == inbox.SurfaceRadius && sheet.SurfaceRadius > 0,
                            $"streak drawer {tag}: same corner radius as the Inbox " +
                            $"({sheet.SurfaceRadius} vs {inbox.SurfaceRadius})");
                        // The slide time must match the Inbox and also this test class's
                        // InfoDrawerMaxOpenSec.
                        Check(Mathf.IsEqualApprox(sheet.SlideDuration, inbox.SlideDuration)
                              && Mathf.IsEqualApprox(sheet.SlideDuration, InfoDrawerMaxOpenSec),
                            $"streak drawer {tag}: same slide time as the Inbox " +
                            $"({sheet.SlideDuration} vs {inbox.SlideDuration})");
                        // Only the size and the X position are compared; the two hosts may place
                        // the sheets at different heights.
                        Check(sheet.SheetRect.Size == inbox.SheetRect.Size
                              && Mathf.IsEqualApprox(sheet.SheetRect.Position.X, inbox.SheetRect.Position.X),
                            $"streak drawer {tag}: same sheet size as the Inbox " +
                            $"({sheet.SheetRect.Size} vs {inbox.SheetRect.Size})");

                        // One drawer at a time: while this one is open nothing else opens.
                        Check(StreakSheet.Open(host, 1, 1, 0) == null
                              && host.GetChildren().OfType<BottomDrawer>().Count() == 1,
                            $"streak drawer {tag}: opening over another drawer opens nothing");
                        // Opening on the bare host fails because the Inbox is already there, and
                        // opening on Home fails because the sheet is there; either way the count
                        // stays one.
                        Check(StreakSheet.Open(home, 1, 1, 0) == null
                              && home.GetChildren().OfType<BottomDrawer>().Count() == 1,
                            $"streak drawer {tag}: opening again while it is open opens nothing");
                        // The Inbox is released before pumping, so it plays no part in the settle
                        // and allocation checks.
                        inbox.QueueFree();

                        // Slides up, settles back to rest, and then costs no memory.
                        int frames = PumpDrawer(sheet, 0.001);
                        // Each pumped step is 0.001 s, so the frame count reads as milliseconds;
                        // fewer than 290 steps means the sheet settled within 0.29 s.
                        Check(!sheet.IsAnimating && sheet.Offset == 0f && frames < 290,
                            $"streak drawer {tag}: settled in {frames} ms");
                        // Five warm-up frames at rest come before the measurement, so one-time
                        // work after settling is not counted.
                        for (int w = 0; w < 5; w++)
                        {
                            sheet._Process(0.016);
                        }
                        // Measures bytes allocated on this thread across 600 resting 16 ms frames;
                        // any nonzero total fails.
                        long warm = GC.GetAllocatedBytesForCurrentThread();
                        const int restingFrames = 600;
                        for (int w = 0; w < restingFrames; w++)
                        {
                            sheet._Process(0.016);
                        }
                        long restingBytes = GC.GetAllocatedBytesForCurrentThread() - warm;
                        Check(restingBytes == 0, $"streak drawer {tag}: {restingFrames} resting frames allocate {restingBytes} B (must be 0)");

                        // A swipe down closes it.
                        float sheetTop = sheet.SheetRect.Position.Y;
                        // A swipe sequence: press 20 px below the sheet top, move 40 px down, then
                        // move to a point a quarter of the sheet height plus 30 px below the
                        // press, e.g. 230 px for an 800 px sheet.
                        sheet.PointerDown(new Vector2(360, sheetTop + 20));
                        sheet.PointerMove(new Vector2(360, sheetTop + 60));
                        sheet.PointerMove(
                            new Vector2(360, sheetTop + 20 + sheet.SheetRect.Size.Y * 0.25f + 30));
                        sheet.PointerUp();
                        // Pumping lets the close run to its end; a sheet that closed is queued for
                        // deletion.
                        PumpDrawer(sheet, 0.016);
                        Check(sheet.IsQueuedForDeletion(),
                            $"streak drawer {tag}: a swipe down closes it");
                        // After a frame the closed sheet is gone and a fresh one opens with the
                        // same numbers; pumping settles its slide so the next input hits a sheet
                        // at rest.
                        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                        sheet = OpenStreakForTest(home, current, best);
                        PumpDrawer(sheet, 0.016);

                        // A tap inside the sheet keeps it open; a tap outside closes it.
                        sheet._GuiInput(new InputEventMouseButton
                        {
                            Pressed = true, ButtonIndex = MouseButton.Left,
                            Position = new Vector2(360, sheet.SheetRect.Position.Y + 150)
                        });
                        PumpDrawer(sheet, 0.016);
                        // The press 150 px below the sheet top lands inside the sheet; the next
                        // press near the top of the screen is outside it.
                        Check(!sheet.IsQueuedForDeletion(),
                            $"streak drawer {tag}: a tap on the sheet leaves it open");
                        sheet._GuiInput(new InputEventMouseButton
                        {
                            Pressed = true, ButtonIndex = MouseButton.Left, Position = new Vector2(360, 40)
                        });
                        PumpDrawer(sheet, 0.016);
                        Check(sheet.IsQueuedForDeletion(),
                            $"streak drawer {tag}: a tap outside closes it");
                        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

                        // Escape closes it.
                        sheet = OpenStreakForTest(home, current, best);
                        PumpDrawer(sheet, 0.016);
                        // The Escape key event is passed straight to the unhandled key handler, as
                        // the engine would deliver it.
                        sheet._UnhandledKeyInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
                        PumpDrawer(sheet, 0.016);
                        Check(sheet.IsQueuedForDeletion(),
                            $"streak drawer {tag}: Escape closes it");
                        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

                        // The Okay button closes it.
                        sheet = OpenStreakForTest(home, current, best);
                        PumpDrawer(sheet, 0.016);
                        // The Okay button is pressed by emitting its signal.
                        sheet.GetNode<Button>("OkayBtn").EmitSignal(BaseButton.SignalName.Pressed);
                        PumpDrawer(sheet, 0.016);
                        Check(sheet.IsQueuedForDeletion(),
                            $"streak drawer {tag}: Okay closes it");
                        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                        // After the frame, StreakSheet.Current is cleared and Home holds no
                        // drawer.
                        Check(StreakSheet.Current == null
                              && home.GetChildren().OfType<BottomDrawer>().Count() == 0,
                            $"streak drawer {tag}: nothing is left open behind it");

                        // ReducedMotion: opens and closes at once, no slide.
                        MotionSettings.ReducedMotion = true;
                        // With ReducedMotion on, no pump is needed: the sheet is already at rest
                        // when it opens, and Escape queues it for deletion right away.
                        sheet = OpenStreakForTest(home, current, best);
                        Check(!sheet.IsAnimating && sheet.Offset == 0f,
                            $"streak drawer {tag}: ReducedMotion opens at once, no slide");
                        sheet._UnhandledKeyInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
                        Check(sheet.IsQueuedForDeletion(),
                            $"streak drawer {tag}: ReducedMotion closes at once");
                        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                    }
                }
            }
            finally
            {
                // Restores motion, palette and streak, then frees both parents; the last frame
                // lets those frees complete before the next check.
                MotionSettings.ReducedMotion = reducedBefore;
                RouteStyle.ApplyPalette(darkBefore);
                progress.ApplyServerStreak(curBefore, bestBefore, countedBefore);
                host.QueueFree();
                home.QueueFree();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
        }

        /// <summary>
        /// The tap sound's buy button. A tap on a pill of a sound not owned yet
        /// previews it; a press on its price asks what the sound costs; bought, it
        /// plays and is chosen; with too few coins the add coins flow opens (never an
        /// error); at level 60 nothing is for sale.
        /// </summary>
        private async Task CheckTapSoundBuy()
        {
            // Snapshot of the sound, SFX, motion and audio-callback state that the buy checks
            // change.
            UserSettings settings = UserSettings.Instance;
            string soundBefore = settings.TapSound;
            bool sfxBefore = settings.SfxEnabled;
            bool reducedBefore = MotionSettings.ReducedMotion;
            Action<string> callbackBefore = AudioManager.TestPlayCallback;
            // Registered as an OS logger, the catcher collects engine error logs; its Count and
            // First are read after the flow.
            EngineErrorCatcher catcher = new EngineErrorCatcher();
            OS.AddLogger(catcher);
            Control host = new Control { Name = "TapBuyHost", Size = new Vector2(720, 1280) };
            AddChild(host);
            try
            {
                // SFX stay on and motion stays reduced for the whole check; finally restores both.
                settings.SetSfxEnabled(true);
                MotionSettings.ReducedMotion = true;

                CheckTapSoundBuyStates();
                // The flow returns how many engine errors it caused on purpose, 0 when it is
                // skipped and 1 when the refusal happens.
                int unexpected = await CheckTapSoundBuyFlow(host, settings);
                // With 0 expected, any logged error fails; with 1, there must be exactly one,
                // containing "not enough coins".
                Check(catcher.Count == unexpected && (unexpected == 0 || catcher.First.Contains("not enough coins")),
                    $"tap sound buy: no engine error along the way but the expected refusal ({catcher.First})");
            }
            finally
            {
                AudioManager.TestPlayCallback = callbackBefore;
                MotionSettings.ReducedMotion = reducedBefore;
                // Clearing owned cosmetics keeps the sound bought here out of later checks.
                Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
                settings.SetTapSound(soundBefore);
                settings.SetSfxEnabled(sfxBefore);
                OS.RemoveLogger(catcher);
                host.QueueFree();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
        }

        /// <summary>
        /// Which pill states the drawer gives a sound, before any server: what each
        /// sound costs, that a level-60 player never sees a paid chip or a lock, and
        /// that a chosen sound not owned plays Bubble pop while in use.
        /// </summary>
        private void CheckTapSoundBuyStates()
        {
            // Prices are listed in TapSound.All order, so this also fixes the order of the seven
            // sounds the pill indexes below rely on.
            Check(TapSound.All.Select(s => s.PriceCoins).SequenceEqual(new[] { 0, 0, 100, 150, 200, 250, 300 }),
                "tap sound buy: Wood and Bubble pop free; Tiny bubbles 100, Felt 150, 8-bit pickup 200, " +
                "Paper flick 250, Coin blip 300");
            // Resolve(id, level, bought): paper bought at level 0 gives paper; paper not bought at
            // level 0 falls back to Bubble; not bought at level 40 gives paper again.
            Check(TapSound.Resolve("paper", 0, true).Id == "paper"
                  && TapSound.Resolve("paper", 0, false) == TapSound.Bubble
                  && TapSound.Resolve("paper", 40, false).Id == "paper",
                "tap sound buy: a sound plays once bought OR its level is cleared, otherwise Bubble pop");

            // Pills for a player at level 25 who chose Wood and owns only "paper" (index 5)
            // through the predicate.
            var owned = LookDrawer.TapSoundPills("wood", 25, id => id == "paper");
            Check(owned[0].State == PillState.InUse && owned[1].State == PillState.Use
                  && owned[2].State == PillState.Use && owned[3].State == PillState.Use
                  && owned[5].State == PillState.Use,
                "tap sound buy: free, level-unlocked and bought sounds are owned (Use)");
            // Index 4 (price 200) and index 6 (price 300) stay for sale, with lock texts for
            // levels 30 and 60.
            Check(owned[4].State == PillState.Buy && owned[4].LockText == "Level 30 · or"
                  && owned[4].PriceText == "200" && owned[6].State == PillState.Buy
                  && owned[6].LockText == "Level 60 · or" && owned[6].PriceText == "300",
                $"tap sound buy: a locked sound shows \"Level 30 · or\" and its price " +
                $"({owned[4].LockText} / {owned[4].PriceText})");

            // Choosing the bought paper makes it the single In use pill.
            owned = LookDrawer.TapSoundPills("paper", 25, id => id == "paper");
            Check(owned[5].State == PillState.InUse
                  && owned.Count(p => p.State == PillState.InUse) == 1,
                "tap sound buy: a bought sound can be the one in use");
            // Coin is chosen but not owned at level 25, so Bubble (index 1) is In use and Coin
            // still shows Buy.
            owned = LookDrawer.TapSoundPills("coin", 25, id => id == "paper");
            Check(owned[1].State == PillState.InUse && owned[6].State == PillState.Buy,
                "tap sound buy: a chosen sound not owned plays Bubble pop");

            // At level 60 a null ownership predicate is passed, and every pill must still be Use
            // or In use.
            owned = LookDrawer.TapSoundPills("wood", 60, null);
            Check(owned.All(p => p.State == PillState.Use || p.State == PillState.InUse),
                "tap sound buy: at level 60 nothing is for sale");
        }

        /// <summary>
        /// The buy flow against the offline server: the top-up drawer with 50 coins,
        /// the Buy/Not now confirm, the one purchase with kind tapsound, "Not enough
        /// coins" opening the top-up drawer with the real balance, and the one-pill
        /// refresh on success.
        /// </summary>
        private async Task<int> CheckTapSoundBuyFlow(Control host, UserSettings settings)
        {
            // Picks the last sound that is still locked at the player's cleared level but is in
            // the reachable set; if none qualifies, the flow is skipped and no error is expected.
            int best = Progress.Instance.HighestClearedLevel;
            TapSound target = TapSound.All.LastOrDefault(s => s.UnlockLevel > best
                && TapSound.CurrentReachableBy(best).Contains(s));
            if (target == null)
            {
                Check(true, $"tap sound buy: (skipped the drawer flow: every sound is unlocked at level {best})");
                return 0;
            }
            // The target's position in TapSound.All is also its pill index in the row.
            int index = Array.IndexOf(TapSound.All, target);
            List<string> played = new List<string>();
            // Each file the audio manager plays is recorded, so previews can be checked without
            // sound.
            AudioManager.TestPlayCallback = played.Add;
            // Starts owning nothing with Wood chosen, so the target is surely unowned.
            Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
            settings.SetTapSound("wood");

            using FakeEconomy server = new FakeEconomy { Coins = 50, ServerHighestCleared = best };
            // Refreshing the wallet makes the client's balance match the fake server before the
            // drawer opens.
            OnlineEconomy.RefreshWallet(null);
            LookDrawer drawer = LookDrawer.Open(host);
            Check(drawer != null, "tap sound buy: (setup) the Look drawer opens");
            if (drawer == null)
            {
                return 0;
            }
            // Waits up to 30 frames for the open slide, so presses hit the settled row.
            for (int w = 0; w < 30 && drawer.IsAnimating; w++)
            {
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
            var row = drawer.TapSounds;
            // A press and a release at the same point of the tap sounds row: a tap.
            void PressTapSoundAt(Vector2 at)
            {
                row.Press(at);
                row.Release(at);
            }
            row.ScrollToShow(index, instant: false);
            Check(row.StateOf(index) == PillState.Buy,
                $"tap sound buy: {target.Name} shows its price in the row");
            // The price CHIP is the button: a press on it reaches the buy path without
            // entering preview. It sits on the pill's right end.
            Rect2 chip = row.PriceChipRect(index);
            // The chip must be wider than 40 px, start right of the pill's center and end within
            // the pill's right edge.
            Check(chip.Size.X > 40f && chip.End.X <= row.PillCenter(index).X + row.PillWidth / 2f
                  && chip.Position.X > row.PillCenter(index).X,
                $"tap sound buy: the price chip sits at the pill's right end ({chip})");

            // A tap on the pill previews the sound; it never asks and never buys.
            PressTapSoundAt(row.PillCenter(index) - new Vector2(row.PillWidth / 4f, 0));
            // That tap was a quarter pill width left of center, away from the chip: it only
            // previews and makes no purchase call.
            Check(played.Contains(target.File) && drawer.BuyConfirm == null
                  && server.CountCalls("purchase") == 0,
                "tap sound buy: a tap on the pill previews the sound and asks nothing");

            // A press on the price: not enough coins, so the add coins drawer opens.
            PressTapSoundAt(chip.GetCenter());
            // 50 coins is less than the price, so the chip opens the top-up drawer instead of a
            // confirm.
            Check(TopUpDrawer.Current != null && drawer.BuyConfirm == null
                  && server.CountCalls("purchase") == 0,
                "tap sound buy: with 50 coins the price opens the top-up drawer");
            // The top-up drawer's Earn is pressed through its test hook, and a frame passes before
            // the next step.
            TopUpDrawer.Current?.PressEarnForTest();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // Enough coins now: the same press asks about the sound.
            server.Coins = 1000;
            // With 1000 coins refreshed into the client, the same chip press now shows the
            // confirm.
            OnlineEconomy.RefreshWallet(null);
            PressTapSoundAt(chip.GetCenter());
            ConfirmModal dialog = drawer.BuyConfirm;
            // For a 300-coin Coin blip target, the body would read "Buy Coin blip for 300 coins?";
            // no purchase is sent until Buy.
            Check(dialog != null && dialog.Title == "Tap sound"
                  && dialog.Body == $"Buy {target.Name} for {target.PriceCoins} coins?"
                  && dialog.ConfirmLabel == "Buy" && dialog.CancelLabel == "Not now"
                  && server.CountCalls("purchase") == 0,
                $"tap sound buy: the price asks \"{dialog?.Body}\" (Buy / Not now)");
            // Not now cancels; the pill must still show Buy.
            dialog?.OnCancel();
            Check(drawer.BuyConfirm == null && server.CountCalls("purchase") == 0
                  && row.StateOf(index) == PillState.Buy,
                "tap sound buy: Not now closes the confirm and buys nothing");

            // Too few coins while confirming: the server refuses with "Not enough
            // coins" and the add coins flow opens; nothing is owned, the sound stays Wood.
            server.Coins = 10;
            // The server drops to 10 without a wallet refresh, so the client still believes 1000
            // and shows the confirm; Buy then reaches the server, which refuses.
            PressTapSoundAt(chip.GetCenter());
            // The null-conditional call means a missing confirm fails the check below instead of
            // throwing.
            drawer.BuyConfirm?.OnConfirm();
            // After the refusal the client balance must show the server's real 10 coins, with
            // nothing owned and Wood still chosen.
            Check(TopUpDrawer.Current != null
                  && !TapSound.IsBought(target.Id) && settings.TapSound == "wood"
                  && Progress.Instance.Coins == 10,
                "tap sound buy: the server's \"Not enough coins\" opens the top-up drawer with the real balance");
            TopUpDrawer.Current?.PressEarnForTest();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // The success path: one purchase with kind tapsound, the sound bought,
            // chosen and tried, the pill flips to In use, and a later press asks nothing.
            server.Coins = 1000;
            OnlineEconomy.RefreshWallet(null);
            played.Clear();
            // The played list was cleared just before, so a recorded file here proves the bought
            // sound was tried after the purchase.
            PressTapSoundAt(chip.GetCenter());
            drawer.BuyConfirm?.OnConfirm();
            var call = server.Calls.LastOrDefault(c => c.Rpc == "purchase");
            // The purchase payload is matched as JSON text for the tapsound kind and the target's
            // id.
            Check(call.Payload != null && call.Payload.Contains("\"kind\":\"tapsound\"")
                  && call.Payload.Contains("\"item_id\":\"" + target.Id + "\""),
                $"tap sound buy: Buy sends one purchase of kind tapsound ({call.Payload})");
            // Coins must drop by exactly the price, e.g. 1000 - 300 = 700, and the pill flips to
            // In use.
            Check(TapSound.IsBought(target.Id) && Progress.Instance.Coins == 1000 - target.PriceCoins
                  && settings.TapSound == target.Id && TapSound.Current == target
                  && played.Contains(target.File) && row.StateOf(index) == PillState.InUse
                  && drawer.BuyConfirm == null,
                $"tap sound buy: bought, it plays, is chosen and in use ({Progress.Instance.Coins} coins left)");
            int calls = server.CountCalls("purchase");
            // A second chip press on the owned sound adds no purchase call and opens no confirm.
            PressTapSoundAt(chip.GetCenter());
            Check(server.CountCalls("purchase") == calls && drawer.BuyConfirm == null
                  && settings.TapSound == target.Id,
                "tap sound buy: an owned sound never asks to be bought again");

            // Performance: drawing a row of price chips allocates nothing after the first frame.
            Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
            // A level-0 Wood row with nothing owned shows price chips on the paid pills; the first
            // draw warms up caches.
            row.SetPills(LookDrawer.TapSoundPills("wood", 0, null));
            row.Notification((int)CanvasItem.NotificationDraw);
            // Sixty more draw notifications must allocate nothing on this thread.
            long b0 = GC.GetAllocatedBytesForCurrentThread();
            for (int w = 0; w < 60; w++)
            {
                row.Notification((int)CanvasItem.NotificationDraw);
            }
            long restDelta = GC.GetAllocatedBytesForCurrentThread() - b0;
            Check(restDelta == 0,
                $"tap sound buy perf: 60 frames of a row with price chips allocate 0 bytes ({restDelta} B)");

            drawer.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Matches the single "not enough coins" error logged by the refused purchase.
            return 1; // the one expected "Not enough coins" engine-error log
        }

        /// <summary>
        /// The tap sounds: choosing and saving, the unlocks, the files, the chosen
        /// sound in a level, nothing allocated afterwards, and the carousels.
        /// </summary>
        private async Task CheckTapSounds()
        {
            // Snapshot of the tap sound, gold entrance, SFX, motion and audio-callback state
            // changed by the tap sound checks.
            UserSettings settings = UserSettings.Instance;
            string soundBefore = settings.TapSound;
            GoldEntranceStyle goldBefore = settings.GoldEntrance;
            bool sfxBefore = settings.SfxEnabled;
            bool reducedBefore = MotionSettings.ReducedMotion;
            Action<string> callbackBefore = AudioManager.TestPlayCallback;
            EngineErrorCatcher catcher = new EngineErrorCatcher();
            OS.AddLogger(catcher);
            try
            {
                settings.SetSfxEnabled(true);
                MotionSettings.ReducedMotion = false;

                CheckTapSoundSetting(settings);
                CheckTapSoundUnlocks();
                CheckTapSoundFiles();
                await CheckTapSoundInLevel(settings);
                CheckTapSoundNoAllocation(settings);
                await CheckTapSoundCarousels(settings);

                // Unlike the buy check, no engine error is expected here at all.
                Check(catcher.Count == 0, $"tap sounds: no engine error along the way ({catcher.First})");
            }
            finally
            {
                AudioManager.TestPlayCallback = callbackBefore;
                MotionSettings.ReducedMotion = reducedBefore;
                settings.SetTapSound(soundBefore);
                settings.SetGoldEntrance(goldBefore);
                settings.SetSfxEnabled(sfxBefore);
                OS.RemoveLogger(catcher);
            }
        }

        /// <summary>
        /// Checks that loading falls back to Bubble pop for missing, unknown, null and old Wood
        /// values, and that each sound survives a save and load.
        /// </summary>
        private void CheckTapSoundSetting(UserSettings settings)
        {
            // A fresh setting and an old save without the key: Bubble pop, not Wood.
            UserSettings parsed = new UserSettings();
            Check(parsed.TapSound == "bubble", "tap sounds: the default is Bubble pop");
            // A save holding only SfxEnabled has no TapSound key and must still give Bubble pop.
            parsed.ApplySerializedForTest("{\"SfxEnabled\":true}");
            Check(parsed.TapSound == "bubble", "tap sounds: a save from before the setting loads as Bubble pop");
            parsed.ApplySerializedForTest("{\"TapSound\":\"kazoo\"}");
            Check(parsed.TapSound == "bubble", "tap sounds: an unknown id loads as Bubble pop");
            parsed.ApplySerializedForTest("{\"TapSound\":null}");
            Check(parsed.TapSound == "bubble", "tap sounds: a null id loads as Bubble pop");
            // A save written when Wood was the default is rewritten once.
            parsed.ApplySerializedForTest("{\"TapSound\":\"wood\"}");
            // Wood without the TapSoundDefaultMoved flag counts as the old default and is
            // rewritten to Bubble pop.
            Check(parsed.TapSound == "bubble",
                "tap sounds: an old save holding wood and no moved flag becomes Bubble pop, once");
            // With the flag present, Wood was a real choice and is kept; it resolves to Wood at
            // level 0 without a purchase.
            parsed.ApplySerializedForTest("{\"TapSound\":\"wood\",\"TapSoundDefaultMoved\":true}");
            Check(parsed.TapSound == "wood"
                  && TapSound.Resolve("wood", 0, false) == TapSound.Wood,
                "tap sounds: Wood picked after the move stays Wood, owned from the start");
            // The parsed settings object was made with new for these loads only, so it is freed
            // here.
            parsed.Free();
            // For each sound: save, switch to a different id (Bubble when testing Wood, otherwise
            // Wood) so the load must change the value, then load and compare.
            foreach (TapSound sound in TapSound.All)
            {
                settings.SetTapSound(sound.Id);
                string saved = settings.SerializeForTest();
                settings.SetTapSound(sound.Id == "wood" ? "bubble" : "wood");
                settings.ApplySerializedForTest(saved);
                Check(settings.TapSound == sound.Id, $"tap sounds: {sound.Name} saves and loads");
            }
            // Setting an unknown id stores Bubble pop rather than the raw string.
            settings.SetTapSound("kazoo");
            Check(settings.TapSound == "bubble", "tap sounds: choosing an unknown id stores Bubble pop");
        }
    }
}
