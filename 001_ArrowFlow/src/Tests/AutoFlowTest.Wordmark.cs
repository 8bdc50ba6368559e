using System;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    // The wordmark shows on menus and screens and must stay hidden while a level is
    // the current scene: on entry, under every overlay opened from the level, after
    // that overlay closes, and on the win card. Off a level it shows again.
    private async Task CheckWordmarkNeverOnLevel()
    {
        SceneTree tree = GetTree();
        var gm = GameManager.Instance;
        var previousScene = tree.CurrentScene;
        var packed = GD.Load<PackedScene>(
            "res://src/Gameplay/LevelScene.tscn");
        var ls = packed.Instantiate<LevelScene>();
        // Starts the casual run before the level enters the tree, so the level finds a game state
        // to build from.
        gm.StartCasual(1);
        // The level is added deferred, so it only enters the tree after the next frame;
        // CurrentScene is set after that wait so it points at a node already in the tree.
        tree.Root.CallDeferred(Node.MethodName.AddChild, ls);
        await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        tree.CurrentScene = ls;
        var ui = ls.GetNode<CanvasLayer>("UI");
        var escape = new InputEventKey { Keycode = Key.Escape, Pressed = true };
        // Swallow the navigation to Home so it does not swap scenes under this test.
        LevelScene.GoHomeForTest = () => { };
        try
        {
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            Check(!SceneTransition.Instance.FixedWordmarkVisible,
                "wordmark leak: a level hides the wordmark on entry");
            await Settled("at level start");

            // A call while a level runs must not draw the wordmark.
            SceneTransition.Instance.ShowFixedWordmark();
            Check(!SceneTransition.Instance.FixedWordmarkVisible,
                "wordmark leak: ShowFixedWordmark is a no-op while the current scene is a "
                + "level");

            // Menu or sheet opened from a level: the wordmark stays off under it, and off
            // after it closes.
            var surfaces = new (string Name, Func<Control> Open)[]
            {
                // Toggle can remove the sheet as well as open it, so this reads null when the
                // call closed it.
                ("Hotkeys (Shift+?)", () =>
                {
                    HotkeysSheet.Toggle(tree);
                    return ui.GetChildren().OfType<HotkeysSheet>().SingleOrDefault();
                }),
                ("Feedback", () =>
                {
                    var screen = new FeedbackScreen();
                    ui.AddChild(screen);
                    return screen;
                }),
                ("Privacy & Terms", () =>
                {
                    var screen = new PrivacyTermsScreen();
                    ui.AddChild(screen);
                    return screen;
                }),
                ("Tips", () => TipsSheet.Show(ui)),
                ("Tip card", () => TipCard.ShowOne(ui, Tips.All.First().Id, true)),
            };
            foreach (var (name, open) in surfaces)
            {
                // The Tip card entry returns null when Tips is empty, and the check below then
                // fails for it.
                Control surface = open();
                await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
                // A null surface counts as a failure here, so a sheet that did not open cannot
                // pass as one that hid the wordmark.
                Check(surface != null && !SceneTransition.Instance.FixedWordmarkVisible,
                    $"wordmark leak: {name} opened from a level keeps the wordmark hidden");
                if (surface != null)
                {
                    if (surface is TipCard tip)
                    {
                        // Dismiss a tip card by stepping past it, like the player would.
                        tip.Advance();
                        SettleDrawer(tip);
                    }
                    else
                    {
                        surface._UnhandledKeyInput(escape);
                        if (surface is BottomDrawer bottomDrawer) PumpDrawer(bottomDrawer);
                    }
                    // Two frames pass so a close that finishes on a later frame has freed the
                    // surface before IsInstanceValid is checked.
                    await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
                    await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
                    Check(!GodotObject.IsInstanceValid(surface)
                        && !SceneTransition.Instance.FixedWordmarkVisible,
                        $"wordmark leak: closing {name} on a level does not bring the "
                        + "wordmark back");
                }
            }

            // Settings is a full overlay panel, not a drawer: open and close it over
            // the level.
            SettingsPanel.Toggle(ui, restoreWordmarkOnClose: true);
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            SettingsPanel.Toggle(ui, restoreWordmarkOnClose: true);
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            Check(!SceneTransition.Instance.FixedWordmarkVisible,
                "wordmark leak: opening and closing Settings on a level keeps the "
                + "wordmark hidden");
            await Settled("after the modals closed");

            // Win the level from the keyboard: for each hinted arrow, focus it, press
            // Right and then Space.
            ls.RefreshGrid();
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            // gmState keeps the state read here, so IsComplete and HintTargets are read from this
            // one object for the whole loop.
            var gmState = gm.CurrentState;
            // The guard caps the loop at 200 moves, so a hint that never completes the level
            // cannot hang the test.
            for (int guard = 0; !gmState.IsComplete && guard < 200; guard++)
            {
                var hintTargets = gmState.HintTargets();
                // With no hint targets left there is nothing to play; the check below then reports
                // whether the level was actually won.
                if (hintTargets.Count == 0)
                    break;
                ls.Cursor.FocusOn(hintTargets[0]);
                ls.Cursor._Input(KeyPress(Key.Right));
                ls.Cursor._Input(KeyPress(Key.Right, pressed: false));
                // Focus is set again before Space because the Right press can move the cursor off
                // the hinted arrow.
                ls.Cursor.FocusOn(hintTargets[0]);
                ls.Cursor._Input(KeyPress(Key.Space));
                ls.Cursor._Input(KeyPress(Key.Space, pressed: false));
            }
            Check(gmState.IsComplete, "wordmark leak: (setup) the level was won from the "
                + "keyboard cursor");
            await AwaitOverlay(ls);
            var card = ls.CompletionOverlay;
            Check(card != null, "wordmark leak: (setup) the win card appeared");

            // Press keys while the win card is up, one frame apart: the wordmark stays
            // hidden on every frame.
            for (int frame = 0; frame < 6; frame++)
            {
                await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
                ls.Cursor._Input(KeyPress(Key.Left));
                ls.Cursor._Input(KeyPress(Key.Left, pressed: false));
                Check(!SceneTransition.Instance.FixedWordmarkVisible,
                    $"wordmark leak: hidden on the win card while keys are pressed (frame "
                    + $"{frame})");
            }

            // Open the Hotkeys sheet over the win card, then dismiss it the way a
            // player does (Escape): the wordmark stays off.
            HotkeysSheet.Toggle(tree);
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            // The Hotkeys sheet is found under the level's UI layer; SingleOrDefault yields null
            // when it is missing, and the dismissal steps are skipped.
            var drawer = ui.GetChildren(false).OfType<HotkeysSheet>().SingleOrDefault();
            drawer?._UnhandledKeyInput(escape);
            if (drawer != null) PumpDrawer(drawer);
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            Check(!SceneTransition.Instance.FixedWordmarkVisible,
                "wordmark leak: Hotkeys opened and closed over the win card keeps the "
                + "wordmark hidden");

            // Space on the win card takes Next Level: the wordmark must stay off for
            // the exit. Off the level, ShowFixedWordmark works again.
            if (GodotObject.IsInstanceValid(card))
            {
                // A full second of process time is fed to the card first, so it reaches a state
                // where it takes input before Space is sent.
                card._Process(1.0);
                card._UnhandledInput(KeyPress(Key.Space));
            }
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            Check(!SceneTransition.Instance.FixedWordmarkVisible,
                "wordmark leak: hidden after Space takes Next Level");
            // CurrentScene is put back before the show, because ShowFixedWordmark does nothing
            // while the current scene is a level.
            tree.CurrentScene = previousScene;
            SceneTransition.Instance.ShowFixedWordmark();
            Check(SceneTransition.Instance.FixedWordmarkVisible,
                "wordmark leak: ShowFixedWordmark still works off a level (Home, splash)");
        }
        finally
        {
            // Clears the hook so later tests navigate Home normally.
            LevelScene.GoHomeForTest = null;
            tree.CurrentScene = previousScene;
            // Restore the wordmark even if a failed check ended the run early.
            SceneTransition.Instance.ShowFixedWordmark();
            // The level is freed last, after the scene and wordmark state no longer point at it.
            ls.QueueFree();
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }
    }
    // Overlays opened over Home must hide the wordmark while they are up and bring it
    // back when they close: the Resume run drawer, a ConfirmModal, the Inbox drawer and
    // Settings. A late ShowFixedWordmark must not draw it over any of them.
    private async Task CheckWordmarkHiddenUnderHomeOverlays()
    {
        SceneTree tree = GetTree();
        // Keep the overlays offline and off the crash pipeline.
        using var economy = new FakeEconomy
        {
            Hearts = 0,
            ActiveToken = new string('a', 64),
            ActiveLevel = 18,
            ActiveHearts = 3,
        };
        // Refreshes the wallet so Home builds from the fake economy, with the active token that
        // brings up the Resume run drawer.
        OnlineEconomy.RefreshWallet(null);
        bool reduced = MotionSettings.ReducedMotion;
        // Reduced motion is on only while Home is built, so the Resume drawer opens without an
        // animation, then the saved value is restored.
        MotionSettings.ReducedMotion = true;
        // Pending crash reports are dropped so Home does not open a crash prompt on top of the
        // overlays under test.
        CrashReport.DiscardPending();
        SceneTransition.Instance.ShowFixedWordmark();
        var home = GD.Load<PackedScene>(
            "res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
        AddChild(home);
        MotionSettings.ReducedMotion = reduced;
        try
        {
            Check(home.ResumeOverlay != null
                && !WordmarkVisible(),
                "wordmark on Home: (setup) the Resume run drawer is up and hides the "
                + "wordmark");

            // A late show must not draw the wordmark over the Resume run drawer.
            SceneTransition.Instance.ShowFixedWordmark();
            await Settled();
            Check(!WordmarkVisible(),
                "wordmark on Home: a late ShowFixedWordmark does not draw it over the "
                + "Resume run drawer");
            // Reduced motion is switched on just around Leave, so the drawer closes without an
            // animation and is gone after one settle.
            MotionSettings.ReducedMotion = true;
            home.ResumeOverlay.Leave();
            MotionSettings.ReducedMotion = reduced;
            await Settled();
            Check(home.ResumeOverlay == null
                && WordmarkVisible(),
                "wordmark on Home: closing the Resume run drawer brings the wordmark "
                + "back");

            // Each overlay opened over Home keeps the wordmark hidden, and closing it
            // brings the wordmark back.
            var escape = new InputEventKey { Keycode = Key.Escape, Pressed = true };
            var overlays = new (string Name, Func<Control> Open, Action<Control> Close)[]
            {
                ("a ConfirmModal",
                    () =>
                    {
                        var modal = new ConfirmModal();
                        // Cancel frees the modal, so a closing check only needs to press cancel.
                        modal.CancelPressed += modal.QueueFree;
                        home.AddChild(modal);
                        return modal;
                    },
                    s => ((ConfirmModal)s).OnCancel()),
                ("a BottomDrawer (Inbox)",
                    () => InboxDrawer.Open(home),
                    s => DismissInbox((InboxDrawer)s)),
                // Settings covers the whole screen, not just the Home instance: the
                // wordmark must not flash back over it either.
                ("Settings",
                    () =>
                    {
                        SettingsPanel.Toggle(home, true);
                        return home.GetChildren().OfType<SettingsPanel>().SingleOrDefault();
                    },
                    // The same toggle as opening, so the second call closes the panel again.
                    _ => SettingsPanel.Toggle(home, true))
            };
            foreach (var (name, open, close) in overlays)
            {
                Control surface = open();
                await Settled();
                // The show comes after the overlay has settled, so it checks that a late call
                // cannot draw over an overlay that is already open.
                SceneTransition.Instance.ShowFixedWordmark();
                Check(surface != null && !WordmarkVisible(),
                    $"wordmark on Home: {name} keeps the wordmark hidden, even after a "
                    + "late show");
                if (surface != null)
                {
                    close(surface);
                    await Settled();
                    // Settled twice so an overlay that frees itself at the end of a close
                    // animation is gone before IsInstanceValid is checked.
                    await Settled();
                    Check(!GodotObject.IsInstanceValid(surface)
                        && WordmarkVisible(),
                        $"wordmark on Home: closing {name} brings the wordmark back");
                }
            }
        }
        finally
        {
            home.QueueFree();
            // Brings the wordmark back even if a check failed while an overlay was still up.
            SceneTransition.Instance.ShowFixedWordmark();
            // Clears the cached wallet built from the fake economy, so later tests do not see its
            // hearts or active run.
            ResetEconomyCaches();
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }
    }

    /// <summary>Two process frames, time for an opened or closed overlay to settle; the label names the moment.</summary>
    private async Task Settled(string label = null)
    {
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private static bool WordmarkVisible() => SceneTransition.Instance.FixedWordmarkVisible;
}
