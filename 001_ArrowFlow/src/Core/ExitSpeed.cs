using Godot;

namespace ArrowFlow.Core;

/// <summary>
/// Maps the arrow exit speed setting, a notch from 1 to 5, to a speed multiplier. Pure: no
/// scene, no node.
/// </summary>
public static class ExitSpeed
{
    public const int MinNotch = 1;
    public const int MaxNotch = 5;
    public const int Default = 4;

    /// <remarks>
    /// One multiplier per notch, slowest first; the default notch is 1.0.
    /// </remarks>
    private static readonly float[] Multipliers = [0.45f, 0.6f, 0.8f, 1.0f, 1.35f];

    /// <remarks>
    /// A clamp rather than a plain table index, so an out-of-range saved value cannot index
    /// past the table.
    /// </remarks>
    public static int Clamp(int notch) => Mathf.Clamp(notch, MinNotch, MaxNotch);

    /// <summary>
    /// Notch 1 maps to index 0; notch 4, the default, gives 1.0.
    /// </summary>
    public static float Multiplier(int notch) => Multipliers[Clamp(notch) - 1];

    /// <summary>
    /// Without loaded settings the default notch is used, so the speed is 1.0.
    /// </summary>
    public static float CurrentMultiplier =>
        Multiplier(UserSettings.Instance?.ArrowSpeedNotch ?? Default);

    /// <summary>
    /// Scales the trail wake length inversely with the square root of the multiplier, so
    /// 1.0 at the default.
    /// </summary>
    public static float WakeLengthScale(float multiplier) => 1f / Mathf.Sqrt(multiplier);
}
