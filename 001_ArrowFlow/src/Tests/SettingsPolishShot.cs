/*
 * Captures PNG screenshots of the settings panel at content scales 1 and 1.5, in the light and
 * dark palettes, then restores state and quits. Run waits on process frames and a timer after each
 * change so the panel lays out before every viewport capture. It records the palette and both
 * speed notches from the shared settings instance, overrides the notches, and writes all three
 * back at the end. Each pass builds a panel, scrolls to sections, adds extra panels for the mobile
 * and desktop toggles, and drives the delete hold past its confirm time.
 */
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// One-shot screenshot runner for the Settings polish. At 1x and 1.5x content scale and
/// in both themes it renders the speed cards, the toggle group with mobile and desktop
/// visibility, and the bottom button group in default and hold-confirm states.
/// </summary>
public partial class SettingsPolishShot : Node
{
    private const string OutDir = "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/settings-polish";

    public override void _Ready()
    {
        // Run's task is not awaited, so _Ready returns at once and the capture sequence continues
        // over later frames.
        Run();
    }

    /// <summary>
    /// Each iteration waits for one ProcessFrame signal, so n is the number of frames to let pass.
    /// </summary>
    private async Task Frames(int n = 3)
    {
        for (int i = 0; i < n; i++)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }

    private void Save(string name)
    {
        string path = $"{OutDir}/{name}.png";
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print($"SHOT {path}");
    }

    private async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        // These values are captured first so they can be written back after the loops change them.
        bool wasDark = RouteStyle.IsDark;
        UserSettings settings = UserSettings.Instance;
        int arrowWas = settings.ArrowSpeedNotch;
        int rippleWas = settings.RippleSpeedNotch;
        settings.SetArrowSpeedNotch(2);
        settings.SetRippleSpeedNotch(4);

        foreach (float scale in new[] { 1.0f, 1.5f })
        {
            GetWindow().ContentScaleFactor = scale;
            await Frames(2);
            // Let the layout settle before sampling.
            await ToSignal(GetTree().CreateTimer(0.6), SceneTreeTimer.SignalName.Timeout);
            foreach (bool dark in new[] { false, true })
            {
                RouteStyle.ApplyPalette(dark);
                // For example, scale 1.5 with dark gives "1.5x-dark".
                string tag = $"{(scale == 1f ? "1x" : "1.5x")}-{(dark ? "dark" : "light")}";

                var panel = new SettingsPanel { RestoreWordmarkOnClose = false };
                AddChild(panel);
                await Frames(4);
                // Single() throws unless the panel has exactly one direct ScrollContainer child.
                var scroll = panel.GetChildren(false).OfType<ScrollContainer>().Single();
                var content = scroll.GetChildren(false).OfType<SettingsContent>().Single();

                // Cards section (speed pickers).
                var speedAnchor = content.FindChild("ArrowSpeed", true, false) as Control;
                // This scrolls so the ArrowSpeed control's Y position, minus 40, becomes the
                // scroll offset.
                scroll.ScrollVertical = (int)speedAnchor.Position.Y - 40;
                await Frames(3);
                Save($"speed-cards-{tag}");

                // Toggles section, mobile and desktop visibility.
                foreach (bool mobile in new[] { true, false })
                {
                    // The override is set before each panel is constructed so that panel picks the
                    // matching layout.
                    SettingsPanel.MobileOverrideForTest = mobile;
                    var p2 = new SettingsPanel { RestoreWordmarkOnClose = false };
                    AddChild(p2);
                    await Frames(4);
                    Save($"toggles-{(mobile ? "mobile" : "desktop")}-{tag}");
                    p2.QueueFree();
                    await Frames(2);
                }
                SettingsPanel.MobileOverrideForTest = null;

                // Bottom group, default and armed.
                scroll.ScrollVertical = int.MaxValue;
                // After the scroll is set to int.MaxValue, the bottom of the content is in view.
                await Frames(3);
                Save($"bottom-group-{tag}");
                content.ArmHoldForTest(SettingsContent.HoldTarget.Delete);
                // Calling _Process directly advances the hold in one step instead of waiting in
                // real time.
                content._Process(1.2);   // push past the hold-to-confirm duration
                await Frames(2);
                Save($"bottom-group-hold-{tag}");
                content.CancelHold();

                panel.QueueFree();
                await Frames(2);
            }
        }

        // The scale is reset to 1 rather than to the value it had before the run.
        GetWindow().ContentScaleFactor = 1f;
        settings.SetArrowSpeedNotch(arrowWas);
        settings.SetRippleSpeedNotch(rippleWas);
        RouteStyle.ApplyPalette(wasDark);
        GetTree().Quit();
    }
}
