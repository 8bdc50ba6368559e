/*
 * Renders the shop grid's help sheet, a buy confirmation for two items and, only when the tag is
 * "after", three item reveals into a 720x1280 host, saving the viewport to a PNG once each has
 * settled. A fake economy with coins and hearts backs the wallet for the whole run. Command-line
 * key=value pairs choose the output folder and the tag that ends most file names. Each sheet is
 * added, waited on, saved, freed and followed by a short pause, so only one is on screen per shot.
 */
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
///     Shots for the spacing pass on the help and confirmation sheets:
///     <c>Godot --rendering-method gl_compatibility --path client res://tests/GridHelpSpacingShot.tscn -- out=DIR name=before|after</c>
///     Shows the generated help body alone, a buy confirmation for two items,
///     and — for "after" — the centered reveal for a surface, a skin and an effect.
/// </summary>
public partial class GridHelpSpacingShot : Node
{
    public override void _Ready() => Run();

    private async Task Run()
    {
        // Arguments without '=' are dropped; a repeated key makes ToDictionary throw.
        var args = OS.GetCmdlineUserArgs().Select(a => a.Split('=', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => p[1]);
        var outDir = args.GetValueOrDefault("out", "build/shots/grid-help-spacing");
        var tag = args.GetValueOrDefault("name", "after");
        DirAccess.MakeDirRecursiveAbsolute(outDir);
        MotionSettings.ReducedMotion = false;

        using var server = new FakeEconomy { Coins = 1240, Hearts = 3 };
        OnlineEconomy.RefreshWallet();
        var host = new Control { Size = new Vector2(720, 1280) };
        // Added before the host, so the background draws beneath every sheet.
        AddChild(new ColorRect { Color = RouteStyle.Background, Size = host.Size });
        AddChild(host);
        await Wait(0.3);

        // Both weight sets sum to 100: 67+25+8 and 60+28+10+2.
        var odds = new GridOddsBody
        {
            Item = 67, Empty = 25, Gem = 8,
            Rarity = new() { ["common"] = 60, ["rare"] = 28, ["epic"] = 10, ["legendary"] = 2 },
            Discount = new() { Chance = 35, Percent = [10, 20, 30] },
        };
        var help = new ShopGridHelpSheet(odds, 10);
        host.AddChild(help);
        await Wait(0.6);
        Save($"{outDir}/help-{tag}.png");
        help.QueueFree();
        await Wait(0.3);

        // The same sheet the grid uses to offer a purchase — one surface, one tap sound.
        foreach (var (cp, id, rarity) in new[] { ("surface", "oak", "common"), ("tapsound", "paper", "common") })
        {
            var item = FakeEconomy.Item(cp, id, rarity, 200);
            var sheet = new ShopGridConfirmSheet
            {
                Title = $"Buy {ShopGridTile.ItemName(item)}?",
                Lines = ShopGridView.BuyLines(new ShopGridBody { Spots = Enumerable.Repeat(item, 9).ToList() }, 4),
                ConfirmLabel = "Buy · 200 coins",
                NodeName = "GridBuySheet",
                Spot = item,
            };
            host.AddChild(sheet);
            await Wait(0.6);
            Save($"{outDir}/buy-{id}-{tag}.png");
            sheet.QueueFree();
            await Wait(0.3);
        }

        if (tag == "after")
        {
            // The first field picks the category (oak is a surface, fireworks an effect, anything
            // else a skin). The second field is the rarity, and it also names the file. Fresh
            // items open with a 25-coin gem, and the last opens with none.
            foreach (var (cp, id, fresh) in new[] { ("oak", "common", true), ("aurora", "legendary", true), ("fireworks", "epic", false) })
            {
                var item = FakeEconomy.Item(cp == "oak" ? "surface" : cp == "fireworks" ? "effect" : "skin", cp, id, 400);
                var reveal = ShopGridReveal.Open(host, item, fresh ? [new GridGemBody { Gem = "coins", Amount = 25 }] : null, true);
                await Wait(1.4);
                Save($"{outDir}/reveal-{id}.png");
                reveal.Close();
                await Wait(0.3);
            }
        }

        GD.Print($"GRID HELP SPACING SHOTS SAVED to {outDir}");
        GetTree().Quit(0);
    }

    private SignalAwaiter Wait(double seconds) => ToSignal(GetTree().CreateTimer(seconds, processAlways: true), SceneTreeTimer.SignalName.Timeout);

    private void Save(string path)
    {
        // Draws the canvas now, so the texture read next holds the current state.
        RenderingServer.ForceDraw();
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print($"SHOT {path}");
    }
}
