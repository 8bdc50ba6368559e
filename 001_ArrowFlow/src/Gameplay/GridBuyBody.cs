using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The grid_buy rpc's request: the spot bought on the grid version the player saw.
/// </summary>
internal sealed class GridBuyBody
{
    [JsonPropertyName("idempotency_key")] public string IdempotencyKey { get; set; } = "";
    [JsonPropertyName("version")] public int Version { get; set; }
    [JsonPropertyName("spot")] public int Spot { get; set; }
}
