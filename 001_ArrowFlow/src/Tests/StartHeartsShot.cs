using Godot;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Gameplay;

namespace ArrowFlow.Tests;

/// <summary>Start-screen screenshots for the new-account starting-hearts change: the home
/// screen's hearts label and caption for a new account in abstainer mode, light & dark, in the
/// 540x960 sim:
///   godot --resolution 540x960 --quit-after 600 res://tests/shots/StartHeartsShot.tscn -- out=...
public partial class StartHeartsShot : Node
{
    public override void _Ready() { _ = Run(); }

    async Task Run()
    {
        // Each argument splits on its first '=' only, so a value may hold '='. Arguments without
        // '=' are dropped, and a repeated key makes ToDictionary throw.
        var args = OS.GetCmdlineUserArgs().Select(s => s.Split('=', 2))
            .Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        string outDir = args.GetValueOrDefault("out", "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/start-hearts");
        DirAccess.MakeDirRecursiveAbsolute(outDir);
        // Fixes the window at 540x960 so shots match the sim size even when the command line gives
        // another resolution.
        DisplayServer.WindowSetSize(new Vector2I(540, 960), 0);
        await Wait(0.5);

        // A new account in abstainer mode; the previous run mode is restored afterwards.
        var settings = ArrowFlow.Core.UserSettings.Instance;
        var modeBefore = settings.SelectedRunMode;
        // The finally restores the earlier run mode even when a load or a save throws.
        try
        {
            settings.SetRunMode(ArrowFlow.Core.RunMode.Hardcore);
            foreach (bool dark in new[] { false, true })
            {
                ArrowFlow.UI.RouteStyle.ApplyPalette(dark);
                string theme = dark ? "dark" : "light";
                var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
                AddChild(home);
                // The wait lets the home screen load and settle before the capture.
                await Wait(0.8);
                GetViewport().GetTexture().GetImage()
                    .SavePng(outDir + "/new_account_hearts_" + theme + ".png");
                GD.Print($"new account {theme}: bank={ArrowFlow.Core.Progress.Instance.BankDroplets}"
                         + $" label=\"{home.HeartsLabelText}\" caption=\"{home.HeartsCaptionText}\"");
                // The short wait after freeing lets the old home screen leave the tree before the
                // next theme's screen is added.
                home.QueueFree();
                await Wait(0.3);
            }
        }
        finally
        {
            settings.SetRunMode(modeBefore);
        }
        GD.Print("START HEARTS SHOTS SAVED to " + outDir);
        GetTree().Quit(0);
    }

    async Task Wait(double seconds) =>
        await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);
}
