/*
 * Renders each arena backdrop mode and the arena lobby screens, and saves each rendered frame as a
 * PNG. Run seeds two tickets and turns reduced motion off. ModeShots then captures every backdrop
 * mode at three pinned phases in dark and light, plus one half-size render. Run then shoots, per
 * palette, the lobby twice, the ticket drawer and the My duels sheet over a stubbed rpc. Each shot
 * captures the whole main viewport, so every node is freed, and frames are awaited, before the
 * next one is added.
 */
using System;
using System.Threading.Tasks;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Arena backdrop animation proof: one spawn per <c>BackdropMode</c> by wrapper
/// (docs/DEVELOPMENT.md#dev-screenshots), single-frame phase-pinned shots at
/// 0.25/0.6/0.9 (t=0 collides with the paint-on-first-frame canvas tracking
/// the animated-backdrop suite guards, so 0.25 is the first live frame),
/// dark+light, MotionSettings.ReducedMotion off; plus one copy at 2x, the
/// ArenaLobbyScreen, the ticket drawer and the My duels sheet.
/// </summary>
public partial class ArenaBackdropsShot : Node
{
    /// <summary>
    /// Run creates this directory, with any missing parents, before the first Save.
    /// </summary>
    private const string OutDir = "C:/Users/shotuser/Dropbox/ArrowFlow-dev-shots/arena-backdrops";

    /// <summary>
    /// Discarding the task lets _Ready return at once while the shots run across later frames.
    /// </summary>
    public override void _Ready() => _ = Run();

    /// <summary>
    /// Waiting on n ProcessFrame signals gives layout and drawing time to settle before a capture.
    /// </summary>
    private async Task Frames(int n = 3)
    {
        for (var i = 0; i < n; i++)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }

    private void Save(string name)
    {
        var path = OutDir + "/" + name + ".png";
        // The image is the main viewport's texture, so anything still in the tree shows up in the
        // shot.
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print("SHOT " + path);
    }

    /// <summary>
    /// Builds one duel row as JSON text and leaves out the winner, name and country keys when they
    /// are null; expires_at is the current Unix time plus expiresIn, so -86400 puts it one day in
    /// the past.
    /// </summary>
    private static string Duel(string id, string status, int creator, int opponent, string winner, string name, string country, long expiresIn)
    {
        var row = $"{{\"duel_id\":\"{id}\",\"code\":\"{id}\",\"best_of\":3,\"status\":\"{status}\",\"creator_wins\":{creator},\"opponent_wins\":{opponent},";
        row += (winner == null ? "" : $"\"winner\":\"{winner}\",") + (name == null ? "" : $"\"opponent_name\":\"{name}\",") + (country == null ? "" : $"\"opponent_country\":\"{country}\",");
        return row + $"\"expires_at\":{DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresIn}}}";
    }

    // ---- mode / half-size spawns ----
    private async Task ModeShots()
    {
        // --tag=<name>: prefix every shot (per-mode window sizes, docs/DEVELOPMENT.md)
        var tag = "";
        // If several --tag= arguments are passed, the last one wins; "--tag=phone" gives the
        // prefix "phone-".
        foreach (var a in OS.GetCmdlineUserArgs())
        {
            if (a.StartsWith("--tag="))
            {
                tag = a["--tag=".Length..] + "-";
            }
        }

        DisplayServer.WindowSetSize(new Vector2I(720, 1280));
        var host = new Control { Size = new Vector2(720, 1280) };
        AddChild(host);
        foreach (var dark in new[] { true, false })
        {
            RouteStyle.ApplyPalette(dark);
            // Each mode gets a fresh backdrop, and its three phases reuse that instance by only
            // changing PhaseOverride.
            foreach (AnimatedBackdrop.BackdropMode mode in Enum.GetValues<AnimatedBackdrop.BackdropMode>())
            {
                var b = new AnimatedBackdrop { Mode = mode, PaintBase = true, PhaseOverride = 0.25f };
                host.AddChild(b);
                foreach (var phase in new[] { 0.25f, 0.6f, 0.9f })
                {
                    b.PhaseOverride = phase;
                    await Frames(3);
                    // Phase 0.25 in dark mode yields a name ending "-dark-p25".
                    Save($"{tag}mode-{mode}-{(dark ? "dark" : "light")}-p{(int)(phase * 100)}");
                }
                b.QueueFree();
                // Two frames let the queued free finish, so the old backdrop cannot bleed into the
                // next mode's shot.
                await Frames(2);
            }
        }

        host.QueueFree();
        await Frames(2);

        // logical half-size window (360x640 content scale): the arena's surface
        var window = GetWindow();
        // A 360x640 logical size inside the 720x1280 window draws each logical pixel as 2x2, hence
        // the "2x" shot name.
        window.ContentScaleMode = Window.ContentScaleModeEnum.CanvasItems;
        window.ContentScaleSize = new Vector2I(360, 640);
        var half = new Control { Size = new Vector2(360, 640) };
        AddChild(half);
        RouteStyle.ApplyPalette(true);
        half.AddChild(new AnimatedBackdrop { Mode = AnimatedBackdrop.BackdropMode.ArrowWeave, PaintBase = true, PhaseOverride = 0.25f });
        await Frames(3);
        Save(tag + "mode-ArrowWeave-2x");
        half.QueueFree();
        // Turning scaling back off keeps the later lobby shots at native scale.
        window.ContentScaleMode = Window.ContentScaleModeEnum.Disabled;
        await Frames(2);
    }

    private async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        MotionSettings.ReducedMotion = false;
        // dev seed: render the READY pill (2 tickets); the ticket-model path
        // (OnlineEnvironment) resets this via ApplyWallet
        OnlineEconomy.SetTickets(2);
        await ModeShots();
        foreach (var dark in new[] { true, false })
        {
            var tag = dark ? "dark" : "light";
            RouteStyle.ApplyPalette(dark);
            var lobby = new ArenaLobbyScreen();
            AddChild(lobby);
            await Frames(4);
            Save("lobby-" + tag + "-a");
            // The second shot, 2.5 seconds after the first, shows the lobby's animation further
            // along.
            await ToSignal(GetTree().CreateTimer(2.5, true), SceneTreeTimer.SignalName.Timeout);
            Save("lobby-" + tag + "-b");
            lobby.QueueFree();
            await Frames(2);

            // ticket drawer, battle-pass pill-chip pattern (Ideas.md 2026-07-13 item 8)
            var ticketLobby = new ArenaLobbyScreen();
            AddChild(ticketLobby);
            await Frames(2);
            ticketLobby.PressTicketChipForTest();
            // 0.6 seconds gives the drawer time to finish opening before the capture.
            await ToSignal(GetTree().CreateTimer(0.6, true), SceneTreeTimer.SignalName.Timeout);
            Save("ticket-drawer-" + tag);
            ticketLobby.QueueFree();
            await Frames(2);

            // My duels sheet over a stubbed rpc: in-memory duel rows, unknown
            // ids answer not_found
            var originalRpc = OnlineEconomy.RpcForTest;
            ArenaDuelStore.ResetForTest();
            foreach (var id in new[] { "5555", "4444", "3333", "2222", "1111", "8723" })
            {
                ArenaDuelStore.Remember(id, id, ArenaDuelRole.Creator);
            }

            // Rows are chosen by finding the quoted id in the payload. Ids with no row, such as
            // 5555, get a NotFound response. Returning true reports that the stub took the call.
            OnlineEconomy.RpcForTest = (_, payload, done) =>
            {
                var row = payload.Contains("\"8723\"") ? Duel("8723", "complete", 2, 0, "creator", "SunnyOtter5034", "US", -86400)
                    : payload.Contains("\"1111\"") ? Duel("1111", "complete", 0, 1, "opponent", "Not Now Mom, the Extremely Long Named", "JP", -3600)
                    : payload.Contains("\"2222\"") ? Duel("2222", "active", 1, 1, null, "Zed", null, 25200)
                    : payload.Contains("\"3333\"") ? Duel("3333", "waiting_for_opponent", 0, 0, null, null, null, 1200)
                    : payload.Contains("\"4444\"") ? Duel("4444", "expired", 0, 0, null, null, null, -172800)
                    : "";
                done(row == "" ? new NakamaResponse(NakamaFailure.NotFound, "not_found") : new NakamaResponse(NakamaFailure.None, row));
                return true;
            };
            var duels = new ArenaLobbyScreen();
            AddChild(duels);
            await Frames(2);
            duels.PressMyDuelsForTest();
            await Frames(4);
            Save("myduels-" + tag);
            duels.QueueFree();
            OnlineEconomy.RpcForTest = originalRpc;
            // Resetting the store means the next palette pass starts from an empty store and
            // records its ids again.
            ArenaDuelStore.ResetForTest();
            await Frames(2);
        }

        // release the ticket seed
        OnlineEconomy.SetTickets(null);

        GetTree().Quit(0);
    }
}
