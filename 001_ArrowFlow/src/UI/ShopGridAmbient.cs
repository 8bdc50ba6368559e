using System;
using Godot;
using ArrowFlow.Core;

namespace ArrowFlow.UI;

/// <summary>The ambient life of the shop grid: eleven small effects, each with its own cadence and
/// at most one live instance each, no more than two running at once, tried on a steady beat.</summary>
internal sealed class ShopGridAmbient
{
    internal const int Kinds = 11;
    internal const int MaxActive = 2;
    /// <summary>The beat on which a new effect may start.</summary>
    internal const float BeatSec = 1.3f;
    /// <summary>Every spot of the three-by-three grid as a bit mask.</summary>
    internal const int AllSpots = 511;
    internal const float NudgePx = 3f;
    internal const float BobPx = 2f;

    /// <summary>
    /// The order of these kinds indexes Every and Lasts and is the bit position in TryStart's
    /// busy-kind mask. None, after the eleven kinds, is no effect (a tile at rest).
    /// </summary>
    internal enum Fx : byte { Nudge, GemBob, GemSparkle, RareSweep, EpicBreath, LegendShimmer, LegendTwinkle, StripeDrift, GridWave, SaleWiggle, CoinGlint, None }

    /// <summary>Seconds between two runs of each effect, indexed by <see cref="Fx"/>.</summary>
    internal static readonly float[] Every = { 4f, 8f, 9f, 9f, 10f, 11f, 7f, 14f, 20f, 12f, 7f };
    /// <summary>Seconds each effect lasts, indexed by <see cref="Fx"/>.</summary>
    internal static readonly float[] Lasts = { 0.6f, 3.4f, 0.7f, 2.0f, 4.0f, 3.6f, 0.7f, 6.0f, 2.4f, 0.9f, 1.1f };

    /// <summary>One running effect: its kind, its spot (-1 for the whole grid), start and length.</summary>
    internal readonly record struct Effect(Fx Kind, int Spot, double Start, float Length)
    {
        /// <summary>
        /// Clamped to [0, 1], so reading past the end gives 1 rather than overshooting.
        /// </summary>
        internal float Progress(double t) => Mathf.Clamp((float)((t - Start) / Length), 0f, 1f);
    }

    /// <summary>The grid wave covers every spot at once; every other effect owns one spot.</summary>
    internal static bool IsWholeGrid(Fx kind) => kind == Fx.GridWave;

    private readonly int[] _targets = new int[Kinds];
    private readonly double[] _due = new double[Kinds];
    private readonly Effect[] _active = new Effect[MaxActive];
    private readonly Effect[] _ended = new Effect[MaxActive];
    private int _count;
    private int _endedCount;
    private int _picks;
    private double _t;
    private double _nextBeat;

    internal ShopGridAmbient() => Reset();

    internal double Time => _t;
    internal int ActiveCount => _count;
    internal Effect Active(int i) => _active[i];
    internal int EndedCount => _endedCount;
    internal Effect Ended(int i) => _ended[i];

    /// <summary>
    /// Bits above the nine grid spots are dropped.
    /// </summary>
    internal void SetTargets(Fx kind, int spots) => _targets[(int)kind] = spots & AllSpots;

    internal void Reset()
    {
        _t = 0.0;
        // The first beat comes one second in, not at zero.
        _nextBeat = 1.0;
        _count = _endedCount = _picks = 0;
        // Each kind's first run is spread over its own cadence, so they do not all start together.
        for (int i = 0; i < Kinds; i++)
            _due[i] = Every[i] * AmbientMotion.Phase(i + 1);
    }

    /// <summary>
    /// Unlike Reset, this keeps the clock and each kind's next due time.
    /// </summary>
    internal void Clear() => _count = _endedCount = 0;

    /// <summary>Advance by <paramref name="dt"/>; ended effects are reported once in
    /// <see cref="EndedCount"/>/<see cref="Ended"/> right after this call so the caller can drop
    /// them.</summary>
    internal void Step(double dt)
    {
        _t += dt;
        // The ended list covers this step alone; entries from the previous step are discarded
        // here.
        _endedCount = 0;
        // The walk runs backward because a removed effect is replaced by the last one, which this
        // loop has already checked.
        for (int i = _count - 1; i >= 0; i--)
        {
            if (_t >= _active[i].Start + _active[i].Length)
            {
                _ended[_endedCount++] = _active[i];
                _active[i] = _active[--_count];
            }
        }
        if (_t < _nextBeat)
            return;
        _nextBeat = _t + BeatSec;
        TryStart();
    }

    private void TryStart()
    {
        // When both slots are taken, the beat passes without a start and due kinds wait for the
        // next one.
        if (_count >= MaxActive)
            return;
        int busyMask = 0, busyKinds = 0;
        for (int i = 0; i < _count; i++)
        {
            busyKinds |= 1 << (int)_active[i].Kind;
            if (_active[i].Spot >= 0)
                busyMask |= 1 << _active[i].Spot;
        }

        int kind = -1, free = 0;
        for (int k = 0; k < Kinds; k++)
        {
            // One-spot effects may not land on a spot already in use; the grid wave ignores that
            // rule.
            int open = IsWholeGrid((Fx)k) ? _targets[k] : _targets[k] & ~busyMask;
            if (open == 0 || _due[k] > _t || (busyKinds & (1 << k)) != 0)
                continue;
            // Of the kinds that are due, the one that has waited longest wins.
            if (kind < 0 || _due[k] < _due[kind])
                (kind, free) = (k, open);
        }
        if (kind < 0)
            return;

        int spot = -1;
        if (!IsWholeGrid((Fx)kind))
        {
            // Which eligible spot runs — a hash stream keyed by the pick counter.
            int pick = (int)(AmbientMotion.Phase(++_picks) * System.Numerics.BitOperations.PopCount((uint)free));
            // Clears the lowest set bit pick+1 times, so spot becomes the pick-th eligible spot
            // counted from the lowest bit.
            for (int bits = free; pick >= 0; pick--)
            {
                spot = System.Numerics.BitOperations.TrailingZeroCount(bits);
                bits &= bits - 1;
            }
        }
        _active[_count++] = new Effect((Fx)kind, spot, _t, Lasts[kind]);
        // The next run is timed from this start, not from when the effect ends.
        _due[kind] = _t + Every[kind];
    }

    /// <summary>A sin² bell over <paramref name="p"/> in [0, 1], zero at both ends.</summary>
    internal static float Bell(float p)
    {
        float s = MathF.Sin(MathF.PI * Mathf.Clamp(p, 0f, 1f));
        return s * s;
    }

    /// <summary>The grid wave at a spot: the bell starts later the farther the spot sits from the
    /// top-left corner.</summary>
    internal static float WaveAt(float p, int spot)
    {
        float delay = (ShopGrid.Row(spot) + ShopGrid.Column(spot)) / 4f;
        // The delay is 0 to 1 across the grid; for example, the bottom-right spot (delay 1) runs
        // its bell over p from 0.55 to 1.
        return Bell((p - delay * 0.55f) / 0.45f);
    }
}
