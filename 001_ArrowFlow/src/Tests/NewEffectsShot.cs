using Godot;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// <summary>
/// Proof shots for three exhibit pieces — lantern tiles, breadcrumbs, prism thread —
/// in the shop preview, under the light and dark palettes, two mid-loop phases each
/// so the motion direction and rhythm read. --rendering-driver opengl3 by policy.
///
///   godot --rendering-driver opengl3 --path . --resolution 540x960 --write-movie ... \
///     --quit-after 300 res://tests/NewEffectsShot.tscn
/// </summary>
public partial class NewEffectsShot : Node
{
    private const string OutDir = "C:/Users/dev/Dropbox/ArrowFlow-dev-shots/new-effects";
    private static readonly string[] Ids =
        { "lantern-tiles", "breadcrumbs", "prism-thread" };

    // Mid-loop phases, in seconds after the preview opens.
    private static readonly double[] ShotTimes = { 1.3, 1.6 };

    public override void _Ready() => Run();

    private async Task Run()
    {
        // Fixed 540x960 window so shots from every run match in size.
        DisplayServer.WindowSetSize(new Vector2I(540, 960));
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        bool wasDark = RouteStyle.IsDark;
        foreach (string id in Ids)
            foreach (bool dark in new[] { true, false })
            {
                RouteStyle.ApplyPalette(dark);
                var preview = new ShopPreviewScreen { Effect = ArrowEffect.Find(id) };
                AddChild(preview);
                // Timers are chained, so each waits only the gap since the previous shot: 1.3 s,
                // then 0.3 s.
                double elapsed = 0;
                for (int i = 0; i < ShotTimes.Length; i++)
                {
                    await ToSignal(GetTree().CreateTimer(ShotTimes[i] - elapsed), SceneTreeTimer.SignalName.Timeout);
                    elapsed = ShotTimes[i];
                    string path = $"{OutDir}/{id}-{(dark ? "dark" : "light")}-{i + 1}.png";
                    GetViewport().GetTexture().GetImage().SavePng(path);
                    GD.Print($"SHOT {path}");
                }
                preview.QueueFree();
                // Short wait lets the freed preview leave the screen before the next one is added.
                await ToSignal(GetTree().CreateTimer(0.1), SceneTreeTimer.SignalName.Timeout);
            }
        // Restores the palette the game had before the run.
        RouteStyle.ApplyPalette(wasDark);
        GetTree().Quit();
    }
}
