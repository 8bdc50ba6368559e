/*
 * Captures screenshots of a shop preview playing the arrow-trail effect, first under the dark
 * palette and then the light one, at three fixed times after each preview is added. It then
 * restores the palette saved at the start and quits.
 */
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

public partial class ArrowTrailShot : Node
{
    private const string OutDir = "C:/Users/DevUser/Dropbox/ArrowFlow-dev-shots/arrow-trail";

    public override void _Ready()
    {
        // Run is started without being awaited.
        Run();
    }

    private static readonly double[] ShotTimes = { 1.28, 1.55, 1.90 };

    private async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        bool wasDark = RouteStyle.IsDark;
        foreach (bool dark in new[] { true, false })
        {
            RouteStyle.ApplyPalette(dark);
            var preview = new ShopPreviewScreen { Effect = ArrowEffect.Find("arrow-trail") };
            AddChild(preview);
            double t = 0;
            for (int i = 0; i < ShotTimes.Length; i++)
            {
                // Waits only the gap since the previous shot, so the waits are 1.28, 0.27 and 0.35
                // seconds.
                await ToSignal(GetTree().CreateTimer(ShotTimes[i] - t), SceneTreeTimer.SignalName.Timeout);
                t = ShotTimes[i];
                string path = $"{OutDir}/result-{(dark ? "dark" : "light")}-{i + 1}.png";
                GetViewport().GetTexture().GetImage().SavePng(path);
                GD.Print("SHOT " + path);
            }
            preview.QueueFree();
            // Gives the queued free time to happen before the next palette's preview is added.
            await ToSignal(GetTree().CreateTimer(0.1), SceneTreeTimer.SignalName.Timeout);
        }
        RouteStyle.ApplyPalette(wasDark);
        GetTree().Quit();
    }
}
