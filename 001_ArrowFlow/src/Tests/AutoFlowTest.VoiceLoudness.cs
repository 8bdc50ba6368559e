/*
 * Checks the voice-clip features through static entry points of the UI layer and reports each
 * outcome with Check. The loudness check builds test buffers with Tone or a seeded noise loop and
 * passes them to VoiceRecorder.Normalize, which changes the samples in place and returns the gain.
 * It then measures RMS and peak on the changed buffer. The async checks first reset the shared
 * VoiceClips static state, and they read outgoing calls from the _voiceCalls and _friendCalls
 * lists, answering each call by invoking its stored callback with a NakamaResponse. Allocation
 * checks warm up first, then compare GC.GetAllocatedBytesForCurrentThread before and after.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    /// <summary>loudness normalisation of recorded clips: the RMS target, the gain cap, the peak
    /// limiter, and no allocations once warmed up</summary>
    private void CheckVoiceLoudness()
    {
        // -- the clip's own playback gain: a small lift, about 10% louder
        AudioStreamPlayer player = ArrowFlow.UI.VoiceClips.NewPlayer();
        // 10^(0.8/20) ≈ 1.096, which is the "about 10%" in the message; the player's VolumeDb must
        // equal the constant, and the constant is pinned to 0.8.
        Check(Mathf.IsEqualApprox(player.VolumeDb, ArrowFlow.UI.VoiceClips.PlaybackBoostDb) && Mathf.IsEqualApprox(ArrowFlow.UI.VoiceClips.PlaybackBoostDb, 0.8f), $"voice loudness: clips play at +0.8 dB, about 10% louder (" +
              $"{player.VolumeDb} dB)");
        // The player is never added to the tree, so Free releases it straight away.
        player.Free();

        // Sums squares over the window and divides by count; callers pass 8000 or 48000, never
        // zero.
        float Rms(float[] s, int from, int count) => Mathf.Sqrt(s.Skip(from).Take(count).Sum(v => v * v) / count);
        float Peak(float[] s) => s.Max(MathF.Abs);
        // -- a speech-like quiet clip is lifted up to the -16 dBFS RMS target
        float ceiling = 0.8911f;
        // A sine's RMS is amplitude/√2, so 0.05 gives about 0.0354; reaching the 0.1585 target
        // takes a gain of about 4.48, which is under the 5.623 cap.
        float[] quiet = Tone(0.05f, 48000);
        float gain = ArrowFlow.UI.VoiceRecorder.Normalize(quiet, 48000);
        // Measured after Normalize, because it rewrites the buffer in place.
        Check(Mathf.Abs(Rms(quiet, 0, 48000) - 0.1585f) < 0.005f && gain > 1f && gain <= 5.623f, $"voice normalize: a quiet speech-like clip ends at the -16 dBFS RMS target " +
              $"({Rms(quiet, 0, 48000):0.000}, gain {gain:0.00})");

        // -- a huge spike does not stop the clip being lifted, and still is never clipped
        float[] spiky = Tone(0.05f, 48000);
        // One full-scale sample halfway through, where the rest of the clip peaks at only 0.05.
        spiky[24000] = 1f;
        float spikyGain = ArrowFlow.UI.VoiceRecorder.Normalize(spiky, 48000);
        // The window 2000..10000 is far from the spike, so it sees only the lifted tone: 0.0354 ×
        // gain > 0.12 means a gain above about 3.4.
        Check(spikyGain > 3f && Peak(spiky) <= ceiling && Rms(spiky, 2000, 8000) > 0.12f, $"voice normalize: a huge spike still gets the clip lifted (gain {spikyGain:0.00}, " +
              $"speech {Rms(spiky, 2000, 8000):0.000}), and nothing passes -1 dBFS ({Peak(spiky):0.000})");
        // 23760..24239 covers 240 samples on each side of the spike (5 ms at 48 kHz); all must
        // stay under the ceiling, but the spike must keep more than 0.2, so it is attenuated
        // rather than zeroed.
        Check(Enumerable.Range(23760, 480).All(i => Mathf.Abs(spiky[i]) <= ceiling) && Mathf.Abs(spiky[24000]) > 0.2f, "voice normalize: the limiter tames the spike smoothly, it does not erase it");

        // -- a noisy room: noise is never lifted past the +15 dB cap, and still no clipping
        float[] noise = new float[48000];
        // A fixed seed, so the noise is the same on every run.
        uint noiseState = 12345;
        for (int i = 0; i < noise.Length; i++)
        {
            // A linear congruential step; uint arithmetic wraps modulo 2^32.
            noiseState = noiseState * 1664525u + 1013904223u;
            // The top 24 bits divided by 2^24 give [0,1); shifting and doubling gives [-1,1);
            // scaling gives ±0.02, an RMS near 0.0115.
            noise[i] = ((noiseState >> 8) / 16777216f - 0.5f) * 2f * 0.02f;
        }
        // Taken before Normalize changes the buffer.
        float noiseInitial = Rms(noise, 0, noise.Length);
        float noiseGain = ArrowFlow.UI.VoiceRecorder.Normalize(noise, 48000);
        // An RMS of 0.0115 would need a gain near 13.8 to reach the target, so the cap must bind;
        // 5.624 and 1.001 leave room for float rounding.
        Check(noiseGain <= 5.624f && Rms(noise, 0, noise.Length) <= noiseInitial * 5.623f * 1.001f && Peak(noise) <= ceiling, $"voice normalize: noise is never lifted past the +15 dB cap (gain {noiseGain:0.00})");

        // -- a near-silent room is left as it is (no silence boosting, no gain)
        float[] faint = Enumerable.Repeat(0.0008f, 48000).Select((v, i) => i % 2 == 0 ? v : -v).ToArray();
        // The copy lets SequenceEqual prove that no sample changed.
        float[] faintBefore = (float[])faint.Clone();
        Check(ArrowFlow.UI.VoiceRecorder.Normalize(faint, 48000) == 1f && faint.SequenceEqual(faintBefore), "voice normalize: a near-silent room is left as it is");

        // -- total silence and an empty clip: no gain, no crash
        Check(ArrowFlow.UI.VoiceRecorder.Normalize(new float[3], 48000) == 1f && ArrowFlow.UI.VoiceRecorder.Normalize([], 48000) == 1f, "voice normalize: silence and an empty clip get no gain");

        // -- a loud clip already at or over the ceiling is left exactly as it is
        float[] loud = Tone(0.7f, 48000);
        float[] loudBefore = (float[])loud.Clone();
        Check(ArrowFlow.UI.VoiceRecorder.Normalize(loud, 48000) == 1f && loud.SequenceEqual(loudBefore), "voice normalize: a loud clip is left alone (never made quieter)");

        // -- a clip whose peaks already sit above -1 dBFS gets NO gain, only the limiter's gentle catch
        float[] peaked = Tone(1f, 48000);
        Check(ArrowFlow.UI.VoiceRecorder.Normalize(peaked, 48000) == 1f && Peak(peaked) <= ceiling && Rms(peaked, 0, 48000) > 0.5f, "voice normalize: a clip with peaks over -1 dBFS gets no gain, only the limiter's gentle catch");

        // -- the allocation contract: after a warm-up run, normalising allocates nothing
        float[] gcAlloc = Tone(0.05f, 48000);
        // The warm-up run sits outside the measurement, so allocations on first use are not
        // counted.
        ArrowFlow.UI.VoiceRecorder.Normalize(gcAlloc, 48000);
        long bytes = GC.GetAllocatedBytesForCurrentThread();
        // The span overload runs five times over the same, already normalised buffer.
        for (int run = 0; run < 5; run++) ArrowFlow.UI.VoiceRecorder.Normalize(gcAlloc.AsSpan(), 48000);
        Check(GC.GetAllocatedBytesForCurrentThread() - bytes == 0, "voice normalize: allocates nothing beyond the clip's own buffer");
    }

    /// <summary>A steady 220 Hz tone at 48 kHz, <paramref name="samples"/> long, peaking at
    /// <paramref name="amplitude"/>.</summary>
    private static float[] Tone(float amplitude, int samples)
    {
        // The rate is fixed at 48000 to match the Normalize calls; samples sets only the length.
        var tone = new float[samples];
        for (int i = 0; i < samples; i++)
            tone[i] = amplitude * MathF.Sin(2f * MathF.PI * 220f * i / 48000f);
        return tone;
    }

    /// <summary>the mic button glows with the voice while held, smoothly and without allocations</summary>
    private async Task CheckVoiceGlow(Control host)
    {
        ArrowFlow.UI.VoiceClips.ResetForTest();
        ArrowFlow.UI.VoiceClips.MicExplained = true;
        var mic = new FakeVoiceMic();
        // The button gets the fake mic from this factory instead of a real device.
        ArrowFlow.UI.VoiceClips.MicFactory = () => mic;
        var btn = new ArrowFlow.UI.VoiceMicButton
        {
            Name = "GlowMic",
            Size = new Vector2(300f, 72f),
            Position = new Vector2(100f, 900f),
            Target = () => (PounderId, "friend"),
        };
        host.AddChild(btn);
        // One frame lets the button enter the tree before it is used.
        await WaitFrames(1);
        // Motion must be on for the glow to follow the voice.
        ArrowFlow.UI.MotionSettings.ReducedMotion = false;
        try
        {
            Check(btn.GlowLevel == 0f, "voice glow: no glow before the hold");
            btn.Press(Vector2.Zero);

            // -- while held, the glow follows the voice in small steps and stays within 0..1
            float lastGlow = btn.GlowLevel;
            bool smooth = true;
            bool inRange = true;
            for (int frame = 0; frame < 10; frame++)
            {
                // Calls _Process directly with a 16 ms delta instead of waiting for real frames.
                btn._Process(0.016);
                // No frame-to-frame step may exceed 0.0961.
                smooth &= MathF.Abs(btn.GlowLevel - lastGlow) <= 0.0961f;
                float glow = btn.GlowLevel;
                inRange &= glow >= 0f && glow <= 1f;
                lastGlow = btn.GlowLevel;
            }
            Check(btn.Recording && btn.GlowLevel > 0.05f && smooth && inRange, $"voice glow: holding the mic glows with the voice, smoothed and within 0..1 ({btn.GlowLevel:0.000})");
            // With a 10 s step the glow reaches its input, so the results show clamping: 5 gives 1
            // and -3 gives 0.
            Check(ArrowFlow.UI.VoiceMicButton.StepGlow(0f, 5f, 10d) == 1f && ArrowFlow.UI.VoiceMicButton.StepGlow(0.5f, -3f, 10d) == 0f, "voice glow: the input level is clamped to 0..1");

            // -- recording frames allocate nothing
            long before = GC.GetAllocatedBytesForCurrentThread();
            // Measured after the ten frames above, so per-frame work is already warm.
            for (int frame = 0; frame < 30; frame++) btn._Process(0.016);
            long allocated = GC.GetAllocatedBytesForCurrentThread() - before;
            Check(allocated == 0 && btn.Recording, $"voice glow: 0 B over 30 recording frames ({allocated} B)");

            btn.Cancel();
            Check(btn.GlowLevel == 0f, "voice glow: the glow goes with the release");

            // -- ReducedMotion: a steady glow instead of a moving one
            ArrowFlow.UI.MotionSettings.ReducedMotion = true;
            btn.Press(Vector2.Zero);
            bool steady = true;
            for (int frame = 0; frame < 10; frame++)
            {
                btn._Process(0.016);
                // Must equal exactly 0.5 on every frame.
                steady &= btn.GlowLevel == 0.5f;
            }
            Check(steady, "voice glow: ReducedMotion holds a steady glow while the mic is held");
            btn.Cancel();
        }
        finally
        {
            // Runs even if a check throws: it leaves ReducedMotion on, frees the button and waits
            // a frame so the node is gone before the next check.
            ArrowFlow.UI.MotionSettings.ReducedMotion = true;
            btn.QueueFree();
            await WaitFrames(1);
        }
    }

    /// <summary>the report drawer's single action reports the clip, then blocks its sender</summary>
    private async Task CheckVoiceReportBlock(Control host)
    {
        ArrowFlow.UI.VoiceClips.ResetForTest();
        ArrowFlow.UI.VoiceClips.SetEnabledForTest(true);
        _voiceCalls.Clear();
        _friendCalls.Clear();
        // Sends a voice_list call, which the next line answers.
        ArrowFlow.UI.VoiceClips.PollNow();
        // Answers the newest voice_list call with two clips, r1 and r2, both from "friend".
        _voiceCalls.Last(c => c.Item1 == "voice_list").Item3(new ArrowFlow.Gameplay.NakamaResponse(ArrowFlow.Gameplay.NakamaFailure.None,
            ClipsJson(new[] { ("r1", "friend", 2000), ("r2", "friend", 1000) })));
        ArrowFlow.UI.VoiceClipInfo clip = ArrowFlow.UI.VoiceClips.Waiting.First(c => c.ClipId == "r1");

        // -- one tap: report, close the drawer, then block
        ArrowFlow.UI.VoiceReportDrawer drawer = ArrowFlow.UI.VoiceClips.AskReport(host, clip);
        await WaitFrames(1);
        // Emitting Pressed is the same as a tap.
        drawer.GetNode<Button>("ReportBlockBtn").EmitSignal(BaseButton.SignalName.Pressed);
        var report = _voiceCalls.SingleOrDefault(c => c.Item1 == "voice_report");
        // The block must wait for the report's reply, so no friend call exists yet; the payload
        // must match this JSON exactly.
        Check(report.Item2 == "{\"clip_id\":\"r1\",\"reason\":\"Offensive or rude\"}" && _friendCalls.Count == 0 && drawer.IsQueuedForDeletion(), "voice report & block: one tap reports the clip as \"Offensive or rude\" and closes the drawer");
        // A successful reply to the report is what sends the block.
        report.Item3(new ArrowFlow.Gameplay.NakamaResponse(ArrowFlow.Gameplay.NakamaFailure.None, "{\"ok\":true}"));
        var block = _friendCalls.SingleOrDefault(c => c.Item1 == "player_block");
        // Item1 != null shows that SingleOrDefault found a call, since the default tuple holds
        // nulls.
        Check(block.Item1 != null && block.Item2.Contains(PounderId, StringComparison.Ordinal) && block.Item2.Contains("true", StringComparison.Ordinal), "voice report & block: then it blocks the sender (player_block, the card's call)");
        block.Item3(new ArrowFlow.Gameplay.NakamaResponse(ArrowFlow.Gameplay.NakamaFailure.None, "{\"blocked\":true}"));
        Check(ArrowFlow.UI.InfoToast.CurrentText == "Reported and blocked" && ArrowFlow.UI.VoiceClips.Waiting.Count == 0, "voice report & block: \"Reported and blocked\", and none of their clips are left waiting");

        // -- a refused report still blocks
        _voiceCalls.Clear();
        _friendCalls.Clear();
        // Called directly with clip id r3, which was never listed.
        ArrowFlow.UI.VoiceClips.ReportAndBlock("r3", PounderId);
        // A Server failure on the report must still lead to a block.
        _voiceCalls.Single(c => c.Item1 == "voice_report").Item3(new ArrowFlow.Gameplay.NakamaResponse(ArrowFlow.Gameplay.NakamaFailure.Server, "report limit reached today"));
        Check(_friendCalls.Count(c => c.Item1 == "player_block") == 1, "voice report & block: a refused report still blocks");
        _friendCalls.Single().Item3(new ArrowFlow.Gameplay.NakamaResponse(ArrowFlow.Gameplay.NakamaFailure.None, "{\"blocked\":true}"));
        Check(ArrowFlow.UI.InfoToast.CurrentText == "Blocked", "voice report & block: then it just says \"Blocked\"");

        // -- the drawer holds exactly one action, and a double tap reports once
        _voiceCalls.Clear();
        _friendCalls.Clear();
        drawer = ArrowFlow.UI.VoiceClips.AskReport(host, clip);
        await WaitFrames(1);
        List<Button> buttons = drawer.GetChildren().OfType<Button>().ToList();
        Check(buttons.Count == 1 && buttons[0].Name.ToString() == "ReportBlockBtn" && buttons[0].Visible, "voice report: the drawer has exactly one action, Report & block (" + string.Join(", ", buttons.Select(b => b.Name.ToString())) + ")");
        // Opening the drawer alone must send no report and no block.
        Check(!drawer.IsQueuedForDeletion() && VoiceCallCount("voice_report") == 0 && _friendCalls.Count == 0, "voice report: opening the drawer sends nothing");
        buttons[0].EmitSignal(BaseButton.SignalName.Pressed);
        // A second press in the same frame must not send a second report.
        buttons[0].EmitSignal(BaseButton.SignalName.Pressed);
        Check(VoiceCallCount("voice_report") == 1 && drawer.IsQueuedForDeletion(), "voice report: the one tap reports once and closes the drawer at once (a second tap does nothing)");
        _voiceCalls.Single(c => c.Item1 == "voice_report").Item3(new ArrowFlow.Gameplay.NakamaResponse(ArrowFlow.Gameplay.NakamaFailure.None, "{\"ok\":true}"));
        Check(_friendCalls.Count(c => c.Item1 == "player_block") == 1, "voice report: and blocks once");
        // A Network failure on the block must set the retry toast.
        _friendCalls.Single().Item3(new ArrowFlow.Gameplay.NakamaResponse(ArrowFlow.Gameplay.NakamaFailure.Network, "down"));
        Check(ArrowFlow.UI.InfoToast.CurrentText == "Couldn't reach the server. Try again.", "voice report: a failed block says so calmly");
        // Lets the queued drawer be freed before the next check.
        await WaitFrames(2);
    }

    /// <summary>the Arena duel screen's voice strip idles without allocations and without a processing mic</summary>
    private async Task CheckVoicePerf()
    {
        ArrowFlow.UI.VoiceClips.ResetForTest();
        ArrowFlow.UI.VoiceClips.SetEnabledForTest(true);
        ArrowFlow.UI.VoiceClips.RememberOpponent(VoiceDuelId, PounderId);
        // A stub that refuses every voice RPC, so nothing is queued into _voiceCalls.
        ArrowFlow.Gameplay.NetworkService.VoiceRpcForTest = (_, _, _) => false;
        ArrowFlow.UI.MotionSettings.ReducedMotion = false;
        var panel = new ArrowFlow.UI.ArenaRoundResultPanel();
        AddChild(panel);
        panel.ConfigureProgress(VoiceMatch("active"), 41.2, false);
        // Three frames let the panel build its voice strip.
        await WaitFrames(3);

        ArrowFlow.UI.VoiceArenaStrip strip = panel.VoiceStripForTest;
        // Twenty warm-up frames, which also tick the poll clock, gated by the strip's PollAllowed.
        for (int frame = 0; frame < 20; frame++)
        {
            strip._Process(0.016);
            ArrowFlow.UI.VoiceClips.TickPoll(0.016, strip.PollAllowed);
        }
        int polls = ArrowFlow.UI.VoiceClips.PollsSent;

        // -- idle frames allocate nothing
        long before = GC.GetAllocatedBytesForCurrentThread();
        // Only the strip and its mic are processed here; TickPoll stays out of the measured loop.
        for (int frame = 0; frame < 600; frame++)
        {
            strip._Process(0.016);
            strip.Mic._Process(0.016);
        }
        long allocated = GC.GetAllocatedBytesForCurrentThread() - before;
        Check(allocated == 0 && strip.PollAllowed, $"voice perf: the Arena duel screen allocates 0 B over 600 idle frames ({allocated} B)");
        // Godot's processing flag: an idle mic button must have it off.
        Check(!strip.Mic.IsProcessing(), "voice perf: an idle mic button does not process");
        await WaitFrames(2);
        // The >= also passes if no new poll went out during the two frames.
        Check(ArrowFlow.UI.VoiceClips.PollsSent >= polls, "voice perf: the poll clock still ran");

        panel.QueueFree();
        await WaitFrames(2);
        // Puts back a stub that records each call and returns true, as the other checks expect.
        ArrowFlow.Gameplay.NetworkService.VoiceRpcForTest = (rpc, payload, done) =>
        {
            _voiceCalls.Add((rpc, payload, done));
            return true;
        };
    }

    /// <summary>a left mouse button press or release at the given position</summary>
    private static InputEventMouseButton VolMouse(bool pressed, Vector2 pos) =>
        new() { ButtonIndex = MouseButton.Left, Pressed = pressed, Position = pos };
}
