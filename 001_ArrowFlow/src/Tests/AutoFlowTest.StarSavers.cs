/*
 * Runs in-engine checks for the shine sweep on buttons, the Guidance+ and Mistake Eraser
 * consumables, star rating parity with the server's shared test vectors, and building and
 * capturing crash notes, each reported through Check. The async checks use real nodes. They add
 * panels or scenes to the tree, emit button signals, then await process frames so Godot can draw
 * and run deferred work before the assertions. Shop checks run against a FakeEconomy that is
 * disposed in finally. Before that, they zero what was bought, refresh the wallet and clear the
 * economy caches so later checks start with nothing held. ClearAt, StateWith and SaverSetup build
 * GameState and RunSetup values for the rating checks without any scene.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    /// <summary>shine: a band every 4.5 s for 0.9 s, calm under ReducedMotion; a hidden
    /// host stops it and it starts calm when shown again; the steady clock allocates
    /// nothing; and the draw loop logs no engine error.</summary>
    private async Task CheckShineSweep(Control host)
    {
        // Worked timing: 0.45 s is halfway through the 0.9 s pass, so Phase reads 0.5. At 1.0 s
        // and 4.4 s no pass is running, so Phase is negative. 4.95 s is 4.5 + 0.45, the same
        // midpoint one cycle later.
        Check(ShineSweep.Phase(0.0) == 0f && Mathf.IsEqualApprox(ShineSweep.Phase(0.45), 0.5f)
              && ShineSweep.Phase(1.0) < 0f && ShineSweep.Phase(4.4) < 0f  // between passes: mathematically calm
              && Mathf.IsEqualApprox(ShineSweep.Phase(4.95), 0.5f),        // the next pass
            "shine: a 0.9 s pass every 4.5 s, calm in between");

        // The catcher is registered as an engine logger so errors raised while drawing are
        // counted. The finally block removes it so it stops counting once this check ends.
        var catcher = new EngineErrorCatcher();
        OS.AddLogger(catcher);
        // A non-zero size and corner radius give the draw path a real band and clip to work with.
        var shine = new ShineSweep { Size = new Vector2(570, 96), Radius = 20 };
        host.AddChild(shine);
        try
        {
            // ReducedMotion is a static setting. _Process is called by hand with 0.4 s, and two
            // frames are awaited so a draw can run. The clock must still read 0 and no band may be
            // drawn.
            MotionSettings.ReducedMotion = true;
            shine._Process(0.4);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(!shine.BandDrawn && shine.Time == 0,
                "shine: under ReducedMotion the clock stands still and nothing is drawn");

            MotionSettings.ReducedMotion = false;
            // 0.4 s lands inside the 0.9 s pass. The redraw request makes the frames that follow
            // run the draw with this clock value.
            shine._Process(0.4);                 // mid-pass
            shine.QueueRedraw();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(shine.BandDrawn, $"shine: with motion on the band crosses the button (clock {shine.Time:0.00} s)");

            // Hiding the node must stop processing. Showing it again must restart processing with
            // the clock reset to 0.
            shine.Visible = false;               // host hidden: Godot itself stops ticking
            Check(!shine.IsProcessing(), "shine: hidden, it does not run");
            shine.Visible = true;
            Check(shine.IsProcessing() && shine.Time == 0,
                "shine: shown again, it runs and starts calm");

            // After the idle frames, the 40 manual frames act as a warm-up, so first-call
            // allocations happen before the measurement starts.
            for (var i = 0; i < 30; i++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            for (var i = 0; i < 40; i++)
            {
                shine._Process(0.016);
                // Sending the draw notification runs the draw path on the spot. The engine-error
                // check at the end also covers these direct calls.
                shine.Notification((int)CanvasItem.NotificationDraw);
            }
            // GetAllocatedBytesForCurrentThread counts only this thread's managed allocations.
            // 2000 frames of 0.016 s add up to 32 s of clock, about seven 4.5 s cycles, so both
            // passes and calm stretches are measured. The difference must be exactly 0.
            var before = GC.GetAllocatedBytesForCurrentThread();
            for (var i = 0; i < 2000; i++)
            {
                shine._Process(0.016);
                shine.Notification((int)CanvasItem.NotificationDraw);
            }
            var after = GC.GetAllocatedBytesForCurrentThread();
            Check(after - before == 0,
                $"shine perf: {2000} frames allocate 0 bytes in _Process and _Draw ({after - before} B)");

            Check(catcher.Count == 0,
                $"shine: the draw loop logs no engine error ({catcher.First})");
        }
        finally
        {
            OS.RemoveLogger(catcher);
            shine.QueueFree();
        }
    }

    /// <summary>
    /// Covers Guidance+ in three places: how a hint pays for itself in GameState, buying it from
    /// the home Shop up to its cap, and the bulb in a live level showing the held count and
    /// announcing the spend.
    /// </summary>
    private async Task CheckGuidancePlus()
    {
        var lvl = AuthoredLevels.GetLevel(1);

        // Trace: 3 hearts, 1 shield, 2 Guidance+. One hint takes a Guidance+ (2 to 1) and leaves
        // hearts and shield alone. It still adds 1 to Mistakes and 1 to GuidanceUses.
        var state = StateWith(RunMode.Softcore, droplets: 3, shields: 1, guidancePlus: 2);
        Check(state.UseGuidance() == TapResult.Guided
              && state.Droplets == 3 && state.ShieldsRemaining == 1
              && state.GuidancePlusRemaining == 1 && state.GuidancePlusUsed == 1
              && state.Mistakes == 1 && state.GuidanceUses == 1,
            "guidance+: a hint spends a Guidance+ before the shield and the hearts, and still counts as a hint");
        // Replaying -1 three times on the same state: the last Guidance+ pays first (used becomes
        // 2), then the shield, then a heart.
        Check(state.Apply(-1) == TapResult.Guided
              && state.Apply(-1) == TapResult.Shielded
              && state.Apply(-1) == TapResult.DropletLost
              && state.GuidancePlusUsed == 2,
            "guidance+: a replayed hint pays the same way: Guidance+, then shield, then heart");

        // Hardcore with one heart and one Guidance+. The hint is allowed and keeps the heart. Once
        // no Guidance+ is left, CanUseGuidance turns false again.
        var last = StateWith(RunMode.Hardcore, droplets: 1, shields: 0, guidancePlus: 1);
        Check(last.CanUseGuidance && last.UseGuidance() == TapResult.Guided
              && last.Droplets == 1 && !last.CanUseGuidance,
            "guidance+: works on the last heart; with none left the last-heart rule is back");

        // Asking for 9 Guidance+ gives a run only 3.
        Check(StateWith(RunMode.Softcore, 3, 0, guidancePlus: 9).GuidancePlusRemaining == 3,
            "guidance+: a run never holds more than the cap of 3");
        Check(Consumable.GuidancePlus.PriceCoins == 20 && Consumable.Find("guidance_plus") == Consumable.GuidancePlus
              && !Consumable.SoldInRun(Consumable.GuidancePlus),
            "guidance+: 20 coins, max 3, bought from the home Shop only");

        // The fake server starts with 100 coins. RefreshWallet is called before the shop is built
        // so the shop reads this wallet.
        var server = new FakeEconomy { Coins = 100L };
        try
        {
            OnlineEconomy.RefreshWallet();
            var shop = new ShopPanel();
            AddChild(shop);
            await WaitFrames(1);
            var row = StockButton(shop, Consumable.GuidancePlus);
            Check(row != null, "guidance+ shop: Always in stock has a Guidance+ card");
            // Three presses, with two frames after each for the purchase to settle. 100 − 3 × 20
            // leaves 40 coins, and the count reaches the cap of 3.
            for (var i = 0; i < 3 && row != null; i++)
            {
                row.EmitSignal(BaseButton.SignalName.Pressed);
                await WaitFrames(2);
            }
            Check(server.Coins == 40 && server.GuidancePlus == 3
                  && Progress.Instance.GuidancePlusCount == 3
                  && ShopConsumableRow.OwnedCount(Consumable.GuidancePlus) == 3
                  && ShopConsumableRow.Maxed(Consumable.GuidancePlus)
                  && ShopConsumableRow.MaxLabel(Consumable.GuidancePlus) == "Max 3",
                $"guidance+ shop: three buys at 20 coins reach the cap and the pill reads Max 3 (coins {server.Coins}, held {Progress.Instance.GuidancePlusCount})");
            // The purchase-call count is recorded before a fourth press. An unchanged count
            // afterwards shows the capped row sent no request.
            var calls = server.CountCalls("purchase");
            row?.EmitSignal(BaseButton.SignalName.Pressed);
            await WaitFrames(1);
            Check(server.CountCalls("purchase") == calls,
                "guidance+ shop: at the cap the row sends nothing");
            Check(ShopConsumableRow.MaxLabel(Consumable.Shield) == "Max 1",
                "guidance+ shop: the shield pill still reads Max 1");
            shop.QueueFree();

            // A run's own shop never offers Guidance+: the run's count is fixed at its start.
            var fromBar = ShopPanel.OpenInGame(this, ShopPanel.ShopFocus.HeartRefill);
            // FindChildren with owned set to false also finds rows built in code that have no
            // owner.
            var offers = fromBar.FindChildren("*", "", true, false).OfType<ShopConsumableRow>();
            Check(!offers.Any(r => r.Consumable == Consumable.GuidancePlus),
                "guidance+ shop: a run's shop does not sell Guidance+ (the run's count is fixed at its start)");
            fromBar.QueueFree();

            // The bulb: a run that starts HOLDING some puts the count on the bulb as a badge,
            // lights for it on the last heart, and spending one is announced as a Guidance+.
            var manager = GameManager.Instance;
            // The bulb is the node LeftIcon2, which the checks pair with LeftIcons[2] on the top
            // bar. Each bar._Process(0) call refreshes the bar once, so the badge count matches
            // the state.
            var screen = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn")
                .Instantiate<LevelScene>();
            AddChild(screen);
            var bar = screen.GetNode<TopBar>("UI/TopBar");
            var bulb = screen.GetNode<Button>("UI/TopBar/LeftIcon2");
            manager.StartLevel(lvl, RunMode.Hardcore, 1, 0);
            screen.RefreshGrid();
            bar._Process(0);
            Check(manager.CurrentState.GuidancePlusRemaining == 3
                  && bar.LeftIcons[2].PipCount?.Invoke() == 3 && !bulb.Disabled,
                "guidance+ bulb: the run starts with the held Guidance+, the bulb shows the count and stays live on the last heart");
            // The toast is reset so CurrentText can only come from this press. ButtonDown shows
            // the notice before Pressed spends the hint.
            InfoToast.ResetForTest();
            bulb.EmitSignal(BaseButton.SignalName.ButtonDown);
            Check(InfoToast.CurrentText == "Hint uses a Guidance+",
                "guidance+ bulb: the notice says a Guidance+ pays (got \"" + InfoToast.CurrentText + "\")");
            bulb.EmitSignal(BaseButton.SignalName.Pressed);
            bulb.EmitSignal(BaseButton.SignalName.ButtonUp);
            bar._Process(0);
            // The tap stream holds a single -1, the same value a hint paid with a shield or heart
            // records.
            Check(manager.CurrentState.Droplets == 1 && manager.CurrentState.GuidancePlusRemaining == 2
                  && bar.LeftIcons[2].PipCount?.Invoke() == 2
                  && manager.CurrentRun.Taps.SequenceEqual(new[] { -1 }),
                "guidance+ bulb: the hint keeps the heart, the badge counts down, the stream records a plain hint (-1)");
            Check(LevelScene.HintNotice(StateWith(RunMode.Softcore, 3, 1)) == "Hint uses a shield"
                  && LevelScene.HintNotice(StateWith(RunMode.Softcore, 3, 0)) == "Hint costs a heart",
                "guidance+ bulb: with none held the notice is the shield / heart one as before");
            screen.QueueFree();
            await WaitFrames(1);

            // Clears the held Guidance+ on the fake server and in the cached wallet so later
            // checks do not start holding them.
            server.GuidancePlus = 0;
            OnlineEconomy.RefreshWallet();
            ResetEconomyCaches();
            await WaitFrames(1);
        }
        finally
        {
            server?.Dispose();
        }
    }

    /// <summary>A clear of <paramref name="level"/> from a fresh run: <paramref name="hints"/>
    /// hints first, then the first solving move, then taps on up to <paramref name="blocked"/>
    /// arrows that cannot move yet, then <paramref name="elapsed"/> seconds on the clock, and
    /// finally the rest of the solution.</summary>
    private static GameState ClearAt(Level level, RunSetup setup, double elapsed, int blocked = 0, int hints = 0)
    {
        // Hints come before the first solving move and add to Mistakes as well as GuidanceUses.
        var state = new GameState(level, setup);
        var solution = BoardSolver.Solve(level.CreateGrid());
        for (var i = 0; i < hints; i++)
            state.UseGuidance();
        state.Tap(solution[0]);
        // The ids are taken from the grid as it stands after the first move. ToList runs that
        // query completely before any of the slip taps change the grid.
        foreach (var id in state.Grid.Arrows.Keys.Where(id => !state.Grid.MovableIds().Contains(id)).ToList().Take(blocked))
            state.Tap(id);
        // The clock is set before the remaining moves, so the clear finishes at exactly elapsed
        // seconds.
        state.Tick(elapsed);
        foreach (var id in solution.Skip(1))
            state.Tap(id);
        return state;
    }

    /// <summary>Mistake Eraser: it turns a clear with one blocked tap on time into a new 3★,
    /// is never spent over an existing 3★ or for a hint, needs Par Freeze as well on a slow
    /// clear, is sold in the home Shop only, rides a casual run and is named on the win card.</summary>
    private async Task CheckMistakeEraser()
    {
        // Par comes from a plain three-heart run of the same level. The clears below are placed
        // one second under or over it.
        var lvl = AuthoredLevels.GetLevel(12);
        var par = new GameState(lvl, new RunSetup(RunMode.Softcore, 3, 3, null, 0, null, 0, 0, 0)).ParSeconds;

        // Trace: one blocked tap on time with one eraser held gives 1 mistake, hearts 3 to 2, and
        // 2 plain stars. With previous best 0, the eraser lifts the result to 3 and is marked
        // spent.
        var slip = ClearAt(lvl, SaverSetup(0, 1), par - 1, blocked: 1);
        Check(slip.Mistakes == 1 && slip.Droplets == 2
              && slip.ComputeStars() == 2
              && slip.ComputeStars(0) == new StarOutcome(3, new StarSavers(false, true)),
            $"eraser: one blocked tap on time → a new 3★, the heart still lost (mistakes {slip.Mistakes}, hearts {slip.Droplets})");
        // With a previous best of 3 the result stays at 2, and no saver is marked spent.
        Check(slip.ComputeStars(3) == new StarOutcome(2, new StarSavers()),
            "eraser: never spent over an existing 3★");
        // Any of these misses 3★: two slips, one hint instead of a slip, or no eraser held.
        Check(ClearAt(lvl, SaverSetup(0, 1), par - 1, blocked: 2).ComputeStars(0).Stars < 3
              && ClearAt(lvl, SaverSetup(0, 1), par - 1, hints: 1).ComputeStars(0).Stars < 3
              && ClearAt(lvl, SaverSetup(0, 0), par - 1, blocked: 1).ComputeStars(0).Stars < 3,
            "eraser: not for two slips, never for a hint (D4), not without one");
        var slow = SaverSetup(1, 1);
        // A slow one-slip clear reaches 3★ only when Par Freeze and Mistake Eraser are both spent.
        Check(ClearAt(lvl, slow, par + 1, blocked: 1).ComputeStars(0) == new StarOutcome(3, new StarSavers(true, true))
              // the eraser alone is not enough for a slow clear
              && ClearAt(lvl, SaverSetup(0, 1), par + 1, blocked: 1).ComputeStars(0).Stars < 3,
            "eraser + par freeze: a slow one-slip clear needs both, and gets 3★ only with both");
        Check(Consumable.MistakeEraser.PriceCoins == 30 && !Consumable.SoldInRun(Consumable.MistakeEraser),
            "eraser: 30 coins, max 1, home Shop only");

        var server = new FakeEconomy { Coins = 100L };
        try
        {
            OnlineEconomy.RefreshWallet();
            var shop = new ShopPanel();
            AddChild(shop);
            await WaitFrames(1);
            var row = StockButton(shop, Consumable.MistakeEraser);
            row?.EmitSignal(BaseButton.SignalName.Pressed);
            await WaitFrames(2);
            // One buy: 100 − 30 leaves 70 coins, and the single held eraser maxes the row.
            Check(row != null && server.Coins == 70 && server.MistakeEraser == 1
                  && Progress.Instance.MistakeEraserCount == 1
                  && ShopConsumableRow.Maxed(Consumable.MistakeEraser)
                  && ShopConsumableRow.OwnedCount(Consumable.MistakeEraser) == 1,
                $"eraser shop: one buy at 30 coins, then Max 1 (coins {server.Coins}, held {Progress.Instance.MistakeEraserCount})");
            shop.QueueFree();

            var manager = GameManager.Instance;
            manager.StartCasual(lvl.Id, RunMode.Softcore);
            var run = manager.CurrentState;
            var solution = BoardSolver.Solve(lvl.CreateGrid());
            run.Tap(solution[0]);
            // The first immovable id after the opening move is tapped once as the slip, then the
            // solution finishes the board.
            run.Tap(run.Grid.Arrows.Keys.First(id => !run.Grid.MovableIds().Contains(id))); // one slip, then the solution
            foreach (var id in solution.Skip(1))
                run.Tap(id);
            Check(run.IsComplete && run.SaversNeeded().MistakeEraser,
                "eraser: a held one rides a casual run");

            manager.StartCasual(1, RunMode.Softcore);
            // Each saver spent is named, Par Freeze first, joined with " · ". The note is empty
            // when neither was spent.
            Check(CompletePanel.SaverNote(new StarSavers(false, true)) == "Mistake Eraser used"
                && CompletePanel.SaverNote(new StarSavers(true, true)) == "Par Freeze used · Mistake Eraser used"
                && CompletePanel.SaverNote(new StarSavers()) == "",
                "eraser win card: the note names each saver spent");
            var panel = new CompletePanel();
            // The win card is first filled from the local rating of the slip clear.
            panel.Configure(slip, prototypeDone: false, coinsAwarded: 5, CompletePanel.SyncState.Local,
                stars: slip.ComputeStars(0));
            AddChild(panel);
            await WaitFrames(1);
            Check(panel.StatusLine == "Mistake Eraser used",
                "eraser win card: a local clear says \"Mistake Eraser used\" (got \"" + panel.StatusLine + "\")");
            // The server's answer then replaces the status line, naming every saver it reports as
            // spent.
            panel.ApplyServerResult(new SubmitLevelResponseBody
            {
                Valid = true, Stars = 3, CoinsGranted = 5,
                MistakeEraserUsed = true, ParFreezeUsed = true,
            });
            Check(panel.StatusLine == "Par Freeze used · Mistake Eraser used",
                "eraser win card: the server's answer names both when both were spent (got \"" + panel.StatusLine + "\")");
            panel.QueueFree();

            // Clears the held eraser on the fake server and in the cached wallet so later checks
            // start without one.
            server.MistakeEraser = 0;
            OnlineEconomy.RefreshWallet();
            ResetEconomyCaches();
            await WaitFrames(1);
        }
        finally
        {
            server?.Dispose();
        }
    }

    private void CheckStarParity()
    {
        // The vectors are read from a JSON file under the server's testdata, so the client and
        // server rating code are checked against the same cases.
        using var doc = JsonDocument.Parse(File.ReadAllText(
            ProjectSettings.GlobalizePath("res://server/nakama-go/testdata/rewards_parity.json")));
        var root = doc.RootElement;
        var (cases, failures) = (0, 0);
        foreach (var r in root.GetProperty("star_savers").EnumerateArray())
        {
            cases++;
            var mistakes = r.GetProperty("mistakes").GetInt32();
            // Milliseconds in the file become seconds on the client. For example, an elapsed_ms of
            // 61500 becomes 61.5.
            var clock = r.GetProperty("elapsed_ms").GetInt64() / 1000.0;
            var parSeconds = r.GetProperty("par_ms").GetInt64() / 1000.0;
            var plain = GameState.StarsFor(mistakes, clock, parSeconds);
            var savers = GameState.SaversFor(mistakes, r.GetProperty("hints").GetInt32(), clock, parSeconds,
                r.GetProperty("par_freeze_held").GetBoolean(), r.GetProperty("mistake_eraser_held").GetBoolean());
            var outcome = GameState.Rate(plain, savers, r.GetProperty("previous_best").GetInt32());
            // A case counts as a failure if any one of plain stars, final stars or either spent
            // flag differs.
            if (plain != r.GetProperty("plain_stars").GetInt32()
                || outcome.Stars != r.GetProperty("stars").GetInt32()
                || outcome.Used.ParFreeze != r.GetProperty("par_freeze_spent").GetBoolean()
                || outcome.Used.MistakeEraser != r.GetProperty("mistake_eraser_spent").GetBoolean())
                failures++;
        }
        // Requiring more than 100 cases stops an empty or cut-short file from passing with zero
        // failures.
        Check(cases > 100 && failures == 0,
            $"star parity: the client rates all {cases} shared vectors as the server does ({failures} differ)");

        var plan = root.GetProperty("economy");
        // The economy section must give the same 3000 ms heart-buy grace the client rewinds below.
        Check(plan.GetProperty("heart_buy_grace_ms").GetInt32() == 3000
              && plan.GetProperty("par_freeze_grace_ms").GetInt32() == 5000,
            "heart-buy grace: the server's star clock takes off the same 3 s the client rewinds");

        var st = new GameState(AuthoredLevels.GetLevel(1), new RunSetup(RunMode.Softcore, 3, 3, null, 0, null, 0, 0, 0));
        // The first solving tap comes before Tick, as in ClearAt. Then 10 s minus a 3 s rewind
        // should leave 7 s, checked to within 1e-4.
        st.Tap(BoardSolver.Solve(AuthoredLevels.GetLevel(1).CreateGrid())[0]);
        st.Tick(10.0);
        st.RewindSeconds(3.0);
        Check(Math.Abs(st.ElapsedSeconds - 7.0) < 1e-4, $"heart-buy grace: a quick heart buy rewinds the client clock 3 s");
    }

    private void CheckCrashReportContent()
    {
        // Builds a note from the shared sample exception text and snapshot with a fixed UTC time,
        // so the formatted fields can be compared as exact strings.
        var note = CrashReport.Build(SampleException, "0.10.5", "Windows", SampleSnapshot,
            new DateTime(2026, 9, 23, 14, 5, 0, DateTimeKind.Utc));
        Check(CrashReport.IsNote(note), "crash report: the note starts with its header");
        Check(note.Contains("Version: 0.10.5") && note.Contains("OS: Windows")
              && note.Contains("Window: 720x1280 · Screen: 1920x1080")
              && note.Contains("Scene: LevelScene") && note.Contains("Level: 42 · Hardcore")
              && note.Contains("When: 2026-09-23 14:05 UTC"),
            "crash report: version, OS, window/screen size, scene, level + mode and time are all there");
        Check(note.Contains("Error: System.InvalidOperationException: boom in"),
            "crash report: exception type and message are there");
        // The sample text contains a user name and machine paths. None of them may remain in the
        // note.
        Check(!note.Contains("Bob") && !note.Contains("bob") && !note.Contains("Dropbox")
              && !note.Contains("C:\\") && !note.Contains("/home/"),
            "crash report: no user name and no directory path survives");
        Check(note.Contains("Foo.cs:line 42") && note.Contains("Foo.cs:line 7"),
            "crash report: frames keep the bare file name and line");

        // ParseException splits the text at the first colon into type and message, strips paths
        // from the message, and keeps only the top 8 frames.
        var (type, message, frames) = CrashReport.ParseException(SampleException);
        Check(type == "System.InvalidOperationException"
              && message.StartsWith("boom in Foo.cs and y.cs", StringComparison.Ordinal),
            "crash report: type and message split at the first colon, paths stripped from the message too");
        Check(frames.Length == 8, "crash report: only the top frames are kept");

        // A message of 2000 characters must come back at 300 characters or fewer.
        var huge = "System.Exception: " + new string('x', 2000) + "\n   at A.B()";
        Check(CrashReport.ParseException(huge).Item2.Length <= 300, "crash report: a huge message is cut");

        // Empty input still gives a readable type, with an empty message and no frames.
        var (emptyType, emptyMessage, emptyFrames) = CrashReport.ParseException("");
        Check(emptyType == "Unknown exception" && emptyMessage == "" && emptyFrames.Length == 0,
            "crash report: an empty text still yields something readable");
        Check(CrashReport.StripPaths("res://src/Core/X.cs user://profiles/a/b.txt") == "res://src/Core/X.cs user://profiles/a/b.txt",
            "crash report: res:// and user:// are left alone");
    }

    private async Task CheckCrashReportCapture()
    {
        // The note file is removed and the reporter reset at the start, so no earlier note makes
        // the check pass. The finally block resets the reporter with a null snapshot.
        var path = UserPath.For("crash_note.txt");
        CrashReport.Discard(path);
        CrashReport.ResetForTest(path, SampleSnapshot);
        try
        {
            Check(!CrashReport.HasPending() && CrashReport.PeekPending() == null,
                "crash capture: nothing waiting to begin with");

            CrashReport.SaveNote(SampleException);
            Check(Godot.FileAccess.FileExists(path), "crash capture: an unhandled exception writes the note");
            // A note saved in the current run is written to disk but is not offered until a later
            // launch.
            Check(!CrashReport.HasPending(), "crash capture: a note from THIS run is not offered in this run");

            var first = SafeFile.ReadText(path) ?? "";
            // Saving the same exception again must leave the file byte for byte the same.
            CrashReport.SaveNote(SampleException);
            Check((SafeFile.ReadText(path) ?? "") == first,
                "crash capture: the same exception again is one crash, not a rewrite");

            CrashReport.SaveNote("System.NullReferenceException: Object reference not set\n   at A.Z()");
            var newest = SafeFile.ReadText(path) ?? "";
            Check(newest.Contains("NullReferenceException") && !newest.Contains("InvalidOperationException"),
                "crash capture: only the newest note is kept");

            // A second ResetForTest stands in for the next launch, so the note saved above now
            // counts as pending.
            CrashReport.ResetForTest(path, SampleSnapshot);
            Check(CrashReport.HasPending(), "crash capture: the next launch sees the waiting note");
            var peeked = CrashReport.PeekPending();
            Check(peeked != null && peeked == newest, "crash capture: peeking returns the exact stored text");
            Check(Godot.FileAccess.FileExists(path) && CrashReport.HasPending(),
                "crash capture: peeking keeps the note (only send or Not now delete it)");

            // Discarding deletes the file, so the note cannot be offered twice.
            CrashReport.DiscardPending();
            Check(!Godot.FileAccess.FileExists(path) && !CrashReport.HasPending() && CrashReport.PeekPending() == null,
                "crash capture: discarding deletes it, so it is never offered twice");

            // This note is written after the launch that made the pending note. DiscardPending
            // must not delete it.
            CrashReport.SaveNote("System.ArgumentException: written while the card was open\n   at A.Y()");
            CrashReport.DiscardPending();
            Check(Godot.FileAccess.FileExists(path),
                "crash capture: a note from this run is not deleted by the previous card's answer");

            // Resetting and discarding first clears the note written just above, so the foreign
            // text is the only content at the path.
            CrashReport.ResetForTest(path, SampleSnapshot);
            CrashReport.DiscardPending();
            SafeFile.WriteAtomicText(path, "not a crash report");
            Check(CrashReport.PeekPending() == null && !Godot.FileAccess.FileExists(path),
                "crash capture: a foreign file is discarded, not offered");

            // The note path sits under folders that do not exist, so the save fails. It must
            // return without throwing.
            CrashReport.ResetForTest("user://no_such_dir_for_crash_test/deeper/note.txt", SampleSnapshot);
            var threw = false;
            try
            {
                CrashReport.SaveNote(SampleException);
            }
            catch (Exception)
            {
                threw = true;
            }
            Check(!threw, "crash capture: a failing save never throws");

            CrashReport.ResetForTest(path, SampleSnapshot);
            // The timer handler throws inside a Godot callback. The loop waits at most 20 frames
            // for the logger to write the note.
            GetTree().CreateTimer(0.02).Timeout += () =>
                throw new InvalidOperationException("crash test: signal handler threw");
            for (var i = 0; i < 20 && !Godot.FileAccess.FileExists(path); i++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            var captured = SafeFile.ReadText(path) ?? "";
            Check(captured.Contains("InvalidOperationException: crash test: signal handler threw"),
                "crash capture: an exception a Godot callback threw is captured through the Logger");
            Check(captured.Contains("at ") && captured.Contains("Error:"),
                "crash capture: the logged exception carries its stack frames");

            CrashReport.Discard(path);
            CrashReport.ResetForTest(path, SampleSnapshot);
            // The note file is removed first, so any file present after the warning would have to
            // come from the warning.
            GD.PushWarning("crash test: an ordinary warning");
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(!Godot.FileAccess.FileExists(path), "crash capture: ordinary warnings/errors never write a note");

            // Capture reads a live snapshot. Window and screen sizes are written as width x
            // height, and the scene name must not be empty.
            var live = CrashReport.Capture(GetTree());
            Check(live.Window.Contains('x') && live.Screen.Contains('x') && live.Scene.Length > 0,
                "crash capture: the live snapshot reads window, screen and scene");
        }
        finally
        {
            CrashReport.Discard(path);
            CrashReport.ResetForTest(path, null);
        }
    }

    /// <summary>A fresh run of level 1 in <paramref name="mode"/> holding the given hearts (of a cap
    /// of 3), shields and Guidance+.</summary>
    private static GameState StateWith(RunMode mode, int droplets, int shields, int guidancePlus = 0) =>
        new(AuthoredLevels.GetLevel(1), new RunSetup(mode, droplets, 3, null, shields, null, guidancePlus));

    /// <summary>A three-heart Softcore run holding the given Par Freezes and Mistake Erasers.</summary>
    private static RunSetup SaverSetup(int parFreeze, int mistakeEraser) =>
        new(RunMode.Softcore, 3, 3, null, 0, null, 0, parFreeze, mistakeEraser);
}
