using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests
{
    // Visual proof for the matchmaking redesign: the polished lobby, the searching screen with
    // its ring (frame two seconds in, so the arc is visibly drawn), the found screen, and a
    // round scene reached the same way the post-run bridge does it. Backend answers are faked on
    // the seam, the client is otherwise the real one. Run with -- --screenshot.
    public partial class ArenaMatchmakingShot : Node
    {
        /// <summary>
        /// Absolute path outside the project; Run creates it if missing, and every shot of this
        /// scene is written here.
        /// </summary>
        const string OutDir = "C:/Users/tester/Dropbox/ArrowFlow-dev-shots/arena-match";

        /// <summary>
        /// Status body for both join and status calls while searching; Run swaps the live status to
        /// Matched when the found screen is due.
        /// </summary>
        const string Searching = "{\"status\":\"searching\",\"best_of\":3,\"searching_s\":37}";
        /// <summary>
        /// Round level ids and opponent here repeat those in DuelJson, so the found screen and the
        /// round agree on duel "d-shot".
        /// </summary>
        const string Matched =
            "{\"status\":\"matched\",\"duel_id\":\"d-shot\",\"best_of\":3,\"side\":\"creator\"," +
            "\"round_level_ids\":[41,17,88],\"expires_at\":1791234567,\"tickets\":2," +
            "\"opponent\":{\"name\":\"BraveBison427\",\"avatar_url\":\"avatar:07|frame:orbit\"," +
            "\"country\":\"US\",\"tier\":\"silver\"}}";
        /// <summary>
        /// Only round one carries an opponent run: four taps over 14000 ms, with a 52000 ms limit,
        /// so the round screen has a record to replay.
        /// </summary>
        const string DuelJson =
            "{\"duel_id\":\"d-shot\",\"status\":\"active\",\"best_of\":3," +
            "\"round_level_ids\":[41,17,88],\"opponent_name\":\"BraveBison427\",\"rounds\":[" +
            "{\"level_id\":41,\"opponent_submitted\":true,\"limit_ms\":52000," +
            "\"opponent_run\":{\"taps\":[1,2,3,4],\"tap_ms\":[2000,5000,9000,14000],\"elapsed_ms\":14000}}," +
            "{\"level_id\":17},{\"level_id\":88}]}";
        /// <summary>
        /// Three friends, two online and one offline without a level, so the strip shows both
        /// states and the absent field.
        /// </summary>
        const string Friends =
            "{\"friends\":[{\"user_id\":\"00000000-0000-4000-8000-000000000001\",\"username\":\"Olga\"," +
            "\"avatar_url\":\"avatar:03\",\"online\":true,\"level\":42}," +
            "{\"user_id\":\"00000000-0000-4000-8000-000000000002\",\"username\":\"Ben\"," +
            "\"avatar_url\":\"avatar:05\",\"online\":true,\"level\":212}," +
            "{\"user_id\":\"00000000-0000-4000-8000-000000000003\",\"username\":\"Cy\"," +
            "\"avatar_url\":\"avatar:08\",\"online\":false}]}";

        public override void _Ready() => Run();

        /// <summary>
        /// The toast reset runs before every frame, so no toast raised by an earlier step can land
        /// in a saved image.
        /// </summary>
        async Task Frames(int n = 3)
        {
            for (int i = 0; i < n; i++)
            {
                InfoToast.ResetForTest();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
        }

        void Save(string name)
        {
            string path = OutDir + "/" + name + ".png";
            // Captures the main viewport as it was last drawn, so callers wait frames first or the
            // image lags the scene.
            GetViewport().GetTexture().GetImage().SavePng(path);
            GD.Print("SHOT " + path);
        }

        /// <summary>
        /// Every faked answer reports no failure; error paths are reached by removing the fake, not
        /// by a failing answer.
        /// </summary>
        static NakamaResponse Answer(string body) => new NakamaResponse(NakamaFailure.None, body);

        async Task Run()
        {
            DirAccess.MakeDirRecursiveAbsolute(OutDir);
            // 720 by 1280 is the portrait surface all the shots share.
            DisplayServer.WindowSetSize(new Vector2I(720, 1280));
            ArenaDuelStore.ResetForTest();
            OnlineEconomy.SetTickets(3);

            string status = Searching;
            // The lambda reads the captured local status on each call, so reassigning status
            // changes what the next poll returns. It claims every rpc as handled, even ones it
            // never answers.
            OnlineEconomy.RpcForTest = (rpc, _, done) =>
            {
                switch (rpc)
                {
                    case "arena_match_join":
                    case "arena_match_status":
                        done(Answer(status));
                        break;
                    case "arena_get_duel":
                        done(Answer(DuelJson));
                        break;
                }
                return true;
            };
            // A found duel opens the queue of rounds; do not let the test play one through the
            // server. The round scene is reached explicitly further down, as the bridge does.
            ArenaDuels.EnterRoundForTest = (_, _) => { };
            // Lets the window resize and the reset state settle before the first screen is built.
            await Frames(2);

            foreach (bool dark in new[] { true, false })
            {
                string tag = dark ? "dark" : "light";
                RouteStyle.ApplyPalette(dark);

                // 1: the lobby, all three modes present, like any other screen.
                status = Searching;
                var lobby = new ArenaLobbyScreen();
                AddChild(lobby);
                lobby.StripForTest.SetFriends(FriendsStrip.Parse(Friends));
                await Frames(6);
                Save("1-lobby-" + tag);

                // Device-density variants of the same lobby: logical 720-wide surface at
                // scale 1.0 (desktop) and 1.5 (a 1080-wide phone). The arena actions must
                // sit one set (or pair) under one caption at both, the mode-picker toggle
                // touch-sized rather than a hairline.
                await LobbyVariants(tag);

                // 2: searching, the ring understood: the arc already drawn a good way round,
                // the number of remembered waits alongside, the three rules in a strip, cancel.
                lobby.PressFindMatchForTest();
                await Frames(3);
                // Forces one process pass on the search view, then advances the ring by 0.9 s so
                // the arc is already drawn when the frame is taken.
                lobby.SearchViewForTest._Process(0);
                lobby.SearchViewForTest.RingForTest._Process(0.9);
                await Frames(3);
                Save("2-searching-" + tag);

                // 3: found, opponent in sight, rounds to approve.
                status = Matched;
                // 2.1 s of lobby time is fed straight in so the next status poll runs at once and
                // reads the Matched body set just above.
                lobby._Process(2.1);
                await Frames(4);
                Save("3-found-" + tag);
                // The lobby is freed before the round scene, so the round shot shows no lobby
                // behind it.
                lobby.QueueFree();
                await Frames(2);

                // 4: a round, countdown done, the plate and the remaining-attempts line there.
                await RoundShot(tag);
            }

            // Clears the arena match left by the last round, before quitting.
            ArenaMatch.Cancel();
            GetTree().Quit(0);
        }

        // At 1.0 and 1.5 the lobby must carry: all three actions reachable, each with a
        // caption, the dismissed mode affordance identifiably not a rule title, and the
        // torture corners (empty random pool, a dead server) intact.
        async Task LobbyVariants(string tag)
        {
            // The fake is held aside and cleared, so these lobbies meet no backend answer and show
            // the offline state; it is put back afterwards for the search steps.
            var rpc = OnlineEconomy.RpcForTest;
            OnlineEconomy.RpcForTest = null;
            foreach (float scale in new[] { 1.0f, 1.5f })
            {
                GetWindow().ContentScaleFactor = scale;
                await Frames(2);
                var offline = new ArenaLobbyScreen();
                AddChild(offline);
                await Frames(6);
                // The scale goes into the name as written, so 1.0 gives "1" and 1.5 gives "1.5",
                // next to the 1b or 1c prefix.
                Save((scale == 1.0f ? "1b" : "1c") + "-lobby-offline-" + scale + "x-" + tag);
                offline.QueueFree();
            }
            // Scale is reset so the later searching and found shots stay at 1.0.
            GetWindow().ContentScaleFactor = 1.0f;
            OnlineEconomy.RpcForTest = rpc;
            await Frames(2);
        }

        // The between-rounds proof that the opponent's record lands: after the player's own
        // round the queue reads the echoed wire, the server returns the attempt, and the
        // result line carries the placement, both times, the banner and the any-speed note.
        async Task RoundShot(string tag)
        {
            var gm = GameManager.Instance;
            var level = (LevelScene)GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate();
            AddChild(level);
            RunRecord requested = null;
            // Catches the run that asks for a token, so the token can be granted below without a
            // server.
            OnlineRuns.TokenRequestForTest = run => requested = run;
            ArenaOpponentRuns.ClearForTest();
            // The duel id and the round index 0 passed to StartCasual must match the duel the
            // faked server returns.
            ArenaMatch.Begin("d-shot", "", best: 3, isCreator: true, opponentName: "BraveBison427");
            gm.StartCasual(41, RunMode.Softcore, ("d-shot", 0));
            level.RefreshGrid();
            // 3.01 s takes the level just past the countdown, so the token request fires before it
            // is finished.
            level._Process(3.01);
            OnlineRuns.FinishTokenRequest(requested, "tok-shot");
            level._Process(0.016);
            await Frames(90);   // the run plays to victory and the between beat unveils

            // 9.5 s into the opponent replay: past the taps at 2000, 5000 and 9000 ms, before the
            // one at 14000 ms.
            level.TickOpponentRunForTest(9.5);
            await Frames(3);
            Save("4-round-" + tag);

            // The token hook is released so the next palette's round starts with a fresh capture.
            OnlineRuns.TokenRequestForTest = null;
            ArenaMatch.Cancel();
            level.QueueFree();
            await Frames(2);
        }
    }
}
