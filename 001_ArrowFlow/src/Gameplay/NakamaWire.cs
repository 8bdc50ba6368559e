/*
 * Declares the JSON shapes the game exchanges with the server for wallets, inventory, spends and
 * leaving a run, each property bound to its wire name through System.Text.Json attributes.
 * GetWalletBody is the full wallet reply, and its ToWallet narrows it to the WalletBody snapshot
 * that spend and leave-run replies also carry. Nullable members stay null when the field is absent
 * from the JSON, so a missing value is told apart from a sent zero.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>
/// A balance snapshot. The non-nullable counts read as 0 when absent, while the nullable ones stay
/// null.
/// </summary>
internal sealed class WalletBody
{
    [JsonPropertyName("coins")] public long Coins { get; set; }
    [JsonPropertyName("hearts")] public long Hearts { get; set; }
    [JsonPropertyName("shields")] public long Shields { get; set; }
    [JsonPropertyName("heart_cap")] public long HeartCap { get; set; }
    [JsonPropertyName("next_heart_in_ms")] public long NextHeartInMs { get; set; }
    [JsonPropertyName("tickets")] public long? Tickets { get; set; }
    // Powers. Null on a pre-powers server.
    [JsonPropertyName("name_changes")] public long? NameChanges { get; set; }
    [JsonPropertyName("guidance_plus")] public long? GuidancePlus { get; set; }
    [JsonPropertyName("par_freeze")] public long? ParFreeze { get; set; }
    [JsonPropertyName("mistake_eraser")] public long? MistakeEraser { get; set; }

}

/// <summary>
/// One row of the account's inventory: an owned item, when it was bought, and until when it can be
/// sold back (0 = never).
/// </summary>
internal sealed class OwnedItemBody
{
    /// <summary>
    /// Both strings default to empty, so a reply missing them still leaves non-null values.
    /// </summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("item_id")] public string ItemId { get; set; } = "";
    [JsonPropertyName("purchased_at")] public long PurchasedAt { get; set; }
    [JsonPropertyName("refundable_until")] public long RefundableUntil { get; set; }
}

/// <summary>
/// An in-progress hardcore run as reported in the wallet reply. RunToken is empty when the server
/// omits it.
/// </summary>
internal sealed class ActiveHardcoreBody
{
    [JsonPropertyName("level_id")] public int LevelId { get; set; }
    /// <summary>
    /// Null when the field is absent.
    /// </summary>
    [JsonPropertyName("daily_date")] public string? DailyDate { get; set; }
    [JsonPropertyName("hearts")] public int Hearts { get; set; }
    [JsonPropertyName("expires_at")] public long ExpiresAt { get; set; }
    [JsonPropertyName("run_token")] public string RunToken { get; set; } = "";
}

internal sealed class GetWalletBody
{
    [JsonPropertyName("coins")] public long Coins { get; set; }
    [JsonPropertyName("hearts")] public long Hearts { get; set; }
    [JsonPropertyName("shields")] public long Shields { get; set; }
    [JsonPropertyName("heart_cap")] public long HeartCap { get; set; }
    [JsonPropertyName("next_heart_in_ms")] public long NextHeartInMs { get; set; }
    [JsonPropertyName("tickets")] public long? Tickets { get; set; }
    /// <summary>
    /// Null when the field is absent, which differs from an empty list.
    /// </summary>
    [JsonPropertyName("owned")] public List<OwnedItemBody>? Owned { get; set; }
    [JsonPropertyName("active_hardcore")] public ActiveHardcoreBody? ActiveHardcore { get; set; }
    [JsonPropertyName("founder_remaining")] public int? FounderRemaining { get; set; }
    // The powers stock. Null on a server that predates it.
    [JsonPropertyName("name_changes")] public long? NameChanges { get; set; }
    [JsonPropertyName("guidance_plus")] public long? GuidancePlus { get; set; }
    [JsonPropertyName("par_freeze")] public long? ParFreeze { get; set; }
    [JsonPropertyName("mistake_eraser")] public long? MistakeEraser { get; set; }
    /// <summary>
    /// ToWallet does not carry these two over, so they are only readable on this type.
    /// </summary>
    [JsonPropertyName("name_free")] public bool? NameFree { get; set; }
    [JsonPropertyName("name_floor_ms")] public long? NameFloorMs { get; set; }

    /// <summary>
    /// Builds a new WalletBody from ten fields: the five counts, Tickets and the four powers. Nulls
    /// pass through as null. Owned, ActiveHardcore, FounderRemaining, NameFree and NameFloorMs are
    /// dropped.
    /// </summary>
    public WalletBody ToWallet() => new()
    {
        Coins = Coins,
        Hearts = Hearts,
        Shields = Shields,
        HeartCap = HeartCap,
        NextHeartInMs = NextHeartInMs,
        Tickets = Tickets,
        NameChanges = NameChanges,
        GuidancePlus = GuidancePlus,
        ParFreeze = ParFreeze,
        MistakeEraser = MistakeEraser
    };
}

/// <summary>
/// Every part is nullable, so a reply may carry any subset and callers must check each before use.
/// </summary>
internal sealed class SpendResponseBody
{
    [JsonPropertyName("wallet")] public WalletBody? Wallet { get; set; }
    [JsonPropertyName("owned")] public List<OwnedItemBody>? Owned { get; set; }
    [JsonPropertyName("grid")] public ShopGridBody? Grid { get; set; }
    [JsonPropertyName("bought")] public GridBoughtBody? Bought { get; set; }
    [JsonPropertyName("gems")] public List<GridGemBody>? Gems { get; set; }
    /// <summary>
    /// Hearts actually removed. Null when the server does not send it.
    /// </summary>
    [JsonPropertyName("charged")] public int? Charged { get; set; }
}

internal sealed class LeaveRunResponseBody
{
    [JsonPropertyName("wallet")] public WalletBody? Wallet { get; set; }
}

internal sealed class LeaveRunBody
{
    /// <summary>
    /// With WhenWritingDefault, false is left out of the request JSON, so only a true value is
    /// written.
    /// </summary>
    [JsonPropertyName("grace")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool Grace { get; set; }
    /// <summary>
    /// Always written, and sent as an empty string if never set.
    /// </summary>
    [JsonPropertyName("run_token")] public string RunToken { get; set; } = "";
}
