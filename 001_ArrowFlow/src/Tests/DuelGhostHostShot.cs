/*
 * Captures the arena round progress card in four states: for each palette, once with the opponent
 * marked present and once with them gone. Each pass begins a three-round match and applies a
 * canned active duel with the opponent_here flag substituted into its JSON. It marks round 0 in
 * progress, configures an ArenaRoundResultPanel, and saves the viewport after a few frames.
 */
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests
{
    /// <summary>
    /// Visual evidence for the "opponent here" state of the REAL
    /// ArenaRoundResultPanel progress card: opponent_here both ways in
    /// both themes.
    /// </summary>
    public partial class DuelGhostHostShot : Node
    {
        private const string OutDir = "C:/Users/DevUser/Dropbox/ArrowFlow-dev-shots/duel-ghost-host";

        /// <summary>
        /// HERE is a token that is replaced with true or false before parsing; only round 1 holds a
        /// submission, the player's 7900 ms.
        /// </summary>
        private const string RoundJson = "{\"duel_id\":\"d-shot\",\"status\":\"active\",\"best_of\":3,"
            + "\"round_level_ids\":[1,2,3],\"creator_wins\":0,\"opponent_wins\":0,"
            + "\"you_name\":\"BRAVE-TIGER\",\"opponent_name\":\"Pounder\","
            + "\"you_country\":\"US\",\"opponent_country\":\"US\","
            + "\"rounds\":[{\"level_id\":1,\"you_submitted\":true,\"opponent_submitted\":false,"
            + "\"your_elapsed_ms\":7900},{\"level_id\":2},{\"level_id\":3}],"
            + "\"opponent_here\":HERE}";

        public override void _Ready() { _ = Run(); }

        /// <summary>
        /// Awaits n process frames, 3 by default; shots wait 4 so the new panel has been drawn
        /// before its image is read.
        /// </summary>
        private async Task Frames(int n = 3)
        {
            for (int i = 0; i < n; i++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        private async Task Run()
        {
            DisplayServer.WindowSetSize(new Vector2I(540, 960));
            DirAccess.MakeDirRecursiveAbsolute(OutDir);
            await Frames(2);

            foreach (bool dark in new[] { false, true })
            {
                RouteStyle.ApplyPalette(dark);
                foreach (bool here in new[] { true, false })
                {
                    var match = ArenaMatch.Begin("d-shot", "0042", 3, opponentHere: true);
                    match.ApplyServerState(ArenaDuels.ParseDuel(
                        RoundJson.Replace("HERE", here ? "true" : "false")));
                    match.SetRoundInProgress(0);
                    var panel = new ArenaRoundResultPanel();
                    AddChild(panel);
                    // 7.9 matches the 7900 ms your_elapsed_ms of the canned first round.
                    panel.ConfigureProgress(match, 7.9);
                    await Frames(4);
                    string path = $"{OutDir}/round-card-{(here ? "here" : "left")}-{(dark ? "dark" : "light")}.png";
                    GetViewport().GetTexture().GetImage().SavePng(path);
                    GD.Print("SHOT " + path);
                    panel.QueueFree();
                    await Frames(2);
                }
            }

            // Clears the arena match begun on the last pass before the tree quits.
            ArenaMatch.Cancel();
            GetTree().Quit();
        }
    }
}
