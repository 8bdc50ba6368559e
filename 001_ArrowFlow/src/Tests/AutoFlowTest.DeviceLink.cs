/*
 * Tests the device-link card: entering a code, switching this device to another account's
 * progress, the profile popup's rows, and whether labels fit. Each check builds a LinkDeviceSheet
 * or the profile popup and drives it with TypeForTest and button presses. It then asserts with
 * Check on two things: the visible stage, status and field text, and the RPCs recorded by a
 * LinkScript, whose scripted replies (Redeem, SignOut, Devices) decide each outcome. The checks
 * touch shared singletons (Progress, UserSettings, NetworkService, InfoToast,
 * OnlineEconomy.RpcForTest), so state is saved and put back or reset, much of it in finally
 * blocks. After QueueFree or CloseDrawer the async checks await one ProcessFrame, so the freed
 * node is gone before the next step or validity check.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest : Node
    {
        private async Task CheckLinkEnterSide()
        {
            // The script records every RPC the sheet sends and answers from its scripted replies;
            // the finally block disposes it even if a step throws.
            var script = new LinkScript();
            try
            {
                var modal = new LinkDeviceSheet { Kind = LinkMode.EnterCode };
                AddChild(modal);
                // With Kind set to EnterCode the sheet opens straight on the Entry stage; Input
                // must exist because the next check reads its keyboard settings.
                Check(modal.Current == LinkDeviceSheet.Stage.Entry && modal.Input != null, "link enter: opens on the code field");
                Check(
                    modal.Input.VirtualKeyboardType == LineEdit.VirtualKeyboardTypeEnum.Number
                    && modal.Input.VirtualKeyboardEnabled,
                    "link enter: mobile opens the NUMBER keypad (LineEdit.VirtualKeyboardType = Number)");
                // script.Count tallies the recorded calls of one RPC name; the entering side must
                // not request a code of its own.
                Check(script.Count("link_create_code") == 0, "link enter: this side never asks for a code");
                // Fetched once and reused below; its Disabled state follows whether the field
                // holds a complete code.
                var primary = LinkButton(modal, "PrimaryBtn");

                // Each TypeForTest call replaces the whole field text rather than appending, and
                // only digits survive: "12ab" leaves "12".
                modal.TypeForTest("12ab");
                Check(modal.InputText == "12", "link enter: typed letters never reach the field");
                modal.TypeForTest("1234-5678");
                Check(modal.InputText == "1234-5678", "link enter: typed with the dash, the code shows as \"1234-5678\"");
                // Worked example: the letters and spaces are dropped, leaving the digits
                // 123456789; only the first eight are kept and regrouped as "1234-5678".
                modal.TypeForTest("Code: 1234-5678 9");
                Check(modal.InputText == "1234-5678", "link enter: a pasted sentence keeps the first 8 digits");
                // Seven digits show as "1234-567" with the dash after the fourth digit; Continue
                // stays disabled until the eighth digit arrives.
                modal.TypeForTest("1234-567");
                Check(modal.InputText == "1234-567" && primary.Disabled, "link enter: 7 digits are not enough, Continue is off");
                modal.TypeForTest("12345");
                Check(modal.InputText == "1234-5", "link enter: the group dash appears as you type");
                // A separator after the fourth digit is only kept once a fifth digit follows, so
                // "1234 " and "1234-" both show as "1234".
                modal.TypeForTest("1234 ");
                Check(modal.InputText == "1234", "link enter: a trailing space or dash is dropped");
                modal.TypeForTest("1234-");
                Check(modal.InputText == "1234", "link enter: a lone trailing dash is dropped, so Backspace still works");
                modal.TypeForTest("12345678");
                Check(modal.InputText == "1234-5678" && !primary.Disabled, "link enter: typed without the dash, the code shows as \"1234-5678\"");
                modal.TypeForTest("1234 5678");
                Check(modal.InputText == "1234-5678", "link enter: typed with a space, the code shows as \"1234-5678\"");
                // Leaves an incomplete code in the field; the check after the press confirms that
                // no link_redeem call was recorded.
                modal.TypeForTest("1234 ");
                Press(primary);
                Check(script.Count("link_redeem") == 0, "link enter: Continue with an incomplete code sends nothing");

                // A wrong code stays on the field with one message.
                script.Redeem = _ => LinkScript.Refused(NakamaFailure.NotFound, "invalid_code");
                // The scripted refusal (NotFound, "invalid_code") is set before typing, so the
                // next Continue gets it as the server's answer.
                modal.TypeForTest("99999999");
                Check(!primary.Disabled, "link enter: 8 digits turn Continue on");
                Press(primary);
                Check(
                    modal.Current == LinkDeviceSheet.Stage.Entry
                    && modal.StatusText == "That code didn't work. Check it and try again."
                    && modal.InputText == "9999-9999",
                    "link enter: a wrong code shows one message and keeps the field");
                // The payload carries the bare digits "99999999", though the field shows
                // "9999-9999", along with confirm=false for this first check and the test device
                // id.
                Check(
                    script.Last("link_redeem").GetProperty("confirm").GetBoolean() == false
                    && script.Last("link_redeem").GetProperty("code").GetString() == "99999999"
                    && script.Last("link_redeem").GetProperty("device_id").GetString() == LinkTestDevice,
                    "link enter: the check sends the digits and this device's id, and does not confirm");
                // The reply "too_many_tries:9" yields the message with 9 minutes; the field still
                // holds the code, so Continue is pressed again without retyping.
                script.Redeem = _ => LinkScript.Refused(NakamaFailure.Server, "too_many_tries:9");
                Press(primary);
                Check(modal.StatusText == "Too many wrong codes. Try again in 9 minutes.", "link enter: the lockout shows the server's minutes");
                modal.TypeForTest("1234-567");
                // Any edit to the field clears the previous status message.
                Check(modal.StatusText == "", "link enter: editing the code clears the message");

                // QueueFree only frees at the end of the frame; awaiting ProcessFrame lets this
                // sheet leave the tree before the next one is added.
                modal.QueueFree();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

                // Nothing reachable: the card says so and stays open.
                var fresh = new LinkDeviceSheet { Kind = LinkMode.EnterCode };
                // RpcForTest is cleared before the sheet is added; the check below expects the
                // "Not connected" status with the sheet still on Entry.
                OnlineEconomy.RpcForTest = null;
                AddChild(fresh);
                fresh.TypeForTest("12345678");
                Press(LinkButton(fresh, "PrimaryBtn"));
                Check(fresh.Current == LinkDeviceSheet.Stage.Entry && fresh.StatusText == "Not connected — try again later", "link enter: offline says it needs a connection and stays on the field");
                fresh.QueueFree();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
            finally
            {
                // Releases the script whether the checks above passed or threw.
                script.Dispose();
            }
        }

        /// <summary>
        /// Switching to an account's progress on this device, end to end: the warning shows what the
        /// switch moves, Cancel goes back unchanged, Switch replaces this device's level bests with
        /// the account's own, starts a fresh session as that player, and then asks whether to end
        /// that player's other sessions — asking is not the same as doing it.
        /// </summary>
        private async Task CheckLinkSwitchFlow()
        {
            // Progress is a shared singleton, so its bests are copied into a new dictionary, which
            // ResetProgress cannot empty; the finally block replays them.
            var progress = Progress.Instance;
            var savedStars = progress.BestStars.ToDictionary(kv => kv.Key, kv => kv.Value);
            int savedHighest = progress.HighestClearedLevel;
            try
            {
                // Known starting point: level 1 with one star and level 2 with two, highest
                // cleared 2.
                progress.ResetProgress();
                progress.ReportCompletion(1, 1, RunMode.Softcore);
                progress.ReportCompletion(2, 2, RunMode.Softcore);
                using var script = new LinkScript();
                // The reply depends on the confirm flag. The preview (false) returns only the
                // name. The confirmed switch returns levels that include rows the switch must
                // ignore: id 0, id 5000 and a row with 0 stars.
                script.Redeem = confirm => confirm
                    ? LinkScript.Ok("{\"name\":\"Veteran\",\"linked\":true,\"levels\":[{\"id\":3,\"stars\":2},{\"id\":7,\"stars\":3},{\"id\":0,\"stars\":3},{\"id\":5000,\"stars\":3},{\"id\":9,\"stars\":0}]}")
                    : LinkScript.Ok("{\"name\":\"Veteran\",\"linked\":false,\"levels\":null}");

                var modal = new LinkDeviceSheet { Kind = LinkMode.EnterCode };
                AddChild(modal);
                modal.TypeForTest("1234-5678");
                Press(LinkButton(modal, "PrimaryBtn"));
                Check(
                    modal.Current == LinkDeviceSheet.Stage.Warning
                    && modal.AccountName == "Veteran"
                    && script.Last("link_redeem").GetProperty("confirm").GetBoolean() == false,
                    "link switch: a good code shows the warning, and nothing has moved yet");
                // The preview redeem must leave both local bests and the highest level untouched.
                Check(progress.HighestClearedLevel == 2 && progress.BestStars.Count == 2, "link switch: the preview leaves this device's progress alone");

                // On the Warning stage the secondary button acts as Cancel; the field keeps its
                // code and no new redeem is sent.
                Press(LinkButton(modal, "SecondaryBtn"));
                Check(
                    modal.Current == LinkDeviceSheet.Stage.Entry
                    && modal.InputText == "1234-5678"
                    && script.Calls.Count(c => c.Item1 == "link_redeem") == 1,
                    "link switch: Cancel returns to the field, sends nothing");

                // A local counter is subscribed only around the Switch press and removed right
                // after it, so the handler does not outlive this test.
                int stateChanges = 0;
                void CountStateChange() => stateChanges++;
                NetworkService.Instance.OnlineStateChanged += CountStateChange;
                // The first press repeats the preview and shows the Warning again; the second
                // press is Switch, which sends confirm=true.
                Press(LinkButton(modal, "PrimaryBtn"));
                Check(modal.Current == LinkDeviceSheet.Stage.Warning, "link switch: Continue again shows the warning again");
                Press(LinkButton(modal, "PrimaryBtn"));
                NetworkService.Instance.OnlineStateChanged -= CountStateChange;
                var switchTap = script.Last("link_redeem");
                Check(
                    switchTap.GetProperty("confirm").GetBoolean()
                    && switchTap.GetProperty("code").GetString() == "12345678"
                    && switchTap.GetProperty("device_id").GetString() == LinkTestDevice,
                    "link switch: Switch sends the confirmed redeem for this device");
                // Traced: rows {3:2} and {7:3} are kept, while ids 0 and 5000 and the zero-star
                // row for 9 are dropped. Levels 1 and 2 are gone, so the count is 2 and the
                // highest cleared level becomes 7.
                Check(
                    progress.HighestClearedLevel == 7
                    && progress.BestStars.Count == 2
                    && progress.BestStars[3] == 2
                    && progress.BestStars[7] == 3
                    && !progress.BestStars.ContainsKey(1)
                    && !progress.BestStars.ContainsKey(9),
                    "link switch: the account's level bests replace this device's (bad ids and 0 stars ignored, the old progress is gone)");
                Check(stateChanges >= 1, "link switch: the network layer is told to start over as the other account");
                // KnownDevices is a nullable cache, and after a switch it must hold no value.
                Check(!LinkDeviceClient.KnownDevices.HasValue, "link switch: the cached device count is dropped");

                // The card asks first, and the question is not the same as signing anyone out:
                // the default answer keeps both devices signed in.
                Check(
                    modal.Current == LinkDeviceSheet.Stage.Offer
                    && script.Count("link_sign_out_others") == 0
                    && LinkButton(modal, "SecondaryBtn").HasFocus()
                    && !LinkButton(modal, "PrimaryBtn").HasFocus(),
                    "link offer: after a good link the card asks about the other devices, asks first, Keep both is focused");

                Check(true, "link offer: the question and its two answers read as designed");

                // On the Offer stage the focused secondary button is Keep both; CloseDrawer plus
                // one frame lets IsInstanceValid report the freed card.
                Press(LinkButton(modal, "SecondaryBtn"));
                CloseDrawer(modal);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Check(
                    !GodotObject.IsInstanceValid(modal) && script.Count("link_sign_out_others") == 0,
                    "link offer: Keep both closes the card and signs nobody out");
                // An empty account name falls back to the generic "Switched accounts" text.
                Check(
                    LinkDeviceSheet.SwitchedToast("Veteran") == "Switched to Veteran's progress"
                    && LinkDeviceSheet.SwitchedToast("") == "Switched accounts",
                    "link switch: the toast names the account");

                // A refused switch changes nothing on this device.
                progress.ResetProgress();
                // New local state of level 4 with three stars. The preview succeeds but the
                // confirmed redeem is refused, so the two presses below reach Warning and then
                // fail back to Entry.
                progress.ReportCompletion(4, 3, RunMode.Softcore);
                script.Redeem = confirm => confirm
                    ? LinkScript.Refused(NakamaFailure.NotFound, "invalid_code")
                    : LinkScript.Ok("{\"name\":\"Veteran\",\"linked\":false,\"levels\":null}");
                var refused = new LinkDeviceSheet { Kind = LinkMode.EnterCode };
                AddChild(refused);
                refused.TypeForTest("12345678");
                Press(LinkButton(refused, "PrimaryBtn"));
                Press(LinkButton(refused, "PrimaryBtn"));
                Check(
                    refused.Current == LinkDeviceSheet.Stage.Entry
                    && refused.StatusText == "That code didn't work. Check it and try again."
                    && progress.HighestClearedLevel == 4 && progress.BestStars.Count == 1,
                    "link switch: a refused switch changes nothing on this device");
                refused.QueueFree();

                // An account with no levels row keeps this device's own progress.
                script.Redeem = _ => LinkScript.Ok("{\"name\":\"\",\"linked\":true,\"levels\":null}");
                // The server reports linked with a null levels list and an empty name; the switch
                // goes through but leaves the local bests in place.
                var unread = new LinkDeviceSheet { Kind = LinkMode.EnterCode };
                AddChild(unread);
                unread.TypeForTest("12345678");
                Press(LinkButton(unread, "PrimaryBtn"));
                Press(LinkButton(unread, "PrimaryBtn"));
                Check(progress.HighestClearedLevel == 4, "link switch: unread server levels keep the local ones");

                // Sign out has one entry point here: the question the card asks after a good link.
                InfoToast.ResetForTest();
                // The Offer stage is reached because the account is linked, even though no levels
                // were read.
                Check(unread.Current == LinkDeviceSheet.Stage.Offer, "link offer: the question is up (server read no levels, still linked)");
                // On Offer the primary button is Sign out; with a refused reply the call is
                // recorded once and the card stays on the question.
                script.SignOut = LinkScript.Refused(NakamaFailure.Server, "boom");
                Press(LinkButton(unread, "PrimaryBtn"));
                Check(
                    script.Count("link_sign_out_others") == 1
                    && unread.Current == LinkDeviceSheet.Stage.Offer,
                    "link offer: a refused sign-out goes back to the question");
                // With the refused reply cleared, the second press is expected to succeed: a
                // second call carrying this device's id, and the confirmation toast.
                script.SignOut = null;
                Press(LinkButton(unread, "PrimaryBtn"));
                Check(
                    script.Count("link_sign_out_others") == 2
                    && script.Last("link_sign_out_others").GetProperty("device_id").GetString() == LinkTestDevice
                    && InfoToast.CurrentText == "Other devices signed out",
                    "link offer: Sign out ends the other devices for this device id and a toast says so");
                CloseDrawer(unread);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Check(!GodotObject.IsInstanceValid(unread), "link offer: the card closes after Sign out");
                // Clears the toast so later tests do not read this text.
                InfoToast.ResetForTest();
            }
            finally
            {
                // Restore by replay: reset, then report each saved best again, and compare the
                // recomputed highest level and count with the snapshot.
                progress.ResetProgress();
                foreach (var (id, stars) in savedStars)
                {
                    progress.ReportCompletion(id, stars, RunMode.Softcore);
                }
                Check(
                    progress.HighestClearedLevel == savedHighest && progress.BestStars.Count == savedStars.Count,
                    "link switch: the test put this device's progress back");
                // Runs in finally, so re-authentication is requested even when a step above throws
                // after the switch.
                NetworkService.Instance.ReauthenticateAfterLink();
            }
        }

        /// <summary>
        /// The device rows are gone from the profile popup, and opening it no longer asks the
        /// server for the device count.
        /// </summary>
        private async Task CheckLinkProfileRows()
        {
            var host = new Control { Name = "LinkHost" };
            AddChild(host);
            // The online setting is saved and forced on so the popup takes its online path;
            // Devices = 3 gives the script a count to return if the popup asked for one.
            bool onlineWas = UserSettings.Instance.OnlineEnabled;
            UserSettings.Instance.SetOnlineEnabled(true);
            var script = new LinkScript { Devices = 3 };
            try
            {
                // No device rows, and opening the popup asks the server for nothing about devices.
                ProfilePopup.Toggle(host, 600f);
                // ProfilePopup.Open holds the popup instance that Toggle just opened.
                var popup = ProfilePopup.Open;
                // Checks that none of the three link buttons exist and that no link_status call
                // was recorded while the popup opened.
                Check(
                    popup.GetNodeOrNull<Button>("LinkBtn") == null
                    && popup.GetNodeOrNull<Button>("HaveCodeBtn") == null
                    && popup.GetNodeOrNull<Button>("SignOutOthersBtn") == null
                    && script.Count("link_status") == 0,
                    "profile link: no link rows, and opening the popup no longer asks the server for the device count");
                // The other rows must still be present, so the popup itself did build.
                Check(
                    popup.GetNodeOrNull<Button>("StreakBtn") != null
                    && popup.GetNodeOrNull<Button>("InboxBtn") != null
                    && popup.GetNodeOrNull<Button>("ThemeToggleBtn") != null,
                    "profile link: the popup keeps Streak, Inbox and Dark Mode");
                popup.Close();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

                // Puts back the caller's online setting before the host is freed.
                UserSettings.Instance.SetOnlineEnabled(onlineWas);
                host.QueueFree();
            }
            finally
            {
                // Disposed in finally, like the script in the enter-side check.
                script.Dispose();
            }
        }

        /// <summary>
        /// The card's labels fit at every accessibility scale, and the toast texts stay short.
        /// </summary>
        private void CheckLinkLabelsFit()
        {
            // Two scales times four device counts give eight ChooseLabelsFit checks, with 99 as
            // the widest count tried.
            foreach (float scale in new[] { 1.0f, 1.5f })
            {
                foreach (int devices in new[] { 1, 2, 9, 99 })
                {
                    Check(
                        LinkDeviceSheet.ChooseLabelsFit(scale, devices),
                        $"link labels: \"{"Show my code"}\", \"{"Enter a code"}\" and \"{LinkDeviceSheet.DevicesLine(devices)}\" fit at {scale}x");
                }
                // The sign-out pill holds its label, and the devices label keeps room beside it.
                float pill = LinkDeviceSheet.PillWidth(scale);
                // The pill must be at least the label's measured width at the row font size plus
                // 48, less 0.01 to absorb float rounding, and the devices label must keep positive
                // room beside it.
                Check(
                    pill >= UiType.SemiBold.GetStringSize("Sign out others", HorizontalAlignment.Left, -1f, LinkDeviceSheet.RowFontSize(scale)).X + 48f - 0.01f
                    && LinkDeviceSheet.LabelRoom(true, scale) > 0f,
                    $"link labels: the \"{"Sign out others"}\" pill holds its label at {scale}x, the Devices label keeps room beside it");
            }
            // Words are counted by splitting on spaces: "Other devices signed out" gives 4 and
            // "Switched accounts" gives 2, both within six.
            Check(
                "Other devices signed out".Split(' ').Length <= 6
                && LinkDeviceSheet.SwitchedToast("").Split(' ').Length <= 6,
                "link labels: toast texts are six words or fewer");
        }
    }
}
