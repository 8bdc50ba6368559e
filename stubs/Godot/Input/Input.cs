// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: the Input singleton
// (key, mouse and action state from the events pushed to the root viewport; haptics accepted and ignored).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public static partial class Input
{
    public enum MouseModeEnum : long { Visible = 0, Hidden = 1, Captured = 2, Confined = 3, ConfinedHidden = 4, Max = 5 }
    public enum CursorShape : long { Arrow = 0, Ibeam = 1, PointingHand = 2, Cross = 3, Wait = 4, Busy = 5, Drag = 6, CanDrop = 7, Forbidden = 8, Vsize = 9, Hsize = 10, Bdiagsize = 11, Fdiagsize = 12, Move = 13, Vsplit = 14, Hsplit = 15, Help = 16 }

    public delegate void JoyConnectionChangedEventHandler(long device, bool connected);

    private static readonly HashSet<Key> Keys = new();
    private static readonly HashSet<Key> PhysicalKeys = new();
    private static readonly Dictionary<string, (bool Pressed, float Strength, long Frame)> ActionState = new();
    private static readonly Dictionary<string, long> ReleasedFrame = new();
    private static readonly Queue<InputEvent> Parsed = new();
    private static MouseButtonMask _mouseMask;
    private static long _frame;

    public static MouseModeEnum MouseMode { get; set; }
    public static bool UseAccumulatedInput { get; set; } = true;
    public static bool EmulateMouseFromTouch { get; set; } = true;
    public static bool EmulateTouchFromMouse { get; set; }

    /// <summary>Called by the tree at the start of each frame: events parsed by the game reach the viewport now.</summary>
    internal static void BeginFrame()
    {
        _frame++;
        while (Parsed.Count > 0)
        {
            var e = Parsed.Dequeue();
            SceneTree.Current?.Root.PushInput(e);
        }
    }

    /// <summary>Keeps the state of keys, buttons and actions from an event the viewport receives.</summary>
    internal static void Record(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventKey k:
                if (k.Pressed) { Keys.Add(k.Keycode); PhysicalKeys.Add(k.PhysicalKeycode); }
                else { Keys.Remove(k.Keycode); PhysicalKeys.Remove(k.PhysicalKeycode); }
                break;
            case InputEventMouseButton mb:
                var bit = (MouseButtonMask)(1L << ((int)mb.ButtonIndex - 1));
                _mouseMask = mb.Pressed ? _mouseMask | bit : _mouseMask & ~bit;
                break;
        }
        if (@event.IsEcho()) return;
        foreach (var action in InputMap.ActionsOf(@event).ToList())
        {
            InputMap.EventMatches(@event, action, false, out bool pressed, out float strength);
            bool was = ActionState.TryGetValue(action, out var st) && st.Pressed;
            if (pressed && !was) ActionState[action] = (true, strength, _frame);
            else if (!pressed && was) { ActionState[action] = (false, 0, st.Frame); ReleasedFrame[action] = _frame; }
        }
    }

    public static bool IsAnythingPressed() => Keys.Count > 0 || _mouseMask != 0 || ActionState.Values.Any(s => s.Pressed);
    public static bool IsKeyPressed(Key keycode) => Keys.Contains(keycode);
    public static bool IsPhysicalKeyPressed(Key keycode) => PhysicalKeys.Contains(keycode);
    /// <summary>
    /// Looks in the keycode set in this stub, unlike Godot, which tracks pressed key labels
    /// separately from keycodes.
    /// </summary>
    public static bool IsKeyLabelPressed(Key keycode) => Keys.Contains(keycode);
    public static bool IsMouseButtonPressed(MouseButton button) => (_mouseMask & (MouseButtonMask)(1L << ((int)button - 1))) != 0;
    /// <summary>
    /// Always false in this stub, unlike Godot, which reports the button state of connected
    /// joypads.
    /// </summary>
    public static bool IsJoyButtonPressed(int device, JoyButton button) => false;
    public static MouseButtonMask GetMouseButtonMask() => _mouseMask;

    public static bool IsActionPressed(StringName action, bool exactMatch = false) => ActionState.TryGetValue(action, out var s) && s.Pressed;
    public static bool IsActionJustPressed(StringName action, bool exactMatch = false) => ActionState.TryGetValue(action, out var s) && s.Pressed && s.Frame == _frame;
    public static bool IsActionJustReleased(StringName action, bool exactMatch = false) => ReleasedFrame.TryGetValue(action, out var f) && f == _frame && !IsActionPressed(action);
    public static float GetActionStrength(StringName action, bool exactMatch = false) => ActionState.TryGetValue(action, out var s) && s.Pressed ? s.Strength : 0;
    public static float GetActionRawStrength(StringName action, bool exactMatch = false) => GetActionStrength(action);
    public static float GetAxis(StringName negativeAction, StringName positiveAction) => GetActionStrength(positiveAction) - GetActionStrength(negativeAction);
    /// <summary>
    /// The deadzone argument is ignored in this stub; Godot applies it (or the average of the four
    /// actions' own deadzones when it is negative), returns zero below it and rescales the length
    /// above it.
    /// </summary>
    public static Vector2 GetVector(StringName negativeX, StringName positiveX, StringName negativeY, StringName positiveY, float deadzone = -1f)
    {
        var v = new Vector2(GetAxis(negativeX, positiveX), GetAxis(negativeY, positiveY));
        return v.LimitLength(1f);
    }

    /// <summary>
    /// Queued and applied only when BeginFrame pushes it through the viewport in this stub, unlike
    /// Godot, whose ActionPress changes the action state at once without sending an event.
    /// </summary>
    public static void ActionPress(StringName action, float strength = 1f) => Parsed.Enqueue(new InputEventAction { Action = action, Pressed = true, Strength = strength });
    public static void ActionRelease(StringName action) => Parsed.Enqueue(new InputEventAction { Action = action, Pressed = false });

    /// <summary>Feeds an event as if it came from a device; it reaches the viewport at the next frame.</summary>
    public static void ParseInputEvent(InputEvent @event) => Parsed.Enqueue(@event);
    public static void FlushBufferedEvents() => BeginFrame();

    public static Vector2 GetLastMouseVelocity() => Vector2.Zero;
    public static Vector2 GetLastMouseScreenVelocity() => Vector2.Zero;
    public static void WarpMouse(Vector2 position) { }
    public static void SetDefaultCursorShape(CursorShape shape = CursorShape.Arrow) { }
    public static CursorShape GetCurrentCursorShape() => CursorShape.Arrow;
    public static void SetCustomMouseCursor(Resource? image, CursorShape shape = CursorShape.Arrow, Vector2? hotspot = null) { }

    public static void VibrateHandheld(int durationMs = 500, float amplitude = -1f) { }
    public static void StartJoyVibration(int device, float weakMagnitude, float strongMagnitude, float duration = 0f) { }
    public static void StopJoyVibration(int device) { }
    public static Collections.Array<int> GetConnectedJoypads() => new();
    public static string GetJoyName(int device) => "";
    public static bool IsJoyKnown(int device) => false;
    public static float GetJoyAxis(int device, JoyAxis axis) => 0;
    public static Vector3 GetAccelerometer() => Vector3.Zero;
    public static Vector3 GetGravity() => Vector3.Zero;
    public static Vector3 GetGyroscope() => Vector3.Zero;
    public static Vector3 GetMagnetometer() => Vector3.Zero;
}
