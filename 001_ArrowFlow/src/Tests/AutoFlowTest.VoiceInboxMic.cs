using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest : Node
    {
        /// <summary>A real left-button press or release at <paramref name="at"/>, pushed through the
        /// viewport so it goes through hit testing.</summary>
        void SendMouse(Vector2 at, bool down)
        {
            var ev = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = down, Position = at, GlobalPosition = at };
            GetViewport().PushInput(ev, true);
        }

        async Task CheckVoiceInbox(Control host)
        {
            VoiceClips.ResetForTest();
            VoiceClips.SetEnabledForTest(true);
            InboxClient.ResetForTest();
            _voiceCalls.Clear();
            var played = new List<AudioStreamWav>();
            VoiceClips.PlayForTest = played.Add;            // no audio in the test stage
            var now = 1790000000000L;
            VoiceClips.NowForTest = () => now;
            var drawer = InboxDrawer.Open(host);
            // Three frames let the drawer's show handler poll and register the handler before the
            // test answers the call.
            await WaitFrames(3);                            // OnShow → PollNow() before the handler exists
            Check(VoiceCallCount("voice_list") == 1, "voice inbox: the open Inbox polls voice_list");
            // The Arena clip is in the same reply so that the row count proves it gets filtered
            // out, not merely absent.
            _voiceCalls.Last(c => c.Rpc == "voice_list").Done(new NakamaResponse(NakamaFailure.None,
                ClipsJson(("f1", "friend", 4000), ("a9", "arena:other", 2000))));
            var rows = drawer.VoiceRows;
            Check(rows.Count == 1 && rows.Items[0].Clip.ClipId == "f1"
                && rows.Items[0].Played == null && rows.PlayButton(0) != null
                && rows.Size.Y > 0, "voice inbox: a friend's clip is a voice row with ▶ (an Arena clip is not)");
            await WaitFrames(3);
            Check(VoiceCallCount("voice_fetch") == 0, "voice inbox: a voice row never plays by itself");
            // The whole row plays it except the ··· and the sender's avatar. The name area
            // is tapped like a finger — not an emitted signal.
            var play = rows.PlayButton(0);
            var dots = rows.DotsButton(0);
            var avatarH = rows.AvatarButton(0);
            var area = new Rect2(play.Position, play.Size);         // the play catcher
            // 52 px below the play catcher's top is taken as the row's content line; the checks
            // below measure from it.
            var contentY = play.Position.Y + 52f;                   // a row line
            Check(area.HasPoint(new Vector2(150, play.Position.Y + 40)) // the name, right of the avatar
                    && area.HasPoint(new Vector2(rows.Size.X / 2, play.Position.Y + 74)) // the empty middle
                    && area.HasPoint(new Vector2(10, contentY))     // left edge, at the row level
                    && !area.Intersects(new Rect2(dots.Position, dots.Size), false)
                    && area.Size.Y >= 103.5f
                    && avatarH.GetIndex() > play.GetIndex(), "voice inbox: the play area covers the whole row (name, empty middle, left edge), leaves \"···\" alone, and the avatar sits on top");
            var namePoint = rows.GlobalPosition + new Vector2(150, 40);
            // A real press and release at the name's point go through hit testing, which an
            // emitted signal would skip.
            SendMouse(namePoint, true);
            await WaitFrames(1);
            SendMouse(namePoint, false);
            await WaitFrames(1);
            Check(VoiceCallCount("voice_fetch") == 1, "voice inbox: a real tap on the sender's name plays the clip (voice_fetch), no need to hit the ▶");
            var fetch1 = _voiceCalls.Single(c => c.Rpc == "voice_fetch");
            Check(fetch1.Payload == "{\"clip_id\":\"f1\"}", "voice inbox: the row tap calls voice_fetch for that clip");
            // The first fetch answer is what turns the row into its played state; before it,
            // Played stays null.
            fetch1.Done(new NakamaResponse(NakamaFailure.None, FetchJson(1600)));
            Check(played.Count == 1 && rows.Count == 1
                && rows.Items[0].Played != null
                && rows.PlayButton(0) != null && rows.DotsButton(0) != null, "voice inbox: it plays, then the row reads \"Play again · 1 left\" and can still be reported");
            // An empty list after the first play: the row stays (and it can still be reported).
            _voiceCalls.Clear();
            VoiceClips.PollNow();
            // An empty list must not drop a row already played once, or the replay and report
            // would be lost.
            _voiceCalls.Last(c => c.Rpc == "voice_list").Done(new NakamaResponse(NakamaFailure.None, "{\"clips\":[]}"));
            Check(rows.Count == 1 && rows.Items[0].Played != null
                && !VoiceClips.IsDeleted("f1"), "voice inbox: after the first play the row stays (it can still be replayed and reported)");
            // 300000 ms is 5 minutes, still inside the 10-minute report window measured from the
            // play.
            now += 300000;                                  // still in the 10 minutes
            _voiceCalls.Clear();
            _friendCalls.Clear();
            rows.DotsButton(0).EmitSignal(BaseButton.SignalName.Pressed);
            // The report drawer is added beside the Inbox, so it is looked up among the Inbox
            // parent's children.
            var report = drawer.GetParent().GetChildren().OfType<VoiceReportDrawer>().LastOrDefault();
            Check(report != null && VoiceCallCount("voice_report") == 0,
                "voice report: \"···\" opens the report drawer, nothing sent yet");
            Check(VoiceCallCount("voice_fetch") == 0,
                "voice report: a tap on \"···\" does not also play the clip");
            report.GetNode<Button>("ReportBlockBtn").EmitSignal(BaseButton.SignalName.Pressed);
            var reportCall = _voiceCalls.SingleOrDefault(c => c.Rpc == "voice_report");
            Check(reportCall.Payload == "{\"clip_id\":\"f1\",\"reason\":\"Offensive or rude\"}" && report.IsQueuedForDeletion(),
                "voice report: Report & block sends voice_report for that clip and the drawer closes");
            // Conditional invoke: if no voice_report call was recorded, the earlier check has
            // already failed and this line must not throw.
            reportCall.Done?.Invoke(new NakamaResponse(NakamaFailure.None, "{\"ok\":true}"));
            // Reporting also blocks the sender through the friend RPC; the toast and row removal
            // wait for both answers.
            _friendCalls.Single(c => c.Rpc == "player_block").Done(new NakamaResponse(NakamaFailure.None, "{\"blocked\":true}"));
            Check(InfoToast.CurrentText == "Reported and blocked" && rows.Count == 0,
                "voice report: thanks, and the reported clip leaves the list");
            await WaitFrames(2);
            // Nothing past 10 minutes.
            var old = new PlayedVoiceClip(new VoiceClipInfo("f2", PounderId, "Pounder", "friend", 1000, 0), now);
            now += 600001;
            Check(!VoiceClips.CanReport(old), "voice report: no report past 10 minutes");

            // Delete: after the second play the row becomes the note, then vanishes a few seconds later.
            // A late voice_list must not bring it back, and play again makes no second request.
            VoiceClips.NoteSec = 0.3;                       // don't wait 3 seconds in the test
            _voiceCalls.Clear();
            VoiceClips.PollNow();
            _voiceCalls.Last(c => c.Rpc == "voice_list").Done(new NakamaResponse(NakamaFailure.None,
                ClipsJson(("f4", "friend", 3000))));
            // f4 is a new clip in row 0, since the reported f1 already left the list.
            var play3 = rows.PlayButton(0);                  // on the FIRST play the row keeps Play again · 1 left
            play3.EmitSignal(BaseButton.SignalName.Pressed); // first play → not yet deleted
            _voiceCalls.Single(c => c.Rpc == "voice_fetch").Done(new NakamaResponse(NakamaFailure.None, FetchJson(1600)));
            var playedN = played.Count;
            Check(rows.Count == 1 && rows.Items[0].Played != null && rows.PlayButton(0) != null
                && rows.DotsButton(0) != null
                && !VoiceClips.ShowsNote("f4"), "voice delete: the first play keeps the row (Play again, and it can still be reported)");
            // The second play comes from the clip kept in memory, so voice_fetch stays at one call
            // while played gains one.
            rows.PlayButton(0).EmitSignal(BaseButton.SignalName.Pressed); // second play → deleted
            Check(played.Count == playedN + 1 && VoiceCallCount("voice_fetch") == 1
                && VoiceClips.ReplayCount == 0
                && rows.Count == 1 && VoiceClips.ShowsNote("f4")
                && rows.PlayButton(0) == null && rows.DotsButton(0) == null && rows.AvatarButton(0) == null,
                "voice delete: the second play (from memory) turns the row into \"Message deleted\", with nothing left to tap");
            // The same clip arriving again while its note shows must not reopen it or queue it as
            // waiting.
            VoiceClips.PollNow();
            _voiceCalls.Last(c => c.Rpc == "voice_list").Done(new NakamaResponse(NakamaFailure.None,
                ClipsJson(("f4", "friend", 3000))));
            Check(rows.Count == 1 && VoiceClips.ShowsNote("f4") && VoiceClips.Waiting.Count == 0,
                "voice delete: a late voice_list cannot bring the clip back");
            await WaitSeconds(0.6);                          // the note times out and the row closes
            Check(rows.Count == 0 && !VoiceClips.ShowsNote("f4") && VoiceClips.IsDeleted("f4"),
                "voice delete: after a few seconds the note and the row are gone");
            // Even after the report window has passed, a deleted id stays suppressed in every
            // later list.
            now += 600001;
            VoiceClips.PollNow();
            _voiceCalls.Last(c => c.Rpc == "voice_list").Done(new NakamaResponse(NakamaFailure.None,
                ClipsJson(("f4", "friend", 3000))));
            Check(rows.Count == 0 && VoiceClips.Waiting.Count == 0,
                "voice delete: a deleted clip stays hidden after later lists");
            _voiceCalls.Clear();
            VoiceClips.PollNow();
            _voiceCalls.Last(c => c.Rpc == "voice_list").Done(new NakamaResponse(NakamaFailure.None,
                ClipsJson(("f3", "friend", 2000))));
            // Row 0 is f3, whose sender is asserted below to be PounderId; that rests on the
            // sender ClipsJson gives "friend" clips.
            rows.AvatarButton(0).EmitSignal(BaseButton.SignalName.Pressed);
            await WaitFrames(2);
            var voiceSheet = host.GetChildren().OfType<PlayerCardSheet>().LastOrDefault();
            Check(voiceSheet != null && voiceSheet.Seed.UserId == PounderId && InboxDrawer.Current == null,
                "voice inbox: the avatar opens the sender's card (the Inbox closes under it)");
            voiceSheet?.QueueFree();
            var hidden = InboxDrawer.Open(host);
            await WaitFrames(2);
            // Hidden with the drawer still in the tree, so only visibility, not removal, has to
            // stop polling.
            hidden.Visible = false;                         // the tray is hidden
            await WaitFrames(1);
            var n = VoiceCallCount("voice_list");
            // A 60-second tick would normally be due for a poll; the hidden rows' PollAllowed must
            // veto it.
            VoiceClips.TickPollForTest(60, hidden.VoiceRows.PollAllowed);
            await WaitFrames(3);
            Check(VoiceCallCount("voice_list") == n, "voice poll: a hidden Inbox does not poll");
            hidden.QueueFree();
            await WaitFrames(2);
            // Leaves the inbox client clean for the checks that follow.
            InboxClient.ResetForTest();
        }

        // The microphone lives in VoiceClipsRecorder.cs: no other source file touches the audio input.
        // enable_input ships off, on for desktop, with the settings override file.
        void CheckVoiceMicOnlyInRecorder()
        {
            // Any of these names in a source file counts as touching the audio input, including
            // the OS permission request, so the recorder stays the one place that can open the mic
            // or trigger a prompt.
            string[] needles = { "SetInputDeviceActive", "GetInputFrames", "GetInputFramesAvailable", "GetInputMixRate",
                "SetInputDevice", "AudioStreamMicrophone", "AudioEffectCapture", "AudioEffectRecord", "RequestPermission" };
            var offenders = Directory.EnumerateFiles(ProjectSettings.GlobalizePath("res://src"), "*.cs", SearchOption.AllDirectories)
                .Where(f => Path.GetFileName(f) != "VoiceClipsRecorder.cs")
                .Where(f => Path.GetFileName(f) != Path.GetFileName(ThisSourceFile()))
                .Where(f =>
                {
                    var text = File.ReadAllText(f);
                    // Plain ordinal substring match: a name inside a comment or a longer
                    // identifier still counts as an offender.
                    return needles.Any(n => text.Contains(n, StringComparison.Ordinal));
                }).Select(Path.GetFileName).ToList();
            Check(offenders.Count == 0, "voice mic: nothing outside VoiceClipsRecorder.cs touches the audio input (" + string.Join(", ", offenders) + ")");
            var pc = new ConfigFile();
            var loaded = pc.Load("res://project.godot") == Error.Ok;
            // The fallback defaults oppose the expected values, so a missing key fails the check
            // instead of passing by default.
            Check(loaded
                && !pc.GetValue("audio", "driver/enable_input", true).AsBool()
                && pc.GetValue("audio", "driver/enable_input.pc", false).AsBool()
                && pc.GetValue("application", "config/project_settings_override", "").AsString() == MicAccess.OverridePath,
                "voice mic: enable_input ships off (no iOS launch prompt), on for desktop (.pc), with user://override.cfg as the settings override");
            // This check needs the desktop feature; on a mobile run it fails by design rather than
            // being skipped.
            Check(OS.HasFeature("pc")
                && ProjectSettings.GetSettingWithOverride("audio/driver/enable_input").AsBool() && MicAccess.InputOn() && !MicAccess.AsksOnSwitch(), "voice mic: on desktop the engine's input is on (the pc override applies) and the switch never asks for the mic");
        }

        // The mic prompt comes from the voice switch in the profile and from FlipSwitch. Both ask the OS
        // for the right through MicAccess.Request; a fake mic stands in for the device.
        async Task CheckVoiceMicPrompt(Control host)
        {
            const string OverridePath = "user://voice-override-test.cfg";
            // Removing any stale file from a previous run keeps the "no override written" checks
            // honest.
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(OverridePath));
            // A file the install already ships: the override is merged into it and everything else kept.
            var other = new ConfigFile();
            // A foreign setting in the starter file proves the override merge keeps lines it does
            // not own.
            other.SetValue("display", "window/size/mode", (int)DisplayServer.WindowMode.Maximized);
            other.Save(OverridePath);
            VoiceClips.ResetForTest();
            _voiceCalls.Clear();
            var asks = 0;
            var mics = 0;
            var granted = false;
            var requestAnswer = false;
            // Forcing the ask-on-switch path makes the mobile prompt flow run on a desktop test
            // host.
            MicAccess.AsksOnSwitch = () => true;             // force the mobile flow
            MicAccess.Request = () => { asks++; return requestAnswer; };
            MicAccess.Granted = () => granted;
            MicAccess.InputOn = () => false;
            MicAccess.OverridePath = OverridePath;
            VoiceClips.MicFactory = () => { mics++; return new FakeVoiceMic(); };
            // With voice off at launch this must neither ask the OS nor build a mic; the first
            // Check proves both.
            VoiceClips.CheckMicAtLaunch();                   // OFF at launch: no OS request, no mic
            VoiceClips.SetEnabledForTest(false);

            // ── the profile switch
            ProfilePopup.Toggle(host, 600); var popup = ProfilePopup.Open;
            // Waits for the popup's layout refresh so that the row order holds the real rows.
            await WaitFrames(3);                             // the build's layout refresh runs
            Check(asks == 0 && mics == 0 && !VoiceClips.MicExplained && VoiceClips.MicNote == ""
                && !ProfilePopup.RowOrderForTest.Contains("VoiceNote"),
                "voice mic prompt: at launch and with the switch off nothing asks for the mic or opens the input");
            var toggle = popup.GetNode<Button>("VoiceToggleBtn");
            // tap twice before the OS can answer: one request, and the second tap adds nothing
            toggle.EmitSignal(BaseButton.SignalName.Pressed);        toggle.EmitSignal(BaseButton.SignalName.Pressed);
            Check(asks == 1 && VoiceClips.MicAsking && !VoiceClips.Enabled && VoiceCallCount("voice_pref") == 0 && mics == 0,
                "voice mic prompt: the off -> on flip asks the OS exactly once (a tap while asking adds nothing), opens no mic, sends nothing yet");
            // A focus-lost tick must keep waiting however long it is, because the OS prompt itself
            // holds the focus.
            VoiceClips.TickMicAsk(6, false);                 // the OS prompt took the focus: keep waiting
            Check(VoiceClips.MicAsking, "voice mic prompt: while the OS prompt has the focus the switch keeps waiting");
            // Focus back with no permission callback is read as a denial, so the switch never
            // waits forever.
            VoiceClips.TickMicAsk(2.1, true);                // back: the OS never said anything → denied
            await WaitFrames(1);
            Check(!VoiceClips.MicAsking && !VoiceClips.Enabled
                   && VoiceClips.MicNote == "Mic is off for arrowVON. Turn it on in iPhone Settings to send voice clips."
                   && ProfilePopup.RowOrderForTest.Contains("Voice,VoiceNote")
                   && VoiceCallCount("voice_pref") == 0
                   && !OverrideHasInput(OverridePath),
                "voice mic prompt: denied -> the switch goes back off with one calm line under it, nothing sent, no override written");
            // Allowed: the switch turns on (voice_pref true), the starter file gets enable_input = true (the
            // other lines are kept), and the app says Restart arrowVON to use the mic without opening the mic.
            toggle.EmitSignal(BaseButton.SignalName.Pressed);
            // This simulates the OS permission callback for the second tap; the returned answer is
            // what counts, not Request.
            VoiceClips.OnMicPermission("appleembedded.permission.AUDIO_RECORD", true);
            var written = new ConfigFile();
            written.Load(OverridePath);
            Check(asks == 2 && VoiceClips.Enabled && VoiceCallCount("voice_pref") == 1
                   && _voiceCalls[0].Payload == "{\"enabled\":true}"
                   && written.GetValue("audio", "driver/enable_input", false).AsBool()
                   && written.GetValue("display", "window/size/mode", 0).AsInt32() == (int)DisplayServer.WindowMode.Maximized,
                "voice mic prompt: allowed -> the switch turns on (voice_pref true) and user://override.cfg gets enable_input=true, other lines kept");
            // The engine reads enable_input only at launch, so after approval the mic stays closed
            // until a restart.
            Check(VoiceClips.MicRestartPending && VoiceClips.MicDeclined && VoiceClips.MicExplained
                   && VoiceClips.MicNote == "Restart arrowVON to use the mic" && VoiceClips.MicOffLabel == "Restart arrowVON to use the mic" && mics == 0,
                "voice mic prompt: until the restart the mic buttons and the row say \"Restart arrowVON to use the mic\"");
            _voiceCalls[0].Done(new NakamaResponse(NakamaFailure.None, "{\"enabled\":true}"));
            _voiceCalls.Clear();

            // ── turning it off asks nothing and keeps the override ─────────
            toggle.EmitSignal(BaseButton.SignalName.Pressed);
            // Turning off only sends voice_pref false; the override stays so a later on needs no
            // restart.
            _voiceCalls[0].Done(new NakamaResponse(NakamaFailure.None, "{\"enabled\":false}"));
            written.Load(OverridePath);
            Check(asks == 2 && !VoiceClips.Enabled && _voiceCalls[0].Payload == "{\"enabled\":false}"
                   && written.GetValue("audio", "driver/enable_input", false).AsBool(),
                "voice mic prompt: turning it off asks nothing and keeps the override");
            popup.Close();
            await WaitFrames(1);
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(OverridePath));

            // ── FlipSwitch asks too (the same Request) ───
            VoiceClips.ResetForTest();
            _voiceCalls.Clear();
            asks = 0;
            MicAccess.AsksOnSwitch = () => true;
            // With input already on, approval enables at once and no override file is written.
            MicAccess.Request = () => { asks++; return true; };   // the OS answers "allow"
            MicAccess.InputOn = () => true;                  // the input is already on
            MicAccess.OverridePath = OverridePath;
            VoiceClips.SetEnabledForTest(false);
            VoiceClips.FlipSwitch();
            Check(asks == 1 && VoiceClips.Enabled && VoiceCallCount("voice_pref") == 1
                   && !VoiceClips.MicRestartPending && VoiceClips.MicNote == ""
                   && !Godot.FileAccess.FileExists(OverridePath),
                "voice mic prompt: already allowed with the input on -> on at once, no restart line, no file");

            // ── already allowed but the input is off (relaunch) → the override at launch, no request ───
            VoiceClips.ResetForTest();
            asks = 0;
            mics = 0;
            MicAccess.AsksOnSwitch = () => true;
            MicAccess.Request = () => { asks++; return false; };
            // Granted before with input off means a relaunch lost the setting; launch rewrites the
            // override without asking.
            MicAccess.Granted = () => true;
            MicAccess.InputOn = () => false;
            MicAccess.OverridePath = OverridePath;
            VoiceClips.MicFactory = () => { mics++; return new FakeVoiceMic(); };
            VoiceClips.CheckMicAtLaunch();
            Check(asks == 0 && mics == 0 && VoiceClips.MicRestartPending && VoiceClips.MicExplained
                   && OverrideHasInput(OverridePath),
                "voice mic prompt: an already-allowed mic with the input off gets the override at launch, with no request and no mic opened");
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(OverridePath));
            VoiceClips.ResetForTest();
            _voiceCalls.Clear();
        }

        // The path of this source file as the compiler saw it; it lists the names as literals.
        private static string ThisSourceFile([CallerFilePath] string path = "") => path;

        /// <summary>
        /// A missing or unreadable file counts as no input, the same as the key being false.
        /// </summary>
        static bool OverrideHasInput(string path)
        {
            var written = new ConfigFile();
            return written.Load(path) == Error.Ok && written.GetValue("audio", "driver/enable_input", false).AsBool();
        }
    }
}
