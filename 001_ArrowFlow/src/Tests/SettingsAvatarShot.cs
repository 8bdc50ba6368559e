/*
 * Reads key=value user arguments for the palette and output folder, applies the palette, then
 * hands off to a Director node attached to the scene root. The Director sets an avatar, loads the
 * Home scene and waits a fixed number of frames before each capture. It saves the Home top bar,
 * then the opened settings panel, then the profile popup, and quits.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests
{
    /// <summary>
    /// Profile-avatar affordance battery: the Home top bar (gear/settings/how-to-play
    /// on the LEFT, profile plate RIGHT), the settings top bar (back/profile/how-to-play
    /// LEFT, wordmark RIGHT), then the settings profile popup with its category tabs.
    ///
    ///   godot --headless --path . --resolution 720x1280 -- --settingsavatarshot
    /// </summary>
    public partial class SettingsAvatarShot : Node
    {
        public override void _Ready()
        {
            // Arguments without an '=' are dropped, and a repeated key makes ToDictionary throw.
            var f = OS.GetCmdlineUserArgs().Select(a => a.Split('=', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => p[1]);
            // Any value other than "dark", or no theme argument at all, selects the light palette.
            bool dark = f.GetValueOrDefault("theme") == "dark";
            string outDir = f.GetValueOrDefault("out",
                ProjectSettings.GlobalizePath("user://shots/settings-avatar"));
            DirAccess.MakeDirRecursiveAbsolute(outDir);
            RouteStyle.ApplyPalette(dark);

            var director = new Director { OutDir = outDir, Prefix = dark ? "dark_" : "light_" };
            // The add is deferred because the root cannot take new children while it is still
            // setting up its own. Living under the root, the Director stays alive after
            // ChangeSceneToFile swaps the current scene.
            GetTree().Root.CallDeferred(Node.MethodName.AddChild, director);
        }

        private partial class Director : Node
        {
            public string OutDir = "";
            public string Prefix = "";

            public override async void _Ready()
            {
                try { await Run(); }
                catch (System.Exception e) { GD.PushError("SETTINGS AVATAR SHOTS FAILED: " + e); GetTree().Quit(1); }
            }

            private async Task Frames(int n)
            {
                for (int i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }

            private void Save(string name)
            {
                string path = OutDir + "/" + Prefix + name;
                GetTree().Root.GetTexture().GetImage().SavePng(path);
                GD.Print("SHOT " + path);
            }

            private async Task Run()
            {
                // The avatar is set before Home loads, so the profile plate shows it in the first
                // shot.
                UserSettings.Instance.SetAvatar(5);
                GetTree().ChangeSceneToFile("res://src/Gameplay/HomeScreen.tscn");
                await Frames(120);
                var home = (HomeScreen)GetTree().CurrentScene;
                Save("01_home_top_bar.png");

                SettingsPanel.Toggle(home, true);
                await Frames(30);
                Save("02_settings_top_bar.png");

                // Single throws unless exactly one SettingsPanel exists. The catch in _Ready then
                // ends the run with exit code 1.
                var panel = home.GetChildren(false).OfType<SettingsPanel>().Single();
                panel.GetNode<Button>("ProfileBtn").EmitSignal(BaseButton.SignalName.Pressed);
                await Frames(30);
                Save("03_settings_profile_popup.png");
                GetTree().Quit();
            }
        }
    }
}
