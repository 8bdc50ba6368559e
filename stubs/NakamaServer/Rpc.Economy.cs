// Part of the plain stand-in for the game's server: the shop's spends. purchase buys a consumable
// (up to its cap), a look, a tap sound, a music pack, arena tickets, or a heart or shield during a run;
// sell_back returns a look bought with coins (here or in the Arrow Grid) inside its refund window for
// what was paid; each is charged once per idempotency key. redeem_pass_create hands out a pass.
// iap_validate_apple refuses every receipt: this server holds no App Store keys, so no store
// purchase can be verified here and none grants.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ArrowFlow.Core;

namespace NakamaServer;

internal sealed partial class Server
{
    [Setup]
    private void EconomyRpcs()
    {
        Rpcs.Add("purchase", Purchase);
        Rpcs.Add("sell_back", SellBack);
        Rpcs.Add("redeem_pass_create", RedeemPassCreate);
        Rpcs.Add("iap_validate_apple", IapValidateApple);
    }

    /// <summary>The owned items as the wallet lists them.</summary>
    internal static JsonArray OwnedJson(Account account) =>
        new(account.Owned.Select(item => item.DeepClone()).ToArray());

    /// <summary>A spend's answer: the wallet and the owned items.</summary>
    private JsonObject SpendReply(Account account) =>
        new() { ["wallet"] = WalletJson(account), ["owned"] = OwnedJson(account) };

    /// <summary>Runs a spend once per idempotency key: a resend gets the first answer; a refusal
    /// is not kept, so a resend is judged again.</summary>
    private static JsonNode Once(Account account, JsonObject body, Func<JsonObject> spend)
    {
        var key = Text(body, "idempotency_key") is { Length: > 0 } given ? given : throw RpcError.Refuse("idempotency_key required");
        if (account.SpendReceipts.TryGetValue(key, out var receipt))
            return receipt.DeepClone();
        var reply = spend();
        account.SpendReceipts[key] = (JsonObject)reply.DeepClone();
        return reply;
    }

    private static void Charge(Account account, long price)
    {
        if (account.Coins < price)
            throw RpcError.Refuse("not enough coins");
        account.Coins -= price;
    }

    private JsonNode Purchase(Account account, JsonObject body) => Once(account, body, () =>
    {
        var kind = Text(body, "kind") ?? throw RpcError.Refuse("kind required");
        var itemId = Text(body, "item_id") ?? "";
        account.SettleHearts(Now);
        if (ShopCatalog.ConsumableOf(kind) is { } consumable)
            BuyConsumable(account, body, kind, consumable);
        else if (kind == MusicPackKind)
            BuyMusicPack(account, itemId);
        else if (kind == ArenaTickets.PackKind)
        {
            var pack = Array.Find(ArenaTickets.Packs, p => p.Tickets.ToString() == itemId);
            if (pack.Tickets == 0)
                throw RpcError.Refuse("not for sale");
            Charge(account, pack.Coins);
            SettleTickets(account);
            account.Tickets = (account.Tickets ?? 0) + pack.Tickets;
        }
        else if (kind == "ticket")
        {
            var quantity = Number(body, "quantity") ?? 1;
            if (quantity is < 1 or > ArenaTickets.MaxPerPurchase)
                throw RpcError.Refuse($"quantity must be 1-{ArenaTickets.MaxPerPurchase}");
            Charge(account, ArenaTickets.TotalCoins((int)quantity));
            SettleTickets(account);
            account.Tickets = (account.Tickets ?? 0) + quantity;
        }
        else
            BuyLook(account, kind, itemId);
        return SpendReply(account);
    });

    /// <summary>The music pack kind the shop sends.</summary>
    private const string MusicPackKind = "trackpack";

    /// <summary>A consumable, up to its cap. A heart or shield bought with a run token goes to that
    /// open run: a heart joins a Hardcore run's hearts, and may be bought with the wallet full.</summary>
    private void BuyConsumable(Account account, JsonObject body, string kind, Consumable consumable)
    {
        Run? run = null;
        if (Text(body, "run_token") is { } token)
        {
            if (!Consumable.SoldInRun(consumable))
                throw RpcError.Refuse($"{kind} is not sold during a run");
            if (!account.Runs.TryGetValue(token, out run))
                throw RpcError.Refuse("the run is over: its run token is no longer open");
        }
        long held = kind switch
        {
            "shield" => account.Shields,
            "name_change" => account.NameChanges,
            "guidance_plus" => account.GuidancePlus,
            "par_freeze" => account.ParFreeze,
            "mistake_eraser" => account.MistakeEraser,
            _ => 0,
        };
        if (kind == "heart" && run is null && account.Hearts >= Account.HeartCap)
            throw RpcError.Refuse("hearts already full");
        int cap = Consumable.CapOf(consumable);
        if (cap > 0 && held >= cap)
            throw RpcError.Refuse(kind switch
            {
                "shield" => $"you already have a shield (max {cap})",
                "name_change" => $"you already have a name change (max {cap})",
                _ => $"you already have {cap} {consumable.Name} (max {cap})",
            });
        Charge(account, consumable.PriceCoins);
        switch (kind)
        {
            case "heart" when run is { Mode: RunMode.Hardcore }:
                run.Hearts++;
                break;
            case "heart" when run is null:
                account.ReturnHearts(1, Now);
                break;
            case "shield": account.Shields++; break;
            case "name_change": account.NameChanges++; break;
            case "guidance_plus": account.GuidancePlus++; break;
            case "par_freeze": account.ParFreeze++; break;
            case "mistake_eraser": account.MistakeEraser++; break;
        }
    }

    /// <summary>A look, owned once. A progression gift is free once its level is cleared; the free
    /// frame of the Starter Pack pays for the next frame.</summary>
    private void BuyLook(Account account, string kind, string itemId)
    {
        var listed = ShopCatalog.LookPrice(kind, itemId) ?? throw RpcError.Refuse("not for sale");
        if (account.OwnsLook(kind, itemId))
            throw RpcError.Refuse("already owned");
        if (kind == "effect" && ArrowEffect.Find(itemId) is { UnlockLevel: > 0 } gift && account.HighestCleared < gift.UnlockLevel)
            throw RpcError.Refuse($"unlocks at level {gift.UnlockLevel}");
        long price = listed;
        if (kind == "frame" && account.OwnedRow("badge", "frametoken") is { } token)
        {
            account.Owned.Remove(token);
            price = 0;
        }
        Charge(account, price);
        OwnBought(account, kind, itemId, price);
    }

    /// <summary>Owns a look just paid for. Only a look paid for with coins can be sold back, inside
    /// the refund window, for what was paid.</summary>
    private static void OwnBought(Account account, string kind, string itemId, long price)
    {
        bool refundable = price > 0 && ShopCatalog.IsRefundable(kind);
        account.Own(kind, itemId, Now, refundable ? new DateTimeOffset(Now + ShopCatalog.RefundWindow).ToUnixTimeMilliseconds() : 0);
        if (refundable)
            account.PaidPrices[(kind, itemId)] = price;
        else
            account.PaidPrices.Remove((kind, itemId));
    }

    /// <summary>Every song of a pack not owned yet, at the pack's price for the missing songs.</summary>
    private static void BuyMusicPack(Account account, string packId)
    {
        var pack = Array.Find(MusicPack.Catalog, p => p.Id == packId);
        if (pack is not { ForSale: true })
            throw RpcError.Refuse("not for sale");
        var missing = pack.Tracks.Where(t => !account.Owns("track", t.Id)).ToList();
        if (missing.Count == 0)
            throw RpcError.Refuse("already owned");
        Charge(account, MusicPack.Price(pack.MissingCoins(t => account.Owns("track", t.Id))));
        foreach (var track in missing)
            account.Own("track", track.Id, Now, 0);
    }

    /// <summary>A look bought with coins, in the shop or the Arrow Grid, sold back inside its refund
    /// window for what was paid.</summary>
    private JsonNode SellBack(Account account, JsonObject body) => Once(account, body, () =>
    {
        var kind = Text(body, "kind") ?? throw RpcError.Refuse("kind required");
        var itemId = Text(body, "item_id") ?? throw RpcError.Refuse("item_id required");
        var row = account.OwnedRow(kind, itemId) ?? throw RpcError.Refuse("not owned");
        if (!account.PaidPrices.TryGetValue((kind, itemId), out var paid))
            throw RpcError.Refuse("not for sale");
        var until = Number(row, "refundable_until") ?? 0;
        if (until <= new DateTimeOffset(Now).ToUnixTimeMilliseconds())
            throw RpcError.Refuse("the sell-back window has closed");
        account.Owned.Remove(row);
        account.PaidPrices.Remove((kind, itemId));
        account.Refund(paid);
        return SpendReply(account);
    });

    /// <summary>A new redeem pass for this account; it replaces the previous one.</summary>
    private JsonNode RedeemPassCreate(Account account, JsonObject body)
    {
        account.RedeemPass = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 10);
        return new JsonObject { ["pass"] = account.RedeemPass };
    }

    /// <summary>An App Store receipt: a JWS the App Store signed. This server holds no App Store
    /// keys, so it can verify none and grants nothing: every receipt is refused.</summary>
    private JsonNode IapValidateApple(Account account, JsonObject body)
    {
        var jws = Text(body, "jws") ?? "";
        if (jws.Split('.').Length != 3)
            throw RpcError.Refuse("jws must be a signed App Store transaction");
        throw RpcError.Refuse("the purchase could not be verified");
    }
}
