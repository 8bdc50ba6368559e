using Godot;
using ArrowFlow.Core;
using System.Collections.Generic;

namespace ArrowFlow.UI;

/// <summary>
/// A pointer-feedback overlay: a small translucent dot appears on every input-down anywhere on
/// the screen and fades on release, so the player sees where their finger/mouse is during
/// gameplay. It uses a single quiet colour so it never competes with the colours of the puzzle
/// underneath, and it only cares where the pointer is.
///
/// One Control draws every active ripple instead of one node per tap, which keeps the rest of
/// the scene tree untouched.
///
/// <para>While held, a solid dot grows to full size. On release the dot flashes back at full
/// size and fades, while a ring expands outward and fades, so a tap reads as registered and
/// then confirmed.</para>
/// </summary>
public partial class TapRipple : Control
{
    /// <summary>How long a held press takes to grow the solid dot to full size and alpha (base; scaled).</summary>
    private const float PressFadeInSec = 0.10f;
    /// <summary>How long the solid dot takes to fade out after release (base; scaled).</summary>
    private const float ReleaseFadeOutSec = 0.22f;
    /// <summary>How long the ring takes to expand from its start size to its max size (base; scaled).</summary>
    private const float RingExpandSec = 0.50f;
    /// <summary>
    /// Watchdog: a press still held after this long is treated as released, so a ripple whose
    /// input-up was lost never sits on-screen forever.
    /// </summary>
    private const float MaxHoldSec = 1.20f;
    /// <summary>Solid inner dot's max radius and peak alpha on press.</summary>
    private const float SolidRadiusPx = 26f;
    private const float SolidAlpha = 0.16f;
    /// <summary>Outward, expanding ring.</summary>
    private const float RingStartRadiusPx = 20f;
    private const float RingMaxRadiusPx = 56f;
    private const float RingAlpha = 0.30f;
    private const float RingWidthPx = 2.5f;

    private enum Phase { Pressed, Released }

    private sealed class Ripple
    {
        public Vector2 Position;
        public Phase Phase;
        public float PressAge;    // seconds since input-down.
        public float ReleaseAge;  // seconds since input-up.
        public int PointerKey;    // touch index, or a sentinel for the mouse
    }

    /// <summary>Sentinel PointerKey for the (single) mouse, touch uses the event's own non-negative index.</summary>
    private const int MouseKey = int.MinValue;

    private readonly List<Ripple> _ripples = new List<Ripple>();
    /// <summary>
    /// Current held ripple per pointer, so an input-up lands on that pointer's ripple.
    /// </summary>
    private readonly Dictionary<int, Ripple> _byPointer = new Dictionary<int, Ripple>();
    private readonly Stack<Ripple> _pool = new Stack<Ripple>();

    /// <summary>How many taps are currently animating.</summary>
    public int ActiveRippleCount => _ripples.Count;
    /// <summary>How many of those are still in the held (pressed) phase — a test handle.</summary>
    public int PressedRippleCount
    {
        get { int n = 0; foreach (var r in _ripples) if (r.Phase == Phase.Pressed) n++; return n; }
    }

    /// <summary>Total scaled length of the release animation (the longer of the dot fade and the ring expansion).</summary>
    internal static float ReleaseDurationSec
        => Mathf.Max(ReleaseFadeOutSec, RingExpandSec) * Core.RippleSpeed.CurrentDurationScale;

    public TapRipple()
    {
        // Ignore keeps the overlay from eating clicks or touches; input is read in _Input, which
        // runs before GUI handling, so the puzzle underneath still receives every event.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        // Processing stays off until the first press, so an idle overlay costs nothing per frame.
        SetProcess(false);
    }

    public override void _Input(InputEvent @event)
    {
        switch (@event)
        {
            // Only the left button makes a ripple; other buttons fall through and are ignored.
            case InputEventMouseButton mb when mb.ButtonIndex == MouseButton.Left && mb.Device != InputEvent.DeviceIdEmulation:
                if (mb.Pressed) BeginRipple(MouseKey, mb.Position);
                else EndRipple(MouseKey);
                break;
            case InputEventScreenTouch tc:
                if (tc.Pressed) BeginRipple(tc.Index, tc.Position);
                else EndRipple(tc.Index);
                break;
        }
    }

    /// <summary>Begins a ripple on input-down; it holds (growing) until the matching input-up.</summary>
    private void BeginRipple(int pointer, Vector2 pos)
    {
        // Finished ripples are recycled from the pool rather than allocated each tap; every field
        // the draw reads is reset below, ReleaseAge included once it is released.
        var r = _pool.Count > 0 ? _pool.Pop() : new Ripple();
        r.Position = pos;
        r.Phase = Phase.Pressed;
        r.PressAge = 0f;
        r.PointerKey = pointer;
        // A second down on the same pointer overwrites the map entry; the older ripple stays in
        // the list, still Pressed, until the watchdog releases it after MaxHoldSec.
        _byPointer[pointer] = r;
        _ripples.Add(r);
        SetProcess(true);
    }

    /// <summary>Ends this pointer's held ripple (marks Released so it fades on its own). No-op if it's no longer held.</summary>
    private void EndRipple(int pointer)
    {
        // Returns quietly for an up with no held ripple, e.g. one the watchdog already released.
        if (!_byPointer.TryGetValue(pointer, out var r) || r.PointerKey != pointer) return;
        if (r.Phase == Phase.Pressed)
        {
            r.Phase = Phase.Released;
            r.ReleaseAge = 0f;
        }
        _byPointer.Remove(pointer);
    }

    public override void _Process(double delta)
    {
        // Safety net for a frame scheduled after the last ripple was removed.
        if (_ripples.Count == 0)
        {
            SetProcess(false);
            return;
        }

        float dt = (float)delta;
        // Scaled duration of the whole release animation.
        float releaseDur = ReleaseDurationSec;
        // Iterate backwards so removal during iteration is safe.
        for (int i = _ripples.Count - 1; i >= 0; i--)
        {
            var r = _ripples[i];
            // Held ripples only age here; they are never removed until they have gone through
            // Released.
            if (r.Phase == Phase.Pressed)
            {
                r.PressAge += dt;
                if (r.PressAge >= MaxHoldSec)
                {
                    // watchdog: the input-up may have been lost, so end the press here
                    r.Phase = Phase.Released;
                    r.ReleaseAge = 0f;
                    // The map is cleared only if it still points at this ripple, so a newer press
                    // on the same pointer keeps its entry.
                    if (_byPointer.TryGetValue(r.PointerKey, out var cur) && cur == r)
                        _byPointer.Remove(r.PointerKey);
                }
                continue;
            }
            r.ReleaseAge += dt;
            // Removal waits for the longer of the two release animations, 0.50 s at scale 1, so
            // the ring is never cut off while the dot is already gone.
            if (r.ReleaseAge >= releaseDur)
            {
                _ripples.RemoveAt(i);
                _pool.Push(r);
            }
        }

        // Redraw every processed frame so the fade advances even when no input arrives.
        QueueRedraw();

        // Turns processing off in the same frame the last ripple finishes, instead of one frame
        // later.
        if (_ripples.Count == 0) SetProcess(false);
    }

    public override void _Draw()
    {
        Color baseColor = RouteStyle.Stroke;
        float dScale = Core.RippleSpeed.CurrentDurationScale;
        // Scaled phase lengths.
        float pfi = PressFadeInSec * dScale;
        float roF = ReleaseFadeOutSec * dScale;
        float reX = RingExpandSec * dScale;

        foreach (Ripple r in _ripples)
        {
            if (r.Phase == Phase.Pressed)
            {
                // held → grows to full size, showing the finger is down the instant it lands.
                float t = Mathf.Clamp(r.PressAge / pfi, 0f, 1f);
                // The dot starts at 40% radius and zero alpha; at scale 1 after 0.05 s t is 0.5,
                // so the radius is 26 × 0.7 = 18.2 px and the alpha is 0.08.
                DrawCircle(r.Position, SolidRadiusPx * Mathf.Lerp(0.4f, 1f, t), new Color(baseColor, SolidAlpha * t));
                continue;
            }

            // released → the solid dot flashes back at full size and fades, while the ring pops outward and fades.
            float tEnd = Mathf.Clamp(r.ReleaseAge / roF, 0f, 1f);
            // At scale 1, 0.11 s after release tEnd is 0.5, so the full-size dot shows at alpha
            // 0.08; after 0.22 s it is no longer drawn.
            if (tEnd < 1f) DrawCircle(r.Position, SolidRadiusPx, new Color(baseColor, SolidAlpha * (1f - tEnd)));
            float t2 = Mathf.Clamp(r.ReleaseAge / reX, 0f, 1f);
            if (t2 < 1f)
            {
                // At scale 1, 0.25 s after release t2 is 0.5, so the ring is at 38 px radius with
                // alpha 0.15.
                float radiusRelease = Mathf.Lerp(RingStartRadiusPx, RingMaxRadiusPx, t2);
                DrawArc(r.Position, radiusRelease, 0f, Mathf.Tau, 48,
                        new Color(baseColor, RingAlpha * (1f - t2)), RingWidthPx, true);
            }
        }
    }
}
