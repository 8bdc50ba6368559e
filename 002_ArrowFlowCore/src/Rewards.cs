namespace ArrowFlow.Core;

/// <summary>
/// Coin payouts. Clearing a level pays coins per stars earned, and only the
/// increment over the player's best stars for that level is paid (a replay
/// that earns no more stars than before pays nothing).
/// </summary>
public static class Rewards
{
    public const int LeagueUnlockLevel = 10;

    /// <summary>
    /// Once the player has cleared a level at/past this line, payouts are in
    /// the grind and pay half.
    /// </summary>
    public const int GrindStartLevel = 20;
    /// <summary>
    /// Inclusive: clearing level 20 itself starts the half payout.
    /// </summary>
    public static bool InGrind(int highestClearedLevel) => highestClearedLevel >= GrindStartLevel;

    /// <summary>Half a payout, floored at 1 so a non-zero reward never rounds to a
    /// silent nothing. Non-positive stays 0.</summary>
    public static int GrindCut(int coins) => coins > 0 ? Math.Max(1, coins / 2) : 0;

    /// <summary>Grind line past? Half. Otherwise untouched.</summary>
    public static int GrindCutIf(int coins, bool grind) => grind ? GrindCut(coins) : coins;

    /// <summary>Cumulative victory coins for a tier's total star COUNT (1/2/3).
    /// Anything else pays nothing -- a victory always shows 1-3 stars.
    /// Hardcore wins pay 5 coins more.</summary>
    public static int CoinsForStars(int stars, RunMode mode)
    {
        // Cumulative totals: stars 1 to 3 pay 5, 10, 15, so each extra star adds 5.
        var gross = stars switch
        {
            1 => 5,
            2 => 10,
            3 => 15,
            _ => 0,
        };
        // Any count outside 1 to 3 leaves gross 0, and the hardcore bonus is skipped then, so bad
        // input pays nothing.
        if (gross == 0) return 0;
        return mode == RunMode.Hardcore ? gross + 5 : gross;
    }

    /// <summary>Coins paid for earning more stars than before.
    /// Only the increment over the previous best is paid; no improvement and
    /// out-of-range input pay 0. The hardcore +5 is part of both totals, so it
    /// is only paid again when there was no previous best.</summary>
    public static int CoinsForClear(int stars, int previousBestStars,
                                    RunMode mode)
    {
        // Guards both arguments, since a previous best of 0 means never cleared.
        if (stars is < 1 or > 3 || previousBestStars is < 0 or > 3) return 0;
        if (stars <= previousBestStars) return 0;
        // A previous best of 0 subtracts nothing, so the first clear also pays the hardcore +5.
        // Example: hardcore 1 then 3 stars pays 20 - 10 = 10.
        int before = previousBestStars > 0
            ? CoinsForStars(previousBestStars, mode) : 0;
        return CoinsForStars(stars, mode) - before;
    }

    /// <summary>Coins for a consecutive-day play streak (daily login ladder).
    /// Day n pays n coins, capped at 10; day 7 adds a +25 weekly bonus;
    /// every 30th day adds +75. Days below 1 pay 0.</summary>
    public static int StreakBonusCoins(int streakDay)
    {
        if (streakDay < 1) return 0;
        // The cap only bounds the base amount; the bonuses below use the raw day.
        int clampedForGross = Math.Min(streakDay, 10);
        int gross = clampedForGross;
        // Only day 7 exactly, not every seventh day: day 7 pays 32, day 14 pays 10.
        if (streakDay == 7) gross += 25;
        // Day 30 pays 10 + 75 = 85; day 60 pays the same.
        if (streakDay % 30 == 0) gross += 75;
        return gross;
    }

}
