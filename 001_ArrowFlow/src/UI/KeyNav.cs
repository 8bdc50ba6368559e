/*
 * Draws a keyboard/gamepad cursor over a modal panel's buttons and turns direction, fire and back
 * actions into button presses. The static `_keysLast` flag records which kind of device was used
 * last, so a panel opened after key input shows its cursor at once. `_UnhandledInput` tracks held
 * directions and steps the index. `_Process` animates the pulse and runs auto-repeat. `_Draw`
 * outlines the highlighted button with four corner brackets from `BoardCursor` helpers. Any
 * pointer input hides the cursor and stops processing.
 */
using System;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>Gamepad/keyboard-only cursor for a modal panel. Inert under mouse.</summary>
public partial class KeyNav : Control
{
    public KeyNav(bool vertical, Button cancel, params Button[] buttons)
    {
        _vertical = vertical;
        _cancel = cancel;
        _buttons = buttons;
        Name = nameof(KeyNav);
    }

    /// <summary>Armed by any pressed key or joypad button, or by motion
    /// crossing the deadzone; pointer input clears it.</summary>
    private static bool _keysLast;

    /// <summary>
    /// Pointer input is checked first so it always clears the flag. Only presses and axis motion of
    /// at least 0.5 set it; releases and small stick drift leave it unchanged.
    /// </summary>
    internal static void NoteInput(InputEvent e)
    {
        if (BoardCursor.IsPointerInput(e)) { _keysLast = false; return; }
        if (e is InputEventKey { Pressed: true } or InputEventJoypadButton { Pressed: true }
            || e is InputEventJoypadMotion m && Mathf.Abs(m.AxisValue) >= 0.5f)
            _keysLast = true;
    }

    private const float Outset = 10f;

    private readonly Button[] _buttons;
    private readonly bool _vertical;
    private readonly Button _cancel;
    /// <summary>
    /// One flag per direction, indexed by casting 0..3 to `Direction`.
    /// </summary>
    private readonly bool[] _held = new bool[4]; // by Direction
    /// <summary>
    /// Reused buffer that `CornerPoints` fills for each corner, so drawing allocates nothing.
    /// </summary>
    private readonly Vector2[] _corner = new Vector2[3];

    private int _index;
    private ulong _openedAt;
    private Direction? _repeatDir;
    private double _repeatIn;
    private double _pulse;
    private double _snapLeft;

    internal bool Shown { get; private set; }
    /// <summary>
    /// Null when the panel has no buttons; `_index` then stays 0.
    /// </summary>
    internal Button Highlighted => _buttons.Length > 0 ? _buttons[_index] : null;

    internal double Pulse => _pulse;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        _openedAt = ModalKeys.Now();
        // Without focus, only this cursor highlights the buttons.
        foreach (var b in _buttons) b.FocusMode = FocusModeEnum.None;
        // Reveal immediately if keys were used last; otherwise keep processing off until a key
        // input calls `Reveal`.
        if (_keysLast) Reveal(); else SetProcess(false);
    }

    // Tracks the input device; pointer input hides the brackets.
    public override void _Input(InputEvent @event)
    {
        NoteInput(@event);
        if (BoardCursor.IsPointerInput(@event)) HideBrackets();
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Held directions are dropped while covered, so auto-repeat can't resume when the panel
        // becomes uncovered.
        if (Covered()) { ClearHeld(); return; }
        // Releases are handled before presses, so `EndHold` can pick a still-held direction before
        // any new hold starts.
        for (var i = 0; i < _held.Length; i++)
            if (@event.IsActionReleased(BoardCursor.ActionFor((Direction)i), true)) EndHold((Direction)i);
        var pressedDir = false;
        for (var i = 0; i < _held.Length; i++)
            if (@event.IsActionPressed(BoardCursor.ActionFor((Direction)i), false, true))
            { pressedDir = true; if (!_held[i]) BeginHold((Direction)i); }
        if (pressedDir)
        {
            Consume();
            return;
        }
        // A fire press while hidden only reveals the cursor. Once shown, fire activates the
        // highlighted button, but only after the grace period.
        if (@event.IsActionPressed("af_fire", false, true)) { Consume(); if (!Shown) Reveal(); else if (PastGrace()) Press(Highlighted); }
        else if (_cancel != null && @event.IsActionPressed("af_back", false, true)) { Consume(); if (PastGrace()) Press(_cancel); }
    }

    /// KeyNav owns its actions the instant one is pressed: consumed before the
    /// grace check, so the keypress that OPENED a modal can't leak past it.
    private void Consume() => GetViewport().SetInputAsHandled();

    /// <summary>
    /// For example, with `_openedAt` at 1000, a press at 1200 ms is ignored and one at 1250 ms is
    /// accepted.
    /// </summary>
    private bool PastGrace() => Time.GetTicksMsec() >= _openedAt + 250ul;

    /// Signal-path activation — no InjectAction synthesis needed.
    private static void Press(Button b)
    {
        if (b != null && !b.Disabled && GodotObject.IsInstanceValid(b)) b.EmitSignal(BaseButton.SignalName.Pressed);
    }

    private bool Covered()
    {
        // Later siblings draw above this node, so a visible one that stops the mouse counts as
        // covering the panel.
        if (!IsVisibleInTree() || ShopPanel.IsOpen) return true;
        foreach (Node c in GetParent().GetChildren().Skip(GetIndex() + 1))
            if (c is Control { Visible: true, MouseFilter: MouseFilterEnum.Stop }) return true;
        return false;
    }

    /// <summary>Flat indexed list is already visual top-to-bottom /
    /// left-to-right order, so four ring directions become a dumb step.</summary>
    private void Step(Direction dir)
    {
        var d = _vertical
            ? dir switch
            {
                Direction.Up => -1,
                Direction.Down => 1,
                _ => 0,
            }
            : dir switch
            {
                Direction.Right => 1,
                Direction.Left => -1,
                _ => 0,
            };
        // With 3 buttons at index 2, Down gives 3, which is clamped to 2, so the method returns
        // without redrawing. With no buttons the upper bound is `Max(0, -1) = 0`.
        var next = Math.Clamp(_index + d, 0, Math.Max(0, _buttons.Length - 1));
        if (next == _index) return;
        _index = next;
        _snapLeft = 0.12;
        QueueRedraw();
    }

    private void BeginHold(Direction dir)
    {
        _held[(int)dir] = true;
        _repeatDir = dir;
        // A fresh hold waits 0.35 s before auto-repeat starts.
        _repeatIn = 0.35;
        // The first direction press while hidden only reveals the cursor and does not move it.
        if (!Shown) { Reveal(); return; }
        Step(dir);
    }

    private void EndHold(Direction dir)
    {
        _held[(int)dir] = false;
        if (_repeatDir != dir) return;
        _repeatDir = null;
        // Repeat falls back to the highest-index direction still held, and the delay restarts.
        for (var i = 0; i < _held.Length; i++)
            if (_held[i]) _repeatDir = (Direction)i;
        _repeatIn = 0.35;
    }

    private void ClearHeld()
    {
        Array.Clear(_held);
        _repeatDir = null;
    }

    private void Reveal()
    {
        Shown = true;
        _snapLeft = 0.12;
        SetProcess(true);
        QueueRedraw();
    }

    private void HideBrackets()
    {
        if (!Shown) return;
        Shown = false;
        ClearHeld();
        SetProcess(false);
        QueueRedraw();
    }

    // Drop held directions when the application loses focus, since their
    // releases will never arrive.
    public override void _Notification(int what)
    {
        if (what == NotificationApplicationFocusOut) ClearHeld();
    }

    public override void _Process(double delta)
    {
        if (!Shown) return;
        var reduced = MotionSettings.ReducedMotion;
        if (!reduced)
        {
            // The pulse phase cycles through 0 to 1.6 s.
            _pulse = (_pulse + delta) % 1.6f;
            _snapLeft = Math.Max(0, _snapLeft - delta);
        }
        // When reduced motion turns on, one more redraw runs, then redraws stop until motion
        // resumes.
        if (!reduced || !_wasCalm) QueueRedraw();
        _wasCalm = reduced;
        // Jump while held: repeat every 140 ms after a 350 ms delay.
        if (_repeatDir is not { } held) return;
        _repeatIn -= delta;
        // A loop, so long frames still repeat correctly: with `_repeatIn` at 0.05 and a delta of
        // 0.3, the value goes -0.25, then -0.11, then 0.03, which is two steps.
        while (_repeatIn <= 0) { Step(held); _repeatIn += 0.14; }
    }

    private bool _wasCalm;

    public override void _Draw()
    {
        if (!Shown || Highlighted is not { } btn || !btn.IsVisibleInTree()) return;
        // The button rectangle is converted into this control's local coordinates.
        var rect = new Rect2(btn.GlobalPosition - GlobalPosition, btn.Size);
        var unit = rect.Size.Y;
        // Growth is the bracket scale above 1, times half the button height.
        var grow = (BoardCursor.BracketScale(_pulse, _snapLeft) - 1f) * unit * 0.5f;
        var edgePad = rect.Size * 0.5f + new Vector2(Outset + grow, Outset + grow);
        var col = BoardCursor.BracketColor(_pulse);
        var lineW = unit * 0.06f;
        var arm = unit * 0.22f;
        for (var i = 0; i < 4; i++)
        {
            BoardCursor.CornerPoints(rect.GetCenter(), edgePad, arm, i, _corner);
            DrawPolyline(_corner, col, lineW, antialiased: true);
        }
    }
}
