using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>The body of a device sign-in or a session refresh.</summary>
internal sealed class SessionResponse
{
    [JsonPropertyName("token")] public string? Token { get; set; }
    [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
}
