using System.Diagnostics;
using System.Threading.Tasks;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

// Backdrop bench: runs a no-backdrop baseline and then each backdrop mode on a
// full-screen host for 300 frames, and prints the frame and backdrop callback
// timing. Run: godot --headless --rendering-method gl_compatibility
//   --path . res://tests/BackdropBench.tscn --quit-after 1000
public partial class BackdropBench : Node
{
    // Warmup frames run unmeasured first: first-use costs belong to the
    // first render ever, not to steady-state ticks.
    private const int Warmup = 30;
    private const int FrameCount = 300;
    private static readonly Vector2 ScreenSize = new(1080, 1920);

    public override void _Ready() => _ = Run();

    private async Task Run()
    {
        MotionSettings.ReducedMotion = false;
        // Uncapped so each frame's average reflects work done rather than waiting for the display.
        Engine.MaxFps = 0; // measure CPU frame cost, not the 60Hz display cap
        DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled);
        // Engine error early-warning (tests see the log, progress does not):
        // counts real SHADER/engine push_errors during the bench loop.
        var catcher = new EngineErrorCatcher();
        OS.AddLogger(catcher);

        GD.Print("BENCH mode | frame avg ms | backdrop C# us/frame | _Draw calls | C# bytes/frame | engine errors");
        // The baseline pass gives the cost of an empty host, to subtract from each mode's row.
        await RunFrames(null, catcher); // null = no backdrop baseline
        foreach (AnimatedBackdrop.BackdropMode mode in System.Enum.GetValues<AnimatedBackdrop.BackdropMode>())
            await RunFrames(mode, catcher);

        OS.RemoveLogger(catcher);
        GetTree().Quit();
    }

    private async Task RunFrames(AnimatedBackdrop.BackdropMode? mode, EngineErrorCatcher catcher)
    {
        var host = new Control { Size = ScreenSize };
        AddChild(host);

        var backdrop = mode is { } m
            ? new TimedBackdrop { Mode = m, PaintBase = true }
            : null;
        if (backdrop != null)
            host.AddChild(backdrop);

        for (var i = 0; i < Warmup; i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        if (backdrop != null)
        {
            // Cleared after warmup so only the measured frames count toward the backdrop timing.
            backdrop.Ticks = 0;
            backdrop.Draws = 0;
        }
        var errorsBefore = catcher.Count;
        var start = Time.GetTicksUsec();
        var allocBefore = System.GC.GetAllocatedBytesForCurrentThread();
        for (var i = 0; i < FrameCount; i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // Whole-thread bytes over 300 frames, so engine-side managed allocations are included too;
        // integer division drops remainders.
        var managedBytes = (System.GC.GetAllocatedBytesForCurrentThread() - allocBefore) / FrameCount;
        var frameAvgMs = (Time.GetTicksUsec() - start) / 1000.0 / FrameCount;
        var backdropUs = backdrop == null
            ? 0.0
            : backdrop.Ticks * 1_000_000.0 / System.Diagnostics.Stopwatch.Frequency / FrameCount;
        GD.Print($"BENCH {mode?.ToString() ?? "none"} | {frameAvgMs:0.000} | {backdropUs:0.0} | {backdrop?.Draws ?? 0} | {managedBytes} | {catcher.Count - errorsBefore}");
        host.QueueFree();
        // One frame lets the freed host leave the tree before the next mode's host is added.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private sealed partial class TimedBackdrop : AnimatedBackdrop
    {
        public long Ticks;
        public int Draws;

        public override void _Process(double delta)
        {
            var start = System.Diagnostics.Stopwatch.GetTimestamp();
            base._Process(delta);
            // Process and draw time are summed into the same counter, so the column covers both
            // callbacks.
            Ticks += System.Diagnostics.Stopwatch.GetTimestamp() - start;
        }

        public override void _Draw()
        {
            var start = System.Diagnostics.Stopwatch.GetTimestamp();
            base._Draw();
            Ticks += System.Diagnostics.Stopwatch.GetTimestamp() - start;
            Draws++;
        }
    }
}
