/*
 * Exercises the voice clip feature through scripted sequences that run against the static
 * VoiceClips state. The sound and replay check builds real result panels and swaps VoiceClips'
 * playback, clock and mic for test hooks. It then plays, replays, expires, reports, hides and
 * frees clips, checking after each step that the Game bus is muted only while a clip or recording
 * is live. The toast check feeds clip lists and reads the toast text, then drives the ambient and
 * fast poll clocks. Server calls are captured in _voiceCalls and answered by invoking the callback
 * in the third item of the last matching entry, so each answer must follow the call that records
 * it.
 */
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    // --- Voice bus ducking: "Game" sends to Master and is muted exactly while
    // a clip plays. ---
    private async Task CheckVoiceSoundAndReplay()
    {
        // Resetting first keeps memory copies, focus and poll state from earlier checks out of
        // this sequence.
        VoiceClips.ResetForTest();
        VoiceClips.SetEnabledForTest(true);
        VoiceClips.MicExplained = true;
        VoiceClips.RememberOpponent(VoiceDuelId, PounderId);
        _voiceCalls.Clear();
        var played = new System.Collections.Generic.List<AudioStreamWav>();
        // Each clip that would play is appended here instead. played.Count counts plays, and
        // played[1] == played[0] below compares stream objects by reference.
        VoiceClips.PlayForTest = played.Add;
        long now = 1790000000000L;
        // The lambda reads the captured local at call time, so each later "now +=" moves
        // VoiceClips' clock in milliseconds.
        VoiceClips.NowForTest = () => now;
        var panel = new ArenaRoundResultPanel();
        AddChild(panel);
        panel.ConfigureProgress(VoiceMatch("active"), 41.2, false);
        // The panel needs a few frames in the tree before its voice strip is ready to read.
        await WaitFrames(3);
        var strip = panel.VoiceStripForTest;
        // GetBusIndex gives -1 for a missing bus, and Master sits at index 0, so "> 0" requires a
        // separate Game bus.
        Check(AudioServer.GetBusIndex("Game") > 0 && AudioServer.GetBusSend(AudioServer.GetBusIndex("Game")) == (StringName)"Master" && !GameQuiet,
            "voice sound: a \"Game\" bus sends to Master and is not muted at rest");

        // One play mutes the game.
        PlayArenaClip(strip, "a1");
        Check(played.Count == 1 && GameQuiet, "voice sound: a clip playing mutes the Game bus, Master stays unmuted");
        VoiceClips.EndClipFocus();
        Check(!AudioManager.GameMutedForTest, "voice sound: when the clip finishes the Game bus is back");

        // --- Replay one memory copy. Right after the chip was first pressed:
        // it reads "Play again", the second press plays the memory copy (no
        // server call, game quiet again, clip dropped as it starts), and the
        // third does nothing. Then the dots read "Played ···" and the chip goes.
        Check(VoiceClips.ReplayCount == 1 && strip.ChipButton.Visible && strip.DotsButton.Visible && strip.LastPlayed != null && VoiceClips.CanReplay(strip.LastPlayed),
            "voice replay: after the first play the chip reads \"Play again\" (1 left) and the ··· stays");
        // The fetch count is taken now so the replay can be shown to add no voice_fetch call.
        int fetchesBefore = VoiceCallCount("voice_fetch");
        strip.ChipButton.EmitSignal(BaseButton.SignalName.Pressed);
        Check(played.Count == 2 && played[1] == played[0] && VoiceCallCount("voice_fetch") == fetchesBefore
            && VoiceClips.ReplayCount == 0 && GameQuiet,
            "voice replay: the second play is the memory copy (no server call), it is dropped as it starts, and the Game bus is quiet again");
        // PlayForTest only records the stream, so the clip's focus is ended by hand to lift the
        // mute.
        VoiceClips.EndClipFocus();
        Check(!strip.ChipButton.Visible && strip.DotsButton.Visible && !AudioManager.GameMutedForTest,
            "voice replay: then the ▶ is gone, the clip reads \"Played ···\"");
        strip.ChipButton.EmitSignal(BaseButton.SignalName.Pressed);
        Check(played.Count == 2, "voice replay: a third play does not happen");

        // --- every way the memory copy can go ---
        PlayArenaClip(strip, "a2");
        Check(GameQuiet, "voice sound: the next clip mutes it again");
        // Hiding is handled over the following frames, hence the wait before checking.
        panel.Visible = false;        // the card closes -> the ducking goes
        await WaitFrames(2);
        Check(!AudioManager.GameMutedForTest, "voice sound: the screen hiding brings the game sound back");
        panel.Visible = true;         // the card is back with the same memory copy
        await WaitFrames(2);
        Check(VoiceClips.ReplayCount == 1, "voice replay: a2 played once keeps its one memory copy");
        VoiceClips.SetEnabledForTest(false);
        Check(VoiceClips.ReplayCount == 0, "voice replay: turning Voice clips off drops the memory copy");
        VoiceClips.SetEnabledForTest(true);
        PlayArenaClip(strip, "a3");
        // 600000 ms is 10 minutes, so +600001 lands 1 ms past the window. CanReplay turns false at
        // once, but ReplayCount stays 1 until a list arrives.
        now += 600001;                // 10 minutes on -> free
        // The empty PlayedVoiceClip is only a fallback so CanReplay gets a non-null argument if
        // LastPlayed is null.
        Check(VoiceClips.ReplayCount == 1 && !VoiceClips.CanReplay(strip.LastPlayed ?? new PlayedVoiceClip(new VoiceClipInfo("", "", "", "", 0, 0), 0)),
            "voice replay: 10 minutes on, the second play is no longer offered");
        VoiceClips.PollNow();
        // Answering the pending voice_list with an empty list is the step that frees the expired
        // copy.
        _voiceCalls.Last(c => c.Item1 == "voice_list").Item3(new NakamaResponse(NakamaFailure.None, "{\"clips\":[]}"));
        Check(VoiceClips.ReplayCount == 0, "voice replay: the next list frees the expired memory copy");
        now += 1000;
        PlayArenaClip(strip, "a4");
        Check(VoiceClips.ReplayCount == 1, "voice replay: a4 played once");
        // A "complete" match status ends the duel. Re-configuring as "active" afterwards lets a5
        // play on the same strip.
        panel.ConfigureProgress(VoiceMatch("complete"), 41.2, false);
        Check(VoiceClips.ReplayCount == 0, "voice replay: the duel ending drops the memory copy");
        panel.ConfigureProgress(VoiceMatch("active"), 41.2, false);
        PlayArenaClip(strip, "a5");
        VoiceClips.Report("a5", "", null, false);
        // The memory copy is dropped only once the report's callback receives an ok answer.
        _voiceCalls.Last(c => c.Item1 == "voice_report").Item3(new NakamaResponse(NakamaFailure.None, "{\"ok\":true}"));
        Check(VoiceClips.ReplayCount == 0, "voice replay: reporting the sender drops the memory copy");
        now += 1000;
        PlayArenaClip(strip, "a6");
        Check(GameQuiet, "voice sound: a6 mutes the game");
        // QueueFree deletes at the end of the frame, so frames must pass before the mute is
        // checked.
        panel.QueueFree();            // the program closes the card
        await WaitFrames(3);
        Check(!AudioManager.GameMutedForTest && !VoiceClips.FocusMuted, "voice sound: the card closing brings the game sound back");

        // Recording mutes the Game bus too; release, cancel and the screen
        // hiding each bring it back.
        VoiceClips.NowForTest = null;
        var mic = new FakeVoiceMic();
        // Each mic the strip asks for is this fake, so Press, Drag and Release can be driven
        // directly.
        VoiceClips.MicFactory = () => mic;
        var panel2 = new ArenaRoundResultPanel();
        AddChild(panel2);
        panel2.ConfigureProgress(VoiceMatch("active"), 41.2, false);
        await WaitFrames(3);
        var strip2 = panel2.VoiceStripForTest;
        strip2.Mic.Press(Vector2.Zero);
        Check(strip2.Mic.Recording && GameQuiet, "voice sound: holding the mic mutes the Game bus, Master stays unmuted");
        // Six 0.1 s process ticks give the recording 0.6 s of length before release.
        for (int i = 0; i < 6; i++)
            ((Node)strip2.Mic)._Process(0.1);
        strip2.Mic.Release();
        Check(!strip2.Mic.Recording && !AudioManager.GameMutedForTest, "voice sound: release brings it back");
        // Last throws if release sent no voice_send, so this line also proves the recording was
        // sent.
        _voiceCalls.Last(c => c.Item1 == "voice_send").Item3(new NakamaResponse(NakamaFailure.None, "{\"ok\":true,\"clip_id\":\"x\"}"));
        strip2.Mic.Press(Vector2.Zero);
        Check(strip2.Mic.Recording && GameQuiet, "voice sound: a second hold mutes again");
        // A 300 px drag to the left is the slide-to-cancel gesture. Release then cancels instead
        // of sending.
        strip2.Mic.Drag(new Vector2(-300, 0));
        strip2.Mic.Release();
        Check(!strip2.Mic.Recording && !AudioManager.GameMutedForTest, "voice sound: sliding to cancel brings it back");
        strip2.Mic.Press(Vector2.Zero);
        Check(GameQuiet, "voice sound: held again, quiet");
        panel2.Visible = false;
        await WaitFrames(2);
        Check(!strip2.Mic.Recording && !AudioManager.GameMutedForTest, "voice sound: the mic's screen hiding brings it back");
        panel2.QueueFree();
        await WaitFrames(2);
        // Index 0 is Master, so this checks that neither bus is left muted.
        Check(!AudioManager.GameMutedForTest && !AudioServer.IsBusMute(0), "voice sound: nothing is left muted");
    }

    // --- New voice clips: one toast per poll, never announced twice. ---
    private async Task CheckVoiceToast()
    {
        VoiceClips.ResetForTest();
        VoiceClips.SetEnabledForTest(true);
        InfoToast.ResetForTest();
        _voiceCalls.Clear();
        ToastRule.ResetForTest();
        // An empty first list sets the baseline, so clips in later lists count as newly arrived.
        AnswerClipList("{\"clips\":[]}");
        Check(InfoToast.CurrentText == "", "voice toast: an empty first list says nothing");
        AnswerClipList(ClipsJson(("c1", "friend", 3000)));
        Check(InfoToast.CurrentText == "Pounder sent you a voice clip", $"voice toast: a new clip is one toast \"{InfoToast.CurrentText}\"");
        InfoToast.ResetForTest();
        AnswerClipList(ClipsJson(("c1", "friend", 3000)));
        Check(InfoToast.CurrentText == "", "voice toast: the same clip on the next poll makes no toast");
        // c1 was already announced, so only c2 and c3 are new, giving "2 voice clips".
        AnswerClipList(ClipsJson(("c1", "friend", 3000), ("c2", "friend", 2000), ("c3", "arena:x", 2000)));
        Check(InfoToast.CurrentText == "Pounder sent you 2 voice clips", $"voice toast: several at once are one toast \"{InfoToast.CurrentText}\"");
        InfoToast.ResetForTest();
        // c1 is missing here and returns in the next list. It must still not be announced again.
        AnswerClipList(ClipsJson(("c2", "friend", 2000)));
        AnswerClipList(ClipsJson(("c1", "friend", 3000), ("c2", "friend", 2000)));
        Check(InfoToast.CurrentText == "", "voice toast: a clip that came and went is never announced twice");

        // The clips already waiting when the app opens: one summary toast, once.
        VoiceClips.ResetForTest();
        VoiceClips.SetEnabledForTest(true);
        InfoToast.ResetForTest();
        // With no earlier list after the reset, clips in the first list are treated as already
        // waiting at launch.
        AnswerClipList(ClipsJson(("d1", "friend", 3000), ("d2", "friend", 2000)));
        Check(InfoToast.CurrentText == "2 voice clips waiting", $"voice toast: clips already waiting at launch are one summary \"{InfoToast.CurrentText}\"");
        InfoToast.ResetForTest();
        AnswerClipList(ClipsJson(("d1", "friend", 3000), ("d2", "friend", 2000)));
        // An empty ToastRule.Reported means no toast line broke the 6-word rule.
        Check(InfoToast.CurrentText == "" && ToastRule.Reported.Count == 0, "voice toast: the summary is not repeated, and every line is within 6 words");

        // --- Polling: switch off, nothing is polled; switch on, every 15 s on any
        // screen, and a clip screen polling fast keeps the slow clock quiet. ---
        VoiceClips.ResetForTest();
        _voiceCalls.Clear();
        // 16 s passes the 15 s interval. With the switch still unknown, the slow clock asks
        // voice_pref, not voice_list.
        VoiceClips.TickAmbient(16, true);
        Check(VoiceCallCount("voice_pref") == 1 && VoiceCallCount("voice_list") == 0,
            "voice poll: the switch not known yet, the slow clock asks for it (never for clips)");
        _voiceCalls.Last(c => c.Item1 == "voice_pref").Item3(
            new NakamaResponse(NakamaFailure.None, "{\"enabled\":false}"));
        VoiceClips.TickAmbient(1000, true);
        Check(VoiceCallCount("voice_list") == 0 && VoiceClips.PollsSent == 0, "voice poll: switch off, nothing is polled on any screen");
        VoiceClips.SetEnabledForTest(true);
        // 14 s is under the 15 s interval. The 2 s in the background do not poll, and the next 2 s
        // in the foreground do.
        VoiceClips.TickAmbient(14, true);
        Check(VoiceClips.PollsSent == 0, "voice poll: on, the slow clock waits its 15 s");
        VoiceClips.TickAmbient(2, false);
        Check(VoiceClips.PollsSent == 0, "voice poll: the app in the background does not poll");
        VoiceClips.TickAmbient(2, true);
        Check(VoiceClips.PollsSent == 1 && VoiceCallCount("voice_list") == 1,
            "voice poll: every 15 s on any screen while the switch is on");
        _voiceCalls.Last(c => c.Item1 == "voice_list").Item3(new NakamaResponse(NakamaFailure.None, "{\"clips\":[]}"));
        // The fast clip-screen clock polls on its own. After its list is answered, 1000 s on the
        // slow clock send nothing more.
        VoiceClips.TickPollForTest(0.1, true);
        _voiceCalls.Last(c => c.Item1 == "voice_list").Item3(new NakamaResponse(NakamaFailure.None, "{\"clips\":[]}"));
        int before = VoiceClips.PollsSent;
        VoiceClips.TickAmbient(1000, true);
        Check(VoiceClips.PollsSent == before, "voice poll: a clip screen polling fast keeps the slow clock quiet");
        await WaitFrames(1);
    }
}
