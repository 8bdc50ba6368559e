using System.Collections.Generic;

namespace ArrowFlow.Core;

/// <summary>
/// Solution search by straight repeated clearing: always remove the first
/// movable arrow.
/// </summary>
public static class BoardSolver
{
    /// <summary>True iff repeated clearing empties the whole board.</summary>
    public static bool Solvable(Grid grid)
    {
        // Working on a clone leaves the caller's grid unchanged.
        var state = grid.Clone();
        while (!state.IsEmpty)
        {
            var movable = state.MovableIds();
            if (movable.Count == 0)
                return false;

            // Greedy clearing is enough only if removing an arrow never blocks another; the first
            // movable id is always taken.
            state.Remove(movable[0]);
        }

        return true;
    }

    /// <summary>A clearing order, or null when the board gets stuck.</summary>
    public static List<int>? Solve(Grid grid)
    {
        var state = grid.Clone();
        var order = new List<int>();
        while (!state.IsEmpty)
        {
            var movable = state.MovableIds();
            if (movable.Count == 0)
                return null;

            state.Remove(movable[0]);
            // The order records ids in removal sequence, so replaying it clears the board.
            order.Add(movable[0]);
        }

        return order;
    }
}
