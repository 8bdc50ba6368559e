// Part of the plain stand-in for the game's server: the halving. Every calendar month (UTC) is a new
// period starting at era 0; each validated level clear by any account counts, and every 2,100
// clears the era goes up by one, to at most 4. A level clear in era n pays its coins halved n
// times (the clear that is counted is paid at the era before it). The Top Miners are the accounts
// with the most clears this month; the #1 miner once a halving has happened is the Top miner.
using System.Text.Json.Nodes;

namespace NakamaServer;

internal sealed partial class Account
{
    /// <summary>The month ("yyyy-MM") the clears below belong to.</summary>
    public string HalvingPeriod { get; set; } = "";
    public long HalvingClears { get; set; }
}

internal sealed partial class Server
{
    private const long HalvingInterval = 2100;
    private const int HalvingMaxEra = 4;
    private const int HalvingMinersListed = 10;

    private string _halvingPeriod = "";
    private long _halvingClears;

    [Setup]
    private void HalvingRpcs()
    {
        Rpcs.Add("get_halving", GetHalving);
        ClearParts.Add(HalvingClear);
    }

    private static string HalvingPeriodOf(DateTime utc) => utc.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>This month's world clears; a new month starts again from 0.</summary>
    private long HalvingWorldClears()
    {
        var period = HalvingPeriodOf(Now);
        if (_halvingPeriod != period)
        {
            _halvingPeriod = period;
            _halvingClears = 0;
        }
        return _halvingClears;
    }

    private static long HalvingAccountClears(Account account, string period) =>
        account.HalvingPeriod == period ? account.HalvingClears : 0;

    private static int HalvingEra(long clears) => (int)Math.Min(HalvingMaxEra, clears / HalvingInterval);

    private JsonNode GetHalving(Account account, JsonObject body)
    {
        long clears = HalvingWorldClears();
        var period = _halvingPeriod;
        int era = HalvingEra(clears);
        bool final = era >= HalvingMaxEra;
        long into = clears - era * HalvingInterval;
        var month = new DateTime(Now.Year, Now.Month, 1, 0, 0, 0, DateTimeKind.Utc);

        var miners = Accounts.Values
            .Select(a => (Account: a, Clears: HalvingAccountClears(a, period)))
            .Where(m => m.Clears > 0)
            .OrderByDescending(m => m.Clears)
            .ThenBy(m => m.Account.CreatedUtc)
            .ToList();
        JsonObject Row(int rank, Account a, long count) => new()
        {
            ["rank"] = rank,
            ["username"] = a.Username,
            // A two-letter country code (HalvingState keeps no other), not the profile's flag avatar
            // ("japan"): no state here holds a country, as this server places no connection.
            ["flag"] = "",
            ["clears"] = count,
            ["is_self"] = a == account,
        };
        var listed = new JsonArray();
        for (int i = 0; i < Math.Min(HalvingMinersListed, miners.Count); i++)
            listed.Add(Row(i + 1, miners[i].Account, miners[i].Clears));
        int ownIndex = miners.FindIndex(m => m.Account == account);

        return new JsonObject
        {
            ["period"] = period,
            ["era"] = era,
            ["max_era"] = HalvingMaxEra,
            ["interval"] = HalvingInterval,
            ["clears"] = clears,
            ["clears_into_era"] = into,
            ["clears_to_next"] = final ? 0 : HalvingInterval - into,
            ["final"] = final,
            ["next_reset"] = new DateTimeOffset(month.AddMonths(1)).ToUnixTimeSeconds(),
            ["miners"] = listed,
            ["own"] = Row(ownIndex + 1, account, HalvingAccountClears(account, period)),
            ["top_miner"] = era >= 1 && ownIndex == 0,
        };
    }

    /// <summary>A validated level clear is paid at the current era, then counted.</summary>
    private void HalvingClear(Account account, Run run, JsonObject reply)
    {
        if (run.Daily)
            return;
        long clears = HalvingWorldClears();
        int era = HalvingEra(clears);
        if (era > 0 && reply["coins_granted"] is JsonValue granted && granted.TryGetValue<int>(out var coins))
        {
            int paid = coins >> era;
            account.Withhold(coins - paid);
            reply["coins_granted"] = paid;
        }
        reply["halving_era"] = era;
        _halvingClears = clears + 1;
        if (account.HalvingPeriod != _halvingPeriod)
        {
            account.HalvingPeriod = _halvingPeriod;
            account.HalvingClears = 0;
        }
        account.HalvingClears++;
    }
}
