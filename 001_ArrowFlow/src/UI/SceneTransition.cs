/*
 * Covers every scene change with a full-screen opaque rectangle, swaps the scene on a deferred
 * call, holds the cover briefly, then fades it out. A three-state machine (Idle, Covered,
 * Uncovering) in _Process drives the timing, and TransitionTo does nothing unless the state is
 * Idle. The class also shows a fixed wordmark outside level scenes. It hides the wordmark while
 * any registered overlay is in the tree and shows it again after the last overlay leaves, if it is
 * still wanted.
 */
using System;
using System.Collections.Generic;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Autoload that covers every scene change: the cover snaps on, Godot swaps
/// the scene underneath, the cover holds briefly and then fades away.
/// Use <see cref="SceneTransition.Instance"/>.TransitionTo("res://...") for
/// route changes.
/// </summary>
public partial class SceneTransition : CanvasLayer
{
    CoverRoot _cover = null!;
    WordmarkOverlay _wordmark = null!;
    State _state;
    double _clock;
    bool _wanted;
    /// <summary>
    /// Overlays that keep the wordmark hidden. Each one removes itself on TreeExiting, and adding a
    /// node twice is ignored, so only one handler is attached per node.
    /// </summary>
    readonly HashSet<Node> _overlays = new();

    /// <summary>
    /// With reduced motion both durations are zero, so the cover clears within two processed frames
    /// of the swap.
    /// </summary>
    static double CoveredHoldSec => MotionSettings.ReducedMotion ? 0d : 0.15;
    static double UncoverSec => MotionSettings.ReducedMotion ? 0d : 0.3;

    public static SceneTransition? Instance { get; private set; }
    public override void _Ready()
    {
        Instance = this;
        // The cover sits above the per-scene UI.
        Layer = 10;
        _cover = new CoverRoot();
        _cover.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _cover.MouseFilter = Control.MouseFilterEnum.Ignore;
        _cover.Visible = false;
        AddChild(_cover);
        _wordmark = new WordmarkOverlay();
        _wordmark.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _wordmark.MouseFilter = Control.MouseFilterEnum.Ignore;
        _wordmark.Visible = false;
        AddChild(_wordmark);
    }

    public void ShowFixedWordmark()
    {
        if (GetTree().CurrentScene is LevelScene) return;
        // Records the request even when an overlay blocks it now, so ShowAfterLastOverlay can show
        // the wordmark later.
        _wanted = true;
        if (!OverlayOpen())
            _wordmark.Visible = true;
    }

    public void HideFixedWordmark(Node? overlay = null)
    {
        _wordmark.Visible = false;
        InfoToast.DismissUnlock();
        // Without an overlay the call is a plain hide that also withdraws the request.
        if (overlay == null)
        {
            _wanted = false;
            return;
        }
        if (!_overlays.Add(overlay))
            return;
        overlay.TreeExiting += () =>
        {
            _overlays.Remove(overlay);
            if (_overlays.Count == 0)
                CallDeferred(MethodName.ShowAfterLastOverlay);
        };
    }
    bool OverlayOpen()
    {
        foreach (var overlay in _overlays)
        {
            // Entries that are freed, already out of the tree or queued for deletion count as
            // closed.
            if (GodotObject.IsInstanceValid(overlay) && overlay.IsInsideTree() && !overlay.IsQueuedForDeletion())
                return true;
        }
        return false;
    }
    void ShowAfterLastOverlay() { if (_wanted) ShowFixedWordmark(); }
    internal bool FixedWordmarkVisible => _wordmark.Visible;

    /// <summary>
    /// Cover, swap, uncover. A scene that fails to load falls back to a plain
    /// ChangeSceneToFile without the cover.
    /// </summary>
    public void TransitionTo(string scenePath)
    {
        if (_state != State.Idle) return;      // re-entry guard

        var packed = ResourceLoader.Load<PackedScene>(
            scenePath, cacheMode: ResourceLoader.CacheMode.Reuse);
        if (packed == null)
        {
            GD.PushWarning("SceneTransition: scene not found, falling back: " + scenePath);
            GetTree().ChangeSceneToFile(scenePath);
            return;
        }

        _cover.Visible = true;
        _cover.CoverAlpha = 1f;
        _state = State.Covered;
        _clock = 0d;
        // The cover is made opaque before the deferred swap, so the swap happens under full cover.
        CallDeferred(MethodName.Swap, packed);
    }

    void Swap(PackedScene packed)
    {
        GetTree().ChangeSceneToPacked(packed);
    }

    public override void _Process(double delta)
    {
        if (_state == State.Idle) return;
        _clock += delta;
        if (_state == State.Covered)
        {
            if (_clock >= CoveredHoldSec)
            {
                _state = State.Uncovering;
                _clock = 0d;
            }
            return;
        }
        // The guard avoids dividing by zero. For example, with UncoverSec 0.3 and clock 0.15,
        // progress is 0.5 and alpha is 0.25, so the fade drops quickly at first.
        double progress = UncoverSec <= 0d ? 1d : Math.Clamp(_clock / UncoverSec, 0d, 1d);
        float remaining = 1f - (float)progress;
        _cover.CoverAlpha = remaining * remaining;
        if (progress >= 1d)
        {
            _cover.Visible = false;
            _state = State.Idle;
        }
    }

    enum State
    {
        Idle,
        Covered,
        Uncovering,
    }

    private partial class CoverRoot : Control
    {
        public float CoverAlpha = 1f;

        public override void _Draw()
        {
            DrawRect(new Rect2(Vector2.Zero, Size), new Color(RouteStyle.Background, CoverAlpha));
        }

        public override void _Process(double delta)
        {
            // Redraws every frame while visible, so CoverAlpha changes made by SceneTransition
            // appear on screen.
            if (Visible) QueueRedraw();
        }
    }

    private partial class WordmarkOverlay : Control
    {
        public override void _Ready()
        {
            // The wordmark is drawn to the current width, so it is redrawn on each resize.
            Resized += QueueRedraw;
            QueueRedraw();
        }

        public override void _Draw()
        {
            Wordmark.Draw(this, Size.X, RouteStyle.TitleWarm);
        }
    }
}
