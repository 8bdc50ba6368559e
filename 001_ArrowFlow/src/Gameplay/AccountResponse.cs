using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>The body of GET /v2/account: the player's own user record.</summary>
internal sealed class AccountResponse
{
    [JsonPropertyName("user")] public NakamaUser? User { get; set; }
}
