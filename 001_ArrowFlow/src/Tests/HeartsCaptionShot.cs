using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>Screenshots the home screen's hearts label and caption: two frames per theme (1 heart
/// refilling, 2 hearts), both palettes, and prints the label/caption text of each. Dev-only fixture;
/// pass out=<dir> to choose the output folder.</summary>
public partial class HeartsCaptionShot : Node
{
    /// <summary>
    /// Run is fire-and-forget; an exception inside it is not observed here, so a failed shot leaves
    /// the app running instead of quitting.
    /// </summary>
    public override void _Ready() { _ = Run(); }

    private async Task Run()
    {
        // Only "key=value" arguments are kept; anything without '=' is dropped, and a repeated key
        // makes ToDictionary throw.
        var userArgs = OS.GetCmdlineUserArgs()
            .Select(a => a.Split('=', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => p[1]);
        string outDir = userArgs.GetValueOrDefault("out", "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/hearts-caption-timer");
        DirAccess.MakeDirRecursiveAbsolute(outDir);
        DisplayServer.WindowSetSize(new Vector2I(540, 960));
        await Wait(0.5);

        // Force hardcore mode with no active hardcore run so the heart slots draw; both are
        // restored afterwards.
        var settings = UserSettings.Instance;
        RunMode modeBefore = settings.SelectedRunMode;
        var activeBefore = OnlineEconomy.ActiveHardcore;
        // Captured together with the active run so the finally block can hand both back in one
        // call.
        bool walletKnownBefore = OnlineEconomy.WalletReadThisSession;
        try
        {
            settings.SetRunMode(RunMode.Hardcore);
            OnlineEconomy.SetActiveHardcoreForTest(null, walletKnown: true);

        // The palette is not restored afterwards, so the last theme applied (dark) stays in effect
        // until quit.
        foreach (bool dark in new[] { false, true })
        {
            RouteStyle.ApplyPalette(dark);
            string theme = dark ? "dark" : "light";
            foreach (int hearts in new[] { 2, 1 })
            {
                // With 1 heart the wallet reports 60*60*1000 = 3,600,000 ms to the next refill;
                // with 2 hearts regen is zero.
                long regenMs = hearts == 1 ? 60L * 60 * 1000 : 0; // 1 heart → 3600 s until the next refill
                Progress.Instance.ApplyWallet(0, hearts, 0, regenMs,
                    System.DateTime.UtcNow, spend: false);
                // A fresh home screen per frame, so it reads the wallet just applied rather than a
                // cached value.
                var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
                AddChild(home);
                await Wait(0.8);
                GetViewport().GetTexture().GetImage().SavePng($"{outDir}/hearts_{hearts}of3_{theme}.png");
                GD.Print($"hearts {hearts} {theme}: label=\"{home.HeartsLabelText}\" caption=\"{home.HeartsCaptionText}\"");
                // QueueFree only frees at frame end; the short wait after keeps two home screens
                // from overlapping in the next capture.
                home.QueueFree();
                await Wait(0.3);
            }
        }
        }
        finally
        {
            settings.SetRunMode(modeBefore);
            OnlineEconomy.SetActiveHardcoreForTest(activeBefore, walletKnownBefore);
        }
        GD.Print("HEARTS CAPTION SHOTS SAVED to " + outDir);
        GetTree().Quit(0);
    }

    private async Task Wait(double seconds)
        => await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);
}
