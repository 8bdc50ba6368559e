using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// The arena ticket-drawer slice: CoinPill's NATURAL top-right width on the
/// lobby top bar, the ticket drawer and the My duels sheet, each in light and
/// dark at 1x and 1.5x, under a stubbed rpc. Palette, tickets and the rpc hook
/// are saved/restored. Output directory via --out=&lt;dir&gt;.
/// Phase pinning follows docs/DEVELOPMENT.md#dev-screenshots: the
/// sheets and the ticket drawer wait 0.6s of settled, phase-fixed clocks.
/// </summary>
public partial class ArenaDrawerPillShot : Node
{
    // 720x1280 SubViewport at 1x and 1.5x (Size2DOverride)
    private static readonly Vector2I Base = new(720, 1280);

    public override void _Ready() => _ = Run();

    // the stub duel fixtures
    private static string Duel(string id, string status, int creator, int opponent, string winner, string name, long expiresIn)
    {
        var row = $"{{\"duel_id\":\"{id}\",\"code\":\"{id}\",\"best_of\":3,\"status\":\"{status}\",\"creator_wins\":{creator},\"opponent_wins\":{opponent},";
        row += (winner == null ? "" : $"\"winner\":\"{winner}\",") + (name == null ? "" : $"\"opponent_name\":\"{name}\",");
        return row + $"\"expires_at\":{System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresIn}}}";
    }
    private async Task Run()
    {
        // Only arguments containing '=' are kept, split at the first '='; a duplicated key makes
        // the Dictionary constructor throw.
        var args = new Dictionary<string, string>(
            OS.GetCmdlineUserArgs().Select(a => a.Split('=', 2)).Where(p => p.Length == 2)
                .Select(p => new KeyValuePair<string, string>(p[0].TrimStart('-'), p[1])));
        // Leading dashes are stripped from keys, so both "--out=<dir>" and "out=<dir>" are
        // stored under "out".
        var outDir = args.GetValueOrDefault("out", "C:/Users/shotuser/Dropbox/ArrowFlow-dev-shots/arena-drawer-pill");
        DirAccess.MakeDirRecursiveAbsolute(outDir);
        MotionSettings.ReducedMotion = false;
        // the lobby's pills are palette-aware, so the shoot palette drives the palette
        var wasDark = RouteStyle.IsDark;
        var rpcBefore = OnlineEconomy.RpcForTest;
        var ticketsBefore = OnlineEconomy.Tickets;
        // Restoration sits in finally so a failed shot still puts back the rpc hook, tickets,
        // store and palette.
        try
        {
            // the duel fixtures for the My duels sheet
            ArenaDuelStore.ResetForTest();
            foreach (var (id, role) in new[] { ("2222", ArenaDuelRole.Creator), ("3333", ArenaDuelRole.Creator), ("8723", ArenaDuelRole.Creator) })
            {
                ArenaDuelStore.Remember(id, id, role);
            }
            OnlineEconomy.RpcForTest = (_, payload, done) =>
            {
                var row = payload.Contains("\"8723\"") ? Duel("8723", "complete", 2, 0, "creator", "SunnyOtter5034", -86400)
                    : payload.Contains("\"3333\"") ? Duel("3333", "waiting_for_opponent", 0, 0, null, null, 1200)
                    : payload.Contains("\"2222\"") ? Duel("2222", "active", 1, 1, null, "Zed", 25200)
                    : "{\"wallet\":{}}";
                done(new NakamaResponse(NakamaFailure.None, row));
                return true;
            };
            // the lobby READY state: 2 tickets
            OnlineEconomy.SetTickets(2);
            foreach (var dark in new[] { false, true })
            {
                RouteStyle.ApplyPalette(dark);
                foreach (var scale in new[] { 1f, 1.5f })
                {
                    await Shoot(outDir, (dark ? "dark" : "light") + "_" + (scale == 1f ? "1x" : "1.5x"), scale);
                }
            }
        }
        finally
        {
            // shell rule: stubbed rpc + dev seeds never leak into the boot scene
            OnlineEconomy.RpcForTest = rpcBefore;
            OnlineEconomy.SetTickets(ticketsBefore);
            ArenaDuelStore.ResetForTest();
            RouteStyle.ApplyPalette(wasDark);
        }
        GD.Print("ARENA DRAWER PILL SHOTS SAVED to " + outDir);
        GetTree().Quit(0);
    }

    private async Task Shoot(string outDir, string name, float scale)
    {
        // The render size scales, e.g. 1.5 gives 1080x1920, while Size2DOverride keeps the layout
        // at 720x1280 and stretches it.
        var sub = new SubViewport
        {
            Size = new Vector2I((int)(Base.X * scale), (int)(Base.Y * scale)),
            Size2DOverride = Base,
            Size2DOverrideStretch = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
        };
        AddChild(sub);
        var lobby = new ArenaLobbyScreen();
        sub.AddChild(lobby);
        // backdrop + wave cascade settle (ProgressShotRoute class)
        await Wait(0.4);
        // the CoinPill NATURAL top-right width, one production call
        var coin = new CoinPill();
        sub.AddChild(coin);
        coin.PlaceTopRight(24f, 150f);
        await Wait(0.2);
        Save(sub, outDir, "topbar_" + name);
        // The pill is freed before the sheets open so it does not overlay those shots.
        coin.QueueFree();

        // the two sheets, pattern-identical: t=0 open (entry fade 0) -> pinned
        // 0.6s settled -> shot, then the programmatic close convention
        lobby.PressTicketChipForTest();
        await Wait(0.6);
        Save(sub, outDir, "tickets_" + name);
        // Each sheet is closed before the next opens so the My duels shot does not include the
        // ticket drawer.
        await Close(lobby.TicketDrawerForTest);

        lobby.PressMyDuelsForTest();
        await Wait(0.6);
        Save(sub, outDir, "myduels_" + name);
        await Close(lobby.MyDuelsSheetForTest);
        sub.QueueFree();
        // One frame lets the subviewport leave before the next scale or palette creates another.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    // escape through the drawer's own _UnhandledKeyInput closes (getter may be null)
    private async Task Close(BottomDrawer drawer)
    {
        // Synthesises an Escape press straight into the drawer's handler; a null drawer skips the
        // close but still waits.
        drawer?._UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = Key.Escape });
        await Wait(0.4);
    }

    /// <summary>
    /// The true argument makes the timer tick while the tree is paused.
    /// </summary>
    private async Task Wait(double seconds) =>
        await ToSignal(GetTree().CreateTimer(seconds, true), SceneTreeTimer.SignalName.Timeout);

    private static void Save(SubViewport sub, string dir, string name)
    {
        var path = dir + "/" + name + ".png";
        sub.GetTexture().GetImage().SavePng(path);
        GD.Print("SHOT " + path);
    }
}
