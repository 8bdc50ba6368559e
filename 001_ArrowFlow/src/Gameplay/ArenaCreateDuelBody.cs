using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>
/// Reply of arena_create_duel (create, refresh, and arena_challenge): the duel, its join code
/// and the round levels the server fixed.
/// </summary>
internal class ArenaCreateDuelBody
{
    [JsonPropertyName("duel_id")] public string DuelId { get; set; } = "";
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("best_of")] public int BestOf { get; set; }
    /// <summary>The host's least-arrows floor; absent (0) means Auto.</summary>
    [JsonPropertyName("min_arrows")] public int MinArrows { get; set; }
    [JsonPropertyName("round_level_ids")] public List<int>? RoundLevelIds { get; set; }
    // The ticket balance after the request, when the server sent one.
    [JsonPropertyName("tickets")] public long? Tickets { get; set; }
}
