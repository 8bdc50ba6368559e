using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// A row of 5 pips for a notched setting (arrow speed, ripple speed, trail strength or text size).
/// Three coupled inputs, same value: tap a pip, drag the knob (which snaps to the nearest pip), or ←/→.
/// </summary>
public partial class ArrowSpeedControl : Control
{
    public enum SpeedSetting
    {
        ArrowSpeed,
        RippleSpeed,
        TrailStrength,
        TextSize,
    }

    public SpeedSetting Setting { get; set; } = SpeedSetting.ArrowSpeed;

    public const float RowHeight = 108;
    private const float PadX = 20;
    private const float LabelCenterY = 30;
    // Pips, track, and knob all share this Y.
    private const float TrackY = 64;
    private const float TrackH = 10;
    private const float KnobR = 14;
    private const float KnobRingW = 4;
    private const float TickR = 3;
    private const float EndCaptionCenterY = 96;
    private const float GlideSec = 0.14f;
    private const float GlideEaseShare = 0.75f; // share of GlideSec for the ease-out; rest is the overshoot
    private const float OvershootPx = 1.5f;     // clamped to 5% of the travel distance
    private const float PulseSec = 0.12f;
    private const float PulseGrow = 0.08f;      // knob barely inflates
    private const float FlashSec = 0.28f;
    private static readonly Color TrackIdle = new("#AEB4C8");

    // Shared between the idle track and the lit stretch of track, so one instance serves both fills.
    private readonly StyleBoxFlat _pill = MakePill();

    private bool _dragging;
    private float _knobX;

    private bool _gliding;
    private float _glideFrom;
    private float _glideT;

    // Both start expired, so a freshly built control rests at the resting frame with no draw pending.
    private float _pulseT = PulseSec;
    private float _flashT = FlashSec;
    private int _flashNotch;

    private int _changeCount;

    public override void _Ready()
    {
        FocusMode = FocusModeEnum.All;
        MouseFilter = MouseFilterEnum.Pass;
        CustomMinimumSize = new Vector2(0, RowHeight);
    }

    /// <summary>
    /// Paired with _ExitTree so a freed control never stays subscribed to the static event.
    /// </summary>
    public override void _EnterTree() => RouteStyle.PaletteChanged += QueueRedraw;
    public override void _ExitTree() => RouteStyle.PaletteChanged -= QueueRedraw;

    private string Caption => Setting switch
    {
        SpeedSetting.RippleSpeed => "Ripple speed",
        SpeedSetting.TrailStrength => "Trail strength",
        SpeedSetting.TextSize => "Text size",
        _ => "Arrow speed",
    };

    /// <summary>
    /// These fallbacks are display-only. With no settings instance, SetNotch refuses to change
    /// anything.
    /// </summary>
    private int Current => Setting switch
    {
        SpeedSetting.RippleSpeed => UserSettings.Instance?.RippleSpeedNotch ?? 3,
        SpeedSetting.TrailStrength => TrailStrength.CurrentNotch,
        SpeedSetting.TextSize => UserSettings.Instance?.TextSizeNotch ?? 2,
        _ => UserSettings.Instance?.ArrowSpeedNotch ?? 4,
    };

    private float TrackLeft => 34;
    /// <summary>
    /// The knob radius is reserved at the right so the knob at notch 5 stays inside the padding.
    /// </summary>
    private float TrackRight => Size.X - PadX - KnobR;

    private static StyleBoxFlat MakePill()
    {
        var pill = new StyleBoxFlat { AntiAliasing = true, AntiAliasingSize = 1f };
        pill.SetCornerRadiusAll(5);
        return pill;
    }

    /// <summary>
    /// Pips are evenly spaced. With Size.X = 400 the track runs from 34 to 366, so notch 3 sits at
    /// 200.
    /// </summary>
    internal float PipX(int notch) =>
        Mathf.Lerp(TrackLeft, TrackRight, (ExitSpeed.Clamp(notch) - 1) / 4f);

    internal int NotchAtX(float x)
    {
        float span = TrackRight - TrackLeft;
        if (span <= 0) return Current; // zero-width rect -- hold state rather than pop to notch 1
        float t = Mathf.Clamp((x - TrackLeft) / span, 0f, 1f);
        // t is clamped, so the result is always 1..5. Example: a span of 332 px with x 100 px past
        // TrackLeft gives t≈0.30, then 1.2, which rounds to notch 2.
        return 1 + Mathf.RoundToInt(t * 4f);
    }

    // --- Derived draw values, exposed so the visual contract is assertable headless ---

    internal int ChangeCount => _changeCount;
    internal bool IsGliding => _gliding;
    internal float KnobDrawX => (_dragging || _gliding) ? _knobX : PipX(Current);

    internal float KnobScale => !MotionSettings.ReducedMotion && _pulseT < PulseSec
        ? 1f + PulseGrow * Mathf.Sin(Mathf.Pi * _pulseT / PulseSec)
        : 1f;

    internal float DotFlash(int notch) =>
        notch == _flashNotch && _flashT < FlashSec ? 1f - _flashT / FlashSec : 0f;

    /// <summary>Sets the notch directly, firing every change effect. _GuiInput routes through this; tests call it.</summary>
    internal void SetNotch(int notch)
    {
        notch = ExitSpeed.Clamp(notch);
        var settings = UserSettings.Instance;
        // Clamping comes first, so pressing → at notch 5 or ← at notch 1 lands on the current
        // notch and fires no sound, haptic or animation.
        if (notch == Current || settings == null) return;

        // Read before the setting is written, because Current switches to the new notch as soon as
        // the setter runs and KnobDrawX would then report the destination.
        float from = KnobDrawX; // captured before the new Current takes effect

        if (Setting == SpeedSetting.RippleSpeed)
            settings.SetRippleSpeedNotch(notch);
        else if (Setting == SpeedSetting.TextSize)
            settings.SetTextSizeNotch(notch);
        else if (Setting == SpeedSetting.TrailStrength)
            settings.SetTrailStrengthNotch(notch);
        else
            settings.SetArrowSpeedNotch(notch);

        AudioManager.Instance?.PlaySfx("ui_open");
        HapticFeedback.Light();

        _changeCount++;
        _pulseT = 0f;
        _flashNotch = notch;
        _flashT = 0f;

        // While dragging the knob follows the pointer, so only taps and keys glide. A press sets
        // _dragging only after calling SetNotch, so the tap that starts a drag still glides.
        if (!_dragging) StartGlide(from); // _gliding set here so IsGliding is true on return

        SetProcess(true);
        QueueRedraw();
    }

    private void StartGlide(float from)
    {
        _knobX = from;
        _glideFrom = from;
        _glideT = 0f;
        // Under 0.5 px of travel, or with reduced motion, there is no glide and KnobDrawX falls
        // back to the pip straight away.
        _gliding = !MotionSettings.ReducedMotion && Mathf.Abs(from - PipX(Current)) > 0.5f;
        if (_gliding) SetProcess(true);
        QueueRedraw(); // paint the first frame now
    }

    private float GlideX()
    {
        float target = PipX(Current);
        float t = _glideT / GlideSec;
        if (t < GlideEaseShare)
        {
            // u falls from 1 to 0 over the first 75% (0.105 s), so the knob reaches the pip
            // exactly when the overshoot phase starts.
            float u = 1f - t / GlideEaseShare;
            return Mathf.Lerp(_glideFrom, target, 1f - u * u * u); // EaseOut cubic
        }
        // Capped overshoot past the pip, then back onto it.
        float overshoot = Mathf.Min(OvershootPx, 0.05f * Mathf.Abs(target - _glideFrom));
        // Half a sine wave pushes past the pip and returns to exactly zero offset at t = 1.
        float s = Mathf.Sin(Mathf.Pi * (t - GlideEaseShare) / (1f - GlideEaseShare));
        return target + Mathf.Sign(target - _glideFrom) * overshoot * s;
    }

    /// <summary>
    /// Advances the glide, pulse and flash clocks; stops processing once all of them have run out.
    /// </summary>
    public override void _Process(double delta)
    {
        float d = (float)delta;
        bool more = false;

        if (_gliding)
        {
            _glideT += d;
            _gliding = _glideT < GlideSec;
            // On the last tick the knob snaps to the pip, so any float drift in GlideX never
            // leaves it off-centre.
            _knobX = _gliding ? GlideX() : PipX(Current);
            more = _gliding;
        }
        if (_pulseT < PulseSec) { _pulseT += d; more |= _pulseT < PulseSec; }
        if (_flashT < FlashSec) { _flashT += d; more |= _flashT < FlashSec; }

        // Redraw is queued even on the tick that ends every clock, so the resting frame is painted
        // before processing stops.
        QueueRedraw();
        if (!more) SetProcess(false);
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton mouse && mouse.ButtonIndex == MouseButton.Left)
        {
            if (mouse.Pressed)
                FingerPress(mouse.Position.X);
            else
                FingerLift(mouse.Position.X);
        }
        else if (@event is InputEventMouseMotion motion && _dragging)
        {
            FingerMove(motion.Position.X);
        }
        else if (@event.IsActionPressed("ui_left"))
        {
            SetNotch(Current - 1);
            // The arrow keys are consumed even at the ends, so focus does not move to a
            // neighbouring control.
            AcceptEvent();
        }
        else if (@event.IsActionPressed("ui_right"))
        {
            SetNotch(Current + 1);
            AcceptEvent();
        }
    }

    internal void FingerPress(float x)
    {
        _knobX = KnobDrawX;
        // _knobX is seeded first so a drag that begins mid-glide starts from the drawn
        // position rather than a stale one.
        SetNotch(NotchAtX(x));
        _dragging = true;
        QueueRedraw();
    }

    internal void FingerMove(float x)
    {
        if (!_dragging) return;
        // A live drag follows the pointer directly.
        _gliding = false;
        // The knob is placed before SetNotch so the fill and knob track the raw pointer. The
        // notch only changes when a different pip becomes nearest.
        _knobX = Mathf.Clamp(x, TrackLeft, TrackRight);
        SetNotch(NotchAtX(x)); // live preview per pip crossed, never a glide
        QueueRedraw();
    }

    internal void FingerLift(float x)
    {
        if (!_dragging) return;
        _dragging = false;
        // Releasing between pips glides from the pointer position to the pip, e.g. from
        // x=150 back to a pip at 117.
        StartGlide(_knobX); // settle into the nearest pip, same clock as keyboard and tap
    }

    public override void _Notification(int what)
    {
        if (what == NotificationFocusEnter || what == NotificationFocusExit)
            QueueRedraw();
    }

    public override void _Draw()
    {
        // --- Label: Caption over inset track, Slow/Fast anchored at its own ends ---
        var font = UiType.SemiBold;
        // Offsets the baseline so the glyphs are vertically centred on LabelCenterY.
        float labelY = LabelCenterY + (font.GetAscent(UiType.Heading) - font.GetDescent(UiType.Heading)) / 2f;
        DrawString(font, new Vector2(PadX, labelY), Caption,
            HorizontalAlignment.Left, -1, UiType.Heading, RouteStyle.TextDark);

        // Read once so the fill, knob and flash agree.
        float knobX = KnobDrawX;

        // Track + fill: 2 px wider on each side than the pips' outer extent, so both
        // end Ticks stay fully inside the rounded cap.
        float trackX0 = TrackLeft - 5, trackX1 = TrackRight + 5;
        DrawPill(trackX0, trackX1, TrackIdle);       // the idle track
        // The fill ends at the knob centre, so it is empty at notch 1 and covers the whole track
        // at notch 5.
        DrawPill(trackX0, knobX, RouteStyle.AccentOrange); // the fill follows the knob

        // --- Pips ---
        var tick = new Color(RouteStyle.PanelCream, 0.9f);
        for (int i = 1; i <= 5; i++)
            DrawCircle(new Vector2(PipX(i), TrackY), TickR, tick, true, -1f, true);

        // --- Knob ---
        DrawKnob(new Vector2(knobX, TrackY));
        DrawFlash(knobX);

        // --- End captions ---
        var (leftCap, rightCap) = Setting switch
        {
            SpeedSetting.TrailStrength => ("Calm", "Big"),
            SpeedSetting.TextSize => ("Smaller", "Larger"),
            _ => ("Slow", "Fast"),
        };
        DrawEndCaption(leftCap, TrackLeft, HorizontalAlignment.Left);
        DrawEndCaption(rightCap, TrackRight, HorizontalAlignment.Right);
    }

    /// <summary>Fades a dot on the pip that was just selected.</summary>
    private void DrawFlash(float knobX)
    {
        float f = DotFlash(_flashNotch);
        if (f <= 0f) return;
        float px = PipX(_flashNotch);
        // Under the knob the dot takes the accent colour; elsewhere it's white.
        var edge = Mathf.Abs(px - knobX) < KnobR ? RouteStyle.AccentOrange : Colors.White;
        DrawCircle(new Vector2(px, TrackY), 4f, new Color(edge, f), true, -1f, true);
    }

    private void DrawPill(float x0, float x1, Color color)
    {
        // The style box is shared, so its colour must be set on every call. The idle track is
        // drawn before the fill so the fill paints on top.
        _pill.BgColor = color;
        DrawStyleBox(_pill, new Rect2(x0, TrackY - TrackH / 2f, x1 - x0, TrackH));
    }

    private void DrawKnob(Vector2 center)
    {
        float r = KnobR * KnobScale;
        // Soft shadow, offset 2 px down.
        var shadowCenter = center + new Vector2(0, 2);
        for (int i = 3; i >= 1; i--)
            DrawCircle(shadowCenter, r + i, new Color(0, 0, 0, 0.05f), true, -1f, true);
        DrawCircle(center, r, RouteStyle.PanelCream, true, -1f, true);
        DrawCircle(center, r - KnobRingW / 2f, RouteStyle.AccentOrange, false, KnobRingW, true);
        // The focus ring shows keyboard focus. _Notification redraws on focus changes so it
        // appears and clears.
        if (_dragging || HasFocus())
            DrawCircle(center, r + 5, new Color(RouteStyle.AccentOrange, 0.55f), false, 2, true);
    }

    private void DrawEndCaption(string text, float anchorX, HorizontalAlignment align)
    {
        var font = UiType.Medium;
        float w = font.GetStringSize(text, HorizontalAlignment.Left, -1, UiType.Caption).X;
        // The captions line up with the outer edge of the knob at either end pip, not with the pip
        // centre.
        float x = align == HorizontalAlignment.Left ? anchorX - KnobR : anchorX + KnobR - w;
        float y = EndCaptionCenterY + (font.GetAscent(UiType.Caption) - font.GetDescent(UiType.Caption)) / 2f;
        DrawString(font, new Vector2(x, y), text, HorizontalAlignment.Left, -1, UiType.Caption, RouteStyle.TitleWarm);
    }
}
