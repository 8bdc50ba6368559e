using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using System.Threading.Tasks;

namespace ArrowFlow.Tests
{
    /// <summary>
    /// Headless screenshot battery for the Android visible-gesture-bar safe area.
    ///
    /// Run:
    ///   godot --headless --path . --resolution 720x1280 -- --safeareashot
    ///
    /// Forces a 64px top / 34px bottom safe inset, then renders Home, active
    /// Level, and Shop for both palettes. Proves the viewer-specific geometry
    /// reaches the real scenes rather than only the constants.
    /// </summary>
    public partial class SafeAreaShot : Node
    {
        private const string OutDir = "C:/Users/builder/Dropbox/ArrowFlow-dev-shots/android-back-safearea";

        public override async void _Ready()
        {
            try { await Run(); }
            catch (System.Exception e) { GD.PushError("SAFE AREA SHOTS FAILED: " + e); GetTree().Quit(1); }
        }

        /// <summary>
        /// Awaited from the async void _Ready, so the node keeps running across
        /// timer awaits until Quit ends the process.
        /// </summary>
        private async Task Run()
        {
            DirAccess.MakeDirRecursiveAbsolute(OutDir);
            // Captured so the global palette is put back after the loop; ApplyPalette is
            // process-wide state.
            bool wasDark = RouteStyle.IsDark;

            // Safe rect is the 720x1280 screen minus 64 top and 34 bottom, giving height 1182
            // starting at y=64.
            SafeArea.Set(new Rect2I(0, 64, 720, 1280 - 64 - 34), new Vector2I(720, 1280));

            foreach (bool dark in new[] { true, false })
            {
                RouteStyle.ApplyPalette(dark);
                string theme = dark ? "dark" : "light";

                var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn")
                    .Instantiate<HomeScreen>();
                AddChild(home);
                // Delay lets the scene lay out and animate in before capture; shorter waits risk
                // catching a half-built frame.
                await Wait(1.5);
                Save($"home_{theme}");
                home.QueueFree();
                // Gap after QueueFree so the freed scene is gone before the next one is added and
                // captured.
                await Wait(0.3);

                // Level scene expects a started run, so a casual game is begun before instancing
                // it.
                GameManager.Instance.StartCasual(3);
                var level = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn")
                    .Instantiate<LevelScene>();
                AddChild(level);
                await Wait(1.0);
                Save($"level_{theme}");
                level.QueueFree();
                await Wait(0.3);

                var shop = new ShopPanel();
                AddChild(shop);
                await Wait(1.0);
                Save($"shop_{theme}");
                shop.QueueFree();
                await Wait(0.3);
            }

            // An empty rect clears the forced inset so later scenes see no safe area.
            SafeArea.Set(new Rect2I(), new Vector2I(720, 1280));
            RouteStyle.ApplyPalette(wasDark);
            GD.Print($"SAFE AREA SHOTS SAVED to {OutDir}");
            GetTree().Quit(0);
        }

        private async Task Wait(double seconds)
        {
            // Second argument true keeps the timer running while the tree is paused.
            await ToSignal(GetTree().CreateTimer(seconds, true), "timeout");
        }

        private void Save(string name)
        {
            var img = GetViewport().GetTexture().GetImage();
            img.SavePng($"{OutDir}/{name}.png");
        }
    }
}
