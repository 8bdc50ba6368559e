/*
 * Shows level 30 reduced to its longest arrow and captures it, then removes that arrow and
 * captures the board again shortly after, in the dark and then the light theme. The output
 * directory comes from an `out=` argument or a fixed default, and a failure to create it or to
 * save an image quits with 1. Frames waits on timer seconds, not rendered frames. The theme active
 * beforehand is restored before quitting with 0.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// The last route captured against the real dark+light boards,
/// before and after it exits, under IDENTICAL `out=` filenames so checkouts
/// before and after a change can be compared.
/// Run: godot4 --headless res://tests/Slowmo.tscn out=&lt;dir&gt;
/// </summary>
public partial class SlowmoShot : Node
{
    private const string DefaultOutDir = "C:/Users/dev/Dropbox/ArrowFlow-dev-shots/slowmo-pitch";

    /// <summary>
    /// The task is discarded, so _Ready returns at once and the sequence carries on across the
    /// awaited timers.
    /// </summary>
    public override void _Ready() => _ = Run();

    private async Task Frames(double seconds) =>
        await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

    private async Task Run()
    {
        string outDir = DefaultOutDir;
        // The last `out=` argument wins; Substring(4) drops the prefix.
        foreach (string a in OS.GetCmdlineUserArgs())
            if (a.StartsWith("out=")) outDir = a.Substring(4);
        if (DirAccess.MakeDirRecursiveAbsolute(outDir) != Error.Ok)
        {
            GD.PushError("SlowmoShot: cannot create " + outDir);
            GetTree().Quit(1);
            return;
        }

        bool wasDark = RouteStyle.IsDark;
        // Set off so the captures do not depend on the stored motion preference.
        MotionSettings.ReducedMotion = false;

        foreach (bool dark in new[] { true, false })
        {
            RouteStyle.ApplyPalette(dark);
            string theme = dark ? "dark" : "light";

            var backdrop = new ColorRect { Color = RouteStyle.Background };
            // The board is a child of this backdrop, so freeing the backdrop at the end of each
            // pass also frees the board.
            backdrop.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            AddChild(backdrop);

            // Level 30 is the level captured.
            var level = AuthoredLevels.GetLevel(30);
            var vp = GetViewport().GetVisibleRect().Size;

            // The cells span 90% of the viewport width and the 5% left offset centres the board;
            // with a 540-wide viewport and a level 9 cells wide, cells are 54 and the offset is
            // 27.
            var board = new GridNode
            {
                CellSize = 0.9f * vp.X / level.Width,
                Position = new Vector2(vp.X * 0.05f, 200),
            };
            backdrop.AddChild(board);

            var grid = level.CreateGrid();
            // Keep only the longest path — the collapse-to-last route.
            int last = grid.Arrows.Values.OrderByDescending(a => a.Cells.Count).First().Id;
            // ToList copies the ids first, so calling Remove while looping cannot disturb the
            // enumeration.
            foreach (int id in grid.Arrows.Keys.Where(id => id != last).ToList())
                grid.Remove(id);
            board.SetGrid(grid);
            await Frames(1.5);                                     // settle the ring
            if (!Save($"{outDir}/last-route-{theme}.png")) return;

            grid.Remove(last);
            // After the grid is set, UpdateGrid is used, not SetGrid, and the short wait captures
            // the board soon after the exit.
            board.UpdateGrid(grid);
            await Frames(0.3);                                     // landing ghosts up
            if (!Save($"{outDir}/slowmo-exit-{theme}.png")) return;

            backdrop.QueueFree();
            await Frames(0.1);
        }

        RouteStyle.ApplyPalette(wasDark);
        GetTree().Quit(0);
    }

    private bool Save(string path)
    {
        // A null image, as in headless runs, is mapped to Error.Failed.
        Error err = GetViewport().GetTexture().GetImage()?.SavePng(path) ?? Error.Failed;
        if (err != Error.Ok)
        {
            GD.PushError($"SlowmoShot: cannot save {path}: {err} (headless has no renderer)");
            GetTree().Quit(1);
            return false;
        }
        GD.Print("SHOT " + path);
        return true;
    }
}
