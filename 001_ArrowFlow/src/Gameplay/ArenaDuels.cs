/*
 * Wraps the arena RPCs sent through OnlineEconomy.Rpc. It serializes request objects with
 * ArenaJsonContext and parses replies into body types, giving null for malformed JSON. Several
 * wrappers handle the reply before passing it to the caller's callback: they store the ticket
 * balance, remember the player's role in ArenaDuelStore, keep the last record, or note wins and
 * opponent runs. BeginCreated and BeginMatched turn server replies into an ArenaMatch with seeded
 * state. EnterRound then starts the level for a round. The error helpers map reply bodies to
 * messages shown to the player.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using ArrowFlow.Core;

namespace ArrowFlow.Gameplay;

/// <summary>
/// Duel RPC contract. The server owns the duel state and its judgement; the client
/// renders the returned state.
/// </summary>
internal static class ArenaDuels
{
    /// <summary>
    /// When set, EnterRound calls this after marking the round in progress instead of hiding the
    /// wordmark, starting the level and changing scene.
    /// </summary>
    internal static Action<ArenaMatch, int>? EnterRoundForTest;

    // The one wording for a host who isn't waiting.
    internal const string HostAwayMessage = "The host isn't waiting right now";

    public static bool Create(int bestOf, Action<NakamaResponse> onDone, bool invite = false,
        int minArrows = 0)
        => OnlineEconomy.Rpc("arena_create_duel", CreateRequestJson(bestOf, invite, minArrows), onDone);

    /// <summary>
    /// minArrows is 0 unless the caller passes a value; Create sends the result unchanged.
    /// </summary>
    internal static string CreateRequestJson(int bestOf, bool invite, int minArrows)
        => JsonSerializer.Serialize(
            new ArenaCreateDuelRequest { BestOf = bestOf, Invite = invite, MinArrows = minArrows },
            ArenaJsonContext.Default.ArenaCreateDuelRequest);

    public static bool Join(string code, Action<NakamaResponse> onDone)
        => OnlineEconomy.Rpc("arena_join_duel",
            JsonSerializer.Serialize(new ArenaJoinDuelRequest { Code = code },
                ArenaJsonContext.Default.ArenaJoinDuelRequest),
            onDone);

    // No body field, only the refresh flag: a stray code alongside refresh_duel_id would
    // flip the server into its join branch.
    public static bool RefreshCode(string duelId, Action<NakamaResponse> onDone)
        => OnlineEconomy.Rpc("arena_create_duel",
            JsonSerializer.Serialize(new ArenaRefreshCodeRequest { RefreshDuelId = duelId },
                ArenaJsonContext.Default.ArenaRefreshCodeRequest),
            onDone);

    /// <summary>
    /// Shares arena_create_duel; the request carries forfeit_duel_id and round_index.
    /// </summary>
    public static bool Forfeit(string duelId, int roundIndex, Action<NakamaResponse> onDone)
        => OnlineEconomy.Rpc("arena_create_duel",
            JsonSerializer.Serialize(
                new ArenaForfeitRoundRequest { ForfeitDuelId = duelId, RoundIndex = roundIndex },
                ArenaJsonContext.Default.ArenaForfeitRoundRequest),
            onDone);

    // Creator-only, waiting-only: the server removes the code and refunds the ticket.
    // On success the returned balance is stored at once, same as arena_create_duel.
    public static bool CancelDuel(string duelId, Action<NakamaResponse> onDone)
        => OnlineEconomy.Rpc("arena_create_duel",
            JsonSerializer.Serialize(new ArenaCancelDuelRequest { CancelDuelId = duelId },
                ArenaJsonContext.Default.ArenaCancelDuelRequest),
            response =>
            {
                // The balance is clamped into int range before it is stored: -3 becomes 0 and
                // 5,000,000,000 becomes int.MaxValue. onDone runs afterwards and also runs on
                // failure.
                if (response.Ok)
                {
                    var body = ParseDuel(response.Body);
                    if (body?.Tickets is { } balance)
                        OnlineEconomy.SetTickets((int)Math.Clamp(balance, 0, int.MaxValue));
                }
                onDone(response);
            });

    /// <summary>
    /// Reuses the create request but sets only BestOf.
    /// </summary>
    public static bool MatchJoin(int bestOf, Action<NakamaResponse> onDone)
        => OnlineEconomy.Rpc("arena_match_join",
            JsonSerializer.Serialize(new ArenaCreateDuelRequest { BestOf = bestOf },
                ArenaJsonContext.Default.ArenaCreateDuelRequest),
            onDone);

    public static bool MatchStatus(Action<NakamaResponse> onDone)
        => OnlineEconomy.Rpc("arena_match_status", "{}", onDone);

    public static bool MatchCancel(Action<NakamaResponse> onDone)
        => OnlineEconomy.Rpc("arena_match_cancel", "{}", onDone);

    internal static ArenaMatch BeginMatched(ArenaMatchStatusBody body)
    {
        // Stores the role and any ticket balance before the match exists. The match gets an empty
        // code and starts as active with the opponent's profile fields.
        bool creator = RememberMatched(body);
        var opponent = body.Opponent;
        var match = ArenaMatch.Begin(body.DuelId, "", body.BestOf, creator, opponent?.Name);
        match.ApplyServerState(new ArenaDuelBody
        {
            // No `here` signal yet.
            Status = "active",
            RoundLevelIds = body.RoundLevelIds,
            OpponentName = opponent?.Name,
            OpponentCountry = opponent?.Country,
            OpponentAvatarUrl = opponent?.AvatarUrl,
        });
        return match;
    }

    // Stores the duel and any returned ticket balance, then returns whether the player
    // is the creator.
    internal static bool RememberMatched(ArenaMatchStatusBody body)
    {
        // Any Side other than "opponent", including null or empty, counts as the creator.
        bool creator = body.Side != "opponent";
        ArenaDuelStore.Remember(body.DuelId, "",
            creator ? ArenaDuelRole.Creator : ArenaDuelRole.Opponent);
        if (body.Tickets is { } balance)
            OnlineEconomy.SetTickets((int)Math.Clamp(balance, 0, int.MaxValue));
        return creator;
    }

    internal static void RememberIfMatched(NakamaResponse response)
    {
        // Failed replies, unparsable bodies and bodies that are not yet matched change nothing.
        if (!response.Ok) return;
        var body = ParseMatchStatus(response.Body);
        if (body is { IsMatched: true }) RememberMatched(body);
    }

    internal static ArenaMatchStatusBody? ParseMatchStatus(string json)
        => Parse(json, ArenaJsonContext.Default.ArenaMatchStatusBody);

    // On success, notes a won duel and the opponent's runs before handing the response on.
    public static bool GetDuel(string duelId, Action<NakamaResponse> onDone)
        => OnlineEconomy.Rpc("arena_get_duel",
            JsonSerializer.Serialize(new ArenaGetDuelRequest { DuelId = duelId },
                ArenaJsonContext.Default.ArenaGetDuelRequest),
            response =>
            {
                if (response.Ok)
                {
                    var body = ParseDuel(response.Body);
                    if (body != null)
                    {
                        // Both notes run before onDone, so callers reading the store or the
                        // opponent runs in their callback already see this reply.
                        NoteDuel(duelId, body);
                        ArenaOpponentRuns.Note(duelId, body);
                    }
                }
                onDone(response);
            });

    /// <summary>
    /// Replaced only by a successfully parsed RecordGet reply; a failure keeps the previous record.
    /// </summary>
    internal static ArenaRecordBody? LastRecord { get; private set; }

    public static bool RecordGet(Action<ArenaRecordBody?> onDone)
        => OnlineEconomy.Rpc("arena_record_get", "{}",
            response =>
            {
                // onDone receives null for a failed request or malformed JSON.
                var body = response.Ok ? Parse(response.Body, ArenaJsonContext.Default.ArenaRecordBody) : null;
                if (body != null)
                {
                    LastRecord = body;
                    if (body.Tickets is { } balance)
                        OnlineEconomy.SetTickets((int)Math.Clamp(balance, 0, int.MaxValue));
                }
                onDone(body);
            });

    internal static void ResetRecordForTest() => LastRecord = null;

    /// <summary>
    /// Uses the same RPC as GetDuel but passes the raw reply to onDone, so no win or opponent run
    /// is noted for it.
    /// </summary>
    public static bool SendReady(string duelId, int roundIndex, Action<NakamaResponse> onDone)
        => OnlineEconomy.Rpc("arena_get_duel", ReadyRequestJson(duelId, roundIndex), onDone);

    internal static string ReadyRequestJson(string duelId, int roundIndex)
        => JsonSerializer.Serialize(
            new ArenaGetDuelRequest { DuelId = duelId, ReadyRound = roundIndex },
            ArenaJsonContext.Default.ArenaGetDuelRequest);

    // Reports a completed duel that this player won to the invite nudge.
    private static void NoteDuel(string duelId, ArenaDuelBody body)
    {
        // A win is noted only when the duel is complete, this device knows its role, and the
        // winner parses as true for that side; a null parse counts as not won.
        if (ArenaDuelStatusParser.Parse(body.Status) != ArenaDuelStatus.Complete) return;
        var role = ArenaDuelStore.RoleOf(duelId);
        if (role == null
            || ArenaWinnerParser.ParseDuelWinner(body.Winner, role == ArenaDuelRole.Creator) is not true)
            return;
        // The win time is taken from the server's expiry stamp and is never later than now.
        var now = DateTime.UtcNow;
        // The win time is ExpiresAt minus 12 hours, capped at now. With ExpiresAt at 100,000
        // seconds after the epoch, that gives 56,800 seconds after the epoch. A zero or negative
        // stamp uses now.
        var won = body.ExpiresAt > 0
            ? DateTimeOffset.FromUnixTimeSeconds(body.ExpiresAt).UtcDateTime.AddHours(-12)
            : now;
        global::ArrowFlow.UI.InviteNudge.NoteWin(duelId, won < now ? won : now);
    }

    internal static bool EnterRound(ArrowFlow.Core.ArenaMatch match, int roundIndex)
    {
        // Offline there is no duel to play, so the match is cancelled and the player goes back.
        if (!OnlineEconomy.IsOnline)
        {
            // Returns before SetRoundInProgress, so the match's round state is left unchanged.
            ArrowFlow.Core.ArenaMatch.Cancel();
            UI.InfoToast.Show("Arena needs a connection", "");
            return false;
        }
        // Done before both the test hook and the real start, so both paths see the same round
        // state. roundIndex must be a valid index into match.RoundLevelIds.
        match.SetRoundInProgress(roundIndex);
        if (EnterRoundForTest is { } enter)
        {
            enter(match, roundIndex);
            return true;
        }
        UI.SceneTransition.Instance.HideFixedWordmark();
        // The duel id and round index travel with the run as duelRound; the scene transition is
        // requested only after the run has been set up.
        GameManager.Instance.StartCasual(match.RoundLevelIds[roundIndex], ArrowFlow.Core.RunMode.Softcore,
            duelRound: (match.DuelId, roundIndex));
        UI.SceneTransition.Instance.TransitionTo("res://src/Gameplay/LevelScene.tscn");
        return true;
    }

    /// Stores the ticket count an arena response carried.
    public static void ApplyTickets(ArenaCreateDuelBody body)
    {
        if (body.Tickets is { } balance)
            OnlineEconomy.SetTickets((int)Math.Clamp(balance, 0, int.MaxValue));
    }

    internal static ArenaCreateDuelBody? TakeCreated(NakamaResponse response)
    {
        // Null for a failed request or malformed JSON. On success, the player is remembered as
        // creator with the code, and the ticket balance is stored.
        var body = response.Ok ? ParseCreate(response.Body) : null;
        if (body != null)
        {
            ArenaDuelStore.Remember(body.DuelId, body.Code, ArenaDuelRole.Creator);
            ApplyTickets(body);
        }
        return body;
    }

    internal static ArenaMatch BeginCreated(ArenaCreateDuelBody body)
    {
        // Seeds the match as waiting_for_opponent, with the level ids and minimum arrows from the
        // create reply.
        var match = ArenaMatch.Begin(body.DuelId, body.Code, body.BestOf, isCreator: true);
        match.ApplyServerState(new ArenaDuelBody
        {
            Status = "waiting_for_opponent",
            RoundLevelIds = body.RoundLevelIds,
            MinArrows = body.MinArrows,
        });
        return match;
    }

    public static ArenaCreateDuelBody? ParseCreate(string json) => Parse(json, ArenaJsonContext.Default.ArenaCreateDuelBody);
    public static ArenaJoinDuelBody? ParseJoin(string json) => Parse(json, ArenaJsonContext.Default.ArenaJoinDuelBody);
    public static ArenaDuelBody? ParseDuel(string json) => Parse(json, ArenaJsonContext.Default.ArenaDuelBody);

    private static T? Parse<T>(string json, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo) where T : class
    {
        // Only JsonException is caught, so malformed JSON gives null, and so does a literal JSON
        // null.
        try { return JsonSerializer.Deserialize(json, typeInfo); }
        catch (JsonException) { return null; }
    }

    // The endpoint's own vocabulary for "buy a ticket" — matched on the body because
    // NakamaFailure has no code for it (it's a plain Conflict, indistinguishable from
    // "that duel is already full" otherwise).
    public static bool IsNoTicket(NakamaResponse response)
        => !response.Ok && response.Body.Contains("no arena ticket", StringComparison.OrdinalIgnoreCase);

    // Server codes win over the coarse HTTP classes: self_join/already_full/too_many are
    // all plain Conflicts.
    public static string JoinErrorMessage(NakamaResponse response)
    {
        // The body is checked against each marker in order, and the first match wins. A body
        // containing both "already_full" and "not_found" gives the full-duel message whatever the
        // Failure is.
        string body = response.Body;
        if (IsNoTicket(response)) return "No tickets left — buy one on the Arena screen";
        if (body.Contains("self_join", StringComparison.OrdinalIgnoreCase))
            return "You can't join your own duel";
        if (body.Contains("already_full", StringComparison.OrdinalIgnoreCase))
            return "That duel is already full";
        if (body.Contains("host_away", StringComparison.OrdinalIgnoreCase))
            return HostAwayMessage;
        if (body.Contains("not_found", StringComparison.OrdinalIgnoreCase))
            return "That code wasn't found";
        if (body.Contains("too many", StringComparison.OrdinalIgnoreCase))
            return "Too many wrong codes — wait a few minutes";
        if (body.Contains("invalid_code", StringComparison.OrdinalIgnoreCase))
            return "Codes are 4 digits";
        // Reached only when no known marker appears, so the message falls back to the coarse
        // failure class.
        return response.Failure switch
        {
            NakamaFailure.NotFound => "That code wasn't found",
            NakamaFailure.Conflict => "That duel is already full",
            NakamaFailure.InvalidArgument => "That code isn't valid",
            NakamaFailure.Network => "No connection — try again",
            _ => "Couldn't join that duel",
        };
    }
}
