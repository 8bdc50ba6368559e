using System.Collections.Generic;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The live board's prize ladder from get_league's "prizes": coins by finishing rank, paid once
/// at least MinRanked players are ranked (Ranked of them are now).
/// </summary>
public readonly record struct LiveLeaguePrizes(long MinRanked, long Ranked, IReadOnlyList<long> Coins);
