using Godot;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.UI;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.Tests;

/// <summary>
/// Dev-only preview shooter for the v4 generator: boots a spread of classic-mode levels and
/// grabs the viewport to the level-v4-preview dev-shots folder. Every level is rendered under
/// the V1 generator and under v4 in the DARK palette (RouteStyle.ApplyPalette(true)) with the
/// same seed, so the before/after pair is the same puzzle id, plus a v4 render in the light
/// palette. Plus Heart/Star masks under v4.
///
/// Run:
///   Godot_v4.5.1-stable_mono_win64_console.exe --path &lt;worktree&gt; tests/PreviewV4Shot.tscn
/// </summary>
public partial class PreviewV4Shot : Node
{
    /// <summary>
    /// Output names carry no version or palette prefix beyond the name given to Shoot.
    /// </summary>
    private const string OutDir = "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/level-v4-preview";

    private static readonly int[] Levels = { 10, 20, 30, 50, 100, 250, 500, 999 };

    public override void _Ready()
    {
        Run();
    }

    private async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);

        // Never autopublishes, but kept off the live Nakama stack like the v2/v3 shots.
        UserSettings.Instance.SetOnlineEnabled(false);

        // Saved so the palette switches below can be undone before quitting.
        bool wasDark = RouteStyle.IsDark;
        var gm = GameManager.Instance;
        foreach (int levelId in Levels)
        {
            // One seed (0) for both versions so before/after are the same puzzle id,
            // paired by filename.
            RouteStyle.ApplyPalette(true);
            // D3 pads to three digits, e.g. 50 gives L050_before; 999 is the widest id in the
            // list.
            await Shoot(gm, LevelGenerator.GenerateLevel(levelId, 0, LevelGenerator.GeneratorVersion.V1), $"L{levelId:D3}_before");   // V1 reference
            await Shoot(gm, LevelGenerator.GenerateLevel(levelId, 0, LevelGenerator.GeneratorVersion.V4), $"L{levelId:D3}_after");    // v4

            // Light palette legibility check.
            RouteStyle.ApplyPalette(false);
            // The same seed again, so the light shot matches the dark _after shot.
            await Shoot(gm, LevelGenerator.GenerateLevel(levelId, 0, LevelGenerator.GeneratorVersion.V4), $"L{levelId:D3}_after_light");
        }

        // Masks: render only when a level actually exists.
        RouteStyle.ApplyPalette(true);
        foreach (string shape in new[] { "Heart", "Star" })
        {
            // Rasterize runs at size 260 and scale 1.4; the remaining arguments go to
            // GenerateFromMaskV4 as given.
            var level = LevelGenerator.GenerateFromMaskV4(ToArray(ShapeTemplates.Rasterize(shape, 260, 1.4)), 0, 200, 1);
            if (level == null)
            {
                GD.PrintErr($"PREVIEW V4: GenerateFromMaskV4({shape}) found no board — skipped");
                continue;
            }
            await Shoot(gm, level, $"mask_{shape.ToLowerInvariant()}");
        }

        // Restores the palette that was active before the run.
        RouteStyle.ApplyPalette(wasDark);
        GD.Print($"PREVIEW V4 SHOTS SAVED to {OutDir}");
        GetTree().Quit();
    }

    private static bool[,] ToArray(HashSet<GridPos> mask)
    {
        // First dimension is X and second is Y, matching the arr[c.X, c.Y] indexing below.
        var arr = new bool[mask.Max(c => c.X) + 1, mask.Max(c => c.Y) + 1];
        foreach (var c in mask) arr[c.X, c.Y] = true;
        return arr;
    }

    private async Task Shoot(GameManager gm, Level level, string name)
    {
        gm.StartLevel(level);

        var scene = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
        AddChild(scene);

        // Wait out the per-arrow departure sequence, then the ~0.9s badge phase, then a 0.5s settle.
        double departSeconds = level.Arrows.Count * 0.05 + 1.8 + 0.9 + 0.5;
        await ToSignal(GetTree().CreateTimer(departSeconds), SceneTreeTimer.SignalName.Timeout);

        string path = $"{OutDir}/{name}.png";
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print($"SHOT {path}");

        scene.QueueFree();
        await ToSignal(GetTree().CreateTimer(0.1), SceneTreeTimer.SignalName.Timeout);
    }
}
