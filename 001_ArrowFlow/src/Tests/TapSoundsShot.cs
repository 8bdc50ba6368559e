using System;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// Dev screenshots of the Game Look drawer's tap-sound settings
/// row + live preview (in-game only): at the top (own row,
/// Sound 1 + Sound 2 + the bar, then Gold looks below) and
/// scrolled down (the bar's a column matching the two rows' exit
/// rails), in both themes. Headless; run with --headless --quit.
public partial class TapSoundsShot : Node
{
    private const string OutDir = "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/tap-sounds";

    public override void _Ready()
    {
        // Not awaited: _Ready returns at once, and the shots are taken over the following frames.
        Run();
    }

    private async System.Threading.Tasks.Task Frames(int n = 3)
    {
        for (int i = 0; i < n; i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private void Save(string name)
    {
        string path = $"{OutDir}/{name}.png";
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print($"SHOT {path}");
    }

    private async System.Threading.Tasks.Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        // Capture the theme, tap sound and gold look before anything changes, so the three
        // restores at the end put the player's settings back.
        bool wasDark = RouteStyle.IsDark;
        var settings = UserSettings.Instance;
        string soundWas = settings.TapSound;
        GoldEntranceStyle goldWas = settings.GoldEntrance;
        // Pin a known tap sound and gold look for the captures;
        // the player's own choices are restored at the end.
        settings.SetTapSound("bubble");
        settings.SetGoldEntrance(GoldEntranceStyle.RailSwoosh);
        foreach (bool dark in new[] { false, true })
        {
            RouteStyle.ApplyPalette(dark);
            string tag = dark ? "dark" : "light";
            var bg = new ColorRect { Color = RouteStyle.Background };
            bg.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            AddChild(bg);
            LookDrawer drawer = LookDrawer.Open(bg);
            // Wait 0.6 s before capturing so the drawer has settled; this timer runs even while
            // the tree is paused and on idle time, not physics time.
            await ToSignal(GetTree().CreateTimer(0.6, true, false, false), SceneTreeTimer.SignalName.Timeout);
            // Top exhibit: scrolled to the bottom (the drawing's
            // long).
            drawer.Scroll.ScrollVertical = 100000;
            // Let three frames render so the new scroll offset is drawn before the viewport image
            // is read.
            await Frames();
            Save($"tap-sounds-start-{tag}");
            // Secondary exhibit: scrolled down, so both rows show
            // their bars as columns level with the rails.
            drawer.TapSounds.ScrollToShow(drawer.TapSounds.Count - 1, instant: true);
            drawer.GoldLooksRow.ScrollToShow(2, instant: true);
            await Frames();
            Save($"tap-sounds-scrolled-{tag}");
            // Free the background, and the drawer opened on it, before the next theme; the two
            // frames give the freed nodes time to leave the tree.
            bg.QueueFree();
            await Frames(2);
        }
        settings.SetTapSound(soundWas);
        settings.SetGoldEntrance(goldWas);
        RouteStyle.ApplyPalette(wasDark);
        GetTree().Quit(0);
    }
}
