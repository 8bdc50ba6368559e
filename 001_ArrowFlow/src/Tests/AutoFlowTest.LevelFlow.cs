using System;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// <summary>
/// End-to-end flow: fresh state (timer 0, moves 0, fresh droplet pool) ->
/// per-level hints -> mistakes (blocked taps cost a droplet, repeat taps locked) ->
/// win screen -> "Next Level" / "Play Again". Also covers the level track's
/// tap/drag input, the tap ripple overlay and the Daily Quiver card.
/// </summary>
public partial class AutoFlowTest : Node
{
    private async Task CheckLevelTrackInput()
    {
        var progress = Progress.Instance;
        progress.ResetProgress();
        // Build a long-enough track that it actually scrolls, so the drag case is
        // distinguishable from a stationary tap.
        for (int id = 1; id <= 79; id++)
            progress.ReportCompletion(id, stars: 3, mode: RunMode.Softcore);

        // Ids 1..79 are completed, which makes 80 the current node and 81 the first locked one;
        // the checks below depend on that split.
        var row = new LevelTrackRow { Size = new Vector2(672f, 70f) };
        AddChild(row);
        row.Rebuild();
        // Let one frame run so layout and child positions settle before GlobalPosition is read.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        var content = (TrackContent)row.GetChild(0);
        int tapped = -1;
        int lockedTapped = -1;
        row.NodeTapped = id => tapped = id;
        row.LockedNodeTapped = id => lockedTapped = id;

        // 1. A clean press+release with no movement past the threshold fires the tap.
        Vector2 nodePos80 = NodeScreenPos(content, 80);
        row._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = nodePos80 });
        row._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = nodePos80 });
        Check(tapped == 80 && lockedTapped == -1, $"track input: a clean tap on the current node fires NodeTapped(80) (tapped={tapped})");
        tapped = -1;

        // 2. A clean tap on a locked node fires LockedNodeTapped, not NodeTapped.
        Vector2 nodePos81 = NodeScreenPos(content, 81);
        row._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = nodePos81 });
        row._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = nodePos81 });
        Check(lockedTapped == 81 && tapped == -1, $"track input: tapping a locked node fires LockedNodeTapped(81), not NodeTapped (locked={lockedTapped}, tapped={tapped})");
        lockedTapped = -1;

        // 3. A drag past the threshold scrolls the track and fires neither tap.
        int scrollBefore = row.ScrollHorizontal;
        // 52px of horizontal motion from the press point is taken to exceed the drag threshold, so
        // the release is a drag and not a tap.
        Vector2 dragEnd = nodePos81 + new Vector2(52f, 0f);
        row._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = nodePos81 });
        // The motion event must fall between press and release; without it the release lands at a
        // different spot but still reads as a stationary tap.
        row._GuiInput(new InputEventMouseMotion { Position = dragEnd });
        row._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = dragEnd });
        Check(row.ScrollHorizontal != scrollBefore, $"track input: dragging past the threshold moves ScrollHorizontal (before={scrollBefore}, after={row.ScrollHorizontal})");
        Check(tapped == -1 && lockedTapped == -1, "track input: a drag never fires NodeTapped/LockedNodeTapped");

        row.QueueFree();
        progress.ResetProgress();
    }

    /// <summary>Screen position of a track node's icon center, derived from the track's
    /// layout constants.</summary>
    private static Vector2 NodeScreenPos(TrackContent content, int id)
    {
        // Mirrors the track's layout from its public constants, so the test moves with any change
        // to those constants rather than with hard-coded pixels.
        float trackW = LevelTrackRow.LINE_END_X - LevelTrackRow.LINE_START_X;
        float cellW = trackW / LevelTrackRow.VISIBLE_NODES;
        // Cell centre: for id 80 this is LINE_START_X + 79·cellW + cellW/2, where cellW is the
        // line width split into VISIBLE_NODES cells. Adding the content's GlobalPosition turns
        // this into a screen point that follows the current scroll offset.
        float x = LevelTrackRow.LINE_START_X + (id - 1) * cellW + cellW / 2f;
        return content.GlobalPosition + new Vector2(x, LevelTrackRow.NODE_Y);
    }

    private async Task CheckLevelFlow()
    {
        var gm = GameManager.Instance;
        var levelScene = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
        AddChild(levelScene);
        var grid = levelScene.GetNode<GridNode>("GridNode");
        var restartBtn = levelScene.GetNode<Button>("UI/TopBar/LeftIcon1");

        Check(!gm.HasNextCasualLevel, "no next level before any start");
        gm.StartCasual(1);
        Check(gm.CurrentLevel.Id == 1, "casual starts at level 1");
        var state = gm.CurrentState;
        // L1 is a curated, baked hand-draw — its route count comes from AuthoredLevels.
        Check(state.Grid.Count == AuthoredLevels.GetLevel(1).Arrows.Count, $"L1 loads the baked board's routes (got {state.Grid.Count})");
        Check(levelScene.CompletionOverlay == null, "overlay hidden during play");

        await SolveByTapping(grid, state, levelScene);

        Check(levelScene.CompletionOverlay != null, "completion overlay shown on final removal");
        // The test compares the run's own counters rather than the persistent bank.
        GD.Print($"[flow dbg] bank={Progress.Instance.BankDroplets} runDroplets={state.Droplets} mistakes={state.Mistakes} moves={state.Moves} shields={state.ShieldsRemaining}");
        Check(levelScene.CompletionOverlay.Stars == state.ComputeStars(), $"overlay stars match computed stars (overlay={levelScene.CompletionOverlay.Stars}, state={state.ComputeStars()})");
        Check(!levelScene.CompletionOverlay.ShowsPlayAgain, "Next Level shown (not Play Again) mid-sequence");
        Check(!state.IsRunning, "timer held while overlay shown");
        // Campaign progress: clearing L1 marks it completed.
        Check(Progress.Instance.IsCompleted(1), "progress: LevelScene wires level completion into Progress");

        // Board taps ignored while overlay up.
        int movesBefore = state.Moves;
        // Simulates a tap on piece id 0 straight through the signal. Once the overlay is up it
        // must leave Moves unchanged.
        grid.EmitSignal(GridNode.SignalName.ArrowTapped, 0);
        Check(state.Moves == movesBefore, "board input ignored while overlay visible");

        // Next Level advances to the authored L2 baked board.
        ((Button)levelScene.CompletionOverlay.GetNode("PrimaryBtn")).EmitSignal("pressed");
        Check(gm.CurrentLevel.Id == 2, $"Next Level loads level 2 (got {gm.CurrentLevel.Id})");
        var state2 = gm.CurrentState;
        // L2 is likewise a curated baked hand-draw.
        Check(state2.Grid.Count == AuthoredLevels.GetLevel(2).Arrows.Count, $"L2 loads the baked board's routes (got {state2.Grid.Count})");
        Check(levelScene.CompletionOverlay == null, "overlay hidden after next");
        Check(!state2.Started && state2.ElapsedSeconds == 0d && state2.Moves == 0 && state2.Droplets == 3,
            "fresh state after next (timer 0, moves 0, droplets reset to the ephemeral 3-droplet pool)");

        await SolveByTapping(grid, state2, levelScene);
        Check(gm.CurrentState.IsComplete && levelScene.CompletionOverlay != null, "L2 complete + overlay");
        // Clearing level 2 clamps-and-advances the frontier to 3.
        Check(Progress.Instance.IsCompleted(2) && Progress.Instance.NextLevelId == 3, "progress: clearing level 2 advances the frontier to 3");
        ((Button)levelScene.CompletionOverlay.GetNode("PrimaryBtn")).EmitSignal("pressed");
        Check(gm.CurrentLevel.Id == 3, $"L3 loaded (got {gm.CurrentLevel.Id})");

        await CheckBlockedTapAndCascade(gm, levelScene, grid);

        // Last id: clearing it -> overlay shows Play Again.
        gm.StartCasual(999);
        // Restarting through the scene's button rebuilds the board and state for 999 the same way
        // the player would reach it.
        restartBtn.EmitSignal("pressed");          // fresh state on the last level
        var stLast = gm.CurrentState;
        // 999 counts as the last id here, so there is no successor and the overlay switches its
        // primary button to Play Again.
        Check(!gm.HasNextCasualLevel, "no next level after the last id (999)");
        await SolveByTapping(grid, stLast, levelScene);
        Check(stLast.IsComplete && levelScene.CompletionOverlay != null, "last-id level complete + overlay");
        Check(levelScene.CompletionOverlay.ShowsPlayAgain, "Play Again shown on the last id (no successor)");
        // Last campaign-id clear keeps the frontier at LastId (must not overflow it).
        Check(Progress.Instance.IsCompleted(999) && Progress.Instance.NextLevelId == 999,
            "progress: clearing the last id clamps the frontier at LastId, doesn't overflow it");
        ((Button)levelScene.CompletionOverlay.GetNode("PrimaryBtn")).EmitSignal("pressed");
        Check(gm.CurrentLevel.Id == 1 && levelScene.CompletionOverlay == null, "Play Again loads fresh L1");

        levelScene.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>Blocked tap costs 1 alive droplet (floor 0, blocker stays); repeat
    /// taps while a piece holds a penalty are ignored; blocker removal auto-exits it.</summary>
    private async Task CheckBlockedTapAndCascade(GameManager gm, LevelScene levelScene, GridNode grid)
    {
        // Geometry on 5x5: L(0,1..0,2) gives head (0,2) forward to the wall (no
        // internal corner: segments stay 1-gap); C(2,2..4,2) head is boxed by L's
        // body. Tapping C's head is the wrong tap; tapping (0,2) removes the blocker
        // and cascades L clear through its whole lane. C is the last piece (no teach
        // tap) so the final state stays complete.
        var tapL = new ArrowPath(0, new[] { new GridPos(2, 2), new GridPos(3, 2), new GridPos(4, 2) });
        // Its head sits at (4,4) and its tail at (1,4). Per the geometry notes, the wrong tap is
        // the body cell (2,2), which L's body boxes in.
        var c = new ArrowPath(1, new[] { new GridPos(4, 4), new GridPos(3, 4), new GridPos(2, 4), new GridPos(1, 4) });
        var l = new ArrowPath(2, new[] { new GridPos(0, 2), new GridPos(0, 1), new GridPos(0, 0) });
        // Id -1 sets this synthetic board apart from campaign ids, so a restart can be checked as
        // keeping the same level.
        var level = new Level(-1, 0, 5, 5, GameMode.Casual, new[] { tapL, c, l });
        // Route through StartLevel (the GM's single init path) and the level's own
        // Restart button rather than maintaining a parallel init/restart helper.
        var restartBtn = levelScene.GetNode<Button>("UI/TopBar/LeftIcon1");
        gm.StartLevel(level);
        // Restart right after StartLevel so the run starts from the same reset path the UI uses,
        // with a full pool and zeroed counters.
        restartBtn.EmitSignal("pressed");
        var state = gm.CurrentState;
        // Snapshot the persistent bank to show that Softcore penalties spend only the run's
        // droplets.
        int bankBefore = Progress.Instance.BankDroplets;

        // Ephemeral run wallet: one penalty on a locked piece consumes exactly one
        // of the fresh run's three droplets and writes it to GameState only — the
        // persistent bank is untouched.
        Check(state.Droplets == 3, $"fresh run starts the ephemeral 3-droplet pool (got {state.Droplets})");
        Tap(grid, state, 2, 2);                // C's head: locked piece, auto-exits
        Check(state.Droplets == 2, $"one blocked tap costs exactly one droplet (got droplets={state.Droplets})");
        Check(Progress.Instance.BankDroplets == bankBefore, "Softcore mistakes never touch the persistent bank");
        // Blocked tap: the locked piece stays on the board (lock model), nothing mutates.
        Check(state.Grid.Count == 3, "blocked tap does not mutate grid state");

        // Repeat taps while C holds a penalty are locked — no droplet, no move, no mistake.
        int livesAfterBlock = state.Droplets;
        int movesAfterBlock = state.Moves;
        int mistakesAfterBlock = state.Mistakes;
        // While the penalty is active the piece ignores taps; repeating them must cost nothing.
        Tap(grid, state, 2, 2);                // still penalized
        Tap(grid, state, 2, 2);                // still penalized, spamming
        Check(state.Droplets == livesAfterBlock && state.Moves == movesAfterBlock && state.Mistakes == mistakesAfterBlock,
            "repeat taps on a penalized piece are locked (no droplet/move/mistake change)");
        Check(state.Grid.Count == 3 && state.Grid.GetAt(2, 2) != null, "locked taps do not mutate grid state");
        int lockedId = state.Grid.GetAt(2, 2)!.Id;
        Check(grid.IsVisuallyLocked(lockedId), "penalized piece carries the locked tint while blocked");

        // Remove L -> L's lane is clear -> it auto-exits the whole way (its rest path
        // leads to the edge), and C (whose head L was blocking) becomes removable but
        // must NOT auto-advance.
        Tap(grid, state, 0, 2);
        Check(state.Grid.Count == 1, "blocker removal cascades the freed locked piece off the board");
        // Moves is compared with the count after the blocked tap. That tap added no move, so +1
        // here is the single blocker tap and nothing more.
        Check(state.Moves == movesAfterBlock + 1, "auto-exit counts no moves (blocker tap only)");
        Check(!grid.IsVisuallyLocked(lockedId), "lock ends when the piece auto-exits");
        Check(!state.IsComplete, "cascade leaves the last piece for the player");

        // Persistent trails: L's three vacated cells kept their dots (blocker's too).
        Check(grid.ClearedDotCount == 6, "vacated cells gain trail dots (blocker 3 + cascade 3)");

        // Restart (via StartLevel) fully resets: rebuilt routes, zeroed counters, full ephemeral pool, no dots.
        restartBtn.EmitSignal("pressed");
        Check(gm.CurrentLevel.Id == -1, "restart keeps same level");
        Check(gm.CurrentState.Moves == 0 && gm.CurrentState.Droplets == 3 && gm.CurrentState.Grid.Count == 3,
            $"restart resets moves/routes and restores the fresh ephemeral pool");
        Check(grid.ClearedDotCount == 0, "restart clears the trail dots");
        Check(!gm.CurrentState.Started && gm.CurrentState.ElapsedSeconds == 0d, "restart resets timer");

        // Regression: one wrong tap costs exactly one droplet.
        var stFresh = gm.CurrentState;
        Tap(grid, stFresh, 2, 2);
        Check(stFresh.Droplets == 2, "regression setup: wrong tap costs one droplet");
        // Removing C before the blocker means L's cascade takes the last piece off the board,
        // which exercises win detection when the final piece leaves by cascade.
        Tap(grid, stFresh, 4, 4);              // C's tail: the reachable removable that keeps L's head boxed-in
        Tap(grid, stFresh, 0, 2);              // blocker removal; L auto-exits, vacating the board
        await AwaitOverlay(levelScene);
        Check(stFresh.IsComplete && levelScene.CompletionOverlay != null, "cascade clearing the final piece still shows the win screen");
        ((Button)levelScene.CompletionOverlay.GetNode("PrimaryBtn")).EmitSignal("pressed");
    }

    /// <summary>
    /// Asserts Home Screen's Daily Quiver card: footer reads "Online only" and the
    /// red notification dot hides when the server is unreachable, shows the live
    /// reward figure with the dot when it is reachable and unclaimed, and reads the
    /// live countdown with the dot hidden when already claimed. Installs a scripted
    /// <see cref="OnlineEconomy.RpcForTest"/> fake for the get_daily_quiver branch
    /// and restores the original afterward.
    /// </summary>
    private async Task CheckDailyQuiverCard()
    {
        // Capture the prior hook so the finally block can put it back even when a Check or an
        // await throws. Otherwise a leaked fake would answer the RPC in every later test.
        var originalRpc = OnlineEconomy.RpcForTest;
        // Clear the client's cached quiver state first, so the offline card reflects an
        // unreachable server rather than a reply left over from an earlier run.
        DailyQuiverClient.ResetForTest();
        try
        {
            var offlineHome = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
            AddChild(offlineHome);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(offlineHome.QuiverCard.FooterLabel == "Online only" && !offlineHome.QuiverCard.ShowNotificationDot,
                "daily quiver card: offline shows \"Online only\", no dot (got \"" + offlineHome.QuiverCard.FooterLabel + "\")");
            offlineHome.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // Reset between cases so each HomeScreen fetches again through the newly installed
            // fake instead of reusing the previous case's answer.
            DailyQuiverClient.ResetForTest();
            OnlineEconomy.RpcForTest = (rpc, payload, done) =>
            {
                // Only get_daily_quiver is scripted; any other RPC falls through to the fake that
                // was installed before, and with none installed it reports false.
                if (rpc != "get_daily_quiver") return originalRpc?.Invoke(rpc, payload, done) ?? false;
                done(new NakamaResponse(NakamaFailure.None,
                    "{\"total_days\":0,\"claimed_today\":false,\"day_in_cycle\":1,\"next_claim_at\":0}"));
                return true;
            };
            var readyHome = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
            AddChild(readyHome);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(readyHome.QuiverCard.FooterLabel == "Claim +20" && readyHome.QuiverCard.ShowNotificationDot,
                "daily quiver card: unclaimed shows the live reward with the dot (got \"" + readyHome.QuiverCard.FooterLabel + "\")");
            readyHome.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            DailyQuiverClient.ResetForTest();
            // Claimed-today case: next claim lands 21h 36m 30s ahead (21·3600000 + 36·60000 +
            // 30000 ms). The extra 30s keeps the label at "21h 36m" while the frame that renders
            // it elapses, instead of dropping to 35m.
            long nextClaimAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 21L * 3600000 + 36L * 60000 + 30000;
            OnlineEconomy.RpcForTest = (rpc, payload, done) =>
            {
                if (rpc != "get_daily_quiver") return originalRpc?.Invoke(rpc, payload, done) ?? false;
                done(new NakamaResponse(NakamaFailure.None,
                    $"{{\"total_days\":1,\"claimed_today\":true,\"day_in_cycle\":1,\"next_claim_at\":{nextClaimAt}}}"));
                return true;
            };
            var claimedHome = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
            AddChild(claimedHome);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(claimedHome.QuiverCard.FooterLabel == "Back in 21h 36m" && !claimedHome.QuiverCard.ShowNotificationDot,
                "daily quiver card: claimed today counts down, no dot (got \"" + claimedHome.QuiverCard.FooterLabel + "\")");
            claimedHome.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        finally
        {
            // Restore the hook and clear the client's state on every exit path, including failures
            // part-way through the cases.
            OnlineEconomy.RpcForTest = originalRpc;
            DailyQuiverClient.ResetForTest();
        }
    }

    /// <summary>
    /// Ambient tap-response ripple: every PRESS independently spawns a ripple at the
    /// press position, with no effect on input (the overlay's MouseFilter is Ignore).
    /// Drives the overlay's stacking/pooling/cleanup contract directly: overlapping
    /// taps with none released must stack; releasing them must fully clean up within
    /// ~2s and leave the overlay asleep (no per-frame processing when idle). A board
    /// tap fired with the ripple present must still register.
    /// </summary>
    private void CheckTapRipple()
    {
        var gm = GameManager.Instance;
        var levelScene = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
        AddChild(levelScene);
        gm.StartCasual(1);                      // L1: movable pieces to tap, stays alive

        var grid = levelScene.GetNode<GridNode>("GridNode");
        var overlay = levelScene.GetNode<TapRipple>("UI/TapRipple");
        // If the overlay caught input it would swallow board taps; Ignore lets presses pass
        // through to the controls beneath it.
        Check(overlay.MouseFilter == Control.MouseFilterEnum.Ignore, "ripple: MouseFilter is Ignore (never eats GUI input)");

        // --- input gates: only genuine presses spawn; a release never does.
        overlay._Input(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = new Vector2(40f, 40f) });
        Check(overlay.ActiveRippleCount == 1, "ripple: press spawns one ripple");
        // A release must not spawn a ripple. This one clears the mouse press so later counts begin
        // from a single active ripple.
        overlay._Input(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = new Vector2(40f, 40f) });

        // --- input still flows to GridNode untouched.
        // GridNode's per-frame queue-advance _Process hasn't run yet this frame, so
        // compute targets against fresh state rather than any cached snapshot.
        var state = gm.CurrentState;
        int movesBefore = state.Moves;
        var targets = state.HintTargets();
        Check(targets.Count > 0, "ripple test: a movable piece exists to tap");
        if (targets.Count > 0)
        {
            // Fired straight after StartCasual, before GridNode's _Process has run, so targets
            // come from the live state.
            grid.EmitSignal(GridNode.SignalName.ArrowTapped, targets[0]);
            Check(state.Moves == movesBefore + 1, "ripple: board tap still registers with the ripple present");
        }

        // --- stacking: two more presses, neither released, two distinct runs.
        overlay._Input(new InputEventScreenTouch { Index = 0, Pressed = true, Position = new Vector2(60f, 60f) });
        overlay._Input(new InputEventScreenTouch { Index = 1, Pressed = true, Position = new Vector2(80f, 80f) });
        // Two separate touch indices held down at the same time must each keep their own ripple
        // alongside the first one, giving 3 in total.
        Check(overlay.ActiveRippleCount == 3, $"ripple: overlapping taps stack (got {overlay.ActiveRippleCount}, want 3)");

        // --- release everything, tick until the ripples are gone (bounded) and
        //     assert a complete, bounded cleanup.
        overlay._Input(new InputEventScreenTouch { Index = 0, Pressed = false, Position = new Vector2(60f, 60f) });
        overlay._Input(new InputEventScreenTouch { Index = 1, Pressed = false, Position = new Vector2(80f, 80f) });
        double totalTicked = 0d;
        // Capped at 240 frames so a ripple that never fades fails the ~2s check rather than
        // hanging the test.
        for (int i = 0; i < 240 && overlay.ActiveRippleCount > 0; i++)
        {
            overlay._Process(AmbientFrame);
            totalTicked += AmbientFrame;
        }
        Check(overlay.ActiveRippleCount == 0, "ripple: all ripples clean up (pool drains to zero)");
        Check(totalTicked < 2.0, $"ripple: cleanup finishes within ~2s (took {totalTicked:F2}s)");
        // Once idle the overlay must switch itself off processing; otherwise it costs work every
        // frame even with no ripples showing.
        Check(!overlay.IsProcessing(), "ripple: stops _Process once idle (no ongoing per-frame cost)");

        // --- regression: a late release from one pointer must not touch a ripple
        //     that another pointer's press recycled from the pool.
        overlay._Input(new InputEventScreenTouch { Index = 0, Pressed = true, Position = new Vector2(100f, 100f) });
        // Let pointer 0's ripple fade out fully while the pointer is still held.
        for (int i = 0; i < 40 && overlay.ActiveRippleCount > 0; i++)
            overlay._Process(0.05);
        Check(overlay.ActiveRippleCount == 0, "ripple regression: held pointer 0 fully faded and pooled");
        overlay._Input(new InputEventScreenTouch { Index = 1, Pressed = true, Position = new Vector2(120f, 120f) });
        // Pointer 1's press reuses the pooled instance that pointer 0 used earlier. This sets up
        // the stale-release case.
        Check(overlay.PressedRippleCount == 1, "ripple regression: pointer 1 recycled the pooled ripple, still Pressed");
        // Pointer 0 finally releases — must not touch pointer 1's recycled ripple.
        overlay._Input(new InputEventScreenTouch { Index = 0, Pressed = false, Position = new Vector2(100f, 100f) });
        // Pointer 0's release comes after its ripple was recycled. If it were matched by instance
        // instead of by current owner, it would release pointer 1's ripple.
        Check(overlay.PressedRippleCount == 1, "ripple regression: pointer 0's late release does not touch pointer 1's recycled ripple");
        // Pointer 1 releases for real — its ripple still cleans up normally.
        overlay._Input(new InputEventScreenTouch { Index = 1, Pressed = false, Position = new Vector2(120f, 120f) });
        for (int i = 0; i < 40 && overlay.ActiveRippleCount > 0; i++)
            overlay._Process(0.05);
        Check(overlay.ActiveRippleCount == 0, "ripple regression: pointer 1's ripple also cleans up normally");

        levelScene.QueueFree();
    }
}
