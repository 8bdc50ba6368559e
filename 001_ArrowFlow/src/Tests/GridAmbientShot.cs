using System.Threading.Tasks;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
///     The shop grid's lived-in life, needs no account: a fake economy backs the shop while
///     one scripted pass over <see cref="ShopGridAmbient">the ambient timeline</see> runs per
///     palette and, whenever the timeline says so, saves the viewport.
///     <para>
///         <c>Godot --rendering-method gl_compatibility --path client res://tests/GridAmbientShot.tscn -- out=DIR</c>
///     </para>
///     Every motion here lasts seconds, so it steps the timeline one frame at a time (identical to
///     <see cref="ShopGridView.StepAmbientForTest">the game's 60 Hz loop</see>) whatever
///     the real machine is doing. Each effect kind is saved once its effect crosses 45%,
///     together with a magnified crop of its tile. Each pass also saves a still at every
///     timeline mark, dark palette first, then light.
/// </summary>
public partial class GridAmbientShot : Node
{
    private const string DefaultOutDir = "C:/Users/sampleuser/Dropbox/ArrowFlow-dev-shots/grid-ambient";
    private const double Frame = 1.0 / 60;

    private static readonly double[] Timeline = [2, 5.5, 9, 12.5, 16, 19.5];

    private string _outDir = DefaultOutDir;

    public override void _Ready() => Run();

    private async Task Run()
    {
        foreach (var arg in OS.GetCmdlineUserArgs())
            if (arg.StartsWith("out="))
                _outDir = arg.Substring(4);

        if (DirAccess.MakeDirRecursiveAbsolute(_outDir) != Error.Ok)
        {
            GD.PushError("GridAmbientShot: cannot create " + _outDir);
            GetTree().Quit(1);
            return;
        }

        using var server = new FakeEconomy { Coins = 1240, Tickets = 3, Hearts = 3 };
        OnlineEconomy.RefreshWallet();
        // Palette and motion settings are global, so they are remembered here and put back once
        // both passes finish.
        var wasDark = RouteStyle.IsDark;
        var reducedWas = MotionSettings.ReducedMotion;
        // Reduced motion would change or suppress the ambient effects being captured.
        MotionSettings.ReducedMotion = false;

        foreach (var dark in new[] { true, false })
        {
            RouteStyle.ApplyPalette(dark);
            var theme = dark ? "dark" : "light";
            var shop = new ShopPanel();
            AddChild(shop);
            await Wait(0.6);

            var grid = shop.GridView;
            // With its own process loop off, the grid advances only through StepAmbientForTest, so
            // each frame is exactly 1/60 s whatever the machine does.
            grid.SetProcess(false); // the timeline is stepped by hand below
            grid.Ambient.Reset();
            // One slot per effect kind, indexed by the kind's integer value, so each kind is saved
            // at most once per palette; a kind numbered 11 or above would throw here.
            var seen = new bool[11];
            var nextMark = 0;
            // 40 seconds of timeline at 60 steps each is 2,400 steps per palette, long enough to
            // pass the last mark at 19.5 s.
            for (var t = 0d; t < 40; t += Frame)
            {
                grid.StepAmbientForTest(Frame);
                // At most one mark is saved per step, and a mark is taken on the first step whose
                // time reaches it, so a still can land up to one frame late.
                if (nextMark < Timeline.Length && grid.Ambient.Time >= Timeline[nextMark])
                {
                    if (!await Save(grid, $"{theme}-t{Timeline[nextMark]:00.0}s", null)) return;
                    nextMark++;
                }

                for (var i = 0; i < grid.Ambient.ActiveCount; i++)
                {
                    var effect = grid.Ambient.Active(i);
                    // The 45% threshold waits until the effect is visibly under way before
                    // capturing it.
                    if (seen[(int)effect.Kind] || effect.Progress(grid.Ambient.Time) < 0.45f) continue;
                    seen[(int)effect.Kind] = true;
                    if (!await Save(grid, $"{theme}-fx-{effect.Kind}",
                            effect.Spot >= 0 ? grid.TileRect(effect.Spot) : GridRect(grid)))
                        return;
                }
            }

            shop.QueueFree();
            await Wait(0.1);
        }

        MotionSettings.ReducedMotion = reducedWas;
        RouteStyle.ApplyPalette(wasDark);
        GetTree().Quit(0);
    }

    /// <summary>
    ///     Animations are clocks rather than steps, so the one variable while saving is
    ///     when the renderer feels like presenting a frame. So: step the animations
    ///     deterministically, draw the canvas now, and only then save.
    /// </summary>
    private async Task<bool> Save(ShopGridView grid, string name, Rect2? zoom)
    {
        // Cleared before every capture so no toast lingers into the image.
        InfoToast.ResetForTest();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        RenderingServer.ForceDraw();
        var image = GetViewport().GetTexture().GetImage();
        var path = _outDir + "/" + name + ".png";
        // A missing image counts as a failed save, which ends the run with exit code 1.
        var save = image?.SavePng(path) ?? Error.Failed;
        if (save == Error.Ok && zoom is { } spot)
        {
            // The effect's tile magnified, with a margin, because at full size it is a few
            // pixels among the whole grid.
            var canvas = grid.GetGlobalTransformWithCanvas() * spot.Position;
            // A 6-pixel margin on each side makes the region 12 pixels wider and taller than the
            // tile; a 40×40 tile gives a 52×52 crop, then 104×104 after the 2x resize.
            var crop = image!.GetRegion(new Rect2I((int)canvas.X - 6, (int)canvas.Y - 6,
                (int)spot.Size.X + 12, (int)spot.Size.Y + 12));
            // Nearest-neighbour keeps pixel edges sharp instead of blurring them.
            crop.Resize(crop.GetWidth() * 2, crop.GetHeight() * 2, Image.Interpolation.Nearest);
            save = crop.SavePng(_outDir + "/" + name + "-zoom.png");
        }

        if (save != Error.Ok)
        {
            GD.PushError($"GridAmbientShot: cannot save {path}: {save} (headless has no renderer)");
            GetTree().Quit(1);
            return false;
        }

        GD.Print("SHOT " + path);
        return true;
    }

    /// <summary>
    /// Tiles 0 and 8 are taken as opposite corners, so their merged rectangle spans the whole grid.
    /// </summary>
    private static Rect2 GridRect(ShopGridView grid) => grid.TileRect(0).Merge(grid.TileRect(8));

    /// <summary>
    /// processAlways keeps the timer running even while the tree is paused.
    /// </summary>
    private SignalAwaiter Wait(double seconds) => ToSignal(GetTree().CreateTimer(seconds, processAlways: true), SceneTreeTimer.SignalName.Timeout);
}
