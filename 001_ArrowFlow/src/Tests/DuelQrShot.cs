/*
 * Saves screenshots of the duel QR scanner overlay and of the lobby's create-duel waiting screen.
 * Run reads an optional out=path user argument and swaps OnlineEconomy's test RPC hook for a stub.
 * It then writes the scanner image and, for each palette at icon scales 1 and 1.5, calls Capture
 * with a stage that builds a lobby and presses create duel. Capture renders each stage into its
 * own SubViewport and resets the match and scale override afterwards. The finally block restores
 * the original hook and clears the store and match even if a capture throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests
{
    /// <summary>
    /// Visual evidence for the REAL production scan overlay and the REAL
    /// duel waiting screen with its code QR. Waiting screen at 1x and 1.5x
    /// in both themes. Scene-less.
    /// </summary>
    public partial class DuelQrShot : Node
    {
        private string _out = "";

        public override void _Ready() { _ = Run(); }

        private async Task Run()
        {
            // Parses key=value user args. Split with a limit of 2 keeps any further '=' in the
            // value, args without '=' are dropped, and a repeated key makes ToDictionary throw.
            var p = OS.GetCmdlineUserArgs()
                .Select(a => a.Split('=', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => p[1]);
            _out = p.GetValueOrDefault("out", "C:/Users/DevUser/Dropbox/ArrowFlow-dev-shots/scan-to-duel");
            DirAccess.MakeDirRecursiveAbsolute(_out);
            DisplayServer.WindowSetSize(new Vector2I(540, 960));
            await Wait(0.5);

            // The lobby's create-code waiting screen. Its network result is
            // stubbed so the shot is the same online and offline.
            var originalRpc = OnlineEconomy.RpcForTest;
            // The stub answers at once: arena_create_duel gets a duel with code 4821, and any
            // other RPC gets a waiting_for_opponent status for the same three levels.
            OnlineEconomy.RpcForTest = (rpc, _, done) =>
            {
                done(new NakamaResponse(NakamaFailure.None, rpc == "arena_create_duel"
                    ? "{\"duel_id\":\"shot\",\"code\":\"4821\",\"best_of\":3,"
                      + "\"round_level_ids\":[1,2,3],\"expires_at\":1700000000}"
                    : "{\"status\":\"waiting_for_opponent\",\"best_of\":3,"
                      + "\"round_level_ids\":[1,2,3]}"));
                return true;
            };
            try
            {
                // Cleared before the first shot so remembered duels from earlier runs don't affect
                // the lobby.
                ArenaDuelStore.ResetForTest();

                // Scanner overlay.
                AutoFlowTest.SaveDuelQrScanPng(_out + "/qr_4821_scan.png");
                GD.Print("SHOT " + _out + "/qr_4821_scan.png");

                foreach (bool dark in new[] { false, true })
                {
                    RouteStyle.ApplyPalette(dark);
                    foreach (float scale in new[] { 1.0f, 1.5f })
                    {
                        await Capture("waiting_" + (dark ? "dark" : "light")
                            + "_" + (scale == 1f ? "1x" : "1.5x"), scale, async sub =>
                        {
                            var lobby = new ArenaLobbyScreen();
                            sub.AddChild(lobby);
                            await Wait(0.3);
                            lobby.PressCreateDuelForTest();
                            await Wait(0.8);
                        });
                    }
                }
            }
            finally
            {
                OnlineEconomy.RpcForTest = originalRpc;
                ArenaMatch.Cancel();
                ArenaDuelStore.ResetForTest();
            }
            GD.Print("DUEL QR SHOTS SAVED to " + _out);
            GetTree().Quit();
        }

        private async Task Capture(string file, float scale, Func<SubViewport, Task> stage)
        {
            Icons.ScaleOverrideForTest = scale;
            // The render target stays 720x1280 while the 2D override shrinks the logical canvas,
            // which is stretched to fill it. At scale 1.5 the canvas is 480x853 (1280/1.5 = 853.3,
            // rounded), so the UI draws 1.5 times larger.
            var sub = new SubViewport
            {
                Size = new Vector2I(720, 1280),
                Size2DOverride = new Vector2I((int)Math.Round(720f / scale),
                    (int)Math.Round(1280f / scale)),
                Size2DOverrideStretch = true,
                RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
            };
            AddChild(sub);
            await stage(sub);
            var img = sub.GetTexture().GetImage();
            string path = _out + "/" + file + ".png";
            var err = img.SavePng(path);
            // A failed save throws, skipping the remaining captures and running Run's finally
            // block.
            if (err != Error.Ok) throw new InvalidOperationException($"SavePng {path} failed: {err}");
            GD.Print("SHOT " + path);
            sub.QueueFree();
            // No match state or scale override leaks into the next capture.
            ArenaMatch.Cancel();
            Icons.ScaleOverrideForTest = 0f;
            // The pause lets the queued SubViewport be freed before the next capture adds another.
            await Wait(0.2);
        }

        private async Task Wait(double seconds)
        {
            await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);
        }
    }
}
