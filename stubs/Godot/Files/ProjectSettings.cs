// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: ProjectSettings (read
// from project.godot) and the res:// and user:// folders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Godot;

public static partial class ProjectSettings
{
    private static Dictionary<string, Variant>? _settings;
    private static string? _resDir;
    private static string? _userDir;
    private static readonly object Lock = new();

    /// <summary>The folder that holds project.godot: GODOT_RES_DIR, else found upwards from here or from this program.</summary>
    internal static string ResDir
    {
        get
        {
            if (_resDir != null) return _resDir;
            string? env = Environment.GetEnvironmentVariable("GODOT_RES_DIR");
            if (!string.IsNullOrEmpty(env)) return _resDir = Path.GetFullPath(env);
            foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            {
                for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                {
                    if (File.Exists(Path.Combine(d.FullName, "001_ArrowFlow", "project.godot"))) return _resDir = Path.Combine(d.FullName, "001_ArrowFlow");
                    if (File.Exists(Path.Combine(d.FullName, "project.godot"))) return _resDir = d.FullName;
                }
            }
            return _resDir = Directory.GetCurrentDirectory();
        }
    }

    /// <summary>user://: GODOT_USER_DIR, else the folder Godot would use for this project's name.</summary>
    private static string? _userDirEnv;

    internal static string UserDir
    {
        get
        {
            // Read again when GODOT_USER_DIR changes, so one process can play two devices in turn.
            string? env = Environment.GetEnvironmentVariable("GODOT_USER_DIR");
            if (_userDir != null && env == _userDirEnv) return _userDir;
            _userDirEnv = env;
            string dir;
            if (!string.IsNullOrEmpty(env)) dir = Path.GetFullPath(env);
            else
            {
                // The Linux layout under XDG_DATA_HOME or ~/.local/share is used on every OS,
                // unlike Godot, which uses %APPDATA% on Windows and Application Support on macOS.
                string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } x
                    ? x : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
                string custom = Settings.TryGetValue("application/config/custom_user_dir_name", out var c) ? c.AsString() : "";
                bool useCustom = Settings.TryGetValue("application/config/use_custom_user_dir", out var u) && u.AsBool();
                string name = Settings.TryGetValue("application/config/name", out var n) ? n.AsString() : "";
                if (name.Length == 0) name = "[unnamed project]";
                dir = useCustom && custom.Length > 0 ? Path.Combine(dataHome, custom) : Path.Combine(dataHome, "godot", "app_userdata", name);
            }
            Directory.CreateDirectory(dir);
            return _userDir = dir;
        }
    }

    private static Dictionary<string, Variant> Settings
    {
        get
        {
            lock (Lock)
            {
                if (_settings != null) return _settings;
                _settings = new Dictionary<string, Variant>();
                string file = Path.Combine(ResDir, "project.godot");
                if (File.Exists(file)) Merge(File.ReadAllText(file));
                if (_settings.TryGetValue("application/config/project_settings_override", out var o) && o.AsString().Length > 0)
                {
                    var settings = _settings;
                    string overridePath = GlobalizePath(o.AsString());
                    _settings = settings;
                    if (File.Exists(overridePath)) Merge(File.ReadAllText(overridePath));
                }
                string localOverride = Path.Combine(ResDir, "override.cfg");
                if (File.Exists(localOverride)) Merge(File.ReadAllText(localOverride));
                return _settings;
            }
        }
    }

    private static void Merge(string text)
    {
        try
        {
            foreach (var (section, key, value) in VariantText.ParseIni(text))
                _settings![section.Length == 0 ? key : section + "/" + key] = value;
        }
        catch (FormatException e) { GD.PushError("ProjectSettings: " + e.Message); }
    }

    /// <summary>The keys and values of one section (e.g. "input").</summary>
    internal static IEnumerable<(string Key, Variant Value)> Section(string section)
    {
        string prefix = section + "/";
        return Settings.Where(kv => kv.Key.StartsWith(prefix)).Select(kv => (kv.Key[prefix.Length..], kv.Value)).ToList();
    }

    public static bool HasSetting(string name) => Settings.ContainsKey(name);

    public static Variant GetSetting(string name, Variant defaultValue = default)
        => Settings.TryGetValue(name, out var v) ? v : defaultValue;

    public static Variant GetSettingWithOverride(StringName name)
    {
        foreach (var feature in OS.Features)
            if (Settings.TryGetValue(name + "." + feature, out var o)) return o;
        return Settings.TryGetValue(name, out var v) ? v : default;
    }

    public static void SetSetting(string name, Variant value)
    {
        if (value.VariantType == Variant.Type.Nil) Settings.Remove(name);
        else Settings[name] = value;
    }

    public static void Clear(string name) => Settings.Remove(name);
    public static void SetInitialValue(string name, Variant value) { if (!Settings.ContainsKey(name)) Settings[name] = value; }
    /// <summary>
    /// These four calls do nothing in this stub, while Godot records the flags and property hints
    /// for its editor.
    /// </summary>
    public static void SetAsBasic(string name, bool basic) { }
    public static void SetAsInternal(string name, bool @internal) { }
    public static void AddPropertyInfo(Collections.Dictionary hint) { }
    public static void SetRestartIfChanged(string name, bool restart) { }
    /// <summary>
    /// Returns Ok without writing anything, while Godot writes the settings to project.godot.
    /// </summary>
    public static Error Save() => Error.Ok;

    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://")) return Path.Combine(ResDir, path["res://".Length..]);
        if (path.StartsWith("user://")) return Path.Combine(UserDir, path["user://".Length..]);
        return path;
    }

    public static string LocalizePath(string path)
    {
        string full = Path.GetFullPath(path);
        string res = ResDir.TrimEnd('/') + "/";
        if (full.StartsWith(res)) return "res://" + full[res.Length..];
        return path;
    }
}
