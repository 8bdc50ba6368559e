/*
 * Captures PNG screenshots of the shop panel scrolled to each entry in Sections, first in the dark
 * theme and then in the light one. Run fixes a 540x960 window, builds a fresh ShopPanel for each
 * theme, finds each section's header by its Category text, scrolls it near the top and saves the
 * viewport. Frames waits on rendered process frames rather than timer seconds. The theme active
 * before the run is restored before quitting with 0.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>Renders the shop sections in displayed order (Exit Trails ->
/// Route Palettes -> Arrow Skins) in both themes. Run: godot4 --headless
/// res://tests/ShopOrderShot.tscn</summary>
public partial class ShopOrderShot : Node
{
    private const string OutDir = "C:/Users/dev/Dropbox/ArrowFlow-dev-shots/shop-order";
    /// <summary>
    /// Each name must equal a ShopSectionHeader.Category exactly; First throws when none matches.
    /// </summary>
    private static readonly string[] Sections = { "Exit Trails", "Route Palettes", "Arrow Skins" };

    /// <summary>
    /// Run is awaited so a failure (a null image headless) is reported and quits with 1.
    /// </summary>
    public override async void _Ready()
    {
        try { await Run(); }
        catch (Exception e) { GD.PushError("SHOP ORDER SHOTS FAILED: " + e); GetTree().Quit(1); }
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
        DisplayServer.WindowSetSize(new Vector2I(540, 960));
        await Frames(3);

        bool wasDark = RouteStyle.IsDark;
        foreach (bool dark in new[] { true, false })
        {
            string theme = dark ? "dark" : "light";
            RouteStyle.ApplyPalette(dark);
            var shop = new ShopPanel();
            AddChild(shop);
            await Frames(3);

            // These lookups depend on ShopPanel's child order: the scroll container is its second
            // child, wrapping a MarginContainer and then the VBox that holds the headers.
            var scroll = shop.GetChild<ScrollContainer>(1);
            var list = scroll.GetChild<MarginContainer>(0).GetChild<VBoxContainer>(0);
            foreach (string section in Sections)
            {
                var header = list.GetChildren().OfType<ShopSectionHeader>()
                    .First(h => h.Category == section);
                // Leaves the header 8 pixels below the top edge; a header at Y=1240 gives
                // ScrollVertical 1232.
                scroll.ScrollVertical = (int)header.Position.Y - 8;
                await Frames(10);
                // "Route Palettes" in dark becomes shop-dark-route-palettes.png.
                Save("shop-" + theme + "-" + section.ToLowerInvariant().Replace(' ', '-'));
            }
            shop.QueueFree();
            await Frames(3);
        }
        RouteStyle.ApplyPalette(wasDark);
        GetTree().Quit(0);
    }
}
