using System;

namespace ArrowFlow.Core;

/// <summary>
/// The deterministic daily seed formula and its reward rules. The seed is
/// day-based: the same day gives the same seed.
/// </summary>
public static class DailyChallenge
{
    /// <summary>
    /// Clear reward on a softcore run.
    /// </summary>
    public const int RewardCoins = 50;

    /// <summary>
    /// Clear reward on a hardcore run.
    /// </summary>
    public const int HardcoreRewardCoins = 60;

    /// <summary>The daily challenge unlocks from level 25 onward.</summary>
    public const int UnlockLevel = 25;

    /// <summary>Level id every daily board is generated for.</summary>
    private const int AnchorLevelId = 40;

    /// <summary>Day 0 of the daily seed.</summary>
    private static readonly DateTime Epoch = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Whole days from the epoch to the game date.
    /// </summary>
    public static int SeedForDate(DateTime gameDate) =>
        (int)(gameDate.Date - Epoch).TotalDays;

    /// <summary>Today's 1-based daily number (day 1 = 2026-01-01).</summary>
    public static int DailyNumber(DateTime gameDate) => SeedForDate(gameDate) + 1;

    /// <summary>
    /// Clear reward for a run mode: 60 on hardcore, 50 otherwise, grind-cut
    /// where <paramref name="grind"/> is set.
    /// </summary>
    public static int RewardCoinsFor(RunMode mode, bool grind = false) =>
        Rewards.GrindCutIf(mode == RunMode.Hardcore ? HardcoreRewardCoins : RewardCoins, grind);

    /// <summary>
    /// The daily board's key: the fixed anchor id plus the seed.
    /// </summary>
    public static (int LevelId, int Seed) BoardKeyFor(DateTime gameDate) =>
        (AnchorLevelId, SeedForDate(gameDate));

    /// <summary>
    /// Today's daily board, generated fresh from its key. Deterministic per
    /// game day.
    /// </summary>
    public static Level GenerateTodays(DateTime? gameDate = null) =>
        LevelGenerator.GenerateLevel(AnchorLevelId, SeedForDate(gameDate ?? GameDay.Today(DateTime.UtcNow)),
            LevelGenerator.GeneratorVersion.V4);
}
