using System;

namespace ArrowFlow.Billing;

/// <summary>The App Store Connect product IDs.</summary>
public static class IapProducts
{
    /// <summary>
    /// Store product ids must match the store listing exactly; renaming one leaves earlier
    /// purchases of it unrecognised here.
    /// </summary>
    public const string Coins500 = "com.melvalor.arrowflow.coins500";
    public const string Founder = "com.melvalor.arrowflow.founder";
    public const string FlagPack = "com.melvalor.arrowflow.flagpack";
    public const string FramePack = "com.melvalor.arrowflow.framepack";
    public const string Starter = "com.melvalor.arrowflow.starter";
    public const string Season1Premium = "com.melvalor.arrowflow.season1premium";

    // Coin tiers, all consumables.
    public const string Coins90 = "com.melvalor.arrowflow.coins90";
    /// <summary>
    /// Each coin tier also needs an entry in CoinPacks, or it is treated as non-consumable.
    /// </summary>
    public const string Coins1200 = "com.melvalor.arrowflow.coins1200";
    public const string Coins3000 = "com.melvalor.arrowflow.coins3000";
    public const string Coins6000 = "com.melvalor.arrowflow.coins6000";
    public const string Coins12000 = "com.melvalor.arrowflow.coins12000";

    /// <summary>
    /// These are catalog item ids, separate from the store product ids above.
    /// </summary>
    public const string FounderKind = "badge";
    public const string FounderItemId = "founder";
    public const string FlagPackItemId = "flagpack";
    public const string FramePackItemId = "framepack";
    public const string StarterItemId = "starter";

    public const string FrameTokenItemId = "frametoken";
    /// <summary>Every product this build knows — what gets fetched and what gets restored.</summary>
    public static readonly string[] All = { Coins500, Founder, FlagPack, FramePack, Starter, Season1Premium, Coins90, Coins1200, Coins3000, Coins6000, Coins12000 };

    /// <summary>Every coin tier: the product, what it grants, and the list price shown on the row. Ordered low to high.</summary>
    public static readonly CoinPack[] CoinPacks =
    {
        new(Coins90, 90, "$0.99"),
        new(Coins500, 500, "$4.99"),
        new(Coins1200, 1200, "$9.99"),
        new(Coins3000, 3000, "$24.99"),
        new(Coins6000, 6000, "$49.99"),
        new(Coins12000, 12000, "$99.99"),
    };

    /// <summary>A consumable coin pack: a store product that grants loose coins, not a catalog item.</summary>
    public sealed record CoinPack(string ProductId, int Coins, string ListPrice);

    /// <summary>The season-premium product for a season, or null where none ships.</summary>
    public static string SeasonPremium(int seasonId) => seasonId switch
    {
        1 => Season1Premium,
        _ => null,
    };

    /// <summary>The coins a coin-pack product grants, or null for anything that is not one.</summary>
    public static int? CoinsIn(string productId) => Array.Find(CoinPacks, p => p.ProductId == productId)?.Coins;

    /// <summary>Whether the product is a coin pack, and so consumed when its transaction is finished.</summary>
    public static bool IsConsumable(string productId) => CoinsIn(productId) != null;
}
