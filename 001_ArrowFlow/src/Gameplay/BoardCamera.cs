using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The board's pan and zoom (PLY-311). The board's measured rect is the rest view at zoom 1;
/// zoom turns about the board's centre, a pan shifts it in screen pixels, and both stay inside
/// <see cref="RouteStyle.CamZoomMin"/>..<see cref="RouteStyle.CamZoomMax"/> and within a board's
/// reach of the rest view. A fresh board settles in from <see cref="RouteStyle.CamIntroZoom"/>,
/// and a recentre eases back to the rest view. <see cref="Apply"/> writes the view onto the
/// board node as its position and scale.
/// </summary>
internal sealed class BoardCamera
{
    private Vector2 _origin;
    private Vector2 _size;
    private float _zoom = 1f;
    private Vector2 _pan;

    // A running ease from (_fromZoom, _fromPan) back to the rest view.
    private bool _easing;
    private double _easeTime;
    private double _easeLength;
    private float _fromZoom;
    private Vector2 _fromPan;

    public float Zoom => _zoom;
    public Vector2 Pan => _pan;

    /// <summary>Takes the board's measured rect as the rest view. Animated, the board settles
    /// in from the intro zoom; under reduced motion it is at rest at once.</summary>
    public void Reset(Vector2 boardTopLeft, Vector2 boardSize, bool animate)
    {
        _origin = boardTopLeft;
        _size = boardSize;
        _pan = Vector2.Zero;
        _easing = false;
        if (animate && !MotionSettings.ReducedMotion)
        {
            _zoom = RouteStyle.CamIntroZoom;
            BeginEase(RouteStyle.CamSettleSec);
        }
        else
        {
            _zoom = 1f;
        }
    }

    /// <summary>Eases back to the rest view (a double tap on empty board).</summary>
    public void ResetAnimated()
    {
        if (MotionSettings.ReducedMotion)
        {
            _easing = false;
            _zoom = 1f;
            _pan = Vector2.Zero;
            return;
        }
        BeginEase(RouteStyle.CamResetSec);
    }

    /// <summary>Stops a running settle or recentre where it is, so manual input takes over.</summary>
    public void CancelSettle() => _easing = false;

    /// <summary>Zooms by <paramref name="factor"/>, keeping the screen point
    /// <paramref name="screenPoint"/> over the same spot of the board.</summary>
    public void ZoomAt(Vector2 screenPoint, float factor)
    {
        float next = Mathf.Clamp(_zoom * factor, RouteStyle.CamZoomMin, RouteStyle.CamZoomMax);
        if (Mathf.IsEqualApprox(next, _zoom)) return;
        Vector2 center = _size / 2f;
        Vector2 local = (screenPoint - _origin - center - _pan) / _zoom + center;
        _zoom = next;
        _pan = screenPoint - _origin - center - (local - center) * _zoom;
        ClampPan();
    }

    /// <summary>Moves the view by <paramref name="delta"/> screen pixels.</summary>
    public void PanBy(Vector2 delta)
    {
        _pan += delta;
        ClampPan();
    }

    /// <summary>Advances a running ease; true when the view moved and needs applying.</summary>
    public bool Step(double delta)
    {
        if (!_easing) return false;
        _easeTime += delta;
        float t = _easeLength > 0 ? Mathf.Clamp((float)(_easeTime / _easeLength), 0f, 1f) : 1f;
        // Cubic ease-out: quick at first, gentle as it lands.
        float eased = 1f - (1f - t) * (1f - t) * (1f - t);
        _zoom = Mathf.Lerp(_fromZoom, 1f, eased);
        _pan = _fromPan.Lerp(Vector2.Zero, eased);
        if (t >= 1f) _easing = false;
        return true;
    }

    /// <summary>Writes the view onto <paramref name="node"/>: zoom about the board's centre,
    /// then the pan.</summary>
    public void Apply(Node2D node)
    {
        Vector2 center = _size / 2f;
        node.Position = _origin + center - center * _zoom + _pan;
        node.Scale = Vector2.One * _zoom;
    }

    private void BeginEase(double seconds)
    {
        _easing = true;
        _easeTime = 0;
        _easeLength = seconds;
        _fromZoom = _zoom;
        _fromPan = _pan;
    }

    /// <summary>The view may move at most a zoomed board's reach from the rest view on each axis.</summary>
    private void ClampPan()
    {
        Vector2 reach = _size * _zoom * RouteStyle.CamPanClampFrac / 2f;
        _pan = new Vector2(Mathf.Clamp(_pan.X, -reach.X, reach.X), Mathf.Clamp(_pan.Y, -reach.Y, reach.Y));
    }
}
