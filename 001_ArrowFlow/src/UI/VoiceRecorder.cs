using System;
using System.Linq;
using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Records one spoken message between the player's finger coming down on the
/// record button and going up: reads the microphone each frame, captures
/// what became of it, and produces bytes on the main thread rather than in
/// the bus's callback.
/// </summary>
public sealed class VoiceRecorder
{
    /// <summary>How finely the message is shown, and how many bars <see cref="Levels"/>
    /// carries. Fixed rather than a parameter: the view lays out 24 and nothing else fits.</summary>
    public const int Bars = 24;

    /// <summary>Too short to have been a message.</summary>
    public const double MinSec = 0.3;

    // Sized for the longest message.
    private readonly VoiceMic _mic;
    /// <summary>
    /// Holds 5.2 s: at 48000 Hz, ceil(48000 · 5.2) = 249600 samples.
    /// </summary>
    private readonly float[] _samples;
    private int _count;

    // Loudest of the whole message so far.
    private float _peak;

    // The last bar: how loud there, and how many samples went into it.
    private float _barPeak;
    private int _barSamples;

    // How far into Levels the level has been written.
    private int _barsFilled;

    internal const float TargetRms = 0.1585f;
    internal const float MaxGain = 5.623f;
    internal const float Ceiling = 0.891f;
    private const float SilenceEnergy = 1e-05f;
    private const float RelativeGate = 0.001f;
    private const float AttackSec = 0.002f;
    private const float ReleaseSec = 0.08f;

    public double Elapsed { get; private set; }
    public int SampleCount => _count;

    /// <summary>The most recent bar levels, newest last, held to 0.08..1. BarsFilled at Bars is a filled reel.</summary>
    public readonly float[] Levels = new float[Bars];
    public int BarsFilled => _barsFilled;
    public bool Running { get; private set; }

    private VoiceRecorder(VoiceMic mic)
    {
        _mic = mic;
        // Sized once from the rate at start. The whole message is limited to this length.
        _samples = new float[(int)Math.Ceiling(mic.MixRate * 5200 / 1000.0)];
        Running = true;
    }

    /// <summary>Open the microphone and start listening. Null if it could not &#8212; the message simply is not recorded.</summary>
    public static VoiceRecorder? Begin(VoiceMic mic)
    {
        if (!mic.Start())
        {
            // Stopped even on failure, so a half-opened device is not left running.
            mic.Stop();
            return null;
        }

        return new VoiceRecorder(mic);
    }

    /// <summary>A frame's worth: read what the microphone has, shares it into bars.</summary>
    public void Tick(double delta)
    {
        if (!Running)
            return;
        Elapsed += delta;
        // Once the buffer is full nothing more is read, but Elapsed keeps growing.
        int got = _count < _samples.Length
            ? _mic.Read(_samples, _count, _samples.Length - _count)
            : 0;
        // Twelve bars a second: at 48000 Hz, 4000 samples per bar, so 24 bars cover 2 s.
        int per_bar = Math.Max(1, _mic.MixRate / 12);
        for (int i = _count; i < _count + got; i++)
        {
            float level = Math.Abs(_samples[i]);
            _peak = Math.Max(_peak, level);
            _barPeak = Math.Max(_barPeak, level);
            // A bar can complete partway through a read, and its counters restart for the rest.
            if (++_barSamples >= per_bar)
                PushBar();
        }

        _count += got;
    }

    private void PushBar()
    {
        // The square root lifts quiet speech into a bar the eye can read.
        Array.Copy(Levels, 1, Levels, 0, Bars - 1);
        // A peak of 0.25 becomes √0.25 · 1.2 = 0.6. Silence still shows the 0.08 floor.
        Levels[Bars - 1] = Math.Clamp(MathF.Sqrt(_barPeak) * 1.2f, 0.08f, 1f);
        _barsFilled = Math.Min(_barsFilled + 1, Bars);
        _barPeak = 0;
        _barSamples = 0;
    }

    /// <summary>True if nothing reached the microphone this whole time.</summary>
    public bool HeardNothing => _count == 0 || _peak == 0f;

    public float LevelNow => _barsFilled > 0 ? Levels[Bars - 1] : 0f;

    /// <summary>
    /// Stops listening and returns what was heard as mu-law, or null if it
    /// was too short or the phone picked nothing up — both of which the
    /// player should hear about, not wait for.
    /// </summary>
    public byte[]? Finish()
    {
        Stop();
        // Stop comes first, so the microphone closes even when nothing is returned.
        if (Elapsed < MinSec || HeardNothing)
            return null;
        // Only the samples actually captured are levelled and encoded.
        var heard = new Span<float>(_samples, 0, _count);
        Normalize(heard, _mic.MixRate);
        return MuLaw.EncodeClip(heard, _mic.MixRate);
    }

    /// <summary>
    /// Level to read, limited to what does not clip. Returns the gain so a
    /// test can say what it chose rather than only that the clip fits.
    /// </summary>
    /// <remarks>
    /// The measure is the player's speaking level, not raw capture, so a
    /// quiet and a loud speaker land near one level. Peaks that would run
    /// past the ceiling are then held under it.
    /// </remarks>
    internal static float Normalize(Span<float> samples, int mixRate)
    {
        // Blocks of 10 ms, e.g. 480 samples at 48000 Hz.
        float gain = SpeechGain(samples, Math.Max(1, mixRate / 100));
        Limit(samples, gain, Math.Max(1, mixRate));
        return gain;
    }

    private static float BlockEnergy(ReadOnlySpan<float> samples, int start, int block)
    {
        int end = Math.Min(start + block, samples.Length);
        float energy = 0f;
        for (int i = start; i < end; i++)
            energy += samples[i] * samples[i];
        // start is always below the length, so end - start is at least 1.
        return energy / (end - start);
    }

    /// <summary>
    /// Gain that brings the mean energy of the blocks above the gate to the
    /// target level. Clamped below at 1: speech is never attenuated.
    /// Clamped above at <see cref="MaxGain"/>, so a phone picking up nearly
    /// nothing is not amplified into noise.
    /// </summary>
    private static float SpeechGain(ReadOnlySpan<float> samples, int block)
    {
        // The loudest block, to set the gate relative to it.
        float peak = 0f;
        for (int start = 0; start < samples.Length; start += block)
            peak = Math.Max(peak, BlockEnergy(samples, start, block));
        // The gate sits 1000× below the loudest block but never under SilenceEnergy. A peak energy
        // of 0.01 gives a gate of 1e-5.
        float gate = Math.Max(SilenceEnergy, peak * RelativeGate);

        double total = 0;
        int loud = 0;
        for (int start = 0; start < samples.Length; start += block)
        {
            float energy = BlockEnergy(samples, start, block);
            if (energy < gate)
                continue;
            total += energy;
            loud++;
        }

        // With nothing above the gate, gain is 1. Mean energy 0.0025 is an rms of 0.05, so gain ≈
        // 0.1585 / 0.05 ≈ 3.17.
        return loud == 0
            ? 1f
            : Math.Clamp(TargetRms / MathF.Sqrt((float)(total / loud)),
                1f, MaxGain);
    }

    /// <summary>The gain that keeps a sample at or under the ceiling.</summary>
    private static float Room(float value)
    {
        float level = Math.Abs(value);
        return level > Ceiling ? Ceiling / level : 1f;
    }

    /// <param name="samples">The message. Overwritten with the levelled message.</param>
    /// <param name="gain">The level to read it at, which the gate works out from it.</param>
    /// <param name="mixRate">Samples per second.</param>
    private static void Limit(Span<float> samples, float gain, int mixRate)
    {
        // Look-ahead over the attack time; the gain falls within it and
        // recovers over the release time.
        int attack = Math.Max(1, (int)(AttackSec * mixRate));
        // A time constant of a quarter of the attack means the gain has mostly reached the floor
        // by the time the worst sample arrives. At 48000 Hz, attack is 96 samples.
        float decay = 1f - MathF.Exp(-4f / attack);
        // A time constant of the release time, 3840 samples at 48000 Hz.
        float relax = 1f - MathF.Exp(-1f / (ReleaseSec * mixRate));
        float anchor = 1f, floor = 1f;
        int worst = -1;
        for (int i = 0; i < samples.Length; i++)
        {
            if (worst < i)
            {
                // The worst sample has passed: search the window ahead for
                // the one that needs the most room.
                floor = 1f;
                // With no loud sample ahead, worst stays past every index, so later samples only
                // arrive through the one-in branch.
                worst = int.MaxValue;
                for (int j = i, end = Math.Min(i + attack, samples.Length - 1); j <= end; j++)
                {
                    float want = Room(samples[j] * gain);
                    // "<=" keeps the later of equal peaks, so the floor is held until the last of
                    // them has passed.
                    if (want < 1f && want <= floor)
                    {
                        floor = want;
                        worst = j;
                    }
                }
            }
            else if (i > 0 && i + attack < samples.Length)
            {
                // One in: the sample entering the back of the window.
                float want = Room(samples[i + attack] * gain);
                if (want < 1f && want <= floor)
                {
                    floor = want;
                    worst = i + attack;
                }
            }

            // Down over the attack, back over the release; never above what this sample allows.
            anchor += (floor - anchor) * (floor < anchor ? decay : relax);
            // This hard cap guarantees each output stays within ±Ceiling, whatever the smoothing
            // lags.
            anchor = Math.Min(anchor, Room(samples[i] * gain));
            samples[i] *= gain * anchor;
        }
    }

    public void Stop()
    {
        if (!Running)
            return;
        // Cleared before closing the microphone, so Stop and Finish can both be called safely in
        // any order.
        Running = false;
        _mic.Stop();
    }
}
