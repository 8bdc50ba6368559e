// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Range, ScrollBar,
// HScrollBar, VScrollBar.
using System;

namespace Godot;

public partial class Range : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName ValueChanged = "value_changed";
        public static readonly StringName Changed = "changed";
    }
    public new class MethodName : Control.MethodName { }
    public new class PropertyName : Control.PropertyName
    {
        public static readonly StringName Value = "value";
    }

    public delegate void ValueChangedEventHandler(double value);

    public event ValueChangedEventHandler ValueChanged { add => AddSignalHandler(SignalName.ValueChanged, value); remove => RemoveSignalHandler(SignalName.ValueChanged, value); }
    public event Action Changed { add => AddSignalHandler(SignalName.Changed, value); remove => RemoveSignalHandler(SignalName.Changed, value); }

    private double _min, _max = 100, _step = 0.01, _page, _value;

    public virtual void _ValueChanged(double newValue) { }

    public double MinValue { get => _min; set { _min = value; if (_max < _min) _max = _min; Reclamp(); Emit(SignalName.Changed); } }
    public double MaxValue { get => _max; set { _max = Math.Max(value, _min); Reclamp(); Emit(SignalName.Changed); } }
    public double Step { get => _step; set { _step = value; Emit(SignalName.Changed); } }
    public double Page { get => _page; set { _page = Math.Clamp(value, 0, _max - _min); Reclamp(); Emit(SignalName.Changed); } }
    public bool ExpEdit { get; set; }
    public bool Rounded { get; set; }
    public bool AllowGreater { get; set; }
    public bool AllowLesser { get; set; }

    private double Clamp(double v)
    {
        if (_step > 0) v = Math.Round((v - _min) / _step) * _step + _min;
        if (Rounded) v = Math.Round(v);
        if (!AllowGreater && v > _max - _page) v = _max - _page;
        if (!AllowLesser && v < _min) v = _min;
        return v;
    }

    private void Reclamp()
    {
        double v = Clamp(_value);
        if (v != _value) SetValue(v);
    }

    public double Value { get => _value; set => SetValue(value); }

    public void SetValue(double value)
    {
        double v = Clamp(value);
        if (v == _value) return;
        _value = v;
        QueueRedraw();
        Guard(() => _ValueChanged(v));
        Emit(SignalName.ValueChanged, v);
        OnValueSet();
    }

    public void SetValueNoSignal(double value)
    {
        _value = Clamp(value);
        OnValueSet();
    }

    /// <summary>What a subclass does after the value changes (a scroll bar moves its container's content).</summary>
    internal virtual void OnValueSet() { }

    internal void SetRangeQuiet(double max, double page)
    {
        _max = Math.Max(max, _min);
        _page = Math.Clamp(page, 0, _max - _min);
        _value = Clamp(_value);
    }

    public double GetValue() => _value;
    public double GetMin() => _min;
    public double GetMax() => _max;
    public double GetPage() => _page;
    /// <summary>
    /// GetAsRatio and SetAsRatio are always linear here and ExpEdit changes nothing. Godot maps the
    /// ratio on a logarithmic scale when ExpEdit is set.
    /// </summary>
    public double GetAsRatio() => _max - _min == 0 ? 0 : (_value - _min) / (_max - _min);
    public void SetAsRatio(double value) => SetValue(_min + value * (_max - _min));
    public double Ratio { get => GetAsRatio(); set => SetAsRatio(value); }
    /// <summary>
    /// Share and Unshare do nothing in this stub. In Godot, Share links this range's value, bounds
    /// and page with the given Range so they change together.
    /// </summary>
    public void Share(Node with) { }
    public void Unshare() { }
}

public partial class ScrollBar : Range
{
    public new class SignalName : Range.SignalName
    {
        public static readonly StringName Scrolling = "scrolling";
    }

    public event Action Scrolling { add => AddSignalHandler(SignalName.Scrolling, value); remove => RemoveSignalHandler(SignalName.Scrolling, value); }

    internal Action? Moved;

    public float CustomStep { get; set; } = -1;

    public ScrollBar()
    {
        Step = 0;
    }

    internal override void OnValueSet() => Moved?.Invoke();
}

public partial class HScrollBar : ScrollBar
{
}

public partial class VScrollBar : ScrollBar
{
}
