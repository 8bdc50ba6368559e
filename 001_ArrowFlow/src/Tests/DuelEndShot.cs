/*
 * Renders the duel completion panel to PNG screenshots. For a light palette and then a dark one,
 * each shot begins a three-round arena match, applies a canned final duel state, and attaches a
 * CompletePanel configured from that match. It then waits and saves the window viewport. Run
 * drives the theme loop and Shoot takes one capture, so the four shots run one after another on
 * this node before the tree quits.
 */
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests
{
    /// <summary>
    /// Visual evidence for the Arena series finale, rendered by the REAL
    /// CompletePanel duel result in both themes: a 2-0 win and a 1-2 close
    /// loss. Scene-less.
    /// </summary>
    public partial class DuelEndShot : Node
    {
        private const string OutDir = "C:/Users/DevUser/Dropbox/ArrowFlow-dev-shots/arena-duel-end";

        /// <summary>
        /// Canned 2-0 win: rounds 5 and 6 went to the player, and round 7 carries only its level
        /// id, so the third round is left unplayed.
        /// </summary>
        private const string WonJson = "{\"duel_id\":\"d-end\",\"status\":\"complete\",\"best_of\":3,"
            + "\"round_level_ids\":[5,6,7],\"creator_wins\":2,\"opponent_wins\":0,\"winner\":\"creator\","
            + "\"min_arrows\":10,\"you_name\":\"Me\",\"opponent_name\":\"SunnyOtter\",\"opponent_here\":true,"
            + "\"opponent_friend_id\":\"u-sunny\",\"rounds\":["
            + "{\"level_id\":5,\"you_submitted\":true,\"opponent_submitted\":true,"
            + "\"your_elapsed_ms\":12400,\"opponent_elapsed_ms\":13100,\"winner\":\"you\"},"
            + "{\"level_id\":6,\"you_submitted\":true,\"opponent_submitted\":true,"
            + "\"your_elapsed_ms\":11000,\"opponent_elapsed_ms\":12300,\"winner\":\"you\"},"
            + "{\"level_id\":7}]}";

        /// <summary>
        /// Canned 1-2 loss: round 5 won by 12400 ms against 13000, rounds 6 and 7 lost; unlike the
        /// win it has no you_name, min_arrows, opponent_here or opponent_friend_id.
        /// </summary>
        private const string CloseLossJson = "{\"duel_id\":\"d-end\",\"status\":\"complete\",\"best_of\":3,"
            + "\"round_level_ids\":[5,6,7],\"creator_wins\":1,\"opponent_wins\":2,\"winner\":\"opponent\","
            + "\"opponent_name\":\"SunnyOtter\",\"rounds\":["
            + "{\"level_id\":5,\"you_submitted\":true,\"opponent_submitted\":true,"
            + "\"your_elapsed_ms\":12400,\"opponent_elapsed_ms\":13000,\"winner\":\"you\"},"
            + "{\"level_id\":6,\"you_submitted\":true,\"opponent_submitted\":true,"
            + "\"your_elapsed_ms\":14000,\"opponent_elapsed_ms\":11000,\"winner\":\"opponent\"},"
            + "{\"level_id\":7,\"you_submitted\":true,\"opponent_submitted\":true,"
            + "\"your_elapsed_ms\":12900,\"opponent_elapsed_ms\":12100,\"winner\":\"opponent\"}]}";

        /// <summary>
        /// The task is discarded so _Ready returns at once while the capture sequence continues
        /// across timer awaits.
        /// </summary>
        public override void _Ready() { _ = Run(); }

        private async Task Run()
        {
            DisplayServer.WindowSetSize(new Vector2I(540, 960));
            DirAccess.MakeDirRecursiveAbsolute(OutDir);
            // The ticket count is fixed at 2 before any panel is built, so all four shots start
            // from the same value.
            OnlineEconomy.SetTickets(2);

            foreach (bool dark in new[] { false, true })
            {
                RouteStyle.ApplyPalette(dark);
                string theme = dark ? "dark" : "light";
                await Shoot(theme + "_won", WonJson);
                await Shoot(theme + "_closeloss", CloseLossJson);
            }

            GD.Print("DUEL END SHOTS SAVED to " + OutDir);
            GetTree().Quit();
        }

        private async Task Shoot(string name, string json)
        {
            // A new match is begun per shot, and the parsed server state is applied to it before
            // ConfigureDuel reads it.
            var match = ArenaMatch.Begin("d-end", "0042", 3, opponentHere: true);
            match.ApplyServerState(ArenaDuels.ParseDuel(json));
            var panel = new CompletePanel();
            panel.ConfigureDuel(match);
            AddChild(panel);
            // A 3.5 s scene-tree timer gives the panel time to lay out and draw before the
            // viewport image is read.
            await ToSignal(GetTree().CreateTimer(3.5), SceneTreeTimer.SignalName.Timeout);
            string path = OutDir + "/" + name + ".png";
            GetViewport().GetTexture().GetImage().SavePng(path);
            GD.Print("SHOT " + path);
            // QueueFree defers deletion, so a 0.1 s gap lets the old panel leave the tree before
            // the next one is added.
            panel.QueueFree();
            await ToSignal(GetTree().CreateTimer(0.1), SceneTreeTimer.SignalName.Timeout);
        }
    }
}
