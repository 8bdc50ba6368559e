using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The grid_get rpc's answer: the account's Arrow Grid and the odds it rolls with.
/// </summary>
internal sealed class GridGetBody
{
    [JsonPropertyName("grid")] public ShopGridBody? Grid { get; set; }
    [JsonPropertyName("odds")] public GridOddsBody? Odds { get; set; }
}
