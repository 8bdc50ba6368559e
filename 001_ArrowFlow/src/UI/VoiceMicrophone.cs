using System;
using System.Linq;
using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// A source of recorded samples: opened, read mono frame by frame, and closed.
/// </summary>
public abstract class VoiceMic
{
    /// <summary>
    /// False when the device did not open. Callers still call Stop afterwards.
    /// </summary>
    public abstract bool Start();

    public abstract int MixRate { get; }

    /// <summary>
    /// Returns how many mono samples were written from offset, never more than max.
    /// </summary>
    public abstract int Read(float[] into, int offset, int max);

    public abstract void Stop();
}

/// <summary>
/// What this device has the microphone within: where OpenMic may write,
/// whether driving it is our business, whether the system agrees, and
/// whether it records at all. Collected here so a test can say what any of
/// the four is, rather than only this device's answer.
/// </summary>
public static class MicAccess
{
    internal const string Permission = "appleembedded.permission.AUDIO_RECORD";

    // 2D project: enabling input opens a mix rate nothing uses, which on
    // iOS costs playback and its mute switch.
    private const string InputSetting = "audio/driver/enable_input";

    /// <summary>Where the input setting is switched on for the next launch.</summary>
    internal static string OverridePath = "user://override.cfg";

    /// <summary>iPhone and iPad keep one microphone, but a switch that silences
    /// it mutes the other. Android records regardless, and asking could render
    /// a permission that is already granted as a question again.</summary>
    internal static Func<bool> AsksOnSwitch = DefaultAsksOnSwitch;

    /// <summary>Asks the operating system. Nothing answers if it was granted before.</summary>
    internal static Func<bool> Request = DefaultRequest;

    /// <summary>Asks the operating system, which outlives a quit, unlike the setting.</summary>
    internal static Func<bool> Granted = DefaultGranted;

    /// <summary>Whether the start-up gate is open &#8212; that the player has been shown
    /// what follows, not that the code ran once. It outlives a quit, unlike the work it guards.</summary>
    internal static Func<bool> InputOn = DefaultInputOn;

    private static bool DefaultAsksOnSwitch() => OS.GetName() == "iOS";
    private static bool DefaultRequest() => OS.RequestPermission(Permission);

    /// <summary>
    /// A permission only counts once the system lists it among the granted ones.
    /// </summary>
    private static bool DefaultGranted()
        =>
            Array.IndexOf(OS.GetGrantedPermissions(), Permission) >= 0;

    private static bool DefaultInputOn()
        => ProjectSettings.GetSettingWithOverride(InputSetting).AsBool();

    /// <summary>Registered before the request, taking the signal's own two
    /// arguments rather than being handed them.</summary>
    internal static void Listen(SceneTree tree, Action<string, bool> answer)
        => tree.Connect(MainLoop.SignalName.OnRequestPermissionsResult, Callable.From(answer),
            (uint)GodotObject.ConnectFlags.Deferred);

    /// <summary>
    /// A page that says so before it asks shows a request the AM approved,
    /// where an unexplained one gets refused. Never overwrites the file: it
    /// holds anything else the project writes there, and an unreadable one
    /// stays, since a page says it better than the file would have said it.
    /// False when the setting is declared but the file could not hold the
    /// answer it enforces, which no page reaches and which stops no launch.
    /// </summary>
    internal static bool WriteInputOverride()
    {
        var cfg = new ConfigFile();
        // With no file, a fresh one is written holding just this key.
        if (FileAccess.FileExists(OverridePath))
        {
            // An unreadable file returns before Save, so its contents are never replaced.
            var load_error = cfg.Load(OverridePath);
            if (load_error != Error.Ok)
            {
                GD.PushWarning($"MicAccess: {OverridePath} unreadable ({load_error}); left as it is");
                return false;
            }
        }

        // Section "audio" plus key "driver/enable_input" form the same setting InputSetting names.
        cfg.SetValue("audio", "driver/enable_input", true);
        var save_error = cfg.Save(OverridePath);
        if (save_error != Error.Ok)
            GD.PushWarning($"MicAccess: could not write {OverridePath} ({save_error})");
        // True only when the file now holds the setting.
        return save_error == Error.Ok;
    }

    /// <summary>Back to this device's own answers, for a test that replaced them.</summary>
    internal static void ResetForTest()
    {
        OverridePath = "user://override.cfg";
        AsksOnSwitch = DefaultAsksOnSwitch;
        Request = DefaultRequest;
        Granted = DefaultGranted;
        InputOn = DefaultInputOn;
    }
}

/// <summary>
/// Where the voices come from: the default recording device.
/// </summary>
public sealed class GodotVoiceMic : VoiceMic
{
    private bool _open;

    public override bool Start()
    {
        // Asking changes nothing but a question: where the stream was
        // ALREADY on, starting only drops whatever piled up while it idled,
        // which a voice needs not to do, and where it was off the driver
        // opens. Failing is normal: the driver opens on its own once the
        // answer arrives, or not at all without it.
        _open = MicAccess.InputOn() && AudioServer.SetInputDeviceActive(true) == Error.Ok;
        return _open;
    }

    /// <summary>
    /// At least 1, so callers dividing by the rate or sizing buffers from it never see zero.
    /// </summary>
    public override int MixRate => Math.Max(1, (int)AudioServer.GetInputMixRate());

    public override int Read(float[] into, int offset, int max)
    {
        if (!_open)
            return 0;
        // Capped at max so the caller's buffer past offset is never overrun.
        int count = Math.Min(AudioServer.GetInputFramesAvailable(), max);
        if (count <= 0)
            return 0;
        var frames = AudioServer.GetInputFrames(count);
        for (int i = 0; i < frames.Length; i++)
            into[offset + i] = (frames[i].X + frames[i].Y) * 0.5f;
        return frames.Length;
    }

    public override void Stop()
    {
        if (!_open)
            return;
        // Cleared first, so a second Stop returns early and the device is only closed once.
        _open = false;
        AudioServer.SetInputDeviceActive(false);
    }
}
