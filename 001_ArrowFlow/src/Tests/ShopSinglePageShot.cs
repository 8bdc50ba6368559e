using System;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// The shop as ONE scrolling page. Shoots the top, the Vault section,
/// and the bottom, in both themes.
/// Run: godot4 --headless res://tests/ShopSinglePageShot.tscn out=&lt;dir&gt;
/// </summary>
public partial class ShopSinglePageShot : Node
{
    private string _outDir = "res://build/shots/shop-single-page";

    public override void _Ready() => Run();

    private async System.Threading.Tasks.Task Run()
    {
        foreach (string a in OS.GetCmdlineUserArgs())
            if (a.StartsWith("out=")) _outDir = a.Substring(4);
        _outDir = ProjectSettings.GlobalizePath(_outDir);
        // Failure exits with code 1 so a calling test run does not record a pass.
        if (DirAccess.MakeDirRecursiveAbsolute(_outDir) != Error.Ok)
        {
            GD.PushError("ShopSinglePageShot: cannot create " + _outDir);
            GetTree().Quit(1);
            return;
        }

        // A warm, non-zero wallet and some owned cosmetics, so every row renders
        // in the state a player actually Shops in (Buy prices + chips) rather than
        // the zero-balance fail-closed display.
        var server = new FakeEconomy { Coins = 1240, Tickets = 3 };
        try
        {
            server.Owned["skin:ember"] = 1;          // an owned skin -> chip "Owned"
            server.Owned["effect:droplet-splash"] = 1;
            // Refreshed after the owned items are set so the panel reads the fake wallet and
            // ownership on first build.
            OnlineEconomy.RefreshWallet(null);

            bool wasDark = RouteStyle.IsDark;
            foreach (bool dark in new[] { true, false })
            {
                RouteStyle.ApplyPalette(dark);
                string theme = dark ? "dark" : "light";

                var shop = new ShopPanel();
                AddChild(shop);
                await Wait(1.0);                                    // let layout + async loads land
                // A failed save has already quit with code 1, so the loop stops instead of
                // continuing.
                if (!Save("top-" + theme)) return;

                shop.JumpTo(ShopPanel.Section.Vault);              // a section MIDDLE
                await Wait(0.8);
                if (!Save("mid-" + theme)) return;

                // Scrolling to the bar's maximum value reaches the page bottom whatever the
                // content height.
                shop.List.ScrollVertical = (int)shop.List.GetVScrollBar().MaxValue;
                await Wait(0.8);
                if (!Save("bottom-" + theme)) return;

                shop.QueueFree();
                await Wait(0.2);
            }
            // Restore runs only on the success path; early returns leave the palette as switched.
            RouteStyle.ApplyPalette(wasDark);
            GetTree().Quit(0);
        }
        finally
        {
            ((IDisposable)server)?.Dispose();
        }
    }

    private SignalAwaiter Wait(double seconds) =>
        ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

    /// <summary>
    /// Refuses to "pass" when nothing rendered: headless Godot has no
    /// renderer — SavePng fails — and reporting success would
    /// let the headless ctest pass vacuously.
    /// </summary>
    private bool Save(string name)
    {
        // The toast is a time-driven overlay that would otherwise
        // ghost across grids captured in the same session.
        InfoToast.ResetForTest();
        // A draw is forced so the capture reflects the toast reset and the latest scroll, not the
        // previous frame.
        RenderingServer.ForceDraw();
        string path = $"{_outDir}/{name}.png";
        // A null image is treated as a failure, same as a failed save.
        Error err = GetViewport().GetTexture().GetImage()?.SavePng(path) ?? Error.Failed;
        if (err != Error.Ok)
        {
            GD.PushError($"ShopSinglePageShot: cannot save {path}: {err} (headless has no renderer)");
            GetTree().Quit(1);
            return false;
        }
        GD.Print("SHOT " + path);
        return true;
    }
}
