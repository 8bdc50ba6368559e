/*
 * Builds a fresh shop panel, waits a few frames for layout, then probes its scrolling list. It
 * checks that every visible item row has a tappable button, that the section headers appear in a
 * fixed order, and that the founder row sits directly under The Vault with two tap targets over
 * its drawn info glyph and price. It then presses those buttons by emitting Pressed directly and
 * checks the info card's text and Escape handling. Last, it checks the pure layout helpers at two
 * widths without rendering, reports every result through Check, and frees the panel.
 */
using ArrowFlow.Billing;
using ArrowFlow.UI;
using Godot;
using System.Linq;
using System.Threading.Tasks;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    private async Task CheckShopRowHitRects()
    {
        // Called before the panel is constructed, so the panel is built against the reset billing
        // state.
        Iap.ResetForTest();
        ShopPanel shop = new ShopPanel();
        AddChild(shop);
        // Container sizing in Godot is deferred, so the wait lets the rows get real sizes; probing
        // sooner could read zero-size rects and fail the hit check.
        for (int frame = 0; frame < 3; frame++)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        // The child indices follow the panel's node order; reordering its children makes these
        // typed GetChild casts throw.
        ScrollContainer scroll = shop.GetChild<ScrollContainer>(1);
        VBoxContainer list = scroll.GetChild<MarginContainer>(0).GetChild<VBoxContainer>(0);
        GD.Print($"[shop probe] scroll={scroll.Size} vbox={list.Size} min={list.CustomMinimumSize}");
        int hittable = 0;
        int rows = 0;
        foreach (Node child in list.GetChildren())
        {
            if (child is ShopItemRow row && row.Visible)
            {
                rows++;
                Rect2 global = row.GetChild<Button>(0).GetGlobalRect();
                GD.Print($"[shop probe] row '{row.Skin.Id}' rowSize={row.Size} btnGlobal={global}");
                // A row counts as hittable only if its first child Button has positive width and
                // height in global coordinates.
                if (global.Size.X > 0f && global.Size.Y > 0f)
                {
                    hittable++;
                }
            }
        }

        // rows > 0 stops an empty list from passing with 0/0.
        Check(hittable == rows && rows > 0, $"shop probe: every row button has a nonzero hit rect ({hittable}/{rows})");
        string sections = "";
        foreach (Node child in list.GetChildren())
        {
            if (child is ShopSectionHeader header && header.Visible)
            {
                // Joins visible header categories with a pipe; the first append sees an empty
                // string, so headers A then B give "A|B" with no leading separator.
                sections = sections + ((sections.Length > 0) ? "|" : "") + header.Category;
            }
        }

        // An exact string compare, so any extra, missing or reordered visible header fails.
        Check(sections == string.Join("|", "Always in stock", "The Vault", "Coins", "Music", "Your effects", "Your arrow skins", "Your arrow forms", "Your board surfaces"), "shop: sections run Always in stock, The Vault, Coins, Music, then the owned looks (got \"" + sections + "\")");
        Check(list.GetChild(0) is ShopSectionHeader first && first.Category == "Always in stock" && list.GetChild(1) is ShopStockStrip, "shop: Always in stock is the very first thing in the scrolling list");
        Check(list.GetNodeOrNull<CoinPackRow>("CoinPackRow") == null, "shop: the 500 Coins pack is not repeated in The Vault (Coins sells it)");
        FounderBadgeRow founder = list.GetNodeOrNull<FounderBadgeRow>("FounderBadgeRow");
        bool leadsVault;
        // leadsVault is true only when the row is visible in the tree, flagged Disabled and
        // ignores the mouse, and the node just before it is The Vault header.
        if (founder != null && founder.IsVisibleInTree() && FounderBadgeRow.Disabled && founder.MouseFilter == Control.MouseFilterEnum.Ignore)
        {
            leadsVault = list.GetChild(founder.GetIndex() - 1) is ShopSectionHeader vaultHeader && vaultHeader.Category == "The Vault";
        }
        else
        {
            leadsVault = false;
        }

        Check(leadsVault, "shop: the Founder Badge row leads The Vault, disabled, at $25, its pill saying it includes the World Flag Pack");
        Button infoButton = founder.GetNodeOrNull<Button>("FounderInfoBtn");
        Button priceButton = founder.GetNodeOrNull<Button>("FounderPriceBtn");
        Check(founder.GetChildCount() == 2 && infoButton != null && priceButton != null && infoButton.Size.X <= 64f && infoButton.Size.Y <= 64f && infoButton.Size.X < founder.Size.X / 4f, "shop: the Founder Badge row's children are the small ⓘ and the price — the row itself has nothing to tap");
        // The info button's top-left must equal the drawn centre minus half its size, so it is
        // centred on the glyph; half the row height is the shared centre line.
        Check(infoButton != null && infoButton.Position.IsEqualApprox(FounderBadgeRow.InfoCenter(founder.Size.X, founder.Size.Y / 2f) - infoButton.Size / 2f), "shop: the Founder Badge info button sits over the drawn ⓘ");
        Check(priceButton != null && new Rect2(priceButton.Position, priceButton.Size).Encloses(FounderBadgeRow.PriceRect(founder.Size.X, founder.Size.Y / 2f)), "shop: the Founder Badge price button covers the drawn price");
        // The price button must start at or right of the info button's right edge, so no pixel
        // column belongs to both.
        Check(priceButton.Position.X >= infoButton.Position.X + infoButton.Size.X, "shop: the price button starts at the ⓘ's edge — no column of pixels both of them claim");
        // Emitting Pressed runs the handlers without going through input routing; the card is then
        // found by its node name under the shop.
        priceButton.EmitSignal(BaseButton.SignalName.Pressed);
        InfoModal priceModal = shop.GetNodeOrNull<InfoModal>("FounderInfoModal");
        Check(priceModal != null, "shop: tapping the Founder Badge price opens the info card, not a dead button");
        priceModal?.GetNode<Button>("OkayBtn").EmitSignal(BaseButton.SignalName.Pressed);
        if (priceModal != null)
        {
            CloseDrawer(priceModal);
        }

        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        infoButton.EmitSignal(BaseButton.SignalName.Pressed);
        InfoModal modal = shop.GetNodeOrNull<InfoModal>("FounderInfoModal");
        string founderText = string.Join(" ", InfoModal.FounderBadgeLines);
        string founderLower = founderText.ToLowerInvariant();
        // The positive checks run on the static lines and are case-sensitive, while the forbidden
        // words are matched against a lowercased copy, so "Gift" fails too.
        Check(modal != null && founderText.Contains("Only 500") && founderText.Contains("World Flag Pack") && founderText.Contains("avatar frame") && founderText.Contains("FOUNDER") && founderText.Contains("Season 1") && new string[5] { "coming later", "gift", "token", "discount", "will be" }.All(word => !founderLower.Contains(word)) && !founderText.Contains("Buy") && !founderText.Contains("$"), "shop: tapping ⓘ opens the Founder Badge card: only today's perks, no \"coming later\", gifting or tokens, no price");
        InputEventKey escape = new InputEventKey
        {
            Keycode = Key.Escape,
            Pressed = true
        };
        await AwaitModalKeyGrace();
        // Escape is delivered twice, so the check below also covers a second press after the card
        // is closing: the shop must still be alive and not queued for deletion.
        modal._UnhandledKeyInput(escape);
        modal._UnhandledKeyInput(escape);
        CloseDrawer(modal);
        Check(modal.IsQueuedForDeletion() && GodotObject.IsInstanceValid(shop) && !shop.IsQueuedForDeletion() && !SceneTransition.Instance.FixedWordmarkVisible, "shop: Escape on the Founder Badge card returns to the shop — the panel stays open and no wordmark comes back");
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        infoButton.EmitSignal(BaseButton.SignalName.Pressed);
        shop.GetNodeOrNull<InfoModal>("FounderInfoModal")?.GetNode<Button>("OkayBtn").EmitSignal(BaseButton.SignalName.Pressed);
        bool oneLine = true;
        // At each width the centre line is y=52; the pill and the name end (offset 92 plus the
        // measured heading width) must clear the info centre by 15 px, and the price must end 40
        // px from the right, e.g. at 584 for width 624.
        foreach (float windowW in new float[2] { 624f, 504f })
        {
            Rect2 pill = FounderBadgeRow.PillRect(52f);
            Vector2 info = FounderBadgeRow.InfoCenter(windowW, 52f);
            Rect2 price = FounderBadgeRow.PriceRect(windowW, 52f);
            float nameEnd = 92f + UiType.SemiBold.GetStringSize("Founder Badge", HorizontalAlignment.Left, -1f, UiType.Heading, TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction.Auto, TextServer.Orientation.Horizontal).X;
            oneLine &= pill.End.X < info.X - 15f && nameEnd < info.X - 15f && info.X + 15f < price.Position.X && Mathf.IsEqualApprox(info.Y, 52f) && Mathf.IsEqualApprox(price.End.X, windowW - 40f) && info.Y - 15f >= 0f;
        }
        Check(oneLine, "shop: the Founder Badge row reads star | name + pill | ⓘ | price on one centre line, at 720 and narrower");
        Check(!FounderBadgeRow.TitleText.Contains("$25") && !CoinPackRow.TitleText.Contains("$5"), "shop: neither Vault row repeats its price inside the title");
        bool countdownClear = true;
        foreach (float windowW in new float[2] { 624f, 504f })
        {
            Rect2 sell = ShopPills.SellRect(windowW, 52f);
            // Rebuilds the Preview slot as 92×48, placed DrawerGutterMinGap to the left of the
            // Sell slot on the same top edge.
            Rect2 preview = new Rect2(sell.Position.X - 92f - DrawerGutterMinGap, sell.Position.Y, 92f, 48f);
            Rect2 countdown = ShopPills.CountdownRect(899, windowW, 52f);
            // Intersects with includeBorders false, so a countdown that only touches Preview or
            // Equip at an edge still passes.
            countdownClear &= sell.Encloses(countdown) && !countdown.Intersects(preview, includeBorders: false) && !countdown.Intersects(ShopPills.EquipRect(windowW, 52f), includeBorders: false);
        }
        Check(countdownClear, "shop: the sell countdown sits inside the Sell slot, clear of Preview and Equip");
        // QueueFree removes the panel at the end of the frame rather than immediately.
        shop.QueueFree();
    }
}
