using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The hardcore run that is in flight, kept on disk — and in one other
/// place, the online wallet, which is the other way to find the run again
/// after the game closes mid-run.
/// </summary>
internal static class HardcoreRuns
{
    internal static readonly string SavePath = UserPath.For("hardcore_run.json");
    internal static readonly TimeSpan ResumeWindow = TimeSpan.FromHours(24);

    private static HardcoreRunSave? _saved;
    private static bool _loaded;

    /// <summary>
    /// Headless runs never touch the disk: nothing is loaded, written or deleted, and state lives
    /// only in memory.
    /// </summary>
    private static bool DiskIoEnabled => DisplayServer.GetName() != "headless";

    internal static HardcoreRunSave Saved
    {
        get
        {
            // Loading happens once; a failed or missing load still counts as loaded and stays
            // null.
            if (!_loaded)
            {
                _loaded = true;
                if (DiskIoEnabled)
                    _saved = Load();
            }
            return _saved;
        }
    }

    internal static void Begin(RunRecord run, string dailyDate, int escrowHearts, int startShields, DateTime utcNow)
    {
        // A run without a token is never saved, since every later call matches on the token.
        if (run.Token == null)
            return;
        // Marked loaded so a later Saved read does not replace this fresh run with the file on
        // disk.
        _loaded = true;
        _saved = new HardcoreRunSave
        {
            RunToken = run.Token,
            LevelId = run.LevelId,
            DailyDate = run.Daily ? dailyDate : null,
            EscrowHearts = escrowHearts,
            StartShields = startShields,
            StartedAtUtc = utcNow.ToString("O"),
        };
        Write();
    }

    internal static void Adopt(HardcoreRunSave save)
    {
        _loaded = true;
        _saved = save;
        Write();
    }

    internal static void RecordProgress(RunRecord run, double elapsedSeconds)
    {
        var saved = Saved;
        // Progress for any other run than the saved one is ignored.
        if (saved == null || saved.RunToken != run.Token)
            return;
        // Copied so later taps on the run do not alter the saved array before the next write.
        saved.Taps = [.. run.Taps];
        // Truncated toward zero; 1.2345 s becomes 1234 ms.
        saved.ElapsedMs = (long)(elapsedSeconds * 1000);
        Write();
    }

    internal static void RecordBuy(RunRecord run, int tapIndex, string kind)
    {
        var saved = Saved;
        if (saved == null || saved.RunToken != run.Token)
            return;
        saved.Buys.Add(new RunBuy { TapIndex = tapIndex, Kind = kind });
        Write();
    }

    /// <summary>
    /// The player gave the run up. The removal is sent to the server; when it
    /// cannot be sent, or is reported undelivered, the save stays, marked
    /// <c>Left</c>, so the removal can be retried later.
    /// <para>
    /// <paramref name="grace"/>: the player did not quit — the app backgrounded
    /// or the screen locked. A deliberate LEAVE keeps the silent path.
    /// </para>
    /// </summary>
    internal static void Leave(string runToken, bool grace = false)
    {
        if (runToken == null)
            return;
        // Dropped from the wallet's active record before the send, whether or not the send
        // succeeds.
        OnlineEconomy.ForgetActiveHardcore(runToken);
        // When LeaveRun returns true the save is cleared at once; a later report of non-delivery
        // recreates it through MarkLeft so the removal is retried, unless a run begun since holds
        // the save.
        var before = Saved;
        if (OnlineEconomy.LeaveRun(runToken, grace, delivered =>
        {
            if (!delivered && (_saved == null || _saved == before))
                MarkLeft(runToken);
        }))
        {
            Clear(runToken);
            return;
        }

        MarkLeft(runToken);
    }

    /// <summary>
    /// Seconds since the saved run started. Null when there is no saved run
    /// for this token, or when its start time will not parse.
    /// </summary>
    internal static double? SecondsSinceStart(string runToken, DateTime utcNow)
    {
        var saved = Saved;
        if (saved == null || runToken == null || saved.RunToken != runToken)
            return null;
        if (!DateTime.TryParse(saved.StartedAtUtc, null, DateTimeStyles.RoundtripKind, out var started))
            return null;
        return (utcNow - started).TotalSeconds;
    }

    private static void MarkLeft(string runToken)
    {
        _loaded = true;
        // When the save belongs to another run or is gone, it is replaced by a bare save holding
        // only the token, so the pending removal survives a restart.
        if (_saved?.RunToken != runToken)
            _saved = new HardcoreRunSave { RunToken = runToken };
        _saved.Left = true;
        Write();
    }

    /// <summary>
    /// A prior LEAVE whose removal was never confirmed gets retried.
    /// </summary>
    internal static void SendPendingLeave()
    {
        var saved = Saved;
        // Retried with a deliberate leave, not the grace path.
        if (saved is { Left: true })
            Leave(saved.RunToken);
    }

    internal static void Clear(string runToken)
    {
        // Only the matching run is removed, so a stale token cannot erase a newer save.
        if (runToken == null || Saved?.RunToken != runToken)
            return;
        _saved = null;
        if (DiskIoEnabled && FileAccess.FileExists(SavePath))
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SavePath));
    }

    /// <summary>
    /// What the game should carry on with, given what it remembers and what
    /// the wallet now says.
    /// <para>
    /// The wallet is authority where it knows anything at all. A run still
    /// waiting in the HEART queue is not picked up here, so it is not
    /// restored twice.
    /// </para>
    /// <para>
    /// Without the wallet, what was last recorded locally has to carry the
    /// decision, and the run must have started within the resume window.
    /// </para>
    /// </summary>
    internal static HardcoreRunSave? ResumeCandidate(
        HardcoreRunSave? saved,
        ActiveHardcoreBody? active,
        bool walletKnown,
        ICollection<string> queuedTokens,
        DateTime utcNow)
    {
        // A run that has been given up on is not resumed unless the wallet is
        // known and no longer reports that same run as active.
        if (saved is { Left: true } && (!walletKnown || active?.RunToken == saved.RunToken))
            return null;

        if (walletKnown)
        {
            // A wallet that is known but reports nothing active means no run resumes, even with a
            // local save; a queued token is left to the HEART queue.
            if (active == null || queuedTokens.Contains(active.RunToken))
                return null;
            // The same run kept locally wins over a rebuilt one because it holds the taps, buys
            // and elapsed time.
            if (saved?.RunToken == active.RunToken)
                return saved;

            // The wallet reports only an expiry, so the start time is rebuilt by stepping back one
            // resume window; an expiry of 1000 h then gives a start of 976 h. Shields are not in
            // the wallet and come from current progress.
            return new HardcoreRunSave
            {
                RunToken = active.RunToken,
                LevelId = active.LevelId,
                DailyDate = active.DailyDate,
                EscrowHearts = Math.Max(1, active.Hearts),
                StartShields = Progress.Instance?.ShieldCount ?? 0,
                StartedAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(active.ExpiresAt).UtcDateTime
                    .Add(-ResumeWindow)
                    .ToString("O"),
            };
        }

        // Without the wallet, only the local save can decide, and a queued token is still skipped.
        if (saved == null || queuedTokens.Contains(saved.RunToken))
            return null;
        if (!DateTime.TryParse(saved.StartedAtUtc, null, DateTimeStyles.RoundtripKind, out var started))
            return null;
        // A start exactly one window ago is already too old; an unparsable start time returns null
        // above.
        return utcNow - started < ResumeWindow ? saved : null;
    }

    private static void Write()
    {
        if (!DiskIoEnabled || _saved == null)
            return;
        string json = JsonSerializer.Serialize(_saved, HardcoreRunsJsonContext.Default.HardcoreRunSave);
        SafeFile.WriteAtomicText(SavePath, json);
    }

    private static HardcoreRunSave? Load()
    {
        // The recovery reader accepts a candidate only if it parses with a token.
        string? text = SafeFile.ReadTextWithRecovery(SavePath, candidate => Parse(candidate) != null);
        var save = text == null ? null : Parse(text);
        if (text != null && save == null)
            GD.PushWarning($"HardcoreRuns: ignoring unreadable {SavePath}");
        return save;
    }

    internal static HardcoreRunSave? Parse(string json)
    {
        try
        {
            var save = JsonSerializer.Deserialize(json, HardcoreRunsJsonContext.Default.HardcoreRunSave);
            // A save with a missing or empty token counts as unreadable.
            return string.IsNullOrEmpty(save?.RunToken) ? null : save;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static string Serialize(HardcoreRunSave save)
        => JsonSerializer.Serialize(save, HardcoreRunsJsonContext.Default.HardcoreRunSave);
}

internal sealed class HardcoreRunSave
{
    [JsonPropertyName("run_token")]
    public string RunToken { get; set; } = "";

    [JsonPropertyName("level_id")]
    public int LevelId { get; set; }

    [JsonPropertyName("daily_date")]
    public string? DailyDate { get; set; }

    [JsonPropertyName("escrow_hearts")]
    public int EscrowHearts { get; set; }

    [JsonPropertyName("start_shields")]
    public int StartShields { get; set; }

    [JsonPropertyName("taps")]
    public int[] Taps { get; set; } = Array.Empty<int>();

    [JsonPropertyName("buys")]
    public List<RunBuy> Buys { get; set; } = new();

    [JsonPropertyName("elapsed_ms")]
    public long ElapsedMs { get; set; }

    [JsonPropertyName("left")]
    public bool Left { get; set; }

    [JsonPropertyName("started_at")]
    public string StartedAtUtc { get; set; } = "";
}

internal sealed class RunBuy
{
    [JsonPropertyName("tap_index")]
    public int TapIndex { get; set; }

    /// <summary>RunItems.UNDO or RunItems.SWAP.</summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "";
}
