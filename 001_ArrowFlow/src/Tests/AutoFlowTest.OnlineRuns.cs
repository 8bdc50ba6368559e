/*
 * Runs self-checks on the online-run side of the game: device-id persistence, daily-claim sound
 * lengths, per-profile user paths, tap recording and replay, the start and submit wire payloads,
 * the offline submit queue, the scene's wait for a run token, and league parsing. Each method
 * drives the real static services and the GameManager singleton, then reports pass or fail through
 * Check with a message. Shared state such as OnlineRuns.Queue, UserPath.Profile, the current run
 * and the token-request hook is either compared against its count at entry or reset in finally
 * blocks. Files are created only under fresh temp names, which are deleted afterwards.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using ArrowFlow.Core;
using System.Linq;
using ArrowFlow.Gameplay;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    /// <summary>
    /// Device-id persistence, exercised on throwaway files in a fresh temp directory.
    /// </summary>
    private void CheckDeviceIdFile() {
        // A GUID suffix gives each run its own directory, so leftovers from an earlier run can't
        // make a missing-file case look loaded.
        var dir = Path.Combine(Path.GetTempPath(), "arrowflow-deviceid-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try {
            var missing = Path.Combine(dir, "missing.txt");
            // The same missing path is loaded twice. The first call must create and write an id,
            // and the second must read that id back rather than make a new one.
            var (created, first) = NetworkService.LoadOrCreateDeviceIdAt(missing);
            var (again, againResult) = NetworkService.LoadOrCreateDeviceIdAt(missing);
            // The id must be at least 10 characters, the file must hold exactly the returned id,
            // and the sibling path with ".tmp" appended must be gone, which shows the write went
            // through a temp file that was then moved or removed.
            Check(first == NetworkService.DeviceIdResult.Created
                && created != null && created.Length >= 10 && File.ReadAllText(missing) == created
                && !File.Exists(missing + ".tmp"),
                "device id: a missing file gets a new id written in full, no temp file left");
            Check(againResult == NetworkService.DeviceIdResult.Loaded && again == created,
                "device id: the created id is reused on the next load");

            // A failed write or a verification mismatch must delete the orphan temp file
            // and leave no device-id file.
            var tmpFail = Path.Combine(dir, "failed-write.txt");
            // The injected writer stands in for the temp-file write: it leaves partial content on
            // disk and reports failure. The loader must clean that file up itself.
            var (noId1, failed) = NetworkService.LoadOrCreateDeviceIdAt(
                tmpFail,
                (tmp, _) => { File.WriteAllText(tmp, "partial"); return false; });
            var tmpBad = Path.Combine(dir, "bad-verify.txt");
            // Here the writer reports success but writes text that differs from the generated id,
            // so only the read-back comparison can catch it. That comparison must also end in
            // WriteFailed.
            var (noId2, notVerified) = NetworkService.LoadOrCreateDeviceIdAt(
                tmpBad,
                (tmp, _) => { File.WriteAllText(tmp, "not-the-generated-id"); return true; });
            Check(failed == NetworkService.DeviceIdResult.WriteFailed
                && noId1 == null && !File.Exists(tmpFail + ".tmp") && !File.Exists(tmpFail)
                && notVerified == NetworkService.DeviceIdResult.WriteFailed
                && noId2 == null && !File.Exists(tmpBad + ".tmp") && !File.Exists(tmpBad),
                "device id: a failed temp write or verification deletes the temp file and creates no id file");

            var valid = Path.Combine(dir, "valid.txt");
            // The trailing newline is written on purpose. The check expects the id to come back
            // without it, so the loader trims surrounding whitespace before it decides the id is
            // valid.
            File.WriteAllText(valid, "existing-device-id-0001\n");
            var (reused, reusedResult) = NetworkService.LoadOrCreateDeviceIdAt(valid);
            Check(reusedResult == NetworkService.DeviceIdResult.Loaded
                && reused == "existing-device-id-0001",
                "device id: an existing valid file is reused");

            var invalid = Path.Combine(dir, "invalid.txt");
            // "short" is only 5 characters, below the 10-character length a created id is checked
            // for. It must be reported as Invalid and left exactly as written.
            File.WriteAllText(invalid, "short");
            var (none, invalidResult) = NetworkService.LoadOrCreateDeviceIdAt(invalid);
            Check(invalidResult == NetworkService.DeviceIdResult.Invalid
                && none == null && File.ReadAllText(invalid) == "short",
                "device id: an existing invalid file yields no id (no sign-in) and is not overwritten");

            // A valid file that is momentarily locked is never replaced, and is read
            // again once free.
            var locked = Path.Combine(dir, "locked.txt");
            File.WriteAllText(locked, "locked-device-id-0002");
            (string Id, NetworkService.DeviceIdResult Result) lockedLoad;
            // FileShare.None holds an exclusive lock for the whole using block, so the load inside
            // it cannot open the file. The lock is released before the retry on the following
            // load.
            using (new FileStream(locked, FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.None))
                lockedLoad = NetworkService.LoadOrCreateDeviceIdAt(locked);
            Check(lockedLoad.Result == NetworkService.DeviceIdResult.Unreadable && lockedLoad.Id == null
                && File.ReadAllText(locked) == "locked-device-id-0002",
                "device id: an existing file that can't be opened yields no id and is not overwritten");
            // With the lock gone, the same path must load the original id. This shows the
            // Unreadable case above neither deleted nor replaced it.
            var (afterUnlock, unlockedResult) = NetworkService.LoadOrCreateDeviceIdAt(locked);
            Check(unlockedResult == NetworkService.DeviceIdResult.Loaded
                && afterUnlock == "locked-device-id-0002",
                "device id: a later retry reads the same file once it is unlocked");
        } finally {
            Directory.Delete(dir, true);
        }
        // All the calls above went through explicit paths, so the process-wide flag that records a
        // real device-id write must still be false.
        Check(!NetworkService.DeviceIdWrittenThisRun, "device id: the path-level checks leave the headless no-write guarantee intact");
    }

    /// <summary>
    /// Every daily-claim id must resolve to a sting between 0.4 s and its cap, so a
    /// missing file can't ship silent.
    /// </summary>
    private void CheckDailyClaimSfx() {
        foreach (string id in new[] { "pawn", "king", "halloween", "thanksgiving", "winter", "valentine", "stpatrick", "easter", "summer" }) {
            string path = "res://assets/sfx/daily-claim-" + id + ".mp3";
            // The Exists check avoids calling GD.Load on a path that isn't there. A missing file
            // becomes null and then a length of 0, which fails the 0.4 s lower bound.
            var s = ResourceLoader.Exists(path) ? GD.Load<AudioStreamMP3>(path) : null;
            double len = s is null ? 0.0 : s.GetLength();
            // The king sting may run up to 1.6 s, and every other id up to 1.3 s. For example, a
            // 1.5 s pawn sting fails while a 1.5 s king sting passes.
            double cap = id == "king" ? 1.6 : 1.3;
            Check(len >= 0.4 && len <= cap, $"daily-claim sfx: {id} ships and is 0.4-{cap} s long (got {len:0.00})");
        }
    }

    /// <summary>
    /// Profile mode: a debug-build `--profile=<name>` flag diverts this instance's
    /// `user://` files into `user://profiles/<name>/`. These assertions drive the
    /// resolver and path mapping directly: the flag in and out of a debug build, name
    /// validation, and `For` both with and without an active profile.
    /// </summary>
    private void CheckUserPathProfiles() {
        // The first argument says whether this is a debug build. Only debug builds read the flag,
        // as the release-build case below confirms.
        Check(UserPath.ResolveProfile(true, Array.Empty<string>()) == null,
            "profile flag: no --profile argument resolves to no profile");
        Check(UserPath.ResolveProfile(true, new[] { "--profile=p2" }) == "p2",
            "profile flag: a valid name is read from the cmdline user args");
        Check(UserPath.ResolveProfile(true, new[] { "--profile=Player_Two" }) == null,
            "profile flag: an uppercase (invalid-charset) name is ignored");
        Check(UserPath.ResolveProfile(true, new[] { "--profile=" }) == null,
            "profile flag: an empty name is ignored");
        // The name here is 23 characters long. It is rejected because it is over the 16-character
        // limit, even though its characters are allowed.
        Check(UserPath.ResolveProfile(true, new[] { "--profile=this-name-is-too-long17" }) == null,
            "profile flag: a name over 16 chars is ignored");
        Check(UserPath.ResolveProfile(true, new[] { "--profile=a-z0_9" }) == "a-z0_9",
            "profile flag: the full [a-z0-9_-] charset is accepted");
        Check(UserPath.ResolveProfile(false, new[] { "--profile=p2" }) == null,
            "profile flag: a release build ignores the flag entirely");

        // The active profile is a static shared with the rest of the process. It is saved here and
        // put back at the end, so later checks see the same profile as before.
        var previous = UserPath.Profile;
        UserPath.SetForTest(null);
        Check(UserPath.For("device_id.txt") == "user://device_id.txt",
            "profile path: no profile active leaves the plain user:// path unchanged");

        const string name = "test_p2_delete_me";
        string dir = ProjectSettings.GlobalizePath("user://profiles/" + name);
        try {
            UserPath.SetForTest(name);
            Check(UserPath.For("device_id.txt") == "user://profiles/" + name + "/device_id.txt",
                "profile path: an active profile namespaces the path under user://profiles/<name>/");
            Check(UserPath.For("settings.json") == "user://profiles/" + name + "/settings.json",
                "profile path: the mapping applies to every file name, not just device_id.txt");
            // Merely mapping a path is expected to create the profile directory, so a caller can
            // write there straight away.
            Check(Directory.Exists(dir),
                "profile path: For() creates the profile directory on first use");
        } finally {
            // The test profile is cleared before its directory is deleted, so nothing maps into a
            // folder that is about to vanish.
            UserPath.SetForTest(null);
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }
        Check(UserPath.For("device_id.txt") == "user://device_id.txt",
            "profile path: clearing the test profile restores the plain path");
        UserPath.SetForTest(previous);
    }

    /// <summary>
    /// Checks that GameManager records every gameplay tap of a run in order, including blocked
    /// taps, repeats and automatic exits. The recorded list alone must reproduce a full solve on a
    /// separate GameState, recording must stop once the board is clear, and each new start must
    /// begin a fresh record that a Hardcore start fills with its token and hearts.
    /// </summary>
    private void CheckRunRecording()
    {
        var gm = GameManager.Instance;
        var lvl = AuthoredLevels.GetLevel(12);
        // With no mode given, StartLevel is expected to start a Softcore, non-daily run, and a
        // headless run never asks for a token.
        gm.StartLevel(lvl);
        var run = gm.CurrentRun;
        Check(run != null && run.Taps.Count == 0 && run.LevelId == 12 && run.Mode == RunMode.Softcore && !run.Daily && run.TokenStatus == RunTokenStatus.None,
              "run: StartLevel creates an empty record; headless requests no token");

        var g = gm.CurrentState.Grid;
        var movable = g.MovableIds();
        // The first arrow that can't move right now is used as the blocked tap. It stays -1 if
        // every arrow is movable, and the later blocked >= 0 test then fails the check rather than
        // tapping id -1.
        int blocked = -1;
        foreach (var id in g.Arrows.Keys)
            if (!movable.Contains(id)) { blocked = id; break; }
        int born = movable[0];

        gm.Tap(blocked);  // a blocked tap (a mistake) — recorded
        gm.Tap(blocked);  // locked repeat — recorded
        gm.Tap(born);     // clears an arrow — recorded
        // An automatic exit isn't a player tap, but it changes the board. It has to go into the
        // same list or a replay would diverge.
        gm.RecordAutoExit(blocked); // streak auto-exit — recorded
        Check(blocked >= 0 && run.Taps.Count == 4 && run.Taps[0] == blocked && run.Taps[1] == blocked && run.Taps[2] == born && run.Taps[3] == blocked,
              "run: taps recorded in order — blocked, locked repeat, clear, auto-exit");

        // Replaying the recorded taps on a fresh grid finishes exactly like the live run.
        gm.StartLevel(lvl);
        // A second GameState is built apart from GameManager, so the recorded taps are its only
        // input. This shows the record is enough to reproduce the result.
        var solved = new GameState(lvl, new RunSetup(RunMode.Softcore, int.MaxValue, int.MaxValue, null));
        // The solver's order is fed through gm.Tap, so the live run records it. The loop below
        // then replays what was recorded, not the solver's list.
        foreach (var id in BoardSolver.Solve(lvl.CreateGrid()))
            gm.Tap(id);
        foreach (var tap in gm.CurrentRun.Taps)
            solved.Tap(tap);
        // Tap count equal to solved.Moves means every recorded tap counted as exactly one move in
        // the replay.
        Check(gm.CurrentState.IsComplete && solved.IsComplete && gm.CurrentRun.Taps.Count == solved.Moves,
              "run: a recorded solve replays to a cleared board");

        int recorded = gm.CurrentRun.Taps.Count;
        gm.Tap(0); // back/claim taps after the clear are not recorded
        Check(gm.CurrentRun.Taps.Count == recorded, "run: taps after the clear are not recorded");

        // New level → new run.
        gm.StartLevel(lvl, RunMode.Hardcore);
        Check(gm.CurrentRun.Taps.Count == 0 && gm.CurrentRun.Token == null,
              "run: a new start resets the record");

        // Hardcore start attaches its token and the server-authoritative heart state.
        gm.StartHardcoreRun(lvl.Id, daily: false, token: "tok", hearts: 3);
        Check(gm.CurrentRun.Token == "tok" && gm.CurrentRun.TokenStatus == RunTokenStatus.Ready
              && gm.CurrentState.Droplets == 3,
              "run: a Hardcore run starts with its token and the escrowed hearts");
    }

    /// <summary>
    /// Online run payloads: the wire shapes the server applies, the
    /// definitive-rejection rule the offline queue keys on, the submit queue's
    /// capture-at-clear / offline-save / Hardcore-drop contract, and pending-run
    /// persistence.
    /// </summary>
    private void CheckRunPayloadsAndQueue()
    {
        // start_level / submit_run_result wire shapes.
        using (var doc = System.Text.Json.JsonDocument.Parse(OnlineRunPayloads.BuildSubmit("abc", new[] { 3, 1, 2 })))
        {
            // Keys are sorted with the ordinal comparer, so the comparison doesn't depend on the
            // order the serializer writes properties in.
            var keys = new List<string>();
            foreach (var p in doc.RootElement.EnumerateObject()) keys.Add(p.Name);
            keys.Sort(StringComparer.Ordinal);
            Check(string.Join(",", keys) == "run_token,schema_version,taps"
                && doc.RootElement.GetProperty("schema_version").GetInt32() == 1
                && doc.RootElement.GetProperty("taps").GetArrayLength() == 3,
                "payload: submit carries exactly schema_version, run_token, taps");
        }
        var submitBody = OnlineRunPayloads.BuildSubmit("abc", new[] { 1 });
        bool resultFields = false;
        // Each field name is searched for with its surrounding quotes, which matches it as a JSON
        // key. This keeps a word like "mode" from matching inside some other text.
        foreach (var forbidden in new[] { "stars", "score", "mistakes", "coins", "elapsed", "mode", "seed", "level_id", "daily_date" })
            resultFields = resultFields || submitBody.Contains("\"" + forbidden + "\"");
        Check(!resultFields, "payload: submit never contains a result, mode, seed, level or date field");
        // Level 40 is passed for the Daily start, yet the expected JSON has no level_id. The Daily
        // level is left for the server to choose.
        Check(OnlineRunPayloads.BuildStart(7, RunMode.Hardcore, false) == "{\"level_id\":7,\"mode\":\"hardcore\"}"
              && OnlineRunPayloads.BuildStart(40, RunMode.Softcore, true) == "{\"mode\":\"softcore\",\"daily\":true}",
              "payload: start_level names level and mode only; Daily sends no level, seed or date");
        Check(OnlineRunPayloads.ParseRunToken("{\"run_token\":\"t1\",\"level_id\":7}") == "t1"
              && OnlineRunPayloads.ParseRunToken("{}") == null && OnlineRunPayloads.ParseRunToken("oops") == null,
              "payload: run token parsed from start_level; missing/garbage → none");
        // The RPC reply carries its payload as a JSON string holding escaped JSON. The check
        // expects the inner object back unescaped, and null for a body that isn't JSON.
        Check(NakamaRestClient.ParseRpcPayload("{\"id\":\"get_league\",\"payload\":\"{\\\"tier\\\":\\\"gold\\\"}\"}") == "{\"tier\":\"gold\"}"
              && NakamaRestClient.ParseRpcPayload("nope") == null,
              "nakama: rpc response payload unwrapped");

        // InvalidArgument and NotFound count as definitive and drop the run. Network, Server and
        // Cancelled failures must return false so the run stays queued for a retry.
        Check(OnlineRuns.IsDefinitiveRejection(NakamaFailure.InvalidArgument)
              && OnlineRuns.IsDefinitiveRejection(NakamaFailure.NotFound)
              && !OnlineRuns.IsDefinitiveRejection(NakamaFailure.Network)
              && !OnlineRuns.IsDefinitiveRejection(NakamaFailure.Server)
              && !OnlineRuns.IsDefinitiveRejection(NakamaFailure.Cancelled),
              "submit: only 400/404 drop a run; network, 5xx and cancellation keep it queued");

        // ReportClear: capture-once, offline save, headless guarantee, Hardcore drop.
        var gm = GameManager.Instance;
        // The queue may already hold runs from this process or from disk, so each queue check
        // counts from this starting size rather than from zero.
        int queuedBefore = OnlineRuns.Queue.Runs.Count;
        var lvlOffline = AuthoredLevels.GetLevel(3);
        gm.StartLevel(lvlOffline);
        foreach (int id in BoardSolver.Solve(AuthoredLevels.GetLevel(3).CreateGrid()))
            gm.Tap(id);
        OnlineRuns.ReportClear(gm.CurrentRun);
        // The second report must not add a second entry. The count check below expects exactly one
        // more run than at entry.
        OnlineRuns.ReportClear(gm.CurrentRun); // exactly-once capture
        var queued = OnlineRuns.Queue.Runs;
        // The newest entry is last, so the run just reported is read from the end of the list.
        var job = queued[queued.Count - 1];
        Check(OnlineRuns.Queue.Runs.Count == queuedBefore + 1
              && job.RunToken == null && job.LevelId == 3 && job.Mode == "softcore"
              && job.Taps.Length == gm.CurrentRun.Taps.Count,
              "queue: an offline Softcore clear is queued once, tokenless, with its taps");
        // Compare the pending-runs file to its entry-time stamp — never assert it is
        // absent (a real install can already hold a genuine offline queue).
        bool queueUntouched = NetworkService.RequestsStarted == 0
            && UserFileStamp(OnlineRuns.PendingRunsPath) == _queueFileAtStart;
        Check(queueUntouched, "queue: headless sends nothing and writes no user:// queue file");

        // Tokenless Hardcore clear is never queued; headless never requests a token.
        var lvlHard = AuthoredLevels.GetLevel(4);
        // The Hardcore start here has no token, because no StartHardcoreRun supplies one.
        // Reporting its clear must leave the queue size unchanged.
        gm.StartLevel(lvlHard, RunMode.Hardcore);
        OnlineRuns.ReportClear(gm.CurrentRun);
        Check(OnlineRuns.Queue.Runs.Count == queuedBefore + 1,
              "queue: a tokenless Hardcore clear is never queued");
        // Both callbacks are no-ops. Only the false return, meaning no request was started, is
        // checked.
        Check(!OnlineRuns.TryBeginHardcore(1, (t, h) => { }, _ => { }),
              "hardcore: no token request possible offline/headless");

        // Pending-run persistence: round trip, garbage tolerance, the cap.
        string path = Path.Combine(Path.GetTempPath(), "arrowflow-runs-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            var q = new PendingRunQueue();
            // The first run is a tokened Hardcore run. The second is tokenless and daily with a
            // seed, so the round trip covers both null and set values of RunToken, Daily and Seed.
            q.Enqueue(new QueuedRun { RunToken = "t", LevelId = 9, Mode = "hardcore", Taps = new[] { 4, 2 }, QueuedAtUtc = "x" });
            q.Enqueue(new QueuedRun { LevelId = 40, Daily = true, Seed = 256, Taps = new[] { 1 } });
            bool saved = q.SaveTo(path);
            var back = new PendingRunQueue();
            back.LoadFrom(path);
            Check(saved && back.Runs.Count == 2 && back.Runs[0].RunToken == "t" && back.Runs[0].Taps[1] == 2
                  && back.Runs[1].RunToken == null && back.Runs[1].Daily && back.Runs[1].Seed == 256,
                  "queue: pending runs survive a save/load round trip");
            // The broken JSON must load as an empty queue. The read-back check also makes sure
            // LoadFrom doesn't rewrite or truncate the file.
            File.WriteAllText(path, "{corrupt");
            var bad = new PendingRunQueue();
            bad.LoadFrom(path);
            Check(bad.Runs.Count == 0 && File.ReadAllText(path) == "{corrupt", "queue: a corrupt file loads empty and is left untouched");
            var capped = new PendingRunQueue();
            // 205 runs are added to a queue capped at 200. The 5 oldest, with LevelId 0 to 4, are
            // dropped, so the first remaining run has LevelId 5.
            for (int i = 0; i < 205; i++)
                capped.Enqueue(new QueuedRun { LevelId = i });
            Check(capped.Runs.Count == 200 && capped.Runs[0].LevelId == 5,
                  "queue: bounded, oldest dropped");
        }
        finally
        {
            // File.Delete doesn't throw when the file is absent, so this cleanup still works if an
            // earlier step failed before saving.
            File.Delete(path);
        }
    }

    /// <summary>
    /// The connection-pending freeze, end to end against the real LevelScene:
    /// an offline start shows the board at once; a signed-in Softcore start holds it
    /// until the token lands; a timeout reveals the board and the run plays tokenless;
    /// and Hardcore makes no request at all. Ends with its own run state restored.
    /// </summary>
    private void CheckRunTokenHold()
    {
        var gm = GameManager.Instance;
        // A fresh LevelScene is created and added as a child so its nodes are live. It is removed
        // and freed in the finally block.
        var scene = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
        AddChild(scene);
        var grid = scene.GetNode<GridNode>("GridNode");
        // The tap goes through the grid's ArrowTapped signal, as a player's tap would. It uses the
        // first hint target, so the tap is always one that can be made.
        void TapMovable() => grid.EmitSignal(GridNode.SignalName.ArrowTapped, gm.CurrentState.HintTargets()[0]);
        var status = scene.GetNode<Label>("UI/StatusLabel");
        var pill = scene.GetNode<Button>("UI/TopBar/LeftIcon1");
        int queuedBefore = OnlineRuns.Queue.Runs.Count;
        try
        {
            // Offline start: playable at once, no token requested (headless).
            gm.StartCasual(6);
            // Pressing this top-bar button is treated as starting a fresh run. Each case below
            // reads gm.CurrentRun again after the press.
            pill.EmitSignal("pressed");
            var off = gm.CurrentRun;
            Check(off.TokenStatus == RunTokenStatus.None && !scene.IsHoldingForRunToken && grid.Visible,
                  "token hold: an offline start requests no token and shows the board at once");
            TapMovable();
            Check(off.Taps.Count == 1, "token hold: an offline start takes its first tap with no wait");

            // Signed-in Softcore start: the board stays hidden until the token lands.
            RunRecord requestedRun = null;
            // Installing the test hook stands in for a signed-in player. The request only captures
            // the run, so the test decides when the token arrives.
            OnlineRuns.TokenRequestForTest = run => requestedRun = run;
            pill.EmitSignal("pressed");
            var hold = gm.CurrentRun;
            Check(ReferenceEquals(requestedRun, hold) && scene.IsHoldingForRunToken
                  && !grid.Visible && status.Text == "Connecting…",
                  "token hold: a signed-in Softcore start hides the board with a connecting line while its token is requested");

            TapMovable();
            // _Process is called directly to move time forward by 0.1 s. Neither the tap nor the
            // frame may start the clock or add a move while the board is held.
            scene._Process(0.1);
            Check(hold.Taps.Count == 0 && gm.CurrentState.Moves == 0 && !gm.CurrentState.Started,
                  "token hold: no tap reaches the run and the clock stays still before the board is revealed");

            // Delivering the token doesn't reveal the board by itself. The reveal happens on the
            // next _Process, which is why a frame follows.
            OnlineRuns.FinishTokenRequest(hold, "tok-ready");
            scene._Process(0.016); // the next frame reveals the board
            Check(!scene.IsHoldingForRunToken && grid.Visible && status.Text == ""
                  && hold.Token == "tok-ready" && hold.Taps.Count == 0,
                  "token hold: the board is revealed once the token arrives, with the token recorded before the first tap");
            TapMovable();
            Check(hold.Taps.Count == 1, "token hold: the first tap after the reveal is recorded");

            // Timeout path: a fresh hold lapses and the run plays tokenless.
            pill.EmitSignal("pressed");
            var late = gm.CurrentRun;
            // 1.45 s is just under the 1.5 s wait, so the hold must still be in place. The extra
            // 0.1 s afterwards brings the total to 1.55 s, past the limit.
            scene._Process(1.45);
            Check(scene.IsHoldingForRunToken && !grid.Visible,
                  $"token hold: still waiting just under {1.5} s");
            scene._Process(0.1);
            Check(!scene.IsHoldingForRunToken && grid.Visible && late.TokenStatus == RunTokenStatus.TimedOut,
                  $"token hold: after {1.5} s without a token the board is revealed and the run plays tokenless");
            // A token that arrives after the timeout must not change the run. Token stays null and
            // the status stays TimedOut.
            OnlineRuns.FinishTokenRequest(late, "tok-late");
            Check(late.Token == null && late.TokenStatus == RunTokenStatus.TimedOut,
                  "token hold: a token arriving after the wait is ignored");
            OnlineRuns.ReportClear(late);
            Check(OnlineRuns.Queue.Runs.Count == queuedBefore + 1 && OnlineRuns.Queue.Runs[OnlineRuns.Queue.Runs.Count - 1].RunToken == null,
                  "token hold: a timed-out run's clear is queued tokenless, like an offline run");

            // Hardcore: no background token request.
            gm.StartCasual(6, RunMode.Hardcore);
            // requestedRun still points to the earlier run, which shows the hook was not called
            // again for the Hardcore start.
            Check(gm.CurrentRun.TokenStatus == RunTokenStatus.None && ReferenceEquals(requestedRun, late),
                  "token hold: a Hardcore start makes no background token request");
        }
        finally
        {
            // Clearing the hook and starting a plain casual run puts back the run state the
            // summary promises before the scene is freed.
            OnlineRuns.TokenRequestForTest = null;
            gm.StartCasual(6);
            RemoveChild(scene);
            scene.QueueFree();
        }
    }

    /// <summary>
    /// Checks LiveLeague.Parse against one reply that mixes string and numeric ranks, a 64-bit
    /// score written as a string, an empty username and garbage values. It also covers an empty
    /// reply with an unknown tier and bodies that cannot be read.
    /// </summary>
    private void CheckLiveLeagueParsing()
    {
        // The records cover rank as a string ("1"), as a number (2) and as garbage ("x"), a score
        // of long.MaxValue written as a string, and a negative score.
        var league = LiveLeague.Parse("{\"tier\":\"gold\",\"leaderboard\":\"league_gold\",\"cycle_end\":1789430400,"
            + "\"records\":[{\"rank\":\"1\",\"username\":\"alex\",\"score\":\"9223372036854775807\",\"is_self\":false},"
            + "{\"rank\":2,\"username\":\"\",\"score\":\"15\",\"is_self\":true},"
            + "{\"rank\":\"x\",\"score\":\"-4\"}],"
            + "\"own\":{\"rank\":\"2\",\"username\":\"\",\"score\":\"15\",\"is_self\":true}}");
        Check(league != null && league.Tier == LeagueTier.Gold
              && league.CycleEndUtc == new DateTime(2026, 9, 15, 0, 0, 0, DateTimeKind.Utc),
              "live league: tier and cycle end parsed");
        // The third record's rank "x" and score "-4" both become 0, so a bad or negative value
        // never reaches the table. The empty username is shown as "Player".
        Check(league != null && league.Records.Count == 3
              && league.Records[0].Score == long.MaxValue && league.Records[0].Name == "alex"
              && league.Records[1].Rank == 2 && league.Records[1].Name == "Player" && league.Records[1].IsPlayer
              && league.Records[2].Rank == 0 && league.Records[2].Score == 0,
              "live league: 64-bit strings, numeric ranks, empty username fallback, garbage → 0");
        Check(league?.Own is { Rank: 2, Score: 15, IsPlayer: true }, "live league: own record parsed");

        // "diamond" isn't a known tier and falls back to Bronze. A null own row and a missing
        // cycle_end leave Own null and CycleEndUtc at DateTime.MinValue.
        var empty = LiveLeague.Parse("{\"tier\":\"diamond\",\"records\":[],\"own\":null}");
        Check(empty != null && empty.Tier == LeagueTier.Bronze && empty.Records.Count == 0
              && empty.Own == null && empty.CycleEndUtc == DateTime.MinValue,
              "live league: empty standings, unknown tier → Bronze, no own row, no cycle end");
        // A JSON array at the root and a body that isn't JSON must both give null rather than an
        // empty league.
        Check(LiveLeague.Parse("[]") == null && LiveLeague.Parse("not json") == null,
              "live league: unreadable body → null");
    }
}
