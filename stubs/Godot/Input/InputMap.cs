// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: InputMap (Godot's
// default ui_* actions plus the [input] section of project.godot).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public static partial class InputMap
{
    private sealed class ActionDef
    {
        public float Deadzone = 0.5f;
        public readonly List<InputEvent> Events = new();
    }

    private static Dictionary<string, ActionDef>? _actions;

    private static Dictionary<string, ActionDef> Actions
    {
        get
        {
            if (_actions == null)
            {
                _actions = new Dictionary<string, ActionDef>();
                AddDefaults();
                LoadFromProjectSettings();
            }
            return _actions;
        }
    }

    private static InputEventKey K(Key key, bool shift = false, bool ctrl = false) => new() { Keycode = key, ShiftPressed = shift, CtrlPressed = ctrl };
    private static InputEventJoypadButton J(JoyButton b) => new() { ButtonIndex = b };
    private static InputEventJoypadMotion M(JoyAxis axis, float value) => new() { Axis = axis, AxisValue = value };

    private static void Def(string name, params InputEvent[] events)
    {
        var a = new ActionDef();
        a.Events.AddRange(events);
        _actions![name] = a;
    }

    /// <summary>Godot's built-in ui_* actions.</summary>
    private static void AddDefaults()
    {
        Def("ui_accept", K(Key.Enter), K(Key.KpEnter), K(Key.Space), J(JoyButton.A));
        Def("ui_select", K(Key.Space), J(JoyButton.Y));
        Def("ui_cancel", K(Key.Escape), J(JoyButton.B));
        Def("ui_focus_next", K(Key.Tab));
        Def("ui_focus_prev", K(Key.Tab, shift: true));
        Def("ui_left", K(Key.Left), J(JoyButton.DpadLeft), M(JoyAxis.LeftX, -1));
        Def("ui_right", K(Key.Right), J(JoyButton.DpadRight), M(JoyAxis.LeftX, 1));
        Def("ui_up", K(Key.Up), J(JoyButton.DpadUp), M(JoyAxis.LeftY, -1));
        Def("ui_down", K(Key.Down), J(JoyButton.DpadDown), M(JoyAxis.LeftY, 1));
        Def("ui_page_up", K(Key.Pageup));
        Def("ui_page_down", K(Key.Pagedown));
        Def("ui_home", K(Key.Home));
        Def("ui_end", K(Key.End));
        Def("ui_cut", K(Key.X, ctrl: true), K(Key.Delete, shift: true));
        Def("ui_copy", K(Key.C, ctrl: true), K(Key.Insert, ctrl: true));
        Def("ui_paste", K(Key.V, ctrl: true), K(Key.Insert, shift: true));
        Def("ui_undo", K(Key.Z, ctrl: true));
        Def("ui_redo", K(Key.Z, shift: true, ctrl: true), K(Key.Y, ctrl: true));
        Def("ui_menu", K(Key.Menu));
        Def("ui_text_submit", K(Key.Enter), K(Key.KpEnter));
        Def("ui_text_newline", K(Key.Enter), K(Key.KpEnter));
        Def("ui_text_backspace", K(Key.Backspace));
        Def("ui_text_delete", K(Key.Delete));
        Def("ui_text_caret_left", K(Key.Left));
        Def("ui_text_caret_right", K(Key.Right));
        Def("ui_text_caret_up", K(Key.Up));
        Def("ui_text_caret_down", K(Key.Down));
        Def("ui_text_caret_line_start", K(Key.Home));
        Def("ui_text_caret_line_end", K(Key.End));
        Def("ui_text_select_all", K(Key.A, ctrl: true));
        Def("ui_text_indent", K(Key.Tab));
    }

    /// <summary>Actions written in project.godot as <c>name={"deadzone": 0.5, "events": [Object(InputEventKey, ...)]}</c>.</summary>
    private static void LoadFromProjectSettings()
    {
        foreach (var (key, value) in ProjectSettings.Section("input"))
        {
            if (value.Obj is not Collections.Dictionary d) continue;
            var a = new ActionDef();
            if (d.TryGetValue("deadzone", out var dz)) a.Deadzone = dz.AsSingle();
            if (d.TryGetValue("events", out var evs))
                foreach (var e in evs.AsGodotArray())
                    if (e.Obj is InputEvent ie) a.Events.Add(ie);
            _actions![key] = a;
        }
    }

    public static bool HasAction(StringName action) => Actions.ContainsKey(action);
    public static Collections.Array<StringName> GetActions() => new(Actions.Keys.Select(k => new StringName(k)));
    public static void AddAction(StringName action, float deadzone = 0.2f)
    {
        // A name that is already present keeps its old deadzone and events here, with no message.
        // Godot instead pushes an error saying the InputMap already has the action.
        if (!Actions.ContainsKey(action)) Actions[action] = new ActionDef { Deadzone = deadzone };
    }
    /// <summary>
    /// Erasing a missing action does nothing here. Godot pushes an error naming the unknown action.
    /// </summary>
    public static void EraseAction(StringName action) => Actions.Remove(action);
    /// <summary>
    /// A missing action passes silently here, and also in ActionGetDeadzone and ActionHasEvent,
    /// which give 0 and false. Godot pushes an error in each of these cases first.
    /// </summary>
    public static void ActionSetDeadzone(StringName action, float deadzone) { if (Actions.TryGetValue(action, out var a)) a.Deadzone = deadzone; }
    public static float ActionGetDeadzone(StringName action) => Actions.TryGetValue(action, out var a) ? a.Deadzone : 0;
    public static void ActionAddEvent(StringName action, InputEvent @event)
    {
        if (Actions.TryGetValue(action, out var a)) a.Events.Add(@event);
        else GD.PushError($"Request for nonexistent InputMap action '{action}'.");
    }
    public static bool ActionHasEvent(StringName action, InputEvent @event)
        => Actions.TryGetValue(action, out var a) && a.Events.Any(e => @event.IsMatch(e, true));
    public static void ActionEraseEvent(StringName action, InputEvent @event)
    {
        // Every matching event is removed here. Godot removes only the first match, and releases
        // the action if it is pressed at that moment. A missing action also passes silently here,
        // where Godot raises an error.
        if (Actions.TryGetValue(action, out var a)) a.Events.RemoveAll(e => @event.IsMatch(e, true));
    }
    public static void ActionEraseEvents(StringName action) { if (Actions.TryGetValue(action, out var a)) a.Events.Clear(); }
    public static Collections.Array<InputEvent> ActionGetEvents(StringName action)
        => new(Actions.TryGetValue(action, out var a) ? a.Events : new List<InputEvent>());
    public static bool EventIsAction(InputEvent @event, StringName action, bool exactMatch = false)
        => EventMatches(@event, action, exactMatch, out _, out _);
    public static void LoadFromProjectSettingsAgain() { _actions = null; }

    /// <summary>Whether the event is one of the action's inputs, and if so whether it presses it and how hard.</summary>
    internal static bool EventMatches(InputEvent @event, StringName action, bool exactMatch, out bool pressed, out float strength)
    {
        pressed = false;
        strength = 0;
        if (@event is InputEventAction ia)
        {
            if (ia.Action != action) return false;
            pressed = ia.Pressed;
            strength = ia.Pressed ? ia.Strength : 0;
            return true;
        }
        if (!Actions.TryGetValue(action, out var def))
        {
            GD.PushError($"The InputMap action \"{action}\" doesn't exist.");
            return false;
        }
        foreach (var pattern in def.Events)
        {
            if (@event.MatchesPattern(pattern, exactMatch, out pressed, out strength))
            {
                if (@event is InputEventJoypadMotion) pressed = strength >= def.Deadzone;
                return true;
            }
        }
        return false;
    }

    internal static IEnumerable<string> ActionsOf(InputEvent @event)
    {
        foreach (var kv in Actions)
            foreach (var pattern in kv.Value.Events)
                if (@event.MatchesPattern(pattern, false, out _, out _)) { yield return kv.Key; break; }
    }
}
