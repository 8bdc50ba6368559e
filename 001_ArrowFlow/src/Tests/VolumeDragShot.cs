using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Dev diagnostic: opens the settings panel over the home screen and drags the Sound volume
/// slider with a synthesized press + motion sequence. It saves a screenshot while the pointer
/// is still down, in light and dark. Run with:
///   godot --headless --scene res://tests/VolumeDragShot.tscn
/// </summary>
public partial class VolumeDragShot : Node
{
    /// <summary>
    /// Screenshots land under this fixed folder, which is created if it does not exist.
    /// </summary>
    private const string OutDir = "C:/Users/dev/Dropbox/ArrowFlow-dev-shots/volume-drag2";

    public override async void _Ready()
    {
        try { await Run(); }
        catch (System.Exception e) { GD.PushError("VOLUME DRAG SHOTS FAILED: " + e); GetTree().Quit(1); }
    }

    private async Task Frames(int n = 3)
    {
        for (var i = 0; i < n; i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private void Save(string name)
    {
        var path = $"{OutDir}/{name}.png";
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print($"SHOT {path}");
    }

    private async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        // The palette and the sound settings are captured first so the run can put them back after
        // both themes are shot.
        var wasDark = RouteStyle.IsDark;
        var settings = UserSettings.Instance;
        var stepWas = settings.SfxVolumeStep;
        var sfxWas = settings.SfxEnabled;
        // Sound is switched on so the Sound volume row accepts input while it is dragged.
        settings.SetSfxEnabled(true);

        foreach (var dark in new[] { false, true })
        {
            RouteStyle.ApplyPalette(dark);
            // Each pass starts from step 3 so light and dark begin the drag from the same state.
            settings.SetSfxVolumeStep(3, persist: true);
            var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
            AddChild(home);
            await Frames(60);
            SettingsPanel.Toggle(home);
            await Frames(45);
            // Exactly one SettingsPanel must be a direct child of home, or Single throws and the
            // run stops.
            var panel = home.GetChildren(false).OfType<SettingsPanel>().Single();
            var zone = panel.FindChildren("*", nameof(Control), true, false)
                .OfType<VolumeBarDragZone>().Single(z => z.RowLabel == "Sound");
            // Events go to the vertical middle of the zone so every position hits the bar row.
            var y = zone.Size.Y / 2f;
            // press on the first bar (click path), then drag (motion path) to the third bar
            zone._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true,
                Position = new Vector2(zone.BarCenterX(0), y) });
            zone._GuiInput(new InputEventMouseMotion { Position = new Vector2(zone.BarCenterX(2), y) });
            // The shot is taken before the release so it shows the pressed, mid-drag state.
            await Frames();
            Save($"volume-drag-{(dark ? "dark" : "light")}");
            zone._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false,
                Position = new Vector2(zone.BarCenterX(2), y) });
            // The home screen is freed each pass so the next theme starts from a fresh instance.
            home.QueueFree();
            await Frames(2);
        }

        // Restoring with persist: true writes the earlier step back, because the drag may have
        // saved a new one.
        settings.SetSfxVolumeStep(stepWas, persist: true);
        settings.SetSfxEnabled(sfxWas);
        RouteStyle.ApplyPalette(wasDark);
        // Exit code 0 tells a headless runner that the run completed.
        GetTree().Quit(0);
    }
}
