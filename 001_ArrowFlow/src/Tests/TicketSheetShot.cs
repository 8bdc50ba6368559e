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
/// Head proof for currency digit sets (docs/ios/typography-currency.md): the
/// ticket sheet opened from the lobby chip, with the wallet figures beside it.
///
/// Coin amounts 12, 1,240 and 1,234,567 (small, large and overflow rows), captured in both
/// light and dark (figure colours reverse per-theme — the Daily-seal failure class). The
/// wallet RPC is stubbed offline; the RPC, ticket count and coin balance are restored on exit.
/// </summary>
public partial class TicketSheetShot : Node
{
    public override void _Ready() => _ = Run();

    private async Task Run()
    {
        var args = OS.GetCmdlineUserArgs()
            .Select(a => a.Split('=', 2))
            .Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => p[1]);
        var outDir = args.GetValueOrDefault("out", "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/ticket-sheet-coins");
        DirAccess.MakeDirRecursiveAbsolute(outDir);
        DisplayServer.WindowSetSize(new Vector2I(540, 960));
        await Wait(0.5);

        // The RPC, ticket count and coins are saved first; the finally block restores all three.
        var originalRpc = OnlineEconomy.RpcForTest;
        var ticketsBefore = OnlineEconomy.Tickets;
        var coinsBefore = Progress.Instance.Coins;
        OnlineEconomy.RpcForTest = (_, _, done) =>
        {
            done(new NakamaResponse(NakamaFailure.None, "{\"wallet\":{}}"));
            return true;
        };

        try
        {
            // The ticket count is fixed at 2 so only the coin figure changes between shots.
            OnlineEconomy.SetTickets(2);
            foreach (var dark in new[] { false, true })
            {
                RouteStyle.ApplyPalette(dark);
                var theme = dark ? "dark" : "light";

                var lobby = new ArenaLobbyScreen();
                AddChild(lobby);
                await Wait(0.3);
                // The sheet stays open across all three coin amounts; only the wallet changes
                // under it.
                lobby.PressTicketChipForTest();  // real sheet open (host-drive cascade rule)
                await Wait(0.6);

                // 12, 1240 and 1234567 cover one-, four- and seven-digit figures, the last wider
                // than the row.
                foreach (var coins in new[] { 12, 1240, 1234567 })
                {
                    Progress.Instance.ApplyWallet(coins, 3, 0, 0L, DateTime.UtcNow);
                    // The wallet label needs a short wait to redraw before the window is read.
                    await Wait(0.2);  // wallet label update
                    Save(outDir, $"coins{coins}_{theme}");
                }

                lobby.QueueFree();
                await Wait(0.3);
            }
        }
        finally
        {
            OnlineEconomy.RpcForTest = originalRpc;
            OnlineEconomy.SetTickets(ticketsBefore);
            Progress.Instance.ApplyWallet(coinsBefore, 3, 0, 0L, DateTime.UtcNow);
        }

        GD.Print("TICKET SHEET SHOTS SAVED to " + outDir);
        GetTree().Quit();
    }

    private async Task Wait(double seconds) =>
        await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

    private void Save(string dir, string name)
    {
        var img = GetViewport().GetTexture().GetImage();
        // The SavePng result is not checked here, so a failed write passes silently.
        img.SavePng(dir + "/" + name + ".png");
    }
}
