using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ArrowFlow.Core;

/// <summary>One friends-list row: the player and where they stand.</summary>
public sealed record PlayerCard(
    string UserId,
    string Username,
    string AvatarUrl,
    string? Country,
    int Level,
    string Tier,
    long Rank,
    bool Online,
    bool IsFriend,
    bool IsSelf)
{
    /// <summary>Founder mark and the founder's number.</summary>
    public bool Founder { get; init; }
    public long FounderNo { get; init; }

    /// <summary>Coins earned this week.</summary>
    public long CoinsWeek { get; init; }

    /// <summary>Coins earned over the whole account lifetime.</summary>
    public long CoinsLifetime { get; init; }

    public long CoinsSpentWeek { get; init; }
    public long CoinsSpentLifetime { get; init; }
    public long Streak { get; init; }
    public long BestStreak { get; init; }
    public string BestTier { get; init; } = "";
    public long BestRank { get; init; }
    public long PlaytimeS { get; init; }
    public long JoinedAt { get; init; }

    /// <summary>Equipped cosmetics. "" is nothing equipped.</summary>
    public string EquippedFrame { get; init; } = "";
    public string EquippedSkin { get; init; } = "";
    public string EquippedTrail { get; init; } = "";

    /// <summary>The other direction of the friend edge: they added you.</summary>
    public bool TheyAddedMe { get; init; }

    /// <summary>The two together: you added them AND they added you.</summary>
    public bool IsMutual => IsFriend && TheyAddedMe;

    /// <summary>Head-to-head wins and losses against this player.</summary>
    public long H2hWins { get; init; }
    public long H2hLosses { get; init; }

    /// <summary>You blocked them.</summary>
    public bool Blocked { get; init; }

    /// <summary>Whether a bump can still be sent to this player.</summary>
    public bool CanBump { get; init; }

    /// <summary>Parse the server's "PlayerCard" object (null result if malformed).</summary>
    public static PlayerCard? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var id = Str(root, "user_id");
            // A card must have a non-empty user_id. Without one the whole object is rejected
            // rather than filled with blanks.
            if (string.IsNullOrEmpty(id)) return null;
            // Without an equipped object, eq is a default element of kind Undefined, so ObjStr
            // yields "" and the lookups never run.
            var eq = root.TryGetProperty("equipped", out var e) && e.ValueKind == JsonValueKind.Object ? e : default;
            var h2h = root.TryGetProperty("h2h", out var h) && h.ValueKind == JsonValueKind.Object ? h : default;
            return new PlayerCard(
                UserId: id,
                Username: Str(root, "username") ?? "",
                AvatarUrl: Str(root, "avatar_url") ?? "",
                Country: Str(root, "country"),
                Level: (int)Math.Clamp(Num(root, "level"), 0, 100000),
                Tier: Str(root, "tier") ?? "bronze",
                Rank: Math.Max(0, Num(root, "rank")),
                Online: Bool(root, "online"),
                IsFriend: Bool(root, "is_friend"),
                IsSelf: Bool(root, "is_self"))
            {
                Founder = Bool(root, "founder"),
                FounderNo = Math.Max(0, Num(root, "founder_no")),
                CoinsWeek = Math.Max(0, Num(root, "coins_week")),
                CoinsLifetime = Math.Max(0, Num(root, "coins_lifetime")),
                CoinsSpentWeek = Math.Max(0, Num(root, "coins_spent_week")),
                CoinsSpentLifetime = Math.Max(0, Num(root, "coins_spent_lifetime")),
                Streak = Math.Max(0, Num(root, "streak")),
                BestStreak = Math.Max(0, Num(root, "best_streak")),
                BestTier = Str(root, "best_tier") ?? "",
                BestRank = Math.Max(0, Num(root, "best_rank")),
                PlaytimeS = Math.Max(0, Num(root, "playtime_s")),
                JoinedAt = Math.Max(0, Num(root, "joined_at")),
                EquippedFrame = ObjStr(eq, "frame"),
                EquippedSkin = ObjStr(eq, "skin"),
                EquippedTrail = ObjStr(eq, "trail"),
                TheyAddedMe = Bool(root, "they_added_me"),
                H2hWins = h2h.ValueKind == JsonValueKind.Object ? Math.Max(0, Num(h2h, "wins")) : 0,
                H2hLosses = h2h.ValueKind == JsonValueKind.Object ? Math.Max(0, Num(h2h, "losses")) : 0,
                Blocked = Bool(root, "blocked"),
                CanBump = Bool(root, "can_bump"),
            };
        }
        catch (JsonException) { return null; }
    }

    private static string ObjStr(JsonElement o, string name)
        => o.ValueKind == JsonValueKind.Object ? (Str(o, name) ?? "") : "";

    private static string? Str(JsonElement o, string name)
        => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// Numbers may arrive quoted as strings.
    private static long Num(JsonElement o, string name)
    {
        if (o.TryGetProperty(name, out var v))
        {
            // Integers that overflow a long, and fractional numbers, fall through and read as 0.
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
            // NumberStyles.None accepts only plain digits, with no sign, spaces or separators. So
            // a quoted "-5" or " 7" reads as 0.
            if (v.ValueKind == JsonValueKind.String
                && long.TryParse(v.GetString(), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out n)) return n;
        }
        // A missing property, a null or another kind also reads as 0. Parse then clamps most
        // numbers to zero or more, so 0 is the floor.
        return 0;
    }

    private static bool Bool(JsonElement o, string name)
        => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}

/// <summary>Friends-list helpers: request bodies, a memory of known friendships,
/// and the list's policy numbers. No I/O.</summary>
public static class Friends
{
    public const int Cap = 100;
    public const int NameMin = 3;
    public const int NameMax = 24;
    public const int ReportReasonMax = 500;

    /// <summary>
    /// This is static and shared by the whole process. Clear empties it when the account changes.
    /// Ordinal comparison means user ids are matched case-sensitively.
    /// </summary>
    private static readonly Dictionary<string, bool> Known = new(StringComparer.Ordinal);

    /// null = unknown.
    public static bool? IsFriend(string? userId)
        => userId is not null && Known.TryGetValue(userId, out var f) ? f : null;

    public static void Remember(string userId, bool isFriend)
    {
        // An empty id is ignored, so it is never remembered. Storing again overwrites the earlier
        // value.
        if (userId.Length > 0) Known[userId] = isFriend;
    }

    /// Forget remembered relationships, so another account does not inherit them.
    public static void Clear() => Known.Clear();

    /// Request bodies carrying a user id or a username.
    public static string UserIdPayload(string userId)
        => "{\"user_id\":\"" + JsonEncodedText.Encode(userId) + "\"}";

    public static string UsernamePayload(string username)
        => "{\"username\":\"" + JsonEncodedText.Encode(username) + "\"}";

    /// <summary>
    /// A null entry becomes "". Only the outer whitespace is trimmed.
    /// </summary>
    public static string CleanName(string? typed) => (typed ?? "").Trim();

    /// True once there is enough typed to look up.
    public static bool CanFind(string? typed) => CleanName(typed).Length >= NameMin;

    /// True when a response body reports rate limiting (HTTP 429).
    public static bool IsRateLimited(string? body)
        => body is not null && (body.StartsWith("HTTP 429", StringComparison.Ordinal)
            || body.Contains("too many requests", StringComparison.OrdinalIgnoreCase));

    /// The block body. "block":false unblocks.
    public static string BlockPayload(string userId, bool block)
        => "{\"user_id\":\"" + JsonEncodedText.Encode(userId) + "\"" +
           ",\"block\":" + (block ? "true" : "false") + "}";

    /// The report body, reason trimmed and capped at 500 characters.
    public static string ReportPayload(string userId, string reason, string context)
    {
        var safe = reason.Trim();
        // Cutting happens after trimming and counts UTF-16 units, so 500 is a unit count, not a
        // byte count.
        if (safe.Length > ReportReasonMax) safe = safe[..ReportReasonMax];
        // Each value goes through JsonEncodedText, so quotes and control characters in user input
        // cannot break the JSON body.
        return "{\"user_id\":\"" + JsonEncodedText.Encode(userId) + "\"" +
               ",\"reason\":\"" + JsonEncodedText.Encode(safe) + "\"" +
               ",\"context\":\"" + JsonEncodedText.Encode(context) + "\"}";
    }
}

/// <summary>
/// The one place the app decides what "today" is: the game day turns at
/// Eastern midnight for everyone at once.
///
/// US daylight saving is computed here rather than asked of the OS: DST
/// begins at 02:00 EST on the 2nd Sunday of March and ends at 02:00 EDT on
/// the 1st Sunday of November.
/// </summary>
public static class GameDay
{
    public const string Format = "yyyy-MM-dd";

    private static readonly TimeSpan Est = TimeSpan.FromHours(-5);
    private static readonly TimeSpan Edt = TimeSpan.FromHours(-4);

    /// The current game day: the UTC instant shifted to Eastern time.
    public static DateTime Today(DateTime utcNow)
        => (utcNow + OffsetAt(utcNow)).Date;

    /// yyyy-MM-dd for a game day.
    public static string Key(DateTime gameDate)
        => gameDate.ToString(Format, System.Globalization.CultureInfo.InvariantCulture);

    /// When the next game day begins (Eastern midnight), in UTC.
    public static DateTime NextStartUtc(DateTime utcNow)
    {
        var t = Today(utcNow).AddDays(1);
        // The next game day starts at midnight, which never coincides with a 02:00 switch. So
        // comparing calendar dates is enough: midnight on the March Sunday is still EST, and
        // midnight on the November Sunday is still EDT.
        var off = t > SecondSundayOfMarch(t.Year) && t <= FirstSundayOfNovember(t.Year) ? Edt : Est;
        // Eastern midnight minus a negative offset lands later in UTC. For example, 00:00 EDT
        // becomes 04:00 UTC.
        return DateTime.SpecifyKind(t - off, DateTimeKind.Utc);
    }

    private static TimeSpan OffsetAt(DateTime utc)
    {
        // Switching at 02:00 EST means 07:00 UTC on that Sunday.
        var begin = SecondSundayOfMarch(utc.Year).AddHours(7);   // 02:00 EST
        // Switching back at 02:00 EDT means 06:00 UTC, the first instant that reads as 01:00 EST.
        var end = FirstSundayOfNovember(utc.Year).AddHours(6);   // 02:00 EDT
        // The begin bound is inclusive and the end bound exclusive, so each switch instant belongs
        // to the new offset.
        return utc >= begin && utc < end ? Edt : Est;
    }

    private static DateTime SecondSundayOfMarch(int year) => NthSunday(year, 3, 2);
    private static DateTime FirstSundayOfNovember(int year) => NthSunday(year, 11, 1);

    /// The nth (1-based) Sunday of a month, as a calendar date.
    private static DateTime NthSunday(int year, int month, int n)
    {
        var first = new DateTime(year, month, 1);
        // Days from the 1st to the first Sunday, plus a week per extra n. If the 1st is a Thursday
        // (4), (7-4)%7 = 3 gives the 4th, and n = 2 gives the 11th. A Sunday 1st gives 0.
        return first.AddDays((7 - (int)first.DayOfWeek) % 7 + 7 * (n - 1));
    }
}
