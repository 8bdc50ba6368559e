using System;
using System.Collections.Generic;
using System.Text.Json;
using ArrowFlow.Core;
using ArrowFlow.UI;

namespace ArrowFlow.Gameplay;

/// <summary>
/// This week's live league as get_league answers it: the tier, the cycle's end, the ranked
/// records, the player's own record, the prize ladder and last week's paid reward.
/// Built from the JSON body; null when the body cannot be read.
/// </summary>
internal sealed class LiveLeague
{
    public LeagueTier Tier { get; private init; }
    public DateTime CycleEndUtc { get; private init; }
    public IReadOnlyList<LiveLeagueEntry> Records { get; private init; } = Array.Empty<LiveLeagueEntry>();
    public LiveLeagueEntry? Own { get; private init; }
    public LiveLeaguePrizes? Prizes { get; private init; }
    public LiveLeagueReward? LastReward { get; private init; }

    /// <summary>
    /// Decodes the body. A root that is not an object, or text that is not JSON, yields null.
    /// Missing parts read as empty: no records, no own row, no prizes, no reward.
    /// </summary>
    public static LiveLeague? Parse(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            var records = new List<LiveLeagueEntry>();
            if (root.TryGetProperty("records", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (JsonElement r in arr.EnumerateArray())
                    if (r.ValueKind == JsonValueKind.Object)
                        records.Add(ReadEntry(r));

            LiveLeagueEntry? own = root.TryGetProperty("own", out JsonElement o) && o.ValueKind == JsonValueKind.Object
                ? ReadEntry(o) : null;

            return new LiveLeague
            {
                Tier = ParseTier(LastWeek.ReadString(root, "tier")),
                CycleEndUtc = LastWeek.ReadTime(root, "cycle_end"),
                Records = records,
                Own = own,
                Prizes = ReadPrizes(root),
                LastReward = ReadReward(root),
            };
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The server's tier name; anything else (or nothing) is Bronze.</summary>
    public static LeagueTier ParseTier(string? tier) => tier switch
    {
        "silver" => LeagueTier.Silver,
        "gold" => LeagueTier.Gold,
        "grandmaster" => LeagueTier.Grandmaster,
        _ => LeagueTier.Bronze,
    };

    /// <summary>
    /// The same league with the known looks on every other player's row. A name missing from
    /// the maps keeps its current ids; the player's own row is left alone (its look is local).
    /// </summary>
    public LiveLeague WithAvatars(IReadOnlyDictionary<string, int> avatars, IReadOnlyDictionary<string, int> frames)
    {
        var records = new List<LiveLeagueEntry>(Records.Count);
        foreach (LiveLeagueEntry r in Records)
        {
            if (r.IsPlayer) { records.Add(r); continue; }
            int avatar = avatars.TryGetValue(r.Name, out int a) ? a : r.AvatarId;
            int frame = frames.TryGetValue(r.Name, out int f) ? f : r.FrameId;
            records.Add(r with { AvatarId = avatar, FrameId = frame });
        }
        return new LiveLeague
        {
            Tier = Tier, CycleEndUtc = CycleEndUtc, Records = records, Own = Own,
            Prizes = Prizes, LastReward = LastReward,
        };
    }

    /// <summary>
    /// The other players whose looks to ask for, each once and never the player's own row: the
    /// names not yet known, the names in <paramref name="refresh"/>, or every name when
    /// <paramref name="all"/>. At most <paramref name="max"/> names, in board order.
    /// </summary>
    public List<string> UsernamesToFetch(IReadOnlyDictionary<string, int> known, int max,
        bool all = false, ISet<string>? refresh = null)
    {
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (LiveLeagueEntry r in Records)
        {
            if (names.Count >= max) break;
            if (r.IsPlayer || !seen.Add(r.Name)) continue;
            if (all || !known.ContainsKey(r.Name) || (refresh?.Contains(r.Name) ?? false))
                names.Add(r.Name);
        }
        return names;
    }

    private static LiveLeagueEntry ReadEntry(JsonElement row)
    {
        string name = LastWeek.ReadString(row, "username");
        // A blank name reads "Player"; ranks and scores that are not plain non-negative integers
        // read 0.
        return new LiveLeagueEntry(
            Math.Max(0L, LastWeek.ReadLong(row, "rank")),
            string.IsNullOrWhiteSpace(name) ? "Player" : name,
            Math.Max(0L, LastWeek.ReadLong(row, "score")),
            isSelf: ReadTrue(row, "is_self"),
            online: ReadTrue(row, "online"));
    }

    private static LiveLeaguePrizes? ReadPrizes(JsonElement root)
    {
        if (!root.TryGetProperty("prizes", out JsonElement p) || p.ValueKind != JsonValueKind.Object) return null;
        var coins = new List<long>();
        if (p.TryGetProperty("coins", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (JsonElement c in arr.EnumerateArray())
                coins.Add(c.ValueKind == JsonValueKind.Number && c.TryGetInt64(out long n) ? Math.Max(0L, n) : 0L);
        return new LiveLeaguePrizes(Math.Max(0L, LastWeek.ReadLong(p, "min_ranked")), Math.Max(0L, LastWeek.ReadLong(p, "ranked")), coins);
    }

    /// <summary>A reward of 0 coins (or none at all) is nothing to celebrate: null.</summary>
    private static LiveLeagueReward? ReadReward(JsonElement root)
    {
        if (!root.TryGetProperty("last_reward", out JsonElement r) || r.ValueKind != JsonValueKind.Object) return null;
        long coins = LastWeek.ReadLong(r, "coins");
        if (coins <= 0) return null;
        return new LiveLeagueReward(LastWeek.ReadLong(r, "cycle"), ParseTier(LastWeek.ReadString(r, "tier")), LastWeek.ReadLong(r, "rank"), coins);
    }

    private static bool ReadTrue(JsonElement row, string name)
        => row.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.True;
}
