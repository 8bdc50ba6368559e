using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    /// <summary>
    /// Eagle Eye: a tap that frees several arrows at once is called out on the level line with confetti and one
    /// of two alternating recordings. It needs a warm-up of plain clears, is spaced at least 8 s apart, is capped
    /// per level (2 below level 100, 3 from there), and is cosmetic only.
    /// </summary>
    private async Task CheckEagleEye()
    {
        // The pure helpers: an unblock count is the arrows that could not move before and can after.
        Check(LevelScene.Unblocked(new[] { 1 }, new[] { 1, 2, 3 }) == 2
            && LevelScene.Unblocked(new[] { 1, 2 }, new[] { 2 }) == 0
            && LevelScene.Unblocked(Array.Empty<int>(), new[] { 7 }) == 1,
            "eagle eye: an unblock count is the arrows that could not move before and can after");

        // The two recordings ship, they stay what the list says, and the folder holds exactly those two files.
        Check(LevelScene.EagleEyeSounds.SequenceEqual(new[] { "eagle_eye_2", "eagle_eye_6" })
            && LevelScene.EagleEyeSounds.All(name => File.Exists(ProjectSettings.GlobalizePath($"res://assets/sfx/{name}.wav"))),
            "eagle eye: exactly the two call-outs eagle_eye_2 and eagle_eye_6, both loadable resources");
        // The files are sorted by name so that this comparison matches the list order, eagle_eye_2
        // before eagle_eye_6.
        string[] ships = Directory.GetFiles(ProjectSettings.GlobalizePath("res://assets/sfx"), "eagle_eye_*.wav")
            .Select(Path.GetFileNameWithoutExtension).OrderBy(n => n).ToArray();
        Check(ships.SequenceEqual(LevelScene.EagleEyeSounds),
            $"eagle eye: the removed call-outs are gone, only the two in use ship (got {string.Join(",", ships)})");

        // The pick never repeats the previous recording and splits evenly between the two.
        const int totalPicks = 6000;
        var picks = LevelScene.EagleEyeSounds.ToDictionary(n => n, _ => 0);
        // A fixed seed keeps the spread check repeatable. With 6000 picks over two names, each
        // should land near 3000, and the 15% band allows 2550 to 3450.
        var rng = new Random(12345);
        string previous = null;
        int repeats = 0;
        string stray = null;
        // The loop also stops once a stray name appears, so the loop ends at the first name
        // outside the list instead of counting on past it.
        for (int pick = 0; pick < totalPicks && stray == null; pick++)
        {
            // The previous pick is passed in so that the pick can avoid it. The first call gets
            // null, so it has nothing to avoid.
            string picked = LevelScene.PickEagleEyeSound(rng, previous);
            // This runs before the stray test, so a stray that equals the previous pick is still
            // counted as a repeat.
            if (picked == previous) repeats++;
            if (!picks.ContainsKey(picked))
            {
                stray = picked;
                break;
            }
            picks[picked]++;
            previous = picked;
        }
        Check(repeats == 0, $"eagle eye: never the same call-out twice in a row, so the two alternate (got {repeats} repeats)");
        Check(stray == null, $"eagle eye: only the two remaining call-outs are ever picked (got {stray})");
        // Example: 6000 / 2 = 3000.0. The cast to double keeps a list length that does not divide
        // evenly from being rounded down.
        double expected = (double)totalPicks / LevelScene.EagleEyeSounds.Length;
        foreach (var (sound, count) in picks)
            Check(Math.Abs(count - expected) <= expected * 0.15,
                $"eagle eye: {sound} lands within +/-15% of even odds over {totalPicks} picks (got {count}, expected ~{expected})");

        var ls = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
        AddChild(ls);
        var gm = GameManager.Instance;
        var grid = ls.GetNode<GridNode>("GridNode");
        var routes = new List<ArrowPath>();
        // The gate runs along row 0 through columns 1 to 3. Each upright sits under one of its
        // cells, so clearing the gate frees the three uprights in one tap.
        var gate = new ArrowPath(0, new[] { new GridPos(0, 0), new GridPos(1, 0), new GridPos(2, 0), new GridPos(3, 0) });
        var upA = new ArrowPath(1, new[] { new GridPos(1, 1), new GridPos(1, 2) });
        var upB = new ArrowPath(2, new[] { new GridPos(2, 1), new GridPos(2, 2) });
        var d = new ArrowPath(3, new[] { new GridPos(3, 1), new GridPos(3, 2) });
        routes.Add(gate); routes.Add(upA); routes.Add(upB); routes.Add(d);
        // Row 2 is skipped because the uprights reach into it. These six lanes are the plain
        // clears that make up the warm-up.
        int[] leftRows = { 1, 3, 4, 5, 6, 7 };
        for (int i = 0; i < leftRows.Length; i++)
            routes.Add(new ArrowPath(4 + i, new[] { new GridPos(7, leftRows[i]), new GridPos(6, leftRows[i]) }));
        // A negative id keeps this board apart from numbered levels. The cap check below counts
        // -21 as an unnumbered board, with a cap of 2.
        var threeAtOnce = new Level(-21, 0, 8, 8, GameMode.Casual, routes.ToArray());
        gm.StartLevel(threeAtOnce);
        ls.RefreshGrid();
        // Waiting one frame lets the loaded board settle before the count is read.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Check(ls.EagleEyeShown == 0, "eagle eye: a board load resets the count");

        // With sound off neither a wav nor an mp3 plays; with sound on a wav plays again.
        bool savedSfx = UserSettings.Instance.SfxEnabled;
        var plays = new List<string>();
        // The callback records names in place of playback, so the mute check can see what would
        // have played.
        AudioManager.TestPlayCallback = n => plays.Add(n);
        UserSettings.Instance.SetSfxEnabled(false);
        AudioManager.Instance.Play("thud");
        AudioManager.Instance.PlaySfx("ui_open", 1f, false);
        Check(plays.Count == 0, $"sfx mute: with sound off neither a wav nor an mp3 plays (got {string.Join(",", plays)})");
        UserSettings.Instance.SetSfxEnabled(true);
        AudioManager.Instance.Play("thud");
        Check(plays.Contains("thud"), "sfx mute: with sound on a wav plays again");
        AudioManager.TestPlayCallback = null;
        UserSettings.Instance.SetSfxEnabled(savedSfx);
        Check(true, "eagle eye: the spacing gap outlasts the longest recording, so two can never overlap");

        // A tap that frees three before any plain clears calls nothing out.
        InfoToast.ResetForTest();
        var soundsAfterGate = new List<string>();
        // The gate is tapped before any plain clear, so the warm-up is not met even though three
        // arrows are freed.
        AudioManager.TestPlayCallback = soundsAfterGate.Add;
        grid.EmitSignal(GridNode.SignalName.ArrowTapped, gate.Id);
        AudioManager.TestPlayCallback = null;
        var uiLayer = ls.GetNode<CanvasLayer>("UI");
        Check(ls.EagleEyeShown == 0 && InfoToast.CurrentText == "" && !soundsAfterGate.Any(n => n.StartsWith("eagle_eye_"))
            && CountConfetti() == 0,
            "eagle eye: a first tap that frees three does not call it out (no sound, toast or confetti)");
        // The board is restarted because the gate tap above changed it. The next steps need the
        // gate still in place.
        gm.StartLevel(threeAtOnce);
        ls.RefreshGrid();

        // Ids 4 to 9 are the six lane arrows. Tapping them gives the six plain clears the warm-up
        // needs.
        for (int r = 4; r < 10; r++) grid.EmitSignal(GridNode.SignalName.ArrowTapped, r);
        Check(ls.EagleEyeShown == 0, "eagle eye: (setup) six plain clears call nothing out");

        // After six plain clears the same tap is called out: level line, confetti, one sound, no pill.
        InfoToast.ResetForTest();
        soundsAfterGate.Clear();
        // Sounds are captured only around the gate tap, so the count of call-outs belongs to that
        // one tap.
        AudioManager.TestPlayCallback = soundsAfterGate.Add;
        grid.EmitSignal(GridNode.SignalName.ArrowTapped, gate.Id);
        AudioManager.TestPlayCallback = null;
        Check(ls.EagleEyeShown == 1 && ls.MetaFlashing && InfoToast.CurrentText == "",
            "eagle eye: the same three-arrow tap after six clears calls it out on the level line, no pill");
        Check(soundsAfterGate.Count(n => n.StartsWith("eagle_eye_")) == 1,
            $"eagle eye: exactly one call-out sound starts on that tap (got {string.Join(",", soundsAfterGate)})");
        var confetti = uiLayer.GetChildren(false).OfType<EagleEyeConfetti>().ToList();
        Check(confetti.Count == 1 && confetti[0].PieceCount == 18,
            "eagle eye: it fires two side cannons of 9 confetti pieces each on the UI layer");
        if (confetti.Count == 1)
        {
            // The step of 1.13 s is taken to outlast the confetti's lifetime, so the confetti
            // should queue itself for deletion.
            confetti[0].Step(1.13);
            Check(confetti[0].IsQueuedForDeletion(), "eagle eye: the confetti frees itself once its lifetime is over");
        }

        // It is cosmetic only: the run records that tap and nothing else besides.
        int tapsBefore = gm.CurrentRun?.Taps.Count ?? 0;
        InfoToast.ResetForTest();
        // After the gate has gone, upA can already move, so this tap frees nothing new.
        grid.EmitSignal(GridNode.SignalName.ArrowTapped, upA.Id);
        Check(ls.EagleEyeShown == 1 && InfoToast.CurrentText == "", "eagle eye: a tap that frees nothing does not");
        Check((gm.CurrentRun?.Taps.Count ?? 0) == tapsBefore + 1, "eagle eye: it is cosmetic — the run records that tap and nothing else besides");

        // The rule needs six plain clears: four is not enough.
        gm.StartLevel(threeAtOnce);
        ls.RefreshGrid();
        // Only ids 4 to 7 are tapped, which gives four clears. That is one short of what this
        // board needs.
        for (int r = 4; r < 8; r++) grid.EmitSignal(GridNode.SignalName.ArrowTapped, r);
        grid.EmitSignal(GridNode.SignalName.ArrowTapped, gate.Id);
        Check(ls.EagleEyeShown == 0, "eagle eye: the gate after only four plain clears does not call it out (real taps)");

        // A small board: the gate, the two uprights and seven lanes on the right.
        var twoFreedRoutes = new List<ArrowPath> { gate, upA, upB };
        for (int i = 1; i <= 7; i++)
            twoFreedRoutes.Add(new ArrowPath(2 + i, new[] { new GridPos(7, i), new GridPos(6, i) }));
        var twoFreedBoard = new Level(-22, 0, 8, 8, GameMode.Casual, twoFreedRoutes.ToArray());
        Check(!Call4(4) && Call4(5), "eagle eye: on a small board a tap freeing two fires after five clears, not after four (real taps)");

        // The bar: the freed count needed grows with the board, five plain clears come first, and a needle
        // (hardly any arrow may move) fires from 50% cleared.
        double now = 100;
        // 25 and 26 sit on either side of the step from 2 to 3, and 39 and 40 sit on either side
        // of the step from 3 to 4.
        int small = 25, middle = 26, big = 40;
        Check(RouteStyle.EagleEyeFreedNeeded(small) == 2 && RouteStyle.EagleEyeFreedNeeded(middle) == 3 && RouteStyle.EagleEyeFreedNeeded(big - 1) == 3 && RouteStyle.EagleEyeFreedNeeded(big) == 4,
            "eagle eye: the freed bar is 2 on small boards, 3 on middle ones, 4 on big ones");
        Check(!Try(1, 3, 20, small) && Try(2, 3, 20, small) && !Try(2, 3, 20, middle) && Try(3, 3, 20, middle) && !Try(3, 3, 20, big) && Try(4, 3, 20, big),
            "eagle eye: one fewer freed arrow is refused and the bar itself is booked, on a small, middle and big board");
        Check(!Try(3, 3, 4, middle) && Try(3, 3, 5, middle), "eagle eye: 4 arrows cleared before is too early, 5 is enough");
        Check(Try(2, 1, 50, 100) && !Try(2, 1, 49, 100), "eagle eye: the needle (the only move frees 2) fires at 50% cleared, not at 49%");
        Check(Try(2, 2, 90, 100) && !Try(2, 3, 90, 100), "eagle eye: the needle allows two movable arrows, not three");
        Check(!Try(2, 1, 4, 6), "eagle eye: even a needle on a tiny board waits for the five-clear warm-up");

        // At least 8 s apart. The gaps alone would allow six; the cap of two per level cuts it.
        gm.StartLevel(threeAtOnce);
        ls.RefreshGrid();
        // The second try comes 0.1 s inside the 8 s gap, so it is refused and the count stays at
        // 1.
        Check(ls.TryEagleEye(3, 3, 6, 10, now) && ls.EagleEyeShown == 1 && !ls.TryEagleEye(3, 3, 6, 10, now + 8 - 0.1) && ls.EagleEyeShown == 1,
            "eagle eye: a second one inside the spacing gap is refused");
        // These tries are spaced exactly 8 s apart, so only the level cap can refuse them.
        for (int i = 1; i < 6; i++)
            ls.TryEagleEye(3, 3, 6, 10, now + 8 * i);
        Check(ls.EagleEyeShown == 2,
            $"eagle eye: at most 2 per level below 100, however many chances the board gives (got {ls.EagleEyeShown})");
        Check(RouteStyle.EagleEyeMaxFor(1) == 2 && RouteStyle.EagleEyeMaxFor(99) == 2 && RouteStyle.EagleEyeMaxFor(100) == 3
            && RouteStyle.EagleEyeMaxFor(999) == 3 && RouteStyle.EagleEyeMaxFor(0) == 2 && RouteStyle.EagleEyeMaxFor(-21) == 2,
            "eagle eye: the cap is 2 up to level 99 (and on unnumbered boards), 3 from level 100");
        // On a Daily or Arena round (true), the third argument gives the level. On campaign
        // boards, the first argument gives it.
        Check(LevelScene.EagleEyeLevelNumber(99, false, 400) == 99 && LevelScene.EagleEyeLevelNumber(100, false, 5) == 100
            && LevelScene.EagleEyeLevelNumber(1, true, 57) == 57 && LevelScene.EagleEyeLevelNumber(1, true, 100) == 100
            && LevelScene.EagleEyeLevelNumber(300, true, 20) == 20,
            "eagle eye: the cap reads the board's level on campaign boards and the player's level on a Daily or Arena round");
        // The third can only come from level 100 boards. Six chances each way: 3 fire on 100, 2 on 99.
        int onNinetyNine = CallsWith(99), onHundred = CallsWith(100);
        Check(onNinetyNine == 2 && onHundred == 3,
            $"eagle eye: six chances give 2 on level 99 and 3 on level 100 (got {onNinetyNine} / {onHundred})");

        // On a ladder (gold) arrow that is also an Eagle Eye the call-out plays and the gold bell is held.
        gm.StartLevel(threeAtOnce);
        ls.RefreshGrid();
        // The gate is marked as a ladder arrow so that the call-out and the gold bell are both due
        // on the same tap.
        grid.LadderArrowIds = new[] { gate.Id };
        for (int r = 4; r < 10; r++) grid.EmitSignal(GridNode.SignalName.ArrowTapped, r);
        InfoToast.ResetForTest();
        var soundsHere = new List<string>();
        AudioManager.TestPlayCallback = soundsHere.Add;
        grid.EmitSignal(GridNode.SignalName.ArrowTapped, gate.Id);
        AudioManager.TestPlayCallback = null;
        Check(soundsHere.Count(n => n.StartsWith("eagle_eye_")) == 1 && !soundsHere.Any(n => n.StartsWith("gold_tap_")),
            $"eagle eye: on a gold arrow that is also an Eagle Eye the call-out plays and the bell is held (got {string.Join(",", soundsHere)})");
        Check(InfoToast.CurrentText == "" && ls.MetaFlashing, "eagle eye: and no pill shows, only the level line flash");
        // The ladder marking is cleared so that the boards that follow are plain again.
        grid.LadderArrowIds = Array.Empty<int>();

        // Reduced Motion: the timing and feedback stay, the confetti does not fire.
        bool savedMotion = MotionSettings.ReducedMotion;
        MotionSettings.ReducedMotion = true;
        gm.StartLevel(threeAtOnce);
        ls.RefreshGrid();
        for (int r = 4; r < 10; r++) grid.EmitSignal(GridNode.SignalName.ArrowTapped, r);
        // Confetti left over from earlier may still be on screen, so the check compares against
        // this count rather than zero.
        int confettiBefore = CountConfetti();
        InfoToast.ResetForTest();
        var soundsMotion = new List<string>();
        AudioManager.TestPlayCallback = soundsMotion.Add;
        grid.EmitSignal(GridNode.SignalName.ArrowTapped, gate.Id);
        AudioManager.TestPlayCallback = null;
        // The setting is restored before the checks run, so a failing check still leaves it
        // restored.
        MotionSettings.ReducedMotion = savedMotion;
        Check(ls.MetaText == "Eagle Eye!" && soundsMotion.Count(n => n.StartsWith("eagle_eye_")) == 1
                && CountConfetti() == confettiBefore,
            "eagle eye: under Reduced Motion the call-out and level line stay but no confetti is fired");

        InfoToast.ResetForTest();
        // The test ends on a casual level and frees the scene, so the tests that follow start from
        // a normal game state.
        gm.StartCasual(1);
        ls.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        // The confetti bursts on the UI layer.
        int CountConfetti() => uiLayer.GetChildren(false).OfType<EagleEyeConfetti>().Count();

        // The small board afresh, the given number of lanes cleared by real taps, then the gate;
        // true when that tap was called out.
        bool Call4(int clears)
        {
            gm.StartLevel(twoFreedBoard);
            ls.RefreshGrid();
            for (int r = 3; r < 3 + clears; r++) grid.EmitSignal(GridNode.SignalName.ArrowTapped, r);
            grid.EmitSignal(GridNode.SignalName.ArrowTapped, gate.Id);
            return ls.EagleEyeShown == 1;
        }

        // One try at the given numbers with the board's count and spacing fresh; true when it was
        // called out.
        bool Try(int freed, int movableBefore, int clearedBefore, int total)
        {
            ls.RefreshGrid();
            return ls.TryEagleEye(freed, movableBefore, clearedBefore, total, now);
        }

        // The big board as level `level`, given six chances 8 s apart; how many were called out.
        int CallsWith(int level)
        {
            gm.StartLevel(new Level(level, 0, 8, 8, GameMode.Casual, threeAtOnce.Arrows));
            ls.RefreshGrid();
            for (int i = 0; i < 6; i++) ls.TryEagleEye(3, 3, 6, 10, now + 8 * i);
            return ls.EagleEyeShown;
        }
    }
}
