/*
 * Renders store screenshots of the streak drawer by driving the real home screen inside an
 * offscreen SubViewport. Run saves the palette and streak state, calls Shoot for each theme, scale
 * and streak combination, then restores both and quits. Shoot injects the streak, opens the sheet
 * through the profile popup's buttons, saves the image and closes the sheet with Escape.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Store-shot generator for the BottomDrawer presentation of StreakSheet, opened
/// from the profile popup on the home screen. Four shots per theme: an empty and a
/// running streak, each at 1x and at 1.5x.
/// </summary>
public partial class StreakDrawerShot : Node
{
    /// <summary>
    /// Logical canvas size: each viewport renders at Base times scale but keeps Base as its 2D
    /// size, so 1.5x gives 1080x1920 pixels with the same layout.
    /// </summary>
    private static readonly Vector2I Base = new(720, 1280);

    public override void _Ready() => Run();

    private async Task Run()
    {
        // Reads user args of the form key=value; splitting at most in two keeps any later '=' in
        // the value, and arguments without '=' are dropped.
        Dictionary<string, string> args = OS.GetCmdlineUserArgs()
            .Select(a => a.Split('=', 2))
            .Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => p[1]);
        string outDir = args.GetValueOrDefault("out", "C:/Users/builder/Dropbox/ArrowFlow-dev-shots/streak-drawer");
        DirAccess.MakeDirRecursiveAbsolute(outDir);
        bool wasDark = RouteStyle.IsDark;

        Progress progress = Progress.Instance;
        int curBefore = progress.StreakCurrent;
        int bestBefore = progress.StreakBest;
        bool countedBefore = progress.StreakCountedToday;

        foreach (bool dark in new[] { false, true })
        {
            RouteStyle.ApplyPalette(dark);
            foreach (float scale in new[] { 1f, 1.5f })
            {
                // (current, best): an empty streak, and a running one with a higher
                // record.
                foreach ((int current, int best) in new[] { (0, 0), (14, 20) })
                {
                    // File names follow theme_scale_currentd, for example dark_1.5x_14d.
                    await Shoot(outDir, $"{(dark ? "dark" : "light")}_{(scale == 1f ? "1x" : "1.5x")}_{current}d", scale, current, best);
                }
            }
        }

        RouteStyle.ApplyPalette(wasDark);
        // Each Shoot overwrites the streak, so the values captured before the loop are put back
        // here.
        progress.ApplyServerStreak(curBefore, bestBefore, countedBefore);
        GD.Print($"STREAK DRAWER SHOTS SAVED to {outDir}"); GetTree().Quit(0);
    }

    private async Task Shoot(string outDir, string name, float scale, int current, int best)
    {
        Progress.Instance.ApplyServerStreak(current, best, false);

        var sub = new SubViewport { Size = new Vector2I((int)(Base.X * scale), (int)(Base.Y * scale)), Size2DOverride = Base, Size2DOverrideStretch = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        AddChild(sub);
        sub.AddChild(new ColorRect { Color = RouteStyle.Background, Size = Base });

        HomeScreen home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
        sub.AddChild(home);
        await Wait(0.8);
        // Frees any drawer the home screen already holds after loading, so the streak sheet is the
        // only one shown; ToArray snapshots the list before freeing.
        foreach (BottomDrawer stale in home.GetChildren(false).OfType<BottomDrawer>().ToArray())
        {
            stale.QueueFree();
        }

        home.GetNode<Button>("TopBar/ProfileBtn").EmitSignal(BaseButton.SignalName.Pressed);
        await Wait(0.5);
        ProfilePopup.Open.GetNode<Button>("StreakBtn").EmitSignal(BaseButton.SignalName.Pressed);
        await Wait(0.8);

        Save(sub, outDir, name);

        // Close the sheet the way a player would, with Esc, before the viewport goes.
        StreakSheet.Current?._UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = Key.Escape });
        await Wait(0.4);
        sub.QueueFree();
        // Waits one frame so the freed viewport is gone before the next shot builds its own.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private async Task Wait(double seconds)
        => await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

    private static void Save(SubViewport sub, string dir, string name)
    {
        string path = $"{dir}/{name}.png";
        sub.GetTexture().GetImage().SavePng(path);
        GD.Print($"SHOT {path}");
    }
}
