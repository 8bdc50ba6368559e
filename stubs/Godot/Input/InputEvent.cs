// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: the InputEvent classes.
using System;

namespace Godot;

public partial class InputEvent : Resource
{
    public new class SignalName : Resource.SignalName { }
    public new class MethodName : Resource.MethodName { }
    public new class PropertyName : Resource.PropertyName { }

    public const int DeviceIdEmulation = -1;

    public int Device { get; set; }
    public void SetDevice(int device) => Device = device;
    public int GetDevice() => Device;

    public virtual bool IsPressed() => false;
    public bool IsReleased() => IsActionType() && !IsPressed() && !IsCanceled();
    public virtual bool IsEcho() => false;
    public virtual bool IsCanceled() => false;
    public virtual bool IsActionType() => false;
    public virtual string AsText() => GetClass();

    public bool IsAction(StringName action, bool exactMatch = false) => InputMap.EventIsAction(this, action, exactMatch);

    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false)
        => InputMap.EventMatches(this, action, exactMatch, out bool pressed, out _) && pressed && (allowEcho || !IsEcho());

    public bool IsActionReleased(StringName action, bool exactMatch = false)
        => InputMap.EventMatches(this, action, exactMatch, out bool pressed, out _) && !pressed;

    public float GetActionStrength(StringName action, bool exactMatch = false)
        => InputMap.EventMatches(this, action, exactMatch, out bool pressed, out float strength) && pressed ? strength : 0f;

    /// <summary>Whether this event is the same input as <paramref name="event"/> (the key, the button...).</summary>
    public bool IsMatch(InputEvent @event, bool exactMatch = true) => MatchesPattern(@event, exactMatch, out _, out _);

    /// <summary>Whether this event (as it happened) is the input that <paramref name="pattern"/> describes.</summary>
    internal virtual bool MatchesPattern(InputEvent pattern, bool exactMatch, out bool pressed, out float strength)
    {
        pressed = false;
        strength = 0;
        return false;
    }

    /// <summary>
    /// Always false in this stub; in Godot, an InputEventMouseMotion merges a following motion
    /// event with the same modifiers and buttons into itself and returns true.
    /// </summary>
    public bool Accumulate(InputEvent withEvent) => false;

    public virtual InputEvent XformedBy(Transform2D xform, Vector2? localOfs = null) => this;

    /// <summary>A copy of this event (kept apart so a control's local position does not change the caller's).</summary>
    internal InputEvent Copy() => (InputEvent)DuplicateCore();
}

public partial class InputEventFromWindow : InputEvent
{
    public long WindowId { get; set; }
    public void SetWindowId(long id) => WindowId = id;
    public long GetWindowId() => WindowId;
}

public partial class InputEventWithModifiers : InputEventFromWindow
{
    public bool CommandOrControlAutoremap { get; set; }
    public bool AltPressed { get; set; }
    public bool ShiftPressed { get; set; }
    public bool CtrlPressed { get; set; }
    public bool MetaPressed { get; set; }

    /// <summary>
    /// True for either key in this stub, unlike Godot, which checks Meta on Apple platforms and
    /// Ctrl on the others.
    /// </summary>
    public bool IsCommandOrControlPressed() => CtrlPressed || MetaPressed;
    public void SetCommandOrControlAutoremap(bool enable) => CommandOrControlAutoremap = enable;
    public bool IsCommandOrControlAutoremap() => CommandOrControlAutoremap;
    public void SetAltPressed(bool pressed) => AltPressed = pressed;
    public bool IsAltPressed() => AltPressed;
    public void SetShiftPressed(bool pressed) => ShiftPressed = pressed;
    public bool IsShiftPressed() => ShiftPressed;
    public void SetCtrlPressed(bool pressed) => CtrlPressed = pressed;
    public bool IsCtrlPressed() => CtrlPressed;
    public void SetMetaPressed(bool pressed) => MetaPressed = pressed;
    public bool IsMetaPressed() => MetaPressed;

    public KeyModifierMask GetModifiersMask()
    {
        KeyModifierMask m = 0;
        if (ShiftPressed) m |= KeyModifierMask.MaskShift;
        if (AltPressed) m |= KeyModifierMask.MaskAlt;
        if (CtrlPressed) m |= KeyModifierMask.MaskCtrl;
        if (MetaPressed) m |= KeyModifierMask.MaskMeta;
        return m;
    }

    internal bool ModifiersMatch(InputEventWithModifiers pattern, bool exact)
    {
        var mine = GetModifiersMask();
        var theirs = pattern.GetModifiersMask();
        return exact ? mine == theirs : (mine & theirs) == theirs;
    }
}

public partial class InputEventKey : InputEventWithModifiers
{
    public bool Pressed { get; set; }
    public Key Keycode { get; set; }
    public Key PhysicalKeycode { get; set; }
    public Key KeyLabel { get; set; }
    public long Unicode { get; set; }
    public KeyLocation Location { get; set; }
    public bool Echo { get; set; }

    public void SetPressed(bool pressed) => Pressed = pressed;
    public void SetKeycode(Key keycode) => Keycode = keycode;
    public Key GetKeycode() => Keycode;
    public void SetPhysicalKeycode(Key physicalKeycode) => PhysicalKeycode = physicalKeycode;
    public Key GetPhysicalKeycode() => PhysicalKeycode;
    public void SetKeyLabel(Key keyLabel) => KeyLabel = keyLabel;
    public Key GetKeyLabel() => KeyLabel;
    public void SetUnicode(long unicode) => Unicode = unicode;
    public long GetUnicode() => Unicode;
    public void SetLocation(KeyLocation location) => Location = location;
    public KeyLocation GetLocation() => Location;
    public void SetEcho(bool echo) => Echo = echo;

    public override bool IsPressed() => Pressed;
    public override bool IsEcho() => Echo;
    public override bool IsActionType() => true;

    private Key Mods()
    {
        Key k = 0;
        if (ShiftPressed) k |= (Key)KeyModifierMask.MaskShift;
        if (AltPressed) k |= (Key)KeyModifierMask.MaskAlt;
        if (CtrlPressed) k |= (Key)KeyModifierMask.MaskCtrl;
        if (MetaPressed) k |= (Key)KeyModifierMask.MaskMeta;
        return k;
    }

    public Key GetKeycodeWithModifiers() => Keycode | Mods();
    public Key GetPhysicalKeycodeWithModifiers() => PhysicalKeycode | Mods();
    public Key GetKeyLabelWithModifiers() => KeyLabel | Mods();
    public string AsTextKeycode() => OS.GetKeycodeString(GetKeycodeWithModifiers());
    public string AsTextPhysicalKeycode() => OS.GetKeycodeString(GetPhysicalKeycodeWithModifiers());
    public string AsTextKeyLabel() => OS.GetKeycodeString(GetKeyLabelWithModifiers());
    public string AsTextLocation() => Location.ToString();
    public override string AsText() => AsTextKeycode();

    internal override bool MatchesPattern(InputEvent pattern, bool exactMatch, out bool pressed, out float strength)
    {
        pressed = Pressed;
        strength = Pressed ? 1f : 0f;
        if (pattern is not InputEventKey k) return false;
        bool keyMatch;
        if (k.Keycode != Key.None) keyMatch = Keycode == k.Keycode;
        else if (k.PhysicalKeycode != Key.None) keyMatch = (PhysicalKeycode != Key.None ? PhysicalKeycode : Keycode) == k.PhysicalKeycode;
        else if (k.KeyLabel != Key.None) keyMatch = (KeyLabel != Key.None ? KeyLabel : Keycode) == k.KeyLabel;
        else keyMatch = false;
        return keyMatch && ModifiersMatch(k, exactMatch);
    }
}

public partial class InputEventMouse : InputEventWithModifiers
{
    public MouseButtonMask ButtonMask { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 GlobalPosition { get; set; }

    public void SetButtonMask(MouseButtonMask buttonMask) => ButtonMask = buttonMask;
    public MouseButtonMask GetButtonMask() => ButtonMask;
    public void SetPosition(Vector2 position) => Position = position;
    public Vector2 GetPosition() => Position;
    public void SetGlobalPosition(Vector2 globalPosition) => GlobalPosition = globalPosition;
    public Vector2 GetGlobalPosition() => GlobalPosition;

    public override InputEvent XformedBy(Transform2D xform, Vector2? localOfs = null)
    {
        var e = (InputEventMouse)Copy();
        e.Position = xform * (Position + (localOfs ?? Vector2.Zero));
        return e;
    }
}

public partial class InputEventMouseButton : InputEventMouse
{
    public float Factor { get; set; } = 1;
    public MouseButton ButtonIndex { get; set; }
    public bool Canceled { get; set; }
    public bool Pressed { get; set; }
    public bool DoubleClick { get; set; }

    public void SetFactor(float factor) => Factor = factor;
    public float GetFactor() => Factor;
    public void SetButtonIndex(MouseButton buttonIndex) => ButtonIndex = buttonIndex;
    public MouseButton GetButtonIndex() => ButtonIndex;
    public void SetPressed(bool pressed) => Pressed = pressed;
    public void SetCanceled(bool canceled) => Canceled = canceled;
    public void SetDoubleClick(bool doubleClick) => DoubleClick = doubleClick;
    public bool IsDoubleClick() => DoubleClick;

    public override bool IsPressed() => Pressed;
    public override bool IsCanceled() => Canceled;
    public override bool IsActionType() => true;
    public override string AsText() => $"{ButtonIndex} Mouse Button";

    internal override bool MatchesPattern(InputEvent pattern, bool exactMatch, out bool pressed, out float strength)
    {
        pressed = Pressed;
        strength = Pressed ? 1f : 0f;
        return pattern is InputEventMouseButton mb && mb.ButtonIndex == ButtonIndex && ModifiersMatch(mb, exactMatch);
    }
}

public partial class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Tilt { get; set; }
    public float Pressure { get; set; }
    public bool PenInverted { get; set; }
    public Vector2 Relative { get; set; }
    public Vector2 ScreenRelative { get; set; }
    public Vector2 Velocity { get; set; }
    public Vector2 ScreenVelocity { get; set; }

    public void SetRelative(Vector2 relative) => Relative = relative;
    public Vector2 GetRelative() => Relative;
    public void SetVelocity(Vector2 velocity) => Velocity = velocity;
    public Vector2 GetVelocity() => Velocity;
    public override string AsText() => $"InputEventMouseMotion: position={Position}, relative={Relative}";

    public override InputEvent XformedBy(Transform2D xform, Vector2? localOfs = null)
    {
        var e = (InputEventMouseMotion)base.XformedBy(xform, localOfs);
        e.Relative = xform.BasisXform(Relative);
        e.Velocity = xform.BasisXform(Velocity);
        return e;
    }
}

public partial class InputEventScreenTouch : InputEventFromWindow
{
    public int Index { get; set; }
    public Vector2 Position { get; set; }
    public bool Canceled { get; set; }
    public bool Pressed { get; set; }
    public bool DoubleTap { get; set; }

    public void SetIndex(int index) => Index = index;
    public int GetIndex() => Index;
    public void SetPosition(Vector2 position) => Position = position;
    public Vector2 GetPosition() => Position;
    public void SetPressed(bool pressed) => Pressed = pressed;
    public void SetCanceled(bool canceled) => Canceled = canceled;
    public void SetDoubleTap(bool doubleTap) => DoubleTap = doubleTap;
    public bool IsDoubleTap() => DoubleTap;
    public override bool IsPressed() => Pressed;
    public override bool IsCanceled() => Canceled;

    public override InputEvent XformedBy(Transform2D xform, Vector2? localOfs = null)
    {
        var e = (InputEventScreenTouch)Copy();
        e.Position = xform * (Position + (localOfs ?? Vector2.Zero));
        return e;
    }
}

public partial class InputEventScreenDrag : InputEventFromWindow
{
    public int Index { get; set; }
    public Vector2 Tilt { get; set; }
    public float Pressure { get; set; }
    public bool PenInverted { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 Relative { get; set; }
    public Vector2 ScreenRelative { get; set; }
    public Vector2 Velocity { get; set; }
    public Vector2 ScreenVelocity { get; set; }

    public void SetIndex(int index) => Index = index;
    public int GetIndex() => Index;
    public void SetPosition(Vector2 position) => Position = position;
    public Vector2 GetPosition() => Position;
    public void SetRelative(Vector2 relative) => Relative = relative;
    public Vector2 GetRelative() => Relative;

    public override InputEvent XformedBy(Transform2D xform, Vector2? localOfs = null)
    {
        var e = (InputEventScreenDrag)Copy();
        e.Position = xform * (Position + (localOfs ?? Vector2.Zero));
        e.Relative = xform.BasisXform(Relative);
        e.Velocity = xform.BasisXform(Velocity);
        return e;
    }
}

public partial class InputEventGesture : InputEventWithModifiers
{
    public Vector2 Position { get; set; }
    public void SetPosition(Vector2 position) => Position = position;
    public Vector2 GetPosition() => Position;

    public override InputEvent XformedBy(Transform2D xform, Vector2? localOfs = null)
    {
        var e = (InputEventGesture)Copy();
        e.Position = xform * (Position + (localOfs ?? Vector2.Zero));
        return e;
    }
}

public partial class InputEventPanGesture : InputEventGesture
{
    public Vector2 Delta { get; set; }
    public void SetDelta(Vector2 delta) => Delta = delta;
    public Vector2 GetDelta() => Delta;
}

public partial class InputEventMagnifyGesture : InputEventGesture
{
    public float Factor { get; set; } = 1;
    public void SetFactor(float factor) => Factor = factor;
    public float GetFactor() => Factor;
}

public partial class InputEventJoypadButton : InputEvent
{
    public JoyButton ButtonIndex { get; set; }
    public float Pressure { get; set; }
    public bool Pressed { get; set; }

    public void SetButtonIndex(JoyButton buttonIndex) => ButtonIndex = buttonIndex;
    public JoyButton GetButtonIndex() => ButtonIndex;
    public void SetPressed(bool pressed) => Pressed = pressed;
    public override bool IsPressed() => Pressed;
    public override bool IsActionType() => true;
    public override string AsText() => $"Joypad Button {(long)ButtonIndex}";

    internal override bool MatchesPattern(InputEvent pattern, bool exactMatch, out bool pressed, out float strength)
    {
        pressed = Pressed;
        strength = Pressed ? 1f : 0f;
        return pattern is InputEventJoypadButton jb && jb.ButtonIndex == ButtonIndex;
    }
}

public partial class InputEventJoypadMotion : InputEvent
{
    public JoyAxis Axis { get; set; }
    public float AxisValue { get; set; }

    public void SetAxis(JoyAxis axis) => Axis = axis;
    public JoyAxis GetAxis() => Axis;
    public void SetAxisValue(float axisValue) => AxisValue = axisValue;
    public float GetAxisValue() => AxisValue;
    public override bool IsPressed() => Math.Abs(AxisValue) >= 0.5f;
    public override bool IsActionType() => true;

    internal override bool MatchesPattern(InputEvent pattern, bool exactMatch, out bool pressed, out float strength)
    {
        pressed = false;
        strength = 0;
        if (pattern is not InputEventJoypadMotion jm || jm.Axis != Axis) return false;
        bool sameSide = Math.Sign(AxisValue) == Math.Sign(jm.AxisValue) || AxisValue == 0;
        if (!sameSide) return false;
        // Strength is the raw axis value and the press threshold is fixed at 0.5 in this stub;
        // Godot measures both against the action's deadzone, rescaling strength from the deadzone
        // up to 1.
        strength = Math.Abs(AxisValue);
        pressed = strength >= 0.5f;
        return true;
    }
}

public partial class InputEventAction : InputEvent
{
    public StringName Action { get; set; } = new();
    public bool Pressed { get; set; }
    public float Strength { get; set; } = 1;
    public int EventIndex { get; set; } = -1;

    public void SetAction(StringName action) => Action = action;
    public StringName GetAction() => Action;
    public void SetPressed(bool pressed) => Pressed = pressed;
    public void SetStrength(float strength) => Strength = strength;
    public float GetStrength() => Strength;
    public override bool IsPressed() => Pressed;
    public override bool IsActionType() => true;

    internal override bool MatchesPattern(InputEvent pattern, bool exactMatch, out bool pressed, out float strength)
    {
        pressed = Pressed;
        strength = Pressed ? Strength : 0f;
        return pattern is InputEventAction a && a.Action == Action;
    }
}

public partial class InputEventShortcut : InputEvent
{
    public Shortcut? Shortcut { get; set; }
}

/// <summary>A set of events that trigger one thing.</summary>
public partial class Shortcut : Resource
{
    public Collections.Array Events { get; set; } = new();
    public bool HasValidEvent() => Events.Count > 0;
    /// <summary>
    /// Godot also returns true when the event is an InputEventShortcut holding this very Shortcut;
    /// this stub only compares the event against Events.
    /// </summary>
    public bool MatchesEvent(InputEvent @event)
    {
        foreach (var v in Events)
            if (v.Obj is InputEvent e && @event.IsMatch(e, false)) return true;
        return false;
    }
    public string GetAsText() => Events.Count > 0 && Events[0].Obj is InputEvent e ? e.AsText() : "";
}
