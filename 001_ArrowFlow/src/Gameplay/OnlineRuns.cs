using System.Collections.Generic;
using System.Text.Json.Serialization;
using ArrowFlow.Billing;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Gameplay;

/// <summary>
/// Online run lifecycle: request a token at level start, send the tap
/// script on clear, replay the local queue when connectivity returns.
/// Every online call degrades to local-only when <see cref="NetworkService.IsNetworkAllowed"/>
/// is false — offline and restricted-network play are unchanged.
/// </summary>
public static class OnlineRuns
{
    /// <summary>Where queued runs live.</summary>
    internal static readonly string PendingRunsPath = UserPath.For("pending_runs.json");

    /// <summary>How long a level may run before failing open to the local path.</summary>
    public const double TokenWaitSeconds = 1.5;

    /// <summary>The wait while duel LEVEL 1 is up: the run still submits
    /// online as a real normal run, so it may use a longer wait.</summary>
    public const double DuelTokenWaitSeconds = 6.0;

    /// <summary>Test seam: receives the run instead of requesting a token.</summary>
    internal static System.Action<RunRecord>? TokenRequestForTest;

    /// <summary>
    /// A headless display server turns off all queue file reads and writes.
    /// </summary>
    private static bool DiskIoEnabled
        => DisplayServer.GetName() != "headless";

    /// <summary>Assigned on first use so parsing a reply can never trigger
    /// disk IO before any game starts. Headless runs (tests) never load the
    /// file on this path — a stray pending_runs.json on the machine must
    /// not change their results.</summary>
    private static PendingRunQueue? _queue;
    internal static PendingRunQueue Queue
    {
        get
        {
            if (_queue == null)
            {
                _queue = new PendingRunQueue();
                if (DiskIoEnabled) _queue.LoadFrom(PendingRunsPath);
            }
            return _queue;
        }
    }
    /// <summary>
    /// Entries that have a send pending. Enqueue skips them when dropping on overflow.
    /// </summary>
    internal static readonly HashSet<QueuedRun> _inFlight = new();
    private static bool _replaying;

    /// <summary>
    /// Also needs a signed-in session, not only network permission.
    /// </summary>
    public static bool CanRequestToken
        => NetworkService.IsNetworkAllowed && (NetworkService.Instance?.IsAuthenticated ?? false);

    /// <summary>Starts an explicit Hardcore entry online. Returns false when
    /// offline or when the request could not be sent; otherwise the reply
    /// calls <paramref name="onToken"/> with the run token and the hearts to
    /// play with, or <paramref name="onRefused"/> with the text to show.</summary>
    public static bool TryBeginHardcore(int levelId, System.Action<string, int> onToken,
        System.Action<string> onRefused, bool daily = false)
    {
        if (!OnlineEconomy.IsOnline) return false;
        // Fallback hearts for the reply path: the local bank clamped to 1..3. A bank of 0 still
        // gives 1 and a bank of 7 gives 3.
        int cachedBank = System.Math.Clamp(Progress.Instance.BankDroplets, 1, 3);
        var body = OnlineRunPayloads.BuildStart(levelId, RunMode.Hardcore, daily);
        // Returns whether the request went out. The callbacks only run if it did.
        return OnlineEconomy.Rpc("start_level", body, response =>
        {
            var token = response.Ok ? OnlineRunPayloads.ParseRunToken(response.Body) : null;
            if (token == null)
            {
                if (response.Failure != NakamaFailure.Cancelled)
                    GD.PushWarning($"OnlineRuns: Hardcore start refused ({response.Failure}): {response.Body}");
                // Default refusal text. Only a body that mentions "no hearts left" swaps in the
                // heart countdown.
                string message = "Hardcore needs a connection";
                if (response.Body.Contains("no hearts left", System.StringComparison.OrdinalIgnoreCase))
                {
                    int? wait = Progress.Instance.SecondsUntilNextHeart(System.DateTime.UtcNow);
                    message = wait.HasValue
                        ? "Out of Hearts — next in " + Progress.FormatCountdown(wait.Value)
                        : "Out of Hearts";
                }
                onRefused(message);
                return;
            }
            // The wallet is refreshed before the hearts are handed over, so the server's active
            // Hardcore entry can be read. The refresh result itself is ignored.
            OnlineEconomy.RefreshWallet(_ =>
            {
                var active = OnlineEconomy.ActiveHardcore;
                // Hearts come from the server entry only when its token matches this run's token,
                // with a floor of 1. Otherwise the clamped local bank is used.
                onToken(token, active?.RunToken == token ? System.Math.Max(1, active!.Hearts) : cachedBank);
            });
        });
    }

    internal static void RequestRunToken(RunRecord run)
    {
        // Only a Softcore run that has never asked for a token may request one. Hardcore tokens
        // come from TryBeginHardcore.
        if (run.Mode != RunMode.Softcore || run.TokenStatus != RunTokenStatus.None) return;
        // Duel LEVEL 1: the reveal screen holds the request until both ready up.
        if (run.AwaitingGo) return;
        if (TokenRequestForTest != null)
        {
            // The status is set before the hook runs, so the hook can answer through
            // FinishTokenRequest like a real reply.
            run.TokenStatus = RunTokenStatus.Requesting;
            TokenRequestForTest(run);
            return;
        }
        if (!CanRequestToken) return;
        var body = OnlineRunPayloads.BuildStart(run.LevelId, RunMode.Softcore, run.Daily,
            duelRound: run.DuelRound);
        // The status is set before the send so that a clear during the wait defers to the reply.
        // If the send fails, it goes back to None, so a later call may try again.
        run.TokenStatus = RunTokenStatus.Requesting;
        if (!NetworkService.Instance!.TryRpc("start_level", body, response =>
        {
            var token = response.Ok ? OnlineRunPayloads.ParseRunToken(response.Body) : null;
            FinishTokenRequest(run, token);
        }))
            run.TokenStatus = RunTokenStatus.None;
    }

    /// <summary>Applies a token reply to the run: attach success, or —
    /// for a run that already cleared while the request was in flight —
    /// report now (queue + submit + wallet) instead of dropping the clear.</summary>
    internal static void FinishTokenRequest(RunRecord run, string? token)
    {
        // Any reply is dropped unless a request is pending. This also keeps a second reply from
        // reporting twice.
        if (run.TokenStatus != RunTokenStatus.Requesting) return;
        if (token != null) run.AttachToken(token);
        else run.TokenStatus = RunTokenStatus.Failed;
        // A clear that happened while the request was pending is reported here, with or without a
        // token.
        if (run.Cleared && !run.Reported) Report(run);
    }

    /// <summary>Called once when the run clears. Reports right away unless a
    /// token request is still in flight, in which case the reply reports.</summary>
    internal static void ReportClear(RunRecord run)
    {
        // A second clear is a no-op, so the run is queued at most once.
        if (run.Cleared) return;
        run.Cleared = true;
        if (run.TokenStatus == RunTokenStatus.Requesting) return; // reply will finish
        Report(run);
    }

    /// <summary>Leaves/sends exactly once per run (Reported guards re-entry).</summary>
    private static void Report(RunRecord run)
    {
        // Set first, so a nested path that reaches Report again sees the run as handled.
        run.Reported = true;
        // Dev runs never reach the queue or the server.
        if (run.Dev)
        {
            // Clearing a dev Hardcore copy still leaves it.
            if (run.Mode == RunMode.Hardcore) HardcoreRuns.Leave(run.Token, false);
            return;
        }
        if (run.Mode == RunMode.Hardcore && run.Token == null)
        {
            // A Hardcore run without a run token is never queued.
            GD.PushWarning($"OnlineRuns: Hardcore clear of level {run.LevelId} has no run token; not queued");
            return;
        }
        // The run is queued and written to disk before the send. A crash or a failed send leaves
        // it for ReplayQueue.
        var queued = run.ToQueued(System.DateTime.UtcNow);
        Queue.Enqueue(queued);
        SaveQueue();
        HardcoreRuns.Clear(run.Token);
        // False means no send was made (offline, or this entry is already in flight). The run
        // stays queued and listeners hear it is pending.
        if (!Submit(queued, run, null))
            RunPending?.Invoke(run);
    }

    internal static event System.Action<RunRecord, SubmitLevelResponseBody>? RunValidated;
    internal static event System.Action<RunRecord>? RunRejected;
    internal static event System.Action<RunRecord>? RunPending;
    internal static event System.Action? QueueChanged;
    internal static int PendingRunCount
        => Queue.Runs.Count;
    /// <summary>
    /// The sum of client-side coin snapshots over every queued run, in flight or not.
    /// </summary>
    internal static int PendingCoins
    {
        get
        {
            int sum = 0;
            foreach (var r in Queue.Runs) sum += r.ProvisionalCoins;
            return sum;
        }
    }

    /// <summary>Sends one queued run. A queued run whose start_level never
    /// answered earlier gets its token first, requested as an offline run.
    /// Returns false if the request could not be made (no online session, or
    /// already in flight). The in-flight set keeps a run from being sent
    /// twice, and the sequence stamp keeps later wallet applies ahead of
    /// older ones even when responses arrive late.</summary>
    private static bool Submit(QueuedRun entry, RunRecord? run, System.Action<bool, SubmitLevelResponseBody?>? onFinished)
    {
        // The in-flight set holds entries by reference. The same QueuedRun object cannot be sent
        // twice at once, while an equal copy still could.
        if (!OnlineEconomy.IsOnline || !_inFlight.Add(entry)) return false;
        if (entry.RunToken != null)
        {
            SendSubmit(entry.RunToken);
            return true;
        }
        // The token is requested with offline set, because the run was played without one.
        var body = OnlineRunPayloads.BuildStart(entry.LevelId, RunMode.Softcore, entry.Daily, offline: true);
        bool sent = OnlineEconomy.Rpc("start_level", body, response =>
        {
            var token = response.Ok ? OnlineRunPayloads.ParseRunToken(response.Body) : null;
            if (token == null)
            {
                // With no token there is no submit, so no sequence is taken. long.MaxValue is
                // passed to the reply handler.
                OnSubmitted(entry, run, response, long.MaxValue, onFinished);
                return;
            }
            entry.RunToken = token;
            SaveQueue(); // now cheap to replay after a power loss
            SendSubmit(token);
        });
        // If the start request never went out, the entry is released so a later replay can pick it
        // up.
        if (!sent) _inFlight.Remove(entry);
        return sent;

        void SendSubmit(string runToken)
        {
            // The sequence is taken when the submit is sent, not when its reply arrives. This
            // orders the wallet apply behind newer sends.
            long seq = OnlineEconomy.NextSequence();
            if (!OnlineEconomy.Rpc("submit_level_result",
                    OnlineRunPayloads.BuildSubmit(runToken, entry.Taps),
                    response => OnSubmitted(entry, run, response, seq, onFinished)))
            {
                // A submit that could not be sent ends the attempt as not final, and the entry
                // stays queued.
                _inFlight.Remove(entry);
                onFinished?.Invoke(false, null);
            }
        }
    }

    /// <summary>Test seam: drives the submit reply handler directly.</summary>
    internal static void OnSubmittedForTest(QueuedRun entry, RunRecord? run, NakamaResponse response, long sequence = long.MaxValue)
        => OnSubmitted(entry, run, response, sequence, null);

    private static void OnSubmitted(QueuedRun entry, RunRecord? run, NakamaResponse response, long sequence, System.Action<bool, SubmitLevelResponseBody?>? onFinished)
    {
        // The entry is released first, on every outcome, so a replay can take it again if it stays
        // queued.
        _inFlight.Remove(entry);
        if (response.Ok)
        {
            GD.Print($"OnlineRuns: level {entry.LevelId} validated: {response.Body}");
            // A body that fails to parse, or says valid is false, still counts as accepted here,
            // with an all-zero result.
            var result = OnlineRunPayloads.ParseSubmitResult(response.Body)
                         ?? new SubmitLevelResponseBody();
            // The entry is removed and saved before the events fire, so listeners already see the
            // smaller queue.
            RemoveFromQueue(entry);
            if (entry.RunToken != null) OnlineEconomy.ForgetActiveHardcore(entry.RunToken);
            // If the server wallet is not applied (ApplyWallet returns false), a full wallet fetch
            // is made instead.
            if (result.Wallet != null && !OnlineEconomy.ApplyWallet(result.Wallet, WalletChange.Grant, sequence))
                OnlineEconomy.RefreshWallet();
            RefreshStreak();
            if (run != null) RunValidated?.Invoke(run, result);
            onFinished?.Invoke(true, result);
        }
        else if (IsDefinitiveRejection(response.Failure))
        {
            GD.PushWarning($"OnlineRuns: level {entry.LevelId} rejected ({response.Failure}): {response.Body}");
            RemoveFromQueue(entry);
            if (entry.RunToken != null) OnlineEconomy.ForgetActiveHardcore(entry.RunToken);
            if (run != null) RunRejected?.Invoke(run);
            onFinished?.Invoke(true, null);
        }
        else
        {
            // Transient: keep the entry, replay next time we connect.
            GD.PushWarning($"OnlineRuns: level {entry.LevelId} not submitted ({response.Failure}), stays queued: {response.Body}");
            // Replay passes no run, so it gets no pending event, only the onFinished result.
            if (run != null) RunPending?.Invoke(run);
            onFinished?.Invoke(false, null);
        }
    }

    internal static void OnSignedIn()
    {
        // A pending Hardcore leave is sent only after the wallet refresh succeeds.
        OnlineEconomy.RefreshWallet(ok =>
        {
            if (ok) HardcoreRuns.SendPendingLeave();
        });
        RefreshStreak();
        ReplayQueue();
        Iap.ResendUnconfirmed();
    }

    /// <summary>Submits queued runs serially; stops at the first transient
    /// failure so ordering is preserved.</summary>
    internal static void ReplayQueue(System.Action<int, int>? onDone = null)
    {
        // Only one replay runs at a time. A call made while one is running, or while offline,
        // reports 0 runs and 0 coins right away.
        if (_replaying || !OnlineEconomy.IsOnline)
        {
            onDone?.Invoke(0, 0);
            return;
        }
        _replaying = true;
        int synced = 0, coins = 0, attempts = 0;
        void Next()
        {
            QueuedRun? next = null;
            // Queue order is kept. The first entry not already being sent is the next one.
            foreach (var run in Queue.Runs)
                if (!_inFlight.Contains(run)) { next = run; break; }
            // The attempts cap is the queue size, 200, so one replay makes at most 200 submits
            // even if entries keep coming back.
            if (next != null && attempts++ < PendingRunQueue.MaxEntries
                             && Submit(next, null, (final, body) =>
                             {
                                 if (!final) { Finish(); return; } // transient: retry next reconnect
                                 // A rejection is final but brings no body, so it moves replay on
                                 // without adding to the count.
                                 if (body != null) { synced++; coins += body.CoinsGranted; }
                                 Next();
                             }))
                return;
            // Reached when the queue has nothing free, the cap is hit, or Submit could not send.
            Finish();
        }
        void Finish()
        {
            _replaying = false;
            // No toast when nothing synced, but onDone is still called.
            if (synced > 0)
            {
                GD.Print($"OnlineRuns: replay synced {synced} run(s), +{coins} coins");
                // One toast at a time: held while another is showing.
                NetworkService.Instance?.ShowOrHoldToast(BackOnlineToast(synced, coins), offlineMessage: false);
            }
            onDone?.Invoke(synced, coins);
        }
        Next();
    }

    /// <summary>"Back online" toast copy; pure for tests.</summary>
    internal static string BackOnlineToast(int runs, int coins)
        => $"{runs} {(runs == 1 ? "run" : "runs")} synced · +{coins} coins";

    internal static void RefreshStreak()
    {
        // Offline is a silent no-op. So are a failed reply and an unreadable reply.
        if (!OnlineEconomy.IsOnline) return;
        OnlineEconomy.Rpc("get_streak", "{}", response =>
        {
            if (!response.Ok) return;
            var body = OnlineRunPayloads.ParseStreak(response.Body);
            if (body == null) return;
            var progress = Progress.Instance;
            progress.ApplyServerStreak(body.Current, body.Best, body.CountedToday);
            // A shield-saved lapse reported by the server gets one notice.
            if (progress.TakeStreakSaveNotice(body.SavedDay, System.DateTime.UtcNow))
            {
                InfoToast.Show("A shield saved your streak!", "shield");
                // The server consumed a shield for that save, so fetch the wallet.
                OnlineEconomy.RefreshWallet();
            }
        });
    }

    /// <summary>A response the server definitely recorded as an outcome.</summary>
    internal static bool IsDefinitiveRejection(NakamaFailure failure)
        => failure is NakamaFailure.InvalidArgument or NakamaFailure.NotFound;

    private static void RemoveFromQueue(QueuedRun entry)
    {
        // The queue is written only when something was actually removed.
        if (Queue.Remove(entry)) SaveQueue();
    }

    /// <summary>Deletes every queued run from memory and from disk (the
    /// "Clear local data" Settings action).</summary>
    internal static void ClearQueue()
    {
        // The list is copied first because Remove changes the list being walked.
        foreach (var run in new List<QueuedRun>(Queue.Runs)) Queue.Remove(run);
        if (DiskIoEnabled)
        {
            // A file that cannot be deleted leaves its runs on disk for the next load, even though
            // memory is empty.
            if (FileAccess.FileExists(PendingRunsPath))
            {
                var error = DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(PendingRunsPath));
                if (error != Error.Ok)
                    GD.PushWarning($"OnlineRuns: could not delete {PendingRunsPath}; its runs are dropped from memory only");
            }
        }
        // Fires even in headless runs, where the disk is never touched.
        QueueChanged?.Invoke();
    }

    private static void SaveQueue()
    {
        // QueueChanged fires even when the write fails, because the in-memory queue did change.
        if (DiskIoEnabled && !Queue.SaveTo(PendingRunsPath))
            GD.PushWarning($"OnlineRuns: could not write {PendingRunsPath}; the queued run lives only until exit");
        QueueChanged?.Invoke();
    }
}

/// <summary>
/// A live run's mutable sync state, shared by reference so the accounting
/// pipeline can reach it. The tap script is captured at clear time.
/// </summary>
internal sealed class RunRecord
{
    public RunRecord(int levelId, RunMode mode, bool daily)
    {
        LevelId = levelId;
        Mode = mode;
        Daily = daily;
    }

    public int LevelId { get; }
    public RunMode Mode { get; }
    public bool Daily { get; }
    /// <summary>Set when this run used a local dev bypass: never synced.</summary>
    public bool Dev { get; set; }
    public string? Token { get; private set; }
    public RunTokenStatus TokenStatus { get; set; } = RunTokenStatus.None;
    public bool Cleared { get; set; }
    public bool Reported { get; set; }
    public List<int> Taps { get; } = new();
    /// <summary>Purchases made during the run.</summary>
    public List<RunBuy> Buys { get; } = new();
    /// <summary>Duel round context when submitting progress.</summary>
    public (string DuelId, int RoundIndex)? DuelRound { get; set; }
    /// <summary>Online duel LEVEL 1 waits at reveal until both ready up.</summary>
    public bool AwaitingGo { get; set; }

    public void AttachToken(string token)
    {
        Token = token;
        TokenStatus = RunTokenStatus.Ready;
    }

    /// <summary>
    /// Snapshot for the pending queue. A daily run carries the seed of the
    /// game day at <paramref name="utcNow"/>; any other run carries 0.
    /// </summary>
    public QueuedRun ToQueued(System.DateTime utcNow)
        => new()
        {
            RunToken = Token,
            LevelId = LevelId,
            Seed = Daily
                ? DailyChallenge.SeedForDate(GameDay.Today(utcNow))
                : 0,
            Mode = OnlineRunPayloads.ModeName(Mode),
            Daily = Daily,
            Taps = Taps.ToArray(),
            QueuedAtUtc = utcNow.ToString("O"),
            ProvisionalCoins = ProvisionalCoins
        };

    /// <summary>Snapshot of the client-computed coin total, stored so the
    /// OfflineCoins counter can be reversed if the server rejects the run.</summary>
    public int ProvisionalCoins { get; set; }
}

/// <summary>
/// The durable queue of level-won submissions awaiting validation.
/// Persisted as JSON; bounded; oldest dropped first on overflow.
/// </summary>
internal sealed class PendingRunQueue
{
    /// <summary>
    /// The cap used by Enqueue, by Apply on load, and by the per-replay attempt limit.
    /// </summary>
    public const int MaxEntries = 200;

    private readonly List<QueuedRun> _runs = new();

    public IReadOnlyList<QueuedRun> Runs => _runs;

    public void Enqueue(QueuedRun run)
    {
        _runs.Add(run);
        // The cap is checked after adding, so at most one run is dropped per call. 201 entries
        // become 200.
        if (_runs.Count > MaxEntries)
        {
            // Drop the oldest run that is NOT in flight.
            int victim = -1;
            for (int i = 0; i < _runs.Count; i++)
                if (!OnlineRuns._inFlight.Contains(_runs[i])) { victim = i; break; }
            if (victim < 0) victim = 0; // every buffered run is in flight: drop the oldest anyway
            GD.PushWarning($"OnlineRuns: queue full, dropping oldest run (level {_runs[victim].LevelId})");
            _runs.RemoveAt(victim);
        }
    }

    public bool Remove(QueuedRun run) => _runs.Remove(run);

    public string Serialize()
        => System.Text.Json.JsonSerializer.Serialize(new PendingRunsData { Runs = _runs },
            OnlineRunsJsonContext.Default.PendingRunsData);

    /// <summary>
    /// On bad JSON or a missing runs list, the current contents are left as they are and false is
    /// returned.
    /// </summary>
    public bool Apply(string json)
    {
        PendingRunsData? data;
        try
        {
            data = System.Text.Json.JsonSerializer.Deserialize(json,
                OnlineRunsJsonContext.Default.PendingRunsData);
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
        if (data?.Runs == null) return false;
        _runs.Clear();
        // Loaded runs go through Enqueue, so an oversized file is trimmed to MaxEntries, keeping
        // the newest.
        foreach (var run in data.Runs) Enqueue(run);
        return true;
    }

    public bool SaveTo(string path)
    {
        // The JSON is written to a .tmp file first and then renamed over the target. A cut during
        // the write leaves the old file whole.
        var backup = path + ".tmp";
        using (var file = FileAccess.Open(backup, FileAccess.ModeFlags.Write))
        {
            if (file == null) return false;
            file.StoreString(Serialize());
            file.Flush();
            if (file.GetError() != Error.Ok) return false;
        }
        var dir = DirAccess.Open(path.GetBaseDir());
        using (dir)
        {
            if (dir == null) return false;
            // The old file is removed before the rename. If the process stops in between, only the
            // .tmp file is left, and LoadFrom falls back to it.
            if (dir.FileExists(path.GetFile())) dir.Remove(path.GetFile());
            return dir.Rename(backup.GetFile(), path.GetFile()) == Error.Ok;
        }
    }

    public void LoadFrom(string path)
    {
        var backup = path + ".tmp";
        bool loaded = false;
        // The main file wins. The .tmp file is read only when the main file is missing or cannot
        // be parsed.
        if (FileAccess.FileExists(path))
        {
            using var file = FileAccess.Open(path, FileAccess.ModeFlags.Read);
            if (file != null && Apply(file.GetAsText()))
            {
                loaded = true;
            }
            else
            {
                GD.PushWarning($"OnlineRuns: ignoring unreadable {path}");
            }
        }
        if (!loaded && FileAccess.FileExists(backup))
        {
            using var file = FileAccess.Open(backup, FileAccess.ModeFlags.Read);
            if (file != null && Apply(file.GetAsText())) { loaded = true; return; }
            GD.PushWarning($"OnlineRuns: ignoring unreadable {backup}");
        }
    }
}

internal sealed class QueuedRun
{
    [JsonPropertyName("run_token")] public string? RunToken { get; set; }
    [JsonPropertyName("level_id")] public int LevelId { get; set; }
    [JsonPropertyName("seed")] public int Seed { get; set; }
    [JsonPropertyName("mode")] public string Mode { get; set; } = "softcore";
    [JsonPropertyName("taps")] public int[] Taps { get; set; } = System.Array.Empty<int>();
    [JsonPropertyName("queued_at")] public string QueuedAtUtc { get; set; } = "";
    [JsonPropertyName("daily")] public bool Daily { get; set; }
    /// <summary>Provisional coins snapshot: for offline-coin reversal on reject.</summary>
    [JsonPropertyName("provisional_coins")] public int ProvisionalCoins { get; set; }
}

internal sealed class PendingRunsData
{
    [JsonPropertyName("runs")] public List<QueuedRun> Runs { get; set; } = new();
}

/// <summary>Pure payload construction/parsing (unit-testable, no IO/network).</summary>
internal static class OnlineRunPayloads
{
    public const int SchemaVersion = 1;

    /// <summary>
    /// Every mode other than Hardcore is sent as softcore.
    /// </summary>
    public static string ModeName(RunMode mode) => mode switch
    {
        RunMode.Hardcore => "hardcore",
        _ => "softcore"
    };

    /// <summary>
    /// Builds the start_level body. A daily run sends no level_id; a duel
    /// round is sent only when given.
    /// </summary>
    public static string BuildStart(int levelId, RunMode mode, bool daily,
        bool offline = false, (string DuelId, int RoundIndex)? duelRound = null)
    {
        // A daily run's level id is null and left out of the JSON, so the server picks the level.
        // Daily and offline are written only when true.
        var body = new StartLevelBody
        {
            LevelId = daily ? null : levelId,
            Mode = ModeName(mode),
            Daily = daily,
            Offline = offline,
            DuelRound = duelRound == null
                ? null
                : new DuelRoundRef
                {
                    DuelId = duelRound.Value.DuelId,
                    RoundIndex = duelRound.Value.RoundIndex
                }
        };
        return System.Text.Json.JsonSerializer.Serialize(body, OnlineRunsJsonContext.Default.StartLevelBody);
    }

    public static string BuildSubmit(string runToken, IReadOnlyList<int> taps)
        => System.Text.Json.JsonSerializer.Serialize(new SubmitLevelResultBody
        {
            SchemaVersion = SchemaVersion,
            RunToken = runToken,
            Taps = new List<int>(taps).ToArray()
        }, OnlineRunsJsonContext.Default.SubmitLevelResultBody);

    /// <summary>Returns null for any parse failure or absent token.</summary>
    public static string? ParseRunToken(string json)
    {
        try
        {
            var body = System.Text.Json.JsonSerializer.Deserialize(json,
                OnlineRunsJsonContext.Default.StartLevelResponseBody);
            // An empty token is treated as no token.
            return string.IsNullOrEmpty(body?.RunToken) ? null : body.RunToken;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public static StreakResponseBody? ParseStreak(string json)
    {
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize(json,
                OnlineRunsJsonContext.Default.StreakResponseBody);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public static SubmitLevelResponseBody? ParseSubmitResult(string json)
    {
        try
        {
            var body = System.Text.Json.JsonSerializer.Deserialize(json,
                OnlineRunsJsonContext.Default.SubmitLevelResponseBody);
            // A reply that parses but has valid set to false gives null, just like bad JSON.
            return body is { Valid: true } ? body : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}

internal sealed class StartLevelBody
{
    [JsonPropertyName("level_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? LevelId { get; set; }
    [JsonPropertyName("mode")] public string Mode { get; set; } = "softcore";
    [JsonPropertyName("daily")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Daily { get; set; }
    [JsonPropertyName("offline")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Offline { get; set; }
    [JsonPropertyName("duel_round")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DuelRoundRef? DuelRound { get; set; }
}

internal sealed class DuelRoundRef
{
    [JsonPropertyName("duel_id")] public string DuelId { get; set; } = "";
    [JsonPropertyName("round_index")] public int RoundIndex { get; set; }
}

internal sealed class SubmitLevelResultBody
{
    [JsonPropertyName("schema_version")] public int SchemaVersion { get; set; }
    [JsonPropertyName("run_token")] public string RunToken { get; set; } = "";
    [JsonPropertyName("taps")] public int[] Taps { get; set; } = System.Array.Empty<int>();
}

internal sealed class StartLevelResponseBody
{
    [JsonPropertyName("run_token")] public string? RunToken { get; set; }
}

internal sealed class SubmitLevelResponseBody
{
    [JsonPropertyName("valid")] public bool Valid { get; set; }
    [JsonPropertyName("stars")] public int Stars { get; set; }
    [JsonPropertyName("coins_granted")] public int CoinsGranted { get; set; }
    [JsonPropertyName("league_points")] public int LeaguePoints { get; set; }
    [JsonPropertyName("gold_cleared")] public int GoldCleared { get; set; }
    [JsonPropertyName("streak")] public int Streak { get; set; }
    [JsonPropertyName("streak_bonus")] public int StreakBonus { get; set; }
    [JsonPropertyName("hearts_returned")] public int HeartsReturned { get; set; }
    [JsonPropertyName("shields_used")] public int ShieldsUsed { get; set; }
    [JsonPropertyName("guidance_plus_used")] public int GuidancePlusUsed { get; set; }
    [JsonPropertyName("par_freeze_used")] public bool ParFreezeUsed { get; set; }
    [JsonPropertyName("mistake_eraser_used")] public bool MistakeEraserUsed { get; set; }
    [JsonPropertyName("halving_era")] public int HalvingEra { get; set; }
    [JsonPropertyName("wallet")] public WalletBody? Wallet { get; set; }
}

internal sealed class StreakResponseBody
{
    [JsonPropertyName("current")] public int Current { get; set; }
    [JsonPropertyName("best")] public int Best { get; set; }
    [JsonPropertyName("counted_today")] public bool CountedToday { get; set; }
    [JsonPropertyName("saved_day")] public string? SavedDay { get; set; }
}
