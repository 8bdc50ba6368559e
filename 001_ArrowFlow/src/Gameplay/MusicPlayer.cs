using System;
using System.Collections.Generic;
using System.IO;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The music autoload. Plays the playlist on the "Game" bus, one track after another. The
/// playlist is the free tracks and the owned ones in catalog order, then any file dropped into
/// <c>assets/music/playlist</c> that the catalog does not know. On/off and the 0-3 volume step
/// are stored in <see cref="UserSettings"/>. Two ducks (a track preview, a modal) each fade the
/// music to silence while held, and it comes back to the exact level once both are gone. A track
/// file that is missing plays as nothing, but the playlist, the current track and the volume all
/// run as usual. It also answers the music hotkeys and Shift+? (the Hotkeys sheet).
/// </summary>
public partial class MusicPlayer : Node
{
    public static MusicPlayer Instance { get; private set; } = null!;

    /// <summary>The floor: a track here is silent. Step 0 sits on it too.</summary>
    private const float SilentDb = -80f;
    /// <summary>A fade across the whole range (0 dB to the floor) takes this long: a duck, its
    /// release, a track coming in or going out. Reduced Motion makes every fade a cut.</summary>
    private const float FadeSec = 0.45f;
    private const float FadeDbPerSec = -SilentDb / FadeSec;
    private const string GameBus = "Game";
    private const string CustomDir = "res://assets/music/playlist";
    private static readonly string[] CustomExtensions = { ".ogg", ".mp3", ".wav" };

    private readonly List<string> _playlist = new();
    private AudioStreamPlayer? _active;
    /// <summary>The track a switch replaced, fading out under the new one.</summary>
    private AudioStreamPlayer? _outgoing;
    /// <summary>The level the music rests at: the volume step's, or the test's.</summary>
    private float _levelDb;
    private float _volumeDb = SilentDb;
    private bool _previewDucking;
    private bool _modalDucking;

    /// <summary>Fires when the current track changes (a skip, a pick, the end of a track).</summary>
    public event Action? TrackChanged;

    /// <summary>Every track path the player can hear, in the order the skips follow.</summary>
    public IReadOnlyList<string> Playlist => _playlist;

    public string? CurrentTrackPath { get; private set; }

    public bool MusicEnabled => UserSettings.Instance?.MusicEnabled ?? true;

    /// <summary>The level for the saved music volume step: step 3 is 0 dB, step 0 the floor.</summary>
    public static float StepVolumeDb =>
        Mathf.LinearToDb(Mathf.Clamp(UserSettings.Instance?.MusicVolumeFraction ?? 1f, 0.0001f, 1f));

    /// <summary>The playing track's volume right now, fades included.</summary>
    public float ActiveVolumeDb => _volumeDb;

    /// <summary>A track is on and resting at its level: no fade running, no duck held.</summary>
    public bool ActiveSteady => _active != null && !Ducked && _volumeDb == _levelDb;

    private bool Ducked => _previewDucking || _modalDucking;

    public override void _Ready()
    {
        Instance = this;
        AudioManager.EnsureGameBus();
        _levelDb = StepVolumeDb;
        foreach (var track in MusicTrack.Catalog)
            if (Cosmetics.Instance?.IsTrackOwned(track.Id) ?? track.Free)
                _playlist.Add(track.Path);
        AddCustomFiles();
        CurrentTrackPath = _playlist.Count > 0 ? _playlist[0] : null;
        if (MusicEnabled) StartCurrent();
    }

    /// <summary>Files in the playlist folder that no catalog entry names; a catalog track there
    /// joins only once it is owned.</summary>
    private void AddCustomFiles()
    {
        using var dir = DirAccess.Open(CustomDir);
        if (dir == null) return;
        dir.ListDirBegin();
        for (var file = dir.GetNext(); file != ""; file = dir.GetNext())
        {
            if (dir.CurrentIsDir()) continue;
            // An exported build lists "x.ogg.import" where the project has "x.ogg".
            if (file.EndsWith(".import")) file = file[..^".import".Length];
            if (Array.IndexOf(CustomExtensions, Path.GetExtension(file)) < 0) continue;
            string path = CustomDir + "/" + file;
            if (CatalogIndex(path) >= 0 || _playlist.Contains(path)) continue;
            _playlist.Add(path);
        }
    }

    private static int CatalogIndex(string path) =>
        Array.FindIndex(MusicTrack.Catalog, t => t.Path == path);

    /// <summary>A bought track joins the playlist at its catalog place.</summary>
    public void AddOwnedTrack(MusicTrack track)
    {
        if (_playlist.Contains(track.Path)) return;
        int index = CatalogIndex(track.Path);
        // Before the first entry that comes later in the catalog, or a custom file; else last.
        int at = _playlist.FindIndex(p => CatalogIndex(p) is var other && (other < 0 || other > index));
        _playlist.Insert(at < 0 ? _playlist.Count : at, track.Path);
    }

    /// <summary>Turns music on or off and saves it. Off stops the player; on starts the current
    /// track again, fading in.</summary>
    public void SetMusicEnabled(bool enabled)
    {
        UserSettings.Instance?.SetMusicEnabled(enabled);
        if (!enabled) StopPlayback();
        else if (_active == null) StartCurrent();
    }

    public void ToggleMusic() => SetMusicEnabled(!MusicEnabled);

    /// <summary>Jumps to a playlist track. While music is off nothing changes, so nothing starts
    /// behind the mute; the current track and unknown paths do nothing either.</summary>
    public void PlayTrack(string path)
    {
        if (!MusicEnabled || path == CurrentTrackPath || !_playlist.Contains(path)) return;
        SwitchTo(path);
    }

    public void SkipNext() => Skip(1);

    public void SkipPrevious() => Skip(-1);

    /// <summary>Moves along the playlist, wrapping at either end. With music off the current
    /// track still moves, and plays when music comes back.</summary>
    private void Skip(int step)
    {
        int count = _playlist.Count;
        if (count == 0) return;
        int index = CurrentTrackPath == null ? -1 : _playlist.IndexOf(CurrentTrackPath);
        int next = index < 0 ? (step > 0 ? 0 : count - 1) : (index + step + count) % count;
        if (_playlist[next] == CurrentTrackPath) return;
        SwitchTo(_playlist[next]);
    }

    private void SwitchTo(string path)
    {
        CurrentTrackPath = path;
        if (MusicEnabled) StartCurrent();
        TrackChanged?.Invoke();
    }

    /// <summary>Sets the 0-3 step and saves it when <paramref name="persist"/>. A track resting at
    /// its level moves to the new one at once; a fade or a duck heads for it instead.</summary>
    public void SetMusicVolumeStep(int step, bool persist = true)
    {
        bool steady = ActiveSteady;
        UserSettings.Instance?.SetMusicVolumeStep(step, persist);
        _levelDb = StepVolumeDb;
        if (steady) ApplyVolume(_levelDb);
    }

    /// <summary>Held while a track preview plays.</summary>
    public void SetPreviewDucking(bool on) => _previewDucking = on;

    /// <summary>Held while a modal wants the music silent.</summary>
    public void SetModalDucking(bool on) => _modalDucking = on;

    /// <summary>Puts the resting level, and the track, at <paramref name="db"/>.</summary>
    internal void SetActiveVolumeForTest(float db)
    {
        _levelDb = db;
        ApplyVolume(db);
    }

    private void ApplyVolume(float db)
    {
        _volumeDb = db;
        if (_active != null) _active.VolumeDb = db;
    }

    /// <summary>Starts the current track from silence; a track already playing fades out under it.</summary>
    private void StartCurrent()
    {
        if (CurrentTrackPath == null) return;
        // A third track in quick succession cuts the oldest rather than stacking.
        FreePlayer(_outgoing);
        _outgoing = _active;
        var player = new AudioStreamPlayer { Bus = GameBus, Stream = LoadTrack(CurrentTrackPath) };
        // Only the current track's end moves the playlist on, not one fading out.
        player.Finished += () => { if (player == _active) OnTrackFinished(); };
        _active = player;
        AddChild(player);
        ApplyVolume(SilentDb);
        if (player.Stream != null) player.Play();
    }

    private static AudioStream? LoadTrack(string path)
    {
        if (ResourceLoader.Exists(path)) return GD.Load<AudioStream>(path);
        GD.PushWarning("Music not found: " + path);
        return null;
    }

    private void OnTrackFinished()
    {
        // A playlist of one plays its track again.
        if (_playlist.Count <= 1) _active?.Play();
        else SkipNext();
    }

    private void StopPlayback()
    {
        FreePlayer(_outgoing);
        FreePlayer(_active);
        _outgoing = _active = null;
        _volumeDb = SilentDb;
    }

    private static void FreePlayer(AudioStreamPlayer? player)
    {
        if (player == null || !IsInstanceValid(player)) return;
        player.Stop();
        player.QueueFree();
    }

    public override void _Process(double delta)
    {
        float step = FadeDbPerSec * (float)delta;
        bool cut = MotionSettings.ReducedMotion;
        if (_active != null)
        {
            float target = Ducked ? SilentDb : _levelDb;
            // MoveToward lands on the target exactly, so a release restores the level exactly.
            if (_volumeDb != target) ApplyVolume(cut ? target : Mathf.MoveToward(_volumeDb, target, step));
        }
        if (_outgoing != null)
        {
            float db = cut ? SilentDb : Mathf.MoveToward(_outgoing.VolumeDb, SilentDb, step);
            _outgoing.VolumeDb = db;
            if (db <= SilentDb)
            {
                FreePlayer(_outgoing);
                _outgoing = null;
            }
        }
    }

    /// <summary>The player-facing name of a track: its catalog name, or for a file the catalog
    /// does not know, the file name with "_" and "-" as spaces and each word capitalised.</summary>
    public static string TrackDisplayName(string path)
    {
        int index = CatalogIndex(path);
        if (index >= 0) return MusicTrack.Catalog[index].Name;
        var words = Path.GetFileNameWithoutExtension(path)
            .Split(new[] { ' ', '_', '-' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < words.Length; i++)
            words[i] = char.ToUpperInvariant(words[i][0]) + words[i][1..];
        return string.Join(" ", words);
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // A held key's repeats are echoes; only the first press acts.
        if (@event is not InputEventKey { Pressed: true, Echo: false } key) return;
        switch (key.Keycode)
        {
            case Key.Medianext:
            case Key.N when key.ShiftPressed:
                SkipNext();
                break;
            case Key.Mediaprevious:
            case Key.P when key.ShiftPressed:
                SkipPrevious();
                break;
            case Key.Mediaplay:
            case Key.M when key.CtrlPressed:
                ToggleMusic();
                break;
            case Key.Mediastop:
                SetMusicEnabled(false);
                break;
            case Key.Question:
            case Key.Slash when key.ShiftPressed:
                HotkeysSheet.Toggle(GetTree());
                break;
            default:
                return;
        }
        GetViewport().SetInputAsHandled();
    }
}
