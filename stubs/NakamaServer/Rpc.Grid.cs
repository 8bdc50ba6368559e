// Part of the plain stand-in for the game's server: the Arrow Grid. grid_get reads the grid (made on
// first read, caught up with the days gone by). grid_buy buys a spot's look at its price on the grid
// version the player saw: the gems in its row and column pay out, those spots roll again and the
// bought spot is left empty. grid_move swaps two neighbouring spots for the move price; grid_recycle
// rolls all nine, free twice a game day and then for the recycle price. A request on an older
// version is refused ("grid changed") and charged nothing.
using System.Text.Json.Nodes;
using ArrowFlow.Core;

namespace NakamaServer;

internal sealed partial class Server
{
    [Setup]
    private void GridRpcs()
    {
        Rpcs.Add("grid_get", GridGet);
        Rpcs.Add("grid_buy", GridBuy);
        Rpcs.Add("grid_move", GridMove);
        Rpcs.Add("grid_recycle", GridRecycle);
    }

    /// <summary>The account's grid, made on first use and caught up with today.</summary>
    private static ShopGridState GridOf(Account account)
    {
        account.Grid ??= ShopGridState.Create(account, Now);
        account.Grid.Settle(account, Now);
        return account.Grid;
    }

    private JsonNode GridGet(Account account, JsonObject body) => new JsonObject
    {
        ["grid"] = GridOf(account).ToJson(Now),
        ["odds"] = ShopGridState.OddsJson(),
        ["wallet"] = WalletJson(account),
    };

    /// <summary>The grid a change is asked on: refused when the player saw another version.</summary>
    private static ShopGridState GridAt(Account account, JsonObject body)
    {
        var grid = GridOf(account);
        if (Number(body, "version") != grid.Version)
            throw RpcError.Refuse("grid changed, refresh");
        return grid;
    }

    private static int SpotOf(JsonObject body, string key) =>
        Number(body, key) is { } spot && spot is >= 0 and < ShopGrid.Spots
            ? (int)spot
            : throw RpcError.Refuse($"{key} must be a spot 0-{ShopGrid.Spots - 1}");

    private JsonNode GridBuy(Account account, JsonObject body) => Once(account, body, () =>
    {
        var grid = GridAt(account, body);
        int spot = SpotOf(body, "spot");
        var bought = grid.Spots[spot];
        if (bought.IsGem)
            throw RpcError.Refuse("spot holds a gem, buy an item in its row or column");
        if (!bought.IsItem)
            throw RpcError.Refuse("spot is empty");
        if (account.OwnsLook(bought.ItemKind, bought.ItemId))
            throw RpcError.Refuse("already owned");
        Charge(account, bought.Price);
        OwnBought(account, bought.ItemKind, bought.ItemId, bought.Price);

        var gems = new JsonArray();
        grid.Spots[spot] = GridSpot.Empty;
        for (int i = 0; i < ShopGrid.Spots; i++)
        {
            if (!ShopGrid.InCross(spot, i))
                continue;
            if (grid.Spots[i].IsGem)
            {
                PayGem(account, grid.Spots[i]);
                gems.Add(new JsonObject { ["gem"] = grid.Spots[i].Gem, ["amount"] = grid.Spots[i].Amount });
            }
            grid.Spots[i] = GridSpot.Empty;
        }
        for (int i = 0; i < ShopGrid.Spots; i++)
            if (ShopGrid.InCross(spot, i))
                grid.Spots[i] = grid.Roll(account);
        grid.Changed();
        return new JsonObject
        {
            ["grid"] = grid.ToJson(Now),
            ["wallet"] = WalletJson(account),
            ["owned"] = OwnedJson(account),
            ["bought"] = new JsonObject
            {
                ["item_kind"] = bought.ItemKind,
                ["item_id"] = bought.ItemId,
                ["price"] = bought.Price,
            },
            ["gems"] = gems,
        };
    });

    /// <summary>A collected gem pays into the wallet; a Guidance+ gem pays its price in coins
    /// instead when the player already holds the most they can.</summary>
    private static void PayGem(Account account, GridSpot gem)
    {
        switch (gem.Gem)
        {
            case "coins":
                account.Coins += gem.Amount;
                break;
            case "guidance_plus" when account.GuidancePlus + gem.Amount > Consumable.GuidancePlusCap:
                account.Coins += (long)gem.Amount * Consumable.GuidancePlus.PriceCoins;
                break;
            case "guidance_plus":
                account.GuidancePlus += gem.Amount;
                break;
            case "ticket":
                SettleTickets(account);
                account.Tickets = (account.Tickets ?? 0) + gem.Amount;
                break;
        }
    }

    private JsonNode GridMove(Account account, JsonObject body) => Once(account, body, () =>
    {
        int from = SpotOf(body, "from"), to = SpotOf(body, "to");
        if (!ShopGrid.AreNeighbors(from, to))
            throw RpcError.Refuse("grid_move: from and to must be neighbours");
        var grid = GridAt(account, body);
        Charge(account, ShopGrid.MovePrice);
        (grid.Spots[from], grid.Spots[to]) = (grid.Spots[to], grid.Spots[from]);
        grid.Changed();
        return new JsonObject { ["grid"] = grid.ToJson(Now), ["wallet"] = WalletJson(account) };
    });

    private JsonNode GridRecycle(Account account, JsonObject body) => Once(account, body, () =>
    {
        var grid = GridAt(account, body);
        int price = grid.RecyclePrice;
        Charge(account, price);
        if (grid.FreeRecyclesLeft > 0)
            grid.FreeRecyclesLeft--;
        for (int i = 0; i < ShopGrid.Spots; i++)
            grid.Spots[i] = GridSpot.Empty;
        for (int i = 0; i < ShopGrid.Spots; i++)
            grid.Spots[i] = grid.Roll(account);
        grid.Changed();
        return new JsonObject
        {
            ["grid"] = grid.ToJson(Now),
            ["wallet"] = WalletJson(account),
            ["charged"] = price,
        };
    });
}
