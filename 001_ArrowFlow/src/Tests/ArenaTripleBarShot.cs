using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests
{
    // The renamed arena entries and the Record sheet in both palettes: the three self-
    // describing actions, the sheet with figures and with no history, and the rules carrying
    // Head-to-Head as the way to play friends. No backend: the record RPC is answered to
    // order. Run with:
    //   Godot_v4.7-dev3_win64_console.exe --path . --so --rendering-method gl_compatibility
    //     --script tests/ArenaTripleBarShot.cs -- out=C:/path/to/out
    public partial class ArenaTripleBarShot : Node
    {
        const string Record =
            "{\"record\":{\"wins\":12,\"losses\":5,\"draws\":1,\"current_win_streak\":3,\"best_win_streak\":5,\"duels_played\":18}," +
            "\"your_turn\":1,\"open\":1,\"tickets\":2}";
        const string Empty =
            "{\"record\":{\"wins\":0,\"losses\":0,\"draws\":0,\"current_win_streak\":0,\"best_win_streak\":0,\"duels_played\":0}," +
            "\"your_turn\":0,\"open\":0,\"tickets\":3}";

        public override void _Ready() => Run();

        async Task Run()
        {
            // Only key=value arguments are kept; a key given twice makes ToDictionary throw.
            var d = OS.GetCmdlineUserArgs().Select(a => a.Split('=', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => p[1]);
            string outDir = d.GetValueOrDefault("out", "C:/Users/tester/Dropbox/ArrowFlow-dev-shots/arena-triple-bar");
            DirAccess.MakeDirRecursiveAbsolute(outDir);
            DisplayServer.WindowSetSize(new Vector2I(720, 1280));
            await Wait(5);

            var rpcBefore = OnlineEconomy.RpcForTest;
            string answer = Record;
            // Whatever fails, the finally block puts back the earlier fake and clears the stores,
            // so no state leaks out of this shot.
            try
            {
                foreach (bool dark in new[] { false, true })
                {
                    RouteStyle.ApplyPalette(dark);
                    string theme = dark ? "dark" : "light";
                    ArenaDuelStore.ResetForTest();
                    ArenaDuels.ResetRecordForTest();
                    answer = Record;
                    // Only the record rpc is claimed; returning false passes the others on, and
                    // answer is read on each call, so switching it to Empty changes the next
                    // reply.
                    OnlineEconomy.RpcForTest = (rpc, payload, done) =>
                    {
                        if (rpc != "arena_record_get") return false;
                        done(new NakamaResponse(NakamaFailure.None, answer));
                        return true;
                    };

                    var lobby = new ArenaLobbyScreen();
                    AddChild(lobby);
                    await Wait(1);
                    Save(outDir, "lobby_" + theme);

                    lobby.PressRecordForTest();
                    await Wait(0.8);
                    Save(outDir, "record_" + theme);
                    // Escape goes straight to the sheet's key handler to close it; the ?. skips
                    // this if no sheet opened.
                    lobby.RecordSheetForTest?._UnhandledKeyInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
                    await Wait(0.6);

                    // No history yet: the empty copy, not a sheet of zeros.
                    answer = Empty;
                    ArenaDuels.ResetRecordForTest();      // a re-open must not answer from cache
                    lobby.PressRecordForTest();
                    await Wait(0.8);
                    Save(outDir, "record_empty_" + theme);
                    lobby.RecordSheetForTest?._UnhandledKeyInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
                    await Wait(0.6);

                    lobby.PressRulesForTest();
                    await Wait(0.8);
                    Save(outDir, "rules_" + theme);
                    lobby.QueueFree();
                    await Wait(0.3);
                }
            }
            finally
            {
                OnlineEconomy.RpcForTest = rpcBefore;
                ArenaDuelStore.ResetForTest();            // nothing to leak past this shot
                ArenaDuels.ResetRecordForTest();
            }
            GD.Print("ARENA TRIPLE BAR SHOTS SAVED to " + outDir);
            GetTree().Quit(0);
        }

        async Task Wait(double seconds) =>
            await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

        void Save(string dir, string name) =>
            GetViewport().GetTexture().GetImage().SavePng(dir + "/" + name + ".png");
    }
}
