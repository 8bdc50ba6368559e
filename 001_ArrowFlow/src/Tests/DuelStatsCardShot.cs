/*
 * Drives the lobby's MyDuels flow to screenshot a completed duel's stats sheet and then its
 * opponent-side card. Run records duel 8723 in the duel store with the creator role and stubs the
 * RPC hook so this duel is served from canned JSON. It opens the lobby, presses My Duels, presses
 * the row named Duel8723, and saves the window. It then presses OpponentSideBtn inside the stats
 * sheet and saves again. Timed waits between steps let each screen load before capture. The
 * finally block restores the hook and resets the store.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests
{
    /// <summary>
    /// Visual evidence for the Duel stats sheet opened from the MyDuels
    /// flow, and its opponent-side card. Production layout; canned JSON.
    /// </summary>
    public partial class DuelStatsCardShot : Node
    {
        /// <summary>
        /// Built once, when the type is first used; expires_at is set 86400 seconds before that
        /// moment, so it already lies in the past. The rounds give the player a 2-1 record, with
        /// round 18 lost by forfeit.
        /// </summary>
        private static readonly string DuelJson =
            "{\"duel_id\":\"8723\",\"code\":\"8723\",\"best_of\":3,\"status\":\"complete\","
            + "\"creator_wins\":2,\"opponent_wins\":1,\"winner\":\"creator\","
            + "\"opponent_name\":\"SunnyOtter5034\",\"opponent_country\":\"US\","
            + "\"opponent_avatar_url\":\"avatar:07\",\"opponent_friend_id\":\"u-sunny\","
            + "\"you_name\":\"DevUser\",\"you_country\":\"DE\",\"expires_at\":"
            + (System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 86400)
            + ",\"rounds\":["
            + "{\"level_id\":12,\"you_submitted\":true,\"opponent_submitted\":true,"
            + "\"your_elapsed_ms\":41200,\"opponent_elapsed_ms\":55000,\"winner\":\"you\"},"
            + "{\"level_id\":18,\"you_submitted\":false,\"opponent_submitted\":true,"
            + "\"opponent_elapsed_ms\":30000,\"you_forfeit\":true,\"winner\":\"opponent\"},"
            + "{\"level_id\":25,\"you_submitted\":true,\"opponent_submitted\":true,"
            + "\"your_elapsed_ms\":61500,\"opponent_elapsed_ms\":70000,\"winner\":\"you\"}]}";

        public override void _Ready() { _ = Run(); }

        private async Task Run()
        {
            var p = OS.GetCmdlineUserArgs()
                .Select(a => a.Split('=', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => p[1]);
            // An out=path user argument overrides this relative default folder.
            string outDir = p.GetValueOrDefault("out",
                "build/shots/duelstats-player-card");
            DirAccess.MakeDirRecursiveAbsolute(outDir);
            DisplayServer.WindowSetSize(new Vector2I(720, 1280));
            await Wait(0.5);
            var rpcBefore = OnlineEconomy.RpcForTest;
            try
            {
                ArenaDuelStore.ResetForTest();
                ArenaDuelStore.Remember("8723", "8723", ArenaDuelRole.Creator);
                // Calls that don't match get NotFound with an empty body.
                OnlineEconomy.RpcForTest = (rpc, payload, done) =>
                {
                    // arena_duel_get, or any non-player call about this duel,
                    // gets the canned duel.
                    done(rpc == "arena_duel_get"
                            || (payload.Contains("8723") && !rpc.StartsWith("player"))
                        ? new NakamaResponse(NakamaFailure.None, DuelJson)
                        : new NakamaResponse(NakamaFailure.NotFound, ""));
                    return true;
                };
                var lobby = new ArenaLobbyScreen();
                AddChild(lobby);
                await Wait(0.4);
                lobby.PressMyDuelsForTest();
                await Wait(0.8);
                var list = lobby.MyDuelsSheetForTest;
                // Rows are matched by node name; First throws if no row is named Duel8723, so the
                // finally block runs and no stats shot is saved.
                Enumerable.Range(0, list.RowCount)
                    .Select(list.RowButton)
                    .First(b => b.Name.ToString() == "Duel8723")
                    .EmitSignal(BaseButton.SignalName.Pressed);
                await Wait(0.8);
                Save(outDir, "stats");
                // Flip to the opponent's side of the sheet.
                (list.StatsSheet.FindChild("OpponentSideBtn", true, false) as Button)
                    .EmitSignal(BaseButton.SignalName.Pressed);
                await Wait(0.9);
                Save(outDir, "card");
            }
            finally
            {
                OnlineEconomy.RpcForTest = rpcBefore;
                ArenaDuelStore.ResetForTest();
            }
            GD.Print("DUEL STATS CARD SHOTS SAVED to " + outDir);
            GetTree().Quit();
        }

        private async Task Wait(double seconds)
        {
            await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);
        }

        private void Save(string dir, string name)
        {
            // Reads the window's own viewport, so the lobby and its sheets must be drawn there
            // rather than in a SubViewport.
            GetViewport().GetTexture().GetImage().SavePng(dir + "/" + name + ".png");
        }
    }
}
