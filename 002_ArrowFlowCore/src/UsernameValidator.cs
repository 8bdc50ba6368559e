using System.Text.RegularExpressions;

namespace ArrowFlow.Core;

/// <summary>
/// Username gate: 3–24 characters; letters, digits, spaces and the symbols _ - . only;
/// no leading, trailing or doubled spaces; at least one letter.
/// </summary>
public static class UsernameValidator
{
    /// <summary>Minimum character count.</summary>
    public const int MinLength = 3;

    /// <summary>Maximum character count.</summary>
    public const int MaxLength = 24;

    /// <summary>
    /// True when <paramref name="username"/> satisfies all the rules. On failure,
    /// <paramref name="error"/> holds a short player-facing reason; on success it is empty.
    /// </summary>
    public static bool IsValid(string username, out string error)
    {
        // Null, empty and all-whitespace input stop here, before Length is read.
        if (string.IsNullOrWhiteSpace(username))
        {
            error = "Pick a name first";
            return false;
        }
        if (username.Length < MinLength || username.Length > MaxLength)
        {
            error = $"Use {MinLength}–{MaxLength} characters";
            return false;
        }
        // Leading, trailing or doubled spaces fail; single spaces between words pass.
        if (username != username.Trim() || username.Contains("  "))
        {
            error = "No extra spaces";
            return false;
        }
        // ASCII letters only, so accented letters are rejected.
        if (!Regex.IsMatch(username, "^[a-zA-Z0-9_ \\-\\.]+$"))
        {
            error = "Letters, numbers, spaces and _ - . only";
            return false;
        }
        // Forbids names made only of digits, spaces or symbols, such as "123" or "_._".
        if (!Regex.IsMatch(username, "[a-zA-Z]"))
        {
            error = "Add at least one letter";
            return false;
        }
        // Callers get an empty string, never null, on success.
        error = string.Empty;
        return true;
    }
}
