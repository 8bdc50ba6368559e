using System.Collections.Generic;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Logger that counts Godot errors raised inside the game while a shot scenario drives it, and keeps
/// the first few messages, so the scenarios prove the screens raise none, not merely that a PNG is saved.
/// </summary>
public sealed partial class EngineErrorCatcher : Logger
{
    private readonly object _lock = new();
    private readonly List<string> _errors = new();
    private int _count;

    public int Count => System.Threading.Volatile.Read(ref _count);
    public string First { get { lock (_lock) return _errors.Count > 0 ? _errors[0] : ""; } }

    public override void _LogError(string function, string file, int line, string code, string rationale, bool editorNotify, int errorType, Godot.Collections.Array<ScriptBacktrace> scriptBacktraces)
    {
        // Godot may call loggers from any thread, so the list is guarded by a lock and the count
        // is updated atomically.
        lock (_lock)
            if (_errors.Count < 20) _errors.Add($"{file}:{line} {function}: {code} {rationale}".Trim());
        System.Threading.Interlocked.Increment(ref _count);
    }
}
