using System;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Visual shot — every exit trail rendered mid-trail, in the route colours
/// of a dark AND a light sky, so a trail that only exists in one theme, or
/// that flattens against one sky, is caught here.
///
/// Each trail is previewed in a shop preview screen and sampled at fixed
/// times. Run with "--look" to shoot the equipped trail over live gameplay
/// and at several trail strength notches instead.
/// </summary>
public partial class ExitTrailsShot : Godot.Node
{
    private const string OutDir = "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/exit-trails";

    /// The equipped trail over live gameplay and in previews at several notches.
    private const string LookDir = "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/look-drawer";

    /// Seconds after the preview appears at which each trail is shot.
    private static readonly double[] ShotTimes = { 1.12, 1.30, 1.55, 2.00 };

    public override void _Ready()
    {
        // Only user args after "--" are searched, so the flag must come after that separator on
        // the command line.
        if (Array.IndexOf(OS.GetCmdlineUserArgs(), "--look") >= 0)
            RunLook();
        else
            Run();
    }

    private async Task RunLook()
    {
        DirAccess.MakeDirRecursiveAbsolute(LookDir);
        // The palette and notch are remembered so the run can put them back before quitting.
        var wasDark = RouteStyle.IsDark;
        var notchWas = UserSettings.Instance.TrailStrengthNotch;

        // Own and equip the Cash Exit trail.
        Cosmetics.Instance
            .ApplyServerOwned(new[] { new Cosmetics.ServerOwnedItem("effect", "cash-trail", 0, 0) });
        Cosmetics.Instance.EquipEffect("cash-trail");

        foreach (var dark in new[] { true, false })
        {
            var theme = dark ? "dark" : "light";
            RouteStyle.ApplyPalette(dark);
            // The live-play shots always use notch 3, whatever notch the previous theme pass left
            // set.
            UserSettings.Instance.SetTrailStrengthNotch(3);
            var ls = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
            AddChild(ls);
            GameManager.Instance.StartCasual();
            await Frames();

            // Press the level's theme button, then shoot three frames.
            (ls.FindChild("ThemeBtn", true, false) as Button)?.EmitSignal("pressed");
            for (var i = 0; i < 3; i++)
            {
                await ToSignal(
                    GetTree().CreateTimer(0.45), SceneTreeTimer.SignalName.Timeout);
                Save($"drawer-{theme}-{i + 1}", LookDir);
            }

            // The same trails in the shop preview, at low, middle and high notches.
            ls.QueueFree();
            // The level must be freed and a few frames must pass before previews are added, or its
            // nodes would still show in the shots.
            await Frames();
            foreach (var id in new[] { "cash-trail", "champagne-sparkle" })
            foreach (var notch in new[] { 1, 3, 5 })
            {
                UserSettings.Instance.SetTrailStrengthNotch(notch);
                var preview = new ShopPreviewScreen { Effect = ArrowEffect.Find(id) };
                AddChild(preview);
                await ToSignal(
                    GetTree().CreateTimer(1.35), SceneTreeTimer.SignalName.Timeout);
                Save($"{id}-notch{notch}-{theme}", LookDir);
                preview.QueueFree();
                await Frames();
            }
        }

        // ResetAll drops the ownership and equip granted above as well as any other cosmetic
        // state.
        Cosmetics.Instance.ResetAll();
        UserSettings.Instance.SetTrailStrengthNotch(notchWas);
        RouteStyle.ApplyPalette(wasDark);
        GetTree().Quit();
    }

    private async Task Frames(int n = 3)
    {
        for (var i = 0; i < n; i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private void Save(string name, string dir = OutDir)
    {
        var path = $"{dir}/{name}.png";
        // This grabs whatever the viewport shows at this moment, so every caller waits for frames
        // or timers first.
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print($"SHOT {path}");
    }

    private async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        var trails = ArrowEffect.Catalog.Where(e => e.Trail is not null).ToList();
        var wasDark = RouteStyle.IsDark;

        foreach (var dark in new[] { true, false })
        {
            var theme = dark ? "dark" : "light";
            RouteStyle.ApplyPalette(dark);

            foreach (var effect in trails)
            {
                var preview = new ShopPreviewScreen { Effect = effect };
                AddChild(preview);
                var t = 0.0;
                for (var i = 0; i < ShotTimes.Length; i++)
                {
                    // Each wait is the gap since the previous shot, so the four shots land at the
                    // absolute ShotTimes; with 1.12 then 1.30 the second wait is only 0.18
                    // seconds.
                    await ToSignal(GetTree().CreateTimer(ShotTimes[i] - t),
                        SceneTreeTimer.SignalName.Timeout);
                    t = ShotTimes[i];
                    Save($"{effect.Id}-{theme}-{i + 1}");
                }

                preview.QueueFree();
                await Frames();
            }

            // The shop, scrolled to its Exit Trails section.
            var shop = new ShopPanel();
            AddChild(shop);
            await Frames();
            // Child indices are fixed here: the ScrollContainer must be the panel's second child
            // and hold a MarginContainer wrapping a VBoxContainer, or the cast throws.
            var scroll = shop.GetChild<ScrollContainer>(1);
            var stack = scroll.GetChild<MarginContainer>(0).GetChild<VBoxContainer>(0);
            // First throws when no header has the "Exit Trails" category, which ends the run
            // before the shop shots.
            var header = stack.GetChildren(false).OfType<ShopSectionHeader>()
                .First(h => h.Category == "Exit Trails");
            // Scrolling to the bottom first gives the stack a couple of frames to lay out, so the
            // header's Y position is settled before it is read.
            scroll.ScrollVertical = int.MaxValue;
            await Frames(2);
            // The 8 pixels leave a small margin above the Exit Trails header instead of clipping
            // it at the top edge.
            scroll.ScrollVertical = (int)header.Position.Y - 8;
            for (var i = 0; i < 4; i++)
            {
                await ToSignal(GetTree().CreateTimer(0.30),
                    SceneTreeTimer.SignalName.Timeout);
                Save($"shop-{theme}-exit-trails-{i + 1}");
            }

            shop.QueueFree();
            await Frames();
        }

        RouteStyle.ApplyPalette(wasDark);
        GetTree().Quit();
    }
}
