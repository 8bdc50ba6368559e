using System;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Store-shot generator for the TAP SOUNDS shop's buying moment, on the sounds
/// shelf of the looks drawer:
///
///   1. the PRICE state: the price pill is the button, with its coin
///   2. the CONFIRM clamshell: WANT IT? / BUY · CANCEL, answered against the fake
///      server
///
/// Runs in the app's own process against the REAL inventory with a FakeEconomy
/// standing in for the server, and puts the user's tap sound back when done.
/// </summary>
public partial class TapSoundBuyShot : Node
{
    private const string OutDir = "C:/Users/builder/Dropbox/ArrowFlow-dev-shots/tap-sound-buy";

    public override void _Ready() => Run();

    private async Task Frames(int n = 3)
    {
        for (int i = 0; i < n; i++)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }

    private void Save(string name)
    {
        var path = $"{OutDir}/{name}.png";
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print($"SHOT {path}");
    }

    private async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);

        bool wasDark = RouteStyle.IsDark;
        UserSettings settings = UserSettings.Instance;
        string soundWas = settings.TapSound;
        // A fixed current sound keeps every shot identical whatever the user had selected; the
        // original is put back at the end.
        settings.SetTapSound("bubble");

        FakeEconomy server = new() { Coins = 1000 };

        try
        {
            // Pushes the fake server's 1000 coins into the local wallet so the price shows as
            // affordable.
            OnlineEconomy.RefreshWallet(null);                      // hydrate the fake's coin count into the local wallet
            Cosmetics.Instance.ApplyServerOwned([]);                // start from nothing owned, so paid sounds show their price

            foreach (bool dark in new[] { false, true })
            {
                RouteStyle.ApplyPalette(dark);
                string tag = dark ? "dark" : "light";

                var bg = new ColorRect { Color = RouteStyle.Background };
                bg.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
                AddChild(bg);

                LookDrawer drawer = LookDrawer.Open(bg);
                await ToSignal(GetTree().CreateTimer(0.6), SceneTreeTimer.SignalName.Timeout); // slide-up settles

                // Scroll the drawer to its bottom so the sounds shelf is on screen,
                // then bring the felt sound's pill into view.
                drawer.Scroll.ScrollVertical = 100000;   // clamps to the real bottom

                PillCarousel shelf = drawer.TapSounds;
                int felt = Array.FindIndex(TapSound.All, s => s.Id == "felt");
                // Aims one past felt so felt's pill lands fully on screen instead of at the
                // clipped edge.
                shelf.ScrollToShow(felt + 1, true);

                await Frames(3);
                Save($"tap-buy-price-{tag}");

                // CONFIRM state — press the price pill the way the shelf does on a
                // tap.
                Vector2 pill = shelf.PriceChipRect(felt).GetCenter();
                shelf.Press(pill);
                shelf.Release(pill);
                await Frames(3);
                Save($"tap-buy-confirm-{tag}");          // the WANT IT? clamshell

                // Clean up ON SCREEN before the next palette pass builds ANOTHER
                // drawer while this one still has the confirm open — two
                // instances would count toward Open at once.
                drawer.BuyConfirm?.OnCancel();

                // Freeing the backdrop also frees the drawer that was opened inside it.
                bg.QueueFree();
                await Frames(2);
            }

            // Restored only on success; if an exception is thrown only the fake server is
            // disposed, so the tap sound and palette stay changed.
            settings.SetTapSound(soundWas);
            RouteStyle.ApplyPalette(wasDark);
            GetTree().Quit(0);
        }
        finally
        {
            server.Dispose();
        }
    }
}
