using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The sell_back rpc's request: the item the client proposes to sell; the server decides the
/// refund.
/// </summary>
internal sealed class SellBackBody
{
    [JsonPropertyName("idempotency_key")] public string IdempotencyKey { get; set; } = "";
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("item_id")] public string ItemId { get; set; } = "";
}
