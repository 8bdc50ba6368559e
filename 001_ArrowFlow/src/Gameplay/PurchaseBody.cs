using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The purchase rpc's request: one kind (and item) bought under an idempotency key. The fields a
/// purchase does not carry are left out of the JSON, so the server can tell an in-run buy (with a
/// run token) from a shop buy.
/// </summary>
internal sealed class PurchaseBody
{
    [JsonPropertyName("idempotency_key")] public string IdempotencyKey { get; set; } = "";
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("item_id")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ItemId { get; set; }
    [JsonPropertyName("run_token")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? RunToken { get; set; }
    [JsonPropertyName("tap_index")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? TapIndex { get; set; }
    /// <summary>
    /// How many of a countable kind (tickets) are bought at once.
    /// </summary>
    [JsonPropertyName("quantity")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? Quantity { get; set; }
}
