using Godot;
using System;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class ShopArrowIconsShot : Node
{
    /// <summary>
    /// This folder is fixed once per process; the "--before" flag picks the subfolder so two runs
    /// can be compared.
    /// </summary>
    private static readonly string OutDir =
        "C:/Users/qauser/Dropbox/ArrowFlow-dev-shots/shop-arrow-icons"
        + (OS.GetCmdlineUserArgs().Contains("--before") ? "/before" : "/after");

    private async Task Frames(int n = 3)
    {
        for (int i = 0; i < n; i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    public override void _Ready() => Run();

    // Owns the palette it needs; restores the saved one at the end.
    private async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        // The palette in force at start is saved and restored at the end.
        bool wasDark = RouteStyle.IsDark;
        // Own every skin in the preview so each row can be equipped.
        Cosmetics.Instance.ApplyServerOwned(new[]
        {
            new Cosmetics.ServerOwnedItem("skin", "teal", 0, 0),
            new Cosmetics.ServerOwnedItem("skin", "gold", 0, 0),
        });

        foreach (bool dark in new[] { false, true })
        {
            RouteStyle.ApplyPalette(dark);
            var shop = new ShopPanel();
            AddChild(shop);
            // Three process frames let the shop build its children before the tree is walked by
            // index.
            await Frames();
            // item list is child 1 of shop, inside a ScrollContainer then a MarginContainer then the VBox
            var scroll = shop.GetChild<ScrollContainer>(1);
            var list = scroll.GetChild<MarginContainer>(0).GetChild<VBoxContainer>(0);

            // Equip each skin in turn and shoot both arrow sections.
            foreach (var skin in new[] { "default", "teal", "gold" })
            {
                // First throws if a skin has no row, so the owned list above must cover every skin
                // equipped here.
                list.GetChildren().OfType<ShopItemRow>().First(r => r.Skin.Id == skin).GetChild<Button>(0).EmitSignal("pressed");
                await Frames();
                foreach (var section in new[] { "Arrow Skins", "Arrow Forms" })
                {
                    var header = list.GetChildren().OfType<ShopSectionHeader>().First(h => h.Category == section);
                    // Scrolling to 8 pixels above the header keeps the header itself in frame.
                    scroll.ScrollVertical = (int)header.Position.Y - 8;
                    await Frames();
                    var name = $"{(dark ? "dark" : "light")}-{skin}-{section.ToLowerInvariant().Replace(' ', '-')}";
                    // This capture reads the main viewport, unlike the SubViewport shots in the
                    // other files.
                    GetViewport().GetTexture().GetImage().SavePng($"{OutDir}/{name}.png");
                    GD.Print($"SHOT {OutDir}/{name}.png");
                }
            }

            shop.QueueFree();
            await Frames();
        }
        // The default skin is equipped again after the loop so later runs start from it.
        Cosmetics.Instance.Equip("default");
        RouteStyle.ApplyPalette(wasDark);
        GetTree().Quit();
    }
}
