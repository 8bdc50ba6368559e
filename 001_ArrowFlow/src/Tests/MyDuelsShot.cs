using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// <summary>Capture-only: renders MY DUELS (the drawer), every state row + the
/// expanded tally/timings rows, and the real-stats sheet, in portrait phone size,
/// in BOTH themes with the LIVE theme-switch restyle applied in between.
/// Invoke with: `res://tests/MyDuelsShot.tscn -- out=<dir>`. Never shipped.</summary>
public partial class MyDuelsShot : Node
{
    // complete + signed: 2-1, with DETAILED timings on rounds 1+3 and a bare
    // You_forfeit row on round 2 (forfeits never carry timings)
    const string WonRounds = ",\"rounds\":[{\"level_id\":12,\"you_submitted\":true,"
        + "\"opponent_submitted\":true,\"your_elapsed_ms\":41200,\"opponent_elapsed_ms\":55000,"
        + "\"winner\":\"you\"},{\"level_id\":18,\"you_submitted\":false,\"opponent_submitted\":true,"
        + "\"opponent_elapsed_ms\":30000,\"you_forfeit\":true,\"winner\":\"opponent\"},"
        + "{\"level_id\":25,\"you_submitted\":true,\"opponent_submitted\":true,"
        + "\"your_elapsed_ms\":61500,\"opponent_elapsed_ms\":70000,\"winner\":\"you\"}]";

    public override void _Ready() => Run();

    /// <summary>
    /// Builds one canned duel as JSON by string concatenation; a null winner, name or country drops
    /// that key entirely. expires_at is now plus expiresIn seconds, so -3600 means expired an hour
    /// ago and 20 * 60 means twenty minutes left.
    /// </summary>
    static string Duel(string id, string status, int creator, int opponent, string winner,
                       string name, string country, long expiresIn, string rounds = "") =>
        "{\"duel_id\":\"" + id + "\",\"code\":\"" + id + "\",\"best_of\":3,\"status\":\"" +
        status + "\",\"creator_wins\":" + creator + ",\"opponent_wins\":" + opponent +
        (winner == null ? "" : ",\"winner\":\"" + winner + "\"") +
        (name == null ? "" : ",\"opponent_name\":\"" + name + "\"") +
        (country == null ? "" : ",\"opponent_country\":\"" + country + "\"") +
        ",\"expires_at\":" + (System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresIn) +
        rounds + "}";

    async Task Run()
    {
        // Only arguments of the form key=value are kept; Split with a limit of 2 leaves any
        // further '=' inside the value.
        var args = OS.GetCmdlineUserArgs().Select(a => a.Split('=', 2))
            .Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        string dir = args.GetValueOrDefault("out",
            "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/my-duels-drawer");
        DirAccess.MakeDirRecursiveAbsolute(dir);

        // Portrait phone size, 540 by 960; the short wait lets the resize take effect before
        // anything is drawn.
        DisplayServer.WindowSetSize(new Vector2I(540, 960));
        await Wait(0.5);

        // Every duel read is answered by the stub below with a canned state,
        // picked by the duel code in the payload.
        var previousRpc = OnlineEconomy.RpcForTest;
        // The finally restores the previous RPC hook and clears the store even if a capture step
        // throws, so later code in the process never sees the stubs.
        try
        {
        foreach (bool dark in new[] { false, true })
        {
            RouteStyle.ApplyPalette(dark);
            string slug = dark ? "dark" : "light";
            // The store is process-global, so it is cleared before each theme pass; otherwise the
            // second pass would inherit the first pass's remembered duels.
            ArenaDuelStore.ResetForTest();                        // process-global metadata
            foreach (string tail in new[] { "6666", "5555", "4444", "3333", "2222", "1111",
                                            "8723" })
                ArenaDuelStore.Remember(tail, tail, ArenaDuelRole.Creator);

            // Order of the chain matters: the fallback answers any payload without a listed code
            // with the expired "4444" state, so every code the drawer reads must be checked before
            // it.
            OnlineEconomy.RpcForTest = (rpc, payload, done) =>
            {
                string json = payload.Contains("\"8723\"")
                    ? Duel("8723", "complete", 2, 1, "creator", "SunnyOtter5034", "US",
                           -86400, WonRounds)
                    : payload.Contains("\"1111\"")
                    ? Duel("1111", "complete", 0, 1, "opponent",
                           "Not Now Mom, the Extremely Long Named", "JP", -3600)
                    : payload.Contains("\"2222\"")
                    ? Duel("2222", "active", 1, 1, null, "Zed", null, 7 * 3600)
                    : payload.Contains("\"3333\"")
                    ? Duel("3333", "waiting_for_opponent", 0, 0, null, null, null, 20 * 60)
                    : payload.Contains("\"5555\"")
                    ? Duel("5555", "waiting_for_opponent", 0, 0, null, null, null, 23 * 3600)
                    : payload.Contains("\"6666\"")
                    ? Duel("6666", "complete", 1, 2, "opponent", "Old Rival", null, -86400 * 9)
                    : Duel("4444", "expired", 0, 0, null, null, null, -7200);
                // The stub answers synchronously and returns true; every duel fetch succeeds with
                // NakamaFailure.None.
                done(new NakamaResponse(NakamaFailure.None, json));
                return true;
            };

            var lobby = new ArenaLobbyScreen();
            AddChild(lobby);
            await Wait(0.4);                     // entry fetches settle
            lobby.PressMyDuelsForTest();         // the nav button, like a player's tap
            await Wait(0.15);
            // Taken 0.15 s after the press so the drawer is caught mid-slide, before its animation
            // settles.
            Save(dir, "sliding_" + slug);        // mid-slide
            await Wait(0.6);
            Save(dir, "list_" + slug);           // all state rows, nothing expanded

            // expand the settled row (has tally + timings): the slot press path
            var sheet = lobby.MyDuelsSheetForTest;
            if (sheet != null)
            {
                // First throws if no row is named "Duel8723", which stops the capture instead of
                // saving a stats shot with nothing expanded.
                var settled = Enumerable.Range(0, sheet.RowCount)
                    .Select(sheet.RowButton).First(b => b.Name.ToString() == "Duel8723");
                settled.EmitSignal(BaseButton.SignalName.Pressed);
            }
            await Wait(0.6);
            Save(dir, "stats_" + slug);          // expanded tally+timings, others collapsed

            // back out of the stats sheet with Escape
            lobby.MyDuelsSheetForTest?.StatsSheet?._UnhandledKeyInput(
                new InputEventKey { Keycode = Key.Escape, Pressed = true });
            await Wait(0.5);
            Save(dir, "stats_sheet_back_" + slug);

            // then Escape on the drawer itself
            lobby.MyDuelsSheetForTest?._UnhandledKeyInput(
                new InputEventKey { Keycode = Key.Escape, Pressed = true });
            await Wait(0.5);
            Save(dir, "stats_sheet_esc_" + slug);

            // empty state: drop the decorations + persisted cache, reopen
            ArenaDuelStore.ResetForTest();
            lobby.PressMyDuelsForTest();
            await Wait(0.8);
            Save(dir, "empty_" + slug);

            // The lobby is freed each pass so the next theme starts from a fresh screen rather
            // than a restyled old one.
            lobby.QueueFree();
            await Wait(0.3);
        }
        }
        finally
        {
            OnlineEconomy.RpcForTest = previousRpc;
            ArenaDuelStore.ResetForTest();
        }

        GD.Print("MY DUELS SHOTS SAVED to " + dir);
        GetTree().Quit(0);
    }

    /// <summary>
    /// processAlways keeps the timer running even while the tree is paused.
    /// </summary>
    async Task Wait(double seconds) =>
        await ToSignal(GetTree().CreateTimer(seconds, processAlways: true), SceneTreeTimer.SignalName.Timeout);

    /// <summary>
    /// Saves whatever the viewport last rendered, so each call depends on the wait before it.
    /// </summary>
    void Save(string dir, string name) =>
        GetViewport().GetTexture().GetImage().SavePng(dir + "/" + name + ".png");
}
