using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest
{
    private void CheckShieldCap()
    {
        // A run's starting shield count never buys past the 1-shield cap
        // (the same rule AddShield applies in-run), and the Shop header and
        // HUD read what the player can ever use.
        RunSetup Setup(int shields) => new(RunMode.Hardcore, 1, 3,
            null, shields, null, 0, 0, 0);
        var p = Progress.Instance;
        var level = AuthoredLevels.GetLevel(1);
        var bigStart = new GameState(level, Setup(5));
        Check(bigStart.ShieldsRemaining == 1 && !bigStart.AddShield()
                && bigStart.ShieldsRemaining == 1,
            "shield cap: a run never starts with, or buys, a second shield (5 starting shields read as 1)");
        var run = new GameState(level, Setup(0));
        Check(run.AddShield() && !run.AddShield() && run.ShieldsRemaining == 1,
            "shield cap: an in-run buy adds one shield, the next is refused");
        p.ApplyWallet(0, 1, 9, 0, DateTime.UtcNow, false);
        Check(p.ShieldCount == 1, "shield cap: a wallet cache with 9 shields reads as 1");
        var hearts = new HeartsBar();
        hearts.Set(3);
        hearts.SetShields(9);
        Check(hearts.ShieldedHearts + hearts.OverflowShields == 1,
            "shield cap: the HUD never shows more than 1 shield");
        hearts.QueueFree();

        // Every economy call below goes through this fake, and disposing it at the end of the
        // method restores the real path; its Calls list is what proves a request was or wasn't
        // sent.
        using var fake = new FakeEconomy { Coins = 200, Hearts = 1, Shields = 1 };
        OnlineEconomy.RefreshWallet(null);
        Check(p.ShieldCount == 1 && ShopConsumableRow.ShieldMaxed,
            "shield cap: with a shield owned the Shop's shield button reads \"Max 1\"");
        var shop = new ShopPanel(); // offline header; the cap still governs the row
        AddChild(shop);
        // The press is judged by the count of calls to the fake, so any request the row sent would
        // raise it, and unchanged coins and shields on the fake prove nothing was charged
        // server-side.
        int callsBefore = fake.Calls.Count;
        StockButton(shop, Consumable.Shield).EmitSignal("pressed");
        Check(fake.Calls.Count == callsBefore && fake.Coins == 200 && fake.Shields == 1,
            "shield cap: pressing the Max 1 card in the Shop sends no purchase");
        shop.QueueFree();
        int requested = 0;
        // The in-run shop raises ShieldRequested rather than spending through the economy, so the
        // cap has to be checked here separately from the Shop's own spend path.
        var inRunShop = ShopPanel.OpenInGame(this, ShopPanel.ShopFocus.Shield, null);
        inRunShop.ShieldRequested += _ => requested++;
        inRunShop.FindChildren("*", "", recursive: true, owned: false)
            .OfType<ShopConsumableRow>().First(r => r.Consumable.Id == "shield")
            .GetChild<Button>(0).EmitSignal("pressed");
        Check(requested == 0, "shield cap: pressing the Max 1 row in a run's shop never reaches the in-run buy");
        inRunShop.QueueFree();
        string message = "";
        // The cap is checked before any request, so the result callback fires with the refusal
        // message and both the local cache and the fake keep 200 coins and 1 shield.
        OnlineEconomy.Purchase("shield", null, null, null, r => message = r.Message);
        Check(message == "Max 1 shield" && p.Coins == 200 && p.ShieldCount == 1
                && fake.Coins == 200 && fake.Shields == 1,
            $"shield cap: a shield buy at the cap is refused with a clear message and charges nothing (got \"{message}\", coins {p.Coins}/{fake.Coins}, shields {p.ShieldCount}/{fake.Shields})");
        // Dropping the fake's shields and re-reading the wallet is what clears ShieldMaxed; the
        // flag follows the last applied wallet, not a local count.
        fake.Shields = 0;
        OnlineEconomy.RefreshWallet(null);
        Check(p.ShieldCount == 0 && !ShopConsumableRow.ShieldMaxed,
            "shield cap: with no shield the row is a normal buy again");
        // Progress and the economy statics are shared by every check, so they are reset before the
        // next one runs.
        ResetEconomyCaches();
    }

    // ------------------------------------------------------- spend idempotency

    // Offline, nothing is spent: the Shop's header says so, its rows read
    // disabled, and the spend API refuses — no request, nothing charged.
    // Online, one player action carries one idempotency key from the first
    // send through every retry, a timeout re-reads the wallet before anything
    // spends again, and a slow response from an older request can't overwrite
    // a newer screen's numbers.
    private void CheckSpendIdempotency()
    {
        var shop = new ShopPanel(); // Online is false in this headless test
        AddChild(shop);
        Check(!OnlineEconomy.IsOnline && shop.SpendStatusText == "Spending needs a connection",
            "shop offline: the header says spending needs a connection");
        var row = shop.GetChild<ScrollContainer>(1).GetChild<MarginContainer>(0).GetChild<VBoxContainer>(0)
            .GetChildren()
            .OfType<ShopItemRow>().First(r => r.Skin.Id == "ember");
        int started = NetworkService.RequestsStarted;
        row.GetChild<Button>(0).EmitSignal("pressed");
        Check(!Cosmetics.Instance.IsOwned("ember")
                && NetworkService.RequestsStarted == started && !OnlineEconomy.SpendInFlight,
            "shop offline: tapping a buy sends nothing (the row reads disabled, the toast names the connection)");
        Check(!OnlineEconomy.Purchase("shield", null, null, null, _ => { }),
            "spend offline: the spend API refuses without a connection");
        shop.QueueFree();

        // With 200 coins, one applied shield buy leaves 150, so a total of 150 after a
        // fail-then-retry shows the price was taken once.
        using var fake = new FakeEconomy { Coins = 200 };
        // Transient failure then success: retries reuse the exact payload, so
        // there is one idempotency key and the server applies once.
        fake.FailNext.Enqueue(NakamaFailure.Network);
        // The network failure is consumed by the first send, so the second send succeeds; two
        // recorded purchase calls with identical payloads show the retry rebuilt nothing, key
        // included.
        bool ok = false;
        OnlineEconomy.Purchase("shield", null, null, null, r => ok = r.Ok);
        var purchases = fake.Calls.Where(c => c.Rpc == "purchase").ToList();
        Check(ok && purchases.Count == 2 && purchases[0].Payload == purchases[1].Payload
                && purchases[0].Payload.Contains("\"idempotency_key\":\""),
            "idempotency: a transient failure retries the SAME request with the SAME key");
        Check(Progress.Instance.Coins == 150 && Progress.Instance.ShieldCount == 1,
            "idempotency: the retried action applied once");
        // A new player action gets a new key.
        OnlineEconomy.Purchase("shield", null, null, null, _ => { });
        purchases = fake.Calls.Where(c => c.Rpc == "purchase").ToList();
        // Comparing parsed keys rather than whole payloads avoids depending on any other field
        // that might match between two buys.
        Check(purchases.Count == 3 && Key(purchases[2].Payload) != Key(purchases[0].Payload)
                && Key(purchases[2].Payload).Length == 32,
            "idempotency: a new player action gets a new 32-character key");
        // Total failure: retries stop after the limit, the in-flight guard clears,
        // and the UI keeps the last server-provided values.
        for (int i = 0; i <= 2; i++) fake.FailNext.Enqueue(NakamaFailure.Server);
        string message = "";
        OnlineEconomy.Purchase("shield", null, null, null, r => message = r.Message);
        Check(message.StartsWith("Couldn't reach") && !OnlineEconomy.SpendInFlight
                && Progress.Instance.ShieldCount == 1,
            "idempotency: retries stop after the limit; the UI keeps the last server values");
        // The key and run details travel with the action (in-run bodies).
        OnlineEconomy.Purchase("heart", null, runToken: new string('b', 64), tapIndex: 7,
            onDone: _ => { });
        Check(fake.Calls[^1].Payload.Contains("\"run_token\":\"" + new string('b', 64) + "\"")
                && fake.Calls[^1].Payload.Contains("\"tap_index\":7"),
            "in-run buy: the purchase carries run_token and tap_index (taps so far)");

        // Ambiguous spend: the request succeeded on the server but the
        // response never arrived (a timeout) — the next action re-reads the
        // wallet before anything else spends again.
        var originalRpc = OnlineEconomy.RpcForTest;
        bool wasInFlightDuringRead = false;
        // The wrapper only observes: it records SpendInFlight at the moment a get_wallet goes out,
        // then forwards to the real RPC so the fake still answers.
        OnlineEconomy.RpcForTest = (rpc, payload, cb) =>
        {
            if (rpc == "get_wallet") wasInFlightDuringRead = OnlineEconomy.SpendInFlight;
            return originalRpc(rpc, payload, cb);
        };
        // Three network failures exhaust the retries with no response, which the economy treats as
        // an unknown outcome; the spend guard must still be held when the wallet read is sent.
        for (int i = 0; i <= 2; i++) fake.FailNext.Enqueue(NakamaFailure.Network);
        OnlineEconomy.Purchase("shield", null, null, null, _ => { });
        Check(wasInFlightDuringRead,
            "ambiguous spend: simulated timeout -> next purchase blocked until a wallet read applies");
        // The hook is restored immediately so later checks see the unwrapped RPC.
        OnlineEconomy.RpcForTest = originalRpc;

        // Stale response: the SLOWER response from the older request shows up
        // AFTER a newer one; only the newer applies.
        OnlineEconomy.ResetSequenceForTest();
        // Sequence 2 applies first with 50 coins; the later-arriving sequence 1 with 60 is older
        // and must be dropped, leaving 50.
        OnlineEconomy.ApplyGetWallet(
            "{\"coins\":50,\"hearts\":1,\"shields\":0,\"heart_cap\":3,\"next_heart_in_ms\":0,\"owned\":[]}", sequence: 2);
        OnlineEconomy.ApplyGetWallet(
            "{\"coins\":60,\"hearts\":1,\"shields\":0,\"heart_cap\":3,\"next_heart_in_ms\":0,\"owned\":[]}", sequence: 1);
        Check(Progress.Instance.Coins == 50,
            "stale response: ignore wallet payloads from requests older than the newest one already applied");

        // A submit response older than the newest applied read is dropped and
        // a fresh wallet read follows; a newer one applies.
        OnlineEconomy.ResetSequenceForTest();
        // Two numbers are taken in order, so firstRequest is older than secondRequest; applying
        // the wallet at secondRequest makes any response tagged firstRequest stale.
        long firstRequest = OnlineEconomy.NextSequence();
        long secondRequest = OnlineEconomy.NextSequence();
        OnlineEconomy.ApplyGetWallet(
            "{\"coins\":50,\"hearts\":1,\"shields\":0,\"heart_cap\":3,\"next_heart_in_ms\":0,\"owned\":[]}",
            secondRequest);
        // The fake's coins are changed so the follow-up wallet read has a distinguishable value;
        // 70 on screen means the fresh read landed, not the dropped submit wallet.
        fake.Coins = 70;
        int walletReads = fake.CountCalls("get_wallet");
        var run = new RunRecord(10, RunMode.Softcore, false);
        var queued = run.ToQueued(DateTime.UtcNow);
        OnlineRuns.Queue.Enqueue(queued);
        // This submit is tagged firstRequest, older than the applied read, so its wallet is
        // ignored and exactly one extra get_wallet is expected.
        OnlineRuns.OnSubmittedForTest(queued, run,
            new NakamaResponse(NakamaFailure.None, "{\"valid\":true,\"wallet\":{\"coins\":70,\"hearts\":1,\"shields\":0}}"),
            firstRequest);
        Check(fake.CountCalls("get_wallet") == walletReads + 1 && Progress.Instance.Coins == 70,
            $"stale submit: a dropped submit wallet triggers a fresh read and the pill shows the server's latest (coins {Progress.Instance.Coins})");
        var run2 = new RunRecord(11, RunMode.Softcore, false);
        var queued2 = run2.ToQueued(DateTime.UtcNow);
        OnlineRuns.Queue.Enqueue(queued2);
        // Sequence 3 is newer than anything applied, so its 80 coins apply, and the read at
        // sequence 2 that follows is then stale and cannot pull the total back to 60.
        OnlineRuns.OnSubmittedForTest(queued2, run2,
            new NakamaResponse(NakamaFailure.None, "{\"valid\":true,\"wallet\":{\"coins\":80,\"hearts\":1,\"shields\":0}}"),
            3);
        OnlineEconomy.ApplyGetWallet(
            "{\"coins\":60,\"hearts\":1,\"shields\":0,\"heart_cap\":3,\"next_heart_in_ms\":0,\"owned\":[]}",
            sequence: 2);
        Check(Progress.Instance.Coins == 80,
            "newer submit: a newer submit response applies and advances the gate past older reads");
        ResetEconomyCaches();
        // The key is read by JSON parsing so its length and equality do not depend on field order
        // or spacing in the payload.
        static string Key(string payload) =>
            JsonDocument.Parse(payload).RootElement.GetProperty("idempotency_key").GetString();
    }

    // --------------------------------------------------------------- hardcore

    // The v2 shape: run_token + level + taps + buys round-trip through the file
    // format, and headless never touches user://.
    private void CheckHardcoreRunPersistence()
    {
        var now = DateTime.UtcNow;
        var save = new HardcoreRunSave
        {
            RunToken = new string('c', 64), LevelId = 6, EscrowHearts = 3, StartShields = 1,
            Taps = [1, 2, 3],
            Buys = { new RunBuy { TapIndex = 1, Kind = "heart" } },
            ElapsedMs = 4200L, StartedAtUtc = now.AddHours(-2).ToString("O"),
        };
    // A parse failure returns null rather than throwing, which the garbage case relies on.
    var round = HardcoreRuns.Parse(HardcoreRuns.Serialize(save));
        Check(round is not null && round.LevelId == 6 && round.EscrowHearts == 3
                && round.StartShields == 1 && round.ElapsedMs == 4200L
                && round.Taps.SequenceEqual(save.Taps) && round.Buys.Count == 1
                && round.Buys[0].TapIndex == 1
                && round.RunToken == save.RunToken
                && HardcoreRuns.Parse("garbage") is null,
            "hardcore save: {level, token, taps, hearts, shields, buys} round-trips; garbage is ignored");
        // The stamp is compared with one taken at startup; any write to the save path during the
        // test would change it.
        var tallies = UserFileStamp(HardcoreRuns.SavePath);
        Check(tallies == _hardcoreSaveAtStart,
            "hardcore save: headless writes no user:// file");

        // Resume offers: the server's active run matching the save resumes the
        // save (same token); a server-active run without a save resumes from
        // its start; the local fallback only inside the start window; a
        // cleared-but-queued run never comes back.
        var noCleared = new HashSet<string>();
        var active = new ActiveHardcoreBody
        {
            RunToken = save.RunToken, LevelId = 6, Hearts = 3,
            ExpiresAt = DateTimeOffset.UtcNow.AddHours(22).ToUnixTimeMilliseconds(), // ~2 h in
        };
        Check(HardcoreRuns.ResumeCandidate(save, active, walletKnown: true, noCleared, now) == save,
            "resume offer: the server's active run matching the save resumes the save (same token)");
        var other = new ActiveHardcoreBody
        {
            RunToken = new string('d', 64), LevelId = 9, Hearts = 2, ExpiresAt = active.ExpiresAt,
        };
        var cold = HardcoreRuns.ResumeCandidate(save, other, walletKnown: true, noCleared, now);
        // A cold resume is built from the server body alone: empty taps, the server's hearts as
        // escrow and its token, not the local save's level 6.
        Check(cold is not null && cold.LevelId == 9 && cold.Taps?.Length == 0
                && cold.EscrowHearts == 2 && cold.RunToken == other.RunToken,
            "resume offer: a server-active run with no local save resumes from its start");
        Check(HardcoreRuns.ResumeCandidate(save, null, walletKnown: true, noCleared, now) is null,
            "resume offer: no active run on the server → nothing to resume");
        Check(HardcoreRuns.ResumeCandidate(save, null, walletKnown: false, noCleared, now) == save,
            "resume offer: offline, a local save within 24 h is offered");
        // Twenty-five hours back is outside the 24-hour local window, so the offline fallback
        // returns nothing.
        save.StartedAtUtc = now.AddHours(-25).ToString("O");
        Check(HardcoreRuns.ResumeCandidate(save, null, walletKnown: false, noCleared, now) is null,
            "resume offer: past 24 h nothing is offered");
        Check(HardcoreRuns.ResumeCandidate(save, active, walletKnown: true,
                new HashSet<string> { save.RunToken }, now) is null,
            "resume offer: a cleared run waiting in the queue is never offered");
        // Left is set last because it changes the save used by every later call; a pending leave
        // suppresses the offer even with a matching active run.
        save.Left = true;
        Check(HardcoreRuns.ResumeCandidate(save, active, walletKnown: true, noCleared, now) is null,
            "resume offer: a run left offline is not offered while its leave is on its way");

        // Restoring the save reproduces the run's position, and it is the same
        // run at the server.
        var gm = GameManager.Instance;
        // The solver's first three moves are used so the taps are legal and replay to the same
        // position on resume.
        var solution = BoardSolver.Solve(AuthoredLevels.GetLevel(6).CreateGrid())!;
        gm.StartHardcoreRun(6, false, new string('e', 64), 2);
        var before = gm.CurrentState;
        for (int i = 0; i < 3; i++) gm.Tap(solution[i]);
        // Buys are keyed by tap index: the heart at 1 is applied mid-replay and the shield at 3
        // after the last of the three taps, which is why the resumed state shows one shield.
        var buySave = new HardcoreRunSave
        {
            RunToken = new string('e', 64), LevelId = 6, EscrowHearts = 2,
            Taps = gm.CurrentRun.Taps.ToArray(),
            Buys = { new RunBuy { TapIndex = 1, Kind = "heart" },
                     new RunBuy { TapIndex = 3, Kind = "shield" } },
            ElapsedMs = 9000L, StartedAtUtc = now.ToString("O"),
        };
        gm.ResumeHardcore(buySave);
        var state = gm.CurrentState;
        // Resume must build a new state object, so reference inequality with the state before it
        // shows the position came from replaying the save.
        Check(state != before && state.Moves == 3 && state.Grid.Arrows.Count == before.Grid.Arrows.Count
                && state.Droplets == 3 && state.ShieldsRemaining == 1
                && gm.CurrentRun.Token == buySave.RunToken
                && gm.CurrentRun.Taps.Count == 3
                && Math.Abs(state.ElapsedSeconds - 9.0) < 0.01,
            "resume: the same token, taps replayed, the in-run heart re-applied, buy after last tap applied, the play clock restored");
        // The save is cleared by token so it can't be offered to later checks.
        HardcoreRuns.Clear(buySave.RunToken);
    }

    // Leaving ends the run, so Home mid-run and the toolbar Restart both ask
    // first, with wording that names what happens.
    private void CheckLeaveRunConfirm()
    {
        // Seven hearts lets each hardcore start below escrow three hearts; the heart timer value
        // keeps the wallet from refilling during the checks.
        using var fake = new FakeEconomy { Hearts = 7, NextHeartInMs = 600_000 };
        var gm = GameManager.Instance;
        string? token = null;
        int escrow = 0;
        Check(OnlineRuns.TryBeginHardcore(4, (t, h) => { token = t; escrow = h; }, _ => { })
                && token is not null && escrow == 3,
            "hardcore start: start_level then the wallet read give the token and its escrowed hearts");
        gm.StartHardcoreRun(4, false, token!, escrow);
        Check(HardcoreRuns.Saved?.RunToken == token,
            "hardcore start: the run is saved for a crash resume");
        var save = HardcoreRuns.Saved!;
        // Backdating the start puts the run 15 seconds in, so the leave confirm treats it as a run
        // already in progress.
        save.StartedAtUtc = DateTime.UtcNow.AddSeconds(-15).ToString("O"); // 15 s played

        var level = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
        AddChild(level);
        level.OnHomePressed();
        var confirm = level.ConfirmOverlay;
        Check(confirm is not null && confirm.Title == "Leaving ends this run"
                && confirm.ConfirmLabel == "Leave run",
            "leave confirm: Home mid Hardcore run asks \"Leaving ends this run\"");
        // Cancelling must close the overlay and send no leave_run.
        level.ConfirmOverlay!.OnCancel();
        Check(level.ConfirmOverlay is null && fake.CountCalls("leave_run") == 0,
            "leave confirm: Stay keeps the run, nothing sent");

        int starts = fake.CountCalls("start_level");
        level.OnRestartPressed();
        Check(level.ConfirmOverlay?.Title == "Leaving ends this run"
                && fake.CountCalls("start_level") == starts,
            "restart confirm: the toolbar restart asks with the same wording before starting a new run");
        // Confirming sends one start_level and replaces the run token; the old run is not left
        // explicitly here.
        level.ConfirmOverlay!.OnConfirm();
        Check(fake.CountCalls("start_level") == starts + 1 && gm.CurrentRun.Token != token,
            "restart confirm: confirming starts a new run (the server counts the old one as a death)");
        string startedToken = gm.CurrentRun.Token;
        // Leave is called with online false, yet the last recorded call must still be leave_run
        // with this token, and both the local save and the cached active run are cleared.
        HardcoreRuns.Leave(startedToken, grace: false);
        Check(fake.Calls[^1].Rpc == "leave_run" && fake.Calls[^1].Payload.Contains(startedToken)
                && HardcoreRuns.Saved is null && OnlineEconomy.ActiveHardcore is null,
            "leave: the confirmed leave routes to leave_run with the run's token and clears the save");

        // Dev clear (the Commander's C finish) settles the escrow like any
        // completed run — it would otherwise leave stuck energy.
        fake.Hearts = 7;
        string? devToken = null;
        Check(OnlineRuns.TryBeginHardcore(4, (t, _) => devToken = t, _ => { })
                && devToken is not null,
            "dev clear: (setup) a Hardcore run is live with an escrow");
        gm.StartHardcoreRun(4, false, devToken!, 5);
        gm.CurrentRun.Dev = true; // the Commander's C finish
        int beforeDev = fake.CountCalls("leave_run");
        OnlineRuns.ReportClear(gm.CurrentRun);
        Check(fake.CountCalls("leave_run") == beforeDev + 1 && HardcoreRuns.Saved is null
                && OnlineEconomy.ActiveHardcore is null,
            "dev clear: a dev-completed Hardcore run settles its escrow instead of leaving it stuck");

        // Dev jump away (the Commander's L): jumping off a live Hardcore run
        // settles it first.
        fake.Hearts = 7;
        string? jumpToken = null;
        Check(OnlineRuns.TryBeginHardcore(4, (t, _) => jumpToken = t, _ => { })
                && jumpToken is not null,
            "dev jump: (setup) a second Hardcore run is live");
        gm.StartHardcoreRun(4, false, jumpToken!, 5);
        beforeDev = fake.CountCalls("leave_run");
        DevCommander.SettleLiveHardcoreRun();
        Check(fake.CountCalls("leave_run") == beforeDev + 1 && HardcoreRuns.Saved is null
                && OnlineEconomy.ActiveHardcore is null,
            "dev jump: jumping away from a live Hardcore run settles it first");

        // Old Hardcore Daily: the restart leaves the old run and its only
        // start is a Softcore Daily, not a Hardcore one.
        fake.Hearts = 7;
        string? dailyToken = null;
        Check(OnlineRuns.TryBeginHardcore(0, (t, _) => dailyToken = t, _ => { }, daily: true)
                && dailyToken is not null,
            "old hardcore daily: (setup) a pre-change Hardcore Daily is live");
        gm.StartHardcoreRun(0, true, dailyToken!, 5);
        // The grid is refreshed so the level scene reflects the Daily run just started before
        // Restart is pressed.
        level.RefreshGrid();
        beforeDev = fake.CountCalls("leave_run");
        // Hardcore starts are counted from this point, so an unchanged count after the restart
        // shows none was sent.
        int hardcoreDailyStarts = fake.Calls.Count(c =>
            c.Rpc == "start_level" && c.Payload.Contains("\"hardcore\""));
        level.OnRestartPressed();
        level.ConfirmOverlay?.OnConfirm();
        Check(gm.IsDailyChallenge && gm.CurrentMode == RunMode.Softcore
                && fake.CountCalls("leave_run") == beforeDev + 1
                && fake.Calls.Count(c =>
                    c.Rpc == "start_level" && c.Payload.Contains("\"hardcore\""))
                    == hardcoreDailyStarts,
            "old hardcore daily: restart leaves the old run and starts a Softcore Daily, no Hardcore start");
        // Ending on a casual Softcore run keeps the daily state from carrying into later checks.
        gm.StartCasual(1, RunMode.Softcore); // leave the board as the game left it
        level.QueueFree();
        ResetEconomyCaches();
    }
}
