/*
 * Defines the JSON shapes exchanged with the arena duel RPCs and a timer that polls one duel's
 * state. Request classes serialize a duel id or code under distinct snake_case keys. Response
 * classes deserialize with nullable members for facts the server may leave out. ArenaDuelPoll adds
 * up frame time and, once the interval has passed and no poll is outstanding, asks
 * ArenaDuels.GetDuel for the duel. It parses a successful reply and hands it to the callback it
 * was built with.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace ArrowFlow.Gameplay;

internal sealed class ArenaJoinDuelRequest
{
    /// <summary>
    /// Defaults to an empty string rather than null, so a request built without setting Code still
    /// serializes a string value.
    /// </summary>
    [JsonPropertyName("code")] public string Code { get; set; } = "";
}

/// <summary>
/// ArenaDuels.RefreshCode sends this to arena_create_duel, the same RPC used for create, forfeit
/// and cancel, so the key set is what tells these requests apart.
/// </summary>
internal sealed class ArenaRefreshCodeRequest
{
    [JsonPropertyName("refresh_duel_id")] public string RefreshDuelId { get; set; } = "";
}

internal sealed class ArenaForfeitRoundRequest
{
    [JsonPropertyName("round_index")] public int RoundIndex { get; set; }
    /// <summary>
    /// Forfeit sends the round index together with the duel id under its own forfeit_duel_id key.
    /// </summary>
    [JsonPropertyName("forfeit_duel_id")] public string ForfeitDuelId { get; set; } = "";
}

internal sealed class ArenaCancelDuelRequest
{
    [JsonPropertyName("cancel_duel_id")] public string CancelDuelId { get; set; } = "";
}

internal sealed class ArenaGetDuelRequest
{
    [JsonPropertyName("duel_id")] public string DuelId { get; set; } = "";
    /// <summary>
    /// Left out of the JSON when null, so GetDuel's request carries only duel_id while SendReady's
    /// also carries ready_round.
    /// </summary>
    [JsonPropertyName("ready_round"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ReadyRound { get; set; }
}

/// <summary>
/// Carries every field of ArenaCreateDuelBody and adds the creator's username, which stays null
/// when the reply omits it.
/// </summary>
internal sealed class ArenaJoinDuelBody : ArenaCreateDuelBody
{
    [JsonPropertyName("creator_username")] public string? CreatorUsername { get; set; }
}

public sealed class ArenaRoundBody
{
    [JsonPropertyName("level_id")] public int LevelId { get; set; }
    [JsonPropertyName("you_submitted")] public bool YouSubmitted { get; set; }
    [JsonPropertyName("opponent_submitted")] public bool OpponentSubmitted { get; set; }
    /// <summary>
    /// Nullable elapsed times stay null when the server omits them.
    /// </summary>
    [JsonPropertyName("your_elapsed_ms")] public long? YourElapsedMs { get; set; }
    [JsonPropertyName("opponent_elapsed_ms")] public long? OpponentElapsedMs { get; set; }
    [JsonPropertyName("winner")] public string? Winner { get; set; }
    [JsonPropertyName("you_forfeit")] public bool YouForfeit { get; set; }
    [JsonPropertyName("opponent_forfeit")] public bool OpponentForfeit { get; set; }
    [JsonPropertyName("limit_ms")] public long? LimitMs { get; set; }
    [JsonPropertyName("used_ms")] public long? UsedMs { get; set; }
    /// <summary>
    /// Stays null unless the reply includes the opponent's run; ArenaDuels.GetDuel passes each
    /// parsed duel body to ArenaOpponentRuns.Note.
    /// </summary>
    [JsonPropertyName("opponent_run")] public ArenaOpponentRun? OpponentRun { get; set; }
}

public sealed class ArenaOpponentRun
{
    [JsonPropertyName("taps")] public int[]? Taps { get; set; }
    [JsonPropertyName("tap_ms")] public long[]? TapMs { get; set; }
    [JsonPropertyName("elapsed_ms")] public long ElapsedMs { get; set; }
}

public sealed class ArenaDuelBody
{
    [JsonPropertyName("duel_id")] public string DuelId { get; set; } = "";
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("best_of")] public int BestOf { get; set; }
    /// <summary>
    /// BeginCreated and BeginMatched copy this list into the match, and EnterRound then indexes the
    /// match's copy by round to choose the level.
    /// </summary>
    [JsonPropertyName("round_level_ids")] public List<int>? RoundLevelIds { get; set; }
    [JsonPropertyName("rounds")] public List<ArenaRoundBody>? Rounds { get; set; }
    [JsonPropertyName("creator_wins")] public int CreatorWins { get; set; }
    [JsonPropertyName("opponent_wins")] public int OpponentWins { get; set; }
    [JsonPropertyName("winner")] public string? Winner { get; set; }
    /// <summary>
    /// Read as Unix seconds by ArenaDuels.NoteDuel, which treats zero or a negative value as no
    /// stamp.
    /// </summary>
    [JsonPropertyName("expires_at")] public long ExpiresAt { get; set; }
    [JsonPropertyName("min_arrows")] public int MinArrows { get; set; }
    [JsonPropertyName("you_name")] public string? YouName { get; set; }
    [JsonPropertyName("opponent_name")] public string? OpponentName { get; set; }
    [JsonPropertyName("you_country")] public string? YouCountry { get; set; }
    [JsonPropertyName("opponent_country")] public string? OpponentCountry { get; set; }
    /// <summary>
    /// Nullable so an absent flag stays apart from false; BeginMatched leaves it null.
    /// </summary>
    [JsonPropertyName("opponent_here")] public bool? OpponentHere { get; set; }
    [JsonPropertyName("opponent_playing_round")] public int? OpponentPlayingRound { get; set; }
    [JsonPropertyName("opponent_ready_round")] public int? OpponentReadyRound { get; set; }
    [JsonPropertyName("opponent_avatar_url")] public string? OpponentAvatarUrl { get; set; }
    [JsonPropertyName("opponent_friend_id")] public string? OpponentFriendId { get; set; }
    [JsonPropertyName("opponent_rematch_code")] public string? OpponentRematchCode { get; set; }
    // The ticket balance after the request, when the server sent one.
    [JsonPropertyName("tickets")] public long? Tickets { get; set; }
}

public sealed class ArenaRecordBody
{
    /// <summary>
    /// Starts as an empty ArenaRecordStats, so it is not null when the reply has no record key.
    /// </summary>
    [JsonPropertyName("record")] public ArenaRecordStats Record { get; set; } = new();
    [JsonPropertyName("your_turn")] public int YourTurn { get; set; }
    [JsonPropertyName("open")] public int Open { get; set; }
    [JsonPropertyName("tickets")] public long? Tickets { get; set; }
    /// <summary>
    /// Negative counts are clamped to zero before adding: YourTurn 2 and Open -1 give a badge of 2.
    /// </summary>
    public int BadgeCount => Math.Max(0, YourTurn) + Math.Max(0, Open);
}

/// The polled facts and their cadence.
internal sealed class ArenaDuelPoll
{
    /// <summary>
    /// Seconds of accumulated Tick time between polls.
    /// </summary>
    internal const double IntervalSec = 3.0;

    private readonly Action<ArenaDuelBody> _onState;
    private readonly Action<NakamaResponse> _onResponse;
    /// <summary>
    /// Seconds accumulated since the last poll was sent or since Reset.
    /// </summary>
    private double _elapsed;
    /// <summary>
    /// True from the moment a poll is sent until its response arrives, which keeps polls from
    /// overlapping.
    /// </summary>
    private bool _inFlight;

    internal ArenaDuelPoll(Action<ArenaDuelBody> onState)
    {
        _onState = onState;
        // Built once and reused for every poll. It clears _inFlight on any response, failures
        // included, so polling carries on. Failed or unparsable replies are dropped without
        // calling _onState.
        _onResponse = response =>
        {
            _inFlight = false;
            if (!response.Ok) return;
            var body = ArenaDuels.ParseDuel(response.Body);
            if (body != null) _onState(body);
        };
    }

    /// <summary>
    /// Makes the next poll wait a full interval; it does not clear _inFlight.
    /// </summary>
    internal void Reset() => _elapsed = 0;

    /// <summary>
    /// At 0.016 seconds a frame, _elapsed reaches 3.0 after about 188 ticks. The excess above the
    /// interval is discarded when _elapsed is zeroed. While a poll is in flight, _elapsed keeps
    /// growing, so the first tick after the reply sends again at once.
    /// </summary>
    internal void Tick(double delta, string duelId)
    {
        _elapsed += delta;
        if (_elapsed < IntervalSec || _inFlight) return;
        _elapsed = 0;
        _inFlight = true;
        // A false return is treated as no request having started, so no callback will come; the
        // flag is cleared here so a later tick can retry.
        if (!ArenaDuels.GetDuel(duelId, _onResponse)) _inFlight = false;
    }
}
