using Godot;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.UI;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.Tests;

/// <summary>
/// Dev-only preview shooter: v3 generator evaluation — boots levels 10/20/30/40/50/75/100
/// in BOTH the reference (v1) and v3 generator versions and grabs the viewport to the
/// level-v3-preview dev-shots folder. Also generates one heart-, diamond- and ring-shaped
/// mask level via LevelGenerator.GenerateFromMask.
///
/// Run:
///   Godot_v4.5.1-stable_mono_win64_console.exe --path . tests/PreviewV3Shot.tscn
/// </summary>
public partial class PreviewV3Shot : Node
{
    /// <summary>
    /// Absolute path, so unlike the v2 shooter no GlobalizePath step is applied.
    /// </summary>
    private const string OutDir = "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/level-v3-preview";
    private static readonly int[] Levels = { 10, 20, 30, 40, 50, 75, 100 };

    public override void _Ready()
    {
        Run();
    }

    private async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);

        // Kept off the live Nakama even though this path never publishes.
        UserSettings.Instance.SetOnlineEnabled(false);

        var gm = GameManager.Instance;
        foreach (int levelId in Levels)
        {
            await Shoot(gm, LevelGenerator.GenerateLevel(levelId, 0, LevelGenerator.GeneratorVersion.V1), levelId, "v1");
            await Shoot(gm, LevelGenerator.GenerateLevel(levelId, 0, LevelGenerator.GeneratorVersion.V3), levelId, "v3");
        }

        // Mask mode: one heart + diamond (160) + ring (96).
        foreach (var (name, size) in new[] { ("heart", 160), ("diamond", 160), ("ring", 96) })
        {
            // Rasterize takes a capitalized shape name, hence Capitalize; a null result means no
            // board was found for this mask.
            var level = LevelGenerator.GenerateFromMask(MaskToBoolArray(ShapeTemplates.Rasterize(Capitalize(name), size, 1.0)), 0, 40, null, 1);
            if (level == null)
            {
                GD.PrintErr($"PREVIEW V3: GenerateFromMask({name}) found no board — skipped");
                continue;
            }
            // Mask shots all use id 1, so the label alone tells them apart, e.g.
            // L01_mask_heart.png.
            await Shoot(gm, level, 1, $"mask_{name}");
        }

        GD.Print($"PREVIEW V3 SHOTS SAVED to {OutDir}");
        GetTree().Quit();
    }

    /// <summary>
    /// Throws on an empty string because s[0] is read unconditionally.
    /// </summary>
    private static string Capitalize(string s)
    {
        return char.ToUpperInvariant(s[0]) + s.Substring(1);
    }

    /// <summary>
    /// The array is sized from the largest X and Y plus one, so cells at negative coordinates would
    /// throw and an empty mask throws in Max.
    /// </summary>
    private static bool[,] MaskToBoolArray(System.Collections.Generic.HashSet<GridPos> mask)
    {
        int w = mask.Max(c => c.X) + 1, h = mask.Max(c => c.Y) + 1;
        var arr = new bool[w, h];
        foreach (var c in mask) arr[c.X, c.Y] = true;
        return arr;
    }

    private async Task Shoot(GameManager gm, Level level, int levelId, string label)
    {
        gm.StartLevel(level);

        var scene = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
        AddChild(scene);

        // Same timing as PreviewV2Shot: let the launch animation play out.
        await ToSignal(GetTree().CreateTimer(0.8), SceneTreeTimer.SignalName.Timeout);

        string path = $"{OutDir}/L{levelId:D2}_{label}.png";
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print($"SHOT {path}");

        scene.QueueFree();
        await ToSignal(GetTree().CreateTimer(0.1), SceneTreeTimer.SignalName.Timeout);
    }
}
