// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Timer (counts down with
// the frames while it can process).
using System;

namespace Godot;

public partial class Timer : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName Timeout = "timeout";
    }
    public new class MethodName : Node.MethodName
    {
        public static readonly StringName Start = "start";
        public static readonly StringName Stop = "stop";
    }
    public new class PropertyName : Node.PropertyName
    {
        public static readonly StringName WaitTime = "wait_time";
    }

    public enum TimerProcessCallback : long { Physics = 0, Idle = 1 }

    public event Action Timeout { add => AddSignalHandler(SignalName.Timeout, value); remove => RemoveSignalHandler(SignalName.Timeout, value); }

    private double _timeLeft = -1;
    private double _wait = 1;

    public TimerProcessCallback ProcessCallback { get; set; } = TimerProcessCallback.Idle;
    public double WaitTime { get => _wait; set { if (value <= 0) { GD.PushError("Time should be greater than zero."); return; } _wait = value; } }
    public bool OneShot { get; set; }
    public bool Autostart { get; set; }
    public bool Paused { get; set; }
    public bool IgnoreTimeScale { get; set; }
    public double TimeLeft => _timeLeft < 0 ? 0 : _timeLeft;
    public double GetTimeLeft() => TimeLeft;

    /// <summary>
    /// Starting a timer that is outside the scene tree works here; Godot refuses with an error, and
    /// the timer stays stopped.
    /// </summary>
    public void Start(double timeSec = -1)
    {
        if (timeSec > 0) _wait = timeSec;
        _timeLeft = _wait;
        SetProcessInternal(true);
    }

    public void Stop()
    {
        _timeLeft = -1;
        SetProcessInternal(false);
    }

    public bool IsStopped() => _timeLeft < 0;

    internal override void NotificationCore(int what)
    {
        if (what == (int)NotificationReady && Autostart) Start();
        base.NotificationCore(what);
    }

    internal override void InternalProcess(double delta)
    {
        if (Paused || _timeLeft < 0) return;
        _timeLeft -= delta * (IgnoreTimeScale ? 1 : Engine.TimeScale);
        // The timeout fires once the time left reaches zero exactly; Godot fires only when it
        // drops below zero.
        if (_timeLeft > 0) return;
        if (OneShot) Stop();
        else _timeLeft = Math.Max(_timeLeft + _wait, 0.0001);
        Emit(SignalName.Timeout);
    }
}
