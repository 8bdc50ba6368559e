using Godot;
using System;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.Tests;

/// <summary>
/// Visual probe — not part of the game. Usage: godot --headless res://tests/Phase1Shot.tscn
/// Boots the Home screen and levels 1, 8 and 4, and saves a PNG of each to user://shots.
/// For level 4 it also saves two PNGs of an arrow mid-exit.
/// </summary>
public partial class Phase1Shot : Node
{
    private const string OutDir = "user://shots";

    public override async void _Ready()
    {
        try { await Run(); }
        catch (Exception e) { GD.PushError("SCREENSHOTS FAILED: " + e); GetTree().Quit(1); }
    }

    private async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        // Each level shot relies on StartCasual setting state before LevelScene is instantiated,
        // so the scene reads that level.
        var gm = GameManager.Instance;

        // Home screen first (UI-only shot, no run needed).
        var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<Control>();
        AddChild(home);
        // Short wait so the Home UI lays out and draws before the root viewport is read.
        await ToSignal(GetTree().CreateTimer(0.4), SceneTreeTimer.SignalName.Timeout);
        GetViewport().GetTexture().GetImage()
            .SavePng("user://shots/home_screen.png");
        // QueueFree frees only at frame end, so the next capture waits at least one timer and the
        // old scene is gone by then.
        home.QueueFree();

        // Level 1.
        gm.StartCasual(1);
        var ls1 = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
        AddChild(ls1);
        // 0.8 s lets the level's intro settle before capture.
        await ToSignal(GetTree().CreateTimer(0.8), SceneTreeTimer.SignalName.Timeout);
        GetViewport().GetTexture().GetImage()
            .SavePng("user://shots/level1_phase1.png");
        ls1.QueueFree();

        // Level 8.
        gm.StartCasual(8);
        var ls8 = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
        AddChild(ls8);
        await ToSignal(GetTree().CreateTimer(0.8), SceneTreeTimer.SignalName.Timeout);
        GetViewport().GetTexture().GetImage()
            .SavePng("user://shots/level8_phase1.png");
        ls8.QueueFree();

        // Level 4 mid-exit: tap the arrow at (6, 1) via the GridNode.
        gm.StartCasual(4);
        var ls4 = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
        AddChild(ls4);
        await ToSignal(GetTree().CreateTimer(0.8), SceneTreeTimer.SignalName.Timeout);
        // Assumes level 4 has an arrow at cell (6, 1). GetAt returning none would throw on
        // pick.Id.
        var pick = gm.CurrentState.Grid.GetAt(6, 1);
        // Emitting the signal directly runs the same path as a player tap, with no input event
        // needed.
        ls4.GetNode<GridNode>("GridNode").EmitSignal(GridNode.SignalName.ArrowTapped, pick.Id);
        // 0.25 s after the tap catches the arrow part-way out. A further 0.22 s catches its fade.
        await ToSignal(GetTree().CreateTimer(0.25), SceneTreeTimer.SignalName.Timeout);
        GetViewport().GetTexture().GetImage()
            .SavePng("user://shots/level4_midexit.png");
        await ToSignal(GetTree().CreateTimer(0.22), SceneTreeTimer.SignalName.Timeout);
        GetViewport().GetTexture().GetImage()
            .SavePng("user://shots/level4_exitfade.png");

        GD.Print("SCREENSHOTS SAVED to " + ProjectSettings.GlobalizePath(OutDir));
        GetTree().Quit(0);
    }
}
