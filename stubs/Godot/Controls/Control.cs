// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Control (anchors, offsets,
// size, minimum size, size flags, focus, mouse filter, theme overrides and lookup, GUI input hooks).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot;

public partial class Control : CanvasItem
{
    public new class SignalName : CanvasItem.SignalName
    {
        public static readonly StringName Resized = "resized";
        public static readonly StringName GuiInput = "gui_input";
        public static readonly StringName MouseEntered = "mouse_entered";
        public static readonly StringName MouseExited = "mouse_exited";
        public static readonly StringName FocusEntered = "focus_entered";
        public static readonly StringName FocusExited = "focus_exited";
        public static readonly StringName SizeFlagsChanged = "size_flags_changed";
        public static readonly StringName MinimumSizeChanged = "minimum_size_changed";
        public static readonly StringName ThemeChanged = "theme_changed";
    }
    public new class MethodName : CanvasItem.MethodName
    {
        public static readonly StringName GrabFocus = "grab_focus";
        public static readonly StringName ReleaseFocus = "release_focus";
        public static readonly StringName AcceptEvent = "accept_event";
        public static readonly StringName UpdateMinimumSize = "update_minimum_size";
        public static readonly StringName SetSize = "set_size";
        public static readonly StringName SetPosition = "set_position";
        public static readonly StringName SetAnchorsPreset = "set_anchors_preset";
        public static readonly StringName SetAnchorsAndOffsetsPreset = "set_anchors_and_offsets_preset";
        public static readonly StringName _GuiInput = "_gui_input";
        public static readonly StringName _GetMinimumSize = "_get_minimum_size";
        public static readonly StringName _HasPoint = "_has_point";
    }
    public new class PropertyName : CanvasItem.PropertyName
    {
        public static readonly StringName Size = "size";
        public static readonly StringName Position = "position";
        public static readonly StringName GlobalPosition = "global_position";
        public static readonly StringName Scale = "scale";
        public static readonly StringName Rotation = "rotation";
        public static readonly StringName PivotOffset = "pivot_offset";
        public static readonly StringName CustomMinimumSize = "custom_minimum_size";
        public static readonly StringName OffsetLeft = "offset_left";
        public static readonly StringName OffsetTop = "offset_top";
        public static readonly StringName OffsetRight = "offset_right";
        public static readonly StringName OffsetBottom = "offset_bottom";
        public static readonly StringName AnchorLeft = "anchor_left";
        public static readonly StringName AnchorTop = "anchor_top";
        public static readonly StringName AnchorRight = "anchor_right";
        public static readonly StringName AnchorBottom = "anchor_bottom";
        public static readonly StringName MouseFilter = "mouse_filter";
        public static readonly StringName FocusMode = "focus_mode";
    }

    public enum LayoutPreset : long
    {
        TopLeft = 0,
        TopRight = 1,
        BottomLeft = 2,
        BottomRight = 3,
        CenterLeft = 4,
        CenterTop = 5,
        CenterRight = 6,
        CenterBottom = 7,
        Center = 8,
        LeftWide = 9,
        TopWide = 10,
        RightWide = 11,
        BottomWide = 12,
        VcenterWide = 13,
        HcenterWide = 14,
        FullRect = 15,
    }
    public enum LayoutPresetMode : long
    {
        Minsize = 0,
        KeepWidth = 1,
        KeepHeight = 2,
        KeepSize = 3,
    }
    [System.Flags]
    public enum SizeFlags : long
    {
        ShrinkBegin = 0,
        Fill = 1,
        Expand = 2,
        ExpandFill = 3,
        ShrinkCenter = 4,
        ShrinkEnd = 8,
    }
    public enum MouseFilterEnum : long
    {
        Stop = 0,
        Pass = 1,
        Ignore = 2,
    }
    public enum FocusModeEnum : long
    {
        None = 0,
        Click = 1,
        All = 2,
        Accessibility = 3,
    }
    public enum CursorShape : long
    {
        Arrow = 0,
        Ibeam = 1,
        PointingHand = 2,
        Cross = 3,
        Wait = 4,
        Busy = 5,
        Drag = 6,
        CanDrop = 7,
        Forbidden = 8,
        Vsize = 9,
        Hsize = 10,
        Bdiagsize = 11,
        Fdiagsize = 12,
        Move = 13,
        Vsplit = 14,
        Hsplit = 15,
        Help = 16,
    }
    public enum GrowDirection : long
    {
        Begin = 0,
        End = 1,
        Both = 2,
    }
    public enum Anchor : long
    {
        Begin = 0,
        End = 1,
    }
    public enum LayoutDirectionEnum : long
    {
        Inherited = 0,
        ApplicationLocale = 1,
        Ltr = 2,
        Rtl = 3,
        SystemLocale = 4,
        Max = 5,
        Locale = 1,
    }
    public enum TextDirection : long
    {
        Inherited = 3,
        Auto = 0,
        Ltr = 1,
        Rtl = 2,
    }
    public enum FocusBehaviorRecursiveEnum : long
    {
        Inherited = 0,
        Disabled = 1,
        Enabled = 2,
    }
    public enum MouseBehaviorRecursiveEnum : long
    {
        Inherited = 0,
        Disabled = 1,
        Enabled = 2,
    }

    public const long NotificationResized = 40;
    public const long NotificationMouseEnter = 41;
    public const long NotificationMouseExit = 42;
    public const long NotificationMouseEnterSelf = 60;
    public const long NotificationMouseExitSelf = 61;
    public const long NotificationFocusEnter = 43;
    public const long NotificationFocusExit = 44;
    public const long NotificationThemeChanged = 45;
    public const long NotificationScrollBegin = 47;
    public const long NotificationScrollEnd = 48;
    public const long NotificationLayoutDirectionChanged = 49;

    public delegate void GuiInputEventHandler(InputEvent @event);

    public event Action Resized { add => AddSignalHandler(SignalName.Resized, value); remove => RemoveSignalHandler(SignalName.Resized, value); }
    public event GuiInputEventHandler GuiInput { add => AddSignalHandler(SignalName.GuiInput, value); remove => RemoveSignalHandler(SignalName.GuiInput, value); }
    public event Action MouseEntered { add => AddSignalHandler(SignalName.MouseEntered, value); remove => RemoveSignalHandler(SignalName.MouseEntered, value); }
    public event Action MouseExited { add => AddSignalHandler(SignalName.MouseExited, value); remove => RemoveSignalHandler(SignalName.MouseExited, value); }
    public event Action FocusEntered { add => AddSignalHandler(SignalName.FocusEntered, value); remove => RemoveSignalHandler(SignalName.FocusEntered, value); }
    public event Action FocusExited { add => AddSignalHandler(SignalName.FocusExited, value); remove => RemoveSignalHandler(SignalName.FocusExited, value); }
    public event Action SizeFlagsChanged { add => AddSignalHandler(SignalName.SizeFlagsChanged, value); remove => RemoveSignalHandler(SignalName.SizeFlagsChanged, value); }
    public event Action MinimumSizeChanged { add => AddSignalHandler(SignalName.MinimumSizeChanged, value); remove => RemoveSignalHandler(SignalName.MinimumSizeChanged, value); }
    public event Action ThemeChanged { add => AddSignalHandler(SignalName.ThemeChanged, value); remove => RemoveSignalHandler(SignalName.ThemeChanged, value); }

    private readonly float[] _anchor = new float[4];
    private readonly float[] _offset = new float[4];
    private Vector2 _pos, _size;
    private Vector2 _customMinimumSize;
    private Vector2? _minCache;
    private Vector2 _lastMinimum;
    private bool _minUpdatePending;
    private SizeFlags _hFlags = SizeFlags.Fill, _vFlags = SizeFlags.Fill;
    private float _stretchRatio = 1;
    private Vector2 _scale = Vector2.One;
    private float _rotation;
    private Vector2 _pivot;
    private Theme? _theme;
    private readonly Dictionary<(Theme.DataType, string), Variant> _overrides = new();
    private bool? _overridesMinSize;
    private bool? _overridesHasPoint;

    public Control()
    {
        MouseFilter = MouseFilterEnum.Stop;
    }

    // ------------------------------------------------------------------ virtuals

    public virtual void _GuiInput(InputEvent @event) { }
    public virtual Vector2 _GetMinimumSize() => Vector2.Zero;
    public virtual bool _HasPoint(Vector2 point) => new Rect2(Vector2.Zero, Size).HasPoint(point);
    public virtual string _GetTooltip(Vector2 atPosition) => TooltipText;
    public virtual GodotObject? _MakeCustomTooltip(string forText) => null;
    public virtual Variant _GetDragData(Vector2 atPosition) => default;
    public virtual bool _CanDropData(Vector2 atPosition, Variant data) => false;
    public virtual void _DropData(Vector2 atPosition, Variant data) { }

    private bool ScriptOverrides(string name, ref bool? cache)
    {
        if (cache.HasValue) return cache.Value;
        var m = GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance);
        cache = m != null && m.DeclaringType!.Assembly != typeof(Control).Assembly;
        return cache.Value;
    }

    // ------------------------------------------------------------------ rect: anchors, offsets, position, size

    /// <summary>The rect anchors refer to: the parent control's size, or the viewport for a top-level control.</summary>
    internal Rect2 ParentAnchorableRect()
    {
        if (!IsInsideTree()) return new Rect2();
        if (!TopLevel && GetParent() is Control pc) return new Rect2(Vector2.Zero, pc._size);
        return GetViewport()?.GetVisibleRect() ?? new Rect2();
    }

    /// <summary>Recomputes position and size from anchors and offsets (minimum size applied), notifying changes.</summary>
    internal void SizeChanged()
    {
        var pr = ParentAnchorableRect();
        float left = _anchor[0] * pr.Size.X + _offset[0];
        float top = _anchor[1] * pr.Size.Y + _offset[1];
        float right = _anchor[2] * pr.Size.X + _offset[2];
        float bottom = _anchor[3] * pr.Size.Y + _offset[3];
        var newPos = new Vector2(left, top) + pr.Position;
        var newSize = new Vector2(right - left, bottom - top);
        var min = GetCombinedMinimumSize();
        if (newSize.X < min.X)
        {
            float d = min.X - newSize.X;
            if (GrowHorizontal == GrowDirection.Begin) newPos.X -= d;
            else if (GrowHorizontal == GrowDirection.Both) newPos.X -= d / 2;
            newSize.X = min.X;
        }
        if (newSize.Y < min.Y)
        {
            float d = min.Y - newSize.Y;
            if (GrowVertical == GrowDirection.Begin) newPos.Y -= d;
            else if (GrowVertical == GrowDirection.Both) newPos.Y -= d / 2;
            newSize.Y = min.Y;
        }
        bool posChanged = newPos != _pos;
        bool sizeChanged = newSize != _size;
        _pos = newPos;
        _size = newSize;
        if (!IsInsideTree()) return;
        if (sizeChanged)
        {
            Guard(() => NotificationCore((int)NotificationResized));
            Emit(SignalName.Resized);
            foreach (var c in ChildList.ToArray())
                if (c is Control cc && !cc.TopLevel) cc.SizeChanged();
            OwnSizeChanged();
        }
        if (posChanged || sizeChanged)
        {
            Emit(CanvasItem.SignalName.ItemRectChanged);
            QueueRedraw();
        }
    }

    /// <summary>What a subclass does when its size changes (a container re-sorts).</summary>
    internal virtual void OwnSizeChanged() { }

    private void ComputeOffsets(Rect2 rect)
    {
        var pr = ParentAnchorableRect();
        _offset[0] = rect.Position.X - pr.Position.X - _anchor[0] * pr.Size.X;
        _offset[1] = rect.Position.Y - pr.Position.Y - _anchor[1] * pr.Size.Y;
        _offset[2] = rect.End.X - pr.Position.X - _anchor[2] * pr.Size.X;
        _offset[3] = rect.End.Y - pr.Position.Y - _anchor[3] * pr.Size.Y;
    }

    public float AnchorLeft { get => _anchor[0]; set => SetAnchor(Side.Left, value); }
    public float AnchorTop { get => _anchor[1]; set => SetAnchor(Side.Top, value); }
    public float AnchorRight { get => _anchor[2]; set => SetAnchor(Side.Right, value); }
    public float AnchorBottom { get => _anchor[3]; set => SetAnchor(Side.Bottom, value); }
    public float OffsetLeft { get => _offset[0]; set => SetOffset(Side.Left, value); }
    public float OffsetTop { get => _offset[1]; set => SetOffset(Side.Top, value); }
    public float OffsetRight { get => _offset[2]; set => SetOffset(Side.Right, value); }
    public float OffsetBottom { get => _offset[3]; set => SetOffset(Side.Bottom, value); }
    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
    public GrowDirection GrowVertical { get; set; } = GrowDirection.End;
    public int LayoutMode { get; set; }
    public int AnchorsPreset { get; set; } = -1;
    public LayoutDirectionEnum LayoutDirection { get; set; }

    public void SetOffset(Side side, float offset)
    {
        if (_offset[(int)side] == offset) return;
        _offset[(int)side] = offset;
        SizeChanged();
    }

    public float GetOffset(Side offset) => _offset[(int)offset];
    public float GetAnchor(Side side) => _anchor[(int)side];

    public void SetAnchor(Side side, float anchor, bool keepOffset = false, bool pushOppositeAnchor = true)
    {
        var pr = ParentAnchorableRect();
        int s = (int)side;
        int opposite = (s + 2) % 4;
        float range = side is Side.Left or Side.Right ? pr.Size.X : pr.Size.Y;
        float prevPos = _offset[s] + _anchor[s] * range;
        float prevOpposite = _offset[opposite] + _anchor[opposite] * range;
        _anchor[s] = anchor;
        bool pushed = false;
        if (pushOppositeAnchor && ((s < 2 && _anchor[s] > _anchor[opposite]) || (s >= 2 && _anchor[s] < _anchor[opposite])))
        {
            _anchor[opposite] = anchor;
            pushed = true;
        }
        if (!keepOffset)
        {
            _offset[s] = prevPos - _anchor[s] * range;
            if (pushed) _offset[opposite] = prevOpposite - _anchor[opposite] * range;
        }
        SizeChanged();
        QueueRedraw();
    }

    public void SetAnchorAndOffset(Side side, float anchor, float offset, bool pushOppositeAnchor = false)
    {
        SetAnchor(side, anchor, false, pushOppositeAnchor);
        SetOffset(side, offset);
    }

    private static (float L, float T, float R, float B) PresetAnchors(LayoutPreset p) => p switch
    {
        LayoutPreset.TopLeft => (0, 0, 0, 0),
        LayoutPreset.TopRight => (1, 0, 1, 0),
        LayoutPreset.BottomLeft => (0, 1, 0, 1),
        LayoutPreset.BottomRight => (1, 1, 1, 1),
        LayoutPreset.CenterLeft => (0, 0.5f, 0, 0.5f),
        LayoutPreset.CenterTop => (0.5f, 0, 0.5f, 0),
        LayoutPreset.CenterRight => (1, 0.5f, 1, 0.5f),
        LayoutPreset.CenterBottom => (0.5f, 1, 0.5f, 1),
        LayoutPreset.Center => (0.5f, 0.5f, 0.5f, 0.5f),
        LayoutPreset.LeftWide => (0, 0, 0, 1),
        LayoutPreset.TopWide => (0, 0, 1, 0),
        LayoutPreset.RightWide => (1, 0, 1, 1),
        LayoutPreset.BottomWide => (0, 1, 1, 1),
        LayoutPreset.VcenterWide => (0.5f, 0, 0.5f, 1),
        LayoutPreset.HcenterWide => (0, 0.5f, 1, 0.5f),
        _ => (0, 0, 1, 1),
    };

    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
    {
        var (l, t, r, b) = PresetAnchors(preset);
        SetAnchor(Side.Left, l, keepOffsets, false);
        SetAnchor(Side.Top, t, keepOffsets, false);
        SetAnchor(Side.Right, r, keepOffsets, false);
        SetAnchor(Side.Bottom, b, keepOffsets, false);
        AnchorsPreset = (int)preset;
    }

    public void SetOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        var pr = ParentAnchorableRect();
        var min = GetCombinedMinimumSize();
        var newSize = _size;
        if (resizeMode is LayoutPresetMode.Minsize or LayoutPresetMode.KeepHeight) newSize.X = min.X;
        if (resizeMode is LayoutPresetMode.Minsize or LayoutPresetMode.KeepWidth) newSize.Y = min.Y;

        bool leftAligned = preset is LayoutPreset.TopLeft or LayoutPreset.BottomLeft or LayoutPreset.CenterLeft or LayoutPreset.LeftWide;
        bool hCentered = preset is LayoutPreset.CenterTop or LayoutPreset.CenterBottom or LayoutPreset.Center or LayoutPreset.VcenterWide;
        bool rightAligned = preset is LayoutPreset.TopRight or LayoutPreset.BottomRight or LayoutPreset.CenterRight or LayoutPreset.RightWide;
        bool topAligned = preset is LayoutPreset.TopLeft or LayoutPreset.TopRight or LayoutPreset.CenterTop or LayoutPreset.TopWide;
        bool vCentered = preset is LayoutPreset.CenterLeft or LayoutPreset.CenterRight or LayoutPreset.Center or LayoutPreset.HcenterWide;
        bool bottomAligned = preset is LayoutPreset.BottomLeft or LayoutPreset.BottomRight or LayoutPreset.CenterBottom or LayoutPreset.BottomWide;

        float w = pr.Size.X, h = pr.Size.Y;
        // left edge
        if (hCentered) _offset[0] = w * (0.5f - _anchor[0]) - newSize.X / 2 + pr.Position.X;
        else if (rightAligned) _offset[0] = w * (1 - _anchor[0]) - newSize.X - margin + pr.Position.X;
        else _offset[0] = w * (0 - _anchor[0]) + margin + pr.Position.X;
        // right edge
        if (leftAligned) _offset[2] = w * (0 - _anchor[2]) + newSize.X + margin + pr.Position.X;
        else if (hCentered) _offset[2] = w * (0.5f - _anchor[2]) + newSize.X / 2 + pr.Position.X;
        else _offset[2] = w * (1 - _anchor[2]) - margin + pr.Position.X;
        // top edge
        if (vCentered) _offset[1] = h * (0.5f - _anchor[1]) - newSize.Y / 2 + pr.Position.Y;
        else if (bottomAligned) _offset[1] = h * (1 - _anchor[1]) - newSize.Y - margin + pr.Position.Y;
        else _offset[1] = h * (0 - _anchor[1]) + margin + pr.Position.Y;
        // bottom edge
        if (topAligned) _offset[3] = h * (0 - _anchor[3]) + newSize.Y + margin + pr.Position.Y;
        else if (vCentered) _offset[3] = h * (0.5f - _anchor[3]) + newSize.Y / 2 + pr.Position.Y;
        else _offset[3] = h * (1 - _anchor[3]) - margin + pr.Position.Y;
        SizeChanged();
    }

    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        SetAnchorsPreset(preset);
        SetOffsetsPreset(preset, resizeMode, margin);
    }

    public void SetBegin(Vector2 position)
    {
        _offset[0] = position.X;
        _offset[1] = position.Y;
        SizeChanged();
    }

    public void SetEnd(Vector2 position)
    {
        _offset[2] = position.X;
        _offset[3] = position.Y;
        SizeChanged();
    }

    public Vector2 GetBegin() => new(_offset[0], _offset[1]);
    public Vector2 GetEnd() => new(_offset[2], _offset[3]);

    public Vector2 Size
    {
        get => _size;
        set => SetSize(value);
    }

    public void SetSize(Vector2 size, bool keepOffsets = false)
    {
        var min = GetCombinedMinimumSize();
        var newSize = new Vector2(Math.Max(size.X, min.X), Math.Max(size.Y, min.Y));
        if (keepOffsets) { _size = newSize; return; }
        ComputeOffsets(new Rect2(_pos, newSize));
        SizeChanged();
    }

    public Vector2 GetSize() => _size;

    public Vector2 Position
    {
        get => _pos;
        set => SetPosition(value);
    }

    public void SetPosition(Vector2 position, bool keepOffsets = false)
    {
        if (keepOffsets) { _pos = position; return; }
        ComputeOffsets(new Rect2(position, _size));
        SizeChanged();
    }

    public Vector2 GetPosition() => _pos;

    public Vector2 GlobalPosition
    {
        get => GetGlobalTransform().Origin;
        set => SetGlobalPosition(value);
    }

    public void SetGlobalPosition(Vector2 position, bool keepOffsets = false)
    {
        var parentXform = !TopLevel && GetParent() is CanvasItem ci ? ci.GetGlobalTransform() : Transform2D.Identity;
        var local = parentXform.AffineInverse() * position;
        SetPosition(local, keepOffsets);
    }

    public Vector2 GetGlobalPosition() => GlobalPosition;
    public Vector2 GetScreenPosition() => GetGlobalTransformWithCanvas().Origin;

    public Vector2 Scale { get => _scale; set { _scale = value; QueueRedraw(); Emit(CanvasItem.SignalName.ItemRectChanged); } }
    public float Rotation { get => _rotation; set { _rotation = value; QueueRedraw(); } }
    public float RotationDegrees { get => Mathf.RadToDeg(_rotation); set => Rotation = Mathf.DegToRad(value); }
    public Vector2 PivotOffset { get => _pivot; set { _pivot = value; QueueRedraw(); } }
    public Vector2 PivotOffsetRatio { get; set; }

    public void SetScale(Vector2 scale) => Scale = scale;
    public Vector2 GetScale() => _scale;
    public void SetRotation(float radians) => Rotation = radians;
    public float GetRotation() => _rotation;
    public void SetPivotOffset(Vector2 pivotOffset) => PivotOffset = pivotOffset;
    public Vector2 GetPivotOffset() => _pivot;

    private Vector2 EffectivePivot => _pivot + PivotOffsetRatio * _size;

    public override Transform2D GetTransform()
    {
        var pivot = EffectivePivot;
        var xform = new Transform2D(_rotation, _scale, 0, _pos + pivot);
        return xform.TranslatedLocal(-pivot);
    }

    public Rect2 GetRect() => new(_pos, _size);
    public Rect2 GetGlobalRect()
    {
        var xform = GetGlobalTransform();
        return new Rect2(xform.Origin, xform.Scale.Abs() * _size);
    }
    public Rect2 GetScreenRect() => new(GetScreenPosition(), _size * GetGlobalTransformWithCanvas().Scale.Abs());
    public Vector2 GetParentAreaSize() => ParentAnchorableRect().Size;
    public Control? GetParentControl() => GetParent() as Control;

    internal override Vector2? ReparentKeep() => GlobalPosition;
    internal override void ReparentRestore(Vector2 global) => GlobalPosition = global;

    public bool ClipContents { get; set; }
    public bool IsClippingContents() => ClipContents;

    // ------------------------------------------------------------------ minimum size

    public Vector2 CustomMinimumSize
    {
        get => _customMinimumSize;
        set
        {
            if (_customMinimumSize == value) return;
            _customMinimumSize = value;
            UpdateMinimumSize();
        }
    }

    /// <summary>The minimum size the engine class itself needs (text, styleboxes, children).</summary>
    internal virtual Vector2 EngineMinimumSize() => Vector2.Zero;

    public Vector2 GetMinimumSize()
    {
        if (ScriptOverrides(nameof(_GetMinimumSize), ref _overridesMinSize))
        {
            Vector2 v = Vector2.Zero;
            Guard(() => v = _GetMinimumSize());
            return v;
        }
        return EngineMinimumSize();
    }

    public Vector2 GetCombinedMinimumSize()
    {
        if (_minCache is { } cached) return cached;
        var m = GetMinimumSize().Max(_customMinimumSize);
        _minCache = m;
        return m;
    }

    public void UpdateMinimumSize()
    {
        _minCache = null;
        if (!IsInsideTree() || _minUpdatePending) return;
        _minUpdatePending = true;
        MessageQueue.Push(this, ApplyMinimumSize);
    }

    private void ApplyMinimumSize()
    {
        _minUpdatePending = false;
        if (!IsInsideTree()) return;
        _minCache = null;
        var now = GetCombinedMinimumSize();
        if (now == _lastMinimum) return;
        _lastMinimum = now;
        SizeChanged();
        Emit(SignalName.MinimumSizeChanged);
        if (GetParent() is Container pc && !TopLevel) pc.ChildMinimumSizeChanged();
    }

    // ------------------------------------------------------------------ size flags

    public SizeFlags SizeFlagsHorizontal { get => _hFlags; set { if (_hFlags == value) return; _hFlags = value; FlagsChanged(); } }
    public SizeFlags SizeFlagsVertical { get => _vFlags; set { if (_vFlags == value) return; _vFlags = value; FlagsChanged(); } }
    public float SizeFlagsStretchRatio { get => _stretchRatio; set { if (_stretchRatio == value) return; _stretchRatio = value; FlagsChanged(); } }

    public void SetHSizeFlags(SizeFlags flags) => SizeFlagsHorizontal = flags;
    public SizeFlags GetHSizeFlags() => _hFlags;
    public void SetVSizeFlags(SizeFlags flags) => SizeFlagsVertical = flags;
    public SizeFlags GetVSizeFlags() => _vFlags;

    private void FlagsChanged()
    {
        Emit(SignalName.SizeFlagsChanged);
        if (GetParent() is Container c) c.QueueSort();
    }

    // ------------------------------------------------------------------ visibility, tree

    internal override void VisibilityToggled()
    {
        if (!Visible && HasFocus()) ReleaseFocus();
        if (GetParent() is Container c && !TopLevel) { c.UpdateMinimumSize(); c.QueueSort(); }
    }

    internal override void NotificationCore(int what)
    {
        switch (what)
        {
            case (int)NotificationEnterTree:
                _minCache = null;
                SizeChanged();
                break;
            case (int)NotificationPostEnterTree:
                _lastMinimum = GetCombinedMinimumSize();
                break;
            case (int)NotificationExitTree:
                GetViewport()?.ControlExiting(this);
                break;
            case (int)NotificationThemeChanged:
                _minCache = null;
                UpdateMinimumSize();
                QueueRedraw();
                break;
        }
        base.NotificationCore(what);
        if (what == (int)NotificationThemeChanged) Emit(SignalName.ThemeChanged);
    }

    internal override void TopLevelChanged()
    {
        if (IsInsideTree()) SizeChanged();
    }

    // ------------------------------------------------------------------ input

    public MouseFilterEnum MouseFilter { get; set; }
    public MouseBehaviorRecursiveEnum MouseBehaviorRecursive { get; set; }
    public bool MouseForcePassScrollEvents { get; set; } = true;
    public CursorShape MouseDefaultCursorShape { get; set; }
    public CursorShape GetCursorShape(Vector2 position = default) => MouseDefaultCursorShape;
    public string TooltipText { get; set; } = "";
    public Node.AutoTranslateModeEnum TooltipAutoTranslateMode { get; set; }
    public string GetTooltip(Vector2 atPosition = default) => _GetTooltip(atPosition);
    public Node? ShortcutContext { get; set; }
    public string AccessibilityName { get; set; } = "";
    public string AccessibilityDescription { get; set; } = "";
    public bool LocalizeNumeralSystem { get; set; } = true;
    public bool AutoTranslate { get; set; } = true;

    public void SetMouseFilter(MouseFilterEnum filter) => MouseFilter = filter;
    public MouseFilterEnum GetMouseFilter() => MouseFilter;

    /// <summary>Whether a point in this control's own coordinates is inside it.</summary>
    internal bool HasPointLocal(Vector2 point)
    {
        if (ScriptOverrides(nameof(_HasPoint), ref _overridesHasPoint))
        {
            bool r = false;
            Guard(() => r = _HasPoint(point));
            return r;
        }
        return new Rect2(Vector2.Zero, _size).HasPoint(point);
    }

    public void AcceptEvent() => GetViewport()?.GuiAcceptEvent();

    /// <summary>A GUI event, already in local coordinates: the signal, the script's _GuiInput, then the engine part.</summary>
    internal void CallGuiInput(InputEvent @event)
    {
        var vp = GetViewport();
        Emit(SignalName.GuiInput, @event);
        if (vp == null || vp.GuiAccepted || !IsInstanceValid(this)) return;
        Guard(() => _GuiInput(@event));
        if (vp.GuiAccepted || !IsInstanceValid(this)) return;
        Guard(() => EngineGuiInput(@event));
    }

    /// <summary>The engine control's own handling of GUI input (buttons, text fields, scrolling).</summary>
    internal virtual void EngineGuiInput(InputEvent @event) { }

    /// <summary>
    /// This stub ignores the position and never moves the cursor, unlike Godot, which warps the
    /// mouse to that point in the control's coordinates.
    /// </summary>
    public void WarpMouse(Vector2 position) { }
    /// <summary>
    /// This stub's body is empty and starts no drag, unlike Godot, which begins a drag with the
    /// given data and shows the preview control.
    /// </summary>
    public void ForceDrag(Variant data, Control preview) { }
    /// <summary>
    /// This stub's body is empty and shows no preview, unlike Godot, which makes the control follow
    /// the mouse during the current drag.
    /// </summary>
    public void SetDragPreview(Control control) { }
    /// <summary>
    /// This stub always returns false, unlike Godot, which reports whether the last drag-and-drop
    /// ended in a successful drop.
    /// </summary>
    public bool IsDragSuccessful() => false;
    public void GrabClickFocus() => GrabFocus();

    // ------------------------------------------------------------------ focus

    public FocusModeEnum FocusMode { get; set; }
    public FocusBehaviorRecursiveEnum FocusBehaviorRecursive { get; set; }
    public NodePath FocusNeighborLeft { get; set; } = new();
    public NodePath FocusNeighborTop { get; set; } = new();
    public NodePath FocusNeighborRight { get; set; } = new();
    public NodePath FocusNeighborBottom { get; set; } = new();
    public NodePath FocusNext { get; set; } = new();
    public NodePath FocusPrevious { get; set; } = new();

    public void SetFocusMode(FocusModeEnum mode) => FocusMode = mode;
    public FocusModeEnum GetFocusMode() => FocusMode;
    /// <summary>
    /// This stub returns the plain focus mode and ignores FocusBehaviorRecursive, unlike Godot,
    /// which gives None when recursive focus behavior is disabled for this control or an ancestor.
    /// </summary>
    public FocusModeEnum GetFocusModeWithOverride() => FocusMode;

    public void SetFocusNeighbor(Side side, NodePath neighbor)
    {
        switch (side)
        {
            case Side.Left: FocusNeighborLeft = neighbor; break;
            case Side.Top: FocusNeighborTop = neighbor; break;
            case Side.Right: FocusNeighborRight = neighbor; break;
            case Side.Bottom: FocusNeighborBottom = neighbor; break;
        }
    }

    public NodePath GetFocusNeighbor(Side side) => side switch
    {
        Side.Left => FocusNeighborLeft,
        Side.Top => FocusNeighborTop,
        Side.Right => FocusNeighborRight,
        _ => FocusNeighborBottom,
    };

    public void GrabFocus(bool hideFocus = false)
    {
        if (!IsInsideTree()) { GD.PushError("GrabFocus: the control is not inside the tree."); return; }
        if (FocusMode == FocusModeEnum.None) { GD.PushWarning("This control can't grab focus. Use set_focus_mode() and set_focus_behavior_recursive() to allow a control to get focus."); return; }
        GetViewport()?.GuiSetFocus(this);
    }

    public bool HasFocus(bool ignoreHiddenFocus = false) => IsInsideTree() && GetViewport()?.GuiGetFocusOwner() == this;
    public bool HasFocus() => HasFocus(false);

    public void ReleaseFocus()
    {
        if (HasFocus()) GetViewport()?.GuiSetFocus(null);
    }

    public Control? FindNextValidFocus() => GetViewport()?.NextFocus(this, true);
    public Control? FindPrevValidFocus() => GetViewport()?.NextFocus(this, false);
    public Control? FindValidFocusNeighbor(Side side) => GetViewport()?.NeighborFocus(this, side);

    internal void FocusNotify(bool entered)
    {
        Guard(() => NotificationCore((int)(entered ? NotificationFocusEnter : NotificationFocusExit)));
        Emit(entered ? SignalName.FocusEntered : SignalName.FocusExited);
        QueueRedraw();
    }

    internal void MouseNotify(bool entered)
    {
        Guard(() => NotificationCore((int)(entered ? NotificationMouseEnter : NotificationMouseExit)));
        Emit(entered ? SignalName.MouseEntered : SignalName.MouseExited);
    }

    // ------------------------------------------------------------------ theme

    public Theme? Theme
    {
        get => _theme;
        set
        {
            if (_theme == value) return;
            _theme = value;
            PropagateThemeChanged(this);
        }
    }

    public StringName ThemeTypeVariation { get; set; } = new();
    public void SetTheme(Theme? theme) => Theme = theme;
    public Theme? GetTheme() => _theme;
    public void SetThemeTypeVariation(StringName themeType) => ThemeTypeVariation = themeType;
    public StringName GetThemeTypeVariation() => ThemeTypeVariation;

    private static void PropagateThemeChanged(Node n)
    {
        if (n is Control c) Guard(() => c.NotificationCore((int)NotificationThemeChanged));
        foreach (var child in n.ChildList.ToArray()) PropagateThemeChanged(child);
    }

    private int _bulk;
    public void BeginBulkThemeOverride() => _bulk++;
    public void EndBulkThemeOverride() { if (--_bulk <= 0) { _bulk = 0; OverrideChanged(); } }

    private void OverrideChanged()
    {
        if (_bulk > 0) return;
        Guard(() => NotificationCore((int)NotificationThemeChanged));
    }

    private void SetOverride(Theme.DataType t, StringName name, Variant value)
    {
        _overrides[(t, name)] = value;
        OverrideChanged();
    }

    private void RemoveOverride(Theme.DataType t, StringName name)
    {
        if (_overrides.Remove((t, name))) OverrideChanged();
    }

    public void AddThemeIconOverride(StringName name, Texture2D texture) => SetOverride(Theme.DataType.Icon, name, texture);
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => SetOverride(Theme.DataType.Stylebox, name, stylebox);
    public void AddThemeFontOverride(StringName name, Font font) => SetOverride(Theme.DataType.Font, name, font);
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => SetOverride(Theme.DataType.FontSize, name, fontSize);
    public void AddThemeColorOverride(StringName name, Color color) => SetOverride(Theme.DataType.Color, name, color);
    public void AddThemeConstantOverride(StringName name, int constant) => SetOverride(Theme.DataType.Constant, name, constant);
    public void RemoveThemeIconOverride(StringName name) => RemoveOverride(Theme.DataType.Icon, name);
    public void RemoveThemeStyleboxOverride(StringName name) => RemoveOverride(Theme.DataType.Stylebox, name);
    public void RemoveThemeFontOverride(StringName name) => RemoveOverride(Theme.DataType.Font, name);
    public void RemoveThemeFontSizeOverride(StringName name) => RemoveOverride(Theme.DataType.FontSize, name);
    public void RemoveThemeColorOverride(StringName name) => RemoveOverride(Theme.DataType.Color, name);
    public void RemoveThemeConstantOverride(StringName name) => RemoveOverride(Theme.DataType.Constant, name);
    public bool HasThemeIconOverride(StringName name) => _overrides.ContainsKey((Theme.DataType.Icon, name));
    public bool HasThemeStyleboxOverride(StringName name) => _overrides.ContainsKey((Theme.DataType.Stylebox, name));
    public bool HasThemeFontOverride(StringName name) => _overrides.ContainsKey((Theme.DataType.Font, name));
    public bool HasThemeFontSizeOverride(StringName name) => _overrides.ContainsKey((Theme.DataType.FontSize, name));
    public bool HasThemeColorOverride(StringName name) => _overrides.ContainsKey((Theme.DataType.Color, name));
    public bool HasThemeConstantOverride(StringName name) => _overrides.ContainsKey((Theme.DataType.Constant, name));

    /// <summary>The theme type names to look under: the variation, then this class and its engine base classes.</summary>
    private IEnumerable<string> ThemeTypes(StringName? themeType)
    {
        if (themeType != null && !themeType.IsEmpty) { yield return themeType; yield break; }
        if (!ThemeTypeVariation.IsEmpty) yield return ThemeTypeVariation;
        for (var t = GetType(); t != null && t != typeof(CanvasItem); t = t.BaseType)
            if (t.Assembly == typeof(Control).Assembly) yield return t.Name;
    }

    private IEnumerable<Theme> ThemeChain()
    {
        for (Node? n = this; n != null; n = n.GetParent())
        {
            if (n is Control c && c._theme != null) yield return c._theme;
            if (n is Window w && w.Theme != null) yield return w.Theme;
        }
        yield return ThemeDB.GetDefaultTheme();
    }

    /// <summary>Looks an item up: this control's override (when no type is given), then the themes up the tree.</summary>
    private bool Lookup(Theme.DataType t, StringName name, StringName? themeType, out Variant value)
    {
        if ((themeType == null || themeType.IsEmpty) && _overrides.TryGetValue((t, name), out value)) return true;
        var types = ThemeTypes(themeType).ToList();
        foreach (var theme in ThemeChain())
            foreach (var type in types)
                if (theme.TryGet(t, name, type, out value)) return true;
        value = default;
        return false;
    }

    public Texture2D? GetThemeIcon(StringName name, StringName? themeType = null) => Lookup(Theme.DataType.Icon, name, themeType, out var v) ? v.Obj as Texture2D : ThemeDB.FallbackIcon;
    public StyleBox GetThemeStylebox(StringName name, StringName? themeType = null) => Lookup(Theme.DataType.Stylebox, name, themeType, out var v) && v.Obj is StyleBox s ? s : ThemeDB.FallbackStylebox;
    public Color GetThemeColor(StringName name, StringName? themeType = null) => Lookup(Theme.DataType.Color, name, themeType, out var v) ? v.AsColor() : new Color(0, 0, 0, 1);
    public int GetThemeConstant(StringName name, StringName? themeType = null) => Lookup(Theme.DataType.Constant, name, themeType, out var v) ? v.AsInt32() : 0;

    public Font GetThemeFont(StringName name, StringName? themeType = null)
    {
        if (Lookup(Theme.DataType.Font, name, themeType, out var v) && v.Obj is Font f) return f;
        return GetThemeDefaultFont();
    }

    public int GetThemeFontSize(StringName name, StringName? themeType = null)
    {
        if (Lookup(Theme.DataType.FontSize, name, themeType, out var v) && v.AsInt32() > 0) return v.AsInt32();
        return GetThemeDefaultFontSize();
    }

    public bool HasThemeIcon(StringName name, StringName? themeType = null) => Lookup(Theme.DataType.Icon, name, themeType, out _);
    public bool HasThemeStylebox(StringName name, StringName? themeType = null) => Lookup(Theme.DataType.Stylebox, name, themeType, out _);
    public bool HasThemeFont(StringName name, StringName? themeType = null) => Lookup(Theme.DataType.Font, name, themeType, out _);
    public bool HasThemeFontSize(StringName name, StringName? themeType = null) => Lookup(Theme.DataType.FontSize, name, themeType, out _);
    public bool HasThemeColor(StringName name, StringName? themeType = null) => Lookup(Theme.DataType.Color, name, themeType, out _);
    public bool HasThemeConstant(StringName name, StringName? themeType = null) => Lookup(Theme.DataType.Constant, name, themeType, out _);

    public float GetThemeDefaultBaseScale() => ThemeChain().Select(t => t.DefaultBaseScale).FirstOrDefault(s => s > 0, ThemeDB.FallbackBaseScale);
    public Font GetThemeDefaultFont() => ThemeChain().Select(t => t.DefaultFont).FirstOrDefault(f => f != null) ?? ThemeDB.FallbackFont;
    public int GetThemeDefaultFontSize() => ThemeChain().Select(t => t.DefaultFontSize).FirstOrDefault(s => s > 0, ThemeDB.FallbackFontSize);

    public void EmitSignalThemeChanged() => Emit(SignalName.ThemeChanged);

    public void UpdateLayout() { }
    /// <summary>
    /// This stub always returns false and never reads LayoutDirection, unlike Godot, which returns
    /// true when the resolved layout direction is right-to-left.
    /// </summary>
    public bool IsLayoutRtl() => false;
    public void SetTextDirection(TextDirection direction) { }
}
