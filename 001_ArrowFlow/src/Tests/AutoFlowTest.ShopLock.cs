/*
 * Walks the Shop lock end to end. It first checks that Progress marks the Shop unlocked only once
 * the run clears the entry after level 9. It then builds a home screen and a level on a level 5
 * save and presses the coin pill and the music drawer buttons, checking that none opens the Shop,
 * using the audio and haptic test callbacks to count each knock. It rebuilds the home screen,
 * unlocks the Shop and checks the pill returns to normal and opens it. Last, it measures
 * allocations of the pill fill. Every test hook and the run mode are restored in the outer
 * finally, even when a step throws.
 */
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ArrowFlow.Tests {
    public partial class AutoFlowTest : Node {
        private async Task CheckShopLock() {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Progress p = Progress.Instance;
            UserSettings settings = UserSettings.Instance;
            // Saved so the finally can put back the user's run mode, which this test switches to
            // Hardcore partway through.
            RunMode savedRunMode = settings.SelectedRunMode;
            List<string> audioPlays = new List<string>();
            int buzzes = 0;
            // Every played sound key is recorded and every vibration counted, so later checks can
            // require exactly one thud and one buzz per locked tap.
            AudioManager.TestPlayCallback = (key) => audioPlays.Add(key);
            HapticFeedback.TestVibrationCallback = (p) => buzzes++;
            // These static overrides stay in force for the whole test and are reset to null and
            // false in the finally.
            MusicControls.AvailableOverrideForTest = true;
            MotionSettings.ReducedMotion = true;
            HomeScreen home = null;
            // A throwing step must not leak stray panels into the next test.
            try {
                p.ResetProgress();
                // Completion indices are one below the level reached: index 4 gives a level 5
                // save, index 8 reaches level 9 (still locked), and index 9 reaches level 10, the
                // first unlocked state.
                p.ReportCompletion(4, 3, RunMode.Hardcore);
                Check(!p.ShopUnlocked, "shop lock: a level 5 save has the Shop locked");
                p.ReportCompletion(8, 3, RunMode.Hardcore);
                Check(!p.ShopUnlocked, "shop lock: level 9 is still locked");
                p.ReportCompletion(9, 3, RunMode.Hardcore);
                Check(p.ShopUnlocked, "shop lock: clearing level 9 (reaching 10) unlocks it");

                // Back to a locked level 5 save, so the UI checks below all run against the locked
                // Shop.
                p.ResetProgress();
                p.ReportCompletion(4, 3, RunMode.Hardcore);
                // Cleared first so CurrentText can only hold a toast raised by this test's taps.
                InfoToast.ResetForTest();
                home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
                AddChild(home);
                // One frame lets the newly added home screen finish its setup before its buttons
                // are pressed.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

                audioPlays.Clear(); buzzes = 0;
                home.GetNode<Button>("CoinPillBtn").EmitSignal(Godot.BaseButton.SignalName.Pressed);
                Check(!ShopPanel.IsOpen, "shop lock: at level 5 the coin pill opens no Shop");
                Check(audioPlays.Count == 1 && audioPlays[0] == "thud" && buzzes == 1,
                    $"shop lock: the locked tap plays the locked-day thud and a light haptic once " +
                    $"({string.Join(",", audioPlays)}; {buzzes} buzzes)");
                Check(InfoToast.CurrentText == "Shop unlocks at level 10",
                    $"shop lock: the toast says \"Shop unlocks at level 10\" (got \"{InfoToast.CurrentText}\")");
                audioPlays.Clear();
                // The arguments are tap times in milliseconds. 900000 knocks. 900050 and 900100
                // fall inside the 120 ms guard and stay silent. 900121 is 121 ms after the knock
                // at 900000 but only 21 ms after the last tap, so the guard counts from the last
                // knock, not from the last tap.
                Check(!LockedFeedback.ShopOpens(900000ul) && audioPlays.Count == 1, "shop lock: a locked browse tap knocks");
                Check(!LockedFeedback.ShopOpens(900050ul) && !LockedFeedback.ShopOpens(900100ul) && audioPlays.Count == 1,
                    "shop lock: rapid taps within 120 ms play nothing more");
                Check(!LockedFeedback.ShopOpens(900121ul) && audioPlays.Count == 2
                      && InfoToast.CurrentText == "Shop unlocks at level 10" && !ShopPanel.IsOpen,
                    "shop lock: a tap after the guard knocks again, the toast stays the one toast");

                Check(HomeScreen.CoinPillMuted, "shop lock: the coin pill is muted at level 5");
                // Three marks of the muted glyph are checked together: a material is set,
                // processing is disabled so it holds still, and its alpha is 0.55.
                Check(home.CoinIconForTest.Material != null && home.CoinIconForTest.ProcessMode == Node.ProcessModeEnum.Disabled
                      && Mathf.IsEqualApprox(home.CoinIconForTest.Modulate.A, 0.55f),
                    "shop lock: the coin glyph is greyed, faded to DisabledIconAlpha and holds still");
                // While locked the fill is PanelInset with alpha 0.55. Unlocked, it is PanelInset
                // unchanged.
                Check(HomeScreen.CoinPillFill(true) == new Color(RouteStyle.PanelInset, 0.55f)
                      && HomeScreen.CoinPillFill(false) == RouteStyle.PanelInset,
                    "shop lock: the pill fill uses the muted panel color only while locked");
                int coins0 = p.Coins;
                // Every wallet value except coins is passed back unchanged, so the only effect is
                // +30 coins. The check then shows that earning coins neither unlocks the Shop nor
                // un-mutes the pill.
                p.ApplyWallet(coins0 + 30, p.BankDroplets, p.ShieldCount, 0, DateTime.UtcNow, false);
                Check(p.Coins == coins0 + 30 && HomeScreen.CoinPillMuted,
                    "shop lock: coins still add up while the Shop is locked");

                // The music drawer: its button is a link to the Shop, so at level 5 it is gone.
                var topBar = home.GetChildren(false).OfType<TopBar>().Single();
                topBar.GetNode<Button>("LeftIcon0").EmitSignal(Godot.BaseButton.SignalName.Pressed);
                MusicDrawer md = MusicDrawer.Current;
                // A "Done" label in place of a Shop link is how the drawer shows that the Shop is
                // locked.
                Check(md != null && md.ActionText == "Done",
                    $"shop lock: the music drawer offers no Shop link at level 5 (\"{md?.ActionText}\")");
                // The same button that would link to the Shop; while locked it must only close the
                // drawer.
                md?.ButtonNamed("GetMoreBtn").EmitSignal(Godot.BaseButton.SignalName.Pressed);
                for (int i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);   // the drawer's fade-out, then freed
                Check(!ShopPanel.IsOpen && MusicDrawer.Current == null,
                    "shop lock: ...its button only closes the drawer");

                // Same rule in a level: no Shop link, so no Shop panel over the board.
                LevelScene level = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
                AddChild(level);
                try {
                    // A single two-cell arrow is the smallest board needed to start a level whose
                    // top bar can be used.
                    ArrowPath[] path = { new ArrowPath(0, new[] { new GridPos(2, 1), new GridPos(1, 1) }) };
                    GameManager.Instance.StartLevel(new Level(-32, 0, 6, 7, GameMode.Casual, path));
                    level.RefreshGrid();
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                    // In a level the drawer button is the fourth left icon, not the first as on
                    // the home screen.
                    level.GetNode<Button>("UI/TopBar/LeftIcon3").EmitSignal(Godot.BaseButton.SignalName.Pressed);
                    md = MusicDrawer.Current;
                    Check(md != null && md.ActionText == "Done",
                        $"shop lock: in a level the music drawer offers no Shop link at level 5 (\"{md?.ActionText}\")");
                    // Escape is sent straight to the drawer's key handler to close it without
                    // going through the input system.
                    md?._UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = Key.Escape });
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                } finally {
                    // Closes any Shop panel opened over the level before the level is freed, so
                    // none outlives it.
                    if (ShopPanel.IsOpen) ShopPanel.Toggle(level, true);
                    level.QueueFree();
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                }
                // The rebuilt home screen is created in Hardcore run mode. The saved mode is put
                // back below, before the unlock.
                settings.SetRunMode(RunMode.Hardcore);
                home.QueueFree();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

                // The Shop at level 10: the hearts button and the coin pill go back to it.
                home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
                AddChild(home);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

                // Skipped when a hardcore economy is active, because then the hearts button has no
                // Shop to open.
                if (OnlineEconomy.ActiveHardcore == null) {   // a hardcore runner's hearts button doesn't open the Shop
                    home.HeartsButton.EmitSignal(Godot.BaseButton.SignalName.Pressed);
                    Check(ShopPanel.IsOpen, "shop lock: at level 5 the hearts button still opens the Shop to refill");
                    foreach (var sp in home.GetChildren(false).OfType<ShopPanel>()) sp.QueueFree();
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                }
                settings.SetRunMode(savedRunMode);
                // The pill check follows straight after the unlock with no frame wait, so the look
                // must update at once.
                p.ReportCompletion(9, 3, RunMode.Hardcore);
                Check(!HomeScreen.CoinPillMuted && home.CoinIconForTest.Material == null
                      && home.CoinIconForTest.ProcessMode == Node.ProcessModeEnum.Inherit,
                    "shop lock: reaching level 10 restores the coin pill's colors at once");
                audioPlays.Clear();
                home.GetNode<Button>("CoinPillBtn").EmitSignal(Godot.BaseButton.SignalName.Pressed);
                Check(ShopPanel.IsOpen && !audioPlays.Contains("thud"), "shop lock: at level 10 the coin pill opens the Shop");
                foreach (var sp in home.GetChildren(false).OfType<ShopPanel>()) sp.QueueFree();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                // Returns to a locked save so the allocation loop measures the muted branch.
                p.ResetProgress();
                p.ReportCompletion(4, 3, RunMode.Hardcore);

                // Muting is a shade, not an allocation: the per-frame look costs nothing.
                Color warm = default;
                // The warm-up calls keep first-call runtime costs out of the measured byte count.
                for (int i = 0; i < 20; i++) warm = HomeScreen.CoinPillFill(!p.ShopUnlocked, 1f);   // warm up first
                // This counts heap bytes allocated on this thread. Color is a struct, so a delta
                // of 0 over 2000 calls means the fill is computed with no allocation.
                long before = System.GC.GetAllocatedBytesForCurrentThread();
                for (int i = 0; i < 2000; i++) warm = HomeScreen.CoinPillFill(!p.ShopUnlocked, (i % 2000) / 2000f);
                long bytes = System.GC.GetAllocatedBytesForCurrentThread() - before;
                // Checking warm.A keeps the loop's result in use.
                Check(bytes == 0 && warm.A >= 0f,
                    $"shop lock: the muted pill look allocates nothing per frame ({bytes} B)");
            } finally {
                // If a throw came right after the first home screen was queued for freeing, home
                // may still point to it, and IsInstanceValid keeps the cleanup from touching a
                // freed node.
                if (home != null && GodotObject.IsInstanceValid(home)) {
                    foreach (var sp in home.GetChildren(false).OfType<ShopPanel>()) sp.QueueFree();
                    home.QueueFree();
                }
                settings.SetRunMode(savedRunMode);
                AudioManager.TestPlayCallback = null;
                HapticFeedback.TestVibrationCallback = null;
                MusicControls.AvailableOverrideForTest = null;
                MotionSettings.ReducedMotion = false;
                InfoToast.ResetForTest();
                // One frame lets the queued frees run before the next test starts.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
        }
    }
}
