using System;
using Godot;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// <summary>
/// Draws the inbox badge the way the avatar does, under its wiggle, so a test can count the
/// redraws and the bytes one draw allocates.
/// </summary>
public partial class BadgeProbe : Control
{
    /// <summary>Whether a new frame is pending, shown as the plain dot when nothing is unread.</summary>
    public bool FramePending;
    public int Draws;
    /// <summary>Bytes allocated on this thread while drawing, summed over the draws.</summary>
    public long Allocated;

    public override void _Draw()
    {
        long before = GC.GetAllocatedBytesForCurrentThread();
        Vector2 center = Size / 2f;
        var wiggle = Transform2D.Identity;
        float radians = InboxBadge.WiggleRad(InboxBadge.NowSec);
        if (radians != 0f)
        {
            wiggle = new Transform2D(radians, Vector2.Zero);
            wiggle.Origin = center - wiggle.BasisXform(center);
            DrawSetTransformMatrix(wiggle);
        }
        InboxBadge.Draw(this, center, wiggle, FramePending);
        Allocated += GC.GetAllocatedBytesForCurrentThread() - before;
        Draws++;
    }
}
