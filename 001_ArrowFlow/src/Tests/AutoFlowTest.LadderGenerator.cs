using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ParityDump = ArrowFlow.Tools.ParityDump;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    /// Section 6's ladder cues, pinned without a scene or the device:
    ///  - the Core's Select agrees with the rewards parity fixture's
    ///    `ladder_arrows` vectors;
    ///  - the Select promise, swept over levels 10-999: no gold arrow
    ///    is ever layer 0, and every one sits in the deepest half of
    ///    its board's layers (or the deepest available);
    ///  - gold pays 10 points each, once per level, and its tap sound
    ///    rotates through three distinct files under assets/sfx;
    ///  - Softcore and Daily boards carry none;
    ///  - the rim is sized to its own gold core, and with Reduce Motion
    ///    it freezes at a constant width;
    ///  - every skin's ink keeps its distance from the chosen gold.
    private void CheckLadderArrows()
    {
        // Reads the rewards parity fixture from the server test data, so client selection and the
        // server-side vectors are checked against one file.
        var fixture = (Godot.Collections.Dictionary)Json.ParseString(File.ReadAllText(ProjectSettings.GlobalizePath(
            "res://server/nakama-go/testdata/rewards_parity.json")));
        // The points value is pinned here and again through PointsForClear below, so the fixture
        // and the Core must both say 10.
        Check((int)fixture["points_per_gold_arrow"] == 10,
            "ladder: fixture points_per_gold_arrow matches Core");
        var vectors = (Godot.Collections.Array)fixture["ladder_arrows"];
        // An empty ladder_arrows list would make the loop below pass without checking anything, so
        // its absence fails explicitly.
        Check(vectors.Count > 0, "ladder: fixture lists ladder rows");
        foreach (Variant row in vectors)
        {
            var r = (Godot.Collections.Dictionary)row;
            int levelId = (int)r["level_id"];
            string mode = (string)r["mode"];
            bool daily = (bool)r["daily"];
            var want = ((Godot.Collections.Array)r["gold"]).Select(g => (int)g).ToArray();
            // Daily rows rebuild the board from the row's own seed with generator V4, while other
            // rows take the authored level for that id.
            Level level = daily
                ? LevelGenerator.GenerateLevel(levelId, (int)r["seed"], LevelGenerator.GeneratorVersion.V4)
                : AuthoredLevels.GetLevel(levelId);
            // The fixture's "hardcore" maps to RunMode.Hardcore, and every other mode string maps to
            // Softcore, so an unknown mode value is read as Softcore.
            int[] got = LadderArrows.Select(level, mode == "hardcore" ? RunMode.Hardcore : RunMode.Softcore, daily);
            // A row passes only if the board has the fixture's arrow count and the picked ids
            // match in the same order, so an equal set in another order still fails.
            Check(level.Arrows.Count == (int)r["arrow_count"] && got.SequenceEqual(want),
                $"ladder: level {levelId} {mode}{(daily ? " daily" : "")} picks [{string.Join(",", want)}]");
        }

        // The sweep: peel everything that can move now, one layer per
        // wave. An empty wave means the board is stuck.
        bool landsNeverLayerZero = true;
        bool landsDeep = true;
        bool deterministic = true;
        int fallbacks = 0;
        // Sweeps authored levels 10 through 999, 990 boards; layer maps each arrow id to the wave
        // in which it became movable, so layer 0 arrows are free at the start.
        for (int id = 10; id <= 999; id++)
        {
            Level level = AuthoredLevels.GetLevel(id);
            var layer = new Dictionary<int, int>();
            Grid grid = level.CreateGrid();
            // Each generation removes every currently movable arrow at once, so an arrow's layer
            // is the number of waves that must clear before it can leave.
            for (int generation = 0; !grid.IsEmpty; generation++)
            {
                var wave = grid.MovableIds();
                // A stuck board breaks out of the peeling and is counted against the layer-zero
                // check.
                if (wave.Count == 0) { landsNeverLayerZero = false; break; }
                foreach (int pieceId in wave)
                {
                    layer[pieceId] = generation;
                    grid.Remove(pieceId);
                }
            }
            int maxLayer = layer.Values.Max();
            // The deep threshold is half the layer count rounded down, never below 2: maxLayer 7
            // gives (7 + 1) / 2 = 4, while maxLayer 2 gives 3 / 2 = 1, raised to 2.
            int threshold = System.Math.Max(2, (maxLayer + 1) / 2);
            // Fewer than three arrows at or above the threshold means the deep half cannot supply
            // three picks, and the board is counted as a fallback.
            int candidates = layer.Values.Count(l => l >= threshold);
            int[] picks = LadderArrows.Select(level, RunMode.Hardcore, false);
            // Picks are recomputed from a second GetLevel call for the same id; any difference
            // clears deterministic for the whole sweep.
            deterministic &= picks.SequenceEqual(LadderArrows.Select(AuthoredLevels.GetLevel(id), RunMode.Hardcore, false));
            // A board whose arrows all sit in layer 0 (maxLayer 0) is exempt, since it has no
            // deeper layer to choose from.
            landsNeverLayerZero &= picks.All(g => layer[g] > 0 || maxLayer == 0);
            if (candidates < 3)
            {
                fallbacks++;
            }
            // floor is the layer of the picks.Length-th deepest arrow: with layers sorted as 5, 5,
            // 4, 3 and three picks, floor is 4.
            int floor = layer.Values.OrderByDescending(l => l).ElementAt(picks.Length - 1);
            // A pick passes if it reaches the threshold or, only on fallback boards, if it is no
            // shallower than floor.
            landsDeep &= picks.All(g => layer[g] >= threshold || (layer[g] >= floor && candidates < 3));
        }
        Check(landsNeverLayerZero, "ladder: no gold arrow is ever layer 0 on levels 10-999");
        Check(landsDeep, "ladder: every gold arrow is in the deepest half of its board's layers (or the deepest available)");
        Check(deterministic, "ladder: the same board always shows the same gold");
        // Passes while fallbacks is at most 49, since 49 × 20 = 980 is below 999 and 50 × 20 =
        // 1000 is not.
        Check(fallbacks * 20 < 999, $"ladder: the deepest-available fallback is rare ({fallbacks} boards)");

        // The layering, pinned on one board: a stack of four arrows
        // facing up is four waves.
        var stack = new Level(10, 0, 1, 8, GameMode.Casual,
            Enumerable.Range(0, 4).Select(i => new ArrowPath(i,
                new[] { new GridPos(0, 2 * i), new GridPos(0, 2 * i + 1) })));
        // Arrows sit end to end in column 0, arrow i on rows 2i and 2i + 1, and the check expects
        // arrow i in layer i.
        Dictionary<int, int> layers = LadderArrows.Layers(stack);
        Check(Enumerable.Range(0, 4).All(i => layers[i] == i),
            "ladder layers: a stack of four facing up is layers 0,1,2,3");
        // On the same stack, under every level id: gold is never
        // arrow 0, the free one, and prefers the deepest layers.
        bool stackFree = true;
        // Level ids 10 to 69 reuse the same four arrows, so only the id changes; accepted outcomes
        // are exactly [1,2,3], exactly [2,3], or any single arrow other than 0.
        for (int ring = 10; ring < 70; ring++)
        {
            int[] picks = LadderArrows.Select(
                new Level(ring, 0, 1, 8, GameMode.Casual, stack.Arrows), RunMode.Hardcore, false);
            stackFree &= picks.Length >= 1
                && !picks.Contains(0)
                && (picks.Length == 3 && picks.SequenceEqual(new[] { 1, 2, 3 })
                    || picks.Length == 2 && picks.SequenceEqual(new[] { 2, 3 })
                    || picks.Length == 1);
        }
        Check(stackFree, "ladder: on a stacked board gold is never the free arrow, and prefers the deepest");
        // Two gold arrows pay 20 with the second argument false and nothing with it true, which
        // the check reads as the once-per-level rule.
        Check(LadderArrows.PointsForClear(2, false) == 20 && LadderArrows.PointsForClear(2, true) == 0,
            "ladder points: gold arrows pay 10 each, once per level");

        // The gold tap rotation: three distinct sounds that wrap, never
        // repeating back to back, each one a real file.
        {
            var sounds = new List<string>();
            // Seven taps, indices 0 to 6, run past two wraps of a three-sound rotation, so
            // positions 3 and 6 must repeat position 0.
            for (int tap = 0; tap < 7; tap++)
            {
                sounds.Add(LevelScene.NextGoldTapSound(tap));
            }
            Check(sounds.Take(3).Distinct().Count() == 3, "gold tap: the rotation gives three distinct sounds");
            Check(sounds[3] == sounds[0] && sounds[6] == sounds[3], "gold tap: the rotation wraps after three");
            bool neverRepeats = true;
            // Comparing each sound with its predecessor includes the step from index 2 to 3, where
            // the rotation wraps.
            for (int i = 1; i < sounds.Count; i++)
            {
                neverRepeats &= sounds[i] != sounds[i - 1];
            }
            Check(neverRepeats, "gold tap: no sound ever follows itself, including across the wrap");
            Check(sounds.All(name => File.Exists(ProjectSettings.GlobalizePath("res://assets/sfx/" + name + ".wav"))),
                "gold tap: every sound the rotation names is a file that exists");
        }
        // Level 15 is tried as Softcore non-daily and as Hardcore with the daily flag set; both
        // must yield no picks.
        Check(LadderArrows.Select(AuthoredLevels.GetLevel(15), RunMode.Softcore, false).Length == 0
              && LadderArrows.Select(AuthoredLevels.GetLevel(15), RunMode.Hardcore, true).Length == 0,
            "gold tap: Softcore and Daily boards carry no gold arrows, so the feedback cannot fire there");

        // The rim is counted against its own core, so its share of the
        // silhouette is constant.
        const float phoneCore = 4.96f;
        const float hduiCore = 2.8799999f;
        // Both rims use time 0 and the third argument true, the setting used below for reduced
        // motion, so the pulse phase cannot skew the comparison.
        float rimPhone = ArrowVisual.LadderRimWidth(phoneCore, 0d, true);
        float rimHdui = ArrowVisual.LadderRimWidth(hduiCore, 0d, true);
        // Equal rim-to-core ratios on a 4.96 and a 2.88 core show the rim is a fixed fraction of
        // the core rather than a fixed width.
        Check(rimPhone > rimHdui && Godot.Mathf.IsEqualApprox(rimPhone / phoneCore, rimHdui / hduiCore),
            "ladder rim: the rim scales with the stroke, so its share of the silhouette is constant");
        Check(rimHdui > 0f && rimHdui < hduiCore,
            "ladder rim: the rim never vanishes and never outgrows the gold core it outlines");

        // The pulse stays strictly between zero (the colour-blind cue's
        // floor) and the core; reduced motion lands on a constant
        // mid-breath width.
        float pulseMin = float.MaxValue, pulseMax = float.MinValue;
        // Samples about 600 points over 12 seconds at 0.02 s steps with the pulse on, keeping the
        // narrowest and widest rim seen.
        for (double t = 0d; t < 12d; t += 0.02)
        {
            float w = ArrowVisual.LadderRimWidth(hduiCore, t, false);
            pulseMin = Godot.Mathf.Min(pulseMin, w);
            pulseMax = Godot.Mathf.Max(pulseMax, w);
        }
        Check(pulseMin > 0f, "ladder rim: the pulse never takes the rim to zero — the colour-blind cue always survives");
        Check(pulseMax > pulseMin && pulseMax <= hduiCore,
            "ladder rim: the pulse breathes and still never outgrows the gold core");
        // On the 2.88 core these ratios put the pulse between about 0.35 (0.12 × 2.88) and 0.86
        // (0.30 × 2.88).
        Check(Godot.Mathf.IsEqualApprox(pulseMin / hduiCore, 0.12f)
              && Godot.Mathf.IsEqualApprox(pulseMax / hduiCore, 0.30f),
            "ladder rim: the pulse stays inside its two tuning constants");
        float reducedRim = ArrowVisual.LadderRimWidth(hduiCore, 0d, true);
        // Reduced motion must give the same width at time 0 and time 7.3, and that width must lie
        // strictly inside the sampled pulse range.
        Check(Godot.Mathf.IsEqualApprox(reducedRim, ArrowVisual.LadderRimWidth(hduiCore, 7.3, true))
              && reducedRim > pulseMin && reducedRim < pulseMax,
            "ladder rim: reduced motion freezes the rim at a constant mid-breath width");

        // A resting arrow keeps its shaft array frame to frame; a
        // travelling one refills the same array.
        {
            // A three-cell arrow is built directly, outside any scene, so its geometry can be
            // driven by hand.
            var arrow = new ArrowVisual(new ArrowPath(0, new[] { new GridPos(2, 0), new GridPos(1, 0), new GridPos(0, 0) }),
                48f, Vector2.Zero, 4, 1, Colors.White, true, null, null, null);
            arrow.UpdateGeometry(10f, 6f);
            // first keeps the array reference and firstTip a copy of its first point, so later
            // checks can tell a reused array from a rebuilt one and a moved tip from a still one.
            Vector2[] first = arrow.ShaftForTest;
            Vector2 firstTip = first[0];

            arrow.UpdateGeometry(10f, 6f);
            // For arrays, == compares references, so this passes only when the very same Vector2[]
            // instance comes back.
            Check(first == arrow.ShaftForTest && first[0] == firstTip,
                "gold arrow: a resting arrow reuses its shaft instead of rebuilding it every frame");
            // BeginExit switches the arrow into travel, which is what makes the next geometry
            // update rewrite the shaft points.
            arrow.BeginExit(false);
            // One 0.05 s step is enough to move the tip off its resting position, so a
            // refill can be seen.
            arrow.Step(0.05f);
            arrow.UpdateGeometry(10f, 6f);
            // The same instance with a different first point shows the existing array was refilled
            // in place.
            Check(first == arrow.ShaftForTest && first[0] != firstTip,
                "gold arrow: a travelling arrow refills the same shaft array (no per-frame allocation)");
            // The arrow was never added to a tree, so Free is what releases it here.
            arrow.Free();
        }

        // Ladder gold on every skin a player can hold, light and dark:
        // a skin with a fixed stroke is checked on that ink, the rest on
        // both route styles. A skin whose ink fails against coin gold
        // keeps the money green instead, with a stricter distance.
        bool allClear = true;
        bool greenReached = false;
        foreach (ArrowSkin skin in ArrowSkin.Catalog)
        {
            // A skin with a FixedStroke is checked against that single colour; every other skin
            // against both the light and the dark route stroke.
            Color[] inks = skin.FixedStroke is Color fixedStroke
                ? new[] { fixedStroke }
                : new[] { RouteStyleLight.Stroke, RouteStyleDark.Stroke };
            foreach (Color ink in inks)
            {
                // Item1 is the ladder colour LadderStyle picks for this ink; equality with Green
                // marks that the fallback was taken.
                Color gold = LadderStyle.For(ink).Item1;
                bool green = gold == LadderStyle.Green;
                greenReached |= green;
                float deltaE = LadderStyle.DeltaE2000(ink, gold);
                // Green must clear ΔE 25 against the ink, coin gold only 15.
                allClear &= green ? deltaE >= 25f : deltaE >= 15f;
            }
        }
        Check(allClear, "ladder color: every skin clears ΔE 15 against gold or 25 against green");
        Check(greenReached, "ladder color: the money-green fallback is reachable (the Gold skin trips it)");
        Check(LadderStyle.For(new Color("#E0B84C")).Item1 == LadderStyle.Green, "ladder color: the Gold skin falls back to money green");
        Check(LadderStyle.For(RouteStyleDark.Stroke).Item1 == LadderStyle.Gold, "ladder color: the default dark arrow keeps coin gold");
        Check(LadderStyle.For(new Color("#7C9A54")).Item1 == LadderStyle.Gold, "ladder color: the Moss skin keeps coin gold");
        // ΔE sanity: same colour is 0.
        Check(LadderStyle.DeltaE2000(LadderStyle.Gold, LadderStyle.Gold) < 0.001f,
            "ladder color: ΔE of a color with itself is 0");
        // Pins that the coin card's gold falls under the ΔE 15 bar against the dark default
        // stroke, so it could not pass the rule checked above.
        Check(LadderStyle.DeltaE2000(RouteStyleDark.CardGoldTop, RouteStyleDark.Stroke) < 15f,
            "ladder color: the coin's disc gold would NOT have read against the dark default arrow");
    }

    /// <summary>
    /// Checks baked boards against generator output by SHA-256 fingerprint and a goldens file, the
    /// fallback when baked data is absent, and rejection of altered, re-versioned or truncated
    /// bytes.
    /// </summary>
    private void CheckBoardFingerprints()
    {
        // Only an InvalidDataException counts as rejection; a successful read returns false, and
        // any other exception type escapes the check.
        bool rejects(byte[] data) { try { BakedBoards.Read(data); return false; } catch (InvalidDataException) { return true; } }

        // The message carries the load error text, or "ok" when there is none.
        Check(AuthoredLevels.BakedLoadError == null, "baked boards: embedded data loads (" + (AuthoredLevels.BakedLoadError ?? "ok") + ")");
        var goldens = ParityDump.BoardFingerprint.ParseGoldens(File.ReadAllLines(ProjectSettings.GlobalizePath("res://tests/fixtures/board-fingerprints.txt")));
        // Keys are the level keys for levels 1 to 30 plus one daily key built from the first entry
        // of DailyDates.
        foreach (var key in Enumerable.Range(1, 30).Select(ParityDump.BoardFingerprint.LevelKey).Append("daily:" + ParityDump.BoardFingerprint.DailyDates[0]))
        {
            // The fingerprint is the SHA-256 hex of the key's canonical board text; only its first
            // 12 characters appear in the message.
            string hash = ParityDump.BoardFingerprint.Sha256Hex(ParityDump.BoardFingerprint.CanonicalText(key, ParityDump.BoardFingerprint.Build(key)));
            string want;
            // A key absent from the goldens file fails through TryGetValue rather than throwing.
            Check(goldens.TryGetValue(key, out want) && hash == want,
                $"board parity {key}: fingerprint matches the sidecar golden (got {hash[..12]})");
            // Only level keys also fingerprint BuildBaked, which must equal the same golden as the
            // generator output.
            if (ParityDump.BoardFingerprint.IsLevelKey(key))
            {
                string sidecar = ParityDump.BoardFingerprint.Sha256Hex(ParityDump.BoardFingerprint.CanonicalText(key, ParityDump.BoardFingerprint.BuildBaked(key)));
                Check(sidecar == want, $"baked boards {key}: baked board matches the generator golden (got {sidecar[..12]})");
            }
        }

        // Passing null as the baked data makes GetLevel build level 7 without it, which must match
        // V4 with seed 0.
        Level noBaked = AuthoredLevels.GetLevel(7, null, "test: no baked data");
        Check(ParityDump.BoardFingerprint.CanonicalText("level:7", noBaked)
              == ParityDump.BoardFingerprint.CanonicalText("level:7", LevelGenerator.GenerateLevel(7, 0, LevelGenerator.GeneratorVersion.V4)),
            "baked boards: missing data falls back to the generator");
        // Writes a two-board file from levels 1 and 2 (V4, seed 0) for the round-trip and
        // corruption cases.
        byte[] written = BakedBoards.Write(new[]
        {
            LevelGenerator.GenerateLevel(1, 0, LevelGenerator.GeneratorVersion.V4),
            LevelGenerator.GenerateLevel(2, 0, LevelGenerator.GeneratorVersion.V4),
        });
        // Read-back is compared only by level 2's arrow count.
        Check(BakedBoards.Read(written).Get(2).Arrows.Count == LevelGenerator.GenerateLevel(2, 0, LevelGenerator.GeneratorVersion.V4).Arrows.Count,
            "baked boards: a written file reads back");
        // Each corruption works on a clone, so written stays intact for the next case.
        var mangled = (byte[])written.Clone();
        // XOR with 0xFF flips every bit of one byte, which the check expects to surface as a
        // SHA-256 mismatch.
        mangled[10] ^= 0xFF;
        Check(rejects(mangled), "baked boards: SHA-256 mismatch is rejected");
        var bumped = (byte[])written.Clone();
        // Raises byte 6 by one, which the check expects Read to see as a different boards_version.
        bumped[6]++;
        Check(rejects(bumped), "baked boards: another boards_version is rejected");
        // The range slice keeps the first half of the bytes, e.g. 37 of 75.
        Check(rejects(written[..(written.Length / 2)]), "baked boards: truncated file is rejected");
    }

    /// <summary>
    /// Generates each of six named shapes at 10 and 14 arrows with lengths 3 to 7, twelve boards,
    /// and checks count, solvability and a single connected cluster.
    /// </summary>
    private void CheckGeneratorShapes()
    {
        foreach (string shape in new[] { "Circle", "Triangle", "Diamond", "Hexagon", "Plus", "Cross" })
        {
            foreach (var (count, minLen, maxLen) in new[] { (10, 3, 7), (14, 3, 7) })
            {
                // Cross at 14 arrows gets an attempt budget of 885 instead of 900.
                int budget = shape == "Cross" && count == 14 ? 885 : 900;
                Level level = LevelGenerator.GenerateFromShape(shape, budget, count, minLen, maxLen, 0);
                // A null level means no board was found within the budget; the remaining checks
                // are skipped for that case.
                Check(level is not null, $"generator shape {shape} (count={count}): a level was found within the attempt budget");
                if (level is not null)
                {
                    Check(level.Arrows.Count == count, $"generator shape {shape} (count={count}): piece count matches request (got {level.Arrows.Count})");
                    Grid grid = level.CreateGrid();
                    Check(BoardSolver.Solvable(grid), $"generator shape {shape} (count={count}): board is solvable");
                    Check(IsSingleCluster(grid), $"generator shape {shape} (count={count}): occupied cells form one connected cluster");
                }
            }
        }
    }

    /// <summary>
    /// Each V2 board must follow the count formula, be solvable, form one cluster, repeat under the
    /// same seed and change under seed 1.
    /// </summary>
    private void CheckGeneratorV2()
    {
        foreach (int id in new[] { 1, 5, 10, 14, 15, 16, 20, 25, 33, 50, 75, 100, 150, 200 })
        {
            Level level = LevelGenerator.GenerateLevel(id, 0, LevelGenerator.GeneratorVersion.V2);
            // min(3 + id, 36): level 5 expects 8 arrows, and level 33 and above cap at 36.
            int expected = System.Math.Min(3 + id, 36);
            Check(level.Arrows.Count == expected, $"generator v2 L{id}: piece count matches formula (got {level.Arrows.Count}, expected {expected})");
            Grid grid = level.CreateGrid();
            Check(BoardSolver.Solvable(grid), $"generator v2 L{id}: board is solvable");
            Check(IsSingleCluster(grid), $"generator v2 L{id}: occupied cells form one connected cluster");
            Level again = LevelGenerator.GenerateLevel(id, 0, LevelGenerator.GeneratorVersion.V2);
            Check(ParityDump.BoardFingerprint.CanonicalText("v2:" + id, level) == ParityDump.BoardFingerprint.CanonicalText("v2:" + id, again),
                $"generator v2 L{id}: same (levelId, seed) reproduces the identical board");
            Level otherSeed = LevelGenerator.GenerateLevel(id, 1, LevelGenerator.GeneratorVersion.V2);
            Check(ParityDump.BoardFingerprint.CanonicalText("v2:" + id, level) != ParityDump.BoardFingerprint.CanonicalText("v2:" + id + ":s1", otherSeed),
                $"generator v2 L{id}: a different seed does not reproduce the same board");
        }
        // Average turns per arrow on level 20 under V2, counted by BoardDifficulty.CountTurns; the
        // check needs at least 1.
        double turns = LevelGenerator.GenerateLevel(20, 0, LevelGenerator.GeneratorVersion.V2).Arrows.Average(BoardDifficulty.CountTurns);
        Check(turns >= 1d, $"generator v2 L20: average turns/arrow beats V1's own number (got {turns:0.00}, V1 measured 0.87)");
    }

    /// <summary>
    /// Repeats the V2 count, solvability and reproducibility checks for V3 on twelve ids, without
    /// the cluster check, and also collects board fill.
    /// </summary>
    private void CheckGeneratorV3()
    {
        var fills = new List<double>();
        foreach (int id in new[] { 1, 5, 10, 14, 15, 16, 20, 25, 33, 50, 75, 100 })
        {
            Level level = LevelGenerator.GenerateLevel(id, 0, LevelGenerator.GeneratorVersion.V3);
            int expected = System.Math.Min(3 + id, 36);
            Check(level.Arrows.Count == expected, $"generator v3 L{id}: piece count matches formula (got {level.Arrows.Count}, expected {expected})");
            Grid grid = level.CreateGrid();
            Check(BoardSolver.Solvable(grid), $"generator v3 L{id}: board is solvable");
            Level again = LevelGenerator.GenerateLevel(id, 0, LevelGenerator.GeneratorVersion.V3);
            Check(ParityDump.BoardFingerprint.CanonicalText("v3:" + id, level) == ParityDump.BoardFingerprint.CanonicalText("v3:" + id, again),
                $"generator v3 L{id}: same (levelId, seed) reproduces the identical board");
            Level otherSeed = LevelGenerator.GenerateLevel(id, 1, LevelGenerator.GeneratorVersion.V3);
            Check(ParityDump.BoardFingerprint.CanonicalText("v3:" + id, level) != ParityDump.BoardFingerprint.CanonicalText("v3:" + id + ":s1", otherSeed),
                $"generator v3 L{id}: a different seed does not reproduce the same board");
            int cells = level.Arrows.Sum(a => a.Cells.Count);
            // Fill is the percentage of board cells covered by arrows: 40 cells on an 8 × 8 board
            // gives 62.5.
            fills.Add(100d * cells / (level.Width * level.Height));
        }
        double fill = fills.Average();
        // The 65% bar applies to the mean over the twelve levels, so a single board may fall below
        // it.
        Check(fill >= 65d, $"generator v3: average fill% beats V1/V2's own numbers (got {fill:0.0}, V1 55.5, V2 57.9)");
    }

    /// <summary>
    /// Builds two masks by hand and checks that GenerateFromMask finds a solvable board on each.
    /// </summary>
    private void CheckGenerateFromMask()
    {
        // Every cell of the 8 by 6 mask is on, so it is a plain 48-cell rectangle.
        var rect = new bool[8, 6];
        for (int x = 0; x < 8; x++)
            for (int y = 0; y < 6; y++)
                rect[x, y] = true;
        // The 8 argument is the arrow count the check below expects the board to use.
        Level board = LevelGenerator.GenerateFromMask(rect, 0, 40, 8, 0);
        Check(board is not null, "GenerateFromMask: a plain rectangular mask finds a board");
        if (board is not null)
        {
            Check(BoardSolver.Solvable(board.CreateGrid()), "GenerateFromMask: rectangular mask board is solvable");
            Check(board.Arrows.Count == 8, $"GenerateFromMask: rectangular mask uses the requested arrow count (got {board.Arrows.Count})");
            Level again = LevelGenerator.GenerateFromMask(rect, 0, 40, 8, 0);
            Check(again is not null && ParityDump.BoardFingerprint.CanonicalText("mask:rect", board) == ParityDump.BoardFingerprint.CanonicalText("mask:rect", again),
                "GenerateFromMask: same mask/seed/difficulty reproduces the identical board");
        }

        // All 49 cells except the centre (3,3) are on, giving a 48-cell ring with one hole.
        var annulus = new bool[7, 7];
        for (int x = 0; x < 7; x++)
            for (int y = 0; y < 7; y++)
                annulus[x, y] = x != 3 || y != 3;
        // Passes null where the rectangle passed 8, so no arrow count is fixed for the ring.
        Level ring = LevelGenerator.GenerateFromMask(annulus, 0, 30, null, 0);
        Check(ring is not null, "GenerateFromMask: an annulus (mask with a hole) finds a board");
        if (ring is not null)
        {
            Check(BoardSolver.Solvable(ring.CreateGrid()), "GenerateFromMask: annulus mask board is solvable");
        }
    }

    /// <summary>
    /// Checks V4 on ten ids for solvability, the 16 by 24 cap and seed behaviour, then aggregate
    /// turns and coverage, then an extra-seed solvability sweep.
    /// </summary>
    private void CheckGeneratorV4()
    {
        var version = LevelGenerator.GeneratorVersion.V4;
        var turns = new List<double>();
        var coverage = new List<double>();
        foreach (int id in new[] { 1, 5, 10, 20, 30, 50, 100, 250, 500, 999 })
        {
            Level level = LevelGenerator.GenerateLevel(id, 0, version);
            Check(BoardSolver.Solvable(level.CreateGrid()), $"generator v4 L{id}: board is solvable");
            Check(level.Width <= 16 && level.Height <= 24, $"generator v4 L{id}: board fits the 16x24 phone cap (got {level.Width}x{level.Height})");
            Level again = LevelGenerator.GenerateLevel(id, 0, version);
            Check(ParityDump.BoardFingerprint.CanonicalText("v4:" + id, level) == ParityDump.BoardFingerprint.CanonicalText("v4:" + id, again),
                $"generator v4 L{id}: same (levelId, seed) reproduces the identical board");
            Level otherSeed = LevelGenerator.GenerateLevel(id, 1, version);
            Check(ParityDump.BoardFingerprint.CanonicalText("v4:" + id, level) != ParityDump.BoardFingerprint.CanonicalText("v4:" + id, otherSeed),
                $"generator v4 L{id}: a different seed does not reproduce the same board");
            // Turns are averaged over ids 30 and up: 30, 50, 100, 250, 500 and 999.
            if (id >= 30)
            {
                turns.Add(level.Arrows.Average(BoardDifficulty.CountTurns));
            }
            // Coverage uses ids 1, 5 and 10 and is a fraction, not a percentage, so the bar below
            // is 0.9.
            if (id <= 10)
            {
                coverage.Add((double)level.Arrows.Sum(a => a.Cells.Count) / (level.Width * level.Height));
            }
        }
        double averageTurns = turns.Average();
        Check(averageTurns >= 2.5, $"generator v4: turns/arrow from L30 meets the 2.5 target (got {averageTurns:0.00})");
        double averageCoverage = coverage.Average();
        Check(averageCoverage >= 0.9, $"generator v4: early rectangle boards are at least 90% covered (got {averageCoverage:P0})");
        int unsolvable = 0;
        // Seeds 2 to 5 and ids 25, 100, 175, 250, 325 and 400 give 24 extra boards, all of which
        // must be solvable.
        for (int seed = 2; seed < 6; seed++)
        {
            for (int id = 25; id <= 400; id += 75)
            {
                if (!BoardSolver.Solvable(LevelGenerator.GenerateLevel(id, seed, version).CreateGrid()))
                {
                    unsolvable++;
                }
            }
        }
        Check(unsolvable == 0, $"generator v4: every board across the extra-seed sweep is solvable ({unsolvable} were not)");
    }
}
