using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>
/// A Nakama user as the account and get-users responses carry it; only the fields the game
/// reads. <see cref="Metadata"/> is the account's metadata object sent as a JSON string.
/// </summary>
internal sealed class NakamaUser
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("username")] public string? Username { get; set; }
    [JsonPropertyName("avatar_url")] public string? AvatarUrl { get; set; }
    [JsonPropertyName("metadata")] public string? Metadata { get; set; }
}
