/*
 * Renders the player card sheet in a series of states, each under the light and dark palettes and
 * at 1x and 1.5x resolution, and saves every frame as a PNG. Run reads the output folder from the
 * command line and stubs friend RPCs so they answer from a shared json variable. It then loops
 * over palette, scale and state, setting json before each call to Shoot. Shoot builds an offscreen
 * viewport, opens the sheet, optionally drives it, and captures the frame. The stub and palette
 * are restored before the scene quits.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Card-client visual pass: shoots the player card sheet in every state it has — stranger /
/// added-remind / mutual / blocked / long name, plus its menu, report, flipped tiles and shop —
/// light + dark, /1 + /1.5. Output dir = "out=..." (absolute); these shots are contact sheets.
/// </summary>
public partial class PlayerCardShot : Node
{
    /// <summary>
    /// Logical layout size; Shoot multiplies it by the scale only for pixel size, so 1.5 renders
    /// 1080x1920 with the same layout.
    /// </summary>
    private static readonly Vector2I Base = new(720, 1280);
    private const string LongName = "Pounder of the Poosy the Magnificent Seventh";

    /// <summary>
    /// Run's task is not awaited, so _Ready returns at the first await and the shots continue over
    /// later frames.
    /// </summary>
    public override void _Ready() => Run();

    private async Task Run()
    {
        // Takes key=value user args; the split limit of 2 keeps any later '=' in the value, args
        // without '=' are dropped, and a repeated key makes ToDictionary throw.
        var args = OS.GetCmdlineUserArgs()
            .Select(a => a.Split('=', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => p[1]);
        var outDir = args.GetValueOrDefault("out", @"C:/Users/builder/Dropbox/ArrowFlow-dev-shots/card-client");
        DirAccess.MakeDirRecursiveAbsolute(outDir);

        MotionSettings.ReducedMotion = false;
        // Saved so the finally block can put the palette back.
        var wasDark = RouteStyle.IsDark;
        var json = "";
        // Every friend RPC completes at once; "player_card" gets json as it is when the call is
        // made, and any other RPC gets a plain ok body.
        NetworkService.FriendRpcForTest = (rpc, a, done) =>
        {
            done(new NakamaResponse(NakamaFailure.None, rpc == "player_card" ? json : "{\"ok\":true}"));
            return true;
        };
        try
        {
            // Each entry holds the file-name prefix, the card body served by the stub, the name
            // put in the seed, and an optional action run once the sheet has loaded; null means
            // the sheet is shot as opened.
            var states = new[]
            {
                ("stranger", AutoFlowTest.V2Json("Pounder of the Poosy", false, false, false, false, false, 0, 0, true, 12, "US", 14L), "Pounder of the Poosy", (Action<PlayerCardSheet>)null),
                ("added_remind", AutoFlowTest.V2Json("Pounder of the Poosy", true, false, false, false, true, 3, 1, true, 0, "US", 14L), "Pounder of the Poosy", (Action<PlayerCardSheet>)null),
                ("mutual", AutoFlowTest.V2Json("Pounder of the Poosy", true, true, false, false, false, 3, 1, true, 12, "US", 14L), "Pounder of the Poosy", (Action<PlayerCardSheet>)null),
                ("blocked", AutoFlowTest.V2Json("Pounder of the Poosy", false, false, false, true, false, 0, 0, false, 0, "US", 14L), "Pounder of the Poosy", (Action<PlayerCardSheet>)null),
                ("long_name", AutoFlowTest.V2Json(LongName, false, false, false, false, false, 0, 0, true, 0, "US", 14L), LongName, (Action<PlayerCardSheet>)null),
                ("played_tip", AutoFlowTest.V2Json("Pounder of the Poosy", false, false, false, false, false, 0, 0, true, 0, "US", 14L), "Pounder of the Poosy", (Action<PlayerCardSheet>)(s => s.PlayedButton.EmitSignal(BaseButton.SignalName.Pressed))),
                // Report: open the menu, then press its «Report» row.
                ("report", AutoFlowTest.V2Json("Pounder of the Poosy", false, false, false, false, false, 0, 0, true, 0, "US", 14L), "Pounder of the Poosy", (Action<PlayerCardSheet>)(s =>
                {
                    // The menu must open first so Overlay holds it; the null checks skip the press
                    // if it is missing, and the shot is still taken.
                    s.MenuButton.EmitSignal(BaseButton.SignalName.Pressed);
                    (s.Overlay as PlayerCardMenu)?.Item("Report")?.EmitSignal(BaseButton.SignalName.Pressed);
                })),
                // Tap all four tiles.
                ("flipped", AutoFlowTest.V2Json("Pounder of the Poosy", false, false, false, false, false, 0, 0, true, 0, "US", 14L), "Pounder of the Poosy", (Action<PlayerCardSheet>)(s =>
                {
                    for (var t = 1; t <= 4; t++)
                        s.TileButton(t).EmitSignal(BaseButton.SignalName.Pressed);
                })),
                ("menu", AutoFlowTest.V2Json("Pounder of the Poosy", true, false, false, false, false, 0, 0, true, 0, "US", 14L), "Pounder of the Poosy", (Action<PlayerCardSheet>)(s => s.MenuButton.EmitSignal(BaseButton.SignalName.Pressed))),
                ("tallest", AutoFlowTest.V2Json("Pounder of the Poosy", true, false, false, false, true, 3, 1, true, 12, "US", 14L), "Pounder of the Poosy", (Action<PlayerCardSheet>)null),
                // The shop opened at one item, in place of the card.
                ("shop_at_item", AutoFlowTest.V2Json("Pounder of the Poosy", false, false, false, false, false, 0, 0, true, 0, "US", 14L), "Pounder of the Poosy", (Action<PlayerCardSheet>)(s =>
                {
                    // The shop opens on the sheet's parent and the sheet is freed, so only the
                    // shop is in frame.
                    ShopPanel.OpenAt(s.GetParent(), "skin", "ocean");
                    s.QueueFree();
                })),
            };
            // Palette is the outer loop, then scale, then state: 11 states x 2 x 2 gives 44 files,
            // named like "mutual_dark_1.5x".
            foreach (var dark in new[] { false, true })
            {
                RouteStyle.ApplyPalette(dark);
                foreach (var scale in new[] { 1f, 1.5f })
                    foreach (var (name, body, seedName, then) in states)
                    {
                        // Must be set before Shoot so the stub serves this state's body when the
                        // sheet asks for its card.
                        json = body;
                        await Shoot(outDir, $"{name}_{(dark ? "dark" : "light")}_{(scale == 1f ? "1x" : "1.5x")}",
                            scale, seedName, then);
                    }
            }
        }
        finally
        {
            // Runs even if a shot throws, but the print and Quit below are then skipped.
            NetworkService.FriendRpcForTest = null;
            RouteStyle.ApplyPalette(wasDark);
        }

        GD.Print($"PLAYER CARD SHOTS SAVED to {outDir}");
        GetTree().Quit(0);
    }

    private async Task Shoot(string outDir, string name, float scale, string seedName, Action<PlayerCardSheet> then)
    {
        // Pixels are scaled while the 2D override stretches content laid out at Base, so only
        // sharpness differs between scales; Always keeps the texture current for capture.
        var sub = new SubViewport
        {
            Size = new Vector2I((int)(Base.X * scale), (int)(Base.Y * scale)),
            Size2DOverride = Base,
            Size2DOverrideStretch = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
        };
        AddChild(sub);
        var holder = new Control { Size = Base };
        sub.AddChild(holder);
        // Only the name changes between shots; the other seed fields are the same each time.
        var sheet = PlayerCardSheet.Open(holder, new PlayerCardSeed("00000000-0000-4000-8000-0000000000b2", seedName, 0, 0, "US", null, 0L, false, false));
        // Gives the sheet time to open and apply the stubbed response; the action then gets its
        // own shorter wait.
        await Wait(0.5);
        if (then != null)
        {
            then(sheet);
            await Wait(0.3);
        }
        var img = sub.GetTexture().GetImage();
        var path = $"{outDir}/{name}.png";
        img.SavePng(path);
        GD.Print($"SHOT {path}");
        // Waiting one frame after freeing lets this viewport go before the next Shoot adds
        // another.
        sub.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private async Task Wait(double seconds) => await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);
}
