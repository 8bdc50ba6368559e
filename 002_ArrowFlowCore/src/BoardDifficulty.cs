using System;
using System.Linq;
using System.Numerics;

namespace ArrowFlow.Core;

/// <summary>
/// Realized difficulty of an authored board, measured by its own solve.
/// </summary>
/// <param name="Arrows">Number of arrows on the board.</param>
/// <param name="InitialMovable">Movable arrows at t0.</param>
/// <param name="Depth">Depth of the board's own solve, in layers.</param>
/// <param name="SearchBits">Sum over the solve of log2(arrows left) - log2(movable arrows).</param>
/// <param name="TrapRate">0 clean-to-1 fully tangled, at t0.</param>
/// <param name="TurnsPerArrow">Σ turns over arrows / arrows.</param>
/// <param name="Score">SearchBits + 1·Depth + 0.25·Arrows·(1 + TurnsPerArrow/4).</param>
public readonly record struct DifficultyReport(
    int Arrows,
    int InitialMovable,
    int Depth,
    double SearchBits,
    double TrapRate,
    double TurnsPerArrow,
    double Score);

/// <summary>
/// The difficulty measurement core.
/// </summary>
public static class BoardDifficulty
{
    public const double DepthWeight = 1.0;
    public const double ArrowWeight = 0.25;
    public const double TurnScale = 4.0;

    public static DifficultyReport Measure(Level level)
    {
        var start = level.CreateGrid();
        int n = start.Count;
        if (n == 0)
            return default;

        // Taken before the walk so TrapRate reflects the untouched board.
        int movable = start.MovableIds().Count;

        // Solution bits: min-id takes out of candidates = current movable count.
        var walk = start.Clone();
        double solutionBits = 0;
        while (!walk.IsEmpty)
        {
            var movable2 = walk.MovableIds();
            if (movable2.Count == 0)
                throw new InvalidOperationException($"BoardDifficulty: level {level.Id} is not solvable.");

            // Each step adds log2(remaining / movable); a step with every arrow movable adds 0
            // bits. Example: 8 left with 2 movable adds 2 bits.
            solutionBits += Log2(walk.Count) - Log2(movable2.Count);
            // Always removing the smallest movable id keeps the measurement deterministic.
            walk.Remove(movable2.Min());
        }

        // Depth = the number of layers, each removing every currently movable arrow.
        var probe = start.Clone();
        int depth = 0;
        // If a layer finds nothing movable this loop never ends; the earlier walk has already
        // thrown on a stuck board.
        while (!probe.IsEmpty)
        {
            // MovableIds is read once per layer, so arrows freed during the layer wait for the
            // next one.
            foreach (int id in probe.MovableIds())
                probe.Remove(id);

            depth++;
        }

        double meanTurns = level.Arrows.Average(arrow => BoardDifficulty.CountTurns(arrow));
        double score = solutionBits
                       + DepthWeight * depth
                       + ArrowWeight * n * (1 + meanTurns / TurnScale);

        return new DifficultyReport(
            Arrows: n,
            InitialMovable: movable,
            Depth: depth,
            SearchBits: solutionBits,
            TrapRate: 1.0 - movable / (double)n,
            TurnsPerArrow: meanTurns,
            Score: score);
    }

    /// <summary>base-2 log via the series ln = 2atanh(y).</summary>
    internal static double Log2(int n)
    {
        if (n < 1)
            throw new ArgumentOutOfRangeException(nameof(n), n, "log2 needs n >= 1");
        const double Ln2 = 0.6931471805599453094172;
        // exponent is floor(log2 n); mantissa then lies in [1, 2), keeping y within [0, 1/3] so
        // the series converges quickly.
        int exponent = 31 - BitOperations.LeadingZeroCount((uint)n);
        double mantissa = n / (double)(1 << exponent);
        double y = (mantissa - 1.0) / (mantissa + 1.0);
        double term = y, y2 = y * y, sum = 0;
        // Odd powers of y up to y^31 are summed as ln(m) = 2(y + y^3/3 + y^5/5 + ...).
        for (int k = 1; k < 32; k += 2, term *= y2)
            sum += term / k;

        return exponent + 2.0 * sum / Ln2;
    }

    /// <summary>Interior corners of a drawn stroke: the "bend count" the
    /// difficulty formula uses.</summary>
    public static int CountTurns(ArrowPath path)
    {
        int turns = 0;
        for (int i = 1; i < path.Cells.Count - 1; i++)
        {
            var back = path.Cells[i - 1];
            var mid = path.Cells[i];
            var forward = path.Cells[i + 1];
            // The step into mid is compared with the step out of it; any change of direction
            // counts as one turn.
            if (mid.X - back.X != forward.X - mid.X || mid.Y - back.Y != forward.Y - mid.Y)
                turns++;
        }

        return turns;
    }
}
