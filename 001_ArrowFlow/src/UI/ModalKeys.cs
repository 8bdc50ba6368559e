using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The keyboard layer every dialog shares, in one place so the dialogs
/// cannot drift into different rules.
/// </summary>
internal static class ModalKeys
{
    /// <summary>
    /// How long a freshly opened modal ignores its keys, in seconds, so
    /// a key still held from the press that opened it cannot chain
    /// straight into the modal's action.
    /// </summary>
    internal const double OpenGraceSec = 0.25;

    /// <summary>True for the dialog's primary action: Enter, or Space
    /// outside a focused text field, after the open grace.</summary>
    internal static bool IsPrimary(InputEvent @event, ulong openedAt)
    {
        // Echo repeats are ignored so holding a key cannot fire the action again and again.
        if (@event is not InputEventKey key || !key.Pressed || key.Echo)
            return false;
        if (!PastGrace(openedAt))
            return false;
        // Space is left to a focused text field so typing a space never confirms the dialog.
        return key.Keycode switch
        {
            Key.Space => !TextFieldHasFocus(),
            Key.Enter or Key.KpEnter => true,
            _ => false,
        };
    }

    /// <summary>True for Escape, after the open grace.</summary>
    internal static bool IsCancel(InputEvent @event, ulong openedAt) =>
        @event is InputEventKey key
        && key.Pressed && !key.Echo && key.Keycode == Key.Escape
        && PastGrace(openedAt);

    /// <summary>A millisecond stamp for <see cref="OpenGraceSec"/>.</summary>
    internal static ulong Now() => Time.GetTicksMsec();

    /// <summary>
    /// openedAt is a stamp from Now(); with a grace of 0.25 s, keys count from 250 ms after that
    /// stamp.
    /// </summary>
    private static bool PastGrace(ulong openedAt) =>
        Time.GetTicksMsec() >= openedAt + (ulong)(OpenGraceSec * 1000);

    /// <summary>
    /// Whether a text field holds keyboard focus. Space belongs to it
    /// then.
    /// </summary>
    private static bool TextFieldHasFocus()
    {
        // The null checks let this run when no scene tree or root exists; that case counts as no
        // text field having focus.
        Control owner = ((SceneTree)Engine.GetMainLoop())?.Root?.GuiGetFocusOwner();
        return owner is LineEdit or TextEdit;
    }
}
