using System;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// One volume row's bar strip spans its segments exactly — its extreme segment edges are
/// 0% and 100%. Dragging anywhere along the strip picks the nearest of the four audible
/// levels and applies it live; pressing launches the continuous preview chirp, throttled
/// to one per ~90 ms. Releasing (or leaving the screen) persists
/// the chosen level, wherever the drag ended up.
/// </summary>
internal sealed partial class VolumeBarDragZone : Control
{
    internal const ulong PreviewTickMinMsec = 90;
    /// <summary>
    /// Swappable clock so the throttle can be driven without real time passing.
    /// </summary>
    internal static Func<ulong> NowMsec = Time.GetTicksMsec;

    private static readonly StringName UiLeft = "ui_left";
    private static readonly StringName UiRight = "ui_right";

    /// <summary> "Music" or "Sound": which level setter the drag targets. </summary>
    public string RowLabel = "";
    public float FirstBarCenterX;
    public float BarPitch = 1f;
    public Action? Redraw;

    private bool _held;
    private int _lastStep;
    private ulong _lastTickMsec;

    internal bool Held => _held;

    public VolumeBarDragZone()
    {
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.All;
    }

    internal float BarCenterX(int step) => FirstBarCenterX + step * BarPitch;

    private bool IsSound => RowLabel == "Sound";

    private int CurrentStep =>
        IsSound ? UserSettings.Instance.SfxVolumeStep : UserSettings.Instance.MusicVolumeStep;

    private void SetStep(int step, bool persist)
    {
        if (IsSound)
            AudioManager.Instance?.SetSfxVolumeStep(step, persist);
        else
            MusicPlayer.Instance?.SetMusicVolumeStep(step, persist);
        Redraw!.Invoke();
    }

    /// <summary>
    /// Rounds to the nearest bar centre, then clamps to 0..3. With FirstBarCenterX 10 and BarPitch
    /// 20, x = 37 gives 1.35, which is step 1; x = -50 clamps to 0.
    /// </summary>
    internal int StepFromX(float localX) =>
        Mathf.Clamp(Mathf.RoundToInt((localX - FirstBarCenterX) / BarPitch), 0, 3);

    private void Tick()
    {
        var now = NowMsec();
        // A stamp of 0 means "never ticked", so the first preview always plays; after that, chirps
        // closer than 90 ms apart are dropped.
        if (_lastTickMsec != 0 && now - _lastTickMsec < PreviewTickMinMsec)
            return;
        _lastTickMsec = now;
        AudioManager.Instance?.PlaySfx("ui_open", 1f, false);
    }

    private void BeginPress(float localX)
    {
        if (_held)
            return;
        _held = true;
        // Initial step snaps here — no HapticSelection.
        _lastStep = StepFromX(localX);
        SetStep(_lastStep, persist: false);
        // Zeroing the throttle stamp makes the next Tick always play, so a fresh press is never
        // swallowed by a chirp from a moment ago.
        _lastTickMsec = 0;
        Tick();
    }

    private void UpdateDrag(float localX)
    {
        var step = StepFromX(localX);
        // Motion within the same level does nothing, so haptics, redraw and the chirp fire only
        // when the level changes.
        if (step == _lastStep)
            return;
        _lastStep = step;
        SetStep(step, persist: false);
        HapticFeedback.Selection();
        // Music rows stay silent while dragging; only the sound row previews each new level.
        if (IsSound)
            Tick();
    }

    private void EndPress()
    {
        if (!_held)
            return;
        _held = false;
        // Saves whatever level the drag last reached, even if the pointer ended off the strip.
        SetStep(_lastStep, persist: true);
    }

    /// <summary>
    /// Leaving the tree mid-drag still saves the level; the _held guard makes a second release a
    /// no-op.
    /// </summary>
    public override void _ExitTree() => EndPress();

    public override void _GuiInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } b:
                if (b.Pressed) BeginPress(b.Position.X);
                else EndPress();
                AcceptEvent();
                return;
            case InputEventMouseMotion m when _held:
                UpdateDrag(m.Position.X);
                AcceptEvent();
                return;
            case InputEventScreenTouch t:
                if (t.Pressed) BeginPress(t.Position.X);
                else EndPress();
                AcceptEvent();
                return;
            case InputEventScreenDrag d when _held:
                UpdateDrag(d.Position.X);
                AcceptEvent();
                return;
        }

        // Keyboard/gamepad grid navigation: left/right nudge one level.
        var left = @event.IsActionPressed(UiLeft);
        if (left || @event.IsActionPressed(UiRight))
        {
            // Key steps save at once, since there is no release to save them later.
            SetStep(Mathf.Clamp(CurrentStep + (left ? -1 : 1), 0, 3), persist: true);
            _lastTickMsec = 0;
            Tick();
            AcceptEvent();
        }
    }
}
