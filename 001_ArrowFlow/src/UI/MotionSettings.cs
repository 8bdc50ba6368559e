namespace ArrowFlow.UI;

/// <summary>
/// The player's motion preference, read by the value-based movements,
/// which collapse their duration in code while the setting holds.
/// </summary>
public static class MotionSettings
{
    /// <summary>True while the player has motion reduced.</summary>
    public static bool ReducedMotion { get; set; }
}
