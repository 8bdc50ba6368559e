namespace ArrowFlow.Core;

/// <summary>
/// A flag avatar. One flag is free (<c>usa</c>); every other flag is bought
/// once with coins. Each flag's art is <c>flag-NN.png</c>, found at avatar id
/// <see cref="AvatarIdBase"/> + <see cref="Number"/>.
/// </summary>
public sealed record FlagAvatar(string Id, string Name, int Number, int PriceCoins = FlagAvatar.DefaultPriceCoins)
{
    /// <summary>The price every paid flag carries by default.</summary>
    public const int DefaultPriceCoins = 420;

    /// <summary>The kind tag for a bought flag.</summary>
    public const string Kind = "flag";

    /// <summary>First avatar id of the flag range; flag <see cref="Number"/> maps to <c>AvatarIdBase + Number</c>.</summary>
    public const int AvatarIdBase = 100;

    /// <summary>The one free flag.</summary>
    public const string FreeId = "usa";

    /// <summary>The fixed flag catalogue.</summary>
    private static readonly FlagAvatar[] All =
    [
        new("usa", "USA Waving Stripes", 24),
        new("liberty", "Liberty Arrow", 2),
        new("rwb-climb", "Red White Blue Climb", 3),
        new("star-spark", "Star Spark", 4),
        new("japan", "Japan", 8),
        new("brazil", "Brazil", 9),
        new("germany", "Germany", 10),
        new("italy", "Italy", 12),
        new("mexico", "Mexico", 13),
        new("australia", "Australia", 16),
        new("poland", "Poland", 22),
        new("china", "China", 23, 525),
        new("south-korea", "South Korea", 27),
        new("uk", "United Kingdom", 31),
        new("france", "France", 33),
        new("canada", "Canada", 35),
        new("spain", "Spain", 37),
        new("usa-stars-stripes", "USA Stars and Stripes", 38),
        new("india", "India", 39),
        new("netherlands", "Netherlands", 40),
        new("sweden", "Sweden", 41),
        new("argentina", "Argentina", 42),
        new("philippines", "Philippines", 43),
        new("turkey", "Turkey", 44),
    ];

    /// <summary>The whole flag catalogue, in its fixed display order.</summary>
    public static IReadOnlyList<FlagAvatar> Catalog => All;

    /// <summary>The avatar id of this flag's art (<c>flag-NN.png</c>).</summary>
    public int AvatarId => AvatarIdBase + Number;

    /// <summary>True for the single free flag (<c>usa</c>).</summary>
    public bool Free => Id == FreeId;

    /// <summary>The flag whose avatar art is at this id, or <c>null</c> for any other id.</summary>
    public static FlagAvatar ByAvatarId(int avatarId)
    {
        // A linear scan over the fixed catalogue; each Number appears once, so at most one entry
        // matches. For example, avatar id 124 resolves to usa (100 + 24).
        foreach (FlagAvatar entry in All)
        {
            // Ids from 100 to 144 that no flag uses, such as 101 or 105, fall through to null.
            if (entry.AvatarId == avatarId)
                return entry;
        }
        // Callers must handle null; no default flag is substituted.
        return null;
    }

    /// <summary>The flag with this id, or <c>null</c> if unknown.</summary>
    public static FlagAvatar Find(string id)
    {
        foreach (FlagAvatar entry in All)
        {
            // The comparison is ordinal and case-sensitive, so "USA" does not match "usa"; a null
            // id matches nothing and returns null.
            if (entry.Id == id)
                return entry;
        }
        return null;
    }

    /// <summary>Is this flag owned by a player with these entitlements? The free flag is always owned; owning every flag unlocks the rest; otherwise a paid flag counts only once bought.</summary>
    public static bool IsOwned(string id, bool ownsEveryFlag, bool bought)
    {
        // An unknown id yields false rather than throwing, so a stale or mistyped id is treated as
        // not owned even when ownsEveryFlag is true.
        FlagAvatar flag = Find(id);
        // The null check must come first, because the overload below reads flag.Free and would
        // throw on a null flag.
        return flag is not null && IsOwned(flag, ownsEveryFlag, bought);
    }

    /// <summary>The same rule over an already-resolved flag.</summary>
    public static bool IsOwned(FlagAvatar flag, bool ownsEveryFlag, bool bought) => flag.Free || ownsEveryFlag || bought;
}
