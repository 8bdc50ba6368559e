// Part of the plain stand-in for the game's server: the shop's per-player state (receipts of spends,
// the Arrow Grid, the redeem pass) and the owned-items helpers the shop RPCs share.
using System.Text.Json.Nodes;
using ArrowFlow.Core;

namespace NakamaServer;

internal sealed partial class Account
{
    /// <summary>Replies already given to spends, by idempotency key, so a resend gets the same
    /// answer and is charged once.</summary>
    public Dictionary<string, JsonObject> SpendReceipts { get; } = new();

    /// <summary>The account's Arrow Grid; null until it is first read.</summary>
    public ShopGridState? Grid { get; set; }

    /// <summary>What each look that can still be sold back was paid, by kind and id.</summary>
    public Dictionary<(string Kind, string Id), long> PaidPrices { get; } = new();

    /// <summary>The last redeem pass made for this account.</summary>
    public string? RedeemPass { get; set; }

    /// <summary>The owned row of an item; null when not owned.</summary>
    public JsonObject? OwnedRow(string kind, string itemId) =>
        Owned.Find(row => Server.Text(row, "kind") == kind && Server.Text(row, "item_id") == itemId);

    public bool Owns(string kind, string itemId) => OwnedRow(kind, itemId) is not null;

    /// <summary>Adds (or stamps again) an owned item; refundableUntil is unix ms, 0 for none.</summary>
    public void Own(string kind, string itemId, DateTime nowUtc, long refundableUntil)
    {
        if (OwnedRow(kind, itemId) is { } row)
            Owned.Remove(row);
        Owned.Add(new JsonObject
        {
            ["kind"] = kind,
            ["item_id"] = itemId,
            ["purchased_at"] = new DateTimeOffset(nowUtc).ToUnixTimeMilliseconds(),
            ["refundable_until"] = refundableUntil,
        });
    }

    /// <summary>Every flag is owned with the flag pack or the founder badge; every frame with the
    /// frame pack or the founder badge; a tap sound once its level is cleared (TapSound.IsOwned).</summary>
    public bool OwnsLook(string kind, string itemId) =>
        Owns(kind, itemId)
        || (kind == "flag" && (Owns("badge", "flagpack") || Owns("badge", "founder")))
        || (kind == "frame" && (Owns("badge", "framepack") || Owns("badge", "founder")))
        || (kind == TapSound.Kind && TapSound.Find(itemId)?.IsOwned(HighestCleared, false) == true);
}
