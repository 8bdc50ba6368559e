using System;
using System.Collections.Generic;
using System.Text.Json;
using ArrowFlow.UI;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The world halving as get_halving answers it: the era (0 pays full coins, each later era
/// half the one before), the clears per era, the clears into this era, whether this is the final
/// era, when the month resets to full, the Top Miners, the player's own row and whether the
/// player is this era's Top miner.
/// </summary>
internal sealed class HalvingState
{
    public int Era { get; private init; }
    public long Interval { get; private init; }
    public long ClearsIntoEra { get; private init; }
    public bool Final { get; private init; }
    /// <summary>When rewards reset to full; DateTime.MinValue when the answer had none.</summary>
    public DateTime NextResetUtc { get; private init; }
    public IReadOnlyList<HalvingMiner> Miners { get; private init; } = Array.Empty<HalvingMiner>();
    public HalvingMiner? Own { get; private init; }
    public bool TopMiner { get; private init; }

    /// <summary>Decodes the body; null when it is not a JSON object. Fields that are missing or
    /// of the wrong kind read as 0, false or empty.</summary>
    public static HalvingState? Parse(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            int era = (int)Math.Clamp(LastWeek.ReadLong(root, "era"), 0, int.MaxValue);
            long interval = Math.Max(0L, LastWeek.ReadLong(root, "interval"));
            // An answer without clears_into_era gives the month's clears past the earlier eras.
            long into = root.TryGetProperty("clears_into_era", out _)
                ? LastWeek.ReadLong(root, "clears_into_era")
                : LastWeek.ReadLong(root, "clears") - era * interval;

            var miners = new List<HalvingMiner>();
            if (root.TryGetProperty("miners", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (JsonElement m in arr.EnumerateArray())
                    if (m.ValueKind == JsonValueKind.Object)
                        miners.Add(ReadMiner(m));

            long reset = LastWeek.ReadLong(root, "next_reset");
            return new HalvingState
            {
                Era = era,
                Interval = interval,
                ClearsIntoEra = Math.Max(0L, into),
                Final = ReadTrue(root, "final"),
                NextResetUtc = reset is <= 0 or >= 253402300800L ? DateTime.MinValue
                    : DateTimeOffset.FromUnixTimeSeconds(reset).UtcDateTime,
                Miners = miners,
                Own = root.TryGetProperty("own", out JsonElement own) && own.ValueKind == JsonValueKind.Object
                    ? ReadMiner(own) : null,
                TopMiner = ReadTrue(root, "top_miner"),
            };
        }
        catch (JsonException) { return null; }
    }

    private static HalvingMiner ReadMiner(JsonElement m)
    {
        string name = LastWeek.ReadString(m, "username");
        string flag = LastWeek.ReadString(m, "flag");
        return new HalvingMiner(
            Math.Max(0L, LastWeek.ReadLong(m, "rank")),
            string.IsNullOrWhiteSpace(name) ? "Player" : name,
            flag.Length == 2 ? flag.ToUpperInvariant() : "",
            Math.Max(0L, LastWeek.ReadLong(m, "clears")),
            ReadTrue(m, "is_self"));
    }

    private static bool ReadTrue(JsonElement row, string name)
        => row.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.True;

}
