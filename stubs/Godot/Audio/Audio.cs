// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: audio streams (a blank
// placeholder .ogg is a silent stream that plays until stopped), the AudioStreamPlayer (plays nothing; its position
// advances with the frames and it finishes at the stream's length), AudioServer buses, and a microphone that hears a
// plain tone while capture runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Godot;

public partial class AudioStream : Resource
{
    public virtual double _GetLength() => 0;
    public virtual bool _IsMonophonic() => false;
    public double GetLength() => _GetLength();
    public bool IsMonophonic() => _IsMonophonic();
    public bool CanBeSampled() => true;
    internal virtual bool Loops => false;
}

public partial class AudioStreamWav : AudioStream
{
    public enum FormatEnum : long { Format8Bits = 0, Format16Bits = 1, ImaAdpcm = 2, Qoa = 3 }
    public enum LoopModeEnum : long { Disabled = 0, Forward = 1, Pingpong = 2, Backward = 3 }

    public byte[] Data { get; set; } = System.Array.Empty<byte>();
    public FormatEnum Format { get; set; } = FormatEnum.Format8Bits;
    public LoopModeEnum LoopMode { get; set; }
    public int LoopBegin { get; set; }
    public int LoopEnd { get; set; }
    public int MixRate { get; set; } = 44100;
    public bool Stereo { get; set; }
    public Collections.Dictionary Tags { get; set; } = new();

    internal override bool Loops => LoopMode != LoopModeEnum.Disabled;

    public override double _GetLength()
    {
        int channels = Stereo ? 2 : 1;
        double frames = Format switch
        {
            FormatEnum.Format8Bits => Data.Length / (double)channels,
            FormatEnum.Format16Bits => Data.Length / (2.0 * channels),
            FormatEnum.ImaAdpcm => Data.Length * 2.0 / channels,
            _ => Data.Length / (2.0 * channels),
        };
        return MixRate > 0 ? frames / MixRate : 0;
    }

    public static AudioStreamWav? LoadFromFile(string path, Collections.Dictionary? options = null)
    {
        string full = ProjectSettings.GlobalizePath(path);
        return File.Exists(full) ? LoadFromBuffer(File.ReadAllBytes(full), options) : null;
    }

    /// <summary>Reads a RIFF/WAVE file: its format chunk and its sample data.</summary>
    public static AudioStreamWav? LoadFromBuffer(byte[] streamData, Collections.Dictionary? options = null)
    {
        // The options dictionary is never read here; Godot applies its import options (such as
        // compression and trimming) when loading from a buffer.
        var b = streamData;
        if (b.Length < 12 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F' || b[8] != 'W' || b[9] != 'A' || b[10] != 'V' || b[11] != 'E') return null;
        var wav = new AudioStreamWav();
        int i = 12, bits = 16;
        while (i + 8 <= b.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(b, i, 4);
            int len = BitConverter.ToInt32(b, i + 4);
            int body = i + 8;
            if (id == "fmt " && body + 16 <= b.Length)
            {
                int channels = BitConverter.ToInt16(b, body + 2);
                wav.MixRate = BitConverter.ToInt32(b, body + 4);
                bits = BitConverter.ToInt16(b, body + 14);
                wav.Stereo = channels == 2;
            }
            else if (id == "data")
            {
                int n = Math.Min(len, b.Length - body);
                wav.Data = b.Skip(body).Take(n).ToArray();
            }
            i = body + len + (len & 1);
        }
        // Any sample width other than 8 bits is marked 16-bit and its bytes are kept unconverted.
        // Godot converts 24- and 32-bit data to its own formats, and this stub does not.
        wav.Format = bits == 8 ? FormatEnum.Format8Bits : FormatEnum.Format16Bits;
        return wav;
    }

    public Error SaveToWav(string path)
    {
        int channels = Stereo ? 2 : 1;
        int bytesPerSample = Format == FormatEnum.Format8Bits ? 1 : 2;
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8.ToArray()); w.Write(36 + Data.Length); w.Write("WAVE"u8.ToArray());
        w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(MixRate);
        w.Write(MixRate * channels * bytesPerSample); w.Write((short)(channels * bytesPerSample)); w.Write((short)(bytesPerSample * 8));
        w.Write("data"u8.ToArray()); w.Write(Data.Length); w.Write(Data);
        string full = ProjectSettings.GlobalizePath(path.EndsWith(".wav") ? path : path + ".wav");
        try { File.WriteAllBytes(full, ms.ToArray()); return Error.Ok; }
        catch (Exception) { return Error.FileCantWrite; }
    }
}

public partial class AudioStreamOggVorbis : AudioStream
{
    internal byte[] Bytes = System.Array.Empty<byte>();
    public bool Loop { get; set; }
    public double LoopOffset { get; set; }
    public double Bpm { get; set; }
    public int BeatCount { get; set; }
    public int BarBeats { get; set; } = 4;
    /// <summary>
    /// An empty stream counts as looping, so a player on a blank placeholder never reaches its end
    /// and never emits finished. Godot would not load an empty file as a stream at all.
    /// </summary>
    internal override bool Loops => Loop || Bytes.Length == 0;

    public static AudioStreamOggVorbis? LoadFromFile(string path)
    {
        string full = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(full)) return null;
        var bytes = File.ReadAllBytes(full);
        // A blank placeholder (the game's songs are not in the repository) loads as a silent stream.
        return bytes.Length == 0 ? new AudioStreamOggVorbis() : LoadFromBuffer(bytes);
    }

    /// <summary>
    /// Only the "OggS" capture pattern is checked and nothing is decoded. A buffer that starts with
    /// it but holds no valid Vorbis data still loads here.
    /// </summary>
    public static AudioStreamOggVorbis? LoadFromBuffer(byte[] streamData)
        => streamData.Length >= 4 && streamData[0] == 'O' && streamData[1] == 'g' && streamData[2] == 'g' && streamData[3] == 'S'
            ? new AudioStreamOggVorbis { Bytes = streamData } : null;

    /// <summary>The last page's granule position over the sample rate of the identification header.</summary>
    public override double _GetLength()
    {
        var b = Bytes;
        int rate = 0;
        for (int i = 0; i + 16 < b.Length; i++)
            if (b[i] == 1 && b[i + 1] == 'v' && b[i + 2] == 'o' && b[i + 3] == 'r' && b[i + 4] == 'b' && b[i + 5] == 'i' && b[i + 6] == 's')
            { rate = BitConverter.ToInt32(b, i + 12); break; }
        long granule = 0;
        for (int i = b.Length - 27; i >= 0; i--)
            if (b[i] == 'O' && b[i + 1] == 'g' && b[i + 2] == 'g' && b[i + 3] == 'S') { granule = BitConverter.ToInt64(b, i + 6); break; }
        return rate > 0 && granule > 0 ? granule / (double)rate : 0;
    }
}

public partial class AudioStreamMP3 : AudioStream
{
    public byte[] Data { get; set; } = System.Array.Empty<byte>();
    public bool Loop { get; set; }
    public double LoopOffset { get; set; }
    public double Bpm { get; set; }
    public int BeatCount { get; set; }
    public int BarBeats { get; set; } = 4;
    internal override bool Loops => Loop;

    public static AudioStreamMP3? LoadFromFile(string path)
    {
        string full = ProjectSettings.GlobalizePath(path);
        return File.Exists(full) ? new AudioStreamMP3 { Data = File.ReadAllBytes(full) } : null;
    }

    public static AudioStreamMP3? LoadFromBuffer(byte[] streamData) => new() { Data = streamData };

    /// <summary>
    /// Only the MPEG-1 layer III bitrate and sample-rate tables are used, so MPEG-2 and 2.5 frames
    /// are read with these values. Godot's decoder handles those versions.
    /// </summary>
    private static readonly int[] Bitrates = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0 };
    private static readonly int[] Rates = { 44100, 48000, 32000, 0 };

    /// <summary>Walks the MPEG-1 layer III frames: frames × 1152 samples over the sample rate.</summary>
    public override double _GetLength()
    {
        var b = Data;
        int i = 0;
        if (b.Length > 10 && b[0] == 'I' && b[1] == 'D' && b[2] == '3')
            i = 10 + (b[6] << 21 | b[7] << 14 | b[8] << 7 | b[9]);
        double seconds = 0;
        while (i + 4 <= b.Length)
        {
            if (b[i] != 0xFF || (b[i + 1] & 0xE0) != 0xE0) { i++; continue; }
            int bitrate = Bitrates[(b[i + 2] >> 4) & 0xF] * 1000;
            int rate = Rates[(b[i + 2] >> 2) & 0x3];
            int padding = (b[i + 2] >> 1) & 1;
            if (bitrate == 0 || rate == 0) { i++; continue; }
            int frameLen = 144 * bitrate / rate + padding;
            seconds += 1152.0 / rate;
            i += Math.Max(1, frameLen);
        }
        return seconds;
    }
}

public partial class AudioStreamGenerator : AudioStream
{
    public float MixRate { get; set; } = 44100;
    public float BufferLength { get; set; } = 0.5f;
    internal override bool Loops => true;
}

public partial class AudioStreamPlayer : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName Finished = "finished";
    }
    public new class MethodName : Node.MethodName
    {
        public static readonly StringName Play = "play";
        public static readonly StringName Stop = "stop";
    }
    public new class PropertyName : Node.PropertyName
    {
        public static readonly StringName VolumeDb = "volume_db";
        public static readonly StringName PitchScale = "pitch_scale";
        public static readonly StringName VolumeLinear = "volume_linear";
    }

    public enum MixTargetEnum : long { Stereo = 0, Surround = 1, Center = 2 }

    public event Action Finished { add => AddSignalHandler(SignalName.Finished, value); remove => RemoveSignalHandler(SignalName.Finished, value); }

    private bool _playing;
    private double _position;

    public AudioStream? Stream { get; set; }
    public float VolumeDb { get; set; }
    public float VolumeLinear { get => Mathf.DbToLinear(VolumeDb); set => VolumeDb = Mathf.LinearToDb(value); }
    public float PitchScale { get; set; } = 1;
    public bool Autoplay { get; set; }
    public bool StreamPaused { get; set; }
    public MixTargetEnum MixTarget { get; set; }
    public int MaxPolyphony { get; set; } = 1;
    public StringName Bus { get; set; } = "Master";
    public AudioServer.PlaybackType PlaybackType { get; set; }

    public bool Playing
    {
        get => _playing;
        set { if (value) Play(); else Stop(); }
    }

    public void Play(float fromPosition = 0)
    {
        if (Stream == null) return;
        _playing = true;
        StreamPaused = false;
        _position = fromPosition;
        SetProcessInternal(true);
    }

    public void Stop()
    {
        _playing = false;
        _position = 0;
        SetProcessInternal(false);
    }

    public void Seek(float toPosition) => _position = toPosition;
    public float GetPlaybackPosition() => (float)_position;
    public bool IsPlaying() => _playing;
    public bool HasStreamPlayback() => _playing;

    internal override void NotificationCore(int what)
    {
        if (what == (int)NotificationReady && Autoplay && !Engine.IsEditorHint()) Play();
        base.NotificationCore(what);
    }

    internal override void InternalProcess(double delta)
    {
        if (!_playing || StreamPaused || Stream == null) return;
        _position += delta * PitchScale;
        double length = Stream.GetLength();
        if (Stream.Loops)
        {
            if (length > 0 && _position >= length) _position %= length;
            return;
        }
        if (_position < length) return;
        _playing = false;
        _position = 0;
        SetProcessInternal(false);
        Emit(SignalName.Finished);
    }
}

public partial class AudioEffect : Resource { }

public partial class AudioEffectCapture : AudioEffect
{
    public float BufferLength { get; set; } = 0.1f;
    /// <summary>
    /// No audio reaches this effect in the stub, so it never has frames to give and its buffers
    /// stay empty. In Godot it fills with the audio of the bus it sits on.
    /// </summary>
    public bool CanGetBuffer(int frames) => false;
    public Vector2[] GetBuffer(int frames) => System.Array.Empty<Vector2>();
    public void ClearBuffer() { }
    public int GetFramesAvailable() => 0;
    public long GetDiscardedFrames() => 0;
    public int GetBufferLengthFrames() => (int)(BufferLength * AudioServer.GetMixRate());
    public long GetPushedFrames() => 0;
}

public partial class AudioEffectRecord : AudioEffect
{
    private bool _recording;
    public AudioStreamWav.FormatEnum Format { get; set; } = AudioStreamWav.FormatEnum.Format16Bits;
    public void SetRecordingActive(bool record) => _recording = record;
    public bool IsRecordingActive() => _recording;
    /// <summary>
    /// The returned stream never holds any samples, whether or not recording was active. Godot
    /// returns the audio that was recorded on the bus.
    /// </summary>
    public AudioStreamWav GetRecording() => new() { Format = Format, MixRate = (int)AudioServer.GetMixRate(), Stereo = true };
}

/// <summary>The audio buses (names, volume, mute, sends, effects). No device plays; while the input device is active
/// the microphone hears a plain 440 Hz tone, a frame per 1/mix rate of the clock.</summary>
public static partial class AudioServer
{
    public enum SpeakerMode : long { ModeStereo = 0, Surround31 = 1, Surround51 = 2, Surround71 = 3 }
    public enum PlaybackType : long { Default = 0, Stream = 1, Sample = 2, Max = 3 }

    private sealed class BusData
    {
        public string Name = "";
        public float VolumeDb;
        public bool Mute, Solo, Bypass;
        public string Send = "";
        public readonly List<(AudioEffect Effect, bool Enabled)> Effects = new();
    }

    private static readonly List<BusData> Buses = new() { new BusData { Name = "Master" } };
    private static bool _inputActive;
    private static ulong _inputSinceUsec;
    private static long _inputRead;

    public static int BusCount { get => Buses.Count; set => SetBusCount(value); }
    public static string OutputDevice { get; set; } = "Default";
    public static string InputDevice { get; set; } = "Default";
    public static float PlaybackSpeedScale { get; set; } = 1;

    private static BusData? Bus(int i) => i >= 0 && i < Buses.Count ? Buses[i] : null;

    public static void SetBusCount(int amount)
    {
        amount = Math.Max(1, amount);
        while (Buses.Count > amount) Buses.RemoveAt(Buses.Count - 1);
        while (Buses.Count < amount) Buses.Add(new BusData { Name = "New Bus" + (Buses.Count > 1 ? " " + Buses.Count : ""), Send = "Master" });
    }

    public static int GetBusCount() => Buses.Count;
    public static void RemoveBus(int index) { if (index > 0 && index < Buses.Count) Buses.RemoveAt(index); }

    public static void AddBus(int atPosition = -1)
    {
        var b = new BusData { Name = "New Bus", Send = "Master" };
        int n = 1;
        while (Buses.Any(x => x.Name == b.Name)) b.Name = "New Bus " + n++;
        if (atPosition < 0 || atPosition > Buses.Count) Buses.Add(b); else Buses.Insert(Math.Max(1, atPosition), b);
    }

    public static void MoveBus(int index, int toIndex)
    {
        var b = Bus(index);
        if (b == null || index == 0) return;
        Buses.RemoveAt(index);
        Buses.Insert(Math.Clamp(toIndex, 1, Buses.Count), b);
    }

    public static void SetBusName(int busIdx, string name) { if (Bus(busIdx) is { } b) b.Name = name; }
    public static string GetBusName(int busIdx) => Bus(busIdx)?.Name ?? "";
    public static int GetBusIndex(StringName busName) => Buses.FindIndex(b => b.Name == busName.ToString());
    public static int GetBusChannels(int busIdx) => 1;
    public static void SetBusVolumeDb(int busIdx, float volumeDb) { if (Bus(busIdx) is { } b) b.VolumeDb = volumeDb; }
    public static float GetBusVolumeDb(int busIdx) => Bus(busIdx)?.VolumeDb ?? 0;
    public static void SetBusVolumeLinear(int busIdx, float volumeLinear) => SetBusVolumeDb(busIdx, Mathf.LinearToDb(volumeLinear));
    public static float GetBusVolumeLinear(int busIdx) => Mathf.DbToLinear(GetBusVolumeDb(busIdx));
    public static void SetBusSend(int busIdx, StringName send) { if (Bus(busIdx) is { } b) b.Send = send; }
    public static StringName GetBusSend(int busIdx) => Bus(busIdx)?.Send ?? "";
    public static void SetBusSolo(int busIdx, bool enable) { if (Bus(busIdx) is { } b) b.Solo = enable; }
    public static bool IsBusSolo(int busIdx) => Bus(busIdx)?.Solo ?? false;
    public static void SetBusMute(int busIdx, bool enable) { if (Bus(busIdx) is { } b) b.Mute = enable; }
    public static bool IsBusMute(int busIdx) => Bus(busIdx)?.Mute ?? false;
    public static void SetBusBypassEffects(int busIdx, bool enable) { if (Bus(busIdx) is { } b) b.Bypass = enable; }
    public static bool IsBusBypassingEffects(int busIdx) => Bus(busIdx)?.Bypass ?? false;

    public static void AddBusEffect(int busIdx, AudioEffect effect, int atPosition = -1)
    {
        if (Bus(busIdx) is not { } b) return;
        if (atPosition < 0 || atPosition > b.Effects.Count) b.Effects.Add((effect, true)); else b.Effects.Insert(atPosition, (effect, true));
    }

    public static void RemoveBusEffect(int busIdx, int effectIdx) { if (Bus(busIdx) is { } b && effectIdx >= 0 && effectIdx < b.Effects.Count) b.Effects.RemoveAt(effectIdx); }
    public static int GetBusEffectCount(int busIdx) => Bus(busIdx)?.Effects.Count ?? 0;
    public static AudioEffect? GetBusEffect(int busIdx, int effectIdx) => Bus(busIdx) is { } b && effectIdx >= 0 && effectIdx < b.Effects.Count ? b.Effects[effectIdx].Effect : null;
    public static void SetBusEffectEnabled(int busIdx, int effectIdx, bool enabled)
    {
        if (Bus(busIdx) is { } b && effectIdx >= 0 && effectIdx < b.Effects.Count) b.Effects[effectIdx] = (b.Effects[effectIdx].Effect, enabled);
    }
    public static bool IsBusEffectEnabled(int busIdx, int effectIdx) => Bus(busIdx) is { } b && effectIdx >= 0 && effectIdx < b.Effects.Count && b.Effects[effectIdx].Enabled;
    /// <summary>
    /// A fixed -200 dB is reported for every bus and channel. Godot reports the measured peak of
    /// the last mix.
    /// </summary>
    public static float GetBusPeakVolumeLeftDb(int busIdx, int channel) => -200;
    public static float GetBusPeakVolumeRightDb(int busIdx, int channel) => -200;

    /// <summary>
    /// Both rates are fixed at 44100 here. Godot reports the rates of the devices it opened.
    /// </summary>
    public static float GetMixRate() => 44100;
    public static float GetInputMixRate() => 44100;
    public static string[] GetOutputDeviceList() => new[] { "Default" };
    public static string[] GetInputDeviceList() => new[] { "Default" };
    public static string GetInputDevice() => InputDevice;
    public static void SetInputDevice(string name) => InputDevice = name;
    public static Error SetInputDeviceActive(bool active)
    {
        if (active && !_inputActive) (_inputSinceUsec, _inputRead) = (Time.GetTicksUsec(), 0);
        _inputActive = active;
        return Error.Ok;
    }

    public static int GetInputFramesAvailable()
        => _inputActive ? (int)((Time.GetTicksUsec() - _inputSinceUsec) * (double)GetInputMixRate() / 1e6 - _inputRead) : 0;
    public static int GetInputBufferLengthFrames() => 0;

    public static Vector2[] GetInputFrames(int frames)
    {
        var heard = new Vector2[Math.Clamp(frames, 0, GetInputFramesAvailable())];
        for (int i = 0; i < heard.Length; i++, _inputRead++)
        {
            float s = 0.25f * (float)Math.Sin(2 * Math.PI * 440 * _inputRead / GetInputMixRate());
            heard[i] = new Vector2(s, s);
        }
        return heard;
    }
    public static double GetOutputLatency() => 0;
    public static double GetTimeToNextMix() => 0;
    public static double GetTimeSinceLastMix() => 0;
    public static SpeakerMode GetSpeakerMode() => SpeakerMode.ModeStereo;
    /// <summary>
    /// These do nothing, because no mixing thread runs in this stub. In Godot they hold and release
    /// the audio thread's lock.
    /// </summary>
    public static void Lock() { }
    public static void Unlock() { }
    public static bool IsStreamRegisteredAsSample(AudioStream stream) => false;
}
