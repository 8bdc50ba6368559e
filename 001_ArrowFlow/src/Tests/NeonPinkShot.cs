using Godot;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// <summary>
/// Proof screenshots for the free-until-purchased exclusive skins: the shop's
/// Exclusive row under the light and dark palettes, plus a real board per palette
/// in both the exclusive and the default skin, taken off level 30.
/// Renderer-driven, so the --headless artifacts cannot prove look;
/// --rendering-driver opengl3 by policy.
/// </summary>
public partial class NeonPinkShot : Node
{
    private const string DefaultOutDir = "C:/Users/dev/Dropbox/ArrowFlow-dev-shots/neon-pink";

    public override void _Ready() => Run();

    private async Task Frames(double seconds = 0.6) =>
        await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

    private async Task Run()
    {
        string outDir = DefaultOutDir;
        foreach (string a in OS.GetCmdlineUserArgs())
            if (a.StartsWith("out=")) outDir = a.Substring(4);
        // Unlike the other shots, a folder failure stops the run with exit code 1 instead of
        // saving into nothing.
        Error folderError = DirAccess.MakeDirRecursiveAbsolute(outDir);
        if (folderError != Error.Ok)
        {
            GD.PushError($"NeonPinkShot: cannot create {outDir}: {folderError}");
            GetTree().Quit(1);
            return;
        }
        // Kept so the palette can be restored on exit.
        bool wasDark = RouteStyle.IsDark;

        // The Exclusive row (and the board) for both palettes.
        Cosmetics.Instance.ApplyServerOwned(new[] { new Cosmetics.ServerOwnedItem("skin", "neon-pink", 0, 0) });
        foreach (bool dark in new[] { true, false })
        {
            RouteStyle.ApplyPalette(dark);
            string theme = dark ? "dark" : "light";
            // Equipped before the panel is built so the row shows the exclusive as equipped.
            Cosmetics.Instance.Equip("neon-pink");
            var shop = new ShopPanel();
            AddChild(shop);
            await Frames(0.6);
            // Relies on the panel's child order: second child is the scroll, then margin, then
            // column.
            var scroll = shop.GetChild<ScrollContainer>(1);
            var margin = scroll.GetChild<MarginContainer>(0);
            var column = margin.GetChild<VBoxContainer>(0);
            // The stock row is all the shot needs: the Unlocks/Mythic sections scroll below.
            scroll.ScrollVertical = 0;
            await Frames(0.2);
            // A failed save has already quit with an error, so the loop stops here.
            if (!Save(outDir + "/shop-exclusives-" + theme + ".png")) return;
            shop.QueueFree();
            await Frames(0.1);

            // A real board per palette: the exclusive skin and the default skin, on level 30.
            foreach (string skin in new[] { "neon-pink", "default" })
            {
                Cosmetics.Instance.Equip(skin);
                var backdrop = new ColorRect { Color = RouteStyle.Background };
                backdrop.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
                AddChild(backdrop);
                Level authored = AuthoredLevels.GetLevel(30);
                // Cells fill 90% of the viewport width; with a 540-wide view and a 6-wide level,
                // each cell is 81.
                var grid = new GridNode { CellSize = 0.9f * GetViewport().GetVisibleRect().Size.X / authored.Width };
                // Starts 5% in, centring the 90% grid horizontally.
                grid.Position = new Vector2(GetViewport().GetVisibleRect().Size.X * 0.05f, 200);
                backdrop.AddChild(grid);
                grid.SetGrid(authored.CreateGrid());
                await Frames(1.5);
                if (!Save($"{outDir}/board-{skin}-{theme}.png")) return;
                backdrop.QueueFree();
                await Frames(0.1);
            }
        }

        // Back to the signed-out free-exclusive baseline the game boots with.
        Cosmetics.Instance.ApplyServerOwned(System.Array.Empty<Cosmetics.ServerOwnedItem>());
        RouteStyle.ApplyPalette(wasDark);
        GetTree().Quit();
    }

    private bool Save(string path)
    {
        // Without a renderer the image comes back null.
        Error error = GetViewport().GetTexture().GetImage()?.SavePng(path) ?? Error.Failed;
        if (error != Error.Ok)
        {
            GD.PushError($"NeonPinkShot: cannot save {path}: {error} (headless has no renderer)");
            GetTree().Quit(1);
            return false;
        }
        GD.Print($"SHOT {path}");
        return true;
    }
}
