// Part of the plain stand-in for the game's server: the RPCs the home screen and a level run
// call (wallet, account, username, start/submit/leave a run, streak). Runs are checked by
// replaying the sent taps on the board with the core's own rules; the elapsed time is the
// server's clock from start_level to the submit. A clear that reaches a song's unlock level
// earns that song; every clear but a duel round counts the day's streak, and a missed day of the
// streak takes a held shield instead of ending it. A run adds at most 10 minutes of playtime.
using System.Text.Json.Nodes;
using ArrowFlow.Core;

namespace NakamaServer;

internal sealed partial class Server
{
    /// <summary>How long a started run stays open; an older Hardcore run is forfeited.</summary>
    private static readonly TimeSpan RunWindow = TimeSpan.FromHours(24);

    /// <summary>Hearts a Hardcore run takes from the wallet at most.</summary>
    private const int HardcoreStake = 3;

    /// <summary>Playtime one run adds at most ("up to 10 minutes each", PlayerCardSheet.TipText).</summary>
    private static readonly TimeSpan RunPlaytimeCap = TimeSpan.FromMinutes(10);

    [Setup]
    private void CoreRpcs()
    {
        Rpcs.Add("get_wallet", GetWallet);
        Rpcs.Add("get_account", (account, _) => AccountJson(account));
        Rpcs.Add("set_username", SetUsername);
        Rpcs.Add("start_level", StartLevel);
        Rpcs.Add("submit_level_result", SubmitLevelResult);
        Rpcs.Add("leave_run", LeaveRun);
        Rpcs.Add("get_streak", GetStreak);
    }

    /// <summary>The wallet, the owned items and the open Hardcore run.</summary>
    private JsonNode GetWallet(Account account, JsonObject body)
    {
        var wallet = WalletJson(account);
        wallet["owned"] = new JsonArray(account.Owned.Select(item => item.DeepClone()).ToArray());
        wallet["active_hardcore"] = ActiveHardcoreJson(account);
        return wallet;
    }

    private JsonObject? ActiveHardcoreJson(Account account)
    {
        if (account.ActiveHardcoreToken is not { } token || !account.Runs.TryGetValue(token, out var run))
            return null;
        var expires = run.StartedUtc + RunWindow;
        if (expires <= Now)
        {
            // Run out of time: the hearts it held are lost.
            account.Runs.Remove(token);
            account.ActiveHardcoreToken = null;
            return null;
        }
        var active = new JsonObject
        {
            ["level_id"] = run.LevelId,
            ["hearts"] = run.Hearts,
            ["expires_at"] = new DateTimeOffset(expires).ToUnixTimeMilliseconds(),
            ["run_token"] = run.Token,
        };
        if (run.DailyDay is { } day)
            active["daily_date"] = GameDay.Key(day);
        return active;
    }

    /// <summary>Claims a username: refused when the core's UsernameValidator refuses it,
    /// another account holds it (in any case), or the name-change clock holds it
    /// (Rpc.Profile.cs).</summary>
    private JsonNode SetUsername(Account account, JsonObject body)
    {
        var name = Text(body, "username") ?? "";
        if (!UsernameValidator.IsValid(name, out var error))
            throw RpcError.Refuse(error);
        if (FindByUsername(name) is { } holder && holder != account)
            throw new RpcError(RpcError.AlreadyExists, "username is taken");
        ChargeRename(account, name);
        account.Username = name;
        account.UpdatedUtc = Now;
        return new JsonObject { ["username"] = name };
    }

    /// <summary>Opens a run and hands out its token. A Hardcore run takes up to three hearts
    /// from the wallet and replaces any Hardcore run still open (its hearts are lost).</summary>
    private JsonNode StartLevel(Account account, JsonObject body)
    {
        var mode = Text(body, "mode") switch
        {
            "softcore" => RunMode.Softcore,
            "hardcore" => RunMode.Hardcore,
            _ => throw RpcError.Refuse("mode must be softcore or hardcore"),
        };
        DateTime? day = Flag(body, "daily") ? GameDay.Today(Now) : null;
        int levelId;
        if (day is { } dailyDay)
        {
            levelId = DailyChallenge.BoardKeyFor(dailyDay).LevelId;
        }
        else
        {
            var asked = Number(body, "level_id") ?? throw RpcError.Refuse("level_id required");
            if (asked is < AuthoredLevels.FirstId or > AuthoredLevels.LastId)
                throw RpcError.Refuse($"level_id must be {AuthoredLevels.FirstId}-{AuthoredLevels.LastId}");
            levelId = (int)asked;
        }

        foreach (var stale in account.Runs.Values.Where(r => r.StartedUtc + RunWindow <= Now).ToList())
            account.Runs.Remove(stale.Token);
        var run = new Run(Guid.NewGuid().ToString("N"), levelId, mode, day, Flag(body, "offline"), Now);
        if (body["duel_round"] is JsonObject duel && Text(duel, "duel_id") is { } duelId
            && Number(duel, "round_index") is { } round)
            run.DuelRound = (duelId, (int)round);

        if (mode == RunMode.Hardcore)
        {
            account.SettleHearts(Now);
            if (account.Hearts < 1)
                throw RpcError.Refuse("no hearts left: buy a heart or wait for the refill");
            if (account.ActiveHardcoreToken is { } previous)
                account.Runs.Remove(previous);
            run.Hearts = (int)Math.Min(account.Hearts, HardcoreStake);
            account.TakeHearts(run.Hearts, Now);
            account.ActiveHardcoreToken = run.Token;
        }
        account.Runs[run.Token] = run;

        var reply = new JsonObject { ["run_token"] = run.Token, ["level_id"] = levelId };
        if (day is { } key)
            reply["daily_date"] = GameDay.Key(key);
        return reply;
    }

    /// <summary>
    /// Checks a run by replaying its taps (arrow ids, -1 for a hint) on its board: the board must
    /// end empty, and a Hardcore run must not have lost all its hearts. The stars, the coins and
    /// the boosts spent follow the core's rules; a resend of the same token gets the first reply.
    /// </summary>
    private JsonNode SubmitLevelResult(Account account, JsonObject body)
    {
        var token = Text(body, "run_token") ?? throw RpcError.Refuse("run_token required");
        if (account.RunReceipts.TryGetValue(token, out var receipt))
            return receipt.DeepClone();
        if (!account.Runs.TryGetValue(token, out var run))
            throw new RpcError(RpcError.NotFound, "run token not found");
        if (body["taps"] is not JsonArray tapList || tapList.Count == 0)
            throw RpcError.Refuse("taps required");
        var taps = new List<int>();
        foreach (var tap in tapList)
        {
            if (tap is not JsonValue value || !value.TryGetValue<int>(out var id))
                throw RpcError.Refuse("taps must be whole numbers");
            taps.Add(id);
        }

        var level = run.DailyDay is { } day ? DailyChallenge.GenerateTodays(day) : AuthoredLevels.GetLevel(run.LevelId);
        account.SettleHearts(Now);
        // A clear that counts the streak first takes the shields it needs for days missed before today.
        var today = GameDay.Today(Now);
        if (run.DuelRound is null)
            SettleStreak(account, today);
        // Duel rounds and the daily carry the boosts the game grants them.
        bool boosts = run.DuelRound is null;
        int shields = (int)Math.Min(account.Shields, Consumable.ShieldCap);
        int guidance = boosts ? (int)Math.Min(account.GuidancePlus, Consumable.GuidancePlusCap) : 0;
        int parFreeze = boosts && !run.Daily ? (int)Math.Min(account.ParFreeze, Consumable.ParFreezeCap) : 0;
        int eraser = boosts && !run.Daily ? (int)Math.Min(account.MistakeEraser, Consumable.MistakeEraserCap) : 0;
        // The droplets a run may lose are not capped here (hearts can be bought during a run);
        // what it lost is counted instead.
        const int Unlimited = 1_000_000;
        var state = new GameState(level, new RunSetup(run.Mode, Unlimited, Unlimited, () => { },
            shields, null, guidance, parFreeze, eraser));
        for (int i = 0; i < taps.Count; i++)
        {
            state.Apply(taps[i]);
            // The clock runs from the first tap, so the elapsed time goes in right after it.
            if (i == 0)
                state.Tick((Now - run.StartedUtc).TotalSeconds);
        }
        if (!state.IsComplete)
            throw RpcError.Refuse("the taps do not clear the board");
        int lost = Unlimited - state.Droplets;
        if (run.Mode == RunMode.Hardcore && lost >= run.Hearts)
            throw RpcError.Refuse("the run is over: it ran out of hearts");

        int previousBest = run.Daily ? 0 : account.BestStars.GetValueOrDefault(run.LevelId);
        var outcome = state.ComputeStars(previousBest);
        bool grind = Rewards.InGrind(account.HighestCleared);
        int coins = 0;
        int streakBonus = 0;
        int streakBefore = account.StreakCurrent;
        // Every clear but a duel round (a level, or a Daily of any day) counts today toward the streak.
        if (run.DuelRound is null && account.StreakDay != today)
        {
            account.StreakCurrent = account.StreakDay == today.AddDays(-1) ? account.StreakCurrent + 1 : 1;
            account.StreakBest = Math.Max(account.StreakBest, account.StreakCurrent);
            account.StreakDay = today;
        }
        if (run.DailyDay is { } dailyDay)
        {
            // The Daily Challenge pays once a game day, with the streak bonus as LevelScene.ProvisionalDailyCoins
            // previews it: today's at the streak this clear counts, a past day's at the streak as it stood.
            if (account.DailyPaidDay != dailyDay)
            {
                coins = DailyChallenge.RewardCoinsFor(run.Mode, grind);
                streakBonus = Rewards.StreakBonusCoins(dailyDay == today ? account.StreakCurrent : streakBefore);
            }
            account.DailyPaidDay = dailyDay;
        }
        else if (run.DuelRound is null)
        {
            // A level clear; a duel round counts on the duel (Rpc.Arena.cs), never on the level track.
            coins = Rewards.GrindCutIf(Rewards.CoinsForClear(outcome.Stars, previousBest, run.Mode), grind);
            account.BestStars[run.LevelId] = Math.Max(previousBest, outcome.Stars);
            account.HighestCleared = Math.Max(account.HighestCleared, run.LevelId);
            // A song with an unlock level (Dreadmarch song n at level n·10) is earned once that level is cleared.
            foreach (var track in MusicTrack.Catalog)
                if (track.UnlockLevel > 0 && track.UnlockLevel <= account.HighestCleared && !account.Owns("track", track.Id))
                    account.Own("track", track.Id, Now, 0);
        }
        account.Coins += coins + streakBonus;
        var played = Now - run.StartedUtc;
        account.Playtime += played < RunPlaytimeCap ? played : RunPlaytimeCap;

        int shieldsUsed = shields - state.ShieldsRemaining;
        account.Shields -= shieldsUsed;
        account.GuidancePlus -= state.GuidancePlusUsed;
        if (outcome.Used.ParFreeze)
            account.ParFreeze--;
        if (outcome.Used.MistakeEraser)
            account.MistakeEraser--;
        int heartsReturned = 0;
        if (run.Mode == RunMode.Hardcore)
        {
            heartsReturned = run.Hearts - lost;
            account.ReturnHearts(heartsReturned, Now);
        }
        account.Runs.Remove(token);
        if (account.ActiveHardcoreToken == token)
            account.ActiveHardcoreToken = null;

        var reply = new JsonObject
        {
            ["valid"] = true,
            ["stars"] = outcome.Stars,
            ["coins_granted"] = coins,
            ["league_points"] = 0,
            ["streak"] = account.StreakCurrent,
            ["streak_bonus"] = streakBonus,
            ["hearts_returned"] = heartsReturned,
            ["shields_used"] = shieldsUsed,
            ["guidance_plus_used"] = state.GuidancePlusUsed,
            ["par_freeze_used"] = outcome.Used.ParFreeze,
            ["mistake_eraser_used"] = outcome.Used.MistakeEraser,
        };
        foreach (var part in ClearParts)
            part(account, run, reply);
        reply["wallet"] = WalletJson(account);
        account.RunReceipts[token] = (JsonObject)reply.DeepClone();
        return reply;
    }

    /// <summary>Leaves a run: a grace leave gives the Hardcore hearts back, a plain one forfeits
    /// them. A token that is no longer open is already left.</summary>
    private JsonNode LeaveRun(Account account, JsonObject body)
    {
        var token = Text(body, "run_token") ?? throw RpcError.Refuse("run_token required");
        if (account.Runs.Remove(token, out var run) && run.Mode == RunMode.Hardcore && Flag(body, "grace"))
            account.ReturnHearts(run.Hearts, Now);
        if (account.ActiveHardcoreToken == token)
            account.ActiveHardcoreToken = null;
        return new JsonObject { ["wallet"] = WalletJson(account) };
    }

    /// <summary>The daily streak, with the last day a shield kept it over.</summary>
    private JsonNode GetStreak(Account account, JsonObject body)
    {
        var today = GameDay.Today(Now);
        SettleStreak(account, today);
        var streak = new JsonObject
        {
            ["current"] = account.StreakCurrent,
            ["best"] = account.StreakBest,
            ["counted_today"] = account.StreakDay == today,
        };
        if (account.StreakSavedDay is { } saved)
            streak["saved_day"] = GameDay.Key(saved);
        return streak;
    }

    /// <summary>Brings the streak up to <paramref name="today"/>: a missed game day ends it, unless the
    /// account holds a shield for each day missed; those are spent and the streak is kept, counted up
    /// to yesterday.</summary>
    private static void SettleStreak(Account account, DateTime today)
    {
        if (account.StreakCurrent == 0 || account.StreakDay is not { } last || last >= today.AddDays(-1))
            return;
        int missed = (today.AddDays(-1) - last).Days;
        if (account.Shields < missed)
        {
            account.StreakCurrent = 0;
            return;
        }
        account.Shields -= missed;
        account.StreakDay = account.StreakSavedDay = today.AddDays(-1);
    }
}
