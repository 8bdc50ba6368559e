using ArrowFlow.Core;
using Godot;
using System;
using System.Collections.Generic;

namespace ArrowFlow.UI;

/// <summary>
/// Invite nudge: a toast that opens the invite-friend sheet. It appears only
/// after positive moments: enough won duels, or a 7-day streak. It never
/// shows inside a level and appears at most once a week. Unshared wins are
/// queued per duel id, without duplicates. The prefs file holds only ids and
/// timestamps.
/// </summary>
internal static class InviteNudge
{
    internal const string Text = "Know someone who'd beat you? Invite ›";
    internal const double ShowSec = 6.0;
    const string SavePath = "user://invite_friend.cfg";
    const int WinsNeeded = 3;              // unshared wins within the last week
    const int StreakNeeded = 7;
    static readonly TimeSpan Week = TimeSpan.FromDays(7.0);
    static bool _loaded, _diskIoOff;
    static long _lastShown;                // 0 = never
    static bool _streakNudged;
    // (duelId, winTime) — unshared wins only; deduped per duel id.
    static readonly List<(string Id, long T)> Wins = new();

    // No disk I/O when headless or when tests turn it off.
    static bool DiskIoEnabled => !_diskIoOff && DisplayServer.GetName() != "headless";

    /// <summary>A duel won. Queues at most one unshared win per duel.</summary>
    internal static void NoteWin(string duelId, DateTime utcNow)
    {
        Load();
        // A repeated duel id returns before pruning, even when its earlier win is over a week old.
        foreach (var (id, _) in Wins) if (id == duelId) return;
        long now = ToUnix(utcNow);
        // Pruning happens only when a new win arrives. A win exactly one week old is kept, and Due
        // applies the same window.
        Wins.RemoveAll(w => now - w.T > (long)Week.TotalSeconds);
        Wins.Add((duelId, now));
        Save();
    }

    /// <summary>A 7-day local streak row. Below 7 re-arms the streak trigger.</summary>
    internal static void NoteStreak(int streak)
    {
        Load();
        if (streak >= StreakNeeded || !_streakNudged) return;
        _streakNudged = false;
        Save();
    }

    /// <summary>Gate: never inside a level, at most once a week, and only with
    /// enough wins from the last week that came after the last nudge, or with
    /// a streak that has not been nudged yet.</summary>
    internal static bool Due(DateTime utcNow, int streak, bool inLevel)
    {
        Load();
        if (inLevel) return false;
        long now = ToUnix(utcNow);
        // 604800 seconds must pass since the last show, so a nudge at day 0 blocks until exactly
        // day 7. A _lastShown of 0 means never shown and skips this check.
        if (_lastShown > 0 && now - _lastShown < (long)Week.TotalSeconds)
            return false;
        int unshared = 0;
        foreach (var (_, t) in Wins)
            if (now - t <= (long)Week.TotalSeconds && t > _lastShown) unshared++;
        return unshared >= WinsNeeded
            || (streak >= StreakNeeded && !_streakNudged);
    }

    /// <summary>Stamps the show time and consumes the streak trigger at 7.</summary>
    internal static void MarkShown(DateTime utcNow, int streak)
    {
        Load();
        _lastShown = ToUnix(utcNow);
        if (streak >= StreakNeeded) _streakNudged = true;
        Save();
    }

    /// <summary>Shows the nudge toast when it is due and no unlock toast is
    /// already showing. <paramref name="inLevel"/> suppresses it.</summary>
    internal static bool MaybeShow(Node host, bool inLevel)
    {
        int streak = Progress.Instance.StreakCurrent;
        DateTime now = DateTime.UtcNow;
        // Runs before Due so that a streak below seven re-arms the trigger first.
        NoteStreak(streak);
        if (InfoToast.UnlockShowing || !Due(now, streak, inLevel)) return false;
        // Stamping before the toast shows makes any re-entrant MaybeShow fail the weekly gate.
        MarkShown(now, streak);
        InfoToast.ShowUnlock(Text, "user-plus", () =>
        {
            // The host may be freed or detached before the toast is tapped.
            if (GodotObject.IsInstanceValid(host) && host.IsInsideTree())
                InviteFriendSheet.Open(host);
        });
        // Auto-dismiss after ShowSec if this toast is still the one showing.
        host.GetTree().CreateTimer(ShowSec).Timeout += () =>
        {
            // Another unlock toast may have replaced this one within the six seconds, and that
            // toast must not be dismissed.
            if (InfoToast.UnlockShowing && InfoToast.CurrentText == Text)
                InfoToast.DismissUnlock();
        };
        return true;
    }

    /// <summary>
    /// The DateTime must have Kind Utc. A Local value would be shifted by the machine's offset.
    /// </summary>
    static long ToUnix(DateTime utc) => new DateTimeOffset(utc).ToUnixTimeSeconds();

    // ---------- prefs (ids + timestamps only, never names) ----------

    static void Load()
    {
        if (_loaded) return;
        // Set before the disk check so headless runs never retry and keep empty state. A failed
        // load also leaves the defaults.
        _loaded = true;                 // behind the gate: headless stays empty
        if (!DiskIoEnabled) return;
        var cf = new ConfigFile();
        if (cf.Load(SavePath) != Error.Ok) return;
        _lastShown = (long)cf.GetValue("invite", "last_shown", 0L);
        _streakNudged = (bool)cf.GetValue("invite", "streak_nudged", false);
        var ids = (string[])cf.GetValue("invite", "win_ids",
            Array.Empty<string>());
        var times = (long[])cf.GetValue("invite", "win_times",
            Array.Empty<long>());
        // If the id and time arrays differ in length, the extra entries are dropped.
        for (int i = 0; i < Math.Min(ids.Length, times.Length); i++)
            Wins.Add((ids[i], times[i]));
    }

    static void Save()
    {
        if (!DiskIoEnabled) return;
        var cf = new ConfigFile();
        cf.SetValue("invite", "last_shown", _lastShown);
        cf.SetValue("invite", "streak_nudged", _streakNudged);
        var ids = new string[Wins.Count];
        var times = new long[Wins.Count];
        for (int i = 0; i < Wins.Count; i++) { ids[i] = Wins[i].Id; times[i] = Wins[i].T; }
        cf.SetValue("invite", "win_ids", ids);
        cf.SetValue("invite", "win_times", times);
        if (cf.Save(SavePath) != Error.Ok)
            GD.PushWarning("Invite nudge state not saved");
    }

    internal static void ResetForTest()
    {
        _diskIoOff = true;       // Load() must not load a real user:// file
        // Without this, the next call's Load() would append file wins to the cleared list.
        _loaded = true;          // skip the fresh-test Load()
        _lastShown = 0; _streakNudged = false;
        Wins.Clear();
    }
}
