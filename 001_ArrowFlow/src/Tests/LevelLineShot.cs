using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// Shots of the level's meta line: plain, then an eagle-eye cue, then a
/// shield cue, in light and dark themes, with reduced motion on.
public partial class LevelLineShot : Node
{
    private const string OutDir =
        "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/level-line-notes";

    public override void _Ready() { _ = Run(); }

    private async Task Wait(double s) =>
        await ToSignal(GetTree().CreateTimer(s), SceneTreeTimer.SignalName.Timeout);

    private void Save(string name)
    {
        GetViewport().GetTexture().GetImage().SavePng(OutDir + "/" + name + ".png");
    }

    private async Task Run()
    {
        DisplayServer.WindowSetSize(new Vector2I(540, 960));
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        // Reduced motion keeps the line steady so each capture is repeatable.
        MotionSettings.ReducedMotion = true;

        foreach (bool dark in new[] { false, true })
        {
            RouteStyle.ApplyPalette(dark);
            string theme = dark ? "dark" : "light";
            // Plain baseline line through the real level path (casual).
            GameManager.Instance.StartCasual(20, RunMode.Softcore);
            var level = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn")
                .Instantiate<LevelScene>();
            AddChild(level);
            await Wait(0.8);
            Save($"line_plain_{theme}");

            // Eagle eye cue.
            level.FlashMeta("Eagle Eye!", LevelScene.MetaTone.Gold);
            // 0.3 s is enough for the cue to appear before it is captured.
            await Wait(0.3);
            Save($"line_eagle_eye_{theme}");

            // Shield cue.
            level.FlashMeta("Shield saved you", LevelScene.MetaTone.Shield);
            await Wait(0.3);
            Save($"line_shield_{theme}");
            // The level is freed and the loop waits so the next theme starts on a fresh scene.
            level.QueueFree();
            await Wait(0.3);
        }
        GD.Print("LEVEL LINE SHOTS SAVED to " + OutDir);
        GetTree().Quit(0);
    }
}
