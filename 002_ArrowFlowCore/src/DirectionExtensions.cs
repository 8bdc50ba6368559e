namespace ArrowFlow.Core;

/// <summary>
/// Helper operations on <see cref="Direction"/>.
/// </summary>
public static class DirectionExtensions
{
    /// <summary>
    /// Returns the unit vector (dx, dy) for this direction, in a grid whose
    /// Y axis points down (so Up decreases Y).
    /// </summary>
    public static (int dx, int dy) ToVector(this Direction dir) => dir switch
    {
        Direction.Up    => (0, -1),
        Direction.Right => (1, 0),
        Direction.Down  => (0, 1),
        Direction.Left  => (-1, 0),
        _               => (0, 0),
    };

    /// <summary>Returns the direction opposite to this one.</summary>
    public static Direction Opposite(this Direction dir) => (Direction)(byte)(((byte)dir + 2) % 4);

    /// <summary>Rotates the direction 90° clockwise.</summary>
    public static Direction RotateCW(this Direction dir) => (Direction)(byte)(((byte)dir + 1) % 4);

    /// <summary>Rotates the direction 90° counter-clockwise.</summary>
    public static Direction RotateCCW(this Direction dir) => (Direction)(byte)(((byte)dir + 3) % 4);

    /// <summary>Returns a short arrow glyph representing the direction.</summary>
    public static char ToChar(this Direction dir) => dir switch
    {
        Direction.Up    => '↑',
        Direction.Right => '→',
        Direction.Down  => '↓',
        Direction.Left  => '←',
        _               => '?',
    };

    /// <summary>Parses a direction from a character (U/R/D/L, also accepting arrow glyphs).</summary>
    public static Direction FromChar(char c) => c switch
    {
        'U' or 'u' or '↑' => Direction.Up,
        'R' or 'r' or '→' => Direction.Right,
        'D' or 'd' or '↓' => Direction.Down,
        'L' or 'l' or '←' => Direction.Left,
        _ => throw new ArgumentException($"Invalid direction char: {c}"),
    };

    /// <summary>Builds the direction from a unit vector.</summary>
    public static Direction FromVector(int dx, int dy) => (dx, dy) switch
    {
        (0, -1) => Direction.Up,
        (1, 0)  => Direction.Right,
        (0, 1)  => Direction.Down,
        (-1, 0) => Direction.Left,
        _ => throw new ArgumentException($"({dx},{dy}) is not a unit orthogonal vector."),
    };
}
