// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: OS (this machine: Linux,
// run as from the editor, or the phone that GODOT_OS_NAME names; opening URLs does nothing; permissions are granted),
// Engine, Time.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Godot;

public static partial class OS
{
    public enum SystemDir : long { Dcim = 0, Documents = 1, Downloads = 2, Movies = 3, Music = 4, Pictures = 5, Ringtones = 6 }

    private static readonly int MainThread = Environment.CurrentManagedThreadId;
    private static readonly HashSet<string> Granted = new();

    /// <summary>The feature tags this run has (a Linux desktop, a debug run from the editor).</summary>
    internal static IReadOnlyList<string> Features { get; } = new List<string>
    {
        "linux", "pc", "debug", "editor", "editor_runtime", "threads", "dotnet", "64",
        RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x86_64",
    };

    public static bool LowProcessorUsageMode { get; set; }
    public static int LowProcessorUsageModeSleepUsec { get; set; } = 6900;
    public static bool DeltaSmoothing { get; set; } = true;

    /// <summary>The OS the run stands in for: GODOT_OS_NAME (Android or iOS for a phone run), else this Linux machine.</summary>
    internal static string Name => Environment.GetEnvironmentVariable("GODOT_OS_NAME") is { Length: > 0 } name ? name : "Linux";

    /// <summary>A phone run: the "mobile" feature tag and a touchscreen.</summary>
    internal static bool Mobile => Name is "Android" or "iOS";

    public static string GetName() => Name;
    /// <summary>
    /// Fixed at Linux here; Godot on Linux gives the distribution's own name.
    /// </summary>
    public static string GetDistributionName() => "Linux";
    public static string GetVersion() => Environment.OSVersion.VersionString;
    public static string GetVersionAlias() => GetVersion();
    public static string GetModelName() => "GenericDevice";
    public static string GetProcessorName() => "";
    public static int GetProcessorCount() => Environment.ProcessorCount;
    public static bool HasFeature(string tagName) => tagName == "mobile" ? Mobile : Features.Contains(tagName);
    public static bool IsDebugBuild() => true;
    public static bool IsStdOutVerbose() => false;
    public static bool IsUserfsPersistent() => true;
    public static bool IsSandboxed() => false;

    private static string[] Args() => Environment.GetCommandLineArgs().Skip(1).ToArray();

    public static string[] GetCmdlineArgs()
    {
        var a = Args();
        int i = Array.FindIndex(a, s => s is "--" or "++");
        return i < 0 ? a : a[..i];
    }

    public static string[] GetCmdlineUserArgs()
    {
        var a = Args();
        int i = Array.FindIndex(a, s => s is "--" or "++");
        return i < 0 ? Array.Empty<string>() : a[(i + 1)..];
    }

    public static bool HasEnvironment(string variable) => Environment.GetEnvironmentVariable(variable) != null;
    public static string GetEnvironment(string variable) => Environment.GetEnvironmentVariable(variable) ?? "";
    public static void SetEnvironment(string variable, string value) => Environment.SetEnvironmentVariable(variable, value);
    public static void UnsetEnvironment(string variable) => Environment.SetEnvironmentVariable(variable, null);

    public static string GetLocale()
    {
        string name = CultureInfo.CurrentCulture.Name;
        return name.Length == 0 ? "en" : name.Replace('-', '_');
    }

    public static string GetLocaleLanguage() => GetLocale().Split('_')[0];

    public static Error ShellOpen(string uri) => Error.Ok;
    public static Error ShellShowInFileManager(string fileOrDirPath, bool openFolder = true) => Error.Ok;
    /// <summary>
    /// Prints the title and text to the error output instead of showing the blocking dialog Godot
    /// opens.
    /// </summary>
    public static void Alert(string text, string title = "Alert!") => GD.PrintErr($"{title}: {text}");
    public static void Crash(string message) => Environment.FailFast(message);
    public static void DelayUsec(int usec) => Thread.Sleep(TimeSpan.FromMicroseconds(usec));
    public static void DelayMsec(int msec) => Thread.Sleep(msec);
    public static int GetProcessId() => Environment.ProcessId;
    public static string GetExecutablePath() => Environment.ProcessPath ?? "";
    /// <summary>
    /// Both give the managed heap size as the garbage collector sees it now, so the peak equals the
    /// current value; Godot counts its own static allocations.
    /// </summary>
    public static ulong GetStaticMemoryUsage() => (ulong)GC.GetTotalMemory(false);
    public static ulong GetStaticMemoryPeakUsage() => (ulong)GC.GetTotalMemory(false);
    public static string GetUserDataDir() => ProjectSettings.UserDir;
    public static string GetDataDir() => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    public static string GetConfigDir() => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    /// <summary>
    /// Always under the home folder; Godot on Linux honours XDG_CACHE_HOME first.
    /// </summary>
    public static string GetCacheDir() => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache");
    public static string GetTempDir() => System.IO.Path.GetTempPath();
    /// <summary>
    /// Every kind and either sharedStorage value give the home folder; Godot on Linux looks up each
    /// user folder separately.
    /// </summary>
    public static string GetSystemDir(SystemDir dir, bool sharedStorage = true) => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public static string GetUniqueId() => Environment.MachineName;
    public static byte[] GetEntropy(int size) => System.Security.Cryptography.RandomNumberGenerator.GetBytes(size);
    public static ulong GetThreadCallerId() => (ulong)Environment.CurrentManagedThreadId;
    public static ulong GetMainThreadId() => (ulong)MainThread;
    public static Error SetThreadName(string name) => Error.Ok;
    /// <summary>
    /// No fonts are listed; Godot on Linux lists the installed ones.
    /// </summary>
    public static string[] GetSystemFonts() => Array.Empty<string>();
    public static string[] GetVideoAdapterDriverInfo() => Array.Empty<string>();
    public static void SetRestartOnExit(bool restart, string[]? arguments = null) { }

    public static bool RequestPermission(string name)
    {
        Granted.Add(name);
        // The result signal fires during the call, before it returns, and always as granted; on
        // Android Godot emits it later, once the user has answered.
        SceneTree.Current?.Emit(MainLoop.SignalName.OnRequestPermissionsResult, name, true);
        return true;
    }

    public static bool RequestPermissions() => true;
    public static string[] GetGrantedPermissions() => Granted.ToArray();
    public static void RevokeGrantedPermissions() => Granted.Clear();

    public static void AddLogger(Logger logger) => Logging.Add(logger);
    public static void RemoveLogger(Logger logger) => Logging.Remove(logger);

    public static bool IsKeycodeUnicode(long code) => code >= 32 && code < (long)Key.Special;

    public static string GetKeycodeString(Key code)
    {
        var parts = new List<string>();
        if ((code & (Key)KeyModifierMask.MaskCtrl) != 0) parts.Add("Ctrl");
        if ((code & (Key)KeyModifierMask.MaskAlt) != 0) parts.Add("Alt");
        if ((code & (Key)KeyModifierMask.MaskShift) != 0) parts.Add("Shift");
        if ((code & (Key)KeyModifierMask.MaskMeta) != 0) parts.Add("Meta");
        var key = code & (Key)KeyModifierMask.CodeMask;
        // Printable ASCII codes become their upper-cased character, so Ctrl with A gives "Ctrl+A"
        // but Space gives " " where Godot gives "Space"; other keys use the enum member's name.
        parts.Add((long)key is >= 32 and < 127 ? ((char)(long)key).ToString().ToUpperInvariant() : key.ToString());
        return string.Join("+", parts);
    }

    /// <summary>
    /// Parses enum names case-insensitively, so "ctrl+a" gives Key.None where Godot reads the
    /// modifiers, and a numeric string such as "1" gives the key whose value is 1 rather than
    /// Key.Key1.
    /// </summary>
    public static Key FindKeycodeFromString(string @string) => Enum.TryParse<Key>(@string, true, out var k) ? k : Key.None;

    public static int Execute(string path, string[] arguments, Collections.Array? output = null, bool readStderr = false, bool openConsole = false)
    {
        try
        {
            // openConsole is ignored; standard error, if read, is appended after all of standard
            // output as one string, not interleaved with it.
            var psi = new ProcessStartInfo(path) { RedirectStandardOutput = true, RedirectStandardError = readStderr, UseShellExecute = false };
            foreach (var a in arguments) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            string text = p.StandardOutput.ReadToEnd() + (readStderr ? p.StandardError.ReadToEnd() : "");
            p.WaitForExit();
            output?.Add(text);
            return p.ExitCode;
        }
        catch (Exception) { return -1; }
    }
}

public static partial class Engine
{
    private static readonly Dictionary<string, GodotObject> Singletons = new();

    public static bool PrintErrorMessages { get; set; } = true;
    public static bool PrintToStdOut { get; set; } = true;
    public static int PhysicsTicksPerSecond { get; set; } = 60;
    public static int MaxPhysicsStepsPerFrame { get; set; } = 8;
    public static int MaxFps { get; set; }
    public static double TimeScale { get; set; } = 1.0;
    public static double PhysicsJitterFix { get; set; } = 0.5;

    public static MainLoop GetMainLoop() => SceneTree.Current!;
    public static ulong GetProcessFrames() => (ulong)(SceneTree.Current?.Frames ?? 0);
    public static ulong GetPhysicsFrames() => GetProcessFrames();
    public static int GetFramesDrawn() => (int)GetProcessFrames();
    /// <summary>
    /// Worked out from the last frame's delta alone, for example 0.02 s gives 50; Godot's figure is
    /// refreshed once a second.
    /// </summary>
    public static double GetFramesPerSecond() => SceneTree.Current is { LastDelta: > 0 } t ? 1.0 / t.LastDelta : 0;
    public static double GetPhysicsInterpolationFraction() => 0;
    public static bool IsInPhysicsFrame() => false;
    public static bool IsEditorHint() => false;
    public static bool IsEmbeddedInEditor() => false;
    public static string GetArchitectureName() => RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x86_64";
    public static string GetWriteMoviePath() => "";
    public static void SetTimeScale(double timeScale) => TimeScale = timeScale;
    public static double GetTimeScale() => TimeScale;
    public static void SetMaxFps(int maxFps) => MaxFps = maxFps;
    public static int GetMaxFps() => MaxFps;
    public static void SetPhysicsTicksPerSecond(int ticks) => PhysicsTicksPerSecond = ticks;
    public static int GetPhysicsTicksPerSecond() => PhysicsTicksPerSecond;

    public static Collections.Dictionary GetVersionInfo() => new()
    {
        ["major"] = 4, ["minor"] = 6, ["patch"] = 0, ["hex"] = 0x040600, ["status"] = "stable", ["build"] = "custom", ["hash"] = "", ["timestamp"] = 0, ["string"] = "4.6.stable",
    };

    public static bool HasSingleton(StringName name) => Singletons.ContainsKey(name);
    public static GodotObject? GetSingleton(StringName name) => Singletons.TryGetValue(name, out var o) ? o : null;
    public static void RegisterSingleton(StringName name, GodotObject instance) => Singletons[name] = instance;
    public static void UnregisterSingleton(StringName name) => Singletons.Remove(name);
    public static string[] GetSingletonList() => Singletons.Keys.ToArray();
    public static Collections.Array<ScriptBacktrace> CaptureScriptBacktraces(bool includeVariables = false) => new() { new ScriptBacktrace() };
}

public static partial class Time
{
    public enum Month : long { January = 1, February = 2, March = 3, April = 4, May = 5, June = 6, July = 7, August = 8, September = 9, October = 10, November = 11, December = 12 }
    public enum Weekday : long { Sunday = 0, Monday = 1, Tuesday = 2, Wednesday = 3, Thursday = 4, Friday = 5, Saturday = 6 }

    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static long _aheadTicks;
    private static long _frameStartTicks;

    private static long Ticks => Clock.ElapsedTicks + _aheadTicks;

    public static ulong GetTicksMsec() => (ulong)(Ticks * 1000 / Stopwatch.Frequency);
    public static ulong GetTicksUsec() => (ulong)(Ticks * 1_000_000 / Stopwatch.Frequency);

    /// <summary>The engine waits between frames to hold its frame rate; the stand-in runs them at once, so a
    /// frame of <paramref name="delta"/> seconds starts no sooner on this clock than the last one plus delta.</summary>
    internal static void BeginFrame(double delta)
    {
        long due = _frameStartTicks + (long)(delta * Stopwatch.Frequency);
        if (Ticks < due) _aheadTicks += due - Ticks;
        _frameStartTicks = Ticks;
    }
    public static double GetUnixTimeFromSystem() => (DateTimeOffset.UtcNow - DateTimeOffset.UnixEpoch).TotalSeconds;

    private static DateTime Now(bool utc) => utc ? DateTime.UtcNow : DateTime.Now;

    private static Collections.Dictionary DateDict(DateTime t) => new()
    {
        ["year"] = t.Year, ["month"] = t.Month, ["day"] = t.Day, ["weekday"] = (int)t.DayOfWeek,
    };

    private static Collections.Dictionary TimeDict(DateTime t) => new()
    {
        ["hour"] = t.Hour, ["minute"] = t.Minute, ["second"] = t.Second,
    };

    private static Collections.Dictionary DatetimeDict(DateTime t, bool withDst)
    {
        var d = DateDict(t);
        d.Merge(TimeDict(t));
        if (withDst) d["dst"] = t.Kind == DateTimeKind.Local && TimeZoneInfo.Local.IsDaylightSavingTime(t);
        return d;
    }

    public static Collections.Dictionary GetDatetimeDictFromSystem(bool utc = false) => DatetimeDict(Now(utc), true);
    public static Collections.Dictionary GetDateDictFromSystem(bool utc = false) => DateDict(Now(utc));
    public static Collections.Dictionary GetTimeDictFromSystem(bool utc = false) => TimeDict(Now(utc));
    public static string GetDatetimeStringFromSystem(bool utc = false, bool useSpace = false) => Now(utc).ToString(useSpace ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
    public static string GetDateStringFromSystem(bool utc = false) => Now(utc).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public static string GetTimeStringFromSystem(bool utc = false) => Now(utc).ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    public static Collections.Dictionary GetTimeZoneFromSystem() => new()
    {
        ["bias"] = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes,
        ["name"] = TimeZoneInfo.Local.StandardName,
    };

    private static DateTime FromUnix(long t) => DateTimeOffset.FromUnixTimeSeconds(t).UtcDateTime;

    public static Collections.Dictionary GetDatetimeDictFromUnixTime(long unixTimeVal) => DatetimeDict(FromUnix(unixTimeVal), false);
    public static Collections.Dictionary GetDateDictFromUnixTime(long unixTimeVal) => DateDict(FromUnix(unixTimeVal));
    public static Collections.Dictionary GetTimeDictFromUnixTime(long unixTimeVal) => TimeDict(FromUnix(unixTimeVal));
    public static string GetDatetimeStringFromUnixTime(long unixTimeVal, bool useSpace = false) => FromUnix(unixTimeVal).ToString(useSpace ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
    public static string GetDateStringFromUnixTime(long unixTimeVal) => FromUnix(unixTimeVal).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public static string GetTimeStringFromUnixTime(long unixTimeVal) => FromUnix(unixTimeVal).ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    public static long GetUnixTimeFromDatetimeDict(Collections.Dictionary datetime)
    {
        int Get(string k, int d) => datetime.TryGetValue(k, out var v) ? v.AsInt32() : d;
        var t = new DateTime(Get("year", 1970), Get("month", 1), Get("day", 1), Get("hour", 0), Get("minute", 0), Get("second", 0), DateTimeKind.Utc);
        return new DateTimeOffset(t).ToUnixTimeSeconds();
    }

    public static long GetUnixTimeFromDatetimeString(string datetime)
        => DateTime.TryParse(datetime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
            ? new DateTimeOffset(t).ToUnixTimeSeconds() : 0;

    public static Collections.Dictionary GetDatetimeDictFromDatetimeString(string datetime, bool weekday)
    {
        if (!DateTime.TryParse(datetime, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)) return new();
        var d = DatetimeDict(t, false);
        if (!weekday) d.Remove("weekday");
        return d;
    }

    public static string GetDatetimeStringFromDatetimeDict(Collections.Dictionary datetime, bool useSpace)
        => GetDatetimeStringFromUnixTime(GetUnixTimeFromDatetimeDict(datetime), useSpace);

    public static string GetOffsetStringFromOffsetMinutes(long offsetMinutes)
        => (offsetMinutes < 0 ? "-" : "+") + (Math.Abs(offsetMinutes) / 60).ToString("00") + ":" + (Math.Abs(offsetMinutes) % 60).ToString("00");
}
