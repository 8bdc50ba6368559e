/*
 * Renders the arena round-result panel and the final duel panel into an offscreen 720x1280
 * SubViewport, saves each frame as a PNG, then quits. RunShots sets global state once (dark
 * palette, voice clips, reduced motion), then for each text scale takes two between-rounds shots,
 * one without and one with a recorded opponent run, plus one final shot. Each shot begins a fresh
 * match through ArenaMatch.Begin, loads it with parsed server JSON, attaches a panel to the shared
 * view, waits some frames, saves and frees the panel. Afterwards the text scale goes back to 1 and
 * the match is cancelled.
 */
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests
{
    // The round beat and the two result endings, over every edge a real long name and a server
    // can produce. Run from the editor as a scene:
    //   Godot_v4.7-dev3_win64_console.exe --path . --so --rendering-method gl_compatibility
    //     --script tests/ArenaRoundCardShot.cs -- --screenshot <tag>
    // Writes build/shots/arena-round-card/*.png. Not part of the shipped game.
    public partial class ArenaRoundCardShot : Node
    {
        const string OutDir = "res://build/shots/arena-round-card";
        /// <summary>
        /// Passed as the opponent name only in ShootRound; ShootFinal's Begin omits it, so the
        /// final panel's name comes from FinalJson alone.
        /// </summary>
        const string Long = "NorthernCardinal6364";
        const string FinalJson =
            "{\"duel_id\":\"d-shot\",\"status\":\"complete\",\"best_of\":3,\"round_level_ids\":[5,6,7]," +
            "\"creator_wins\":2,\"opponent_wins\":0,\"winner\":\"creator\",\"min_arrows\":10," +
            "\"you_name\":\"Quiet-Pebble\",\"opponent_name\":\"NorthernCardinal6364\",\"opponent_here\":true,\"rounds\":[" +
            "{\"level_id\":5,\"you_submitted\":true,\"opponent_submitted\":true,\"your_elapsed_ms\":5400," +
            "\"opponent_elapsed_ms\":12300,\"winner\":\"you\"}," +
            "{\"level_id\":6,\"you_submitted\":true,\"opponent_submitted\":true,\"your_elapsed_ms\":6300," +
            "\"opponent_elapsed_ms\":14800,\"winner\":\"you\"}," +
            "{\"level_id\":7}]}";

        /// <summary>
        /// Created once in RunShots; Save reads its texture, so ShootRound, ShootFinal and Save all
        /// depend on RunShots having created it.
        /// </summary>
        SubViewport _view;

        /// <summary>
        /// One round is decided (creator_wins 1). In rounds two and three only the opponent has
        /// submitted. With recorded true, every round also carries an opponent_run.
        /// </summary>
        static string RoundJson(bool recorded) =>
            "{\"duel_id\":\"d-shot\",\"status\":\"active\",\"best_of\":3,\"round_level_ids\":[1,2,3]," +
            "\"creator_wins\":1,\"opponent_wins\":0,\"you_name\":\"Quiet-Pebble\",\"you_country\":\"US\"," +
            "\"opponent_name\":\"NorthernCardinal6364\",\"opponent_here\":true,\"rounds\":[" +
            "{\"level_id\":1,\"you_submitted\":true,\"opponent_submitted\":true,\"your_elapsed_ms\":6300," +
            "\"opponent_elapsed_ms\":14800,\"winner\":\"you\"" + Run(recorded) + "}," +
            "{\"level_id\":2,\"you_submitted\":false,\"opponent_submitted\":true" + Run(recorded) + "}," +
            "{\"level_id\":3,\"you_submitted\":false,\"opponent_submitted\":true" + Run(recorded) + "}]}";
        /// <summary>
        /// The leading comma lets the fragment follow a round's last field. The empty string leaves
        /// each round object unchanged.
        /// </summary>
        static string Run(bool recorded) => recorded
            ? ",\"opponent_run\":{\"taps\":[1,2,3],\"tap_ms\":[500,900,1400],\"elapsed_ms\":14800}" : "";

        public override void _Ready() => RunShots();

        string Tag
        {
            get
            {
                // Picks the first user argument that does not start with "--". For "--
                // --screenshot nightly" that is "nightly"; with no such argument it is "shot".
                foreach (string a in OS.GetCmdlineUserArgs())
                    if (!a.StartsWith("--")) return a;
                return "shot";
            }
        }

        async Task Frames(int n)
        {
            for (int i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        async Task RunShots()
        {
            DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(OutDir));
            // Always mode keeps the offscreen target rendering every frame, so the texture Save
            // reads is current.
            _view = new SubViewport { Size = new Vector2I(720, 1280), RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
            AddChild(_view);
            RouteStyle.ApplyPalette(true);
            VoiceClips.SetEnabledForTest(true);
            MotionSettings.ReducedMotion = true;
            // Two surfaces: desktop at text scale 1.0 and phone at text scale 1.15, each with
            // the live and the recorded between-rounds beat and the final result.
            foreach (float scale in new[] { 1f, 1.15f })
            {
                UiType.SetTextScale(scale);
                string surface = scale == 1f ? "desktop" : "phone";
                // Names come out as, for example, "shot-between-live-desktop" and
                // "shot-between-recorded-phone".
                await ShootRound(Tag + "-between-live-" + surface, false);
                await ShootRound(Tag + "-between-recorded-" + surface, true);
                await ShootFinal(Tag + "-final-" + surface);
            }
            UiType.SetTextScale(1f);
            ArenaMatch.Cancel();
            GetTree().Quit(0);
        }

        async Task ShootRound(string name, bool recorded)
        {
            var match = ArenaMatch.Begin("d-shot", "", best: 3, isCreator: true, opponentName: Long);
            // The match takes this parsed state first. The panel then gets a separately parsed
            // copy through its poll hook, after ConfigureProgress with 6.3, the same time as round
            // one's your_elapsed_ms of 6300.
            match.ApplyServerState(ArenaDuels.ParseDuel(RoundJson(recorded)));
            match.SetRoundInProgress(0);
            var panel = new ArenaRoundResultPanel();
            _view.AddChild(panel);
            panel.ConfigureProgress(match, 6.3, false);
            panel.OnPolledForTest(ArenaDuels.ParseDuel(RoundJson(recorded)));
            await Frames(6);          // slide in, and the opponent's attempt if there is one
            Save(name);
            panel.QueueFree();
            await Frames(2);
        }

        async Task ShootFinal(string name)
        {
            var match = ArenaMatch.Begin("d-shot", "", best: 3, isCreator: true);
            match.ApplyServerState(ArenaDuels.ParseDuel(FinalJson));
            var panel = new CompletePanel();
            // Configured before it joins the view, whereas ShootRound adds its panel first and
            // configures it afterwards.
            panel.ConfigureDuel(match);
            _view.AddChild(panel);
            await Frames(4);
            // Settled: the victory animation has finished, so the frame includes the
            // Retry it has been building toward.
            await ToSignal(GetTree().CreateTimer(3.0), SceneTreeTimer.SignalName.Timeout);
            Save(name);
            panel.QueueFree();
            await Frames(2);
        }

        void Save(string name)
        {
            string path = ProjectSettings.GlobalizePath(OutDir + "/" + name + ".png");
            _view.GetTexture().GetImage().SavePng(path);
            GD.Print("SHOT " + path);
        }
    }
}
