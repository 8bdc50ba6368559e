// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Callable.
using System;
using System.Linq;
using System.Reflection;

namespace Godot;

/// <summary>A method to call: a C# delegate, or an object and a method name.</summary>
public readonly struct Callable
{
    private readonly GodotObject? _target;
    private readonly StringName? _method;
    private readonly Delegate? _delegate;
    private readonly Variant[]? _bound;

    public Callable(GodotObject target, StringName method) { _target = target; _method = method; _delegate = null; _bound = null; }
    public Callable(Delegate @delegate) { _delegate = @delegate; _target = @delegate.Target as GodotObject; _method = @delegate.Method.Name; _bound = null; }
    private Callable(Callable from, Variant[] bound) { _target = from._target; _method = from._method; _delegate = from._delegate; _bound = bound; }

    public GodotObject? Target => _target;
    public StringName Method => _method ?? new StringName();
    public Delegate? Delegate => _delegate;

    internal bool IsNull => _delegate == null && (_target == null || _method == null);

    public bool IsValid() => _delegate != null || (_target != null && GodotObject.IsInstanceValid(_target) && _target.HasMethod(_method!));
    public GodotObject? GetObject() => _target;
    public StringName GetMethod() => Method;

    public Callable Bind(params Variant[] args) => new(this, (_bound ?? System.Array.Empty<Variant>()).Concat(args).ToArray());

    public Variant Call(params Variant[] args) => Invoke(args);
    public Variant Callv(Collections.Array args) => Invoke(args.ToArray());

    public void CallDeferred(params Variant[] args)
    {
        var self = this;
        var copy = args.ToArray();
        MessageQueue.Push(_target, () => self.Invoke(copy));
    }

    internal Variant Invoke(Variant[] args)
    {
        if (_bound != null && _bound.Length > 0) args = args.Concat(_bound).ToArray();
        if (_delegate != null) return InvokeDelegate(_delegate, args);
        if (_target == null || _method == null) throw new InvalidOperationException("Callable is null.");
        if (!GodotObject.IsInstanceValid(_target)) throw new ObjectDisposedException(_target.GetType().Name, "Attempt to call a method on a freed object.");
        return _target.Call(_method, args);
    }

    /// <summary>Calls a delegate, converting each Variant to its parameter type (extra arguments are dropped).</summary>
    internal static Variant InvokeDelegate(Delegate d, Variant[] args)
    {
        if (d is Action a && args.Length == 0) { a(); return default; }
        ParameterInfo[] ps = d.Method.GetParameters();
        // Closed static delegates (extension methods) carry their first parameter as Target.
        int skip = d.Method.IsStatic && d.Target != null && ps.Length > 0 && ps[0].ParameterType.IsInstanceOfType(d.Target) && d.GetType().GetMethod("Invoke")!.GetParameters().Length < ps.Length ? 1 : 0;
        ps = ps.Skip(skip).ToArray();
        var call = new object?[ps.Length];
        for (int i = 0; i < ps.Length; i++)
        {
            if (i < args.Length) call[i] = args[i].ConvertTo(ps[i].ParameterType);
            else if (ps[i].HasDefaultValue) call[i] = ps[i].DefaultValue;
            else call[i] = ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;
        }
        object? result;
        try { result = d.DynamicInvoke(call); }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
        return d.Method.ReturnType == typeof(void) ? default : Variant.FromObject(result);
    }

    internal bool SameAs(Callable other)
    {
        if (_delegate != null || other._delegate != null)
            return _delegate != null && other._delegate != null && _delegate.Equals(other._delegate);
        return ReferenceEquals(_target, other._target) && _method == other._method;
    }

    public static Callable From(Action action) => new(action);
    public static Callable From<T0>(Action<T0> action) => new(action);
    public static Callable From<T0, T1>(Action<T0, T1> action) => new(action);
    public static Callable From<T0, T1, T2>(Action<T0, T1, T2> action) => new(action);
    public static Callable From<T0, T1, T2, T3>(Action<T0, T1, T2, T3> action) => new(action);
    public static Callable From<T0, T1, T2, T3, T4>(Action<T0, T1, T2, T3, T4> action) => new(action);
    public static Callable From<TResult>(Func<TResult> func) => new(func);
    public static Callable From<T0, TResult>(Func<T0, TResult> func) => new(func);
    public static Callable From<T0, T1, TResult>(Func<T0, T1, TResult> func) => new(func);
    public static Callable From<T0, T1, T2, TResult>(Func<T0, T1, T2, TResult> func) => new(func);

    public override string ToString() => _delegate != null ? _delegate.Method.Name : $"{_target}::{_method}";
}
