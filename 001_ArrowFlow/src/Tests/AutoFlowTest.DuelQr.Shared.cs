#pragma warning disable CA1050
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests
{
    // Moved here from AutoFlowTest.DuelQr.cs, which stays out of the build (README, "Test files out of the Godot build"):
    // these members are used by test files that compile.
    public partial class AutoFlowTest : Node
    {
        /// <summary>
        /// Between rounds the panel shows what the server says of the opponent:
        /// playing, behind, ready or gone. The line sits above Ready in the card,
        /// the wait clock runs every frame without allocating, Ready goes out once
        /// per round and one that did not go out can be sent again.
        /// </summary>
        private async Task CheckRoundLive(Control host,
            List<(string Rpc, string Payload, Action<NakamaResponse> Done)> rpcCalls)
        {
            // The last two arguments are 3 and true; the panel reads the duel id "d-live" back in
            // the Ready request.
            ArenaMatch match = ArenaMatch.Begin("d-live", "0077", 3, true);
            match.ApplyServerState(LiveBody(false, false, ""));
            match.SetRoundInProgress(0);
            ArenaRoundResultPanel panel = new ArenaRoundResultPanel();
            int started = 0;
            panel.NextRoundPressed += () => started++;
            host.AddChild(panel);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            panel.ConfigureProgress(match);

            Check(panel.LiveStateForTest == ArenaOpponentLine.None && panel.LiveLineForTest == ""
                && panel.ReadyShown,
                "round live: a server that says nothing shows no line; Ready still starts the next round");

            // Playing round 1 reads as "Round 2": the server counts rounds from 0 and the text
            // counts from 1.
            panel.OnPolledForTest(LiveBody(false, false, ",\"opponent_here\":true,\"opponent_playing_round\":1"));
            Check(panel.LiveStateForTest == ArenaOpponentLine.Playing
                && panel.LiveLineForTest == "SunnyOtter is playing\nRound 2…",
                $"round live: \"{panel.LiveLineForTest}\"");

            panel.OnPolledForTest(LiveBody(true, false, ",\"opponent_here\":true"));
            Check(panel.LiveStateForTest == ArenaOpponentLine.YouAhead
                && panel.LiveLineForTest == "You're ahead\nWaiting on SunnyOtter",
                $"round live: \"{panel.LiveLineForTest}\"");

            // Their Ready! for round 2 arrives: say how long they have been waiting,
            // with the line in the card's bottom area, above Ready.
            panel.OnPolledForTest(LiveBody(false, true, ",\"opponent_here\":true"));
            Check(panel.LiveStateForTest == ArenaOpponentLine.WaitingOnYou
                && panel.LiveLineForTest == "SunnyOtter is ready\nWaiting on you for round 2 · 0:00"
                && panel.LiveRectForTest.End.Y <= panel.ReadyRectForTest.Position.Y
                && panel.LiveRectForTest.Position.Y >= panel.CardRectForTest.Position.Y,
                $"round live: \"{panel.LiveLineForTest}\", the line sits above Ready in the card");

            // The wait clock: twelve seconds on, and the countdown has started
            // round 2 by itself.
            panel.TickForTest(12d);
            Check(panel.LiveLineForTest == "SunnyOtter is ready\nWaiting on you for round 2 · 0:12"
                && started == 1,
                $"round live: the wait clock (\"{panel.LiveLineForTest}\"); "
                + $"the countdown started the round by itself ({started})");

            // The clock must not cost a frame: after warming up, ticking allocates
            // nothing and logs no engine error.
            EngineErrorCatcher logger = new EngineErrorCatcher();
            OS.AddLogger(logger);
            try
            {
                for (int warmup = 0; warmup < 20; warmup++)
                {
                    panel._Process(0.0001);
                }
                // Warm-up frames let first-use caches and strings settle before the allocation
                // count starts.
                long before = GC.GetAllocatedBytesForCurrentThread();
                for (int frame = 0; frame < 2000; frame++)
                {
                    panel._Process(0.0001);
                }
                long allocated = GC.GetAllocatedBytesForCurrentThread() - before;
                // The per-thread counter sees only this thread, so the count holds because
                // _Process runs here.
                Check(allocated == 0, $"round live perf: 2000 frames between clock ticks allocate {allocated} B (must be 0)");
                Check(logger.Count == 0, $"round live: the clock logs no engine error ({logger.First})");
            }
            finally
            {
                OS.RemoveLogger(logger);
            }
            Check(panel.ReadyShown
                && panel.ReadyRectForTest.Position.Y < panel.CardRectForTest.End.Y,
                "round live: Ready sits in the card's row");

            // Ready!: RPC once per round, Ready also starts the round right away,
            // and one that fails is sent again.
            int readyReady = rpcCalls.Count(c => c.Payload.Contains("\"ready_round\":1"));
            started = 0;
            // Two presses in the same round: the RPC must go out once, but each press starts the
            // round.
            panel.OnReady();
            panel.OnReady();
            Check(rpcCalls.Count(c => c.Payload.Contains("\"ready_round\":1")) == readyReady + 1
                && started == 2
                && match.ReadySent(1) && ArenaDuels.ReadyRequestJson("d-live", 1)
                    == "{\"duel_id\":\"d-live\",\"ready_round\":1}",
                $"round live: Ready! goes out once per round, and Ready starts the round ({started})");
            // A network failure on the last Ready clears the sent mark, so a later press sends it
            // again.
            rpcCalls.Last(c => c.Payload.Contains("\"ready_round\":1")).Done(
                new NakamaResponse(NakamaFailure.Network, ""));
            Check(!match.ReadySent(1), "round live: a nudge that did not go out can be sent again");
            panel.OnReady();
            Check(rpcCalls.Count(c => c.Payload.Contains("\"ready_round\":1")) == readyReady + 2
                && match.ReadySent(1), "round live: the retry goes out");

            // Their nudge for round 2 arrives: badge it once.
            panel.OnPolledForTest(LiveBody(false, true, ",\"opponent_here\":true,\"opponent_ready_round\":1"));
            // The badge was already marked seen by the poll, so a second mark is refused.
            Check(!match.TryMarkReadySeen(1), "round live: their Ready! for round 2 was shown (once)");

            // They left: no Ready and no countdown.
            Check(panel.NextRoundOfferedForTest, "round live: the next round is on offer while the opponent is here");
            panel.OnPolledForTest(LiveBody(false, false, ",\"opponent_here\":false"));
            Check(panel.LiveStateForTest == ArenaOpponentLine.Left
                && panel.LiveLineForTest == "SunnyOtter left the game"
                && !panel.ReadyShown && !panel.NextRoundOfferedForTest
                && panel.CountdownLine == "",
                $"round live: \"{panel.LiveLineForTest}\", no Ready and no countdown");

            panel.QueueFree();
        }

        /// <summary>
        /// The Duel end card on the same level_complete node the solo win uses: the
        /// round card hands off to it in duel mode, and it goes home by itself after
        /// "Home in 10".
        /// </summary>
        private async Task CheckDuelEndHandOff()
        {
            LevelScene ls = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
            AddChild(ls);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // The home hook is swapped for a counter and restored in finally, so other checks keep
            // the real hook.
            Action previousHome = LevelScene.GoHomeForTest;
            int home = 0;
            LevelScene.GoHomeForTest = () => home++;
            try
            {
                ArenaMatch match = DuelEndMatch(DuelEndWonJson);
                ArenaRoundResultPanel panel = ls.ShowArenaOverlayForTest();
                panel.ConfigureProgress(match);
                CompletePanel overlay = ls.DuelEndOverlay;
                Check(overlay != null && overlay.DuelMode && !panel.Visible
                    && panel.TitleForTest == "You won the duel!"
                    && overlay.TitleTextForTest == "You won the duel!",
                    "duel end: a decided duel hands the round card off to the level-complete card in duel mode");
                // Just past ten seconds, so "Home in 10" has run out.
                overlay?.TickDuelForTest(10.1);
                Check(home == 1 && ls.DuelEndOverlay == null,
                    "duel end: after \"Home in 10\" it goes home by itself");
            }
            finally
            {
                LevelScene.GoHomeForTest = previousHome;
                // The duel left the game manager in duel mode; a casual start puts it back.
                GameManager.Instance.StartCasual(1);
                ls.QueueFree();
            }
        }

        /// <summary>
        /// The generated QR scaled up for a camera: each module drawn as a
        /// modulePx square over a 4-module paper border.
        /// </summary>
        private static Image QrScanImage(Texture2D texture, int modulePx = 8)
        {
            Image source = texture.GetImage();
            source.Convert(Image.Format.Rgba8);
            int size = source.GetWidth();
            // Four border modules on each side. A 25-module symbol at 8 px becomes (25 + 8)·8 =
            // 264 px square.
            int dim = (size + 8) * modulePx;
            Image result = Image.CreateEmpty(dim, dim, false, Image.Format.Rgba8);
            // The paper fill behind everything gives the quiet zone the source texture does not
            // carry.
            result.Fill(DuelQr.Paper);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    result.FillRect(
                        new Rect2I((x + 4) * modulePx, (y + 4) * modulePx, modulePx, modulePx),
                        source.GetPixel(x, y));
                }
            }
            return result;
        }

        /// <summary>Writes the scan image of a sample duel code to the given PNG path.</summary>
        internal static void SaveDuelQrScanPng(string path)
        {
            Texture2D texture = new DuelQr().Texture("4821");
            if (texture != null)
            {
                QrScanImage(texture).SavePng(path);
            }
        }

        /// <summary>Puts the wallet, ownership and economy sequence back to a clean state.</summary>
        private void ResetEconomyCaches()
        {
            // One heart and zero everything else; the 1 matches no cap, it is just a neutral
            // start.
            Progress.Instance.ApplyWallet(0, 1, 0, 0L, default(DateTime), false);
            Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
            OnlineEconomy.ResetSequenceForTest();
        }
    }
}
