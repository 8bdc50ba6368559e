// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: the deferred-call queue.
using System;
using System.Collections.Generic;

namespace Godot;

/// <summary>Calls made with CallDeferred/SetDeferred, run in order when the frame flushes them.</summary>
internal static class MessageQueue
{
    private static readonly object Lock = new();
    private static readonly Queue<(GodotObject? Target, Action Call)> Calls = new();

    public static void Push(GodotObject? target, Action call)
    {
        lock (Lock) Calls.Enqueue((target, call));
    }

    public static int Count { get { lock (Lock) return Calls.Count; } }

    /// <summary>Runs every queued call, including those queued while flushing.</summary>
    public static void Flush()
    {
        int guard = 0;
        while (true)
        {
            (GodotObject? Target, Action Call) item;
            lock (Lock)
            {
                if (Calls.Count == 0) return;
                item = Calls.Dequeue();
            }
            if (item.Target != null && !GodotObject.IsInstanceValid(item.Target)) continue;
            try { item.Call(); }
            catch (Exception e) { GD.ReportException(e); }
            if (++guard > 1_000_000) { GD.PushError("MessageQueue: too many deferred calls in one flush."); return; }
        }
    }
}
