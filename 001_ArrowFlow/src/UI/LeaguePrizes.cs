using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// World League coin prizes, shown on the league page and the reset panel. The top finishers
/// win coins once a league is full - more in a more competitive league - and the prizes
/// shrink down to #10. The LEADERBOARD, promotions and demotions all stand on every workout
/// instead; these are just for finishing well.
/// Grind runs pay less: pacing a workout is easier than hitting an erg hard. `Progress.InGrind`
/// owns the 50% cut (`Rewards.GrindCutIf`) and the confirmation screen's "half-price" line
/// reads it, so the cut can never drift between the two.
/// </summary>
static class LeaguePrizes
{
    /// <summary>How close to the reset before reward rows turn red — the urgency cutoff shown
    /// inside the row's one "{N} minutes left" suffix (never a second line). One constant for
    /// `LeagueRewardRow`'s coin row AND its no-reward note so those urgency colors can't drift.</summary>
    internal const float UrgentMinutes = 60f;

    internal static bool IsUrgent(TimeSpan remaining) => remaining.TotalMinutes < UrgentMinutes;

    /// <summary>Top 10 win coins; deeper finishes earn nothing. Gold (index 2) keeps its original
    /// prizes. To rebalance a league, set its row HERE; called everywhere else.</summary>
    internal static readonly IReadOnlyList<IReadOnlyList<long>> RewardCoins = new[]
    {
        new long[] { 150, 100, 75, 30, 25, 20, 16, 13, 11, 10 }, // Bronze
        new long[] { 250, 165, 125, 50, 42, 33, 27, 22, 18, 16 }, // Silver
        new long[] { 400, 265, 200, 80, 67, 53, 43, 35, 29, 27 }, // Gold — unchanged
        new long[] { 600, 400, 300, 120, 100, 80, 64, 52, 44, 40 }, // Grandmaster
    };

    /// <summary>Top N win coins — the reward rows above are ten long, and this is the cut
    /// the game actually has.</summary>
    internal const int RewardRanks = 10;

    /// <summary>A league pays once this many players are ranked; the leaderboard shows a locked
    /// preview until then. No coins move unless the league has truly reached 10 ranked.</summary>
    internal const int MinRankedForRewards = 10;

    internal static bool Pays(LiveLeaguePrizes prizes) => prizes.Ranked >= prizes.MinRanked;

    internal static string LockedText(LiveLeaguePrizes prizes) =>
        $"Top {prizes.Coins.Count} win coins once {prizes.MinRanked} players are ranked ({prizes.Ranked} now)";

    internal const int PromoteMinimum = 3;
    internal const int FifthDivisor = 5;

    internal static long CoinsForRank(LiveLeaguePrizes prizes, long rank)
    {
        // Rank is 1-based and must fall within both the ranked players and the prize row, so the
        // index below stays in range; any rank outside that pays nothing.
        if (!Pays(prizes) || rank < 1 || rank > Math.Min(prizes.Ranked, prizes.Coins.Count)) {
            return 0;
        }
        return prizes.Coins[(int)rank - 1];
    }

    private const float ChipHeight = 28f, ChipPad = 10f, ChipCoin = 18f, ChipGap = 6f;
    private const int ChipFontSize = 15;

    private static string ChipText(long coins) => "+" + coins.ToString(CultureInfo.InvariantCulture);

    /// <summary>A rank's coin-prize chip centred on (`cx`, `cy`): the coin, then "+N".</summary>
    internal static Rect2 ChipRect(float cx, float cy, long coins)
    {
        float w = ChipPad * 2f + ChipCoin + ChipGap + LeagueArt.Width(UiType.Bold, ChipText(coins), ChipFontSize);
        return new Rect2(cx - w / 2f, cy - ChipHeight / 2f, w, ChipHeight);
    }

    /// <summary>Paints the prize chip into `rect`: a gold-tinted pill, the coin and the amount.</summary>
    internal static void DrawChip(CanvasItem ci, Rect2 rect, long coins)
    {
        CanvasDrawing.DrawRoundedFlatRect(ci, rect, new Color(RouteStyle.TextGold, 0.16f), rect.Size.Y / 2f);
        float cy = rect.GetCenter().Y;
        CoinIcon.DrawCoin(ci, new Vector2(rect.Position.X + ChipPad + ChipCoin / 2f, cy), ChipCoin, 0.0);
        LeagueArt.Text(ci, UiType.Bold, ChipText(coins),
            new Vector2(rect.Position.X + ChipPad + ChipCoin + ChipGap, cy), ChipFontSize, RouteStyle.TextGold);
    }

    internal static long PaidRanks(LiveLeaguePrizes prizes)
    {
        if (!Pays(prizes)) {
            return 0;
        }
        return Math.Min(prizes.Coins.Count, prizes.Ranked);
    }

    /// <summary>
    /// How many top finishers move up a league: at least three, a fifth in big leagues, and
    /// never more than the players who scored.
    /// </summary>
    internal static int PromoteCount(LeagueTier tier, long ranked, long? scorers = null)
    {
        // Grandmaster has no league above it, and an empty league promotes no one.
        if (tier == LeagueTier.Grandmaster || ranked <= 0) {
            return 0;
        }
        // A missing scorer count means everyone ranked scored; the clamp keeps the pool within
        // 0..ranked, so a negative or oversized count can't widen the cap.
        long pool = Math.Clamp(scorers ?? ranked, 0, ranked);
        // Worked example: 8 ranked gives max(3, 8/5 = 1) = 3, and 40 ranked gives 8; both results
        // are then capped by ranked and by the scorer pool.
        return (int)Math.Min(Math.Min(ranked, Math.Max(PromoteMinimum, ranked / FifthDivisor)), pool);
    }

    /// <summary>
    /// How many measured finishers drop: the rows saying "Drop" must match the engine, and
    /// scoring earns you out of it.
    /// </summary>
    internal static int DemoteCount(LeagueTier tier, long ranked, long zeroScorers)
    {
        // Bronze has no league below it, so it never demotes.
        if (tier == LeagueTier.Bronze || ranked <= 0) {
            return 0;
        }
        long zeros = Math.Clamp(zeroScorers, 0, ranked);
        // Promotion is computed from the scorers only, the same pool PromoteCount caps to, so
        // zero-scorers can never take a promotion slot here.
        long promoted = PromoteCount(tier, ranked, ranked - zeros);
        // Worked example: 100 ranked with 30 zero-scorers in Silver gives max(20, 30) = 30 drops,
        // capped at 100 minus the promoted count, so no player can both move up and drop.
        return (int)Math.Min(Math.Max(ranked / FifthDivisor, zeros), ranked - promoted);
    }

    /// <summary>
    /// What winning and losing a reset mean in the tier you are in, in plain words - shown when
    /// you pick a league and above the prizes once you are in one.
    /// </summary>
    internal static IReadOnlyList<string> HowItWorksLines(LeagueTier tier) =>
        HowItWorksLines(tier, LeagueProgress.NextCycleEndUtc(DateTime.UtcNow).ToLocalTime());

    internal static IReadOnlyList<string> HowItWorksLines(LeagueTier tier, DateTime nextResetLocal)
    {
        // Integer division turns a fifth into 20, matching the ranked / FifthDivisor used by the
        // counts.
        const int promotePercent = 100 / FifthDivisor;
        var lines = new List<string> {
            tier == LeagueTier.Grandmaster
                ? "Grandmaster is the top league"
                : $"Top {PromoteMinimum} move up a league (top {promotePercent}% in big leagues)",
            $"Top {RewardRanks} win coins once {MinRankedForRewards} players are ranked" +
                $" (#1 wins {Rewards.GrindCutIf((int)RewardCoins[(int)tier][0], Progress.Instance.InGrind)})",
            tier == LeagueTier.Bronze
                ? $"From Silver up, the bottom {promotePercent}% and anyone with 0 medals move down"
                : $"The bottom {promotePercent}% and anyone with 0 medals move down",
            $"New week every {nextResetLocal.DayOfWeek} at {nextResetLocal.ToString("h:mm tt", CultureInfo.InvariantCulture)}",
        };
        return lines;
    }
}
