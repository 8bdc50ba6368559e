using System;
using Godot;
using Num = System.Numerics;
using ArrowFlow.Core;

namespace ArrowFlow.UI;

/// <summary>Drawing surface for the My duels panel — its own CanvasItem,
/// the pattern LeaderboardScreen uses. The owner injects the actual
/// drawing through the constructor. Mouse-filter IGNORE: the panel has no
/// interactive surface.</summary>
internal sealed partial class MyDuelsCanvas : Control
{
    /// <summary>
    /// Stored once at construction; every repaint runs this same callback with the canvas as its
    /// target.
    /// </summary>
    private readonly System.Action<Control> _draw;
    public MyDuelsCanvas(System.Action<Control> draw)
    {
        _draw = draw;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Subscribing on tree entry and unsubscribing on exit keeps the static event from holding a
    /// detached canvas alive.
    /// </summary>
    public override void _EnterTree() => RouteStyle.PaletteChanged += QueueRedraw;
    public override void _ExitTree() => RouteStyle.PaletteChanged -= QueueRedraw;
    public override void _Draw() => _draw(this);
}
