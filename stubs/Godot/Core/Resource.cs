// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Resource, PackedScene.
using System;
using System.Reflection;

namespace Godot;

public partial class Resource : RefCounted
{
    public new class SignalName : RefCounted.SignalName
    {
        public static readonly StringName Changed = "changed";
        public static readonly StringName SetupLocalToSceneRequested = "setup_local_to_scene_requested";
    }
    public new class MethodName : RefCounted.MethodName
    {
        public static readonly StringName EmitChanged = "emit_changed";
    }
    public new class PropertyName : RefCounted.PropertyName
    {
        public static readonly StringName ResourcePath = "resource_path";
        public static readonly StringName ResourceName = "resource_name";
    }

    public enum DeepDuplicateMode : long { None = 0, Internal = 1, All = 2 }

    public event Action Changed { add => AddSignalHandler(SignalName.Changed, value); remove => RemoveSignalHandler(SignalName.Changed, value); }

    public bool ResourceLocalToScene { get; set; }
    public string ResourcePath { get; set; } = "";
    public string ResourceName { get; set; } = "";
    public string ResourceSceneUniqueId { get; set; } = "";

    public void SetPath(string path) => ResourcePath = path;
    public void TakeOverPath(string path) => ResourcePath = path;
    public string GetPath() => ResourcePath;
    public void SetName(string name) => ResourceName = name;
    public string GetName() => ResourceName;
    public Rid GetRid() => default;
    public bool IsBuiltIn() => ResourcePath.Length == 0 || ResourcePath.Contains("::");
    public void EmitChanged() => Emit(SignalName.Changed);
    public virtual void _SetupLocalToScene() { }
    public virtual Rid _GetRid() => default;

    /// <summary>A copy of the resource; with <paramref name="subresources"/> the resources it holds are copied too.</summary>
    public Resource Duplicate(bool subresources = false)
    {
        var copy = (Resource)DuplicateCore();
        copy.ResourcePath = "";
        if (subresources)
        {
            for (var t = GetType(); t != null && t != typeof(Resource); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Resource).IsAssignableFrom(f.FieldType) && f.GetValue(copy) is Resource r)
                        f.SetValue(copy, r.Duplicate(true));
        }
        return copy;
    }

    /// <summary>The member-wise copy a subclass may complete (e.g. copying its own lists).</summary>
    internal virtual GodotObject DuplicateCore() => CloneObject();
}

/// <summary>
/// A scene file. Scenes are not written in this project: a path <c>res://…/Name.tscn</c> is instantiated through
/// <see cref="Factory"/>, which the host sets (it makes the game class the scene stands for).
/// </summary>
public partial class PackedScene : Resource
{
    public enum GenEditState : long { Disabled = 0, Instance = 1, Main = 2, MainInherited = 3 }

    /// <summary>Makes the root node of the scene at a path, or null when there is none.</summary>
    public static Func<string, Node?>? Factory { get; set; }

    public bool CanInstantiate() => Factory != null;

    public Node Instantiate(GenEditState editState = GenEditState.Disabled)
    {
        var factory = Factory ?? throw new InvalidOperationException($"PackedScene.Factory is not set: can't instantiate '{ResourcePath}'.");
        var node = factory(ResourcePath) ?? throw new InvalidOperationException($"No scene for '{ResourcePath}'.");
        if (string.IsNullOrEmpty(node.SceneFilePath)) node.SceneFilePath = ResourcePath;
        return node;
    }

    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class
    {
        var node = Instantiate(editState);
        return node as T ?? throw new InvalidCastException($"Scene '{ResourcePath}' root is {node.GetType().Name}, not {typeof(T).Name}.");
    }

    public T? InstantiateOrNull<T>(GenEditState editState = GenEditState.Disabled) where T : class => Instantiate(editState) as T;

    public Error Pack(Node path) => Error.Ok;
}
