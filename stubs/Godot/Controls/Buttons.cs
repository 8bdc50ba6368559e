// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: BaseButton, Button,
// ButtonGroup (press on mouse release inside, ButtonDown/ButtonUp/Pressed/Toggled, ui_accept when focused).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class BaseButton : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName Pressed = "pressed";
        public static readonly StringName ButtonUp = "button_up";
        public static readonly StringName ButtonDown = "button_down";
        public static readonly StringName Toggled = "toggled";
    }
    public new class MethodName : Control.MethodName
    {
        public static readonly StringName _Pressed = "_pressed";
        public static readonly StringName _Toggled = "_toggled";
        public static readonly StringName SetPressedNoSignal = "set_pressed_no_signal";
    }
    public new class PropertyName : Control.PropertyName
    {
        public static readonly StringName Disabled = "disabled";
        public static readonly StringName ButtonPressed = "button_pressed";
        public static readonly StringName ToggleMode = "toggle_mode";
    }

    public enum ActionModeEnum : long { Press = 0, Release = 1 }
    public enum DrawMode : long { Normal = 0, Pressed = 1, Hover = 2, Disabled = 3, HoverPressed = 4 }

    public delegate void ToggledEventHandler(bool toggledOn);

    public event Action Pressed { add => AddSignalHandler(SignalName.Pressed, value); remove => RemoveSignalHandler(SignalName.Pressed, value); }
    public event Action ButtonUp { add => AddSignalHandler(SignalName.ButtonUp, value); remove => RemoveSignalHandler(SignalName.ButtonUp, value); }
    public event Action ButtonDown { add => AddSignalHandler(SignalName.ButtonDown, value); remove => RemoveSignalHandler(SignalName.ButtonDown, value); }
    public event ToggledEventHandler Toggled { add => AddSignalHandler(SignalName.Toggled, value); remove => RemoveSignalHandler(SignalName.Toggled, value); }

    private bool _disabled, _toggled, _pressing, _hovering;
    private ButtonGroup? _group;

    public BaseButton()
    {
        FocusMode = FocusModeEnum.All;
    }

    public virtual void _Pressed() { }
    public virtual void _Toggled(bool toggledOn) { }

    public bool Disabled
    {
        get => _disabled;
        set
        {
            if (_disabled == value) return;
            _disabled = value;
            if (value) { _pressing = false; if (!ToggleMode) _toggled = false; }
            QueueRedraw();
        }
    }

    public bool ToggleMode { get; set; }
    public ActionModeEnum ActionMode { get; set; } = ActionModeEnum.Release;
    public MouseButtonMask ButtonMask { get; set; } = MouseButtonMask.Left;
    public bool KeepPressedOutside { get; set; }
    /// <summary>
    /// This stub only stores Shortcut, ShortcutFeedback and ShortcutInTooltip, and nothing in it
    /// reads them. In Godot, a shortcut that matches an input event presses the button.
    /// </summary>
    public Shortcut? Shortcut { get; set; }
    public bool ShortcutFeedback { get; set; } = true;
    public bool ShortcutInTooltip { get; set; } = true;

    public bool ButtonPressed
    {
        get => ToggleMode ? _toggled : _pressing;
        set
        {
            if (!ToggleMode) return;
            if (_toggled == value) return;
            _toggled = value;
            if (value) UnpressGroup();
            QueueRedraw();
            Guard(() => _Toggled(value));
            Emit(SignalName.Toggled, value);
        }
    }

    public void SetPressedNoSignal(bool pressed)
    {
        if (!ToggleMode) return;
        _toggled = pressed;
        QueueRedraw();
    }

    public bool IsPressed() => ButtonPressed;
    public bool IsHovered() => _hovering;

    public ButtonGroup? ButtonGroup
    {
        get => _group;
        set
        {
            _group?.Buttons.Remove(this);
            _group = value;
            _group?.Buttons.Add(this);
        }
    }

    public DrawMode GetDrawMode()
    {
        if (_disabled) return DrawMode.Disabled;
        bool pressed = ToggleMode ? _toggled || _pressing : _pressing;
        if (pressed) return _hovering ? DrawMode.HoverPressed : DrawMode.Pressed;
        return _hovering ? DrawMode.Hover : DrawMode.Normal;
    }

    private void UnpressGroup()
    {
        if (_group == null) return;
        foreach (var b in _group.Buttons.ToList())
            if (b != this && b.ButtonPressed) b.ButtonPressed = false;
    }

    /// <summary>The press itself: a toggle flips (Toggled), then Pressed.</summary>
    private void DoPress()
    {
        if (ToggleMode)
        {
            bool next = !_toggled;
            if (!next && _group != null && !_group.AllowUnpress) next = true;
            if (next != _toggled) ButtonPressed = next;
            _group?.Emit(ButtonGroup.SignalName.Pressed, this);
        }
        Guard(_Pressed);
        Emit(SignalName.Pressed);
    }

    private bool MaskHas(MouseButton b) => b >= MouseButton.Left && b <= MouseButton.Middle && (ButtonMask & (MouseButtonMask)(1L << ((int)b - 1))) != 0;

    internal override void EngineGuiInput(InputEvent @event)
    {
        if (_disabled) return;
        bool down, isPress;
        switch (@event)
        {
            case InputEventMouseButton mb when MaskHas(mb.ButtonIndex):
                down = mb.Pressed;
                isPress = true;
                break;
            case InputEventScreenTouch st:
                down = st.Pressed;
                isPress = true;
                break;
            default:
                if (!@event.IsActionType() || @event.IsEcho() || !InputMap.EventIsAction(@event, "ui_accept", true)) return;
                down = @event.IsPressed();
                isPress = false;
                break;
        }
        if (down)
        {
            _pressing = true;
            QueueRedraw();
            Emit(SignalName.ButtonDown);
            if (ActionMode == ActionModeEnum.Press) DoPress();
        }
        else
        {
            if (!_pressing) return;
            _pressing = false;
            QueueRedraw();
            Vector2 at = @event switch { InputEventMouse m => m.Position, InputEventScreenTouch t => t.Position, _ => Vector2.Zero };
            bool inside = !isPress || HasPointLocal(at);
            Emit(SignalName.ButtonUp);
            if (ActionMode == ActionModeEnum.Release && (inside || KeepPressedOutside) && IsInstanceValid(this)) DoPress();
        }
        if (!isPress) AcceptEvent();
    }

    internal override void NotificationCore(int what)
    {
        if (what == (int)NotificationMouseEnter) { _hovering = true; QueueRedraw(); }
        else if (what == (int)NotificationMouseExit) { _hovering = false; QueueRedraw(); }
        else if (what == (int)NotificationExitTree || (what == (int)NotificationVisibilityChanged && !IsVisibleInTree())) { _pressing = false; _hovering = false; }
        base.NotificationCore(what);
    }
}

public partial class Button : BaseButton
{
    private string _text = "";
    private Texture2D? _icon;

    public Button() { }

    public Button(string text) : this() { Text = text; }

    public string Text
    {
        get => _text;
        set
        {
            if (_text == value) return;
            _text = value ?? "";
            UpdateMinimumSize();
            QueueRedraw();
        }
    }

    public Texture2D? Icon { get => _icon; set { _icon = value; UpdateMinimumSize(); QueueRedraw(); } }
    public bool Flat { get; set; }
    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public TextServer.LineBreakFlag AutowrapTrimFlags { get; set; }
    public bool ClipText { get; set; }
    public HorizontalAlignment IconAlignment { get; set; }
    public VerticalAlignment VerticalIconAlignment { get; set; } = VerticalAlignment.Center;
    public bool ExpandIcon { get; set; }
    public TextDirection TextDirection { get; set; }
    public string Language { get; set; } = "";

    internal override Vector2 EngineMinimumSize()
    {
        var font = GetThemeFont("font");
        int size = GetThemeFontSize("font_size");
        Vector2 text = Vector2.Zero;
        if (_text.Length > 0)
        {
            text = AutowrapMode != TextServer.AutowrapMode.Off
                ? new Vector2(0, font.GetMultilineStringSize(_text, HorizontalAlignment.Left, Math.Max(1, Size.X), size).Y)
                : font.GetMultilineStringSize(_text, HorizontalAlignment.Left, -1, size);
            if (ClipText || TextOverrunBehavior != TextServer.OverrunBehavior.NoTrimming) text.X = 0;
        }
        Vector2 min = text;
        if (_icon != null && !ExpandIcon)
        {
            var iconSize = _icon.GetSize();
            min.Y = Math.Max(min.Y, iconSize.Y);
            min.X += iconSize.X + (_text.Length > 0 ? GetThemeConstant("h_separation") : 0);
        }
        return min + GetThemeStylebox("normal").GetMinimumSize();
    }
}

/// <summary>A set of toggle buttons of which one is pressed at a time.</summary>
public partial class ButtonGroup : Resource
{
    public new class SignalName : Resource.SignalName
    {
        public static readonly StringName Pressed = "pressed";
    }

    public delegate void PressedEventHandler(BaseButton button);

    public event PressedEventHandler Pressed { add => AddSignalHandler(SignalName.Pressed, value); remove => RemoveSignalHandler(SignalName.Pressed, value); }

    internal readonly List<BaseButton> Buttons = new();

    public bool AllowUnpress { get; set; }
    public BaseButton? GetPressedButton() => Buttons.FirstOrDefault(b => b.ButtonPressed);
    public Collections.Array<BaseButton> GetButtons() => new(Buttons);
}
