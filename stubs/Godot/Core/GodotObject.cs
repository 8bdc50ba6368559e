// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: GodotObject
// (signals through one registry per object, calls and properties by name, metadata, freeing).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Godot;

public partial class GodotObject : IDisposable
{
    public class SignalName
    {
        public static readonly StringName ScriptChanged = "script_changed";
        public static readonly StringName PropertyListChanged = "property_list_changed";
    }

    public class MethodName
    {
        public static readonly StringName Free = "free";
        public static readonly StringName Call = "call";
        public static readonly StringName CallDeferred = "call_deferred";
        public static readonly StringName EmitSignal = "emit_signal";
        public static readonly StringName Connect = "connect";
        public static readonly StringName Disconnect = "disconnect";
        public static readonly StringName Set = "set";
        public static readonly StringName Get = "get";
        public static readonly StringName SetDeferred = "set_deferred";
        public static readonly StringName Notification = "notification";
        public static readonly StringName SetMeta = "set_meta";
        public static readonly StringName GetMeta = "get_meta";
        public static readonly StringName HasMeta = "has_meta";
        public static readonly StringName _Notification = "_notification";
    }

    public class PropertyName
    {
    }

    [Flags]
    public enum ConnectFlags : long
    {
        Deferred = 1,
        Persist = 2,
        OneShot = 4,
        ReferenceCounted = 8,
        AppendSourceObject = 16,
    }

    public const long NotificationPostinitialize = 0;
    public const long NotificationPredelete = 1;
    public const long NotificationExtensionReloaded = 2;

    private static long _nextId = 1;
    private static readonly ConcurrentDictionary<ulong, WeakReference<GodotObject>> Instances = new();

    private ulong _instanceId;
    private bool _freed;
    private bool _blockSignals;
    internal bool QueuedForDeletion;
    private Dictionary<string, List<Connection>>? _connections;
    private Dictionary<string, Variant>? _meta;

    public GodotObject()
    {
        _instanceId = (ulong)Interlocked.Increment(ref _nextId);
        Instances[_instanceId] = new WeakReference<GodotObject>(this);
    }

    public IntPtr NativeInstance => _freed ? IntPtr.Zero : (IntPtr)(long)_instanceId;

    internal bool IsFreed => _freed;

    // ------------------------------------------------------------------ lifetime

    public static bool IsInstanceValid(GodotObject? instance) => instance != null && !instance._freed;
    public static bool IsInstanceIdValid(ulong id) => InstanceFromId(id) != null;
    public static GodotObject? InstanceFromId(ulong instanceId)
        => Instances.TryGetValue(instanceId, out var w) && w.TryGetTarget(out var o) && !o._freed ? o : null;
    public static WeakRef? WeakRef(GodotObject? obj) => obj == null ? null : new WeakRef(obj);

    public ulong GetInstanceId() => _instanceId;

    /// <summary>A member-wise copy with its own id, no connections and its own metadata (Resource.Duplicate).</summary>
    internal GodotObject CloneObject()
    {
        var c = (GodotObject)MemberwiseClone();
        c._instanceId = (ulong)Interlocked.Increment(ref _nextId);
        Instances[c._instanceId] = new WeakReference<GodotObject>(c);
        c._connections = null;
        c._meta = _meta == null ? null : new Dictionary<string, Variant>(_meta);
        c._freed = false;
        c.QueuedForDeletion = false;
        return c;
    }

    internal bool HasProperty(string name) => FindMember(GetType(), name) != null;

    /// <summary>Frees the object at once (a Node leaves its parent first).</summary>
    public void Free()
    {
        if (_freed) return;
        try { NotificationCore((int)NotificationPredelete); }
        catch (Exception e) { GD.ReportException(e); }
        BeforeFree();
        _freed = true;
        _connections = null;
        Instances.TryRemove(_instanceId, out _);
    }

    /// <summary>What a subclass does before it is gone (a Node leaves the tree and frees its children).</summary>
    internal virtual void BeforeFree() { }

    public bool IsQueuedForDeletion() => QueuedForDeletion;
    public void CancelFree() => QueuedForDeletion = false;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) { }

    public string GetClass()
    {
        var t = GetType();
        while (t.Assembly != typeof(GodotObject).Assembly) t = t.BaseType!;
        return t.Name == nameof(GodotObject) ? "Object" : t.Name;
    }

    public bool IsClass(string @class)
    {
        for (var t = GetType(); t != null && t != typeof(object); t = t.BaseType)
            if (t.Assembly == typeof(GodotObject).Assembly && (t.Name == @class || (t == typeof(GodotObject) && @class == "Object")))
                return true;
        return false;
    }

    public override string ToString() => $"<{GetClass()}#{_instanceId}>";

    // ------------------------------------------------------------------ notifications

    public virtual void _Notification(int what) { }

    public void Notification(int what, bool reversed = false) => NotificationCore(what);

    /// <summary>Runs the engine's own reaction to a notification, then the script's <c>_Notification</c>.</summary>
    internal virtual void NotificationCore(int what) => _Notification(what);

    // ------------------------------------------------------------------ signals

    private sealed class Connection
    {
        public Delegate? Handler;
        public Callable Callable;
        public uint Flags;
        public SignalAwaiter? Awaiter;
    }

    /// <summary>Signal names meet whatever their spelling: "text_changed", "TextChanged" and "textchanged" are one.</summary>
    internal static string NameKey(string name)
    {
        Span<char> buf = stackalloc char[name.Length];
        int n = 0;
        foreach (char c in name) if (c != '_') buf[n++] = char.ToLowerInvariant(c);
        return new string(buf[..n]);
    }

    private List<Connection> ListFor(StringName signal, bool create)
    {
        _connections ??= new Dictionary<string, List<Connection>>();
        string key = NameKey(signal);
        if (!_connections.TryGetValue(key, out var list))
        {
            list = new List<Connection>();
            if (create) _connections[key] = list;
        }
        return list;
    }

    protected internal void AddSignalHandler(StringName signal, Delegate handler)
    {
        if (handler == null || _freed) return;
        ListFor(signal, true).Add(new Connection { Handler = handler });
    }

    protected internal void RemoveSignalHandler(StringName signal, Delegate handler)
    {
        if (handler == null || _connections == null) return;
        var list = ListFor(signal, false);
        int i = list.FindIndex(c => c.Handler != null && c.Handler.Equals(handler));
        if (i >= 0) list.RemoveAt(i);
    }

    internal void AddAwaiter(StringName signal, SignalAwaiter awaiter)
    {
        if (_freed) return;
        ListFor(signal, true).Add(new Connection { Awaiter = awaiter, Flags = (uint)ConnectFlags.OneShot });
    }

    public Error Connect(StringName signal, Callable callable, uint flags = 0)
    {
        if (callable.IsNull) { GD.PushError("Connect: the callable is null."); return Error.InvalidParameter; }
        var list = ListFor(signal, true);
        if (list.Any(c => c.Handler == null && c.Awaiter == null && c.Callable.SameAs(callable)))
        {
            if ((flags & (uint)ConnectFlags.ReferenceCounted) != 0) { list.Add(new Connection { Callable = callable, Flags = flags }); return Error.Ok; }
            GD.PushError($"Signal '{signal}' is already connected to given callable '{callable}'.");
            return Error.InvalidParameter;
        }
        list.Add(new Connection { Callable = callable, Flags = flags });
        return Error.Ok;
    }

    public void Disconnect(StringName signal, Callable callable)
    {
        var list = ListFor(signal, false);
        int i = list.FindIndex(c => c.Handler == null && c.Awaiter == null && c.Callable.SameAs(callable));
        if (i >= 0) list.RemoveAt(i);
        else GD.PushError($"Attempt to disconnect a nonexistent connection from '{this}' signal '{signal}'.");
    }

    public bool IsConnected(StringName signal, Callable callable)
        => ListFor(signal, false).Any(c => c.Handler == null && c.Awaiter == null && c.Callable.SameAs(callable));

    public bool HasConnections(StringName signal) => ListFor(signal, false).Count > 0;

    public void SetBlockSignals(bool enable) => _blockSignals = enable;
    public bool IsBlockingSignals() => _blockSignals;

    public bool HasSignal(StringName signal)
    {
        string key = NameKey(signal);
        if (_connections != null && _connections.ContainsKey(key)) return true;
        for (var t = GetType(); t != null; t = t.BaseType)
        {
            if (t.GetEvents(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly).Any(e => NameKey(e.Name) == key)) return true;
            var sn = t.GetNestedType("SignalName", BindingFlags.Public | BindingFlags.NonPublic);
            if (sn != null && sn.GetFields(BindingFlags.Public | BindingFlags.Static).Any(f => NameKey(f.Name) == key)) return true;
        }
        return false;
    }

    public void AddUserSignal(string signal, Collections.Array? arguments = null) => ListFor(signal, true);
    public bool HasUserSignal(StringName signal) => _connections != null && _connections.ContainsKey(NameKey(signal));
    public void RemoveUserSignal(StringName signal) => _connections?.Remove(NameKey(signal));

    public Error EmitSignal(StringName signal, params Variant[] args) => EmitSignalCore(signal, args);
    public Error EmitSignal(StringName signal, ReadOnlySpan<Variant> args) => EmitSignalCore(signal, args.ToArray());

    internal Error EmitSignalCore(StringName signal, Variant[] args)
    {
        if (_blockSignals || _freed || _connections == null) return Error.Ok;
        if (!_connections.TryGetValue(NameKey(signal), out var list) || list.Count == 0) return Error.Ok;
        foreach (var c in list.ToArray())
        {
            if ((c.Flags & (uint)ConnectFlags.OneShot) != 0) list.Remove(c);
            else if (!list.Contains(c)) continue;
            Variant[] callArgs = (c.Flags & (uint)ConnectFlags.AppendSourceObject) != 0 ? args.Append((Variant)this).ToArray() : args;
            if (c.Awaiter != null) { c.Awaiter.Complete(callArgs); continue; }
            if ((c.Flags & (uint)ConnectFlags.Deferred) != 0)
            {
                var conn = c;
                var copy = callArgs.ToArray();
                MessageQueue.Push(null, () => Invoke(conn, copy));
                continue;
            }
            Invoke(c, callArgs);
            if (_freed) break;
        }
        return Error.Ok;
    }

    private static void Invoke(Connection c, Variant[] args)
    {
        try
        {
            if (c.Handler != null) Callable.InvokeDelegate(c.Handler, args);
            else
            {
                if (c.Callable.Delegate == null && !IsInstanceValid(c.Callable.Target)) return;
                c.Callable.Invoke(args);
            }
        }
        catch (Exception e) { GD.ReportException(e); }
    }

    /// <summary>Raises an engine signal declared as a C# event on this class.</summary>
    internal void Emit(StringName signal) => EmitSignalCore(signal, System.Array.Empty<Variant>());
    internal void Emit(StringName signal, params Variant[] args) => EmitSignalCore(signal, args);

    public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new(source, signal, this);

    // ------------------------------------------------------------------ calls by name

    private static readonly ConcurrentDictionary<(Type, string), MethodInfo[]> MethodCache = new();

    internal static MethodInfo[] FindMethods(Type type, string name)
    {
        return MethodCache.GetOrAdd((type, name), key =>
        {
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            var found = new List<MethodInfo>();
            string norm = NameKey(key.Item2);
            for (var t = key.Item1; t != null && t != typeof(object); t = t.BaseType)
            {
                var exact = t.GetMethods(all | BindingFlags.DeclaredOnly).Where(m => m.Name == key.Item2 && !m.IsGenericMethodDefinition).ToList();
                if (exact.Count == 0)
                    exact = t.GetMethods(all | BindingFlags.DeclaredOnly).Where(m => NameKey(m.Name) == norm && !m.IsSpecialName && !m.IsGenericMethodDefinition).ToList();
                found.AddRange(exact.Where(m => !found.Any(f => f.GetBaseDefinition() == m.GetBaseDefinition())));
            }
            return found.ToArray();
        });
    }

    private static MethodInfo? PickOverload(MethodInfo[] candidates, int argc)
    {
        MethodInfo? best = null;
        foreach (var m in candidates)
        {
            var ps = m.GetParameters();
            bool hasParams = ps.Length > 0 && ps[^1].IsDefined(typeof(ParamArrayAttribute));
            int required = ps.Count(p => !p.HasDefaultValue && !p.IsDefined(typeof(ParamArrayAttribute)));
            if (argc < required || (argc > ps.Length && !hasParams)) continue;
            if (best == null || ps.Length == argc) best = m;
        }
        return best;
    }

    internal static object?[] BuildArgs(MethodInfo m, Variant[] args)
    {
        var ps = m.GetParameters();
        var call = new object?[ps.Length];
        for (int i = 0; i < ps.Length; i++)
        {
            var p = ps[i];
            if (p.IsDefined(typeof(ParamArrayAttribute)))
            {
                var et = p.ParameterType.GetElementType()!;
                var rest = args.Skip(i).ToArray();
                var arr = System.Array.CreateInstance(et, rest.Length);
                for (int j = 0; j < rest.Length; j++) arr.SetValue(et == typeof(Variant) ? rest[j] : rest[j].ConvertTo(et), j);
                call[i] = arr;
                break;
            }
            if (i < args.Length) call[i] = args[i].ConvertTo(p.ParameterType);
            else call[i] = p.HasDefaultValue ? p.DefaultValue : (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null);
        }
        return call;
    }

    public bool HasMethod(StringName method) => FindMethods(GetType(), method).Length > 0;

    public int GetMethodArgumentCount(StringName method)
    {
        var m = FindMethods(GetType(), method).FirstOrDefault();
        return m?.GetParameters().Length ?? 0;
    }

    public Variant Call(StringName method, params Variant[] args)
    {
        var m = PickOverload(FindMethods(GetType(), method), args.Length);
        if (m == null)
        {
            GD.PushError($"Invalid call. Nonexistent function '{method}' in base '{GetClass()}'.");
            return default;
        }
        object? result;
        try { result = m.Invoke(m.IsStatic ? null : this, BuildArgs(m, args)); }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
        return m.ReturnType == typeof(void) ? default : Variant.FromObject(result);
    }

    public Variant Call(StringName method, ReadOnlySpan<Variant> args) => Call(method, args.ToArray());
    public Variant Callv(StringName method, Collections.Array argArray) => Call(method, argArray.ToArray());

    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        var copy = args.ToArray();
        MessageQueue.Push(this, () => Call(method, copy));
        return default;
    }

    public Variant CallDeferred(StringName method, ReadOnlySpan<Variant> args) => CallDeferred(method, args.ToArray());

    // ------------------------------------------------------------------ properties by name

    private static readonly ConcurrentDictionary<(Type, string), MemberInfo?> MemberCache = new();

    internal static MemberInfo? FindMember(Type type, string name)
    {
        return MemberCache.GetOrAdd((type, name), key =>
        {
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;
            string norm = NameKey(key.Item2);
            for (var t = key.Item1; t != null && t != typeof(object); t = t.BaseType)
            {
                var members = t.GetMembers(all | BindingFlags.DeclaredOnly).Where(m => m is PropertyInfo { } p && p.GetIndexParameters().Length == 0 || m is FieldInfo { IsLiteral: false }).ToList();
                var hit = members.FirstOrDefault(m => m.Name == key.Item2) ?? members.FirstOrDefault(m => NameKey(m.Name) == norm);
                if (hit != null) return hit;
            }
            return null;
        });
    }

    private static object? GetMemberValue(object target, MemberInfo m)
        => m switch { PropertyInfo p => p.GetValue(target), FieldInfo f => f.GetValue(target), _ => null };

    private static void SetMemberValue(object target, MemberInfo m, object? value)
    {
        switch (m)
        {
            case PropertyInfo p:
                if (p.CanWrite) p.SetValue(target, value);
                break;
            case FieldInfo f:
                f.SetValue(target, value);
                break;
        }
    }

    private static System.Type MemberType(MemberInfo m) => m switch { PropertyInfo p => p.PropertyType, FieldInfo f => f.FieldType, _ => typeof(object) };

    public virtual bool _Set(StringName property, Variant value) => false;
    public virtual Variant _Get(StringName property) => default;

    /// <summary>Sets a property by its Godot name ("modulate", "Modulate") or an indexed path ("modulate:a").</summary>
    public void Set(StringName property, Variant value) => SetIndexed(property.ToString(), value);

    public Variant Get(StringName property) => GetIndexed(property.ToString());

    public void SetIndexed(NodePath propertyPath, Variant value)
    {
        string[] parts = ((string)propertyPath).TrimStart(':').Split(':');
        if (parts[0].StartsWith("metadata/")) { SetMeta(parts[0]["metadata/".Length..], value); return; }
        var m = FindMember(GetType(), parts[0]);
        if (m == null)
        {
            if (!_Set(parts[0], value)) GD.PushWarning($"Set: no property '{parts[0]}' on {GetClass()}.");
            return;
        }
        if (parts.Length == 1)
        {
            SetMemberValue(this, m, value.ConvertTo(MemberType(m)));
            return;
        }
        object? root = GetMemberValue(this, m);
        root = SetSubValue(root, parts, 1, value);
        SetMemberValue(this, m, root);
    }

    private static object? SetSubValue(object? holder, string[] parts, int index, Variant value)
    {
        if (holder == null) return null;
        var m = FindMember(holder.GetType(), parts[index]);
        if (m == null) return holder;
        if (index == parts.Length - 1)
        {
            SetMemberValue(holder, m, value.ConvertTo(MemberType(m)));
            return holder;
        }
        var inner = SetSubValue(GetMemberValue(holder, m), parts, index + 1, value);
        SetMemberValue(holder, m, inner);
        return holder;
    }

    public Variant GetIndexed(NodePath propertyPath)
    {
        string[] parts = ((string)propertyPath).TrimStart(':').Split(':');
        if (parts[0].StartsWith("metadata/")) return GetMeta(parts[0]["metadata/".Length..]);
        object? current = this;
        foreach (string part in parts)
        {
            if (current == null) return default;
            var m = FindMember(current.GetType(), part);
            if (m == null)
            {
                if (ReferenceEquals(current, this)) return _Get(part);
                return default;
            }
            current = GetMemberValue(current, m);
        }
        return Variant.FromObject(current);
    }

    /// <summary>The type of a property by name, for tweens (null when there is none).</summary>
    internal System.Type? PropertyType(string path)
    {
        string[] parts = path.TrimStart(':').Split(':');
        System.Type t = GetType();
        foreach (string part in parts)
        {
            var m = FindMember(t, part);
            if (m == null) return null;
            t = MemberType(m);
        }
        return t;
    }

    public void SetDeferred(StringName property, Variant value)
    {
        MessageQueue.Push(this, () => Set(property, value));
    }

    public void NotifyPropertyListChanged() { }

    // ------------------------------------------------------------------ metadata

    public void SetMeta(StringName name, Variant value)
    {
        _meta ??= new Dictionary<string, Variant>();
        if (value.VariantType == Variant.Type.Nil) _meta.Remove(name);
        else _meta[name] = value;
    }

    public Variant GetMeta(StringName name, Variant @default = default)
    {
        if (_meta != null && _meta.TryGetValue(name, out var v)) return v;
        if (@default.VariantType == Variant.Type.Nil)
            GD.PushError($"The object does not have any 'meta' values with the key '{name}'.");
        return @default;
    }

    public bool HasMeta(StringName name) => _meta != null && _meta.ContainsKey(name);
    public void RemoveMeta(StringName name) => _meta?.Remove(name);
    public Collections.Array<StringName> GetMetaList() => new((_meta?.Keys ?? Enumerable.Empty<string>()).Select(k => new StringName(k)));

    // ------------------------------------------------------------------ translation

    public string Tr(StringName message, StringName? context = null) => message;
    public string TrN(StringName message, StringName pluralMessage, int n, StringName? context = null) => n == 1 ? message : pluralMessage;
}

/// <summary>A weak reference to an object.</summary>
public partial class WeakRef : RefCounted
{
    private readonly WeakReference<GodotObject> _ref;
    internal WeakRef(GodotObject obj) { _ref = new WeakReference<GodotObject>(obj); }
    public Variant GetRef() => _ref.TryGetTarget(out var o) && IsInstanceValid(o) ? o : default(Variant);
}

/// <summary>An object freed when nothing refers to it (here: the garbage collector's work).</summary>
public partial class RefCounted : GodotObject
{
    public new class SignalName : GodotObject.SignalName { }
    public new class MethodName : GodotObject.MethodName { }
    public new class PropertyName : GodotObject.PropertyName { }

    public bool InitRef() => true;
    public bool Reference() => true;
    public bool Unreference() => false;
    public int GetReferenceCount() => 1;
}
