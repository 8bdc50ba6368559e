using System;
using System.Collections.Generic;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    /// `AnimatedBackdrop` math. Phase, seeded dust, rays, the Royal Board
    /// shift and the Arrow Weave alpha all loop with no seam at p = 0 and
    /// p = 1.
    private void CheckBackdropPhaseSeam()
    {
        var view = new Vector2(720f, 1280f);

        // P = (time mod T) / T, back to 0 at each period.
        Check(AnimatedBackdrop.PhaseAt(0.0, 14f) == 0f
            && Mathf.IsEqualApprox(AnimatedBackdrop.PhaseAt(14.0, 14f), 0f)
            && Mathf.IsEqualApprox(AnimatedBackdrop.PhaseAt(7.0, 14f), 0.5f),
            "backdrop: phase is (time mod T) / T, back to 0 at T");

        // Gilded Dust seeds: about one mote per 10 px of width, each within
        // its column; alpha 0.10-0.35; radius 0.6-2.4; mixed speeds.
        bool seedMatch = true;
        bool seedSpan = true;
        int seedCount = AnimatedBackdrop.DustCountFor(view.X);
        var seedSpeeds = new HashSet<int>();
        for (int i = 0; i < seedCount; i++)
        {
            var a = AnimatedBackdrop.DustAt(i, 0f, view);
            var b = AnimatedBackdrop.DustAt(i, 1f, view);
            seedMatch &= a.Position.DistanceTo(b.Position) < 0.01f
                && (Mathf.Abs(a.Alpha - b.Alpha) < 0.001f);
            seedMatch &= a.Alpha >= 0.099f && a.Alpha <= 0.351f;
            // Motes come in groups of four per 40 px column: i = 0..3 share column 0, i = 4..7
            // column 40, and so on. With 72 motes that is 18 columns spanning 0..720, matching the
            // 720 px view width.
            float col = (i / 4) * 40f;
            // The 8 px slack on each side lets a mote drift slightly past its column edge.
            seedSpan &= a.Position.X >= col - 8.01f && a.Position.X <= col + 40f + 8.01f;
            seedSpan &= a.Radius >= 0.599f && a.Radius <= 2.401f;
            // Y may sit up to 10 px outside the view so a mote can enter and leave off-screen
            // instead of popping in.
            seedSpan &= a.Position.Y >= -10.001f && a.Position.Y <= view.Y + 10.001f;
            // A mote that is at the same Y at p = 0.5 as at p = 0 has completed a whole number of
            // laps by half phase, so it runs at an even lap count; others do not. Seeing both
            // kinds proves the seeds mix speeds.
            seedSpeeds.Add(
                Mathf.Abs(AnimatedBackdrop.DustAt(i, 0.5f, view).Position.Y - a.Position.Y) < 0.01f
                    ? 2
                    : 1);
        }
        // 720 px / 10 px per mote = 72 motes.
        Check(seedCount == 72 && seedSpan && seedSpeeds.Count == 2,
            $"backdrop: {seedCount} seeded dust motes (about one per 10 px of width), each within its column, mixed speeds");
        var hashes = new HashSet<uint>();
        // Hashing ids 0..255 and getting 256 distinct values shows adjacent ids never map to the
        // same seed.
        for (uint id = 0; id < 256; id++) hashes.Add(AnimatedBackdrop.Pcg(id));
        Check(hashes.Count == 256 && AnimatedBackdrop.Pcg(7) == AnimatedBackdrop.Pcg(7),
            "backdrop: the mote hash is deterministic and does not collide on neighbouring ids");

        // Rays match at p = 0 and p = 1.
        for (int i = 0; i < 3; i++)
            seedMatch &= Mathf.Abs(
                AnimatedBackdrop.RayAngle(i, 0f) - AnimatedBackdrop.RayAngle(i, 1f)) < 0.001f;
        Check(seedMatch,
            "backdrop: Gilded Dust motes and rays match at p=0 and p=1 (no seam), alpha stays in 0.10-0.35");
        // Calling twice with the same index and phase must give equal structs; any hidden random
        // state would break this.
        Check(AnimatedBackdrop.DustAt(5, 0.3f, view) == AnimatedBackdrop.DustAt(5, 0.3f, view),
            "backdrop: dust is deterministic (seeded)");

        // Royal Board rests in home rows and returns there at p = 1.
        Check(Mathf.IsEqualApprox(
                AnimatedBackdrop.BoardShift(0f), AnimatedBackdrop.BoardShift(1f)),
            "backdrop: Royal Board offset matches at p=0 and p=1");
        Check(Mathf.IsEqualApprox(AnimatedBackdrop.BoardShift(0.5f), 2f),
            "backdrop: Royal Board reaches its 2-row far point at p=0.5");

        // Both turnarounds are full stops: the eased shift's derivative is
        // zero at p = 0 (home) and p = 0.5 (far point), and not at 0.25.
        float d = 0.001f;
        // Central difference around p = 0: BoardShift(-d) probes the value just before the seam,
        // so a shift that only eases on one side of 0 still shows up as a non-zero speed here.
        float vHomeStart = (AnimatedBackdrop.BoardShift(d) - AnimatedBackdrop.BoardShift(-d)) / (2f * d);
        float vFarStart = (AnimatedBackdrop.BoardShift(0.5f + d) - AnimatedBackdrop.BoardShift(0.5f - d)) / (2f * d);
        // At p = 0.25 the board is mid-travel between home (0) and the 2-row far point (0.5), so
        // its speed must be clearly non-zero; the threshold of 1 row per unit phase keeps a flat
        // curve from passing.
        float vMid = (AnimatedBackdrop.BoardShift(0.25f + d)
            - AnimatedBackdrop.BoardShift(0.25f - d)) / (2f * d);
        Check(Mathf.Abs(vHomeStart) < 0.01f && Mathf.Abs(vFarStart) < 0.01f && Mathf.Abs(vMid) > 1f,
            $"backdrop: Royal Board eases to a stop at both turnarounds (v0={vHomeStart:0.###}, v0.5={vFarStart:0.###}, mid={vMid:0.##})");

        // Arrow Weave: alpha never drops below its rest level, and returns
        // exactly at p=0 and p=1.
        bool weaveMatch = true;
        float weaveMin = 1f, weaveMax = 0f;
        // Samples at the centre of each 30 px tile, starting 15 px in, so each tile is checked
        // once.
        for (float y = 15f; y < view.Y; y += 30f)
        {
            for (float x = 15f; x < view.X; x += 30f)
            {
                float a = AnimatedBackdrop.WeaveAlphaAt(x, y, view, 0f);
                weaveMatch &= Mathf.Abs(
                    a - AnimatedBackdrop.WeaveAlphaAt(x, y, view, 1f)) < 0.001f;
                // 0.37 is an arbitrary mid-loop phase where the wave is running, so min and max
                // reflect live values rather than the rest frame.
                float mid = AnimatedBackdrop.WeaveAlphaAt(x, y, view, 0.37f);
                weaveMin = Mathf.Min(weaveMin, mid);
                weaveMax = Mathf.Max(weaveMax, mid);
            }
        }
        Check(weaveMatch, "backdrop: Arrow Weave alpha matches at p=0 and p=1 (no seam)");
        // The tolerances (0.059 and 0.221) allow float error around the rest level of 0.06 and the
        // peak of 0.22; a max above 0.15 proves the wave actually passed through the sampled
        // tiles.
        Check(weaveMin >= 0.059f && weaveMax > 0.15f && weaveMax <= 0.221f,
            $"backdrop: Arrow Weave rests near 0.06 and peaks near 0.22 in the wave (min {weaveMin:0.###}, max {weaveMax:0.###})");

        Check(AnimatedBackdrop.PeriodOf(AnimatedBackdrop.BackdropMode.ArrowWeave) == 9f,
            "backdrop: Arrow Weave period is 9 s");
    }

    /// The lifecycle half: a backdrop that is hidden or in ReducedMotion
    /// asks for no new redraws, and the backdrop never takes part in mouse
    /// input.
    private void CheckBackdropReducedMotion()
    {
        // ReducedMotion is a global setting, so it is saved here and restored in finally to keep
        // later checks unaffected.
        bool saved = MotionSettings.ReducedMotion;
        var backdrop = new AnimatedBackdrop { Mode = AnimatedBackdrop.BackdropMode.RoyalBoard };
        AddChild(backdrop);
        try
        {
            Check(backdrop.MouseFilter == Control.MouseFilterEnum.Ignore
                && Mathf.IsEqualApprox(backdrop.Strength, 1.0f),
                "backdrop: ignores the mouse and defaults to Strength 1.0");

            MotionSettings.ReducedMotion = false;
            // The frame with motion on must request exactly one redraw. The later checks depend on
            // that count staying at 1.
            backdrop._Process(0.016);
            Check(backdrop.RedrawRequests == 1,
                "backdrop: asks for one redraw per frame while visible and motion is on");

            MotionSettings.ReducedMotion = true;
            // Five frames in a row: any redraw under ReducedMotion would push the count above 1.
            for (int i = 0; i < 5; i++) backdrop._Process(0.016);
            Check(backdrop.RedrawRequests == 1,
                "backdrop: ReducedMotion asks for no redraws (one static frame)");

            MotionSettings.ReducedMotion = false;
            // Motion is back on here, so only the hidden state can be what holds the count at 1.
            backdrop.Hide();
            backdrop._Process(0.016);
            Check(backdrop.RedrawRequests == 1,
                "backdrop: a hidden backdrop asks for no redraws");
        }
        finally
        {
            MotionSettings.ReducedMotion = saved;
            backdrop.QueueFree();
        }
    }

    /// <summary>
    /// Builds a duel payload. A null winner, opponent or country leaves that key out entirely.
    /// expires_at is set 5 h ahead so the duel never reads as expired during the test.
    /// </summary>
    private static string DuelJson(
        string status, int creatorWins, int opponentWins, string winner,
        string opponent = "Ada", string country = "US")
        => "{\"duel_id\":\"d1\",\"code\":\"8723\",\"best_of\":3,\"status\":\"" + status + "\"," +
           $"\"creator_wins\":{creatorWins},\"opponent_wins\":{opponentWins},{(winner == null ? "" : $"\"winner\":\"{winner}\",")}" +
           $"{(opponent == null ? "" : $"\"opponent_name\":\"{opponent}\",")}{(country == null ? "" : $"\"opponent_country\":\"{country}\",")}" +
           $"\"expires_at\":{DateTimeOffset.UtcNow.AddHours(5).ToUnixTimeSeconds()}" + "}";

    /// The arena lobby holds the Gilded Dust backdrop, and "My duels"
    /// drops a gone duel's row and keeps hidden rows for unreachable duels.
    private void CheckArenaBackdropAndMyDuels()
    {
        // RpcForTest is a static hook shared by every test, so the previous value is put back in
        // finally.
        var saved = OnlineEconomy.RpcForTest;
        var arena = new ArenaLobbyScreen();
        try
        {
            AddChild(arena);
            AnimatedBackdrop backdrop = arena.BackdropForTest;
            Check(backdrop.GetParent() == arena && backdrop.ShowBehindParent
                && backdrop.GetIndex() == 0 && backdrop.Mode == AnimatedBackdrop.BackdropMode.GildedDust
                && backdrop.MouseFilter == Control.MouseFilterEnum.Ignore,
                "arena backdrop: the lobby holds a Gilded Dust backdrop behind its content, mouse ignored");

            ArenaDuelStore.ResetForTest();
            // Every later ResetForTest in this method relies on this, so the checks never touch
            // the real save file.
            Check(!ArenaDuelStore.DiskIoEnabledForTest,
                "duel store: ResetForTest turns disk I/O off, so a test can never write the real save file");
            ArenaDuelStore.Remember("d1", "8723", ArenaDuelRole.Creator);
            OnlineEconomy.RpcForTest = (rpc, payload, done) =>
            {
                // A gone duel: not_found is forgotten, so the list has no
                // rows and shows the empty state.
                done(new NakamaResponse(NakamaFailure.NotFound, "not_found"));
                return true;
            };
            MyDuelsSheet mine = OpenMyDuelsSheet(arena);
            Check(mine.RowCount == 0 && mine.EmptyState
                && ArenaDuelStore.All.Count == 0,
                "my duels: a not_found duel is forgotten from the store and its row is dropped (empty state)");
            CloseMyDuelsSheet(mine);

            ArenaDuelStore.Remember("d1", "8723", ArenaDuelRole.Creator);
            OnlineEconomy.RpcForTest = (rpc, payload, done) =>
            {
                // A server or connection failure: the row stays, hidden,
                // with the calm retry note; the stored entry survives for a
                // later retry.
                done(new NakamaResponse(NakamaFailure.Network, ""));
                return true;
            };
            mine = OpenMyDuelsSheet(arena);
            // RowCount still counts the hidden row, while VisibleRowTops lists only shown rows;
            // both are needed to tell "kept hidden" from "dropped".
            Check(mine.RowCount == 1 && mine.RowUnreachable(0) && mine.VisibleRowTops().Count == 0
                && mine.UnreachableNote && ArenaDuelStore.All.Count == 1,
                "my duels: a network failure hides the row, keeps the entry and shows the calm note");
            CloseMyDuelsSheet(mine);
            // Returning false means the request was never sent and done is never called; this must
            // behave like a network failure, not like not_found.
            OnlineEconomy.RpcForTest = (rpc, payload, done) => false; // unsent request, no network
            mine = OpenMyDuelsSheet(arena);
            Check(mine.RowUnreachable(0) && mine.VisibleRowTops().Count == 0 && ArenaDuelStore.All.Count == 1,
                "my duels: an unsent request also hides the row and keeps the entry");
            CloseMyDuelsSheet(mine);

            ArenaDuelStore.ResetForTest();
            // Ids are matched by substring in the payload, so quoting them (\"gone\") keeps "ok1"
            // and "ok2" from matching by accident.
            foreach (string id in new[] { "gone", "down", "ok2", "ok1" })
                ArenaDuelStore.Remember(id, id, ArenaDuelRole.Creator);
            OnlineEconomy.RpcForTest = (rpc, payload, done) =>
            {
                // The gone row is forgotten, the unreachable row is kept but
                // hidden, and the rest are visible, stacked with no gap.
                done(payload.Contains("\"gone\"")
                    ? new NakamaResponse(NakamaFailure.NotFound, "not_found")
                    : payload.Contains("\"down\"")
                        ? new NakamaResponse(NakamaFailure.Network, "")
                        : new NakamaResponse(NakamaFailure.None, DuelJson("complete", 2, 0, "creator")));
                return true;
            };
            mine = OpenMyDuelsSheet(arena);
            List<float> tops = mine.VisibleRowTops();
            // With rows stacked at this pitch, tops are 0 and 148.
            float footprint = 148f; // row height plus row gap
            Check(tops.Count == 2 && tops[0] == 0f && Mathf.IsEqualApprox(tops[1] - tops[0], footprint)
                && mine.RowCount == 3 && ArenaDuelStore.All.Count == 3
                && ArenaDuelStore.All.All(e => e.DuelId != "gone"),
                "my duels: visible rows stack with no gap (tops " + string.Join(",", tops)
                + "), not_found forgotten, unreachable kept");
            // The list height counts n rows at the 148 pitch minus one trailing gap: 2 * 148 - 16
            // = 280, so the gap is 16 px and the row height 132 px.
            Check(Mathf.IsEqualApprox(mine.ListHeight, 2 * footprint - 16f),
                "my duels: the scrolling list is exactly as tall as the visible rows");
            CloseMyDuelsSheet(mine);

            // A finished duel (status complete with a winner) shows its
            // result, never the raw status.
            ArenaDuelStore.ResetForTest();
            ArenaDuelStore.Remember("d1", "8723", ArenaDuelRole.Creator);
            OnlineEconomy.RpcForTest = (rpc, payload, done) =>
            {
                done(new NakamaResponse(NakamaFailure.None, DuelJson("complete", 2, 0, "creator")));
                return true;
            };
            mine = OpenMyDuelsSheet(arena);
            Check(!mine.RowUnreachable(0) && mine.RowStatus(0) == "You won 2–0" && !mine.EmptyState,
                $"my duels: a loaded duel shows its result (got \"{mine.RowStatus(0)}\")");
            CloseMyDuelsSheet(mine);

            // Zero stored duels, fresh local store: the calm empty state.
            ArenaDuelStore.ResetForTest();
            mine = OpenMyDuelsSheet(arena);
            Check(mine.EmptyState && mine.RowCount == 0,
                "my duels: 0 duels shows \"No duels yet. Challenge a friend.\"");
            CloseMyDuelsSheet(mine);
        }
        finally
        {
            OnlineEconomy.RpcForTest = saved;
            ArenaDuelStore.ResetForTest();
            // Opening the sheet may start arena state; cancelling here keeps it from leaking into
            // later checks.
            ArenaMatch.Cancel();
            arena.QueueFree();
        }
    }

    /// My duels rows show the server expiry as a short, calm time (days,
    /// hours, minutes or just-now). A missing expiry or a finished duel
    /// shows no date at all.
    private void CheckDuelTimeText()
    {
        // A fixed clock makes the time text deterministic.
        var now = DateTimeOffset.FromUnixTimeSeconds(1800000000L);
        long t = now.ToUnixTimeSeconds();
        // 5 h 1 m reads "5h" and 3 d reads "3d": only the largest unit is shown, rounded down.
        Check(MyDuelsSheet.TimeText(ArenaDuelStatus.Active, t + 5 * 3600 + 60, now) == "Expires in 5h"
            && MyDuelsSheet.TimeText(ArenaDuelStatus.WaitingForOpponent, t + 20 * 60, now) == "Open for 20m"
            && MyDuelsSheet.TimeText(ArenaDuelStatus.Active, t + 3 * 24 * 3600, now) == "Expires in 3d",
            "my duels: a live duel shows a short 'Expires in' time");
        Check(MyDuelsSheet.TimeText(ArenaDuelStatus.Expired, t - 2 * 24 * 3600L, now) == "Expired 2d ago"
            && MyDuelsSheet.TimeText(ArenaDuelStatus.Expired, t - 10, now) == "Expired just now",
            "my duels: an expired duel shows how long ago");
        // An expiry of 0 counts as missing, not as the Unix epoch.
        Check(MyDuelsSheet.TimeText(ArenaDuelStatus.Complete, t + 100, now) == null
            && MyDuelsSheet.TimeText(ArenaDuelStatus.Active, 0, now) == null,
            "my duels: no date is shown when the client has none (finished duel, missing expiry)");
        CheckMyDuelsCleanup(t);
    }

    private static MyDuelsRow CleanupRow(
        string id, string status, long endsAt, bool creator = true, string opponent = "Ada", bool yourTurn = false)
        => new MyDuelsRow
        {
            DuelId = id,
            Code = id,
            IsCreator = creator,
            Loading = false,
            Duel = new ArenaDuelBody
            {
                DuelId = id,
                Code = id,
                BestOf = 3,
                Status = status,
                ExpiresAt = endsAt,
                OpponentName = opponent,
                Rounds = yourTurn ? new List<ArenaRoundBody> { new ArenaRoundBody { YouSubmitted = false } } : null,
            },
        };

    /// My duels display cleanup: open and in-progress duels always show;
    /// an expired duel shows for 6 h after it ends, then is hidden;
    /// finished duels are kept, the newest 30 visible and the rest under
    /// "Show older". An open duel reads "Open for 23h" / "Open for 40m",
    /// never "Expires in".
    private void CheckMyDuelsCleanup(long now)
    {
        string Ids(IEnumerable<MyDuelsRow> rows) => string.Join(",", rows.Select(r => r.DuelId));
        // One row is 5 h past its end and one is 7 h past, which brackets the 6 h cutoff.
        Check(Ids(MyDuelsSheet.Select(new[]
            {
                CleanupRow("fresh", "expired", now - 5 * 3600),
                CleanupRow("old", "expired", now - 7 * 3600),
            }, now)) == "fresh",
            "my duels cleanup: an expired duel is shown for 6 h after it ends (the server deletes a dead one then), then hidden");
        Check(Ids(MyDuelsSheet.Select(new[]
            {
                CleanupRow("w6", "complete", now - 6 * 24 * 3600),
                CleanupRow("w400", "complete", now - 400 * 24 * 3600),
            }, now)) == "w6,w400",
            "my duels cleanup: a finished duel (Won / Lost / Draw) is kept forever");
        // Output order is play before open even though input order is open first, so Select sorts
        // as well as filters. "late" shows even though it is 30 days past expiry.
        Check(Ids(MyDuelsSheet.Select(new[]
            {
                CleanupRow("open", "waiting_for_opponent", now + 3 * 3600),
                CleanupRow("play", "active", now + 3 * 3600),
                CleanupRow("late", "waiting_for_opponent", now - 30 * 24 * 3600), // past expiry anyway
            }, now)) == "play,open,late",
            "my duels cleanup: open and in-progress duels are always shown");
        // An end time of 0 must not count as long ago.
        Check(Ids(MyDuelsSheet.Select(new[] { CleanupRow("noend", "complete", 0) }, now)) == "noend",
            "my duels cleanup: a duel with no end time from the server is kept");
        // Priority: your turn first, then in progress, then waiting;
        // finished newest first; expired newest first.
        var priority = new[]
        {
            CleanupRow("exp-old", "expired", now - 2 * 3600),
            CleanupRow("done-old", "complete", now - 3 * 24 * 3600),
            CleanupRow("wait", "waiting_for_opponent", now + 3600),
            CleanupRow("done-new", "complete", now - 1 * 24 * 3600),
            CleanupRow("play", "active", now + 3600),
            CleanupRow("turn", "active", now + 3600, yourTurn: true),
            CleanupRow("exp-new", "expired", now - 1 * 3600),
        };
        // The input is deliberately shuffled so that only a real priority sort produces this
        // order.
        Check(Ids(MyDuelsSheet.Select(priority, now)) == "turn,play,wait,done-new,done-old,exp-new,exp-old",
            "my duels cleanup: your turn, in progress, waiting, finished newest first, then expired newest first (" + Ids(MyDuelsSheet.Select(priority, now)) + ")");
        // The visible list is the newest 30 finished; the rest wait behind
        // "Show older". Open and expired rows still show.
        var many = Enumerable.Range(0, 40)
            .Select(i => CleanupRow("f" + i, "complete", now - i * 3600L))
            .Concat(new[]
            {
                CleanupRow("w", "waiting_for_opponent", now + 3600),
                CleanupRow("x", "expired", now - 3600),
            }).ToList();
        List<MyDuelsRow> shown = MyDuelsSheet.Select(many, now);
        // 40 finished rows, f0 newest, one hour apart. Visible rows are w, then f0..f29, then x,
        // for 32 in total, and f30..f39 (10 rows) go behind Show older.
        Check(shown.Count == 32 && shown[0].DuelId == "w" && shown[30].DuelId == "f29" && shown[31].DuelId == "x"
            && MyDuelsSheet.OlderCount(many, now) == 10,
            $"my duels cleanup: the newest 30 finished show, 10 wait behind Show older; open and expired rows still show ({shown.Count} rows)");
        // Show older gives all 40 + 2 = 42 rows. With exactly 30 finished rows, OlderCount is 0.
        Check(MyDuelsSheet.Select(many, now, true).Count == 42
            && MyDuelsSheet.OlderCount(many.Take(30), now) == 0,
            "my duels cleanup: Show older reveals every finished duel; no row while 30 or fewer");
        // 23 h 10 m ahead reads "Open for 23h", rounded down.
        var opensoon = CleanupRow("3769", "waiting_for_opponent", now + 23 * 3600 + 600, opponent: null);
        Check(MyDuelsSheet.TimeText(ArenaDuelStatus.WaitingForOpponent, opensoon.Duel.ExpiresAt,
                  DateTimeOffset.FromUnixTimeSeconds(now)) == "Open for 23h"
            && MyDuelsSheet.TimeText(ArenaDuelStatus.WaitingForOpponent, now + 40 * 60 + 30,
                  DateTimeOffset.FromUnixTimeSeconds(now)) == "Open for 40m",
            "my duels cleanup: an open duel reads \"Open for 23h\" / \"Open for 40m\"");
        // Refund needs all three: you are the creator, the duel is expired and there is no
        // opponent name.
        Check(MyDuelsSheet.TicketRefunded(CleanupRow("u", "expired", now - 3600, opponent: null))
            && !MyDuelsSheet.TicketRefunded(CleanupRow("p", "expired", now - 3600))
            && !MyDuelsSheet.TicketRefunded(CleanupRow("o", "expired", now - 3600, creator: false,
                opponent: null))
            && !MyDuelsSheet.TicketRefunded(CleanupRow("c", "complete", now - 3600, opponent: null)),
            "my duels cleanup: \"ticket refunded\" only for your own expired duel nobody joined");
        var neverStarted = CleanupRow("l", "expired", now - 3600, opponent: null);
        neverStarted.Duel.Rounds = new List<ArenaRoundBody>
        {
            new ArenaRoundBody { LevelId = 4 },
            new ArenaRoundBody { LevelId = 9 },
        };
        var startedAlone = CleanupRow("q", "expired", now - 3600, opponent: null);
        startedAlone.Duel.Rounds = new List<ArenaRoundBody>
        {
            new ArenaRoundBody { LevelId = 4, YouSubmitted = true },
        };
        // Rounds that exist but where you have not submitted still count as unplayed; a single
        // submitted round voids the refund.
        Check(MyDuelsSheet.TicketRefunded(neverStarted) && !MyDuelsSheet.TicketRefunded(startedAlone),
            "my duels cleanup: \"ticket refunded\" reads the server's unplayed round list as nobody played");
        Check(MyDuelsSheet.Cancellable(opensoon)
            && !MyDuelsSheet.Cancellable(CleanupRow("j", "active", now + 3600))
            && !MyDuelsSheet.Cancellable(CleanupRow("o2", "waiting_for_opponent", now + 3600, creator: false)),
            "my duels cancel: only your own open duel offers Cancel");
    }

    /// A board drag-hold: a quick slide does not move the board; holding
    /// still past the hold time lets a slide pan it, and a second finger
    /// zooms without a hold. Quick taps still tap, and a quick slide
    /// starting on an arrow does not tap it.
    private void CheckBoardPanHold()
    {
        // Two-cell path (3,3) -> (3,4).
        var path = new ArrowFlow.Core.ArrowPath(0,
        [
            new ArrowFlow.Core.GridPos(3, 3),
            new ArrowFlow.Core.GridPos(3, 4),
        ]);
        // Classic 6x6 level holding only the two-cell path.
        var level = new ArrowFlow.Core.Level(-25, 0, 6, 6,
            ArrowFlow.Core.GameMode.Casual, [path]);
        var levelScene = Godot.GD.Load<Godot.PackedScene>(
            "res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
        AddChild(levelScene);
        GameManager.Instance.StartLevel(level);
        levelScene.RefreshGrid();
        var grid = levelScene.GetNode<GridNode>("GridNode");
        // A large delta finishes any layout tween, so grid.Position is stable before it is used as
        // the baseline.
        grid._Process(5.0); // let any running tween settle

        Vector2 cs = Vector2.One * grid.CellSize;

        // Screen centre of a cell. Row 0 is the bottom, so rows are flipped against screen Y.
        Vector2 Cell(int c, int r) => new(
            grid.Position.X + (c + 0.5f) * cs.X,
            grid.Position.Y + (grid.ActualRows - 1 - r + 0.5f) * cs.Y);
        void Press(int i, Vector2 p, bool down) => grid._Input(new InputEventScreenTouch
        {
            Index = i,
            Position = p,
            Pressed = down,
        });
        void Drag(int i, Vector2 p) => grid._Input(new InputEventScreenDrag
        {
            Index = i,
            Position = p,
        });

        // 1) A quick 40px touch slide does not move the board.
        Vector2 bA = Cell(0, 0);
        Vector2 posA = grid.Position;
        Press(0, bA, true);
        // 0.1 s is under the hold time, so this drag must be treated as a slide, not a pan.
        grid._Process(0.1); // pressed, still inside the hold time
        Drag(0, bA + new Vector2(20, 0));
        Drag(0, bA + new Vector2(40, 0));
        Drag(0, bA + new Vector2(60, 0));
        // The release point differs from the last drag; this does not matter for the check.
        Press(0, bA + new Vector2(40, 0), false);
        Check(grid.Position.IsEqualApprox(posA),
            "board pan hold: a quick 40px touch slide does not move the board");

        // 2) Holding still for the hold time, a slide pans the board.
        Press(0, bA, true);
        // 0.55 s is past the hold time, which must lie between 0.1 and 0.55 s. The hold only
        // counts if _Process runs while the finger is down.
        grid._Process(0.55); // pressed, now past the hold time
        Drag(0, bA + new Vector2(20, 0));
        Drag(0, bA + new Vector2(40, 0));
        Drag(0, bA + new Vector2(60, 0));
        // Finger 0 stays down; it is released before the pinch below.
        Check(!grid.Position.IsEqualApprox(posA),
            "board pan hold: a held touch slide pans the board");

        // 3) A second finger zooms without a hold.
        Press(0, bA + new Vector2(40, 0), false);
        Vector2 scale0 = grid.Scale;
        // Pinch starts away from the arrow cell so it cannot register as a tap.
        Vector2 a0 = bA + new Vector2(100, 300);
        Vector2 a1 = a0 + new Vector2(100, 0);
        Press(0, a0, true);
        Press(1, a1, true);
        Drag(0, a0);
        Drag(1, a1 + new Vector2(0, 0));
        // Finger spacing goes from 100 px to 180 px, so the scale must change with no hold time.
        Drag(1, a1 + new Vector2(80, 0)); // distance grows: zoom in
        Check(!grid.Scale.IsEqualApprox(scale0),
            "board pan hold: a two-finger pinch zooms without a hold");
        Press(1, a1, false);
        Press(0, a0, false);

        // 4) Quick tap on an arrow still taps it.
        bool tapped = false;
        // Keeping the delegate in a variable lets it be unsubscribed, so later steps do not see
        // stray taps.
        GridNode.ArrowTappedEventHandler onTapped = _ => tapped = true;
        grid.ArrowTapped += onTapped;
        Vector2 tapCell = Cell(3, 3);
        Press(0, tapCell, true);
        grid._Process(0.05);
        Press(0, tapCell, false);
        grid.ArrowTapped -= onTapped;
        Check(tapped, "board pan hold: a quick tap on an arrow still taps it");

        // 5) A quick slide starting on an arrow does not tap it.
        tapped = false;
        grid.ArrowTapped += onTapped;
        Press(0, tapCell, true);
        // Still inside the hold time, so the 30 px move makes this a slide and cancels the tap.
        grid._Process(0.05); // mid the hold
        Drag(0, tapCell + new Vector2(30, 0));
        Press(0, tapCell + new Vector2(30, 0), false);
        grid.ArrowTapped -= onTapped;
        Check(!tapped, "board pan hold: a quick slide starting on an arrow does not tap it");

        levelScene.QueueFree();
    }
}
