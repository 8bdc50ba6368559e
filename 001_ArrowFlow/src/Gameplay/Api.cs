/*
 * Holds the JSON shapes for season-claim responses and per-lane season state, plus a
 * System.Text.Json source-generated context listing these and the wallet, spend, purchase, run,
 * pass and grid bodies, so they can be serialized or read from metadata built at compile time,
 * written without indentation.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ArrowFlow.Economy.Api.Wallet;

namespace ArrowFlow.Gameplay;

/// <summary>
/// JSON body for a season-claim response. Carries the granted rewards,
/// the post-claim wallet, the owned items and the season state.
/// </summary>
public class SeasonClaimResponseBody
{
    /// <summary>
    /// Granted has no initializer, so it stays null when the "granted" key is absent.
    /// </summary>
    [JsonPropertyName("granted")]
    public List<SeasonRewardBody> Granted { get; set; }
    [JsonPropertyName("wallet")]
    public WalletBody Wallet { get; set; }

    /// <summary>
    /// A response without an "owned" key leaves this as an empty list rather than null.
    /// </summary>
    [JsonPropertyName("owned")]
    public List<OwnedItemBody> Owned { get; set; } = new();
    [JsonPropertyName("season")]
    public SeasonBody Season { get; set; }
}

/// <summary>
/// Per-lane reward + claim state.
/// </summary>
public class SeasonLaneBody
{
    [JsonPropertyName("reward")]
    public SeasonRewardBody Reward { get; set; }
    /// <summary>
    /// State is a plain string; no enum limits which claim states are accepted.
    /// </summary>
    [JsonPropertyName("state")]
    public string State { get; set; }
}

[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(SeasonBody))]
[JsonSerializable(typeof(SeasonClaimResponseBody))]
[JsonSerializable(typeof(SeasonClaimBody))]
[JsonSerializable(typeof(SeasonChestClaimBody))]
[JsonSerializable(typeof(GetWalletBody))]
[JsonSerializable(typeof(SpendResponseBody))]
[JsonSerializable(typeof(LeaveRunResponseBody))]
[JsonSerializable(typeof(PurchaseBody))]
[JsonSerializable(typeof(SellBackBody))]
[JsonSerializable(typeof(LeaveRunBody))]
[JsonSerializable(typeof(WalletBody))]
[JsonSerializable(typeof(RedeemPassBody))]
[JsonSerializable(typeof(GridGetBody))]
[JsonSerializable(typeof(GridBuyBody))]
[JsonSerializable(typeof(GridMoveBody))]
[JsonSerializable(typeof(GridRecycleBody))]
internal partial class EconomyJsonContext : JsonSerializerContext
{
}
