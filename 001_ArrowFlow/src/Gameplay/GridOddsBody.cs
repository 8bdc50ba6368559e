using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The odds a grid spot rolls with, in percent: what a spot holds, an item's rarity and its
/// sale.
/// </summary>
internal sealed class GridOddsBody
{
    [JsonPropertyName("item")] public int Item { get; set; }
    [JsonPropertyName("empty")] public int Empty { get; set; }
    [JsonPropertyName("gem")] public int Gem { get; set; }
    /// <summary>Keyed by rarity: common, rare, epic, legendary.</summary>
    [JsonPropertyName("rarity")] public Dictionary<string, int> Rarity { get; set; } = new();
    [JsonPropertyName("discount")] public GridDiscountOddsBody Discount { get; set; } = new();
}
