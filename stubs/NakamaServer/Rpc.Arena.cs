// Part of the plain stand-in for the game's server: the arena. Friend duels (create, join by
// code, refresh the code, cancel, forfeit, challenge a friend), the duel state each side polls,
// matchmaking and the lifetime record. A round is timed by the server's clock from start_level
// to the validated submit (the duel_round the run was started with), and the faster time wins
// it; within 0.25 s it is a tie, and a tie in a regular round adds a sudden-death round.
// Matchmaking pairs two players searching for the same best-of, or after a few seconds a
// generated opponent whose rounds the server plays at once: it clears each board in the
// solver's order at a plain pace. Tickets: 3 free a game day (bought ones are kept above that);
// creating, joining and being matched each spend one; cancelling an open duel, or one that
// expires unjoined, gives it back.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ArrowFlow.Core;

namespace NakamaServer;

internal sealed partial class Account
{
    /// <summary>The game day whose free tickets were granted.</summary>
    public DateTime? ArenaTicketDay { get; set; }

    /// <summary>The open matchmaking search: best-of and when it began; null when not searching.</summary>
    public (int BestOf, DateTime SinceUtc)? ArenaSearch { get; set; }

    /// <summary>A duel matchmaking made for this account that its search has not reported yet.</summary>
    public string? ArenaMatchedDuel { get; set; }

    public ArenaRecord ArenaRecord { get; } = new();
}

internal sealed partial class Server
{
    private const double ArenaHereSeconds = 15;
    private const long ArenaTieMs = 250;
    private const long ArenaLimitExtraMs = 30_000;
    private const double ArenaGeneratedAfterSeconds = 5;
    private const int ArenaLowestFloor = 8;

    /// <summary>Every duel, by id.</summary>
    internal readonly Dictionary<string, ArenaDuel> Duels = new();

    /// <summary>The four-digit join code of each open duel → its id.</summary>
    private readonly Dictionary<string, string> _duelCodes = new();

    [Setup]
    private void ArenaRpcs()
    {
        Rpcs.Add("arena_create_duel", ArenaCreateDuel);
        Rpcs.Add("arena_join_duel", ArenaJoinDuel);
        Rpcs.Add("arena_get_duel", ArenaGetDuel);
        Rpcs.Add("arena_challenge", ArenaChallenge);
        Rpcs.Add("arena_match_join", ArenaMatchJoin);
        Rpcs.Add("arena_match_status", ArenaMatchStatus);
        Rpcs.Add("arena_match_cancel", ArenaMatchCancel);
        Rpcs.Add("arena_record_get", ArenaRecordGet);
        WalletParts.Add((account, wallet) =>
        {
            SettleTickets(account);
            wallet["tickets"] = account.Tickets;
        });
        ClearParts.Add(ArenaRoundCleared);
    }

    // ---------- tickets ----------

    /// <summary>The game day's free tickets: the balance is raised to the free count, bought
    /// tickets above it are kept.</summary>
    private static void SettleTickets(Account account)
    {
        var today = GameDay.Today(Now);
        if (account.ArenaTicketDay == today)
            return;
        account.ArenaTicketDay = today;
        account.Tickets = Math.Max(account.Tickets ?? 0, ArenaTickets.FreePerDay);
    }

    private static void SpendTicket(Account account)
    {
        SettleTickets(account);
        if (account.Tickets is not > 0)
            throw new RpcError(RpcError.AlreadyExists, "no arena ticket: buy one on the Arena screen");
        account.Tickets--;
    }

    // ---------- create, refresh, forfeit, cancel ----------

    /// <summary>One RPC, four requests: join (a code), refresh a code, forfeit a round, cancel an
    /// open duel; otherwise a new duel.</summary>
    private JsonNode ArenaCreateDuel(Account account, JsonObject body)
    {
        if (Text(body, "code") is not null)
            return ArenaJoinDuel(account, body);
        if (Text(body, "refresh_duel_id") is { } refreshId)
            return RefreshCode(account, refreshId);
        if (Text(body, "forfeit_duel_id") is { } forfeitId)
            return ForfeitRound(account, forfeitId, Number(body, "round_index"));
        if (Text(body, "cancel_duel_id") is { } cancelId)
            return CancelDuel(account, cancelId);
        var duel = NewDuel(account, BestOf(body), MinArrows(body), invited: null);
        return CreatedJson(duel, account);
    }

    private static int BestOf(JsonObject body) => Number(body, "best_of") switch
    {
        { } n and >= 1 and <= 7 when n % 2 == 1 => (int)n,
        _ => throw RpcError.Refuse("best_of must be 1, 3, 5 or 7"),
    };

    private static int MinArrows(JsonObject body) => Number(body, "min_arrows") switch
    {
        null => 0,
        { } n and >= 0 and <= 40 => (int)n,
        _ => throw RpcError.Refuse("min_arrows must be 0-40"),
    };

    private ArenaDuel NewDuel(Account creator, int bestOf, int minArrows, string? invited)
    {
        SpendTicket(creator);
        var duel = new ArenaDuel
        {
            Id = Guid.NewGuid().ToString(),
            BestOf = bestOf,
            MinArrows = minArrows,
            Creator = SideOf(creator),
            InvitedId = invited,
            ExpiresUtc = Now.AddHours(ArenaTickets.JoinWindowHours),
        };
        foreach (var levelId in PickLevels(bestOf, minArrows))
            duel.Rounds.Add(new ArenaRound(levelId));
        NewCode(duel);
        Duels[duel.Id] = duel;
        return duel;
    }

    private ArenaSide SideOf(Account account) => new()
    {
        AccountId = account.Id,
        Name = account.Username,
        AvatarUrl = account.AvatarUrl,
        LastSeenUtc = Now,
    };

    /// <summary>Distinct boards with at least the floor's arrows (8 at Auto).</summary>
    private static List<int> PickLevels(int count, int minArrows)
    {
        int floor = Math.Max(ArenaLowestFloor, minArrows);
        var picked = new List<int>();
        for (int tries = 0; picked.Count < count && tries < 500; tries++)
        {
            int id = RandomNumberGenerator.GetInt32(AuthoredLevels.FirstId, AuthoredLevels.LastId + 1);
            if (!picked.Contains(id) && AuthoredLevels.GetLevel(id).Arrows.Count >= floor)
                picked.Add(id);
        }
        // Past the tries, the last boards (the largest) make up the count.
        for (int id = AuthoredLevels.LastId; picked.Count < count; id--)
            if (!picked.Contains(id))
                picked.Add(id);
        return picked;
    }

    private void NewCode(ArenaDuel duel)
    {
        _duelCodes.Remove(duel.Code);
        string code;
        do
            code = RandomNumberGenerator.GetInt32(0, 10_000).ToString("0000");
        while (_duelCodes.ContainsKey(code));
        duel.Code = code;
        _duelCodes[code] = duel.Id;
    }

    private ArenaDuel OwnDuel(Account account, string duelId)
    {
        if (!Duels.TryGetValue(duelId, out var duel) || SideIndex(duel, account) is null)
            throw new RpcError(RpcError.NotFound, "not_found");
        Settle(duel);
        return duel;
    }

    private static int? SideIndex(ArenaDuel duel, Account account) =>
        duel.Creator.AccountId == account.Id ? 0 : duel.Opponent?.AccountId == account.Id ? 1 : null;

    private JsonNode RefreshCode(Account account, string duelId)
    {
        var duel = OwnDuel(account, duelId);
        if (SideIndex(duel, account) != 0 || duel.Status != "waiting_for_opponent")
            throw new RpcError(RpcError.FailedPrecondition, "not_waiting");
        NewCode(duel);
        return CreatedJson(duel, account);
    }

    private JsonNode CancelDuel(Account account, string duelId)
    {
        var duel = OwnDuel(account, duelId);
        if (SideIndex(duel, account) != 0 || duel.Status != "waiting_for_opponent")
            throw new RpcError(RpcError.FailedPrecondition, "not_waiting");
        EndUnjoined(duel);
        var reply = DuelJson(duel, account);
        reply["tickets"] = account.Tickets;
        return reply;
    }

    /// <summary>An open duel nobody joined ends as expired; its code goes and the ticket comes
    /// back.</summary>
    private void EndUnjoined(ArenaDuel duel)
    {
        duel.Status = "expired";
        _duelCodes.Remove(duel.Code);
        if (!duel.TicketRefunded && duel.Creator.AccountId is { } id && Accounts.TryGetValue(id, out var creator))
        {
            SettleTickets(creator);
            creator.Tickets++;
        }
        duel.TicketRefunded = true;
    }

    private JsonNode ForfeitRound(Account account, string duelId, long? roundIndex)
    {
        var duel = OwnDuel(account, duelId);
        int side = SideIndex(duel, account)!.Value;
        if (duel.Status == "active" && roundIndex is { } index && index >= 0 && index < duel.Rounds.Count)
        {
            var round = duel.Rounds[(int)index];
            if (!round.Played(side) && round.Winner is null)
            {
                round.Forfeit[side] = true;
                Decide(duel, round);
            }
        }
        return DuelJson(duel, account);
    }

    // ---------- join ----------

    private JsonNode ArenaJoinDuel(Account account, JsonObject body)
    {
        var code = (Text(body, "code") ?? "").Trim();
        if (code.Length != 4 || !code.All(char.IsAsciiDigit))
            throw RpcError.Refuse("invalid_code");
        if (!_duelCodes.TryGetValue(code, out var duelId) || !Duels.TryGetValue(duelId, out var duel))
            throw new RpcError(RpcError.NotFound, "not_found");
        Settle(duel);
        if (duel.Creator.AccountId == account.Id)
            throw new RpcError(RpcError.AlreadyExists, "self_join");
        if (duel.Status != "waiting_for_opponent")
            throw new RpcError(RpcError.AlreadyExists, duel.Status == "expired" ? "not_found" : "already_full");
        SpendTicket(account);
        duel.Opponent = SideOf(account);
        duel.Status = "active";
        duel.ExpiresUtc = Now.AddHours(ArenaTickets.PlayWindowHours);
        _duelCodes.Remove(duel.Code);
        var reply = CreatedJson(duel, account);
        reply["creator_username"] = duel.Creator.Name;
        return reply;
    }

    // ---------- challenge ----------

    /// <summary>A duel made for one friend. A challenge to the same friend still open is
    /// answered again (with already_open) instead of a second ticket.</summary>
    private JsonNode ArenaChallenge(Account account, JsonObject body)
    {
        var friendId = Text(body, "friend_id") ?? throw RpcError.Refuse("friend_id required");
        if (friendId == account.Id || !Accounts.ContainsKey(friendId))
            throw RpcError.Refuse("unavailable");
        var open = Duels.Values.FirstOrDefault(d => d.InvitedId == friendId && d.Creator.AccountId == account.Id
            && d.Status == "waiting_for_opponent" && d.ExpiresUtc > Now);
        if (open is not null)
        {
            var again = CreatedJson(open, account);
            again["already_open"] = true;
            return again;
        }
        var duel = NewDuel(account, BestOf(body), MinArrows(body), friendId);
        // The friend hears of it through a challenge letter in their inbox (Rpc.Inbox.cs).
        SendLetter(Accounts[friendId], new JsonObject
        {
            ["title"] = account.Username + " challenged you",
            ["body"] = "Best of " + duel.BestOf,
            ["kind"] = "challenge",
            ["sender_user_id"] = account.Id,
            ["sender_username"] = account.Username,
            ["code"] = duel.Code,
            ["best_of"] = duel.BestOf,
            ["min_arrows"] = duel.MinArrows,
            ["expires_ms"] = new DateTimeOffset(duel.ExpiresUtc).ToUnixTimeMilliseconds(),
        });
        return CreatedJson(duel, account);
    }

    // ---------- the duel as a side sees it ----------

    private JsonNode ArenaGetDuel(Account account, JsonObject body)
    {
        var duel = OwnDuel(account, Text(body, "duel_id") ?? throw RpcError.Refuse("duel_id required"));
        var me = duel.Side(SideIndex(duel, account)!.Value)!;
        me.LastSeenUtc = Now;
        if (Number(body, "ready_round") is { } ready)
            me.ReadyRound = (int)ready;
        return DuelJson(duel, account);
    }

    /// <summary>The create/join/refresh reply: the duel, its code and boards, the balance.</summary>
    private JsonObject CreatedJson(ArenaDuel duel, Account account)
    {
        var reply = new JsonObject
        {
            ["duel_id"] = duel.Id,
            ["code"] = duel.Code,
            ["best_of"] = duel.BestOf,
            ["round_level_ids"] = new JsonArray(duel.Rounds.Select(r => (JsonNode)r.LevelId).ToArray()),
            ["expires_at"] = new DateTimeOffset(duel.ExpiresUtc).ToUnixTimeSeconds(),
            ["tickets"] = account.Tickets,
        };
        if (duel.MinArrows > 0)
            reply["min_arrows"] = duel.MinArrows;
        return reply;
    }

    private JsonObject DuelJson(ArenaDuel duel, Account viewer)
    {
        int me = SideIndex(duel, viewer)!.Value;
        int them = 1 - me;
        var you = duel.Side(me)!;
        var other = duel.Side(them);
        var rounds = new JsonArray();
        for (int i = 0; i < duel.Rounds.Count; i++)
            rounds.Add(RoundJson(duel.Rounds[i], me, other));
        var body = new JsonObject
        {
            ["duel_id"] = duel.Id,
            ["code"] = duel.Code,
            ["status"] = duel.Status,
            ["best_of"] = duel.BestOf,
            ["round_level_ids"] = new JsonArray(duel.Rounds.Select(r => (JsonNode)r.LevelId).ToArray()),
            ["rounds"] = rounds,
            ["creator_wins"] = duel.CreatorWins,
            ["opponent_wins"] = duel.OpponentWins,
            ["winner"] = duel.Winner,
            ["expires_at"] = new DateTimeOffset(duel.ExpiresUtc).ToUnixTimeSeconds(),
            ["you_name"] = you.Name,
        };
        if (duel.MinArrows > 0)
            body["min_arrows"] = duel.MinArrows;
        if (you.Country is { } yourCountry)
            body["you_country"] = yourCountry;
        if (other is null)
            return body;
        body["opponent_name"] = other.Name;
        if (other.Country is { } country)
            body["opponent_country"] = country;
        if (other.AvatarUrl.Length > 0)
            body["opponent_avatar_url"] = other.AvatarUrl;
        if (other.Generated)
            return body;
        // A live opponent: whether they are on the duel now, the round they are playing, and
        // the round they said Ready for.
        body["opponent_here"] = (Now - other.LastSeenUtc).TotalSeconds <= ArenaHereSeconds
            || PlayingRound(duel, other) is not null;
        if (duel.Status == "active" && PlayingRound(duel, other) is { } playing)
            body["opponent_playing_round"] = playing;
        if (other.ReadyRound is { } ready)
            body["opponent_ready_round"] = ready;
        return body;
    }

    /// <summary>The round the side has a run open for and has not submitted.</summary>
    private int? PlayingRound(ArenaDuel duel, ArenaSide side)
    {
        if (side.AccountId is not { } id || !Accounts.TryGetValue(id, out var account))
            return null;
        int index = side == duel.Creator ? 0 : 1;
        foreach (var run in account.Runs.Values)
            if (run.DuelRound is { } round && round.DuelId == duel.Id && round.RoundIndex < duel.Rounds.Count
                && !duel.Rounds[round.RoundIndex].Played(index))
                return round.RoundIndex;
        return null;
    }

    private static JsonObject RoundJson(ArenaRound round, int me, ArenaSide? other)
    {
        int them = 1 - me;
        bool decided = round.Winner is not null;
        var json = new JsonObject
        {
            ["level_id"] = round.LevelId,
            ["you_submitted"] = round.ElapsedMs[me] is not null,
            ["opponent_submitted"] = round.ElapsedMs[them] is not null,
            ["your_elapsed_ms"] = round.ElapsedMs[me],
            // The other side's time shows once this side has played or the round is settled.
            ["opponent_elapsed_ms"] = round.Played(me) || decided ? round.ElapsedMs[them] : null,
            ["winner"] = round.Winner switch
            {
                null => null,
                -1 => "tie",
                var w when w == me => "you",
                _ => "opponent",
            },
            ["you_forfeit"] = round.Forfeit[me],
            ["opponent_forfeit"] = round.Forfeit[them],
        };
        // The second to play a round has the first one's time plus 30 s.
        if (!decided && !round.Played(me) && round.ElapsedMs[them] is { } theirs)
            json["limit_ms"] = theirs + ArenaLimitExtraMs;
        if (other is { Generated: true } && round.GeneratedRun is { } run)
            json["opponent_run"] = new JsonObject
            {
                ["taps"] = new JsonArray(run.Taps.Select(t => (JsonNode)t).ToArray()),
                ["tap_ms"] = new JsonArray(run.TapMs.Select(t => (JsonNode)t).ToArray()),
                ["elapsed_ms"] = round.ElapsedMs[them],
            };
        return json;
    }

    // ---------- rounds and the result ----------

    /// <summary>A validated duel-round clear: the side's time is the server's clock from the
    /// run's start to now.</summary>
    private void ArenaRoundCleared(Account account, Run run, JsonObject reply)
    {
        if (run.DuelRound is not { } duelRound || !Duels.TryGetValue(duelRound.DuelId, out var duel)
            || SideIndex(duel, account) is not { } side)
            return;
        Settle(duel);
        duel.Side(side)!.LastSeenUtc = Now;
        if (duel.Status != "active" || duelRound.RoundIndex < 0 || duelRound.RoundIndex >= duel.Rounds.Count)
            return;
        var round = duel.Rounds[duelRound.RoundIndex];
        if (round.Played(side) || round.Winner is not null || round.LevelId != run.LevelId)
            return;
        round.ElapsedMs[side] = Math.Max(1, (long)(Now - run.StartedUtc).TotalMilliseconds);
        Decide(duel, round);
    }

    /// <summary>Settles a round once both sides are in (a forfeit loses it at once), then the
    /// duel.</summary>
    private void Decide(ArenaDuel duel, ArenaRound round)
    {
        if (round.Winner is not null)
            return;
        if (round.Forfeit[0] || round.Forfeit[1])
            round.Winner = round.Forfeit[0] && round.Forfeit[1] ? -1 : round.Forfeit[0] ? 1 : 0;
        else if (round.ElapsedMs[0] is { } a && round.ElapsedMs[1] is { } b)
            round.Winner = Math.Abs(a - b) <= ArenaTieMs ? -1 : a < b ? 0 : 1;
        else
            return;
        if (round.Winner == 0)
            duel.CreatorWins++;
        else if (round.Winner == 1)
            duel.OpponentWins++;
        else if (duel.Rounds.IndexOf(round) < duel.BestOf)
            AddRound(duel, PickLevels(1, duel.MinArrows)[0]);

        int needed = duel.BestOf / 2 + 1;
        if (duel.CreatorWins >= needed || duel.OpponentWins >= needed || duel.Rounds.All(r => r.Winner is not null))
            Finish(duel, "complete");
    }

    private static void AddRound(ArenaDuel duel, int levelId)
    {
        var round = new ArenaRound(levelId);
        duel.Rounds.Add(round);
        if (duel.Opponent is { Generated: true })
            PlayGenerated(round);
    }

    /// <summary>Ends the duel: the winner by rounds won, the payout and both records.</summary>
    private void Finish(ArenaDuel duel, string status)
    {
        duel.Status = status;
        duel.Winner = duel.CreatorWins > duel.OpponentWins ? "creator"
            : duel.OpponentWins > duel.CreatorWins ? "opponent" : "draw";
        for (int side = 0; side < 2; side++)
        {
            if (duel.Side(side)?.AccountId is not { } id || !Accounts.TryGetValue(id, out var account))
                continue;
            bool grind = Rewards.InGrind(account.HighestCleared);
            var record = account.ArenaRecord;
            record.DuelsPlayed++;
            record.UpdatedUtc = Now;
            if (duel.Winner == "draw")
            {
                account.Coins += Math.Max(1, ArenaTickets.WinCoins(grind) / 2);
                record.Draws++;
                record.CurrentWinStreak = 0;
            }
            else if (duel.Winner == (side == 0 ? "creator" : "opponent"))
            {
                account.Coins += ArenaTickets.WinCoins(grind);
                record.Wins++;
                record.CurrentWinStreak++;
                record.BestWinStreak = Math.Max(record.BestWinStreak, record.CurrentWinStreak);
            }
            else
            {
                account.Coins += ArenaTickets.LossCoins;
                record.Losses++;
                record.CurrentWinStreak = 0;
            }
        }
    }

    /// <summary>Time runs out: an open duel ends unjoined (refunded); in a running duel every
    /// round a side has not played is lost by that side.</summary>
    private void Settle(ArenaDuel duel)
    {
        if (duel.ExpiresUtc > Now)
            return;
        if (duel.Status == "waiting_for_opponent")
        {
            EndUnjoined(duel);
            return;
        }
        if (duel.Status != "active")
            return;
        foreach (var round in duel.Rounds.Where(r => r.Winner is null))
        {
            for (int side = 0; side < 2; side++)
                if (!round.Played(side))
                    round.Forfeit[side] = true;
            round.Winner = round.Forfeit[0] && round.Forfeit[1] ? -1 : round.Forfeit[0] ? 1 : 0;
            if (round.Winner == 0)
                duel.CreatorWins++;
            else if (round.Winner == 1)
                duel.OpponentWins++;
        }
        Finish(duel, "expired");
    }

    // ---------- matchmaking ----------

    private JsonNode ArenaMatchJoin(Account account, JsonObject body)
    {
        if (TakeMatched(account) is { } matched)
            return matched;
        int bestOf = BestOf(body);
        SettleTickets(account);
        if (account.Tickets is not > 0)
            throw new RpcError(RpcError.AlreadyExists, "no arena ticket: buy one on the Arena screen");
        account.ArenaSearch = (bestOf, Now);
        return TryMatch(account) ?? SearchingJson(account);
    }

    private JsonNode ArenaMatchStatus(Account account, JsonObject body)
    {
        if (TakeMatched(account) is { } matched)
            return matched;
        if (account.ArenaSearch is null)
            return new JsonObject { ["status"] = "none" };
        return TryMatch(account) ?? SearchingJson(account);
    }

    private JsonNode ArenaMatchCancel(Account account, JsonObject body)
    {
        if (TakeMatched(account) is { } matched)
            return matched;
        account.ArenaSearch = null;
        return new JsonObject { ["status"] = "cancelled" };
    }

    private static JsonObject SearchingJson(Account account) => new()
    {
        ["status"] = "searching",
        ["best_of"] = account.ArenaSearch!.Value.BestOf,
        ["searching_s"] = (int)(Now - account.ArenaSearch.Value.SinceUtc).TotalSeconds,
    };

    /// <summary>Pairs the searcher with another searcher of the same best-of (the earlier one
    /// creates the duel), or after a few seconds with a generated opponent. Each real side
    /// spends its ticket now; one who has none left ends the search.</summary>
    private JsonNode? TryMatch(Account account)
    {
        var (bestOf, since) = account.ArenaSearch!.Value;
        SettleTickets(account);
        if (account.Tickets is not > 0)
        {
            account.ArenaSearch = null;
            return new JsonObject { ["status"] = "none", ["reason"] = "no_ticket" };
        }
        var other = Accounts.Values.FirstOrDefault(a => a != account && a.ArenaSearch is { } s && s.BestOf == bestOf
            && a.ArenaMatchedDuel is null && (SettleAndHasTicket(a) || EndSearch(a)));
        if (other is null && (Now - since).TotalSeconds < ArenaGeneratedAfterSeconds)
            return null;

        var first = other is not null && other.ArenaSearch!.Value.SinceUtc <= since ? other : account;
        var second = first == account ? other : account;
        first.Tickets--;
        var duel = new ArenaDuel
        {
            Id = Guid.NewGuid().ToString(),
            BestOf = bestOf,
            Creator = SideOf(first),
            Opponent = second is null ? GeneratedSide() : SideOf(second),
            Status = "active",
            ExpiresUtc = Now.AddHours(ArenaTickets.PlayWindowHours),
        };
        if (second is not null)
            second.Tickets--;
        foreach (var levelId in PickLevels(bestOf, 0))
            AddRound(duel, levelId);
        Duels[duel.Id] = duel;
        first.ArenaSearch = null;
        if (second is not null)
        {
            second.ArenaSearch = null;
            // The one not asking now hears of it on its next status call.
            (first == account ? second : first).ArenaMatchedDuel = duel.Id;
        }
        return MatchedJson(duel, account);
    }

    private static bool SettleAndHasTicket(Account account)
    {
        SettleTickets(account);
        return account.Tickets is > 0;
    }

    private static bool EndSearch(Account account)
    {
        account.ArenaSearch = null;
        return false;
    }

    private JsonObject? TakeMatched(Account account)
    {
        if (account.ArenaMatchedDuel is not { } id)
            return null;
        account.ArenaMatchedDuel = null;
        return Duels.TryGetValue(id, out var duel) ? MatchedJson(duel, account) : null;
    }

    private JsonObject MatchedJson(ArenaDuel duel, Account account)
    {
        int me = SideIndex(duel, account)!.Value;
        var other = duel.Side(1 - me)!;
        var opponent = new JsonObject { ["name"] = other.Name };
        if (other.AvatarUrl.Length > 0)
            opponent["avatar_url"] = other.AvatarUrl;
        if (other.Country is { } country)
            opponent["country"] = country;
        if (other.Tier is { } tier)
            opponent["tier"] = tier;
        return new JsonObject
        {
            ["status"] = "matched",
            ["duel_id"] = duel.Id,
            ["best_of"] = duel.BestOf,
            ["side"] = me == 0 ? "creator" : "opponent",
            ["round_level_ids"] = new JsonArray(duel.Rounds.Select(r => (JsonNode)r.LevelId).ToArray()),
            ["expires_at"] = new DateTimeOffset(duel.ExpiresUtc).ToUnixTimeSeconds(),
            ["tickets"] = account.Tickets,
            ["opponent"] = opponent,
        };
    }

    private static readonly string[] GeneratedFirst =
        { "Brave", "Sunny", "Quiet", "Swift", "Lucky", "Clever", "Bold", "Gentle", "Happy", "Northern" };
    private static readonly string[] GeneratedSecond =
        { "Bison", "Otter", "Heron", "Fox", "Falcon", "Badger", "Cardinal", "Lynx", "Panda", "Wren" };
    private static readonly string[] GeneratedCountries = { "US", "GB", "DE", "FR", "JP", "BR", "CA", "AU", "IN", "ES" };
    private static readonly string[] GeneratedTiers = { "bronze", "silver", "gold" };

    private static ArenaSide GeneratedSide() => new()
    {
        Name = Pick(GeneratedFirst) + Pick(GeneratedSecond) + RandomNumberGenerator.GetInt32(100, 1000),
        Country = Pick(GeneratedCountries),
        AvatarUrl = "avatar:" + RandomNumberGenerator.GetInt32(1, 18).ToString("00"),
        Tier = Pick(GeneratedTiers),
    };

    private static string Pick(string[] from) => from[RandomNumberGenerator.GetInt32(from.Length)];

    /// <summary>The generated opponent clears the board in the solver's order, a tap every 0.9
    /// to 1.8 s.</summary>
    private static void PlayGenerated(ArenaRound round)
    {
        var order = BoardSolver.Solve(AuthoredLevels.GetLevel(round.LevelId).CreateGrid()) ?? new List<int>();
        var tapMs = new long[order.Count];
        long at = 0;
        for (int i = 0; i < order.Count; i++)
        {
            at += RandomNumberGenerator.GetInt32(900, 1801);
            tapMs[i] = at;
        }
        round.GeneratedRun = (order.ToArray(), tapMs);
        round.ElapsedMs[1] = Math.Max(1, at);
    }

    // ---------- record ----------

    /// <summary>The lifetime record, the duels waiting on this player's round, the open duels
    /// this player made, and the balance.</summary>
    private JsonNode ArenaRecordGet(Account account, JsonObject body)
    {
        SettleTickets(account);
        int yourTurn = 0, open = 0;
        foreach (var duel in Duels.Values)
        {
            if (SideIndex(duel, account) is not { } side)
                continue;
            Settle(duel);
            if (duel.Status == "waiting_for_opponent" && side == 0)
                open++;
            else if (duel.Status == "active" && duel.Rounds.Any(r => r.Winner is null && !r.Played(side)))
                yourTurn++;
        }
        var record = account.ArenaRecord;
        var stats = new JsonObject
        {
            ["wins"] = record.Wins,
            ["losses"] = record.Losses,
            ["draws"] = record.Draws,
            ["current_win_streak"] = record.CurrentWinStreak,
            ["best_win_streak"] = record.BestWinStreak,
            ["duels_played"] = record.DuelsPlayed,
        };
        if (record.UpdatedUtc is { } updated)
            stats["updated_at"] = new DateTimeOffset(updated).ToUnixTimeSeconds();
        return new JsonObject
        {
            ["record"] = stats,
            ["your_turn"] = yourTurn,
            ["open"] = open,
            ["tickets"] = account.Tickets,
        };
    }
}
