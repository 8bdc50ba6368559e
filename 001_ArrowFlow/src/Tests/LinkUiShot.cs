#define DEBUG
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Approval screenshot sweep, not CI: drives the Profile popup, Settings and the
/// Save-Progress sheet through every state (single device, 3 devices with Sign out,
/// the warning overlay, and the after-link question), with the RPCs stubbed.
/// Remove together with the sweep. Example: godot --headless --rendering-driver opengl3 res://tests/LinkUiShot.tscn out=C:/shots [theme=dark]
/// </summary>
public partial class LinkUiShot : Node
{
    public override void _Ready()
    {
        // Only "key=value" arguments are kept; the split is limited to two parts, so values may
        // contain '='. A repeated key makes ToDictionary throw.
        var args = OS.GetCmdlineUserArgs()
            .Select(a => a.Split('=', 2))
            .Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => p[1]);
        // Any theme value other than exactly "dark" gives the light theme.
        bool dark = args.GetValueOrDefault("theme") == "dark";
        string outDir = args.GetValueOrDefault("out", ProjectSettings.GlobalizePath("user://shots/link-ui"));
        DirAccess.MakeDirRecursiveAbsolute(outDir);
        RouteStyle.ApplyPalette(dark); // RouteStyle caches palette colours: set before any UI builds
        var director = new Director { OutDir = outDir, Prefix = dark ? "dark_" : "light_" };
        // Deferred add: the root is still setting up children during _Ready, so adding directly
        // there is not allowed.
        GetTree().Root.CallDeferred(Node.MethodName.AddChild, director);
    }

    private partial class Director : Node
    {
        public string OutDir = "";
        public string Prefix = "";
        /// <summary>
        /// Read by the stub on every link_status call; changing it later needs the cached status to
        /// be forgotten.
        /// </summary>
        private int _devices = 3; // start on the 3-device warning state

        public override async void _Ready()
        {
            try { await Run(); }
            catch (Exception e) { GD.PushError("LINK UI SHOTS FAILED: " + e); GetTree().Quit(1); }
        }

        private async Task Frames(int n)
        {
            for (int i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        private void Save(string name)
        {
            string path = OutDir + "/" + Prefix + name;
            ((Viewport)GetTree().Root).GetTexture().GetImage().SavePng(path);
            GD.Print("SHOT " + path);
        }

        /// <summary>
        /// Answers synchronously with canned JSON and no failure, so every screen renders its
        /// success state without a server; unknown RPCs get "{}".
        /// </summary>
        private bool Rpc(string rpc, string payload, Action<NakamaResponse> done)
        {
            string json = rpc switch
            {
                "link_status" => $$"""{"devices":{{_devices}},"joined":false}""",
                "link_redeem" => """{"name":"Veteran","linked":true,"levels":null}""",
                "link_sign_out_others" => """{"removed":1}""",
                "link_create_code" => """{"code":"12345678","expires_in":3600,"expires_at":0}""",
                _ => "{}",
            };
            done(new NakamaResponse(NakamaFailure.None, json));
            return true;
        }

        private async Task Run()
        {
            UserSettings.Instance.SetOnlineEnabled(true);
            // The stubs are installed before any scene loads, so the first status request already
            // uses them.
            OnlineEconomy.RpcForTest = Rpc;
            LinkDeviceClient.DeviceIdForTest = "shot-device-0123456789";

            // 1) Open the Profile popup over home.
            GetTree().ChangeSceneToFile("res://src/Gameplay/HomeScreen.tscn");
            // Long wait so the home screen finishes its entry animation and any first status fetch
            // before the first shot.
            await Frames(120);
            var home = (HomeScreen)GetTree().CurrentScene;
            home.GetNode<Button>("TopBar/ProfileBtn").EmitSignal(BaseButton.SignalName.Pressed);
            await Frames(20);
            Save("01_profile_popup.png");
            // The null-forgiving operator assumes the popup opened from the button press above; if
            // it did not, this throws.
            ProfilePopup.Open!.Close();
            await Frames(10);

            // 2) Settings over home.
            SettingsPanel.Toggle(home, true);
            await Frames(30);
            Save("02_settings.png");

            // 3) Tap the Save Progress row (the whole row is the button).
            var row = home.FindChild("SaveProgressRowBtn", true, false) as Button;
            row!.EmitSignal(BaseButton.SignalName.Pressed);
            await Frames(20);
            Save("03_save_progress_3_devices.png");
            var sheet = CurrentSheet(home);
            // Sign out the other devices (confirm) then cancel the confirm: back to the sheet.
            sheet.GetNode<Button>("SignOutBtn").EmitSignal(BaseButton.SignalName.Pressed);
            await Frames(20);
            Save("04_sign_out_others_confirm.png");
            // Exactly one confirm modal must be under the sheet; Single throws otherwise.
            sheet.GetChildren().OfType<ConfirmModal>().Single().OnCancel();
            await CloseSheet(sheet);

            // 4) Same sheet, 1 device.
            _devices = 1;
            // Without this the sheet would reuse the cached 3-device status.
            LinkDeviceClient.ForgetStatusForTest();
            row.EmitSignal(BaseButton.SignalName.Pressed);
            await Frames(30);
            Save("05_save_progress_1_device.png");
            sheet = CurrentSheet(home);
            // Show a fresh code.
            sheet.GetNode<Button>("ShowRowBtn").EmitSignal(BaseButton.SignalName.Pressed);
            await Frames(10);
            Save("06_show_code.png");
            await CloseSheet(sheet);

            // 5) Enter a code: the modal on an empty field, then filled.
            row.EmitSignal(BaseButton.SignalName.Pressed);
            await Frames(30);
            sheet = CurrentSheet(home);
            sheet.GetNode<Button>("EnterRowBtn").EmitSignal(BaseButton.SignalName.Pressed);
            // Simulated software keyboard over the lower part of the screen.
            var keyboard = new ColorRect { Color = new Color(0, 0, 0, 0.4f), Position = new Vector2(0, 700), Size = new Vector2(720, 580), MouseFilter = Control.MouseFilterEnum.Ignore };
            sheet.AddChild(keyboard);
            await Frames(20);
            Save("07_enter_empty.png");
            sheet.TypeForTest("12345678");
            await Frames(5);
            Save("08_enter_filled.png");
            keyboard.QueueFree();

            // 6) Confirm raises the warning overlay.
            sheet.GetNode<Button>("PrimaryBtn").EmitSignal(BaseButton.SignalName.Pressed);
            await Frames(10);
            Save("09_warning.png");

            // 7) Proceed: redeem (stub), then the after-link question inside the same sheet.
            sheet.GetNode<Button>("PrimaryBtn").EmitSignal(BaseButton.SignalName.Pressed);
            await Frames(20);
            Save("10_after_link_question.png");
            await CloseSheet(sheet);
            GetTree().Quit(0);
        }

        /// <summary>
        /// A closed sheet may still be a child until freed, so queued ones are skipped; Single
        /// throws if none or more than one remain.
        /// </summary>
        private static LinkDeviceSheet CurrentSheet(Node host) =>
            host.GetChildren().OfType<LinkDeviceSheet>().Single(m => !m.IsQueuedForDeletion());

        private async Task CloseSheet(LinkDeviceSheet sheet)
        {
            sheet.Close();
            await Frames(30); // modal exit duration
        }
    }
}
