/*
 * Captures the league intro sheet at 720x1280 and 1080x1920, in each palette. It parses --out the
 * same way as the other shots, stubs the league sender and seeds Progress with one softcore
 * completion. For every size and palette pair it opens the sheet in a fresh full-rect Control,
 * waits, resets toast state, saves the viewport and frees the host. The finally block restores the
 * sender hook and resets progress even if a step throws, though Quit is reached only on success.
 */
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>Evidence stills for the league intro drawer: the opening
/// composition hosted full-width at both phone-class canvas sizes, in both
/// palettes. Args: --out=DIR.</summary>
public partial class LeagueIntroShot : Node
{
    public override void _Ready() => Run();

    private async System.Threading.Tasks.Task Run()
    {
        var args = OS.GetCmdlineUserArgs()
            .Select(a => a.Split('=', 2))
            .Where(p => p.Length == 2)
            .ToDictionary(p => p[0].TrimStart('-'), p => p[1]);
        string outDir = args.GetValueOrDefault("out",
            "C:/Users/dev/Dropbox/ArrowFlow-dev-shots/league-intro-drawer");
        DirAccess.MakeDirRecursiveAbsolute(outDir);

        // Force the not-joined path: no live request is sent for the league
        // selection, so the shot never depends on a Nakama round trip.
        LeagueIntroSheet.LeagueSenderForTest = _ => false;

        var progress = Progress.Instance;
        try
        {
            // The progress state is cleared before the single completion is reported, so the sheet
            // opens from a known state.
            progress.ResetProgress();
            progress.ReportCompletion(7, 3, RunMode.Softcore);
            // Each tag repeats the width and height and becomes part of the file name, for example
            // "league_intro_720x1280_dark".
            foreach ((int w, int h, string tag) in new[] { (720, 1280, "720x1280"), (1080, 1920, "1080x1920") })
            {
                DisplayServer.WindowSetSize(new Vector2I(w, h));
                // The window is resized first, and the wait lets layout pick up the new size
                // before any host is built.
                await Wait(0.4);
                foreach (bool dark in new[] { false, true })
                {
                    RouteStyle.ApplyPalette(dark);
                    var host = new Control();
                    AddChild(host);
                    // Anchors are set after the host joins the tree, so it spans the whole window
                    // at the current size.
                    host.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
                    LeagueIntroSheet.Open(host);
                    await Wait(1.6);
                    // Toast state is reset after the 1.6 s settle, and the 0.1 s wait gives time
                    // for a redraw before the capture.
                    InfoToast.ResetForTest();
                    await Wait(0.1);
                    Save(outDir, $"league_intro_{tag}_{(dark ? "dark" : "light")}");
                    host.QueueFree();
                    // This gives the freed host time to leave the tree before the next palette
                    // creates its own host.
                    await Wait(0.2);
                }
            }
        }
        finally
        {
            // Clearing the hook to null here keeps the stubbed sender from staying in place after
            // this scene.
            LeagueIntroSheet.LeagueSenderForTest = null;
            progress.ResetProgress();
        }
        GD.Print("LEAGUE INTRO SHOTS SAVED to " + outDir);
        GetTree().Quit(0);
    }

    private async System.Threading.Tasks.Task Wait(double seconds) =>
        await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

    private void Save(string dir, string name)
    {
        var img = GetViewport().GetTexture().GetImage();
        img.SavePng(dir + "/" + name + ".png");
    }
}
