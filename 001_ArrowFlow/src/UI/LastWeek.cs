using ArrowFlow.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace ArrowFlow.UI;

/// <summary>
/// Moved holds one of the Up, Down or Stay constants below.
/// </summary>
internal readonly record struct RowResult(string Moved, long Coins, LeagueTier Tier);

/// <summary>One row of last week's standings.</summary>
internal readonly record struct LastWeekEntry(
    long Rank, string Name, string? Country, long Score, string Moved, long Coins);

/// <summary>The viewer's own result, with the tier they went on to.</summary>
internal readonly record struct LastWeekYou(long Rank, string Moved, long Coins, LeagueTier NextTier);

/// <summary>
/// Last week at a glance: the field and where each row moved.
/// Built from a league history JSON body; null when there is nothing to show.
/// </summary>
internal sealed class LastWeek
{
    public LeagueTier Tier { get; private init; }
    public DateTime CycleStartUtc { get; private init; }
    public DateTime CycleEndUtc { get; private init; }
    public long Players { get; private init; }
    public IReadOnlyList<LastWeekEntry> Entries { get; private init; } = Array.Empty<LastWeekEntry>();
    public LastWeekYou? You { get; private init; }

    public const string Up = "up", Down = "down", Stay = "stay";

    /// <summary>
    /// Decodes the body, validating shape. A "none" body, a body without rows or
    /// malformed JSON yields null.
    /// </summary>
    public static LastWeek? Parse(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // A non-object root or an explicit "none": true means there is no week to show.
            if (root.ValueKind != JsonValueKind.Object
                || (root.TryGetProperty("none", out JsonElement none) && none.ValueKind == JsonValueKind.True))
                return null;

            var rows = new List<LastWeekEntry>();
            if (root.TryGetProperty("entries", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (JsonElement j in arr.EnumerateArray())
                {
                    // Non-object rows are skipped rather than failing the whole body.
                    if (j.ValueKind != JsonValueKind.Object) continue;
                    string name = ReadString(j, "name");
                    string country = ReadString(j, "country");
                    // Negative numbers clamp to 0; a blank name becomes "Player"; country is kept
                    // only as a two-letter code, upper-cased.
                    rows.Add(new LastWeekEntry(
                        Math.Max(0L, ReadLong(j, "rank")),
                        string.IsNullOrWhiteSpace(name) ? "Player" : name,
                        country.Length == 2 ? country.ToUpperInvariant() : null,
                        Math.Max(0L, ReadLong(j, "score")),
                        ReadMoved(j),
                        Math.Max(0L, ReadLong(j, "coins"))));
                }
            // A week with no usable rows shows nothing, even if "you" is present.
            if (rows.Count == 0) return null;

            LastWeekYou? you = null;
            if (root.TryGetProperty("you", out JsonElement y) && y.ValueKind == JsonValueKind.Object)
                you = new LastWeekYou(Math.Max(0L, ReadLong(y, "rank")), ReadMoved(y),
                    Math.Max(0L, ReadLong(y, "coins")), Gameplay.LiveLeague.ParseTier(ReadString(y, "next_tier")));

            LeagueTier tier = Gameplay.LiveLeague.ParseTier(ReadString(root, "tier"));
            DateTime end = ReadTime(root, "cycle_end");
            DateTime start = ReadTime(root, "cycle_start");
            // A missing start is taken as seven days before a known end, so the header range can
            // still be built.
            if (start == DateTime.MinValue && end != DateTime.MinValue) start = end.AddDays(-7);
            return new LastWeek
            {
                Tier = tier, CycleStartUtc = start, CycleEndUtc = end,
                Players = Math.Max(rows.Count, ReadLong(root, "players")),
                Entries = rows, You = you,
            };
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The tier the viewer reached: the next tier when they moved, else last week's.</summary>
    public LeagueTier ResultTier
        => You is { Moved: Up or Down } y ? y.NextTier : Tier;

    /// <summary>True when this row is the viewer's own (rank matches; 0 rows never match).</summary>
    public bool IsPlayer(LastWeekEntry entry)
        => You is { Rank: > 0 } y && entry.Rank == y.Rank;

    /// <summary>
    /// Largest rank that moved up: where the promotion line falls.
    /// 0 when no row moved up.
    /// </summary>
    public long LastPromotedRank
        => Entries.Where(e => e.Moved == Up).Select(e => e.Rank).DefaultIfEmpty(0).Max();

    /// <summary>
    /// "Oct 6 – 12" for the header, in the player's own calendar.
    /// "" when either bound is unknown.
    /// </summary>
    internal static string DateRange(DateTime startUtc, DateTime endUtc)
    {
        // DateTime.MinValue is the parse result for an absent or out-of-range time.
        if (startUtc == DateTime.MinValue || endUtc == DateTime.MinValue) return "";
        DateTime s = startUtc.ToLocalTime();
        DateTime e = endUtc.ToLocalTime();
        CultureInfo inv = CultureInfo.InvariantCulture;
        string start = s.ToString("MMM d", inv);
        // Same month gives "Oct 6 – 12"; across months gives "Sep 29 – Oct 5". Month names are
        // invariant English.
        string end = s.Month == e.Month ? e.Day.ToString(inv) : e.ToString("MMM d", inv);
        return start + " – " + end;
    }

    /// <summary>
    /// The card's two strings and the receipt pill's word, including the weeks
    /// a player is not scored.
    /// </summary>
    internal (string Head, string Sub, string Pill) ResultStrip()
    {
        string tier = LeagueTierInfo.DisplayName(Tier);
        // A missing viewer or rank 0 means the player was not scored this week.
        if (You is not { Rank: not 0 } y)
            return (tier + " week is over", "You did not score this week", "");

        string rank = $"You finished #{y.Rank}";
        // Empty when staying; the Where below drops empty parts so no stray " · " appears.
        string next = y.Moved is Up or Down ? LeagueTierInfo.DisplayName(y.NextTier) + " next week" : "";

        // Coins paid out mean the week's chest was opened and claimed.
        if (y.Coins > 0)
            return (tier + " chest opened",
                string.Join(" · ", new[] { rank, $"+{y.Coins} coins", next }.Where(s => s.Length > 0)), "CLAIMED");
        // Only reached when no coins were paid, so the pill stays empty.
        string head = y.Moved switch
        {
            Up => "Moved up to " + LeagueTierInfo.DisplayName(y.NextTier),
            Down => "Moved down to " + LeagueTierInfo.DisplayName(y.NextTier),
            _ => "Stayed in " + tier,
        };
        return (head, rank, "");
    }

    /// <summary>The receipt pill's word for the viewer's own band.</summary>
    internal string ResultPill
        => You is not { Rank: not 0 } y ? ""
        : y.Moved switch { Up => "You moved up", Down => "You moved down", _ => "You stayed" };

    /// <summary>The relocation tag per row: where the row actually moved.</summary>
    internal static string MovedTag(string moved, LeagueTier tier) => moved switch
    {
        Up => tier == LeagueTier.Grandmaster ? "▲" : "▲ " + LeagueTierInfo.DisplayName(tier + 1),
        Down => tier == LeagueTier.Bronze ? "▼" : "▼ " + LeagueTierInfo.DisplayName(tier - 1),
        _ => "Stayed",
    };

    /// <summary>
    /// Any unrecognised or missing value is treated as Stay.
    /// </summary>
    private static string ReadMoved(JsonElement row) => ReadString(row, "moved") switch
    {
        Up => Up, Down => Down, _ => Stay,
    };

    internal static string ReadString(JsonElement row, string name)
        => row.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    internal static DateTime ReadTime(JsonElement row, string name)
    {
        long secs = ReadLong(row, name);
        // 0 or beyond the representable range counts as unknown.
        return secs is <= 0 or >= 253402300800L ? DateTime.MinValue
            : DateTimeOffset.FromUnixTimeSeconds(secs).UtcDateTime;
    }

    internal static long ReadLong(JsonElement row, string name)
    {
        if (!row.TryGetProperty(name, out JsonElement v)) return 0;
        // Numbers may arrive as JSON strings; NumberStyles.None accepts plain digits only, so
        // signs, spaces and decimals yield 0, as do non-integer or overflowing numbers.
        return v.ValueKind switch
        {
            JsonValueKind.String when long.TryParse(v.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out long p) => p,
            JsonValueKind.Number when v.TryGetInt64(out long n) => n,
            _ => 0,
        };
    }
}
