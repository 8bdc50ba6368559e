// Part of the plain stand-in for the game's server: friends and player cards. A friend edge is
// one-way (the caller added them); adding someone leaves a friend_add letter in their inbox, and
// a reminder (friend_bump) to someone who has not added back leaves another, once a day. A card
// is computed from the player's account: level, league week and best finish, coins earned and
// spent, playtime, streak, look, duels between the two. Blocking ends the caller's edge and stops
// adds both ways; reports are kept, a few a day.
using System.Text.Json.Nodes;
using ArrowFlow.Core;

namespace NakamaServer;

internal sealed partial class Server
{
    /// <summary>A player counts as online while they asked for something this recently.</summary>
    private static readonly TimeSpan OnlineWindow = TimeSpan.FromSeconds(60);

    /// <summary>One reminder to the same player a day.</summary>
    private static readonly TimeSpan BumpInterval = TimeSpan.FromHours(24);

    /// <summary>Reports one player may file a game day.</summary>
    private const int ReportsPerDay = 10;

    /// <summary>Every report filed, kept as sent with who sent it and when.</summary>
    internal readonly List<JsonObject> Reports = new();

    [Setup]
    private void FriendsRpcs()
    {
        Rpcs.Add("friend_list", FriendList);
        Rpcs.Add("friend_add", (account, body) => SetFriend(account, body, true));
        Rpcs.Add("friend_remove", (account, body) => SetFriend(account, body, false));
        Rpcs.Add("friend_bump", FriendBump);
        Rpcs.Add("player_card", PlayerCard);
        Rpcs.Add("player_block", PlayerBlock);
        Rpcs.Add("player_report", PlayerReport);
    }

    /// <summary>The players the caller added.</summary>
    private JsonNode FriendList(Account account, JsonObject body)
    {
        account.LastSeenUtc = Now;
        var friends = new JsonArray();
        foreach (var id in account.FriendIds)
        {
            if (!Accounts.TryGetValue(id, out var friend))
                continue;
            var row = new JsonObject
            {
                ["user_id"] = friend.Id,
                ["username"] = friend.Username,
                ["online"] = IsOnline(friend),
                ["level"] = LevelOf(friend),
                ["in_duel"] = InDuel(friend),
            };
            if (friend.AvatarUrl.Length > 0)
                row["avatar_url"] = friend.AvatarUrl;
            friends.Add(row);
        }
        return new JsonObject { ["friends"] = friends };
    }

    /// <summary>friend_add / friend_remove. An add past the cap, to oneself, or across a block
    /// is refused; a new edge leaves a letter for the added player.</summary>
    private JsonNode SetFriend(Account account, JsonObject body, bool add)
    {
        var other = OtherPlayer(account, body);
        if (!add)
        {
            account.FriendIds.Remove(other.Id);
            return new JsonObject { ["is_friend"] = false };
        }
        if (account.BlockedIds.Contains(other.Id) || other.BlockedIds.Contains(account.Id))
            throw RpcError.Refuse("unavailable");
        if (!account.FriendIds.Contains(other.Id))
        {
            if (account.FriendIds.Count >= Friends.Cap)
                throw RpcError.Refuse("friend list full");
            account.FriendIds.Add(other.Id);
            SendLetter(other, FriendLetter(account, account.Username + " added you as a friend"));
        }
        return new JsonObject { ["is_friend"] = true };
    }

    /// <summary>Reminds a player the caller added, who has not added back, once a day.</summary>
    private JsonNode FriendBump(Account account, JsonObject body)
    {
        var other = OtherPlayer(account, body);
        if (!CanBump(account, other))
            throw new RpcError(RpcError.FailedPrecondition, "cannot remind this player now");
        account.BumpedUtc[other.Id] = Now;
        SendLetter(other, FriendLetter(account, account.Username + " is waiting for you to add them back"));
        return new JsonObject { ["sent"] = true };
    }

    /// <summary>A player's card, by user_id or username, as the caller sees it.</summary>
    private JsonNode PlayerCard(Account account, JsonObject body)
    {
        account.LastSeenUtc = Now;
        Account? other = Text(body, "user_id") is { Length: > 0 } id
            ? Accounts.GetValueOrDefault(id)
            : Text(body, "username") is { Length: > 0 } name ? FindByUsername(name) : null;
        if (other is null)
            throw new RpcError(RpcError.NotFound, "player not found");
        bool self = other == account;
        var (wins, losses) = HeadToHead(account, other);
        // Their league week (rank 0 while they have no points), coins over the league week and their
        // life, and the time of their validated runs. No country: this server places no connection.
        var own = LiveLeagueRows(other).Find(row => row.Self);
        bool week = other.CoinWeek == LeagueWeekStart(Now);
        var founder = other.OwnedRow("badge", "founder");
        var card = new JsonObject
        {
            ["user_id"] = other.Id,
            ["username"] = other.Username,
            ["avatar_url"] = other.AvatarUrl,
            ["level"] = LevelOf(other),
            ["tier"] = LeagueTierNames[other.LeagueTier],
            ["rank"] = own?.Rank ?? 0,
            ["online"] = self || IsOnline(other),
            ["is_friend"] = account.FriendIds.Contains(other.Id),
            ["is_self"] = self,
            ["founder"] = founder is not null,
            // The founders in the order their badges came.
            ["founder_no"] = founder is null ? 0 : 1 + Accounts.Values.Count(a => a.OwnedRow("badge", "founder") is { } badge
                && Number(badge, "purchased_at") < Number(founder, "purchased_at")),
            ["coins_week"] = week ? other.CoinsEarnedWeek : 0,
            ["coins_lifetime"] = other.CoinsEarned,
            ["coins_spent_week"] = week ? other.CoinsSpentWeek : 0,
            ["coins_spent_lifetime"] = other.CoinsSpent,
            ["playtime_s"] = (long)other.Playtime.TotalSeconds,
            ["streak"] = other.StreakCurrent,
            ["best_streak"] = other.StreakBest,
            ["joined_at"] = new DateTimeOffset(other.CreatedUtc).ToUnixTimeSeconds(),
            ["equipped"] = new JsonObject
            {
                ["frame"] = LookPart(other.AvatarUrl, "frame:"),
                ["skin"] = LookPart(other.AvatarUrl, "skin:"),
                ["trail"] = LookPart(other.AvatarUrl, "trail:"),
            },
            ["they_added_me"] = other.FriendIds.Contains(account.Id),
            ["h2h"] = new JsonObject { ["wins"] = wins, ["losses"] = losses },
            ["blocked"] = account.BlockedIds.Contains(other.Id),
            ["can_bump"] = !self && CanBump(account, other),
        };
        if (other.LeagueBest is { } best)
        {
            card["best_tier"] = LeagueTierNames[best.Tier];
            card["best_rank"] = best.Rank;
        }
        return card;
    }

    /// <summary>Blocks (block=true) or unblocks a player; a block also drops the caller's
    /// friend edge to them.</summary>
    private JsonNode PlayerBlock(Account account, JsonObject body)
    {
        var other = OtherPlayer(account, body);
        if (Flag(body, "block"))
        {
            account.BlockedIds.Add(other.Id);
            account.FriendIds.Remove(other.Id);
        }
        else
        {
            account.BlockedIds.Remove(other.Id);
        }
        return new JsonObject { ["blocked"] = account.BlockedIds.Contains(other.Id) };
    }

    /// <summary>Keeps a report against a player; a few a game day.</summary>
    private JsonNode PlayerReport(Account account, JsonObject body)
    {
        var other = OtherPlayer(account, body);
        var today = GameDay.Today(Now);
        account.ReportsUtc.RemoveAll(at => GameDay.Today(at) != today);
        if (account.ReportsUtc.Count >= ReportsPerDay)
            throw new RpcError(RpcError.FailedPrecondition, "report limit reached for today");
        account.ReportsUtc.Add(Now);
        Reports.Add(new JsonObject
        {
            ["reporter_id"] = account.Id,
            ["user_id"] = other.Id,
            ["reason"] = Text(body, "reason") ?? "",
            ["context"] = Text(body, "context") ?? "",
            ["created_ms"] = new DateTimeOffset(Now).ToUnixTimeMilliseconds(),
        });
        Console.WriteLine($"player_report: {account.Username} reported {other.Username}: {Text(body, "reason")}");
        return new JsonObject { ["reported"] = true };
    }

    /// <summary>The player named by user_id: another existing account.</summary>
    private Account OtherPlayer(Account account, JsonObject body)
    {
        var id = Text(body, "user_id") ?? throw RpcError.Refuse("user_id required");
        if (id == account.Id)
            throw RpcError.Refuse("that is you");
        return Accounts.GetValueOrDefault(id) ?? throw new RpcError(RpcError.NotFound, "player not found");
    }

    private static bool CanBump(Account account, Account other) =>
        account.FriendIds.Contains(other.Id) && !other.FriendIds.Contains(account.Id)
        && !other.BlockedIds.Contains(account.Id)
        && (!account.BumpedUtc.TryGetValue(other.Id, out var last) || last + BumpInterval <= Now);

    private static bool IsOnline(Account account) => account.LastSeenUtc + OnlineWindow > Now;

    /// <summary>The level a player is on: the one after their highest clear.</summary>
    private static int LevelOf(Account account) => Math.Min(account.HighestCleared + 1, AuthoredLevels.LastId);

    private bool InDuel(Account account) =>
        Duels.Values.Any(d => d.Status == "active"
                              && (d.Creator.AccountId == account.Id || d.Opponent?.AccountId == account.Id));

    /// <summary>Finished duels between the two, from the caller's side.</summary>
    private (int Wins, int Losses) HeadToHead(Account account, Account other)
    {
        int wins = 0, losses = 0;
        foreach (var duel in Duels.Values)
        {
            if (duel.Winner is not ("creator" or "opponent") || duel.Opponent is null)
                continue;
            var creator = duel.Creator.AccountId;
            var opponent = duel.Opponent.AccountId;
            string? mine = creator == account.Id && opponent == other.Id ? "creator"
                : creator == other.Id && opponent == account.Id ? "opponent" : null;
            if (mine is null)
                continue;
            if (duel.Winner == mine)
                wins++;
            else
                losses++;
        }
        return (wins, losses);
    }

    /// <summary>The value after a "prefix" segment of the account's look ("" when none).</summary>
    private static string LookPart(string look, string prefix) =>
        look.Split('|').FirstOrDefault(part => part.StartsWith(prefix, StringComparison.Ordinal))?[prefix.Length..] ?? "";

    private static JsonObject FriendLetter(Account from, string title) => new()
    {
        ["title"] = title,
        ["body"] = "Tap to see their card.",
        ["kind"] = "friend_add",
        ["sender_user_id"] = from.Id,
        ["sender_username"] = from.Username,
    };
}

internal sealed partial class Account
{
    /// <summary>The players this account added.</summary>
    public HashSet<string> FriendIds { get; } = new();

    /// <summary>The players this account blocked.</summary>
    public HashSet<string> BlockedIds { get; } = new();

    /// <summary>When this account last reminded each player.</summary>
    public Dictionary<string, DateTime> BumpedUtc { get; } = new();

    /// <summary>When this account filed its reports of the current game day.</summary>
    public List<DateTime> ReportsUtc { get; } = new();

    /// <summary>When this account last asked the server for its friends, cards or mail.</summary>
    public DateTime LastSeenUtc { get; set; }
}
