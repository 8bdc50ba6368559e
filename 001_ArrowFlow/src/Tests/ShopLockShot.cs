using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// <summary>
/// At level 5 the home COINS pill is the "what becomes available" hook — a
/// standing affordance that doubles as a lock badge until the shop's first
/// level-5 storefront section opens (Vault). Renders the pill locked/unlocked in
/// both themes, then its info-stroked state; writes PNGs to `out=`.
/// </summary>
public partial class ShopLockShot : Node
{
    public override void _Ready() => Run();

    private async Task Run()
    {
        // Only key=value user args are kept; a bare token is dropped, and a repeated key throws in
        // ToDictionary.
        var args = OS.GetCmdlineUserArgs()
            .Select(a => a.Split('=', 2))
            .Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => p[1]);
        string outDir = args.GetValueOrDefault("out", "C:/Users/dev/Dropbox/ArrowFlow-dev-shots/shop-lock-10");

        // Capture size is fixed at 540x960, so every PNG has the same portrait dimensions across
        // runs.
        DirAccess.MakeDirRecursiveAbsolute(outDir);
        DisplayServer.WindowSetSize(new Vector2I(540, 960));
        await Wait(0.5);

        foreach (bool dark in new[] { false, true })
        {
            RouteStyle.ApplyPalette(dark);
            string theme = dark ? "dark" : "light";
            foreach (int level in new[] { 5, 10 })
            {
                // Each level starts from a reset profile, so completing level - 1 (e.g. 4 for the
                // level-5 pass) leaves the player exactly at that level.
                Progress.Instance.ResetProgress();
                Progress.Instance.ReportCompletion(level - 1, 3, RunMode.Softcore);
                Progress.Instance.ApplyWallet(240, 3, 0, 0L, DateTime.UtcNow);

                // The toast state is cleared per pass so the one-shot hint fires again for each
                // screen instead of only the first.
                InfoToast.ResetForTest();

                HomeScreen home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
                AddChild(home);
                await Wait(1.2);
                Save(outDir, $"level{level}_{theme}");
                // Only level 5 gets the tap shot; level 10 is captured just once per theme.
                if (level == 5)
                {
                    // Let the one-shot hint land and the motion settle, then
                    // capture the pill after a tap.
                    await Wait(3.5);
                    // The press is emitted as a signal, so the pill's handler runs without real
                    // pointer input.
                    home.GetNode<Button>("CoinPillBtn").EmitSignal(BaseButton.SignalName.Pressed);
                    await Wait(0.5);
                    Save(outDir, $"level{level}_tap_{theme}");
                }
                // The freed screen is waited out before the next instance, so two home screens
                // never overlap in a capture.
                home.QueueFree();
                await Wait(0.3);
            }
        }
        GD.Print("SHOP LOCK SHOTS SAVED to " + outDir);
        GetTree().Quit(0);
    }

    /// <summary>
    /// Waits use real timer seconds, not frames, so timings track animation durations.
    /// </summary>
    private async Task Wait(double seconds) =>
        await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);
    private void Save(string dir, string name) =>
        GetViewport().GetTexture().GetImage().SavePng($"{dir}/{name}.png");
}
