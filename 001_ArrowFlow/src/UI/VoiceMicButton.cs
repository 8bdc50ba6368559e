using System;
using ArrowFlow.Core;
using Godot;
using static ArrowFlow.UI.CanvasDrawing;
using static ArrowFlow.UI.RouteStyle;

namespace ArrowFlow.UI;

/// <summary>The mic button, and nothing but the mic button: hold to draft, let go to send.</summary>
public partial class VoiceMicButton : Control
{
    internal Func<(string Tower, string Urn)?> Target = () => null;
    internal bool Large = true;
    // internal for the regress.
    internal Func<string, bool> Refusal;
    internal const float CancelDistance = 120f;
    internal const float HoldMargin = 16f;
    internal const float StripHeight = 96f;
    private const float StripGap = 14f;
    internal Rect2? StripRect;

    private VoiceRecorder _rec;
    private VoiceMic _probe;
    private double _probeLeft;
    private double _explainLeft;
    private Vector2 _pressAt;
    private Vector2 _pressGlobal;
    private bool _cancelArmed;
    private bool _sending;
    private int _shownSecond = -1;
    private string _timeText = "0:00";
    private readonly StyleBoxFlat _box = new();
    private readonly StyleBoxFlat _glowBox = new() { AntiAliasing = true, BgColor = Colors.Transparent };
    private float _glow;

    // 60Hz; the button draws every frame anyway. At 60Hz 0.33 once cut the journey to 110ms: twice the brief.
    internal const float GlowFollow = 6f;
    // What reduced motion shows for the whole hold: the glow at 50%, comfortable and still. 80 reads a light on; 30 cannot be seen.
    internal const float SteadyGlow = 0.5f;
    // The line off the phone's measured voice: drafting glows at how loud it is.
    internal float GlowLevel => Recording ? _glow : 0f;

    /// <summary>
    /// Eases the glow toward the clamped level by delta times GlowFollow, capped at 1 so a long
    /// frame lands on the level and never overshoots. At 60Hz the step is 6/60 = 0.1: from 0 toward
    /// 1 the glow reads 0.1, then 0.19, then 0.271.
    /// </summary>
    internal static float StepGlow(float glow, float level, double delta)
        => glow + (Math.Clamp(level, 0f, 1f) - glow) * Math.Min(1f, (float)delta * GlowFollow);

    internal bool Recording => _rec != null;
    internal bool Explaining => _explainLeft > 0;
    internal bool Sending => _sending;
    internal bool CancelArmed => _cancelArmed;
    internal VoiceRecorder Recorder => _rec;
    internal string Label => Recording
        ? "Release to send"
        : VoiceClips.MicDeclined
            ? VoiceClips.MicOffLabel
            : "Hold to talk";
    // Where the strip rides: the chat's table column, behind this in the stacking. Measured against
    // this button's rect when it is still on the map; fed directly when the button has just been
    // blocked away, because the measurement is already gone by the time anyone asks. Either way the
    // band fills above the button from the table's left edge to its right.
    private Rect2 Strip => StripRect ?? new Rect2(0, -110f, Size.X, 96f);

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.None;
        SetProcess(false);
    }

    public override void _EnterTree()
    {
        RouteStyle.PaletteChanged += QueueRedraw;
    }

    public override void _ExitTree()
    {
        RouteStyle.PaletteChanged -= QueueRedraw;
        Cancel();
        StopProbe();
    }

    public override void _Notification(int what)
    {
        // The && binds tighter than ||: a hide anywhere up the tree or the app losing focus drops
        // the draft, and a draft still in progress is never sent from here.
        if (what == NotificationVisibilityChanged && !IsVisibleInTree() || what == NotificationApplicationFocusOut)
            Cancel();
    }

    public override void _GuiInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } mb:
                if (mb.Pressed) Press(mb.Position); else Release();
                AcceptEvent();
                break;
            // Motion counts only during a draft and with the left button still down.
            case InputEventMouseMotion mm when Recording && (mm.ButtonMask & MouseButtonMask.Left) != 0:
                Drag(mm.Position);
                AcceptEvent();
                break;
        }
    }

    internal void Press(Vector2 at)
    {
        // A press is ignored while a clip is sending, while a draft is running, or when there is
        // nothing to send to.
        if (_sending || Recording || Target() == null) return;
        // Desktop drafts on press, same as before. A phone asks nothing until the player has held the
        // button once, told in words, on a button that is drawn for them; the system permission sheet
        // is Apple's fixed call when drafting then. The explanation holds the button and drafts nothing.
        if (!VoiceClips.MicExplained)
        {
            // The flag is set before the device check, so desktop also spends its one explanation
            // here, silently, and drafts at once.
            VoiceClips.MicExplained = true;
            if (SettingsContent.IsMobileDevice)
            {
                Explain();
                return;
            }
        }
        // A null recorder means the mic could not start; the button then shows the off label until
        // a later tape succeeds.
        var r = VoiceRecorder.Begin(VoiceClips.MicFactory());
        if (r == null)
        {
            VoiceClips.MicDeclined = true;
            QueueRedraw();
            return;
        }
        _rec = r;
        VoiceClips.SetRecordFocus(true);
        _pressAt = at;
        _pressGlobal = GlobalPosition;
        _cancelArmed = false;
        _shownSecond = -1;
        // With reduced motion the glow starts at its steady value and never follows the voice.
        _glow = MotionSettings.ReducedMotion ? SteadyGlow : 0f;
        HapticFeedback.Selection();
        SetProcess(true);
        QueueRedraw();
    }

    internal void Drag(Vector2 at)
    {
        // Out the sides or below is hold-to-talk's normal way of saying no; only the way back counts.
        var hold = new Rect2(Vector2.Zero, Size).Grow(HoldMargin);
        // Cancel arms only once the pointer has left the button plus its 16px margin and moved
        // more than 120px to the left of where it was pressed. Leaving to the right, above or
        // below never arms it.
        bool now = !hold.HasPoint(at) && at.X - _pressAt.X < -CancelDistance;
        // Haptics and redraw fire only when the armed state flips, not on every motion event.
        if (now == _cancelArmed) return;
        _cancelArmed = now;
        HapticFeedback.Selection();
        QueueRedraw();
    }

    internal void Release()
    {
        if (!Recording) return;
        if (_cancelArmed) { Cancel(); return; }
        FinishAndSend();
    }

    // pointer-cancel lives here and nowhere else.
    internal void Cancel()
    {
        if (_rec == null) return;
        _rec.Stop();
        _rec = null;
        VoiceClips.SetRecordFocus(false);
        _cancelArmed = false;
        // Processing stays on while the explanation or the permission probe still has time left,
        // so their countdowns finish.
        SetProcess(Explaining || _probe != null);
        QueueRedraw();
    }

    private void FinishAndSend()
    {
        // The recorder is detached before Finish so that Recording is already false during any
        // redraw and a second Release does nothing.
        var rec = _rec;
        _rec = null;
        VoiceClips.SetRecordFocus(false);
        _cancelArmed = false;
        SetProcess(Explaining || _probe != null);
        var tape = rec.Finish();
        QueueRedraw();
        if (tape == null)
        {
            // An empty tape only says the mic was off when the player held longer than a tap needs,
            // looked at the spectrum moving the whole time and heard nothing. A second that went
            // nowhere on a slow machine says nothing, and a phone that explained itself never gets
            // here: its held second drafted nothing on purpose.
            if (rec.Elapsed >= 0.3 && rec.HeardNothing) VoiceClips.MicDeclined = true;
            return;
        }
        // A tape that came back clears the off state, even if the mic was marked declined before.
        VoiceClips.MicDeclined = false;
        // The target is asked again at send time, since it may have gone while the player held the
        // button; the tape is then dropped.
        if (Target() is not { } target) return;
        var (tower, urn) = target;
        _sending = true;
        // The callback may arrive after this node is freed; it checks first, and only then lets
        // presses through again.
        VoiceClips.Send(tower, urn, tape, ok => { if (!IsInstanceValid(this)) return; _sending = false; QueueRedraw(); }, Refusal);
    }

    // A phone holds the button over an explanation before the player has had it from us, and asks for nothing until they
    // hold it once more. The system sheet interrupts the app whenever we ask, and asking the moment the button is pressed
    // looks like a trap. But the sheet is the only thing that surfaces on a phone, and when granted it keeps recording
    // alive with the screen turned off mid hold, so the second hold drafts on it rather than ending the moment the
    // permission window opens. The probe ends with a bar of the spectrum.
    private void Explain()
    {
        _explainLeft = ExplainSec;
        _probe = VoiceClips.MicFactory();
        // A probe that cannot start marks the mic declined at once; otherwise it runs for
        // PermissionProbeSec and is stopped from _Process.
        if (_probe.Start()) _probeLeft = PermissionProbeSec;
        else { StopProbe(); VoiceClips.MicDeclined = true; }
        SetProcess(true);
        QueueRedraw();
    }

    private void StopProbe()
    {
        _probe?.Stop();
        _probe = null;
    }

    // The timer says when the probe is over without asking a device to wait on it.
    private const double PermissionProbeSec = 0.6;
    // Explained once, in words, then handed back. No flash text for accessibility; hearing the voice says the same.
    private const float ExplainSec = 3.5f;

    public override void _Process(double delta)
    {
        // The probe timer and the explanation timer run apart: the probe stops after 0.6s while
        // the explanation stays up for 3.5s.
        if (_probe != null && (_probeLeft -= delta) <= 0) StopProbe();
        // The explanation strip is drawn only while this is above zero, so the redraw on the frame
        // it runs out takes it away.
        if (_explainLeft > 0 && (_explainLeft -= delta) <= 0) QueueRedraw();
        var r = _rec;
        if (r != null)
        {
            r.Tick(delta);
            _glow = MotionSettings.ReducedMotion ? SteadyGlow : StepGlow(_glow, r.LevelNow, delta);
            // The button's global position was taken at press; if it moves more than 8 pixels
            // (compared squared, so 64), the layout under the hand has shifted and the draft is
            // dropped, not sent.
            if (GlobalPosition.DistanceSquaredTo(_pressGlobal) > 8 * 8)
            {
                Cancel();
                return;
            }
            // Hard cap: a draft sends itself at 5 seconds, whether or not the hand is still down.
            // The countdown ring in DrawRecording divides by the same 5.0.
            if (r.Elapsed >= 5.0)
            {
                FinishAndSend();
                return;
            }
            // Redraw only when the whole second changes, unless motion is on, when the spectrum
            // and ring need every frame.
            int s = (int)r.Elapsed;
            if (s != _shownSecond)
            {
                _shownSecond = s;
                // The timer never shows 0:00 once a draft is under way: second 0 is shown as one
                // second, so a tap reads 0:01. Duration takes milliseconds, so 3 seconds passes
                // 3000.
                _timeText = VoiceClips.Duration(Math.Max(1, s) * 1000);
                QueueRedraw();
            }
            else if (!MotionSettings.ReducedMotion)
                QueueRedraw();
        }
        // Processing only runs while a draft, the probe or the explanation is live; each of the
        // three counts itself down here, so the last one to end switches this off.
        if (_rec == null && _probe == null && _explainLeft <= 0) SetProcess(false);
    }

    public override void _Draw()
    {
        // The button is where the player's hand is holding it; they need the frame told to them.
        var radius = Large ? 24f : DuelButtons.Radius;
        // The glow is drawn first so the button's box covers its inner part and only the shadow
        // shows round it.
        if (Recording) DrawGlow(new Rect2(Vector2.Zero, Size), radius);
        var dead = VoiceClips.MicDeclined && !Recording;
        Box(new Rect2(Vector2.Zero, Size),
            dead ? PanelInset : Large ? AccentOrange : PrimaryButtonFill(false, false), radius);
        var ink = dead ? TextDark.Lerp(PanelCream, 0.3f)
                  : Large ? PanelCream
                  : PrimaryButtonInk(false);
        if (dead) DrawLines(UiType.SemiBold, VoiceClips.MicOffLabel, 12, Size.X - 24, new Rect2(Vector2.Zero, Size).GetCenter().Y, Large ? UiType.Body : UiType.Caption, HorizontalAlignment.Center, ink);
        else if (!Large)
        {
            VoiceArt.DrawMicLabel(this, new Rect2(Vector2.Zero, Size), Label, ink);
        }
        else
        {
            // The mic and the label, centred together as one row.
            string text = Label;
            const float icon = 30, gap = 12, pad = 60;
            // The label shrinks from Title to Body size to fit the width minus 90px of room around
            // it.
            int size = UiType.FitSize(UiType.SemiBold, text, UiType.Title, UiType.Body, Size.X - 30 - pad);
            float textW = UiType.SemiBold.GetStringSize(text, HorizontalAlignment.Left, -1, size).X;
            // Icon, gap and text are centred as one row: left is the centre minus half of 30 + 12
            // + the text width.
            float left = new Rect2(Vector2.Zero, Size).GetCenter().X - (icon + gap + textW) / 2;
            VoiceArt.DrawMic(this, new Vector2(left + icon / 2, new Rect2(Vector2.Zero, Size).GetCenter().Y), icon, ink);
            DrawString(UiType.SemiBold, new Vector2(left + icon + gap, new Rect2(Vector2.Zero, Size).GetCenter().Y + size / 3f), text, HorizontalAlignment.Left, -1, size, ink);
        }
        if (Recording) DrawRecording(Strip);
        else if (Explaining) DrawExplain(Strip);
    }

    private void DrawExplain(Rect2 s)
    {
        Box(s, PanelInset, 20);
        VoiceArt.DrawMic(this, new(s.Position.X + 40, s.GetCenter().Y), 30, AccentOrange);
        DrawLines(UiType.Medium, "Allow the mic, then hold again to talk", s.Position.X + 76, s.Size.X - 96,
            s.GetCenter().Y, UiType.Body, HorizontalAlignment.Left, TextDark);
    }

    // Multiline, vertically centred: long words can take two lines in a strip that is short on words.
    private void DrawLines(Font font, string text, float x, float width, float centerY, int size, HorizontalAlignment align, Color color)
    {
        // Text is capped at two lines; its height centres it on centerY, and the ascent moves the
        // baseline down from the top.
        float h = font.GetMultilineStringSize(text, align, width, size, 2).Y;
        DrawMultilineString(font, new Vector2(x, centerY - h / 2 + font.GetAscent(size)), text, align, width, size, 2, color);
    }

    /// <summary>
    /// The strip over the table: a still mic, how long, the spectrum while the hand is on the
    /// button, and the way to take it back. Sits over the task bar, measured off the button's own
    /// rect, so it stays where a hand at the button can reach and inside the table.
    /// </summary>
    private void DrawRecording(Rect2 s)
    {
        var rec = _rec;
        Box(s, PanelInset, 20);
        var label = _cancelArmed ? LockedPiece : AccentOrange;
        var quiet = TextDark.Lerp(PanelCream, 0.45f);
        // Still, red when it takes the tape: let-go-to-cancel reads "recording" at a glance.
        var c = new Vector2(s.Position.X + 44, s.GetCenter().Y - 8);
        DrawArc(c, 26, 0, Mathf.Tau, 48, quiet with { A = 0.5f }, 4, true);
        if (!MotionSettings.ReducedMotion)
        {
            // The countdown to the 5 s cutoff.
            float frac = Mathf.Clamp((float)(rec.Elapsed / 5.0), 0, 1);
            if (frac > 0) DrawArc(c, 26, -Mathf.Pi / 2, -Mathf.Pi / 2 + Mathf.Tau * frac, 48, label, 4, true);
        }
        VoiceArt.DrawMic(this, c, 26, label);
        // The time column is sized off the widest fixed text, so the bars do not shift as digits
        // change.
        float timeW = UiType.SemiBold.GetStringSize("0:00", HorizontalAlignment.Left, -1, UiType.Body).X;
        float x = c.X + 44, barsEnd = s.End.X - timeW - 20;
        int slots = 24;
        float bw = (barsEnd - x) / slots;
        float cy = c.Y, maxH = 30f;
        for (int i = 0; i < slots; i++)
        {
            // The filled bars are the rightmost BarsFilled slots, so the spectrum grows in from
            // the right.
            bool live = i >= slots - rec.BarsFilled;
            float level = MotionSettings.ReducedMotion ? 0.35f : live ? rec.Levels[i] : 0.12f;
            // Bars are at least 4px tall and 2px wide, so a silent slot stays visible.
            float h = Mathf.Max(4, maxH * level);
            DrawRect(new Rect2(x + i * bw, cy - h / 2, Mathf.Max(2, bw * 0.5f), h), (live || MotionSettings.ReducedMotion ? label : quiet with { A = 0.6f }));
        }
        DrawString(UiType.SemiBold, new Vector2(s.End.X - timeW - 12, cy + UiType.Body / 3f), _timeText, HorizontalAlignment.Left, -1, UiType.Body, quiet);
        DrawString(UiType.Medium, new Vector2(x, s.End.Y - 12), "‹ slide to cancel", HorizontalAlignment.Left, -1, UiType.Caption, _cancelArmed ? label : quiet);
    }

    private void DrawGlow(Rect2 rect, float radius)
    {
        // A shadow round the button that grows with the voice level.
        _glowBox.SetCornerRadiusAll((int)radius);
        _glowBox.ShadowColor = AccentOrange with { A = 0.25f + 0.35f * _glow };
        // At full level the shadow is 24px wide at 0.6 alpha; at silence it is 10px at 0.25.
        _glowBox.ShadowSize = (int)(10 + 14 * _glow);
        DrawStyleBox(_glowBox, rect);
    }

    private void Box(Rect2 rect, Color color, float radius)
    {
        _box.BgColor = color;
        _box.SetCornerRadiusAll((int)radius);
        _box.AntiAliasing = true;
        DrawStyleBox(_box, rect);
    }
}
