using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest : Node
    {
        // One frame at 240 Hz, in seconds.
        private const float ExitStepSec = 1f / 240f;

        private async Task CheckSettingsAvatarOnce(string tag)
        {
            // Open Settings from Home, read the avatar's rect, then close it. The scene is instantiated directly so it stays
            // alive while the rect is read.
            bool wordmarkBefore = SceneTransition.Instance.FixedWordmarkVisible;
            // Home is instantiated and added here directly, so it is not freed by a scene change
            // while its nodes are read.
            var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
            AddChild(home);
            // Three frames let layout settle so Position and Size hold their final values before
            // the rect is taken.
            for (int f = 0; f < 3; f++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            var screenAvatar = home.GetNode<Button>("TopBar/ProfileBtn");
            var homeRect = new Rect2(screenAvatar.Position, screenAvatar.Size);
            SettingsPanel.Toggle(home);
            for (int f = 0; f < 3; f++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Single() throws if Toggle added no panel or more than one, so a double open fails
            // loudly.
            var panel = home.GetChildren().OfType<SettingsPanel>().Single();
            var settingsAvatar = panel.GetNodeOrNull<Button>("ProfileBtn");
            Check(settingsAvatar != null && settingsAvatar.Visible, $"settings avatar ({tag}): the avatar button is in Settings' top bar");
            if (settingsAvatar != null)
            {
                var avatarRect = new Rect2(settingsAvatar.Position, settingsAvatar.Size);
                Check(avatarRect.Position.IsEqualApprox(homeRect.Position) && avatarRect.Size.IsEqualApprox(homeRect.Size),
                    $"settings avatar ({tag}): same rect as on Home (Home {homeRect}, Settings {avatarRect})");
                Check(Mathf.IsEqualApprox(panel.ProfileCenterX, home.GetNode<TopBar>("TopBar").ProfileCenterX),
                    $"settings avatar ({tag}): drawn at Home's avatar center x");
            }
            // The title is centered on the screen and must still end before the avatar.
            var title = panel.TitleRect();
            Check(Mathf.Abs(title.GetCenter().X - (panel.Size.X / 2f)) < 0.01f,
                $"settings avatar ({tag}): the title's center x ({title.GetCenter().X}) is the screen's ({panel.Size.X / 2f})");
            Check(settingsAvatar != null && title.End.X < settingsAvatar.Position.X,
                $"settings avatar ({tag}): the centered title clears the avatar");
            // Tapping it opens the profile popup parented to Settings, and closing it returns to Settings
            if (settingsAvatar != null)
            {
                settingsAvatar.EmitSignal(BaseButton.SignalName.Pressed);
                Check(ProfilePopup.Open != null && ProfilePopup.Open.GetParent() == panel,
                    $"settings avatar ({tag}): tapping it opens the profile popup above Settings");
                // Close is called only when a popup is open; the next frame lets the panel's state
                // update before the check.
                ProfilePopup.Open?.Close();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Check(ProfilePopup.Open == null && GodotObject.IsInstanceValid(panel) && panel.IsInsideTree() && !panel.IsQueuedForDeletion(),
                    $"settings avatar ({tag}): closing the popup returns to Settings");
            }
            // Close Settings again
            SettingsPanel.Toggle(home);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            home.QueueFree();

            // Opened from a level, hosted on a plain Control, there is no settings avatar to draw
            var host = new Control();
            AddChild(host);
            // A plain Control is not a Home screen, so Settings is expected to build without the
            // avatar button.
            SettingsPanel.Toggle(host);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(host.GetChildren().OfType<SettingsPanel>().Single().GetNodeOrNull<Button>("ProfileBtn") == null,
                $"settings avatar ({tag}): Settings opened from a level has no avatar button");
            SettingsPanel.Toggle(host);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            host.QueueFree();
            // Puts the fixed wordmark back as it was before, since opening Settings from Home may
            // change it and later checks start from that state.
            if (wordmarkBefore) SceneTransition.Instance.ShowFixedWordmark();
            else SceneTransition.Instance.HideFixedWordmark();
        }

        // How long one tap ripple lasts at the current notch, in seconds, stepped frame by frame
        private float RippleLifeSec()
        {
            var ripple = new TapRipple();
            AddChild(ripple);
            // Press and release are fed straight to _Input so the ripple starts its release phase
            // without a real pointer; both use the same position so it counts as one tap.
            ripple._Input(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = new Vector2(40, 40) });
            ripple._Input(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = new Vector2(40, 40) });
            int frames = 0;
            // The 2000-frame cap ends the loop if the ripple never clears; at 240 Hz that is about
            // 8.3 s, so a stuck ripple reads as a life near 8.3 s instead of hanging the test.
            while (ripple.ActiveRippleCount > 0 && frames < 2000) { ripple._Process(ExitStepSec); frames++; }
            ripple.QueueFree();
            // Life is frames times the step, so it is quantised to 1/240 s (about 0.0042 s); 0.5 s
            // is 120 frames, well inside the 0.01 s tolerance used for notch 1.
            return (float)frames * ExitStepSec;
        }

        // Settings' second level: the ripple speed setting and its card, the grouped card at the bottom,
        // the footer version and the hold needed before deleting the account
        private async Task CheckSettingsPolish()
        {
            // The setting itself first
            var s = UserSettings.Instance;
            // Both notches are saved here because the checks below overwrite them on the shared
            // instance; they are put back near the end of this method.
            int originalNotch = s.RippleSpeedNotch, originalSpeed = s.ArrowSpeedNotch;
            Check(new UserSettings().RippleSpeedNotch == 3, "ripple speed: a fresh profile sits on notch 3");
            var durations = Enumerable.Range(1, 5).Select(RippleSpeed.DurationScale).ToArray();
            Check(durations[0] == 1f && durations.Zip(durations.Skip(1), (a, b) => a > b).All(x => x) && durations[4] <= 0.15f,
                "ripple speed: notch 1 keeps the whole ripple, every notch is shorter, notch 5 is near-instant");
            // The first gap is the reference step; each of the four gaps must match it within
            // 0.001 for the scale to count as even.
            float step = durations[0] - durations[1];
            Check(Enumerable.Range(1, 4).All(i => Mathf.Abs(durations[i - 1] - durations[i] - step) < 0.001f), "ripple speed: the notches step down evenly");
            // Notches 0 and 9 lie outside 1 to 5 and must return the end values, not extrapolate.
            Check(RippleSpeed.DurationScale(0) == durations[0] && RippleSpeed.DurationScale(9) == durations[4],
                "ripple speed: an out-of-range notch clamps to the nearest end");

            // The chosen notch survives a save/load, an old save without the key sits on notch 3,
            // and a hand-edited value clamps to the nearest end
            s.SetRippleSpeedNotch(5);
            // A fresh instance loaded from the serialized current settings, so the check reads
            // what was written and not the live singleton's fields.
            var reloaded = new UserSettings(); reloaded.ApplySerializedForTest(s.SerializeForTest());
            Check(reloaded.RippleSpeedNotch == 5, "ripple speed: the chosen notch survives a save/load round trip");
            // A save written before the ripple key existed: the missing key must fall back to
            // notch 3 and the keys that are present must still load.
            var old = new UserSettings(); old.ApplySerializedForTest("{\"SfxEnabled\":true,\"ArrowSpeedNotch\":2}");
            Check(old.RippleSpeedNotch == 3 && old.ArrowSpeedNotch == 2,
                "ripple speed: a save from before the setting loads as notch 3 and leaves Arrow speed alone");
            // Only the ripple key is present; 99 must clamp to 5, the top notch, rather than be
            // kept.
            var handEdited = new UserSettings(); handEdited.ApplySerializedForTest("{\"RippleSpeedNotch\":99}");
            Check(handEdited.RippleSpeedNotch == 5, "ripple speed: a hand-edited out-of-range value clamps instead of being stored");
            s.SetRippleSpeedNotch(0);
            Check(s.RippleSpeedNotch == 1, "ripple speed: setting an out-of-range notch clamps too");

            // The ripple a real tap draws, at each notch :: notch 1 must last exactly 0.5 s and each notch above is shorter
            Check(Mathf.Abs(TapRipple.ReleaseDurationSec - 0.5f) < 0.0001f, "ripple speed: notch 1 lasts exactly today's 0.5 s");
            // Each notch is set on the shared settings before measuring, so the ripple reads the
            // notch in force when it is created; notch 5 stays set afterwards until restored
            // below.
            var lives = Enumerable.Range(1, 5).Select(n => { s.SetRippleSpeedNotch(n); return RippleLifeSec(); }).ToArray();
            Check(Mathf.Abs(lives[0] - 0.5f) < 0.01f, $"ripple speed: a real notch-1 ripple is gone after today's 0.5 s ({lives[0]:0.000})");
            Check(lives[0] > lives[1] && lives[1] > lives[2] && lives[2] > lives[3] && lives[3] > lives[4],
                $"ripple speed: each notch is shorter than the one below (s {string.Join(" > ", lives.Select(l => l.ToString("0.000")))})");
            Check(lives[4] < 0.08f, $"ripple speed: notch 5 is near-instant ({lives[4]:0.000} s)");

            // Tapping the fast end of the control sets the ripple, not the arrow, and the keys step it
            s.SetArrowSpeedNotch(2); s.SetRippleSpeedNotch(3);
            var control = new ArrowSpeedControl { Size = new Vector2(290f, 108f), Setting = ArrowSpeedControl.SpeedSetting.RippleSpeed };
            AddChild(control);
            // PipX(5) is the x of the fastest pip; y 64 lies inside the 108-high control.
            control._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = new Vector2(control.PipX(5), 64f) });
            control._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = new Vector2(control.PipX(5), 64f) });
            Check(s.RippleSpeedNotch == 5 && s.ArrowSpeedNotch == 2, "ripple speed control: a tap on the fast end sets the ripple notch and leaves Arrow speed alone");
            // After the tap the notch is 5, so one ui_left step must give 4.
            control._GuiInput(new InputEventAction { Action = "ui_left", Pressed = true });
            Check(s.RippleSpeedNotch == 4 && s.ArrowSpeedNotch == 2, "ripple speed control: keys step the ripple notch");
            control.QueueFree();

            // Settings has one Ripple speed card right under Arrow speed, and one grouped card at the very bottom
            var cardLayouts = SettingsPanel.BuildCards();
            // The Ripple speed card is expected at the index right after this one; if Arrow speed
            // were missing the index would be -1 and the check would look at card 0.
            int speedCard = Array.FindIndex(cardLayouts, c => c.Kind == SettingsContent.CardKind.ArrowSpeed);
            Check(cardLayouts.Count(c => c.Kind == SettingsContent.CardKind.RippleSpeed) == 1
                && cardLayouts[speedCard + 1].Kind == SettingsContent.CardKind.RippleSpeed,
                "ripple speed: Settings has one Ripple speed card, right under Arrow speed");
            Check(cardLayouts[^1].Kind == SettingsContent.CardKind.QuietGroup && cardLayouts[^1].RowCount == 3
                && cardLayouts.Count(c => c.Kind == SettingsContent.CardKind.QuietGroup) == 1,
                "settings: Privacy and terms, Delete Account and Reset Progress are one group, at the bottom");

            // Restores the player's notches changed above; this runs only if no exception was
            // thrown before it.
            s.SetArrowSpeedNotch(originalSpeed); s.SetRippleSpeedNotch(originalNotch);

            // The version on its own in the footer
            CheckFooterVersionFormat();

            // And Delete Account needs a hold, not a tap
            await CheckDeleteAccountNeedsHold();
        }

        // Tapping Delete Account changes nothing on its own, holding it four seconds opens the first confirm card
        private async Task CheckDeleteAccountNeedsHold()
        {
            // Settings hosted on a plain UI layer
            var hostLayer = new CanvasLayer { Name = "UI" };
            AddChild(hostLayer);
            SettingsPanel.Toggle(hostLayer);
            var panel = hostLayer.GetChildren().OfType<SettingsPanel>().Single();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            var row = panel.FindChild("DeleteAccountRowBtn", true, false) as Button;
            var content = panel.FindChildren("*", "Control", true, false).OfType<SettingsContent>().Single();
            Check(row != null, "delete hold: the Delete Account row is there");
            int requestsSent = 0;
            // A fresh, unused temp path, so no device id is found and no real account can be
            // reached.
            NetworkService.DeviceIdPathForTest = Path.Combine(Path.GetTempPath(), "arrowflow-no-device-id-" + Guid.NewGuid().ToString("N"));
            // The stub counts every delete request and answers with a connection error instead of
            // calling the server; returning true reports the request as started.
            NetworkService.DeleteAccountForTest = cb => { requestsSent++; cb(new NakamaResponse(NakamaFailure.Network, "Failed to connect to http://127.0.0.1:65530")); return true; };
            InfoToast.ResetForTest();
            // The try body is not indented further; the finally clears the stubs even if a check
            // throws.
            try
            {
            // A plain tap: nothing pops up and nothing is deleted
            row?.EmitSignal(BaseButton.SignalName.Pressed);
            // An empty toast text shows no error toast was raised by the tap.
            Check(ConfirmModal.Open == null && requestsSent == 0 && InfoToast.CurrentText == "", "delete hold: a plain tap does nothing");

            // Holding starts the countdown :: letting go early changes nothing at all
            row?.EmitSignal(BaseButton.SignalName.ButtonDown);
            Check(content.Holding == SettingsContent.HoldTarget.Delete, "delete hold: pressing the row starts the countdown");
            // 3.9 s is just short of the four-second hold; the 1.0 s after release shows time no
            // longer counts once let go.
            content._Process(3.9);
            row?.EmitSignal(BaseButton.SignalName.ButtonUp);
            content._Process(1.0);
            Check(content.Holding == SettingsContent.HoldTarget.None && ConfirmModal.Open == null && requestsSent == 0,
                "delete hold: letting go at 3.9 s does nothing");

            // A hold armed for the Reset row is not ended by letting go of this row
            row?.EmitSignal(BaseButton.SignalName.ButtonDown);
            // Ownership passes to Reset while this row is still down, so its release must not end
            // a countdown it no longer owns.
            content.ArmHoldForTest(SettingsContent.HoldTarget.Reset);
            row?.EmitSignal(BaseButton.SignalName.ButtonUp);
            Check(content.Holding == SettingsContent.HoldTarget.Reset, "delete hold: only the row that owns the countdown can end it");
            // Clears the Reset hold so the full-hold check below starts from no hold.
            content.CancelHold();

            // A full hold opens the first confirm card, with Keep as its cancel, and sends nothing yet
            row?.EmitSignal(BaseButton.SignalName.ButtonDown);
            // Exactly 4.0 s in one step must be enough to fire; the countdown is then expected
            // back to None.
            content._Process(4.0);
            var question = ConfirmModal.Open;
            Check(question != null && question.CancelLabel == "Keep" && requestsSent == 0 && content.Holding == SettingsContent.HoldTarget.None,
                "delete hold: four seconds opens the first confirm card; nothing is sent yet");
            // Cancels the confirm card ("Keep") so no request is sent, then releases the row that
            // is still down.
            question!.OnCancel();
            row?.EmitSignal(BaseButton.SignalName.ButtonUp);
            }
            finally
            {
                NetworkService.DeleteAccountForTest = null;
                NetworkService.DeviceIdPathForTest = null;
                InfoToast.ResetForTest();
            }

            // Close Settings if it is still open
            if (GodotObject.IsInstanceValid(panel) && !panel.IsQueuedForDeletion())
            {
                SettingsPanel.Toggle(hostLayer);
            }
            hostLayer.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        // The Settings footer shows the version alone, while the build hash shows on the Feedback form and rides in the
        // version it posts
        private void CheckFooterVersionFormat()
        {
            // "0.1.0" is only used when the project setting is absent.
            string version = (string)ProjectSettings.GetSetting("application/config/version", "0.1.0");
            Check(SettingsContent.FooterVersionLabel() == "arrowVON v" + version && !SettingsContent.FooterVersionLabel().Contains('('),
                "footer: version shows as 'arrowVON v' + version with no hash or parentheses");

            // The build hash is on the Feedback form's bottom line and in the version a report posts
            string build = CrashReport.BuildHash;
            var feedback = new FeedbackScreen();
            Check(build.Length > 0 && !SettingsContent.FooterVersionLabel().Contains(build)
                && FeedbackScreen.BuildLabel == "v" + version + " · build " + build
                && CrashReport.VersionWithBuild == version + "+" + build
                && feedback.BuildPostBody("hi", "").Contains("version=" + Uri.EscapeDataString(version + "+" + build)),
                "feedback: the build hash shows on the form's bottom line and rides in the posted version, not in the Settings footer");
            // The screen was never added to the tree, so Free is used, not QueueFree.
            feedback.Free();
        }

        // Sets the player's own username through NetworkService's non-public setter
        private static void SetOwnNameForTest(string name)
            => typeof(NetworkService).GetProperty("Username")!.GetSetMethod(true)!.Invoke(NetworkService.Instance, new object[] { name });

        // The QR is a 2-colour module grid of the exact text :: checked module for module against the reference encoder,
        // so a shrunk pixel or a changed URL cannot pass quietly
        private static bool QrCarries(Texture2D? texture, string text)
        {
            if (texture == null) return false;
            // The Medium error-correction level must match the one the sheet uses, or the grids
            // differ even for the same text.
            var qr = Net.Codecrete.QrCodeGenerator.QrCode.EncodeText(text, Net.Codecrete.QrCodeGenerator.QrCode.Ecc.Medium);
            var img = texture.GetImage();
            // One pixel per module: any other size, such as a scaled or shrunk image, fails before
            // pixels are compared.
            if (img.GetWidth() != qr.Size || img.GetHeight() != qr.Size) return false;
            for (int y = 0; y < qr.Size; y++)
            {
                for (int x = 0; x < qr.Size; x++)
                {
                    // A pixel darker than half luminance counts as a dark module and must match
                    // the encoder's module at the same place.
                    if ((img.GetPixel(x, y).Luminance < 0.5f) != qr.GetModule(x, y)) return false;
                }
            }
            return true;
        }

        // Sharing the player's own profile: "Share arrowVON" sends the homepage without a name and /p/NAME with one,
        // the sheet shows a QR of the link with the address under it, a long name is ellipsized inside the drawer,
        // and the edit-profile screen's View online arrow opens the same page
        private async Task CheckShareMyProfile()
        {
            var host = new Control { Name = "ShareProfileHost", Size = new Vector2(720f, 1280f) };
            AddChild(host);
            var shared = new System.Collections.Generic.List<(string Text, string Url)>();
            var opened = new System.Collections.Generic.List<string>();
            // The original URL opener and clipboard hook are kept so the finally block can put
            // them back.
            var openBefore = ArrowFlow.UI.ShopPanel.OpenUrl;
            var clipboardBefore = ArrowFlow.UI.ArenaLobbyScreen.ClipboardForTest;
            ArrowFlow.Platform.NativeShare.SharedForTest = (text, url) => shared.Add((text, url));
            ArrowFlow.UI.ShopPanel.OpenUrl = opened.Add;
            // The clipboard is replaced with a no-op so the test leaves the system clipboard as it
            // was.
            ArrowFlow.UI.ArenaLobbyScreen.ClipboardForTest = _ => { };
            try
            {
                // 1. NO name yet :: the homepage is shared and the QR carries it
                SetOwnNameForTest("");
                var invite = ArrowFlow.UI.InviteFriendSheet.Open(host);
                // Two frames let the sheet lay out before sharing is pressed; one more lets the
                // share result settle.
                await WaitFrames(2);
                invite.PressShareForTest();
                await WaitFrames(1);
                Check(shared.Count == 1 && shared[0].Text == "Play arrowVON with me" && shared[0].Url == "https://puzzle-site.example"
                    && invite.SharedUrl == "https://puzzle-site.example",
                    $"share profile: with no name yet Share arrowVON sends the homepage (got \"{shared.LastOrDefault().Url}\")");
                Check(QrCarries(invite.SiteQr, "https://puzzle-site.example") && invite.QrCaption == "puzzle-site.example · link copied",
                    $"share profile: ...its QR is the homepage and the caption reads \"{"puzzle-site.example · link copied"}\" (got \"{invite.QrCaption}\")");
                invite.QueueFree();
                await WaitFrames(1);

                // 2. WITH a name :: the player's public page is shared, and the QR and the address show it too, name case kept
                SetOwnNameForTest("Ann_Bolt");
                shared.Clear();
                invite = ArrowFlow.UI.InviteFriendSheet.Open(host);
                await WaitFrames(2);
                invite.PressShareForTest();
                await WaitFrames(1);
                Check(shared.Count == 1 && shared[0].Text == "Play arrowVON with me"
                    && shared[0].Url == "https://puzzle-site.example/p/Ann_Bolt"
                    && ArrowFlow.UI.MinerPopover.UrlFor("Ann_Bolt") == "https://puzzle-site.example/p/Ann_Bolt",
                    $"share profile: Share arrowVON sends \"Play arrowVON with me\" + {"https://puzzle-site.example/p/Ann_Bolt"} (got \"{shared.LastOrDefault().Text}\" / \"{shared.LastOrDefault().Url}\")");
                Check(invite.SiteQrShown && QrCarries(invite.SiteQr, "https://puzzle-site.example/p/Ann_Bolt"),
                    "share profile: the QR under the row encodes exactly the shared link (name case kept)");
                Check(invite.QrCaption == "puzzle-site.example/p/Ann_Bolt · link copied",
                    $"share profile: the caption reads puzzle-site.example/p/<name> (got \"{invite.QrCaption}\")");
                invite.QueueFree();
                await WaitFrames(1);

                // 3. A LONG NAME :: the caption is ellipsized to fit the measured width while the QR keeps the whole link
                string longName = new string('W', 24);
                SetOwnNameForTest(longName);
                invite = ArrowFlow.UI.InviteFriendSheet.Open(host);
                await WaitFrames(2);
                invite.PressShareForTest();
                await WaitFrames(1);
                string caption = invite.QrCaption;
                // The caption is measured with the same font and size as the sheet, so the width
                // check matches what is drawn.
                float w = ArrowFlow.UI.UiType.Medium.GetStringSize(caption, HorizontalAlignment.Left, -1, ArrowFlow.UI.UiType.Body).X;
                Check(caption.StartsWith("puzzle-site.example/p/W") && caption.Contains('…') && caption.EndsWith(" · link copied") && w <= invite.ContentWidthForTest,
                    $"share profile: a long name ellipsizes cleanly inside the drawer (\"{caption}\", {w:0} <= {invite.ContentWidthForTest:0})");
                Check(QrCarries(invite.SiteQr, ArrowFlow.UI.MinerPopover.UrlFor(longName)), "share profile: ...while the QR keeps the whole link");
                invite.QueueFree();
                await WaitFrames(1);

                // 4. Edit-profile's View online arrow mirrors the back arrow's rect in the top right and opens the same page ::
                //    with no name yet it is hidden
                SetOwnNameForTest("Ann_Bolt");
                var edit = new ArrowFlow.UI.EditProfileScreen();
                host.AddChild(edit);
                await WaitFrames(2);
                var viewBtn = edit.GetNodeOrNull<Button>("ViewOnlineBtn");
                var backRect = ArrowFlow.UI.TopBar.BackHitRect(0);
                // The View online button mirrors the back arrow across the 720-wide host: its
                // right edge sits as far from the right as the back arrow's left edge sits from
                // the left.
                Check(viewBtn != null && viewBtn.Visible && viewBtn.Size == backRect.Size
                    && Mathf.IsEqualApprox(viewBtn.Position.Y, backRect.Position.Y)
                    && Mathf.IsEqualApprox(viewBtn.Position.X + viewBtn.Size.X, 720f - backRect.Position.X),
                    $"edit profile: View online sits top right, mirroring the back arrow's size ({viewBtn?.Position} {viewBtn?.Size} vs back {backRect})");
                viewBtn?.EmitSignal(BaseButton.SignalName.Pressed);
                Check(opened.Count == 1 && opened[0] == "https://puzzle-site.example/p/Ann_Bolt",
                    $"edit profile: View online opens the player's own page (got \"{opened.LastOrDefault()}\")");
                edit.QueueFree();
                await WaitFrames(1);
                SetOwnNameForTest("");
                edit = new ArrowFlow.UI.EditProfileScreen();
                host.AddChild(edit);
                await WaitFrames(2);
                var bareBtn = edit.GetNodeOrNull<Button>("ViewOnlineBtn");
                Check(bareBtn != null && !bareBtn.Visible, "edit profile: no name yet, no View online arrow");
                edit.QueueFree();
                await WaitFrames(1);
            }
            finally
            {
                // The name is cleared again so later checks start with no name, even if a check
                // threw.
                SetOwnNameForTest("");
                ArrowFlow.Platform.NativeShare.SharedForTest = null;
                ArrowFlow.UI.ShopPanel.OpenUrl = openBefore;
                ArrowFlow.UI.ArenaLobbyScreen.ClipboardForTest = clipboardBefore;
                host.QueueFree();
                await WaitFrames(1);
            }
        }
    }
}
