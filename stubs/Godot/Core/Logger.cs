// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Logger, ScriptBacktrace.
using System;
using System.Diagnostics;
using System.Linq;

namespace Godot;

/// <summary>Receives the engine's messages and errors once added with <see cref="OS.AddLogger"/>.</summary>
public partial class Logger : RefCounted
{
    public enum ErrorType : long { Error = 0, Warning = 1, Script = 2, Shader = 3 }

    public new class MethodName : RefCounted.MethodName
    {
        public static readonly StringName _LogError = "_log_error";
        public static readonly StringName _LogMessage = "_log_message";
    }

    public virtual void _LogError(string function, string file, int line, string code, string rationale, bool editorNotify,
        int errorType, Collections.Array<ScriptBacktrace> scriptBacktraces) { }

    public virtual void _LogMessage(string message, bool error) { }
}

/// <summary>The C# stack at the time of an error.</summary>
public partial class ScriptBacktrace : RefCounted
{
    private readonly StackFrame[] _frames;

    public ScriptBacktrace() : this(null) { }

    internal ScriptBacktrace(Exception? exception)
    {
        var trace = exception != null ? new StackTrace(exception, true) : new StackTrace(3, true);
        _frames = trace.GetFrames() ?? System.Array.Empty<StackFrame>();
    }

    public string GetLanguageName() => "C#";
    public bool IsEmpty() => _frames.Length == 0;
    public int GetFrameCount() => _frames.Length;
    public string GetFrameFunction(int index) => _frames[index].GetMethod()?.Name ?? "";
    public string GetFrameFile(int index) => _frames[index].GetFileName() ?? "";
    public int GetFrameLine(int index) => _frames[index].GetFileLineNumber();
    public int GetGlobalVariableCount() => 0;
    public int GetLocalVariableCount(int frameIndex) => 0;
    public int GetMemberVariableCount(int frameIndex) => 0;

    public string Format(int indentAll = 0, int indentFrames = 4)
    {
        string pad = new(' ', indentAll), framePad = new(' ', indentAll + indentFrames);
        return pad + "C# backtrace:\n" + string.Join("\n", _frames.Select((f, i) =>
            $"{framePad}[{i}] {f.GetMethod()?.DeclaringType?.FullName}.{f.GetMethod()?.Name} ({f.GetFileName()}:{f.GetFileLineNumber()})"));
    }

    public override string ToString() => Format();
}

/// <summary>A resource id; here a plain number.</summary>
public readonly struct Rid : IEquatable<Rid>
{
    private static long _next;
    public Rid(ulong id) { Id = id; }
    public ulong Id { get; }
    /// <summary>
    /// New numbers ids from one counter shared by the process, starting at 1, so every id it gives
    /// is valid; in Godot, ids come from the engine's servers instead.
    /// </summary>
    internal static Rid New() => new((ulong)System.Threading.Interlocked.Increment(ref _next));
    public bool IsValid => Id != 0;
    public bool Equals(Rid other) => Id == other.Id;
    public override bool Equals(object? obj) => obj is Rid r && Equals(r);
    public override int GetHashCode() => Id.GetHashCode();
    public static bool operator ==(Rid left, Rid right) => left.Id == right.Id;
    public static bool operator !=(Rid left, Rid right) => left.Id != right.Id;
    public override string ToString() => $"RID({Id})";
}
