using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>
/// One spot of the Arrow Grid: an item for sale, a bonus gem, or empty.
/// </summary>
internal sealed class GridSpotBody
{
    /// <summary>item, gem or empty.</summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    // An item's fields.
    [JsonPropertyName("item_kind")] public string ItemKind { get; set; } = "";
    [JsonPropertyName("item_id")] public string ItemId { get; set; } = "";
    [JsonPropertyName("rarity")] public string Rarity { get; set; } = "";
    /// <summary>The price asked: the list price less the discount.</summary>
    [JsonPropertyName("price")] public int Price { get; set; }
    [JsonPropertyName("list_price")] public int ListPrice { get; set; }
    /// <summary>Percent off; 0 when not on sale.</summary>
    [JsonPropertyName("discount")] public int Discount { get; set; }
    [JsonPropertyName("grid_only")] public bool GridOnly { get; set; }
    // A gem's fields.
    [JsonPropertyName("gem")] public string GemKind { get; set; } = "";
    [JsonPropertyName("amount")] public int Amount { get; set; }

    [JsonIgnore] public bool IsItem => Kind == "item";
    [JsonIgnore] public bool IsGem => Kind == "gem";
}
