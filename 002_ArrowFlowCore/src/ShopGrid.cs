using System;

namespace ArrowFlow.Core;

/// <summary>
/// Apparel shop grid math: a 3×3 grid of 9 spots.
///
/// Rows are numbered 0..2 top→bottom and columns 0..2 left→right; spot indices run row by
/// row.
/// </summary>
public static class ShopGrid
{
    /// <summary>Rows × columns = total spots.</summary>
    public const int Size = 3;
    /// <summary>
    /// Spot indices 0..8; spot 5 is row 1, column 2.
    /// </summary>
    public const int Spots = Size * Size;

    /// <summary>Coin cost of moving an item to another spot.</summary>
    public const int MovePrice = 10;

    /// <summary>Coin cost of a recycle once the daily free recycles are used up.</summary>
    public const int RecyclePrice = 50;

    /// <summary>Free recycles per day.</summary>
    public const int FreeRecyclesPerDay = 2;

    /// <summary>Row of a spot (0..<see cref="Size"/> − 1, top → bottom).</summary>
    public static int Row(int spot) => spot / Size;

    /// <summary>Column of a spot (0..<see cref="Size"/> − 1, left → right).</summary>
    public static int Column(int spot) => spot % Size;

    /// <summary>
    /// True when <paramref name="spot"/> is in the cross of <paramref name="bought"/> —
    /// same row or same column, the bought cell itself excluded.
    /// </summary>
    public static bool InCross(int bought, int spot) =>
        spot != bought && (Row(spot) == Row(bought) || Column(spot) == Column(bought));

    /// <summary>
    /// True when two spots are adjacent (same row with index difference 1, or same column
    /// with row difference 1). Out-of-range spots are never neighbors.
    /// </summary>
    public static bool AreNeighbors(int a, int b)
    {
        // Range check comes first so wrapped or negative indices cannot match by arithmetic alone.
        if (a < 0 || a >= Spots || b < 0 || b >= Spots) return false;
        // The same-row test blocks wrap-around; without it spots 2 and 3 (end of one row, start of
        // the next) would count as neighbors.
        return (Row(a) == Row(b) && Math.Abs(a - b) == 1)
            || (Column(a) == Column(b) && Math.Abs(a - b) == Size);
    }
}
