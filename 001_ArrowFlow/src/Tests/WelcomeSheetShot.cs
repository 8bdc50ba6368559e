using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Dev screenshots: the welcome sheet over the Menu, light and dark, at 1x and 1.5x.
/// After each shot a back key is sent to the sheet so it closes before the next one. Run:
///   godot --headless --scene res://tests/WelcomeSheetShot.tscn -- --out=&lt;dir&gt;
/// </summary>
public partial class WelcomeSheetShot : Node
{
    /// <summary>
    /// Shots are laid out at 720x1280 logical size and rendered at 1x or 1.5x of it.
    /// </summary>
    private static readonly Vector2I Base = new(720, 1280);

    public override async void _Ready()
    {
        try { await Run(); }
        catch (System.Exception e) { GD.PushError("WELCOME SHOTS FAILED: " + e); GetTree().Quit(1); }
    }

    private async Task Run()
    {
        // User args of the form key=value are collected; an arg without '=' is dropped, and a
        // repeated key makes ToDictionary throw.
        var parsed = System.Linq.Enumerable.ToDictionary(System.Linq.Enumerable.Where(
            System.Linq.Enumerable.Select(OS.GetCmdlineUserArgs(), a => a.Split('=', 2)),
            p => p.Length == 2), p => p[0].TrimStart('-'), p => p[1]);
        // Without --out the shots go to a fixed folder.
        var outDir = parsed.GetValueOrDefault("out", "C:/Users/dev/Dropbox/ArrowFlow-dev-shots/welcome-sheet");
        DirAccess.MakeDirRecursiveAbsolute(outDir);
        var wasDark = RouteStyle.IsDark;
        foreach (var dark in new[] { false, true })
        {
            RouteStyle.ApplyPalette(dark);
            foreach (var scale in new[] { 1f, 1.5f })
                await Shoot(outDir, $"welcome_{(dark ? "dark" : "light")}_{(scale == 1f ? "1x" : "1.5x")}", scale);
        }
        RouteStyle.ApplyPalette(wasDark);
        GD.Print($"WELCOME SHOTS SAVED to {outDir}");
        GetTree().Quit(0);
    }

    private async Task Shoot(string outDir, string name, float scale)
    {
        // The viewport renders scale times more pixels while keeping 720x1280 layout, so 1.5x
        // gives a 1080x1920 image with the same layout.
        var sub = new SubViewport
        {
            Size = new Vector2I((int)(Base.X * scale), (int)(Base.Y * scale)),
            Size2DOverride = Base,
            Size2DOverrideStretch = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
        };
        AddChild(sub);
        // An opaque background sits behind the scene so the saved image has no transparent areas.
        sub.AddChild(new ColorRect { Color = RouteStyle.Background, Size = Base });
        var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
        sub.AddChild(home);
        // 0.8 s lets the home screen finish its entrance before the sheet opens.
        await Wait(0.8);
        // hide the Menu drawers — the shot is about the Welcome panel
        foreach (var d in home.GetChildren(false).OfType<BottomDrawer>().ToArray())
            d.QueueFree();
        var panel = WelcomeSheet.Open(home);
        await Wait(0.8);
        // The image is read from the subviewport, not the window, so its size follows the scale.
        Save(sub, outDir, name);
        // back gesture: Android maps system back to ui_cancel
        panel?._UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = Key.Escape });
        await Wait(0.4);
        // The whole subviewport is freed so no sheet or home screen stays behind for the next
        // shot.
        sub.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private async Task Wait(double seconds) =>
        await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

    private static void Save(SubViewport sub, string dir, string name)
    {
        var path = $"{dir}/{name}.png";
        sub.GetTexture().GetImage().SavePng(path);
        GD.Print($"SHOT {path}");
    }
}
