/*
 * Tests the voice clip feature end to end without a server. The voice and friend RPC hooks record
 * each call with its payload and callback, and a check answers by invoking that callback with a
 * NakamaResponse it builds itself. CheckVoiceClips saves the shared settings, swaps in the hooks
 * and a 720x1280 host control, then runs the sub-checks in a fixed order. Its finally block
 * restores everything. The synchronous checks cover the mu-law codec and JSON parsing. The async
 * ones open player cards and drive the mic button with fake mics, stepping _Process by hand to
 * simulate time.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.UI;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest : Node
    {
        // The voice rpcs are recorded here, so the test can answer them like the server would.
        private readonly List<(string Rpc, string Payload, Action<NakamaResponse> Done)> _voiceCalls = new();

        /// <summary>10. The voice clips, spoken and tested: mu-law both ways, the record
        /// and play round trip, the voice card control over a fake mic, and the hard 5 s cut.</summary>
        private async Task CheckVoiceClips()
        {
            // Lets one process frame pass before any shared state is saved or replaced.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Both values are saved here so the finally block can put them back even if a check
            // throws.
            bool reducedBefore = MotionSettings.ReducedMotion;
            var economyBefore = OnlineEconomy.RpcForTest;
            // Starting from empty lists means VoiceCallCount and index-based lookups only see
            // calls made during this run.
            _voiceCalls.Clear();
            _friendCalls.Clear();
            VoiceClips.ResetForTest();
            // The hook only records the call. Its Done callback stays pending until a check
            // invokes it, so a check can inspect the payload first and then choose success,
            // refusal or a network failure.
            NetworkService.VoiceRpcForTest = (rpc, payload, done) => { _voiceCalls.Add((rpc, payload, done)); return true; };
            NetworkService.FriendRpcForTest = (rpc, payload, done) => { _friendCalls.Add((rpc, payload, done)); return true; };
            // Economy RPCs get a hook that returns false and records nothing; the earlier hook is
            // restored in finally.
            OnlineEconomy.RpcForTest = (_, _, _) => false;
            Friends.Clear();
            // Cards and the profile popup are opened under this portrait-sized host; later
            // coordinates such as x = 360 are its horizontal middle.
            var host = new Control { Name = "VoiceHost", Size = new Vector2(720, 1280) };
            AddChild(host);
            VoiceClips.SuppressAmbientNode = true;
            try
            {
                // Set inside the try, so the finally block restores the saved value whatever
                // happens.
                MotionSettings.ReducedMotion = true;
                // The order matters because VoiceClips holds static state. The shown async checks
                // each call ResetForTest first, but state such as MicExplained or Enabled
                // otherwise carries from one check to the next.
                CheckVoiceMuLaw();
                CheckVoiceParsing();
                await CheckVoiceSwitch(host);
                await CheckVoiceCardRecord(host);
                await CheckVoiceDeclined(host);
                await CheckVoiceHoldInside(host);
                await CheckVoiceArena();
                await CheckVoiceStripVisible();
                await CheckVoiceSoundAndReplay();
                await CheckVoiceToast();
                await CheckVoiceInbox(host);
                await CheckVoiceGaps(host);
                CheckVoiceMicOnlyInRecorder();
                await CheckVoiceMicPrompt(host);
                CheckVoiceLoudness();
                await CheckVoiceGlow(host);
                await CheckVoiceReportBlock(host);
                await CheckVoicePerf();
            }
            finally
            {
                // Teardown clears the hooks and static voice state so later tests see neither
                // recorded RPCs nor a stale mic factory.
                VoiceClips.SuppressAmbientNode = false;
                NetworkService.VoiceRpcForTest = null;
                NetworkService.FriendRpcForTest = null;
                OnlineEconomy.RpcForTest = economyBefore;
                VoiceClips.ResetForTest();
                Friends.Clear();
                // Cancels any arena match state left behind by the checks.
                ArenaMatch.Cancel();
                MotionSettings.ReducedMotion = reducedBefore;
                // QueueFree frees the host only at the end of a frame, so the two-frame wait lets
                // it go before the next test runs.
                host.QueueFree();
                await WaitFrames(2);
            }
        }

        /// <summary>10. The G.711 mu-law both ways, the resampler, the cap, the PCM decode.</summary>
        private void CheckVoiceMuLaw()
        {
            // maxDrift only feeds the failure message; roundTrip is the actual pass condition.
            int maxDrift = 0;
            bool roundTrip = true;
            // Stepping by 7 covers the full signed 16-bit range in about 9,400 samples instead of
            // all 65,536.
            for (int v = -32768; v <= 32767; v += 7)
            {
                // The tolerance grows with loudness. At v = 32000 up to 2,016 of drift is allowed;
                // near zero only 16.
                int drift = Math.Abs(MuLaw.Decode(MuLaw.Encode((short)v)) - v);
                maxDrift = Math.Max(maxDrift, drift);
                roundTrip &= drift <= Math.Abs(v) / 16 + 16;
            }
            Check(roundTrip, $"voice mu-law: encode/decode round trip within |x|/16 + 16 over the whole 16-bit range (worst {maxDrift})");
            // Encoding silence gives 0xFF. The two extreme codes decode to -32124 and +32124, not
            // the full ±32768.
            Check(MuLaw.Encode(0) == 0xFF && MuLaw.Decode(0xFF) == 0 && MuLaw.Decode(0x7F) == 0
                && MuLaw.Decode(0x00) == -32124 && MuLaw.Decode(0x80) == 32124,
                "voice mu-law: the G.711 fixed points (0 -> 0xFF, 0x00 / 0x80 = -/+32124)");
            // For each of the 256 codes, the decoded level must survive encode-then-decode
            // unchanged, so decoded levels are stable points of the codec.
            bool codesBack = true;
            for (int code = 0; code < 256; code++)
                codesBack &= MuLaw.Decode(MuLaw.Encode(MuLaw.Decode((byte)code))) == MuLaw.Decode((byte)code);
            Check(codesBack, "voice mu-law: every code decodes to a value that encodes back to the same level");
            // ResampledLength(samples, rate) maps to 16 kHz and rounds down. For example, 1,000
            // samples at 48 kHz give 1000 × 16000 / 48000 = 333.3, so 333. A rate of 0 or a count
            // of 0 yields 0.
            Check(MuLaw.ResampledLength(48000, 48000) == 16000 && MuLaw.ResampledLength(44100, 44100) == 16000
                && MuLaw.ResampledLength(1000, 48000) == 333 && MuLaw.ResampledLength(0, 48000) == 0
                && MuLaw.ResampledLength(10, 0) == 0 && MuLaw.ResampledLength(24000, 16000) == 24000,
                "voice resample: 1 s at 48k / 44.1k -> 16,000 samples; odd lengths round down; nothing in, nothing out");
            // At 16 kHz with one byte per sample, 16 bytes make one millisecond. 83,200 / 16 =
            // 5,200, and 17 bytes round up to 2 ms.
            Check(MuLaw.MsFor(83200) == 5200 && MuLaw.MsFor(1) == 1
                && MuLaw.MsFor(16) == 1 && MuLaw.MsFor(17) == 2,
                "voice cap: 83,200 bytes = 5,200 ms; ms rounds up and is never 0");
            // Six seconds at 48 kHz is 288,000 samples, which would be 96,000 bytes at 16 kHz;
            // EncodeClip must stop at 83,200.
            var six = new float[48000 * 6];
            Check(MuLaw.EncodeClip(six, 48000).Length == 83200, "voice cap: a 6 s recording is cut at 5.2 s (83,200 bytes)");
            // A 440 Hz tone at 48 kHz keeps its level once down at 16 kHz through mu-law.
            var tone = new float[48000];
            // A sine at amplitude 0.5 has an RMS of 0.5 / √2 ≈ 0.354, the level the check expects
            // back within 0.02.
            for (int i = 0; i < tone.Length; i++) tone[i] = 0.5f * MathF.Sin(440f * MathF.Tau * i / 48000f);
            byte[] file = MuLaw.EncodeClip(tone, 48000);
            // Each byte is decoded to 16-bit and scaled by 32768 to get back to the -1..1 float
            // range before the RMS is taken.
            double rms = Math.Sqrt(file.Select(b => Math.Pow(MuLaw.Decode(b) / 32768.0, 2)).Average());
            Check(file.Length == 16000 && Math.Abs(rms - 0.5 / Math.Sqrt(2)) < 0.02,
                $"voice resample: a 440 Hz tone at 48k keeps its level through 16 kHz mu-law (rms {rms:0.000}, expected 0.354)");
            // Code 0x00 must give -32124 in the first two bytes, low byte first. Code 0xFF
            // (silence) gives two zero bytes.
            byte[] wave = MuLaw.DecodePcm16(new byte[] { 0x00, 0xFF });
            Check(wave.Length == 4 && (short)(wave[0] | (wave[1] << 8)) == -32124 && wave[2] == 0 && wave[3] == 0,
                "voice decode: 16-bit little-endian PCM, two bytes per sample");
        }

        /// <summary>10. What Godot gets back from the server, read and refused as described.</summary>
        private void CheckVoiceParsing()
        {
            // The second entry has no clip_id, so the parsed list must hold only the first.
            var clips = VoiceClips.ParseList("{\"clips\":[{\"clip_id\":\"a\",\"from_user_id\":\"u\",\"from_username\":\"Bo\",\"context\":\"friend\",\"ms\":3200,\"created_at\":1790000000000},{\"from_username\":\"no id\"}]}");
            Check(clips != null && clips.Count == 1 && clips[0] != null && clips[0].ClipId == "a" && clips[0].FromUsername == "Bo"
                    && clips[0].Context == "friend" && clips[0].Ms == 3200 && clips[0].CreatedAt == 1_790_000_000_000L,
                "voice list: a clip parses; one with no id is skipped");
            // Text that is not JSON, and an object with no clips key, both return null. An empty
            // clips array returns an empty list, not null.
            Check(VoiceClips.ParseList("nope") == null && VoiceClips.ParseList("{}") == null
                    && VoiceClips.ParseList("{\"clips\":[]}") is { Count: 0 },
                "voice list: an unreadable answer is refused, an empty list is a list");
            // ParseEnabled is tri-state. Null means the answer carried no usable value, which is
            // different from an explicit false.
            Check(VoiceClips.ParseEnabled("{\"enabled\":true}") == true && VoiceClips.ParseEnabled("{\"enabled\":false}") == false
                    && VoiceClips.ParseEnabled("{}") == null && VoiceClips.ParseEnabled("x") == null,
                "voice pref: the server's value parses; anything else is no answer");
            // ParseSend returns (ok, reason), with a null reason on success.
            Check(VoiceClips.ParseSend("{\"ok\":true,\"clip_id\":\"x\"}") is { Item1: true, Item2: null }
                    && VoiceClips.ParseSend("{\"ok\":false,\"reason\":\"slow_down\"}") is { Item1: false, Item2: "slow_down" },
                "voice send: ok and refusals parse");
            // Every refusal reason has its own calm words, and every voice toast fits a phone toast.
            string[] reasons = { "too_long", "voice_off", "not_in_duel", "not_friends", "unavailable", "slow_down", "weird" };
            // The Distinct count proves that all seven reasons, including the unknown "weird", map
            // to different texts. Every listed toast must also pass ToastRule.IsAllowed.
            Check(VoiceClips.ReasonToast("unavailable") == "They can't get clips right now"
                    && reasons.All(r => ToastRule.IsAllowed(VoiceClips.ReasonToast(r)))
                    && reasons.Select(VoiceClips.ReasonToast).Distinct().Count() == reasons.Length
                    && new[] { "Turn on Voice clips in profile", "Clip sent", "That clip is gone", "Thanks, we'll take a look",
                               "Couldn't reach the server. Try again.", "Reported and blocked", "Blocked" }.All(ToastRule.IsAllowed),
                "voice send: every refusal reason has its own calm toast within 6 words (\"unavailable\" -> \"They can't get clips right now\")");
            // Duration rounds up to whole seconds, so 3,200 ms shows as 0:04 and even 1 ms shows
            // as 0:01.
            Check(VoiceClips.Duration(3200) == "0:04" && VoiceClips.Duration(1) == "0:01" && VoiceClips.Duration(5000) == "0:05",
                "voice: a clip's length reads 0:0N");
            Check("Allow the mic, then hold again to talk".Length <= 45 && VoiceClips.MicOffLabel == "Mic off - turn it on in Settings",
                "voice: the permission line (phones, <= 45 chars) and the declined hint are the owner's words");
        }

        /// <summary>10. The profile popup's "Voice clips" switch, and the missing right
        /// button on a card that only has the quiet "✓ Friends".</summary>
        private async Task CheckVoiceSwitch(Control host)
        {
            // After a reset the switch starts off, and the card's first pref read is the only
            // voice call.
            VoiceClips.ResetForTest();
            _voiceCalls.Clear();
            Check(!VoiceClips.Enabled, "voice switch: off by default");
            // A card counts as mutual only when both friend and theyAdded are true; the three
            // non-mutual mixes are tried below.
            string mutualCard = V2Json("Pounder", friend: true, theyAdded: true, self: false, blocked: false,
                canBump: false, wins: 0, losses: 0, founder: true, founderNo: 0, country: "US", streak: 14);
            PlayerCardSheet card = await OpenV2(host, mutualCard, "Pounder");
            Check(!card.ShowsVoice && !card.MicButton.Visible && card.FriendButton.Visible && card.CtaLabel == "✓ Friends",
                "voice switch off: a mutual card keeps the quiet \"✓ Friends\", no mic button");
            // The first recorded call must be voice_pref with an empty object, meaning a read, not
            // a write.
            Check(VoiceCallCount("voice_pref") == 1 && _voiceCalls[0].Item2 == "{}",
                "voice switch: the card reads the server's switch once (voice_pref {})");
            // With voice off, the friend button sits where the mic would be, and pressing it
            // points the player to the profile switch.
            card.FriendButton.EmitSignal(BaseButton.SignalName.Pressed);
            Check(InfoToast.CurrentText == "Turn on Voice clips in profile",
                $"voice switch off: a tap on the mic's place says how to turn it on (\"{InfoToast.CurrentText}\")");
            // Answering the pending pref read with enabled true must flip the already open card to
            // the mic button without reopening it.
            _voiceCalls.First(c => c.Item1 == "voice_pref").Item3(new NakamaResponse(NakamaFailure.None, "{\"enabled\":true}"));
            Check(VoiceClips.Enabled && card.ShowsVoice && card.MicButton.Visible && !card.FriendButton.Visible
                    && card.MicButton.Label == "Hold to talk",
                "voice switch on (server value): the mutual card's right button is \"Hold to talk\"");
            await CloseV2(card);
            // Not mutual: the same mic button must not show, in any of the three cases.
            string[] notMutual =
            {
                V2Json("Pounder", friend: true, theyAdded: false, self: false, blocked: false,
                    canBump: false, wins: 0, losses: 0, founder: true, founderNo: 0, country: "US", streak: 14),
                V2Json("Pounder", friend: false, theyAdded: true, self: false, blocked: false,
                    canBump: false, wins: 0, losses: 0, founder: true, founderNo: 0, country: "US", streak: 14),
                V2Json("Pounder", friend: false, theyAdded: false, self: false, blocked: false,
                    canBump: false, wins: 0, losses: 0, founder: true, founderNo: 0, country: "US", streak: 14),
            };
            // Labels for the failure messages, in the same order as notMutual.
            string[] notMutualWhat = { "added, not back", "they added me", "stranger" };
            for (int i = 0; i < notMutual.Length; i++)
            {
                card = await OpenV2(host, notMutual[i], "Pounder");
                Check(!card.ShowsVoice && !card.MicButton.Visible, $"voice: no mic on a non-mutual card ({notMutualWhat[i]})");
                await CloseV2(card);
            }
            // The profile popup's switch turns the same setting off, sends voice_pref, and a
            // failure puts it back with the calm toast.
            _voiceCalls.Clear();
            ProfilePopup.Toggle(host, 600f);
            var popup = ProfilePopup.Open;
            // One frame lets the popup lay out so the row has a real size to check.
            await WaitFrames(1);
            var row = popup.GetNode<Button>("VoiceToggleBtn");
            Check(row.Visible && row.Size.Y > 0, "voice switch: the profile popup has a Voice clips row");
            // The switch flips Enabled at once, before any answer, and sends the new value as a
            // write.
            row.EmitSignal(BaseButton.SignalName.Pressed);
            Check(!VoiceClips.Enabled && _voiceCalls.Count == 1 && _voiceCalls[0].Item2 == "{\"enabled\":false}",
                "voice switch: the row turns it off at once and sends voice_pref {\"enabled\":false}");
            // A network failure on the write must revert the optimistic change and show the calm
            // retry toast.
            _voiceCalls[0].Item3(new NakamaResponse(NakamaFailure.Network, "down"));
            Check(VoiceClips.Enabled && InfoToast.CurrentText == "Couldn't reach the server. Try again.",
                "voice switch: a failed write puts the switch back, with a calm toast");
            _voiceCalls.Clear();
            row.EmitSignal(BaseButton.SignalName.Pressed);
            // A successful answer leaves the new off value in place.
            _voiceCalls[0].Item3(new NakamaResponse(NakamaFailure.None, "{\"enabled\":false}"));
            Check(!VoiceClips.Enabled, "voice switch: the server's answer sticks");
            popup.Close();
            await WaitFrames(1);
        }

        /// <summary>
        /// Turns voice on directly, without a pref RPC, opens a mutual card, and waits two frames
        /// so the mic button has its laid-out size before any Press.
        /// </summary>
        private async Task<PlayerCardSheet> OpenMutualVoiceCard(Control host)
        {
            VoiceClips.SetEnabledForTest(true);
            string mutualCard = V2Json("Pounder", friend: true, theyAdded: true, self: false, blocked: false,
                canBump: false, wins: 0, losses: 0, founder: true, founderNo: 0, country: "US", streak: 14);
            var card = await OpenV2(host, mutualCard, "Pounder");
            await WaitFrames(2);
            return card;
        }

        /// <summary>10. A card with voice on and both friended: a held record works (the
        /// waveform follows the mic), "Release to send" posts one voice_send to that
        /// friend, and unavailable gets its own toast.</summary>
        private async Task CheckVoiceCardRecord(Control host)
        {
            VoiceClips.ResetForTest();
            var mic = new FakeVoiceMic();
            var probe = new FakeVoiceMic();
            // The factory hands out the probe first, for the permission step, then the real mic
            // for the first record; any later request gets a fresh fake.
            var mics = new Queue<FakeVoiceMic>(new[] { probe, mic });
            VoiceClips.MicFactory = () => mics.Count > 0 ? mics.Dequeue() : new FakeVoiceMic();
            PlayerCardSheet card = await OpenMutualVoiceCard(host);
            VoiceMicButton button = card.MicButton;
            _voiceCalls.Clear();
            // The mobile override is on only for this first Press, then cleared back to null so
            // later presses use the normal platform path.
            SettingsContent.MobileOverrideForTest = true;
            button.Press(Vector2.Zero);
            SettingsContent.MobileOverrideForTest = null;
            Check(button.Explaining && !button.Recording && VoiceClips.MicExplained && probe.Started == 1,
                "voice permission: on a phone the first hold shows \"Allow the mic, then hold again to talk\" and only then asks for the mic");
            button.Release();
            // Forty 0.1 s ticks, about 4 s of simulated time, give the probe room to close on its
            // own.
            for (int i = 0; i < 40; i++) button._Process(0.1);
            Check(probe.Stopped >= 1 && probe.Delivered == 0 && VoiceCallCount("voice_send") == 0 && !button.Explaining,
                "voice permission: the probe closes again without reading a sample; nothing is sent");
            // A real record: roughly one second, sent on Release.
            button.Press(new Vector2(40f, 20f));
            Check(button.Recording && mic.Started == 1 && button.Label == "Release to send", "voice record: holding records (\"Release to send\")");
            // Ten 0.1 s ticks simulate about one second of recording for the waveform to fill.
            for (int i = 0; i < 10; i++) button._Process(0.1);
            Check(button.Recorder!.BarsFilled > 0 && button.Recorder.Levels.Max() > 0.1f, "voice record: the waveform follows the mic");
            // The 48 kHz sample count is read before Release so the expected file size can be
            // derived. For example, 48,000 samples would mean 16,000 bytes and 1,000 ms.
            int recorded = button.Recorder!.SampleCount;
            button.Release();
            Check(!button.Recording && mic.Stopped == 1 && VoiceCallCount("voice_send") == 1,
                "voice record: release sends exactly one voice_send and closes the mic");
            var send = _voiceCalls.Single(c => c.Item1 == "voice_send");
            byte[] file = SendBytes(send.Item2, out int ms, out string to, out string context);
            int resampled = MuLaw.ResampledLength(recorded, 48000);
            Check(to == PounderId && context == "friend" && file.Length == resampled
                    && ms == MuLaw.MsFor(resampled) && ms >= 1 && ms <= 5200,
                $"voice record: to the friend, context \"friend\", 16 kHz mu-law ({file.Length} bytes for {recorded} samples at 48k, ms {ms})");
            // Answering the send with a refusal must show that reason's toast and leave the button
            // no longer sending.
            send.Item3(new NakamaResponse(NakamaFailure.None, "{\"ok\":false,\"reason\":\"unavailable\"}"));
            Check(InfoToast.CurrentText == "They can't get clips right now" && !button.Sending,
                "voice send: \"unavailable\" says \"They can't get clips right now\"");
            // Five seconds and the clip sends itself; the file fits the cap.
            _voiceCalls.Clear();
            button.Press(Vector2.Zero);
            // The loop allows up to 6 s of ticks but stops as soon as recording ends, which must
            // happen at the 5 s cut.
            for (int i = 0; i < 60 && button.Recording; i++) button._Process(0.1);
            // SingleOrDefault yields a default tuple when no send happened; a null Item1 then
            // fails the check instead of throwing.
            var full = _voiceCalls.SingleOrDefault(c => c.Item1 == "voice_send");
            Check(!button.Recording && full.Item1 != null && SendBytes(full.Item2, out int fullMs, out _, out _).Length <= 83200
                    && fullMs <= 5200, "voice record: at 5 s the clip sends itself, never past 5.2 s");
            // The null-conditional call covers the default tuple, whose callback is null.
            full.Item3?.Invoke(new NakamaResponse(NakamaFailure.None, "{\"ok\":true,\"clip_id\":\"x\"}"));
            // Sliding left out of the button arms the cancel; releasing there sends nothing.
            _voiceCalls.Clear();
            // Pressing at x = 200 and dragging to x = -36 puts the pointer past the button's left
            // edge.
            button.Press(new Vector2(200f, 20f));
            button._Process(0.5);
            button.Drag(new Vector2(-36f, 24f));
            Check(button.CancelArmed, "voice cancel: sliding left out of the button arms the cancel");
            button.Release();
            Check(!button.Recording && VoiceCallCount("voice_send") == 0, "voice cancel: release after sliding left sends nothing");
            // A press and release with no _Process ticks between them is a tap: it must neither
            // send nor mark the mic declined.
            button.Press(Vector2.Zero);
            button.Release();
            Check(VoiceCallCount("voice_send") == 0 && !VoiceClips.MicDeclined,
                "voice record: a quick tap sends nothing and is not a declined mic");
            await CloseV2(card);
        }

        /// <summary>
        /// Extracts the fields a check needs from a voice_send payload. GetProperty throws if a
        /// field is missing, and a null string becomes "", so a null data field decodes to an empty
        /// array.
        /// </summary>
        private static byte[] SendBytes(string payload, out int ms, out string to, out string context)
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            ms = root.GetProperty("ms").GetInt32();
            to = root.GetProperty("to_user_id").GetString() ?? "";
            context = root.GetProperty("context").GetString() ?? "";
            return Convert.FromBase64String(root.GetProperty("data_b64").GetString() ?? "");
        }

        /// <summary>10. On desktop the first hold records at once; the button is wide enough
        /// to slide inside it and release, that inside drag records and sends, and a hold that
        /// starts on the button never moves the card.</summary>
        private async Task CheckVoiceHoldInside(Control host)
        {
            VoiceClips.ResetForTest();
            var mic = new FakeVoiceMic();
            // The same fake is returned every time, so its Started and Stopped counters add up
            // across presses.
            VoiceClips.MicFactory = () => mic;
            // Forces the desktop path, where no permission line is shown before recording.
            SettingsContent.MobileOverrideForTest = false;
            PlayerCardSheet card = await OpenMutualVoiceCard(host);
            VoiceMicButton button = card.MicButton;
            _voiceCalls.Clear();
            // The hold starts 20 px in from the right edge, leaving the whole width to the left
            // for inside drags.
            button.Press(new Vector2(button.Size.X - 20f, button.Size.Y / 2f));
            Check(button.Recording && !button.Explaining && mic.Started == 1,
                "voice desktop: the first hold records at once, no permission line");
            float width = button.Size.X, height = button.Size.Y;
            Check(width > 240f, $"voice hold: the button is wide enough for the inside drag ({width} px)");
            // Since width > 240, moving 200 px left from this point still lands inside the button.
            var center = new Vector2(width - 20f, height / 2f);
            // Slide inside the button, then release. Every spot stays inside.
            foreach (var inside in new[] { center + new Vector2(-200f, 0f), center + new Vector2(-200f, -height / 2f + 2f),
                                           center + new Vector2(-200f, height / 2f - 4f), center + new Vector2(-125f, 0f) })
            {
                button.Drag(inside);
                button._Process(0.1);
            }
            Check(button.Recording && !button.CancelArmed, "voice hold: moving inside the button (left 200 px, up, down) neither cancels nor arms the cancel");
            // x = -56 is beyond the left edge by the cancel distance, so the cancel arms while
            // recording continues.
            button.Drag(new Vector2(-56f, height / 2f));
            Check(button.CancelArmed && button.Recording, "voice hold: left of the button by the cancel distance arms the cancel");
            button.Drag(center);
            Check(!button.CancelArmed, "voice hold: back on the button disarms it");
            button.Release();
            Check(!button.Recording && VoiceCallCount("voice_send") == 1,
                "voice hold: releasing after moving inside the button sends the clip");
            _voiceCalls.Clear();
            // Press, 0.3 s of recording, drag out to the left, release: a held clip with the
            // cancel armed is dropped.
            button.Press(center);
            button._Process(0.3);
            button.Drag(new Vector2(-56f, height / 2f));
            button.Release();
            Check(!button.Recording && VoiceCallCount("voice_send") == 0, "voice hold: released outside to the left drops the clip");
            // The card never moves under a hold that starts on the button, and the sheet's
            // own handle still moves it.
            Vector2 atButton = card.GetGlobalTransformWithCanvas().AffineInverse()
                * (button.GetGlobalTransformWithCanvas() * (button.Size / 2f));
            // atButton is the button's centre converted into the card's local coordinates through
            // both canvas transforms.
            card.PointerDown(atButton);
            // PointerMove reports whether the sheet moved. A drag that begins on the mic button
            // must leave Offset at 0 even after 400 px.
            bool moved = card.PointerMove(atButton + new Vector2(0f, 60f));
            card.PointerMove(atButton + new Vector2(0f, 400f));
            Check(!moved && card.Offset == 0f,
                "voice drawer: a drag that starts on the mic button never moves the sheet");
            card.PointerUp();
            // Starting 20 px below the sheet's top edge, at x = 360 (the host's horizontal
            // middle), the pointer is on the handle area.
            card.PointerDown(new Vector2(360f, card.SheetRect.Position.Y + 20f));
            Check(card.PointerMove(new Vector2(360f, card.SheetRect.Position.Y + 80f)) && card.Offset > 0f,
                "voice drawer: a swipe from the handle still moves the sheet");
            card.PointerUp();
            // Cleared before closing so the forced desktop mode does not leak into later checks.
            SettingsContent.MobileOverrideForTest = null;
            await CloseV2(card);
        }

        /// <summary>10. A mic that will not open (declined in the OS): the button says so,
        /// the card stays, and a record later still works once the OS lets it.</summary>
        private async Task CheckVoiceDeclined(Control host)
        {
            VoiceClips.ResetForTest();
            // Marking the mic as already explained skips the phone permission line, so the first
            // Press tries to open the mic directly.
            VoiceClips.MicExplained = true;
            // Each mic from this factory fails to start, standing in for a mic declined in the OS.
            VoiceClips.MicFactory = () => new FakeVoiceMic { StartOk = false };
            PlayerCardSheet card = await OpenMutualVoiceCard(host);
            _voiceCalls.Clear();
            card.MicButton.Press(Vector2.Zero);
            card.MicButton.Release();
            // Two frames pass before the check so the card can react; it must still be valid and
            // visible afterwards.
            await WaitFrames(2);
            Check(VoiceClips.MicDeclined && card.MicButton.Label == VoiceClips.MicOffLabel && !card.MicButton.Recording
                    && VoiceCallCount("voice_send") == 0 && GodotObject.IsInstanceValid(card) && card.MicButton.Visible,
                "voice declined: a mic that will not open shows \"Mic off - turn it on in Settings\"; nothing is sent, the card stays");
            // A silent mic counts as declined too; a working one clears the hint and the next record goes.
            VoiceClips.MicDeclined = false;
            // Eight 0.1 s ticks of a mic that opens but delivers only silence must also set
            // MicDeclined.
            VoiceClips.MicFactory = () => new FakeVoiceMic { Silent = true };
            card.MicButton.Press(Vector2.Zero);
            for (int i = 0; i < 8; i++) card.MicButton._Process(0.1);
            card.MicButton.Release();
            Check(VoiceClips.MicDeclined && VoiceCallCount("voice_send") == 0, "voice declined: a silent mic (declined in the OS) shows the hint, sends nothing");
            // With a working mic, the same button must record, send, clear MicDeclined and restore
            // its "Hold to talk" label.
            VoiceClips.MicFactory = () => new FakeVoiceMic();
            card.MicButton.Press(Vector2.Zero);
            for (int i = 0; i < 8; i++) card.MicButton._Process(0.1);
            card.MicButton.Release();
            Check(!VoiceClips.MicDeclined && VoiceCallCount("voice_send") == 1 && card.MicButton.Label == "Hold to talk",
                "voice declined: once the mic works again the next hold sends and the hint is gone");
            // Answering the pending send with success leaves no unanswered callback before the
            // card closes.
            _voiceCalls.Last().Item3(new NakamaResponse(NakamaFailure.None, "{\"ok\":true,\"clip_id\":\"x\"}"));
            await CloseV2(card);
        }
    }
}
