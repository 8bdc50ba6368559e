using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The grid_recycle rpc's request: roll all nine spots of the given grid version again.
/// </summary>
internal sealed class GridRecycleBody
{
    [JsonPropertyName("idempotency_key")] public string IdempotencyKey { get; set; } = "";
    [JsonPropertyName("version")] public int Version { get; set; }
}
