using System;
using Godot;

namespace ArrowFlow.UI;

/// <summary>The online-status dot: a filled green circle with an
/// expanding "pinging" ring on a 6 s cycle. Shared by every place a player
/// dot is drawn, so the ping looks identical wherever it appears.
/// Stateless like MedalBadge: every frame is drawn inline, no per-dot nodes
/// and no queue_free path.</summary>
internal static class OnlineDot
{
    /// <summary>The canonical online green (#3FAE5A). One source for every
    /// dot.</summary>
    internal static readonly Color Green = new("#3FAE5A");

    /// <summary>One ping per cycle. ~0.17 Hz: calm among the app's breathing
    /// accents, never a competing attention point.</summary>
    internal const float PingPeriodSec = 6f;
    /// <summary>How much of the cycle the ring is visible.</summary>
    internal const float PingLengthSec = 1f;
    /// <summary>Phase shift per leaderboard rank, wrapped by the ping period,
    /// so adjacent rows don't ping together. A phase offset on the shared
    /// clock, N accents on 1 timer.</summary>
    private const float RankPhaseStepSec = 3.708204f;

    /// <summary>Injectable clock — tests swap in a deterministic seconds
    /// source before driving.</summary>
    internal static Func<double> NowSec = () => Time.GetTicksMsec() / 1000.0;

    /// <summary>Per-rank phase for the leaderboard's hand-drawn dots (ranks
    /// are 1-based; rank 0 or below keeps the unstaggered phase, and a dot
    /// drawn without an offset uses phase 0). Pure; pinned by the phase
    /// test.</summary>
    internal static float PhaseFor(long rank)
        => (float)(Math.Max(0L, rank) * (double)RankPhaseStepSec % PingPeriodSec);

    /// <summary>0→1 across the first PingLengthSec of each cycle (offset by
    /// the dot's phase), -1 for the quiet five sixths between pings. Pure;
    /// pinned by tests at exact seconds and phases.</summary>
    internal static float PingProgress(float phaseOffset)
    {
        // Checked before the clock is read, so reduced motion suppresses the ping whatever the
        // phase.
        if (MotionSettings.ReducedMotion) return -1f;   // still ring, no ping
        // Example: at 13.5 s with phase 0, 13.5 % 6 = 1.5, past the 1 s window, so no ring.
        double phase = (NowSec() + phaseOffset) % PingPeriodSec;
        // Only the first second of each 6 s cycle yields progress; the remaining five sixths
        // return -1.
        return phase < PingLengthSec ? (float)(phase / PingLengthSec) : -1f;
    }

    /// <summary>The backdrop ring and the dot, plus the ping ring while in
    /// window.</summary>
    internal static void Draw(CanvasItem ci, Vector2 center, float radius, Color ringColor, float phaseOffset = 0f)
    {
        // Counted before any drawing, so every call registers even when no ping ring is shown.
        Draws++;
        // Backdrop is 2 px wider than the dot, leaving a visible rim of ringColor around the green
        // fill.
        ci.DrawCircle(center, radius + 2f, ringColor, true, -1f, true);
        ci.DrawCircle(center, radius, Green, true, -1f, true);
        float t = PingProgress(phaseOffset);
        if (t >= 0f)
        {
            // Ring starts at the backdrop edge and grows by 1.6 radii; with radius 5 it runs from
            // 7 to 15 px.
            float r = radius + 2f + t * radius * 1.6f;
            // Alpha fades from 0.5 to 0 as t goes from 0 to 1, so the ring vanishes as it reaches
            // full size.
            ci.DrawArc(center, r, 0f, Mathf.Tau, 24, new Color(Green, (1f - t) * 0.5f), 2f, true);
        }
    }

    /// <summary>Tests' window onto the per-frame draw cadence (the
    /// badge/consequence/medal pattern): Draw is called from each host's own
    /// _Draw, so reaching zero means none of them is drawing the dot.</summary>
    internal static int Draws;
}
