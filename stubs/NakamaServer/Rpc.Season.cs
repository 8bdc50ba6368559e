// Part of the plain stand-in for the game's server: the season pass. Seasons run six weeks back to
// back (season 1 began Sunday 2026-09-27 04:00 UTC). Every validated level clear earns 50 XP and a
// tier is 100 XP; the week's two quests (Hardcore clears, Daily Challenge clears) add their XP when
// done. Each reached tier's free reward is claimed once into the wallet; the premium lane needs
// Premium, which is only sold through the store, so here it stays locked behind "needs premium".
// A week's chest opens once that week's quests are done, once.
using System.Text.Json.Nodes;
using ArrowFlow.Core;

namespace NakamaServer;

internal sealed partial class Account
{
    /// <summary>The season the state below belongs to; 0 before the first season call.</summary>
    public int SeasonId { get; set; }
    public int SeasonXp { get; set; }
    public bool SeasonPremium { get; set; }
    /// <summary>Claimed lanes as "free:3" / "premium:3".</summary>
    public HashSet<string> SeasonClaimed { get; } = new();
    /// <summary>Weeks whose chest was opened.</summary>
    public HashSet<int> SeasonChests { get; } = new();
    /// <summary>Quest progress by week and quest id.</summary>
    public Dictionary<(int Week, string Quest), int> SeasonQuests { get; } = new();
}

internal sealed partial class Server
{
    private static readonly DateTime SeasonEpoch = new(2026, 9, 27, 4, 0, 0, DateTimeKind.Utc);
    private const int SeasonWeeks = 6;
    private const int SeasonTiers = 40;
    private const int SeasonXpPerTier = 100;
    private const int SeasonXpPerClear = 50;

    private static readonly (string Id, string Title, int Target, int Xp)[] SeasonQuestList =
    {
        ("hardcore_10", "Clear 10 levels in Hardcore", 10, 100),
        ("daily_3", "Clear 3 Daily Challenges", 3, 100),
    };

    [Setup]
    private void SeasonRpcs()
    {
        Rpcs.Add("season_get", (account, _) => SeasonJson(account));
        Rpcs.Add("season_claim", SeasonClaim);
        Rpcs.Add("season_chest_claim", SeasonChestClaim);
        ClearParts.Add(SeasonClear);
    }

    private static (int Id, DateTime Start, int Week) CurrentSeason(DateTime now)
    {
        var length = TimeSpan.FromDays(7 * SeasonWeeks);
        int index = (int)Math.Floor((now - SeasonEpoch) / length);
        var start = SeasonEpoch + length * index;
        int week = Math.Clamp((int)((now - start) / TimeSpan.FromDays(7)) + 1, 1, SeasonWeeks);
        return (index + 1, start, week);
    }

    /// <summary>Starts the account's state afresh when a new season has begun.</summary>
    private void SettleSeason(Account account)
    {
        int id = CurrentSeason(Now).Id;
        if (account.SeasonId == id)
            return;
        account.SeasonId = id;
        account.SeasonXp = 0;
        account.SeasonClaimed.Clear();
        account.SeasonChests.Clear();
        account.SeasonQuests.Clear();
    }

    private static int SeasonTier(Account account) => Math.Min(SeasonTiers, account.SeasonXp / SeasonXpPerTier);

    private static JsonObject SeasonReward(string kind, int amount = 0, string? id = null)
    {
        var reward = new JsonObject { ["kind"] = kind };
        if (id is not null)
            reward["id"] = id;
        if (amount > 0)
            reward["amount"] = amount;
        return reward;
    }

    private static JsonObject SeasonFreeReward(int tier) =>
        tier % 5 == 0 ? SeasonReward("tickets", 1) : tier % 7 == 0 ? SeasonReward("shields", 1) : SeasonReward("coins", 25);

    private static JsonObject SeasonPremiumReward(int tier)
    {
        if (tier % 10 != 0)
            return SeasonReward("coins", 75);
        var flags = FlagAvatar.Catalog.Where(f => !f.Free).ToList();
        return SeasonReward("flag", id: flags[(tier / 10 - 1) % flags.Count].Id);
    }

    private static JsonArray SeasonChestFree() => new(SeasonReward("coins", 150), SeasonReward("tickets", 1));
    private static JsonArray SeasonChestPremium() => new(SeasonReward("coins", 300));

    private bool SeasonQuestsDone(Account account, int week) =>
        SeasonQuestList.All(q => account.SeasonQuests.GetValueOrDefault((week, q.Id)) >= q.Target);

    /// <summary>The whole season as the account sees it.</summary>
    private JsonObject SeasonJson(Account account)
    {
        SettleSeason(account);
        var (id, start, week) = CurrentSeason(Now);
        var end = start.AddDays(7 * SeasonWeeks);
        var midpoint = start.AddDays(7 * SeasonWeeks / 2.0);
        long Ms(DateTime t) => new DateTimeOffset(t).ToUnixTimeMilliseconds();
        int tier = SeasonTier(account);

        var track = new JsonArray();
        for (int t = 1; t <= SeasonTiers; t++)
        {
            bool reached = t <= tier;
            string free = !reached ? "locked" : account.SeasonClaimed.Contains("free:" + t) ? "claimed" : "ready";
            string premium = !reached ? "locked" : !account.SeasonPremium ? "needs_premium"
                : account.SeasonClaimed.Contains("premium:" + t) ? "claimed" : "ready";
            track.Add(new JsonObject
            {
                ["tier"] = t,
                ["xp"] = t * SeasonXpPerTier,
                ["free"] = new JsonObject { ["reward"] = SeasonFreeReward(t), ["state"] = free },
                ["premium"] = new JsonObject { ["reward"] = SeasonPremiumReward(t), ["state"] = premium },
            });
        }

        var quests = new JsonArray();
        foreach (var q in SeasonQuestList)
        {
            int progress = account.SeasonQuests.GetValueOrDefault((week, q.Id));
            quests.Add(new JsonObject
            {
                ["id"] = q.Id, ["title"] = q.Title, ["progress"] = Math.Min(progress, q.Target),
                ["target"] = q.Target, ["xp"] = q.Xp, ["done"] = progress >= q.Target,
            });
        }

        var chests = new JsonArray();
        for (int w = 1; w <= SeasonWeeks; w++)
        {
            bool open = w <= week && SeasonQuestsDone(account, w);
            bool opened = account.SeasonChests.Contains(w);
            chests.Add(new JsonObject
            {
                ["week"] = w,
                ["free"] = SeasonChestFree(),
                ["premium"] = SeasonChestPremium(),
                ["free_state"] = opened ? "claimed" : open ? "ready" : "locked",
                ["premium_state"] = !open && !opened ? "locked" : !account.SeasonPremium ? "needs_premium"
                    : opened ? "claimed" : "ready",
            });
        }

        return new JsonObject
        {
            ["season"] = new JsonObject
            {
                ["id"] = id,
                ["name"] = "Arrow Rush",
                ["active"] = true,
                ["starts_at"] = Ms(start),
                ["ends_at"] = Ms(end),
                ["midpoint_at"] = Ms(midpoint),
                ["late_price_from"] = Ms(midpoint.AddDays(-1)),
                ["week"] = week,
                ["weeks"] = SeasonWeeks,
                ["next_week_at"] = Ms(week < SeasonWeeks ? start.AddDays(7 * week) : end),
            },
            ["xp"] = account.SeasonXp,
            ["tier"] = tier,
            ["xp_per_tier"] = SeasonXpPerTier,
            ["tiers"] = SeasonTiers,
            ["premium"] = account.SeasonPremium,
            ["founder"] = account.Owned.Any(o => o["kind"]?.GetValue<string>() == "badge"
                                                 && o["item_id"]?.GetValue<string>() == "founder"),
            ["price_tier"] = Now >= midpoint.AddDays(-1) ? "late" : "full",
            ["track"] = track,
            ["quests"] = quests,
            ["chests"] = chests,
        };
    }

    /// <summary>Claims one lane of one reached tier, once.</summary>
    private JsonNode SeasonClaim(Account account, JsonObject body)
    {
        SettleSeason(account);
        var lane = Text(body, "lane");
        if (lane is not ("free" or "premium"))
            throw RpcError.Refuse("lane must be free or premium");
        var tier = Number(body, "tier") ?? throw RpcError.Refuse("tier required");
        if (tier < 1 || tier > SeasonTier(account))
            throw RpcError.Refuse("tier not reached");
        if (lane == "premium" && !account.SeasonPremium)
            throw RpcError.Refuse("needs premium");
        if (!account.SeasonClaimed.Add(lane + ":" + tier))
            throw RpcError.Refuse("already claimed");
        var reward = lane == "free" ? SeasonFreeReward((int)tier) : SeasonPremiumReward((int)tier);
        SeasonGrant(account, reward);
        return SeasonClaimReply(account, new JsonArray(reward));
    }

    /// <summary>Opens one week's chest, once, when that week's quests are done: its free lane, and
    /// its premium lane with Premium.</summary>
    private JsonNode SeasonChestClaim(Account account, JsonObject body)
    {
        SettleSeason(account);
        var week = Number(body, "week") ?? throw RpcError.Refuse("week required");
        if (week < 1 || week > CurrentSeason(Now).Week)
            throw RpcError.Refuse("week not reached");
        if (account.SeasonChests.Contains((int)week))
            throw RpcError.Refuse("already claimed");
        if (!SeasonQuestsDone(account, (int)week))
            throw RpcError.Refuse("finish the week's quests first");
        account.SeasonChests.Add((int)week);
        var granted = SeasonChestFree();
        if (account.SeasonPremium)
            foreach (var reward in SeasonChestPremium())
                granted.Add(reward!.DeepClone());
        foreach (var reward in granted)
            SeasonGrant(account, (JsonObject)reward!);
        return SeasonClaimReply(account, granted);
    }

    private JsonObject SeasonClaimReply(Account account, JsonArray granted) => new()
    {
        ["granted"] = granted,
        ["wallet"] = WalletJson(account),
        ["owned"] = new JsonArray(account.Owned.Select(item => (JsonNode)item.DeepClone()).ToArray()),
        ["season"] = SeasonJson(account),
    };

    /// <summary>Puts one reward into the wallet, or a cosmetic into the owned items.</summary>
    private void SeasonGrant(Account account, JsonObject reward)
    {
        var kind = reward["kind"]!.GetValue<string>();
        long amount = reward["amount"]?.GetValue<int>() ?? 0;
        switch (kind)
        {
            case "coins":
                account.Coins += amount;
                break;
            case "tickets":
                account.Tickets = (account.Tickets ?? 0) + amount;
                break;
            case "shields":
                account.Shields += amount;
                break;
            default:
                var id = reward["id"]!.GetValue<string>();
                if (!account.Owned.Any(o => o["kind"]?.GetValue<string>() == kind && o["item_id"]?.GetValue<string>() == id))
                    account.Owned.Add(new JsonObject
                    {
                        ["kind"] = kind,
                        ["item_id"] = id,
                        ["purchased_at"] = new DateTimeOffset(Now).ToUnixTimeMilliseconds(),
                        ["refundable_until"] = 0,
                    });
                break;
        }
    }

    /// <summary>A validated clear earns season XP and counts toward the week's quests; a quest
    /// that completes adds its XP.</summary>
    private void SeasonClear(Account account, Run run, JsonObject reply)
    {
        SettleSeason(account);
        account.SeasonXp += SeasonXpPerClear;
        string? quest = run.Daily ? "daily_3" : run.Mode == RunMode.Hardcore ? "hardcore_10" : null;
        if (quest is null)
            return;
        int week = CurrentSeason(Now).Week;
        var (_, _, target, xp) = SeasonQuestList.First(q => q.Id == quest);
        int progress = account.SeasonQuests.GetValueOrDefault((week, quest)) + 1;
        account.SeasonQuests[(week, quest)] = progress;
        if (progress == target)
            account.SeasonXp += xp;
    }
}
