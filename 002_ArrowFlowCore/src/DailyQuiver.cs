using System;

namespace ArrowFlow.Core;

/// <summary>
/// The daily-login reward rules: the streak counts claimed days, never
/// consecutive ones. Missing days costs nothing, and totalDays never
/// decreases.
///
/// Coins only. The cycle repeats 20, 30, 40, 50, 60, 80, 150 coins and
/// restarts every 7 claims.
/// </summary>
public static class DailyQuiver
{
    /// <summary>Coins by position within the 7-claim cycle (milestone bonuses
    /// stack on top).</summary>
    public static readonly int[] CoinsByCycleDay = { 20, 30, 40, 50, 60, 80, 150 };

    /// <summary>
    /// Milestone bonus thresholds on totalDays, granted by the claim that
    /// reaches the threshold.
    /// </summary>
    public static readonly (int Day, int Coins)[] Milestones = { (7, 100), (14, 150), (21, 200), (30, 300) };

    /// <summary>1-based position in the cycle for the next claim, derived from
    /// the lifetime totalDays: the 7th claim is day 7, the 8th wraps to day 1.
    /// </summary>
    public static int NextCycleDay(int totalDaysClaimed) => totalDaysClaimed % 7 + 1;

    /// <summary>Coins for the next claim from the player's lifetime totalDays.</summary>
    public static int CoinsForNextClaim(int totalDaysClaimed) =>
        CoinsByCycleDay[NextCycleDay(totalDaysClaimed) - 1];

    /// <summary>Base coins for a claim at <paramref name="cycleDay"/> (1..7),
    /// grind-cut where <paramref name="grind"/> is set.</summary>
    public static int CoinsForCycleDay(int cycleDay, bool grind = false) =>
        Rewards.GrindCutIf(CoinsByCycleDay[Math.Clamp(cycleDay, 1, CoinsByCycleDay.Length) - 1], grind);

    /// <summary>Coins for the milestone reached exactly at
    /// <paramref name="totalDaysAfterClaim"/>, or 0 when none (grind-cut
    /// where set).</summary>
    public static int MilestoneBonusFor(int totalDaysAfterClaim, bool grind = false)
    {
        // Only an exact match pays, so the bonus is granted once at each threshold and never after
        // day 30.
        foreach (var (day, coins) in Milestones)
            if (totalDaysAfterClaim == day)
                return Rewards.GrindCutIf(coins, grind);

        return 0;
    }
}
