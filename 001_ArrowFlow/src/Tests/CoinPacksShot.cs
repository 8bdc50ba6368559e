/*
 * Renders the shop's refills view at chosen clock times and saves what the viewport shows. It
 * opens a dark-palette shop panel and scrolls the refills view into frame. For each moment it sets
 * the view's clock, redraws it and grabs the image, then crops every pack card and places each
 * crop side by side in that pack's strip. Single light-palette and reduced-motion frames follow.
 * The palette is then restored and the app quits, while a FakeEconomy holding 290 coins is
 * disposed in the finally block.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Billing;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// <summary>
/// Capture for the coin packs' shine on the shop's offer tiles: full frames
/// and cropped per-pack strips across one gloss sweep in dark mode, plus a
/// light-mode frame and a reduced-motion frame. The output folder can be set
/// with `out=&lt;dir&gt;`. For review only; never referenced from the app.
/// </summary>
public partial class CoinPacksShot : Node
{
    /// <summary>
    /// Default output folder under the project's build directory, replaced by an out= argument
    /// before anything is written.
    /// </summary>
    string _outDir = ProjectSettings.GlobalizePath("res://build/shots/coin-packs-alive");

    public override void _Ready() => Run();

    async Task Run()
    {
        // Each matching argument overwrites the last, so the final out= wins; arg[4..] drops the
        // prefix, turning "out=shots/a" into "shots/a".
        foreach (string arg in OS.GetCmdlineUserArgs())
            if (arg.StartsWith("out=")) _outDir = arg[4..];

        // Quits with code 1 before the FakeEconomy exists, so nothing needs disposing on this
        // path.
        if (DirAccess.MakeDirRecursiveAbsolute(_outDir) != Error.Ok)
        {
            GD.PushError("CoinPacksShot: cannot create " + _outDir);
            GetTree().Quit(1);
            return;
        }

        FakeEconomy server = new() { Coins = 290 };
        try
        {
            OnlineEconomy.RefreshWallet();
            // The caller's palette is kept so it can be put back just before quitting, after the
            // forced dark and light switches below.
            bool wasDark = RouteStyle.IsDark;
            RouteStyle.ApplyPalette(true);
            ShopPanel shop = new();
            AddChild(shop);
            // Waits 0.6 s so the panel has laid out before any global positions are read.
            await Wait(0.6);
            ShopRefillsView refills = shop.RefillsView;
            // Scrolls by the gap between the refills view and the list's top, minus 70, leaving
            // the view about 70 px below the list edge; refills at Y=900 and list at Y=100 scroll
            // by 730.
            shop.List.ScrollVertical += (int)(refills.GlobalPosition.Y - shop.List.GlobalPosition.Y) - 70;
            await Wait(0.3);

            double glintAt;
            // Find the moment a pack's sweep peaks so the strips are sure to
            // bracket at least one visible shine.
            {
                float strongest = 0f;
                glintAt = 0;
                // Samples every 0.02 s from 2.5 up to just under 9.0 with a fixed period of 6; the
                // strict > keeps the first peak when several samples tie.
                for (double probe = 2.5; probe < 9.0; probe += 0.02)
                {
                    float intensity = AmbientMotion.Glint(
                        probe, seed: 5,
                        out _, amount: 1f, minPeriod: 6, maxPeriod: 6);
                    if (intensity > strongest)
                    {
                        strongest = intensity;
                        glintAt = probe;
                    }
                }
            }
            // Three fixed times plus the found peak; index f names the frame file t0 to t3 and
            // picks the strip slot.
            double[] moments = [0, 0.8, 1.6, glintAt];
            int packs = IapProducts.CoinPacks.Length;
            Image[] strips = new Image[packs];
            for (int f = 0; f < moments.Length; f++)
            {
                Image frame = await Capture(refills, moments[f]);
                frame.SavePng(_outDir + $"/coins-dark-t{f}.png");
                for (int tier = 0; tier < packs; tier++)
                {
                    Rect2I card = CardRect(refills, tier);
                    Image crop = frame.GetRegion(card);
                    // Each strip is created on the first frame, four card widths wide in the
                    // crop's pixel format; a 200 px card gives an 800 px strip and frame 2 lands
                    // at x=400.
                    strips[tier] ??= Image.CreateEmpty(card.Size.X * moments.Length,
                        card.Size.Y, false, crop.GetFormat());
                    strips[tier].BlitRect(crop, new Rect2I(Vector2I.Zero, card.Size),
                        new Vector2I(card.Size.X * f, 0));
                }
            }
            for (int tier = 0; tier < packs; tier++)
                strips[tier].SavePng(_outDir +
                    $"/pack-{IapProducts.CoinPacks[tier].Coins}-strip.png");

            RouteStyle.ApplyPalette(false);
            // Redraw is queued after the palette switch so the light frame is repainted before it
            // is captured.
            refills.QueueRedraw();
            (await Capture(refills, 1.6)).SavePng(_outDir + "/coins-light.png");
            RouteStyle.ApplyPalette(true);
            refills.QueueRedraw();

            // The reduced-motion frame is taken at time 0, and the flag is cleared straight after.
            MotionSettings.ReducedMotion = true;
            (await Capture(refills, 0)).SavePng(_outDir + "/coins-reduced-motion.png");
            MotionSettings.ReducedMotion = false;

            GD.Print("SHOTS " + _outDir);
            RouteStyle.ApplyPalette(wasDark);
            // Quitting happens inside try, and the finally block still disposes the server.
            GetTree().Quit(0);
        }
        finally
        {
            server.Dispose();
        }
    }

    /// <summary>
    /// Sets the view's clock, runs one zero-delta process step and redraws the packs, then waits
    /// for a process frame and the post-draw signal so the viewport texture holds the new drawing.
    /// </summary>
    async Task<Image> Capture(ShopRefillsView refills, double t)
    {
        refills.SetClockForTest(t);
        refills._Process(0);
        refills.RedrawPacksForTest();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        InfoToast.ResetForTest();
        return GetViewport().GetTexture().GetImage();
    }

    static Rect2I CardRect(ShopRefillsView refills, int tier)
    {
        Rect2 rect = tier == 1
            ? refills.FeaturedRect
            : refills.PackRect(Array.IndexOf(ShopRefillsView.MorePacks,
                IapProducts.CoinPacks[tier]));
        if (tier == 1)
            rect = new Rect2(rect.Position, new Vector2(rect.Size.Y * 1.2f, rect.Size.Y));
        // A margin around the card keeps its border halo inside every strip.
        Rect2 loose = new(
            refills.GlobalPosition + rect.Position - new Vector2(4, 20),
            rect.Size + new Vector2(8, 24));
        // The margin is 4 px left and right, 20 px above and 4 px below; position and size are
        // rounded separately to whole pixels.
        return new Rect2I((Vector2I)loose.Position.Round(), (Vector2I)loose.Size.Round());
    }

    /// <summary>
    /// Uses a one-shot scene-tree timer, so awaiting it suspends for the given seconds.
    /// </summary>
    SignalAwaiter Wait(double seconds) =>
        ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);
}
