// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: CanvasItem (visibility,
// modulate, transforms, redraw requests; the Draw* calls record and draw nothing).
using System;
using System.Linq;

namespace Godot;

public partial class CanvasItem : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName Draw = "draw";
        public static readonly StringName VisibilityChanged = "visibility_changed";
        public static readonly StringName Hidden = "hidden";
        public static readonly StringName ItemRectChanged = "item_rect_changed";
    }
    public new class MethodName : Node.MethodName
    {
        public static readonly StringName QueueRedraw = "queue_redraw";
        public static readonly StringName Show = "show";
        public static readonly StringName Hide = "hide";
        public static readonly StringName _Draw = "_draw";
    }
    public new class PropertyName : Node.PropertyName
    {
        public static readonly StringName Visible = "visible";
        public static readonly StringName Modulate = "modulate";
        public static readonly StringName SelfModulate = "self_modulate";
        public static readonly StringName ShowBehindParent = "show_behind_parent";
        public static readonly StringName TopLevel = "top_level";
        public static readonly StringName ZIndex = "z_index";
        public static readonly StringName Material = "material";
        public static readonly StringName TextureFilter = "texture_filter";
    }

    public enum TextureFilterEnum : long { ParentNode = 0, Nearest = 1, Linear = 2, NearestWithMipmaps = 3, LinearWithMipmaps = 4, NearestWithMipmapsAnisotropic = 5, LinearWithMipmapsAnisotropic = 6, Max = 7 }
    public enum TextureRepeatEnum : long { ParentNode = 0, Disabled = 1, Enabled = 2, Mirror = 3, Max = 4 }
    public enum ClipChildrenMode : long { Disabled = 0, Only = 1, AndDraw = 2, Max = 3 }

    public const long NotificationTransformChanged = 2000;
    public const long NotificationLocalTransformChanged = 35;
    public const long NotificationDraw = 30;
    public const long NotificationVisibilityChanged = 31;
    public const long NotificationEnterCanvas = 32;
    public const long NotificationExitCanvas = 33;
    public const long NotificationWorld2DChanged = 36;

    public event Action Draw { add => AddSignalHandler(SignalName.Draw, value); remove => RemoveSignalHandler(SignalName.Draw, value); }
    public event Action VisibilityChanged { add => AddSignalHandler(SignalName.VisibilityChanged, value); remove => RemoveSignalHandler(SignalName.VisibilityChanged, value); }
    public event Action Hidden { add => AddSignalHandler(SignalName.Hidden, value); remove => RemoveSignalHandler(SignalName.Hidden, value); }
    public event Action ItemRectChanged { add => AddSignalHandler(SignalName.ItemRectChanged, value); remove => RemoveSignalHandler(SignalName.ItemRectChanged, value); }

    private bool _visible = true;
    private bool _topLevel;

    public CanvasItem() { }

    public virtual void _Draw() { }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            if (!IsInsideTree()) return;
            QueueRedraw();
            PropagateVisibility(this);
            if (!value) Emit(SignalName.Hidden);
            VisibilityToggled();
        }
    }

    /// <summary>The visibility notification goes to this item and its descendants that are visible themselves.</summary>
    private static void PropagateVisibility(Node n)
    {
        if (n is CanvasItem ci)
        {
            Guard(() => ci.NotificationCore((int)NotificationVisibilityChanged));
            ci.Emit(SignalName.VisibilityChanged);
            if (ci.IsVisibleInTree()) ci.QueueRedraw();
        }
        foreach (var c in n.ChildList.ToArray())
            if (c is CanvasItem cc && cc._visible && !cc._topLevel || c is not CanvasItem && c is not CanvasLayer) PropagateVisibility(c);
    }

    /// <summary>What a subclass does when its own visibility flips (a container re-sorts).</summary>
    internal virtual void VisibilityToggled() { }

    public void Show() => Visible = true;
    public void Hide() => Visible = false;
    public bool IsVisible() => _visible;
    public void SetVisible(bool visible) => Visible = visible;

    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        for (Node? n = this; n != null; n = n.GetParent())
        {
            if (n is CanvasItem ci && !ci._visible) return false;
            if (n is CanvasLayer layer) return layer.Visible;
            if (n is Window w && n != this) return w.Visible;
        }
        return true;
    }

    public Color Modulate { get; set; } = Colors.White;
    public Color SelfModulate { get; set; } = Colors.White;
    public bool ShowBehindParent { get; set; }
    public bool TopLevel { get => _topLevel; set { _topLevel = value; TopLevelChanged(); } }
    internal virtual void TopLevelChanged() { }
    public ClipChildrenMode ClipChildren { get; set; }
    public int LightMask { get; set; } = 1;
    public uint VisibilityLayer { get; set; } = 1;
    public int ZIndex { get; set; }
    public bool ZAsRelative { get; set; } = true;
    public bool YSortEnabled { get; set; }
    public TextureFilterEnum TextureFilter { get; set; }
    public TextureRepeatEnum TextureRepeat { get; set; }
    public Material? Material { get; set; }
    public bool UseParentMaterial { get; set; }

    public bool IsSetAsTopLevel() => _topLevel;
    public void SetAsTopLevel(bool enable) => TopLevel = enable;

    public void QueueRedraw()
    {
        if (IsInsideTree()) GetTree()?.QueueRedraw(this);
    }

    internal void DoDraw()
    {
        Guard(() => NotificationCore((int)NotificationDraw));
        Guard(_Draw);
        Emit(SignalName.Draw);
    }

    internal override void NotificationCore(int what)
    {
        if (what == (int)NotificationEnterTree) QueueRedraw();
        base.NotificationCore(what);
    }

    public void MoveToFront()
    {
        var p = GetParent();
        if (p != null) p.MoveChild(this, p.GetChildCount() - 1);
    }

    /// <summary>
    /// Both getters return the default, empty Rid in this stub. In Godot they return the live
    /// rendering-server RIDs of the item and of its canvas, so here every item reports the same
    /// value.
    /// </summary>
    public Rid GetCanvasItem() => default;
    public Rid GetCanvas() => default;
    /// <summary>
    /// Does nothing in this stub. Godot applies a pending transform change at once and sends
    /// NotificationTransformChanged.
    /// </summary>
    public void ForceUpdateTransform() { }

    // ------------------------------------------------------------------ transforms

    /// <summary>This item's transform in its parent's space.</summary>
    public virtual Transform2D GetTransform() => Transform2D.Identity;

    public Transform2D GetGlobalTransform()
    {
        var t = GetTransform();
        if (_topLevel) return t;
        for (Node? p = GetParent(); p != null; p = p.GetParent())
        {
            if (p is CanvasItem ci) return ci.GetGlobalTransform() * t;
            if (p is CanvasLayer || p is Viewport) break;
        }
        return t;
    }

    public Transform2D GetGlobalTransformWithCanvas() => GetCanvasTransform() * GetGlobalTransform();
    public Transform2D GetViewportTransform() => GetViewport()?.GetFinalTransform() ?? Transform2D.Identity;

    public Transform2D GetCanvasTransform()
    {
        for (Node? p = GetParent(); p != null; p = p.GetParent())
        {
            if (p is CanvasLayer layer) return layer.GetFinalTransform();
            if (p is Viewport v) return v.CanvasTransform;
        }
        return Transform2D.Identity;
    }

    public Rect2 GetViewportRect() => GetViewport()?.GetVisibleRect() ?? new Rect2();

    public Vector2 GetGlobalMousePosition()
    {
        var vp = GetViewport();
        if (vp == null) return Vector2.Zero;
        return GetCanvasTransform().AffineInverse() * vp.GetMousePosition();
    }

    public Vector2 GetLocalMousePosition() => GetGlobalTransform().AffineInverse() * GetGlobalMousePosition();

    public InputEvent MakeInputLocal(InputEvent @event) => @event.XformedBy(GetGlobalTransformWithCanvas().AffineInverse());

    public Vector2 MakeCanvasPositionLocal(Vector2 viewportPoint) => GetGlobalTransformWithCanvas().AffineInverse() * viewportPoint;

    /// <summary>
    /// Returns World2D.Shared whatever viewport the item is in. In Godot the World2D comes from the
    /// item's viewport, so items under a viewport with its own world get a different one.
    /// </summary>
    public World2D GetWorld2D() => World2D.Shared;

    // ------------------------------------------------------------------ drawing (records nothing)

    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawDashedLine(Vector2 from, Vector2 to, Color color, float width = -1f, float dash = 2f, bool aligned = true, bool antialiased = false) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawPolyline(ReadOnlySpan<Vector2> points, Color color, float width, bool antialiased) { }
    public void DrawPolylineColors(Vector2[] points, Color[] colors, float width = -1f, bool antialiased = false) { }
    public void DrawPolylineColors(ReadOnlySpan<Vector2> points, ReadOnlySpan<Color> colors, float width, bool antialiased) { }
    public void DrawEllipseArc(Vector2 center, float major, float minor, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawMultiline(Vector2[] points, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawMultiline(ReadOnlySpan<Vector2> points, Color color, float width, bool antialiased) { }
    public void DrawMultilineColors(Vector2[] points, Color[] colors, float width = -1f, bool antialiased = false) { }
    public void DrawMultilineColors(ReadOnlySpan<Vector2> points, ReadOnlySpan<Color> colors, float width, bool antialiased) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
    public void DrawEllipse(Vector2 position, float major, float minor, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
    public void DrawTexture(Texture2D texture, Vector2 position, Color? modulate = null) { }
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }
    public void DrawTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = null, bool transpose = false, bool clipUV = true) { }
    public void DrawMsdfTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = null, double outline = 0.0, double pixelRange = 4.0, double scale = 1.0) { }
    public void DrawLcdTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = null) { }
    public void DrawStyleBox(StyleBox styleBox, Rect2 rect) { }
    public void DrawPrimitive(Vector2[] points, Color[] colors, Vector2[] uvs, Texture2D? texture = null) { }
    public void DrawPrimitive(ReadOnlySpan<Vector2> points, ReadOnlySpan<Color> colors, ReadOnlySpan<Vector2> uvs, Texture2D texture) { }
    public void DrawPolygon(Vector2[] points, Color[] colors, Vector2[]? uvs = null, Texture2D? texture = null) { }
    public void DrawPolygon(ReadOnlySpan<Vector2> points, ReadOnlySpan<Color> colors, ReadOnlySpan<Vector2> uvs, Texture2D texture) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[]? uvs = null, Texture2D? texture = null) { }
    public void DrawColoredPolygon(ReadOnlySpan<Vector2> points, Color color, ReadOnlySpan<Vector2> uvs, Texture2D texture) { }
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = (HorizontalAlignment)(0), float width = -1f, int fontSize = 16, Color? modulate = null, TextServer.JustificationFlag justificationFlags = (TextServer.JustificationFlag)(3), TextServer.Direction direction = (TextServer.Direction)(0), TextServer.Orientation orientation = (TextServer.Orientation)(0), float oversampling = 0f) { }
    public void DrawMultilineString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = (HorizontalAlignment)(0), float width = -1f, int fontSize = 16, int maxLines = -1, Color? modulate = null, TextServer.LineBreakFlag brkFlags = (TextServer.LineBreakFlag)(3), TextServer.JustificationFlag justificationFlags = (TextServer.JustificationFlag)(3), TextServer.Direction direction = (TextServer.Direction)(0), TextServer.Orientation orientation = (TextServer.Orientation)(0), float oversampling = 0f) { }
    public void DrawStringOutline(Font font, Vector2 pos, string text, HorizontalAlignment alignment = (HorizontalAlignment)(0), float width = -1f, int fontSize = 16, int size = 1, Color? modulate = null, TextServer.JustificationFlag justificationFlags = (TextServer.JustificationFlag)(3), TextServer.Direction direction = (TextServer.Direction)(0), TextServer.Orientation orientation = (TextServer.Orientation)(0), float oversampling = 0f) { }
    public void DrawMultilineStringOutline(Font font, Vector2 pos, string text, HorizontalAlignment alignment = (HorizontalAlignment)(0), float width = -1f, int fontSize = 16, int maxLines = -1, int size = 1, Color? modulate = null, TextServer.LineBreakFlag brkFlags = (TextServer.LineBreakFlag)(3), TextServer.JustificationFlag justificationFlags = (TextServer.JustificationFlag)(3), TextServer.Direction direction = (TextServer.Direction)(0), TextServer.Orientation orientation = (TextServer.Orientation)(0), float oversampling = 0f) { }
    public void DrawChar(Font font, Vector2 pos, string @char, int fontSize = 16, Color? modulate = null, float oversampling = 0f) { }
    public void DrawCharOutline(Font font, Vector2 pos, string @char, int fontSize = 16, int size = -1, Color? modulate = null, float oversampling = 0f) { }
    public void DrawSetTransform(Vector2 position, float rotation = 0f, Vector2? scale = null) { }
    public void DrawSetTransformMatrix(Transform2D xform) { }
    public void DrawAnimationSlice(double animationLength, double sliceBegin, double sliceEnd, double offset = 0.0) { }
    public void DrawEndAnimation() { }
    public void DrawMultilineColors(Vector2[] points, Color[] colors, float width) { }
    public void DrawMultilineColors(ReadOnlySpan<Vector2> points, ReadOnlySpan<Color> colors, float width) { }
    public void DrawMultiline(Vector2[] points, Color color, float width) { }
    public void DrawMultiline(ReadOnlySpan<Vector2> points, Color color, float width) { }
    public void DrawDashedLine(Vector2 from, Vector2 to, Color color, float width, float dash, bool aligned) { }
    public void DrawRect(Rect2 rect, Color color, bool filled, float width) { }
    public void DrawCircle(Vector2 position, float radius, Color color) { }
    public void DrawCharOutline(Font font, Vector2 pos, string @char, int fontSize, int size, Color? modulate) { }
    public void DrawChar(Font font, Vector2 pos, string @char, int fontSize, Color? modulate) { }
    public void DrawMultilineStringOutline(Font font, Vector2 pos, string text, HorizontalAlignment alignment, float width, int fontSize, int maxLines, int size, Color? modulate, TextServer.LineBreakFlag brkFlags, TextServer.JustificationFlag justificationFlags, TextServer.Direction direction, TextServer.Orientation orientation) { }
    public void DrawStringOutline(Font font, Vector2 pos, string text, HorizontalAlignment alignment, float width, int fontSize, int size, Color? modulate, TextServer.JustificationFlag justificationFlags, TextServer.Direction direction, TextServer.Orientation orientation) { }
    public void DrawMultilineString(Font font, Vector2 pos, string text, HorizontalAlignment alignment, float width, int fontSize, int maxLines, Color? modulate, TextServer.LineBreakFlag brkFlags, TextServer.JustificationFlag justificationFlags, TextServer.Direction direction, TextServer.Orientation orientation) { }
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment, float width, int fontSize, Color? modulate, TextServer.JustificationFlag justificationFlags, TextServer.Direction direction, TextServer.Orientation orientation) { }
}
