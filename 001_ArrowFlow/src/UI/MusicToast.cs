using Godot;
using ArrowFlow.Core;

namespace ArrowFlow.UI;

/// <summary>
/// The global music toast: a cream pill toast on its own CanvasLayer so it
/// floats over every scene, 1.6 s total — 0.2 s in, 1.1 s held, 0.3 s out.
/// It shows one message at a time; a new one replaces the toast in flight.
/// </summary>
public static class MusicToast
{
    private const float FadeInSec = 0.2f;
    private const float HoldSec = 1.1f;
    private const float FadeOutSec = 0.3f;
    /// <summary>
    /// Layer 11 draws above scene layers with lower indices, so the toast floats over them.
    /// </summary>
    internal const int LayerIndex = 11;

    private static ToastPill? _pill;
    private static Tween? _tween;

    /// <summary>Shows <paramref name="text"/> (with an optional leading
    /// icon), replacing a toast in flight.</summary>
    public static void Show(string text, string icon = "")
    {
        ToastRule.Report(text);
        // Outside a SceneTree main loop nothing is shown, though the text was already reported.
        if (Engine.GetMainLoop() is not SceneTree tree) return;
        // Rebuilt if the pill was freed, e.g. when its layer went with a cleared root.
        if (_pill == null || !GodotObject.IsInstanceValid(_pill))
        {
            var layer = new CanvasLayer { Name = "MusicToastLayer", Layer = LayerIndex };
            _pill = new ToastPill();
            layer.AddChild(_pill);
            tree.Root.AddChild(layer);
        }
        // Killing the old tween first keeps it from fading out a newly shown message.
        _tween?.Kill();
        _pill.Text = text;
        _pill.IconName = icon;
        _pill.QueueRedraw();
        _pill.Visible = true;
        // Starts fully transparent so every message fades in from zero, even replacing a visible
        // one.
        _pill.Modulate = new Color(1, 1, 1, 0f);
        _tween = _pill.CreateTween();
        _tween.TweenProperty(_pill, "modulate:a", 1.0, FadeInSec);
        _tween.TweenInterval(HoldSec);
        _tween.TweenProperty(_pill, "modulate:a", 0.0, FadeOutSec);
    }
}
