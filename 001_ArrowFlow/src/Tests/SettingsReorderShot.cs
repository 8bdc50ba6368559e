using System;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Renders the reorganized Settings panel in the dark theme at two scroll positions
/// (top, and just above the text-size card). The --tag user argument names the shots;
/// "phone" forces the mobile layout.
/// </summary>
public partial class SettingsReorderShot : Node
{
    private static readonly string OutDir =
        ProjectSettings.GlobalizePath("res://build/shots/settings-reorder");

    public override void _Ready()
    {
        Run();
    }

    private async Task Frames(int n = 3)
    {
        for (int i = 0; i < n; i++)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }

    private async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        var tag = OS.GetCmdlineUserArgs()
            .Select(a => a.Split('='))
            .Where(p => p[0] == "--tag" && p.Length > 1)
            .Select(p => p[1])
            .FirstOrDefault() ?? "shot";
        // Any tag other than "phone" forces desktop, not auto-detection.
        SettingsPanel.MobileOverrideForTest = tag == "phone";
        RouteStyle.ApplyPalette(true);
        var panel = new SettingsPanel { RestoreWordmarkOnClose = false };
        AddChild(panel);
        await Frames(4);
        var scroll = panel.GetChildren(false).OfType<ScrollContainer>().Single();
        // Card positions from the layout source so the scroll targets track the file.
        var cards = SettingsPanel.BuildCards();
        // First throws if no text-size card exists, ending the run rather than saving a wrong
        // shot.
        var th = cards.First(c => c.Kind == SettingsContent.CardKind.TextSize);
        var shots = new (string Name, int Scroll)[]
        {
            ("top", 0),
            ("middle", (int)th.Top - 200),
        };
        foreach (var (name, sv) in shots)
        {
            scroll.ScrollVertical = sv;
            await Frames(3);
            string path = $"{OutDir}/settings-{tag}-{name}-dark.png";
            GetViewport().GetTexture().GetImage().SavePng(path);
            GD.Print($"SHOT {path}");
        }
        SettingsPanel.MobileOverrideForTest = null;
        GetTree().Quit();
    }
}
