/*
 * Generates puzzle levels in which arrow paths cover a shape of grid cells. GenerateLevel
 * dispatches to one of four generator versions. V1 to V3 rasterize a named shape template, walk
 * its cells into segments, split those into pieces of bounded length and orient each piece so its
 * escape ray is clear. They keep the candidate whose count of initially movable arrows is closest
 * to a ramped target. V4 builds a boolean mask from an analytic shape, grows arrows on it one at a
 * time under a fill rule, polishes the result and scores it on coverage and measured difficulty.
 * Every attempt seeds a fresh Random from CombineSeed(levelId, seed, attempt), so equal inputs
 * give equal levels.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArrowFlow.Core;

/// <summary>
/// Holds no mutable static state; all randomness comes from the Random created for each attempt,
/// and V4's scratch grids are passed from method to method.
/// </summary>
public static class LevelGenerator
{
    /// <summary>
    /// Upper bound on arrows per level. ArrowCount reaches it at level 33 (3 + 33), and
    /// GenerateFromMask and EstimateArrowCount clamp to it.
    /// </summary>
    private const int MaxArrowCount = 36;
    /// <summary>
    /// Budget for V1's primary pass and for GenerateFromShape. It is also the key offset for V1's
    /// fallback pass, so fallback seeds never repeat primary ones.
    /// </summary>
    private const int MaxAttempts = 800;
    /// <summary>
    /// Attempts in V1's fallback pass, where every piece is exactly two cells long.
    /// </summary>
    private const int FallbackAttempts = 100;
    /// <summary>
    /// Empty border in cells. V1 and GenerateFromShape put Margin on each side; V2 adds it once to
    /// width and height and shifts by one.
    /// </summary>
    private const int Margin = 2;

    /// <summary>
    /// The generator every caller gets by default.
    /// </summary>
    public const GeneratorVersion LiveVersion = GeneratorVersion.V4;

    /// <summary>
    /// Dispatches on version. Any value without its own arm, V1 included, falls to V1 through the
    /// discard arm.
    /// </summary>
    public static Level GenerateLevel(
        int levelId,
        int seed = 0,
        GeneratorVersion version = LiveVersion)
    {
        return version switch
        {
            GeneratorVersion.V2 => GenerateLevelV2(levelId, seed),
            GeneratorVersion.V3 => GenerateLevelV3(levelId, seed),
            GeneratorVersion.V4 => GenerateLevelV4(levelId, seed),
            _ => GenerateLevelV1(levelId, seed),
        };
    }

    /// <summary>
    /// Runs a primary pass with the level's length range and then, if nothing was built, a fallback
    /// pass with lengths fixed at 2. If both fail, TrivialFallback guarantees that a level is
    /// always returned.
    /// </summary>
    private static Level GenerateLevelV1(int levelId, int seed)
    {
        // Example: level 5 gives min(3 + 5, 36) = 8 arrows.
        int count = ArrowCount(levelId);
        var (minLen, maxLen) = LengthRange(levelId);

        Level? pick = RunAttempts(levelId, seed, count, minLen, maxLen, MaxAttempts, 0);
        // With minLen = maxLen = 2, RunAttempts accepts only shapes of exactly 2 * count cells.
        // The keys start at MaxAttempts, giving attempts 800..899.
        pick ??= RunAttempts(levelId, seed, count, 2, 2, FallbackAttempts, MaxAttempts);
        // TrivialFallback always succeeds; maxLen becomes the row length.
        return pick ?? TrivialFallback(levelId, seed, count, maxLen);
    }

    // -----------------------------------------------------------------
    // V2: bendier shapes
    // -----------------------------------------------------------------

    private const int MaxAttemptsV2 = 2500;
    /// <summary>
    /// Size of V2's fallback pass; its keys start at MaxAttemptsV2, which is 2500.
    /// </summary>
    private const int FallbackAttemptsV2 = 200;
    private const int MarginV2 = 1;

    /// <summary>
    /// Shape names passed to ShapeTemplates.Rasterize. PickShapeV2 picks one uniformly whenever the
    /// plain Square/Rectangle roll fails.
    /// </summary>
    private static readonly string[] BendyShapesV2 =
        { "Circle", "Diamond", "Triangle", "Hexagon", "Plus", "Cross", "Ring",
          "TwoIslands", "Heart" };

    /// <summary>
    /// Same two-pass structure as V1, but with V2's length ramp, its larger budgets and
    /// RunAttemptsV2.
    /// </summary>
    private static Level GenerateLevelV2(int levelId, int seed)
    {
        int count = ArrowCount(levelId);
        var (minLen, maxLen) = LengthRangeV2(levelId);

        Level? pick = RunAttemptsV2(levelId, seed, count, minLen, maxLen, MaxAttemptsV2, 0);
        pick ??= RunAttemptsV2(levelId, seed, count, 2, 2, FallbackAttemptsV2, MaxAttemptsV2);
        return pick ?? TrivialFallback(levelId, seed, count, maxLen);
    }

    /// <summary>
    /// V2's bounding box carries a margin of one cell on each side.
    /// Candidates pick the layout whose <see cref="InitialMovableCount"/>
    /// lands closest to the ramp target.
    /// </summary>
    private static Level? RunAttemptsV2(
        int levelId, int seed, int count, int minLen, int maxLen,
        int attempts, int attemptOffset)
    {
        // best stays null when no attempt builds, which sends the caller to its fallback pass.
        Level? best = null;
        // Starting at negative infinity lets the first built candidate always become best.
        double bestScore = double.NegativeInfinity;
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            // The offset separates a fallback pass's keys from the primary pass's keys.
            int keyed = attemptOffset + attempt;
            // A new Random per attempt makes each attempt's result independent of how many numbers
            // earlier attempts consumed.
            var rng = new Random(CombineSeed(levelId, seed, keyed));
            string shapeName = PickShapeV2(levelId, rng);
            // Aspect ratio drawn from [0.6, 2.4).
            double aspectRatio = 0.6 + rng.NextDouble() * 1.8;
            int targetCells = JitteredTargetCells(count, minLen, maxLen, rng);

            // The rasterized cell count can differ from targetCells, so it is checked below.
            HashSet<GridPos> cells = ShapeTemplates.Rasterize(shapeName, targetCells, aspectRatio);
            // Half of the draws transpose the shape by swapping X and Y, which also swaps the
            // aspect.
            if (rng.NextDouble() < 0.5)
            {
                cells = new HashSet<GridPos>(cells.Select(c => new GridPos(c.Y, c.X)));
            }

            int totalCells = cells.Count;
            // Rejects shapes that cannot split into count pieces with lengths in [minLen, maxLen].
            // Example: count 8, lengths 2..6 accept only 16 to 48 cells.
            if (totalCells < count * minLen || totalCells > count * maxLen)
            {
                continue;
            }

            // Largest X plus one, plus 2. After the shift by (1, 1) below, one spare column
            // remains past the largest shifted X.
            int width = cells.Max(c => c.X) + 1 + Margin;
            int height = cells.Max(c => c.Y) + 1 + Margin;

            // The shift by one keeps column 0 and row 0 outside the shifted cells whenever the
            // rasterized coordinates start at 0.
            var shifted = new HashSet<GridPos>(cells.Select(c => c.Add(1, 1)));
            // PreferOnTie makes WalkMask turn on ties, which gives bendier segments.
            List<ArrowPath>? built = TryBuildGeneral(shifted, count, minLen, maxLen,
                width, height, rng, BendBias.PreferOnTie);
            if (built == null)
            {
                continue;
            }

            var candidate = new Level(levelId, seed, width, height, GameMode.Casual, built);
            // Score is minus the distance between the arrows movable at start and the target.
            // Example: 5 movable against a target of 3 scores -2.
            double score = -Math.Abs(
                InitialMovableCount(candidate) - InitialMovableTarget(levelId, count));
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }

            // A score of 0 is an exact hit and cannot be beaten, so the search stops.
            if (score >= 0)
            {
                break;
            }
        }
        return best;
    }

    /// <summary>
    /// Below level 15 the result is always Square or Rectangle. From level 15 the chance of a plain
    /// shape falls linearly from 0.6 to 0.10 at level 30.
    /// </summary>
    private static string PickShapeV2(int levelId, Random rng)
    {
        // The bendy tier ramps in over levels 15..30 rather than taking over at once.
        if (levelId < 15)
        {
            return rng.NextDouble() < 0.5 ? "Square" : "Rectangle";
        }
        // Example: level 20 gives ramp 1/3 and tier1Weight 0.6 - 0.5/3 ≈ 0.433.
        double ramp = Math.Clamp((levelId - 15) / 15.0, 0.0, 1.0);
        double tier1Weight = 0.6 - ramp * (0.6 - 0.10);
        if (rng.NextDouble() < tier1Weight)
        {
            return rng.NextDouble() < 0.5 ? "Square" : "Rectangle";
        }
        // Uniform over the nine bendy names.
        return BendyShapesV2[rng.Next(BendyShapesV2.Length)];
    }

    private static (int min, int max) LengthRangeV2(int levelId)
    {
        // Maximum length ramps from 4 to 10 over the first 33 levels.
        double ramp = Math.Clamp((levelId - 1) / 32.0, 0.0, 1.0);
        // Example: level 1 gives max 4, level 17 gives ramp 0.5 and 4 + 3 = 7, and level 33 and
        // above give 10.
        int max = Math.Clamp((int)Math.Round(4.0 + ramp * (10.0 - 4.0)), 4, 10);
        return (2, max);
    }

    /// <summary>One straight arrow per row, all pointing toward the left edge.</summary>
    private static Level TrivialFallback(int levelId, int seed, int count, int rowLength)
    {
        // Forces at least two cells per arrow even if rowLength is smaller.
        int length = Math.Max(rowLength, 2);
        var arrows = new List<ArrowPath>(count);
        for (int row = 0; row < count; row++)
        {
            var cells = new GridPos[length];
            for (int i = 0; i < length; i++)
            {
                // cells[0] is (length - 1, row) and the path runs back to column 0, so the first
                // cell sits on the last column.
                cells[i] = new GridPos(length - 1 - i, row);
            }
            arrows.Add(new ArrowPath(row, cells));
        }
        // The board is exactly length wide and count tall, so the arrows fill every cell.
        return new Level(levelId, seed, length, count, GameMode.Casual, arrows);
    }

    /// <summary>
    /// V1's attempt loop. It matches RunAttemptsV2 except for the Margin-wide border on all four
    /// sides, its own shape picker and TryBuild, which tries ring decomposition first.
    /// </summary>
    private static Level? RunAttempts(
        int levelId, int seed, int count, int minLen, int maxLen,
        int attempts, int attemptOffset)
    {
        Level? best = null;
        double bestScore = double.NegativeInfinity;
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            int keyed = attemptOffset + attempt;
            var rng = new Random(CombineSeed(levelId, seed, keyed));
            string shapeName = PickShape(levelId, rng);
            double aspectRatio = 0.6 + rng.NextDouble() * 1.8;
            int targetCells = JitteredTargetCells(count, minLen, maxLen, rng);

            HashSet<GridPos> cells = ShapeTemplates.Rasterize(shapeName, targetCells, aspectRatio);
            if (rng.NextDouble() < 0.5)
            {
                cells = new HashSet<GridPos>(cells.Select(c => new GridPos(c.Y, c.X)));
            }

            int totalCells = cells.Count;
            if (totalCells < count * minLen || totalCells > count * maxLen)
            {
                continue;
            }

            // The largest X plus one, plus a Margin on both sides.
            int width = cells.Max(c => c.X) + 1 + 2 * Margin;
            int height = cells.Max(c => c.Y) + 1 + 2 * Margin;

            // The shift by Margin puts the border before the cells; the width above leaves the
            // same border after them.
            var shifted = new HashSet<GridPos>(cells.Select(c => c.Add(Margin, Margin)));
            // TryBuild returns null when no split or orientation works, and the attempt is
            // skipped.
            List<ArrowPath>? built = TryBuild(shifted, count, minLen, maxLen, width, height, rng);
            if (built == null)
            {
                continue;
            }

            var candidate = new Level(levelId, seed, width, height, GameMode.Casual, built);
            double score = -Math.Abs(
                InitialMovableCount(candidate) - InitialMovableTarget(levelId, count));
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }

            if (score >= 0)
            {
                break;
            }
        }
        return best;
    }

    // -----------------------------------------------------------------
    // V3: blob shapes
    // -----------------------------------------------------------------

    private const int MaxAttemptsV3 = 1200;
    private const int FallbackAttemptsV3 = 150;
    private const int MarginV3 = 0;

    /// <summary>
    /// Plain shapes for V3, including RoundedRect, picked uniformly once the plain-tier roll
    /// succeeds.
    /// </summary>
    private static readonly string[] Tier1V3 = { "Square", "Rectangle", "RoundedRect" };
    /// <summary>
    /// Blob shapes for V3, picked uniformly when the plain-tier roll fails.
    /// </summary>
    private static readonly string[] BlobShapesV3 =
        { "Heart", "Diamond", "Ring", "TwoIslands", "Circle", "Hexagon" };

    /// <summary>
    /// Same two-pass structure as V1 and V2, with V3's budgets; the fallback keys start at 1200.
    /// </summary>
    private static Level GenerateLevelV3(int levelId, int seed)
    {
        int count = ArrowCount(levelId);
        var (minLen, maxLen) = LengthRangeV3(levelId);

        Level? pick = RunAttemptsV3(levelId, seed, count, minLen, maxLen,
            MaxAttemptsV3, 0);
        pick ??= RunAttemptsV3(levelId, seed, count, 2, 2, FallbackAttemptsV3,
            MaxAttemptsV3);
        return pick ?? TrivialFallback(levelId, seed, count, maxLen);
    }

    /// <summary>
    /// Levels up to 10 always get Square or Rectangle. After that the plain-tier chance falls from
    /// 0.75 at level 10 to 0.50 at level 40.
    /// </summary>
    private static string PickShapeV3(int levelId, Random rng)
    {
        if (levelId <= 10)
        {
            return rng.NextDouble() < 0.5 ? "Square" : "Rectangle";
        }
        // Example: level 25 gives ramp 0.5 and tier1Weight 0.625.
        double ramp = Math.Clamp((levelId - 10) / (double)(40 - 10), 0.0, 1.0);
        double tier1Weight = 0.75 - ramp * (0.75 - 0.50);
        if (rng.NextDouble() < tier1Weight)
        {
            return Tier1V3[rng.Next(Tier1V3.Length)];
        }
        return BlobShapesV3[rng.Next(BlobShapesV3.Length)];
    }

    /// <summary>
    /// Two ramps for the maximum length: 3 to 5 over levels 1..10, then 5 to 8 over levels 10..30.
    /// The minimum is always 2.
    /// </summary>
    private static (int min, int max) LengthRangeV3(int levelId)
    {
        if (levelId <= 10)
        {
            double ramp10 = (levelId - 1) / (double)(10 - 1);
            // Example: level 5 gives ramp 4/9 and 3 + 0.89 = 3.89, which rounds to 4.
            int max10 = Math.Clamp((int)Math.Round(3.0 + ramp10 * (5.0 - 3.0)), 3, 5);
            return (2, max10);
        }
        double ramp = Math.Clamp((levelId - 10) / 20.0, 0.0, 1.0);
        // Example: level 20 gives 5 + 1.5 = 6.5. Math.Round rounds half to even, so the result is
        // 6; level 30 and above give 8.
        int max = Math.Clamp((int)Math.Round(5.0 + ramp * (8.0 - 5.0)), 5, 8);
        return (2, max);
    }

    /// <summary>
    /// V3's attempt loop. It places the cells with no border and also skips draws whose cell count
    /// exactly fills every piece to maxLen.
    /// </summary>
    private static Level? RunAttemptsV3(
        int levelId, int seed, int count, int minLen, int maxLen,
        int attempts, int attemptOffset)
    {
        Level? best = null;
        double bestScore = double.NegativeInfinity;
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            int keyed = attemptOffset + attempt;
            var rng = new Random(CombineSeed(levelId, seed, keyed));
            string shapeName = PickShapeV3(levelId, rng);
            double aspectRatio = 0.6 + rng.NextDouble() * 1.8;
            int targetCells = JitteredTargetCells(count, minLen, maxLen, rng);

            HashSet<GridPos> cells = ShapeTemplates.Rasterize(shapeName, targetCells, aspectRatio);
            if (rng.NextDouble() < 0.5)
            {
                cells = new HashSet<GridPos>(cells.Select(c => new GridPos(c.Y, c.X)));
            }

            int totalCells = cells.Count;
            if (totalCells < count * minLen || totalCells > count * maxLen)
            {
                continue;
            }
            // Full-capacity draws are skipped before paying for a build.
            if (maxLen > minLen && totalCells == count * maxLen)
            {
                // Example: count 8 and lengths 2..6 skip a shape of exactly 48 cells, because
                // every piece would have to be 6 long.
                continue;
            }

            int width = cells.Max(c => c.X) + 1;   // Margin 0: legacy-exact box
            int height = cells.Max(c => c.Y) + 1;

            // The cells are used unshifted, so the board is the shape's bounding box from the
            // origin.
            List<ArrowPath>? built = TryBuildGeneral(cells, count, minLen, maxLen,
                width, height, rng, BendBias.PreferOnTie);
            if (built == null)
            {
                continue;
            }

            var candidate = new Level(levelId, seed, width, height, GameMode.Casual, built);
            double score = -Math.Abs(
                InitialMovableCount(candidate) - InitialMovableTarget(levelId, count));
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }

            if (score >= 0)
            {
                break;
            }
        }
        return best;
    }

    /// <summary>
    /// Builds a solvable level that covers the given mask. The arrow count
    /// is estimated from the length range when none is given. Returns
    /// <see langword="null"/> when no solvable layout is found.
    /// </summary>
    public static Level? GenerateFromMask(
        bool[,] mask,
        int seed = 0,
        int difficulty = 50,
        int? arrowCount = null,
        int levelId = 0)
    {
        // The first array index is X and the second is Y.
        HashSet<GridPos> cells = MaskToCells(mask);
        if (cells.Count == 0)
        {
            return null;
        }

        // The difficulty sets the length range, not a level id.
        var (minLen, maxLen) = DifficultyLengthRange(difficulty);
        // An explicit arrowCount takes precedence; otherwise a count that fits the cell total is
        // searched for.
        int count = arrowCount ?? EstimateArrowCount(cells.Count, minLen, maxLen);
        // Even an explicit count is clamped to 1..36.
        count = Math.Clamp(count, 1, MaxArrowCount);
        // Returns null at once when the clamped count cannot split the cells within the length
        // range.
        if (cells.Count < count * minLen || cells.Count > count * maxLen)
        {
            return null;
        }

        // The board is the full mask size, including any empty border rows or columns in the mask.
        int w = mask.GetLength(0);
        int h = mask.GetLength(1);
        // Reuses V3's attempt budget (1200). The keys have no offset, so attempt k uses
        // CombineSeed(levelId, seed, k).
        for (int attempt = 0; attempt < MaxAttemptsV3; attempt++)
        {
            // Each attempt gets its own Random, so a failed attempt does not change later ones.
            var rng = new Random(CombineSeed(levelId, seed, attempt));
            List<ArrowPath>? built = TryBuildGeneral(cells, count, minLen, maxLen,
                w, h, rng, BendBias.PreferOnTie);
            if (built == null)
            {
                continue;
            }
            var candidate = new Level(levelId, seed, w, h, GameMode.Casual, built);
            // Anything unsolvable is rejected, never returned.
            if (BoardSolver.Solvable(candidate.CreateGrid()))
            {
                // The first solvable build is returned; unlike the level passes, no scoring
                // happens here.
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Lists the coordinates of every true entry as GridPos(x, y); the set is empty for an
    /// all-false mask.
    /// </summary>
    private static HashSet<GridPos> MaskToCells(bool[,] mask)
    {
        var cells = new HashSet<GridPos>();
        int w = mask.GetLength(0);
        int h = mask.GetLength(1);
        for (int x = 0; x < w; x++)
        {
            for (int y = 0; y < h; y++)
            {
                if (mask[x, y])
                {
                    cells.Add(new GridPos(x, y));
                }
            }
        }
        return cells;
    }

    private static (int min, int max) DifficultyLengthRange(int difficulty)
    {
        // Maximum length ramps from 3 to 12 over difficulty 1..100.
        double t = Math.Clamp((difficulty - 1) / 99.0, 0.0, 1.0);
        // Example: difficulty 50 gives t = 49/99 ≈ 0.495 and 3 + 4.45 = 7.45, which rounds to 7;
        // difficulty 100 gives 12.
        int max = Math.Clamp((int)Math.Round(3 + t * (12 - 3)), 3, 12);
        return (2, max);
    }

    private static int EstimateArrowCount(int cellCount, int minLen, int maxLen)
    {
        // Average piece length for a uniform spread over [minLen, maxLen].
        double avg = (minLen + maxLen) / 2.0;
        // Example: 30 cells with lengths 2..7 give avg 4.5 and 30 / 4.5 ≈ 6.67, so the guess is 7.
        // 7 works because 14 ≤ 30 ≤ 49.
        int guess = Math.Max(1, (int)Math.Round(cellCount / avg));
        // Search outward for a count whose length range can hold the cells.
        for (int delta = 0; delta <= MaxArrowCount; delta++)
        {
            // guess + delta is tested before guess - delta, so at equal distance the larger count
            // wins. At delta 0 the same value is tested twice.
            foreach (int k in new[] { guess + delta, guess - delta })
            {
                if (k < 1 || k > MaxArrowCount)
                {
                    continue;
                }
                if (cellCount >= k * minLen && cellCount <= k * maxLen)
                {
                    return k;
                }
            }
        }
        // No count in 1..36 fits. GenerateFromMask's range check then rejects the clamped guess.
        return Math.Clamp(guess, 1, MaxArrowCount);
    }

    // -----------------------------------------------------------------
    // V4: shape masks grown into arrows in an escapable order.
    // -----------------------------------------------------------------

    internal readonly record struct ParamsV4(
        int Area, double AspectMin, double AspectMax,
        int MinLen, int MaxLen, double LenSkew,
        double[] RunWeights, string[] Shapes);

    /// <summary>
    /// V4 runs all 24 attempts with no early exit and keeps the best score.
    /// </summary>
    private const int AttemptsV4 = 24;
    /// <summary>
    /// The most head candidates tried per arrow in strict mode, taken in HeadCandidatesV4's order.
    /// </summary>
    private const int HeadTriesV4 = 4;

    /// <summary>
    /// Cell outside the mask; arrows never occupy it.
    /// </summary>
    private const byte CellHole = 0;
    /// <summary>
    /// Mask cell not yet covered by an arrow.
    /// </summary>
    private const byte CellFree = 1;
    /// <summary>
    /// Cell covered by an arrow. Only these cells block rays in RayClear.
    /// </summary>
    private const byte CellPlaced = 2;

    /// <summary>
    /// Each attempt draws a shape and aspect, builds a mask, grows arrows on it and scores the
    /// level. The highest score across all attempts wins.
    /// </summary>
    private static Level GenerateLevelV4(int levelId, int seed)
    {
        // All V4 tuning for the level comes from LevelParamsV4.
        ParamsV4 p = LevelParamsV4(levelId);
        string[] shapes = p.Shapes;

        Level? best = null;
        double bestScore = double.NegativeInfinity;
        for (int attempt = 0; attempt < AttemptsV4; attempt++)
        {
            var rng = new Random(CombineSeed(levelId, seed, attempt));
            // Uniform draw from the shapes allowed at this level.
            string shape = shapes[rng.Next(shapes.Length)];
            // Aspect drawn uniformly from [AspectMin, AspectMax).
            double aspect = p.AspectMin + rng.NextDouble() * (p.AspectMax - p.AspectMin);
            // A mask with fewer than four cells inside the shape comes back null and the attempt
            // is skipped.
            bool[,]? mask = BuildMaskV4(shape, p.Area, aspect, rng);
            if (mask == null)
            {
                continue;
            }
            Level? level = GrowLevelV4(mask, levelId, seed, p, rng);
            if (level == null)
            {
                continue;
            }
            // The bare > keeps the earlier level on equal scores.
            double score = ScoreV4(level, mask, levelId);
            if (score > bestScore)
            {
                bestScore = score;
                best = level;
            }
        }
        // Reached only if every attempt failed; the fallback uses V1's arrow count and V4's
        // MaxLen.
        return best ?? TrivialFallback(levelId, seed, ArrowCount(levelId), p.MaxLen);
    }

    /// <summary>Grows arrows on the mask and wraps them in a level.</summary>
    /// <returns>The grown level, or <see langword="null"/> when the mask
    /// yielded no arrows.</returns>
    private static Level? GrowLevelV4(
        bool[,] mask, int levelId, int seed, ParamsV4 p, Random rng)
    {
        List<ArrowPath> arrows = GrowArrowsV4(mask, p, rng);
        if (arrows.Count == 0)
        {
            return null;
        }
        // The board size is the trimmed mask's size, so the shape touches all four edges.
        return new Level(levelId, seed, mask.GetLength(0), mask.GetLength(1),
            GameMode.Casual, arrows);
    }

    /// <summary>Candidate score: coverage of the mask, minus the relative
    /// miss against the level's target difficulty, plus a small bonus for
    /// turns per arrow.</summary>
    private static double ScoreV4(Level level, bool[,] mask, int levelId)
    {
        // Counts the mask's true cells, the denominator for coverage.
        int cells = 0;
        foreach (bool c in mask)
        {
            if (c)
            {
                cells++;
            }
        }
        // Fraction of mask cells covered by arrows. Example: 90 of 100 gives 0.9, worth 90 points.
        double coverage = (double)level.Arrows.Sum(a => a.Cells.Count) / cells;
        // BoardDifficulty.Measure supplies both the difficulty score and the turns-per-arrow
        // figure.
        DifficultyReport report = BoardDifficulty.Measure(level);
        double targetDifficulty = TargetDifficulty(levelId);
        // Relative miss. Example: target 22 and measured 26.4 give 4.4 / 22 = 0.2, which costs 20
        // points.
        double profileMiss = Math.Abs(report.Score - targetDifficulty) / targetDifficulty;
        // Coverage and miss share a weight of 100; each average turn per arrow adds 2.
        return coverage * 100
            - profileMiss * 100
            + report.TurnsPerArrow * 2;
    }

    // -----------------------------------------------------------------
    // The difficulty system: target(level) -> params.
    // The target leads the user gently from easy to hard so the learning
    // curve stays smooth.
    // -----------------------------------------------------------------

    /// <summary>Levels on the linear onboarding ramp.</summary>
    private const int OnboardingLevels = 20;
    /// <summary>Where the onboarding starts and where the climb begins.</summary>
    private const double OnboardingStart = 5.0;
    private const double OnboardingEnd = 22.0;

    /// <summary>How fast the target climbs after onboarding, in points per
    /// sqrt(level).</summary>
    private const double ClimbRate = 2.9;
    private const double ClimbEase = 3.0;

    private const double DifficultyMissWeight = 100.0;

    /// <summary>Breathers run this fraction of the target they would
    /// otherwise have.</summary>
    public const double BreatherFactor = 0.80;

    /// <summary>The level's target difficulty. It leads the user gently
    /// from easy to hard so the learning curve stays smooth.</summary>
    public static double TargetDifficulty(int levelId)
    {
        // Ids below 1 are treated as level 1, and ids above 999 as 999.
        int n = Math.Clamp(levelId, 1, 999);
        // Piecewise: a linear 5..22 onboarding, then a square-root climb.
        double target = n <= OnboardingLevels
            ? OnboardingStart + (OnboardingEnd - OnboardingStart) * (n - 1) / (OnboardingLevels - 1)
            : OnboardingEnd + ClimbRate * (Math.Sqrt(n - OnboardingLevels + 3.0) - Math.Sqrt(3.0));
        // Example: level 1 gives 5 and level 20 gives 22. At level 20 the root term is sqrt(3) -
        // sqrt(3) = 0, so the two pieces meet. Level 30 gives 22 + 2.9 × (sqrt 13 - sqrt 3) ≈
        // 27.4; level 31 gives about 27.8, times 0.8 ≈ 22.3.
        return IsBreather(n) ? target * BreatherFactor : target;
    }

    /// <summary>Every tenth level is a breather: one level per decade runs
    /// below its trend, so a hard stretch cannot stack without end. Inert
    /// below 31.</summary>
    public static bool IsBreather(int levelId) => levelId > 30 && levelId % 10 == 1;

    /// <summary>
    /// Maps a level id to V4 parameters through piecewise-linear tables. Example, level 15: area
    /// 72, minLen 3, maxLen 7.5 rounded half to even to 8, lenSkew ≈ 0.855, run weights one quarter
    /// of the way to BendyRuns, aspect 0.75..1.35 and the basic shapes.
    /// </summary>
    internal static ParamsV4 LevelParamsV4(int levelId)
    {
        // Target mask area in cells. Example: level 15 lies halfway between (10, 48) and (20, 96),
        // so the area is 72.
        int area = (int)Math.Round(Lerp(levelId,
            (1, 12), (5, 25), (10, 48), (20, 96), (30, 140),
            (50, 190), (100, 230), (250, 280), (500, 330), (999, 380)));
        // Minimum arrow length steps from 2 (levels up to 10) to 3 (up to 30) to 4.
        int minLen = levelId <= 10 ? 2 : levelId <= 30 ? 3 : 4;
        // Maximum length rises from 3 at level 1 to 12 at level 60 and stays there.
        int maxLen = (int)Math.Round(Lerp(levelId,
            (1, 3), (10, 6), (20, 9), (40, 11), (60, 12), (999, 12)));
        // LenSkew 1 draws lengths uniformly; lower values lean toward MaxLen.
        double lenSkew = Lerp(levelId,
            (1, 1.00), (30, 0.70), (100, 0.55), (999, 0.55));
        // Run weights blend from the gentle to the bendy profile over levels 10..30.
        double[] runWeights = levelId <= 10 ? GentleRuns
            : levelId >= 30 ? BendyRuns
            : Blend(GentleRuns, BendyRuns, (levelId - 10) / 20.0);
        double aspectMin, aspectMax;
        // Above level 15 the aspect range sits entirely below 1, so boxes have fewer columns than
        // rows.
        if (levelId > 15)
        {
            aspectMin = 0.55;
            aspectMax = 0.95;
        }
        else
        {
            aspectMin = 0.75;
            aspectMax = 1.35;
        }
        // Levels up to 8 use only Rect, levels 9 to 19 the three basic shapes, and level 20 on the
        // full family.
        string[] shapes = levelId <= 8 ? new[] { "Rect" }
            : levelId <= 19 ? ShapesV4Basic
            : ShapesV4;
        return new ParamsV4(area, aspectMin, aspectMax, minLen, maxLen, lenSkew, runWeights,
            shapes);
    }

    /// <summary>
    /// Piecewise-linear lookup over points sorted by At. It clamps to the first value below the
    /// range and to the last value above it.
    /// </summary>
    private static double Lerp(int x, params (double At, double Value)[] pts)
    {
        if (x <= pts[0].At) return pts[0].Value;
        for (int i = 1; i < pts.Length; i++)
        {
            if (x <= pts[i].At)
            {
                // Example: x = 15 between (10, 48) and (20, 96) gives t = 0.5 and 72.
                double t = (x - pts[i - 1].At) / (pts[i].At - pts[i - 1].At);
                return pts[i - 1].Value + t * (pts[i].Value - pts[i - 1].Value);
            }
        }
        return pts[^1].Value;
    }

    /// <summary>
    /// Blends two weight arrays with weight t on b. The shorter array is padded with zeros, so
    /// GentleRuns' fifth weight fades from 0.15 toward 0.
    /// </summary>
    private static double[] Blend(double[] a, double[] b, double t)
    {
        var r = new double[Math.Max(a.Length, b.Length)];
        // Example: t = 0.5 gives r[0] = 0.06 and r[4] = 0.075.
        for (int i = 0; i < r.Length; i++)
            r[i] = (i < a.Length ? a[i] : 0) * (1 - t) + (i < b.Length ? b[i] : 0) * t;
        return r;
    }

    /// <summary>Rasterize one v4 shape into a mask sized for the area
    /// budget and <paramref name="aspect"/>, then trim it to its bounding
    /// box. Returns <see langword="null"/> when fewer than four cells are
    /// inside the shape.</summary>
    internal static bool[,]? BuildMaskV4(string shape, int area, double aspect, Random rng)
    {
        // With aspect = cols / rows, rows = sqrt(area / aspect). Example: area 72 and aspect 1.0
        // give rows round(8.49) = 8.
        int rows = Math.Max(2, (int)Math.Round(Math.Sqrt(area / aspect)));
        // Example: 72 / 8 = 9 columns, a box of 72 cells.
        int cols = Math.Max(2, (int)Math.Round((double)area / rows));
        // Each shape keeps only part of its bounding box, so inflate the box
        // until the kept cells roughly cover the target.
        double keep = ShapeKeepRatio(shape);
        // Rect, RoundedRect and any unknown name have keep 1.0, so their box is not scaled.
        if (keep < 0.95)
        {
            // Scaling both sides by sqrt(1/keep) scales the box area by 1/keep. Example: a Diamond
            // with keep 0.55 turns 9×8 into 12×11, and 132 × 0.55 ≈ 73 kept cells.
            double s = Math.Sqrt(1.0 / keep);
            cols = (int)Math.Round(cols * s);
            rows = (int)Math.Round(rows * s);
        }
        // The box never exceeds 16 columns by 24 rows, so large area targets saturate at 384 box
        // cells.
        cols = Math.Clamp(cols, 2, 16);
        rows = Math.Clamp(rows, 2, 24);
        // A single draw that only Wave, TwoIslands and Notch read.
        double phase = rng.NextDouble();
        var mask = new bool[cols, rows];
        int cells = 0;
        for (int x = 0; x < cols; x++)
        {
            for (int y = 0; y < rows; y++)
            {
                // Maps cell centres to (-1, 1). Example: with 4 columns, x = 0 maps to -0.75 and x
                // = 3 to 0.75.
                double cx = (x + 0.5) / cols * 2 - 1;
                double cy = (y + 0.5) / rows * 2 - 1;
                if (InShapeV4(shape, cx, cy, cols, rows, x, y, phase))
                {
                    mask[x, y] = true;
                    cells++;
                }
            }
        }
        // Trimming to the true cells' bounding box removes empty border rows and columns.
        return cells < 4 ? null : TrimMask(mask);
    }

    /// <summary>
    /// Rough fraction of the bounding box that each shape keeps, used to inflate the box; any other
    /// name, Rect and RoundedRect included, counts as 1.0.
    /// </summary>
    private static double ShapeKeepRatio(string shape) => shape switch
    {
        "Ellipse" => 0.80,
        "Diamond" => 0.55,
        "Hexagon" => 0.75,
        "Heart" => 0.62,
        "Frame" => 0.70,
        "Donut" => 0.62,
        "Plus" => 0.66,
        "Hourglass" => 0.68,
        "Bowtie" => 0.68,
        "Gate" => 0.84,
        "Triangle" => 0.52,
        "Wave" => 0.62,
        "TwoIslands" => 0.60,
        "Notch" => 0.80,
        _ => 1.0,                 // Rect, RoundedRect
    };

    /// <summary>Normalized [-1,1]^2 membership for the v4 shape family.</summary>
    private static bool InShapeV4(string shape, double u, double v,
        int w, int h, int x, int y, double phase)
    {
        double au = Math.Abs(u), av = Math.Abs(v);
        switch (shape)
        {
            case "Rect":
                // Every cell of the box is kept.
                return true;
            case "RoundedRect":
            {
                // Corner radius is 28% of the short side, at least 1.5 cells.
                double r = Math.Max(1.5, Math.Min(w, h) * 0.28);
                // Distance from the cell centre to the nearer side edge, in cells; dy does the
                // same vertically.
                double dx = Math.Min(x + 0.5, w - x - 0.5);
                double dy = Math.Min(y + 0.5, h - y - 0.5);
                if (dx >= r || dy >= r) return true;        // straight run
                // Corner cells are kept only inside a circle of radius r whose centre lies r in
                // from both edges. Example: in an 8×8 box, r ≈ 2.24, and cell (0, 0) has ex = ey ≈
                // 1.74, so 6.06 > 5.02 and the cell is cut.
                double ex = r - dx, ey = r - dy;            // corner quadrant
                return ex * ex + ey * ey <= r * r;
            }
            case "Ellipse":
                // A squared radius of 1.08 slightly exceeds the unit circle, so cells at the
                // middle of each edge stay inside.
                return u * u + v * v <= 1.08;
            case "Diamond":
                // A diamond with half-diagonal 1.12.
                return au + av <= 1.12;
            case "Hexagon":
                // At |u| = 1 the half-height drops to 0.55, so the box corners are cut diagonally.
                return av <= 1.05 - 0.5 * au;
            case "Heart":
            {
                // The curve (x² + y² - 1)³ - x²y³ ≤ 0 is scaled. Negating v puts the lobes toward
                // low y and the point toward high y.
                double hx = u * 1.25, hy = -v * 1.3 + 0.2;
                double g = hx * hx + hy * hy - 1;
                return g * g * g - hx * hx * hy * hy * hy <= 0;
            }
            // The hole is the centre region where both |u| and |v| are below 0.42.
            case "Frame":
            {
                // Open frame with a central hole.
                return au >= 0.42 || av >= 0.42;
            }
            case "Donut":
                // Annulus with squared radius from 0.22 to 1.08, a radius of roughly 0.47 to 1.04.
                double dn = u * u + v * v;
                return dn <= 1.08 && dn >= 0.22;
            case "Plus":
                // Vertical bar of half-width 0.42 and horizontal bar of half-height 0.36.
                return au <= 0.42 || av <= 0.36;
            case "Hourglass":
                // Narrowest at v = 0 (|u| ≤ 0.30), reaching full width near |v| ≈ 0.93.
                return au <= 0.30 + 0.75 * av;
            case "Bowtie":
                // Hourglass with u and v swapped.
                return av <= 0.30 + 0.75 * au;
            // The slot is the region where |u| < 0.40 and v > 0.30; everything else is kept.
            case "Gate":
            {
                // Lintel plus two pillars with a slot between them.
                return au >= 0.40 || v <= 0.30;
            }
            case "Triangle":
            {
                // Apex at low v (v ≥ -1.1 at u = 0), widening until |u| reaches 1 near v = 0.9.
                return v >= 2 * au - 1.1;
            }
            case "Wave":
            {
                // A band that wiggles horizontally along v.
                double c = 0.40 * SinPi(v * 1.2 + phase * 2);
                // The band centre sits at 0.40 · sin(π(1.2v + 2·phase)) and its half-width is
                // 0.62, so phase shifts the wiggle by up to a full period.
                return System.Math.Abs(u - c) <= 0.62;
            }
            case "TwoIslands":
            {
                // Two elliptical lobes, offset horizontally by the phase.
                double ay = (v + 0.5) / 0.5;
                double by = (v - 0.5) / 0.5;
                // Offset in [-0.25, 0.25); the two lobes move in opposite horizontal directions.
                double dx = (phase - 0.5) * 0.5;
                return (u + dx) * (u + dx) / 0.9 + ay * ay <= 0.95
                    || (u - dx) * (u - dx) / 0.9 + by * by <= 0.95;
            }
            case "Notch":
            {
                // A notch cut into one side, chosen by the phase.
                int quad = (int)(phase * 4);
                switch (quad)
                {
                    case 0: return !(u > 0.2 && av < 0.35);
                    case 1: return !(u < -0.2 && av < 0.35);
                    case 2: return !(v > 0.2 && au < 0.35);
                    default: return !(v < -0.2 && au < 0.35);
                }
            }
            default:
                // Any name outside the handled family throws, so V4 shape lists must hold only
                // these names.
                throw new ArgumentException($"Unknown V4 shape '{shape}'.");
        }
    }

    /// <summary>
    /// Folds x into [0, 2); the second half maps back to [0, 1) with a negative sign.
    /// </summary>
    private static double SinPi(double x)
    {
        // sin(pi x): periodic fold + Bhaskara I approximation.
        x -= 2 * System.Math.Floor(x / 2.0);
        double sign = 1;
        if (x >= 1) { x -= 1; sign = -1; }
        // Example: x = 0.5 gives t = 0.25 and 16 × 0.25 / 4 = 1; x = 1.5 gives -1.
        double t = x * (1 - x);
        return sign * 16 * t / (5 - 4 * t);
    }

    /// <summary>
    /// Copies the bounding box of the true cells. BuildMaskV4 calls it only with at least four true
    /// cells, so the box is never empty.
    /// </summary>
    private static bool[,] TrimMask(bool[,] full)
    {
        int cols = full.GetLength(0), rows = full.GetLength(1);
        int minX = cols, maxX = -1, minY = rows, maxY = -1;
        for (int x = 0; x < cols; x++)
            for (int y = 0; y < rows; y++)
                if (full[x, y])
                {
                    minX = System.Math.Min(minX, x); maxX = System.Math.Max(maxX, x);
                    minY = System.Math.Min(minY, y); maxY = System.Math.Max(maxY, y);
                }
        // Example: true cells spanning x 2..5 and y 1..3 give a 4×3 result.
        var trimmed = new bool[maxX - minX + 1, maxY - minY + 1];
        for (int x = minX; x <= maxX; x++)
            for (int y = minY; y <= maxY; y++)
                trimmed[x - minX, y - minY] = full[x, y];
        return trimmed;
    }

    /// <summary>Grows arrows over the free cells of the mask. Each round
    /// tries a few head candidates in strict mode and keeps the longest
    /// run; when none succeeds the first head is grown without the fill
    /// rule. The result is polished and the arrow ids are shuffled.</summary>
    private static List<ArrowPath> GrowArrowsV4(
        bool[,] mask, ParamsV4 p, Random rng)
    {
        int w = mask.GetLength(0), h = mask.GetLength(1);
        // Holes start at 0 and mask cells at 1; placed cells become 2.
        var state = new byte[w, h];                    // 2 placed, 1 free
        for (int x = 0; x < w; x++)
            for (int y = 0; y < h; y++)
                state[x, y] = mask[x, y] ? (byte)1 : (byte)0;

        var paths = new List<GridPos[]>();
        // Shared scratch grid. GrowOneV4 marks its head's ray here and clears the marks again
        // before it returns.
        var ray = new bool[w, h];                      // candidate ray scratch
        // Each round places one arrow of at least two cells, so the loop ends once no free cell
        // qualifies as a head.
        while (true)
        {
            // Free cells with a usable direction, fewest clear rays first.
            List<(GridPos Head, Direction Dir)> heads = HeadCandidatesV4(state, rng);
            if (heads.Count == 0)
            {
                break;
            }
            // One target length per arrow, shared by all head tries in this round.
            int targetLen = DrawLengthV4(p, rng);

            // Every tried head grows a trial run that is released again;
            // only the longest run is placed.
            int attempts = 0;
            List<GridPos>? bestGrow = null;
            foreach ((GridPos head, Direction dir) in heads)
            {
                // Only the first four candidates in sorted order are tried.
                if (attempts++ >= HeadTriesV4)
                {
                    break;
                }
                List<GridPos>? run = GrowOneV4(state, ray, head, dir, targetLen,
                    p.RunWeights, strict: true, rng);
                if (run != null)
                {
                    // GrowOneV4 leaves a successful run marked 2. Resetting it to 1 restores the
                    // board to its state before this round, so the next head is tried on the same
                    // board.
                    SetCells(state, run, 1);
                    if (bestGrow == null || run.Count > bestGrow.Count)
                    {
                        bestGrow = run;
                    }
                    // A run that reaches the target cannot be beaten on length, so further heads
                    // are skipped.
                    if (bestGrow.Count >= targetLen)
                    {
                        break;
                    }
                }
            }
            if (bestGrow != null)
            {
                // The kept run's cells were released above, so marking them 2 again places exactly
                // that run.
                SetCells(state, bestGrow, 2);
            }
            else
            {
                // Last resort: grow the first head without the fill rule.
                bestGrow = GrowOneV4(state, ray, heads[0].Head, heads[0].Dir,
                    targetLen, p.RunWeights, strict: false, rng);
            }
            // HeadCandidatesV4 only lists heads whose cell behind is free, and the first step goes
            // exactly there. A non-strict run therefore always has at least two cells and is never
            // null here.
            paths.Add(bestGrow.ToArray());
        }

        // Polishing relies on the list order: each arrow's escape ray only crosses cells of arrows
        // later in the list.
        PolishV4(state, paths, p.MaxLen, rng);

        // Shuffles which list position becomes which arrow id; ids are assigned 0..n-1 in the
        // shuffled order.
        List<int> order = ShuffleByDrawnKeys(Enumerable.Range(0, paths.Count), rng);
        var piecesPlaced = new List<ArrowPath>(paths.Count);
        for (int i = 0; i < order.Count; i++)
        {
            piecesPlaced.Add(new ArrowPath(i, paths[order[i]]));
        }
        return piecesPlaced;
    }

    /// <summary>Post-grow tightening: arrow ends absorb adjacent free cells,
    /// then arrows chain end to end into longer ones (preferring a bent
    /// joint) while the combined length stays within
    /// <paramref name="maxLen"/>; when neither applies, a hole arrow is
    /// tried.</summary>
    private static void PolishV4(
        byte[,] state, List<GridPos[]> paths, int maxLen, Random rng)
    {
        // Each pass applies at most one change (an extension, a chain or a hole arrow) and then
        // starts over with fresh maps. The method ends after a pass with no change.
        int w = state.GetLength(0), h = state.GetLength(1);
        bool progress = true;
        while (progress)
        {
            progress = false;
            // Rebuilt every pass because the previous change altered the paths or their order.
            var owner = OwnerMap(paths, w, h);
            var lastRay = LastRayMap(paths, w, h);

            for (int i = 0; i < paths.Count; i++)
            {
                // The last cell is the tail. Growing there leaves the head, and so the escape ray,
                // unchanged.
                GridPos[] path = paths[i];
                GridPos end = path[^1];
                // Arrows of 12 or more cells are never extended, whatever maxLen is.
                if (paths[i].Length >= 12)
                {
                    continue;
                }
                // A shuffled direction order, so no side is always preferred.
                foreach (Direction d in ShuffleByDrawnKeys(AllDirections, rng))
                {
                    GridPos next = end.Add(d);
                    // A free cell may join arrow i only if every ray over it belongs to an arrow
                    // before i. This keeps the list-order rule and stops an arrow growing onto its
                    // own ray.
                    if (next.X < 0 || next.X >= w || next.Y < 0 || next.Y >= h ||
                        state[next.X, next.Y] != 1 || lastRay[next.X, next.Y] >= i)
                    {
                        continue;
                    }
                    // Append at the tail and mark the cell placed; the maps are stale from here,
                    // hence the break.
                    paths[i] = path.Append(next).ToArray();
                    state[next.X, next.Y] = 2;
                    progress = true;
                    break;
                }
                if (progress)
                {
                    break;
                }
            }
            if (progress)
            {
                continue;
            }

            // Chain: an earlier arrow whose end touches this arrow's last
            // cell is appended to it.
            foreach (int frontIdx in ShuffleByDrawnKeys(
                Enumerable.Range(0, paths.Count), rng))
            {
                // The local variable named head is the front arrow's last cell, where the chained
                // arrow attaches.
                GridPos[] front = paths[frontIdx];
                GridPos head = front[^1];
                // Direction of the front's final step; a joint that leaves in another direction
                // counts as a bend.
                Direction hd = DirectionExtensions.FromVector(
                    head.X - front[^2].X, head.Y - front[^2].Y);
                int bestBack = -1;
                bool bestReverse = false;
                bool bestBend = false;
                foreach (Direction d in AllDirections)
                {
                    GridPos n = head.Add(d);
                    if (n.X < 0 || n.X >= w || n.Y < 0 || n.Y >= h)
                    {
                        continue;
                    }
                    // owner is -1 on free cells and holes.
                    int back = owner[n.X, n.Y];
                    // Only arrows earlier than the front may join. Their cells then pass to a
                    // later arrow, so the list-order rule holds, and the merged length must stay
                    // within maxLen.
                    if (back < 0 || back >= frontIdx ||
                        front.Length + paths[back].Length > maxLen)
                    {
                        continue;
                    }
                    GridPos[] bp = paths[back];
                    // Only an end cell of the other arrow can continue the path without a gap.
                    bool atStart = bp[0] == n;
                    bool atEnd = bp[^1] == n;
                    if (!atStart && !atEnd)   // mid-run cell
                    {
                        continue;
                    }
                    // The first valid neighbor is kept unless a later one bends while the kept one
                    // does not.
                    bool bend = d != hd;
                    // Prefer a bending joint over a straight one.
                    if (bestBack < 0 || (bend && !bestBend))
                    {
                        bestBack = back;
                        bestReverse = !atStart;
                        bestBend = bend;
                    }
                }
                if (bestBack >= 0)
                {
                    // If the neighbor is the other arrow's last cell, that arrow is reversed so
                    // the touching cell comes first in the appended cells.
                    IEnumerable<GridPos> addition = bestReverse
                        ? paths[bestBack].Reverse()
                        : paths[bestBack];
                    // The merged arrow keeps the front's head, and the joined arrow's former head
                    // becomes part of its body.
                    paths[frontIdx] = front.Concat(addition).ToArray();
                    // Removing the earlier index shifts the front and every later arrow down by
                    // one without changing their order.
                    paths.RemoveAt(bestBack);
                    progress = true;
                    break;
                }
            }
            if (!progress)
            {
                // Tried only when no extension or chain applied; false ends the polish loop.
                progress = TryHoleArrow(state, paths, owner, lastRay, maxLen);
            }
        }
    }

    /// <summary>Last resort before stopping: builds a new arrow from a free
    /// cell and a free neighbor, extending it through free cells off its own
    /// ray, and inserts it at the earliest index where its ray is not
    /// blocked by an earlier arrow. Longer prefixes are tried first, down
    /// to two cells.</summary>
    private static bool TryHoleArrow(
        byte[,] state, List<GridPos[]> paths, int[,] owner, int[,] lastRay, int maxLen)
    {
        int w = state.GetLength(0), h = state.GetLength(1);
        for (int x = 0; x < w; x++)
        {
            for (int y = 0; y < h; y++)
            {
                // Free cells are scanned by X, then Y; the first one that admits an arrow wins.
                if (state[x, y] != 1)
                {
                    continue;
                }
                var head = new GridPos(x, y);
                foreach (Direction di in AllDirections)
                {
                    // The neighbor on the side opposite di becomes the second cell, so di is the
                    // direction the head points.
                    GridPos nb = head.Add(DirectionExtensions.Opposite(di));
                    if (nb.X < 0 || nb.X >= w || nb.Y < 0 || nb.Y >= h ||
                        state[nb.X, nb.Y] != 1)
                    {
                        continue;
                    }
                    // Extend through free cells (clockwise turn first), never
                    // onto the head's own escape ray.
                    (int dx, int dy) = DirectionExtensions.ToVector(di);
                    // True for cells strictly beyond the head along di.
                    bool OnRay(GridPos cell) => dx == 0
                        ? cell.X == head.X && (cell.Y - head.Y) * dy > 0
                        : cell.Y == head.Y && (cell.X - head.X) * dx > 0;
                    var cells = new List<GridPos> { head, nb };
                    // Current heading of the tip, starting away from the head.
                    Direction ndir = DirectionExtensions.Opposite(di);
                    while (cells.Count < maxLen)
                    {
                        GridPos tip = cells[^1];
                        GridPos? step = null;
                        // At each step the tip tries a clockwise turn, then a counter-clockwise
                        // turn, then straight.
                        foreach (Direction dj in new[] {
                            DirectionExtensions.RotateCW(ndir),
                            DirectionExtensions.RotateCCW(ndir), ndir })
                        {
                            GridPos j = tip.Add(dj);
                            if (j.X >= 0 && j.X < w && j.Y >= 0 && j.Y < h &&
                                state[j.X, j.Y] == 1 && !OnRay(j) && !cells.Contains(j))
                            {
                                step = j;
                                ndir = dj;
                                break;
                            }
                        }
                        if (step == null)
                        {
                            break;
                        }
                        cells.Add(step.Value);
                    }
                    // Insert after every arrow whose ray covers one of the
                    // new cells, provided no earlier arrow sits on the ray.
                    for (int len = cells.Count; len >= 2; len--)
                    {
                        int idx = 0;
                        for (int i = 0; i < len; i++)
                        {
                            // Places the new arrow after every arrow whose ray covers one of its
                            // first len cells.
                            idx = Math.Max(idx, lastRay[cells[i].X, cells[i].Y] + 1);
                        }
                        bool clear = true;
                        // Walks the new head's ray; an arrow before idx on it would have to leave
                        // first yet is blocked by the new arrow.
                        int cx = head.X + dx, cy = head.Y + dy;
                        while (cx >= 0 && cx < w && cy >= 0 && cy < h)
                        {
                            int o = owner[cx, cy];
                            // Arrows at idx or later shift past the new arrow on insertion, so
                            // they may sit on its ray.
                            if (o >= 0 && o < idx)
                            {
                                clear = false;
                                break;
                            }
                            cx += dx;
                            cy += dy;
                        }
                        // A shorter prefix can lower idx by dropping cells under late rays, which
                        // may clear the check.
                        if (!clear)
                        {
                            continue;
                        }
                        GridPos[] arm = cells.Take(len).ToArray();
                        // Inserting shifts later indices up; the maps go stale, but the method
                        // returns at once.
                        paths.Insert(idx, arm);
                        foreach (GridPos c in arm)
                        {
                            state[c.X, c.Y] = 2;
                        }
                        return true;
                    }
                }
            }
        }
        // No free cell and neighbor give a valid arrow; PolishV4 stops.
        return false;
    }

    /// <summary>owner[x,y] = index of the placement occupying that cell,
    /// else -1.</summary>
    private static int[,] OwnerMap(List<GridPos[]> paths, int w, int h)
    {
        var map = new int[w, h];
        for (int x = 0; x < w; x++)
            for (int y = 0; y < h; y++)
                map[x, y] = -1;
        // Paths are written in list order onto a map that starts at -1.
        for (int i = 0; i < paths.Count; i++)
            foreach (GridPos c in paths[i])
                map[c.X, c.Y] = i;
        return map;
    }

    /// <summary>lastRay[x,y] = largest index of a placement whose escape
    /// ray (straight line off its first cell) covers that cell, else
    /// -1.</summary>
    private static int[,] LastRayMap(List<GridPos[]> paths, int w, int h)
    {
        var map = new int[w, h];
        for (int x = 0; x < w; x++)
            for (int y = 0; y < h; y++)
                map[x, y] = -1;
        for (int i = 0; i < paths.Count; i++)
        {
            // Paths list the head first, and the step from the second cell to the head gives the
            // ray direction.
            GridPos head = paths[i][0];
            (int dx, int dy) = DirectionExtensions.ToVector(
                DirectionExtensions.FromVector(
                    head.X - paths[i][1].X, head.Y - paths[i][1].Y));
            int x = head.X + dx, y = head.Y + dy;
            while (x >= 0 && x < w && y >= 0 && y < h)
            {
                // Later indices overwrite earlier ones, which leaves the largest index, as
                // documented.
                map[x, y] = i;
                x += dx;
                y += dy;
            }
        }
        return map;
    }

    /// <summary>
    /// Lists free cells that can start an arrow, each with one usable direction, and orders them so
    /// the cells with the fewest clear rays get arrows first.
    /// </summary>
    private static List<(GridPos Head, Direction Dir)> HeadCandidatesV4(
        byte[,] state, Random rng)
    {
        int w = state.GetLength(0), h = state.GetLength(1);
        var scored = new List<(int Ray, double Tie, GridPos Head, Direction Dir)>();
        var dirs = new List<Direction>(4);
        for (int x = 0; x < w; x++)
        {
            for (int y = 0; y < h; y++)
            {
                if (state[x, y] != 1)
                {
                    continue;
                }
                // Counts every clear direction, including those whose cell behind is not free.
                int ray = 0;
                dirs.Clear();
                foreach (Direction d in AllDirections)
                {
                    // Only placed cells block a ray; holes and free cells do not.
                    if (!RayClear(state, x, y, d))
                    {
                        continue;
                    }
                    ray++;
                    (int dx, int dy) = DirectionExtensions.ToVector(d);
                    // The cell behind the head is where GrowOneV4 takes its first step.
                    int bx = x - dx, by = y - dy;
                    // Usable only when the cell behind the head is free.
                    if (bx >= 0 && bx < w && by >= 0 && by < h && state[bx, by] == 1)
                    {
                        dirs.Add(d);
                    }
                }
                if (dirs.Count > 0)
                {
                    // The tie key and the chosen direction are drawn in scan order, so the result
                    // depends only on the state and the random sequence.
                    scored.Add((ray, rng.NextDouble(), new GridPos(x, y),
                        dirs[rng.Next(dirs.Count)]));
                }
            }
        }
        // Fewest clear rays first, random tie-break.
        scored.Sort((a, b) => a.Ray != b.Ray ? a.Ray.CompareTo(b.Ray)
            : a.Tie.CompareTo(b.Tie));
        // Sorting puts the cells hardest to escape first; equal ray counts fall back to the random
        // key.
        return scored.Select(c => (c.Head, c.Dir)).ToList();
    }

    /// <summary>
    /// Grows one arrow from head, pointing dir, up to targetLen cells. On success it returns the
    /// path, head first, with its cells marked 2. On failure it restores the cells and returns
    /// null. Either way it clears its ray marks.
    /// </summary>
    private static List<GridPos>? GrowOneV4(
        byte[,] state, bool[,] ray, GridPos head, Direction dir, int targetLen,
        double[] runWeights, bool strict, Random rng)
    {
        int w = state.GetLength(0), h = state.GetLength(1);
        (int dx, int dy) = DirectionExtensions.ToVector(dir);

        // Mark the head's escape ray so the arrow never grows onto it.
        var marked = new List<GridPos>();
        {
            // Marks every cell from the head to the board edge along dir, including holes.
            int rx = head.X + dx, ry = head.Y + dy;
            while (rx >= 0 && rx < w && ry >= 0 && ry < h)
            {
                ray[rx, ry] = true;
                marked.Add(new GridPos(rx, ry));
                rx += dx;
                ry += dy;
            }
        }

        var path = new List<GridPos>(targetLen) { head };
        // The head is placed first, so the strict check sees it.
        state[head.X, head.Y] = 2;

        // Strict mode checks the fill rule after every placed cell.
        if (strict && !FillRuleHolds(state, head))
        {
            // Clearing the path sends control straight to release; the head cell itself is reset
            // further down.
            path.Clear();
        }
        else
        {
            // The first step carves straight away from the ray; afterwards a
            // drawn run length decides when to turn.
            Direction settledDir = DirectionExtensions.Opposite(dir);
            // Run lengths count cells per straight stretch and are drawn from runWeights by
            // DrawRun.
            int remainingRun = DrawRun(runWeights, rng);
            GridPos tail = head;
            var buf = new Direction[3];
            while (path.Count < targetLen)
            {
                int tryCount;
                // The first step is forced straight back, onto the free cell HeadCandidatesV4
                // checked.
                if (path.Count == 1)
                {
                    buf[0] = settledDir;   // straight carve along the seed ray
                    tryCount = 1;
                }
                else
                {
                    // A coin flip decides which turn side is tried first.
                    bool cw = rng.Next(2) == 0;
                    Direction side = cw ? DirectionExtensions.RotateCW(settledDir)
                                       : DirectionExtensions.RotateCCW(settledDir);
                    Direction other = cw ? DirectionExtensions.RotateCCW(settledDir)
                                       : DirectionExtensions.RotateCW(settledDir);
                    // While the run lasts, straight is tried first and then the two sides. Once it
                    // is spent, the turns come first and straight is last.
                    if (remainingRun > 0)
                    {
                        buf[0] = settledDir;
                        buf[1] = side;
                        buf[2] = other;
                    }
                    else
                    {
                        buf[0] = side;
                        buf[1] = other;
                        buf[2] = settledDir;
                    }
                    tryCount = 3;
                }
                bool advanced = false;
                for (int t = 0; t < tryCount && !advanced; t++)
                {
                    GridPos next = tail.Add(buf[t]);
                    if (next.X < 0 || next.X >= w || next.Y < 0 || next.Y >= h ||
                        state[next.X, next.Y] != 1)
                    {
                        continue;                       // off-mask or taken
                    }
                    // Stepping onto the head's own ray would block the arrow's escape.
                    if (ray[next.X, next.Y])
                    {
                        continue;   // lands on the escape line
                    }
                    // Placed tentatively so the fill rule sees it; undone if the rule fails.
                    state[next.X, next.Y] = 2;
                    if (strict && !FillRuleHolds(state, next))
                    {
                        state[next.X, next.Y] = 1;
                        continue;
                    }
                    // A straight step uses up the current run.
                    if (buf[t] == settledDir)
                    {
                        remainingRun--;
                    }
                    else
                    {
                        settledDir = buf[t];
                        // A turn starts a new run, and the turning cell counts as its first cell.
                        // Example: a drawn run of 3 leaves 2 straight steps before a turn is
                        // preferred.
                        remainingRun = DrawRun(runWeights, rng) - 1;
                    }
                    path.Add(next);
                    tail = next;
                    advanced = true;
                }
                if (!advanced)
                {
                    break;                              // dead end
                }
            }
        }

        // Clears only the cells this call marked, leaving the scratch grid all false for the next
        // call.
        foreach (GridPos c in marked)
        {
            ray[c.X, c.Y] = false;
        }
        // Only a run of at least two cells has a direction and counts as an arrow.
        if (path.Count >= 2)
        {
            return path;
        }

        // Too short: release the cells.
        SetCells(state, path, 1);
        // Also covers the case where the path was cleared before the release above.
        state[head.X, head.Y] = 1;
        return null;
    }

    /// <summary>Fill rule, checked after every placement: every free cell
    /// in the placed cell's row and column keeps at least one clear ray to
    /// the board edge, and every free neighbor of the placed cell keeps at
    /// least one free orthogonal neighbor.</summary>
    private static bool FillRuleHolds(byte[,] state, GridPos placed)
    {
        int w = state.GetLength(0), h = state.GetLength(1);
        // A new placed cell can only block rays along its own row and column, so only those free
        // cells are rechecked.
        for (int x = 0; x < w; x++)
        {
            if (state[x, placed.Y] == 1 && !AnyRayClear(state, x, placed.Y))
            {
                return false;
            }
        }
        for (int y = 0; y < h; y++)
        {
            if (state[placed.X, y] == 1 && !AnyRayClear(state, placed.X, y))
            {
                return false;
            }
        }
        // Each free neighbor must keep a free neighbor of its own, or it could never start an
        // arrow of two cells.
        foreach (Direction d in AllDirections)
        {
            GridPos n = placed.Add(d);
            if (n.X < 0 || n.X >= w || n.Y < 0 || n.Y >= h || state[n.X, n.Y] != 1)
            {
                continue;
            }
            bool anchored = false;
            foreach (Direction dIn in AllDirections)
            {
                GridPos nn = n.Add(dIn);
                if (nn.X >= 0 && nn.X < w && nn.Y >= 0 && nn.Y < h &&
                    state[nn.X, nn.Y] == 1)
                {
                    anchored = true;
                    break;
                }
            }
            if (!anchored)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// True if any of the four directions reaches the edge with no placed cell on the way.
    /// </summary>
    private static bool AnyRayClear(byte[,] state, int x, int y)
    {
        foreach (Direction d in AllDirections)
        {
            if (RayClear(state, x, y, d))
            {
                return true;
            }
        }
        return false;
    }

    private static bool RayClear(byte[,] state, int x, int y, Direction d)
    {
        int w = state.GetLength(0), h = state.GetLength(1);
        (int dx, int dy) = DirectionExtensions.ToVector(d);
        // The cell itself is skipped; the scan starts at its neighbor.
        x += dx;
        y += dy;
        while (x >= 0 && x < w && y >= 0 && y < h)
        {
            // Only placed cells block. Free cells and holes are passed over, and off-board counts
            // as clear.
            if (state[x, y] == 2)
            {
                return false;
            }
            x += dx;
            y += dy;
        }
        return true;
    }

    /// <summary>
    /// Writes value into every listed cell: 1 releases, 2 places.
    /// </summary>
    private static void SetCells(byte[,] state, List<GridPos> cells, byte value)
    {
        foreach (GridPos c in cells)
        {
            state[c.X, c.Y] = value;
        }
    }

    private static int DrawLengthV4(ParamsV4 p, Random rng)
    {
        // LenSkew 1 is uniform; lower values push the draw toward MaxLen.
        double t = rng.NextDouble();
        // With LenSkew 1 the bump term vanishes. Example: LenSkew 0.55 and t = 0.5 give 0.5 + 0.9
        // × 0.25 = 0.725.
        double shaped = t + 2 * (1 - p.LenSkew) * t * (1 - t);
        // Example: lengths 3..8 and shaped 0.725 give 3 + floor(0.725 × 6) = 7.
        return Math.Clamp(
            p.MinLen + (int)(shaped * (p.MaxLen - p.MinLen + 1)),
            p.MinLen, p.MaxLen);
    }

    private static int DrawRun(double[] weights, Random rng)
    {
        // Picks index i with probability weights[i] / total and returns i + 1.
        double total = weights.Sum();
        // The draw lies in [0, total), so a zero weight is never picked. GentleRuns never yields a
        // run of 1.
        double dribble = rng.NextDouble() * total;
        for (int i = 0; i < weights.Length; i++)
        {
            dribble -= weights[i];
            if (dribble < 0)
            {
                return i + 1;
            }
        }
        // Reached only if rounding leaves the draw unspent; the longest run is returned.
        return weights.Length;
    }

    /// <summary>Grows arrows directly on the given mask, keeping the
    /// best-scoring of several attempts. Throws when the result is not
    /// solvable.</summary>
    public static Level? GenerateFromMaskV4(
        bool[,] mask, int seed = 0, int difficulty = 100, int levelId = 0)
    {
        // The difficulty stands in as the level id for both the parameters and ScoreV4's target;
        // values below 1 become 1.
        ParamsV4 p = LevelParamsV4(Math.Max(1, difficulty));
        Level? best = null;
        double bestScore = double.NegativeInfinity;
        // The mask is used as given, untrimmed, so the board keeps any empty rows or columns in
        // it.
        for (int attempt = 0; attempt < AttemptsV4; attempt++)
        {
            // Keys have no offset, matching GenerateLevelV4's seeds for the same level id.
            var rng = new Random(CombineSeed(levelId, seed, attempt));
            List<ArrowPath> arrows = GrowArrowsV4(mask, p, rng);
            if (arrows.Count == 0)
            {
                continue;
            }
            var level = new Level(levelId, seed, mask.GetLength(0), mask.GetLength(1),
                GameMode.Casual, arrows);
            double score = ScoreV4(level, mask, Math.Max(1, difficulty));
            if (score > bestScore)
            {
                bestScore = score;
                best = level;
            }
        }
        // Only the winning level is checked; a null result is returned without a check.
        if (best != null && !BoardSolver.Solvable(best.CreateGrid()))
        {
            throw new InvalidOperationException(
                "LevelGenerator.GenerateFromMaskV4 produced an unsolvable board (generator bug).");
        }
        return best;
    }

    /// <summary>
    /// Shapes for V4 levels 9 to 19.
    /// </summary>
    internal static readonly string[] ShapesV4Basic = { "Rect", "RoundedRect", "Ellipse" };
    /// <summary>
    /// The full V4 family for level 20 and above. Every name must be handled in InShapeV4.
    /// </summary>
    internal static readonly string[] ShapesV4 =
    {
        "Rect", "RoundedRect", "Ellipse", "Diamond", "Hexagon", "Heart", "Frame", "Donut", "Plus", "Hourglass", "Bowtie", "Gate", "Triangle", "Wave", "TwoIslands", "Notch"
    };

    /// <summary>Weights for straight-run lengths: index i draws a run of
    /// i + 1 cells before the arrow turns.</summary>
    private static readonly double[] GentleRuns = { 0.0, 0.2, 0.35, 0.3, 0.15 };
    /// <summary>
    /// Lengths 1 to 4. A 1-cell run is possible here, so arrows turn sooner.
    /// </summary>
    private static readonly double[] BendyRuns = { 0.12, 0.45, 0.3, 0.13 };

    /// <summary>
    /// Fixed order for the loops that do not shuffle, such as TryHoleArrow and the chain search;
    /// changing it changes the generated levels.
    /// </summary>
    private static readonly Direction[] AllDirections =
        { Direction.Up, Direction.Right, Direction.Down, Direction.Left };

    private static int ArrowCount(int levelId)
    {
        // Example: level 1 gives 4 arrows, and the count reaches 36 at level 33.
        return Math.Min(3 + levelId, MaxArrowCount);
    }

    private static (int min, int max) LengthRange(int levelId)
    {
        // Average length ramps from 3.2 to 6.5 over the first 33 levels.
        double ramp = Math.Clamp((levelId - 1) / 32.0, 0.0, 1.0);
        // Pieces range over [2, max], so an average a needs max = 2a - 2. Example: level 1 gives
        // 4.4, rounded to 4; level 33 gives 11.
        int max = Math.Clamp((int)Math.Round((3.2 + ramp * (6.5 - 3.2)) * 2.0 - 2.0),
            3, 12);
        return (2, max);
    }

    private static string PickShape(int levelId, Random rng)
    {
        // The plain-tier chance falls from 0.25 at level 1 to 0.10 at level 25.
        double ramp = Math.Clamp((levelId - 1) / 24.0, 0.0, 1.0);
        double tier1Weight = 0.25 - ramp * (0.25 - 0.10);
        // The pools come from ShapeTemplates.
        string[] pool = rng.NextDouble() < tier1Weight ? ShapeTemplates.Tier1 : ShapeTemplates.Tier2;
        return pool[rng.Next(pool.Length)];
    }

    /// <summary>
    /// Level 1 wants every arrow movable at the start; by level 6 the target is 2.
    /// </summary>
    private static int InitialMovableTarget(int levelId, int count)
    {
        if (levelId <= 1)
        {
            return count;
        }
        double ramp = Math.Clamp((levelId - 1) / (double)(6 - 1), 0.0, 1.0);
        // Example: level 3 with 6 arrows gives ramp 0.4 and 6 - 1.6 = 4.4, so the target is 4.
        return Math.Clamp((int)Math.Round(count - ramp * (count - 2)), 1, count);
    }

    /// <summary>
    /// Builds a grid and counts its currently movable arrows; called once per scored candidate.
    /// </summary>
    private static int InitialMovableCount(Level level) =>
        level.CreateGrid().MovableIds().Count;

    /// <summary>
    /// Rasterizes one named shape with no transpose and returns the first successful build. There
    /// is no scoring, and the solver check throws.
    /// </summary>
    internal static Level? GenerateFromShape(
        string shapeName, int levelId, int count, int minLen, int maxLen, int seed = 0)
    {
        for (int attempt = 0; attempt < MaxAttempts; attempt++)
        {
            var rng = new Random(CombineSeed(levelId, seed, attempt));
            double aspectRatio = 0.6 + rng.NextDouble() * 1.8;
            int targetCells = JitteredTargetCells(count, minLen, maxLen, rng);

            // The transpose step used by the level passes is absent here.
            HashSet<GridPos> cells = ShapeTemplates.Rasterize(shapeName, targetCells, aspectRatio);
            int totalCells = cells.Count;
            if (totalCells < count * minLen || totalCells > count * maxLen)
            {
                continue;
            }

            int anchoredWidth = cells.Max(c => c.X) + 1 + 2 * Margin;
            int anchoredHeight = cells.Max(c => c.Y) + 1 + 2 * Margin;

            var shifted = new HashSet<GridPos>(cells.Select(c => c.Add(Margin, Margin)));
            List<ArrowPath>? built = TryBuild(
                shifted, count, minLen, maxLen, anchoredWidth, anchoredHeight, rng);
            if (built == null)
            {
                continue;
            }

            var candidate = new Level(levelId, seed, anchoredWidth, anchoredHeight, GameMode.Casual, built);
            // An unsolvable build throws instead of moving on to the next attempt.
            if (!BoardSolver.Solvable(candidate.CreateGrid()))
            {
                throw new InvalidOperationException(
                    $"LevelGenerator.GenerateFromShape({shapeName}): attempt {attempt} failed BoardSolver validation (generator bug).");
            }
            return candidate;
        }
        return null;
    }

    /// <summary>
    /// Splits total into count lengths in [minLen, maxLen]. Example: 13 cells into 3 pieces of 2..6
    /// starts at 2, 2, 2 with 7 cells to spread.
    /// </summary>
    private static int[] SplitLengths(int total, int count, int minLen, int maxLen, Random rng)
    {
        // Throws on an impossible split; callers catch this to reject a candidate.
        if (total < count * minLen || total > count * maxLen)
        {
            throw new InvalidOperationException(
                $"Cannot split {total} cells into {count} pieces within [{minLen},{maxLen}].");
        }
        var lengths = new int[count];
        Array.Fill(lengths, minLen);
        int remaining = total - count * minLen;
        int tries = 0;
        // Random growth is capped at max(20 × count, 200) tries.
        while (remaining > 0 && tries < Math.Max(count * 20, 200))
        {
            tries++;
            int pick = rng.Next(count);
            int room = maxLen - lengths[pick];
            if (room > 0)
            {
                // Adds between 1 and min(room, remaining) cells, so no piece exceeds maxLen.
                int add = 1 + rng.Next(Math.Min(room, remaining));
                lengths[pick] += add;
                remaining -= add;
            }
        }
        // A left-to-right sweep fills pieces up to maxLen until nothing remains.
        for (int i = 0; i < count && remaining > 0; i++)
        {
            int add = Math.Min(remaining, maxLen - lengths[i]);
            lengths[i] += add;
            remaining -= add;
        }
        if (remaining > 0)
        {
            throw new InvalidOperationException(
                "SplitLengths could not distribute remaining cells within bounds.");
        }
        return lengths;
    }

    /// <summary>Ring decomposition: when the mask is a stack of concentric
    /// rectangular rings, the outer ring and the inner rings are sliced into
    /// pieces separately; otherwise <see cref="TryBuildGeneral"/> is
    /// used.</summary>
    private static List<ArrowPath>? TryBuild(
        HashSet<GridPos> mask,
        int count,
        int minLen,
        int maxLen,
        int width,
        int height,
        Random rng)
    {
        // Rings go from outermost inward.
        List<List<GridPos>> rings = RingLayers(mask);
        // The rings cover the mask only when it is exactly their union, as in a filled rectangle
        // or a rectangular frame. Any other mask goes to the general walk.
        if (rings.Sum(r => r.Count) != mask.Count)
        {
            return TryBuildGeneral(mask, count, minLen, maxLen, width, height, rng);
        }

        List<GridPos> outer = rings[0];
        List<GridPos> inner = rings.Skip(1).SelectMany(r => r).ToList();

        // Example: the outer ring of a 6×4 box has 16 cells; with maxLen 6 it needs at least 3
        // pieces.
        int minPiecesOuter = Math.Max(1, (int)Math.Ceiling(outer.Count / (double)maxLen));

        int[]? outerLengths = null;
        int[]? innerLengths = null;
        // The outer piece count rises from its minimum, and the first count that splits both parts
        // is used.
        for (int piecesOuter = minPiecesOuter; piecesOuter <= count; piecesOuter++)
        {
            int piecesInner = count - piecesOuter;
            if ((piecesInner == 0) != (inner.Count == 0))
            {
                continue; // no pieces left to cover an inner mask, or nothing left for an empty one
            }
            // Both splits must succeed; if either throws, the next outer count is tried.
            try
            {
                outerLengths = SplitLengths(outer.Count, piecesOuter, minLen, maxLen, rng);
                innerLengths = piecesInner == 0
                    ? Array.Empty<int>()
                    : SplitLengths(inner.Count, piecesInner, minLen, maxLen, rng);
                break;
            }
            catch (InvalidOperationException)
            {
                outerLengths = null;
                innerLengths = null;
            }
        }
        if (outerLengths == null || innerLengths == null)
        {
            return null;
        }

        int[] outerCorners = CornerIndices(outer);
        // Each inner ring ends one step left of the next ring's first cell, so the concatenated
        // inner rings form one connected walk and their corner indices are offset to match.
        int[] innerCorners = ConcatenatedCornerIndices(rings.Skip(1).ToList());

        // Orders the lengths so that ring corners fall inside pieces, not at their ends.
        List<List<GridPos>> pieces = SlicePath(
            outer,
            BestBendOrder(outerLengths, outerCorners, rng));
        pieces.AddRange(SlicePath(
            inner,
            BestBendOrder(innerLengths, innerCorners, rng)));

        // Adjusts piece lengths so that no piece's two ends point the same way, keeping within the
        // length bounds.
        RepairSameDirectionEnds(pieces, minLen, maxLen);

        // Depth is computed within the board size, and OrientPieces places deeper pieces first.
        var depth = mask.ToDictionary(cell => cell, cell => GeometricDepth(cell, mask, width, height));

        return OrientPieces(pieces, width, height, depth, rng);
    }

    /// <summary>General decomposition: walks the mask into snake segments,
    /// merges them until every segment has at least two cells, allocates
    /// piece counts per segment and slices each one.</summary>
    private static List<ArrowPath>? TryBuildGeneral(
        HashSet<GridPos> mask,
        int count,
        int minLen,
        int maxLen,
        int width,
        int height,
        Random rng,
        BendBias bendBias = BendBias.None)
    {
        // Depth is taken before walking because OrientPieces needs it for every mask cell.
        var depth = mask.ToDictionary(cell => cell, cell => GeometricDepth(cell, mask, width, height));
        // Walks may be short or single cells; merging joins them.
        List<List<GridPos>> segments = WalkMask(mask, rng, bendBias);
        // Merging fails if any segment is still below two cells.
        if (!MergeAdjacentSegments(segments, 2, mask))
        {
            return null;
        }
        // Decides how many pieces each segment gets so the total equals count.
        int[]? pieceCounts = AllocatePieceCounts(segments, count, minLen, maxLen, rng);
        if (pieceCounts == null)
        {
            return null;
        }

        var pieces = new List<List<GridPos>>(count);
        for (int i = 0; i < segments.Count; i++)
        {
            int[] lengths;
            try
            {
                // A segment that cannot take its piece count throws; the whole build is then
                // rejected.
                lengths = SplitLengths(segments[i].Count, pieceCounts[i], minLen, maxLen, rng);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
            // Bend positions act as corners, so BestBendOrder tries to keep turns inside pieces.
            int[] bends = BendIndices(segments[i]);
            pieces.AddRange(SlicePath(segments[i], BestBendOrder(lengths, bends, rng)));
        }

        RepairSameDirectionEnds(pieces, minLen, maxLen);
        return OrientPieces(pieces, width, height, depth, rng);
    }

    /// <summary>Covers the mask with walks that always step to the neighbor
    /// with the fewest unvisited neighbors, preferring steps that keep the
    /// rest of the mask free of isolated cells.</summary>
    private static List<List<GridPos>> WalkMask(
        HashSet<GridPos> mask, Random rng, BendBias bendBias = BendBias.None)
    {
        // Covers the mask with paths in which every mask cell appears exactly once.
        var visited = new HashSet<GridPos>();
        var walks = new List<List<GridPos>>();
        var remaining = new HashSet<GridPos>(mask);
        while (remaining.Count > 0)
        {
            // Starts each walk at the remaining cell with the fewest unvisited neighbors. OrderBy
            // is stable, so ties keep the shuffled order.
            GridPos start = ShuffleByDrawnKeys(remaining, rng)
                .OrderBy(c => CountUnvisitedNeighbors(c, mask, visited))
                .First();
            var path = new List<GridPos> { start };
            visited.Add(start);
            remaining.Remove(start);
            while (true)
            {
                // Unvisited mask neighbors of the tip, fewest onward options first, with a random
                // tie order.
                IOrderedEnumerable<GridPos> ordered = ShuffleByDrawnKeys(
                        AllDirections
                            .Select(d => path[^1].Add(d))
                            .Where(c => mask.Contains(c) && !visited.Contains(c)),
                        rng)
                    .OrderBy(c => CountUnvisitedNeighbors(c, mask, visited));
                // The bend key is applied only after the neighbor count, so it breaks ties and
                // nothing more.
                if (bendBias == BendBias.PreferOnTie && path.Count >= 2)
                {
                    // On ties, a step that turns beats one that goes straight.
                    Direction lastDir = DirectionExtensions.FromVector(
                        path[^1].X - path[^2].X, path[^1].Y - path[^2].Y);
                    ordered = ordered.ThenBy(c =>
                        DirectionExtensions.FromVector(c.X - path[^1].X, c.Y - path[^1].Y) == lastDir ? 1 : 0);
                }
                // No unvisited neighbor means a dead end; the walk ends and the next walk starts
                // elsewhere.
                List<GridPos> options = ordered.ToList();
                if (options.Count == 0)
                {
                    break;
                }
                // Takes the first option that does not strand a single cell, or the top-ranked
                // option when none avoids it.
                GridPos next = options.FirstOrDefault(
                    c => KeepsRemainingConnected(mask, visited, c), options[0]);
                path.Add(next);
                visited.Add(next);
                remaining.Remove(next);
            }
            walks.Add(path);
        }
        return walks;
    }

    /// <summary>Deterministic shuffle: sorts by one drawn key per item,
    /// breaking ties by original position.</summary>
    private static List<T> ShuffleByDrawnKeys<T>(IEnumerable<T> source, Random rng)
    {
        // Each item gets one rng.Next draw, in order, so the number of draws equals the item
        // count.
        List<T> items = source.ToList();
        var keys = new int[items.Count];
        var order = new int[items.Count];
        for (int i = 0; i < items.Count; i++)
        {
            keys[i] = rng.Next();
            order[i] = i;
        }
        // Sorting by the drawn key with the original position as tie-break gives a total order.
        Array.Sort(order, (a, b) => keys[a] != keys[b] ? keys[a].CompareTo(keys[b]) : a.CompareTo(b));
        var shuffled = new List<T>(items.Count);
        foreach (int i in order)
        {
            shuffled.Add(items[i]);
        }
        return shuffled;
    }

    private static int CountUnvisitedNeighbors(
        GridPos cell, HashSet<GridPos> mask, HashSet<GridPos> visited)
    {
        // Counts the orthogonal neighbors that are in the mask and not yet visited, from 0 to 4.
        return AllDirections.Count(d => mask.Contains(cell.Add(d)) && !visited.Contains(cell.Add(d)));
    }

    /// <summary>False when visiting <paramref name="candidate"/> would leave
    /// a single unvisited cell cut off from all others.</summary>
    private static bool KeepsRemainingConnected(
        HashSet<GridPos> mask, HashSet<GridPos> visited, GridPos candidate)
    {
        var afterVisited = new HashSet<GridPos>(visited) { candidate };
        // The unvisited mask cells left after taking the candidate.
        var rest = new HashSet<GridPos>(mask.Where(c => !afterVisited.Contains(c)));
        if (rest.Count == 0)
        {
            return true;
        }
        // Floods each component of the remainder; this costs a pass over the mask per call.
        var unseen = new HashSet<GridPos>(rest);
        while (unseen.Count > 0)
        {
            int size = 0;
            var stack = new Stack<GridPos>();
            GridPos first = unseen.First();
            stack.Push(first);
            unseen.Remove(first);
            while (stack.Count > 0)
            {
                GridPos cell = stack.Pop();
                size++;
                foreach (Direction d in AllDirections)
                {
                    GridPos n = cell.Add(d);
                    if (rest.Contains(n) && unseen.Remove(n))
                    {
                        stack.Push(n);
                    }
                }
            }
            // A component of one cell could only become a walk of length 1.
            if (size == 1)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Joins segments end to end while possible, then splices
    /// short segments into the middle of others (bounded), and reports
    /// whether every segment reached <paramref name="minLength"/>.</summary>
    private static bool MergeAdjacentSegments(
        List<List<GridPos>> segments, int minLength, HashSet<GridPos> mask)
    {
        // Bounds the mid-path splices to 4 per starting segment plus 20, so splicing cannot go on
        // forever.
        int spliceBudget = segments.Count * 4 + 20;
        var lockedSplicePoints = new HashSet<GridPos>();
        // Maps each cell with exactly one mask neighbor to that neighbor; TryMidPathSplice uses
        // the dead-end cells themselves.
        var criticalJunctions = new Dictionary<GridPos, GridPos>();
        foreach (GridPos cell in mask)
        {
            List<GridPos> neighbors = AllDirections
                .Select(d => cell.Add(d))
                .Where(mask.Contains)
                .ToList();
            if (neighbors.Count == 1)
            {
                criticalJunctions[neighbors[0]] = cell;
            }
        }

        bool merged = true;
        while (merged)
        {
            merged = false;
            // After every merge the scan restarts from the first segment.
            for (int i = 0; i < segments.Count && !merged; i++)
            {
                for (int j = i + 1; j < segments.Count; j++)
                {
                    List<GridPos>? spliced = TrySplice(segments[i], segments[j]);
                    if (spliced != null)
                    {
                        segments[i] = spliced;
                        segments.RemoveAt(j);
                        merged = true;
                        break;
                    }
                }
            }
            // Mid-path splicing runs only when no end-to-end join is left, and each try uses up
            // budget.
            if (!merged && spliceBudget-- > 0)
            {
                merged = TryMidPathSplice(segments, lockedSplicePoints, criticalJunctions);
            }
        }
        // Every segment must reach minLength for the mask to be usable.
        return segments.All(s => s.Count >= minLength);
    }

    /// <summary>Cuts a host segment after an interior cell that touches an
    /// end of another segment, attaches that segment there, and leaves the
    /// host's remainder as a segment of its own. Segments with the fewest
    /// options go first.</summary>
    private static bool TryMidPathSplice(
        List<List<GridPos>> segments,
        HashSet<GridPos> lockedSplicePoints,
        Dictionary<GridPos, GridPos> criticalJunctions)
    {
        // The dead-end cells, each with a single mask neighbor.
        HashSet<GridPos> junctionCells = criticalJunctions.Values.ToHashSet();
        var options = new List<(int Stray, int Host, List<GridPos> Walk, int At, int TailLen)>();
        for (int s = 0; s < segments.Count; s++)
        {
            List<GridPos> stray = segments[s];
            for (int t = 0; t < segments.Count; t++)
            {
                if (s == t)
                {
                    continue;
                }
                List<GridPos> host = segments[t];
                // A host of more than two cells is scanned in both directions, so either part can
                // become the tail.
                List<GridPos>[] walks = host.Count > 2
                    ? new[] { host, Enumerable.Reverse(host).ToList() }
                    : new[] { host };
                foreach (List<GridPos> walk in walks)
                {
                    // Only interior cells, so neither part of the cut host is empty.
                    for (int at = 1; at < walk.Count - 1; at++)
                    {
                        // A cell used once as a splice point is never used again.
                        if (lockedSplicePoints.Contains(walk[at]))
                        {
                            continue;
                        }
                        int tailLen = walk.Count - at - 1;
                        // A lone dead-end cell cut off as the tail could only reattach at
                        // walk[at], which is now locked, so it would stay at length 1.
                        if (tailLen == 1 && junctionCells.Contains(walk[at + 1]))
                        {
                            continue;
                        }
                        // One end of the stray must touch the cut point.
                        if (walk[at].ManhattanDistance(stray[0]) != 1
                            && walk[at].ManhattanDistance(stray[^1]) != 1)
                        {
                            continue;
                        }
                        options.Add((s, t, walk, at, tailLen));
                    }
                }
            }
        }
        if (options.Count == 0)
        {
            return false;
        }

        Dictionary<int, int> optionsPerStray = options
            .GroupBy(o => o.Stray)
            .ToDictionary(g => g.Key, g => g.Count());
        // Helps the stray with the fewest options first, then prefers tails longer than one cell.
        var pick = options
            .OrderBy(o => optionsPerStray[o.Stray])
            .ThenBy(o => o.TailLen == 1 ? 1 : 0)
            .First();

        List<GridPos> strayPath = segments[pick.Stray];
        // Attaches the stray so that its touching end directly follows the cut point.
        List<GridPos> joined = pick.Walk[pick.At].ManhattanDistance(strayPath[0]) == 1
            ? pick.Walk.Take(pick.At + 1).Concat(strayPath).ToList()
            : pick.Walk.Take(pick.At + 1).Concat(Enumerable.Reverse(strayPath)).ToList();
        lockedSplicePoints.Add(pick.Walk[pick.At]);
        segments[pick.Host] = joined;
        // The stray's slot takes the host's tail, so the segment count stays the same.
        segments[pick.Stray] = pick.Walk.Skip(pick.At + 1).ToList();
        return true;
    }

    /// <summary>
    /// Tries the four end pairings in a fixed order and returns the first continuous join, or null
    /// if no ends are adjacent.
    /// </summary>
    private static List<GridPos>? TrySplice(List<GridPos> first, List<GridPos> second)
    {
        if (first[^1].ManhattanDistance(second[0]) == 1)
        {
            return first.Concat(second).ToList();
        }
        if (first[^1].ManhattanDistance(second[^1]) == 1)
        {
            return first.Concat(Enumerable.Reverse(second)).ToList();
        }
        if (first[0].ManhattanDistance(second[^1]) == 1)
        {
            return second.Concat(first).ToList();
        }
        if (first[0].ManhattanDistance(second[0]) == 1)
        {
            return Enumerable.Reverse(second).Concat(first).ToList();
        }
        return null;
    }

    private static int[]? AllocatePieceCounts(
        List<List<GridPos>> segments, int count, int minLen, int maxLen, Random rng)
    {
        // Fewest pieces a segment can hold: ceil(length / maxLen). Example: 13 cells with lengths
        // 2..6 give 3.
        int[] minPieces = segments
            .Select(s => Math.Max(1, (int)Math.Ceiling(s.Count / (double)maxLen)))
            .ToArray();
        // Most pieces: floor(length / minLen), here 6; both bounds are at least 1.
        int[] maxPieces = segments
            .Select(s => Math.Max(1, s.Count / minLen))
            .ToArray();
        // Returns null at once if count lies outside the summed bounds.
        if (count < minPieces.Sum() || count > maxPieces.Sum())
        {
            return null;
        }

        var allocation = (int[])minPieces.Clone();
        int remaining = count - minPieces.Sum();
        int tries = 0;
        // Spreads the extra pieces randomly under a try cap; running out of tries returns null
        // rather than a wrong total.
        while (remaining > 0 && tries < segments.Count * 20 + 50)
        {
            tries++;
            int i = rng.Next(segments.Count);
            if (allocation[i] < maxPieces[i])
            {
                allocation[i]++;
                remaining--;
            }
        }
        if (remaining != 0)
        {
            return null;
        }
        return allocation;
    }

    /// <summary>Indices of the path's interior cells where it turns.</summary>
    private static int[] BendIndices(List<GridPos> path)
    {
        var bends = new List<int>();
        // Endpoints are never bends; only interior cells can change direction.
        for (int i = 1; i < path.Count - 1; i++)
        {
            Direction incoming = DirectionExtensions.FromVector(
                path[i].X - path[i - 1].X, path[i].Y - path[i - 1].Y);
            Direction outgoing = DirectionExtensions.FromVector(
                path[i + 1].X - path[i].X, path[i + 1].Y - path[i].Y);
            if (incoming != outgoing)
            {
                bends.Add(i);
            }
        }
        return bends.ToArray();
    }

    /// <summary>Concentric rectangular rings of the mask's bounding box,
    /// outermost first, stopping at the first ring not fully inside the mask.</summary>
    private static List<List<GridPos>> RingLayers(HashSet<GridPos> mask)
    {
        int minX = mask.Min(c => c.X);
        int maxX = mask.Max(c => c.X);
        int minY = mask.Min(c => c.Y);
        int maxY = mask.Max(c => c.Y);

        var layers = new List<List<GridPos>>();
        // Shrinks the box by one on each side per layer until it collapses.
        for (int offset = 0; minX + offset <= maxX - offset && minY + offset <= maxY - offset; offset++)
        {
            List<GridPos> ring = WalkRing(minX + offset, maxX - offset, minY + offset, maxY - offset);
            // The first ring with any cell outside the mask stops the stack, even if deeper rings
            // would fit.
            if (ring.Any(c => !mask.Contains(c)))
            {
                break; // ring leaves the mask
            }
            layers.Add(ring);
        }
        return layers;
    }

    /// <summary>Clockwise (right, down, left, up) perimeter of the given closed rectangle.</summary>
    private static List<GridPos> WalkRing(int minX, int maxX, int minY, int maxY)
    {
        var ring = new List<GridPos>();
        // A single row or column is walked straight, with no wrap-around.
        if (minY == maxY)
        {
            for (int x = minX; x <= maxX; x++) ring.Add(new GridPos(x, minY));
            return ring;
        }
        if (minX == maxX)
        {
            for (int y = minY; y <= maxY; y++) ring.Add(new GridPos(minX, y));
            return ring;
        }
        // The top row left to right, the right column down, the bottom row right to left, then the
        // left column up, stopping just below the top row.
        for (int x = minX; x <= maxX; x++) ring.Add(new GridPos(x, minY));
        for (int y = minY + 1; y <= maxY; y++) ring.Add(new GridPos(maxX, y));
        for (int x = maxX - 1; x >= minX; x--) ring.Add(new GridPos(x, maxY));
        for (int y = maxY - 1; y >= minY + 1; y--) ring.Add(new GridPos(minX, y));
        return ring;
    }

    /// <summary>
    /// For pieces whose two ends point the same way, moves one cell across
    /// the junction from a neighboring piece (next piece first, then the
    /// previous one), repeating until nothing changes.
    /// </summary>
    private static void RepairSameDirectionEnds(
        List<List<GridPos>> pieces, int minLen, int maxLen)
    {
        // At most twice as many passes as pieces; the loop stops early after a pass with no
        // change.
        for (int pass = 0; pass < pieces.Count * 2; pass++)
        {
            bool changed = false;
            for (int i = 0; i < pieces.Count; i++)
            {
                List<GridPos> piece = pieces[i];
                // Pieces of one cell have no end direction and are skipped.
                if (piece.Count < 2)
                {
                    continue;
                }
                // Outward directions at the first and last cell; only pieces whose ends point the
                // same way are changed.
                Direction exitTip = EndDir(piece, tail: false);
                Direction exitTail = EndDir(piece, tail: true);
                if (exitTip != exitTail)
                {
                    continue;
                }

                // First tries taking the next piece's first cell. This needs room under maxLen, a
                // donor above minLen and adjacency.
                if (i + 1 < pieces.Count
                    && piece.Count < maxLen
                    && pieces[i + 1].Count > minLen
                    && piece[^1].ManhattanDistance(pieces[i + 1][0]) == 1)
                {
                    piece.Add(pieces[i + 1][0]);
                    pieces[i + 1].RemoveAt(0);
                    changed = true;
                }
                else if (i > 0
                    && piece.Count < maxLen
                    && pieces[i - 1].Count > minLen
                    && piece[0].ManhattanDistance(pieces[i - 1][^1]) == 1)
                {
                    // Otherwise takes the previous piece's last cell onto the front of this piece.
                    piece.Insert(0, pieces[i - 1][^1]);
                    pieces[i - 1].RemoveAt(pieces[i - 1].Count - 1);
                    changed = true;
                }
            }
            if (!changed)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Direction pointing out of the piece at its first cell or, for
    /// <paramref name="tail"/>, at its last cell.
    /// </summary>
    private static Direction EndDir(List<GridPos> piece, bool tail)
    {
        // Direction from the neighboring cell out through the end cell.
        GridPos cell = tail ? piece[^1] : piece[0];
        GridPos other = tail ? piece[^2] : piece[1];
        return DirectionExtensions.FromVector(cell.X - other.X, cell.Y - other.Y);
    }

    private static List<List<GridPos>> SlicePath(List<GridPos> path, int[] lengths)
    {
        var pieces = new List<List<GridPos>>(lengths.Length);
        int offset = 0;
        foreach (int length in lengths)
        {
            // Consecutive slices in order; the lengths must sum to the path length.
            pieces.Add(path.GetRange(offset, length));
            offset += length;
        }
        return pieces;
    }

    /// <summary>The four bends of a full, closed rectangular ring in clockwise walk order.</summary>
    private static int[] CornerIndices(List<GridPos> ring)
    {
        // Uses the ring's bounding box; the indices follow WalkRing's clockwise order.
        int minX = ring.Min(c => c.X);
        int maxX = ring.Max(c => c.X);
        int minY = ring.Min(c => c.Y);
        int maxY = ring.Max(c => c.Y);
        int width = maxX - minX + 1;
        int height = maxY - minY + 1;

        // A single row or column has no corners.
        if (width < 2 || height < 2)
        {
            return Array.Empty<int>();
        }
        // Example: a 4×3 ring gives 0, 3, 5 and 8 out of 10 cells.
        return new[]
        {
            0,
            width - 1,
            width + height - 2,
            2 * width + height - 3,
        };
    }

    private static int[] ConcatenatedCornerIndices(List<List<GridPos>> rings)
    {
        var result = new List<int>();
        int offset = 0;
        foreach (List<GridPos> ring in rings)
        {
            foreach (int corner in CornerIndices(ring))
            {
                // Shifts each ring's corners by the total length of the rings before it.
                result.Add(offset + corner);
            }
            offset += ring.Count;
        }
        return result.ToArray();
    }

    /// <summary>How many of the walk's corner indices land strictly inside a piece (not at its ends).</summary>
    private static int CountInteriorCorners(int[] lengthsInOrder, int[] cornerIndices)
    {
        if (cornerIndices.Length == 0)
        {
            return 0;
        }
        // Prefix sums: piece i covers indices offsets[i] to offsets[i + 1] - 1.
        var offsets = new int[lengthsInOrder.Length + 1];
        for (int i = 0; i < lengthsInOrder.Length; i++)
        {
            offsets[i + 1] = offsets[i] + lengthsInOrder[i];
        }

        int hits = 0;
        foreach (int corner in cornerIndices)
        {
            for (int i = 0; i < lengthsInOrder.Length; i++)
            {
                if (corner < offsets[i] || corner >= offsets[i + 1])
                {
                    continue;
                }
                // Counted only strictly inside a piece. Example: lengths 3, 4, 3 with corners 0,
                // 3, 5, 8 give 2 hits, for corners 5 and 8.
                if (corner > offsets[i] && corner < offsets[i + 1] - 1)
                {
                    hits++;
                }
                break;
            }
        }
        return hits;
    }

    /// <summary>
    /// Prefers the ordering of lengths that puts the most corners strictly
    /// inside pieces, bounded to a few tries so it never dominates retries.
    /// </summary>
    private static int[] BestBendOrder(int[] lengths, int[] cornerIndices, Random rng)
    {
        // The first shuffle is always kept as a candidate, even with no corners.
        int[] best = ShuffleByDrawnKeys(lengths, rng).ToArray();
        if (cornerIndices.Length == 0)
        {
            return best;
        }

        int bestScore = CountInteriorCorners(best, cornerIndices);
        // At most 20 shuffles, stopping once every corner is interior.
        for (int attempt = 1; attempt < 20 && bestScore < cornerIndices.Length; attempt++)
        {
            int[] candidate = ShuffleByDrawnKeys(lengths, rng).ToArray();
            int score = CountInteriorCorners(candidate, cornerIndices);
            if (score > bestScore)
            {
                best = candidate;
                bestScore = score;
            }
        }
        return best;
    }

    /// <summary>
    /// Number of mask cells in a straight line from the cell to the mask's
    /// edge, taking the shortest of the four directions.
    /// </summary>
    private static int GeometricDepth(GridPos cell, HashSet<GridPos> mask, int width, int height)
    {
        // Starts at the maximum so that any direction's count replaces it.
        int nearest = int.MaxValue;
        foreach (Direction d in AllDirections)
        {
            (int dx, int dy) = DirectionExtensions.ToVector(d);
            int steps = 0;
            int x = cell.X + dx;
            int y = cell.Y + dy;
            bool InBounds(int cx, int cy) => cx >= 0 && cx < width && cy >= 0 && cy < height;
            // Counts the mask cells in a row before a gap or the board edge.
            while (InBounds(x, y) && mask.Contains(new GridPos(x, y)))
            {
                steps++;
                x += dx;
                y += dy;
            }
            // Example: an edge cell scores 0, and the centre of a filled 5×5 square scores 2.
            nearest = Math.Min(nearest, steps);
        }
        return nearest;
    }

    /// <summary>
    /// Orients pieces deepest first so each one's escape ray is clear of
    /// the pieces placed before it and of itself. Returns
    /// <see langword="null"/> when a piece has no clear orientation.
    /// </summary>
    private static List<ArrowPath>? OrientPieces(
        List<List<GridPos>> pieces,
        int width,
        int height,
        Dictionary<GridPos, int> depth,
        Random rng)
    {
        // Deepest first by each piece's deepest cell; ties go to the higher index.
        var indices = Enumerable.Range(0, pieces.Count)
            .OrderByDescending(i => pieces[i].Max(c => depth[c]))
            .ThenByDescending(i => i)
            .ToList();

        var occupied = new HashSet<GridPos>();
        var chosen = new GridPos[pieces.Count][];

        // Pieces not yet oriented may sit on an earlier piece's ray, so they must leave before it.
        foreach (int i in indices)
        {
            List<GridPos> pos = pieces[i];
            // Both ends are tried as head: the given order first, then reversed.
            List<GridPos> rev = pos.AsEnumerable().Reverse().ToList();

            GridPos[]? forward = null;
            foreach (List<GridPos> attempt in new[] { pos, rev })
            {
                // The head is the attempt's last cell, pointing away from its neighbor.
                GridPos head = attempt[^1];
                GridPos tail = attempt[^2];
                (int dx, int dy) = DirectionExtensions.ToVector(
                    DirectionExtensions.FromVector(head.X - tail.X, head.Y - tail.Y));

                var own = new HashSet<GridPos>(attempt);
                bool clear = true;
                int x = head.X + dx;
                int y = head.Y + dy;
                while (x >= 0 && x < width && y >= 0 && y < height)
                {
                    var gp = new GridPos(x, y);
                    // The ray must pass no oriented piece and no cell of this piece.
                    if (occupied.Contains(gp) || own.Contains(gp))
                    {
                        clear = false;
                        break;
                    }
                    x += dx;
                    y += dy;
                }
                if (clear)
                {
                    forward = attempt.ToArray();
                    break;
                }
            }

            if (forward == null)
            {
                return null;
            }

            // Reversed so the head comes first, the order that LastRayMap and GrowOneV4 paths also
            // use.
            Array.Reverse(forward);
            chosen[i] = forward;
            foreach (GridPos c in forward)
            {
                occupied.Add(c);
            }
        }

        var placed = new List<ArrowPath>(pieces.Count);
        for (int i = 0; i < chosen.Length; i++)
        {
            // Ids follow the original piece order, not the orientation order.
            placed.Add(new ArrowPath(i, chosen[i]));
        }
        return placed;
    }

    private static int JitteredTargetCells(
        int count,
        int minLen,
        int maxLen,
        Random rng)
    {
        // The fill factor is drawn from [0.5, 1.5).
        double fill = rng.NextDouble() * (1.5 - 0.5) + 0.5;
        // Example: 8 pieces of 2..6 give 32 × fill, so 16 to 48 cells. The result is clamped to
        // [4, 3 × count × maxLen].
        return Math.Clamp((int)Math.Round(count * ((minLen + maxLen) / 2.0) * fill), 4,
            count * maxLen * 3);
    }

    private static int CombineSeed(int levelId, int seed, int attempt)
    {
        // Example: level 1, seed 0 and attempt 0 give ((527 + 1) × 31 + 0) × 31 + 0 = 507408.
        // Consecutive attempts give consecutive seeds.
        return ((17 * 31 + levelId) * 31 + seed) * 31 + attempt;
    }

    /// <summary>
    /// PreferOnTie makes WalkMask rank turning steps ahead of straight ones when their neighbor
    /// counts tie.
    /// </summary>
    private enum BendBias { None, PreferOnTie }

    /// <summary>
    /// Explicit values 1 to 4. Any other value reaching GenerateLevel takes the V1 path.
    /// </summary>
    public enum GeneratorVersion { V1 = 1, V2 = 2, V3 = 3, V4 = 4 }
}
