using System;
using System.Text;

namespace ArrowFlow.Core;

/// <summary>
/// Pure rules for device-link codes. The value is eight plain digits; it is
/// shown to the player as two groups of four, and whatever the keyboard left in the
/// field (separators, stray characters) is stripped before judging.
/// </summary>
public static class LinkCode
{
    public const int Digits = 8;

    /// <summary>Digits only, at most eight. Everything else is discarded.</summary>
    public static string Normalize(string raw)
    {
        // Null and empty both yield an empty string, so callers never see null.
        if (string.IsNullOrEmpty(raw)) return "";
        var digits = new StringBuilder(Digits);
        foreach (var c in raw)
        {
            // Only ASCII digits pass; full-width or other Unicode digits are dropped like
            // separators.
            if (c is < '0' or > '9') continue;
            digits.Append(c);
            // Stops at eight digits, so pasted extra text past a full code is ignored.
            if (digits.Length == Digits) break;
        }
        return digits.ToString();
    }

    /// <summary>True when the normalized value is a complete code worth sending.</summary>
    public static bool IsComplete(string digits) => digits.Length == Digits;

    /// <summary>"12345678" as "1234-5678" — the dash is ours, never typed.</summary>
    public static string Format(string digits) =>
        digits.Length > 4 ? digits[..4] + "-" + digits[4..] : digits;

    /// <summary>Seconds left on a deadline, rounded up and never negative.</summary>
    public static int SecondsLeft(ulong deadlineMs, ulong nowMs) =>
        nowMs >= deadlineMs ? 0 : (int)Math.Min(int.MaxValue, (deadlineMs - nowMs + 999) / 1000);

    /// <summary>Countdown line for a code's expiry; zero or negative reads as spent.</summary>
    public static string ExpiryText(int secondsLeft) =>
        secondsLeft <= 0
            ? "This code has expired"
            : $"Expires in {secondsLeft / 60:00}:{secondsLeft % 60:00}";

    /// <summary>Line shown while the server is cooling down after bad codes.</summary>
    public static string WaitText(int minutes) =>
        $"Too many wrong codes. Try again in {Math.Max(1, minutes)} {(minutes <= 1 ? "minute" : "minutes")}.";
}
