namespace ArrowFlow.Core;

/// <summary>
/// The four movement directions. The numeric values are fixed, so they must never be
/// reordered.
/// </summary>
public enum Direction : byte
{
    /// <summary>
    /// Clockwise from Up, so adding 2 modulo 4 gives the opposite direction.
    /// </summary>
    Up = 0,
    Right = 1,
    Down = 2,
    Left = 3,
}

/// <summary>
/// Which game mode a level belongs to.
/// </summary>
public enum GameMode : byte
{
    Casual = 0,
}

/// <summary>
/// Player-chosen run mode. Byte values are stable — new modes are added, existing values
/// never renumbered.
/// </summary>
public enum RunMode : byte
{
    Softcore = 0,
    Hardcore = 1,
}

/// <summary>
/// What a tap did with the tapped cell. New values are appended at the end; existing
/// values keep their numbers.
/// </summary>
public enum TapResult : byte
{
    /// <summary>
    /// The numeric values are part of the stored or sent form, so inserting mid-list would change
    /// existing results.
    /// </summary>
    Cleared = 0,
    ClearedBoardComplete = 1,
    DropletLost = 2,
    GameOver = 3,
    Invalid = 4,
    Locked = 5,
    Shielded = 6,
    Guided = 7,
}
