using System;
using Godot;

namespace ArrowFlow.Core;

/// <summary>
/// The lines of encouragement shown after a failed attempt, per language. Data only - no scene
/// and no node.
/// </summary>
public static class Encouragement
{
    private static readonly string[] English =
    [
        "You got this bud! Try again!",
        "So close. Go again!",
        "Shake it off, one more!",
        "Almost had it!",
        "Deep breath. You've got this.",
    ];

    private static readonly string[] French =
    [
        "Tu vas y arriver ! Encore une !",
        "Presque ! On recommence ?",
        "Courage, encore un essai !",
        "Pas loin ! On y retourne ?",
        "Respire, et on y retourne !",
    ];

    private static readonly string[] German =
    [
        "Du schaffst das! Nochmal!",
        "Fast geschafft! Weiter!",
        "Kopf hoch, noch ein Versuch!",
        "Knapp daneben! Gleich nochmal!",
        "Nicht aufgeben, du packst das!",
    ];

    /// <summary>
    /// Matched by language prefix; any other language reads English.
    /// </summary>
    internal static string[] PoolFor(string language)
    {
        // Prefix match so regional forms such as "fr_CA" or "de_AT" pick the same pool.
        if (language.StartsWith("fr", StringComparison.OrdinalIgnoreCase)) return French;
        if (language.StartsWith("de", StringComparison.OrdinalIgnoreCase)) return German;
        return English;
    }

    /// <summary>Most recent line handed out, for the no-immediate-repeat rule. Process-lifetime, never persisted.</summary>
    private static string? _last;

    public static string Next() => Next(OS.GetLocaleLanguage());

    internal static string Next(string language)
    {
        string[] pool = PoolFor(language);
        // A last line from another language is not found, so the whole pool is eligible after a
        // language switch.
        int previous = _last is null ? -1 : Array.IndexOf(pool, _last);
        // Every index except `previous` is eligible, drawn uniformly.
        int index = Random.Shared.Next(previous < 0 ? pool.Length : pool.Length - 1);
        // Shifting indices at or past previous skips it; with five lines and previous 2, draws 0-3
        // map to 0, 1, 3, 4.
        if (previous >= 0 && index >= previous) index++;
        // Assumes at least two lines per pool once a previous line is set; one line would draw
        // from an empty range.
        return _last = pool[index];
    }
}
