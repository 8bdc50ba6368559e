using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>
/// What a grid_buy bought, and for how many coins.
/// </summary>
internal sealed class GridBoughtBody
{
    [JsonPropertyName("item_kind")] public string ItemKind { get; set; } = "";
    [JsonPropertyName("item_id")] public string ItemId { get; set; } = "";
    [JsonPropertyName("price")] public int Price { get; set; }
}
