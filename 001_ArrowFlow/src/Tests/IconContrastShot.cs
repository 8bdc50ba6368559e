/*
 * Captures the level top bar and the shop preview on five board surfaces in both palettes, twenty
 * shots in all, into a fixed folder. Run first switches online off and grants every surface in the
 * local store, then equips each surface before its two shots. Each shot adds a scene, waits for it
 * to draw, saves the main viewport and frees the scene again.
 */
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>Screenshots the level top bar and the shop preview on every board surface, in light and
/// dark. Grants all surfaces in the local store and equips each one directly for the shots.</summary>
public partial class IconContrastShot : Node
{
    private const string OutDir = "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/icon-contrast";
    private static readonly string[] SurfaceIds = { "default", "oak", "slate", "marble", "obsidian" };

    public override void _Ready() => _ = Run();

    private async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        // With online off, ownership and equipping are kept in the local store only.
        UserSettings.Instance.SetOnlineEnabled(false); // guest: local-only store for the shots

        long now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // One owned-item entry per surface id, each stamped with the current time in Unix
        // milliseconds.
        var owned = System.Array.ConvertAll(SurfaceIds, id => new Cosmetics.ServerOwnedItem("surface", id, now, 0));
        Cosmetics.Instance.ApplyServerOwned(owned);

        foreach (bool dark in new[] { false, true })
        {
            RouteStyle.ApplyPalette(dark);
            string theme = dark ? "dark" : "light";
            foreach (string surfaceId in SurfaceIds)
            {
                // The equipped surface is what both following shots show.
                Cosmetics.Instance.EquipSurface(surfaceId);
                await ShootTopBar(surfaceId, theme);
                await ShootPreview(surfaceId, theme);
            }
        }

        GD.Print("ICON CONTRAST SHOTS SAVED to " + OutDir);
        GetTree().Quit(0);
    }

    private async Task ShootTopBar(string surfaceId, string theme)
    {
        // Starts casual level 1 first, then adds the level scene that shows its top bar.
        GameManager.Instance.StartCasual(1);
        var scene = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
        AddChild(scene);
        await ToSignal(GetTree().CreateTimer(0.5), SceneTreeTimer.SignalName.Timeout);
        Save("after_topbar_" + surfaceId + "_" + theme);
        scene.QueueFree();
        // The short wait after QueueFree lets the scene leave the tree before the next shot.
        await ToSignal(GetTree().CreateTimer(0.1), SceneTreeTimer.SignalName.Timeout);
    }

    private async Task ShootPreview(string surfaceId, string theme)
    {
        var preview = new ShopPreviewScreen { Surface = BoardSurface.Resolve(surfaceId) };
        AddChild(preview);
        await ToSignal(GetTree().CreateTimer(0.3), SceneTreeTimer.SignalName.Timeout);
        Save("after_preview_" + surfaceId + "_" + theme);
        preview.QueueFree();
        await ToSignal(GetTree().CreateTimer(0.1), SceneTreeTimer.SignalName.Timeout);
    }

    private void Save(string name)
    {
        string path = OutDir + "/" + name + ".png";
        // Captures the whole main window, so the scene added last is what appears.
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print("SHOT " + path);
    }
}
