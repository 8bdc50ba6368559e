using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Whether the music play/pause control is offered: on iOS and Android,
/// on mobile exports, and wherever a touchscreen is available.
/// </summary>
public static class MusicControls
{
    internal const string IconName = "music";

    /// <summary>
    /// Test seam: when non-null, <see cref="Available"/> returns this
    /// instead of evaluating the runtime conditions.
    /// </summary>
    internal static bool? AvailableOverrideForTest { get; set; }

    public static bool Available
    {
        get
        {
            // An override set by a test wins over every runtime check, whether it is true or
            // false.
            if (AvailableOverrideForTest is { } fixedAnswer)
                return fixedAnswer;
            string os = OS.GetName();
            // A touchscreen alone is enough, so touch-enabled desktops also get the control.
            return os == "iOS"
                || os == "Android"
                || OS.HasFeature("mobile")
                || DisplayServer.IsTouchscreenAvailable();
        }
    }
}
