// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Godot.Collections.Dictionary.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Godot.Collections;

/// <summary>Godot's untyped dictionary, keeping insertion order as Godot does.</summary>
public sealed class Dictionary : IDictionary<Variant, Variant>, IReadOnlyDictionary<Variant, Variant>
{
    private readonly List<Variant> _keys = new();
    private readonly System.Collections.Generic.Dictionary<Variant, Variant> _map = new();
    private bool _readOnly;

    public Dictionary() { }

    public Variant this[Variant key]
    {
        get => _map.TryGetValue(key, out var v) ? v : throw new KeyNotFoundException($"Key not found: {key}");
        set
        {
            CheckWritable();
            if (!_map.ContainsKey(key)) _keys.Add(key);
            _map[key] = value;
        }
    }

    public ICollection<Variant> Keys => _keys.ToList();
    public ICollection<Variant> Values => _keys.Select(k => _map[k]).ToList();
    IEnumerable<Variant> IReadOnlyDictionary<Variant, Variant>.Keys => Keys;
    IEnumerable<Variant> IReadOnlyDictionary<Variant, Variant>.Values => Values;
    public int Count => _keys.Count;
    public bool IsReadOnly => _readOnly;
    public void MakeReadOnly() => _readOnly = true;
    private void CheckWritable() { if (_readOnly) throw new InvalidOperationException("Dictionary instance is read-only."); }

    public void Add(Variant key, Variant value)
    {
        CheckWritable();
        if (_map.ContainsKey(key)) throw new ArgumentException("An element with the same key already exists.", nameof(key));
        _keys.Add(key);
        _map[key] = value;
    }
    void ICollection<KeyValuePair<Variant, Variant>>.Add(KeyValuePair<Variant, Variant> item) => Add(item.Key, item.Value);
    public void Clear() { CheckWritable(); _keys.Clear(); _map.Clear(); }
    public bool ContainsKey(Variant key) => _map.ContainsKey(key);
    bool ICollection<KeyValuePair<Variant, Variant>>.Contains(KeyValuePair<Variant, Variant> item)
        => _map.TryGetValue(item.Key, out var v) && Variant.ValueEquals(v, item.Value);
    public bool Remove(Variant key)
    {
        CheckWritable();
        if (!_map.Remove(key)) return false;
        int i = _keys.FindIndex(k => k.Equals(key));
        if (i >= 0) _keys.RemoveAt(i);
        return true;
    }
    /// <summary>
    /// Unlike Godot, which removes the pair only when the stored value equals the given one, this
    /// stub removes the key whatever value is stored under it.
    /// </summary>
    bool ICollection<KeyValuePair<Variant, Variant>>.Remove(KeyValuePair<Variant, Variant> item) => Remove(item.Key);
    public bool TryGetValue(Variant key, [MaybeNullWhen(false)] out Variant value) => _map.TryGetValue(key, out value);
    /// <summary>
    /// This stub does no argument checks. Godot throws ArgumentNullException for a null array,
    /// ArgumentOutOfRangeException for a negative index and ArgumentException when the array is too
    /// short. Here an array that is too short fails with IndexOutOfRangeException, after the pairs
    /// that fit have been copied.
    /// </summary>
    public void CopyTo(KeyValuePair<Variant, Variant>[] array, int arrayIndex) { foreach (var kv in this) array[arrayIndex++] = kv; }
    public void Merge(Dictionary dictionary, bool overwrite = false)
    {
        foreach (var kv in dictionary)
            if (overwrite || !ContainsKey(kv.Key)) this[kv.Key] = kv.Value;
    }
    public Dictionary Duplicate(bool deep = false)
    {
        var d = new Dictionary();
        foreach (var kv in this) d[kv.Key] = deep ? Array.DeepCopy(kv.Value) : kv.Value;
        return d;
    }

    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator()
    {
        foreach (var k in _keys.ToList()) yield return new KeyValuePair<Variant, Variant>(k, _map[k]);
    }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public override string ToString() => Variant.Stringify(this, false);
}

/// <summary>Godot's typed dictionary, a view over an untyped <see cref="Dictionary"/>.</summary>
public sealed class Dictionary<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.All)] TKey, [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.All)] TValue>
    : IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>, IGodotCollection
{
    private readonly Dictionary _underlying;

    public Dictionary() { _underlying = new Dictionary(); }
    public Dictionary(IDictionary<TKey, TValue> dictionary) : this() { foreach (var kv in dictionary) Add(kv.Key, kv.Value); }
    /// <summary>
    /// A null dictionary gives an empty typed dictionary in this stub, unlike Godot, which throws
    /// ArgumentNullException.
    /// </summary>
    public Dictionary(Dictionary dictionary) { _underlying = dictionary ?? new Dictionary(); }

    object IGodotCollection.Underlying => _underlying;

    private static Variant K(TKey k) => Variant.FromObject(k);
    private static Variant V(TValue v) => Variant.FromObject(v);

    public TValue this[TKey key] { get => _underlying[K(key)].As<TValue>(); set => _underlying[K(key)] = V(value); }
    public ICollection<TKey> Keys => _underlying.Keys.Select(k => k.As<TKey>()).ToList();
    public ICollection<TValue> Values => _underlying.Values.Select(v => v.As<TValue>()).ToList();
    IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => Keys;
    IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => Values;
    public int Count => _underlying.Count;
    public bool IsReadOnly => _underlying.IsReadOnly;
    public void MakeReadOnly() => _underlying.MakeReadOnly();
    public void Add(TKey key, TValue value) => _underlying.Add(K(key), V(value));
    void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);
    public void Clear() => _underlying.Clear();
    public bool ContainsKey(TKey key) => _underlying.ContainsKey(K(key));
    bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item) => ContainsKey(item.Key) && Equals(this[item.Key], item.Value);
    public bool Remove(TKey key) => _underlying.Remove(K(key));
    /// <summary>
    /// As in the untyped stub, this removes by key alone. Godot first checks that the stored value
    /// equals the pair's value.
    /// </summary>
    bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item) => Remove(item.Key);
    public bool TryGetValue(TKey key, [MaybeNullWhen(false)] out TValue value)
    {
        if (_underlying.TryGetValue(K(key), out var v)) { value = v.As<TValue>(); return true; }
        value = default;
        return false;
    }
    public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) { foreach (var kv in this) array[arrayIndex++] = kv; }
    public Dictionary<TKey, TValue> Duplicate(bool deep = false) => new(_underlying.Duplicate(deep));
    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
        foreach (var kv in _underlying) yield return new KeyValuePair<TKey, TValue>(kv.Key.As<TKey>(), kv.Value.As<TValue>());
    }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public static explicit operator Dictionary(Dictionary<TKey, TValue> from) => from._underlying;
    public static implicit operator Variant(Dictionary<TKey, TValue> from) => (Variant)from._underlying;
    public static explicit operator Dictionary<TKey, TValue>(Variant from) => from.AsGodotDictionary<TKey, TValue>();

    public override string ToString() => _underlying.ToString();
}
