using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>
/// A bonus gem a grid_buy collected from the bought spot's row or column.
/// </summary>
internal sealed class GridGemBody
{
    /// <summary>coins, guidance_plus or ticket.</summary>
    [JsonPropertyName("gem")] public string Gem { get; set; } = "";
    [JsonPropertyName("amount")] public int Amount { get; set; }
}
