#define DEBUG
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Temporary approval probe for the race top bar + share result: level 1 matches the
/// home lanes (coin and shop hairline, mute in its place); the clear result carries a
/// share next to OK. Both themes. Remove with this sweep's other temporary probes.
/// </summary>
public partial class LevelTopBarShot : Node
{
    /// <summary>
    /// Absolute output folder; it is created on every run, so a missing folder is not an error.
    /// </summary>
    private const string OutDir = "C:/Users/Shooter/Dropbox/ArrowFlow-dev-shots/level-topbar";

    /// <summary>
    /// Fire-and-forget: the task is discarded, so an exception inside Run is not surfaced here and
    /// the scene simply never quits.
    /// </summary>
    public override void _Ready() => _ = Run();

    private async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        foreach (bool dark in new[] { false, true })
        {
            // Palette is switched before the level or panel is built, so both shots of a pass use
            // the same theme.
            RouteStyle.ApplyPalette(dark);
            string theme = dark ? "dark" : "light";

            // Playing shot: a casual level, Classic lane, pocket coin.
            GameManager.Instance.StartCasual(3);
            LevelScene level = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
            AddChild(level);
            // Timer waits are in seconds of scene time, not frames, so the settle time does not
            // depend on frame rate.
            await Wait(0.8);
            Save($"level_playing_{theme}");
            // The level is freed and given time to leave the tree before the next build, so two
            // scenes never overlap in a shot.
            level.QueueFree();
            await Wait(0.3);

            // Clear-result shot: a finished level pass behind the star-card result.
            var passed = new GameState(AuthoredLevels.GetLevel(21), new RunSetup(RunMode.Softcore, 5, 5));
            // Tap and Tick drive the state directly, with no scene, so the panel gets a finished
            // pass to configure.
            passed.Tap(-1);
            passed.Tick(10.5);
            var panel = new CompletePanel();
            AddChild(panel);
            panel.Configure(passed, false, 12, CompletePanel.SyncState.Local);
            await Wait(3.0); // let the delight cascade settle before the shot
            Save($"level_clear_{theme}");
            panel.QueueFree();
            await Wait(0.3);
        }
        GD.Print("LEVEL TOPBAR SHOTS SAVED to " + OutDir);
        GetTree().Quit(0);
    }

    /// <summary>
    /// Awaiting the timer's Timeout signal resumes on the main thread, where scene-tree calls are
    /// allowed.
    /// </summary>
    private async Task Wait(double seconds) => await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

    private void Save(string name)
        => ((Viewport)GetViewport()).GetTexture().GetImage().SavePng(OutDir + "/" + name + ".png");
}
