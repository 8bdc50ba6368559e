// Part of the plain stand-in for the game's server: one player's Arrow Grid and the plain rules it
// rolls by. A spot is empty, a bonus gem or a look the player does not own yet (never two of the
// same); the odds are the ones grid_get reports. A look's rarity follows its list price (grid-only
// looks are legendary). Each game day the bottom row leaves, the rows slide down and a new top row
// rolls, and the free recycles come back.
using System.Text.Json.Nodes;
using ArrowFlow.Core;

namespace NakamaServer;

internal sealed class ShopGridState
{
    // Percent odds of what a rolled spot holds, of a look's rarity and of a sale.
    private const int EmptyOdds = 25, GemOdds = 8, ItemOdds = 67;
    private static readonly (string Rarity, int Odds)[] RarityOdds =
        { ("common", 60), ("rare", 28), ("epic", 10), ("legendary", 2) };
    private const int SaleChance = 35;
    private static readonly int[] SalePercents = { 10, 20, 30 };
    /// <summary>The gems and what each pays.</summary>
    private static readonly (string Gem, int Amount)[] Gems = { ("coins", 25), ("guidance_plus", 1), ("ticket", 1) };

    private ShopGridState(DateTime day) => Day = day;

    public int Version { get; private set; } = 1;
    /// <summary>The game day the grid was last settled on.</summary>
    public DateTime Day { get; private set; }
    public GridSpot[] Spots { get; } = new GridSpot[ShopGrid.Spots];
    public int FreeRecyclesLeft { get; set; } = ShopGrid.FreeRecyclesPerDay;

    /// <summary>A new grid, all nine spots rolled.</summary>
    public static ShopGridState Create(Account account, DateTime nowUtc)
    {
        var grid = new ShopGridState(GameDay.Today(nowUtc));
        for (int i = 0; i < grid.Spots.Length; i++)
            grid.Spots[i] = GridSpot.Empty;
        for (int i = 0; i < grid.Spots.Length; i++)
            grid.Spots[i] = grid.Roll(account);
        return grid;
    }

    /// <summary>Every change raises the version, so a request made on an older grid is refused.</summary>
    public void Changed() => Version++;

    /// <summary>Catches the grid up with the game days gone by: one slide a day (three at most fill
    /// the grid anew), the free recycles back.</summary>
    public void Settle(Account account, DateTime nowUtc)
    {
        var today = GameDay.Today(nowUtc);
        if (today <= Day)
            return;
        int days = Math.Min(ShopGrid.Size, (int)(today - Day).TotalDays);
        for (int d = 0; d < days; d++)
        {
            for (int i = Spots.Length - 1; i >= ShopGrid.Size; i--)
                Spots[i] = Spots[i - ShopGrid.Size];
            for (int i = 0; i < ShopGrid.Size; i++)
                Spots[i] = GridSpot.Empty;
            for (int i = 0; i < ShopGrid.Size; i++)
                Spots[i] = Roll(account);
        }
        Day = today;
        FreeRecyclesLeft = ShopGrid.FreeRecyclesPerDay;
        Changed();
    }

    /// <summary>What the next recycle costs.</summary>
    public int RecyclePrice => FreeRecyclesLeft > 0 ? 0 : ShopGrid.RecyclePrice;

    /// <summary>A freshly rolled spot: empty, a gem, or a look the account does not own and the
    /// grid does not already hold.</summary>
    public GridSpot Roll(Account account)
    {
        int pick = Random.Shared.Next(EmptyOdds + GemOdds + ItemOdds);
        if (pick < EmptyOdds)
            return GridSpot.Empty;
        if (pick < EmptyOdds + GemOdds)
        {
            var (gem, amount) = Gems[Random.Shared.Next(Gems.Length)];
            return new GridSpot("gem", Gem: gem, Amount: amount);
        }
        var looks = ShopCatalog.GridLooks()
            .Where(l => !account.OwnsLook(l.Kind, l.Id)
                        && !Array.Exists(Spots, s => s is { IsItem: true } && s.ItemKind == l.Kind && s.ItemId == l.Id))
            .ToList();
        string rarity = PickRarity();
        var ofRarity = looks.Where(l => RarityOf(l.Kind, l.Id, l.Price) == rarity).ToList();
        // Nothing left of that rarity: any look left will do; none at all leaves the spot empty.
        var pool = ofRarity.Count > 0 ? ofRarity : looks;
        if (pool.Count == 0)
            return GridSpot.Empty;
        var (kind, id, listPrice) = pool[Random.Shared.Next(pool.Count)];
        int discount = Random.Shared.Next(100) < SaleChance ? SalePercents[Random.Shared.Next(SalePercents.Length)] : 0;
        // A sale price is rounded to the nearest five coins.
        int price = discount == 0 ? listPrice : (int)Math.Round(listPrice * (100 - discount) / 100.0 / 5) * 5;
        return new GridSpot("item", kind, id, RarityOf(kind, id, listPrice), listPrice, discount, price,
            ShopCatalog.IsGridOnly(kind, id));
    }

    private static string PickRarity()
    {
        int pick = Random.Shared.Next(RarityOdds.Sum(r => r.Odds));
        foreach (var (rarity, odds) in RarityOdds)
        {
            if (pick < odds)
                return rarity;
            pick -= odds;
        }
        return RarityOdds[0].Rarity;
    }

    /// <summary>Grid-only looks and those of 1000 coins or more are legendary, 500 epic, 400 rare,
    /// the rest common.</summary>
    private static string RarityOf(string kind, string id, int listPrice) =>
        ShopCatalog.IsGridOnly(kind, id) || listPrice >= 1000 ? "legendary"
        : listPrice >= 500 ? "epic"
        : listPrice >= 400 ? "rare"
        : "common";

    /// <summary>The grid as the game's ShopGridBody reads it.</summary>
    public JsonObject ToJson(DateTime nowUtc) => new()
    {
        ["version"] = Version,
        ["day"] = GameDay.Key(Day),
        ["spots"] = new JsonArray(Spots.Select(s => (JsonNode)s.ToJson()).ToArray()),
        ["next_slide_at"] = new DateTimeOffset(GameDay.NextStartUtc(nowUtc)).ToUnixTimeMilliseconds(),
        ["free_recycles_left"] = FreeRecyclesLeft,
        ["recycle_price"] = RecyclePrice,
        ["move_price"] = ShopGrid.MovePrice,
    };

    /// <summary>The odds as the game's GridOddsBody reads them.</summary>
    public static JsonObject OddsJson() => new()
    {
        ["empty"] = EmptyOdds,
        ["gem"] = GemOdds,
        ["item"] = ItemOdds,
        ["rarity"] = new JsonObject(RarityOdds.Select(r => KeyValuePair.Create(r.Rarity, (JsonNode?)r.Odds))),
        ["discount"] = new JsonObject
        {
            ["chance"] = SaleChance,
            ["percent"] = new JsonArray(SalePercents.Select(p => (JsonNode)p).ToArray()),
        },
        ["gems"] = new JsonArray(Gems.Select(g => (JsonNode)g.Gem).ToArray()),
    };
}
