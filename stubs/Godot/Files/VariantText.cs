// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Godot's text form of
// values, as project.godot and ConfigFile files hold them (read and write).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Godot;

internal static class VariantText
{
    // ------------------------------------------------------------------ writing

    public static string Write(Variant v)
    {
        switch (v.Obj)
        {
            case null: return "null";
            case bool b: return b ? "true" : "false";
            case long l: return l.ToString(CultureInfo.InvariantCulture);
            case double d: return Float(d);
            case string s: return Quote(s);
            case StringName sn: return "&" + Quote(sn);
            case NodePath np: return "NodePath(" + Quote(np) + ")";
            case Vector2 p: return $"Vector2({Float(p.X)}, {Float(p.Y)})";
            case Vector2I pi: return $"Vector2i({pi.X}, {pi.Y})";
            case Vector3 p3: return $"Vector3({Float(p3.X)}, {Float(p3.Y)}, {Float(p3.Z)})";
            case Rect2 r: return $"Rect2({Float(r.Position.X)}, {Float(r.Position.Y)}, {Float(r.Size.X)}, {Float(r.Size.Y)})";
            case Rect2I ri: return $"Rect2i({ri.Position.X}, {ri.Position.Y}, {ri.Size.X}, {ri.Size.Y})";
            case Color c: return $"Color({Float(c.R)}, {Float(c.G)}, {Float(c.B)}, {Float(c.A)})";
            case Transform2D t: return $"Transform2D({Float(t.X.X)}, {Float(t.X.Y)}, {Float(t.Y.X)}, {Float(t.Y.Y)}, {Float(t.Origin.X)}, {Float(t.Origin.Y)})";
            case Collections.Dictionary dict:
                if (dict.Count == 0) return "{}";
                return "{\n" + string.Join(",\n", dict.Select(kv => Write(kv.Key) + ": " + Write(kv.Value))) + "\n}";
            case Collections.Array arr: return "[" + string.Join(", ", arr.Select(Write)) + "]";
            case byte[] ba: return "PackedByteArray(" + string.Join(", ", ba) + ")";
            case int[] ia: return "PackedInt32Array(" + string.Join(", ", ia) + ")";
            case long[] la: return "PackedInt64Array(" + string.Join(", ", la) + ")";
            case float[] fa: return "PackedFloat32Array(" + string.Join(", ", fa.Select(f => Float(f))) + ")";
            case double[] da: return "PackedFloat64Array(" + string.Join(", ", da.Select(Float)) + ")";
            case string[] sa: return "PackedStringArray(" + string.Join(", ", sa.Select(Quote)) + ")";
            case Vector2[] va: return "PackedVector2Array(" + string.Join(", ", va.Select(p => Float(p.X) + ", " + Float(p.Y))) + ")";
            case Color[] ca: return "PackedColorArray(" + string.Join(", ", ca.Select(c => $"{Float(c.R)}, {Float(c.G)}, {Float(c.B)}, {Float(c.A)}")) + ")";
            // Objects are written as Object(Class) with no properties in this stub, unlike Godot,
            // which writes each stored property as "name": value inside the parentheses, the form
            // ReadObject reads.
            case GodotObject o: return $"Object({o.GetClass()})";
            default: return Quote(v.AsString());
        }
    }

    private static string Float(double d)
    {
        if (double.IsPositiveInfinity(d)) return "inf";
        // Negative infinity is written as -inf in this stub, unlike Godot, which writes inf_neg
        // (the word the reader below accepts).
        if (double.IsNegativeInfinity(d)) return "-inf";
        if (double.IsNaN(d)) return "nan";
        string s = d.ToString("R", CultureInfo.InvariantCulture);
        if (!s.Contains('.') && !s.Contains('E') && !s.Contains('e')) s += ".0";
        return s.Replace("E", "e");
    }

    private static string Float(float f) => Float(double.Parse(f.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));

    public static string Quote(string s)
    {
        var sb = new StringBuilder("\"");
        foreach (char ch in s)
        {
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\t': sb.Append("\\t"); break;
                case '\r': sb.Append("\\r"); break;
                default: sb.Append(ch); break;
            }
        }
        return sb.Append('"').ToString();
    }

    // ------------------------------------------------------------------ reading

    public sealed class Reader
    {
        private readonly string _s;
        private int _i;

        public Reader(string s, int start = 0) { _s = s; _i = start; }
        public int Position => _i;
        public bool AtEnd { get { SkipSpace(); return _i >= _s.Length; } }

        private void SkipSpace()
        {
            while (_i < _s.Length)
            {
                char c = _s[_i];
                if (char.IsWhiteSpace(c)) { _i++; continue; }
                if (c == ';') { while (_i < _s.Length && _s[_i] != '\n') _i++; continue; }
                break;
            }
        }

        private char Peek() { SkipSpace(); return _i < _s.Length ? _s[_i] : '\0'; }

        private void Expect(char c)
        {
            if (Peek() != c) throw new FormatException($"Expected '{c}' at {_i}.");
            _i++;
        }

        public Variant ReadValue()
        {
            char c = Peek();
            if (c == '"') return ReadString();
            if (c == '&' && _i + 1 < _s.Length && _s[_i + 1] == '"') { _i++; return new StringName(ReadString()); }
            if (c == '^' && _i + 1 < _s.Length && _s[_i + 1] == '"') { _i++; return new NodePath(ReadString()); }
            if (c == '[') return ReadArray();
            if (c == '{') return ReadDictionary();
            if (c == '-' || c == '+' || c == '.' || char.IsDigit(c)) return ReadNumber();
            string ident = ReadIdent();
            switch (ident)
            {
                case "true": return true;
                case "false": return false;
                case "null": case "nil": return default;
                case "inf": return double.PositiveInfinity;
                case "inf_neg": return double.NegativeInfinity;
                case "nan": return double.NaN;
            }
            if (Peek() == '(') return ReadConstructor(ident);
            throw new FormatException($"Unexpected '{ident}' at {_i}.");
        }

        private string ReadIdent()
        {
            SkipSpace();
            int start = _i;
            while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '_')) _i++;
            if (_i == start) throw new FormatException($"Unexpected character '{(_i < _s.Length ? _s[_i] : '?')}' at {_i}.");
            return _s[start.._i];
        }

        private string ReadString()
        {
            Expect('"');
            var sb = new StringBuilder();
            while (_i < _s.Length && _s[_i] != '"')
            {
                char ch = _s[_i++];
                if (ch == '\\' && _i < _s.Length)
                {
                    char e = _s[_i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            sb.Append((char)Convert.ToInt32(_s.Substring(_i, 4), 16));
                            _i += 4;
                            break;
                        default: sb.Append(e); break;
                    }
                }
                else sb.Append(ch);
            }
            _i++;
            return sb.ToString();
        }

        private Variant ReadNumber()
        {
            SkipSpace();
            int start = _i;
            while (_i < _s.Length && (char.IsDigit(_s[_i]) || "+-.eExXabcdefABCDEF_".IndexOf(_s[_i]) >= 0))
            {
                if ((_s[_i] == '+' || _s[_i] == '-') && _i > start && _s[_i - 1] != 'e' && _s[_i - 1] != 'E') break;
                _i++;
            }
            string text = _s[start.._i].Replace("_", "");
            if (text.StartsWith("0x") || text.StartsWith("-0x"))
                return (text[0] == '-' ? -1 : 1) * Convert.ToInt64(text.TrimStart('-')[2..], 16);
            if (text.Contains('.') || text.Contains('e') || text.Contains('E'))
                return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            return long.Parse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        }

        private Variant ReadArray()
        {
            Expect('[');
            var arr = new Collections.Array();
            while (Peek() != ']')
            {
                arr.Add(ReadValue());
                if (Peek() == ',') _i++;
            }
            _i++;
            return arr;
        }

        private Variant ReadDictionary()
        {
            Expect('{');
            var dict = new Collections.Dictionary();
            while (Peek() != '}')
            {
                var key = ReadValue();
                char sep = Peek();
                if (sep == ':' || sep == '=') _i++;
                dict[key] = ReadValue();
                if (Peek() == ',') _i++;
            }
            _i++;
            return dict;
        }

        private List<Variant> ReadArgs()
        {
            Expect('(');
            var args = new List<Variant>();
            while (Peek() != ')')
            {
                args.Add(ReadValue());
                if (Peek() == ',') _i++;
            }
            _i++;
            return args;
        }

        private Variant ReadConstructor(string name)
        {
            if (name == "Object") return ReadObject();
            var a = ReadArgs();
            float F(int k) => a[k].AsSingle();
            switch (name)
            {
                case "Vector2": return new Vector2(F(0), F(1));
                case "Vector2i": return new Vector2I(a[0].AsInt32(), a[1].AsInt32());
                case "Vector3": return new Vector3(F(0), F(1), F(2));
                case "Rect2": return new Rect2(F(0), F(1), F(2), F(3));
                case "Rect2i": return new Rect2I(a[0].AsInt32(), a[1].AsInt32(), a[2].AsInt32(), a[3].AsInt32());
                case "Color": return new Color(F(0), F(1), F(2), a.Count > 3 ? F(3) : 1f);
                case "Transform2D": return new Transform2D(F(0), F(1), F(2), F(3), F(4), F(5));
                case "NodePath": return new NodePath(a.Count > 0 ? a[0].AsString() : "");
                case "StringName": return new StringName(a.Count > 0 ? a[0].AsString() : "");
                case "PackedByteArray": return a.Select(v => v.AsByte()).ToArray();
                case "PackedInt32Array": return a.Select(v => v.AsInt32()).ToArray();
                case "PackedInt64Array": return a.Select(v => v.AsInt64()).ToArray();
                case "PackedFloat32Array": return a.Select(v => v.AsSingle()).ToArray();
                case "PackedFloat64Array": return a.Select(v => v.AsDouble()).ToArray();
                case "PackedStringArray": return a.Select(v => v.AsString()).ToArray();
                case "PackedVector2Array": return Enumerable.Range(0, a.Count / 2).Select(k => new Vector2(F(2 * k), F(2 * k + 1))).ToArray();
                case "PackedColorArray": return Enumerable.Range(0, a.Count / 4).Select(k => new Color(F(4 * k), F(4 * k + 1), F(4 * k + 2), F(4 * k + 3))).ToArray();
                case "Array": return new Collections.Array(a);
                // Any other constructor name gives its single argument, or an Array of several, in
                // this stub; Godot reports a parse error for a name it does not know, and it also
                // reads types such as Vector3i, Quaternion or Basis that have no case here.
                default: return a.Count == 1 ? a[0] : new Collections.Array(a);
            }
        }

        /// <summary><c>Object(InputEventKey, "keycode": 4194309, ...)</c>: an engine object with its properties.</summary>
        private Variant ReadObject()
        {
            Expect('(');
            string cls = ReadIdent();
            var props = new List<(string, Variant)>();
            while (Peek() == ',')
            {
                _i++;
                if (Peek() == ')') break;
                string key = ReadValue().AsString();
                char sep = Peek();
                if (sep == ':' || sep == '=') _i++;
                props.Add((key, ReadValue()));
            }
            Expect(')');
            var obj = ClassDB.Instantiate(cls).Obj as GodotObject;
            // A class that ClassDB cannot instantiate gives null in this stub, unlike Godot, which
            // reports a parse error for an Object() type it cannot create.
            if (obj == null) return default;
            foreach (var (k, v) in props)
                if (obj.HasProperty(k)) obj.Set(k, v);
            return obj;
        }
    }

    /// <summary>Reads an INI-like Godot file: sections of <c>key=value</c> lines, values in Godot's text form.</summary>
    public static List<(string Section, string Key, Variant Value)> ParseIni(string text)
    {
        var result = new List<(string, string, Variant)>();
        string section = "";
        var reader = new Reader(text);
        int i = 0;
        while (i < text.Length)
        {
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            if (i >= text.Length) break;
            char c = text[i];
            if (c == ';' || c == '#') { while (i < text.Length && text[i] != '\n') i++; continue; }
            if (c == '[')
            {
                int end = text.IndexOf(']', i);
                if (end < 0) throw new FormatException("Unterminated section.");
                section = text[(i + 1)..end];
                i = end + 1;
                continue;
            }
            int eq = text.IndexOf('=', i);
            int nl = text.IndexOf('\n', i);
            if (eq < 0 || (nl >= 0 && nl < eq)) throw new FormatException($"Expected '=' at {i}.");
            string key = text[i..eq].Trim();
            if (key.StartsWith('"') && key.EndsWith('"') && key.Length > 1) key = key[1..^1];
            var r = new Reader(text, eq + 1);
            var value = r.ReadValue();
            result.Add((section, key, value));
            i = r.Position;
        }
        return result;
    }
}
