using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>
/// A rolled item's sale odds: the chance it is on sale, and the percents off it can take.
/// </summary>
internal sealed class GridDiscountOddsBody
{
    [JsonPropertyName("chance")] public int Chance { get; set; }
    [JsonPropertyName("percent")] public List<int> Percent { get; set; } = new();
}
