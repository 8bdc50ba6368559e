// Part of the plain stand-in for the game's server: one spot of an Arrow Grid.
using System.Text.Json.Nodes;

namespace NakamaServer;

/// <summary>
/// A spot: an item for sale (a look, its rarity, list price, discount and the price asked), a bonus
/// gem (what it pays and how much), or empty. Sent with the JSON names the game's GridSpotBody reads.
/// </summary>
internal sealed record GridSpot(string Kind, string ItemKind = "", string ItemId = "", string Rarity = "",
    int ListPrice = 0, int Discount = 0, int Price = 0, bool GridOnly = false, string Gem = "", int Amount = 0)
{
    public static readonly GridSpot Empty = new("empty");

    public bool IsItem => Kind == "item";
    public bool IsGem => Kind == "gem";

    public JsonObject ToJson()
    {
        var json = new JsonObject { ["kind"] = Kind };
        if (IsItem)
        {
            json["item_kind"] = ItemKind;
            json["item_id"] = ItemId;
            json["rarity"] = Rarity;
            json["list_price"] = ListPrice;
            json["discount"] = Discount;
            json["price"] = Price;
            json["grid_only"] = GridOnly;
        }
        else if (IsGem)
        {
            json["gem"] = Gem;
            json["amount"] = Amount;
        }
        return json;
    }
}
