// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: TextureRect, ColorRect.
using System;

namespace Godot;

public partial class TextureRect : Control
{
    public new class PropertyName : Control.PropertyName
    {
        public static readonly StringName Texture = "texture";
    }

    public enum ExpandModeEnum : long { KeepSize = 0, IgnoreSize = 1, FitWidth = 2, FitWidthProportional = 3, FitHeight = 4, FitHeightProportional = 5 }
    public enum StretchModeEnum : long { Scale = 0, Tile = 1, Keep = 2, KeepCentered = 3, KeepAspect = 4, KeepAspectCentered = 5, KeepAspectCovered = 6 }

    private Texture2D? _texture;
    private ExpandModeEnum _expand;

    public TextureRect()
    {
        MouseFilter = MouseFilterEnum.Pass;
    }

    public Texture2D? Texture { get => _texture; set { _texture = value; UpdateMinimumSize(); QueueRedraw(); } }
    public ExpandModeEnum ExpandMode { get => _expand; set { _expand = value; UpdateMinimumSize(); } }
    /// <summary>
    /// StretchMode, FlipH and FlipV are only stored here; Godot uses them when drawing the texture.
    /// </summary>
    public StretchModeEnum StretchMode { get; set; }
    public bool FlipH { get; set; }
    public bool FlipV { get; set; }

    internal override Vector2 EngineMinimumSize()
    {
        if (_texture == null) return Vector2.Zero;
        var t = _texture.GetSize();
        return _expand switch
        {
            ExpandModeEnum.KeepSize => t,
            ExpandModeEnum.FitWidth => new Vector2(0, Size.X),
            ExpandModeEnum.FitWidthProportional => new Vector2(0, t.X > 0 ? Size.X * t.Y / t.X : 0),
            ExpandModeEnum.FitHeight => new Vector2(Size.Y, 0),
            ExpandModeEnum.FitHeightProportional => new Vector2(t.Y > 0 ? Size.Y * t.X / t.Y : 0, 0),
            _ => Vector2.Zero,
        };
    }

    internal override void OwnSizeChanged()
    {
        if (_expand is not (ExpandModeEnum.KeepSize or ExpandModeEnum.IgnoreSize)) UpdateMinimumSize();
    }
}

public partial class ColorRect : Control
{
    public new class PropertyName : Control.PropertyName
    {
        public static readonly StringName Color = "color";
    }

    private Color _color = Colors.White;
    public Color Color { get => _color; set { _color = value; QueueRedraw(); } }
}
