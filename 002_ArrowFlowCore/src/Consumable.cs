using System;

namespace ArrowFlow.Core;

/// <summary>
/// The consumable catalog, bought for coins. Droplet Refill and Shield are
/// run consumables; the others carry per-item caps.
/// </summary>
public sealed record Consumable(string Id, string Name, int PriceCoins, string Icon)
{
    /// <summary>Droplets refill hearts to full.</summary>
    public static readonly Consumable DropletRefill = new("droplet-refill", "Droplet Refill", 25, "heart");

    /// <summary>Shield answers one mistake.</summary>
    public static readonly Consumable Shield = new("shield", "Shield", 50, "shield");
    /// <summary>
    /// Each id constant must equal its record's Id, since CapOf matches on the strings.
    /// </summary>
    public const string RefillId = "droplet-refill";
    public const string ShieldId = "shield";

    /// <summary>How many shields a player may hold.</summary>
    public const int ShieldCap = 1;

    /// <summary>
    /// Name Change: 300 coins, single-use.
    /// </summary>
    public static readonly Consumable NameChange = new("name_change", "Name Change", 300, "user");
    public const string NameChangeId = "name_change";
    public const int NameChangeCap = 1;

    /// <summary>Guidance+: extra guidance for one board.</summary>
    public static readonly Consumable GuidancePlus = new("guidance_plus", "Guidance+", 20, "guidance-bulb");
    public const string GuidancePlusId = "guidance_plus";

    /// <summary>How many guidance+ charges the player may keep.</summary>
    public const int GuidancePlusCap = 3;

    /// <summary>Par Freeze: pins one board's par.</summary>
    public static readonly Consumable ParFreeze = new("par_freeze", "Par Freeze", 30, "star");
    public const string ParFreezeId = "par_freeze";
    public const int ParFreezeCap = 1;

    /// <summary>Mistake Eraser: the board's first wrong move becomes a free rewind.</summary>
    public static readonly Consumable MistakeEraser = new("mistake_eraser", "Mistake Eraser", 30, "sparkles");
    public const string MistakeEraserId = "mistake_eraser";
    public const int MistakeEraserCap = 1;

    /// <summary>The catalog, in card order.</summary>
    public static readonly Consumable[] Catalog = { DropletRefill, Shield, NameChange, GuidancePlus, ParFreeze, MistakeEraser };

    /// <summary>True for the run consumables.</summary>
    public static bool SoldInRun(Consumable consumable) =>
        consumable == DropletRefill || consumable == Shield;

    /// <summary>The cap for a consumable, or 0 when it has none.</summary>
    public static int CapOf(Consumable consumable) => consumable.Id switch
    {
        ShieldId => ShieldCap,
        NameChangeId => NameChangeCap,
        GuidancePlusId => GuidancePlusCap,
        ParFreezeId => ParFreezeCap,
        MistakeEraserId => MistakeEraserCap,
        _ => 0,
    };

    /// <summary>Looks a catalog entry up by id.</summary>
    public static Consumable? Find(string id) =>
        Array.Find(Catalog, c => c.Id == id);
}
