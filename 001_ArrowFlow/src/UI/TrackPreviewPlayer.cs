using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Global preview playback for the music room: 15 seconds of a track, play/pause and a
/// display-only progress accessor.
/// Crossfade is intentionally simple -- gameplay music is ducked while previewing and restored
/// when the preview stops.
/// </summary>
public static class TrackPreviewPlayer
{
    private const float PreviewSeconds = 15f;

    private static AudioStreamPlayer _player;
    private static int _generation;

    public static string CurrentPath { get; private set; }
    public static bool Paused { get; private set; }

    /// <summary>Display-only 0..1 progress through the preview window.</summary>
    public static float Progress
    {
        get
        {
            if (_player == null || !GodotObject.IsInstanceValid(_player)) return 0f;
            // Position over the 15 s window, e.g. 7.5 s gives 0.5.
            return Mathf.Clamp((float)_player.GetPlaybackPosition() / PreviewSeconds, 0f, 1f);
        }
    }

    public static void Play(string path)
    {
        if (Engine.GetMainLoop() is not SceneTree tree) return;
        // Stopping first releases the old player and cancels its timer, so a failed load leaves
        // nothing playing.
        Stop();
        var stream = GD.Load<AudioStream>(path);
        if (stream == null) return;
        _player = new AudioStreamPlayer { Stream = stream, Bus = "Game" };
        tree.Root.AddChild(_player);
        _player.Play(); // start from 0 every time -> deterministic window
        // Set only after a successful load, so Toggle retries Play for a failed path.
        CurrentPath = path;
        MusicPlayer.Instance?.SetPreviewDucking(true);
        StopAfter(tree, PreviewSeconds);
    }

    public static void Toggle(string path)
    {
        if (CurrentPath == path && _player != null && GodotObject.IsInstanceValid(_player)
            && Engine.GetMainLoop() is SceneTree tree)
        {
            Paused = !Paused;
            _player.StreamPaused = Paused;
            MusicPlayer.Instance?.SetPreviewDucking(!Paused);
            // Resuming schedules only the remaining window, at least 0.1 s: paused at 12 s, the
            // stop comes 3 s later.
            if (Paused) _generation++; // invalidate the pending stop timer
            else StopAfter(tree, Mathf.Max(0.1f, PreviewSeconds - (float)_player.GetPlaybackPosition()));
        }
        else Play(path);
    }

    private static void StopAfter(SceneTree tree, float seconds)
    {
        // Each timer captures its own generation; Stop, pausing or a newer timer bumps the
        // counter, so an older timer fires harmlessly.
        int generation = ++_generation;
        tree.CreateTimer(seconds).Timeout += () =>
        {
            if (generation == _generation) Stop();
        };
    }

    public static void Stop()
    {
        if (_player != null && GodotObject.IsInstanceValid(_player))
        {
            _player.Stop();
            _player.QueueFree();
        }
        _player = null;
        _generation++;
        CurrentPath = null;
        Paused = false;
        MusicPlayer.Instance?.SetPreviewDucking(false);
    }
}
