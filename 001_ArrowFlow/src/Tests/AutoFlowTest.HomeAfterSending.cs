using System.Threading.Tasks;
using ArrowFlow.Gameplay;
using Godot;
namespace ArrowFlow.Tests;

/// <summary>
/// End-to-end automated test suite. Builds controls the way a player would, taps buttons, drags
/// the board, lets animations run, and checks the resulting state.
/// </summary>
public partial class AutoFlowTest : Node
{
    private async Task<HomeScreen> HomeAfterSending()
    {
        HomeScreen home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
        // Adding the screen as a child puts it in the scene tree, so it gets ready and process
        // callbacks.
        AddChild(home);
        // Waits eight process frames so the home screen's ready logic and first layout finish
        // before the caller taps or checks anything.
        for (int i = 0; i < 8; i++) { await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); }
        return home;
    }
}
