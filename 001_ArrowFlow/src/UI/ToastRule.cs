using System.Collections.Generic;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The toast length rule: a toast is read at a glance, so it holds at most <see cref="MaxWords"/>
/// words. A word is a run of non-space characters with at least one letter or digit, so a lone
/// glyph ("★") or a dot separator ("·") is not one. Every toast shown is reported here; one over
/// the limit logs a line and is kept in <see cref="Reported"/> for the end-of-run check.
/// </summary>
public static class ToastRule
{
    public const int MaxWords = 6;

    private static readonly List<string> _reported = new();

    /// <summary>The toasts over the limit shown since the last reset, in order.</summary>
    internal static IReadOnlyList<string> Reported => _reported;

    public static int WordCount(string text)
    {
        int words = 0;
        bool hasLetterOrDigit = false;
        foreach (char c in text)
        {
            if (char.IsWhiteSpace(c))
            {
                // A run ends at a space; it counts only if it held a letter or a digit.
                if (hasLetterOrDigit) words++;
                hasLetterOrDigit = false;
            }
            else if (char.IsLetterOrDigit(c))
            {
                hasLetterOrDigit = true;
            }
        }
        return hasLetterOrDigit ? words + 1 : words;
    }

    public static bool IsAllowed(string text) => WordCount(text) <= MaxWords;

    /// <summary>Called by every toast as it is shown.</summary>
    public static void Report(string text)
    {
        if (IsAllowed(text)) return;
        _reported.Add(text);
        GD.PushWarning($"Toast over {MaxWords} words ({WordCount(text)}): \"{text}\"");
    }

    internal static void ResetForTest() => _reported.Clear();
}
