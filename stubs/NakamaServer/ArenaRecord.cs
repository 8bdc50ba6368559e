// Part of the plain stand-in for the game's server: the arena (see Rpc.Arena.cs).
namespace NakamaServer;

/// <summary>One account's finished duels.</summary>
internal sealed class ArenaRecord
{
    public int Wins { get; set; }
    public int Losses { get; set; }
    public int Draws { get; set; }
    public int CurrentWinStreak { get; set; }
    public int BestWinStreak { get; set; }
    public int DuelsPlayed { get; set; }
    public DateTime? UpdatedUtc { get; set; }
}
