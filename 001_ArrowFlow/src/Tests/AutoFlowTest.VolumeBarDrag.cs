/*
 * Tests the Sound and Music volume drag zones in the home screen's settings panel. It mostly calls
 * each zone's _GuiInput directly with built mouse, touch and action events, and once replays real
 * input through the window at two UI scales. It checks the stored volume step and the
 * UserSettings.TestPersistCount save counter, and it counts preview sounds and haptic ticks
 * through the static AudioManager and HapticFeedback test callbacks. The window, the Sound zone
 * and its middle-line y are kept in fields so BarPoint and BarWindowPoint can build positions.
 * Every setting the test changes is recorded first and restored in the finally block, even when a
 * check fails partway.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest : Node
    {
        /// <summary>
        /// Set by CheckVolumeBarDrag before any helper reads it; BarWindowPoint maps positions
        /// through its final transform.
        /// </summary>
        private Window window;
        /// <summary>
        /// The Sound row's zone; BarPoint and BarWindowPoint take all bar positions from its
        /// geometry, including for the orphan zone, which copies that geometry.
        /// </summary>
        private VolumeBarDragZone sfx;
        /// <summary>
        /// Half the Sound zone's height, in zone-local space, so synthesized points sit on the
        /// bars' vertical middle.
        /// </summary>
        private float y;
        /// <summary>
        /// Count of "ui_open" plays seen by CountUiOpenPlay; reset by hand before each check that
        /// reads it.
        /// </summary>
        private int uiOpenPlays;
        /// <summary>
        /// Count of vibration calls seen by CountHapticTick.
        /// </summary>
        private int ticks;

        /// <summary>
        /// Runs every volume-drag check in sequence against one home screen instance. Several
        /// checks depend on the step left by the one before, so the order of blocks matters.
        /// </summary>
        private async Task CheckVolumeBarDrag()
        {
            HomeScreen home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
            AddChild(home);
            // Waits one frame after adding the scene before reading settings or opening the panel.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            UserSettings settings = UserSettings.Instance;
            // Snapshot of every setting touched below, replayed in the finally block.
            bool sfxWas = settings.SfxEnabled;
            bool musicWas = settings.MusicEnabled;
            bool vibrationWas = settings.VibrationEnabled;
            int sfxStepWas = settings.SfxVolumeStep;
            int musicStepWas = settings.MusicVolumeStep;
            bool reducedWas = MotionSettings.ReducedMotion;
            window = GetWindow();
            float scaleWas = window.ContentScaleFactor;
            // Sound and vibration are switched on for the checks that count preview clicks and
            // haptic ticks.
            settings.SetSfxEnabled(true);
            settings.SetVibrationEnabled(true);
            SettingsPanel.Toggle(home, false);
            // Single throws unless exactly one SettingsPanel is a direct child of home.
            SettingsPanel panel = home.GetChildren().OfType<SettingsPanel>().Single();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Recursive search over Control descendants for the one SettingsContent, then only its
            // direct VolumeBarDragZone children.
            VolumeBarDragZone[] zones = panel.FindChildren("*", "Control", true, false)
                .OfType<SettingsContent>().Single()
                .GetChildren().OfType<VolumeBarDragZone>().ToArray();
            sfx = zones.Single(z => z.RowLabel == "Sound");
            VolumeBarDragZone music = zones.Single(z => z.RowLabel == "Music");
            y = sfx.Size.Y / 2f;
            uiOpenPlays = 0;
            ticks = 0;
            try
            {
                Check(zones.Length == 2 && sfx.MouseFilter == Control.MouseFilterEnum.Stop && music.MouseFilter == Control.MouseFilterEnum.Stop,
                    "volume drag: Sound and Music each have one drag zone, Stop so a drag on the bars never also scrolls the panel");
                Check(sfx.Size.X >= 60f && sfx.Size.Y >= 72f,
                    $"volume drag: the zone is a finger-sized press target around the bars ({sfx.Size})");

                // Starts at step 3 so a tap to step 1 is an observable change; the persist counter
                // is zeroed afterwards so that setup save is not counted.
                settings.SetSfxVolumeStep(3, true);
                UserSettings.TestPersistCount = 0;
                sfx._GuiInput(VolMouse(true, BarPoint(1)));
                sfx._GuiInput(VolMouse(false, BarPoint(1)));
                Check(settings.SfxVolumeStep == 1 && UserSettings.TestPersistCount == 1,
                    $"volume drag: a tap on bar 2 sets step 1 and saves once (step={settings.SfxVolumeStep}, saves={UserSettings.TestPersistCount})");

                UserSettings.TestPersistCount = 0;
                sfx._GuiInput(VolMouse(true, BarPoint(0)));
                // A press applies the step at once and leaves the zone Held until release.
                Check(settings.SfxVolumeStep == 0 && sfx.Held, "volume drag: pressing bar 1 sets step 0 live");
                bool followed = true;
                for (int step = 1; step <= 3; step++)
                {
                    sfx._GuiInput(new InputEventMouseMotion { Position = BarPoint(step) });
                    followed &= settings.SfxVolumeStep == step;
                }
                // Read before release: a live drag must change the step without persisting.
                int midSaves = UserSettings.TestPersistCount;
                sfx._GuiInput(VolMouse(false, BarPoint(3)));
                Check(followed && midSaves == 0 && settings.SfxVolumeStep == 3 && UserSettings.TestPersistCount == 1 && !sfx.Held,
                    $"volume drag: dragging 0 to max follows live, saves nothing mid-drag and once on release (step={settings.SfxVolumeStep}, mid={midSaves}, saves={UserSettings.TestPersistCount})");

                float halfPitch = sfx.BarPitch / 2f;
                // With pitch p, x = BarCenterX(1) + p/2 − 0.5 falls to step 1 and + 0.5 rounds up
                // to step 2. x = −500 clamps to 0 and x = 5000 clamps to the top step, 3.
                Check(sfx.StepFromX(sfx.BarCenterX(1) + halfPitch - 0.5f) == 1 && sfx.StepFromX(sfx.BarCenterX(1) + halfPitch + 0.5f) == 2
                    && sfx.StepFromX(-500f) == 0 && sfx.StepFromX(5000f) == 3,
                    "volume drag: the level snaps to the nearest bar (halfway boundaries), past the ends to 0 and the max");

                sfx._GuiInput(VolMouse(true, BarPoint(3)));
                // 300 px below the zone: while held only x decides the step, so the drag still
                // snaps to bar 2.
                sfx._GuiInput(new InputEventMouseMotion { Position = new Vector2(sfx.BarCenterX(1) + 2f, y + 300f) });
                int snapped = settings.SfxVolumeStep;
                Vector2 pastLeft = new Vector2(-200f, y);
                sfx._GuiInput(new InputEventMouseMotion { Position = pastLeft });
                sfx._GuiInput(VolMouse(false, pastLeft));
                Check(snapped == 1 && settings.SfxVolumeStep == 0,
                    $"volume drag: a drag keeps tracking off the zone, snapping to bar 2, and past the left edge ends at 0 (snapped={snapped}, end={settings.SfxVolumeStep})");

                UserSettings.TestPersistCount = 0;
                // Same flow as the mouse drag but through touch and screen-drag events.
                sfx._GuiInput(new InputEventScreenTouch { Pressed = true, Position = BarPoint(0) });
                sfx._GuiInput(new InputEventScreenDrag { Position = BarPoint(3) });
                int live = settings.SfxVolumeStep;
                sfx._GuiInput(new InputEventScreenTouch { Pressed = false, Position = BarPoint(3) });
                Check(live == 3 && settings.SfxVolumeStep == 3 && UserSettings.TestPersistCount == 1,
                    $"volume drag: a touch drag follows live and saves once on release (live={live}, saves={UserSettings.TestPersistCount})");

                AudioManager.TestPlayCallback = CountUiOpenPlay;
                UserSettings.TestPersistCount = 0;
                // A touch followed by the mouse press/release that emulation produces for it; the
                // check expects one click and one save, so the mouse pair must add nothing.
                sfx._GuiInput(new InputEventScreenTouch { Pressed = true, Position = BarPoint(2) });
                sfx._GuiInput(VolMouse(true, BarPoint(2)));
                sfx._GuiInput(new InputEventScreenTouch { Pressed = false, Position = BarPoint(2) });
                sfx._GuiInput(VolMouse(false, BarPoint(2)));
                Check(uiOpenPlays == 1 && UserSettings.TestPersistCount == 1 && settings.SfxVolumeStep == 2,
                    $"volume drag: a touch plus its emulated mouse echo clicks once and saves once (clicks={uiOpenPlays}, saves={UserSettings.TestPersistCount})");

                uiOpenPlays = 0;
                // Replaces the zone's static clock so preview-tick rate limiting is deterministic.
                ulong fakeNow = 1000;
                VolumeBarDragZone.NowMsec = () => fakeNow;
                sfx._GuiInput(VolMouse(true, BarPoint(0)));
                sfx._GuiInput(new InputEventMouseMotion { Position = BarPoint(1) });
                sfx._GuiInput(new InputEventMouseMotion { Position = BarPoint(2) });
                // Press and two quick steps happen at the same fake time; only the press click is
                // expected.
                int fastPlays = uiOpenPlays;
                // Advancing the fake clock lets the step to bar 4 produce a second tick, as the
                // check expects.
                fakeNow += 130;
                sfx._GuiInput(new InputEventMouseMotion { Position = BarPoint(3) });
                sfx._GuiInput(VolMouse(false, BarPoint(3)));
                // Restored before the check so a failing assertion does not leave the fake clock
                // installed.
                VolumeBarDragZone.NowMsec = Time.GetTicksMsec;
                Check(fastPlays == 1 && uiOpenPlays == 2,
                    $"volume drag: the Sound preview tick is rate-limited, press clicks, a fast sweep is quiet, a later step ticks (fast={fastPlays}, total={uiOpenPlays})");

                uiOpenPlays = 0;
                MusicPlayer.Instance.SetMusicEnabled(true);
                // Polls up to 600 frames for steady playback; the next check reports if it never
                // arrives.
                for (int frame = 0; frame < 600 && !MusicPlayer.Instance.ActiveSteady; frame++)
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Check(MusicPlayer.Instance.ActiveSteady, "volume drag: a music track is playing steadily for the live-volume check");
                music._GuiInput(VolMouse(true, new Vector2(music.BarCenterX(3), y)));
                // Read while still held: the live track volume must equal MusicPlayer.StepVolumeDb
                // for the current step, at step 3 and again at step 1.
                float maxDb = MusicPlayer.Instance.ActiveVolumeDb;
                float maxStepDb = MusicPlayer.StepVolumeDb;
                music._GuiInput(new InputEventMouseMotion { Position = new Vector2(music.BarCenterX(1), y) });
                float stepOneDb = MusicPlayer.Instance.ActiveVolumeDb;
                float stepOneStepDb = MusicPlayer.StepVolumeDb;
                int musicStep = settings.MusicVolumeStep;
                music._GuiInput(VolMouse(false, new Vector2(music.BarCenterX(1), y)));
                Check(Mathf.IsEqualApprox(maxDb, maxStepDb) && Mathf.IsEqualApprox(stepOneDb, stepOneStepDb) && stepOneDb < maxDb
                    && musicStep == 1 && settings.MusicVolumeStep == 1,
                    $"volume drag: dragging the Music bars moves the playing track's volume live ({maxDb:0.0} dB at max, {stepOneDb:0.0} dB at step 1)");
                // uiOpenPlays was zeroed at 120, so 1 means only the Music press clicked and the
                // drag added no preview ticks.
                Check(uiOpenPlays == 1,
                    $"volume drag: the Music row clicks on press only, no preview ticks while dragging ({uiOpenPlays})");

                HapticFeedback.TestVibrationCallback = CountHapticTick;
                sfx._GuiInput(VolMouse(true, BarPoint(0)));
                int pressTicks = ticks;
                // Bar 2 ticks, a 1 px move within bar 2 does not, and bar 3 ticks again, giving 2
                // ticks with none from the press.
                sfx._GuiInput(new InputEventMouseMotion { Position = BarPoint(1) });
                sfx._GuiInput(new InputEventMouseMotion { Position = BarPoint(1) + new Vector2(1f, 0f) });
                sfx._GuiInput(new InputEventMouseMotion { Position = BarPoint(2) });
                sfx._GuiInput(VolMouse(false, BarPoint(2)));
                Check(pressTicks == 0 && ticks == 2,
                    $"volume drag: one haptic tick per bar crossed, none on the press (press={pressTicks}, total={ticks})");
                HapticFeedback.TestVibrationCallback = null;

                Check(sfx.FocusMode == Control.FocusModeEnum.All, "volume drag: the zone is keyboard/controller focusable");
                // Starts at step 1 so ui_right and ui_left each show a one-step move; ui_right
                // must also persist once.
                settings.SetSfxVolumeStep(1, true);
                UserSettings.TestPersistCount = 0;
                sfx._GuiInput(new InputEventAction { Action = "ui_right", Pressed = true });
                Check(settings.SfxVolumeStep == 2 && UserSettings.TestPersistCount == 1,
                    $"volume drag: ui_right raises one step and saves (step={settings.SfxVolumeStep})");
                sfx._GuiInput(new InputEventAction { Action = "ui_left", Pressed = true });
                Check(settings.SfxVolumeStep == 1, "volume drag: ui_left lowers one step");

                // Reduced Motion is toggled only around this drag and reset right after, so later
                // checks run with the user's value.
                MotionSettings.ReducedMotion = true;
                sfx._GuiInput(VolMouse(true, BarPoint(0)));
                sfx._GuiInput(new InputEventMouseMotion { Position = BarPoint(3) });
                sfx._GuiInput(VolMouse(false, BarPoint(3)));
                Check(settings.SfxVolumeStep == 3, "volume drag: Reduced Motion on, the drag works the same");
                MotionSettings.ReducedMotion = reducedWas;

                UserSettings.TestPersistCount = 0;
                // A zone outside the settings panel with a no-op Redraw and bar geometry copied
                // from the Sound zone, so BarPoint positions map to the same steps.
                VolumeBarDragZone orphan = new VolumeBarDragZone
                {
                    RowLabel = "Sound",
                    Redraw = () => { },
                    FirstBarCenterX = sfx.FirstBarCenterX,
                    BarPitch = sfx.BarPitch,
                };
                AddChild(orphan);
                // Pressed and then freed without a release; after a frame the check expects the
                // pressed level to be saved once.
                orphan._GuiInput(VolMouse(true, BarPoint(2)));
                orphan.QueueFree();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Check(settings.SfxVolumeStep == 2 && UserSettings.TestPersistCount == 1,
                    "volume drag: leaving the screen mid-drag saves the level once");
                AudioManager.TestPlayCallback = null;

                InputEventMouseButton press = VolMouse(true, BarPoint(0));
                InputEventMouseButton release = VolMouse(false, BarPoint(3));
                // Events are built up front so the measured loop allocates nothing itself.
                // PingPong(move/10, 1) sweeps from 20 px left of the zone to 20 px past its right
                // edge and back, so 40 moves make two round trips.
                InputEventMouseMotion[] sweep = new InputEventMouseMotion[40];
                for (int move = 0; move < sweep.Length; move++)
                {
                    sweep[move] = new InputEventMouseMotion
                    {
                        Position = new Vector2(Mathf.Lerp(-20f, sfx.Size.X + 20f, Mathf.PingPong(move / 10f, 1f)), y),
                    };
                }
                // Vibration is turned off before measuring.
                settings.SetVibrationEnabled(false);
                foreach (VolumeBarDragZone zone in new[] { sfx, music })
                {
                    for (int round = 0; round < 2; round++)
                    {
                        // Counts managed bytes on this thread only; round 0 is a warm-up and only
                        // round 1 must be zero.
                        long before = GC.GetAllocatedBytesForCurrentThread();
                        for (int drag = 0; drag < 5; drag++)
                        {
                            zone._GuiInput(press);
                            foreach (InputEventMouseMotion motion in sweep)
                                zone._GuiInput(motion);
                            zone._GuiInput(release);
                        }
                        long allocated = GC.GetAllocatedBytesForCurrentThread() - before;
                        if (round == 1)
                            Check(allocated == 0, $"volume drag perf: 5 {zone.RowLabel} drags of 40 moves allocate 0 bytes ({allocated} B)");
                    }
                }

                float[] scales = { 1f, 1.5f };
                foreach (float scale in scales)
                {
                    // Each scale gets three frames to lay out again before input is pushed through
                    // the real window pipeline.
                    window.ContentScaleFactor = scale;
                    for (int wait = 0; wait < 3; wait++)
                        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                    settings.SetSfxVolumeStep(3, true);
                    UserSettings.TestPersistCount = 0;
                    // A plain motion first puts the pointer over bar 1 before the press, as real
                    // input would.
                    window.PushInput(new InputEventMouseMotion { Position = BarWindowPoint(0) }, false);
                    window.PushInput(VolMouse(true, BarWindowPoint(0)), false);
                    int pressStep = settings.SfxVolumeStep;
                    // Motion with the left button held is a drag; the step is read after each
                    // event to confirm press and drag land on the right bars.
                    window.PushInput(new InputEventMouseMotion { Position = BarWindowPoint(2), ButtonMask = MouseButtonMask.Left }, false);
                    int dragStep = settings.SfxVolumeStep;
                    window.PushInput(VolMouse(false, BarWindowPoint(2)), false);
                    Check(pressStep == 0 && dragStep == 2 && settings.SfxVolumeStep == 2 && UserSettings.TestPersistCount == 1,
                        $"volume drag: at {scale}x UI scale a real press-drag-release lands on the bars (press={pressStep}, drag={dragStep}, end={settings.SfxVolumeStep}, saves={UserSettings.TestPersistCount})");
                }
            }
            finally
            {
                // Undoes every hook and setting, even after a failed check. Music volume goes
                // through MusicPlayer so the playing track follows. Home is freed only after the
                // panel toggle and one more frame.
                AudioManager.TestPlayCallback = null;
                HapticFeedback.TestVibrationCallback = null;
                MotionSettings.ReducedMotion = reducedWas;
                window.ContentScaleFactor = scaleWas;
                settings.SetSfxVolumeStep(sfxStepWas, true);
                MusicPlayer.Instance.SetMusicVolumeStep(musicStepWas, true);
                MusicPlayer.Instance.SetMusicEnabled(musicWas);
                settings.SetSfxEnabled(sfxWas);
                settings.SetVibrationEnabled(vibrationWas);
                SettingsPanel.Toggle(home, false);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                home.QueueFree();
            }
        }

        /// <summary>
        /// Serializes settings, removes the WelcomeSeen pair whether true or false, and applies the
        /// result. The pattern includes the leading comma, so it matches only when the key is not
        /// first.
        /// </summary>
        private static void ForgetWelcome()
        {
            UserSettings settings = UserSettings.Instance;
            settings.ApplySerializedForTest(settings.SerializeForTest()
                .Replace(",\"WelcomeSeen\":true", "")
                .Replace(",\"WelcomeSeen\":false", ""));
        }

        /// <summary>
        /// Same scene load and one-frame wait as the drag test, returning the home screen for the
        /// caller to inspect and free.
        /// </summary>
        private async Task<HomeScreen> OpenHomeForWelcome()
        {
            HomeScreen home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
            AddChild(home);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            return home;
        }

        /// <summary>The centre of Sound bar <paramref name="step"/> on the zone's middle line, in the zone's space.</summary>
        private Vector2 BarPoint(int step) => new Vector2(sfx.BarCenterX(step), y);

        /// <summary>
        /// Installed as AudioManager.TestPlayCallback; only "ui_open" plays are counted and any
        /// other sound name is ignored.
        /// </summary>
        private void CountUiOpenPlay(string name)
        {
            if (name == "ui_open")
                uiOpenPlays++;
        }

        /// <summary>
        /// Installed as HapticFeedback.TestVibrationCallback; the int argument is ignored, so each
        /// call counts as one tick.
        /// </summary>
        private void CountHapticTick(int _) => ticks++;

        /// <summary>The same bar centre in window coordinates, where PushInput delivers.</summary>
        private Vector2 BarWindowPoint(int step) =>
            window.GetFinalTransform() * (sfx.GetGlobalTransformWithCanvas() * BarPoint(step));
    }
}
