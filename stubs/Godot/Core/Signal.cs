// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Signal, SignalAwaiter.
using System;

namespace Godot;

/// <summary>A signal of an object, by name.</summary>
public readonly struct Signal : IAwaitable<Variant[]>
{
    private readonly GodotObject? _owner;
    private readonly StringName? _name;

    public Signal(GodotObject owner, StringName name) { _owner = owner; _name = name; }

    public GodotObject? Owner => _owner;
    public StringName Name => _name ?? new StringName();

    public Error Connect(Callable callable, uint flags = 0) => _owner!.Connect(Name, callable, flags);
    public void Disconnect(Callable callable) => _owner!.Disconnect(Name, callable);
    public bool IsConnected(Callable callable) => _owner!.IsConnected(Name, callable);
    public void Emit(params Variant[] args) => _owner!.EmitSignal(Name, args);
    public IAwaiter<Variant[]> GetAwaiter() => new SignalAwaiter(_owner!, Name, _owner!);
    public override string ToString() => $"{_owner}::{_name}";
}

public interface IAwaiter<out TResult> : System.Runtime.CompilerServices.INotifyCompletion
{
    bool IsCompleted { get; }
    TResult GetResult();
}

public interface IAwaitable<out TResult>
{
    IAwaiter<TResult> GetAwaiter();
}

/// <summary>What <c>await ToSignal(source, signal)</c> waits on: completes at the next emission, with its arguments.</summary>
public class SignalAwaiter : IAwaiter<Variant[]>, IAwaitable<Variant[]>
{
    private bool _completed;
    private Variant[] _result = System.Array.Empty<Variant>();
    private Action? _continuation;

    /// <summary>
    /// The target argument is ignored here, and the awaiter is registered on the source alone;
    /// GodotSharp passes the target to the engine together with the source when it connects the
    /// awaiter.
    /// </summary>
    public SignalAwaiter(GodotObject source, StringName signal, GodotObject target)
    {
        source.AddAwaiter(signal, this);
    }

    internal void Complete(Variant[] args)
    {
        if (_completed) return;
        _completed = true;
        _result = args;
        var c = _continuation;
        _continuation = null;
        c?.Invoke();
    }

    public bool IsCompleted => _completed;
    public void OnCompleted(Action continuation)
    {
        if (_completed) continuation();
        else _continuation = continuation;
    }
    public Variant[] GetResult() => _result;
    public IAwaiter<Variant[]> GetAwaiter() => this;
}
