using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;
using static ArrowFlow.UI.SettingsContent;

namespace ArrowFlow.Tests;

/// <summary>
/// Headless one-shot that screenshots the app-icon picker chip faces (light + dark).
/// Opens the settings panel, scrolls the "App icon" card into view, and saves a PNG
/// under res://build/shots/app-icon/.
/// </summary>
public partial class AppIconShot : Node
{
    static readonly string OutDir =
        ProjectSettings.GlobalizePath("res://build/shots/app-icon");

    public override void _Ready() => _ = Run();

    private async Task Frames(int n = 3)
    {
        for (int i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        // Capture the theme, icon id and chosen flag before any change, so they can be put back
        // after both shots.
        bool wasDark = RouteStyle.IsDark;
        string iconWas = UserSettings.Instance.AppIconId;
        bool chosenWas = UserSettings.Instance.AppIconChosen;
        // Pin a real selection so every chip shows the settled (selected) face.
        UserSettings.Instance.SetAppIcon("dark");
        await ToSignal(GetTree().CreateTimer(0.6), SceneTreeTimer.SignalName.Timeout);

        foreach (bool dark in new[] { false, true })
        {
            RouteStyle.ApplyPalette(dark);
            var panel = new SettingsPanel { RestoreWordmarkOnClose = false };
            AddChild(panel);
            // Wait a few frames so the new panel lays out before its scroll container is read.
            await Frames(4);

            var card = panel.GetChildren(false).OfType<ScrollContainer>().Single();
            var icon = SettingsPanel.BuildCards().First(c => c.Kind == CardKind.AppIcon);
            // Offsets the scroll so the card sits 320 px below the top; a card at Top 900 scrolls
            // to 580.
            card.ScrollVertical = (int)icon.Top - 320; // settle the card under the header
            await Frames(3);

            string path = OutDir + "/app-icon-" + (dark ? "dark" : "light") + ".png";
            GetViewport().GetTexture().GetImage().SavePng(path);
            GD.Print("SHOT " + path);

            // Free each panel before the next theme so only one panel is on screen per shot.
            panel.QueueFree();
            await Frames(2);
        }

        UserSettings.Instance.SetAppIcon(iconWas);
        // SetAppIcon may mark the icon as chosen, so clear the flag when it was not set before.
        if (!chosenWas) UserSettings.Instance.ClearAppIconChosen();
        RouteStyle.ApplyPalette(wasDark);
        GetTree().Quit();
    }
}
