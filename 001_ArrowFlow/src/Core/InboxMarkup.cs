using System;
using System.Collections.Generic;
using System.Text;

namespace ArrowFlow.Core;

/// <summary>Player Inbox message body — a deliberately small, safe markup subset.</summary>
/// <remarks>Supported: a leading
/// <c>- </c> = one bullet line; <c>**bold**</c>; <c>*italic*</c>; <c>[label](https://url)</c>
/// — everything else stays literal. Links may only go to <c>https://</c>: href targets are
/// the classic phishing vector, so anything else degrades to plain text.</remarks>
public static class InboxMarkup
{
    /// <summary>One rendered run of text. <see cref="Url"/> non-null = link.</summary>
    public readonly record struct Span(string Text, bool Bold, bool Italic, string? Url);

    /// <summary>One message line; <see cref="Bullet"/> = it was a <c>- </c> list item.</summary>
    public sealed record Line(bool Bullet, IReadOnlyList<Span> Spans);

    /// <summary>
    /// Splits the body on '\n' after dropping every '\r', so an empty body yields one line with no
    /// spans, and a trailing newline adds a final empty line.
    /// </summary>
    public static List<Line> Parse(string body)
    {
        var lines = new List<Line>();
        foreach (var raw in body.Replace("\r", "").Split('\n'))
        {
            var bullet = raw.StartsWith("- ", StringComparison.Ordinal);
            var spans = new List<Span>();
            // Only the "- " marker is stripped; the rest of a bullet line is parsed inline like
            // any other line.
            Inline(bullet ? raw[2..] : raw, false, false, spans);
            lines.Add(new Line(bullet, spans));
        }
        return lines;
    }

    /// <summary>Body flattened to plain text.</summary>
    public static string Plain(string body)
    {
        var sb = new StringBuilder();
        foreach (var line in Parse(body))
        {
            if (sb.Length > 0) sb.Append('\n');
            if (line.Bullet) sb.Append("• ");
            foreach (var s in line.Spans) sb.Append(s.Text);
        }
        return sb.ToString();
    }

    public static bool IsSafeUrl(string url) =>
        url.Length > 8
        && url.StartsWith("https://", StringComparison.Ordinal)
        && url.IndexOfAny(new[] { ' ', '\t', '"', '<', '>' }) < 0;

    static void Inline(string s, bool bold, bool italic, List<Span> into)
    {
        var buf = new StringBuilder();
        void Flush()
        {
            if (buf.Length > 0) into.Add(new Span(buf.ToString(), bold, italic, null));
            buf.Clear();
        }

        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            // A link label is kept as literal text, so markup inside the brackets is not styled.
            if (c == '[' && TryLink(s, i, out string label, out string url, out int end))
            {
                Flush();
                into.Add(new Span(label, bold, italic, url));
                // The loop's i++ lands on end, the first character after the closing ')'.
                i = end - 1;
            }
            else if (c == '*' && i + 1 < s.Length && s[i + 1] == '*'
                     && s.IndexOf("**", i + 2, StringComparison.Ordinal) is int be && be > i + 2)
            {
                Flush();
                Inline(s[(i + 2)..be], true, italic, into);
                // Skips past the closing "**"; the inner text was rendered by the recursive call.
                i = be + 1;
            }
            else if (c == '*' && s.IndexOf('*', i + 1) is int se && se > i + 1)
            {
                Flush();
                Inline(s[(i + 1)..se], bold, true, into);
                i = se;
            }
            else buf.Append(c);
        }
        Flush();
    }

    static bool TryLink(string s, int at, out string text, out string url, out int end)
    {
        text = url = "";
        end = at;
        var close = s.IndexOf("](", at + 1, StringComparison.Ordinal);
        if (close < 0 || close == at + 1) return false;
        var close2 = s.IndexOf(')', close + 2);
        if (close2 < 0) return false;
        var u = s[(close + 2)..close2];
        if (!IsSafeUrl(u)) return false;
        text = s[(at + 1)..close];
        url = u;
        end = close2 + 1;
        return true;
    }
}
