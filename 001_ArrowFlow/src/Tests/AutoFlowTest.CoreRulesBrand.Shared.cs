using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace ArrowFlow.Tests;
// Moved here from AutoFlowTest.CoreRulesBrand.cs, which stays out of the build (README, "Test files out of the Godot build"):
// these members are used by test files that compile.
public partial class AutoFlowTest : Node
{
    // A bare Today/Mystery button press is a brand-new run and waits ~250 ms
    // for a tap/swipe before launching (GameRoot ModalKeyGraceMs + margin).
    // Waiting it out here lets a quick key/tap-driven check queue behind it:
    // it runs on the real scene the moment the fresh run lands. Hold/timer
    // checks are unaffected, they keep their own saved-state waits.
    private async Task AwaitModalKeyGrace()
    {
        // 250 ms is the grace before a fresh run launches, plus 40 ms so the check never lands on
        // its last frame; waiting by clock rather than by frame count keeps the gap the same at
        // any frame rate.
        var until = Time.GetTicksMsec() + 250 + 40;
        while (Time.GetTicksMsec() < until)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    // A board clear fires the win overlay ~50 ms later, after score
    // submission is queued (LevelScene: 0.05 s timer + SubmitScoreAsync).
    // Awaiting the overlay here, instead of guessing by frame count, makes
    // whatever runs right after land on the finished board rather than the
    // short-lived pre-submit pose. ~3 s safety cap keeps a broken clear from
    // hanging the run; once the overlay exists it never comes back.
    private async Task AwaitOverlay(LevelScene ls)
    {
        var frame = 0;
        // 180 frames is the cap, about 3 s at 60 fps. On timeout the method returns without
        // flagging anything, so the caller's next check must notice a missing overlay itself.
        while (frame < 180 && ls.CompletionOverlay == null)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            frame++;
        }
    }

    /// <summary>True when every occupied cell of the grid reaches every other through
    /// side-by-side occupied cells (one island, no gaps between pieces).</summary>
    private static bool IsSingleCluster(Grid grid)
    {
        var occupied = new HashSet<(int X, int Y)>();
        for (int x = 0; x < grid.Width; x++)
            for (int y = 0; y < grid.Height; y++)
                if (grid.GetAt(x, y) != null) occupied.Add((x, y));
        if (occupied.Count == 0) return true;
        var seen = new HashSet<(int X, int Y)> { occupied.First() };
        var queue = new Queue<(int X, int Y)>(seen);
        while (queue.Count > 0)
        {
            var (x, y) = queue.Dequeue();
            foreach (var next in new[] { (x + 1, y), (x - 1, y), (x, y + 1), (x, y - 1) })
                if (occupied.Contains(next) && seen.Add(next)) queue.Enqueue(next);
        }
        return seen.Count == occupied.Count;
    }
}
