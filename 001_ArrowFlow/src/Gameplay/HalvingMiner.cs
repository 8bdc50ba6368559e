namespace ArrowFlow.Gameplay;

/// <summary>
/// One row of the halving's Top Miners: rank (0 when unranked), name, two-letter flag ("" when
/// none), levels cleared this era, and whether it is the player's own row.
/// </summary>
internal sealed record HalvingMiner(long Rank, string Name, string Flag, long Clears, bool IsPlayer);
