// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: ConfigFile (real files
// in Godot's INI-like text form).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Godot;

public partial class ConfigFile : RefCounted
{
    private readonly List<(string Name, List<(string Key, Variant Value)> Keys)> _sections = new();

    private List<(string Key, Variant Value)>? Find(string section)
        => _sections.FirstOrDefault(s => s.Name == section).Keys;

    public void SetValue(string section, string key, Variant value)
    {
        var keys = Find(section);
        if (value.VariantType == Variant.Type.Nil)
        {
            if (keys == null) return;
            keys.RemoveAll(k => k.Key == key);
            if (keys.Count == 0) _sections.RemoveAll(s => s.Name == section);
            return;
        }
        if (keys == null)
        {
            keys = new List<(string, Variant)>();
            _sections.Add((section, keys));
        }
        int i = keys.FindIndex(k => k.Key == key);
        if (i >= 0) keys[i] = (key, value);
        else keys.Add((key, value));
    }

    public Variant GetValue(string section, string key, Variant @default = default)
    {
        var keys = Find(section);
        if (keys != null)
        {
            int i = keys.FindIndex(k => k.Key == key);
            if (i >= 0) return keys[i].Value;
        }
        if (@default.VariantType == Variant.Type.Nil)
            GD.PushError($"Couldn't find the given section \"{section}\" and key \"{key}\", and no default was given.");
        return @default;
    }

    public bool HasSection(string section) => Find(section) != null;
    public bool HasSectionKey(string section, string key) => Find(section)?.Any(k => k.Key == key) == true;
    public string[] GetSections() => _sections.Select(s => s.Name).ToArray();

    public string[] GetSectionKeys(string section)
    {
        var keys = Find(section);
        if (keys == null) { GD.PushError($"Cannot get keys from nonexistent section \"{section}\"."); return System.Array.Empty<string>(); }
        return keys.Select(k => k.Key).ToArray();
    }

    public void EraseSection(string section)
    {
        if (_sections.RemoveAll(s => s.Name == section) == 0) GD.PushError($"Cannot erase nonexistent section \"{section}\".");
    }

    public void EraseSectionKey(string section, string key)
    {
        var keys = Find(section);
        if (keys == null || keys.RemoveAll(k => k.Key == key) == 0) GD.PushError($"Cannot erase key \"{key}\" from section \"{section}\".");
    }

    public void Clear() => _sections.Clear();

    public Error Load(string path)
    {
        string file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file)) return Error.FileNotFound;
        string text;
        try { text = File.ReadAllText(file); }
        catch (Exception) { return Error.FileCantOpen; }
        return Parse(text);
    }

    public Error Parse(string data)
    {
        Clear();
        try
        {
            foreach (var (section, key, value) in VariantText.ParseIni(data)) SetValue(section, key, value);
            return Error.Ok;
        }
        catch (Exception e)
        {
            GD.PushError($"ConfigFile parse error: {e.Message}");
            return Error.ParseError;
        }
    }

    public string EncodeToText()
    {
        var sb = new StringBuilder();
        bool first = true;
        foreach (var (name, keys) in _sections)
        {
            if (!first) sb.Append('\n');
            first = false;
            if (name.Length > 0) sb.Append('[').Append(name).Append("]\n\n");
            foreach (var (key, value) in keys)
                sb.Append(key.Any(ch => char.IsWhiteSpace(ch) || ch == '=') ? VariantText.Quote(key) : key).Append('=').Append(VariantText.Write(value)).Append('\n');
        }
        return sb.ToString();
    }

    public Error Save(string path)
    {
        string file = ProjectSettings.GlobalizePath(path);
        try
        {
            string? dir = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) return Error.FileCantOpen;
            File.WriteAllText(file, EncodeToText());
            return Error.Ok;
        }
        catch (Exception) { return Error.FileCantWrite; }
    }

    /// <summary>Parses one value written in Godot's text form (used by GD.StrToVar).</summary>
    internal static Variant ParseValue(string text)
    {
        try { return new VariantText.Reader(text).ReadValue(); }
        catch (Exception) { return default; }
    }
}
