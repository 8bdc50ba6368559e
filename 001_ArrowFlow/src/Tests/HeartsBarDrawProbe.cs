using System;
using Godot;

namespace ArrowFlow.Tests;

public partial class HeartsBarDrawProbe : ArrowFlow.UI.HeartsBar
{
    /// <summary>
    /// Stays -1 until a measured pass runs, telling "never measured" apart from zero bytes.
    /// </summary>
    public long Allocated = -1;

    public int Frames;

    public double FrameDelta;

    // Alloc-gate probe: after a warmup, measures the managed bytes allocated
    // on this thread across `Frames` draws (optionally advancing the
    // animation by `FrameDelta` before each one).
    public override void _Draw()
    {
        // With no frames requested this draws normally, so the probe also works as a plain bar.
        if (Frames <= 0)
        {
            base._Draw();
            return;
        }

        for (var i = 0; i < 6; i++)
            base._Draw(); // JIT / first-use warmup
        var before = GC.GetAllocatedBytesForCurrentThread();
        for (var i = 0; i < Frames; i++)
        {
            if (FrameDelta > 0)
                _Process(FrameDelta);
            base._Draw();
        }
        Allocated = GC.GetAllocatedBytesForCurrentThread() - before;
        // Reset so later redraws take the plain path and keep the measured value.
        Frames = 0;
    }
}
