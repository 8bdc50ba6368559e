using System;
using Godot;

namespace ArrowFlow.Core;

/// <summary>
/// A thin vibration layer with three strengths:
///   Light    (25 ms, soft)  - UI selection
///   Medium   (40 ms, firm)  - puzzle interactions
///   Heavy    (65 ms, strong)- error
///
/// Routes through Godot.Input.VibrateHandheld and respects UserSettings.VibrationEnabled, so
/// the Settings toggle gates it centrally; a headless display stays silent.
/// </summary>
public static class HapticFeedback
{
    public const int LightMs = 25;
    public const int MediumMs = 40;
    public const int HeavyMs = 65;

    /// Burst guard: bail if the last vibration fired within this window.
    private const ulong MinIntervalMsec = 40;
    private static ulong _lastVibrateMsec;

    public static Action<int>? TestVibrationCallback { get; set; }

    public static void Light() => Vibrate(LightMs, 0.4f);
    public static void Medium() => Vibrate(MediumMs, 0.7f);
    public static void Heavy() => Vibrate(HeavyMs, 1.0f);

    public static void Selection() => Light();
    public static void PuzzleTap() => Medium();
    public static void Error() => Heavy();

    /// <summary>
    /// Low-level call. The settings check runs first; VibrateHandheld is only reached when the
    /// display server is not headless and the burst guard allows it, so a rapid double-tap
    /// can't pile up vibrations. A failing call is reported as a warning.
    /// </summary>
    public static void Vibrate(int durationMs, float amplitude = -1f)
    {
        // Missing settings do not block vibration; only an explicit off does.
        if (UserSettings.Instance is not null && !UserSettings.Instance.VibrationEnabled) return;
        // The callback runs before the headless and burst checks so tests in headless runs still
        // see every request.
        TestVibrationCallback?.Invoke(durationMs);
        if (DisplayServer.GetName() == "headless") return; // headless: silent no-op

        ulong now = Time.GetTicksMsec();
        // Unsigned subtraction; with the 40 ms window, a tap at 1000 after one at 970 is dropped.
        if (now - _lastVibrateMsec < MinIntervalMsec) return; // debounce burst
        // Only updated when a vibration is actually attempted, so dropped calls do not extend the
        // window.
        _lastVibrateMsec = now;

        try
        {
            Input.VibrateHandheld(durationMs, amplitude);
        }
        catch (Exception e)
        {
            // Reported as a warning and swallowed so a haptics failure never interrupts gameplay.
            GD.PushWarning($"[HapticFeedback] VibrateHandheld failed: {e.Message}");
        }
    }
}
