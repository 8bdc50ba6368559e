/*
 * Drives the level scene through a scripted play session, saving a screenshot after each step and
 * quitting when done. Levels are solved by emitting the grid's tap signal for the first hint
 * target. Overlay and restart buttons are pressed by emitting their pressed signals. Each capture
 * first waits on a timer so the screen can update.
 */
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.Tests;

public partial class AutoWalkthrough : global::Godot.Node
{
    public override async void _Ready()
    {
        var gm = GameManager.Instance;
        var scene = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn");
        var ls = scene.Instantiate<LevelScene>();
        AddChild(ls);
        var grid = ls.GetNode<GridNode>("GridNode");
        var restartBtn = ls.GetNode<Button>("UI/TopBar/LeftIcon1");

        // Shot saves into this folder, so it must exist before the first capture.
        DirAccess.MakeDirRecursiveAbsolute("user://shots");

        gm.StartCasual(1);
        await Shot("1_l1_board.png");

        await SolveByTapping(grid);
        await Shot("2_l1_complete_overlay.png");

        // simulate "Next": emit Next on overlay
        ((global::Godot.GodotObject)ls.CompletionOverlay.GetNode<Button>("PrimaryBtn")).EmitSignal("pressed");
        await Shot("3_l2_after_next.png");

        // tap one arrow then Restart
        var firstArrow = gm.CurrentState.HintTargets()[0];
        Tap(grid, gm.CurrentState, firstArrow);
        restartBtn.EmitSignal("pressed");
        await Shot("4_l2_after_restart.png");

        // solve level 2, go to level 3
        await SolveByTapping(grid);
        ((global::Godot.GodotObject)ls.CompletionOverlay.GetNode<Button>("PrimaryBtn")).EmitSignal("pressed");
        await Shot("5_l3_after_next.png");

        gm.StartCasual(999);
        restartBtn.EmitSignal("pressed");
        await Shot("6_last_level_board.png");

        await SolveByTapping(grid);
        await Shot("7_prototype_complete_overlay.png");

        ((global::Godot.GodotObject)ls.CompletionOverlay.GetNode<Button>("PrimaryBtn")).EmitSignal("pressed");
        await Shot("8_l1_after_play_again.png");

        GD.Print($"WALKTHROUGH DONE: l1={gm.CurrentLevel.Id} overlayVisible={ls.CompletionOverlay != null}");
        GetTree().Quit(0);
    }

    private async Task SolveByTapping(GridNode grid)
    {
        var st = GameManager.Instance.CurrentState;
        int guard = 0;
        // Taps the first hint target until the state reports completion, and the guard caps the
        // loop at 200 taps.
        while (!st.IsComplete && guard++ < 200)
        {
            var hints = st.HintTargets();
            Tap(grid, st, hints[0]);
        }
        await ToSignal(GetTree().CreateTimer(1.5), "timeout");
    }

    private async Task Shot(string name)
    {
        // The 1.5 s wait lets the scene update before the root viewport's texture is read back and
        // saved as a PNG.
        await ToSignal(GetTree().CreateTimer(1.5), "timeout");
        var img = GetTree().Root.GetTexture().GetImage();
        img.SavePng($"user://shots/{name}");
        GD.Print($"SHOT {name} level={GameManager.Instance.CurrentLevel.Id} overlay={GameManager.Instance.CurrentState.IsComplete}");
    }

    /// <summary>
    /// Emits the grid's ArrowTapped signal, so the tap reaches the same connected handlers as a
    /// player's tap would.
    /// </summary>
    private void Tap(GridNode grid, global::ArrowFlow.Core.GameState st, int arrowId)
    {
        ((global::Godot.GodotObject)grid).EmitSignal(
            GridNode.SignalName.ArrowTapped, arrowId);
    }
}
