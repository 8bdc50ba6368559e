// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Material, ShaderMaterial,
// Shader, CanvasItemMaterial (they keep their code and parameters; nothing is rendered).
using System;
using System.Collections.Generic;

namespace Godot;

public partial class Material : Resource
{
    public const long RenderPriorityMax = 127;
    public const long RenderPriorityMin = -128;

    public int RenderPriority { get; set; }
    public Material? NextPass { get; set; }
}

public partial class Shader : Resource
{
    public enum Mode : long { Spatial = 0, CanvasItem = 1, Particles = 2, Sky = 3, Fog = 4 }

    public string Code { get; set; } = "";

    /// <summary>
    /// Only code containing "shader_type spatial" gives Spatial; any other code, particles, sky or
    /// fog included, gives CanvasItem, unlike Godot, which reads the declared type.
    /// </summary>
    public Mode GetMode() => Code.Contains("shader_type spatial") ? Mode.Spatial : Mode.CanvasItem;
}

public partial class ShaderMaterial : Material
{
    private readonly Dictionary<string, Variant> _params = new();

    public Shader? Shader { get; set; }

    internal override GodotObject DuplicateCore()
    {
        var c = (ShaderMaterial)base.DuplicateCore();
        var copy = new Dictionary<string, Variant>(_params);
        typeof(ShaderMaterial).GetField(nameof(_params), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(c, copy);
        return c;
    }

    public void SetShaderParameter(StringName param, Variant value)
    {
        if (value.VariantType == Variant.Type.Nil) _params.Remove(param);
        else _params[param] = value;
    }

    public Variant GetShaderParameter(StringName param) => _params.TryGetValue(param, out var v) ? v : default;
}

public partial class CanvasItemMaterial : Material
{
    public enum BlendModeEnum : long { Mix = 0, Add = 1, Sub = 2, Mul = 3, PremultAlpha = 4 }
    public enum LightModeEnum : long { Normal = 0, Unshaded = 1, LightOnly = 2 }

    public BlendModeEnum BlendMode { get; set; }
    public LightModeEnum LightMode { get; set; }
}
