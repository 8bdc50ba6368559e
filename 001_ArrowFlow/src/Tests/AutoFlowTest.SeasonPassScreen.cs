/*
 * Exercises the season pass screen end to end against a stub RPC hook. Every call is recorded in a
 * shared list, and the later checks count or read that list. Static hooks
 * (OnlineEconomy.RpcForTest, Iap.Toast, SandboxStore.DebugBuildForTest,
 * MotionSettings.ReducedMotion, InfoToast) are swapped around the steps that need them. The first
 * screen carries most of the steps: load, purchase paths, drawers, claims, the stale-read guard,
 * chests, a refused claim and the gift's motion. Three more screens are then built in turn, each
 * after the `season` string the stubs answer with has been reassigned, and each is freed before
 * the next is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Billing;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    /// <summary>
    /// Frame waits follow each AddChild and QueueFree so the node enters the tree, answers arrive
    /// and freed screens leave the tree before the next step reads state.
    /// </summary>
    private async Task CheckSeasonPassScreen()
    {
        // Season screen, driven with a stub server: it opens on season_get's
        // answer, draws all 40 tiers (claimed, ready, locked and
        // needs-Premium cells each getting their look), hides Get Premium
        // once the season is bought, and offers Claim all over the ready
        // Premium tiers.
        var calls = new List<(string Rpc, string Payload)>();
        // Both stub servers below capture this variable rather than its value, so the later
        // reassignments change what season_get answers for the screens built afterwards.
        string season = SeasonFixture(6, false, false, "full",
            true, null, null, "ready");
        // A season_claim gets 25 coins and a grid with tiers up to 6 claimed. Any other RPC handed
        // to this callback gets 150 coins plus a ticket and a grid whose last fixture field reads
        // claimed; the chest claim further down gets that second answer.
        OnlineEconomy.RpcForTest = SeasonServer(() => season, calls,
            (rpc, _) => rpc == "season_claim"
                ? SeasonClaimAnswer("{\"kind\":\"coins\",\"amount\":25}",
                    SeasonFixture(6, false, false, "full", true,
                        t => t <= 6 ? "claimed" : "locked", null, "ready"))
                : SeasonClaimAnswer("{\"kind\":\"coins\",\"amount\":150}"
                    + ",{\"kind\":\"tickets\",\"amount\":1}",
                    SeasonFixture(6, false, false, "full", true, null, null, "claimed")));
        // Clears the season the screen class remembers, so the new screen's state can only come
        // from this test's single season_get.
        SeasonPassScreen.Remember(null);
        // Starts at 900 so the later check of 1250 shows the coin pill takes the server's wallet
        // rather than adding 25 to 900 (which would give 925).
        SetCoinBalance(900);
        var season1 = new SeasonPassScreen();
        AddChild(season1);
        // Three frames give the node time to enter the tree, send season_get and draw from the
        // stub's answer.
        await WaitFrames(3);
        Check(season1.State == SeasonPassScreen.ViewState.Ready
                && season1.TierRowsForTest.Count == 40
                && calls.Count(c => c.Rpc == "season_get") == 1,
            $"season screen: opens on season_get's answer with 40 tier rows"
            + $" (state {season1.State}, rows {season1.TierRowsForTest.Count})");
        // Rows are zero-based, so rows[5] is tier 6, rows[4] tier 5 and rows[6] tier 7.
        IReadOnlyList<SeasonPassScreen.TierRow> rows = season1.TierRowsForTest;
        Check(rows[4].FreeLook == SeasonPassScreen.CellLook.Claimed
                && rows[5].FreeLook == SeasonPassScreen.CellLook.Claim
                && rows[6].FreeLook == SeasonPassScreen.CellLook.Locked
                && rows[1].PremiumLook == SeasonPassScreen.CellLook.NeedsPremium,
            "season screen: claimed, ready, locked and needs-Premium cells each get their look");
        Check(season1.CtaVisible && season1.ClaimAllForTest == null
                && season1.GiftWiggles,
            "season screen: without Premium the Get Premium button shows, no Claim all row, and the ready chest's gift wiggles");
        // A positive scroll shows the track started moved towards tier 6 rather than at the top.
        Check(season1.TrackScrollForTest > 0,
            $"season screen: the track opens scrolled to the current tier (scroll {season1.TrackScrollForTest})");
        // Get Premium reads the store's price, and the button opens the
        // store's sheet when a buy starts.
        SandboxStore.DebugBuildForTest = true;
        // With the debug-build flag set, initialising the platform brings up the sandbox store;
        // the frame wait lets its price reach the button.
        Iap.InitPlatform();
        await WaitFrames(1);
        Check(season1.CtaText == "Get Premium · $4.99",
            $"season screen: the button reads the store's price (\"{season1.CtaText}\")");
        InfoToast.ResetForTest();
        // Despite its name, this holds the number of season_get calls so far; the cancel check
        // expects exactly one more.
        int coinsAtBuy = calls.Count(c => c.Rpc == "season_get");
        season1.OnPremium();
        await WaitFrames(1);
        // The sandbox sheet is looked for under the tree's root, not under the screen.
        SandboxStoreSheet open = ((Node)GetTree().Root).GetChildren().OfType<SandboxStoreSheet>().FirstOrDefault();
        Check(Iap.Buying == "com.example.arrowflow.season1premium" && open != null
                && InfoToast.CurrentText != "Premium is coming soon",
            $"season screen: Get Premium starts a purchase of the season product (buying {Iap.Buying ?? "nothing"}, toast \"{InfoToast.CurrentText}\")");
        Check(season1.CtaText == "Get Premium · …",
            $"season screen: the button reads … while the purchase runs (\"{season1.CtaText}\")");
        // Cancelling the store's sheet ends the purchase, and the screen
        // re-reads the season.
        open?.GetNode<Button>("SandboxCancelBtn").EmitSignal(BaseButton.SignalName.Pressed);
        Check(Iap.Buying == null
                && calls.Count(c => c.Rpc == "season_get") == coinsAtBuy + 1,
            "season screen: when the purchase ends the screen re-reads the season (a bought Premium shows at once)");
        // Both resets leave no store, which the next OnPremium call depends on.
        Iap.ResetForTest();
        SandboxStore.DebugBuildForTest = null;
        // Without a store to buy from, Get Premium says where the product is
        // sold.
        await WaitFrames(1);
        var toasts = new List<string>();
        // The original toast sink is kept and put back after the drawer checks, so later toasts go
        // to InfoToast again.
        Action<string> restoreToast = Iap.Toast;
        Iap.Toast = toasts.Add;
        season1.OnPremium();
        // The button still shows $4.99 after the store reset, so the price read earlier stays on
        // the button.
        Check(toasts.SequenceEqual(new[] { "Coins are sold in the iPhone app, and soon on shop.example" })
                && season1.CtaText == "Get Premium · $4.99",
            $"season screen: without a store Get Premium says where it is sold, like the Vault (\"{string.Join(" | ", toasts)}\")");
        // A Premium cosmetic opens its preview drawer, whose action is the
        // same Get Premium buy.
        rows[1].PressForTest(true);
        // SingleOrDefault throws if more than one reward sheet is open, so this also checks that
        // exactly one drawer opened.
        var drawer = ((Node)season1).GetChildren().OfType<SeasonRewardSheet>().SingleOrDefault();
        Check(drawer != null && drawer.NameText == "Flag Japan"
                && drawer.MetaText == "Premium · Tier 2 · needs Premium"
                && drawer.ActionText == "Get Premium · $4.99",
            $"season screen: a Premium cosmetic opens its preview drawer with the Premium offer (\"{drawer?.NameText}\", \"{drawer?.MetaText}\", \"{drawer?.ActionText}\")");
        if (drawer != null)
        {
            SettleDrawer(drawer);
            toasts.Clear();
            drawer.PressActionForTest();
            Check(toasts.SequenceEqual(new[] { "Coins are sold in the iPhone app, and soon on shop.example" }),
                $"season screen: the drawer's Premium button takes the same buy (\"{string.Join(" | ", toasts)}\")");
            await WaitFrames(2);
        }
        Iap.Toast = restoreToast;
        // Drawers already queued for deletion are left out, so the count compares only live
        // drawers before and after the tickets press.
        int openDrawers = ((Node)season1).GetChildren().OfType<BottomDrawer>()
            .Count(d => !d.IsQueuedForDeletion());
        // A tickets reward opens no drawer: pressing it just toasts.
        InfoToast.ResetForTest();
        rows[3].PressForTest(true);
        Check(((Node)season1).GetChildren().OfType<BottomDrawer>()
                .Count(d => !d.IsQueuedForDeletion()) == openDrawers
                && InfoToast.CurrentText == "2 tickets · needs Premium",
            $"season screen: tickets just toast (\"{InfoToast.CurrentText}\")");
        InfoToast.ResetForTest();
        // Snapshot of the claims-answered counter taken before the claim; RememberRead below is
        // given this stamp.
        long beforeClaim = SeasonPassScreen.ClaimsAnswered;
        // false selects the free lane, so this claims tier 6 free, the one cell drawn as ready.
        rows[5].PressForTest(false);
        var lastClaim = calls.LastOrDefault(c => c.Rpc == "season_claim");
        Check(lastClaim.Payload == "{\"tier\":6,\"lane\":\"free\"}",
            $"season screen: a ready cell sends season_claim {lastClaim.Payload}");
        // The wallet lands in the coin pill and the tickets count; the grid
        // redraws from the returned season and the reward toasts.
        Check(Progress.Instance.Coins == 1250
                && OnlineEconomy.Tickets == 3,
            $"season screen: the claim's wallet lands in the coin pill ({Progress.Instance.Coins}) and tickets");
        Check(season1.TierRowsForTest[5].FreeLook == SeasonPassScreen.CellLook.Claimed
                && InfoToast.CurrentText == "+25 coins"
                && SeasonPassScreen.Last?.Track[5].Free.State == "claimed",
            $"season screen: the screen redraws from the returned season and toasts the reward (\"{InfoToast.CurrentText}\")");
        // A season_get sent before the claim was answered carries the
        // pre-claim grid back; RememberRead drops it.
        var staleSeason = OnlineEconomy.Parse(season, EconomyJsonContext.Default.SeasonBody);
        Check(!SeasonPassScreen.RememberRead(staleSeason, beforeClaim)
                && SeasonPassScreen.Last?.Track[5].Free.State == "claimed",
            "season screen: a season_get sent before the claim answered is dropped (the claimed cell stays claimed)");
        // The first press opens the ready week-2 chest.
        season1.PressChestCardForTest();
        var lastChest = calls.LastOrDefault(c => c.Rpc == "season_chest_claim");
        Check(lastChest.Payload == "{\"week\":2}"
                && !season1.GiftWiggles
                && season1.ChestRowsForTest.First(r => r.Chest.Week == 2).StateLabel == "Opened",
            $"season screen: the ready chest card sends season_chest_claim {lastChest.Payload}, then stops wiggling and reads Opened");
        // The second press finds nothing to open, so it switches to the Quests tab; the
        // chest-claim count staying at 1 shows no second request went out.
        season1.PressChestCardForTest();
        Check(season1.QuestsTab && calls.Count(c => c.Rpc == "season_chest_claim") == 1,
            "season screen: with nothing to open the chest card shows the Quests tab");
        // A refused claim toasts why and re-reads the season rather than
        // retrying.
        int getsBefore = calls.Count(c => c.Rpc == "season_get");
        // The replacement stub answers season_get normally and fails every other RPC with a 500
        // whose message the screen turns into a short toast.
        OnlineEconomy.RpcForTest = (rpc, payload, answer) =>
        {
            calls.Add((rpc, payload));
            answer(rpc == "season_get"
                ? new NakamaResponse(200, season)
                : new NakamaResponse(500, "{\"code\":2,\"message\":\"Season reward already claimed\"}"));
            return true;
        };
        InfoToast.ResetForTest();
        // Tier 7 free is locked in the fixture; the claim fails only because the stub refuses
        // every claim.
        season1.ClaimTier(7, "free");
        Check(InfoToast.CurrentText == "Already claimed"
                && calls.Count(c => c.Rpc == "season_get") == getsBefore + 1
                && season1.State == SeasonPassScreen.ViewState.Ready,
            $"season screen: a refused claim toasts why and re-reads the season (\"{InfoToast.CurrentText}\")");

        // Season motion: the ready chest's gift wiggles without allocating
        // per frame, ReducedMotion holds it still, and it rests through most
        // of each loop.
        season1.Show(OnlineEconomy.Parse(SeasonFixture(6, false, false, "full",
            true, null, null, "ready"), EconomyJsonContext.Default.SeasonBody));
        // Show has just redrawn from a fixture with a ready chest, so the gift has something to
        // wiggle once motion is allowed.
        MotionSettings.ReducedMotion = false;
        // Ten warm-up frames keep one-time work from the first frames out of the measured window.
        for (int i = 0; i < 10; i++) season1._Process(0.016);
        long beforeWiggle = GC.GetAllocatedBytesForCurrentThread();
        bool swayed = false;
        // 300 frames of 0.016 s cover 4.8 s of animation time. Any frame with a non-zero rotation
        // proves the gift moved.
        for (int i = 0; i < 300; i++)
        {
            season1._Process(0.016);
            swayed |= season1.GiftRotation != 0f;
        }
        long allocated = GC.GetAllocatedBytesForCurrentThread() - beforeWiggle;
        // With ReducedMotion on, a single frame must bring the rotation back to exactly zero.
        MotionSettings.ReducedMotion = true;
        season1._Process(0.016);
        Check(allocated == 0 && swayed && season1.GiftRotation == 0f,
            $"season perf: 300 frames of the gift's wiggle allocate nothing (allocated {allocated} bytes), and ReducedMotion holds it still");
        // WiggleAngle is checked directly at three times: exactly zero at 0.5, non-zero at 3.0,
        // and under 0.01 just before 3.4, so the loop ends close to rest.
        Check(SeasonPassScreen.GiftBox.WiggleAngle(0.5) == 0f
                && SeasonPassScreen.GiftBox.WiggleAngle(3.0) != 0f
                && Mathf.Abs(SeasonPassScreen.GiftBox.WiggleAngle(3.3999)) < 0.01f,
            "season: the gift rests most of each loop, shakes briefly, and ends at rest (no pop at the loop)");
        season1.QueueFree();

        // Late season: the preview drawer offers Premium at the late price.
        await WaitFrames(2);
        // A different sixth fixture value gives the late price. The stub installed at the
        // refused-claim step still answers season_get through the captured variable.
        season = SeasonFixture(6, false, false, "late", true, null, null, "ready");
        var season2 = new SeasonPassScreen();
        AddChild(season2);
        await WaitFrames(2);
        season2.TierRowsForTest[1].PressForTest(true);
        var preview = ((Node)season2).GetChildren().OfType<SeasonRewardSheet>().SingleOrDefault();
        // The late fixture reads $3.99 where the full one read $4.99, and the Get Premium button
        // still shows.
        Check(preview?.ActionText == "Get Premium · $3.99" && season2.CtaVisible,
            $"season screen: the late price reads $3.99 (\"{preview?.ActionText}\")");
        season2.QueueFree();

        // Premium bought, tiers pending: the button hides and a Claim all
        // row offers the ready Premium tiers.
        season = SeasonFixture(6, true, true, "full", true, null,
            t => t <= 3 ? "ready" : t <= 6 ? "claimed" : "locked", "ready");
        var season3 = new SeasonPassScreen();
        AddChild(season3);
        await WaitFrames(2);
        // Installed after the screen has loaded, so claims get the 150-coin answer together with
        // an unchanged season.
        OnlineEconomy.RpcForTest = SeasonServer(() => season, calls,
            (rpc, _) => SeasonClaimAnswer("{\"kind\":\"coins\",\"amount\":150}", season));
        var claimAll = season3.ClaimAllForTest;
        Check(!season3.CtaVisible && claimAll != null
                && claimAll.Label == "Claim all Premium (3)",
            $"season screen: with Premium the button hides and a Claim all row offers the 3 ready Premium tiers (\"{claimAll?.Label}\")");
        InfoToast.ResetForTest();
        claimAll?.Press();
        // Claim all goes out as a single request for tier 0 on the premium lane; the toast counts
        // the 3 rewards it covers.
        Check(calls.Last().Payload == "{\"tier\":0,\"lane\":\"premium\"}"
                && InfoToast.CurrentText == "+3 rewards",
            $"season screen: Claim all sends tier 0 on the premium lane ({calls.Last().Payload}, \"{InfoToast.CurrentText}\")");
        season3.QueueFree();

        // Before Season 1 the track shows, all locked.
        season = SeasonFixture(6, false, false, "full", false, null, null, "ready");
        var season4 = new SeasonPassScreen();
        AddChild(season4);
        await WaitFrames(2);
        Check(season4.State == SeasonPassScreen.ViewState.Ready
                && season4.TierRowsForTest.Count == 40
                && season4.TierRowsForTest.All(r => r.FreeLook == SeasonPassScreen.CellLook.Locked
                    && r.PremiumLook == SeasonPassScreen.CellLook.Locked)
                && !season4.GiftWiggles,
            "season screen: before Season 1 the track shows, all locked");
        season4.QueueFree();
        // Gives the last queued screen time to leave the tree before the caller moves on.
        await WaitFrames(2);
    }
}
