using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>
/// Reply of arena_match_join, arena_match_status and arena_match_cancel: "searching" while
/// queued, "matched" with the duel once paired, "none" when the search ended (Reason says why).
/// </summary>
internal sealed class ArenaMatchStatusBody
{
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("best_of")] public int BestOf { get; set; }
    [JsonPropertyName("searching_s")] public int SearchingSeconds { get; set; }
    [JsonPropertyName("reason")] public string Reason { get; set; } = "";
    [JsonPropertyName("duel_id")] public string DuelId { get; set; } = "";
    /// <summary>"creator" or "opponent": this player's side of the matched duel.</summary>
    [JsonPropertyName("side")] public string Side { get; set; } = "";
    [JsonPropertyName("round_level_ids")] public List<int> RoundLevelIds { get; set; } = new();
    [JsonPropertyName("expires_at")] public long ExpiresAt { get; set; }
    // The ticket balance after the request, when the server sent one.
    [JsonPropertyName("tickets")] public long? Tickets { get; set; }
    [JsonPropertyName("opponent")] public ArenaMatchOpponent? Opponent { get; set; }
    public bool IsMatched => Status == "matched";
}
