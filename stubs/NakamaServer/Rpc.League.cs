// Part of the plain stand-in for the game's server: the weekly league. A week runs to Wednesday
// 15:00 UTC (the game's own cycle). League points come from validated level clears the way the
// game counts them (LadderArrows: the gold arrows of a Hardcore level from 10 up, each level's gold
// paid once). Each player's bracket is the player and eleven generated players of the same tier,
// whose scores grow over the week; the player is on the board once they have points. When a week
// the player scored in is over, it is settled: the top move up, the bottom fifth and every zero
// move down (the game's LeaguePrizes rules), the top ten win the tier's coins once ten are ranked,
// and the result becomes last week's table, the weekly reward and, when it beats it, the best finish.
using System.Text.Json.Nodes;
using ArrowFlow.Core;

namespace NakamaServer;

internal sealed partial class Account
{
    /// <summary>0 bronze, 1 silver, 2 gold, 3 grandmaster.</summary>
    public int LeagueTier { get; set; }

    /// <summary>The start of the week the points belong to; null before the first league call.</summary>
    public DateTime? LeagueWeek { get; set; }

    public long LeaguePoints { get; set; }

    /// <summary>Levels whose gold has paid its league points.</summary>
    public HashSet<int> LeaguePaidLevels { get; } = new();

    /// <summary>The last settled week as league_last_week sends it; null when there is none.</summary>
    public JsonObject? LeagueLastWeek { get; set; }

    /// <summary>The last settled week's paid reward as get_league's last_reward; null when it paid
    /// nothing.</summary>
    public JsonObject? LeagueReward { get; set; }

    /// <summary>The best finish of a settled week: the highest tier, then the best rank in it.</summary>
    public (int Tier, int Rank)? LeagueBest { get; set; }
}

internal sealed partial class Server
{
    private static readonly string[] LeagueTierNames = { "bronze", "silver", "gold", "grandmaster" };

    /// <summary>The coins by finishing rank per tier (the game's LeaguePrizes.RewardCoins).</summary>
    private static readonly long[][] LeagueRewardCoins =
    {
        new long[] { 150, 100, 75, 30, 25, 20, 16, 13, 11, 10 },
        new long[] { 250, 165, 125, 50, 42, 33, 27, 22, 18, 16 },
        new long[] { 400, 265, 200, 80, 67, 53, 43, 35, 29, 27 },
        new long[] { 600, 400, 300, 120, 100, 80, 64, 52, 44, 40 },
    };

    private const int LeagueMinRanked = 10;
    private const int LeagueGenerated = 11;

    private static readonly string[] LeagueFirst =
        { "Mossy", "Sunny", "Brave", "Quiet", "Lucky", "Swift", "Maple", "Cloud", "Night", "Amber", "Tiny", "Bold" };
    private static readonly string[] LeagueSecond =
        { "Finch", "Otter", "Fox", "Pebble", "Heron", "Badger", "Wren", "Lynx", "Moth", "Hare", "Owl", "Newt" };
    private static readonly string[] LeagueCountries = { "US", "GB", "DE", "FR", "JP", "BR", "CA", "AU", "IN", "ES" };

    [Setup]
    private void LeagueRpcs()
    {
        Rpcs.Add("get_league", GetLeague);
        Rpcs.Add("league_last_week", (account, _) =>
        {
            SettleLeague(account);
            return account.LeagueLastWeek?.DeepClone() ?? new JsonObject { ["none"] = true };
        });
        ClearParts.Add(LeagueClear);
    }

    /// <summary>The live week: the tier, its end, the bracket's records, the player's own record
    /// (null while they have no points), the prize ladder and the last paid reward.</summary>
    private JsonNode GetLeague(Account account, JsonObject body)
    {
        var rows = LiveLeagueRows(account);
        var records = new JsonArray();
        JsonObject? own = null;
        foreach (var row in rows)
        {
            var record = new JsonObject
            {
                ["rank"] = row.Rank.ToString(),
                ["username"] = row.Name,
                ["score"] = row.Score.ToString(),
                ["is_self"] = row.Self,
                ["online"] = row.Self,
            };
            records.Add(record);
            if (row.Self)
                own = (JsonObject)record.DeepClone();
        }
        var tier = LeagueTierNames[account.LeagueTier];
        return new JsonObject
        {
            ["tier"] = tier,
            ["leaderboard"] = "league_" + tier,
            ["cycle_end"] = new DateTimeOffset(LeagueWeekStart(Now).AddDays(7)).ToUnixTimeSeconds(),
            ["records"] = records,
            ["own"] = own,
            ["prizes"] = new JsonObject
            {
                ["min_ranked"] = LeagueMinRanked,
                ["ranked"] = rows.Count,
                ["coins"] = new JsonArray(LeagueRewardCoins[account.LeagueTier].Select(c => (JsonNode)c).ToArray()),
            },
            ["last_reward"] = account.LeagueReward?.DeepClone(),
        };
    }

    /// <summary>The account's bracket this week, settled up to now: the generated players at the
    /// week's progress.</summary>
    private List<LeagueRow> LiveLeagueRows(Account account)
    {
        SettleLeague(account);
        var week = LeagueWeekStart(Now);
        return LeagueRows(account, week, account.LeagueTier, account.LeaguePoints,
            Math.Clamp((Now - week) / TimeSpan.FromDays(7), 0, 1));
    }

    /// <summary>A validated level clear earns the gold arrows' points, once per level.</summary>
    private void LeagueClear(Account account, Run run, JsonObject reply)
    {
        int points = 0;
        if (!run.Daily)
        {
            int gold = LadderArrows.Select(AuthoredLevels.GetLevel(run.LevelId), run.Mode, false).Length;
            points = LadderArrows.PointsForClear(gold, account.LeaguePaidLevels.Contains(run.LevelId));
        }
        if (points > 0)
        {
            SettleLeague(account);
            account.LeaguePoints += points;
            account.LeaguePaidLevels.Add(run.LevelId);
        }
        reply["league_points"] = points;
    }

    /// <summary>The start of the week holding <paramref name="utc"/>: the Wednesday 15:00 UTC at or
    /// before it.</summary>
    internal static DateTime LeagueWeekStart(DateTime utc)
    {
        int back = ((int)utc.DayOfWeek - (int)DayOfWeek.Wednesday + 7) % 7;
        var start = utc.Date.AddDays(-back).AddHours(15);
        return start > utc ? start.AddDays(-7) : start;
    }

    /// <summary>
    /// Moves the account into the current week. A past week the player scored in is settled
    /// first: rank, movement, coins (paid into the wallet) and the tier for the next week.
    /// </summary>
    private void SettleLeague(Account account)
    {
        var current = LeagueWeekStart(Now);
        if (account.LeagueWeek == current)
            return;
        if (account.LeagueWeek is { } week && account.LeaguePoints > 0)
            SettleWeek(account, week);
        else if (account.LeagueWeek is not null)
        {
            // A week without points leaves the player off that board: nothing to show for it.
            account.LeagueLastWeek = null;
            account.LeagueReward = null;
        }
        account.LeagueWeek = current;
        account.LeaguePoints = 0;
    }

    private void SettleWeek(Account account, DateTime week)
    {
        int tier = account.LeagueTier;
        var rows = LeagueRows(account, week, tier, account.LeaguePoints, 1);
        int ranked = rows.Count;
        int zeros = rows.Count(r => r.Score <= 0);
        int up = LeaguePromoteCount(tier, ranked, ranked - zeros);
        int down = LeagueDemoteCount(tier, ranked, zeros);
        bool pays = ranked >= LeagueMinRanked;
        var coinsByRank = LeagueRewardCoins[tier];

        var entries = new JsonArray();
        JsonObject? you = null;
        foreach (var row in rows)
        {
            string moved = row.Rank <= up ? "up" : row.Rank > ranked - down ? "down" : "stay";
            long coins = pays && row.Rank <= coinsByRank.Length ? coinsByRank[row.Rank - 1] : 0;
            entries.Add(new JsonObject
            {
                ["rank"] = row.Rank,
                ["name"] = row.Name,
                ["country"] = row.Country,
                ["score"] = row.Score,
                ["moved"] = moved,
                ["coins"] = coins,
            });
            if (!row.Self)
                continue;
            int next = Math.Clamp(tier + (moved == "up" ? 1 : moved == "down" ? -1 : 0), 0, LeagueTierNames.Length - 1);
            you = new JsonObject
            {
                ["rank"] = row.Rank,
                ["moved"] = moved,
                ["coins"] = coins,
                ["next_tier"] = LeagueTierNames[next],
            };
            account.Coins += coins;
            account.LeagueReward = coins > 0
                ? new JsonObject
                {
                    ["cycle"] = new DateTimeOffset(week.AddDays(7)).ToUnixTimeSeconds(),
                    ["tier"] = LeagueTierNames[tier],
                    ["rank"] = row.Rank,
                    ["coins"] = coins,
                    ["paid_at"] = new DateTimeOffset(Now).ToUnixTimeMilliseconds(),
                }
                : null;
            account.LeagueTier = next;
            if (account.LeagueBest is not { } best || tier > best.Tier || (tier == best.Tier && row.Rank < best.Rank))
                account.LeagueBest = (tier, row.Rank);
        }
        account.LeagueLastWeek = new JsonObject
        {
            ["cycle_start"] = new DateTimeOffset(week).ToUnixTimeSeconds(),
            ["cycle_end"] = new DateTimeOffset(week.AddDays(7)).ToUnixTimeSeconds(),
            ["tier"] = LeagueTierNames[tier],
            ["players"] = ranked,
            ["entries"] = entries,
            ["you"] = you,
        };
    }

    private sealed record LeagueRow(int Rank, string Name, string? Country, long Score, bool Self);

    /// <summary>
    /// The bracket of one week and tier: the generated players at <paramref name="progress"/> of
    /// their week's score (0..1), and the player when they have points, best score first.
    /// </summary>
    private static List<LeagueRow> LeagueRows(Account account, DateTime week, int tier, long points, double progress)
    {
        var random = new Random(LeagueSeed(account.Id, week, tier));
        var rows = new List<(string Name, string? Country, long Score, bool Self)>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { account.Username };
        while (rows.Count < LeagueGenerated)
        {
            var name = LeagueFirst[random.Next(LeagueFirst.Length)] + LeagueSecond[random.Next(LeagueSecond.Length)]
                + random.Next(1000, 10000);
            // Every fifth generated player or so never scores; the rest reach 10 to 400 points.
            long target = random.Next(5) == 0 ? 0 : 10L * random.Next(1, 41);
            var country = LeagueCountries[random.Next(LeagueCountries.Length)];
            if (names.Add(name))
                rows.Add((name, country, (long)(target * progress) / 10 * 10, false));
        }
        if (points > 0)
            rows.Add((account.Username, null, points, true));
        return rows
            .OrderByDescending(r => r.Score)
            .ThenBy(r => r.Self)
            .ThenBy(r => r.Name, StringComparer.Ordinal)
            .Select((r, i) => new LeagueRow(i + 1, r.Name, r.Country, r.Score, r.Self))
            .ToList();
    }

    /// <summary>A seed that is the same for the same account, week and tier.</summary>
    private static int LeagueSeed(string accountId, DateTime week, int tier)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in $"{accountId}|{week.Ticks}|{tier}")
                hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }

    /// <summary>At least three, a fifth in big brackets, never more than the scorers; none from
    /// the top tier.</summary>
    private static int LeaguePromoteCount(int tier, long ranked, long scorers)
    {
        if (tier == LeagueTierNames.Length - 1 || ranked <= 0)
            return 0;
        long pool = Math.Clamp(scorers, 0, ranked);
        return (int)Math.Min(Math.Min(ranked, Math.Max(3, ranked / 5)), pool);
    }

    /// <summary>The bottom fifth and every zero, never one who moves up; none from the bottom
    /// tier.</summary>
    private static int LeagueDemoteCount(int tier, long ranked, long zeroScorers)
    {
        if (tier == 0 || ranked <= 0)
            return 0;
        long zeros = Math.Clamp(zeroScorers, 0, ranked);
        long promoted = LeaguePromoteCount(tier, ranked, ranked - zeros);
        return (int)Math.Min(Math.Max(ranked / 5, zeros), ranked - promoted);
    }
}
