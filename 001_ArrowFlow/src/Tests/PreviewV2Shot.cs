using Godot;
using System.Threading.Tasks;
using ArrowFlow.UI;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.Tests;

/// <summary>
/// Dev-only preview shooter: boots levels 10, 15, 20, 25, 30, 40 and 50 in BOTH the reference
/// (v1) and v2 generator versions, plays the launch animation and grabs the viewport to
/// research and development/level-v2/L{NN}_{v1,v2}.png.
///
/// Run:
///   Godot_v4.5.1-stable_mono_win64_console.exe --path . tests/PreviewV2Shot.tscn
/// </summary>
public partial class PreviewV2Shot : Node
{
    private const string OutDir = "research and development/level-v2";
    private static readonly int[] Levels = { 10, 15, 20, 25, 30, 40, 50 };

    public override void _Ready()
    {
        // Fire-and-forget: the returned Task is dropped, so an exception thrown after the first
        // await is not observed by _Ready.
        Run();
    }

    private async Task Run()
    {
        string outDir = ProjectSettings.GlobalizePath($"res://{OutDir}");
        DirAccess.MakeDirRecursiveAbsolute(outDir);

        // Keep the dev shot off the live Nakama backend.
        UserSettings.Instance.SetOnlineEnabled(false);

        var gm = GameManager.Instance;
        foreach (int levelId in Levels)
        {
            // Both versions use seed 0, so the v1 and v2 files for one level id render the same
            // level number side by side.
            await Shoot(gm, levelId, LevelGenerator.GeneratorVersion.V1, "v1", outDir);
            await Shoot(gm, levelId, LevelGenerator.GeneratorVersion.V2, "v2", outDir);
        }

        GD.Print($"PREVIEW V2 SHOTS SAVED to {outDir}");
        GetTree().Quit();
    }

    private async Task Shoot(GameManager gm, int levelId, LevelGenerator.GeneratorVersion version, string label, string outDir)
    {
        // The second argument is the seed; keeping it fixed makes repeated runs produce identical
        // boards.
        Level level = LevelGenerator.GenerateLevel(levelId, 0, version);
        gm.StartLevel(level);

        var scene = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
        AddChild(scene);

        // Let the launch animation play out.
        await ToSignal(GetTree().CreateTimer(0.8), SceneTreeTimer.SignalName.Timeout);

        // D2 pads to two digits, e.g. level 10 gives L10_v1.png; ids of 100 or more widen the name
        // rather than truncate.
        string path = $"{outDir}/L{levelId:D2}_{label}.png";
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print($"SHOT {path}");

        scene.QueueFree();
        // QueueFree only frees at frame end; this short wait keeps the old scene out of the next
        // capture.
        await ToSignal(GetTree().CreateTimer(0.1), SceneTreeTimer.SignalName.Timeout);
    }
}
