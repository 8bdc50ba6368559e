using Godot;
using System;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// <summary>
/// Capture the arrow-speed control in its two live states —
/// mid-snap (knob/fill springing to a tapped notch) and after settling — so
/// the step animation is visually verifiable (report.md rule). The real
/// arrow-speed notch is snapshotted and restored, so the developer's setting
/// is untouched. Run: godot4 --headless res://tests/SliderSnap.tscn
/// </summary>
public partial class SliderSnapShot : Node
{
    private const string OutDir = "C:/Users/dev/Dropbox/ArrowFlow-dev-shots/slider-snap";

    public override async void _Ready()
    {
        try { await Run(); }
        catch (Exception e) { GD.PushError("SLIDER SNAP SHOTS FAILED: " + e); GetTree().Quit(1); }
    }

    private async Task Frames(int n = 3)
    {
        for (int i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private void Save(string name)
    {
        string path = $"{OutDir}/{name}.png";
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print("SHOT " + path);
    }

    private async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        // AT MOBILE SCALE:
        //  1x  — the window's native pixel scale, what the viewport capture is.
        //  1.5x — a common mobile content scale.
        bool wasDark = RouteStyle.IsDark;
        var settings = UserSettings.Instance;
        // The notch is remembered here and written back after the loop.
        int arrowWas = settings.ArrowSpeedNotch;
        foreach (float scale in new[] { 1.0f, 1.5f })
        {
            // Content scale changes the drawn size, so each scale gets its own settle frames.
            GetWindow().ContentScaleFactor = scale;
            await Frames(2);
            foreach (bool dark in new[] { false, true })
            {
                RouteStyle.ApplyPalette(dark);
                string tag = (scale == 1.0f ? "1x" : "1.5x") + "-" + (dark ? "dark" : "light");
                // Start at notch 2 so a relative ▸ initiates a
                // real snap with observable motion.
                settings.SetArrowSpeedNotch(2);
                var bg = new ColorRect
                {
                    Color = RouteStyle.PanelCream,
                    Position = Vector2.Zero,
                    Size = new Vector2(330, 140),
                };
                AddChild(bg);
                var control = new ArrowSpeedControl
                {
                    Position = new Vector2(10, 10),
                    Size = new Vector2(310, 108),
                };
                bg.AddChild(control);
                await Frames(3);                 // ready settle (snaps to the notch)
                // With processing off, only the manual _Process calls below move the animation,
                // which makes the mid-snap frame repeatable.
                control.ProcessMode = Node.ProcessModeEnum.Disabled;   // freeze
                // A synthetic ui_right press drives the same stepping path as a keyboard step,
                // moving from notch 2 toward 3.
                control._GuiInput(new InputEventAction
                {
                    Action = new StringName("ui_right"), Pressed = true,
                });                              // drive the stepping path
                // 0.06 s is a fraction of the snap, so knob and fill are caught between notches.
                control._Process(0.06);          // mid-snap: places in-flight
                await Frames(2);                 // (capture is display-driven)
                Save("mid-pulse-" + tag);
                // A further 0.50 s step is taken as enough to finish the snap.
                control._Process(0.50);          // settle
                await Frames(2);
                Save("settled-" + tag);
                // The whole fixture is freed through its root rect, taking the control with it.
                bg.QueueFree();
                await Frames(2);
            }
        }
        // Scale, notch and palette are restored so the developer's settings are left as found.
        GetWindow().ContentScaleFactor = 1.0f;
        settings.SetArrowSpeedNotch(arrowWas);
        RouteStyle.ApplyPalette(wasDark);
        GetTree().Quit(0);
    }
}
