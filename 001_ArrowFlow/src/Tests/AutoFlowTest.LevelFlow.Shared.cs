using System;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;
// Moved here from AutoFlowTest.LevelFlow.cs, which stays out of the build (README, "Test files out of the Godot build"):
// these members are used by test files that compile.
public partial class AutoFlowTest : Node
{
    /// <summary>Plays the state out purely by tapping its current move hints until
    /// complete (or 200 taps, a runaway guard). Each iteration targets the first
    /// entry of <see cref="GameState.HintTargets"/>.
    /// </summary>
    private async Task SolveByTapping(GridNode grid, GameState state, LevelScene levelScene)
    {
        int guard = 0;
        // The guard caps the loop at 200 taps, so a solver that stops making progress ends the
        // test instead of hanging it.
        while (!state.IsComplete && guard++ < 200)
        {
            var targets = state.HintTargets();
            Check(targets.Count > 0, "solver: a movable piece exists whenever the board isn't complete");
            // With no targets the loop would spin up to the guard limit without doing anything, so
            // stop early.
            if (targets.Count == 0) break;          // defensive; Check already flags it
            grid.EmitSignal(GridNode.SignalName.ArrowTapped, targets[0]);
        }
        // Completion is driven by the game loop, so the overlay may only appear on a later frame;
        // wait for it rather than asserting straight away.
        await AwaitOverlay(levelScene);
    }
}
