using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Mobile back. Press() synthesizes an Escape press/release, the press marked as coming
/// from the system back so a keyboard's own Escape can't masquerade. IsSystemBack
/// recognizes it in an input handler.
/// </summary>
public static class BackNav
{
    private const string Meta = "af_system_back";

    public static void Press()
    {
        var down = new InputEventKey
        {
            Keycode = Key.Escape,
            PhysicalKeycode = Key.Escape,
            Pressed = true,
        };
        // Only the press carries the tag; the release is untagged, and IsSystemBack only accepts
        // presses, so the release is never mistaken for a back.
        down.SetMeta(Meta, true);
        Input.ParseInputEvent(down);
        // The release follows at once so Escape is not left held down.
        Input.ParseInputEvent(new InputEventKey
        {
            Keycode = Key.Escape,
            PhysicalKeycode = Key.Escape,
            Pressed = false,
        });
    }

    /// <summary>
    /// Echo is excluded so a repeat cannot count as a second back.
    /// </summary>
    public static bool IsSystemBack(InputEvent @event) =>
        @event is InputEventKey { Pressed: true, Echo: false } key &&
        key.Keycode == Key.Escape && @event.HasMeta(Meta);
}
