/*
 * Runs a supplied draw callback inside _Draw, then sets Ran.
 */
using System;
using Godot;

namespace ArrowFlow.Tests;

public partial class LeagueDrawProbe : Control
{
    public bool Ran;
    public Action<CanvasItem> Body;

    public override void _Draw()
    {
        Body?.Invoke(this);
        Ran = true;
    }
}
