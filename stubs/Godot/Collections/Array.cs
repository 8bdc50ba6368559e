// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Godot.Collections.Array.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Godot.Collections;

/// <summary>Typed Godot collections wrap an untyped one; a Variant holds that one.</summary>
internal interface IGodotCollection
{
    object Underlying { get; }
}

/// <summary>Godot's untyped array of Variants.</summary>
public sealed class Array : IList<Variant>, IReadOnlyList<Variant>, ICollection
{
    internal readonly List<Variant> Items;
    private bool _readOnly;

    public Array() { Items = new List<Variant>(); }
    public Array(IEnumerable<Variant> collection) { Items = new List<Variant>(collection); }
    public Array(Variant[] array) { Items = new List<Variant>(array); }
    public Array(Span<Variant> array) { Items = new List<Variant>(array.ToArray()); }
    public Array(Span<StringName> array) { Items = array.ToArray().Select(s => (Variant)s).ToList(); }
    public Array(Span<NodePath> array) { Items = array.ToArray().Select(s => (Variant)s).ToList(); }
    public Array(Span<Rid> array) { Items = array.ToArray().Select(s => (Variant)s).ToList(); }
    public Array(ReadOnlySpan<GodotObject> array) { Items = array.ToArray().Select(s => (Variant)s).ToList(); }

    public Variant this[int index]
    {
        get => Items[index];
        set { CheckWritable(); Items[index] = value; }
    }

    public int Count => Items.Count;
    public bool IsReadOnly => _readOnly;
    bool ICollection.IsSynchronized => false;
    object ICollection.SyncRoot => Items;

    public void MakeReadOnly() => _readOnly = true;
    private void CheckWritable() { if (_readOnly) throw new InvalidOperationException("Array instance is read-only."); }

    public void Add(Variant item) { CheckWritable(); Items.Add(item); }
    public void AddRange<T>(IEnumerable<T> collection) { CheckWritable(); foreach (var e in collection) Items.Add(Variant.FromObject(e)); }
    public void Clear() { CheckWritable(); Items.Clear(); }
    public bool Contains(Variant item) => IndexOf(item) >= 0;
    public void CopyTo(Variant[] array, int arrayIndex) => Items.CopyTo(array, arrayIndex);
    void ICollection.CopyTo(System.Array array, int index) { foreach (var v in Items) array.SetValue(v, index++); }
    public int IndexOf(Variant item) => IndexOf(item, 0);
    public int IndexOf(Variant item, int index)
    {
        for (int i = index; i < Items.Count; i++) if (Variant.ValueEquals(Items[i], item)) return i;
        return -1;
    }
    public int LastIndexOf(Variant item) => LastIndexOf(item, Items.Count - 1);
    public int LastIndexOf(Variant item, int index)
    {
        for (int i = Math.Min(index, Items.Count - 1); i >= 0; i--) if (Variant.ValueEquals(Items[i], item)) return i;
        return -1;
    }
    public void Insert(int index, Variant item) { CheckWritable(); Items.Insert(index, item); }
    public bool Remove(Variant item)
    {
        CheckWritable();
        int i = IndexOf(item);
        if (i < 0) return false;
        Items.RemoveAt(i);
        return true;
    }
    public void RemoveAt(int index) { CheckWritable(); Items.RemoveAt(index); }
    public Error Resize(int newSize)
    {
        CheckWritable();
        if (newSize < Items.Count) Items.RemoveRange(newSize, Items.Count - newSize);
        while (Items.Count < newSize) Items.Add(default);
        return Error.Ok;
    }
    public void Fill(Variant value) { CheckWritable(); for (int i = 0; i < Items.Count; i++) Items[i] = value; }
    public void Reverse() { CheckWritable(); Items.Reverse(); }
    public void Shuffle()
    {
        CheckWritable();
        for (int i = Items.Count - 1; i > 0; i--)
        {
            int j = (int)(GD.Randi() % (uint)(i + 1));
            (Items[i], Items[j]) = (Items[j], Items[i]);
        }
    }
    /// <summary>
    /// Sorting goes through CompareVariants, which is not the ordering Godot uses for every type.
    /// </summary>
    public void Sort() { CheckWritable(); Items.Sort(CompareVariants); }
    public Variant PickRandom() => Items.Count == 0 ? default : Items[(int)(GD.Randi() % (uint)Items.Count)];
    public Variant Max() => Items.Count == 0 ? default : Items.Aggregate((a, b) => CompareVariants(a, b) >= 0 ? a : b);
    public Variant Min() => Items.Count == 0 ? default : Items.Aggregate((a, b) => CompareVariants(a, b) <= 0 ? a : b);
    public Array Duplicate(bool deep = false) => new(Items.Select(v => deep ? DeepCopy(v) : v));
    public Array Slice(int start) => Slice(start, Items.Count - start);
    public Array Slice(int start, int length) => new(Items.Skip(start).Take(length));

    internal static Variant DeepCopy(Variant v) => v.Obj switch
    {
        Array a => a.Duplicate(true),
        Dictionary d => d.Duplicate(true),
        _ => v,
    };

    internal static int CompareVariants(Variant a, Variant b)
    {
        // Only long and double are compared as numbers; every other value is compared by its
        // string form. Godot compares values by their type, so vectors are compared component by
        // component. Here "(10, 0)" sorts before "(9, 0)", while Godot puts (9, 0) first because 9
        // < 10.
        if (a.Obj is long or double && b.Obj is long or double) return a.AsDouble().CompareTo(b.AsDouble());
        return string.CompareOrdinal(a.AsString(), b.AsString());
    }

    public IEnumerator<Variant> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public override string ToString() => Variant.Stringify(this, false);
}

/// <summary>Godot's typed array, a view over an untyped <see cref="Array"/>.</summary>
public sealed class Array<[System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.All)] T>
    : IList<T>, IReadOnlyList<T>, ICollection<T>, IEnumerable<T>, IGodotCollection
{
    private readonly Array _underlying;

    public Array() { _underlying = new Array(); }
    public Array(IEnumerable<T> collection) : this() { foreach (var e in collection) Add(e); }
    public Array(T[] array) : this((IEnumerable<T>)array) { }
    /// <summary>
    /// A null array gives a new empty one here. GodotSharp throws ArgumentNullException instead.
    /// The elements are also wrapped without any check against T.
    /// </summary>
    public Array(Array array) { _underlying = array ?? new Array(); }

    object IGodotCollection.Underlying => _underlying;

    private static T From(Variant v) => v.As<T>();
    private static Variant To(T item) => Variant.FromObject(item);

    public T this[int index] { get => From(_underlying[index]); set => _underlying[index] = To(value); }
    public int Count => _underlying.Count;
    public bool IsReadOnly => _underlying.IsReadOnly;
    public void MakeReadOnly() => _underlying.MakeReadOnly();
    public void Add(T item) => _underlying.Add(To(item));
    public void AddRange(IEnumerable<T> collection) { foreach (var e in collection) Add(e); }
    public void Clear() => _underlying.Clear();
    public bool Contains(T item) => _underlying.Contains(To(item));
    public void CopyTo(T[] array, int arrayIndex) { foreach (var e in this) array[arrayIndex++] = e; }
    public int IndexOf(T item) => _underlying.IndexOf(To(item));
    public int IndexOf(T item, int index) => _underlying.IndexOf(To(item), index);
    public int LastIndexOf(T item) => _underlying.LastIndexOf(To(item));
    public void Insert(int index, T item) => _underlying.Insert(index, To(item));
    public bool Remove(T item) => _underlying.Remove(To(item));
    public void RemoveAt(int index) => _underlying.RemoveAt(index);
    public Error Resize(int newSize) => _underlying.Resize(newSize);
    public void Fill(T value) => _underlying.Fill(To(value));
    public void Reverse() => _underlying.Reverse();
    public void Shuffle() => _underlying.Shuffle();
    public void Sort() => _underlying.Sort();
    public T PickRandom() => From(_underlying.PickRandom());
    public T Max() => From(_underlying.Max());
    public T Min() => From(_underlying.Min());
    public Array<T> Duplicate(bool deep = false) => new(_underlying.Duplicate(deep));
    public Array<T> Slice(int start) => new(_underlying.Slice(start));
    public Array<T> Slice(int start, int length) => new(_underlying.Slice(start, length));

    public IEnumerator<T> GetEnumerator() { foreach (var v in _underlying) yield return From(v); }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public static explicit operator Array(Array<T> from) => from._underlying;
    public static implicit operator Variant(Array<T> from) => (Variant)from._underlying;
    public static explicit operator Array<T>(Variant from) => from.AsGodotArray<T>();

    public override string ToString() => _underlying.ToString();
}
