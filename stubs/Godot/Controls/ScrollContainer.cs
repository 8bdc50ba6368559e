// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: ScrollContainer (children
// at their minimum size, or stretched where they expand, offset by the scroll; wheel and touch drags scroll).
using System;
using System.Linq;

namespace Godot;

public partial class ScrollContainer : Container
{
    public new class SignalName : Container.SignalName
    {
        public static readonly StringName ScrollStarted = "scroll_started";
        public static readonly StringName ScrollEnded = "scroll_ended";
    }
    public new class MethodName : Container.MethodName
    {
        public static readonly StringName EnsureControlVisible = "ensure_control_visible";
    }
    public new class PropertyName : Container.PropertyName
    {
        public static readonly StringName ScrollVertical = "scroll_vertical";
        public static readonly StringName ScrollHorizontal = "scroll_horizontal";
    }

    public enum ScrollMode : long { Disabled = 0, Auto = 1, ShowAlways = 2, ShowNever = 3, Reserve = 4 }

    public event Action ScrollStarted { add => AddSignalHandler(SignalName.ScrollStarted, value); remove => RemoveSignalHandler(SignalName.ScrollStarted, value); }
    public event Action ScrollEnded { add => AddSignalHandler(SignalName.ScrollEnded, value); remove => RemoveSignalHandler(SignalName.ScrollEnded, value); }

    private readonly HScrollBar _h = new() { Name = "_h_scroll" };
    private readonly VScrollBar _v = new() { Name = "_v_scroll" };
    private ScrollMode _hMode = ScrollMode.Auto, _vMode = ScrollMode.Auto;
    private bool _dragging;

    public ScrollContainer()
    {
        AddChild(_h, false, InternalMode.Back);
        AddChild(_v, false, InternalMode.Back);
        // In this stub the bars stay hidden and are never placed, so they take no room inside the
        // panel. Godot shows a bar in Auto mode when the content overflows, always in ShowAlways,
        // and shrinks the content area by the bar's width.
        _h.Visible = false;
        _v.Visible = false;
        _h.Moved = Reposition;
        _v.Moved = Reposition;
    }

    public ScrollMode HorizontalScrollMode { get => _hMode; set { _hMode = value; UpdateMinimumSize(); QueueSort(); } }
    public ScrollMode VerticalScrollMode { get => _vMode; set { _vMode = value; UpdateMinimumSize(); QueueSort(); } }
    public bool FollowFocus { get; set; }
    public int ScrollDeadzone { get; set; }
    public bool DrawFocusBorder { get; set; }
    public float ScrollHorizontalCustomStep { get; set; } = -1;
    public float ScrollVerticalCustomStep { get; set; } = -1;

    public int ScrollHorizontal { get => (int)Math.Round(_h.Value); set => _h.Value = value; }
    public int ScrollVertical { get => (int)Math.Round(_v.Value); set => _v.Value = value; }

    public HScrollBar GetHScrollBar() => _h;
    public VScrollBar GetVScrollBar() => _v;

    private StyleBox PanelStyle => GetThemeStylebox("panel");

    private Rect2 Inner()
    {
        var sb = PanelStyle;
        return new Rect2(sb.GetMargin(Side.Left), sb.GetMargin(Side.Top),
            Size.X - sb.GetMargin(Side.Left) - sb.GetMargin(Side.Right), Size.Y - sb.GetMargin(Side.Top) - sb.GetMargin(Side.Bottom));
    }

    private Vector2 ContentMinimum()
    {
        var max = Vector2.Zero;
        foreach (var c in SortableChildren().Where(c => c != _h && c != _v)) max = max.Max(c.GetCombinedMinimumSize());
        return max;
    }

    internal override Vector2 EngineMinimumSize()
    {
        var content = ContentMinimum();
        var min = Vector2.Zero;
        if (_hMode == ScrollMode.Disabled) min.X = content.X;
        if (_vMode == ScrollMode.Disabled) min.Y = content.Y;
        return min + PanelStyle.GetMinimumSize();
    }

    internal override void LayoutChildren()
    {
        var inner = Inner();
        var content = ContentMinimum();
        _h.SetRangeQuiet(content.X, inner.Size.X);
        _v.SetRangeQuiet(content.Y, inner.Size.Y);
        Reposition();
    }

    private void Reposition()
    {
        var inner = Inner();
        foreach (var c in SortableChildren().Where(c => c != _h && c != _v))
        {
            var min = c.GetCombinedMinimumSize();
            var r = new Rect2(inner.Position - new Vector2((float)_h.Value, (float)_v.Value), min);
            if (_hMode == ScrollMode.Disabled || (c.SizeFlagsHorizontal & SizeFlags.Expand) != 0) r.Size = new Vector2(Math.Max(inner.Size.X, min.X), r.Size.Y);
            if (_vMode == ScrollMode.Disabled || (c.SizeFlagsVertical & SizeFlags.Expand) != 0) r.Size = new Vector2(r.Size.X, Math.Max(inner.Size.Y, min.Y));
            FitChildInRect(c, r);
        }
        QueueRedraw();
    }

    public void EnsureControlVisible(Control control)
    {
        if (!IsAncestorOf(control)) { GD.PushError("EnsureControlVisible: the control is not a descendant of this ScrollContainer."); return; }
        var mine = GetGlobalRect();
        var other = control.GetGlobalRect();
        float dy = 0, dx = 0;
        if (other.Position.Y < mine.Position.Y) dy = other.Position.Y - mine.Position.Y;
        else if (other.End.Y > mine.End.Y) dy = Math.Min(other.End.Y - mine.End.Y, other.Position.Y - mine.Position.Y);
        if (other.Position.X < mine.Position.X) dx = other.Position.X - mine.Position.X;
        else if (other.End.X > mine.End.X) dx = Math.Min(other.End.X - mine.End.X, other.Position.X - mine.Position.X);
        if (_vMode != ScrollMode.Disabled) _v.Value += dy;
        if (_hMode != ScrollMode.Disabled) _h.Value += dx;
    }

    internal override void EngineGuiInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton { Pressed: true } mb:
            {
                double before = _v.Value, beforeH = _h.Value;
                float f = mb.Factor <= 0 ? 1 : mb.Factor;
                bool vertical = _vMode != ScrollMode.Disabled && !mb.ShiftPressed;
                switch (mb.ButtonIndex)
                {
                    case MouseButton.WheelUp:
                        if (vertical) _v.Value -= _v.Page / 8 * f; else _h.Value -= _h.Page / 8 * f;
                        break;
                    case MouseButton.WheelDown:
                        if (vertical) _v.Value += _v.Page / 8 * f; else _h.Value += _h.Page / 8 * f;
                        break;
                    case MouseButton.WheelLeft: _h.Value -= _h.Page / 8 * f; break;
                    case MouseButton.WheelRight: _h.Value += _h.Page / 8 * f; break;
                    default: return;
                }
                if (_v.Value != before || _h.Value != beforeH) AcceptEvent();
                break;
            }
            case InputEventScreenDrag drag:
                // A drag starts on the first screen-drag event here and ignores ScrollDeadzone.
                // Scrolling stops as soon as the finger lifts. Godot waits until the drag passes
                // the deadzone and keeps scrolling with inertia after release.
                if (!_dragging) { _dragging = true; Emit(SignalName.ScrollStarted); Guard(() => NotificationCore((int)NotificationScrollBegin)); }
                if (_vMode != ScrollMode.Disabled) _v.Value -= drag.Relative.Y;
                if (_hMode != ScrollMode.Disabled) _h.Value -= drag.Relative.X;
                AcceptEvent();
                break;
            case InputEventScreenTouch { Pressed: false }:
                if (_dragging) { _dragging = false; Emit(SignalName.ScrollEnded); Guard(() => NotificationCore((int)NotificationScrollEnd)); }
                break;
            case InputEventPanGesture pan:
                if (_vMode != ScrollMode.Disabled) _v.Value += _v.Page * pan.Delta.Y / 8;
                if (_hMode != ScrollMode.Disabled) _h.Value += _h.Page * pan.Delta.X / 8;
                AcceptEvent();
                break;
        }
    }
}
