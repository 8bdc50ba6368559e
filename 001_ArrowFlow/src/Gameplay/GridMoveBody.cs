using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The grid_move rpc's request: swap two neighbouring spots of the given grid version.
/// </summary>
internal sealed class GridMoveBody
{
    [JsonPropertyName("idempotency_key")] public string IdempotencyKey { get; set; } = "";
    [JsonPropertyName("version")] public int Version { get; set; }
    [JsonPropertyName("from")] public int From { get; set; }
    [JsonPropertyName("to")] public int To { get; set; }
}
