// Part of the plain stand-in for the game's server: the daily Quiver (the daily-login reward).
// One claim a game day; the claimed days only ever add up, and the coins follow the core's
// DailyQuiver rules (the cycle of seven, the milestone bonuses, the grind cut).
using System.Text.Json.Nodes;
using ArrowFlow.Core;

namespace NakamaServer;

internal sealed partial class Account
{
    /// <summary>Every day claimed, ever.</summary>
    public int QuiverTotalDays { get; set; }

    /// <summary>The game day of the last claim.</summary>
    public DateTime? QuiverClaimDay { get; set; }
}

internal sealed partial class Server
{
    [Setup]
    private void QuiverRpcs()
    {
        Rpcs.Add("get_daily_quiver", (account, _) => QuiverJson(account));
        Rpcs.Add("claim_daily_quiver", ClaimDailyQuiver);
    }

    /// <summary>The state: the total, whether today is claimed, the cycle day (today's claim
    /// once claimed, else the next one) and when the next game day begins.</summary>
    private static JsonObject QuiverJson(Account account)
    {
        bool claimedToday = account.QuiverClaimDay == GameDay.Today(Now);
        int total = account.QuiverTotalDays;
        return new JsonObject
        {
            ["total_days"] = total,
            ["claimed_today"] = claimedToday,
            ["day_in_cycle"] = DailyQuiver.NextCycleDay(claimedToday ? total - 1 : total),
            ["next_claim_at"] = new DateTimeOffset(GameDay.NextStartUtc(Now)).ToUnixTimeMilliseconds(),
        };
    }

    /// <summary>Claims today's reward; a second claim the same game day pays nothing and says
    /// so (claimed false).</summary>
    private JsonNode ClaimDailyQuiver(Account account, JsonObject body)
    {
        var today = GameDay.Today(Now);
        if (account.QuiverClaimDay == today)
        {
            var refused = QuiverJson(account);
            refused["claimed"] = false;
            refused["coins"] = 0;
            refused["milestone_bonus"] = 0;
            return refused;
        }
        bool grind = Rewards.InGrind(account.HighestCleared);
        int cycleDay = DailyQuiver.NextCycleDay(account.QuiverTotalDays);
        account.QuiverTotalDays++;
        account.QuiverClaimDay = today;
        int coins = DailyQuiver.CoinsForCycleDay(cycleDay, grind);
        int bonus = DailyQuiver.MilestoneBonusFor(account.QuiverTotalDays, grind);
        account.Coins += coins + bonus;

        var reply = QuiverJson(account);
        reply["claimed"] = true;
        reply["coins"] = coins;
        reply["milestone_bonus"] = bonus;
        reply["wallet"] = WalletJson(account);
        return reply;
    }
}
