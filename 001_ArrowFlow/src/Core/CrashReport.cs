using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.Core;

/// <summary>
/// Saves a short crash note - version, OS, window and screen size, scene, level, error and the
/// first stack frames - when the process hits an unhandled exception, so that it can be offered
/// on the next launch. One file; the note is written from the unhandled-exception hook, the
/// unobserved-task hook and a Godot logger.
/// </summary>
public static partial class CrashReport
{
    internal const string NoteFile = "crash_note.txt";
    internal const string Header = "arrowVON crash report";
    internal const int MaxFrames = 8;
    internal const int MaxMessageChars = 300;
    private const int MaxFrameChars = 160;

    /// <summary>
    /// The function name a logged error carries when Godot logs an unhandled C# exception.
    /// </summary>
    private const string GodotLogException = "ExceptionUtils.LogException";

    [ThreadStatic]
    private static bool _saving;

    private static readonly object Gate = new();
    private static volatile Snapshot _snapshot = new("unknown", "none", "unknown", "unknown");
    private static bool _installed;
    private static volatile bool _savedThisSession;
    private static bool _offeredThisRun;

    private static string _notePath = "";
    private static string _version = "";
    private static string _os = "";
    private static string _lastSignature = "";

    /// <summary>
    /// The project's version setting with the build hash appended.
    /// </summary>
    internal static string VersionWithBuild =>
        ProjectSettings.GetSetting("application/config/version", "0.1.0") + "+" + BuildHash;

    /// <summary>
    /// Read from the assembly's <c>GitHash</c> metadata; "dev" when it is absent.
    /// </summary>
    internal static string BuildHash { get; } = typeof(CrashReport).Assembly
        .GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
        .Cast<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "GitHash")?.Value ?? "dev";

    /// <summary>
    /// Absolute paths, with or without a drive letter, are reduced to their last component.
    /// </summary>
    private static readonly Regex PathPattern = new(
        @"(?<![\w:/\\])(?:[A-Za-z]:)?[\\/](?:[^\\/\s:()""'<>|]+[\\/])+([^\\/\s:()""'<>|]+)",
        RegexOptions.Compiled);

    public static void Install(Node host)
    {
        // Hooks are process-wide; a second call would register every handler twice.
        if (_installed) return;
        _installed = true;
        // Paths, version and OS are read now, on the main thread, so the crash path never queries
        // Godot for them.
        _notePath = UserPath.For(NoteFile);
        _version = VersionWithBuild;
        _os = OS.GetName();

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            SaveNote(e.ExceptionObject?.ToString() ?? "unknown");
        TaskScheduler.UnobservedTaskException += (_, e) =>
            SaveNote(e.Exception.Flatten().ToString());
        OS.AddLogger(new CrashLogger());
        host.AddChild(new ContextTracker(), false, Node.InternalMode.Disabled);
    }

    /// <summary>
    /// Idempotent per distinct exception, and non-reentrant. Several hooks can receive the same
    /// exception, and only the first writes the note.
    /// </summary>
    internal static void SaveNote(string exceptionText)
    {
        // A save that throws or logs from inside the write would re-enter through the logger on
        // the same thread; the thread-static flag stops that loop.
        if (_saving) return;
        _saving = true;
        try
        {
            // Built outside the lock so only the compare-and-write is serialized.
            string note = Build(exceptionText, _version, _os, _snapshot, DateTime.UtcNow);
            string signature = Signature(exceptionText);
            lock (Gate)
            {
                // A second hook reporting the same crash stops here, before touching the file.
                if (signature == _lastSignature) return;
                if (SafeFile.WriteAtomicText(_notePath, note))
                {
                    // Recorded only after a successful write, so a failed write lets the next hook
                    // try again.
                    _lastSignature = signature;
                    _savedThisSession = true;
                }
            }
        }
        catch (Exception e)
        {
            // Console rather than GD, since a Godot log call here could reach the crash logger
            // again.
            Console.Error.WriteLine("CrashReport: could not save the crash note: " + e.Message);
        }
        finally
        {
            // Cleared in finally so a throwing save still lets later, distinct exceptions through.
            _saving = false;
        }
    }

    internal static string Build(string exceptionText, string version, string os,
        Snapshot context, DateTime utcNow)
    {
        (string type, string message, string[] frames) = ParseException(exceptionText);
        var sb = new StringBuilder();
        sb.Append(Header).Append('\n');
        sb.Append("When: ").Append(utcNow.ToString("yyyy-MM-dd HH:mm",
            CultureInfo.InvariantCulture)).Append(" UTC\n");
        sb.Append("Version: ").Append(version).Append('\n');
        sb.Append("OS: ").Append(os).Append('\n');
        sb.Append("Window: ").Append(context.Window)
          .Append(" · Screen: ").Append(context.Screen).Append('\n');
        sb.Append("Scene: ").Append(context.Scene).Append('\n');
        sb.Append("Level: ").Append(context.Level).Append('\n');
        sb.Append("Error: ").Append(type);
        if (message.Length > 0) sb.Append(": ").Append(message);
        sb.Append('\n');
        if (frames.Length > 0)
        {
            sb.Append("Stack:\n");
            foreach (string frame in frames) sb.Append("  ").Append(frame).Append('\n');
        }
        // Dropping the trailing newline keeps the note ending on its last real line whether or not
        // a stack was written.
        return sb.ToString().TrimEnd('\n');
    }

    internal static (string Type, string Message, string[] Frames) ParseException(string exceptionText)
    {
        // Carriage returns are removed so Windows line endings leave no stray character at the end
        // of each line.
        string[] lines = exceptionText.Replace("\r", "").Split('\n');

        // The head is everything before the first "at " line, so a multi-line message is joined
        // into one line.
        int firstFrame = Array.FindIndex(lines, l => l.TrimStart().StartsWith("at ", StringComparison.Ordinal));
        string head = string.Join(" ", firstFrame < 0 ? lines : lines[..firstFrame]).Trim();
        // The first ": " splits type from message; with none the whole head is the type and the
        // message is empty.
        int split = head.IndexOf(": ", StringComparison.Ordinal);
        string type = split < 0 ? head : head[..split];
        string message = split < 0 ? "" : head[(split + 2)..];
        // An empty exception text still yields a named type, keeping the Error line readable.
        if (type.Length == 0) type = "Unknown exception";

        // Only "at " lines count as frames, so inner-exception markers between frames are skipped.
        string[] frames = firstFrame < 0 ? [] : lines[firstFrame..]
            .Select(l => l.Trim())
            .Where(l => l.StartsWith("at ", StringComparison.Ordinal))
            .Take(MaxFrames)
            .Select(l => Truncate(StripPaths(l), MaxFrameChars))
            .ToArray();

        return (Truncate(StripPaths(type), MaxFrameChars),
                Truncate(StripPaths(message), MaxMessageChars),
                frames);
    }

    internal static string StripPaths(string text) => PathPattern.Replace(text, "$1");

    /// <summary>
    /// Keeps the result at exactly max characters, the last being an ellipsis; with max 160 a
    /// 200-char frame becomes 159 chars plus the ellipsis.
    /// </summary>
    private static string Truncate(string text, int max) =>
        text.Length <= max ? text : text[..(max - 1)] + "\u2026";

    /// <summary>
    /// Compared after path stripping, so the same crash in two different folders still matches.
    /// Only the type and the first frame count.
    /// </summary>
    private static string Signature(string exceptionText)
    {
        (string type, _, string[] frames) = ParseException(exceptionText);
        // The message is left out, so crashes that differ only in message text count as one.
        return type + "|" + (frames.Length > 0 ? frames[0] : "");
    }

    internal static bool IsNote(string text) => text.StartsWith(Header, StringComparison.Ordinal);

    internal static string? PeekPending()
    {
        string path = UserPath.For(NoteFile);
        string? note = SafeFile.ReadTextWithRecovery(path, IsNote);
        // An unreadable or foreign file is removed so it is not reported as pending again.
        if (note is null) Discard(path);
        return note;
    }

    /// <summary>
    /// Removes the pending note so it is offered once rather than on every later launch.
    /// Skipped after a save this session, so this session's note is kept.
    /// </summary>
    internal static void DiscardPending()
    {
        // This session's note was written for the next launch and must survive until then.
        if (_savedThisSession) return;
        Discard(UserPath.For(NoteFile));
    }

    /// <summary>
    /// A leftover .tmp counts as pending as well as the final file.
    /// </summary>
    internal static bool HasPending() =>
        !_savedThisSession
        && (Godot.FileAccess.FileExists(UserPath.For(NoteFile))
            || Godot.FileAccess.FileExists(UserPath.For(NoteFile) + ".tmp"));

    /// <summary>
    /// Offered at most once per run, only when a note is pending and online features are enabled.
    /// </summary>
    internal static bool CanOffer() =>
        !_offeredThisRun && HasPending() && NetworkService.OnlineEnabled;

    /// <summary>
    /// Stops the note being offered again in this run.
    /// </summary>
    internal static void MarkOffered() => _offeredThisRun = true;

    internal static void Discard(string path)
    {
        // The .tmp from an interrupted atomic write is removed too, matching what HasPending
        // treats as pending.
        foreach (string candidate in new[] { path, path + ".tmp" })
            if (Godot.FileAccess.FileExists(candidate))
                DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(candidate));
    }

    /// <summary>
    /// Also clears the once-per-run and saved flags so each test starts fresh.
    /// </summary>
    internal static void ResetForTest(string notePath, Snapshot? snapshot = null)
    {
        _notePath = notePath;
        _version = "test";
        _os = "TestOS";
        _lastSignature = "";
        _savedThisSession = false;
        _offeredThisRun = false;
        _snapshot = snapshot ?? new Snapshot("unknown", "none", "unknown", "unknown");
    }

    /// <summary>
    /// Refreshes the context snapshot every half second rather than every frame.
    /// </summary>
    private sealed partial class ContextTracker : Node
    {
        private const double IntervalSec = 0.5;

        // Starts due, so the first frame already captures a snapshot.
        private double _sinceRefresh = IntervalSec;

        public override void _Process(double delta)
        {
            _sinceRefresh += delta;
            if (_sinceRefresh < IntervalSec) return;
            // Reset to zero rather than subtracting, so a long frame does not trigger back-to-back
            // captures.
            _sinceRefresh = 0;
            _snapshot = Capture(GetTree());
        }
    }

    internal sealed record Snapshot(string Scene, string Level, string Window, string Screen);

    internal static Snapshot Capture(SceneTree tree)
    {
        Node? scene = tree.CurrentScene;
        var file = scene?.SceneFilePath;
        // Scenes with no file, or no current scene, are reported as "unknown".
        string name = file is { Length: > 0 } ? Path.GetFileNameWithoutExtension(scene!.SceneFilePath) : "unknown";
        Vector2I win = DisplayServer.WindowGetSize();
        Vector2I screen = DisplayServer.ScreenGetSize();
        return new Snapshot(name, LevelSummary(name, GameManager.Instance),
            $"{win.X}x{win.Y}", $"{screen.X}x{screen.Y}");
    }

    /// <summary>
    /// Level detail is only given in LevelScene; elsewhere a leftover CurrentLevel would mislead.
    /// </summary>
    private static string LevelSummary(string scene, GameManager? gm) =>
        scene != "LevelScene" || gm?.CurrentLevel is null
            ? "none"
            : (gm.IsDailyChallenge ? "Daily" : gm.CurrentLevel.Id.ToString()) + " · " + gm.CurrentMode;

    /// <summary>
    /// Saves a note when Godot logs an unhandled C# exception.
    /// </summary>
    private sealed partial class CrashLogger : Logger
    {
        public override void _LogError(string function, string file, int line, string code,
            string rationale, bool editorNotify, int errorType,
            Godot.Collections.Array<ScriptBacktrace> scriptBacktraces)
        {
            // Other logged errors are ignored; the code argument holds the exception text for this
            // function.
            if (function.Contains(GodotLogException, StringComparison.Ordinal))
                SaveNote(code);
        }
    }
}
