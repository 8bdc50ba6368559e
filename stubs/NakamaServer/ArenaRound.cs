// Part of the plain stand-in for the game's server: the arena (see Rpc.Arena.cs).
namespace NakamaServer;

/// <summary>One round: the board and each side's time or forfeit (index 0 the creator, 1 the
/// opponent), and its winner once both are in.</summary>
internal sealed class ArenaRound
{
    public ArenaRound(int levelId) => LevelId = levelId;

    public int LevelId { get; }
    public long?[] ElapsedMs { get; } = new long?[2];
    public bool[] Forfeit { get; } = new bool[2];
    /// <summary>0 the creator, 1 the opponent, -1 a tie; null while undecided.</summary>
    public int? Winner { get; set; }
    /// <summary>The generated opponent's run: arrow ids and when each was tapped.</summary>
    public (int[] Taps, long[] TapMs)? GeneratedRun { get; set; }

    public bool Played(int side) => ElapsedMs[side] is not null || Forfeit[side];
}
