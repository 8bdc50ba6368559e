// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Tween and its tweeners,
// advanced by SceneTree.Step with Godot's transition and ease curves.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Tween : RefCounted
{
    public new class SignalName : RefCounted.SignalName
    {
        public static readonly StringName StepFinished = "step_finished";
        public static readonly StringName LoopFinished = "loop_finished";
        public static readonly StringName Finished = "finished";
    }
    public new class MethodName : RefCounted.MethodName
    {
        public static readonly StringName Kill = "kill";
        public static readonly StringName Stop = "stop";
        public static readonly StringName Play = "play";
        public static readonly StringName Pause = "pause";
    }
    public new class PropertyName : RefCounted.PropertyName { }

    public enum TweenProcessMode : long { Physics = 0, Idle = 1 }
    public enum TweenPauseMode : long { Bound = 0, Stop = 1, Process = 2 }
    public enum TransitionType : long { Linear = 0, Sine = 1, Quint = 2, Quart = 3, Quad = 4, Expo = 5, Elastic = 6, Cubic = 7, Circ = 8, Bounce = 9, Back = 10, Spring = 11 }
    public enum EaseType : long { In = 0, Out = 1, InOut = 2, OutIn = 3 }

    public delegate void StepFinishedEventHandler(long idx);
    public delegate void LoopFinishedEventHandler(long loopCount);

    public event StepFinishedEventHandler StepFinished { add => AddSignalHandler(SignalName.StepFinished, value); remove => RemoveSignalHandler(SignalName.StepFinished, value); }
    public event LoopFinishedEventHandler LoopFinished { add => AddSignalHandler(SignalName.LoopFinished, value); remove => RemoveSignalHandler(SignalName.LoopFinished, value); }
    public event Action Finished { add => AddSignalHandler(SignalName.Finished, value); remove => RemoveSignalHandler(SignalName.Finished, value); }

    private readonly List<List<Tweener>> _steps = new();
    private int _current;
    private bool _parallelAll, _parallelNext;
    private TransitionType _trans = TransitionType.Linear;
    private EaseType _ease = EaseType.InOut;
    private int _loops = 1, _loopsDone;
    private float _speed = 1;
    private bool _running = true, _dead, _started, _ignoreTimeScale;
    private double _elapsed;
    private Node? _bound;
    private TweenPauseMode _pauseMode = TweenPauseMode.Bound;
    private TweenProcessMode _processMode = TweenProcessMode.Idle;

    /// <summary>
    /// A Tween built with new works here and steps like any other; Godot refuses that with an error
    /// saying a Tween can't be created directly and must come from create_tween().
    /// </summary>
    public Tween() { }

    internal TransitionType DefaultTrans => _trans;
    internal EaseType DefaultEase => _ease;

    private T Append<T>(T tweener) where T : Tweener
    {
        // A finished or killed tween pushes an error here but still takes the tweener. Godot
        // returns null and appends nothing, and it also refuses to append once the tween has
        // started, which this stub does not check.
        if (_dead) GD.PushError("Tween invalid: can't append to a finished or killed tween.");
        tweener.ParentTween = this;
        if ((_parallelAll || _parallelNext) && _steps.Count > 0) _steps[^1].Add(tweener);
        else _steps.Add(new List<Tweener> { tweener });
        _parallelNext = false;
        return tweener;
    }

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
        => Append(new PropertyTweener(@object, property, finalVal, duration, _trans, _ease));
    public IntervalTweener TweenInterval(double time) => Append(new IntervalTweener(time));
    public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener(callback));
    public MethodTweener TweenMethod(Callable method, Variant from, Variant to, double duration)
        => Append(new MethodTweener(method, from, to, duration, _trans, _ease));
    public SubtweenTweener TweenSubtween(Tween subtween) => Append(new SubtweenTweener(subtween));

    public Tween BindNode(Node node) { _bound = node; return this; }
    public Tween SetProcessMode(TweenProcessMode mode) { _processMode = mode; return this; }
    public Tween SetPauseMode(TweenPauseMode mode) { _pauseMode = mode; return this; }
    public Tween SetIgnoreTimeScale(bool ignore = true) { _ignoreTimeScale = ignore; return this; }
    public Tween SetParallel(bool parallel = true) { _parallelAll = parallel; return this; }
    public Tween SetLoops(int loops = 0) { _loops = loops; return this; }
    public int GetLoopsLeft() => _loops <= 0 ? -1 : _loops - _loopsDone;
    public Tween SetSpeedScale(float speed) { _speed = speed; return this; }
    public Tween SetTrans(TransitionType trans) { _trans = trans; return this; }
    public Tween SetEase(EaseType ease) { _ease = ease; return this; }
    public Tween Parallel() { _parallelNext = true; return this; }
    public Tween Chain() { _parallelNext = false; _parallelAll = false; return this; }

    public void Stop()
    {
        _running = false;
        _started = false;
        _current = 0;
        _loopsDone = 0;
        _elapsed = 0;
    }
    public void Pause() => _running = false;
    public void Play() => _running = true;
    public void Kill() { _dead = true; _running = false; }
    public double GetTotalElapsedTime() => _elapsed;
    public bool IsRunning() => _running && !_dead;
    public bool IsValid() => !_dead;

    internal bool CanStep(bool treePaused)
    {
        if (_bound != null && !IsInstanceValid(_bound)) { Kill(); return false; }
        return _pauseMode switch
        {
            TweenPauseMode.Process => true,
            TweenPauseMode.Stop => !treePaused,
            _ => _bound != null ? _bound.IsInsideTree() && _bound.CanProcess() : !treePaused,
        };
    }

    public bool CustomStep(double delta)
    {
        bool r = _running;
        _running = true;
        bool alive = Step(delta, true);
        if (alive) _running = r;
        return alive;
    }

    /// <summary>Advances the tween; false once it is finished or killed.</summary>
    internal bool Step(double delta, bool custom = false)
    {
        if (_dead) return false;
        if (!_running) return true;
        if (_steps.Count == 0)
        {
            GD.PushError("Tween without commands, aborting.");
            Kill();
            return false;
        }
        if (_bound != null && !IsInstanceValid(_bound)) { Kill(); return false; }
        double rem = delta * _speed * (_ignoreTimeScale || custom ? 1 : Engine.TimeScale);
        _elapsed += rem;
        if (!_started)
        {
            _started = true;
            StartStep();
        }
        double loopStartRem = rem;
        while (!_dead && _running)
        {
            bool stepDone = true;
            double leftover = rem;
            foreach (var t in _steps[_current].ToArray())
            {
                double left = rem;
                if (!t.IsDone && !t.StepBy(ref left)) stepDone = false;
                leftover = Math.Min(leftover, left);
                if (_dead) return false;
            }
            if (!stepDone) return true;
            rem = Math.Max(0, leftover);
            Emit(SignalName.StepFinished, (long)_current);
            _current++;
            if (_current >= _steps.Count)
            {
                _loopsDone++;
                // LoopFinished fires here after every loop, the last one included; Godot does not
                // emit loop_finished after the final loop and sends only finished there.
                Emit(SignalName.LoopFinished, (long)_loopsDone);
                if (_loops > 0 && _loopsDone >= _loops)
                {
                    _dead = true;
                    _running = false;
                    Emit(SignalName.Finished);
                    return false;
                }
                _current = 0;
                StartStep();
                // A loop that took no time would loop forever within one frame: the rest waits for the next frame.
                if (rem >= loopStartRem)
                {
                    if (_loops > 0) return true;
                    GD.PushError("Infinite loop detected. Check set_loops() description for more info.");
                    Kill();
                    return false;
                }
                loopStartRem = rem;
                continue;
            }
            StartStep();
        }
        return !_dead;
    }

    private void StartStep()
    {
        foreach (var t in _steps[_current]) t.Begin();
    }

    /// <summary>Interpolates between two values with a transition and ease, as Tween.interpolate_value does.</summary>
    public static Variant InterpolateValue(Variant initialValue, Variant deltaValue, double elapsedTime, double duration, TransitionType transType, EaseType easeType)
    {
        double w(double b, double c) => Easing.Run(transType, easeType, Math.Min(elapsedTime, duration), b, c, duration);
        switch (initialValue.Obj)
        {
            case double d: return w(d, deltaValue.AsDouble());
            case long l: return (long)Math.Round(w(l, deltaValue.AsDouble()));
            case bool b: return elapsedTime >= duration ? deltaValue.AsBool() : b;
            case Vector2 v:
            {
                var dv = deltaValue.AsVector2();
                return new Vector2((float)w(v.X, dv.X), (float)w(v.Y, dv.Y));
            }
            case Vector2I vi:
            {
                var dv = deltaValue.AsVector2I();
                return new Vector2I((int)Math.Round(w(vi.X, dv.X)), (int)Math.Round(w(vi.Y, dv.Y)));
            }
            case Vector3 v3:
            {
                var dv = deltaValue.AsVector3();
                return new Vector3((float)w(v3.X, dv.X), (float)w(v3.Y, dv.Y), (float)w(v3.Z, dv.Z));
            }
            case Color c:
            {
                var dc = deltaValue.AsColor();
                return new Color((float)w(c.R, dc.R), (float)w(c.G, dc.G), (float)w(c.B, dc.B), (float)w(c.A, dc.A));
            }
            case Rect2 r:
            {
                var dr = deltaValue.AsRect2();
                return new Rect2((float)w(r.Position.X, dr.Position.X), (float)w(r.Position.Y, dr.Position.Y), (float)w(r.Size.X, dr.Size.X), (float)w(r.Size.Y, dr.Size.Y));
            }
            // Types not listed above hold their start value until the duration is over and then
            // jump to start plus delta. Godot also interpolates other types, such as Quaternion
            // and Transform2D.
            default: return elapsedTime >= duration ? Add(initialValue, deltaValue) : initialValue;
        }
    }

    internal static Variant Add(Variant a, Variant b) => a.Obj switch
    {
        double d => d + b.AsDouble(),
        long l => b.Obj is double bd ? l + bd : l + b.AsInt64(),
        Vector2 v => v + b.AsVector2(),
        Vector2I vi => vi + b.AsVector2I(),
        Vector3 v3 => v3 + b.AsVector3(),
        Color c => c + b.AsColor(),
        Rect2 r => new Rect2(r.Position + b.AsRect2().Position, r.Size + b.AsRect2().Size),
        _ => b,
    };

    internal static Variant Sub(Variant a, Variant b) => a.Obj switch
    {
        double d => d - b.AsDouble(),
        long l => b.Obj is double bd ? l - bd : l - b.AsInt64(),
        Vector2 v => v - b.AsVector2(),
        Vector2I vi => vi - b.AsVector2I(),
        Vector3 v3 => v3 - b.AsVector3(),
        Color c => c - b.AsColor(),
        Rect2 r => new Rect2(r.Position - b.AsRect2().Position, r.Size - b.AsRect2().Size),
        _ => a,
    };

    /// <summary>Brings a final value to the type of the start value where Godot would accept it (an int for a float).</summary>
    internal static Variant Match(Variant like, Variant value)
    {
        if (like.Obj is double && value.Obj is long l) return (double)l;
        if (like.Obj is long && value.Obj is double) return value;
        if (like.Obj is Vector2 && value.Obj is Vector2I vi) return (Vector2)vi;
        return value;
    }
}

public abstract partial class Tweener : RefCounted
{
    public new class SignalName : RefCounted.SignalName
    {
        public static readonly StringName Finished = "finished";
    }
    public new class MethodName : RefCounted.MethodName { }
    public new class PropertyName : RefCounted.PropertyName { }

    public event Action Finished { add => AddSignalHandler(SignalName.Finished, value); remove => RemoveSignalHandler(SignalName.Finished, value); }

    internal Tween? ParentTween;
    internal bool IsDone;
    protected double Elapsed;
    protected double Delay;

    /// <summary>Starts (or restarts, on a new loop) this tweener.</summary>
    internal virtual void Begin() { Elapsed = 0; IsDone = false; }

    /// <summary>Advances by <paramref name="left"/>; returns true when finished, leaving in it the time not used.</summary>
    internal abstract bool StepBy(ref double left);

    protected void Finish()
    {
        IsDone = true;
        Emit(SignalName.Finished);
    }
}

public partial class PropertyTweener : Tweener
{
    private readonly WeakReference<GodotObject> _target;
    private readonly string _property;
    private readonly Variant _finalGiven;
    private readonly double _duration;
    private Tween.TransitionType _trans;
    private Tween.EaseType _ease;
    private Variant? _from;
    private bool _fromCurrent, _relative;
    private Variant _initial, _delta, _final;
    private Callable? _interpolator;

    internal PropertyTweener(GodotObject target, NodePath property, Variant finalVal, double duration, Tween.TransitionType trans, Tween.EaseType ease)
    {
        _target = new WeakReference<GodotObject>(target);
        _property = ((string)property).TrimStart(':');
        _finalGiven = finalVal;
        _duration = duration;
        _trans = trans;
        _ease = ease;
    }

    public PropertyTweener From(Variant value) { _from = value; return this; }
    public PropertyTweener FromCurrent() { _fromCurrent = true; return this; }
    public PropertyTweener AsRelative() { _relative = true; return this; }
    public PropertyTweener SetTrans(Tween.TransitionType trans) { _trans = trans; return this; }
    public PropertyTweener SetEase(Tween.EaseType ease) { _ease = ease; return this; }
    public PropertyTweener SetCustomInterpolator(Callable interpolatorMethod) { _interpolator = interpolatorMethod; return this; }
    public PropertyTweener SetDelay(double delay) { Delay = delay; return this; }

    private bool _begun;

    internal override void Begin()
    {
        base.Begin();
        _begun = false;
    }

    private void Capture(GodotObject target)
    {
        _begun = true;
        Variant current = target.GetIndexed(_property);
        _initial = _from.HasValue && !_fromCurrent ? Tween.Match(current, _from.Value) : current;
        _final = Tween.Match(_initial, _finalGiven);
        if (_relative) _final = Tween.Add(_initial, _final);
        _delta = Tween.Sub(_final, _initial);
    }

    internal override bool StepBy(ref double left)
    {
        if (!_target.TryGetTarget(out var target) || !IsInstanceValid(target))
        {
            Finish();
            return true;
        }
        Elapsed += left;
        if (Elapsed < Delay) { left = 0; return false; }
        if (!_begun) Capture(target);
        double t = Elapsed - Delay;
        if (t >= _duration)
        {
            target.SetIndexed(_property, _final);
            left = t - _duration;
            Finish();
            return true;
        }
        Variant value;
        if (_interpolator is { } f)
        {
            double w = Easing.Run(_trans, _ease, t, 0, 1, _duration);
            value = Tween.Add(_initial, Scale(_delta, f.Call(w).AsDouble()));
        }
        else value = Tween.InterpolateValue(_initial, _delta, t, _duration, _trans, _ease);
        target.SetIndexed(_property, value);
        left = 0;
        return false;
    }

    /// <summary>
    /// Only these four types are scaled by the custom interpolator's weight. Any other keeps its
    /// whole delta, so it reaches the final value at once; Godot blends any interpolable type by
    /// the returned weight.
    /// </summary>
    private static Variant Scale(Variant v, double k) => v.Obj switch
    {
        double d => d * k,
        long l => (long)Math.Round(l * k),
        Vector2 p => p * (float)k,
        Color c => c * (float)k,
        _ => v,
    };
}

public partial class IntervalTweener : Tweener
{
    private readonly double _time;
    internal IntervalTweener(double time) { _time = time; }

    internal override bool StepBy(ref double left)
    {
        Elapsed += left;
        if (Elapsed < _time) { left = 0; return false; }
        left = Elapsed - _time;
        Finish();
        return true;
    }
}

public partial class CallbackTweener : Tweener
{
    private readonly Callable _callback;
    internal CallbackTweener(Callable callback) { _callback = callback; }

    public CallbackTweener SetDelay(double delay) { Delay = delay; return this; }

    internal override bool StepBy(ref double left)
    {
        Elapsed += left;
        if (Elapsed < Delay) { left = 0; return false; }
        left = Elapsed - Delay;
        try { _callback.Invoke(System.Array.Empty<Variant>()); }
        catch (Exception e) { GD.ReportException(e); }
        Finish();
        return true;
    }
}

public partial class MethodTweener : Tweener
{
    private readonly Callable _method;
    private readonly Variant _from, _to;
    private readonly double _duration;
    private Tween.TransitionType _trans;
    private Tween.EaseType _ease;

    internal MethodTweener(Callable method, Variant from, Variant to, double duration, Tween.TransitionType trans, Tween.EaseType ease)
    {
        _method = method;
        _from = from;
        _to = Tween.Match(from, to);
        _duration = duration;
        _trans = trans;
        _ease = ease;
    }

    public MethodTweener SetDelay(double delay) { Delay = delay; return this; }
    public MethodTweener SetTrans(Tween.TransitionType trans) { _trans = trans; return this; }
    public MethodTweener SetEase(Tween.EaseType ease) { _ease = ease; return this; }

    internal override bool StepBy(ref double left)
    {
        if (_method.Delegate == null && !IsInstanceValid(_method.Target)) { Finish(); return true; }
        Elapsed += left;
        if (Elapsed < Delay) { left = 0; return false; }
        double t = Elapsed - Delay;
        bool done = t >= _duration;
        Variant value = done ? _to : Tween.InterpolateValue(_from, Tween.Sub(_to, _from), t, _duration, _trans, _ease);
        try { _method.Invoke(new[] { value }); }
        catch (Exception e) { GD.ReportException(e); }
        if (!done) { left = 0; return false; }
        left = t - _duration;
        Finish();
        return true;
    }
}

public partial class SubtweenTweener : Tweener
{
    private readonly Tween _sub;
    internal SubtweenTweener(Tween sub) { _sub = sub; }

    public SubtweenTweener SetDelay(double delay) { Delay = delay; return this; }

    internal override bool StepBy(ref double left)
    {
        Elapsed += left;
        if (Elapsed < Delay) { left = 0; return false; }
        double d = left;
        left = 0;
        if (_sub.Step(d, true)) return false;
        Finish();
        return true;
    }
}

/// <summary>A one-shot timer of the SceneTree (<see cref="SceneTree.CreateTimer"/>).</summary>
public partial class SceneTreeTimer : RefCounted
{
    public new class SignalName : RefCounted.SignalName
    {
        public static readonly StringName Timeout = "timeout";
    }
    public new class MethodName : RefCounted.MethodName { }
    public new class PropertyName : RefCounted.PropertyName
    {
        public static readonly StringName TimeLeft = "time_left";
    }

    public event Action Timeout { add => AddSignalHandler(SignalName.Timeout, value); remove => RemoveSignalHandler(SignalName.Timeout, value); }

    public double TimeLeft { get; set; }
    public void SetTimeLeft(double time) => TimeLeft = time;
    public double GetTimeLeft() => TimeLeft;

    internal bool ProcessAlways, ProcessInPhysics, IgnoreTimeScale;

    internal bool Advance(double delta)
    {
        TimeLeft -= delta;
        return TimeLeft <= 0;
    }

    internal void Fire()
    {
        TimeLeft = 0;
        Emit(SignalName.Timeout);
    }
}
