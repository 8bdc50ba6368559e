using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest
{
    # region "Daily Quiver ambient board"

    /// The daily-bonus popup is event driven: under Reduced Motion an idle popup requests no redraw,
    /// and while it is showing it asks for one redraw per frame. Only the Royal skin carries the
    /// ambient board, and a full-size popup covering it stops both from redrawing.
    private async Task CheckQuiverAmbientModal()
    {
        var originalRpc = OnlineEconomy.RpcForTest;
        var reducedBefore = MotionSettings.ReducedMotion;
        var sfxBefore = UserSettings.Instance.SfxEnabled;
        DailyQuiverClient.ResetForTest();
        QuiverSeasons.SetOverrideForTest("pawn");
        // The hook answers only get_daily_quiver with a fixed state whose next claim is an hour
        // away; every other RPC goes to the saved hook, or fails when there is none.
        OnlineEconomy.RpcForTest = (rpc, payload, done) =>
        {
            if (rpc != "get_daily_quiver") return originalRpc?.Invoke(rpc, payload, done) ?? false;
            done(new NakamaResponse(NakamaFailure.None,
                "{\"total_days\":16,\"claimed_today\":false,\"day_in_cycle\":3,\"next_claim_at\":"
                + (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 3_600_000L) + "}"));
            return true;
        };
        // Refresh before the popup is built, so it reads a known day.
        DailyQuiverClient.RefreshState(null);
        // Keep the checks silent: the royal climb plays its voice when the popup opens.
        UserSettings.Instance.SetSfxEnabled(false);
        try
        {
            // With Reduced Motion the popup and its board must both stay at zero redraw requests,
            // counted from their second frame on.
            MotionSettings.ReducedMotion = true;
            var still = new DailyQuiverModal();
            AddChild(still);
            await WaitFrames(2);
            var before = still.RedrawRequests;
            var boardBefore = still.BackdropForTest?.RedrawRequests ?? -1;
            await WaitFrames(10);
            var movedWhileStill = still.RedrawRequests - before;
            var boardMovedWhileStill = (still.BackdropForTest?.RedrawRequests ?? -1) - boardBefore;
            Check(movedWhileStill == 0 && before == 0
                && still.BackdropForTest != null && boardMovedWhileStill == 0 && boardBefore == 0,
                $"quiver motion: under ReducedMotion an idle popup requests no redraw ({still.RedrawRequests} popup, {still.BackdropForTest?.RedrawRequests} board)");
            still.QueueFree();
            await WaitFrames(1);

            MotionSettings.ReducedMotion = false;
            var live = new DailyQuiverModal();
            AddChild(live);
            await WaitFrames(2);
            var start = live.RedrawRequests;
            await WaitFrames(20);
            var requestsInFrames = live.RedrawRequests - start;
            // Twenty frames should give about twenty requests; the lower bound of fifteen leaves
            // room for a few frames the engine merges or skips.
            Check(requestsInFrames >= 15 && requestsInFrames <= 20,
                $"quiver motion: one redraw request per frame while showing ({requestsInFrames} in 20 frames)");
            var visibleBoard = live.BackdropForTest;
            Check(visibleBoard != null && visibleBoard.Mode == AnimatedBackdrop.BackdropMode.RoyalBoard
                && visibleBoard.ShowBehindParent && visibleBoard.MouseFilter == Control.MouseFilterEnum.Ignore
                && visibleBoard.Strength <= 1f && !visibleBoard.PaintBase,
                "quiver motion: the Royal Board is drawn behind the popup, blends (no base fill, full strength at most), never takes a tap");
            var aura = live.GetNodeOrNull<Control>("Aura");
            Check(aura != null && aura.ShowBehindParent
                && aura.GetIndex() < (visibleBoard?.GetIndex() ?? -1),
                "quiver motion: the warm aura is under the board, the card over both");
            // A full-size popup above the modal takes over: while it is up, the modal and its board
            // do not redraw under it.
            var cover = new Control { Size = live.Size.X > 0 ? live.Size : new Vector2(720, 1280) };
            AddChild(cover);
            await WaitFrames(2);
            var coveredAt = live.RedrawRequests;
            var boardAt = visibleBoard?.RedrawRequests ?? 0;
            await WaitFrames(10);
            Check(live.RedrawRequests == coveredAt && visibleBoard != null
                && visibleBoard.RedrawRequests == boardAt && !visibleBoard.Visible,
                "quiver motion: covered by another full-size popup, nothing redraws");
            cover.QueueFree();
            // Three frames leave time for the freed cover to leave the tree and for the popup to
            // notice it is uncovered.
            await WaitFrames(3);
            Check(live.RedrawRequests > coveredAt && visibleBoard != null && visibleBoard.Visible
                && visibleBoard.RedrawRequests > boardAt,
                "quiver motion: uncovered, both run again");
            live.QueueFree();

            // Only Royal puts the board behind the popup: the Halloween skin carries no board and
            // no voice.
            QuiverSeasons.SetOverrideForTest("halloween");
            var spooky = new DailyQuiverModal();
            AddChild(spooky);
            await WaitFrames(2);
            Check(spooky.BackdropForTest == null && spooky.VoiceForTest == null,
                "quiver motion: only the Royal skin gets the board");
            spooky.QueueFree();
            await WaitFrames(1);
        }
        finally
        {
            // The finally block restores every global this check changed, so a failed check does
            // not leak test state into later checks.
            MotionSettings.ReducedMotion = reducedBefore;
            UserSettings.Instance.SetSfxEnabled(sfxBefore);
            QuiverSeasons.SetOverrideForTest(null);
            OnlineEconomy.RpcForTest = originalRpc;
            DailyQuiverClient.ResetForTest();
        }
    }
    #endregion

    # region "Daily Quiver royal climb voice"

    /// The royal climb voice: opening the Royal Quiver popup plays one of its clips, fading in from
    /// silence to 75 % of the SFX level, and tapping the label plays the next of them. Only the
    /// label plays it (never a card tap); a tap while it plays fades that clip out before the next
    /// one fades in, so two can never play at once; no clip ever plays twice in a row; closing the
    /// popup mid-clip lets that same clip finish (the audio is handed to the scene root); with SFX
    /// off nothing plays; and a missing clip is skipped.
    private async Task CheckRoyalClimbVoice()
    {
        var originalRpc = OnlineEconomy.RpcForTest;
        var sfxBefore = UserSettings.Instance.SfxEnabled;
        var reducedBefore = MotionSettings.ReducedMotion;
        DailyQuiverClient.ResetForTest();
        QuiverSeasons.SetOverrideForTest("pawn");
        OnlineEconomy.RpcForTest = (rpc, payload, done) =>
        {
            if (rpc != "get_daily_quiver") return originalRpc?.Invoke(rpc, payload, done) ?? false;
            done(new NakamaResponse(NakamaFailure.None,
                "{\"total_days\":9,\"claimed_today\":false,\"day_in_cycle\":3,\"next_claim_at\":"
                + (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 3_600_000L) + "}"));
            return true;
        };
        DailyQuiverClient.RefreshState(null);
        var heard = new List<string>();
        AudioManager.TestPlayCallback = clip => heard.Add(clip);
        UserSettings.Instance.SetSfxEnabled(true);
        MotionSettings.ReducedMotion = true;
        try
        {
            var modal = new DailyQuiverModal();
            AddChild(modal);
            var voice = modal.VoiceForTest;
            // The voice begins silent and the fade runs on _Process; the test drives it with
            // Advance, so the real clock never races the record.
            voice?.SetProcess(false);
            Check(voice != null && heard.Count == 1 && heard[0].StartsWith("royal_climb_")
                && voice.Clip == heard[0] && voice.Playing && voice.Gain == 0f,
                "royal climb: opening the popup plays one clip, starting from silence (" + string.Join(",", heard) + ")");
            if (voice?.Clip == null) return;

            // 150 ms fade in: half way at 75 ms, full at 150 ms and after.
            voice.Advance(0.075f);
            Check(Mathf.IsEqualApprox(voice.Gain, 0.5f, 0.02f), $"royal climb: 150 ms fade in (half way at 75 ms: {voice.Gain:0.00})");
            voice.Advance(0.2f);
            // The level is 0.75 times the SFX fraction, converted to dB; at a fraction of 1 that
            // comes to about -2.5 dB.
            Check(voice.Gain == 1f && Mathf.IsEqualApprox(voice.VolumeDb,
                Mathf.LinearToDb(0.75f * UserSettings.Instance.SfxVolumeFraction), 0.01f),
                $"royal climb: full at 75 % of the SFX level ({voice.VolumeDb:0.0} dB)");
            // Near the clip's own end the gain stays full.
            var length = (float)voice.Stream.GetLength();
            // Together with the 0.275 s already advanced, this lands just before the reported end,
            // so the gain must not have started dropping yet.
            voice.Advance(length - 0.25f);
            Check(voice.Gain == 1f && voice.Clip != null, $"royal climb: gain stays full until the clip ends ({voice.Gain:0.00})");
            DailyQuiverModal.RoyalVoice.FinishedForTest = _ => true;
            voice.Advance(0.1f);
            Check(voice.Clip == null && !voice.Playing, "royal climb: the clip ends and stops");
            DailyQuiverModal.RoyalVoice.FinishedForTest = null;

            // Tapping while a clip plays fades it out first; only then does the next one fade in.
            await ToSignal(GetTree().CreateTimer(0.4, true), SceneTreeTimer.SignalName.Timeout);
            heard.Clear();
            var tap = new InputEventMouseButton { Pressed = true, ButtonIndex = MouseButton.Left, Position = modal.RoyalClimbRect().GetCenter() };
            modal._GuiInput(tap);
            Check(heard.Count == 1 && voice.Clip == heard[0] && GodotObject.IsInstanceValid(modal),
                "royal climb: tapping the label plays a clip and keeps the popup open");
            var firstTap = heard[0];
            voice.Advance(0.3f);
            // This tap comes while the first clip still plays, so it only starts a fade-out; heard
            // stays at one until Advance carries the fade through.
            modal._GuiInput(tap);
            Check(heard.Count == 1 && voice.Clip == firstTap,
                "royal climb: a tap while a clip plays fades it out first (no second voice yet)");
            // 0.3 s plus 0.07 s carries the fade-out past its end, so the next clip has started
            // and sits at gain zero.
            voice.Advance(0.07f);
            Check(heard.Count == 2 && heard[1] != firstTap && voice.Clip == heard[1] && voice.Gain == 0f,
                "royal climb: then a different clip starts, from silence");

            // Tapping again and again, mixed with the clip finishing in between: no clip ever
            // follows itself.
            heard.Clear();
            // Even turns end the clip outright and odd turns tap over a playing clip, so both
            // routes to the next pick are mixed into one sequence of draws.
            for (var tapped = 0; tapped < 20; tapped++)
            {
                modal._GuiInput(tap);
                if (tapped % 2 == 0) EndRoyalClip(voice);
                else voice.Advance(0.07f);
            }
            var noImmediateRepeat = true;
            for (var i = 1; i < heard.Count; i++) noImmediateRepeat &= heard[i] != heard[i - 1];
            // Twenty taps should give at least nineteen plays; allowing one short keeps the check
            // from failing on a single tap that lands during a fade.
            Check(heard.Count >= 19 && noImmediateRepeat,
                $"royal climb: never the same clip twice in a row over {heard.Count} plays");

            // A card tap does not play the voice.
            heard.Clear();
            // The card sits at CellRect(2); a thud is the card's own sound and is allowed, but no
            // royal_climb clip may play.
            var card = modal;
            card._GuiInput(new InputEventMouseButton { Pressed = true, ButtonIndex = MouseButton.Left, Position = modal.CellRect(2).GetCenter() });
            Check(heard.Count == 0 || heard[0] == "thud", "royal climb: only the label plays the voice");
            heard.Clear();

            // Each clip in turn: it plays on past its reported length while the audio is still
            // playing, and ends when the audio finishes.
            foreach (var clip in DailyQuiverModal.RoyalClimbSounds)
            {
                var climbVoice = new DailyQuiverModal.RoyalVoice();
                AddChild(climbVoice);
                climbVoice.SetProcess(false);
                climbVoice.PlayClip(clip);
                var clipLength = (float)DailyQuiverModal.RoyalVoice.Load(clip).GetLength();
                // The clip is driven 3.5 s past its reported length; with the audio not reported
                // finished it must still be playing, so the length alone never ends a clip.
                climbVoice.Advance(clipLength + 0.5f + 3f);
                Check(climbVoice.Clip == clip && climbVoice.Playing && climbVoice.Gain == 1f,
                    $"royal climb: {clip} plays on past its {clipLength:0.00} s length while the audio is still playing, at full level");
                // FinishedForTest stands in for the player's own finished state; it is cleared
                // again right after, so later clips are not ended by it.
                DailyQuiverModal.RoyalVoice.FinishedForTest = _ => true;
                climbVoice.Advance(0.01f);
                DailyQuiverModal.RoyalVoice.FinishedForTest = null;
                Check(climbVoice.Clip == null && !climbVoice.Playing, $"royal climb: {clip} ends when the audio finishes");
                climbVoice.Free();
            }

            // Closing the popup mid-clip: the SAME clip keeps playing to its own end. The audio
            // instance is handed to the scene root and left alone.
            EndRoyalClip(voice);
            modal._GuiInput(tap);
            voice.Advance(0.3f);
            var closeClip = voice.Clip;
            var card2 = modal;
            card2._GuiInput(new InputEventMouseButton { Pressed = true, ButtonIndex = MouseButton.Left, Position = new Vector2(2, 2) });
            // A tap at (2, 2) lands outside the card and closes the popup; the voice must already
            // be reparented to the scene root before the modal is freed.
            Check(voice.Closing && voice.GetParent() == GetTree().Root && voice.Gain == 1f,
                "royal climb: closing hands the clip to the scene root");
            modal.QueueFree();
            await WaitFrames(2);
            // The modal has been freed two frames ago; the voice still advances and keeps its clip
            // and full gain, which shows it survived its old parent.
            voice.Advance(0.3f);
            Check(GodotObject.IsInstanceValid(voice) && voice.Clip == closeClip && voice.Playing
                && voice.Gain == 1f && !voice.IsQueuedForDeletion(),
                $"royal climb: closing mid-clip neither stops nor fades it ({voice.Gain:0.00})");
            DailyQuiverModal.RoyalVoice.FinishedForTest = _ => true;
            voice.Advance(0.01f);
            DailyQuiverModal.RoyalVoice.FinishedForTest = null;
            Check(voice.Clip == null && !voice.Playing && voice.IsQueuedForDeletion(),
                "royal climb: after the clip ends the player is freed");
            await WaitFrames(2);

            // SFX off: no clip plays, and no voice is made.
            UserSettings.Instance.SetSfxEnabled(false);
            heard.Clear();
            var quiet = new DailyQuiverModal();
            AddChild(quiet);
            Check(heard.Count == 0 && quiet.VoiceForTest == null, "royal climb: with SFX off opening the popup is silent");
            await ToSignal(GetTree().CreateTimer(0.4, true), SceneTreeTimer.SignalName.Timeout);
            var quietCard = quiet;
            quietCard._GuiInput(new InputEventMouseButton { Pressed = true, ButtonIndex = MouseButton.Left, Position = quiet.RoyalClimbRect().GetCenter() });
            Check(heard.Count == 0 && quiet.VoiceForTest == null, "royal climb: with SFX off tapping the label is silent");
            quiet.QueueFree();
            UserSettings.Instance.SetSfxEnabled(true);

            // Switching SFX off while a clip is playing stops it instead of leaving it running.
            var switched = new DailyQuiverModal();
            AddChild(switched);
            var switchedVoice = switched.VoiceForTest;
            switchedVoice?.SetProcess(false);
            UserSettings.Instance.SetSfxEnabled(false);
            // Switching SFX off takes effect on the next Advance, and the clip must stop there.
            switchedVoice?.Advance(0.1f);
            Check(switchedVoice?.Clip == null && switchedVoice?.Playing == false,
                "royal climb: switching SFX off mid-clip stops it");
            switched.QueueFree();
            await WaitFrames(1);
            // Resets the voice's shared static state so the next case does not carry over the last
            // clip picked.
            DailyQuiverModal.RoyalVoice.ResetForTest();

            // A missing clip is not an error: the popup still opens, plays one of the others, and a
            // tap that draws the missing clip plays the next one instead.
            var realLoader = DailyQuiverModal.RoyalVoice.Loader;
            // Only royal_climb_2 fails to load; the other clips keep using the real loader, which
            // was saved first so ResetForTest can put it back.
            DailyQuiverModal.RoyalVoice.Loader = clip => clip == "royal_climb_2" ? null : realLoader(clip);
            UserSettings.Instance.SetSfxEnabled(true);
            heard.Clear();
            var broken = new DailyQuiverModal();
            AddChild(broken);
            var brokenVoice = broken.VoiceForTest;
            brokenVoice?.SetProcess(false);
            Check(GodotObject.IsInstanceValid(broken) && brokenVoice != null
                && heard.Count == 1 && heard[0] != "royal_climb_2" && brokenVoice.Clip == heard[0],
                "royal climb: with one clip missing the popup still opens and plays another (" + string.Join(",", heard) + ")");
            // Every clip that plays is one that loads, and the two loaded clips alternate.
            for (var tapped = 0; tapped < 20 && brokenVoice != null; tapped++)
            {
                broken.PlayRoyalClimb();
                if (tapped % 2 == 0) EndRoyalClip(brokenVoice);
                else brokenVoice.Advance(0.07f);
            }
            // With one of the three clips gone, the remaining two must both turn up and alternate,
            // since no clip may follow itself.
            var loadedOnly = !heard.Contains("royal_climb_2") && heard.Contains("royal_climb_1") && heard.Contains("royal_climb_3");
            var noImmediateRepeat2 = true;
            for (var i = 1; i < heard.Count; i++) noImmediateRepeat2 &= heard[i] != heard[i - 1];
            Check(loadedOnly && noImmediateRepeat2 && heard.Count >= 19,
                $"royal climb: the missing clip never plays, the other two alternate ({heard.Count} plays)");
            broken.QueueFree();
            await WaitFrames(1);
            DailyQuiverModal.RoyalVoice.ResetForTest();

            // All clips missing: the popup opens, and taps stay silent.
            DailyQuiverModal.RoyalVoice.Loader = _ => null;
            heard.Clear();
            var allBroken = new DailyQuiverModal();
            AddChild(allBroken);
            allBroken.PlayRoyalClimb();
            Check(GodotObject.IsInstanceValid(allBroken) && heard.Count == 0 && allBroken.VoiceForTest?.Clip == null,
                "royal climb: with every clip missing the popup opens and stays silent");
            allBroken.QueueFree();
            await WaitFrames(1);
        }
        finally
        {
            DailyQuiverModal.RoyalVoice.ResetForTest();
            AudioManager.TestPlayCallback = null;
            MotionSettings.ReducedMotion = reducedBefore;
            UserSettings.Instance.SetSfxEnabled(sfxBefore);
            QuiverSeasons.SetOverrideForTest(null);
            OnlineEconomy.RpcForTest = originalRpc;
            DailyQuiverClient.ResetForTest();
        }
    }

    /// Ends the current clip on the spot: drives it past its end with the audio reported finished.
    private static void EndRoyalClip(DailyQuiverModal.RoyalVoice voice)
    {
        DailyQuiverModal.RoyalVoice.FinishedForTest = _ => true;
        voice.Advance(10f);
        DailyQuiverModal.RoyalVoice.FinishedForTest = null;
    }
    #endregion

    # region "Android back on screen"

    // The system back request is not an InputEvent, so the checks press BackNav directly.
    private async Task CheckAndroidBack()
    {
        var reduced = MotionSettings.ReducedMotion;
        MotionSettings.ReducedMotion = true;
        var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
        AddChild(home);
        // Five frames give the Home scene time to finish its ready work before the input arrives.
        for (var i = 0; i < 5; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // Escape arrives as a plain key event; only BackNav counts as the system back, so the quit
        // prompt must stay shut.
        home._UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = Key.Escape });
        Check(OpenQuitPrompt(home) is null, "android back: a keyboard Escape on Home does not open the quit prompt");

        SettingsPanel.Toggle(home, true);
        for (var i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        var panel = home.GetChildren().OfType<SettingsPanel>().Single();
        // With a sheet open, Back must close that sheet and stop there rather than also ask to
        // quit.
        BackNav.Press();
        for (var i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Check(!GodotObject.IsInstanceValid(panel) || panel.IsQueuedForDeletion(), "android back: Back closes the open top sheet first");
        Check(OpenQuitPrompt(home) is null, "android back: closing a sheet does not also ask to quit");

        BackNav.Press();
        for (var i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        var modal = home.GetChildren().OfType<ConfirmModal>().SingleOrDefault(m => !m.IsQueuedForDeletion());
        Check(modal is not null && modal.Title == "Quit arrowVON?", "android back: Back on a quiet Home asks to quit");
        // The timer ignores pause and lets the quit prompt settle before the second Back, which
        // should answer Stay.
        await ToSignal(GetTree().CreateTimer(0.4, processAlways: true), SceneTreeTimer.SignalName.Timeout);
        BackNav.Press();
        for (var i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Check(OpenQuitPrompt(home) is null && GetTree().Root.IsInsideTree(), "android back: Back again answers Stay; the app keeps running");

        home.QueueFree();
        MotionSettings.ReducedMotion = reduced;
    }
    #endregion

    # region "Animated avatars"

    /// Animated avatars share one clock: later frames show later moments of the motion, Reduced
    /// Motion draws the same still frame at any time, and emblems never animate. The checks run
    /// offline and must raise no engine errors.
    private async Task CheckAnimatedAvatars()
    {
        var settings = UserSettings.Instance;
        // The whole settings state is saved here and restored in the finally block, so the offline
        // switch and any other change do not outlast the check.
        var settingsBefore = settings.SerializeForTest();
        var reducedBefore = MotionSettings.ReducedMotion;
        var onlineBefore = settings.OnlineEnabled;
        // The catcher is added as an engine logger and counts every engine error raised while the
        // three checks below run.
        var catcher = new EngineErrorCatcher();
        // No network inside this check: it must pass offline.
        OS.AddLogger(catcher);
        try
        {
            settings.SetOnlineEnabled(false);
            MotionSettings.ReducedMotion = false;
            await CheckSharedAvatarClock();
            await CheckAvatarCallers(settings);
            await CheckLeagueAnimatedAvatars(settings);
            Check(catcher.Count == 0, $"animated avatars: no engine errors ({catcher.Count}: {catcher.First})");
        }
        finally
        {
            OS.RemoveLogger(catcher);
            MotionSettings.ReducedMotion = reducedBefore;
            settings.SetOnlineEnabled(onlineBefore);
            settings.ApplySerializedForTest(settingsBefore);
        }
    }

    private async Task CheckSharedAvatarClock()
    {
        // ONE clock for every animated avatar: two different frames show different moments of the
        // flag's wave, and two clock times draw two different frames. Reduced Motion draws the same
        // still frame no matter how far apart the two clock times were.
        var probe = new LeagueDrawProbe { Size = new Vector2(200, 200) };
        AddChild(probe);
        var tile = new Rect2(10, 10, 96, 96);
        var seen = -1.0;
        var flagsBefore = FlagAvatarArt.FlagsDrawn;
        probe.Body = ci =>
        {
            AvatarArt.DrawLive(ci, UkFlagId, tile, 1f);
            seen = AvatarArt.LastFlagTime;
        };
        probe.QueueRedraw(); await WaitFrames(2);
        var first = seen;
        // DrawLive must use the shared clock; a gap of up to 2 s is allowed because the draw runs
        // a frame or two after the clock is read.
        Check(probe.Ran && FlagAvatarArt.FlagsDrawn > flagsBefore && Math.Abs(first - AvatarFrames.Clock) < 2.0,
            $"animated avatars: DrawLive draws a flag at the shared clock (drawn at {first:0.000}, clock {AvatarFrames.Clock:0.000})");
        // After 0.25 s the next draw must be at least 0.2 s later, which allows for frame timing.
        await WaitSeconds(0.25);
        probe.QueueRedraw(); await WaitFrames(2);
        Check(seen >= first + 0.2, $"animated avatars: a later frame is a later moment of the flag's motion ({first:0.000} -> {seen:0.000})");
        probe.Body = ci =>
        {
            // DrawAt takes an explicit time: 0.4 and 1.3 should show moments 0.9 apart.
            AvatarArt.DrawAt(ci, UkFlagId, tile, 0.4, 1f);
            var a = AvatarArt.LastFlagTime;
            AvatarArt.DrawAt(ci, UkFlagId, tile, 1.3, 1f);
            seen = AvatarArt.LastFlagTime - a;
        };
        probe.QueueRedraw(); await WaitFrames(2);
        Check(Mathf.IsEqualApprox((float)seen, 0.9f), "animated avatars: two clock times draw two different frames");
        // Under Reduced Motion the same two DrawAt calls must report equal flag times, so the gap
        // between them falls to zero.
        MotionSettings.ReducedMotion = true;
        probe.QueueRedraw(); await WaitFrames(2);
        Check(seen == 0 && !AvatarArt.Animates(UkFlagId), "animated avatars: Reduced Motion draws the same still frame at any time");
        MotionSettings.ReducedMotion = false;
        // Not a flag id: an emblem (or the default) stays still, drawn through DrawLive, and is
        // never reported as animating.
        var flags = FlagAvatarArt.FlagsDrawn;
        var emblems = AvatarArt.EmblemsDrawn;
        // Id 3 is not a flag, so the flag counter must stay where it was while the emblem counter
        // goes up.
        probe.Body = ci => AvatarArt.DrawLive(ci, 3, tile, 1f);
        probe.QueueRedraw(); await WaitFrames(2);
        Check(FlagAvatarArt.FlagsDrawn == flags && AvatarArt.EmblemsDrawn > emblems && !AvatarArt.Animates(3) && !AvatarArt.Animates(0),
            "animated avatars: an emblem or the default takes the still path, and never animates");
        probe.QueueFree();
        await WaitFrames(1);
    }
    #endregion

    /// <summary>The quit prompt open on Home, or null when none is showing.</summary>
    private static ConfirmModal OpenQuitPrompt(HomeScreen home) =>
        home.GetChildren().OfType<ConfirmModal>().SingleOrDefault(m => !m.IsQueuedForDeletion() && m.Title == "Quit arrowVON?");
}
