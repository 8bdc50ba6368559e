// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Variant.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot.Collections;

namespace Godot;

/// <summary>Godot's tagged value: a type tag and the boxed C# value it holds.</summary>
public partial struct Variant : IDisposable
{
    public enum Type : long
    {
        Nil = 0, Bool = 1, Int = 2, Float = 3, String = 4, Vector2 = 5, Vector2I = 6, Rect2 = 7, Rect2I = 8,
        Vector3 = 9, Vector3I = 10, Transform2D = 11, Vector4 = 12, Vector4I = 13, Plane = 14, Quaternion = 15,
        Aabb = 16, Basis = 17, Transform3D = 18, Projection = 19, Color = 20, StringName = 21, NodePath = 22,
        Rid = 23, Object = 24, Callable = 25, Signal = 26, Dictionary = 27, Array = 28, PackedByteArray = 29,
        PackedInt32Array = 30, PackedInt64Array = 31, PackedFloat32Array = 32, PackedFloat64Array = 33,
        PackedStringArray = 34, PackedVector2Array = 35, PackedVector3Array = 36, PackedColorArray = 37,
        PackedVector4Array = 38, Max = 39,
    }

    private readonly Type _type;
    private readonly object? _obj;

    private Variant(Type type, object? obj) { _type = obj == null ? Type.Nil : type; _obj = obj; }

    public Type VariantType => _type;

    /// <summary>The held value as a C# object (long for ints, double for floats).</summary>
    public object? Obj => _obj;

    /// <summary>
    /// Dispose does nothing here because no native memory is held; GodotSharp's Variant.Dispose
    /// releases the native value the struct wraps.
    /// </summary>
    public void Dispose() { }

    // ---- creation ----
    public static Variant From<[System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.All)] T>(in T from) => FromObject(from);

    /// <summary>Wraps any value the game passes (primitives, strings, math types, objects, collections).</summary>
    internal static Variant FromObject(object? value)
    {
        switch (value)
        {
            case null: return default;
            case Variant v: return v;
            case bool b: return new Variant(Type.Bool, b);
            case Enum e: return new Variant(Type.Int, Convert.ToInt64(e, CultureInfo.InvariantCulture));
            case int or long or short or sbyte or byte or ushort or uint or char: return new Variant(Type.Int, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            case ulong ul: return new Variant(Type.Int, unchecked((long)ul));
            case float f: return new Variant(Type.Float, (double)f);
            case double d: return new Variant(Type.Float, d);
            case string s: return new Variant(Type.String, s);
            case StringName sn: return new Variant(Type.StringName, sn);
            case NodePath np: return new Variant(Type.NodePath, np);
            case Vector2 v2: return new Variant(Type.Vector2, v2);
            case Vector2I v2i: return new Variant(Type.Vector2I, v2i);
            case Rect2 r: return new Variant(Type.Rect2, r);
            case Rect2I ri: return new Variant(Type.Rect2I, ri);
            case Vector3 v3: return new Variant(Type.Vector3, v3);
            case Transform2D t: return new Variant(Type.Transform2D, t);
            case Color c: return new Variant(Type.Color, c);
            case Rid rid: return new Variant(Type.Rid, rid);
            case Callable cb: return new Variant(Type.Callable, cb);
            case Signal sg: return new Variant(Type.Signal, sg);
            case GodotObject go: return new Variant(Type.Object, go);
            case Collections.Dictionary dict: return new Variant(Type.Dictionary, dict);
            case Collections.Array arr: return new Variant(Type.Array, arr);
            case IGodotCollection gc: return FromObject(gc.Underlying);
            case byte[] ba: return new Variant(Type.PackedByteArray, ba);
            case int[] ia: return new Variant(Type.PackedInt32Array, ia);
            case long[] la: return new Variant(Type.PackedInt64Array, la);
            case float[] fa: return new Variant(Type.PackedFloat32Array, fa);
            case double[] da: return new Variant(Type.PackedFloat64Array, da);
            case string[] sa: return new Variant(Type.PackedStringArray, sa);
            case Vector2[] v2a: return new Variant(Type.PackedVector2Array, v2a);
            case Vector3[] v3a: return new Variant(Type.PackedVector3Array, v3a);
            case Color[] ca: return new Variant(Type.PackedColorArray, ca);
            case GodotObject[] oa: return new Variant(Type.Array, new Collections.Array(oa.Select(o => (Variant)o)));
            case StringName[] sna: return new Variant(Type.Array, new Collections.Array(sna.Select(o => (Variant)o)));
            case NodePath[] npa: return new Variant(Type.Array, new Collections.Array(npa.Select(o => (Variant)o)));
            case Rid[] ra: return new Variant(Type.Array, new Collections.Array(ra.Select(o => (Variant)o)));
            default: throw new InvalidCastException($"No Variant for {value.GetType()}");
        }
    }

    // ---- conversion to C# types ----
    public T As<[System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.All)] T>() => (T)ConvertTo(typeof(T))!;

    /// <summary>Converts to the given C# type as Godot's marshalling would (used for calls by name and signal arguments).</summary>
    internal object? ConvertTo(System.Type t)
    {
        if (t == typeof(Variant)) return this;
        if (t == typeof(object)) return _obj;
        var nullable = Nullable.GetUnderlyingType(t);
        if (nullable != null) return _type == Type.Nil ? null : ConvertTo(nullable);
        if (t.IsEnum) return Enum.ToObject(t, AsInt64());
        if (t == typeof(bool)) return AsBool();
        if (t == typeof(int)) return AsInt32();
        if (t == typeof(long)) return AsInt64();
        if (t == typeof(short)) return AsInt16();
        if (t == typeof(sbyte)) return AsSByte();
        if (t == typeof(byte)) return AsByte();
        if (t == typeof(ushort)) return AsUInt16();
        if (t == typeof(uint)) return AsUInt32();
        if (t == typeof(ulong)) return AsUInt64();
        if (t == typeof(char)) return AsChar();
        if (t == typeof(float)) return AsSingle();
        if (t == typeof(double)) return AsDouble();
        if (t == typeof(string)) return AsString();
        if (t == typeof(StringName)) return AsStringName();
        if (t == typeof(NodePath)) return AsNodePath();
        if (t == typeof(Vector2)) return AsVector2();
        if (t == typeof(Vector2I)) return AsVector2I();
        if (t == typeof(Rect2)) return AsRect2();
        if (t == typeof(Rect2I)) return AsRect2I();
        if (t == typeof(Vector3)) return AsVector3();
        if (t == typeof(Transform2D)) return AsTransform2D();
        if (t == typeof(Color)) return AsColor();
        if (t == typeof(Rid)) return AsRid();
        if (t == typeof(Callable)) return AsCallable();
        if (t == typeof(Signal)) return AsSignal();
        if (t == typeof(Collections.Dictionary)) return AsGodotDictionary();
        if (t == typeof(Collections.Array)) return AsGodotArray();
        if (t == typeof(byte[])) return AsByteArray();
        if (t == typeof(int[])) return AsInt32Array();
        if (t == typeof(long[])) return AsInt64Array();
        if (t == typeof(float[])) return AsFloat32Array();
        if (t == typeof(double[])) return AsFloat64Array();
        if (t == typeof(string[])) return AsStringArray();
        if (t == typeof(Vector2[])) return AsVector2Array();
        if (t == typeof(Vector3[])) return AsVector3Array();
        if (t == typeof(Color[])) return AsColorArray();
        if (typeof(GodotObject).IsAssignableFrom(t))
        {
            if (_obj is GodotObject go && t.IsInstanceOfType(go)) return go;
            if (_obj == null) return null;
            throw new InvalidCastException($"Variant of {_obj.GetType().Name} is not {t.Name}");
        }
        if (t.IsArray && typeof(GodotObject).IsAssignableFrom(t.GetElementType()))
        {
            var et = t.GetElementType()!;
            var src = AsGodotArray();
            var arr = System.Array.CreateInstance(et, src.Count);
            for (int i = 0; i < src.Count; i++) arr.SetValue(src[i].ConvertTo(et), i);
            return arr;
        }
        if (t.IsGenericType && typeof(IGodotCollection).IsAssignableFrom(t))
        {
            object? under = t.GetGenericTypeDefinition() == typeof(Array<>) ? AsGodotArray() : AsGodotDictionary();
            return Activator.CreateInstance(t, under);
        }
        if (_obj != null && t.IsInstanceOfType(_obj)) return _obj;
        if (_obj == null && !t.IsValueType) return null;
        if (_obj == null) return Activator.CreateInstance(t);
        throw new InvalidCastException($"Variant of type {_type} can't be converted to {t.Name}");
    }

    /// <summary>
    /// Values not matched above, such as a zero Vector3, a default Rect2 or an empty packed array,
    /// give true here. Godot's conversion treats any zero or empty value as false.
    /// </summary>
    public bool AsBool() => _obj switch
    {
        bool b => b,
        long l => l != 0,
        double d => d != 0,
        string s => s.Length > 0,
        StringName sn => !sn.IsEmpty,
        GodotObject go => GodotObject.IsInstanceValid(go),
        Vector2 v => v != Vector2.Zero,
        Collections.Dictionary dd => dd.Count > 0,
        Collections.Array aa => aa.Count > 0,
        null => false,
        _ => true,
    };

    public long AsInt64() => _obj switch
    {
        long l => l,
        bool b => b ? 1 : 0,
        double d => double.IsNaN(d) ? 0 : (long)d,
        string s => ParseInt(s),
        StringName sn => ParseInt(sn),
        _ => 0,
    };

    /// <summary>
    /// Strings with non-numeric characters give 0 here: "x1y2z3" fails both parses. Godot converts
    /// a String variant with String.to_int, which skips such characters and gives 123. A decimal
    /// text such as "3.9" gives 3 here through the double parse, as it does in Godot.
    /// </summary>
    private static long ParseInt(string s)
    {
        s = s.Trim();
        if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l)) return l;
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return (long)d;
        return 0;
    }

    /// <summary>
    /// A string that does not parse in full gives 0 here, so "12xy3" gives 0. Godot's
    /// String.to_float reads the leading number and gives 12.
    /// </summary>
    public double AsDouble() => _obj switch
    {
        double d => d,
        long l => l,
        bool b => b ? 1 : 0,
        string s => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0,
        StringName sn => double.TryParse(sn.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d2) ? d2 : 0,
        _ => 0,
    };

    public char AsChar() => (char)AsInt64();
    public sbyte AsSByte() => unchecked((sbyte)AsInt64());
    public short AsInt16() => unchecked((short)AsInt64());
    public int AsInt32() => unchecked((int)AsInt64());
    public byte AsByte() => unchecked((byte)AsInt64());
    public ushort AsUInt16() => unchecked((ushort)AsInt64());
    public uint AsUInt32() => unchecked((uint)AsInt64());
    public ulong AsUInt64() => unchecked((ulong)AsInt64());
    public float AsSingle() => (float)AsDouble();
    public string AsString() => Stringify(this, false);
    public StringName AsStringName() => _obj is StringName sn ? sn : new StringName(AsString());
    /// <summary>
    /// Any other non-nil value becomes a path made from its text here, so an int 5 gives the path
    /// "5"; Godot gives an empty NodePath when the variant holds an int.
    /// </summary>
    public NodePath AsNodePath() => _obj is NodePath np ? np : new NodePath(_obj == null ? "" : AsString());
    public Vector2 AsVector2() => _obj switch { Vector2 v => v, Vector2I vi => new Vector2(vi.X, vi.Y), _ => default };
    public Vector2I AsVector2I() => _obj switch { Vector2I v => v, Vector2 vf => new Vector2I((int)vf.X, (int)vf.Y), _ => default };
    public Rect2 AsRect2() => _obj switch { Rect2 r => r, Rect2I ri => new Rect2(ri.Position.X, ri.Position.Y, ri.Size.X, ri.Size.Y), _ => default };
    public Rect2I AsRect2I() => _obj switch { Rect2I r => r, Rect2 rf => new Rect2I((int)rf.Position.X, (int)rf.Position.Y, (int)rf.Size.X, (int)rf.Size.Y), _ => default };
    public Vector3 AsVector3() => _obj is Vector3 v ? v : default;
    public Transform2D AsTransform2D() => _obj is Transform2D t ? t : Transform2D.Identity;
    public Color AsColor() => _obj switch { Color c => c, string s => new Color(s), _ => default };
    public Rid AsRid() => _obj is Rid r ? r : default;
    public Callable AsCallable() => _obj is Callable c ? c : default;
    public Signal AsSignal() => _obj is Signal s ? s : default;
    public GodotObject AsGodotObject() => (_obj as GodotObject)!;
    public Collections.Dictionary AsGodotDictionary() => _obj as Collections.Dictionary ?? new Collections.Dictionary();
    public Collections.Array AsGodotArray() => _obj switch
    {
        Collections.Array a => a,
        System.Array arr => new Collections.Array(arr.Cast<object?>().Select(FromObject)),
        _ => new Collections.Array(),
    };
    public Collections.Dictionary<TKey, TValue> AsGodotDictionary<TKey, TValue>() => new(AsGodotDictionary());
    public Array<T> AsGodotArray<T>() => new(AsGodotArray());
    public T[] AsGodotObjectArray<T>() where T : GodotObject => AsGodotArray().Select(v => (T)v.ConvertTo(typeof(T))!).ToArray();

    /// <summary>
    /// An array that is already of type T is returned as the very instance the variant holds, so
    /// changing it changes the variant's contents. GodotSharp hands back a fresh managed array
    /// copied from the native packed array.
    /// </summary>
    private T[] PackedAs<T>(Func<Variant, T> each) => _obj switch
    {
        T[] same => same,
        Collections.Array a => a.Select(each).ToArray(),
        System.Array arr => arr.Cast<object?>().Select(o => each(FromObject(o))).ToArray(),
        _ => System.Array.Empty<T>(),
    };

    public byte[] AsByteArray() => PackedAs(v => v.AsByte());
    public int[] AsInt32Array() => PackedAs(v => v.AsInt32());
    public long[] AsInt64Array() => PackedAs(v => v.AsInt64());
    public float[] AsFloat32Array() => PackedAs(v => v.AsSingle());
    public double[] AsFloat64Array() => PackedAs(v => v.AsDouble());
    public string[] AsStringArray() => PackedAs(v => v.AsString());
    public Vector2[] AsVector2Array() => PackedAs(v => v.AsVector2());
    public Vector3[] AsVector3Array() => PackedAs(v => v.AsVector3());
    public Color[] AsColorArray() => PackedAs(v => v.AsColor());
    public StringName[] AsSystemArrayOfStringName() => PackedAs(v => v.AsStringName());
    public NodePath[] AsSystemArrayOfNodePath() => PackedAs(v => v.AsNodePath());
    public Rid[] AsSystemArrayOfRid() => PackedAs(v => v.AsRid());

    public override string ToString() => AsString();

    /// <summary>Godot's text form of a value (floats keep a ".0", containers quote strings).</summary>
    internal static string Stringify(Variant v, bool quoteStrings)
    {
        switch (v._obj)
        {
            case null: return "<null>";
            case bool b: return b ? "true" : "false";
            case long l: return l.ToString(CultureInfo.InvariantCulture);
            case double d: return FormatFloat(d);
            case string s: return quoteStrings ? VariantText.Quote(s) : s;
            case StringName sn: return quoteStrings ? "&" + VariantText.Quote(sn) : sn.ToString();
            case NodePath np: return quoteStrings ? "^" + VariantText.Quote(np) : np.ToString();
            case Vector2 v2: return $"({FormatFloat(v2.X)}, {FormatFloat(v2.Y)})";
            case Vector2I v2i: return $"({v2i.X}, {v2i.Y})";
            case Vector3 v3: return $"({FormatFloat(v3.X)}, {FormatFloat(v3.Y)}, {FormatFloat(v3.Z)})";
            case Rect2 r: return $"[P: {Stringify(r.Position, false)}, S: {Stringify(r.Size, false)}]";
            case Rect2I ri: return $"[P: {Stringify(ri.Position, false)}, S: {Stringify(ri.Size, false)}]";
            case Color c: return $"({FormatFloat(c.R)}, {FormatFloat(c.G)}, {FormatFloat(c.B)}, {FormatFloat(c.A)})";
            case Collections.Dictionary dict:
                if (dict.Count == 0) return "{  }";
                return "{ " + string.Join(", ", dict.Select(kv => Stringify(kv.Key, true) + ": " + Stringify(kv.Value, true))) + " }";
            case Collections.Array arr: return "[" + string.Join(", ", arr.Select(e => Stringify(e, true))) + "]";
            case System.Array packed: return "[" + string.Join(", ", packed.Cast<object?>().Select(e => Stringify(FromObject(e), true))) + "]";
            default: return v._obj.ToString() ?? "";
        }
    }

    internal static string FormatFloat(double d)
    {
        if (double.IsPositiveInfinity(d)) return "inf";
        if (double.IsNegativeInfinity(d)) return "-inf";
        if (double.IsNaN(d)) return "nan";
        if (d == Math.Floor(d) && Math.Abs(d) < 1e15) return d.ToString("0", CultureInfo.InvariantCulture) + ".0";
        return d.ToString("0.##############", CultureInfo.InvariantCulture);
    }


    // ---- equality (used for Dictionary keys and Array.Contains) ----
    public override bool Equals(object? obj) => obj is Variant other && ValueEquals(this, other);
    public override int GetHashCode() => _obj switch
    {
        null => 0,
        StringName sn => sn.ToString().GetHashCode(),
        double d when d == Math.Floor(d) && Math.Abs(d) < 9e18 => ((long)d).GetHashCode(),
        System.Array a => a.Length,
        _ => _obj.GetHashCode(),
    };

    internal static bool ValueEquals(Variant a, Variant b)
    {
        if (a._obj is null || b._obj is null) return a._obj is null && b._obj is null;
        if ((a._obj is string || a._obj is StringName) && (b._obj is string || b._obj is StringName))
            return a._obj.ToString() == b._obj.ToString();
        if (a._obj is long la && b._obj is double db) return la == db;
        if (a._obj is double da && b._obj is long lb) return da == lb;
        if (a._obj is System.Array xa && b._obj is System.Array xb)
            return xa.Length == xb.Length && xa.Cast<object?>().SequenceEqual(xb.Cast<object?>());
        if (a._obj is GodotObject || b._obj is GodotObject) return ReferenceEquals(a._obj, b._obj);
        return a._obj.Equals(b._obj);
    }

    // ---- CreateFrom ----
    public static Variant CreateFrom(bool from) => from;
    public static Variant CreateFrom(int from) => from;
    public static Variant CreateFrom(long from) => from;
    public static Variant CreateFrom(float from) => from;
    public static Variant CreateFrom(double from) => from;
    public static Variant CreateFrom(string from) => from;
    public static Variant CreateFrom(GodotObject from) => from;

    // ---- implicit conversions into Variant ----
    public static implicit operator Variant(bool from) => new(Type.Bool, from);
    public static implicit operator Variant(char from) => new(Type.Int, (long)from);
    public static implicit operator Variant(sbyte from) => new(Type.Int, (long)from);
    public static implicit operator Variant(short from) => new(Type.Int, (long)from);
    public static implicit operator Variant(int from) => new(Type.Int, (long)from);
    public static implicit operator Variant(long from) => new(Type.Int, from);
    public static implicit operator Variant(byte from) => new(Type.Int, (long)from);
    public static implicit operator Variant(ushort from) => new(Type.Int, (long)from);
    public static implicit operator Variant(uint from) => new(Type.Int, (long)from);
    public static implicit operator Variant(ulong from) => new(Type.Int, unchecked((long)from));
    public static implicit operator Variant(float from) => new(Type.Float, (double)from);
    public static implicit operator Variant(double from) => new(Type.Float, from);
    public static implicit operator Variant(string from) => new(Type.String, from);
    public static implicit operator Variant(Vector2 from) => new(Type.Vector2, from);
    public static implicit operator Variant(Vector2I from) => new(Type.Vector2I, from);
    public static implicit operator Variant(Rect2 from) => new(Type.Rect2, from);
    public static implicit operator Variant(Rect2I from) => new(Type.Rect2I, from);
    public static implicit operator Variant(Transform2D from) => new(Type.Transform2D, from);
    public static implicit operator Variant(Vector3 from) => new(Type.Vector3, from);
    public static implicit operator Variant(Color from) => new(Type.Color, from);
    public static implicit operator Variant(Callable from) => new(Type.Callable, from);
    public static implicit operator Variant(Signal from) => new(Type.Signal, from);
    /// <summary>
    /// The caller's array is stored as is, without a copy, so later writes to it show through this
    /// variant. GodotSharp copies the elements into a native packed array when it creates the
    /// variant.
    /// </summary>
    public static implicit operator Variant(byte[] from) => new(Type.PackedByteArray, from);
    public static implicit operator Variant(int[] from) => new(Type.PackedInt32Array, from);
    public static implicit operator Variant(long[] from) => new(Type.PackedInt64Array, from);
    public static implicit operator Variant(float[] from) => new(Type.PackedFloat32Array, from);
    public static implicit operator Variant(double[] from) => new(Type.PackedFloat64Array, from);
    public static implicit operator Variant(string[] from) => new(Type.PackedStringArray, from);
    public static implicit operator Variant(Vector2[] from) => new(Type.PackedVector2Array, from);
    public static implicit operator Variant(Vector3[] from) => new(Type.PackedVector3Array, from);
    public static implicit operator Variant(Color[] from) => new(Type.PackedColorArray, from);
    public static implicit operator Variant(GodotObject[] from) => FromObject(from);
    public static implicit operator Variant(StringName[] from) => FromObject(from);
    public static implicit operator Variant(NodePath[] from) => FromObject(from);
    public static implicit operator Variant(Rid[] from) => FromObject(from);
    public static implicit operator Variant(Span<byte> from) => from.ToArray();
    public static implicit operator Variant(Span<int> from) => from.ToArray();
    public static implicit operator Variant(Span<long> from) => from.ToArray();
    public static implicit operator Variant(Span<float> from) => from.ToArray();
    public static implicit operator Variant(Span<double> from) => from.ToArray();
    public static implicit operator Variant(Span<string> from) => from.ToArray();
    public static implicit operator Variant(Span<Vector2> from) => from.ToArray();
    public static implicit operator Variant(Span<Vector3> from) => from.ToArray();
    public static implicit operator Variant(Span<Color> from) => from.ToArray();
    public static implicit operator Variant(GodotObject? from) => new(Type.Object, from);
    public static implicit operator Variant(StringName? from) => new(Type.StringName, from);
    public static implicit operator Variant(NodePath? from) => new(Type.NodePath, from);
    public static implicit operator Variant(Rid from) => new(Type.Rid, from);
    public static implicit operator Variant(Collections.Dictionary? from) => new(Type.Dictionary, from);
    public static implicit operator Variant(Collections.Array? from) => new(Type.Array, from);

    // ---- explicit conversions out of Variant ----
    public static explicit operator bool(Variant from) => from.AsBool();
    public static explicit operator char(Variant from) => from.AsChar();
    public static explicit operator sbyte(Variant from) => from.AsSByte();
    public static explicit operator short(Variant from) => from.AsInt16();
    public static explicit operator int(Variant from) => from.AsInt32();
    public static explicit operator long(Variant from) => from.AsInt64();
    public static explicit operator byte(Variant from) => from.AsByte();
    public static explicit operator ushort(Variant from) => from.AsUInt16();
    public static explicit operator uint(Variant from) => from.AsUInt32();
    public static explicit operator ulong(Variant from) => from.AsUInt64();
    public static explicit operator float(Variant from) => from.AsSingle();
    public static explicit operator double(Variant from) => from.AsDouble();
    public static explicit operator string(Variant from) => from.AsString();
    public static explicit operator Vector2(Variant from) => from.AsVector2();
    public static explicit operator Vector2I(Variant from) => from.AsVector2I();
    public static explicit operator Rect2(Variant from) => from.AsRect2();
    public static explicit operator Rect2I(Variant from) => from.AsRect2I();
    public static explicit operator Transform2D(Variant from) => from.AsTransform2D();
    public static explicit operator Vector3(Variant from) => from.AsVector3();
    public static explicit operator Color(Variant from) => from.AsColor();
    public static explicit operator Callable(Variant from) => from.AsCallable();
    public static explicit operator Signal(Variant from) => from.AsSignal();
    public static explicit operator byte[](Variant from) => from.AsByteArray();
    public static explicit operator int[](Variant from) => from.AsInt32Array();
    public static explicit operator long[](Variant from) => from.AsInt64Array();
    public static explicit operator float[](Variant from) => from.AsFloat32Array();
    public static explicit operator double[](Variant from) => from.AsFloat64Array();
    public static explicit operator string[](Variant from) => from.AsStringArray();
    public static explicit operator Vector2[](Variant from) => from.AsVector2Array();
    public static explicit operator Vector3[](Variant from) => from.AsVector3Array();
    public static explicit operator Color[](Variant from) => from.AsColorArray();
    public static explicit operator StringName[](Variant from) => from.AsSystemArrayOfStringName();
    public static explicit operator NodePath[](Variant from) => from.AsSystemArrayOfNodePath();
    public static explicit operator Rid[](Variant from) => from.AsSystemArrayOfRid();
    public static explicit operator GodotObject(Variant from) => from.AsGodotObject();
    public static explicit operator StringName(Variant from) => from.AsStringName();
    public static explicit operator NodePath(Variant from) => from.AsNodePath();
    public static explicit operator Rid(Variant from) => from.AsRid();
    public static explicit operator Collections.Dictionary(Variant from) => from.AsGodotDictionary();
    public static explicit operator Collections.Array(Variant from) => from.AsGodotArray();
}
