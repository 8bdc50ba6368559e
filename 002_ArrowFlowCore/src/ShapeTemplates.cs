using System;
using System.Collections.Generic;
using System.Linq;

namespace ArrowFlow.Core;

/// <summary>
/// Arrow-grid board shapes. A level's outline is independent of its arrow pattern:
/// <see cref="Rasterize"/> turns a catalog name into the set of rectangular cells that may
/// hold an arrow.
///
/// Besides the tiered catalog, the outlines Ring, TwoIslands and RoundedRect are also
/// accepted by name.
/// </summary>
public static class ShapeTemplates
{
    /// <summary>Tier 1 starter shapes.</summary>
    public static readonly string[] Tier1 = { "Square", "Rectangle" };

    /// <summary>Tier 2 learnable-geometry shapes, in introduction order.</summary>
    public static readonly string[] Tier2 = { "Circle", "Diamond", "Triangle", "Hexagon", "Plus", "Cross" };

    /// <summary>Tier 3 pictograms.</summary>
    public static readonly string[] Tier3 = { "Heart", "Star", "ChristmasTree", "Sunglasses", "GiftBox" };

    // Pictogram shapes are hand-authored glyphs: each '#' is one skeleton cell, upscaled by an
    // integer factor in RasterizePictogram.
    private static readonly Dictionary<string, string[]> Pictograms = new()
    {
        ["Heart"] = new[]
        {
            ".##.##.",
            "#######",
            "#######",
            ".#####.",
            "..###..",
            "...#...",
        },
        ["Star"] = new[]
        {
            "...#...",
            "..###..",
            "#######",
            ".#####.",
            "..#.#..",
            ".#...#.",
        },
        ["ChristmasTree"] = new[]
        {
            "...#...",
            "..###..",
            ".#####.",
            "..###..",
            ".#####.",
            "#######",
            "..###..",
        },
        ["Sunglasses"] = new[]
        {
            "####...####",
            "###########",
            "####...####",
            ".##.....##.",
        },
        ["GiftBox"] = new[]
        {
            "..#.#..",
            "#######",
            "#######",
            "#..#..#",
            "#######",
            "#######",
        },
    };

    /// <summary>
    /// Rasterizes a named template onto a grid of about <paramref name="targetCellCount"/>
    /// cells (at least 4). The catalog names are in <see cref="Tier1"/>, <see cref="Tier2"/>,
    /// <see cref="Tier3"/>, plus <c>Ring</c>, <c>TwoIslands</c> and <c>RoundedRect</c>.
    /// <paramref name="aspect"/> (default 1.4) is the width:height ratio used by the
    /// rectangle-like shapes. Throws <see cref="ArgumentException"/> for an unknown name.
    /// </summary>
    public static HashSet<GridPos> Rasterize(string name, int targetCellCount, double aspect = 1.4)
    {
        // Templates below 4 cells are raised to 4, so every shape gets a usable minimum size.
        int target = Math.Max(targetCellCount, 4);
        return name switch
        {
            "Square" => RasterizeSquare(target),
            "Rectangle" => RasterizeRectangle(target, aspect),
            "Diamond" => RasterizeDiamond(target),
            "Circle" => RasterizeCircle(target),
            "Triangle" => RasterizeTriangle(target),
            "Hexagon" => RasterizeHexagon(target),
            "Plus" => RasterizePlus(target),
            "Cross" => RasterizeCross(target),
            "Ring" => RasterizeRing(target),
            "TwoIslands" => RasterizeTwoIslands(target),
            "RoundedRect" => RasterizeRoundedRect(target, aspect),
            _ when Pictograms.TryGetValue(name, out string[]? rows) => RasterizePictogram(rows, target),
            _ => throw new ArgumentException($"Unknown shape template '{name}'."),
        };
    }

    private static HashSet<GridPos> RasterizeSquare(int target)
    {
        // Side is the rounded square root, at least 2; target 20 gives n = 4, so 16 cells rather
        // than 20.
        int n = Math.Max(2, (int)Math.Round(Math.Sqrt(target)));
        var rows = new HashSet<GridPos>();
        for (int x = 0; x < n; x++)
            for (int y = 0; y < n; y++)
                rows.Add(new GridPos(x, y));
        return rows;
    }

    private static HashSet<GridPos> RasterizeRectangle(int target, double aspect)
    {
        // Rows come from target / aspect so cols ≈ rows × aspect; target 40, aspect 1.4 gives rows
        // = round(5.35) = 5, cols = ceil(40 / 5) = 8, 40 cells.
        int rows = Math.Max(2, (int)Math.Round(Math.Sqrt(target / aspect)));
        // Ceiling makes rows × cols never fall short of the target once rows is at least 2.
        int cols = Math.Max(2, (int)Math.Ceiling(target / (double)rows));
        var cells = new HashSet<GridPos>();
        for (int x = 0; x < cols; x++)
            for (int y = 0; y < rows; y++)
                cells.Add(new GridPos(x, y));
        return cells;
    }

    /// <summary>
    /// Cells with |x| + |y| ≤ r; r = 2 gives 8 + 4 + 1 = 13.
    /// </summary>
    private static int DiamondCellCount(int r) => 2 * r * r + 2 * r + 1;

    private static HashSet<GridPos> RasterizeDiamond(int target)
    {
        // Grows r until the diamond reaches the target, so the result can overshoot; target 14
        // needs r = 3, giving 25 cells.
        int r = 1;
        while (DiamondCellCount(r) < target) r++;
        int side = r;
        var cells = new HashSet<GridPos>();
        for (int x = -side; x <= side; x++)
            for (int y = -side; y <= side; y++)
                if (Math.Abs(x) + Math.Abs(y) <= side)
                    cells.Add(new GridPos(x + side, y + side));
        return cells;
    }

    // Squared-distance test with an r/2 tolerance, so cells whose centers sit right on the
    // boundary are counted consistently and the cell count grows with r.
    private static bool InCircle(int x, int y, int r) => x * x + y * y <= r * r + r * 0.5;

    /// <summary>
    /// Counts by brute force because the tolerance in InCircle keeps the count from having a simple
    /// closed form.
    /// </summary>
    private static int CircleCellCount(int r)
    {
        int count = 0;
        for (int x = -r; x <= r; x++)
            for (int y = -r; y <= r; y++)
                if (InCircle(x, y, r)) count++;
        return count;
    }

    private static HashSet<GridPos> RasterizeCircle(int target)
    {
        // Smallest radius whose circle holds at least the target, so the count can exceed the
        // target.
        int r = 1;
        while (CircleCellCount(r) < target) r++;
        var cells = new HashSet<GridPos>();
        for (int x = -r; x <= r; x++)
            for (int y = -r; y <= r; y++)
                if (InCircle(x, y, r))
                    cells.Add(new GridPos(x + r, y + r));
        return cells;
    }

    /// <summary>
    /// Triangular number: height 4 holds 1 + 2 + 3 + 4 = 10 cells.
    /// </summary>
    private static int TriangleCellCount(int h) => h * (h + 1) / 2;

    // Filled triangle: row y holds y + 1 cells, roughly centered, so the first row is a
    // single-cell apex.
    private static HashSet<GridPos> RasterizeTriangle(int target)
    {
        int height = 1;
        while (TriangleCellCount(height) < target) height++;
        var cells = new HashSet<GridPos>();
        for (int y = 0; y < height; y++)
        {
            int w = y + 1;
            // Integer division leans the row left when height − w is odd, so the sides are
            // stepped, not symmetric.
            int x0 = (height - w) / 2;
            for (int x = 0; x < w; x++)
                cells.Add(new GridPos(x0 + x, y));
        }
        return cells;
    }

    // Hexagon laid out in columns: n rows high, the outer quarter of the columns on each
    // side ramps the vertical band down toward the edges, the middle columns are full height.
    private static HashSet<GridPos> RasterizeHexagon(int target)
    {
        // Height assumes about 1.5·n² cells for the full block; target 54 gives n = 6.
        int n = Math.Max(3, (int)Math.Round(Math.Sqrt(target / 1.5)));
        // At least n + 2 columns so narrow hexagons still have middle columns between the two
        // ramps.
        int cols = Math.Max(n + 2, (int)Math.Round(1.5 * n));
        // With cols = 9, ramp = 2: columns 0–1 and 7–8 taper, 2–6 are full.
        int ramp = Math.Max(1, cols / 4);
        double center = (n - 1) / 2.0;
        var cells = new HashSet<GridPos>();
        for (int x = 0; x < cols; x++)
        {
            double half;
            // The +0.5 samples each column's center, so even the edge column keeps a nonzero band.
            if (x < ramp) half = (center + 0.5) * (x + 0.5) / ramp;
            else if (x >= cols - ramp) half = (center + 0.5) * (cols - x - 0.5) / ramp;
            else half = center + 0.5;
            // Band is clipped to rows 0..n − 1 because the center rounding can step outside.
            int lo = Math.Max(0, (int)Math.Ceiling(center - half));
            int hi = Math.Min(n - 1, (int)Math.Floor(center + half));
            for (int y = lo; y <= hi; y++)
                cells.Add(new GridPos(x, y));
        }
        return cells;
    }

    // A plus sign: a vertical and a horizontal bar, each L cells thick and L + 2t cells long,
    // crossing in the middle — L² + 4Lt cells total.
    private static HashSet<GridPos> RasterizePlus(int target)
    {
        // Bar thickness is a third of √target, at least 2.
        int l = Math.Max(2, (int)Math.Round(Math.Sqrt(target) / 3.0));
        // Solves L² + 4Lt = target for the arm length t; target 36 gives l = 2, t = 4, size 10, 36
        // cells.
        int t = Math.Max(1, (int)Math.Round((target - l * l) / (4.0 * l)));
        int size = l + 2 * t;
        int lo = t, hi = t + l - 1;
        var cells = new HashSet<GridPos>();
        for (int x = 0; x < size; x++)
            for (int y = 0; y < size; y++)
                if ((x >= lo && x <= hi) || (y >= lo && y <= hi))
                    cells.Add(new GridPos(x, y));
        return cells;
    }

    // A cross of a vertical and a horizontal bar, both len cells thick, whose arms are not
    // equally long: the horizontal arms are pad cells each, the vertical arms width cells
    // above and pad cells below.
    private static HashSet<GridPos> RasterizeCross(int target)
    {
        // len is the bar thickness; width and pad set the arm lengths, so the cross is taller
        // above than below.
        int len = Math.Max(2, (int)Math.Round(Math.Sqrt(target) / 3.0));
        int width = Math.Max(1, (int)Math.Round(Math.Sqrt(target) / 2.2));
        int pad = Math.Max(1, width / 2);
        // The vertical bar occupies columns pad..pad + len − 1.
        int longSrc = pad;
        int longH = pad + len - 1;
        int longLen = pad * 2 + len;
        // The horizontal bar occupies rows width..width + len − 1.
        int offLo = width, offHi = width + len - 1;
        int offLen = width + len + pad;
        var cells = new HashSet<GridPos>();
        for (int x = 0; x < longLen; x++)
            for (int y = 0; y < offLen; y++)
                if ((x >= longSrc && x <= longH) || (y >= offLo && y <= offHi))
                    cells.Add(new GridPos(x, y));
        return cells;
    }

    // A square outline with a fixed 2-cell border, starting at 6×6 and growing until the
    // frame holds at least the target cell count.
    private static HashSet<GridPos> RasterizeRing(int target)
    {
        // Starts at 6 so the 2-cell border always leaves a hole of at least 2×2.
        int n = 6;
        while (true)
        {
            int inner = n - 4;
            // A frame of side n holds n² − (n − 4)² = 8n − 16 cells; target 40 stops at n = 7 with
            // 40 cells.
            if (n * n - inner * inner >= target || inner <= 1) break;
            n++;
        }
        int lo = 2;
        // Inner hole spans lo..hi, leaving exactly two border cells on each side.
        int hi = n - 2 - 1;
        var cells = new HashSet<GridPos>();
        for (int x = 0; x < n; x++)
            for (int y = 0; y < n; y++)
                if (x < lo || x > hi || y < lo || y > hi)
                    cells.Add(new GridPos(x, y));
        return cells;
    }

    // Two circles separated by three empty columns. The left one gets half the target, the
    // right one the remainder; the right circle is shifted past the left's extent and the gap.
    private static HashSet<GridPos> RasterizeTwoIslands(int target)
    {
        // Each island gets at least 4 cells even when the target is small.
        int half = Math.Max(4, target / 2);
        var left = RasterizeCircle(half);
        // The right island takes what the left did not use, so the pair stays close to the target
        // despite the left overshooting.
        var right = RasterizeCircle(Math.Max(4, target - left.Count));
        // Start past the left island's last column plus a 3-column gap.
        int shift = left.Max(c => c.X) + 1 + 3;
        var cells = new HashSet<GridPos>(left);
        foreach (var c in right)
            cells.Add(new GridPos(c.X + shift, c.Y));
        return cells;
    }

    // A rectangle (at least 3×3) with its four corners rounded on an r-radius circle, where
    // r is a quarter of the shorter side, clamped to 1..3.
    private static HashSet<GridPos> RasterizeRoundedRect(int target, double aspect)
    {
        // Same sizing as Rectangle but at least 3 a side, so a rounded corner still leaves cells.
        int rows = Math.Max(3, (int)Math.Round(Math.Sqrt(target / aspect)));
        int cols = Math.Max(3, (int)Math.Ceiling(target / (double)rows));
        // Shorter side 8 gives r = 2; 12 or more gives the cap of 3.
        int r = Math.Clamp(Math.Min(cols, rows) / 4, 1, 3);
        var cells = new HashSet<GridPos>();
        for (int x = 0; x < cols; x++)
            for (int y = 0; y < rows; y++)
                if (!IsCutCorner(x, y, cols, rows, r))
                    cells.Add(new GridPos(x, y));
        return cells;
    }

    /// <summary>
    /// True when the cell lies in one of the r×r corner regions and outside the corner's
    /// r-radius circle. Cells outside the corner regions are never cut.
    /// </summary>
    private static bool IsCutCorner(int x, int y, int width, int height, int r)
    {
        // dx is the distance in from the nearest vertical edge of the corner zone, or −1 in the
        // middle columns.
        int dx = x < r ? r - x : x >= width - r ? r - (width - 1 - x) : -1;
        int dy = y < r ? r - y : y >= height - r ? r - (height - 1 - y) : -1;
        if (dx < 0 || dy < 0) return false; // entirely within the inner box along one axis
        return dx * dx + dy * dy > r * r;
    }

    // Each '#' maps to a factor×factor block; factor is the square root of target / lit cells,
    // rounded, and at least 1.
    private static HashSet<GridPos> RasterizePictogram(string[] rows, int target)
    {
        int litCount = 0;
        foreach (string row in rows)
            foreach (char ch in row)
                if (ch == '#') litCount++;
        // Rounds √(target / lit); Heart has 28 lit cells, so target 112 gives factor 2, 112 cells.
        // The count may miss the target because the factor is a whole number.
        int factor = Math.Max(1, (int)Math.Round(Math.Sqrt(target / (double)litCount)));
        var cells = new HashSet<GridPos>();
        for (int row = 0; row < rows.Length; row++)
            for (int col = 0; col < rows[row].Length; col++)
                if (rows[row][col] == '#')
                    for (int dy = 0; dy < factor; dy++)
                        for (int dx = 0; dx < factor; dx++)
                            cells.Add(new GridPos(col * factor + dx, row * factor + dy));
        return cells;
    }
}
