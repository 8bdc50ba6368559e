// Part of the plain stand-in for the game's server: the arena (see Rpc.Arena.cs).
namespace NakamaServer;

/// <summary>One side of a duel: an account, or the generated opponent of a matched duel.</summary>
internal sealed class ArenaSide
{
    public string? AccountId { get; init; }
    public bool Generated => AccountId is null;
    public string Name { get; set; } = "";
    public string? Country { get; init; }
    public string AvatarUrl { get; set; } = "";
    public string? Tier { get; init; }
    public DateTime LastSeenUtc { get; set; }
    public int? ReadyRound { get; set; }
}
