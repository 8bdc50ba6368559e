using System;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    /// <summary>
    /// Drives a real LevelScene through every path that might leave a level on Escape. Each block
    /// restores shared singletons (GameManager, ArenaMatch, InfoToast, test hooks) before the next,
    /// because later checks read them as if fresh.
    /// </summary>
    private async System.Threading.Tasks.Task CheckLevelEscapeExit()
    {
        var levelScene = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn");
        var ls = levelScene.Instantiate<LevelScene>();
        AddChild(ls);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        var gmL = GameManager.Instance;
        var escapeKey = new InputEventKey { Keycode = Key.Escape, Pressed = true };

        // In a level, Escape takes the same way out as the back button — but it does not leave on a single
        // press. The first one arms a short window, says so, and only a second press inside it leaves.
        gmL.StartCasual(1);
        ls.RefreshGrid();
        InfoToast.ResetForTest();
        Check(ls.EscapeExitArmedLeft == 0, $"level esc: a fresh board carries no half-pressed Escape");
        ls._UnhandledKeyInput(escapeKey);
        Check(ls.EscapeExitArmedLeft > 0 && InfoToast.CurrentText == LevelScene.EscapeExitToast && GetTree().CurrentScene != null, $"level esc: the first Escape arms the exit and says so — it does not leave");
        // 1.6 seconds of process time is passed in one step so the armed window is sure to lapse;
        // the check below only needs the counter back at zero, not the exact window length.
        ls._Process(1.6);
        Check(ls.EscapeExitArmedLeft == 0, $"level esc: the armed window lapses on its own");
        ls._UnhandledKeyInput(escapeKey);
        Check(ls.EscapeExitArmedLeft > 0, $"level esc: a press after the window lapsed arms again rather than leaving");

        // A duel is begun on the same board to show that arming works the same mid-duel and that
        // the second press reaches the back button's confirm rather than leaving.
        ArenaMatch.Begin("test-duel-esc", "ABC123", 3);
        ls.RefreshGrid();
        ls._UnhandledKeyInput(escapeKey);
        Check(ls.EscapeExitArmedLeft > 0 && ls.ConfirmOverlay == null, $"level esc: (setup) one press arms, mid-duel too");
        ls._UnhandledKeyInput(escapeKey);
        Check(ls.ConfirmOverlay != null && ls.EscapeExitArmedLeft == 0, $"level esc: a second Escape inside the window runs the back button's own path — same confirm, same consequences");
        // Cancelling the confirm and the match, then waiting a frame, leaves no overlay or duel
        // state behind for the overlay checks that follow.
        ls.ConfirmOverlay!.OnCancel();
        ArenaMatch.Cancel();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        ls.RefreshGrid();
        InfoToast.ResetForTest();

        // An open overlay gets the press it opened on, and the level underneath is never armed behind its back.
        bool reducedWas = MotionSettings.ReducedMotion;
        // Reduced motion is switched on so the drawer closes without a tween, so the single frame
        // awaited after the pushed Escape is enough to see it freed. The old value is put back
        // right after.
        MotionSettings.ReducedMotion = true;
        var look = LookDrawer.Open(ls.GetNode<CanvasLayer>("UI"));
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // The press goes through the viewport rather than straight to the scene, so the drawer
        // gets first claim on it the way real input would.
        GetViewport().PushInput(escapeKey);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        MotionSettings.ReducedMotion = reducedWas;
        Check(look != null && !GodotObject.IsInstanceValid(look), $"level esc: an open overlay takes the Escape — the palette icon's Look drawer closes on it");
        Check(ls.EscapeExitArmedLeft == 0 && InfoToast.CurrentText == "", $"level esc: and the level underneath never saw that press — nothing armed, no warning");

        // Clearing a gold arrow is silent, like any other arrow.
        gmL.StartCasual(1);
        ls.RefreshGrid();
        var gridN = ls.GetNode<GridNode>("GridNode");
        var movableS = gmL.CurrentState.HintTargets();
        Check(movableS.Count >= 2, $"gold tap: (setup) the board offers at least two movable arrows");
        // Only the first movable arrow is marked gold, so the tap on the second one below is the
        // ordinary baseline to compare against.
        gridN.LadderArrowIds = new[] { movableS[0] };
        InfoToast.ResetForTest();
        gridN.EmitSignal(GridNode.SignalName.ArrowTapped, movableS[1]);
        Check(InfoToast.CurrentText == "", $"gold tap: clearing an ordinary arrow says nothing");
        gridN.EmitSignal(GridNode.SignalName.ArrowTapped, movableS[0]);
        Check(InfoToast.CurrentText == "" && !ls.MetaFlashing, $"gold tap: clearing a gold arrow shows no notice, pill or line (got \"{InfoToast.CurrentText}\")");
        InfoToast.ResetForTest();

        // Gold marks are cleared first so the Escape checks that follow run on a plain board.
        gridN.LadderArrowIds = Array.Empty<int>();
        ls.RefreshGrid();
        InfoToast.ResetForTest();
        // An unlock toast takes the toast slot, so the warning cannot show. The level must then
        // refuse to arm at all; an armed exit with no visible warning would let a second press
        // leave unannounced.
        InfoToast.ShowUnlock("Gold arrows!", "trophy", () => { });
        ls._UnhandledKeyInput(escapeKey);
        Check(ls.EscapeExitArmedLeft == 0 && InfoToast.UnlockShowing, "level esc: a press that cannot show its warning does not arm the exit");
        Check(InfoToast.WaitingText == "", "level esc: and that unshown warning is not left queued to appear later, unarmed");
        // The second press is sent only when the first did not arm. If the first had armed, a
        // second press would legitimately leave and the check below would fail for the wrong
        // reason.
        if (ls.EscapeExitArmedLeft <= 0) ls._UnhandledKeyInput(escapeKey);
        Check(ls.ConfirmOverlay == null && GetTree().CurrentScene != null, "level esc: so a second press behind an unlock toast cannot leave either");

        // The unlock toast goes away; arm the exit, then queue its warning behind an unlock toast and
        // make sure the lapsed window drops that queued warning.
        InfoToast.ResetForTest();
        ls.RefreshGrid();
        ls._UnhandledKeyInput(escapeKey);
        Check(ls.EscapeExitArmedLeft > 0 && InfoToast.CurrentText == LevelScene.EscapeExitToast, "level esc: (setup) with nothing in the way the warning shows and the exit arms");
        // The order matters: the exit is armed first, then the unlock toast takes the slot, so the
        // warning shown next is queued behind it rather than displayed.
        InfoToast.ShowUnlock("Arena unlocked!", "flame", () => { });
        InfoToast.Show(LevelScene.EscapeExitToast);
        ls._Process(1.6);
        Check(ls.EscapeExitArmedLeft == 0 && InfoToast.WaitingText == "", "level esc: when the window lapses the queued warning is dropped, not shown seconds later");
        InfoToast.ResetForTest();

        // So does a clear still waiting for its win card.
        gmL.StartCasual(1);
        ls.RefreshGrid();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        GameState winStateL = gmL.CurrentState;
        // Taps the first hint until the board clears. 200 taps bounds the loop if hints never
        // finish the level, and an empty hint list stops it early; the setup check below catches
        // either case.
        for (int i = 0; !winStateL.IsComplete && i < 200; i++)
        {
            var hintsL = winStateL.HintTargets();
            if (hintsL.Count == 0) break;
            ls.GetNode<GridNode>("GridNode").EmitSignal(GridNode.SignalName.ArrowTapped, hintsL[0]);
        }
        Check(winStateL.IsComplete && ls.CompletionOverlay == null, $"level esc: (setup) the board is cleared and the win card has not been built yet");
        InfoToast.ResetForTest();
        ls._UnhandledKeyInput(escapeKey);
        // Two presses either way: if the first one does not arm, the second must not leave either.
        bool armedInDeferralL = ls.EscapeExitArmedLeft > 0;
        Check(!armedInDeferralL, $"level esc: Escape does not arm while a clear is waiting to be celebrated");
        // Sent only when the first did not arm, for the same reason as above: an armed second
        // press would leave legitimately and hide the real question.
        if (!armedInDeferralL) ls._UnhandledKeyInput(escapeKey);
        await AwaitOverlay(ls);
        Check(ls.CompletionOverlay != null, $"level esc: the win card still appears — Escape never threw the clear away mid-celebration");
        // And the card's own button still answers its taps.
        ls.CompletionOverlay.GetNode<Button>("PrimaryBtn").EmitSignal(BaseButton.SignalName.Pressed);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Check(ls.CompletionOverlay == null, $"level esc: (teardown) the win card is dismissed back to play");

        // And an arena round result: its panel must not hand Escape to the route off the board.
        int queuedBeforeDuelClear = OnlineRuns.PendingRunCount;
        ArenaMatch.Begin("test-duel-esc2", "DEF456", 3);
        gmL.StartCasual(1);
        ls.RefreshGrid();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        GameState clearStateL = gmL.CurrentState;
        for (int i = 0; !clearStateL.IsComplete && i < 200; i++)
        {
            var hintsL = clearStateL.HintTargets();
            if (hintsL.Count == 0) break;
            ls.GetNode<GridNode>("GridNode").EmitSignal(GridNode.SignalName.ArrowTapped, hintsL[0]);
        }
        // Tokenless offline, the panel shows its retry state — poll for it.
        int ticksL = 0;
        // The round-result panel appears after an asynchronous step, so it is polled frame by
        // frame. 180 frames caps the wait, and the setup check reports a panel that never
        // appeared.
        while (ticksL < 180 && ls.ArenaOverlay == null)
        { await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); ticksL++; }
        Check(ls.ArenaOverlay != null, $"level esc: (setup) the arena round-result panel is up");
        Check(ls.ArenaOverlay.TitleForTest == "Round not counted" && OnlineRuns.PendingRunCount == queuedBeforeDuelClear, $"arena round: a tokenless duel clear (offline) offers a retry and is never queued as a plain level");
        InfoToast.ResetForTest();
        GetViewport().PushInput(escapeKey);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        bool armedInArenaWaitL = ls.EscapeExitArmedLeft > 0;
        Check(!armedInArenaWaitL && ls.ConfirmOverlay == null, $"level esc: Escape neither arms nor offers to forfeit while the arena round result is up");
        if (!armedInArenaWaitL)
        {
            GetViewport().PushInput(escapeKey);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        Check(ls.ArenaOverlay != null && ls.ConfirmOverlay == null, $"level esc: a second Escape leaves the arena panel up too — its CTAs stay the only way on");
        // Resolve the round through the panel's own next-round path, with the RPC stubbed out.
        OnlineEconomy.RpcForTest = (_, _, _) => false;
        ls.ArenaOverlay!.OnNextRound();
        OnlineEconomy.RpcForTest = null;
        ArenaMatch.Cancel();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Check(ls.ArenaOverlay == null, $"level esc: (teardown) the arena panel is gone and the board is free again");

        // Clearing a duel level that is not yet unlocked must not move the level track.
        int frontier = Progress.Instance.HighestClearedLevel;
        // Aims five levels past the highest cleared one, capped at 999. With frontier 10 the
        // target is 15; at 999 it stays 999. In that case the target is not beyond frontier + 1,
        // so the block is skipped.
        int lockedTarget = Math.Min(999, frontier + 5);
        if (lockedTarget > frontier + 1)
        {
            ArenaMatch.Begin("test-duel-locked", "GHJ789", 3, false);
            gmL.StartCasual(lockedTarget);
            ls.RefreshGrid();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            GameState lockedState = gmL.CurrentState;
            // Later levels can take more moves, so this loop allows 400 taps instead of 200.
            for (int i = 0; !lockedState.IsComplete && i < 400; i++)
            {
                var hintsL = lockedState.HintTargets();
                if (hintsL.Count == 0) break;
                ls.GetNode<GridNode>("GridNode").EmitSignal(GridNode.SignalName.ArrowTapped, hintsL[0]);
            }
            ticksL = 0;
            while (ticksL < 180 && ls.ArenaOverlay == null)
            { await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); ticksL++; }
            Check(ls.ArenaOverlay != null && Progress.Instance.HighestClearedLevel == frontier, $"arena round: clearing a not-yet-unlocked duel level leaves the level track alone ({frontier} -> {Progress.Instance.HighestClearedLevel})");
            OnlineEconomy.RpcForTest = (_, _, _) => false;
            // The null-conditional lets teardown still run when the panel never appeared; that
            // failure is already reported by the check above.
            ls.ArenaOverlay?.OnNextRound();
            OnlineEconomy.RpcForTest = null;
            ArenaMatch.Cancel();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            gmL.StartCasual(1);
            ls.RefreshGrid();
        }

        // A Softcore Daily leaves on the second press with no confirm.
        gmL.StartDailyChallenge(RunMode.Softcore);
        ls.RefreshGrid();
        InfoToast.ResetForTest();
        bool dailyLeft = false;
        // The go-home hook records the exit instead of changing scenes, so the test scene stays
        // loaded. It is reset right after so nothing later inherits it.
        LevelScene.GoHomeForTest = () => dailyLeft = true;
        ls._UnhandledKeyInput(escapeKey);                                     // the first, arming one
        ls._UnhandledKeyInput(escapeKey);                                     // the second one goes home
        LevelScene.GoHomeForTest = null;
        Check(dailyLeft && ls.ConfirmOverlay == null, $"level esc: a Softcore Daily leaves on the second Escape with no confirm");

        // And a live Hardcore run gets the leave confirm, never a direct walk-away.
        gmL.StartCasual(1);
        ls.RefreshGrid();
        // StartCasual first and a refresh between, so the Hardcore run starts from a board already
        // set up for level 1.
        gmL.StartLevel(AuthoredLevels.GetLevel(1), RunMode.Hardcore, 3, 0);
        // Attaching a token is what makes the run count as live. Any 64-character string does
        // here, since the test only checks that the token is still there later.
        gmL.CurrentRun.AttachToken(new string('e', 64));
        ls.RefreshGrid();
        InfoToast.ResetForTest();
        Check(ls.IsHardcoreRunLive, $"level esc: (setup) the run is a live Hardcore run");
        Check(!ls.EscapeExitBlocked, $"level esc: (setup) nothing else is holding Escape off the board");
        ls._UnhandledKeyInput(escapeKey);
        Check(ls.EscapeExitArmedLeft > 0 && InfoToast.CurrentText == LevelScene.EscapeExitToast && ls.ConfirmOverlay == null, $"level esc: in a live Hardcore run the first Escape arms and warns, like anywhere else");
        ls._UnhandledKeyInput(escapeKey);
        Check(ls.ConfirmOverlay != null && ls.EscapeExitArmedLeft == 0 && ls.ConfirmOverlay!.Title == "Leaving ends this run", $"level esc: the second one opens the \"Its hearts are lost\" confirm — it never leaves directly");
        Check(GameManager.Instance.CurrentRun?.Token != null, $"level esc: and until that confirm is answered the run is still live");

        // And Enter on that confirm, once the key grace has passed, takes the safe side.
        await AwaitModalKeyGrace();
        ls.ConfirmOverlay!._UnhandledKeyInput(new InputEventKey { Keycode = Key.Enter, Pressed = true });
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Check(ls.ConfirmOverlay == null && GameManager.Instance.CurrentRun?.Token != null, $"level esc: Enter on the leave confirm stays — the run is still live");

        // Drive the confirm card directly, with a focused LineEdit standing in for a typed field.
        ConfirmModal modalP = new ConfirmModal { Title = "Leave?", Body = "b", CancelLabel = "Stay", ConfirmLabel = "Leave" };
        int confirmed = 0, cancelled = 0;
        modalP.ConfirmPressed += () => confirmed++;
        modalP.CancelPressed += () => cancelled++;
        AddChild(modalP);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        var enter = new InputEventKey { Keycode = Key.Enter, Pressed = true };
        var kpEnter = new InputEventKey { Keycode = Key.KpEnter, Pressed = true };
        var space = new InputEventKey { Keycode = Key.Space, Pressed = true };
        var enterEcho = new InputEventKey { Keycode = Key.Enter, Pressed = true, Echo = true };
        // Inside the window: nothing is answered, and nothing carried in can be either.
        modalP._UnhandledKeyInput(enter);
        modalP._UnhandledKeyInput(escapeKey);
        // 0.25 in the message is a literal written into the text, not a value read from the modal.
        Check(confirmed == 0 && cancelled == 0, $"modal keys: nothing is answered in the first {0.25}s after the card opens");
        await AwaitModalKeyGrace();
        // A held key's repeats are an Echo event; only its very first press answers.
        modalP._UnhandledKeyInput(enterEcho);
        Check(confirmed == 0 && cancelled == 0, $"modal keys: a held key repeats but never answers twice");
        // Enter / keypad Enter / Space press the card's safe button; Escape is unchanged.
        modalP._UnhandledKeyInput(enter);
        modalP._UnhandledKeyInput(kpEnter);
        modalP._UnhandledKeyInput(space);
        // Three presses, three cancels: each of Enter, keypad Enter and Space counts once, and
        // none of them confirms.
        Check(cancelled == 3 && confirmed == 0, $"modal keys: Enter, keypad Enter and Space press the highlighted (safe) button, never the right-hand one (cancel {cancelled}, confirm {confirmed})");
        modalP._UnhandledKeyInput(escapeKey);
        Check(cancelled == 4 && confirmed == 0, $"modal keys: Escape still takes the safe side");
        // A focused text field is a different input — stand one in.
        var fieldP = new LineEdit();
        AddChild(fieldP);
        // One frame is awaited after grabbing focus so the LineEdit holds focus before the modal
        // checks it.
        fieldP.GrabFocus();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        modalP._UnhandledKeyInput(space);
        Check(cancelled == 4, $"modal keys: Space never answers while a text field has focus");
        // ...but Enter still does: it presses the card's default button.
        modalP._UnhandledKeyInput(enter);
        Check(cancelled == 5 && confirmed == 0, $"modal keys: Enter still does — it presses the highlighted button");
        fieldP.QueueFree();
        modalP.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        InfoToast.ResetForTest();
        gmL.StartCasual(1);
        // StartCasual(1) before freeing the scene leaves GameManager on a plain level for whatever
        // test runs next.
        ls.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private async System.Threading.Tasks.Task CheckWinCardRows()
    {
        // Builds the win card alone from a fresh Hardcore state on level 1, without a LevelScene.
        // Geometry is read from the static rect helpers, so it can be checked apart from any live
        // layout.
        var panel = new CompletePanel();
        var winState = new GameState(AuthoredLevels.GetLevel(1), new RunSetup(RunMode.Hardcore, 5, 5, null, 0, null));
        panel.Configure(winState, false, 12, CompletePanel.SyncState.Local);
        AddChild(panel);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        // The strip itself: three equal cells and nothing behind each of them that they do not own.
        var strip = CompletePanel.StripRect();
        bool tiles = true;
        for (int i = 0; i < 3; i++)
        {
            var cell = CompletePanel.StripCellRect(i);
            // Each cell must lie inside the strip, be one third of its width, and start i thirds
            // across. Together these rule out gaps or overlaps between the three cells.
            tiles &= strip.Encloses(cell)
                && Mathf.IsEqualApprox(cell.Size.X, strip.Size.X / 3f)
                && Mathf.IsEqualApprox(cell.Position.X, strip.Position.X + strip.Size.X / 3f * i);
        }
        Check(tiles, $"win card: the three stat cells tile the strip with no gap or overlap");
        Check(CompletePanel.StripCellToasts.Length == 3
            && CompletePanel.StripCellToasts[0].StartsWith("Accuracy")
            && CompletePanel.StripCellToasts[1].StartsWith("Blocked taps")
            && CompletePanel.StripCellToasts[2].StartsWith("Hints used"),
            $"win card: each stat cell has its own one-line explanation");

        // A tap during the card's own entrance explains nothing.
        {
            InfoToast.ResetForTest();
            ((Button)panel.GetNode("StatCell0Btn")).EmitSignal(BaseButton.SignalName.Pressed);
            Check(InfoToast.CurrentText == "", $"win card: a tap during the card's entrance explains nothing yet");
            // Passing one second of process time marks the entrance as finished, so the taps below
            // count as taps on a settled card.
            panel._Process(1.0); // stands in for the entrance animation finishing
        }

        // A completed row answers a tap with its own one-line explanation, and that is all it does. The
        // press is delivered through the button itself — fabricating the real input event instead needs a
        // live viewport position over the control.
        for (int i = 0; i < 3; i++)
        {
            InfoToast.ResetForTest();
            var statBtn = (Button)panel.GetNode($"StatCell{i}Btn");
            Check(new Rect2(statBtn.Position, statBtn.Size).IsEqualApprox(CompletePanel.StripCellRect(i)), $"win card: stat cell {i}'s tap target covers its cell");
            statBtn.EmitSignal(BaseButton.SignalName.Pressed);
            Check(InfoToast.CurrentText == CompletePanel.StripCellToasts[i], $"win card: tapping stat cell {i} explains what it counts");
        }
        InfoToast.ResetForTest();

        // The league-points row starts empty and only appears once the server's answer lands.
        Check(!panel.ShowsLeagueRow && panel.LeagueLine == "", $"win card: no league row before the server answers");
        // These arguments must produce exactly "+3 gold ★ → +30 league score", because the check
        // compares the whole string to show the server's line is carried unchanged.
        panel.ShowLeaguePoints(30, false, LeagueTier.Bronze, 3);
        Check(panel.ShowsLeagueRow && panel.LeagueLine == "+3 gold ★ → +30 league score", $"win card: the server's line switches the league row on, carried unchanged");
        var inset = CompletePanel.InsetRect();
        // The league line needs at least 44 units of height: the inset bottom, minus a 20-unit
        // margin, minus the bottom of grid cell (1,1).
        Check(inset.End.Y - 20f - CompletePanel.GridCellRect(inset, 1, 1, 0f).End.Y
            >= 44f, $"win card: the slot under the stat grid is tall enough for the league line");
        Check(new Rect2(((Control)panel.GetNode<Button>("PrimaryBtn")).Position, ((Control)panel.GetNode<Button>("PrimaryBtn")).Size).Position.Y
            > CompletePanel.StripRect().End.Y, $"win card: the CTA still sits below the card");

        CheckWinCardStatGrid(panel);
        CheckWinCardTopIcons(panel);
        CheckWinCardBestTime();
        panel.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // These run after the panel is freed, and each is handed the same winState so they all
        // start from identical run data.
        await CheckWinCardFeedback(winState);
        await CheckWinCardConfettiScope(winState);
    }
}
