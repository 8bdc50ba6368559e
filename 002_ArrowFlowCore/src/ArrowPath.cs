using System;
using System.Collections.Generic;
using System.Linq;

namespace ArrowFlow.Core;

/// <summary>A 2-12 cell path occupying distinct orthogonally adjacent cells.
/// Diagonals are invalid, and a cell may not repeat (a path never revisits a cell).</summary>
public sealed record ArrowPath
{
    /// <summary>
    /// Both bounds are inclusive, so a two-cell path is the shortest accepted and twelve the
    /// longest.
    /// </summary>
    public const int MinLength = 2;
    public const int MaxLength = 12;

    public int Id { get; }

    /// <summary>Head cell first.</summary>
    public IReadOnlyList<GridPos> Cells { get; }

    public ArrowPath(int id, IReadOnlyList<GridPos> cells)
    {
        if (cells.Count < MinLength || cells.Count > MaxLength)
            throw new ArgumentException($"ArrowPath {id}: length {cells.Count} outside [{MinLength}, {MaxLength}].");

        var seen = new HashSet<GridPos>();
        for (int i = 0; i < cells.Count; i++)
        {
            // HashSet.Add returns false on a duplicate, so any revisit, not just an immediate
            // backtrack, is rejected.
            if (!seen.Add(cells[i]))
                throw new ArgumentException($"ArrowPath {id}: cell {cells[i]} repeated — a path may not revisit a cell.");
            // A Manhattan distance of exactly 1 rejects diagonal steps and a cell followed by
            // itself.
            if (i > 0 && cells[i - 1].ManhattanDistance(cells[i]) != 1)
                throw new ArgumentException($"ArrowPath {id}: cells {cells[i - 1]} and {cells[i]} are not orthogonally adjacent.");
        }

        Id = id;
        Cells = cells;
    }

    public int X => Cells[0].X;
    public int Y => Cells[0].Y;

    /// <summary>Chevron direction: toward the head from the second cell.</summary>
    public Direction ExitDir
    {
        get
        {
            // Cells[1] always exists because the constructor requires at least two cells.
            var head = Cells[0];
            var neck = Cells[1];
            return DirectionExtensions.FromVector(head.X - neck.X, head.Y - neck.Y);
        }
    }

    public IEnumerable<(int X, int Y)> AllCells() => Cells.Select(c => (c.X, c.Y));
}
