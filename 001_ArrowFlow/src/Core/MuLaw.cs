using System;

namespace ArrowFlow.Core;

/// <summary>
/// G.711 mu-law encoding for spectator voice: 8 bits per 16 kHz mono sample,
/// half the size of raw PCM16.
/// </summary>
public static class MuLaw
{
    /// <summary>Every voice clip is resampled to this rate before encoding.</summary>
    public const int SampleRate = 16000;

    /// <summary>Longest voice clip; encoding caps its output at this length.</summary>
    public const int MaxMs = 5200;
    /// <summary>
    /// 16000 * 5200 / 1000 = 83200 bytes, one byte per sample.
    /// </summary>
    public const int MaxBytes = SampleRate * MaxMs / 1000;

    // CCITT G.711 encoder constants.
    private const int Bias = 0x84;
    /// <summary>
    /// Clamping here keeps sample plus Bias within 15 bits, so segment never exceeds 7.
    /// </summary>
    private const int Clip = 32635;

    public static byte Encode(short pcm)
    {
        int sample = pcm;
        int sign = (sample < 0) ? 0x80 : 0;
        // Negating short.MinValue is safe because sample is an int, giving 32768 before the clip.
        if (sign != 0) sample = -sample;
        if (sample > Clip) sample = Clip;
        sample += Bias;

        // Segment = position of the highest set bit (0..7).
        int segment = 7;
        // Loop body is empty; the header alone walks the mask down until it meets the top set bit.
        for (int mask = 0x4000; (sample & mask) == 0 && segment > 0; segment--, mask >>= 1)
        {
        }

        // Takes the four bits just below the leading one, e.g. 1000 + 132 = 1132 gives segment 3,
        // mantissa 1.
        int mantissa = (sample >> (segment + 3)) & 0x0F;
        // Bits are inverted, so silence encodes as 0xFF.
        return (byte)~(sign | (segment << 4) | mantissa);
    }

    public static short Decode(byte u)
    {
        int value = ~u & 0xFF;
        // Shift binds looser than addition: (mantissa*8 + Bias) is shifted by the segment.
        int sample = ((value & 0x0F) << 3) + Bias << ((value & 0x70) >> 4);
        sample -= Bias;
        return (short)((value & 0x80) != 0 ? -sample : sample);
    }

    /// <summary>Length after resampling to <see cref="SampleRate"/>.</summary>
    public static int ResampledLength(int srcFrames, int srcRate)
    {
        if (srcFrames <= 0 || srcRate <= 0) return 0;
        // Long arithmetic keeps frames times 16000 from overflowing int for long inputs.
        return (int)((long)srcFrames * SampleRate / srcRate);
    }

    /// <summary>Duration for a byte count, rounded up so an 83200-byte clip reports 5200 ms.</summary>
    public static int MsFor(int bytes) => (bytes * 1000 + SampleRate - 1) / SampleRate;

    /// <summary>
    /// Resample arbitrary-rate mono float audio to 16 kHz and mu-law encode it. Out-of-range
    /// samples are clamped; the result is capped at <see cref="MaxBytes"/>.
    /// </summary>
    public static byte[] EncodeClip(ReadOnlySpan<float> mono, int srcRate)
    {
        int outCount = Math.Min(ResampledLength(mono.Length, srcRate), MaxBytes);
        var outBuf = new byte[outCount];
        double ratio = (double)srcRate / SampleRate;
        for (int i = 0; i < outCount; i++)
        {
            int start = (int)(i * ratio);
            // Each output averages the source frames it covers, and at least one, which also
            // handles upsampling.
            int end = Math.Min(Math.Max(start + 1, (int)((i + 1) * ratio)), mono.Length);
            float sum = 0f;
            for (int j = start; j < end; j++) sum += mono[j];
            outBuf[i] = Encode(ToPcm(sum / (end - start)));
        }
        return outBuf;
    }

    /// <summary>Expand mu-law to little-endian PCM16.</summary>
    public static byte[] DecodePcm16(ReadOnlySpan<byte> ulaw)
    {
        var pcm = new byte[ulaw.Length * 2];
        for (int i = 0; i < ulaw.Length; i++)
        {
            short s = Decode(ulaw[i]);
            // Low byte first, high byte second, giving little-endian order.
            pcm[2 * i] = (byte)s;
            pcm[2 * i + 1] = (byte)(s >> 8);
        }
        return pcm;
    }

    public static short ToPcm(float sample) =>
        (short)Math.Clamp((int)MathF.Round(sample * 32767f), short.MinValue, short.MaxValue);
}
