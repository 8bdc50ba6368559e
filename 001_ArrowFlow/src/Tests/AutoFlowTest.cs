/*
 * Runs self-checks inside the running Godot scene tree and holds the JSON, crash and season
 * fixtures the checks feed to the code under test. The ambient check first runs three synchronous
 * families, then awaits two further checks in order. The first family covers the sway, float,
 * breathe and glint motions, switching the global reduced-motion setting off and on and restoring
 * it afterwards. The second samples the animated royal board over three loops, looking for jumps,
 * kinks and seams. The third verifies the no-repeat royal climb sound pick. WaitFrames lets async
 * checks yield one process frame at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using ArrowFlow;
using ArrowFlow.Core;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    const float RoyalVoiceRestartSec = 0.06f;
    const int EmblemId = 3;
    const int UkFlagId = 131;
    /// <summary>
    /// Ghost duel mid-match: only round 1 carries you_submitted, and both win counts are still
    /// zero.
    /// </summary>
    const string GhostActiveJson = "{\"status\":\"active\",\"best_of\":3,\"round_level_ids\":[1,2,3],\"creator_wins\":0,\"opponent_wins\":0,\"rounds\":[{\"level_id\":1,\"you_submitted\":true},{\"level_id\":2},{\"level_id\":3}]}";
    /// <summary>
    /// The same ghost duel decided: the creator took rounds 1 and 2, so creator_wins is 2 and round
    /// 3 was never played.
    /// </summary>
    const string GhostDecidedJson = "{\"status\":\"complete\",\"best_of\":3,\"round_level_ids\":[1,2,3],\"creator_wins\":2,\"opponent_wins\":0,\"winner\":\"creator\",\"rounds\":[{\"level_id\":1,\"you_submitted\":true,\"winner\":\"creator\"},{\"level_id\":2,\"winner\":\"creator\"},{\"level_id\":3}]}";
    const string MatchSearchingJson = "{\"status\":\"searching\",\"best_of\":3,\"searching_s\":0}";
    /// <summary>
    /// Matched payload: the player is on the opponent side, and the opponent block carries name,
    /// avatar and frame string, country and tier.
    /// </summary>
    const string MatchMatchedJson = "{\"status\":\"matched\",\"duel_id\":\"d-match\",\"best_of\":3,\"side\":\"opponent\",\"round_level_ids\":[41,17,88],\"expires_at\":1791234567,\"tickets\":1,\"opponent\":{\"name\":\"BraveBison427\",\"avatar_url\":\"avatar:07|frame:orbit\",\"country\":\"US\",\"tier\":\"silver\"}}";
    /// <summary>
    /// Active duel with four level ids against best_of 3: round 7 tied, round 8 won by "you", and
    /// creator_wins is 1.
    /// </summary>
    const string TieActiveJson = "{\"duel_id\":\"d-tie\",\"status\":\"active\",\"best_of\":3,\"round_level_ids\":[7,8,9,10],\"creator_wins\":1,\"opponent_wins\":0,\"rounds\":[{\"level_id\":7,\"you_submitted\":true,\"opponent_submitted\":true,\"your_elapsed_ms\":2000,\"opponent_elapsed_ms\":2200,\"winner\":\"tie\"},{\"level_id\":8,\"you_submitted\":true,\"opponent_submitted\":true,\"your_elapsed_ms\":2000,\"opponent_elapsed_ms\":3300,\"winner\":\"you\"},{\"level_id\":9},{\"level_id\":10}]}";
    /// <summary>
    /// Drawn duel: one win per side, then a tied third round, so creator_wins and opponent_wins are
    /// both 1 and winner is "draw".
    /// </summary>
    const string DrawJson = "{\"duel_id\":\"d-tie\",\"status\":\"complete\",\"best_of\":3,\"round_level_ids\":[7,8,9],\"creator_wins\":1,\"opponent_wins\":1,\"winner\":\"draw\",\"rounds\":[{\"level_id\":7,\"you_submitted\":true,\"opponent_submitted\":true,\"your_elapsed_ms\":2000,\"opponent_elapsed_ms\":3000,\"winner\":\"you\"},{\"level_id\":8,\"you_submitted\":true,\"opponent_submitted\":true,\"your_elapsed_ms\":3000,\"opponent_elapsed_ms\":2000,\"winner\":\"opponent\"},{\"level_id\":9,\"you_submitted\":true,\"opponent_submitted\":true,\"your_elapsed_ms\":2000,\"opponent_elapsed_ms\":2100,\"winner\":\"tie\"}]}";
    /// <summary>
    /// The record counters add up: 12 wins + 5 losses + 1 draw = 18 duels_played.
    /// </summary>
    const string RecordJson = "{\"record\":{\"wins\":12,\"losses\":5,\"draws\":1,\"current_win_streak\":3,\"best_win_streak\":5,\"duels_played\":18,\"updated_at\":1},\"your_turn\":1,\"open\":1,\"tickets\":2}";
    /// <summary>
    /// Multi-line stack trace mixing Windows and Unix absolute paths, a Godot trampoline frame, one
    /// line carrying two frames, and a long tail of short frames.
    /// </summary>
    const string SampleException = "System.InvalidOperationException: boom in C:\\Users\\Bob\\Dropbox\\ArrowFlow\\src\\Foo.cs and /home/bob/x/y.cs\r\n   at ArrowFlow.Foo.Bar(Int32 n) in C:\\Users\\Bob\\Dropbox\\ArrowFlow\\src\\Foo.cs:line 42\r\n   at ArrowFlow.Foo.Baz() in /home/bob/x/Foo.cs:line 7\r\n   at Godot.Callable.<From>g__Trampoline|1_0(Object delegateObj) in /root/godot/modules/mono/Callable.cs:line 39\r\n   at A.B1() at A.B2()\r\n   at A.C()\r\n   at A.D()\r\n   at A.E()\r\n   at A.F()\r\n   at A.G()\r\n   at A.H()\r\n   at A.I()";
    static readonly CrashReport.Snapshot SampleSnapshot = new("LevelScene", "42 · Hardcore", "720x1280", "1920x1080");
    int _failures;
    (bool Existed, ulong Size) _queueFileAtStart;
    (bool Existed, ulong Size) _hardcoreSaveAtStart;

    const string FeedbackContact = "gartaVan.example/feedback";
    const string TestDevPin = "93718264";


    const string DuelFriendUserId = "u-opp";
    /// <summary>
    /// The 45-character QR alphanumeric set: 10 digits, 26 capitals and 9 symbols including space.
    /// </summary>
    const string QrAlphanumeric = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%*+-./:";
    const string AnnId = "00000000-0000-4000-8000-000000000a11";
    /// <summary>
    /// Inbox with one fully populated challenge and one message whose kind "gift_box" has no
    /// handler here; the challenge's expires_ms lies far past any clock the checks use.
    /// </summary>
    const string ChallengeInboxJson = "{\"messages\":[{\"id\":\"c1\",\"title\":\"Sam challenged you\",\"body\":\"Best of 3\",\"created_ms\":1,\"expires_ms\":99999999999999,\"kind\":\"challenge\",\"sender_user_id\":\"u-sam\",\"sender_username\":\"Sam\",\"code\":\"4821\",\"best_of\":3},{\"id\":\"f1\",\"title\":\"From the future\",\"body\":\"A kind this build does not know\",\"created_ms\":0,\"kind\":\"gift_box\",\"code\":\"77\"}]}";
    /// <summary>
    /// One 60 Hz frame, about 0.01667 s. It is the sample step for the board loop.
    /// </summary>
    const double AmbientFrame = 1.0 / 60.0;
    /// <summary>
    /// One unclaimed 10-coin gift next to a plain message. The gift has the later created_ms (1000
    /// against 500).
    /// </summary>
    const string GiftSyncJson = "{\"messages\":[{\"id\":\"w\",\"title\":\"Welcome to gartaVan!\",\"body\":\"Have fun!\",\"created_ms\":1000,\"gift\":{\"coins\":10,\"claimed\":false}},{\"id\":\"p\",\"title\":\"Plain\",\"body\":\"x\",\"created_ms\":500}]}";
    /// <summary>
    /// Three item gifts in descending created_ms order; the last is flagged sold_out while still
    /// unclaimed.
    /// </summary>
    const string ItemGiftSyncJson = "{\"messages\":[{\"id\":\"g\",\"title\":\"Neon Pink!\",\"body\":\"For the first 500.\",\"created_ms\":3000,\"gift\":{\"coins\":50,\"item\":{\"kind\":\"skin\",\"id\":\"neon-pink\"},\"claimed\":false}},{\"id\":\"o\",\"title\":\"Gold\",\"body\":\"x\",\"created_ms\":2000,\"gift\":{\"coins\":0,\"item\":{\"kind\":\"skin\",\"id\":\"gold\"},\"claimed\":false}},{\"id\":\"s\",\"title\":\"Rush\",\"body\":\"x\",\"created_ms\":1000,\"gift\":{\"coins\":0,\"item\":{\"kind\":\"skin\",\"id\":\"rose\"},\"claimed\":false,\"sold_out\":true}}]}";
    const string InboxFriendAddJson = "{\"id\":\"f1\",\"title\":\"Sam added you as a friend\",\"body\":\"Tap to see their card.\",\"kind\":\"friend_add\",\"sender_user_id\":\"00000000-0000-4000-8000-000000000a11\",\"sender_username\":\"Sam\",\"created_ms\":2000}";
    /// <summary>
    /// Five ranked records with strictly falling scores; cycle_end matches LadderCycleEnd.
    /// </summary>
    const string LeagueIntroBoard = "{\"tier\":\"bronze\",\"cycle_end\":4102444800,\"records\":[{\"rank\":1,\"username\":\"ZedSecretOne\",\"score\":512,\"owner_id\":\"a\"},{\"rank\":2,\"username\":\"ZedSecretTwo\",\"score\":377,\"owner_id\":\"b\"},{\"rank\":3,\"username\":\"ZedSecretThree\",\"score\":251,\"owner_id\":\"c\"},{\"rank\":4,\"username\":\"ZedSecretFour\",\"score\":90,\"owner_id\":\"d\"},{\"rank\":5,\"username\":\"ZedSecretFive\",\"score\":40,\"owner_id\":\"e\"}]}";
    const string LinkTestDevice = "test-device-0123456789";
    const string LadderCycleEnd = "4102444800";
    const string ExportPresetsPath = "res://export_presets.cfg";
    /// <summary>
    /// A JSON fragment that starts with a comma so it can be appended inside a duel object. It
    /// holds two wins, a forfeited loss on level 18 and an unplayed round.
    /// </summary>
    const string StatsRounds = ",\"rounds\":[{\"level_id\":12,\"you_submitted\":true,\"opponent_submitted\":true,\"your_elapsed_ms\":41200,\"opponent_elapsed_ms\":55000,\"winner\":\"you\"},{\"level_id\":18,\"you_submitted\":false,\"opponent_submitted\":true,\"opponent_elapsed_ms\":30000,\"you_forfeit\":true,\"winner\":\"opponent\"},{\"level_id\":25,\"you_submitted\":true,\"opponent_submitted\":true,\"your_elapsed_ms\":61500,\"opponent_elapsed_ms\":70000,\"winner\":\"you\"},{\"level_id\":31}]";
    /// <summary>
    /// Fragment whose single round lacks level_id, for parsing with a field missing.
    /// </summary>
    const string MissingFieldRound = ",\"rounds\":[{\"you_submitted\":true,\"winner\":\"you\"}]";
    const string PounderId = "00000000-0000-4000-8000-0000000000b2";
    // A player card's join time, in unix seconds: 2026-09-14 12:00 UTC.
    const long SepJoined = 1789387200;
    /// <summary>
    /// xp 620 with xp_per_tier 100 lands in tier 6 (620 / 100 = 6), matching the stated tier.
    /// </summary>
    const string SeasonDocExample = """
{
  "season": {"id": 1, "name": "Arrow Rush", "active": true,
             "starts_at": 1790481600000, "ends_at": 1794114000000, "midpoint_at": 1792296000000,
             "late_price_from": 1792209600000, "week": 2, "weeks": 6, "next_week_at": 1791691200000},
  "xp": 620, "tier": 6, "xp_per_tier": 100, "tiers": 40,
  "premium": false, "founder": false, "price_tier": "full",
  "track": [{"tier": 1, "xp": 100,
             "free":    {"reward": {"kind": "coins", "amount": 25}, "state": "claimed"},
             "premium": {"reward": {"kind": "coins", "amount": 75}, "state": "needs_premium"}}],
  "quests": [{"id": "quiver_5", "title": "Claim Pawn to King 5 days", "progress": 2, "target": 5, "xp": 100, "done": false}],
  "chests": [{"week": 1, "free": [{"kind": "coins", "amount": 150}, {"kind": "tickets", "amount": 1}],
              "premium": [{"kind": "flag", "id": "italy"}], "free_state": "ready", "premium_state": "needs_premium"}]
}
""";
    /// <summary>
    /// Falls after starts_at 1790481600000 and before next_week_at 1791691200000, so it sits inside
    /// week 2 and before late_price_from.
    /// </summary>
    const long SeasonNowMs = 1791000000000;
    // The inbox checks' frozen clock: 2026-09-21 14:13:20 UTC.
    const long InboxNowMs = 1790000000000;

    const string SeasonWallet = "{\"coins\":1250,\"hearts\":3,\"shields\":0,\"heart_cap\":3,\"next_heart_in_ms\":0,\"tickets\":3}";
    const float StreakSlideSlackSec = 0.05f;
    const string VoiceDuelId = "d-voice";

    /// <summary>
    /// The synchronous families run before the awaited ones.
    /// </summary>
    private async Task CheckAmbientMotion() {
        CheckAmbientMotionFamily();
        CheckRoyalBoardLoop();
        CheckRoyalClimbPick();
        await CheckQuiverAmbientModal();
        await CheckRoyalClimbVoice();
    }

    /// <summary>
    /// The global reduced-motion flag is saved here and restored in finally, so a throwing check
    /// cannot leave it changed for later checks.
    /// </summary>
    private void CheckAmbientMotionFamily() {
        bool msb = MotionSettings.ReducedMotion;
        try {
            MotionSettings.ReducedMotion = true;
            bool clean = true;
            // Covers 12 magnitudes × about 82 time samples; reduced motion must give exact
            // identities, not just small values.
            for (int magnitude = 0; magnitude < 12; magnitude++)
                for (double t = 0; t < 30.0; t += 0.37)
                    clean = clean
                        && AmbientMotion.Sway(t, magnitude, 1f) == 0f
                        && AmbientMotion.Float(t, magnitude, 1f) == 0f
                        && AmbientMotion.Breathe(t, magnitude, 1f) == 0f
                        && AmbientMotion.BreatheGlow(t, magnitude, 1f) == 1f
                        && AmbientMotion.Glint(t, magnitude, out float gl0, 1f) == 0f && gl0 == 0f;
            Check(clean, "ambient motion: every motion is the identity (0, glow multiplier 1) under ReducedMotion");

            // With motion on, samples 60 s at 13 ms steps per seed and tracks each motion's peak.
            MotionSettings.ReducedMotion = false;
            float swayPeak = 0f, floatPeak = 0f, breathePeak = 0f, glowPeak = 0f, glowFloor = 1f;
            bool wellFormed = true;
            for (int seed = 0; seed < 12; seed++)
                for (double t = 0; t < 60.0; t += 0.013) {
                    float sway = AmbientMotion.Sway(t, seed, 1f);
                    float drift = AmbientMotion.Float(t, seed, 1f);
                    float breathe = AmbientMotion.Breathe(t, seed, 1f);
                    float glow = AmbientMotion.Glint(t, seed, out float pos, 1f);
                    swayPeak = MathF.Max(swayPeak, MathF.Abs(sway));
                    floatPeak = MathF.Max(floatPeak, MathF.Abs(drift));
                    breathePeak = MathF.Max(breathePeak, MathF.Abs(breathe));
                    glowPeak = MathF.Max(glowPeak, glow);
                    glowFloor = MathF.Min(glowFloor, glow);
                    wellFormed = wellFormed && glow >= 0f && glow <= 1f && pos >= 0f && pos <= 1f;
                    // Amount must scale Sway linearly: amount 0.5 gives half the full-amount value
                    // within 1e-6.
                    wellFormed = wellFormed
                        && MathF.Abs(AmbientMotion.Sway(t, seed, 0.5f) - sway * 0.5f) < 0.000001f;
                }
            // 2 degrees is about 0.0349 rad. The peak must not exceed it, but it must pass 95 % of
            // it (about 0.0332), so the motion really uses its range.
            Check(swayPeak <= 2f * MathF.PI / 180f + 0.00001f && swayPeak > 0.95f * 2f * MathF.PI / 180f,
                $"ambient motion: Sway stays within 2 degrees and uses them ({swayPeak * 180f / MathF.PI:0.00} deg)");
            Check(floatPeak <= 2f + 0.00001f && floatPeak > 1.9f,
                $"ambient motion: Float stays within 2 px and uses them ({floatPeak:0.00} px)");
            Check(breathePeak <= 0.03f + 0.00001f && breathePeak > 0.028f,
                $"ambient motion: Breathe stays within +/-3 % ({breathePeak:0.000})");
            // glowFloor must reach exactly 0, which proves the glint fully switches off between
            // sweeps.
            Check(wellFormed && glowPeak > 0.99f && glowFloor == 0f, "ambient motion: Glint runs 0..1, its position 0..1, and amount scales it");

            // Spread: the seeds get their own phases, not one origin moving in unison.
            int[] seeds = new[] { 40, 41, 42, 43, 61, 62, 63, 64, 65, 66, 67 };
            // Phases wrap around a cycle, so the distance is min(gap, 1 - gap). For example, 0.02
            // and 0.99 are 0.03 apart, not 0.97.
            float closest = 1f;
            for (int i = 0; i < seeds.Length; i++)
                for (int j = i + 1; j < seeds.Length; j++) {
                    float gap = MathF.Abs(AmbientMotion.Phase(seeds[i]) - AmbientMotion.Phase(seeds[j]));
                    closest = MathF.Min(closest, MathF.Min(gap, 1f - gap));
                }
            Check(closest > 0.01f, $"ambient motion: the seeds the popup uses all have their own phase (closest pair {closest:0.000} of a cycle)");
            // Seed -3 checks that negative seeds still map into [0, 1).
            Check(AmbientMotion.Phase(7) == AmbientMotion.Phase(7) &&
                AmbientMotion.Phase(-3) is var ph && ph >= 0f && ph < 1f,
                "ambient motion: a seed's phase is deterministic and inside [0, 1)");
            bool motionPhaseSpread = true;
            for (int seed = 40; seed < 43; seed++)
                motionPhaseSpread = motionPhaseSpread
                    && AmbientMotion.Sway(1.7, seed, 1f) != AmbientMotion.Sway(1.7, seed + 1, 1f)
                    && AmbientMotion.Float(1.7, seed, 1f) != AmbientMotion.Float(1.7, seed + 1, 1f);
            Check(motionPhaseSpread, "ambient motion: neighbouring seeds are at different points of the same motion at the same moment");

            // Glint's cadence: quiet most of the time, one sweep every 5-8 s.
            bool cadence = true;
            // Each seed is sampled for 80 s at 5 ms steps, which is 16000 samples. Each off-to-on
            // edge is recorded as a sweep start.
            foreach (int seed in new[] { 2, 41, 43, 99 }) {
                var starts = new System.Collections.Generic.List<double>();
                // Seeding wasLit from t = 0 keeps a sweep already lit at the start from counting
                // as a new start.
                bool wasLit = AmbientMotion.Glint(0.0, seed, out _, 1f) > 0f;
                int lit = 0, total = 0;
                for (double t = 0; t < 80.0; t += 0.005) {
                    bool isLit = AmbientMotion.Glint(t, seed, out _, 1f) > 0f;
                    if (isLit && !wasLit) starts.Add(t);
                    if (isLit) lit++;
                    total++;
                    wasLit = isLit;
                }
                // The 4.95–8.05 s bounds widen the 5–8 s cadence by the sampling slack.
                for (int i = 1; i < starts.Count; i++)
                    cadence = cadence && starts[i] - starts[i - 1] >= 4.95 && starts[i] - starts[i - 1] <= 8.05;
                // In 80 s, at most one sweep per 8 s gives about 10 starts, so 9 is the floor
                // allowed. The lit fraction must stay under 30 %.
                cadence = cadence
                    && starts.Count >= 9
                    && (double)lit / total < 0.30; // the light is OFF most of the time
            }
            Check(cadence, "ambient motion: a Glint sweep comes every 5-8 s and is at rest most of the time");
        } finally {
            MotionSettings.ReducedMotion = msb;
        }
    }

    /// <summary>
    /// Maps a board row plus fractional shift to a screen y. The top edge is 28 % of the height,
    /// and (row + shift) / 14 is squared for a perspective spread. With h = 1280, row 7 and shift
    /// 0: top = 358.4, d = 0.5, y = 358.4 + 921.6 × 0.25 = 588.8. Rows above the top clamp to d =
    /// 0.
    /// </summary>
    private static float BoardRowEdgeY(int row, float shift, float h) {
        float top = h * 0.28f;
        float d = MathF.Max(0f, (row + shift) / 14f);
        return top + (h - top) * d * d;
    }

    private void CheckRoyalBoardLoop() {
        // Central difference over one frame centred on the given time, converted to rows per
        // second.
        float SpeedAt(double seconds) {
            return MathF.Abs(AnimatedBackdrop.BoardShift(AnimatedBackdrop.PhaseAt(seconds + 0.5 / 60.0, 16f))
                - AnimatedBackdrop.BoardShift(AnimatedBackdrop.PhaseAt(seconds - 0.5 / 60.0, 16f))) / (1f / 60f);
        }
        // 2880 frames at 60 fps is 48 s, which is three 16 s loops.
        int samplesN = 2880;
        float boardPrev = AnimatedBackdrop.BoardShift(AnimatedBackdrop.PhaseAt(0.0, 16f));
        float step = 0f, maxStep = 0f;
        float[] speeds = new float[samplesN];
        for (int i = 1; i <= samplesN; i++) {
            float board = AnimatedBackdrop.BoardShift(AnimatedBackdrop.PhaseAt(i * AmbientFrame, 16f));
            // Each entry holds the per-frame shift in rows, not rows per second. Entry i is the
            // move from frame i to frame i + 1.
            speeds[i - 1] = board - boardPrev;
            step = MathF.Max(step, MathF.Abs(board - boardPrev));
            // Rows -2 to 13 include clamped rows above the top as well as the far, most stretched
            // rows.
            for (int r = -2; r <= 13; r++)
                maxStep = MathF.Max(maxStep, MathF.Abs(BoardRowEdgeY(r, board, 1280f) - BoardRowEdgeY(r, boardPrev, 1280f)));
            boardPrev = board;
        }
        Check(step < 0.007f,
            $"royal board: no frame-to-frame jump anywhere in three loops (largest step {step:0.00000} rows)");
        Check(maxStep < 1f,
            $"royal board: no row edge moves a pixel or more between frames ({maxStep:0.000} px)");
        float midSpeed = SpeedAt(4.0);
        // Speed must fall below 1 % of the speed at 4 s at the loop start, at the 8 s turnaround,
        // at the 16 s seam and at the second seam at 32 s.
        Check(SpeedAt(0.0) < midSpeed * 0.01f && SpeedAt(8.0) < midSpeed * 0.01f
            && SpeedAt(16.0) < midSpeed * 0.01f && SpeedAt(32.0) < midSpeed * 0.01f,
            $"royal board: zero speed at the reverse->forward turnaround, the forward->reverse one and the loop seam (mid-run {midSpeed:0.000} rows/s)");
        // PhaseAt must wrap to 0 at exactly one period, and BoardShift must give equal values at
        // phases 0 and 1.
        Check(AnimatedBackdrop.PhaseAt(16.0, 16f) == 0f
            && MathF.Abs(AnimatedBackdrop.BoardShift(1f) - AnimatedBackdrop.BoardShift(0f)) < 0.000001f
            && MathF.Abs(AnimatedBackdrop.BoardShift(AnimatedBackdrop.PhaseAt(15.999999, 16f)) - AnimatedBackdrop.BoardShift(0f)) < 0.000001f,
            "royal board: the last frame of a loop is the first (no seam)");

        // Frame 480 is the 8 s turnaround. The frames immediately around it are skipped because
        // their speed is near zero and its sign is unreliable.
        int turn = Godot.Mathf.RoundToInt(8.0 * 60);
        bool forwardBefore = true, reverseAfter = true, smooth = true;
        // Before the turn the board moves forward with shrinking steps; after it, it moves
        // backward with growing steps.
        for (int i = turn - 30; i < turn - 1; i++) {
            forwardBefore &= speeds[i] > 0f;
            smooth &= speeds[i + 1] < speeds[i];
        }
        for (int i = turn + 2; i < turn + 30; i++) {
            reverseAfter &= speeds[i] < 0f;
            smooth &= MathF.Abs(speeds[i + 1]) > MathF.Abs(speeds[i]);
        }
        // Frame 960 is the seam. The reverse motion slows into it, then the forward motion speeds
        // up from rest.
        int seam = Godot.Mathf.RoundToInt(16.0 * 60);
        for (int i = seam - 30; i < seam - 1; i++)
            smooth &= MathF.Abs(speeds[i + 1]) < MathF.Abs(speeds[i]);
        for (int i = seam + 2; i < seam + 30; i++)
            smooth &= speeds[i + 1] > speeds[i];
        Check(forwardBefore & reverseAfter & smooth,
            "royal board: forward eases to a stop, reverses, eases back up, with no kink at either turnaround or the seam");
    }

    private void CheckRoyalClimbPick() {
        // A fixed seed makes the 200-pick sequence repeatable between runs.
        var pick = new System.Random(11);
        string? prev = null;
        bool noRepeat = true;
        var seen = new HashSet<string>();
        for (int i = 0; i < 200; i++) {
            string next = DailyQuiverModal.PickRoyalClimbSound(pick, prev);
            noRepeat &= next != prev && DailyQuiverModal.RoyalClimbSounds.Contains(next);
            seen.Add(next);
            prev = next;
        }
        // The seen count of 3 shows every clip in RoyalClimbSounds turns up across 200 picks.
        Check(noRepeat && seen.Count == 3, $"royal climb: the pick never repeats the last clip and uses all three");

        // Resilience: a missing clip is skipped, the rest still alternate.
        var afterMissing = new HashSet<string>();
        bool skipsMissing = true;
        prev = null;
        for (int i = 0; i < 200; i++) {
            // The predicate marks "royal_climb_2" as missing, so only the other two clips may come
            // back, alternating.
            string? next = DailyQuiverModal.PickRoyalClimbSound(pick, prev, s => s == "royal_climb_2");
            skipsMissing &= next is not null && next != "royal_climb_2" && next != prev;
            // A null pick is stored as "" so it would show up as an extra set entry and fail the
            // count of 2.
            afterMissing.Add(next ?? "");
            prev = next;
        }
        Check(skipsMissing && afterMissing.Count == 2, $"royal climb: the pick skips a missing clip and still alternates the others");
        // When the predicate rejects every clip, there is nothing to pick, so the result must be
        // null.
        Check(DailyQuiverModal.PickRoyalClimbSound(pick, null, _ => true) == null, $"royal climb: with every clip missing the pick is null");
        Check(DailyQuiverModal.RoyalClimbSounds.All(s => ResourceLoader.Exists($"res://assets/sfx/{s}.ogg")),
            $"royal climb: all three clips are imported");
    }

    /// <summary>
    /// Awaits ProcessFrame n times; n of zero or less returns without yielding.
    /// </summary>
    private async System.Threading.Tasks.Task WaitFrames(int n) { for (int i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); }
}
