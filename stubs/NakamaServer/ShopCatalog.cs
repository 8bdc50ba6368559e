// Part of the plain stand-in for the game's server: what the shop sells and at what price, read from
// the game's own catalogues (the core's consumables, flags, frames, tracks and ticket packs, and the
// cosmetic catalogues and tap sounds under 001_ArrowFlow/src/Core that this project compiles as they
// are). A tap sound sells at its PriceCoins until its UnlockLevel is cleared, when it is owned for
// free; GameAutoloads.cs stands in for the device settings TapSound.Current reads.
using ArrowFlow.Core;

namespace NakamaServer;

/// <summary>
/// Prices and ownership kinds of the shop's items, from the game's catalogues.
/// </summary>
internal static class ShopCatalog
{
    /// <summary>How long a bought look can be sold back: the game's 15-minute window
    /// (Cosmetics.RefundWindowMinutes).</summary>
    public static readonly TimeSpan RefundWindow = TimeSpan.FromMinutes(15);

    /// <summary>Kinds that are owned once and listed in the wallet's owned items.</summary>
    public static bool IsLook(string kind) =>
        kind is "skin" or "surface" or "effect" or "form" or "palette" or "flag" or "frame" or "track" or TapSound.Kind;

    /// <summary>Looks that can be sold back inside the refund window when bought with coins.</summary>
    public static bool IsRefundable(string kind) => kind is "skin" or "surface" or "flag" or "frame";

    /// <summary>The coin price of a look sold in the shop; null when the item is not for sale there
    /// (unknown, free, exclusive, or only sold in the Arrow Grid). A progression gift sells for 0.</summary>
    public static int? LookPrice(string kind, string id) => kind switch
    {
        "skin" => ArrowSkin.Find(id) is { Exclusive: false, GridOnly: false, PriceCoins: > 0 } skin ? skin.PriceCoins : null,
        "surface" => BoardSurface.Find(id) is { PriceCoins: > 0 } surface ? surface.PriceCoins : null,
        "effect" => ArrowEffect.Find(id) is { GridOnly: false } effect && (effect.PriceCoins > 0 || effect.IsGift)
            ? effect.PriceCoins : null,
        "form" => ArrowForm.Find(id) is { PriceCoins: > 0 } form ? form.PriceCoins : null,
        "palette" => RoutePalette.Find(id) is { PriceCoins: > 0 } palette ? palette.PriceCoins : null,
        "flag" => FlagAvatar.Find(id) is { Free: false } flag ? flag.PriceCoins : null,
        "frame" => PaidFrame.Find(id)?.PriceCoins,
        "track" => Array.Find(MusicTrack.PaidCatalog, t => t.Id == id)?.PriceCoins,
        TapSound.Kind => TapSound.Find(id) is { PriceCoins: > 0 } sound ? sound.PriceCoins : null,
        _ => null,
    };

    /// <summary>The list price of a look as the Arrow Grid sells it (grid-only looks included).</summary>
    public static int? GridPrice(string kind, string id) => kind switch
    {
        "skin" => ArrowSkin.Find(id) is { Exclusive: false, PriceCoins: > 0 } skin ? skin.PriceCoins : null,
        "effect" => ArrowEffect.Find(id) is { PriceCoins: > 0 } effect ? effect.PriceCoins : null,
        _ => LookPrice(kind, id),
    };

    /// <summary>Whether a look is sold only in the Arrow Grid.</summary>
    public static bool IsGridOnly(string kind, string id) => kind switch
    {
        "skin" => ArrowSkin.Find(id)?.GridOnly == true,
        "effect" => ArrowEffect.Find(id)?.GridOnly == true,
        _ => false,
    };

    /// <summary>Every look the Arrow Grid can roll: kind, id and list price.</summary>
    public static IEnumerable<(string Kind, string Id, int Price)> GridLooks()
    {
        foreach (var skin in ArrowSkin.Catalog)
            if (GridPrice("skin", skin.Id) is { } price) yield return ("skin", skin.Id, price);
        foreach (var surface in BoardSurface.Catalog)
            if (GridPrice("surface", surface.Id) is { } price) yield return ("surface", surface.Id, price);
        foreach (var effect in ArrowEffect.Catalog)
            if (GridPrice("effect", effect.Id) is { } price) yield return ("effect", effect.Id, price);
        foreach (var form in ArrowForm.Catalog)
            if (GridPrice("form", form.Id) is { } price) yield return ("form", form.Id, price);
        foreach (var palette in RoutePalette.Catalog)
            if (GridPrice("palette", palette.Id) is { } price) yield return ("palette", palette.Id, price);
        foreach (var frame in PaidFrame.Catalog)
            yield return ("frame", frame.Id, frame.PriceCoins);
    }

    /// <summary>The consumable a purchase kind buys, by the core's ids; null for any other kind.</summary>
    public static Consumable? ConsumableOf(string kind) => kind == "heart" ? Consumable.DropletRefill : Consumable.Find(kind);
}
