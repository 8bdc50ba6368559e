using System;
using Godot;
using ArrowFlow.Core;

namespace ArrowFlow.UI;

// NODE SEQUENCE ACROSS LEVELS — a horizontal ScrollContainer of nodes:
// completed to the left, current highlighted, locked greyed to the right.
// A wheel notch moves the view by one node (eased, or a snap under Reduced
// Motion); dragging scrolls directly. A tap opens a level, and a hold on a
// completed node fires NodeHeld.
public partial class LevelTrackRow : ScrollContainer
{
    public Action<int> NodeTapped;
    public Action<int> LockedNodeTapped;
    public Action<int> NodeHeld;

    // ---- Dimensions ----
    public const float TrackHeight = 37f;
    public const float NodeRadius = 24f;
    public const float CurrentRadius = 30f;
    public const float CurrentRingRadius = 35f;
    private const float CellStep = 86f;
    private const float EdgePad = 43f;
    private const float CompletedAlpha = 0.6f;
    private const float LockedAlpha = 0.45f;
    // Window: BackWindow completed levels behind the current node and
    // AheadWindow upcoming levels past it.
    private const int BackWindow = 10;
    private const int AheadWindow = 5;

    private TrackContent _content;
    // Touch + drag surface: drag to scroll, tap a node to open it.
    private bool _held;
    private bool _dragging;
    private Vector2 _pressPos;
    private int _pressScroll;
    private LevelTrackNode _pressedNode;          // null = no node under the press
    // Hold gesture: a press on a completed node for HoldThresholdSec fires
    // NodeHeld. Starting a drag cancels it; a release before the threshold
    // is handled as a plain tap.
    private const float HoldThresholdSec = 0.45f;
    private double _holdElapsed;
    private bool _holdFired;
    // Eased wheel-scroll target; null when no scroll animation is running.
    private float? _scrollAnimTarget;

    public override void _Ready()
    {
        _content = new TrackContent();
        AddChild(_content);
    }

    public void Rebuild()
    {
        int current = Progress.Instance.NextLevelId;
        // Clamped so the window never starts below level 1; with current 3 and BackWindow 10,
        // first is 1 and only two completed nodes show.
        int first = Mathf.Max(1, current - BackWindow);
        int last = Mathf.Min(999, current + AheadWindow);
        _content.Configure(first, last, current, CellStep, EdgePad, CompletedAlpha, LockedAlpha);

        // Scroll so the level before the current one sits at the left edge.
        int anchor = current > 1 ? current - 1 : current;
        // Example: current 25, first 15, anchor 24 gives 9 * 86 = 774 px, putting level 24 at the
        // left edge.
        float target = (anchor - first) * CellStep;
        // Deferred because the scroll bar's MaxValue and Page are not updated for the new content
        // size until layout runs; clamping now would use the old range.
        Callable.From(() => ApplyInitialScroll(target)).CallDeferred();
    }

    private void ApplyInitialScroll(float target)
    {
        var bar = GetHScrollBar();
        // Max scroll is the bar range minus the visible page, floored at 0 when the content is
        // narrower than the view.
        float max = Mathf.Max(0f, (float)(bar.MaxValue - bar.Page));
        ScrollHorizontal = (int)Mathf.Clamp(target, 0f, max);
    }

    public override void _GuiInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton mb when mb.ButtonIndex == MouseButton.Left:
                HandlePress(mb.Pressed, mb.Position);
                break;
            case InputEventMouseButton mb when mb.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown
                                                   or MouseButton.WheelLeft or MouseButton.WheelRight:
                if (mb.Pressed)
                {
                    HandleWheel(mb.ButtonIndex);
                    AcceptEvent();
                }
                break;
            case InputEventMouseMotion motion when _held:
                HandleMotion(motion.Position);
                break;
            case InputEventScreenTouch touch:
                HandlePress(touch.Pressed, touch.Position);
                break;
            case InputEventScreenDrag drag when _held:
                HandleMotion(drag.Position);
                break;
        }
    }

    // One wheel notch moves the view by one node, stacking on a running animation.
    private void HandleWheel(MouseButton button)
    {
        float direction = button == MouseButton.WheelDown || button == MouseButton.WheelRight ? 1f : -1f;
        // Starting from the pending target lets rapid notches add up (two notches move 172 px)
        // instead of restarting from the half-eased position.
        float from = _scrollAnimTarget ?? ScrollHorizontal;
        var bar = GetHScrollBar();
        float max = Mathf.Max(0f, (float)(bar.MaxValue - bar.Page));
        float target = Mathf.Clamp(from + direction * CellStep, 0f, max);
        if (MotionSettings.ReducedMotion)
        {
            ScrollHorizontal = (int)target;
            _scrollAnimTarget = null;
            return;
        }
        _scrollAnimTarget = target;
    }

    // Drives the hold timer and the eased wheel scroll.
    public override void _Process(double delta)
    {
        // The hold timer only runs while pressed, not dragging, and before it has fired, so
        // NodeHeld fires at most once per press.
        if (_held && !_dragging && !_holdFired)
        {
            var node = _pressedNode;
            if (node != null && node.State == LevelTrackNodeState.Completed)
            {
                _holdElapsed += delta;
                if (_holdElapsed >= HoldThresholdSec)
                {
                    _holdFired = true;
                    NodeHeld?.Invoke(node.LevelId);
                }
            }
        }

        if (!_scrollAnimTarget.HasValue) return;
        float target = _scrollAnimTarget.Value;
        // Frame-rate independent easing: each frame closes 1 - e^(-8·delta) of the gap, about
        // 12.5% at 60 fps, so the duration does not depend on frame rate.
        float t = 1f - Mathf.Exp(-8f * (float)delta);
        float next = Mathf.Lerp((float)ScrollHorizontal, target, t);
        // ScrollHorizontal is an int, so near the target the lerp can round back to the same
        // pixel; without the second test the animation could stall just short and never clear.
        if (Mathf.Abs(target - next) < 0.5f || (int)next == ScrollHorizontal)
        {
            next = target;
            _scrollAnimTarget = null;
        }
        ScrollHorizontal = (int)next;
    }

    private void HandlePress(bool pressed, Vector2 pos)
    {
        if (pressed)
        {
            _held = true;
            _dragging = false;
            _pressPos = pos;
            _pressScroll = ScrollHorizontal;
            _pressedNode = HitTest(pos);
            _holdElapsed = 0;
            _holdFired = false;
            return;
        }
        // A release with no matching press (for example one that began outside this control) is
        // ignored.
        if (!_held) return;
        _held = false;
        // A drag or a fired hold consumes the press, so releasing after either never also counts
        // as a tap.
        if (!_dragging && !_holdFired)
        {
            var node = _pressedNode;
            if (node != null)
            {
                if (node.State == LevelTrackNodeState.Locked)
                    LockedNodeTapped?.Invoke(node.LevelId);
                else
                    NodeTapped?.Invoke(node.LevelId);
            }
        }
        _pressedNode = null;
    }

    private void HandleMotion(Vector2 pos)
    {
        float dx = pos.X - _pressPos.X;
        // Movement must exceed 12 px before it counts as a drag, so small finger jitter during a
        // tap or hold does not cancel it.
        if (!_dragging && Mathf.Abs(dx) > 12f)
        {
            _dragging = true;
            // Clearing the pressed node stops the hold timer and the tap, and the drag overrides
            // any running wheel animation.
            _pressedNode = null;
            _scrollAnimTarget = null;
        }
        if (_dragging)
            ScrollHorizontal = _pressScroll - (int)dx;
    }

    private LevelTrackNode HitTest(Vector2 localPos)
    {
        // Hit-testing is done in global space because nodes are children of the scrolled content,
        // so their local positions do not account for the current scroll.
        Vector2 globalPos = GetGlobalTransform() * localPos;
        foreach (var node in _content.Nodes)
        {
            if (node.GetGlobalRect().HasPoint(globalPos)) return node;
        }
        return null;
    }
}
