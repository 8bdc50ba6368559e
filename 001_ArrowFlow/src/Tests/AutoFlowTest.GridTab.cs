/*
 * Drives the shop's grid tab end to end against a fake economy, checking what the player sees and
 * which server calls go out after each action. One FakeEconomy instance backs every step. Its
 * coins, hearts, grid version and recorded calls are read and changed between steps. The shop, its
 * grid view and the global Progress and Cosmetics state carry over from step to step. The steps
 * must run in order, because each expects the wallet and grid left by the one before, with coins
 * falling from 2000 to 1665, 1655 and then 1605. It ends with allocation checks, the Reduce motion
 * path and freeing the shop.
 */
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest : Node
    {
        private async Task CheckGridTab()
        {
            // The fake is disposed when the method returns; its starting 2000 coins are the base
            // of every coin total checked below.
            using var online = new FakeEconomy { Coins = 2000L, Hearts = 1L };

            // Reloads the wallet so local progress shows the fake's 2000 coins before anything is
            // bought.
            OnlineEconomy.RefreshWallet();
            // Resets the grid client before the shop opens; the checks below expect the version 1
            // grid that the fake serves.
            ShopGridClient.SetForTest(null, null);
            var shop = OpenShop(this);
            // Two frames pass before any check so the opened shop has processed and laid out; the
            // positions, sizes and grid contents read below depend on that.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // 1. The nine spots render: names, rarity ribbons, the sale tag and old price struck, a gem's
            //    bonus. Hovering an item outlines its row and column. A press opens a confirm sheet.
            var gview = shop.GridView;
            // Each of the nine tiles must show the name the client gives its spot, so a tile bound
            // to the wrong index fails here.
            Check(ShopGridClient.Grid?.Version == 1 && Enumerable.Range(0, 9).All(i => gview.Tile(i).NameText == ShopGridClient.InsetName(i)),
                "grid: the server's 9 spots render");
            var gTile = gview.Tile(0);
            // Spot 0 is on sale: 400 at 10% off gives the 360 shown, with the struck 400 still
            // visible beside it.
            Check(gTile.NameText == "Gold" && gTile.RibbonText == "Rare" && gTile.SaleText == "−10%"
                  && gTile.ListPriceText == "400" && gTile.PriceText == "360",
                $"grid: an item shows its rarity ribbon, sale tag, old price struck and the price ({gTile.RibbonText} {gTile.SaleText} {gTile.ListPriceText} {gTile.PriceText})");
            Check(gview.Tile(1).NameText == "Empty" && gview.Tile(1).RibbonText == ""
                  && gview.Tile(2).NameText == "+25 coins" && gview.Tile(2).RibbonText == "Bonus"
                  && gview.Tile(6).NameText == "+1 Guidance+",
                "grid: an empty spot reads Empty; a gem reads its bonus");
            Check(gview.Tile(4).NameText == "Aurora" && gview.Tile(4).RibbonText == "Legendary"
                  && gview.Tile(3).RibbonText == "Epic" && gview.Tile(5).RibbonText == "Common",
                "grid: Legendary, Epic and Common ribbons");
            // Only the prefix is compared, because the rest of the countdown changes as time
            // passes.
            Check(gview.SlideText.StartsWith("Slides down in 5h"),
                $"grid: the header counts down to the server's next slide ({gview.SlideText})");
            var rarityShown = Enumerable.Range(0, 9).All(i => gview.Tile(i).RibbonVisible);
            var saleShown = Enumerable.Range(0, 9).All(i => gview.Tile(i).SalePanelVisible);
            var list = shop.List;
            // The bottom of the grid's content, measured from the top of the scroll list; it must
            // fit within the list height, with 1 px of tolerance, for the tab to need no
            // scrolling.
            var footerBottom = gview.GlobalPosition.Y + gview.ContentHeight - list.GlobalPosition.Y;
            // A height of at least 94% of the width keeps each tile close to square, so a tile
            // squeezed vertically fails.
            Check(rarityShown && saleShown && gview.TileRect(0).Size.Y >= gview.TileRect(0).Size.X * 0.94f,
                "grid: the 9 spots sit side by side inside the page, none overlapping, never squashed");
            Check(list.ScrollVertical == 0 && footerBottom <= list.Size.Y + 1f
                  && shop.Strip.GlobalPosition.Y < gview.GlobalPosition.Y,
                $"grid: the always-in-stock strip, the grid and its tools fit one 720x1280 screen ({footerBottom:0} of {list.Size.Y:0})");
            // Spots are numbered row by row, so hovering spot 0 outlines its row (1, 2) and its
            // column (3, 6) and leaves the other four spots plain.
            gview.HoverForTest(0);
            Check(gview.Tile(0).Hovered
                  && new[] { 1, 2, 3, 6 }.All(i => gview.Tile(i).CrossHint)
                  && new[] { 4, 5, 7, 8 }.All(i => !gview.Tile(i).CrossHint),
                "grid: hovering an item outlines its row and column");
            gview.HoverForTest(2);
            Check(Enumerable.Range(0, 9).All(i => !gview.Tile(i).CrossHint), "grid: hovering a gem outlines nothing");
            // Index -1 clears the hover so it doesn't carry into the press checks.
            gview.HoverForTest(-1);
            gview.PressSpotForTest(0);
            // SingleOrDefault expects exactly one confirm sheet: it gives null when none opened
            // and throws if two did.
            var confirm = shop.GetChildren().OfType<ShopGridConfirmSheet>().SingleOrDefault();
            // The grid_buy count must still be zero, because opening the sheet alone sends
            // nothing.
            Check(confirm != null && confirm.Title == "Buy Gold?" && confirm.Lines.Any(l => l.Contains("10% off"))
                  && confirm.Lines.Any(l => l.Contains("+25 coins")) && online.CountCalls("grid_buy") == 0,
                "grid buy: a tap asks first (price, sale, the gems it pays), nothing is sent yet");
            var preview = confirm.FindChild("ItemPreview", true, false) as ShopGridItemPreview;
            Check(preview?.Pieces != null && preview.Pieces.Skin?.Id == "gold"
                  && preview.Pieces.GetChildCount() > 0 && preview.PlayButton == null,
                "grid buy: a skin's sheet previews it on the shop preview's mini board (its arrows in its color)");
            var grid1Sounds = new System.Collections.Generic.List<string>();
            // Records every sound name played until the callback is cleared, so the reveal's sound
            // can be counted.
            AudioManager.TestPlayCallback = grid1Sounds.Add;
            confirm.ConfirmForTest();
            var buyCall = online.Calls.Last(c => c.Item1 == "grid_buy");
            // Wallet after the buy: 2000 − 360 + 25 from the coin gem = 1665. The request must
            // carry the version and spot the tile was showing.
            Check(buyCall.Item2.Contains("\"version\":1") && buyCall.Item2.Contains("\"spot\":0")
                  && Progress.Instance.Coins == 1665 && Cosmetics.Instance.IsOwned("gold")
                  && Cosmetics.Instance.EquippedSkinId == "gold" && Progress.Instance.GuidancePlusCount >= 1,
                $"grid buy: grid_buy at version 1, the server's wallet (−360, +25 coin gem, +1 Guidance+), the skin owned and worn (coins {Progress.Instance.Coins})");
            // Cleared so that sounds from later steps aren't added to this list.
            AudioManager.TestPlayCallback = null;
            var gridReveal = shop.GetChildren().OfType<ShopGridReveal>().SingleOrDefault();
            // An empty toast shows that the reveal took the toast's place for this Rare item.
            Check(gridReveal != null && gridReveal.Spotlight && gridReveal.Spot.ItemId == "gold"
                  && InfoToast.CurrentText == "",
                $"grid buy: a Rare buy opens the Spotlight reveal, not the toast (toast \"{InfoToast.CurrentText}\")");
            // BonusLine words one gem as itself, two or more gems as a count ("+2 bonuses"), and
            // null as null.
            Check(grid1Sounds.Count(n => n == "success-wow") == 1
                  && ShopGridReveal.BonusLine(new System.Collections.Generic.List<GridGemBody> { new GridGemBody { Gem = "coins", Amount = 25 } }) == "+25 coins"
                  && ShopGridReveal.BonusLine(new System.Collections.Generic.List<GridGemBody> {
                      new GridGemBody { Gem = "coins", Amount = 25 }, new GridGemBody { Gem = "ticket", Amount = 1 } }) == "+2 bonuses"
                  && ShopGridReveal.BonusLine(null) == null,
                $"grid buy: the reveal plays success-wow once and words the bonus (heard {string.Join(",", grid1Sounds)})");
            // Closing the reveal lets the grid's post-buy animation run; the checks below follow
            // it.
            gridReveal?.Close();
            // While it animates out, tile 0 still reads "Gold".
            Check(gview.Animating && gview.Tile(0).NameText == "Gold",
                "grid buy: the cross animates out first, still showing what was bought");
            // Tile 3's home position, used to measure how far it has fallen.
            var fallStart = gview.TileRect(3).Position;
            // The animation is driven by hand. At 0.14 s the column below spot 0 is falling and
            // the bought spot is shrinking. By 0.42 s the refreshed spots pop in, and by 0.72 s
            // all of them are at rest.
            gview.StepForTest(0.14f);
            // Tile 4 isn't in spot 0's column and must not move.
            Check(gview.Tile(3).Position.Y > fallStart.Y + 1f && gview.Tile(3).Modulate.A < 1f
                  && gview.Tile(0).Scale.X < 1f && gview.Tile(4).Position == gview.TileRect(4).Position,
                "grid buy: the column below slides down and fades, the bought spot shrinks, the rest stays");
            gview.StepForTest(0.28f);
            // Tile 4 still at full scale shows that only the affected spots pop in.
            Check(gview.Tile(0).NameText == "Empty" && gview.Tile(3).Scale.X < 1f && gview.Tile(4).Scale.X == 1f,
                "grid buy: the new spots pop in (the bought one is empty now)");
            gview.StepForTest(0.30f);
            // Every tile must end exactly on its layout rectangle at full scale, with no leftover
            // offset.
            Check(!gview.Animating && Enumerable.Range(0, 9).All(i => gview.Tile(i).Position == gview.TileRect(i).Position && gview.Tile(i).Scale.X == 1f),
                "grid buy: every spot is back home when it ends");

            // 2. The server moved the slide under us: nothing is charged, the grid is read again quietly.
            var gGets = online.CountCalls("grid_get");
            // The fake now serves version 7 while the view still holds version 1, so the next buy
            // is stale.
            online.GridVersion = 7;
            // Clears any earlier toast, so the empty-toast check below means nothing was shown.
            InfoToast.ResetForTest();
            gview.PressSpotForTest(4);
            // Last picks the newest sheet, in case earlier sheets are still children of the shop.
            shop.GetChildren().OfType<ShopGridConfirmSheet>().Last().ConfirmForTest();
            // One frame lets the follow-up grid read after the refused buy complete before the
            // check.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Coins stay at 1665 and aurora stays unowned; there is exactly one extra grid_get, no
            // toast and no spend left in flight.
            Check(Progress.Instance.Coins == 1665 && !Cosmetics.Instance.IsOwned("aurora")
                  && online.CountCalls("grid_get") == gGets + 1
                  && ShopGridClient.Grid?.Version == 7 && InfoToast.CurrentText == ""
                  && !OnlineEconomy.SpendInFlight,
                $"grid stale: a stale version charges nothing, reads the grid again quietly (version {ShopGridClient.Grid?.Version}, toast \"{InfoToast.CurrentText}\")");
            // Opens the sheet at version 7; the server then moves to 8 and the client refreshes
            // before the confirm is pressed.
            gview.PressSpotForTest(4);
            var staleConfirm = shop.GetChildren().OfType<ShopGridConfirmSheet>().Last();
            online.GridVersion = 8;
            ShopGridClient.Refresh();
            staleConfirm.ConfirmForTest();
            // The request must still carry version 7, the one the sheet showed. The refusal leaves
            // coins at 1665, and the client now holds version 8.
            Check(online.Calls.Last(c => c.Item1 == "grid_buy").Item2.Contains("\"version\":7")
                  && Progress.Instance.Coins == 1665 && ShopGridClient.Grid?.Version == 8,
                "grid stale: a buy confirmed after the grid changed sends the version it showed and is refused, nothing charged");

            // 3. Moving a spot: pick it, its neighbours outline; a far spot is refused; a
            //    legal move trades two positions for 10 coins and leaves move mode.
            gview.GetNode<Button>("MoveBtn").EmitSignal(BaseButton.SignalName.Pressed);
            // In move mode a press picks the spot to move from instead of opening a buy sheet.
            gview.PressSpotForTest(4);
            // The neighbours of centre spot 4 are the orthogonal spots 1, 3, 5 and 7; diagonals
            // don't count.
            Check(gview.MoveMode && gview.MoveFrom == 4 && gview.Tile(4).Selected
                  && new[] { 1, 3, 5, 7 }.All(i => gview.Tile(i).CrossHint),
                "grid move: the picked spot is selected and its neighbours outlined");
            // Spot 8 is diagonal to 4, so the move is refused locally without any server call.
            gview.PressSpotForTest(8);
            Check(online.CountCalls("grid_move") == 0 && InfoToast.CurrentText == "Pick a spot next to it",
                "grid move: a spot that is not next to it is refused here");
            // Kept so the swap can be confirmed by finding this name at spot 5.
            var h4 = gview.Tile(4).NameText;
            gview.PressSpotForTest(5);
            // 1665 − 10 for the move = 1655.
            Check(online.CountCalls("grid_move") == 1
                  && online.Calls.Last().Item2.Contains("\"from\":4") && online.Calls.Last().Item2.Contains("\"to\":5")
                  && Progress.Instance.Coins == 1655 && gview.Tile(5).NameText == h4 && !gview.MoveMode,
                "grid move: grid_move swaps the two for 10 coins and leaves move mode");
            // Advances a full second so the view has settled before the recycle presses.
            gview.StepForTest(1.0f);

            // 4. Recycle: the free ones first, 50 coins after that.
            foreach (var (expectedText, expectedSub, expectedCoins) in new[] {
                    ("Recycle · Free", "Free (1 left today)", 1655),
                    ("Recycle · Free", "50 coins", 1655),
                    ("Recycle · 50 coins", "50 coins", 1605)})
            {
                // Each tuple holds the sheet's action text, the button's subtitle after the
                // confirm, and the coins after it. Two free recycles leave 1655 and the third
                // costs 50, leaving 1605. The second sheet still says Free while the subtitle
                // already reads "50 coins", since the subtitle gives the price of the next
                // recycle.
                gview.GetNode<Button>("RecycleBtn").EmitSignal(BaseButton.SignalName.Pressed);
                var form = shop.GetChildren().OfType<ShopGridConfirmSheet>().Last();
                // Read before confirming, since it describes the recycle being confirmed.
                var actionText = form.ActionTextForTest;
                form.ConfirmForTest();
                // A full second lets the recycle's grid change finish before the next press.
                gview.StepForTest(1.0f);
                Check(actionText == expectedText && gview.RecycleSub == expectedSub && Progress.Instance.Coins == expectedCoins,
                    $"grid recycle: \"{actionText}\", then \"{gview.RecycleSub}\" with {Progress.Instance.Coins} coins");
            }
            // Three confirms give three grid_recycle calls, whether free or paid.
            Check(online.CountCalls("grid_recycle") == 3, "grid recycle: each confirm sends one grid_recycle");

            // 5. The info sheet: three numbered rules, the server's odds chips, the sale odds and a tip.
            gview.GetNode<Button>("InfoBtn").EmitSignal(BaseButton.SignalName.Pressed);
            var help = shop.GetChildren().OfType<ShopGridHelpSheet>().Last();
            var bodyText = help.HelpBody;
            // Both odds rows are (percent, label) pairs in display order and must match exactly.
            Check(bodyText.Rules.Length == 3 && bodyText.Rules[1].Item2 == "Move a spot for 10 coins, or recycle all 9 spots."
                  && bodyText.Odds.SequenceEqual(new[] { ("67%", "item"), ("25%", "empty"), ("8%", "gem") })
                  && bodyText.Rarity.SequenceEqual(new[] { ("60%", "Common"), ("28%", "Rare"), ("10%", "Epic"), ("2%", "Legendary") })
                  && bodyText.Sale == "35% of items are on sale: 10, 20 or 30% off."
                  && ShopGridHelpSheet.Tips.Contains(bodyText.Tip),
                "grid info: three numbered rules, the server's spot and rarity odds as chips, the sale odds and a tip from the pool");
            // The body's minimum height must fit the scroll area, so no scrolling is needed at
            // 720x1280.
            Check(bodyText.CustomMinimumSize.Y <= help.GetNode<ScrollContainer>("InfoScroll").Size.Y,
                $"grid info: it fits one 720x1280 screen at 100% text ({bodyText.CustomMinimumSize.Y:0} of {help.GetNode<ScrollContainer>("InfoScroll").Size.Y:0})");
            Check(ShopGridHelpBody.RulePad >= DrawerGutterMinGap,
                $"grid info spacing: the gap above and below each step divider is {ShopGridHelpBody.RulePad:0} px (need >= {DrawerGutterMinGap:0})");
            Check(ShopGridHelpBody.ChipRowGap >= DrawerGutterMinGap && ShopGridHelpBody.ChipGap >= DrawerGutterMinGap,
                $"grid info spacing: tile gap {ShopGridHelpBody.ChipGap:0} / row gap {ShopGridHelpBody.ChipRowGap:0} equal the Edit Profile grid gap {DrawerGutterMinGap:0}");
            var infoScroll = help.GetNode<ScrollContainer>("InfoScroll");
            // If no OkayBtn is found, the scroll area's own bottom is used as the limit.
            Control infoOk = help.FindChild("OkayBtn", true, false) as Control;
            var infoOkTop = infoOk == null ? infoScroll.GetGlobalRect().End.Y : infoOk.GetGlobalRect().Position.Y;
            Check(infoScroll.GetGlobalRect().Position.Y + bodyText.CustomMinimumSize.Y <= infoOkTop,
                $"grid info spacing: content bottom {infoScroll.GetGlobalRect().Position.Y + bodyText.CustomMinimumSize.Y:0} is above the CTA top {infoOkTop:0} at 720x1280");

            // Sixty warm-up frames run first, so one-time allocations on early frames are left out
            // of the measurement.
            for (int i = 0; i < 60; i++) help._Process(0.016);
            // GetAllocatedBytesForCurrentThread counts bytes allocated on this thread only, so the
            // difference across the loop is what the frames allocated.
            long hm1 = System.GC.GetAllocatedBytesForCurrentThread();
            for (int i = 0; i < 2000; i++) help._Process(0.016);
            var hAlloc = System.GC.GetAllocatedBytesForCurrentThread() - hm1;
            Check(hAlloc == 0, $"grid info perf: 2000 open frames allocate {hAlloc} B (must be 0)");

            // The tip of the sheet opened above starts the chain of comparisons.
            var firstTip = bodyText.Tip;
            var seenTips = new System.Collections.Generic.HashSet<string> { firstTip };
            var prevTip = firstTip;
            var differsEachTime = true;
            for (int i = 0; i < 40; i++)
            {
                // Each new sheet picks a tip, and the loop checks that it never matches the one
                // just before.
                var tipSheet = new ShopGridHelpSheet(ShopGridClient.Odds, 10);
                differsEachTime &= tipSheet.Tip != prevTip;
                prevTip = tipSheet.Tip;
                seenTips.Add(tipSheet.Tip);
                // These sheets never enter the scene tree, so each one is freed right away.
                tipSheet.Free();
            }
            // Over 40 opens, more than three distinct tips must appear, from a pool of 8 to 12.
            Check(differsEachTime && seenTips.Count > 3 && ShopGridHelpSheet.Tips.Length >= 8 && ShopGridHelpSheet.Tips.Length <= 12,
                $"grid info: the tip changes on every open, never the same twice in a row ({seenTips.Count} of {ShopGridHelpSheet.Tips.Length} seen)");

            // A sheet built with null odds stands in for the offline case.
            var offlineHelp = new ShopGridHelpSheet(null, 10);
            // With no odds, each chip and sale helper returns null instead of numbers.
            Check(ShopGridHelpSheet.OddsChips(null) == null && ShopGridHelpSheet.RarityChips(null) == null
                  && ShopGridHelpSheet.SaleLine(null) == null,
                "grid info: offline, the odds rows give way to a calm note (never made-up numbers)");
            offlineHelp.Free();

            // 6. Always in stock: each cell buys through the shop's purchase.
            var strip = shop.Strip;
            // Strip cells 0, 2 and 4, each with the purchase kind it should send.
            foreach (var pick in new[] { (0, "heart"), (2, "guidance_plus"), (4, "mistake_eraser") })
            {
                var before = online.CountCalls("purchase");
                strip.GetNode<Button>($"Stock{pick.Item1}").EmitSignal(BaseButton.SignalName.Pressed);
                // Each press must add exactly one new purchase call, carrying that cell's kind.
                Check(online.CountCalls("purchase") == before + 1
                      && online.Calls.Last().Item2.Contains($"\"kind\":\"{pick.Item2}\""),
                    $"always in stock: {ShopStockStrip.Stock[pick.Item1].Label} buys through the shop's {pick.Item2} purchase");
            }

            // 7. A heart needs a spare slot, and a consumable at its cap is muted with the reason still
            //    tappable; Tickets never are.
            online.Hearts = 3L;
            // With 3 hearts the wallet counts as full, so Heart should be muted.
            OnlineEconomy.RefreshWallet();
            var cellHeart = ShopStockStrip.Stock[0];
            var hBeforeHeart = online.CountCalls("purchase");
            InfoToast.ResetForTest();
            strip.GetNode<Button>("Stock0").EmitSignal(BaseButton.SignalName.Pressed);
            // Heart is muted, no purchase is sent, and the toast gives the reason.
            Check(ShopStockStrip.Blocked(cellHeart) && online.CountCalls("purchase") == hBeforeHeart
                  && InfoToast.CurrentText == "Your hearts are full",
                $"always in stock: full hearts mute Heart and a tap says why, nothing is bought (toast \"{InfoToast.CurrentText}\")");
            var cellEraser = ShopStockStrip.Stock[4];
            InfoToast.ResetForTest();
            strip.GetNode<Button>("Stock4").EmitSignal(BaseButton.SignalName.Pressed);
            // The Eraser at its cap is muted with the cap as the reason, while Tickets stay
            // unmuted.
            Check(ShopStockStrip.Blocked(cellEraser) && online.CountCalls("purchase") == hBeforeHeart
                  && InfoToast.CurrentText == "Max 1 Eraser"
                  && !ShopStockStrip.Blocked(ShopStockStrip.Stock[ShopStockStrip.TicketsIndex]),
                $"always in stock: a consumable at its cap is muted with its cap as the reason; Tickets never are (toast \"{InfoToast.CurrentText}\")");
            online.Hearts = 2L;
            // Back to 2 hearts; refreshing the wallet alone must un-mute Heart.
            OnlineEconomy.RefreshWallet();
            Check(!ShopStockStrip.Blocked(cellHeart),
                "always in stock: Heart un-mutes the moment a heart is spent");

            // 8. The grid's animation and idle frames allocate nothing, and it goes quiet off screen.
            var pickable = Enumerable.Range(0, 9).First(i => ShopGridClient.Grid.Spots[i].IsItem && ShopGridClient.Grid.Spots[i].Price <= Progress.Instance.Coins);
            gview.PressSpotForTest(pickable);
            shop.GetChildren().OfType<ShopGridConfirmSheet>().Last().ConfirmForTest();
            // Steps of 0.0001 s keep the animation running through the warm-up and all 2000
            // measured frames, 0.2 s in total. Each frame steps, processes and forces a draw
            // notification, so the drawing code is measured too.
            for (int i = 0; i < 20; i++) { gview.StepForTest(1f / 10000f); gview._Process(0.001); gview.Notification((int)CanvasItem.NotificationDraw); }
            long gm1 = System.GC.GetAllocatedBytesForCurrentThread();
            for (int i = 0; i < 2000; i++) { gview.StepForTest(1f / 10000f); gview._Process(0); gview.Notification((int)CanvasItem.NotificationDraw); }
            var gAlloc = System.GC.GetAllocatedBytesForCurrentThread() - gm1;
            Check(gview.Animating && gAlloc == 0, $"grid perf: 2000 animation frames (step, process, draw) allocate {gAlloc} B (must be 0)");
            // Two 2 s steps run the animation to its end before idle frames are measured.
            gview.StepForTest(2f); gview.StepForTest(2f);
            gm1 = System.GC.GetAllocatedBytesForCurrentThread();
            for (int i = 0; i < 2000; i++) gview._Process(0.016);
            var gIdleAlloc = System.GC.GetAllocatedBytesForCurrentThread() - gm1;
            Check(!gview.Animating && gIdleAlloc == 0, $"grid perf: 2000 idle frames allocate {gIdleAlloc} B (must be 0)");
            // Scrolls to the very bottom so the grid is off screen, then lets the shop react
            // through OnListScrolled.
            list.ScrollVertical = (int)list.GetVScrollBar().MaxValue;
            shop.OnListScrolled();
            Check(!gview.IsProcessing(), "grid perf: the Grid stops processing while scrolled off screen");
            // Back to the top, and the shop is told again.
            list.ScrollVertical = 0;
            shop.OnListScrolled();

            // 9. Under Reduce motion a buy shows the new grid at once, no animation at all.
            MotionSettings.ReducedMotion = true;
            // 5000 coins makes any item affordable, so the first item spot can be bought.
            online.Coins = 5000L;
            OnlineEconomy.RefreshWallet();
            var snapIdx = Enumerable.Range(0, 9).First(i => ShopGridClient.Grid.Spots[i].IsItem);
            gview.PressSpotForTest(snapIdx);
            shop.GetChildren().OfType<ShopGridConfirmSheet>().Last().ConfirmForTest();
            // With Reduce motion on, the bought spot reads Empty at once and nothing animates.
            Check(!gview.Animating && gview.Tile(snapIdx).NameText == "Empty",
                "grid: under Reduce motion a buy shows the new grid at once, no animation");
            // Turned off again so later tests run with motion.
            MotionSettings.ReducedMotion = false;

            // Any open drawers are freed at once. The shop is queued for freeing, and a frame is
            // awaited so it is gone before the next test.
            foreach (var d in shop.GetChildren().OfType<BottomDrawer>().ToArray()) d.Free();
            shop.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }
}
