/*
 * Renders the home screen inside an offscreen viewport with one bottom drawer open and saves a PNG
 * per combination: two palettes, two scales and three drawer kinds give twelve shots. Run walks
 * the combinations and Shoot builds, captures and tears down one viewport each time, waiting for
 * each to be freed before the next starts. The palette and the tips queue are shared state; both
 * are changed for the run and reset at the end.
 */
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>Screenshots the hotkeys / tips / feedback drawers over the home screen on a 720x1280
/// design canvas, rendered at 1x and 1.5x, in both palettes. Pass out=<dir> to choose the output
/// folder.</summary>
public partial class HotkeysTipsDrawerShot : Node
{
    /// <summary>
    /// Layout size for every shot; the viewport renders this canvas stretched to Base times the
    /// scale, so 1.5 gives a 1080x1920 image of the same 720x1280 layout.
    /// </summary>
    private static readonly Vector2I Base = new(720, 1280);

    public override void _Ready() => _ = Run();

    private async Task Run()
    {
        // Only arguments of the form key=value are kept; splitting into at most two parts keeps
        // any further '=' inside the value.
        var userArgs = OS.GetCmdlineUserArgs().Select(a => a.Split('=', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => p[1]);
        string outDir = userArgs.GetValueOrDefault("out", "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/hotkeys-tips-drawer");
        DirAccess.MakeDirRecursiveAbsolute(outDir);

        bool wasDark = RouteStyle.IsDark;
        // Marks every tip as seen for the shots; the reset after the loop clears those marks
        // again.
        TipsQueue.ResetForTest();
        foreach (Tip t in Tips.All) TipsQueue.MarkSeen(t.Id);

        foreach (bool dark in new[] { false, true })
        {
            RouteStyle.ApplyPalette(dark);
            foreach (float scale in new[] { 1f, 1.5f })
            {
                // File names combine kind, palette and scale, for example "tips_dark_1.5x".
                foreach (string kind in new[] { "hotkeys", "tips", "feedback" })
                    await Shoot(outDir, $"{kind}_{(dark ? "dark" : "light")}_{(scale == 1f ? "1x" : "1.5x")}", scale, kind);
            }
        }

        RouteStyle.ApplyPalette(wasDark);
        TipsQueue.ResetForTest();
        GD.Print("HOTKEYS/TIPS DRAWER SHOTS SAVED to " + outDir);
        GetTree().Quit(0);
    }

    /// <summary>Renders the phone canvas at the given scale with one drawer open and saves the shot.</summary>
    private async Task Shoot(string outDir, string name, float scale, string kind)
    {
        var sub = new SubViewport
        {
            Size = new Vector2I((int)(Base.X * scale), (int)(Base.Y * scale)),
            Size2DOverride = Base,
            Size2DOverrideStretch = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
        };
        AddChild(sub);
        sub.AddChild(new ColorRect { Color = RouteStyle.Background, Size = Base });
        var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
        sub.AddChild(home);
        await Wait(0.8);
        // Frees every drawer the home screen opened by itself, so the shot shows only the drawer
        // chosen below; the list is copied before freeing.
        foreach (BottomDrawer sheet in home.GetChildren(false).OfType<BottomDrawer>().ToArray()) sheet.QueueFree();

        // Any kind other than "hotkeys" or "tips" opens the feedback screen.
        BottomDrawer drawer = kind switch
        {
            "hotkeys" => HotkeysSheet.Show(GetTree(), home),
            "tips" => TipsSheet.Show(home),
            _ => FeedbackScreen.Open(home),
        };
        await Wait(0.8);
        Save(sub, outDir, name);
        // Escape closes the drawer before its viewport is freed.
        drawer?._UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = Key.Escape });
        await Wait(0.4);
        sub.QueueFree();
        // Waits one frame so the queued free has run before the next viewport is built.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private async Task Wait(double seconds)
        => await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

    private static void Save(SubViewport sub, string dir, string name)
    {
        string path = dir + "/" + name + ".png";
        // Reads the sub-viewport's own texture, so the image has the scaled size, not the
        // window's.
        sub.GetTexture().GetImage().SavePng(path);
        GD.Print("SHOT " + path);
    }
}
