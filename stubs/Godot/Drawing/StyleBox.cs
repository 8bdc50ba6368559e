// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: StyleBox, StyleBoxEmpty,
// StyleBoxFlat, StyleBoxLine, StyleBoxTexture (they keep their values; their margins feed the layout).
using System;

namespace Godot;

public partial class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1;
    public float ContentMarginTop { get; set; } = -1;
    public float ContentMarginRight { get; set; } = -1;
    public float ContentMarginBottom { get; set; } = -1;

    public void SetContentMargin(Side margin, float offset)
    {
        switch (margin)
        {
            case Side.Left: ContentMarginLeft = offset; break;
            case Side.Top: ContentMarginTop = offset; break;
            case Side.Right: ContentMarginRight = offset; break;
            case Side.Bottom: ContentMarginBottom = offset; break;
        }
    }

    public void SetContentMarginAll(float offset)
    {
        ContentMarginLeft = ContentMarginTop = ContentMarginRight = ContentMarginBottom = offset;
    }

    public float GetContentMargin(Side margin) => margin switch
    {
        Side.Left => ContentMarginLeft,
        Side.Top => ContentMarginTop,
        Side.Right => ContentMarginRight,
        _ => ContentMarginBottom,
    };

    /// <summary>The margin a side takes when its content margin is unset (-1).</summary>
    internal virtual float StyleMargin(Side side) => 0;

    public float GetMargin(Side margin)
    {
        float m = GetContentMargin(margin);
        return m >= 0 ? m : StyleMargin(margin);
    }

    public virtual Vector2 _GetMinimumSize() => Vector2.Zero;
    public virtual void _Draw(Rid toCanvasItem, Rect2 rect) { }

    public Vector2 GetMinimumSize()
        => new Vector2(GetMargin(Side.Left) + GetMargin(Side.Right), GetMargin(Side.Top) + GetMargin(Side.Bottom)).Max(_GetMinimumSize());

    public Vector2 GetOffset() => new(GetMargin(Side.Left), GetMargin(Side.Top));
    /// <summary>
    /// Has an empty body and does not call _Draw, so a subclass's _Draw never runs here, unlike
    /// Godot, where Draw renders the box by calling it.
    /// </summary>
    public void Draw(Rid canvasItem, Rect2 rect) { }
    /// <summary>
    /// Always null here, even while a box is being drawn.
    /// </summary>
    public CanvasItem? GetCurrentItemDrawn() => null;
    public bool TestMask(Vector2 point, Rect2 rect) => true;
}

public partial class StyleBoxEmpty : StyleBox
{
}

public partial class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f, 1f);
    public bool DrawCenter { get; set; } = true;
    public Vector2 Skew { get; set; }
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f, 1f);
    public bool BorderBlend { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
    public int CornerDetail { get; set; } = 8;
    public float ExpandMarginLeft { get; set; }
    public float ExpandMarginTop { get; set; }
    public float ExpandMarginRight { get; set; }
    public float ExpandMarginBottom { get; set; }
    public Color ShadowColor { get; set; } = new(0, 0, 0, 0.6f);
    public int ShadowSize { get; set; }
    public Vector2 ShadowOffset { get; set; }
    public bool AntiAliasing { get; set; } = true;
    public float AntiAliasingSize { get; set; } = 1;

    internal override float StyleMargin(Side side) => GetBorderWidth(side);

    public void SetBgColor(Color color) => BgColor = color;
    public Color GetBgColor() => BgColor;
    public void SetBorderColor(Color color) => BorderColor = color;
    public Color GetBorderColor() => BorderColor;
    public void SetBorderWidthAll(int width) => BorderWidthLeft = BorderWidthTop = BorderWidthRight = BorderWidthBottom = width;
    public int GetBorderWidthMin() => Math.Min(Math.Min(BorderWidthLeft, BorderWidthTop), Math.Min(BorderWidthRight, BorderWidthBottom));

    public void SetBorderWidth(Side margin, int width)
    {
        switch (margin)
        {
            case Side.Left: BorderWidthLeft = width; break;
            case Side.Top: BorderWidthTop = width; break;
            case Side.Right: BorderWidthRight = width; break;
            case Side.Bottom: BorderWidthBottom = width; break;
        }
    }

    public int GetBorderWidth(Side margin) => margin switch
    {
        Side.Left => BorderWidthLeft,
        Side.Top => BorderWidthTop,
        Side.Right => BorderWidthRight,
        _ => BorderWidthBottom,
    };

    public void SetBorderBlend(bool blend) => BorderBlend = blend;
    public bool GetBorderBlend() => BorderBlend;
    public void SetCornerRadiusAll(int radius) => CornerRadiusTopLeft = CornerRadiusTopRight = CornerRadiusBottomRight = CornerRadiusBottomLeft = radius;

    public void SetCornerRadius(Corner corner, int radius)
    {
        switch (corner)
        {
            case Corner.TopLeft: CornerRadiusTopLeft = radius; break;
            case Corner.TopRight: CornerRadiusTopRight = radius; break;
            case Corner.BottomRight: CornerRadiusBottomRight = radius; break;
            case Corner.BottomLeft: CornerRadiusBottomLeft = radius; break;
        }
    }

    public int GetCornerRadius(Corner corner) => corner switch
    {
        Corner.TopLeft => CornerRadiusTopLeft,
        Corner.TopRight => CornerRadiusTopRight,
        Corner.BottomRight => CornerRadiusBottomRight,
        _ => CornerRadiusBottomLeft,
    };

    public void SetExpandMargin(Side margin, float size)
    {
        switch (margin)
        {
            case Side.Left: ExpandMarginLeft = size; break;
            case Side.Top: ExpandMarginTop = size; break;
            case Side.Right: ExpandMarginRight = size; break;
            case Side.Bottom: ExpandMarginBottom = size; break;
        }
    }

    public void SetExpandMarginAll(float size) => ExpandMarginLeft = ExpandMarginTop = ExpandMarginRight = ExpandMarginBottom = size;

    public float GetExpandMargin(Side margin) => margin switch
    {
        Side.Left => ExpandMarginLeft,
        Side.Top => ExpandMarginTop,
        Side.Right => ExpandMarginRight,
        _ => ExpandMarginBottom,
    };

    public void SetDrawCenter(bool drawCenter) => DrawCenter = drawCenter;
    public bool IsDrawCenterEnabled() => DrawCenter;
    public void SetSkew(Vector2 skew) => Skew = skew;
    public Vector2 GetSkew() => Skew;
    public void SetShadowColor(Color color) => ShadowColor = color;
    public Color GetShadowColor() => ShadowColor;
    public void SetShadowSize(int size) => ShadowSize = size;
    public int GetShadowSize() => ShadowSize;
    public void SetShadowOffset(Vector2 offset) => ShadowOffset = offset;
    public Vector2 GetShadowOffset() => ShadowOffset;
    public void SetAntiAliased(bool antiAliased) => AntiAliasing = antiAliased;
    public bool IsAntiAliased() => AntiAliasing;
    public void SetAASize(float size) => AntiAliasingSize = size;
    public float GetAASize() => AntiAliasingSize;
    public void SetCornerDetail(int detail) => CornerDetail = detail;
    public int GetCornerDetail() => CornerDetail;
}

public partial class StyleBoxLine : StyleBox
{
    public Color Color { get; set; } = new(0, 0, 0, 1);
    public float GrowBegin { get; set; } = 1;
    public float GrowEnd { get; set; } = 1;
    public int Thickness { get; set; } = 1;
    public bool Vertical { get; set; }

    internal override float StyleMargin(Side side) => Vertical
        ? (side is Side.Left or Side.Right ? Thickness / 2f : 0)
        : (side is Side.Top or Side.Bottom ? Thickness / 2f : 0);
}

public partial class StyleBoxTexture : StyleBox
{
    public enum AxisStretchMode : long { Stretch = 0, Tile = 1, TileFit = 2 }

    public Texture2D? Texture { get; set; }
    public float TextureMarginLeft { get; set; }
    public float TextureMarginTop { get; set; }
    public float TextureMarginRight { get; set; }
    public float TextureMarginBottom { get; set; }
    public float ExpandMarginLeft { get; set; }
    public float ExpandMarginTop { get; set; }
    public float ExpandMarginRight { get; set; }
    public float ExpandMarginBottom { get; set; }
    public Rect2 RegionRect { get; set; }
    public bool DrawCenter { get; set; } = true;
    public Color ModulateColor { get; set; } = Colors.White;
    public AxisStretchMode AxisStretchHorizontal { get; set; }
    public AxisStretchMode AxisStretchVertical { get; set; }

    internal override float StyleMargin(Side side) => side switch
    {
        Side.Left => TextureMarginLeft,
        Side.Top => TextureMarginTop,
        Side.Right => TextureMarginRight,
        _ => TextureMarginBottom,
    };

    public void SetTextureMarginAll(float size) => TextureMarginLeft = TextureMarginTop = TextureMarginRight = TextureMarginBottom = size;
    public void SetExpandMarginAll(float size) => ExpandMarginLeft = ExpandMarginTop = ExpandMarginRight = ExpandMarginBottom = size;
}
