using Godot;
using ArrowFlow.UI;
using System.Linq;
using System.Threading.Tasks;

namespace ArrowFlow.Tests;

/// <summary>
/// Dev shot: opens the Settings panel with the reduce-motion card in view, saves light + dark
/// PNGs to dev-shots/reduce-motion/.  Run:
///   Godot_v4.5.1-stable_mono_win64_console.exe --path . tests/ReduceMotionShot.tscn
/// </summary>
public partial class ReduceMotionShot : Node
{
    private const string OutDir = "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/reduce-motion";

    public override void _Ready() => Run();

    /// <summary>
    /// Waits on process frames rather than time, so layout gets n frames to settle.
    /// </summary>
    private async Task Frames(int n = 3)
    {
        for (int i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        bool wasDark = RouteStyle.IsDark;
        // Saved so the forced setting can be put back at the end.
        bool reduceWas = ArrowFlow.Core.UserSettings.Instance.ReduceMotion;

        // Force reduced motion ON for the shot.
        ArrowFlow.Core.UserSettings.Instance.SetReduceMotion(true);

        // Brief wait so UserSettings autoload is fully ready.
        await ToSignal(GetTree().CreateTimer(0.6), SceneTreeTimer.SignalName.Timeout);

        for (int pass = 0; pass < 2; pass++)
        {
            bool dark = pass == 1;
            RouteStyle.ApplyPalette(dark);

            // RestoreWordmarkOnClose is turned off when the panel is opened here.
            var panel = new SettingsPanel { RestoreWordmarkOnClose = false };
            AddChild(panel);
            await Frames(4);

            // Scroll the reduce-motion card into view.
            var scroll = panel.GetChildren(false).OfType<ScrollContainer>().Single();
            // Card positions come from a freshly built list, not read from the panel nodes.
            var cards = SettingsPanel.BuildCards();
            var rmCard = cards.First(c =>
                c.Kind == SettingsContent.CardKind.ReduceMotion);
            // Offset by 480px so the card sits below the header.
            scroll.ScrollVertical = (int)rmCard.Top - 480;
            await Frames(3);

            string path = $"{OutDir}/reduce-motion-{(dark ? "dark" : "light")}.png";
            var img = ((Texture2D)GetViewport().GetTexture()).GetImage();
            img.SavePng(path);
            GD.Print($"SHOT {path}");

            panel.QueueFree();
            // Lets the freed panel leave the tree before the next pass adds a new one.
            await Frames(2);
        }

        // Restore original setting.
        ArrowFlow.Core.UserSettings.Instance.SetReduceMotion(reduceWas);
        RouteStyle.ApplyPalette(wasDark);
        GetTree().Quit();
    }
}
