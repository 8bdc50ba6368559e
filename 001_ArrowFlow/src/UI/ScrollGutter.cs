using Godot;

namespace ArrowFlow.UI;

// Room to reserve beside scrolled content: a fixed gutter plus the width of
// the container's vertical scrollbar.
internal static class ScrollGutter
{
    internal const float Px = 20f;
    /// <summary>
    /// For example, a 12 px scrollbar gives 32.
    /// </summary>
    internal static float Extra(ScrollContainer scroll)
        => Px + scroll.GetVScrollBar().GetCombinedMinimumSize().X;
}
