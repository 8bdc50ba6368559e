// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: JSON (numbers come back as
// floats, as in Godot).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Godot;

public partial class Json : Resource
{
    private static readonly JsonSerializerOptions Relaxed = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private string _text = "";

    public Variant Data { get; set; }
    public string GetParsedText() => _text;
    private string _errorMessage = "";
    private int _errorLine;

    public Error Parse(string jsonText, bool keepText = false)
    {
        if (keepText) _text = jsonText;
        try
        {
            using var doc = JsonDocument.Parse(jsonText, new JsonDocumentOptions { AllowTrailingCommas = false });
            Data = Convert(doc.RootElement);
            _errorMessage = "";
            _errorLine = 0;
            return Error.Ok;
        }
        catch (JsonException e)
        {
            _errorMessage = e.Message;
            _errorLine = (int)(e.LineNumber ?? 0) + 1;
            return Error.ParseError;
        }
    }

    public int GetErrorLine() => _errorLine;
    public string GetErrorMessage() => _errorMessage;

    public static Variant ParseString(string jsonString)
    {
        var j = new Json();
        return j.Parse(jsonString) == Error.Ok ? j.Data : default;
    }

    private static Variant Convert(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                var d = new Collections.Dictionary();
                foreach (var p in e.EnumerateObject()) d[p.Name] = Convert(p.Value);
                return d;
            case JsonValueKind.Array:
                return new Collections.Array(e.EnumerateArray().Select(Convert));
            case JsonValueKind.String: return e.GetString()!;
            case JsonValueKind.Number: return e.GetDouble();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            default: return default;
        }
    }

    public static string Stringify(Variant data, string indent = "", bool sortKeys = true, bool fullPrecision = false)
    {
        var sb = new StringBuilder();
        Write(sb, data, indent, sortKeys, fullPrecision, "");
        return sb.ToString();
    }

    private static void Write(StringBuilder sb, Variant v, string indent, bool sortKeys, bool full, string cur)
    {
        string nl = indent.Length > 0 ? "\n" : "";
        string colon = indent.Length > 0 ? ": " : ":";
        switch (v.Obj)
        {
            case null: sb.Append("null"); break;
            case bool b: sb.Append(b ? "true" : "false"); break;
            case long l: sb.Append(l.ToString(CultureInfo.InvariantCulture)); break;
            case double dd:
                if (double.IsNaN(dd) || double.IsInfinity(dd)) { sb.Append("null"); break; }
                sb.Append(dd == Math.Floor(dd) && Math.Abs(dd) < 1e15 ? dd.ToString("0", CultureInfo.InvariantCulture) + ".0"
                    : full ? dd.ToString("R", CultureInfo.InvariantCulture) : dd.ToString("0.##############", CultureInfo.InvariantCulture));
                break;
            case Collections.Dictionary dict:
            {
                var pairs = dict.Select(kv => (Key: kv.Key.AsString(), kv.Value)).ToList();
                if (sortKeys) pairs = pairs.OrderBy(p => p.Key, StringComparer.Ordinal).ToList();
                sb.Append('{').Append(nl);
                for (int i = 0; i < pairs.Count; i++)
                {
                    sb.Append(cur + indent).Append(JsonSerializer.Serialize(pairs[i].Key, Relaxed)).Append(colon);
                    Write(sb, pairs[i].Value, indent, sortKeys, full, cur + indent);
                    if (i < pairs.Count - 1) sb.Append(',');
                    sb.Append(nl);
                }
                sb.Append(cur).Append('}');
                break;
            }
            case Collections.Array arr:
                WriteList(sb, arr.ToList(), indent, sortKeys, full, cur);
                break;
            case System.Array packed when v.Obj is not string:
                WriteList(sb, packed.Cast<object?>().Select(Variant.FromObject).ToList(), indent, sortKeys, full, cur);
                break;
            default:
                sb.Append(JsonSerializer.Serialize(v.AsString(), Relaxed));
                break;
        }
    }

    private static void WriteList(StringBuilder sb, List<Variant> items, string indent, bool sortKeys, bool full, string cur)
    {
        string nl = indent.Length > 0 ? "\n" : "";
        sb.Append('[').Append(nl);
        for (int i = 0; i < items.Count; i++)
        {
            sb.Append(cur + indent);
            Write(sb, items[i], indent, sortKeys, full, cur + indent);
            if (i < items.Count - 1) sb.Append(',');
            sb.Append(nl);
        }
        sb.Append(cur).Append(']');
    }
}
