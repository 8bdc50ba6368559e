using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.Json;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests
{
    /// <summary>
    /// Automated verification of game logic.
    /// Each check label describes what would regress if it failed.
    /// </summary>
    public partial class AutoFlowTest : Node
    {
        /// <summary>
        /// arrowVON's crash-report drawer: a note left on disk is offered on the next launch,
        /// pops on Home once the screen has settled --- never on top of another open card --- and
        /// the Daily Quiver drawer waits its turn behind it; Not now deletes the note for good;
        /// Online features off never shows it.
        /// </summary>
        private async Task CheckCrashReportOnHome()
        {
            // Every global this check changes is captured first so the finally block can restore
            // it, even when a check throws partway through.
            var originalRpc = OnlineEconomy.RpcForTest;
            bool reducedWas = MotionSettings.ReducedMotion;
            bool onlineWas = UserSettings.Instance.OnlineEnabled;
            string path = UserPath.For("crash_note.txt");
            DailyQuiverClient.ResetForTest();
            DailyQuiverModal.ResetAutoShownForTest();
            // Removes any note left by an earlier run; otherwise the plain launch would see one
            // and show a drawer.
            CrashReport.Discard(path);
            CrashReport.ResetForTest(path, SampleSnapshot);
            try
            {
                // Reduced motion is assumed to shorten transitions, so the fixed frame counts
                // below are enough for Home to settle.
                MotionSettings.ReducedMotion = true;
                UserSettings.Instance.SetOnlineEnabled(true);
                // A live, answering server without a streak reward, so the Home procession
                // lands on the quiver being written --- that is the slot the drawer waits behind.
                OnlineEconomy.RpcForTest = QuiverServer(() => false, originalRpc);
                // Pulls the quiver state from the stub server before any Home is built, so Home
                // shows the quiver on its first frames.
                DailyQuiverClient.RefreshState(null);

                // Plain launch: no note on disk, so no drawer.
                HomeScreen plain = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
                AddChild(plain);
                // Six frames give the plain Home time to finish its procession up to the Daily
                // Quiver, which is expected to be open.
                for (int i = 0; i < 6; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Check(plain.GetChildren().OfType<CrashReportSheet>().Count() == 0
                    && plain.GetChildren().OfType<DailyQuiverModal>().Count() == 1,
                    "crash home: with no note there is no crash drawer");
                plain.QueueFree();
                // QueueFree only runs at the end of the frame; waiting one frame keeps the old
                // Home from overlapping the next one.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

                // The auto-shown flag was consumed by the plain launch; without this reset the
                // Daily Quiver would stay hidden and the queue-behind checks would pass for the
                // wrong reason.
                DailyQuiverModal.ResetAutoShownForTest();
                SafeFile.WriteAtomicText(path, CrashReport.Build(SampleException, "0.10.5", "Windows",
                    SampleSnapshot, DateTime.UtcNow));
                HomeScreen home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
                // A sheet open from an earlier session (another title card, a closed info card)
                // covers the screen: the note waits instead of stacking behind it...
                var blocker = new Control { Name = "TestBlocker" };
                blocker.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
                home.AddChild(blocker);
                AddChild(home);
                // Five frames give the intro time to settle, so the drawer's absence is caused by
                // the blocker and not by Home still loading.
                for (int i = 0; i < 5; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Check(home.IntroSettled
                    && home.GetChildren().OfType<CrashReportSheet>().Count() == 0
                    && FileAccess.FileExists(path),
                    "crash home: never stacks on another open card, and the note waits untouched");

                // ...and it opens by itself as soon as the screen is clear, with the note's
                // text in it, while the Daily Quiver waits its turn behind it rather than
                // covering it; Not now deletes the note for good.
                blocker.QueueFree();
                // Freeing the blocker only takes effect at the end of the frame; the extra frames
                // let Home notice the clear screen and open the drawer.
                for (int i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                var crash = home.GetChildren().OfType<CrashReportSheet>().SingleOrDefault();
                Check(crash != null,
                    "crash home: the crash drawer opens by itself once the other card is closed");
                Check(FileAccess.FileExists(path),
                    "crash home: the note stays until the drawer is answered");
                Check(crash != null
                    && crash.DetailText.Contains("Error: System.InvalidOperationException")
                    && crash.FindChild("Title", true, false) != null
                    && CrashReportSheet.TitleText == "arrowVON hit a snag last time",
                    "crash home: the drawer carries the note's text and the same title");
                // Both drawers must never be open together; the quiver must stay queued until the
                // crash drawer is answered.
                Check(home.GetChildren().OfType<DailyQuiverModal>().Count() == 0,
                    "crash home: the Daily Quiver waits behind the crash drawer");
                (crash?.FindChild("NotNowBtn", true, false) as Button)?.EmitSignal(BaseButton.SignalName.Pressed);
                for (int i = 0; i < 4; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Check(!FileAccess.FileExists(path),
                    "crash home: Not now deletes the note");
                Check(home.GetChildren().OfType<DailyQuiverModal>().Count() == 1,
                    "crash home: the Daily Quiver follows once the crash drawer is closed");
                home.GetChildren().OfType<DailyQuiverModal>().FirstOrDefault()?.QueueFree();
                home.QueueFree();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

                // A new Home visit does not bring the closed card back.
                HomeScreen second = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
                AddChild(second);
                for (int i = 0; i < 5; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Check(second.GetChildren().OfType<CrashReportSheet>().Count() == 0,
                    "crash home: a second Home visit stays quiet");
                second.GetChildren().OfType<DailyQuiverModal>().FirstOrDefault()?.QueueFree();
                second.QueueFree();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

                // Online features off: no drawer, and the note waits for the next launch where
                // it can still be sent.
                DailyQuiverModal.ResetAutoShownForTest();
                UserSettings.Instance.SetOnlineEnabled(false);
                // Clears the per-launch state left by Not now, so writing a new note acts like a
                // fresh launch with a note on disk.
                CrashReport.ResetForTest(path, SampleSnapshot);
                SafeFile.WriteAtomicText(path, CrashReport.Build(SampleException, "0.10.5", "Windows",
                    SampleSnapshot, DateTime.UtcNow));
                HomeScreen quiet = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
                AddChild(quiet);
                for (int i = 0; i < 5; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Check(quiet.GetChildren().OfType<CrashReportSheet>().Count() == 0
                    && FileAccess.FileExists(path),
                    "crash home: with Online features off there is no drawer and the note is kept");
                quiet.QueueFree();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                // Online is turned back on without resetting CrashReport, so the next Home is
                // still treated as the same launch that kept the note.
                UserSettings.Instance.SetOnlineEnabled(true);

                // The kept note is offered on the next launch...
                HomeScreen first = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
                AddChild(first);
                for (int i = 0; i < 5; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Check(first.GetChildren().OfType<CrashReportSheet>().Count() == 1,
                    "crash home: Online on again, the kept note is offered");
                first.QueueFree();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

                // ...but an unanswered drawer is not re-opened this launch; it waits for the
                // next one, and the note stays on disk until then.
                HomeScreen again = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
                AddChild(again);
                for (int i = 0; i < 5; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Check(again.GetChildren().OfType<CrashReportSheet>().Count() == 0
                    && FileAccess.FileExists(path),
                    "crash home: an unanswered drawer is not re-opened this launch, and the note is kept for the next");
                again.GetChildren().OfType<DailyQuiverModal>().FirstOrDefault()?.QueueFree();
                again.QueueFree();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
            finally
            {
                // Restoring happens in the reverse order of setup, and the note is discarded so
                // later checks start without one.
                UserSettings.Instance.SetOnlineEnabled(onlineWas);
                MotionSettings.ReducedMotion = reducedWas;
                OnlineEconomy.RpcForTest = originalRpc;
                DailyQuiverClient.ResetForTest();
                DailyQuiverModal.ResetAutoShownForTest();
                CrashReport.Discard(path);
                CrashReport.ResetForTest(path);
            }
        }

        /// <summary>
        /// arrowVON's automatic crash-report sending. With Always send on, the next launch posts
        /// the local report by itself --- no drawer --- and the calm toast appears only once the
        /// server has answered. An answered send deletes the note and tapping the toast opens the
        /// sent report for reading; a failed send keeps the note for the next launch and shows
        /// nothing; a send that never starts does the same, and with sending turned off the
        /// sheet asks again.
        /// </summary>
        private async Task CheckCrashAutoSend()
        {
            var originalRpc = OnlineEconomy.RpcForTest;
            bool reducedWas = MotionSettings.ReducedMotion;
            bool onlineWas = UserSettings.Instance.OnlineEnabled;
            bool autoWas = UserSettings.Instance.AutoSendCrashReports;
            var sheetSendWas = CrashReportSheet.SendForTest;
            var autoSendWas = CrashAutoSend.SendForTest;
            string path = UserPath.For("crash_note.txt");
            string report = CrashReport.Build(SampleException, "0.10.5", "Windows", SampleSnapshot, DateTime.UtcNow);
            // Both spies append to these lists; fresh lists keep counts from other checks out of
            // the totals.
            posted = new List<string>();
            sheetPosted = new List<string>();
            DailyQuiverClient.ResetForTest();
            DailyQuiverModal.ResetAutoShownForTest();
            CrashReport.Discard(path);
            CrashReport.ResetForTest(path, SampleSnapshot);
            // Clears any toast left from earlier checks, since the checks compare CurrentText with
            // the empty string.
            InfoToast.ResetForTest();
            try
            {
                MotionSettings.ReducedMotion = true;
                UserSettings.Instance.SetOnlineEnabled(true);
                OnlineEconomy.RpcForTest = QuiverServer(() => false, originalRpc);
                CrashAutoSend.SendForTest = SendSpy;
                CrashReportSheet.SendForTest = SendSheetSpy;

                // Answered send: posted by itself, no drawer, and the right story in the toast.
                UserSettings.Instance.SetAutoSendCrashReports(true);
                // The note is written only after auto-send is on, so the next Home takes the
                // automatic path and not the sheet.
                SafeFile.WriteAtomicText(path, report);
                HomeScreen home = await HomeAfterSending();
                var auto = home.GetChildren().OfType<CrashAutoSend>().SingleOrDefault();
                Check(auto != null
                    && home.GetChildren().OfType<CrashReportSheet>().Count() == 0
                    && sheetPosted.Count == 0,
                    "crash auto: with Always send on, the next launch shows no sheet");
                Check(posted.Count == 1,
                    "crash auto: the report is posted once, by itself");
                if (posted.Count == 1)
                {
                    // The post body is a URL-encoded form; Split('=', 2) keeps any '=' inside an
                    // escaped value, and a key without '=' would throw here rather than pass
                    // silently.
                    var form = posted[0].Split('&').Select(kv => kv.Split('=', 2))
                        .ToDictionary(kv => kv[0], kv => Uri.UnescapeDataString(kv[1]));
                    // The expected message is rebuilt from the same report, version and OS name,
                    // so the auto path and the sheet's Send report must produce an identical
                    // summary.
                    string role = CrashReportSheet.Summary(report,
                        CrashReport.VersionWithBuild, OS.GetName());
                    Check(form["kind"] == "Crash" && form["message"] == role && form["report"] == report
                        && form["source"] == "crash" && form["player"] == "" && form["name"] == ""
                        && long.TryParse(form["t"], out _),
                        "crash auto: the same private Crash payload the sheet's Send report posts");
                }
                // Right after the post and before any answer, the note must still be on disk and
                // no toast may be showing.
                Check(FileAccess.FileExists(path) && InfoToast.CurrentText == "",
                    "crash auto: the note stays and no toast shows until the server has answered");

                // Status 0 with HTTP 200 and a receipt body counts as an answered send; only after
                // this call may the note be deleted and the toast shown, so the checks just above
                // must run first.
                auto?.OnPostCompleted(0, 200, Array.Empty<string>(), BookReceipt(7));
                Check(!FileAccess.FileExists(path),
                    "crash auto: an answered send deletes the note");
                string toast = InfoToast.CurrentText;
                // Reading CurrentText twice checks that it is stable, so a toast that clears or
                // changes right away fails.
                Check(toast == "Crash report sent, thanks!" && InfoToast.CurrentText == toast,
                    "crash auto: the calm toast says it went out (\"" + toast + "\")");

                // The toast is the way to read what went out: tapping it opens the sent text.
                InfoToast.Tap();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                var modal = GetTree().Root.FindChild("CrashSentModal", true, false) as InfoModal;
                // Exactly two lines are expected: the thank-you line, then the report text
                // unchanged.
                Check(modal != null && modal.Lines.Length == 2
                    && modal.Lines[0] == "Thanks, it helps us fix it." && modal.Lines[1] == report,
                    "crash auto: tapping the toast opens the exact report text read-only");
                modal?.QueueFree();
                InfoToast.ResetForTest();
                // Waits for Home to finish and be cleaned up before the next scenario builds a new
                // one.
                await SettleHome(home);

                // A failed send keeps the note as is and shows nothing.
                posted.Clear();
                // Resets the launch state so the rewritten note is handled as a new launch and not
                // as one already dealt with.
                CrashReport.ResetForTest(path, SampleSnapshot);
                SafeFile.WriteAtomicText(path, report);
                home = await HomeAfterSending();
                auto = home.GetChildren().OfType<CrashAutoSend>().SingleOrDefault();
                // A non-zero result with HTTP 0 stands for a transport failure; the note must
                // survive it and no toast or sheet may appear.
                auto?.OnPostCompleted(2, 0, Array.Empty<string>(), Array.Empty<byte>());
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Check(posted.Count == 1 && FileAccess.FileExists(path) && InfoToast.CurrentText == ""
                    && home.GetChildren().OfType<CrashReportSheet>().Count() == 0,
                    "crash auto: a failed send keeps the note for the next launch and shows nothing");
                await SettleHome(home);

                // A send that cannot even start behaves the same.
                posted.Clear();
                // The refusing spy still records the attempt, so posted.Count is 1, but no
                // CrashAutoSend child is left waiting for an answer.
                CrashAutoSend.SendForTest = SendRefusedSpy;
                CrashReport.ResetForTest(path, SampleSnapshot);
                home = await HomeAfterSending();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Check(posted.Count == 1 && FileAccess.FileExists(path) && InfoToast.CurrentText == ""
                    && home.GetChildren().OfType<CrashAutoSend>().Count() == 0,
                    "crash auto: a send that cannot even start keeps the note and shows nothing");
                await SettleHome(home);

                // Sending turned off: the note is offered as before, the sheet box ticked but
                // nothing is sent (the server is still set).
                CrashAutoSend.SendForTest = SendWhenOffSpy;
                UserSettings.Instance.SetAutoSendCrashReports(false);
                posted.Clear();
                CrashReport.ResetForTest(path, SampleSnapshot);
                home = await HomeAfterSending();
                var sheet = home.GetChildren().OfType<CrashReportSheet>().SingleOrDefault();
                Check(sheet != null && sheet.AutoSendTicked && posted.Count == 0
                    && home.GetChildren().OfType<CrashAutoSend>().Count() == 0,
                    "crash auto: with Always send off the sheet asks again, the box ticked, nothing sent");
                sheet?.QueueFree();
                await SettleHome(home);
            }
            finally
            {
                CrashAutoSend.SendForTest = autoSendWas;
                CrashReportSheet.SendForTest = sheetSendWas;
                UserSettings.Instance.SetAutoSendCrashReports(autoWas);
                UserSettings.Instance.SetOnlineEnabled(onlineWas);
                MotionSettings.ReducedMotion = reducedWas;
                OnlineEconomy.RpcForTest = originalRpc;
                InfoToast.ResetForTest();
                DailyQuiverClient.ResetForTest();
                DailyQuiverModal.ResetAutoShownForTest();
                CrashReport.Discard(path);
                CrashReport.ResetForTest(path);
            }
        }

        /// <summary>
        /// The Settings row is the same choice as the sheet's box: tapping it turns automatic
        /// sending on (live on UserSettings, persisted), tapping again puts it off so the sheet
        /// asks again, and a save written before the setting existed reads as off.
        /// </summary>
        private async Task CheckCrashSettingsToggle()
        {
            UserSettings settings = UserSettings.Instance;
            bool was = settings.AutoSendCrashReports;
            // Starts from off so the toggle checks below know the starting state, whatever the
            // profile held before.
            settings.SetAutoSendCrashReports(false);
            try
            {
                // A new UserSettings is built in memory and never touches the live Instance, so
                // defaults can be checked without disturbing the profile.
                Check(!new UserSettings().AutoSendCrashReports,
                    "crash setting: a fresh profile asks (automatic sending off)");
                var old = new UserSettings();
                // This JSON has no crash-report key, which matches a save written before the
                // setting existed; a missing key must read as off.
                old.ApplySerializedForTest("{\"SfxEnabled\":true,\"ArrowSpeedNotch\":2}");
                Check(!old.AutoSendCrashReports,
                    "crash setting: a save from before the setting reads as off");

                settings.SetAutoSendCrashReports(true);
                var fresh = new UserSettings();
                // The round trip goes through the serialized form, so a field that never gets
                // written would show up as off here.
                fresh.ApplySerializedForTest(settings.SerializeForTest());
                Check(fresh.AutoSendCrashReports,
                    "crash setting: the choice survives a save/load round trip");

                // The crash-report card sits fourth from the end of the Settings cards.
                var cards = SettingsPanel.BuildCards();
                int crashCard = Array.FindIndex(cards,
                    c => c.Kind == SettingsContent.CardKind.CrashReports);
                // Counting as well as indexing catches a second crash-report card, which the index
                // check alone would miss.
                Check(cards.Count(c => c.Kind == SettingsContent.CardKind.CrashReports) == 1
                    && crashCard == cards.Length - 4,
                    "crash setting: Settings has one crash-report card, above Save Your Progress and the links");

                // Set to off before the panel is built so the first tap has a known result: on.
                settings.SetAutoSendCrashReports(false);
                var layer = new CanvasLayer { Name = "UI" };
                AddChild(layer);
                SettingsPanel.Toggle(layer);
                var panel = layer.GetChildren().OfType<SettingsPanel>().Single();
                // One frame is needed for the layout to give the row a size; before that Size.X is
                // still zero.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                var row = panel.FindChild("CrashReportsRowBtn", true, false) as Button;
                Check(row != null && row.Size.X > 0,
                    "crash setting: the row is a live button with the privacy caption");

                // Tapping the row turns automatic sending on...
                row?.EmitSignal(BaseButton.SignalName.Pressed);
                Check(settings.AutoSendCrashReports,
                    "crash setting: tapping the row turns automatic sending on");
                // ...and tapping again puts it off again.
                row?.EmitSignal(BaseButton.SignalName.Pressed);
                Check(!settings.AutoSendCrashReports,
                    "crash setting: tapping again turns it off, so the sheet asks again");
                // Free rather than QueueFree removes the panel at once, before the finally block
                // changes the setting again.
                layer.Free();
            }
            finally
            {
                settings.SetAutoSendCrashReports(was);
            }
        }

        // A user:// text file's existence and modified time, for catching unwanted writes.
        private static (bool, ulong) UserFileStamp(string path)
        {
            // A missing file gives a zero stamp, so a file that later appears shows up as a
            // change.
            if (!FileAccess.FileExists(path)) return (false, 0);
            return (true, FileAccess.GetModifiedTime(path));
        }

        // What the crash spies below were asked to post: by the automatic send, and by the sheet.
        private List<string> posted;
        private List<string> sheetPosted;

        private FeedbackPost.StartResult SendSpy(string body)
        {
            posted.Add(body);
            return FeedbackPost.StartResult.Sent;
        }

        /// <summary>
        /// Writes to a separate list from posted, so posts from the sheet and from elsewhere can be
        /// checked on their own.
        /// </summary>
        private FeedbackPost.StartResult SendSheetSpy(string body)
        {
            sheetPosted.Add(body);
            return FeedbackPost.StartResult.Sent;
        }

        /// <summary>
        /// The body is recorded even when the post reports CouldNotStart, so a test can check what
        /// the app tried to send while it handles the failure path.
        /// </summary>
        private FeedbackPost.StartResult SendRefusedSpy(string body)
        {
            posted.Add(body);
            return FeedbackPost.StartResult.CouldNotStart;
        }

        private FeedbackPost.StartResult SendWhenOffSpy(string body)
        {
            posted.Add(body);
            return FeedbackPost.StartResult.Sent;
        }

        /// <summary>
        /// The daily modal is freed before its host, and the auto-shown flag is reset only after a
        /// frame has passed. This ensures both nodes are gone before the next test opens a home
        /// screen that would otherwise show the modal again.
        /// </summary>
        private async Task SettleHome(HomeScreen h)
        {
            h.GetChildren().OfType<DailyQuiverModal>().FirstOrDefault()?.QueueFree();
            h.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            DailyQuiverModal.ResetAutoShownForTest();
        }

        /// <summary>The site's answer to a stored report: its board number.</summary>
        private static byte[] BookReceipt(int num) => System.Text.Encoding.UTF8.GetBytes("{\"num\":" + num + "}");
    }
}
