using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ArrowFlow.Core;

namespace ArrowFlow.Tools.ParityDump;

/// <summary>
/// The generator's ground truth for the cross-build board check — free of any engine type,
/// so it runs under plain dotnet. Both sides print through the same CanonicalText, so a
/// changed key set or text form surfaces as a golden mismatch.
/// </summary>
public static class BoardFingerprint
{
    /// <summary>Level ids sampled beyond the first hundred.</summary>
    public static readonly int[] HardcoreSampleLevels = { 150, 250, 500, 750, 999 };

    /// <summary>The pinned daily dates — ISO, since the daily generator takes a date.</summary>
    public static readonly string[] DailyDates = { "2026-01-01", "2026-06-15", "2026-09-14", "2027-02-28", "2028-02-29" };

    /// <summary>
    /// Yields 100 ordinary levels, then the five hardcore samples, then the five dailies, 110 keys
    /// in a fixed order. The order is stable, so a dump lists boards the same way on every run.
    /// </summary>
    public static IEnumerable<string> AllKeys()
    {
        for (int id = 1; id <= 100; id++) yield return LevelKey(id);
        foreach (int id in HardcoreSampleLevels) yield return LevelKey(id);
        foreach (string date in DailyDates) yield return "daily:" + date;
    }

    /// <summary>
    /// Invariant culture keeps the id in plain ASCII digits, so the key matches the golden file
    /// whatever the machine's locale.
    /// </summary>
    public static string LevelKey(int id) => "level:" + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Rebuild the board a key names: a daily from its date, a level from the generator.
    /// </summary>
    public static Level Build(string key)
    {
        // A daily key carries its date, parsed as UTC midnight. A date that is not exactly
        // yyyy-MM-dd throws a FormatException here rather than building a board for some other
        // day.
        if (key.StartsWith("daily:", StringComparison.Ordinal))
            return DailyChallenge.GenerateTodays(DateTime.ParseExact(
                key["daily:".Length..], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal));
        // Seed argument 0 and the V4 version are pinned. Changing either changes every level
        // board and so every level golden.
        return LevelGenerator.GenerateLevel(LevelId(key), 0, LevelGenerator.GeneratorVersion.V4);
    }

    /// <summary>
    /// The same level key's board as the authored table holds it.
    /// </summary>
    public static Level BuildBaked(string key) => AuthoredLevels.GetLevel(LevelId(key));

    public static bool IsLevelKey(string key) => key.StartsWith("level:", StringComparison.Ordinal);

    /// <summary>
    /// Only level keys carry an id. A daily key passed here throws rather than being read as a
    /// level.
    /// </summary>
    private static int LevelId(string key)
    {
        if (!IsLevelKey(key)) throw new ArgumentException($"unknown board key '{key}'");
        // NumberStyles.None rejects signs, spaces and separators, so "level:+5" or "level: 5"
        // fails instead of aliasing "level:5".
        return int.Parse(key["level:".Length..], NumberStyles.None, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The whole comparison, canonical and ordered: ids, seed, exit direction and cells in arrow-id
    /// order, then the board's own solution, so the golden file can be read and diffed.
    /// </summary>
    public static string CanonicalText(string key, Level level)
    {
        var sb = new StringBuilder();
        var inv = CultureInfo.InvariantCulture;
        // Invariant formatting plus an explicit "\n", never Environment.NewLine, keeps the text
        // byte-identical across operating systems and locales.
        sb.Append(inv, $"board {key} id={level.Id} seed={level.Seed} w={level.Width} h={level.Height} arrows={level.Arrows.Count}\n");
        // Sorted by id so the text does not depend on the order the generator stores arrows in.
        foreach (ArrowPath a in level.Arrows.OrderBy(p => p.Id))
        {
            sb.Append(inv, $"arrow {a.Id} exit={a.ExitDir} cells=");
            sb.AppendJoin(';', a.Cells.Select(c => string.Create(inv, $"{c.X},{c.Y}")));
            sb.Append('\n');
        }
        // The solver runs on a fresh grid from the level, so a change in solver output also shows
        // as a mismatch. A null result is written as "none", not an empty list.
        List<int>? solution = BoardSolver.Solve(level.CreateGrid());
        sb.Append("solution ");
        sb.Append(solution == null ? "none" : string.Join(',', solution.Select(id => id.ToString(inv))));
        sb.Append('\n');
        return sb.ToString();
    }

    /// <summary>Lowercase hex SHA-256 of the UTF-8 text — the form the golden file records.</summary>
    public static string Sha256Hex(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// Parse golden lines of the form "&lt;key&gt; &lt;sha256hex&gt;". Blank lines and lines
    /// starting with '#' are skipped, so the file can carry its own provenance note.
    /// </summary>
    public static Dictionary<string, string> ParseGoldens(IEnumerable<string> lines)
    {
        // Ordinal comparison, so keys match byte for byte. A duplicate key makes Add throw, so a
        // repeated golden line fails loudly.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            // Runs of spaces count as one separator, but any third field makes the line malformed.
            string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) throw new FormatException($"bad golden line '{line}'");
            result.Add(parts[0], parts[1]);
        }
        return result;
    }
}
