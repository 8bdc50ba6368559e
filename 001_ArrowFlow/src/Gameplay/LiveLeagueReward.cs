using ArrowFlow.Core;

namespace ArrowFlow.Gameplay;

/// <summary>
/// Last week's paid league reward from get_league's "last_reward": the cycle it closed, the tier
/// and rank the player finished at, and the coins paid.
/// </summary>
public readonly record struct LiveLeagueReward(long Cycle, LeagueTier Tier, long Rank, long Coins);
