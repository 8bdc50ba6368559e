// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: the engine's log
// (standard output/error, and the Loggers added with OS.AddLogger).
using System;
using System.Collections.Generic;

namespace Godot;

internal static class Logging
{
    private static readonly object Lock = new();
    private static readonly List<Logger> Loggers = new();

    public static void Add(Logger logger) { lock (Lock) Loggers.Add(logger); }
    public static void Remove(Logger logger) { lock (Lock) Loggers.Remove(logger); }

    private static Logger[] Snapshot() { lock (Lock) return Loggers.ToArray(); }

    public static void Raw(string text)
    {
        Console.Out.Write(text);
        foreach (var l in Snapshot()) Safe(() => l._LogMessage(text, false));
    }

    public static void Message(string text, bool error)
    {
        if (error) Console.Error.WriteLine(text);
        else Console.Out.WriteLine(text);
        foreach (var l in Snapshot()) Safe(() => l._LogMessage(text + "\n", error));
    }

    /// <summary>An error under the name of the function that reported it: the given one, else the caller's.</summary>
    public static void Error(string message, Logger.ErrorType type, Exception? exception = null, string? reporter = null)
    {
        var frame = new System.Diagnostics.StackTrace(2, true).GetFrame(0);
        string function = reporter ?? frame?.GetMethod()?.Name ?? "";
        string file = frame?.GetFileName() ?? "";
        int line = frame?.GetFileLineNumber() ?? 0;
        string head = type == Logger.ErrorType.Warning ? "WARNING" : "ERROR";
        Console.Error.WriteLine($"{head}: {message}");
        var backtraces = new Collections.Array<ScriptBacktrace>();
        backtraces.Add(new ScriptBacktrace(exception));
        foreach (var l in Snapshot())
            Safe(() => l._LogError(function, file, line, message, exception != null ? exception.Message : message, false, (int)type, backtraces));
    }

    private static void Safe(Action a)
    {
        try { a(); }
        catch (Exception e) { Console.Error.WriteLine("ERROR: a Logger threw: " + e.Message); }
    }
}
