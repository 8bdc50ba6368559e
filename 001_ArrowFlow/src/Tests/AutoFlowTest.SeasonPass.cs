using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ArrowFlow.Billing;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Automated UI/flow test suite. Launched with: godot --headless --path Client/godot -- --test
/// Renders real scenes (off-tree, shared default world seed), drives menus/navigation, and asserts
/// cross-screen consistency. Exits 0 on success, 1 on any failure. No LLM/MCP needed to run.
/// </summary>
public partial class AutoFlowTest : Node
{
    /// <summary>The Royal Climb popup takes the music down to silence.</summary>
    private async Task CheckRoyalClimbMusic()
    {
        // Music, SFX and motion settings are saved first and put back in the finally block so
        // later tests see the user's real settings.
        var music = MusicPlayer.Instance;
        bool musicWas = music.MusicEnabled, sfxWas = UserSettings.Instance.SfxEnabled;
        bool reducedWas = MotionSettings.ReducedMotion;
        music.SetMusicEnabled(true);
        // SFX off keeps the royal climb voice out of the way, so only the music volume is
        // measured.
        UserSettings.Instance.SetSfxEnabled(false);
        MotionSettings.ReducedMotion = true;
        DailyQuiverClient.ResetForTest();
        QuiverSeasons.SetOverrideForTest("pawn");
        try
        {
            // Reduced motion — the quickest of the paths.
            music.SetActiveVolumeForTest(-9.5f);
            var modal = new DailyQuiverModal();
            AddChild(modal);
            await AwaitSeconds(0.9);
            // -60 dB is treated as the silence floor; any reading at or below it counts as silent.
            Check(music.ActiveVolumeDb <= -60f,
                $"royal climb music: the popup fades the music to silence ({music.ActiveVolumeDb:0.0} dB)");

            // The voice replays over the silent music (a real animation run) — had anyone killed
            // music on cue entry instead of volume, this is where it would play again.
            modal.PlayRoyalClimb();
            await AwaitSeconds(0.2);
            Check(music.ActiveVolumeDb <= -60f, "royal climb music: a voice replay keeps the music silent");

            // Closing (tile tap, Escape, the × all end in QueueFree) brings it back — exactly.
            modal.QueueFree();
            await AwaitSeconds(0.9);
            // Exact float comparison is intended: the restore must go back to the stored level,
            // not to a value reached by stepping the fade.
            Check(music.ActiveVolumeDb == -9.5f,
                $"royal climb music: closing restores the exact level ({music.ActiveVolumeDb:0.00} dB)");

            // Motion on (the platform default): the fade is gradual, and re-opening mid fade-back
            // settles on the same level — the same both-ways contract the preview ducks keep.
            MotionSettings.ReducedMotion = false;
            music.SetActiveVolumeForTest(-9.5f);
            var smooth = new DailyQuiverModal();
            AddChild(smooth);
            // At 0.2 s into the 0.45 s fade the level must already be below -10.5 dB but still
            // above the floor, which proves the fade is gradual rather than an instant cut.
            await AwaitSeconds(0.2); // well inside the 0.45 s fade: barely audible, not yet silent
            Check(music.ActiveVolumeDb < -10.5f && music.ActiveVolumeDb > -60f,
                $"royal climb music: the fade is gradual ({music.ActiveVolumeDb:0.0} dB at 0.2 s)");
            await AwaitSeconds(0.6); // a full fade later — settled, still silent
            Check(music.ActiveVolumeDb <= -60f, "royal climb music: the gradual fade ends silent");
            smooth.QueueFree();
            await AwaitSeconds(0.8);
            Check(music.ActiveVolumeDb == -9.5f, "royal climb music: the gradual fade back restores the exact level");

            // Reduced ⇄ smooth mid-way reads the same (the restore is shared)
            MotionSettings.ReducedMotion = true;
            MotionSettings.ReducedMotion = false;
            // Re-open while the fade-back is mid-flight: the restorer retargets to -9.5 dB, not the
            // mid-fade level it read — the music never settles one knob-step off.
            music.SetActiveVolumeForTest(-9.5f);
            var again = new DailyQuiverModal();
            AddChild(again);
            // Reduced motion is off again here, but 0.7 s still covers the full 0.45 s fade.
            await AwaitSeconds(0.7); // silent (parked at the floor under reduced motion)
            again.QueueFree();
            await AwaitSeconds(0.2); // a fade-back in flight, music floored
            var again2 = new DailyQuiverModal();
            AddChild(again2);
            await AwaitSeconds(0.7); // back to silent
            again2.QueueFree();
            // Had the restorer kept the mid-fade level it read when the second popup opened, the
            // music would settle below -9.5 dB here.
            await AwaitSeconds(0.8); // this fade-back ends after the fade has settled at -9.5
            Check(music.ActiveVolumeDb == -9.5f,
                $"royal climb music: re-opening mid fade-back still restores the exact level ({music.ActiveVolumeDb:0.00} dB)");

            // Both ducks independent: a screen can hold the music down together with the popup
            // (a row preview may play behind a modal) — the music comes back only once
            // BOTH are gone, from either order, still exact.
            MotionSettings.ReducedMotion = true;
            // Both orders are run because the popup duck and the preview duck are released
            // separately; either one still held must keep the music at the floor.
            foreach (bool previewFirst in new[] { true, false })
            {
                music.SetActiveVolumeForTest(-9.5f);
                var m = new DailyQuiverModal();
                AddChild(m);
                // The preview duck is taken after the popup opens, so both ducks are held together
                // before either is released.
                music.SetPreviewDucking(true);
                await AwaitSeconds(0.9);
                if (previewFirst) music.SetPreviewDucking(false);
                else m.QueueFree();
                await AwaitSeconds(0.9);
                Check(music.ActiveVolumeDb <= -60f,
                    $"royal climb music: one duck still held keeps it silent (previewFirst={previewFirst})");
                if (previewFirst) m.QueueFree();
                else music.SetPreviewDucking(false);
                await AwaitSeconds(0.9);
                Check(music.ActiveVolumeDb == -9.5f,
                    $"royal climb music: both ducks gone restores exactly (previewFirst={previewFirst}, {music.ActiveVolumeDb:0.00} dB)");
            }
        }
        finally
        {
            // Clearing the season override first, so no later test sees the forced "pawn" season.
            QuiverSeasons.SetOverrideForTest(null);
            MotionSettings.ReducedMotion = reducedWas;
            UserSettings.Instance.SetSfxEnabled(sfxWas);
            music.SetMusicEnabled(musicWas);
        }
    }

    /// <summary>Reads the safe area published for a given screen + window, then clears the
    /// override again — the hook belongs to the test, not to the next test that forgets what the
    /// channel was.</summary>
    private static (float Top, float Bottom) SafeAreaForTest(Rect2I safe, Vector2I window)
    {
        // The override is written, read and cleared straight away, so a test that fails later
        // never leaves a fake safe area behind.
        SafeArea.Set(safe, window);
        var read = (SafeArea.Top, SafeArea.Bottom);
        SafeArea.Set(default, window);
        return read;
    }

    private async Task CheckSandboxStore()
    {
        // False stands for a release build: no store may be installed at all, not even the sandbox
        // one.
        SandboxStore.DebugBuildForTest = false; // release-becomes-false: no store at all on a device
        Iap.InitPlatform();
        Check(!Iap.Available && Iap.Price("com.melvalor.arrowflow.coins500") == null,
            "sandbox: a release build gets no store at all — no sandbox fallback");
        // The store is reset before the debug case, so that case installs its store from scratch.
        Iap.ResetForTest();

        // Null means "use the real build flag"; in the test run this yields the sandbox store.
        SandboxStore.DebugBuildForTest = null;
        var toasts = new List<string>();
        // The real toast sink is kept and swapped for a list, so every message is checked in order
        // and put back at the end.
        Action<string> toast = Iap.Toast;
        Iap.Toast = toasts.Add;
        // The fake economy counts server calls; the starting balance of 10 coins must be unchanged
        // after a sandbox purchase.
        using var economy = new FakeEconomy { Coins = 10 };

        OnlineEconomy.RefreshWallet(null);
        Iap.InitPlatform();
        Check(Iap.Available && Iap.Store is SandboxStore
              && Iap.Price("com.melvalor.arrowflow.coins500") == "$4.99"
              && IapProducts.CoinPacks.All(p => Iap.Price(p.ProductId) == p.ListPrice),
            "sandbox: a debug desktop build installs the sandbox store with its own prices");

        Viewport root = GetTree().Root;
        Iap.Buy("com.melvalor.arrowflow.coins500");
        // The sheet is added to the root a frame later, so the test waits one frame before looking
        // for it.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        var sheet = root.GetChildren(false).OfType<SandboxStoreSheet>().FirstOrDefault();
        Check(sheet != null && Iap.Buying == "com.melvalor.arrowflow.coins500",
            "sandbox: Buy opens the sandbox store sheet");

        sheet.GetNode<Button>("SandboxBuyBtn").EmitSignal(BaseButton.SignalName.Pressed);
        Check(economy.CountCalls("iap_validate_apple") == 0
              && Progress.Instance.Coins == 10
              && toasts.Last() == "Sandbox purchase — nothing was charged or saved"
              && Iap.Buying == null,
            "sandbox: tapping Buy never calls the server and grants nothing");
        // The sheet frees itself at the end of a frame, so validity is checked only after the next
        // frame.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Check(!GodotObject.IsInstanceValid(sheet), "sandbox: the sheet closes itself once its result fires");

        Iap.Buy("com.melvalor.arrowflow.coins500");
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        sheet = root.GetChildren(false).OfType<SandboxStoreSheet>().First();
        sheet.GetNode<Button>("SandboxCancelBtn").EmitSignal(BaseButton.SignalName.Pressed);
        Check(toasts.Last() == "Purchase cancelled" && Iap.Buying == null,
            "sandbox: Cancel toasts exactly like a real cancel would");

        Iap.Buy("com.melvalor.arrowflow.coins500");
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        sheet = root.GetChildren(false).OfType<SandboxStoreSheet>().First();
        sheet.GetNode<Button>("SandboxFailBtn").EmitSignal(BaseButton.SignalName.Pressed);
        Check(toasts.Last() == "Purchase didn't go through" && Iap.Buying == null,
            "sandbox: Simulate Fail toasts exactly like a real failure would");

        // The founder product is used here because pending and ownership behave differently for it
        // than for a coin pack.
        Iap.Buy("com.melvalor.arrowflow.founder");
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        sheet = root.GetChildren(false).OfType<SandboxStoreSheet>().First();
        sheet.GetNode<Button>("SandboxPendingBtn").EmitSignal(BaseButton.SignalName.Pressed);
        Check(toasts.Last() == "Purchase pending approval" && Iap.Buying == null,
            "sandbox: Simulate Pending toasts exactly like Ask to Buy would");

        Iap.Buy("com.melvalor.arrowflow.founder");
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        sheet = root.GetChildren(false).OfType<SandboxStoreSheet>().First();
        sheet.GetNode<Button>("SandboxBuyBtn").EmitSignal(BaseButton.SignalName.Pressed);
        // Founder ownership must stay false: sandbox purchases must never reach the owned list.
        Check(!OnlineEconomy.FounderOwned && toasts.Last() == "Sandbox purchase — nothing was charged or saved",
            "sandbox: a sandbox Founder purchase never marks it owned");

        // The validate-call count is taken before the restore, so the check proves the restore
        // made no further server call.
        int validateCalls = economy.CountCalls("iap_validate_apple");
        Iap.Restore();
        Check(toasts.Last() == "Sandbox purchase — nothing was charged or saved"
              && economy.CountCalls("iap_validate_apple") == validateCalls,
            "sandbox: Restore re-announces the session purchase without touching the server either");

        // Hooks are put back and owned items emptied, so the founder state and wallet caches do
        // not leak into later tests.
        Iap.Toast = toast;
        Iap.ResetForTest();
        SandboxStore.DebugBuildForTest = null;
        OnlineEconomy.ApplyOwned(new List<OwnedItemBody>());
        ResetEconomyCaches();
    }

    // ── Season Pass screen ─────────────────────────────────────

    /// <summary>A season_get answer for the mock server and these tests: the doc's example shape at
    /// a chosen tier, with the states the doc's sample day-answers use (past claimed / now ready /
    /// ahead premium-or-locked). <paramref name="freeState"/> and <paramref name="premiumState"/> are
    /// keyed by tier; <paramref name="week2Chest"/> is the week-2 chest cell's state.</summary>
    internal static string SeasonFixture(int tier = 6, bool premium = false, bool founder = false,
        string priceTier = "full", bool active = true,
        Func<int, string> freeState = null, Func<int, string> premiumState = null,
        string week2Chest = "ready")
    {
        // Default lane states put the player exactly at tier: earlier tiers claimed, the current
        // one ready, later ones locked. Caller lambdas replace this per tier, e.g. to make several
        // tiers ready at once.
        freeState ??= t => t < tier ? "claimed" : t == tier ? "ready" : "locked";
        // Premium cells up to and including the current tier are ready only with premium,
        // otherwise they ask for it; everything past the tier stays locked regardless.
        premiumState ??= t => t <= tier ? (premium ? "ready" : "needs_premium") : "locked";
        var track = new System.Text.StringBuilder();
        for (int t = 1; t <= 40; t++)
        {
            // Every tenth tier (10, 20, 30, 40) carries a form reward on the free lane; the rest
            // give 25 coins, so tests can rely on a non-coin cell at those tiers.
            string free = t % 10 == 0 ? """{"kind":"form","id":"diamond"}""" : """{"kind":"coins","amount":25}""";
            string prem = t switch { 4 => """{"kind":"tickets","amount":2}""", _ => """{"kind":"coins","amount":75}""" };
            // Tier 2's premium flag overrides the switch result, so tier 2 is the one premium cell
            // with a flag and tier 4 the one with tickets.
            if (t == 2) prem = """{"kind":"flag","id":"japan"}""";
            // An inactive season forces every lane to locked whatever the state lambdas say, so
            // HasClaimable must read false for it.
            track.Append($$$"""{"tier":{{{t}}},"xp":{{{t * 100}}},"free":{"reward":{{{free}}},"state":"{{{(active ? freeState(t) : "locked")}}}"},"premium":{"reward":{{{prem}}},"state":"{{{(active ? premiumState(t) : "locked")}}}"}}""");
            if (t < 40) track.Append(',');
        }
        string quests = active
            ? """[{"id":"quiver_5","title":"Claim Pawn to King 5 days","progress":5,"target":5,"xp":100,"done":true},{"id":"hardcore_10","title":"Clear 10 levels in Hardcore","progress":10,"target":10,"xp":100,"done":true},{"id":"arena_play_5","title":"Play 5 Arena duels","progress":5,"target":5,"xp":100,"done":true}]"""
            : "[]";
        var chests = new System.Text.StringBuilder();
        for (int w = 1; w <= 6; w++)
        {
            string free = active ? (w == 2 ? week2Chest : w == 1 ? "claimed" : "locked") : "locked";
            // Premium chests exist only for weeks 1 and 2; without premium both read
            // needs_premium, with premium week 1 is ready and week 2 takes the caller's week2Chest
            // state.
            string prem = !active ? "locked" : (w <= 2 ? (premium ? (w == 2 ? week2Chest : "ready") : "needs_premium") : "locked");
            chests.Append($$"""{"week":{{w}},"free":[{"kind":"coins","amount":150},{"kind":"tickets","amount":1}],"premium":[{"kind":"flag","id":"italy"}],"free_state":"{{free}}","premium_state":"{{prem}}"}""");
            if (w < 6) chests.Append(',');
        }
        // The season timestamps are fixed milliseconds so TimeLeft and HomeFooter checks against
        // SeasonNowMs give stable day and hour counts; an inactive season reports week 0, XP 0 and
        // tier 0.
        return $$"""{"season":{"id":1,"name":"Arrow Rush","active":{{(active ? "true" : "false")}},"starts_at":1790481600000,"ends_at":1794114000000,"midpoint_at":"""
            + $$"""1792296000000,"late_price_from":1792209600000,"week":{{(active ? 2 : 0)}},"weeks":6,"next_week_at":1791691200000},"xp":"""
            + $$"""{{(active ? tier * 100 + 20 : 0)}},"tier":{{(active ? tier : 0)}},"xp_per_tier":100,"tiers":40,"premium":"""
            + $$"""{{(premium ? "true" : "false")}},"founder":{{(founder ? "true" : "false")}},"price_tier":"{{priceTier}}","track":[{{track}}],"quests":{{quests}},"chests":[{{chests}}]}""";
    }

    /// <summary>The season_claim answer shape for the mock (the server re-derives the season on
    /// each claim; the client reparses screen + wallet from it).</summary>
    private static string SeasonClaimAnswer(string granted, string season) =>
        $$"""{"granted":[{{granted}}],"wallet":{{SeasonWallet}},"owned":[],"season":{{season}}}""";

    /// <summary>A season RPC router the flow tests install on OnlineEconomy.RpcForTest: the
    /// season_get floor, the claiming RPCs answered by <paramref name="claim"/> (rpc, payload →
    /// answer JSON), everything else declined (`return false`; the caller restores the RPC).</summary>
    private static Func<string, string, Action<NakamaResponse>, bool> SeasonServer(
        Func<string> season, List<(string Rpc, string Payload)> calls, Func<string, string, string> claim = null)
        => (rpc, payload, done) =>
        {
            // Every RPC is recorded, including declined ones, so tests can count what the screen
            // asked for.
            calls.Add((rpc, payload));
            if (rpc == "season_get") { done(new NakamaResponse(NakamaFailure.None, season())); return true; }
            if ((rpc == "season_claim" || rpc == "season_chest_claim") && claim != null)
            { done(new NakamaResponse(NakamaFailure.None, claim(rpc, payload))); return true; }
            // Declining lets the caller fall through to the RPC it restores, rather than this
            // router inventing an answer.
            return false;
        };

    /// <summary>The Season Pass: the doc's season_get example reading into the model,
    /// the read-only screen drawn straight from the parse (every lane state its own look, tapping a
    /// Claim Button claiming exactly one reward), the offline MISSING state, the Home footer line
    /// and dot, and the polish (calm day-tail, honest rails, friendlier evidence,
    /// summary strip, and the claim burst's unchanged contract).</summary>
    private async Task CheckSeasonPass()
    {
        var originalRpc = OnlineEconomy.RpcForTest;
        bool reducedWas = MotionSettings.ReducedMotion;
        int coinsBefore = Progress.Instance.Coins;
        int? ticketsBefore = OnlineEconomy.Tickets;
        var lastBefore = SeasonPassScreen.Last;
        // Fixing "now" makes time-left and footer labels deterministic.
        SeasonPassScreen.NowMsForTest = SeasonNowMs;
        try
        {
            // Reduced motion lets the checks read end states without waiting out animations.
            MotionSettings.ReducedMotion = true; // instant: the tests assert end states, not animations
            CheckSeasonPassModel();
            await CheckSeasonPassScreen();
            await CheckSeasonPassOffline();
            await CheckSeasonPassHomeCard();
            await CheckSeasonPassPolish();
        }
        finally
        {
            MotionSettings.ReducedMotion = reducedWas;
            OnlineEconomy.RpcForTest = originalRpc;
            // Tickets, coins, the RPC hook, the clock and the last-seen season are all restored
            // even when a check throws.
            OnlineEconomy.SetTickets(ticketsBefore);
            SetCoinBalance(coinsBefore);
            SeasonPassScreen.NowMsForTest = null;
            SeasonPassScreen.Remember(lastBefore);
        }
    }

    /// <summary>The doc's season_get example parses into the model, and the pure reads (progress bar,
    /// chest, lane looks, labels, footer, dot) hold.</summary>
    private void CheckSeasonPassModel()
    {
        var body = OnlineEconomy.Parse<SeasonBody>(SeasonDocExample, EconomyJsonContext.Default.SeasonBody);
        Check(body?.Season is { Id: 1, Name: "Arrow Rush", Active: true, Week: 2, Weeks: 6, EndsAt: 1794114000000 }
                              && body.Xp == 620 && body.Tier == 6 && body.XpPerTier == 100 && body.Tiers == 40
                              && !body.Premium && body.PriceTier == "full",
            "season: the doc's season_get example reads into the model (meta, XP, tier, price)");
        Check(body is { Track.Count: 1 } && body.Track[0].Free is { State: "claimed", Reward: { Kind: "coins", Amount: 25 } }
                                         && body.Track[0].Premium.State == "needs_premium"
                                         && body.Quests[0] is { Id: "quiver_5", Progress: 2, Target: 5, Xp: 100, Done: false }
                                         && body.Chests[0] is { Week: 1, FreeState: "ready", PremiumState: "needs_premium" }
                                         && body.Chests[0].Free.Count == 2 && body.Chests[0].Premium[0] is { Kind: "flag", Id: "italy" },
            "season: track lanes, quests and chests read with their rewards and states");
        // 620 XP at 100 per tier gives 20 into tier 6, a progress of 0.2; week 2 has no chest in
        // the example, so CurrentChest is null.
        Check(body is { } b && SeasonPassScreen.XpProgress(b) is (20, 0.2f) && SeasonPassScreen.CurrentChest(b) == null,
            "season: 620 XP at tier 6 is 20 / 100 into the tier (and the doc has no week 2 chest to show)");
        // A truncated answer must parse to null and not throw, so the screen can fall back to its
        // offline state.
        Check(OnlineEconomy.Parse<SeasonBody>("{\"season\":", EconomyJsonContext.Default.SeasonBody) == null,
            "season: a broken answer reads as nothing, no throw");

        Check(SeasonPassScreen.LookOf("ready") == SeasonPassScreen.CellLook.Claim
              && SeasonPassScreen.LookOf("claimed") == SeasonPassScreen.CellLook.Claimed
              && SeasonPassScreen.LookOf("needs_premium") == SeasonPassScreen.CellLook.NeedsPremium
              && SeasonPassScreen.LookOf("locked") == SeasonPassScreen.CellLook.Locked
              && SeasonPassScreen.LookOf("??") == SeasonPassScreen.CellLook.Locked,
            "season: each lane state maps to its look (ready = Claim, claimed = dimmed check, needs_premium = lock, else locked)");
        Check(SeasonPassScreen.PremiumCtaLabel("full") == "Get Premium · $4.99"
              && SeasonPassScreen.PremiumCtaLabel("late") == "Get Premium · $3.99",
            "season: the Premium button reads $4.99, and $3.99 once the late price applies");
        Check(SeasonPassScreen.PremiumChipLabel(false) == "Premium" && SeasonPassScreen.PremiumChipLabel(true) == "Premium · Founder",
            "season: the chip says Premium, or Premium · Founder");
        var japan = new SeasonRewardBody { Kind = "flag", Id = "japan" };
        Check(SeasonPassScreen.RewardName(japan) == "Flag Japan"
              && SeasonPassScreen.RewardName(new SeasonRewardBody { Kind = "coins", Amount = 50 }) == "50 coins"
              && SeasonPassScreen.RewardName(new SeasonRewardBody { Kind = "tickets", Amount = 1 }) == "1 ticket"
              && SeasonPassScreen.RewardName(new SeasonRewardBody { Kind = "skin", Id = "gold" }) == "Gold skin"
              && SeasonPassScreen.RewardName(new SeasonRewardBody { Kind = "frame", Id = "ember-ring" }) == "Ember Ring frame"
              && SeasonPassScreen.RewardName(new SeasonRewardBody { Kind = "skin", Id = "future" }) == "future skin",
            "season: rewards read as words (an id the client does not know yet still shows)");
        Check(SeasonPassScreen.GrantedToast(new List<SeasonRewardBody> { new() { Kind = "coins", Amount = 50 } }) == "+50 coins"
              && SeasonPassScreen.GrantedToast(new List<SeasonRewardBody> { japan }) == "Flag Japan"
              && SeasonPassScreen.GrantedToast(Enumerable.Range(0, 5).Select(_ => japan).ToList()) == "+5 rewards",
            "season: the reward toast is short");
        // Days round up (about 37.x days reads 38d), and under a day the label counts hours;
        // 1790999999990 reads 1h.
        Check(SeasonPassScreen.TimeLeft(1794283199995, SeasonNowMs) == "38d"
              && SeasonPassScreen.TimeLeft(1791018000000, SeasonNowMs) == "5h" && SeasonPassScreen.TimeLeft(1790999999990, SeasonNowMs) == "1h",
            "season: days left round up, the last day counts hours");

        // The Home footer: a running season shows its tier and a dot only when something is ready.
        var idle = OnlineEconomy.Parse<SeasonBody>(SeasonFixture(tier: 6, premium: false, founder: false,
            priceTier: "full", active: true), EconomyJsonContext.Default.SeasonBody);
        // The inactive fixture, read at an earlier "now", drives the "Starts in" label.
        var between = OnlineEconomy.Parse<SeasonBody>(SeasonFixture(tier: 6, premium: false, founder: false,
            priceTier: "full", active: false), EconomyJsonContext.Default.SeasonBody);
        Check(SeasonPassScreen.HomeFooter(idle, online: true, SeasonNowMs) == "Tier 6"
              && SeasonPassScreen.HomeFooter(between, online: true, 1790308800000) == "Starts in 2d"
              && SeasonPassScreen.HomeFooter(idle, online: false, SeasonNowMs) == "Season Pass"
              && SeasonPassScreen.HomeFooter(null, online: true, SeasonNowMs) == "Season Pass",
            "season: the Home line is Tier N, Starts in Xd before Season 1, and just the name offline");
        Check(idle != null && between != null && SeasonPassScreen.HasClaimable(idle) && !SeasonPassScreen.HasClaimable(between),
            "season: the Home dot shows only when something is ready to claim");
    }
}
