using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// <summary>
/// Visual evidence for the invite-a-friend work: every surface, both themes and
/// both window widths, on a correctly sized window.
///
/// DUAL HOST
///   dotnet run      (from tests/)    -> res://tests/InviteFriendShot.tscn
///   godot --headless -- --out=PATH   -> res://scenes/InviteFriendShot.tscn
/// Arguments MUST come after `--`.
///
/// Run windowed (a headless GPU returns white):
///   Godot --path $repo -- --out=$SHOTS/invite-friend
/// </summary>
public partial class InviteFriendShot : Node
{
    /// <summary>
    /// Output directory for every PNG; set from --out or the fallback before any capture runs.
    /// </summary>
    private string _out = "";
    /// <summary>
    /// Status the stubbed arena_get_duel reply reports; the duel-joined shot flips it mid-capture
    /// so the sheet's poll sees the friend arrive.
    /// </summary>
    private string _status = "waiting_for_opponent";

    public override async void _Ready()
    {
        try
        {
            await Run();
        }
        catch (Exception e)
        {
            GD.PushError("INVITE FRIEND SHOTS FAILED: " + e);
            GetTree().Quit(1);
        }
    }

    private async Task Run()
    {
        // Only key=value user arguments are kept; a bare flag has no '=' and is dropped. A
        // repeated key makes ToDictionary throw.
        var args = OS.GetCmdlineUserArgs()
            .Select(a => a.Split('=', 2))
            .Where(p => p.Length == 2)
            .ToDictionary(p => p[0].TrimStart('-'), p => p[1]);
        _out = args.GetValueOrDefault("out", "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/invite-friend");
        DirAccess.MakeDirRecursiveAbsolute(_out);

        // Screenshots need a real-size window; a subwindow-only render is blank.
        DisplayServer.WindowSetSize(new Vector2I(540, 960));
        await Wait(0.5);

        // A stubbed backend on purpose: the server round trip is the unit suite's job, and a
        // remote dependency would make an artifact fail whenever the server was offline.
        var originalRpc = OnlineEconomy.RpcForTest;
        // Captured before any shot changes the count, so the finally block can put the player's
        // tickets back.
        int? ticketsBefore = OnlineEconomy.Tickets;
        ArenaDuelStore.ResetForTest();
        InviteNudge.ResetForTest();

        // The round a minted duel would launch is the play suite's job.
        ArenaDuels.EnterRoundForTest = (_, _) => { };

        // The copy fallback would write the test machine's clipboard from a test.
        ArenaLobbyScreen.ClipboardForTest = _ => { };

        // Only the two duel RPCs get canned replies; any other name answers Cancelled, so
        // unrelated online calls fail fast instead of waiting on a server.
        OnlineEconomy.RpcForTest = (rpc, _, done) =>
        {
            string b = rpc switch
            {
                "arena_create_duel" =>
                    """{"duel_id":"shot","code":"4821","best_of":3,"round_level_ids":[1,2,3],"expires_at":1700000000,"tickets":1}""",
                "arena_get_duel" =>
                    $$"""{"duel_id":"shot","code":"4821","status":"{{_status}}","best_of":3,"round_level_ids":[1,2,3],"opponent_name":"BoltFox"}""",
                _ => "",
            };
            // An empty body is the signal for an unhandled RPC, reported as a cancelled call
            // rather than a success with no data.
            done(b.Length > 0 ? new NakamaResponse(NakamaFailure.None, b)
                              : new NakamaResponse(NakamaFailure.Cancelled, ""));
            // Returning true claims every RPC, so none reaches the real backend while this stub is
            // installed.
            return true;
        };

        // Every hook installed above is undone in finally, even when a capture throws.
        try
        {
            // No tips on the shots, and none wasting HomeScreen's one tip per visit.
            foreach (var t in Tips.All)
            {
                TipsQueue.MarkSeen(t.Id);
            }

            // Completes lines 1 to 4 in standard mode so home renders with progress instead of a
            // first-run state.
            for (int line = 1; line < 5; line++)
            {
                Progress.Instance.ReportCompletion(line, 1, RunMode.Softcore);
            }

            foreach (bool dark in new[] { false, true })
            {
                RouteStyle.ApplyPalette(dark);
                string theme = dark ? "dark" : "light";

                foreach (int width in new[] { 720, 1080 })
                {
                    string tag = $"{theme}_{width}";
                    // Two tickets for each width pass, matching the "2 entries" badge the home
                    // card is expected to show.
                    OnlineEconomy.SetTickets(2);

                    // Home, so the real "Invite a friend" card shows its "2 entries" badge.
                    await Capture($"home_{tag}", width, async sub =>
                    {
                        // Reset per shot so a nudge left by a previous capture cannot cover the
                        // card.
                        InviteNudge.ResetForTest();
                        var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn")
                                     .Instantiate<HomeScreen>();
                        sub.AddChild(home);
                        await Wait(1.2);
                        // First() throws if home has no CardScrollRow, which stops the run rather
                        // than saving an unscrolled shot.
                        var row = home.GetChildren().OfType<CardScrollRow>().First();
                        var card = home.ArenaCard;
                        // The arena card can be absent; the shot is still saved, just without
                        // scrolling.
                        if (card != null)
                        {
                            row.ScrollCardIntoView(card);
                        }
                        await Wait(1.5);
                    });

                    // The same home with the music controls forced available.
                    MusicControls.AvailableOverrideForTest = true;
                    await Capture($"home_touch_{tag}", width, async sub =>
                    {
                        var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn")
                                     .Instantiate<HomeScreen>();
                        sub.AddChild(home);
                        await Wait(1.5);
                    });
                    // Null returns the music controls to their normal availability check before
                    // the form shots.
                    MusicControls.AvailableOverrideForTest = null;

                    // The form in its default state.
                    await Capture($"invite_{tag}", width, async sub =>
                    {
                        InviteFriendSheet.Open(sub);
                        await Wait(0.8);
                    });

                    // The form with no tickets left.
                    OnlineEconomy.SetTickets(0);
                    await Capture($"invite_zero_{tag}", width, async sub =>
                    {
                        InviteFriendSheet.Open(sub);
                        await Wait(0.8);
                    });
                    // Restored straight after the zero-ticket shot so later forms show the default
                    // count.
                    OnlineEconomy.SetTickets(2);

                    // The form after pressing share.
                    await Capture($"invite_share_{tag}", width, async sub =>
                    {
                        var sheet = InviteFriendSheet.Open(sub);
                        await Wait(0.5);
                        sheet.PressShareForTest();
                        await Wait(0.4);
                    });

                    // The host's duel waiting for an opponent, then with its QR shown.
                    _status = "waiting_for_opponent";
                    await Capture($"duel_waiting_{tag}", width, async sub =>
                    {
                        DuelFriendSheet.Open(sub);
                        await Wait(1.0);
                    });
                    await Capture($"duel_qr_{tag}", width, async sub =>
                    {
                        var duel = DuelFriendSheet.Open(sub);
                        await Wait(0.6);
                        duel.PressShowQrForTest();
                        await Wait(0.6);
                    });

                    // And once their friend has joined.
                    await Capture($"duel_joined_{tag}", width, async sub =>
                    {
                        DuelFriendSheet.Open(sub);
                        await Wait(0.6);
                        // Switched only after the sheet has opened and polled once as waiting, so
                        // the joined state arrives the way a real poll would deliver it.
                        _status = "active";
                        await Wait(3.4); // the poll's first result lands on its own
                        // Put back inside the stage so the next width's waiting shot starts from
                        // the waiting reply.
                        _status = "waiting_for_opponent";
                    });

                    ArenaMatch.Cancel();
                }

                // The invite nudge in this theme: three wins, a fresh home, and a shot of
                // the whole window.
                InviteNudge.ResetForTest();
                // Three distinct win ids, all timestamped now, to trigger the nudge on a fresh
                // home.
                for (int i = 0; i < 3; i++)
                {
                    InviteNudge.NoteWin($"shot{i}", DateTime.UtcNow);
                }
                var nudgeHome = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
                // Added to this node, not a subviewport, because the nudge shot is taken of the
                // whole window.
                AddChild(nudgeHome);
                await Wait(1.5);
                SaveWindow($"nudge_{theme}_window");
                nudgeHome.QueueFree();

                // Clear any toast before the next theme.
                InfoToast.ResetForTest();
                await Wait(0.3);
            }
        }
        finally
        {
            OnlineEconomy.RpcForTest = originalRpc;
            // Tickets can be null before the run; that value is restored as it was.
            OnlineEconomy.SetTickets(ticketsBefore);
            ArenaDuels.EnterRoundForTest = null;
            ArenaLobbyScreen.ClipboardForTest = null;
            // Cancel last so no pending match outlives the run.
            ArenaMatch.Cancel();
        }

        GD.Print("INVITE FRIEND SHOTS SAVED to " + _out);
        GetTree().Quit(0);
    }

    /// <summary>
    /// Saves the whole window rather than a subviewport.
    /// </summary>
    private void SaveWindow(string file)
    {
        var image = GetViewport().GetTexture().GetImage();
        string path = _out + "/" + file + ".png";
        if (image.SavePng(path) != Error.Ok)
        {
            throw new InvalidOperationException("SavePng " + path + " failed");
        }
        GD.Print("SHOT " + path);
    }

    private async Task Capture(string file, int width, Func<SubViewport, Task> stage)
    {
        // Keep the phone's 9:16 shape at every width; the 2D override keeps the layout
        // at 720x1280.
        int height = 1280 * width / 720;
        // 1080 / 720 = 1.5 scales icons to match the larger render; 720 gives 1.0.
        Icons.ScaleOverrideForTest = width / 720f;
        var sub = new SubViewport
        {
            Size = new Vector2I(width, height),
            Size2DOverride = new Vector2I(720, 1280),
            Size2DOverrideStretch = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
        };
        AddChild(sub);
        await stage(sub);

        var image = sub.GetTexture().GetImage();
        string path = _out + "/" + file + ".png";
        Error result = image.SavePng(path);
        if (result != Error.Ok)
        {
            throw new InvalidOperationException($"SavePng {path} failed: {result}");
        }
        GD.Print("SHOT " + path);

        // Freed after the image is read, since the texture belongs to this viewport.
        sub.QueueFree();

        // Cancel any match a sheet started before the next shot.
        ArenaMatch.Cancel();

        // Back to the default icon scale.
        Icons.ScaleOverrideForTest = 0;

        // Let the freed viewport's closing animations settle.
        await Wait(0.2);
    }

    /// <summary>
    /// Waits on a scene-tree timer, so frames keep rendering and animations advance during the
    /// pause.
    /// </summary>
    private async Task Wait(double seconds) =>
        await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);
}
