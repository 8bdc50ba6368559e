using System;
using System.Collections.Generic;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The sound effects autoload. Plays one-shot sounds by bare name from
/// <c>res://assets/sfx/</c>, and the player's tap sound, on the "Game" bus. The on/off switch and
/// the 0-3 volume step are stored in <see cref="UserSettings"/>. A file that is missing plays as
/// nothing. It also answers the two app-wide hotkeys that are not about music: Ctrl+S (SFX on /
/// off) and F5 (Send feedback).
/// </summary>
public partial class AudioManager : Node
{
    public static AudioManager Instance { get; private set; } = null!;

    /// <summary>Test hook: when set, it receives each sound's name in place of playback.</summary>
    public static Action<string>? TestPlayCallback { get; set; }

    /// <summary>The bus game audio plays on. It sends to Master, so muting it leaves Master (and
    /// the voice clips on it) audible.</summary>
    private const string GameBus = "Game";
    private const string SfxDir = "res://assets/sfx/";
    /// <summary>The formats the sounds ship in, tried in this order.</summary>
    private static readonly string[] Extensions = { ".wav", ".mp3", ".ogg" };
    /// <summary>How many sounds can overlap; a new one past that cuts the oldest.</summary>
    private const int Voices = 8;
    /// <summary>A varied sound plays up to this much above or below its normal pitch.</summary>
    private const float PitchVariation = 0.05f;

    /// <summary>Loaded once per name; a missing file is kept as null so it is looked up once.</summary>
    private readonly Dictionary<string, AudioStream?> _streams = new();
    private readonly AudioStreamPlayer[] _voices = new AudioStreamPlayer[Voices];
    private int _nextVoice;

    public bool SfxEnabled => UserSettings.Instance?.SfxEnabled ?? true;

    public override void _Ready()
    {
        Instance = this;
        EnsureGameBus();
        for (int i = 0; i < Voices; i++)
        {
            _voices[i] = new AudioStreamPlayer { Name = $"Sfx{i}", Bus = GameBus };
            AddChild(_voices[i]);
        }
    }

    public void SetSfxEnabled(bool enabled) => UserSettings.Instance?.SetSfxEnabled(enabled);

    /// <summary>Sets the 0-3 step; <paramref name="persist"/> is false while a drag is live.</summary>
    public void SetSfxVolumeStep(int step, bool persist = true) =>
        UserSettings.Instance?.SetSfxVolumeStep(step, persist);

    /// <summary>Plays a sound at its own pitch.</summary>
    public void Play(string name, float volume = 1f) => Emit(name, volume, false);

    /// <summary>Plays a sound, by default at a slightly varied pitch so a repeated one does not
    /// sound mechanical.</summary>
    public void PlaySfx(string name, float volume = 1f, bool varyPitch = true) =>
        Emit(name, volume, varyPitch);

    /// <summary>Plays a tap sound; null plays the player's own choice
    /// (<see cref="TapSound.Current"/>).</summary>
    public void PlayTap(TapSound? sound) => Emit((sound ?? TapSound.Current).File, 1f, false);

    private void Emit(string name, float volume, bool varyPitch)
    {
        // Sound off: nothing plays and nothing is reported to the test hook either.
        if (!SfxEnabled) return;
        if (TestPlayCallback is { } hook)
        {
            hook(name);
            return;
        }
        var stream = Load(name);
        if (stream == null) return;
        var voice = _voices[_nextVoice];
        _nextVoice = (_nextVoice + 1) % Voices;
        voice.Stream = stream;
        // The volume step scales the call's own volume; step 0 lands on -80 dB.
        voice.VolumeDb = Mathf.LinearToDb(
            Mathf.Clamp(volume * (UserSettings.Instance?.SfxVolumeFraction ?? 1f), 0.0001f, 1f));
        voice.PitchScale = varyPitch ? 1f + (float)GD.RandRange(-PitchVariation, PitchVariation) : 1f;
        voice.Play();
    }

    private AudioStream? Load(string name)
    {
        if (_streams.TryGetValue(name, out var cached)) return cached;
        AudioStream? stream = null;
        foreach (string ext in Extensions)
        {
            string path = SfxDir + name + ext;
            if (ResourceLoader.Exists(path))
            {
                stream = GD.Load<AudioStream>(path);
                break;
            }
        }
        if (stream == null) GD.PushWarning("SFX not found: " + name);
        _streams[name] = stream;
        return stream;
    }

    /// <summary>Adds the "Game" bus, sending to Master, unless it is already there.</summary>
    public static void EnsureGameBus()
    {
        if (AudioServer.GetBusIndex(GameBus) >= 0) return;
        AudioServer.AddBus();
        int index = AudioServer.BusCount - 1;
        AudioServer.SetBusName(index, GameBus);
        AudioServer.SetBusSend(index, "Master");
    }

    /// <summary>Mutes or restores everything on the Game bus (music and sounds); Master stays as
    /// it is.</summary>
    public static void SetGameMuted(bool muted)
    {
        EnsureGameBus();
        AudioServer.SetBusMute(AudioServer.GetBusIndex(GameBus), muted);
    }

    internal static bool GameMutedForTest
    {
        get
        {
            int index = AudioServer.GetBusIndex(GameBus);
            return index > 0 && AudioServer.IsBusMute(index);
        }
    }

    /// <summary>The F5 entry point: opens the feedback drawer over <paramref name="host"/>. Null
    /// while a text field has focus (F5 belongs to the typing) or a drawer is already open there.</summary>
    internal static FeedbackScreen? OpenFeedbackFromHotkey(Node host)
    {
        if (host.GetViewport()?.GuiGetFocusOwner() is LineEdit or TextEdit) return null;
        return FeedbackScreen.Open(host);
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // A held key's repeats are echoes; only the first press acts.
        if (@event is not InputEventKey { Pressed: true, Echo: false } key) return;
        if (key.Keycode == Key.S && key.CtrlPressed)
        {
            SetSfxEnabled(!SfxEnabled);
        }
        else if (key.Keycode == Key.F5)
        {
            if (HotkeysSheet.DefaultHost(GetTree().CurrentScene) is { } host)
                OpenFeedbackFromHotkey(host);
        }
        else
        {
            return;
        }
        GetViewport().SetInputAsHandled();
    }
}
