/*
 * Exercises the level scene and the device-link card through real nodes and signals, then checks
 * the results with Check. The level tests load LevelScene, start boards through the shared
 * GameManager, tap arrows by emitting GridNode.ArrowTapped and drive _Process by hand to step the
 * level-line flash through time. The link tests start with the pure LinkCode and error-message
 * helpers, then open LinkDeviceSheet cards against a fake clock and a scripted server. Global
 * switches such as ReducedMotion, DevSolverMarksRun, the league flags and the link clock are saved
 * and put back, so later tests in the same run see the settings they had before.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest
{
    /// <summary>
    /// Checks that a finished level ignores Restart and Home while the last exit is still playing,
    /// that a refill callback on a freed scene starts nothing, and that DevSolveRealistic marks the
    /// run Dev exactly when the seam is on.
    /// </summary>
    private async Task CheckLevelSceneGuards()
    {
        var gm = GameManager.Instance;
        var scene = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn")
            .Instantiate<LevelScene>();
        AddChild(scene);
        gm.StartCasual(1, RunMode.Softcore);
        scene.RefreshGrid();
        // One frame lets the newly added scene finish its first update before its GridNode is
        // read.
        await ToSignal(GetTree(), "process_frame");
        var gridNode = scene.GetNode<GridNode>("GridNode");

        // Play every arrow away; the celebration then waits on the last exit.
        var state = gm.CurrentState;
        var run = gm.CurrentRun;
        // The 200-tap cap ends the loop even if the board never completes; an empty hint list also
        // stops it, and the setup check below then reports the failure.
        for (int guard = 0; guard < 200 && !state.IsComplete; guard++)
        {
            var targets = state.HintTargets();
            if (targets.Count == 0) break;
            gridNode.EmitSignal(GridNode.SignalName.ArrowTapped, targets[0]);
        }
        // HasActiveExits being true with no overlay yet is the window in which the following
        // presses are tested.
        Check(state.IsComplete && gridNode.HasActiveExits
              && scene.CompletionOverlay == null,
              "level guards: (setup) the last arrow is cleared and the "
              + "celebration is waiting on its exit");

        // Moves, state and run identity are all captured, so a restart that swapped in a new state
        // or a new run would fail the next check.
        var movesBefore = state.Moves;
        scene.OnRestartPressed();
        scene.OnHomePressed();
        Check(gm.CurrentState == state && gm.CurrentRun == run
              && state.IsComplete && state.Moves == movesBefore,
              "level guards: Restart and Home during the celebration change "
              + "nothing");
        // The card still arrives.
        for (int i = 0; i < 600 && scene.CompletionOverlay == null; i++)
            await ToSignal(GetTree(), "process_frame");
        Check(scene.CompletionOverlay != null,
              "level guards: the win card still shows after those presses");

        // A refill callback that lands after the scene is freed starts no run.
        var runFreed = gm.CurrentRun;
        scene.QueueFree();
        await ToSignal(GetTree(), "process_frame");
        await ToSignal(GetTree(), "process_frame");
        // The private handler is called through reflection on the already freed instance, which
        // stands in for a timer or dialog that fires after the scene is gone.
        typeof(LevelScene)
            .GetMethod("OnOutOfHeartsRefill", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(scene, null);
        Check(gm.CurrentRun == runFreed,
              "level guards: a refill callback after the scene is freed starts "
              + "no run");

        // DevSolveRealistic marks the run Dev only while the seam is on.
        var savedSeam = LevelScene.DevSolverMarksRun;
        try
        {
            // Both seam values run on a fresh scene and a fresh casual run, so the Dev flag seen
            // in each pass comes only from that pass's solve.
            foreach (var seam in new[] { false, true })
            {
                LevelScene.DevSolverMarksRun = seam;
                var solved = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn")
                    .Instantiate<LevelScene>();
                AddChild(solved);
                gm.StartCasual(1, RunMode.Softcore);
                solved.RefreshGrid();
                await ToSignal(GetTree(), "process_frame");
                solved.DevSolveRealistic();
                Check(gm.CurrentRun != null && gm.CurrentRun.Dev == seam,
                      $"level guards: DevSolveRealistic marks the run Dev only "
                      + $"when the seam is on (seam={seam})");
                solved.QueueFree();
                await ToSignal(GetTree(), "process_frame");
            }
        }
        finally { LevelScene.DevSolverMarksRun = savedSeam; }
    }

    /// <summary>
    /// The level line through the real LevelScene: a meaningful move — an
    /// Eagle Eye, or a shield saving the player — flashes a short phrase on
    /// the level line, warm gold for Eagle Eye, then swaps back to the live
    /// count, and the bottom of the screen stays quiet. Drives the _Process
    /// frame directly and reads node state, with and without Reduced Motion.
    /// </summary>
    private void CheckLevelLineFlash()
    {
        // ReducedMotion is global; the fade checks need it off, and the caller's value is put back
        // at the end.
        var before = MotionSettings.ReducedMotion;
        MotionSettings.ReducedMotion = false;
        var gm = GameManager.Instance;
        // league and flagsWere are assigned only further down; RestoreFlags reads them, so it may
        // only be called after that assignment, which the compiler enforces at the call site.
        LeagueProgress league;
        (bool LadderJoined, bool UnlockCelebrated, bool GoldArrowsExplained,
            bool EagleEyeExplained) flagsWere;
        var scene = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn")
            .Instantiate<LevelScene>();
        AddChild(scene);
        var gridNode = scene.GetNode<GridNode>("GridNode");
        var meta = scene.GetNode<Label>("UI/MetaLabel");

        // Reads the font_color theme value, so the check sees whichever tone the flash has set on
        // the label.
        Color MetaColor() => meta.GetThemeColor("font_color");

        void Step(double seconds)
        {
            // Runs whole ambient frames and passes the remainder on the last call, so the total
            // time given to _Process equals seconds; the 1e-9 margin keeps a rounding leftover
            // from adding an extra near-zero frame.
            for (double t = 0; t < seconds - 1e-9; t += AmbientFrame)
                scene._Process(Math.Min(AmbientFrame, seconds - t));
        }

        // Clears every one-time flag and then re-marks only those that were set before, because
        // the Try* methods can set a flag but not clear it.
        void RestoreFlags()
        {
            league.ResetOneTimeFlagsForTest();
            if (flagsWere.LadderJoined) league.TryMarkLadderJoined();
            if (flagsWere.UnlockCelebrated) league.TryMarkUnlockCelebrated();
            if (flagsWere.GoldArrowsExplained) league.TryMarkGoldArrowsExplained();
            if (flagsWere.EagleEyeExplained) league.TryMarkEagleEyeExplained();
        }

        gm.StartLevel(EagleEyeBoard(-26), RunMode.Softcore, null, 0);
        scene.RefreshGrid();
        scene._Process(0);
        var clean = scene.MetaText;
        // A fresh board reads 0 moves and must not start flashing.
        Check(clean.EndsWith("0 moves") && !scene.MetaFlashing,
              $"level line: (setup) the line reads the move count (got \"{clean}\")");
        // Six taps on slots 4 to 9 bring the count to 6 moves; live records that line before the
        // Eagle Eye tap.
        for (int slot = 4; slot < 10; slot++)
            gridNode.EmitSignal(GridNode.SignalName.ArrowTapped, slot);
        scene._Process(0);
        var live = scene.MetaText;
        InfoToast.ResetForTest();
        gridNode.EmitSignal(GridNode.SignalName.ArrowTapped, 0);
        // The Eagle Eye must flash on the level line and leave the bottom pill empty, which is why
        // the toast is reset just before the tap.
        Check(scene.EagleEyeShown == 1 && scene.MetaFlashing
              && InfoToast.CurrentText == "",
              $"level line: an Eagle Eye flashes the line and shows no pill (got pill \"{InfoToast.CurrentText}\")");
        // 0.3 s is past the opening fade, so the phrase should be fully swapped in and its alpha
        // above half.
        Step(0.3);
        Check(scene.MetaText == "Eagle Eye!" && MetaColor() == RouteStyle.TextGold
              && meta.Modulate.A > 0.5f,
              $"level line: after the fade the line reads \"Eagle Eye!\" in warm gold (got \"{scene.MetaText}\")");
        // This tap raises the count to 8 but must not end or restart the flash.
        gridNode.EmitSignal(GridNode.SignalName.ArrowTapped, 1);
        scene._Process(0);
        Check(scene.MetaText == "Eagle Eye!",
              "level line: a move during the flash does not cut it short");
        // Elapsed time is now 1.35 s: still flashing, but the base line is already back and fading
        // up.
        Step(1.05);
        Check(scene.MetaFlashing && scene.MetaText != "Eagle Eye!" && meta.Modulate.A < 1f,
              "level line: near the end the base line is fading back in");
        Step(0.1);
        // The two taps since live was read, Eagle Eye and slot 1, take 6 moves to 8, so only that
        // part of the line changes.
        var want = live.Replace("6 moves", "8 moves");
        // At 1.45 s the flash is over, so its length lies between 1.35 s and 1.45 s and the label
        // returns to the TitleWarm colour at full alpha.
        Check(!scene.MetaFlashing && scene.MetaText == want
              && MetaColor() == RouteStyle.TitleWarm && meta.Modulate.A == 1f,
              $"level line: after 1.4 s the live count returns in its own colour (want \"{want}\", got \"{scene.MetaText}\")");

        scene.FlashMeta("First", LevelScene.MetaTone.Neutral);
        Step(0.5);
        // The second flash arrives 0.5 s into the first and must take over at once with its own
        // tone.
        scene.FlashMeta("Shield saved you", LevelScene.MetaTone.Shield);
        Check(scene.MetaText == "Shield saved you" && MetaColor() == RouteStyle.ShieldAegis,
              "level line: a new flash replaces the running one at once, in the shield tone");
        // 1.2 s after the replacement it is still flashing, and 0.25 s later it is done, so its
        // clock started at the replacement, not at the first flash.
        Step(1.2);
        Check(scene.MetaFlashing, "level line: the replacing flash gets its own full time");
        Step(0.25);
        Check(!scene.MetaFlashing && scene.MetaText == want,
              "level line: then the live count returns");

        scene.FlashMeta("Eagle Eye!", LevelScene.MetaTone.Gold);
        Step(1.5);
        // The first flash has ended after 1.5 s; the second one is then stepped frame by frame
        // while allocations on this thread are counted.
        scene.FlashMeta("Eagle Eye!", LevelScene.MetaTone.Gold);
        var allocatedBefore = GC.GetAllocatedBytesForCurrentThread();
        for (int f = 0; f < 90; f++)
            scene.AdvanceMetaFlash(AmbientFrame);
        var allocated = GC.GetAllocatedBytesForCurrentThread() - allocatedBefore;
        // The 90 frames must carry the flash past its end, so the whole flash, fade-out included,
        // is covered by the zero-byte check.
        Check(!scene.MetaFlashing && allocated == 0,
              $"level line: a full flash allocates 0 bytes per frame (got {allocated} B over 90 frames)");

        MotionSettings.ReducedMotion = true;
        scene.FlashMeta("Eagle Eye!", LevelScene.MetaTone.Gold);
        // With Reduced Motion the swap is instant and the alpha stays 1 the whole time; the same
        // 1.35 s / 1.45 s bounds apply as in the animated case.
        Check(scene.MetaText == "Eagle Eye!" && meta.Modulate.A == 1f,
              "level line: Reduced Motion swaps at once, fully opaque");
        Step(1.35);
        Check(scene.MetaText == "Eagle Eye!" && meta.Modulate.A == 1f,
              "level line: Reduced Motion holds with no fade");
        Step(0.1);
        Check(scene.MetaText == want && meta.Modulate.A == 1f,
              "level line: Reduced Motion swaps straight back");
        MotionSettings.ReducedMotion = false;

        // A second board whose tap on slot 1 costs the single shield, so ShieldsRemaining falls to
        // 0.
        gm.StartLevel(EagleEyeBoard(-27), RunMode.Softcore, null, 1);
        scene.RefreshGrid();
        scene._Process(0);
        InfoToast.ResetForTest();
        gridNode.EmitSignal(GridNode.SignalName.ArrowTapped, 1);
        var status = scene.GetNode<Label>("UI/StatusLabel");
        Step(0.2);
        // The shield phrase appears on the level line, while both the status label and the toast
        // stay empty.
        Check(gm.CurrentState.ShieldsRemaining == 0 && scene.MetaText == "Shield saved you"
              && status.Text == "" && InfoToast.CurrentText == "",
              $"level line: a used shield reads \"Shield saved you\" on the level line, nothing at the bottom (status \"{status.Text}\")");
        // Lets the shield flash run out before a neutral flash is started and cut off by
        // RefreshGrid.
        Step(1.4);
        scene.FlashMeta("Eagle Eye!", LevelScene.MetaTone.Neutral);
        Step(0.3);
        scene.RefreshGrid();
        Check(!scene.MetaFlashing && scene.MetaText != "Eagle Eye!" && meta.Modulate.A == 1f,
              "level line: a board load ends a running flash");

        // The current one-time flags are recorded before they are reset, so RestoreFlags can put
        // back exactly this state.
        league = LeagueProgress.Instance;
        flagsWere = (league.LadderJoined, league.UnlockCelebrated,
            league.GoldArrowsExplained, league.EagleEyeExplained);
        league.ResetOneTimeFlagsForTest();
        // Only the Eagle Eye tip is marked as seen, which leaves the gold-arrows tip free to be
        // queued by this board.
        league.TryMarkEagleEyeExplained();
        TipsQueue.ResetForTest();
        InfoToast.ResetForTest();
        gm.StartLevel(AuthoredLevels.GetLevel(21), RunMode.Hardcore, 3, 0);
        scene.RefreshGrid();
        Check(gridNode.LadderArrowIds.Count > 0,
              "level line: (setup) a Hardcore level 21 board carries gold arrows");
        // Exactly one gold-arrows tip must be in the queue for Home, and nothing may be shown
        // inside the level.
        Check(TipsQueue.Queued.Count(t => t.Id == "gold-arrows") == 1
              && InfoToast.CurrentText == "" && !InfoToast.UnlockShowing,
              $"level line: the gold arrows tip waits on Home, no pill in the level (got \"{InfoToast.CurrentText}\")");
        // Reloading the same board must not queue the tip a second time.
        scene.RefreshGrid();
        Check(TipsQueue.Queued.Count(t => t.Id == "gold-arrows") == 1,
              "level line: a second gold board does not queue it again");

        var goldId = gridNode.LadderArrowIds.First();
        var played = new List<string>();
        AudioManager.TestPlayCallback = played.Add;
        // Follows the hints but taps the gold arrow as soon as it is a target, and stops once it
        // is gone or the level ends or fails.
        while (true)
        {
            var state = gm.CurrentState;
            if (state == null || state.IsComplete || state.IsFailed
                || !state.Grid.Arrows.ContainsKey(goldId))
                break;
            var targets = state.HintTargets();
            if (targets.Count == 0) break;
            gridNode.EmitSignal(GridNode.SignalName.ArrowTapped,
                targets.Contains(goldId) ? goldId : targets[0]);
        }
        AudioManager.TestPlayCallback = null;
        // A gold clear may also count as an Eagle Eye; in that case its flash is allowed,
        // otherwise no flash may be running.
        var eagleSound = played.Any(n => n.StartsWith("eagle_eye_"));
        Check(played.Any(n => n.StartsWith("gold_tap_")) || eagleSound,
              $"level line: a gold clear still plays its sound (got {string.Join(",", played)})");
        Check(InfoToast.CurrentText == "" && (eagleSound || !scene.MetaFlashing),
              $"level line: a gold clear shows no words (got \"{InfoToast.CurrentText}\")");
        // The phrase is built from two parts so that this file does not match its own scan.
        var phrase = "Gold arrow " + "cleared";
        var stale = Directory.GetFiles(ProjectSettings.GlobalizePath("res://src"), "*.cs",
                SearchOption.AllDirectories)
            .Where(f => File.ReadAllText(f).Contains(phrase))
            .ToList();
        Check(stale.Count == 0,
              $"level line: no source still says \"{phrase}\" ({string.Join(",", stale)})");

        // Restores the flags, tips, toast and motion setting, and starts a casual run so the
        // manager is not left on the Hardcore board.
        RestoreFlags();
        TipsQueue.ResetForTest();
        InfoToast.ResetForTest();
        MotionSettings.ReducedMotion = before;
        gm.StartCasual(1, RunMode.Softcore);
        scene.QueueFree();
    }

    private static Button LinkButton(LinkDeviceSheet modal, string name)
    {
        return modal.GetNode<Button>(name);
    }

    /// <summary>
    /// Emits Pressed directly, which runs the connected handlers at once without simulating a
    /// click.
    /// </summary>
    private static void Press(Button button)
    {
        button.EmitSignal(BaseButton.SignalName.Pressed);
    }

    /// <summary>
    /// The synchronous helper checks come first; each async card test is awaited before the next
    /// opens its own sheet.
    /// </summary>
    private async Task CheckDeviceLink()
    {
        CheckLinkCodeText();
        CheckLinkMessages();
        await CheckLinkShowSide();
        await CheckLinkEnterSide();
        await CheckLinkSwitchFlow();
        await CheckLinkProfileRows();
        await CheckLinkSettingsRow();
        await CheckLinkDrawer();
        CheckLinkJoinedNotice();
    }

    private void CheckLinkCodeText()
    {
        // Normalize keeps ASCII digits only, and at most eight of them.
        Check(LinkCode.Normalize("12345678") == "12345678"
              && LinkCode.Normalize("1234-5678") == "12345678"
              && LinkCode.Normalize("1234-5678") == "12345678"
              && LinkCode.Normalize(" 12 34 - 56 78 ") == "12345678",
              "link code: spaces and dashes are ignored");
        Check(LinkCode.Normalize("Code: 1234-5678") == "12345678"
              && LinkCode.Normalize("abcdefgh") == ""
              && LinkCode.Normalize(null) == "",
              "link code: letters and words are dropped, only the digits are kept");
        Check(LinkCode.Normalize("１２３４５６７８") == ""
              && LinkCode.Normalize("١٢٣٤") == "",
              "link code: only ASCII digits count (full-width and Arabic-Indic digits are not codes)");
        Check(LinkCode.Normalize("123456789012") == "12345678",
              "link code: at most 8 digits are kept");
        Check(LinkCode.Format("12345678") == "1234-5678"
              && LinkCode.Format("1234") == "1234"
              && LinkCode.Format("12345") == "1234-5"
              && LinkCode.Format("") == ""
              && LinkCode.Format("00123456") == "0012-3456",
              "link code: shown as \"1234-5678\" (a leading zero stays)");
        Check(LinkCode.IsComplete("12345678") && !LinkCode.IsComplete("1234567")
              && !LinkCode.IsComplete(""),
              "link code: complete means exactly 8 digits");
        // The arguments are an end time and a current time in milliseconds: at 59001 there are 999
        // ms left, which rounds up to 1 s, and any time past the end gives 0.
        Check(LinkCode.SecondsLeft(60000UL, 0UL) == 60
              && LinkCode.SecondsLeft(60000UL, 59001UL) == 1
              && LinkCode.SecondsLeft(60000UL, 60000UL) == 0
              && LinkCode.SecondsLeft(60000UL, 90000UL) == 0,
              "countdown: whole seconds left, rounded up, never below 0");
        // 3541 s is 59 min 1 s, giving "59:01"; 0 switches to the expired wording.
        Check(LinkCode.ExpiryText(3600) == "Expires in 60:00"
              && LinkCode.ExpiryText(3541) == "Expires in 59:01"
              && LinkCode.ExpiryText(9) == "Expires in 00:09"
              && LinkCode.ExpiryText(0) == "This code has expired",
              "countdown: \"Expires in mm:ss\", then \"This code has expired\"");
        // Zero minutes is still shown as one minute, in the singular.
        Check(LinkCode.WaitText(6) == "Too many wrong codes. Try again in 6 minutes."
              && LinkCode.WaitText(1) == "Too many wrong codes. Try again in 1 minute."
              && LinkCode.WaitText(0) == "Too many wrong codes. Try again in 1 minute.",
              "wait text: minutes from the server, at least 1, singular for 1");
        Check(LinkDeviceSheet.WarningText("Veteran", 12, 340)
              == "This device will switch to Veteran's progress. This device's current progress (Level 12, 340 coins) will be left behind."
              && LinkDeviceSheet.WarningText("", 1, 0).StartsWith("This device will switch to that account's progress."),
              "warning: names the account and what this device leaves behind");
        Check(!LinkDeviceSheet.ShowHint.Contains("ArrowFlow")
              && LinkDeviceSheet.ShowHint.Contains("arrowVON"),
              "brand: the link card says exactly \"arrowVON\"");
    }

    private void CheckLinkMessages()
    {
        // Wraps a failure kind and a raw body in a NakamaResponse so each case tests only the text
        // mapping.
        string Msg(NakamaFailure failure, string body) =>
            LinkDeviceClient.ErrorMessage(new NakamaResponse(failure, body));

        const string wrongCode = "That code didn't work. Check it and try again.";
        const string cooldown = "For safety, a newly linked device can sign out others after 24 hours.";

        Check(Msg(NakamaFailure.NotFound, "{\"code\":5,\"message\":\"invalid_code\"}") == wrongCode,
              "link messages: a wrong code");
        // The minute count after "too_many_tries:" is copied into the message.
        Check(Msg(NakamaFailure.Server, "{\"code\":8,\"message\":\"too_many_tries:12\"}")
              == "Too many wrong codes. Try again in 12 minutes.",
              "link messages: the lockout names the server's minutes");
        Check(Msg(NakamaFailure.Server, "{\"code\":8,\"message\":\"too_many_tries:1\"}")
              == "Too many wrong codes. Try again in 1 minute.",
              "link messages: one minute left");
        Check(Msg(NakamaFailure.Server, "{\"code\":14,\"message\":\"link_unavailable\"}")
              == "Linking isn't available right now. Try again later.",
              "link messages: the server has linking off");
        Check(Msg(NakamaFailure.InvalidArgument, "{\"code\":3,\"message\":\"invalid_device\"}")
              == "This device can't be linked right now.",
              "link messages: an unusable device id");
        Check(Msg(NakamaFailure.InvalidArgument, "{\"code\":9,\"message\":\"link_cooldown\"}") == cooldown
              && cooldown.Contains("24 hours")
              && !cooldown.Contains("error", StringComparison.OrdinalIgnoreCase),
              "link messages: a newly linked device asking to sign out others gets the calm 24-hour note (D14)");
        Check(Msg(NakamaFailure.Network, "timeout") == "No connection — try again",
              "link messages: no connection");
        Check(Msg(NakamaFailure.Unauthenticated, "") == "Not connected — try again later",
              "link messages: no session reads as not connected");
        Check(Msg(NakamaFailure.Server, "weird") == "Couldn't link this device",
              "link messages: anything else");
        // The wrong-code text is the same for every refusal, so it must not mention that a code
        // exists, has expired or has been used.
        Check(!wrongCode.Contains("exist") && !wrongCode.Contains("expired")
              && !wrongCode.Contains("used"),
              "link messages: a wrong code never says whether a code exists");
    }

    private async Task CheckLinkShowSide()
    {
        // The sheet reads time through NowMs; a settable local replaces it, and the finally block
        // puts the real clock back.
        var originalClock = LinkDeviceSheet.NowMs;
        ulong now = 1_000_000;
        LinkDeviceSheet.NowMs = () => now;
        try
        {
            using var script = new LinkScript();
            var modal = new LinkDeviceSheet { Kind = LinkMode.ShowCode };
            AddChild(modal);
            // Opening the card sends exactly one create-code request and shows the scripted code.
            Check(script.Count("link_create_code") == 1
                  && modal.Current == LinkDeviceSheet.Stage.Showing
                  && modal.Code == "12345678",
                  "link show: opening asks the server for a code and shows it");
            Check(LinkCode.Format(modal.Code) == "1234-5678" && modal.SecondsLeft == 3600,
                  "link show: shown as \"1234-5678\" with 60 minutes on the clock");

            // 61 s later 3600 − 61 = 3539 s are left, which the expiry text shows as 58:59.
            now += 61_000;
            modal.Tick();
            Check(modal.SecondsLeft == 3539
                  && LinkCode.ExpiryText(modal.SecondsLeft) == "Expires in 58:59",
                  "link show: the countdown runs on the clock (61 s later: 58:59)");
            Press(LinkButton(modal, "PrimaryBtn"));
            Check(modal.LastCopied == "12345678",
                  "link show: Copy puts the digits (no space) on the clipboard");

            // Elapsed time is now 3,599,500 ms, which leaves 500 ms; that rounds up to 1 s, so the
            // code is still live.
            now += 3_538_500;
            modal.Tick();
            Check(modal.Current == LinkDeviceSheet.Stage.Showing && modal.SecondsLeft == 1,
                  "link show: one second left is still a live code");
            // One more second is 500 ms past the end, so the card shows Expired with 0 left.
            now += 1_000;
            modal.Tick();
            Check(modal.Current == LinkDeviceSheet.Stage.Expired && modal.SecondsLeft == 0,
                  "link show: at 60 minutes the code is expired on screen");

            var asked = script.Count("link_create_code");
            // A code with a leading zero checks that the zero survives both storage and
            // formatting.
            script.Create = _ => LinkScript.Ok("{\"code\":\"00123456\",\"expires_in\":3600,\"expires_at\":0}");
            // On the expired card the primary button asks for a new code, so the request count
            // rises by one and the clock starts again at 3600.
            Press(LinkButton(modal, "PrimaryBtn"));
            Check(script.Count("link_create_code") == asked + 1
                  && modal.Current == LinkDeviceSheet.Stage.Showing
                  && modal.Code == "00123456"
                  && LinkCode.Format(modal.Code) == "0012-3456"
                  && modal.SecondsLeft == 3600,
                  "link show: New code asks again and the clock restarts");

            Press(LinkButton(modal, "SecondaryBtn"));
            CloseDrawer(modal);
            await ToSignal(GetTree(), "process_frame");
            Check(!GodotObject.IsInstanceValid(modal), "link show: Done closes the card");

            // A refused create keeps the card in Failed with the server's minutes and no code.
            script.Create = _ => LinkScript.Refused(NakamaFailure.Server, "too_many_tries:30");
            var refused = new LinkDeviceSheet { Kind = LinkMode.ShowCode };
            AddChild(refused);
            Check(refused.Current == LinkDeviceSheet.Stage.Failed
                  && refused.StatusText == "Too many wrong codes. Try again in 30 minutes."
                  && refused.Code.Length == 0,
                  "link show: a refused code shows the reason and no code");
            refused.QueueFree();
        }
        finally
        {
            LinkDeviceSheet.NowMs = originalClock;
        }

        // The scripted server was disposed at the end of the try block, so this card opens with
        // none and must show the same text as the Unauthenticated case.
        var offline = new LinkDeviceSheet { Kind = LinkMode.ShowCode };
        AddChild(offline);
        Check(offline.Current == LinkDeviceSheet.Stage.Failed
              && offline.StatusText == "Not connected — try again later",
              "link show: offline says it needs a connection");
        offline.QueueFree();
        await ToSignal(GetTree(), "process_frame");
    }
}
