// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Viewport and Window
// (input dispatch: _Input, then the GUI: the top-most control under the pointer or the focus owner, bubbling to
// parents; then _ShortcutInput, _UnhandledKeyInput, _UnhandledInput; focus, hover).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Viewport : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName SizeChanged = "size_changed";
        public static readonly StringName GuiFocusChanged = "gui_focus_changed";
    }
    public new class MethodName : Node.MethodName
    {
        public static readonly StringName SetInputAsHandled = "set_input_as_handled";
        public static readonly StringName PushInput = "push_input";
    }
    public new class PropertyName : Node.PropertyName { }

    public enum DefaultCanvasItemTextureFilter : long { Nearest = 0, Linear = 1, LinearWithMipmaps = 2, NearestWithMipmaps = 3, Max = 4 }
    public enum Msaa : long { Disabled = 0, Msaa2X = 1, Msaa4X = 2, Msaa8X = 3, Max = 4 }

    public delegate void GuiFocusChangedEventHandler(Control node);

    public event Action SizeChanged { add => AddSignalHandler(SignalName.SizeChanged, value); remove => RemoveSignalHandler(SignalName.SizeChanged, value); }
    public event GuiFocusChangedEventHandler GuiFocusChanged { add => AddSignalHandler(SignalName.GuiFocusChanged, value); remove => RemoveSignalHandler(SignalName.GuiFocusChanged, value); }

    private Control? _focus;
    private Control? _mouseFocus;
    private MouseButtonMask _mouseFocusMask;
    private readonly Dictionary<int, Control?> _touchFocus = new();
    private Control? _hovered;
    private bool _handled;
    private Vector2 _mouse;

    internal bool GuiAccepted { get; private set; }

    public Transform2D CanvasTransform { get; set; } = Transform2D.Identity;
    public Transform2D GlobalCanvasTransform { get; set; } = Transform2D.Identity;
    public bool TransparentBg { get; set; }
    public bool HandleInputLocally { get; set; } = true;
    public bool Snap2DTransformsToPixel { get; set; }
    public bool Snap2DVerticesToPixel { get; set; }
    public Msaa Msaa2D { get; set; }
    public bool GuiDisableInput { get; set; }
    public bool GuiSnapControlsToPixels { get; set; } = true;
    public bool GuiEmbedSubwindows { get; set; }
    public int GuiDragThreshold { get; set; } = 10;
    public DefaultCanvasItemTextureFilter CanvasItemDefaultTextureFilter { get; set; } = DefaultCanvasItemTextureFilter.Linear;
    public bool PhysicsObjectPicking { get; set; }
    public World2D World2D { get; set; } = World2D.Shared;

    /// <summary>The viewport's own size (the root window's size for a window).</summary>
    internal virtual Vector2 ViewportSize => Vector2.Zero;

    public Rect2 GetVisibleRect() => new(Vector2.Zero, ViewportSize);
    /// <summary>
    /// Always gives the identity here, while Godot gives the transform from this viewport's
    /// coordinates to its embedder's, which includes any scaling.
    /// </summary>
    public Transform2D GetFinalTransform() => Transform2D.Identity;
    public Transform2D GetScreenTransform() => CanvasTransform;
    public Vector2 GetMousePosition() => _mouse;
    /// <summary>
    /// Only changes the stored position that GetMousePosition returns; Godot moves the real cursor.
    /// </summary>
    public void WarpMouse(Vector2 position) => _mouse = position;
    /// <summary>
    /// Does nothing here; Godot refreshes the cursor shape from the control under the mouse.
    /// </summary>
    public void UpdateMouseCursorState() { }
    public ViewportTexture GetTexture() => new() { Viewport = this };
    /// <summary>
    /// Gives an empty RID here, unlike Godot, which gives the viewport's RenderingServer resource.
    /// </summary>
    public Rid GetViewportRid() => default;
    /// <summary>
    /// No drag-and-drop is tracked here, so this and the next two members always report no drag and
    /// no data; Godot tracks a drag started from a control's drag data.
    /// </summary>
    public bool GuiIsDragging() => false;
    public bool GuiIsDragSuccessful() => false;
    public Variant GuiGetDragData() => default;
    public Control? GuiGetHoveredControl() => _hovered != null && IsInstanceValid(_hovered) ? _hovered : null;

    public Control? GuiGetFocusOwner() => _focus != null && IsInstanceValid(_focus) ? _focus : null;
    public void GuiReleaseFocus() => GuiSetFocus(null);

    public void SetInputAsHandled() => _handled = true;
    public bool IsInputHandled() => _handled;

    internal void GuiAcceptEvent()
    {
        GuiAccepted = true;
        _handled = true;
    }

    /// <summary>Runs a frame's worth of pending layout (containers sort in the deferred queue).</summary>
    internal void UpdateLayout() => MessageQueue.Flush();

    // ------------------------------------------------------------------ focus

    internal void GuiSetFocus(Control? control)
    {
        var old = GuiGetFocusOwner();
        if (old == control) return;
        _focus = control;
        old?.FocusNotify(false);
        if (control != null && _focus == control)
        {
            control.FocusNotify(true);
            for (Node? p = control.GetParent(); p != null; p = p.GetParent())
                if (p is ScrollContainer sc && sc.FollowFocus) sc.EnsureControlVisible(control);
        }
        Emit(SignalName.GuiFocusChanged, control!);
    }

    internal void ControlExiting(Control c)
    {
        if (_focus == c) { _focus = null; c.FocusNotify(false); }
        if (_mouseFocus == c) _mouseFocus = null;
        if (_hovered == c) _hovered = null;
        foreach (var k in _touchFocus.Where(kv => kv.Value == c).Select(kv => kv.Key).ToList()) _touchFocus.Remove(k);
    }

    internal void NodeLeaving(Node node)
    {
        if (node is Control c && (c.GetViewport() == this || c.GetViewport() == null)) ControlExiting(c);
    }

    private List<Control> FocusableControls()
    {
        var list = new List<Control>();
        void Walk(Node n)
        {
            if (n is CanvasItem ci && !ci.Visible) return;
            if (n is CanvasLayer cl && !cl.Visible) return;
            if (n is Control c && c.FocusMode == Control.FocusModeEnum.All && !(c is BaseButton b && b.Disabled)) list.Add(c);
            foreach (var k in n.ChildList) Walk(k);
        }
        Walk(this);
        return list;
    }

    internal Control? NextFocus(Control from, bool forward)
    {
        var path = forward ? from.FocusNext : from.FocusPrevious;
        if (path != null && !path.IsEmpty && from.GetNodeOrNull(path) is Control target) return target;
        var list = FocusableControls();
        if (list.Count == 0) return null;
        int i = list.IndexOf(from);
        if (i < 0) return list[forward ? 0 : list.Count - 1];
        return list[(i + (forward ? 1 : -1) + list.Count) % list.Count];
    }

    internal Control? NeighborFocus(Control from, Side side)
    {
        var path = from.GetFocusNeighbor(side);
        if (path != null && !path.IsEmpty && from.GetNodeOrNull(path) is Control target) return target;
        var dir = side switch { Side.Left => Vector2.Left, Side.Right => Vector2.Right, Side.Top => Vector2.Up, _ => Vector2.Down };
        var r = from.GetGlobalRect();
        Control? best = null;
        float bestScore = float.MaxValue;
        foreach (var c in FocusableControls())
        {
            if (c == from) continue;
            var o = c.GetGlobalRect();
            bool beyond = side switch
            {
                Side.Left => o.End.X <= r.Position.X + 0.5f,
                Side.Right => o.Position.X >= r.End.X - 0.5f,
                Side.Top => o.End.Y <= r.Position.Y + 0.5f,
                _ => o.Position.Y >= r.End.Y - 0.5f,
            };
            if (!beyond) continue;
            var d = o.GetCenter() - r.GetCenter();
            float along = d.Dot(dir);
            float across = Math.Abs(d.Cross(dir));
            float score = along + 2 * across;
            if (score < bestScore) { bestScore = score; best = c; }
        }
        return best;
    }

    // ------------------------------------------------------------------ input

    /// <summary>Delivers an input event as if it came from the window (positions in viewport coordinates).</summary>
    public void PushInput(InputEvent @event, bool inLocalCoords = false)
    {
        if (@event == null) return;
        _handled = false;
        if (@event is InputEventMouse m) { _mouse = m.Position; if (m.GlobalPosition == Vector2.Zero) m.GlobalPosition = m.Position; }
        else if (@event is InputEventScreenTouch st) _mouse = st.Position;
        else if (@event is InputEventScreenDrag sd) _mouse = sd.Position;
        Input.Record(@event);

        var order = ReverseTreeOrder();
        foreach (var n in order)
        {
            if (_handled) return;
            if (IsInstanceValid(n) && n.IsInsideTree() && n.WantsInput && n.CanProcess()) Guard(() => n._Input(@event));
        }
        if (_handled) return;

        if (!GuiDisableInput) GuiInput(@event);
        if (_handled) return;

        bool shortcutKind = @event is InputEventKey or InputEventShortcut or InputEventJoypadButton;
        if (shortcutKind)
            foreach (var n in ReverseTreeOrder())
            {
                if (_handled) return;
                if (IsInstanceValid(n) && n.IsInsideTree() && n.WantsShortcutInput && n.CanProcess()) Guard(() => n._ShortcutInput(@event));
            }
        if (_handled) return;

        if (@event is InputEventKey)
            foreach (var n in ReverseTreeOrder())
            {
                if (_handled) return;
                if (IsInstanceValid(n) && n.IsInsideTree() && n.WantsUnhandledKeyInput && n.CanProcess()) Guard(() => n._UnhandledKeyInput(@event));
            }
        if (_handled) return;

        foreach (var n in ReverseTreeOrder())
        {
            if (_handled) return;
            if (IsInstanceValid(n) && n.IsInsideTree() && n.WantsUnhandledInput && n.CanProcess()) Guard(() => n._UnhandledInput(@event));
        }
    }

    /// <summary>
    /// Runs the whole PushInput chain, including _Input and the GUI; Godot's push_unhandled_input
    /// skips those two stages and starts at _ShortcutInput.
    /// </summary>
    public void PushUnhandledInput(InputEvent @event, bool inLocalCoords = false) => PushInput(@event, inLocalCoords);
    /// <summary>
    /// Ignores the text; Godot hands it to the focused control as typed input.
    /// </summary>
    public void PushTextInput(string text) { }

    /// <summary>The nodes of this viewport, last in tree order first (the order Godot calls _input in).</summary>
    private List<Node> ReverseTreeOrder()
    {
        var list = new List<Node>();
        void Walk(Node n)
        {
            list.Add(n);
            foreach (var c in n.ChildList) if (c is not Viewport) Walk(c);
        }
        Walk(this);
        list.Reverse();
        return list;
    }

    private void GuiInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton mb:
            {
                Control? target;
                var bit = mb.ButtonIndex is >= MouseButton.Left and <= MouseButton.Xbutton2 ? (MouseButtonMask)(1L << ((int)mb.ButtonIndex - 1)) : 0;
                bool wheel = mb.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown or MouseButton.WheelLeft or MouseButton.WheelRight;
                if (wheel) target = ControlAt(mb.Position);
                else if (mb.Pressed)
                {
                    if (_mouseFocus == null || !IsInstanceValid(_mouseFocus)) { _mouseFocus = ControlAt(mb.Position); _mouseFocusMask = 0; }
                    _mouseFocusMask |= bit;
                    target = _mouseFocus;
                    if (target != null && mb.ButtonIndex == MouseButton.Left && target.FocusMode != Control.FocusModeEnum.None) target.GrabFocus();
                }
                else
                {
                    target = _mouseFocus != null && IsInstanceValid(_mouseFocus) ? _mouseFocus : ControlAt(mb.Position);
                    _mouseFocusMask &= ~bit;
                    if (_mouseFocusMask == 0) _mouseFocus = null;
                }
                if (target != null) Bubble(target, @event, true);
                if (!mb.Pressed) UpdateHover(mb.Position);
                break;
            }
            case InputEventMouseMotion mm:
            {
                UpdateHover(mm.Position);
                var target = _mouseFocus != null && IsInstanceValid(_mouseFocus) ? _mouseFocus : ControlAt(mm.Position);
                if (target != null) Bubble(target, @event, true);
                break;
            }
            case InputEventScreenTouch st:
            {
                Control? target;
                if (st.Pressed)
                {
                    target = ControlAt(st.Position);
                    _touchFocus[st.Index] = target;
                }
                else
                {
                    _touchFocus.TryGetValue(st.Index, out target);
                    _touchFocus.Remove(st.Index);
                    target ??= ControlAt(st.Position);
                }
                if (target != null && IsInstanceValid(target)) Bubble(target, @event, true);
                break;
            }
            case InputEventScreenDrag sd:
            {
                _touchFocus.TryGetValue(sd.Index, out var target);
                target ??= ControlAt(sd.Position);
                if (target != null && IsInstanceValid(target)) Bubble(target, @event, true);
                break;
            }
            case InputEventGesture g:
            {
                var target = ControlAt(g.Position);
                if (target != null) Bubble(target, @event, true);
                break;
            }
            default:
            {
                var focus = GuiGetFocusOwner();
                if (focus != null && focus.IsVisibleInTree()) Bubble(focus, @event, false);
                if (_handled || !@event.IsPressed()) break;
                var from = GuiGetFocusOwner();
                if (from == null) break;
                Control? next = null;
                if (@event.IsActionPressed("ui_focus_next", true, true)) next = NextFocus(from, true);
                else if (@event.IsActionPressed("ui_focus_prev", true, true)) next = NextFocus(from, false);
                else if (@event.IsActionPressed("ui_up", true, true)) next = NeighborFocus(from, Side.Top);
                else if (@event.IsActionPressed("ui_down", true, true)) next = NeighborFocus(from, Side.Bottom);
                else if (@event.IsActionPressed("ui_left", true, true)) next = NeighborFocus(from, Side.Left);
                else if (@event.IsActionPressed("ui_right", true, true)) next = NeighborFocus(from, Side.Right);
                if (next != null) { next.GrabFocus(); SetInputAsHandled(); }
                break;
            }
        }
    }

    /// <summary>Gives the event to the control, then up its parents while they let it pass.</summary>
    private void Bubble(Control start, InputEvent @event, bool mouse)
    {
        Node? n = start;
        while (n is CanvasItem ci)
        {
            if (n is Control c)
            {
                if (!mouse || c.MouseFilter != Control.MouseFilterEnum.Ignore)
                {
                    GuiAccepted = false;
                    var local = @event.XformedBy(c.GetGlobalTransformWithCanvas().AffineInverse());
                    c.CallGuiInput(local);
                    if (GuiAccepted) { _handled = true; GuiAccepted = false; return; }
                    bool scroll = @event is InputEventMouseButton { ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown or MouseButton.WheelLeft or MouseButton.WheelRight } or InputEventPanGesture;
                    if (mouse && c.MouseFilter == Control.MouseFilterEnum.Stop && !(scroll && c.MouseForcePassScrollEvents)) { _handled = true; return; }
                }
            }
            if (ci.TopLevel) break;
            n = n.GetParent();
        }
        GuiAccepted = false;
    }

    private void UpdateHover(Vector2 at)
    {
        var now = ControlAt(at);
        if (now == _hovered) return;
        var old = _hovered;
        _hovered = now;
        if (old != null && IsInstanceValid(old)) old.MouseNotify(false);
        if (now != null) now.MouseNotify(true);
    }

    /// <summary>The top-most visible control under a viewport point that takes the mouse.</summary>
    internal Control? ControlAt(Vector2 point)
    {
        var roots = new List<(int Layer, int Order, Node Root)>();
        int order = 0;
        void Collect(Node n, int layer)
        {
            foreach (var c in n.ChildList)
            {
                if (c is Viewport) continue;
                if (c is CanvasItem) { roots.Add((layer, order++, c)); CollectBelow(c, layer); }
                else if (c is CanvasLayer cl) { if (cl.Visible) Collect(cl, cl.Layer); }
                else Collect(c, layer);
            }
        }
        // Under a canvas item, a CanvasLayer still draws on its own layer (a scene's UI layer), and
        // a canvas item under a plain node is a top-level item: both are roots of their own.
        void CollectBelow(Node n, int layer)
        {
            foreach (var c in n.ChildList)
            {
                if (c is Viewport) continue;
                if (c is CanvasItem) CollectBelow(c, layer);
                else if (c is CanvasLayer cl) { if (cl.Visible) Collect(cl, cl.Layer); }
                else Collect(c, layer);
            }
        }
        Collect(this, 0);
        foreach (var (_, _, root) in roots.OrderByDescending(r => r.Layer).ThenByDescending(r => r.Order))
        {
            var hit = FindAt((CanvasItem)root, point);
            if (hit != null) return hit;
        }
        return null;
    }

    private static Control? FindAt(CanvasItem item, Vector2 point)
    {
        if (!item.Visible) return null;
        var local = item.GetGlobalTransformWithCanvas().AffineInverse() * point;
        if (item is Control clip && clip.ClipContents && !clip.HasPointLocal(local)) return null;
        var kids = item.ChildList.OfType<CanvasItem>().Select((c, i) => (c, i)).OrderByDescending(p => p.c.ZIndex).ThenByDescending(p => p.i);
        foreach (var (child, _) in kids)
        {
            var hit = FindAt(child, point);
            if (hit != null) return hit;
        }
        if (item is Control c && c.MouseFilter != Control.MouseFilterEnum.Ignore && c.HasPointLocal(local)) return c;
        return null;
    }
}

public partial class Window : Viewport
{
    public new class SignalName : Viewport.SignalName
    {
        public static readonly StringName CloseRequested = "close_requested";
        public static readonly StringName GoBackRequested = "go_back_requested";
        public static readonly StringName FocusEntered = "focus_entered";
        public static readonly StringName FocusExited = "focus_exited";
        public static readonly StringName VisibilityChanged = "visibility_changed";
        public static readonly StringName MouseEntered = "mouse_entered";
        public static readonly StringName MouseExited = "mouse_exited";
    }
    public new class MethodName : Viewport.MethodName { }
    public new class PropertyName : Viewport.PropertyName { }

    public enum ModeEnum : long { Windowed = 0, Minimized = 1, Maximized = 2, Fullscreen = 3, ExclusiveFullscreen = 4 }
    public enum ContentScaleModeEnum : long { Disabled = 0, CanvasItems = 1, Viewport = 2 }
    public enum ContentScaleAspectEnum : long { Ignore = 0, Keep = 1, KeepWidth = 2, KeepHeight = 3, Expand = 4 }
    public enum ContentScaleStretchEnum : long { Fractional = 0, Integer = 1 }

    public const long NotificationVisibilityChanged = 30;
    public const long NotificationThemeChanged = 32;

    public event Action CloseRequested { add => AddSignalHandler(SignalName.CloseRequested, value); remove => RemoveSignalHandler(SignalName.CloseRequested, value); }
    public event Action GoBackRequested { add => AddSignalHandler(SignalName.GoBackRequested, value); remove => RemoveSignalHandler(SignalName.GoBackRequested, value); }
    public event Action FocusEntered { add => AddSignalHandler(SignalName.FocusEntered, value); remove => RemoveSignalHandler(SignalName.FocusEntered, value); }
    public event Action FocusExited { add => AddSignalHandler(SignalName.FocusExited, value); remove => RemoveSignalHandler(SignalName.FocusExited, value); }
    public event Action VisibilityChanged { add => AddSignalHandler(SignalName.VisibilityChanged, value); remove => RemoveSignalHandler(SignalName.VisibilityChanged, value); }
    public event Action MouseEntered { add => AddSignalHandler(SignalName.MouseEntered, value); remove => RemoveSignalHandler(SignalName.MouseEntered, value); }
    public event Action MouseExited { add => AddSignalHandler(SignalName.MouseExited, value); remove => RemoveSignalHandler(SignalName.MouseExited, value); }

    private Vector2I _size = new(100, 100);
    private bool _visible = true;

    public Window() { }

    internal override Vector2 ViewportSize => new(_size.X, _size.Y);

    internal void SetSizeQuiet(Vector2I size) => _size = size;

    public Vector2I Size
    {
        get => _size;
        set
        {
            if (_size == value) return;
            _size = value;
            Emit(Viewport.SignalName.SizeChanged);
            foreach (var c in AllControlsAtTop()) c.SizeChanged();
        }
    }

    private IEnumerable<Control> AllControlsAtTop()
    {
        var list = new List<Control>();
        void Walk(Node n)
        {
            foreach (var c in n.ChildList)
            {
                if (c is Viewport) continue;
                if (c is Control ctl) { list.Add(ctl); continue; }
                Walk(c);
            }
        }
        Walk(this);
        return list;
    }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            Emit(SignalName.VisibilityChanged);
        }
    }

    public void Show() => Visible = true;
    public void Hide() => Visible = false;
    public bool IsVisible() => _visible;

    public string Title { get; set; } = "";
    public ModeEnum Mode { get; set; }
    public Vector2I Position { get; set; }
    public int CurrentScreen { get; set; }
    public Vector2I MinSize { get; set; }
    public Vector2I MaxSize { get; set; }
    public bool Borderless { get; set; }
    public bool Unresizable { get; set; }
    public bool AlwaysOnTop { get; set; }
    public bool Transparent { get; set; }
    public bool Unfocusable { get; set; }
    public bool Exclusive { get; set; }
    public bool Transient { get; set; }
    public bool WrapControls { get; set; }
    public Vector2I ContentScaleSize { get; set; }
    public ContentScaleModeEnum ContentScaleMode { get; set; }
    public ContentScaleAspectEnum ContentScaleAspect { get; set; }
    public ContentScaleStretchEnum ContentScaleStretch { get; set; }
    public float ContentScaleFactor { get; set; } = 1;
    public bool AutoTranslate { get; set; } = true;
    public Theme? Theme { get; set; }
    public StringName ThemeTypeVariation { get; set; } = new();

    /// <summary>
    /// Window focus isn't modelled: GrabFocus and MoveToForeground do nothing, and HasFocus always
    /// gives true, while Godot reports whether the OS window actually has focus.
    /// </summary>
    public void GrabFocus() { }
    public bool HasFocus() => true;
    public void MoveToForeground() { }
    public void RequestAttention() { }
    /// <summary>
    /// Always false and 0 here; in Godot an embedded subwindow gives true, and each window gets its
    /// own ID from the display server.
    /// </summary>
    public bool IsEmbedded() => false;
    public int GetWindowId() => 0;
    /// <summary>
    /// Gives the bare size, with no title bar or borders added as Godot would add for a decorated
    /// window.
    /// </summary>
    public Vector2I GetSizeWithDecorations() => _size;
    public Rect2I GetVisibleRectI() => new(Vector2I.Zero, _size);
    /// <summary>
    /// Both ignore their argument and only make the window visible; Godot also moves and sizes it,
    /// to the given rect or centred with the given minimum size.
    /// </summary>
    public void Popup(Rect2I? rect = null) => Show();
    public void PopupCentered(Vector2I? minsize = null) => Show();
    /// <summary>
    /// IME state and position are ignored here; Godot passes them to the display server.
    /// </summary>
    public void SetImeActive(bool active) { }
    public void SetImePosition(Vector2I position) { }
}

/// <summary>The image a viewport renders to (nothing is rendered here; it keeps the viewport's size).</summary>
public partial class ViewportTexture : Texture2D
{
    internal Viewport? Viewport;
    public NodePath ViewportPath { get; set; } = new();
    public override int _GetWidth() => (int)(Viewport?.GetVisibleRect().Size.X ?? 0);
    public override int _GetHeight() => (int)(Viewport?.GetVisibleRect().Size.Y ?? 0);
}
