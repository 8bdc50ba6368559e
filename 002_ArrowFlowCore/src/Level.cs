/*
 * Holds one level's fixed data and builds playable grids from its arrows.
 */
namespace ArrowFlow.Core;

public sealed class Level
{
    public readonly int Id;
    public readonly int Seed;
    public readonly int Width;
    public readonly int Height;
    public readonly GameMode Mode;
    public readonly IReadOnlyList<ArrowPath> Arrows;

    public Level(int id, int seed, int width, int height, GameMode mode, IEnumerable<ArrowPath> arrows)
    {
        Id = id;
        Seed = seed;
        Width = width;
        Height = height;
        Mode = mode;
        // Copies the arrows, so later changes to the caller's sequence do not reach the level.
        Arrows = arrows.ToList();
    }

    /// <summary>
    /// Each call builds a new grid, so Layers can remove arrows without changing the level.
    /// </summary>
    public Grid CreateGrid()
    {
        var grid = new Grid(Width, Height);
        foreach (var a in Arrows)
        {
            grid.TryAdd(a);
        }
        return grid;
    }
}
