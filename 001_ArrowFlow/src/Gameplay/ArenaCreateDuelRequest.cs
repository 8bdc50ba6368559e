using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>
/// Body for arena_create_duel and arena_match_join. Defaults stay off the wire: a duel that is
/// no invite and an Auto floor (0) send neither field.
/// </summary>
internal sealed class ArenaCreateDuelRequest
{
    [JsonPropertyName("best_of")] public int BestOf { get; set; }
    [JsonPropertyName("invite"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Invite { get; set; }
    [JsonPropertyName("min_arrows"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int MinArrows { get; set; }
}
