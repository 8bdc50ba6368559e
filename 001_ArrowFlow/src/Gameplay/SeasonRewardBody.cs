using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>
/// One season reward: its kind (coins, tickets, shields, or a cosmetic such as skin, flag or
/// frame), the cosmetic's id, and the amount for the counted kinds.
/// </summary>
public sealed class SeasonRewardBody
{
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("amount")] public int Amount { get; set; }
}
