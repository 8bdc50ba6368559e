/*
 * Runs two async checks on the AutoFlowTest class. The Par Freeze check covers star scoring of
 * cleared runs against the par clock, buying a freeze through a fake economy, which started runs
 * carry a held freeze, and the win card's status line before and after a server answer. The player
 * card check covers encoding and parsing the look string, re-sending the look on equip or sign-in,
 * shop deep links from the card's gear tiles, and card spacing at two content scales. Both change
 * shared singletons, so the economy, cosmetics, avatar hook and window scale are put back before
 * each check ends.
 */
using Godot;
using ArrowFlow.UI;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest
    {
        private async Task CheckParFreeze()
        {
            // Par is read from a fresh three-heart Softcore run holding no freezes, so every
            // boundary below is measured from the level's own par.
            var level = AuthoredLevels.GetLevel(12);
            var par = new GameState(level, new RunSetup(RunMode.Softcore, 3, 3, null, 0, null, 0, 0, 0)).ParSeconds;
            // One held freeze and a clear 1 s over par; the last two arguments are the ones varied
            // below as a blocked tap and a hint.
            var state = ClearAt(level, HeldParFreezes(1), par + 1, 0, 0);
            // Without an argument ComputeStars gives the plain 2★. With 0 or 2 as the argument,
            // the level is below 3★, so the held freeze lifts the result to 3★ and is reported as
            // used.
            Check(state.IsComplete && state.ComputeStars() == 2
                  && state.SaversNeeded().ParFreeze
                  && state.ComputeStars(0) == new StarOutcome(3, new StarSavers(true, false))
                  && state.ComputeStars(2) == new StarOutcome(3, new StarSavers(true, false)),
                "par freeze: 1 s over par with one held → a new 3★, spent");
            // With 3 passed, the freeze would gain nothing, so the outcome stays the plain 2★ with
            // no savers.
            Check(state.ComputeStars(3) == new StarOutcome(2, default(StarSavers)),
                "par freeze: never spent when the level already has 3★ (the plain 2★ stands)");
            // The window is inclusive at 5 s: par + 5 still counts, par + 5.01 does not.
            Check(ClearAt(level, HeldParFreezes(1), par + 5, 0, 0).ComputeStars(0).Used.ParFreeze
                  && !ClearAt(level, HeldParFreezes(1), par + 5 + 0.01, 0, 0).ComputeStars(0).Used.ParFreeze,
                "par freeze: covers up to exactly 5 s over par, not a hair more");
            // Each clause removes one condition in turn: no freeze held, an on-time clear, one
            // blocked tap, one hint.
            Check(ClearAt(level, HeldParFreezes(0), par + 1, 0, 0).ComputeStars(0) == new StarOutcome(2, default(StarSavers))
                  && ClearAt(level, HeldParFreezes(1), par, 0, 0).ComputeStars(0) == new StarOutcome(3, default(StarSavers))
                  && ClearAt(level, HeldParFreezes(1), par + 1, 1, 0).ComputeStars(0).Stars < 3
                  && ClearAt(level, HeldParFreezes(1), par + 1, 0, 1).ComputeStars(0).Stars < 3,
                "par freeze: not without one, not when on time, not with a blocked tap or a hint");
            Check(Consumable.ParFreeze.PriceCoins == 30 && !Consumable.SoldInRun(Consumable.ParFreeze),
                "par freeze: 30 coins, max 1, home Shop only");
            // The fake economy starts at 100 coins, so one 30-coin purchase must leave exactly 70.
            using (var economy = new FakeEconomy { Coins = 100 })
            {
                OnlineEconomy.RefreshWallet(null);
                var shop = new ShopPanel();
                AddChild(shop);
                await WaitFrames(1);
                // The button lookup may find nothing; the null-conditional keeps the test running
                // so the check below reports it instead of throwing.
                var buy = StockButton(shop, Consumable.ParFreeze);
                buy?.EmitSignal("pressed");
                // Two frames let the purchase update the economy, Progress and the row's max state
                // before they are read.
                await WaitFrames(2);
                Check(buy != null && economy.Coins == 70 && economy.ParFreeze == 1
                      && Progress.Instance.ParFreezeCount == 1
                      && ShopConsumableRow.Maxed(Consumable.ParFreeze)
                      && ShopConsumableRow.MaxLabel(Consumable.ParFreeze) == "Max 1",
                    $"par freeze shop: one buy at 30 coins, then Max 1 (coins {economy.Coins}, held {Progress.Instance.ParFreezeCount})");
                shop.QueueFree();

                // Casual runs are started in both modes and each run's SaversNeeded shows whether
                // the held freeze went along.
                var manager = GameManager.Instance;
                manager.StartCasual(level.Id, RunMode.Softcore, null);
                var softcoreHolds = RequireState(manager.CurrentState).SaversNeeded().ParFreeze;
                manager.StartCasual(level.Id, RunMode.Hardcore, null);
                var hardcoreHolds = RequireState(manager.CurrentState).SaversNeeded().ParFreeze;
                manager.StartDailyChallenge(RunMode.Softcore);
                var daily = RequireState(manager.CurrentState);
                // The Daily is played through with its clock 1 s over par, a clear a held
                // freeze would cover.
                var dailySolution = BoardSolver.Solve(daily.Level.CreateGrid())!;
                daily.Tap(dailySolution[0]);
                // The tick falls after the first tap and before the rest, so the clear lands at
                // par + 1.
                daily.Tick(daily.ParSeconds + 1);
                foreach (var id in dailySolution.Skip(1)) daily.Tap(id);
                Check(softcoreHolds && hardcoreHolds, "par freeze: a held one rides Softcore and Hardcore runs");
                // For the Daily, ComputeStars(0) must equal the plain stars with no savers, even
                // though the clear is slow enough for a freeze to cover.
                Check(daily.IsComplete && daily.SaversNeeded() == default(StarSavers)
                      && daily.ComputeStars(0) == new StarOutcome(daily.ComputeStars(), default(StarSavers)),
                    "par freeze: the Daily's run holds none, so a slow Daily clear stays its plain stars");
                // A plain casual run replaces the Daily in the manager before the card checks.
                manager.StartCasual(1, RunMode.Softcore, null);

                var card = new CompletePanel();
                // The card is built from the earlier 1 s-over-par clear with its freeze-lifted
                // outcome, in the Checking sync state.
                card.Configure(state, false, 5, CompletePanel.SyncState.Checking, state.ComputeStars(2));
                AddChild(card);
                await WaitFrames(1);
                Check(card.StatusLine == "Par Freeze used · Checking…",
                    $"par freeze win card: the status line notes it (got \"{card.StatusLine}\")");
                // The server's answer replaces the local one: the note stays only while
                // ParFreezeUsed is true.
                card.ApplyServerResult(new SubmitLevelResponseBody { Valid = true, Stars = 3, CoinsGranted = 5, ParFreezeUsed = true });
                Check(card.StatusLine == "Par Freeze used",
                    $"par freeze win card: the server's answer keeps the note (got \"{card.StatusLine}\")");
                card.ApplyServerResult(new SubmitLevelResponseBody { Valid = true, Stars = 2, CoinsGranted = 0, ParFreezeUsed = false });
                Check(card.StatusLine == "", "par freeze win card: no note when the server did not spend it");
                card.QueueFree();

                // The bought freeze is taken back and the caches reset, so later checks do not see
                // a held freeze.
                economy.ParFreeze = 0;
                OnlineEconomy.RefreshWallet(null);
                ResetEconomyCaches();
                await WaitFrames(1);
            }
        }

        private async Task CheckPlayerCardPolish(Control host)
        {
            var frame = AvatarFrames.FromKey("orbit");
            // The look string is pipe-separated key:value words, with the avatar number written as
            // two digits.
            var look = AvatarArt.ToServerValue(7, frame, "ember", "whisper-trail");
            Check(look == "avatar:07|frame:orbit|skin:ember|trail:whisper-trail"
                  && AvatarArt.ParseServerValue(look) == (7, frame),
                $"card polish sync: ToServerValue writes skin and trail words and still reads back avatar and frame ({look})");
            // Default skin, no effect and ids that fail validation add no words, so older clients
            // see an unchanged value.
            Check(AvatarArt.ToServerValue(7, frame, "default", "none") == "avatar:07|frame:orbit"
                  && AvatarArt.ToServerValue(3, 0, null, null) == "avatar:03"
                  && AvatarArt.ToServerValue(3, 0, "Bad Id!", "") == "avatar:03",
                "card polish sync: the default skin, no effect and a malformed id add nothing (the old form, byte for byte)");
            // Parsing ignores word order and unknown words, reading only avatar and frame; a
            // missing frame gives 0.
            Check(AvatarArt.ParseServerValue("avatar:03|frame:orbit") == (3, frame)
                  && AvatarArt.ParseServerValue("avatar:05") == (5, 0)
                  && AvatarArt.ParseServerValue("skin:ember|avatar:04|trail:x") == (4, 0),
                "card polish sync: old values parse as before, and the new words never disturb the avatar or frame");

            var sent = new List<string>();
            // The hook records each look that would be sent and reports success, so no network
            // call is made.
            NetworkService.SetAvatarForTest = value =>
            {
                sent.Add(value);
                return true;
            };
            var shop = new ShopPanel();
            try
            {
                // The ember skin is marked owned first so its row offers equip.
                Cosmetics.Instance.ApplyServerOwned(new[] { new Cosmetics.ServerOwnedItem("skin", "ember", 0, 0) });
                AddChild(shop);
                await WaitFrames(1);
                // Sends from opening the shop are dropped, so the count below reflects only the
                // equip.
                sent.Clear();
                // The path depends on the shop's child order: ScrollContainer at index 1, then its
                // margin and list. A layout change there breaks this lookup.
                shop.GetChild<ScrollContainer>(1).GetChild<MarginContainer>(0).GetChild<VBoxContainer>(0)
                    .GetChildren().OfType<ShopItemRow>().First(r => r.Skin.Id == "ember")
                    .GetChild<Button>(0).EmitSignal(BaseButton.SignalName.Pressed);
                Check(Cosmetics.Instance.EquippedSkinId == "ember" && sent.Count == 1
                      && sent[0].Contains("|skin:ember", StringComparison.Ordinal),
                    $"card polish sync: equipping a skin re-sends the look with its skin word ({string.Join(" / ", sent)})");
                var settings = UserSettings.Instance;
                var current = AvatarArt.ToServerValue(settings.AvatarId, settings.FrameId,
                    Cosmetics.Instance.EquippedSkinId, Cosmetics.Instance.EquippedEffectId);
                // Matching avatar_url means no sync, a bare avatar value differs from the full
                // look so it needs one, and text that is not JSON gives no sync.
                Check(!NetworkService.NeedsLookSync(settings, "{\"user\":{\"avatar_url\":\"" + current + "\"}}")
                      && NetworkService.NeedsLookSync(settings, $"{{\"user\":{{\"avatar_url\":\"avatar:{settings.AvatarId:00}\"}}}}")
                      && !NetworkService.NeedsLookSync(settings, "not json"),
                    $"card polish sync: sign-in re-sends only when the account's avatar_url is not this device's look ({current})");
            }
            finally
            {
                // The hook, cosmetics and owned list are reset even if a check throws, so later
                // tests send through the real path.
                NetworkService.SetAvatarForTest = null;
                shop.QueueFree();
                Cosmetics.Instance.ResetAll();
                Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
                await WaitFrames(1);
            }

            // The gear tiles open the Shop, so it is unlocked here by reporting a 3★ completion of
            // level 9 when needed.
            if (!Progress.Instance.ShopUnlocked)
                Progress.Instance.ReportCompletion(9, 3, RunMode.Softcore);
            // Each tuple pairs a gear button index with the kind of tile it should open; the key
            // is used only in the message.
            foreach (var (gear, kind, key) in new[] { (1, "skin", "ocean"), (2, "trail", "ember"), (0, "frame", "orbit") })
            {
                // The card JSON is edited to carry the ocean skin so the skin tile has something
                // to show.
                var sheet = await OpenV2(host,
                    V2Json("Pounder", false, false, false, false, false, 0, 0, true, 0, "US", 14)
                        .Replace("\"skin\":\"\"", "\"skin\":\"ocean\""), "Pounder", null);
                sheet.GearButton(gear).EmitSignal(BaseButton.SignalName.Pressed);
                await WaitFrames(2);
                var opened = host.GetChildren().OfType<ShopPanel>().FirstOrDefault();
                var row = opened?.FocusedItemRow;
                // Skin and trail tiles must focus the shared grid view; the frame tile must focus
                // a frame pack row.
                var rightRow = kind == "skin" || kind == "trail"
                    ? row != null && row == opened.GridView
                    : row is FramePackRow;
                var scroll = opened?.GetChild<ScrollContainer>(1);
                // A grid row counts as in view when its top lies within the scroll's upper half,
                // with 1 px of slack; a frame row must lie wholly inside the scroll.
                var inView = row != null && scroll != null
                    && (kind != "frame"
                        ? row.GlobalPosition.Y >= scroll.GlobalPosition.Y - 1f
                          && row.GlobalPosition.Y < scroll.GlobalPosition.Y + scroll.Size.Y / 2f
                        : scroll.GetGlobalRect().Encloses(row.GetGlobalRect()));
                Check(rightRow && inView,
                    $"card polish shop: the {kind} tile opens the Shop at {(kind == "frame" ? key : "the Arrow Grid")} ({row?.GetType().Name ?? "no row"}, in view {inView})");
                opened?.QueueFree();
                await CloseV2(sheet);
            }

            var window = GetWindow();
            // The scale is saved before the loop and restored in finally, so a failed check cannot
            // leave the window scaled.
            var previousScale = window.ContentScaleFactor;
            try
            {
                foreach (var factor in new[] { 1f, 1.5f })
                {
                    window.ContentScaleFactor = factor;
                    var sheet = await OpenV2(host,
                        V2Json("Pounder", true, false, false, false, true, 3, 1, true, 12, "US", 14), "Pounder", null);
                    var body = sheet.Body;
                    // The top band ends at whichever of the menu and web rects reaches lower, and
                    // the avatar must start at or below that.
                    var topBandEnd = Mathf.Max(body.MenuRect.End.Y, body.WebRect.End.Y);
                    Check(sheet.ShowsH2h && sheet.ShowsHint && sheet.ShowsRemind
                          && body.AvatarRect.Position.Y >= topBandEnd
                          && body.PlayedRect.End.Y <= body.H2hRect.Position.Y
                          && body.AvatarRect.Size.Y >= 157.5f,
                        $"card polish spacing at {factor}x: the tallest state keeps the avatar {body.AvatarRect} below the top band (ends {topBandEnd}) and above the bar {body.H2hRect}");
                    await CloseV2(sheet);
                }
            }
            finally
            {
                window.ContentScaleFactor = previousScale;
            }
        }

        /// <summary>A three-heart Softcore run holding <paramref name="parFreezes"/> Par Freezes.</summary>
        private static RunSetup HeldParFreezes(int parFreezes) =>
            new(RunMode.Softcore, 3, 3, null, 0, null, 0, parFreezes, 0);

        /// <summary>The run just started; a start that left no run fails loudly here.</summary>
        private static GameState RequireState(GameState state) =>
            state ?? throw new InvalidOperationException("no run was started");
    }
}
