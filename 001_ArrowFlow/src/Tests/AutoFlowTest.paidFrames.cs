/*
 * Checks the paid avatar frames, ids 4 and up. It first asks whether each frame animates at large
 * and small sizes and under Reduced Motion. It then draws frames 4 to 11 at eight sizes, in the
 * dark and then the light palette, inside a probe's draw callback. Each pass measures the thread's
 * allocations while an added logger counts engine errors. Reduced Motion and the palette are put
 * back in the finally block, and the logger is removed before its count is checked.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest
{
    /// <summary>Paid frames, wave 2 art: each moves at full size and is still when small, stops
    /// under Reduced Motion, and draws at every size in both palettes without allocating or
    /// logging an engine error.</summary>
    private async Task CheckPaidFrameDrawing()
    {
        MotionSettings.ReducedMotion = false;
        // Range(4, Count) yields one id per catalog entry starting at 4, so a catalog of 8 gives
        // ids 4 to 11.
        Check(Enumerable.Range(4, PaidFrame.Catalog.Count).All(id => AvatarFrames.Animates(id, 112f) && !AvatarFrames.Animates(id, 40f)),
            "frames wave 2 art: every paid frame moves at 112 px and is still at 40 px (the plain version)");
        MotionSettings.ReducedMotion = true;
        Check(Enumerable.Range(4, PaidFrame.Catalog.Count).All(id => !AvatarFrames.Animates(id, 112f)),
            "frames wave 2 art: Reduced Motion stops them all");
        MotionSettings.ReducedMotion = false;

        var catcher = new EngineErrorCatcher();
        OS.AddLogger(catcher);
        // Remembered so the palette the run started in is restored afterwards.
        var dark = RouteStyle.IsDark;
        var probe = new LeagueDrawProbe { Size = new Vector2(400, 400) };
        // -1 means the body never ran, so a skipped draw fails the zero check instead of passing
        // it.
        long allocated = -1;
        var calls = 0;
        var drawnBefore = AvatarFrames.FramesDrawn;
        probe.Body = ci =>
        {
            var sizes = new[] { 112f, 60f, 45f, 44f, 40f, 33f, 32f, 20f };
            // One pass first, so the measured pass below draws from a warm state.
            for (var frame = 4; frame < 12; frame++)
                foreach (var size in sizes)
                    AvatarFrames.DrawAt(ci, frame, new Rect2(100, 100, size, size), 0.7, 1f, null);
            // The mark is taken after the warm-up pass, so only the 300 measured passes count.
            var mark = GC.GetAllocatedBytesForCurrentThread();
            for (var i = 0; i < 300; i++)
            {
                // Each pass advances time by 0.211, so 300 passes sample up to about 63 seconds of
                // motion at uneven phases.
                var time = i * 0.211;
                foreach (var size in sizes)
                {
                    for (var frame = 4; frame < 12; frame++)
                    {
                        AvatarFrames.DrawAt(ci, frame, new Rect2(60 + i % 7, 90, size, size), time, i % 4 == 0 ? 0.5f : 1f, null);
                        calls++;
                    }
                }
            }
            allocated = GC.GetAllocatedBytesForCurrentThread() - mark;
        };
        AddChild(probe);
        try
        {
            foreach (var light in new[] { false, true })
            {
                // ApplyPalette takes "dark", so the first loop (light false) draws dark and the
                // second draws light.
                RouteStyle.ApplyPalette(!light);
                // Reset each palette, so calls > 0 proves this redraw ran the body.
                calls = 0;
                probe.QueueRedraw();
                await WaitFrames(3);
                Check(probe.Ran && allocated == 0 && calls > 0 && AvatarFrames.FramesDrawn > drawnBefore,
                    $"frames wave 2 art ({(light ? "light" : "dark")}): every paid frame at every size across its motion allocates nothing (allocated {allocated} bytes over {calls} draws)");
            }
            MotionSettings.ReducedMotion = true;
            // Reset so the check below reads only the Reduced Motion redraw.
            allocated = -1;
            probe.QueueRedraw();
            await WaitFrames(3);
            Check(allocated == 0, $"frames wave 2 art: Reduced Motion draws the still frames without allocating (allocated {allocated})");
        }
        finally
        {
            RouteStyle.ApplyPalette(dark);
            MotionSettings.ReducedMotion = false;
            OS.RemoveLogger(catcher);
            probe.QueueFree();
            await WaitFrames(1);
        }
        // Read after the logger is removed, so the count covers both palettes and the Reduced
        // Motion pass.
        Check(catcher.Count == 0, $"frames wave 2 art: drawing the paid frames logs no engine error ({catcher.Count}: {catcher.First})");
    }
}
