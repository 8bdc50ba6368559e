// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: the script attributes.
using System;

namespace Godot;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class ExportAttribute : Attribute
{
    public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { Hint = hint; HintString = hintString; }
    public PropertyHint Hint { get; }
    public string HintString { get; }
}

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
public sealed class ExportCategoryAttribute : Attribute { public ExportCategoryAttribute(string name) { Name = name; } public string Name { get; } }

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
public sealed class ExportGroupAttribute : Attribute { public ExportGroupAttribute(string name, string prefix = "") { Name = name; Prefix = prefix; } public string Name { get; } public string Prefix { get; } }

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
public sealed class ExportSubgroupAttribute : Attribute { public ExportSubgroupAttribute(string name, string prefix = "") { Name = name; Prefix = prefix; } public string Name { get; } public string Prefix { get; } }

[AttributeUsage(AttributeTargets.Delegate)]
public sealed class SignalAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public sealed class ToolAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public sealed class GlobalClassAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public sealed class IconAttribute : Attribute { public IconAttribute(string path) { Path = path; } public string Path { get; } }

[AttributeUsage(AttributeTargets.Class)]
public sealed class ScriptPathAttribute : Attribute { public ScriptPathAttribute(string path) { Path = path; } public string Path { get; } }

[AttributeUsage(AttributeTargets.GenericParameter)]
public sealed class MustBeVariantAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public class GodotClassNameAttribute : Attribute { public GodotClassNameAttribute(string name) { Name = name; } public string Name { get; } }

[AttributeUsage(AttributeTargets.Method)]
public sealed class RpcAttribute : Attribute { }
