using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;


namespace ArrowFlow.Tests
{
    // Moved here from AutoFlowTest.LiveLadder.cs, which stays out of the build (README, "Test files out of the Godot build"):
    // these members are used by test files that compile.
    public partial class AutoFlowTest : Node
    {
        /// <summary>
        /// User Settings → Save Your Progress. Offline the row toasts that it needs a
        /// connection (never "Coming soon"); online it opens <see cref="LinkDeviceSheet"/> on
        /// its choices (no code asked for until "Show my code" is pressed), "Enter a code"
        /// opens the number entry field, and "Show my code" asks the server and shows the code.
        /// With other devices "Sign out others" shows under the two rows: it asks first, Keep
        /// sends nothing, and the confirm signs the other devices out. A device that joined
        /// through a code less than a day ago hides the pill; 25 hours later, or with a bad or
        /// missing saved time, it shows again.
        /// </summary>
        private async Task CheckLinkSettingsRow()
        {
            // The shared "Show my code" / "Enter a code" rows: the wording holds, and both
            // rows sit inside the column however long the translation runs.
            CheckLinkLabelsFit();
            var host = new Godot.Control { Name = "LinkSettingsHost", Size = new Godot.Vector2(720f, 1280f) };
            AddChild(host);
            InfoToast.ResetForTest();
            // Remember the switch so it can be put back at the end.
            bool onlineWas = UserSettings.Instance.OnlineEnabled;
            UserSettings.Instance.SetOnlineEnabled(true);

            // Offline: no network on this run, so the press is told how to try again.
            SettingsPanel.Toggle(host, false);
            var offline = host.GetChildren(false).OfType<SettingsPanel>().Single();
            var pillButton = offline.FindChild("SaveProgressRowBtn", recursive: true, owned: false) as Godot.Button;
            Check(pillButton != null, "settings link: the Save Your Progress row has a button");
            Press(pillButton);
            // No sheet may open offline; a sheet here would mean the row ignored the connection
            // state.
            Check(!host.GetChildren(false).OfType<LinkDeviceSheet>().Any() && InfoToast.CurrentText == "Not connected — try again later",
                "settings link: offline, the row toasts that it needs a connection (not \"Coming soon\")");

            // Online with one device: the row opens the sheet on its choices (no code until
            // "Show my code" is pressed) and asks how many devices the account has.
            var script = new LinkScript { Devices = 1 };
            try
            {
                Press(pillButton);
                var sheet = host.GetChildren(false).OfType<LinkDeviceSheet>().SingleOrDefault();
                // The sheet must start on its choices with no "link_create_code" request sent; a
                // code is asked for only after "Show my code" is pressed.
                Check(sheet != null && sheet.Kind == LinkMode.Choose && sheet.Current == LinkDeviceSheet.Stage.Choose && script.Count("link_create_code") == 0,
                    "settings link: the row opens the sheet on its choices, asking for no code yet");
                Check(script.Count("link_status") == 1 && LinkDeviceClient.KnownDevices == 1 && !LinkButton(sheet, "SignOutBtn").Visible,
                    "settings link: the sheet asks for the device count; one device shows \"Devices: 1\" and no Sign out pill");
                // "Enter a code" opens the entry field (number keypad), still without asking for a code.
                Press(LinkButton(sheet, "EnterRowBtn"));
                Check(sheet.Current == LinkDeviceSheet.Stage.Entry && sheet.Kind == LinkMode.EnterCode && sheet.Input != null
                    && sheet.Input.VirtualKeyboardType == Godot.LineEdit.VirtualKeyboardTypeEnum.Number && script.Count("link_create_code") == 0,
                    "settings link: \"Enter a code\" opens the entry field (number keypad)");
                // Both Close and CloseDrawer run, and a frame passes, so the sheet is gone before
                // the pill is pressed again.
                sheet.Close();
                CloseDrawer(sheet);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

                // "Show my code": asks the server for a code and shows it.
                Press(pillButton);
                // Skipping sheets queued for deletion matters because Close only queues the old
                // sheet, and Single would throw if the previous one were still counted.
                sheet = host.GetChildren(false).OfType<LinkDeviceSheet>().Single(m => !m.IsQueuedForDeletion());
                Press(LinkButton(sheet, "ShowRowBtn"));
                Check(sheet.Current == LinkDeviceSheet.Stage.Showing && script.Count("link_create_code") == 1 && LinkCode.Format(sheet.Code) == "1234-5678",
                    "settings link: \"Show my code\" asks the server and shows the code");
                sheet.Close();
                CloseDrawer(sheet);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
            finally
            {
                // The script is disposed in finally so a failed check does not leave the next
                // block talking to the old scripted server.
                script.Dispose();
            }

            // Online with two or more devices: the pill stacks under the two rows, showing the count.
            script = new LinkScript { Devices = 3 };
            try
            {
                Press(pillButton);
                var sheet = host.GetChildren(false).OfType<LinkDeviceSheet>().Single(m => !m.IsQueuedForDeletion());
                var pill = LinkButton(sheet, "SignOutBtn");
                Check(LinkDeviceClient.KnownDevices == 3 && LinkDeviceSheet.DevicesLine(3) == "Devices: 3" && pill.Visible,
                    "settings link: with other devices, \"Sign out others\" shows beside \"Devices: 3\"");
                // The rows are checked in order from top to bottom, and the first row is at least
                // 72 pixels tall however long the text runs.
                Check(LinkButton(sheet, "ShowRowBtn").Position.Y < LinkButton(sheet, "EnterRowBtn").Position.Y
                    && LinkButton(sheet, "EnterRowBtn").Position.Y < pill.Position.Y && LinkButton(sheet, "ShowRowBtn").Size.Y >= 72f,
                    "settings link: the rows run Show my code, Enter a code, Devices");
                // The confirm first: nothing sent, then Keep sends nothing,
                // then the confirm's Sign out ends the other devices (a success toast
                // "Other devices signed out", "Devices: 1", the pill gone).
                Press(pill);
                var dialog = sheet.GetChildren(false).OfType<ConfirmModal>().SingleOrDefault();
                Check(dialog != null && dialog.Title == "Sign out other devices?" && script.Count("link_sign_out_others") == 0,
                    "settings link: Sign out others asks first and sends nothing yet");
                // Pressing Keep must close the dialog before the next pill press, so the frame
                // wait lets the cancelled modal leave the tree and the later lookup finds only the
                // new one.
                dialog!.OnCancel(); await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Check(script.Count("link_sign_out_others") == 0, "settings link: Keep sends nothing");
                Press(pill);
                // The first modal can still sit in the tree after Keep, so only the one not queued
                // for deletion is confirmed.
                sheet.GetChildren(false).OfType<ConfirmModal>().Single(c => !c.IsQueuedForDeletion()).OnConfirm();
                // The request must carry this device's id, so only the other devices are signed
                // out.
                Check(script.Count("link_sign_out_others") == 1 && script.Last("link_sign_out_others").GetProperty("device_id").GetString() == LinkTestDevice
                    && LinkDeviceClient.KnownDevices == 1 && InfoToast.CurrentText == "Other devices signed out" && !pill.Visible,
                    "settings link: Sign out ends the other devices, the count drops to 1, the pill goes and a toast says so");
                sheet.Close();
                CloseDrawer(sheet);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
            finally
            {
                script.Dispose();
            }

            // A device that joined through a code less than a day ago hides "Sign out others";
            // 25 hours later, or with a bad or missing saved time, the pill shows again.
            script = new LinkScript { Devices = 3 };
            try
            {
                var now = new DateTimeOffset(2026, 10, 5, 12, 0, 0, TimeSpan.Zero);
                // Redeeming the code must answer as linked, so Switch records a join at `now` for
                // the checks that follow.
                script.Redeem = _ => LinkScript.Ok("{\"name\":\"V\",\"linked\":true}");
                LinkDeviceClient.UtcNowForTest = () => now;
                // The callback is ignored because the check only needs the join time that Switch
                // saves.
                LinkDeviceClient.Switch("12345678", _ => { });
                Check(LinkDeviceClient.JoinedRecently(), "link fresh: a code join is remembered");
                Press(pillButton);
                var fresh = host.GetChildren(false).OfType<LinkDeviceSheet>().Single(m => !m.IsQueuedForDeletion());
                Check(LinkDeviceClient.KnownDevices == 3 && !LinkButton(fresh, "SignOutBtn").Visible,
                    "link fresh: a device linked just now hides \"Sign out others\"");
                fresh.Close();
                CloseDrawer(fresh);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

                // Moving the shared clock forward 25 hours lands past the one-day window; because
                // the lambda captured `now`, the client sees the new time without being set again.
                now = now.AddHours(25);
                Check(!LinkDeviceClient.JoinedRecently(), "link fresh: 25 h later the join no longer counts");
                // The device count from the earlier sheet is dropped so this press asks the server
                // again instead of reusing the old status.
                LinkDeviceClient.ForgetStatusForTest();
                Press(pillButton);
                fresh = host.GetChildren(false).OfType<LinkDeviceSheet>().Single(m => !m.IsQueuedForDeletion());
                Check(LinkButton(fresh, "SignOutBtn").Visible, "link fresh: 25 h later \"Sign out others\" shows");
                fresh.Close();
                CloseDrawer(fresh);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

                // Writing text that is not a time makes the saved join time unreadable, and the
                // check below expects that to count as no recent join.
                using (var file = Godot.FileAccess.Open(LinkDeviceClient.JoinedAtPathForTest, Godot.FileAccess.ModeFlags.Write))
                {
                    file.StoreString("garbage");
                }
                // The remembered join time is dropped so the next check reads the file again
                // instead of a value kept from before.
                LinkDeviceClient.ForgetJoinedForTest();
                Check(!LinkDeviceClient.JoinedRecently(), "link fresh: a bad saved value shows the button");
                // With the file gone the join time is missing, which must also show the pill.
                DirAccess.RemoveAbsolute(LinkDeviceClient.JoinedAtPathForTest);
                LinkDeviceClient.ForgetJoinedForTest();
                Check(!LinkDeviceClient.JoinedRecently(), "link fresh: a missing value shows the button");
            }
            finally
            {
                script.Dispose();
            }

            // Toggling again closes the panel before the online switch and host are restored.
            SettingsPanel.Toggle(host, false);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            UserSettings.Instance.SetOnlineEnabled(onlineWas);
            host.QueueFree();
            InfoToast.ResetForTest();
        }

        /// <summary>
        /// A sign-in asks the server with an acknowledgement: nothing is shown when nobody
        /// joined, and a toast (with the device count known) when another device did.
        /// </summary>
        private void CheckLinkJoinedNotice()
        {
            InfoToast.ResetForTest();
            using (var quiet = new LinkScript { Joined = false })
            {
                LinkDeviceClient.CheckJoinedNotice();
                // Even when nobody joined, exactly one status request goes out and it carries ack;
                // no toast text is shown.
                Check(quiet.Count("link_status") == 1 && quiet.Last("link_status").GetProperty("ack").GetBoolean() && InfoToast.CurrentText == "",
                    "joined notice: a sign-in asks with ack, and shows nothing when nobody joined");
            }
            using (var joined = new LinkScript { Joined = true, Devices = 2 })
            {
                LinkDeviceClient.CheckJoinedNotice();
                Check(InfoToast.CurrentText == "A new device joined your account." && LinkDeviceClient.KnownDevices == 2,
                    "joined notice: another device joined, so the toast says so (and the count is known)");
            }
            InfoToast.ResetForTest();
        }

        private static List<LiveLeagueEntry> LadderEntries(params (string, long)[] rows)
        {
            // Ranks are numbered from 1 in the order the rows are given.
            return rows.Select((r, i) => new LiveLeagueEntry(i + 1, r.Item1, r.Item2, false, 0L, 0, 0, false)).ToList();
        }
    }
}
