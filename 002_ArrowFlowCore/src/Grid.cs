using System;
using System.Collections.Generic;

namespace ArrowFlow.Core;

/// <summary>A coordinate on the board. X grows rightward, Y grows downward (screen space).</summary>
public readonly record struct GridPos(int X, int Y)
{
    public static GridPos Zero => new(0, 0);

    public GridPos Add(Direction dir)
    {
        // ToVector gives a unit step in screen space, so Up is expected to decrease Y.
        var (dx, dy) = dir.ToVector();
        return new GridPos(X + dx, Y + dy);
    }

    public GridPos Add(int dx, int dy) => new(X + dx, Y + dy);

    public int ManhattanDistance(GridPos other) => Math.Abs(X - other.X) + Math.Abs(Y - other.Y);

    public bool InBounds(int width, int height) =>
        X >= 0 && X < width && Y >= 0 && Y < height;

    public override string ToString() => $"({X},{Y})";
}

/// <summary>
/// The board. A fixed-size Cartesian area with at most one arrow per cell.
/// Cells hold a route id (multi-cell routes occupy several);
/// the routes themselves live in one dictionary.
/// </summary>
public sealed class Grid
{
    public readonly int Width;
    public readonly int Height;

    private readonly int?[,] _cells;
    private readonly Dictionary<int, ArrowPath> _routes = new();

    public Grid(int width, int height)
    {
        Width = width;
        Height = height;
        // Null marks an empty cell. The array is indexed [x, y], not [row, column].
        _cells = new int?[width, height];
    }

    public IReadOnlyDictionary<int, ArrowPath> Arrows => _routes;
    public int Count => _routes.Count;
    public bool IsEmpty => _routes.Count == 0;

    public bool TryAdd(ArrowPath route)
    {
        foreach (var c in route.Cells)
        {
            // Every cell is checked before any is written, so a route that fails to fit leaves the
            // grid unchanged.
            if (c.X < 0 || c.X >= Width || c.Y < 0 || c.Y >= Height) return false;
            // One occupied cell rejects the whole route. Re-adding an id already on the board also
            // fails, because its own cells are occupied.
            if (_cells[c.X, c.Y] != null) return false;
        }
        foreach (var c in route.Cells) _cells[c.X, c.Y] = route.Id;
        // Assigning by indexer replaces the route if its id is already present.
        _routes[route.Id] = route;
        return true;
    }

    public bool Remove(int routeId)
    {
        if (!_routes.Remove(routeId, out var route)) return false;
        // Clears exactly the cells that TryAdd wrote for this route, so the cell array and the
        // dictionary stay in step.
        foreach (var c in route.Cells) _cells[c.X, c.Y] = null;
        return true;
    }

    /// <summary>The route on a cell, or null if the cell is empty.</summary>
    public ArrowPath GetAt(int x, int y) =>
        x < 0 || x >= Width || y < 0 || y >= Height ? null :
        _cells[x, y] is { } id ? _routes.GetValueOrDefault(id) : null;

    public ArrowPath GetArrow(int id) => _routes.GetValueOrDefault(id);

    /// <summary>
    /// Path-clear test: a route slides out when its EXIT cell's ray reaches the
    /// board edge without touching any occupied cell.
    /// </summary>
    public bool IsMovable(ArrowPath route)
    {
        var (dx, dy) = route.ExitDir.ToVector();
        // The ray starts one step past Cells[0], the exit cell. The route's own cells behind the
        // exit never block it.
        var cur = route.Cells[0].Add(dx, dy);
        // The ray also stops on any occupied cell, including cells of the same route that lie
        // ahead of the exit.
        while (cur.InBounds(Width, Height))
        {
            if (_cells[cur.X, cur.Y] != null) return false;
            cur = cur.Add(dx, dy);
        }
        return true;
    }

    /// <summary>Ids that are currently movable.</summary>
    public List<int> MovableIds()
    {
        var result = new List<int>();
        // The order of results follows dictionary enumeration, not board position.
        foreach (var a in _routes.Values)
            if (IsMovable(a)) result.Add(a.Id);
        return result;
    }

    public Grid Clone()
    {
        var g = new Grid(Width, Height);
        // The clone shares the ArrowPath instances with this grid. Only the cell occupancy and the
        // dictionary are new.
        foreach (var a in _routes.Values) g.TryAdd(a);
        return g;
    }
}
