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
/// Manual Vs-locked visual checks for the ticket icon (Dropbox/docs/ui/ticket-icon.md).
///
/// Runtime stubs stay at the same two deliberate seams TicketIconVsShot uses; everything
/// else is the shipping code path.
///
/// Shots written under out=DIR (default
/// C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/ticket-icon-vs):
///   lobby_{light,dark}_{720,1080}.png
///       REAL ArenaLobbyScreen chip (Icons.Draw ticket + Icons.FigureDraw count),
///       both iOS-sim widths.
///   sheet_{light,dark}_{720,1080}.png
///       REAL sheet opened from the chip through its own press handler.
///   home_{light,dark}_{720,1080}.png
///       REAL HomeScreen ticket card, seeded to the Arena TILE ticket_arena_base on a
///       real arena day (day 4 = TileRouteArena), centred via CardScrollRow.ScrollCardIntoView,
///       not just "previous card continues second half" luck.
///   lobby_zero_{light,dark}_{720,1080}.png
///       chip at 0 tickets — Bg.South directly (figure suppressed at exactly 0, core rule
///       #11), still the shared glyph.
///   strip_{light,dark}_{720,1080}.png  (isolated ticket-strip renders)
///       The TILE-glyph membership drills from ticket-token-variants: offsets (0,0.99,
///       1.1) for the TILE spec's 0-12 notch->dot cases; 64x marker included via the
///       same row, not the composed UI.
///
/// Config: out=DIR. The stubbed RPC, ticket count and coin balance are restored on exit.
/// </summary>
public partial class TicketGlyphShot : Node
{
    private string _out = "";

    public override void _Ready() => _ = Run();

    private async Task Run()
    {
        // Only key=value user arguments are kept; a duplicate key makes ToDictionary throw before
        // any shot is taken.
        var args = OS.GetCmdlineUserArgs()
            .Select(a => a.Split('=', 2))
            .Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => p[1]);
        _out = args.GetValueOrDefault("out", "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/ticket-icon-vs");
        DirAccess.MakeDirRecursiveAbsolute(_out);
        DisplayServer.WindowSetSize(new Vector2I(540, 960));
        await Wait(0.5);

        // The RPC stub, ticket count and coin balance are read before any change so the finally
        // block can put them back.
        var originalRpc = OnlineEconomy.RpcForTest;
        var ticketsBefore = OnlineEconomy.Tickets;
        var coinsBefore = Progress.Instance.Coins;
        // The banner requests refresh its own wallet. Keep that path offline and deterministic.
        OnlineEconomy.RpcForTest = (_, _, done) =>
        {
            // The stub answers at once with an empty wallet and reports the call as sent, so
            // wallet refreshes finish without a server and change nothing.
            done(new NakamaResponse(NakamaFailure.None, "{\"wallet\":{}}"));
            return true;
        };
        try
        {
            // Isolate HomeScreen's deliberately random first-card choice. The only Arena
            // ticket left on the screen is the Arena card's base TILE there.
            foreach (var tip in Tips.All) TipsQueue.MarkSeen(tip.Id);
            // Coins never exceed the iOS HUD footprint: this is route/ticket chrome proof.
            Progress.Instance.ApplyWallet(240, 3, 0, 0L, DateTime.UtcNow);

            foreach (var dark in new[] { false, true })
            {
                RouteStyle.ApplyPalette(dark);
                var theme = dark ? "dark" : "light";

                // The widths are device pixels; each capture still lays out at 720 logical width,
                // so 1080 is a 1.5x render of the same layout.
                foreach (var width in new[] { 720, 1080 })
                {
                    var tag = $"{theme}_{width}";
                    // The live Source Region: two ledger charges remain visible at Bg.South.
                    OnlineEconomy.SetTickets(2);
                    await Capture("lobby_" + tag, width, 1280, async sub =>
                    {
                        var lobby = new ArenaLobbyScreen();
                        sub.AddChild(lobby);
                        await Wait(0.5);  // lazy-load boards requested on open; let the list settle
                    });

                    await Capture("sheet_" + tag, width, 1280, async sub =>
                    {
                        var lobby = new ArenaLobbyScreen();
                        sub.AddChild(lobby);
                        await Wait(0.3);
                        // Real handler path, not a rebuilt duplicate of the sheet wiring.
                        lobby.PressTicketChipForTest();
                        await Wait(1.0);
                    });

                    OnlineEconomy.SetTickets(0);
                    // The zero state is set only for this capture and restored to 2 right after,
                    // so the home and strip shots see the same count as the lobby.
                    await Capture("lobby_zero_" + tag, width, 1280,
                        async sub =>
                        {
                            var lobby = new ArenaLobbyScreen();
                            sub.AddChild(lobby);
                            await Wait(0.5);
                        });
                    OnlineEconomy.SetTickets(2);

                    await Capture("home_" + tag, width, 1280, async sub =>
                    {
                        // Open the real active Arena route, then let the carousel snap that
                        // exact card into focus.
                        for (var day = 1; day < 5; day++) Progress.Instance.ReportCompletion(day, 1, RunMode.Softcore);
                        var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn")
                            .Instantiate<HomeScreen>();
                        sub.AddChild(home);
                        await Wait(1.2);
                        var row = home.GetChildren().OfType<CardScrollRow>().First();
                        var arena = home.ArenaCard;
                        // The arena card can be null; the shot is then taken without scrolling
                        // rather than failing.
                        if (arena != null) row.ScrollCardIntoView(arena);
                        await Wait(1.5);
                    });

                    // Strip geometry, same drills as TicketTokenVariantsShot.
                    await Capture("strip_" + tag, width, 260 * width / 720, sub =>
                    {
                        sub.AddChild(new TicketStripProbe { Size = new Vector2(720, 260) });
                        return Wait(0.3);
                    });
                }
            }
        }
        finally
        {
            // Restoring in finally puts the wallet back even when a capture throws, for example on
            // a failed SavePng.
            OnlineEconomy.RpcForTest = originalRpc;
            OnlineEconomy.SetTickets(ticketsBefore);
            Progress.Instance.ApplyWallet(coinsBefore, 3, 0, 0L, DateTime.UtcNow);
        }

        GD.Print("TICKET GLYPH SHOTS SAVED to " + _out);
        GetTree().Quit();
    }

    private async Task Capture(string file, int width, int height, Func<SubViewport, Task> stage)
    {
        // Glyph sizes come from Icons.Dp01 (iOS=0.5px etc.); the shot viewport re-projects
        // ~2.44x like the app window, but mapping the globals keeps strokes exact.
        Icons.ScaleOverrideForTest = width / 720f;
        var sub = new SubViewport
        {
            Size = new Vector2I(width, height),
            Size2DOverride = new Vector2I(720, (int)Math.Round(height * 720.0 / width)),
            Size2DOverrideStretch = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
        };
        AddChild(sub);
        await stage(sub);
        var image = sub.GetTexture().GetImage();
        var path = _out + "/" + file + ".png";
        var err = image.SavePng(path);
        // A failed save throws rather than printing a SHOT line for a file that is not there.
        if (err != Error.Ok) throw new InvalidOperationException($"SavePng {path} failed: {err}");
        GD.Print("SHOT " + path);
        sub.QueueFree();
        // The scale override is reset to 0 after each capture so later captures and screens do not
        // inherit it.
        Icons.ScaleOverrideForTest = 0f;
        await Wait(0.2);
    }

    private async Task Wait(double seconds) =>
        await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);
}

/// <summary>Isolated TILE-glyph membership drills for the chip-adjacency geometry audit: three
/// offsets (0, 0.99, 1.1) — the 0-12 notch->dot cases from ticket-token-variants.</summary>
public partial class TicketStripProbe : Control
{
    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), RouteStyle.PanelInset);
        // The three drill offsets sit 150 px apart starting at x=80, all at glyph size 96.
        var offsets = new[] { 0.0, 0.99, 1.10 };
        for (var i = 0; i < offsets.Length; i++)
            TicketGlyph.Draw(this, new Vector2(80 + i * 150, 80), 96f, false, offsets[i]);
        // Small + muted x64 marker beside the active chip.
        TicketGlyph.Draw(this, new Vector2(560, 50), 28f, false);
        // The same size is drawn with the last flag false and then true, so both variants sit side
        // by side.
        TicketGlyph.Draw(this, new Vector2(620, 50), 28f, true);
        // Chip pair at glyph 40 (Vs row scale): 1.1 vs 64x.
        TicketGlyph.Draw(this, new Vector2(560, 110), 40f, false, 1.1);
        // Sizes 40 and 64 share offset 1.1, so only the size differs between the pair.
        TicketGlyph.Draw(this, new Vector2(620, 110), 64f, false, 1.1);
    }
}
