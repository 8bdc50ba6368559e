// Part of the plain stand-in for the game's server: the arena (see Rpc.Arena.cs).
namespace NakamaServer;

/// <summary>A duel: its code while open, the boards of its rounds, both sides, the score and
/// the result.</summary>
internal sealed class ArenaDuel
{
    public required string Id { get; init; }
    public string Code { get; set; } = "";
    public required int BestOf { get; init; }
    public int MinArrows { get; init; }
    public required ArenaSide Creator { get; init; }
    public ArenaSide? Opponent { get; set; }
    /// <summary>The friend a challenge was sent to; null for an open duel.</summary>
    public string? InvitedId { get; init; }
    public string Status { get; set; } = "waiting_for_opponent";
    public List<ArenaRound> Rounds { get; } = new();
    public int CreatorWins { get; set; }
    public int OpponentWins { get; set; }
    /// <summary>"creator", "opponent" or "draw" once settled.</summary>
    public string? Winner { get; set; }
    public DateTime ExpiresUtc { get; set; }
    /// <summary>The creator's ticket came back (the duel ended unjoined).</summary>
    public bool TicketRefunded { get; set; }

    public ArenaSide? Side(int side) => side == 0 ? Creator : Opponent;
}
