using Godot;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;



/// <summary>
/// Shot sheet for the Share my profile change, with two deliverables:
/// (a) the invite/share sheet in three name states (normal, long, none),
/// with the share button pressed; (b) the Edit Profile screen in both
/// name-change wallet states. Both run in both palettes. Run:
///   godot --headless --path . tests/ShareMyProfileShot.tscn -- --out=...
/// </summary>
public partial class ShareMyProfileShot : Node
{
    private string _out = "";

    public override async void _Ready()
    {
        try { await Run(); }
        catch (System.Exception e) { GD.PushError("SHARE MY PROFILE SHOTS FAILED: " + e); GetTree().Quit(1); }
    }

    /// <summary>
    /// Username has a non-public setter, so reflection writes it on the live NetworkService
    /// instance; every later screen reads the name set here.
    /// </summary>
    private static void SetOwnName(string name) =>
        typeof(NetworkService).GetProperty("Username").GetSetMethod(true).Invoke(NetworkService.Instance, new object[] { name });

    private async Task Run()
    {
        // Only "key=value" arguments are kept; a bare flag is dropped, and a repeated key throws
        // from ToDictionary.
        var args = OS.GetCmdlineUserArgs().Select(a => a.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0].TrimStart('-'), p => p[1]);
        _out = args.GetValueOrDefault("out", ProjectSettings.GlobalizePath("user://shots/share-my-profile"));
        DirAccess.MakeDirRecursiveAbsolute(_out);
        DisplayServer.WindowSetSize(new Vector2I(540, 960));
        ArenaLobbyScreen.ClipboardForTest = _ => { }; // no system clipboard in a test
        await Wait(0.5);
        // Wallet values start at zero, so each Edit Profile shot sets NameChanges itself before it
        // builds.
        using var server = new FakeEconomy { Coins = 700, NameChanges = 0, NameFree = false, NameFloorMs = 0 };
        try
        {
            // Palette and name are global state, so the finally block below resets the name and
            // the clipboard hook even when a capture throws.
            foreach (var dark in new[] { true, false })
            {
                RouteStyle.ApplyPalette(dark);                             // before any screen builds
                var theme = dark ? "dark" : "light";

                // (a) name states — through the InviteFriendSheet.Open path.
                foreach (var (slot, name) in new[] { ("name", "SunnyOtter88"), ("long", "Wolfgang_Amadeus_Mozart1"), ("noname", "") })
                {
                    // The third state passes an empty name so the sheet renders its no-name
                    // layout.
                    SetOwnName(name);
                    await Capture("share_" + slot + "_" + theme, async sub =>
                    {
                        var sheet = InviteFriendSheet.Open(sub);
                        await Wait(0.6);
                        // The share press runs after the sheet has settled, so the shot shows the
                        // pressed state rather than the opening animation.
                        sheet.PressShareForTest();
                        await Wait(0.4);
                    });
                }

                // (b) Edit Profile — both name-change states.
                SetOwnName("SunnyOtter88");
                foreach (var wallet in new[] { 0L, 1L })
                {
                    server.NameChanges = wallet;
                    // The wallet is refreshed before the screen is built so the screen reads the
                    // new name-change count.
                    OnlineEconomy.RefreshWallet();
                    await Capture("editprofile_" + (wallet == 0 ? "no_namechange" : "namechange") + "_" + theme, async sub =>
                    {
                        var screen = new EditProfileScreen();
                        sub.AddChild(screen);
                        await Wait(0.8);
                    });
                }
            }
        }
        finally
        {
            SetOwnName("");                                                // restore anonymous
            ArenaLobbyScreen.ClipboardForTest = null;
        }
        GD.Print("SHARE MY PROFILE SHOTS SAVED to " + _out);
        GetTree().Quit(0);
    }

    private async Task Capture(string file, System.Func<SubViewport, Task> stage)
    {
        // Shots render at 720x1280 in their own viewport, independent of the 540x960 window.
        var sub = new SubViewport { Size = new Vector2I(720, 1280), RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        AddChild(sub);
        await stage(sub);
        var path = _out + "/" + file + ".png";
        var err = sub.GetTexture().GetImage().SavePng(path);
        // A failed save stops the whole run rather than leaving a gap in the sheet.
        if (err != Error.Ok) throw new System.InvalidOperationException($"SavePng {path} failed: {err}");
        GD.Print("SHOT " + path);
        // The viewport is freed after every shot so stages never stack; the short wait lets the
        // free complete first.
        sub.QueueFree();
        await Wait(0.2);
    }

    private async Task Wait(double seconds) =>
        await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);
}
