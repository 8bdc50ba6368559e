using System;
using Godot;
using Godot.Bridge;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.UI;

/// <summary>A Control that ignores the mouse and hands its whole draw to a callback, so the shop
/// grid can stack draw-only layers over its tiles without taking their input.</summary>
internal sealed partial class ShopGridLayer : Control
{
    private readonly Action<ShopGridLayer> _draw;

    /// <summary>The layer's size and placement are the parent's concern.</summary>
    public ShopGridLayer(string name, Action<ShopGridLayer> draw)
    {
        Name = name;
        // Ignoring the mouse keeps presses going to the tiles underneath.
        MouseFilter = MouseFilterEnum.Ignore;
        _draw = draw;
    }

    public override void _Draw() => _draw(this);
}
