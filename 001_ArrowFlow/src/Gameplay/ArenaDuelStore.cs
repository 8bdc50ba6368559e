using System;
using System.Collections.Generic;
using Godot;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The duels this device took part in, for My Duels: one entry per duel id, newest first, with
/// its join code and this player's side. Finished duels stay listed, so the cap is what keeps
/// the save bounded. The prefs file holds only ids, codes and sides.
/// </summary>
internal static class ArenaDuelStore
{
    internal sealed record Entry(string DuelId, string Code, string Role);

    const string SavePath = "user://arena_duels.cfg";
    const int MaxEntries = 100;
    static bool _loaded, _diskIoOff;
    static readonly List<Entry> Entries = new();

    // No disk I/O when headless or when tests turn it off.
    static bool DiskIoEnabled => !_diskIoOff && DisplayServer.GetName() != "headless";

    internal static bool DiskIoEnabledForTest => DiskIoEnabled;

    /// <summary>Every remembered duel, newest first.</summary>
    internal static IReadOnlyList<Entry> All
    {
        get
        {
            Load();
            return Entries;
        }
    }

    /// <summary>
    /// Puts the duel at the top with this code and side; a duel already listed moves up instead
    /// of being listed twice.
    /// </summary>
    internal static void Remember(string duelId, string code, ArenaDuelRole role)
    {
        Load();
        Entries.RemoveAll(e => e.DuelId == duelId);
        Entries.Insert(0, new Entry(duelId, code, RoleName(role)));
        if (Entries.Count > MaxEntries) Entries.RemoveRange(MaxEntries, Entries.Count - MaxEntries);
        Save();
    }

    internal static void Forget(string duelId)
    {
        Load();
        if (Entries.RemoveAll(e => e.DuelId == duelId) > 0) Save();
    }

    /// <summary>This player's side of the duel, or null when this device never stored it.</summary>
    internal static ArenaDuelRole? RoleOf(string duelId)
    {
        Load();
        foreach (var e in Entries)
            if (e.DuelId == duelId)
                return e.Role == RoleName(ArenaDuelRole.Creator) ? ArenaDuelRole.Creator : ArenaDuelRole.Opponent;
        return null;
    }

    static string RoleName(ArenaDuelRole role) => role == ArenaDuelRole.Creator ? "creator" : "opponent";

    // ---------- prefs ----------

    static void Load()
    {
        if (_loaded) return;
        // Set before the disk check so headless runs never retry and keep the empty list.
        _loaded = true;
        if (!DiskIoEnabled) return;
        var cf = new ConfigFile();
        if (cf.Load(SavePath) != Error.Ok) return;
        var ids = (string[])cf.GetValue("duels", "ids", Array.Empty<string>());
        var codes = (string[])cf.GetValue("duels", "codes", Array.Empty<string>());
        var roles = (string[])cf.GetValue("duels", "roles", Array.Empty<string>());
        // Entries past the shortest array are dropped.
        int count = Math.Min(ids.Length, Math.Min(codes.Length, roles.Length));
        for (int i = 0; i < count; i++)
            Entries.Add(new Entry(ids[i], codes[i], roles[i]));
    }

    static void Save()
    {
        if (!DiskIoEnabled) return;
        var cf = new ConfigFile();
        var ids = new string[Entries.Count];
        var codes = new string[Entries.Count];
        var roles = new string[Entries.Count];
        for (int i = 0; i < Entries.Count; i++)
            (ids[i], codes[i], roles[i]) = (Entries[i].DuelId, Entries[i].Code, Entries[i].Role);
        cf.SetValue("duels", "ids", ids);
        cf.SetValue("duels", "codes", codes);
        cf.SetValue("duels", "roles", roles);
        if (cf.Save(SavePath) != Error.Ok)
            GD.PushWarning("Arena duels not saved");
    }

    internal static void ResetForTest()
    {
        _diskIoOff = true;       // Load() must not read or write the real user:// file
        _loaded = true;
        Entries.Clear();
    }
}
