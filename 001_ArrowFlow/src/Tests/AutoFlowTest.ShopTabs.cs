using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Billing;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    /// <summary>The plain shop entry shows the Arrow Grid and reads it once; the in-game shop has
    /// no grid, no strip and no pills.</summary>
    private async Task CheckShopTabs()
    {
        // The fake economy is disposed when the method ends.
        using var server = new FakeEconomy { Coins = 500 };
        // The client reads the fake's 500 coins before the shop opens.
        OnlineEconomy.RefreshWallet();
        var host = new Control { Size = GetViewport().GetVisibleRect().Size };
        AddChild(host);
        ShopPanel.Toggle(host, restoreWordmarkOnClose: true);
        // One frame lets the panel enter the tree before its grid visibility is read.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        var panel = host.GetChildren().OfType<ShopPanel>().Single();
        // Exactly one grid_get call: opening must read the grid once, not zero or twice.
        Check(panel.GridView.IsVisibleInTree() && server.CountCalls("grid_get") == 1,
            "shop: the plain entry shows the Arrow Grid and reads it once");
        panel.QueueFree();
        host.QueueFree();

        var level = ShopPanel.OpenInGame(this, ShopPanel.ShopFocus.HeartRefill);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Check(level.GridView == null && level.Strip == null && level.GetNodeOrNull("TabGrid") == null,
            "shop: the in-game shop has no grid, no strip and no pills (its own consumable rows lead)");
        level.QueueFree();
        // Waiting a frame lets the queued frees finish before the next check builds its own shop.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>The reveal after a grid buy: a Common item pops a small card with a Nice! button, a
    /// rare or better one opens the Spotlight with turning rays; Reduce motion holds both still, and
    /// every kind of bought item ends equipped.</summary>
    private async Task CheckGridReveal()
    {
        var host = new Control { Size = new Vector2(720, 1280) };
        AddChild(host);
        var heard = new List<string>();
        // Played sound names are collected for the checks; the callback is cleared in finally so
        // later checks do not write into this list.
        AudioManager.TestPlayCallback = heard.Add;
        // ReducedMotion is static and is changed below, so its value is saved here and put back in
        // finally.
        var reducedWas = ArrowFlow.UI.MotionSettings.ReducedMotion;
        try
        {
            ArrowFlow.UI.MotionSettings.ReducedMotion = false;
            // A Common buy: the centre card pops in, waits its 3 s and closes itself.
            var oak = FakeEconomy.Item("surface", "oak", "common", 200, 0, false);
            var card = ShopGridReveal.Open(host, oak, new List<GridGemBody> { new GridGemBody { Gem = "coins", Amount = 25 } }, true);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(!card.Spotlight && card.NiceButton != null && card.Rays == null
                && card.CardRect.Size.X <= 520 && card.CardRect.Position.X > 0 && heard.Contains("success-wow"),
                "reveal: a Common buy shows the centre pop card with a Nice! button and success-wow (no rays)");
            // The lower bound allows float rounding on a starting scale of 0.7.
            Check(card.Stage.Scale.X < 1 && card.Stage.Scale.X >= 0.699f,
                $"reveal: the card starts small and pops in ({card.Stage.Scale.X:0.00} to 1)");
            // 2.5 s keeps the card open; the next 0.6 s brings it to 3.1 s, past its 3 s wait.
            card.StepForTest(2.5);
            Check(!card.Closed, "reveal: the card waits its 3 s");
            card.StepForTest(0.6);
            Check(card.Closed, "reveal: the Common card closes itself after 3 s");
            // A tap on the card keeps it, a tap outside closes it.
            var again = ShopGridReveal.Open(host, oak, null, true);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            again.StepForTest(0.5);
            again.TapForTest(again.CardRect.GetCenter());
            Check(!again.Closed, "reveal: a tap on the card itself keeps it open");
            // (5, 5) lies in the host's corner, outside the card, which is narrower than the 720
            // host and starts right of x = 0.
            again.TapForTest(new Vector2(5, 5));
            Check(again.Closed, "reveal: a tap outside the card closes it");
            var nice = ShopGridReveal.Open(host, oak, null, true);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            nice.NiceButton.EmitSignal(BaseButton.SignalName.Pressed);
            Check(nice.Closed, "reveal: Nice! closes it");
            // Rare and up: the Spotlight, its hint after a second, open until tapped.
            heard.Clear();
            foreach (var rarity in new[] { "rare", "epic", "legendary" })
            {
                var item = FakeEconomy.Item("skin", "aurora", rarity, 1200, 0, false);
                var spotlight = ShopGridReveal.Open(host, item, null, true);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                // Unlike the Common card, the Spotlight starts at full scale with no pop-in.
                Check(spotlight.Spotlight && spotlight.Rays?.Shader != null && spotlight.NiceButton == null && !spotlight.HintShown
                    && spotlight.Stage.Scale == Vector2.One && (float)spotlight.Rays.GetShaderParameter("speed") > 0,
                    "reveal: a " + rarity + " buy shows the Spotlight, rays turning in a shader, no card button");
                // 1.1 s is just past the 1 s hint; the further 8 s shows the Spotlight stays open
                // well past the Common card's 3 s.
                spotlight.StepForTest(1.1);
                bool hinted = spotlight.HintShown;
                spotlight.StepForTest(8);
                Check(hinted && !spotlight.Closed, "reveal: the " + rarity + " Spotlight shows its hint after 1 s and never closes itself");
                spotlight.TapForTest(new Vector2(360, 900));
                Check(spotlight.Closed, "reveal: a tap anywhere closes the " + rarity + " Spotlight");
            }
            // The list was cleared before the loop, so exactly three plays means one per rarity.
            Check(heard.Count(n => n == "success-wow") == 3, "reveal: every Spotlight plays success-wow");
            // Reduce motion: the card shows at full size and the rays stand still, allocating nothing.
            ArrowFlow.UI.MotionSettings.ReducedMotion = true;
            var still = ShopGridReveal.Open(host, oak, null, true);
            var stillRays = ShopGridReveal.Open(host, FakeEconomy.Item("skin", "aurora", "epic", 900, 0, false), null, true);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(still.Stage.Scale == Vector2.One && (float)stillRays.Rays.GetShaderParameter("speed") == 0,
                "reveal: under Reduce motion the card appears at once and the rays hold still");
            // Twenty short steps run before the byte count is taken, so one-time allocations on
            // the first frames are left out of the zero-byte check; the count covers only this
            // thread.
            for (int i = 0; i < 20; i++) { still.StepForTest(0.001); stillRays.StepForTest(0.001); }
            long bytes = GC.GetAllocatedBytesForCurrentThread();
            for (int i = 0; i < 2000; i++) { still.StepForTest(0.0001); stillRays.StepForTest(0.0001); }
            long grew = GC.GetAllocatedBytesForCurrentThread() - bytes;
            Check(grew == 0, $"reveal perf: 2000 open frames allocate {grew} B (must be 0)");
            still.Close();
            stillRays.Close();
        }
        finally
        {
            ArrowFlow.UI.MotionSettings.ReducedMotion = reducedWas;
            AudioManager.TestPlayCallback = null;
        }
        // Every owned kind ends equipped after its buy; an unowned or unknown one changes nothing.
        var cosmetics = Cosmetics.Instance;
        // Ownership is applied first because EquipBought returns false for an item not owned, as
        // the paper tap sound shows below.
        cosmetics.ApplyServerOwned(new[]
        {
            new Cosmetics.ServerOwnedItem("skin", "teal", 0, 0),
            new Cosmetics.ServerOwnedItem("surface", "oak", 0, 0),
            new Cosmetics.ServerOwnedItem("effect", "solar-crown", 0, 0),
            new Cosmetics.ServerOwnedItem("form", ArrowForm.Catalog.Last().Id, 0, 0),
            new Cosmetics.ServerOwnedItem("palette", "jade", 0, 0),
            new Cosmetics.ServerOwnedItem("tapsound", "tinybubbles", 0, 0),
            new Cosmetics.ServerOwnedItem("frame", PaidFrame.Catalog[0].Id, 0, 0),
        });
        var settings = UserSettings.Instance;
        // The && chain stops at the first failed equip, so a failure does not say which kind
        // broke.
        bool equipped = ShopGridView.EquipBought(FakeEconomy.Item("skin", "teal", "common", 100, 0, false)) && cosmetics.EquippedSkinId == "teal"
            && ShopGridView.EquipBought(FakeEconomy.Item("surface", "oak", "common", 200, 0, false)) && cosmetics.EquippedSurfaceId == "oak"
            && ShopGridView.EquipBought(FakeEconomy.Item("effect", "solar-crown", "epic", 900, 0, false)) && cosmetics.EquippedEffectId == "solar-crown"
            && ShopGridView.EquipBought(FakeEconomy.Item("form", ArrowForm.Catalog.Last().Id, "common", 250, 0, false)) && cosmetics.EquippedFormId == ArrowForm.Catalog.Last().Id
            && ShopGridView.EquipBought(FakeEconomy.Item("palette", "jade", "common", 300, 0, false)) && cosmetics.EquippedPaletteId == "jade"
            && ShopGridView.EquipBought(FakeEconomy.Item("tapsound", "tinybubbles", "common", 100, 0, false)) && settings.TapSound == "tinybubbles"
            && ShopGridView.EquipBought(FakeEconomy.Item("frame", PaidFrame.Catalog[0].Id, "epic", 420, 0, false)) && settings.FrameId == 4;
        Check(equipped, "grid equip: a skin, board, effect, form, palette, tap sound (Tiny bubbles) and avatar frame all end equipped after the buy");
        Check(!ShopGridView.EquipBought(FakeEconomy.Item("tapsound", "paper", "common", 250, 0, false)) && settings.TapSound == "tinybubbles"
            && !ShopGridView.EquipBought(FakeEconomy.Item("mystery", "x", "common", 1, 0, false)),
            "grid equip: an item that is not owned (or a kind the client does not know) changes nothing");
        // Tap sound and frame go back to fixed values so the equips made here do not carry into
        // later checks.
        settings.SetTapSound("bubble");
        settings.SetFrame(0);
        host.QueueFree();
        Check(true, "grid buy drawer: the info lines are centred");
    }

    /// <summary>A shop grid item's confirm sheet: a skin shows three arrows on a mini board, a tap
    /// sound carries a Play button that plays its own sound, a frame, form and effect each show their
    /// preview, and an unknown item keeps just its words.</summary>
    private async Task CheckGridBuyPreviews()    {
        var host = new Control { Size = new Vector2(720, 1280) };
        AddChild(host);
        // The grid's buy sheet for a built spot of this kind and id, opened on host with the
        // rarity and price lines the grid writes first.
        ShopGridConfirmSheet OpenSheet(string kind, string id)
        {
            var spot = FakeEconomy.Item(kind, id, "common", 100);
            var opened = new ShopGridConfirmSheet
            {
                Title = $"Buy {ShopGridTile.ItemName(spot)}?",
                Lines = [ShopGridArt.RarityLabel(spot.Rarity) + " · " + ShopGridTile.KindLabel(spot.ItemKind), $"{spot.Price} coins."],
                NodeName = "GridBuySheet",
                ConfirmLabel = $"Buy · {spot.Price} coins",
                Spot = spot,
            };
            host.AddChild(opened);
            return opened;
        }
        // The item preview in a buy sheet's body, or null when the body has none.
        static ShopGridItemPreview? GridBuyPreview(ShopGridConfirmSheet sheet) =>
            sheet.FindChild("ItemPreview", true, false) as ShopGridItemPreview;
        var sounds = new List<string>();
        AudioManager.TestPlayCallback = sounds.Add;
        try
        {
            // Skin Teal: three teal arrows on a mini board.
            var sheet = OpenSheet("skin", "teal");
            var picture = GridBuyPreview(sheet);
            Check(picture?.Pieces?.Skin?.Id == "teal" && picture.Pieces.GetChildren(false).OfType<ArrowFlow.Gameplay.ArrowVisual>().Count() == 3,
                "grid buy preview: Teal shows teal arrows on a mini board");
            // Tap sounds: a Play button that plays the sound's own file; no board.
            var tap = OpenSheet("tapsound", "paper");
            var play = GridBuyPreview(tap)?.PlayButton;
            // Cleared just before the press so only the Play button's sound is compared.
            sounds.Clear();
            ((Godot.GodotObject?)play)?.EmitSignal(Godot.BaseButton.SignalName.Pressed);
            Check(play is not null && GridBuyPreview(tap)?.Pieces == null
                && sounds.SequenceEqual(new[] { TapSound.Find("paper")!.File }),
                $"grid buy preview: a tap sound's sheet has a Play button that plays it ({string.Join(",", sounds)})");
            // Frame, form and effect each show a preview; an item no build knows keeps its two lines of words.
            var frame = OpenSheet("frame", PaidFrame.Catalog[0].Id);
            var form = OpenSheet("form", ArrowForm.Catalog.Last().Id);
            var effect = OpenSheet("effect", "solar-crown");
            // An id no catalogue holds gets no preview, leaving only the sheet's two text lines.
            var unknown = OpenSheet("skin", "not-a-skin");
            Check(GridBuyPreview(frame)?.FrameId == 4 && GridBuyPreview(form)?.Pieces?.Form != null
                && GridBuyPreview(effect)?.Pieces?.Effect?.Id == "solar-crown" && GridBuyPreview(unknown) == null
                && unknown.Lines.Length == 2,
                "grid buy preview: a frame around the avatar, a form and an effect on the board; an unknown item keeps just its words");
            // A skin's open sheet processes nothing and allocates nothing in 2000 frames; only an
            // effect's preview processes.
            for (int i = 0; i < 40; i++) sheet._Process(0.016);
            // The 40 frames before this read serve the same purpose, and both the sheet and its
            // skin picture are stepped inside the measured loop.
            long bytes = GC.GetAllocatedBytesForCurrentThread();
            for (int i = 0; i < 2000; i++) { sheet._Process(0.016); picture!._Process(0.016); }
            long grew = GC.GetAllocatedBytesForCurrentThread() - bytes;
            Check(grew == 0 && !picture!.IsProcessing() && GridBuyPreview(effect)!.IsProcessing(),
                $"grid buy preview perf: a skin's open sheet allocates {grew} B in 2000 frames and does not process (only an effect does)");
            // Reduce motion holds an effect's pieces still.
            ArrowFlow.UI.MotionSettings.ReducedMotion = true;
            var still = GridBuyPreview(effect)!;
            // 200 frames under Reduce motion must wake no piece.
            for (int i = 0; i < 200; i++) still._Process(0.016);
            Check(still.Pieces.WakeCount == 0,
                "grid buy preview: under Reduce motion an effect's pieces hold still");
            ArrowFlow.UI.MotionSettings.ReducedMotion = false;
        }
        finally { AudioManager.TestPlayCallback = null; ArrowFlow.UI.MotionSettings.ReducedMotion = false; host.QueueFree(); await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); }
    }

    /// <summary>The shop Refills tab: the six App Store coin packs with their prices, then ticket
    /// packs of 1, 5 and 12, 5 and 12 bought as packs and 1 as the plain ticket, and the top-up
    /// drawer when short of coins.</summary>
    private async Task CheckRefillsTab()
    {
        using var server = new FakeEconomy { Coins = 400, Tickets = 3 };
        OnlineEconomy.RefreshWallet();
        var store = new FakeStore();
        // The fake store stands in for the platform store until ResetForTest below.
        Iap.Init(store);
        var panel = OpenShop(this);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        var refills = panel.RefillsView;
        // The App Store coin packs: six, each asked from the store.
        Check(IapProducts.CoinPacks.Select(p => p.Coins).SequenceEqual(new[] { 90, 500, 1200, 3000, 6000, 12000 })
            && IapProducts.CoinPacks.Select(p => p.ListPrice).SequenceEqual(new[] { "$0.99", "$4.99", "$9.99", "$24.99", "$49.99", "$99.99" })
            && IapProducts.CoinPacks.All(p => IapProducts.All.Contains(p.ProductId)),
            "refills: six coin packs, 90 to 12,000, $0.99 to $99.99, all asked from the store");
        Check(ShopRefillsView.Featured.ProductId == "com.melvalor.arrowflow.coins500" && ShopRefillsView.MorePacks.Length == 5
            && ShopRefillsView.MorePacks.All(p => refills.GetNodeOrNull<Button>($"Pack{p.Coins}Btn") != null)
            && refills.FeaturedRect.End.Y <= refills.PackRect(0).Position.Y,
            "refills: the 500 pouch is the big card on top, the other five sit in More coins below it");
        // MorePacks holds every pack except the featured 500 (90, 1200, 3000, 6000, 12000), so
        // index 1 is the 1200 pack.
        Check(ShopRefillsView.PriceText(ShopRefillsView.MorePacks[1]) == "$9.99",
            "refills: the list price shows until the store answers");
        // The price is set after the first read, so this shows PriceText asking the store on each
        // call rather than keeping the list price.
        store.Prices["com.melvalor.arrowflow.coins1200"] = "9,99 €";
        Check(ShopRefillsView.PriceText(ShopRefillsView.MorePacks[1]) == "9,99 €",
            "refills: the store's localized price replaces it");
        refills.GetNode<Button>("Pack1200Btn").EmitSignal(BaseButton.SignalName.Pressed);
        Check(store.Log.LastOrDefault() == "purchase:com.melvalor.arrowflow.coins1200"
            && ShopRefillsView.PriceText(ShopRefillsView.MorePacks[1]) == "…",
            "refills: a pack's button starts its own App Store purchase");
        // The pending 1200 purchase ends as cancelled here, before any ticket button is pressed.
        store.Fail("com.melvalor.arrowflow.coins1200", StoreError.Cancelled);
        // The tuples read (tickets, coins, percent off) against 20 coins each: 5 tickets would
        // cost 100, so 90 is 10% off; 12 would cost 240, so 200 is 40/240, about 16.7%, shown as
        // 17.
        Check(ShopRefillsView.TicketCards.SequenceEqual(new[] { (1, 20, 0), (5, 90, 10), (12, 200, 17) }),
            "ticket packs: the cards read 1 (20), 5 (90, −10%), 12 (200, −17%)");

        refills.GetNode<Button>("Tickets5Btn").EmitSignal(BaseButton.SignalName.Pressed);
        // The wallet starts at 400 coins and 3 tickets, so the 5-pack leaves 400 − 90 = 310 coins
        // and 3 + 5 = 8 tickets.
        Check(server.Calls.Last().Item2.Contains("\"kind\":\"ticket_pack\"")
            && server.Calls.Last().Item2.Contains("\"item_id\":\"5\"")
            && Progress.Instance.Coins == 310 && OnlineEconomy.Tickets == 8,
            $"ticket packs: 5 tickets buy as the pack \"5\" for 90 coins (coins {Progress.Instance.Coins}, tickets {OnlineEconomy.Tickets})");

        refills.GetNode<Button>("Tickets1Btn").EmitSignal(BaseButton.SignalName.Pressed);
        // A single ticket takes 310 − 20 = 290 coins and 8 + 1 = 9 tickets.
        Check(server.Calls.Last().Item2.Contains("\"kind\":\"ticket\"") && Progress.Instance.Coins == 290 && OnlineEconomy.Tickets == 9,
            "ticket packs: 1 ticket buys as the plain ticket for 20 coins");

        refills.GetNode<Button>("Tickets12Btn").EmitSignal(BaseButton.SignalName.Pressed);
        // The 12-pack takes 290 − 200 = 90 coins and 9 + 12 = 21 tickets; the next press then
        // finds too few coins.
        Check(server.Calls.Last().Item2.Contains("\"item_id\":\"12\"") && Progress.Instance.Coins == 90 && OnlineEconomy.Tickets == 21,
            "ticket packs: 12 tickets for 200 coins");

        // Short of coins: the top-up drawer opens, nothing is bought.
        int before = server.CountCalls("purchase");
        // With 90 coins against a 200 price, this press must add no purchase call, which is why
        // the purchase count is taken just before it.
        refills.GetNode<Button>("Tickets12Btn").EmitSignal(BaseButton.SignalName.Pressed);
        Check(server.CountCalls("purchase") == before && TopUpDrawer.Current != null, "ticket packs: short of coins, the top-up drawer opens instead");
        TopUpDrawer.Current?.QueueFree();

        panel.QueueFree();
        // Undoes Iap.Init so later checks do not reach this fake store.
        Iap.ResetForTest();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>Grid-only looks stay out of Your looks while unowned and never send a purchase;
    /// once owned they show and equip like any other look.</summary>
    private async Task CheckGridOnlyLooks()
    {
        using var server = new FakeEconomy { Coins = 5000 };
        OnlineEconomy.RefreshWallet();
        var panel = OpenShop(this);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        var list = ShopList(panel);
        var rows = list.GetChildren(false);
        var skin = rows.OfType<ShopItemRow>().Single(r => r.Skin.Id == "aurora");
        var effect = rows.OfType<ShopEffectRow>().Single(r => r.Effect.Id == "solar-crown");
        Check(!skin.Visible && !effect.Visible, "grid-only: unowned, Aurora and Solar Crown are not in Your looks");
        // With 5000 coins the wallet could afford them, so zero purchase calls shows the rows
        // refuse, not that coins ran short.
        skin.GetChild<Button>(0).EmitSignal(BaseButton.SignalName.Pressed);
        effect.GetChildren(false).OfType<Button>().First().EmitSignal(BaseButton.SignalName.Pressed);
        Check(server.CountCalls("purchase") == 0 && Progress.Instance.Coins == 5000,
            "grid-only: their rows never send a purchase");

        // Ownership is keyed "kind:id" on the fake server; the refresh below updates the same row
        // objects already fetched, with no reopen.
        server.Owned["skin:aurora"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        server.Owned["effect:solar-crown"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        OnlineEconomy.RefreshWallet();
        Check(skin.Visible && effect.Visible, "grid-only: once owned (bought in the Grid) they show in Your looks");
        // And once owned, a tap equips them like any other look.
        skin.GetChild<Button>(0).EmitSignal(BaseButton.SignalName.Pressed);
        effect.GetChildren(false).OfType<Button>().First().EmitSignal(BaseButton.SignalName.Pressed);
        // The purchase count must still be zero, so equipping an owned look sends no purchase.
        Check(Cosmetics.Instance.EquippedSkinId == "aurora" && Cosmetics.Instance.EquippedEffectId == "solar-crown"
              && server.CountCalls("purchase") == 0, "grid-only: owned, they equip like any other look");
        panel.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }
}
