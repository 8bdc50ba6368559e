using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>The body of GET /v2/user: the users that were found, in no set order.</summary>
internal sealed class UsersResponse
{
    [JsonPropertyName("users")] public List<NakamaUser>? Users { get; set; }
}
