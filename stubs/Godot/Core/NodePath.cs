// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: NodePath.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

/// <summary>A path to a node ("A/B", "../C", "/root/X", "%Unique") with optional ":property:sub" names.</summary>
public sealed class NodePath : IEquatable<NodePath>
{
    private readonly string _path;
    private readonly string[] _names;
    private readonly string[] _subNames;
    private readonly bool _absolute;

    public NodePath() : this("") { }

    public NodePath(string path)
    {
        _path = path ?? "";
        string p = _path;
        _absolute = p.StartsWith('/');
        string[] parts = p.Split(':');
        string nodePart = parts[0];
        _subNames = parts.Skip(1).Where(s => s.Length > 0).ToArray();
        _names = nodePart.Split('/', StringSplitOptions.RemoveEmptyEntries);
    }

    public bool IsEmpty => _path.Length == 0;
    public bool IsAbsolute() => _absolute;
    public int GetNameCount() => _names.Length;
    public string GetName(int idx) => _names[idx];
    public int GetSubNameCount() => _subNames.Length;
    public string GetSubName(int idx) => _subNames[idx];
    public string GetConcatenatedNames() => (_absolute ? "/" : "") + string.Join("/", _names);
    public string GetConcatenatedSubNames() => string.Join(":", _subNames);
    /// <summary>
    /// Each node name becomes its own sub-name here, so "A/B:c" gives ":A:B:c", while Godot joins
    /// the names into one sub-name (":A/B:c"); an empty path gives ":" here, but Godot returns it
    /// unchanged.
    /// </summary>
    public NodePath GetAsPropertyPath() => _subNames.Length > 0 && _names.Length == 0 ? this : new NodePath(":" + string.Join(":", _names.Concat(_subNames)));

    internal IReadOnlyList<string> Names => _names;
    internal IReadOnlyList<string> SubNames => _subNames;

    public static implicit operator NodePath(string from) => new(from);
    public static implicit operator string(NodePath from) => from?._path ?? "";

    public override string ToString() => _path;
    public bool Equals(NodePath? other) => other is not null && other._path == _path;
    public override bool Equals(object? obj) => obj is NodePath p && Equals(p);
    public override int GetHashCode() => _path.GetHashCode();
    public static bool operator ==(NodePath? left, NodePath? right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(NodePath? left, NodePath? right) => !(left == right);
}
