using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest : Node
    {
        // Leaving a hardcore run inside the 15 s grace hands the escrow back:
        // the leave asks for grace and the hearts come back. Later, or after a
        // lost heart, leaving asks first and the hearts are lost.
        private void CheckLeaveGrace()
        {
            using var server = new FakeEconomy { Hearts = 3, NextHeartInMs = 600_000 };
            GameManager gm = GameManager.Instance;
            var scene = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
            AddChild(scene);
            bool wentHome = false;
            LevelScene.GoHomeForTest = () => wentHome = true;
            void AtElapsed(double elapsed)
            {
                wentHome = false;
                // The clock is moved by rewriting the saved start tick, so "elapsed" is now minus
                // that value; wentHome is cleared first so each step sees only its own navigation.
                scene.Set("_startedMsct", (long)Time.GetTicksMsec() - (long)(elapsed * 1000.0));
            }

            AtElapsed(3);
            // Setup guard: a live hardcore run has already taken all three hearts into escrow, so
            // the wallet reads 0 before any leave.
            Check(scene.IsHardcoreRunLive && server.Hearts == 0, "leave grace: (setup) a live run holds the escrow");
            int leaves = server.CountCalls("leave_run");
            // At 3 s the run is inside the grace, so the leave goes out at once with "grace":true
            // and the escrow comes back to 3 hearts.
            scene.OnHomePressed();
            Check(scene.ConfirmOverlay == null && wentHome
                && server.CountCalls("leave_run") == leaves + 1
                && server.Calls[^1].Payload.Contains("\"grace\":true")
                && server.Hearts == 3,
                "leave grace: Home at 3 s shows no prompt, goes home and the hearts come back");

            // Exactly 15 s is already past the grace: the boundary itself must prompt, so the
            // window is strictly under 15 s.
            AtElapsed(15);
            leaves = server.CountCalls("leave_run");
            scene.OnHomePressed();
            var confirm = scene.ConfirmOverlay;
            // No leave_run is sent while the prompt is open; the call count must not move until
            // OnConfirm.
            Check(confirm != null && confirm.Title == "Leaving ends this run" && !wentHome
                && server.CountCalls("leave_run") == leaves,
                "leave grace: Home at 15 s still asks \"Leaving ends this run\" first");
            scene.ConfirmOverlay.OnConfirm();
            // A confirmed leave after the grace sends no grace flag at all, so the server keeps
            // the escrow and hearts stay at 0.
            Check(wentHome && server.CountCalls("leave_run") == leaves + 1
                && !server.Calls[^1].Payload.Contains("grace")
                && server.Hearts == 0,
                "leave grace: confirming after 15 s loses the hearts (no grace asked)");

            // Echo is false so both presses count as separate key downs; a held key would not make
            // a double-Escape.
            var escape = new InputEventKey { Keycode = Key.Escape, Pressed = true, Echo = false };
            AtElapsed(3);
            leaves = server.CountCalls("leave_run");
            // Two Escapes in a row act like Home: the first alone does not leave, the second does.
            scene._UnhandledKeyInput(escape);
            scene._UnhandledKeyInput(escape);
            Check(scene.ConfirmOverlay == null && wentHome
                && server.Calls[^1].Payload.Contains("\"grace\":true")
                && server.CountCalls("leave_run") == leaves + 1
                && server.Hearts == 3,
                "leave grace: double-Escape at 3 s leaves with no prompt and the hearts come back");

            AtElapsed(15);
            scene._UnhandledKeyInput(escape);
            scene._UnhandledKeyInput(escape);
            confirm = scene.ConfirmOverlay;
            Check(confirm != null && confirm.Title == "Leaving ends this run" && !wentHome,
                "leave grace: double-Escape at 15 s opens the prompt");
            // Cancel closes the prompt and keeps the run live for the cases below.
            scene.ConfirmOverlay.OnCancel();

            // A run that lost a heart already loses them all on leave: asked.
            AtElapsed(3);
            // Picks an arrow with at least two cells so the tap on it is scored as a mistake
            // rather than a clear; the test expects exactly one mistake.
            int tapped = gm.CurrentState!.Grid.Arrows.Values.First(p2 => p2.Cells.Count >= 2).Id;
            gm.Tap(tapped);
            scene.OnHomePressed();
            // One lost heart ends the grace even at 3 s: leaving now would lose the rest, so it
            // must ask.
            Check(gm.CurrentState!.Mistakes == 1
                && scene.ConfirmOverlay?.Title == "Leaving ends this run"
                && !wentHome,
                "leave grace: a run that already lost a heart is asked, even at 3 s");
            scene.ConfirmOverlay.OnCancel();

            // A start time ahead of the clock earns no grace, and a run with no
            // saved start time is asked.
            AtElapsed(-30);
            scene.OnHomePressed();
            Check(scene.ConfirmOverlay?.Title == "Leaving ends this run" && !wentHome,
                "leave grace: a start time ahead of the clock gets no grace");
            scene.ConfirmOverlay.OnCancel();
            // Clearing the saved run record removes the start time; with no start time the scene
            // cannot prove grace, so it asks instead of leaving silently.
            HardcoreRuns.Clear(gm.CurrentRun!.Token);
            scene.OnHomePressed();
            Check(scene.ConfirmOverlay?.Title == "Leaving ends this run",
                "leave grace: a run with no saved start time is asked, never silently dropped");
            scene.ConfirmOverlay.OnCancel();

            // Clears the static hook so later suites navigate for real.
            LevelScene.GoHomeForTest = null;
            scene.QueueFree();
            // Back on a casual level for the suites that follow.
            gm.StartCasual(1);
            ResetEconomyCaches();
        }

        // The dev grant: after an unlock the grant sends test_grant with the
        // saved PIN, then reads the wallet like any other wallet read.
        private void CheckDevGrant()
        {
            var calls = new List<string>();
            var grantAnswer = new NakamaResponse(NakamaFailure.None,
                "{\"coins\":99999999,\"hearts\":3,\"shields\":99,\"heart_cap\":3,\"next_heart_in_ms\":0}");
            // Every RPC is routed through this stub: test_grant returns grantAnswer (swapped below
            // per case), dev_unlock succeeds, anything else answers as a wallet read.
            OnlineEconomy.RpcForTest = (rpc, payload, onDone) =>
            {
                calls.Add($"{rpc} {payload}");
                onDone(rpc == "test_grant" ? grantAnswer
                    : rpc == "dev_unlock" ? new NakamaResponse(NakamaFailure.None, "{\"ok\":true}")
                    : new NakamaResponse(NakamaFailure.None,
                        "{\"coins\":99999999,\"hearts\":3,\"shields\":99,\"heart_cap\":3,"
                        + "\"next_heart_in_ms\":0,\"owned\":[]}"));
                return true;
            };
            string message = "";
            DevCommander.ResetForTest();
            DevCommander.Unlock("4321", (_, _) => { });
            // Drops the unlock call so the counts below see only what Grant sends.
            calls.Clear();
            // Exactly two calls in order: the grant with the PIN saved by Unlock, then a wallet
            // read whose coins land in Progress.
            Check(DevCommander.Grant(m => message = m) && calls.Count == 2
                && calls[0] == "test_grant {\"pin\":\"4321\"}"
                && calls[1].StartsWith("get_wallet")
                && Progress.Instance.Coins == 99999999
                && message == "Dev grant: +100 coins, hearts and shields topped up",
                "dev grant: test_grant then a wallet read; the coins arrive and the toast confirms");
            // Server build off: the RPC says there is no such function — the
            // honest message, not a bare error code.
            grantAnswer = new NakamaResponse(NakamaFailure.NotFound, "{\"message\":\"RPC function not found\"}");
            calls.Clear();
            DevCommander.Grant(m => message = m);
            // NotFound is the case where only test_grant was sent and no wallet read follows; the
            // toast names the script to run.
            Check(calls.Count == 1 && message
                    == "Dev grant: server test hooks are off — turn dev mode on (server/tools/devmode.sh on)"
                && message.Contains("devmode.sh on"),
                "dev grant: a server with test hooks off says so, and how to turn them on");
            // A network failure with an empty body still has to produce a failure toast.
            grantAnswer = new NakamaResponse(NakamaFailure.Network, "");
            DevCommander.Grant(m => message = m);
            Check(message.StartsWith("Dev grant failed"),
                "dev grant: any other failure is reported, not swallowed");
            // With no RPC hook the economy counts as offline: Grant returns false and sends
            // nothing.
            OnlineEconomy.RpcForTest = null;
            Check(!DevCommander.Grant(m => message = m) && message == "Dev grant needs the server online",
                "dev grant: offline, nothing is sent and the toast says it needs the server");
            DevCommander.ResetForTest();
            ResetEconomyCaches();
        }

        // The win card shows provisional stars and coins with "Checking…"
        // until the server's values replace them; a late pending event never
        // overwrites an applied result, and the coin badge follows the wallet.
        private void CheckWinCardServerValues()
        {
            // A single arrow along row 4: tapping (4,4) clears it.
            var level = new Level(5, 0, 5, 5, GameMode.Casual,
                new[] { new ArrowPath(0, new[] { new GridPos(4, 4), new GridPos(3, 4), new GridPos(2, 4), new GridPos(1, 4) }) });
            var state = new GameState(level, new RunSetup(RunMode.Softcore, 3, 3));
            // Tapping the head cell at (4,4) clears the only arrow, so the state is a win with no
            // mistakes and 3 local stars.
            TapAt(state, 4, 4);
            Progress.Instance.ApplyWallet(100, 1, 0, 0L, System.DateTime.UtcNow, false);

            var panel = new CompletePanel();
            AddChild(panel);
            // The 15 is the local coin award; it shows as "+15" until the server answers.
            panel.Configure(state, false, 15,
                CompletePanel.SyncState.Checking);
            Check(panel.Sync == CompletePanel.SyncState.Checking && panel.StatusLine == "Checking…"
                && panel.CoinsText == "+15" && panel.Stars == 3,
                "win card: local stars and coins show provisionally with \"Checking…\"");
            // The server's 2 stars and 22 coins replace the local 3 and 15; the 12 streak bonus
            // only shows in the status line. HeartsReturned is 2 on a casual run, yet no "hearts
            // back" line must appear.
            panel.ApplyServerResult(new SubmitLevelResponseBody
            {
                Valid = true, Stars = 2, CoinsGranted = 22, StreakBonus = 12,
                HeartsReturned = 2, Wallet = new WalletBody { Coins = 122 },
            });
            Check(panel.Sync == CompletePanel.SyncState.Server && panel.Stars == 2
                && panel.CoinsText == "+22" && panel.StatusLine.Contains("+12 streak bonus")
                && !panel.StatusLine.Contains("hearts back"),
                "win card: the server's stars, coins (incl. streak bonus) and hearts returned replace the local values");
            // Once the state is Server it never goes back, so a late pending event is ignored.
            panel.ShowPending();
            Check(panel.Sync == CompletePanel.SyncState.Server,
                "win card: a late pending event never overwrites server values");
            panel.QueueFree();

            // The refused run and the tokenless (offline/pending) clears.
            var rejected = new CompletePanel();
            AddChild(rejected);
            // Pending is the tokenless path: the same 15 coins show with a "pending" mark.
            rejected.Configure(state, false, 15,
                CompletePanel.SyncState.Pending);
            Check(rejected.CoinsText == "+15 pending" && rejected.StatusLine.StartsWith("Waiting to sync"),
                "win card: an offline / tokenless clear shows its coins marked pending");
            // A refused run shows "+0" whatever the local award was.
            rejected.ShowRejected();
            Check(rejected.CoinsText == "+0" && rejected.StatusLine.Contains("Couldn't validate"),
                "win card: a refused run shows no coins");
            rejected.QueueFree();

            // The coin badge: opens on the synced wallet, follows a plain
            // wallet change, counts up on a checking card from the opening
            // balance to wallet + award, and re-aims when the wallet moves
            // mid-flight.
            var badgeWin = new CompletePanel();
            AddChild(badgeWin);
            Progress.Instance.ApplyWallet(100, 1, 0, 0L, System.DateTime.UtcNow, false);
            // An award of 0 on a Server card: the badge simply sits on the wallet, 100.
            badgeWin.Configure(state, false, 0, CompletePanel.SyncState.Server);
            Check(badgeWin.BadgeCoins == 100, "win card badge: opens on the synced wallet");
            Progress.Instance.ApplyWallet(5, 1, 2, 0L, System.DateTime.UtcNow, false);
            Check(badgeWin.BadgeCoins == 5, "win card badge: spending under the card moves the badge with the wallet");
            var badgeChecking = new CompletePanel();
            AddChild(badgeChecking);
            Progress.Instance.ApplyWallet(100, 1, 0, 0L, System.DateTime.UtcNow, false);
            // Checking card: the badge starts at the wallet (100) and aims at wallet + award, 100
            // + 15 = 115.
            badgeChecking.Configure(state, false, 15, CompletePanel.SyncState.Checking);
            Check(badgeChecking.BadgeCoins == 100 && badgeChecking.BadgeTarget == 115,
                "win card badge: a fresh card counts up from the wallet toward wallet + award");
            // The new wallet, 40, becomes the target; the shown count keeps 100 until the
            // animation catches up, it does not jump.
            Progress.Instance.ApplyWallet(40, 1, 2, 0L, System.DateTime.UtcNow, false);
            Check(badgeChecking.BadgeTarget == 40 && badgeChecking.BadgeCoins == 100,
                "win card badge: a wallet change mid-flight re-aims the target and lets the count-up finish");
            badgeChecking.QueueFree();
            badgeWin.QueueFree();

            // The out-of-hearts modal keeps a live badge too (Reduced Motion for
            // the suite: the badge repaints on the change itself).
            bool lastReduced = MotionSettings.ReducedMotion;
            // Reduced Motion makes the repaint happen on the wallet event itself, so the count can
            // be checked without waiting frames; the old setting is restored below.
            MotionSettings.ReducedMotion = true;
            var modal = new UI.OutOfHeartsModal();
            AddChild(modal);
            int before = modal.WalletRepaints;
            Progress.Instance.ApplyWallet(7, 0, 0, 0L, System.DateTime.UtcNow, false);
            Check(modal.WalletRepaints == before + 1,
                "out of hearts: the coin badge repaints on a wallet change even under Reduced Motion");
            modal.QueueFree();
            MotionSettings.ReducedMotion = lastReduced;
            ResetEconomyCaches();
        }

        // The pending queue's contract: N runs count as N pending coins and
        // N waiting rows; the queue survives save/load; the file write is
        // atomic (tmp + rename, truncated-file recovery); the queue trims at
        // 200 entries without ever dropping an in-flight token; and the
        // replay gives tokenless runs offline tokens, validates each once and
        // shows a "N runs synced · +X coins" toast. A run refused as already
        // used pays 0 and is dropped.
        private void CheckQueueReplay()
        {
            var queue = OnlineRuns.Queue;
            // Start from an empty queue.
            foreach (var stale in queue.Runs.ToList())
            {
                queue.Remove(stale);
            }
            queue.Enqueue(new QueuedRun { LevelId = 2, Taps = new[] { 1, 2 }, ProvisionalCoins = 15 });
            queue.Enqueue(new QueuedRun { LevelId = 3, Taps = new[] { 3 }, ProvisionalCoins = 10 });
            // 15 + 10 = 25 pending coins over 2 runs; the sync line is singular for 1 and empty
            // for 0.
            Check(OnlineRuns.PendingCoins == 25 && OnlineRuns.PendingRunCount == 2
                && UI.ProfilePopup.SyncLine(2) == "2 runs waiting to sync"
                && UI.ProfilePopup.SyncLine(1) == "1 run waiting to sync"
                && UI.ProfilePopup.SyncLine(0) == "",
                "pending: queued runs count as pending coins and \"N runs waiting to sync\"");

            var reloaded = new PendingRunQueue();
            Check(reloaded.Apply(queue.Serialize())
                && reloaded.Runs.Sum(r => r.ProvisionalCoins) == 25,
                "queue persistence: pending coins survive a save/load");

            const string queuePath = "user://test_queue.json";
            const string queueTmpPath = queuePath + ".tmp";
            reloaded.SaveTo(queuePath);
            // After a save the tmp file must be gone: it is written first and then renamed over
            // the main file.
            Check(FileAccess.FileExists(queuePath) && !FileAccess.FileExists(queueTmpPath),
                "queue save: creates main file, tmp renamed");
            // Truncated main file + valid tmp: the interrupted write is recovered.
            using (var fa = FileAccess.Open(queuePath, FileAccess.ModeFlags.Write))
            {
                fa.StoreString("broken");
            }
            using (var fa = FileAccess.Open(queueTmpPath, FileAccess.ModeFlags.Write))
            {
                fa.StoreString(reloaded.Serialize());
            }
            // Main holds junk and tmp holds a full queue, as after a crash between write and
            // rename: load falls back to tmp.
            var recovered = new PendingRunQueue();
            recovered.LoadFrom(queuePath);
            Check(recovered.Runs.Count == 2, "queue recovery: truncated main file + valid tmp -> recovered");
            // Now a valid main file and a truncated tmp: main wins.
            using (var fa = FileAccess.Open(queuePath, FileAccess.ModeFlags.Write))
            {
                fa.StoreString(reloaded.Serialize());
            }
            using (var fa = FileAccess.Open(queueTmpPath, FileAccess.ModeFlags.Write))
            {
                fa.StoreString("broken");
            }
            // A good main file wins over a broken tmp, so a leftover tmp never spoils a good load.
            recovered = new PendingRunQueue();
            recovered.LoadFrom(queuePath);
            Check(recovered.Runs.Count == 2, "queue recovery: truncated tmp -> main kept");
            using (var dir = DirAccess.Open("user://"))
            {
                // Removes the test files so later loads start clean.
                dir.Remove("test_queue.json");
                dir.Remove("test_queue.json.tmp");
            }

            // Trim to 200, never the in-flight token.
            var capped = new PendingRunQueue();
            var keeper = new QueuedRun { LevelId = 999 };
            capped.Enqueue(keeper);
            // Marks the first, oldest entry as in flight, so trimming must skip it.
            OnlineRuns._inFlight.Add(keeper);
            // 201 entries in all; trimming to 200 drops the oldest run that is not in flight
            // (LevelId 0), keeps the keeper, and keeps 199 as the newest.
            for (int i = 0; i < 200; i++)
            {
                capped.Enqueue(new QueuedRun { LevelId = i });
            }
            Check(capped.Runs.Count == 200, "queue trim: capped at max entries");
            Check(capped.Runs.Contains(keeper) && capped.Runs[^1].LevelId == 199,
                "queue trim: never drop a run whose token is in flight (kept the newest)");
            OnlineRuns._inFlight.Remove(keeper);

            int synced = -1;
            int coins = -1;
            using (var server = new FakeEconomy())
            {
                // The first RPC fails on the network, so the whole replay stops with nothing
                // synced and both runs stay queued.
                server.FailNext.Enqueue(NakamaFailure.Network);
                OnlineRuns.ReplayQueue((s, c) => { synced = s; coins = c; });
                Check(synced == 0 && queue.Runs.Count == 2,
                    "replay: a transient failure keeps every run queued");

                OnlineRuns.ReplayQueue((s, c) => { synced = s; coins = c; });
                // Three start_level calls: the first one failed above, then one each for the two
                // runs, all with "offline":true; the wallet shows only the server's grants (30),
                // not the provisional 25.
                Check(synced == 2 && coins == 30 && queue.Runs.Count == 0
                    && Progress.Instance.Coins == 30
                    && server.CountCalls("start_level") == 3
                    && server.Calls.Where(c => c.Rpc == "start_level")
                        .All(c => c.Payload.Contains("\"offline\":true")),
                    "replay: tokenless runs get offline tokens, validate once, and the wallet equals the validated grants");
                Check(OnlineRuns.BackOnlineToast(2, 30) == "2 runs synced · +30 coins"
                    && OnlineRuns.BackOnlineToast(1, 5).Contains("1 run synced"),
                    "replay: the toast reads \"N runs synced · +X coins\"");

                // Nothing queued and nothing sent the second time: no toast.
                OnlineRuns.ReplayQueue((s, c) => { synced = s; coins = c; });
                // The queue is empty now, so synced stays 0, which means no toast, and the wallet
                // does not change.
                Check(synced == 0 && Progress.Instance.Coins == 30,
                    "replay: a second replay syncs nothing (no toast, no duplicate)");

                // A run refused as already used pays 0 and is dropped.
                queue.Enqueue(new QueuedRun { RunToken = new string('f', 64), LevelId = 2, Taps = new[] { 1 }, ProvisionalCoins = 15 });
                // "already used" is a final answer, not a transient one: the run is dropped, pays
                // 0, and the wallet stays 30.
                server.Submit = _ => new NakamaResponse(NakamaFailure.InvalidArgument, "{\"message\":\"run token already used\"}");
                OnlineRuns.ReplayQueue((s, c) => { synced = s; coins = c; });
                Check(synced == 0 && queue.Runs.Count == 0 && Progress.Instance.Coins == 30,
                    "replay: a run refused as already used is dropped and pays nothing twice");
            }
            ResetEconomyCaches();
        }

        // The resume offer on Home: the first visit offers the unfinished run
        // once, a later visit offers it again with the wordmark hidden, the
        // drawer says where the run is and what leaving costs, and Leave sends
        // leave_run once.
        private void CheckResumeCardHidesWordmark()
        {
            // No hearts in the wallet, one hardcore run waiting on level 6.
            using var server = new FakeEconomy
            {
                Hearts = 0,
                ActiveToken = new string('a', 64),
                ActiveLevel = 6,
                ActiveHearts = 3,
            };
            // This wallet read reports the active run that Home offers to resume.
            OnlineEconomy.RefreshWallet();
            bool lastReduced = MotionSettings.ReducedMotion;
            MotionSettings.ReducedMotion = true;
            var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
            AddChild(home);

            var firstOffer = home.ResumeOverlay;
            Check(firstOffer != null,
                "resume offer: the first Home visit offers the unfinished run");
            // Close it without the leave action.
            home.RemoveChild(firstOffer);
            firstOffer.Free();
            home.ClearResumeOverlayForTest();
            // The offer is made once per visit: a fresh wallet read on the same Home must not
            // bring it back.
            OnlineEconomy.RefreshWallet();
            Check(home.ResumeOverlay == null,
                "resume offer: a wallet read on the same visit does not offer it twice");
            home.QueueFree();
            // Show the wordmark again before the next visit.
            SceneTransition.Instance.ShowFixedWordmark();

            home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
            AddChild(home);
            MotionSettings.ReducedMotion = lastReduced;
            var drawer = home.ResumeOverlay;
            Check(drawer != null && !SceneTransition.Instance.FixedWordmarkVisible,
                "resume offer: a later Home visit with the run still unfinished offers it again; the wordmark is hidden over it");
            Check(drawer!.LinesShown.Length == 2
                && drawer.LinesShown[0] == ResumeRunSheet.WhereLine("Level 6")
                && drawer.LinesShown[1] == "Leaving ends the run. Its hearts are lost.",
                "resume offer: the drawer says where the run is and what leaving costs, up front");

            // A second Leave sends nothing more; Reduced Motion closes the
            // drawer at once.
            MotionSettings.ReducedMotion = true;
            // Leave is called twice; the second call must send nothing, so leave_run is counted
            // once.
            drawer.Leave();
            drawer.Leave();
            MotionSettings.ReducedMotion = lastReduced;
            Check(drawer.IsQueuedForDeletion() && server.CountCalls("leave_run") == 1,
                "resume offer: one tap on Leave run closes the drawer and sends leave_run once, with no second card");
            home.QueueFree();
            ResetEconomyCaches();
        }

        // The resume drawer's keys: Enter presses Resume once, Enter after
        // Escape ("not now") resumes nothing, and Escape on Home's drawer
        // closes it with the run still saved and no leave sent.
        private async System.Threading.Tasks.Task CheckResumeCardKeyboard()
        {
            using var server = new FakeEconomy
            {
                Hearts = 0,
                ActiveToken = new string('a', 64),
                ActiveLevel = 6,
                ActiveHearts = 3,
            };
            OnlineEconomy.RefreshWallet();
            bool lastReduced = MotionSettings.ReducedMotion;
            MotionSettings.ReducedMotion = true;
            var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn")
                .Instantiate<HomeScreen>();
            AddChild(home);
            var enter = new InputEventKey { Keycode = Key.Enter, Pressed = true };
            var escape = new InputEventKey { Keycode = Key.Escape, Pressed = true };
            int resumed = 0;
            int left = 0;

            // Enter presses Resume once, however often it arrives.
            var drawer = new ResumeRunSheet("Level 6", () => resumed++, () => left++);
            home.AddChild(drawer);
            // Keys that arrive right after a modal opens are ignored for a short grace, so the
            // test waits before pressing Enter.
            await AwaitModalKeyGrace();
            // The second Enter must be ignored: resumed stays 1.
            drawer._UnhandledKeyInput(enter);
            drawer._UnhandledKeyInput(enter);
            Check(resumed == 1 && left == 0,
                "resume keys: Enter presses Resume, once; it never leaves the run");

            // With motion on, the drawer slides out after Escape ("not now"):
            // an Enter during the slide resumes nothing and leaves nothing.
            MotionSettings.ReducedMotion = false;
            var sliding = new ResumeRunSheet("Level 6", () => resumed++, () => left++);
            home.AddChild(sliding);
            await AwaitModalKeyGrace();
            // With motion on, Escape starts the slide out; an Enter during the slide must do
            // nothing.
            sliding._UnhandledKeyInput(escape);
            sliding._UnhandledKeyInput(enter);
            Check(resumed == 1 && left == 0,
                "resume keys: Enter during the slide out after Escape (\"not now\") does not resume");
            sliding.QueueFree();

            // Home's own drawer, with Reduced Motion so it closes at once.
            MotionSettings.ReducedMotion = true;
            // One frame lets Home's own drawer appear before it is read.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            var realDrawer = home.ResumeOverlay;
            Check(realDrawer != null,
                "resume keys: (setup) the resume drawer is up");
            if (realDrawer != null)
            {
                realDrawer._UnhandledKeyInput(escape);
            }
            // One frame lets the close finish; the saved run stays and no leave_run is sent.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(home.ResumeOverlay == null && server.CountCalls("leave_run") == 0
                && HomeScreen.ActiveRun != null,
                "resume keys: Escape closes the drawer as \"not now\" — the run stays saved, nothing left");

            // Offers the run once more and leaves it, so the next suites do not start with an
            // active run.
            home.ResetResumeOfferForTest();
            home.TryOfferResume();
            home.ResumeOverlay?.Leave();
            MotionSettings.ReducedMotion = lastReduced;
            home.QueueFree();
            // Show the wordmark again for the suites that follow.
            SceneTransition.Instance.ShowFixedWordmark();
            ResetEconomyCaches();
        }
    }
}
