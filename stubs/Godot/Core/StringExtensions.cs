// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: StringExtensions (path
// parts, casing, hashing, conversions).
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Godot;

public static class StringExtensions
{
    private static (string Prefix, string Tail) SplitProtocol(string s)
    {
        int i = s.IndexOf("://", StringComparison.Ordinal);
        if (i >= 0) return (s[..(i + 3)], s[(i + 3)..]);
        if (s.StartsWith('/')) return ("/", s[1..]);
        return ("", s);
    }

    public static string GetBaseDir(this string instance)
    {
        var (prefix, tail) = SplitProtocol(instance);
        // Only '/' splits here, so "a\b.txt" gives "" rather than "a"; Godot's GetBaseDir also
        // splits at a backslash.
        int sep = tail.LastIndexOf('/');
        return sep < 0 ? prefix : prefix + tail[..sep];
    }

    public static string GetFile(this string instance)
    {
        int sep = Math.Max(instance.LastIndexOf('/'), instance.LastIndexOf('\\'));
        return sep < 0 ? instance : instance[(sep + 1)..];
    }

    public static string GetExtension(this string instance)
    {
        string file = instance.GetFile();
        int dot = file.LastIndexOf('.');
        return dot < 0 ? "" : file[(dot + 1)..];
    }

    public static string GetBaseName(this string instance)
    {
        int dot = instance.LastIndexOf('.');
        int sep = instance.LastIndexOf('/');
        return dot > sep ? instance[..dot] : instance;
    }

    public static string PathJoin(this string instance, string file)
        => instance.Length == 0 ? file : instance.EndsWith('/') || file.StartsWith('/') ? instance + file : instance + "/" + file;

    public static string SimplifyPath(this string instance)
    {
        var (prefix, tail) = SplitProtocol(instance);
        var parts = new System.Collections.Generic.List<string>();
        foreach (var p in tail.Split('/'))
        {
            if (p.Length == 0 || p == ".") continue;
            if (p == ".." && parts.Count > 0 && parts[^1] != "..") parts.RemoveAt(parts.Count - 1);
            else parts.Add(p);
        }
        return prefix + string.Join("/", parts);
    }

    public static bool IsAbsolutePath(this string instance) => instance.StartsWith('/') || instance.Contains("://");
    public static bool IsRelativePath(this string instance) => !instance.IsAbsolutePath();

    public static string ToSnakeCase(this string instance)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < instance.Length; i++)
        {
            char c = instance[i];
            if (char.IsUpper(c) && i > 0 && (char.IsLower(instance[i - 1]) || char.IsDigit(instance[i - 1]) || (i + 1 < instance.Length && char.IsLower(instance[i + 1])))) sb.Append('_');
            sb.Append(c == ' ' || c == '-' ? '_' : char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    public static string ToPascalCase(this string instance)
        => string.Concat(instance.ToSnakeCase().Split('_', StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpperInvariant(w[0]) + w[1..]));

    public static string ToCamelCase(this string instance)
    {
        string p = instance.ToPascalCase();
        return p.Length == 0 ? p : char.ToLowerInvariant(p[0]) + p[1..];
    }

    public static string Capitalize(this string instance)
        => string.Join(" ", instance.ToSnakeCase().Split('_', StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpperInvariant(w[0]) + w[1..]));

    public static string Md5Text(this string instance) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(instance))).ToLowerInvariant();
    public static byte[] Md5Buffer(this string instance) => MD5.HashData(Encoding.UTF8.GetBytes(instance));
    public static string Sha256Text(this string instance) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(instance))).ToLowerInvariant();
    public static byte[] Sha256Buffer(this string instance) => SHA256.HashData(Encoding.UTF8.GetBytes(instance));
    public static string Sha1Text(this string instance) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(instance))).ToLowerInvariant();
    public static byte[] ToUtf8Buffer(this string instance) => Encoding.UTF8.GetBytes(instance);
    public static byte[] ToAsciiBuffer(this string instance) => Encoding.ASCII.GetBytes(instance);
    public static string GetStringFromUtf8(this byte[] bytes) => Encoding.UTF8.GetString(bytes);
    public static string GetStringFromAscii(this byte[] bytes) => Encoding.ASCII.GetString(bytes);
    public static string HexEncode(this byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    public static bool Match(this string instance, string expr, bool caseSensitive = true)
        => caseSensitive ? Node.Match(instance, expr) : Node.Match(instance.ToLowerInvariant(), expr.ToLowerInvariant());
    public static bool MatchN(this string instance, string expr) => instance.Match(expr, false);

    public static bool IsValidInt(this string instance) => long.TryParse(instance, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _);
    public static bool IsValidFloat(this string instance) => double.TryParse(instance, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
    public static int ToInt(this string instance) => (int)Variant.CreateFrom(instance).AsInt64();
    public static double ToFloat(this string instance) => Variant.CreateFrom(instance).AsDouble();
    public static string StripEdges(this string instance, bool left = true, bool right = true)
        => left && right ? instance.Trim() : left ? instance.TrimStart() : right ? instance.TrimEnd() : instance;
    public static string Left(this string instance, int pos) => pos < 0 ? instance[..Math.Max(0, instance.Length + pos)] : instance[..Math.Min(pos, instance.Length)];
    public static string Right(this string instance, int pos) => pos < 0 ? instance[Math.Min(instance.Length, -pos)..] : instance[Math.Max(0, instance.Length - pos)..];
    public static string Substr(this string instance, int from, int len = -1) => len < 0 ? instance[from..] : instance.Substring(from, Math.Min(len, instance.Length - from));
    public static string URIEncode(this string instance) => Uri.EscapeDataString(instance);
    public static string URIDecode(this string instance) => Uri.UnescapeDataString(instance);
    public static string XmlEscape(this string instance) => System.Security.SecurityElement.Escape(instance) ?? "";
    /// <summary>
    /// Only backslash, newline, tab and double quote are escaped here. Godot's CEscape also escapes
    /// carriage return, single quote and the other C control escapes.
    /// </summary>
    public static string CEscape(this string instance) => instance.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\t", "\\t").Replace("\"", "\\\"");
    /// <summary>
    /// This reuses the four escapes of CEscape. Godot's JsonEscape keeps its own list, which also
    /// escapes carriage return.
    /// </summary>
    public static string JsonEscape(this string instance) => instance.CEscape();
    public static string ValidateNodeName(this string instance) => new(instance.Select(c => c is '.' or ':' or '@' or '/' or '"' or '%' ? '_' : c).ToArray());
    public static string ValidateFilename(this string instance) => new(instance.Select(c => c is ':' or '/' or '\\' or '?' or '*' or '"' or '|' or '%' or '<' or '>' ? '_' : c).ToArray());
    /// <summary>
    /// A name with spaces at either end, such as " a.txt", passes here because only the trimmed
    /// length is checked; Godot's IsValidFileName rejects any name that differs from its trimmed
    /// form.
    /// </summary>
    public static bool IsValidFilename(this string instance) => instance == instance.ValidateFilename() && instance.Trim().Length > 0;
}
