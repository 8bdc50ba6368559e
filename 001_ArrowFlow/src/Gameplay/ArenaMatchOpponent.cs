using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>The player a matchmaking search paired us with, as the found screen shows them.</summary>
internal sealed class ArenaMatchOpponent
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("avatar_url")] public string? AvatarUrl { get; set; }
    [JsonPropertyName("country")] public string? Country { get; set; }
    /// <summary>League tier name, as LiveLeague.ParseTier reads it.</summary>
    [JsonPropertyName("tier")] public string? Tier { get; set; }
}
