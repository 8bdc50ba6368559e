using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Gameplay;

/// <summary>
/// Fits the game window to the device once at startup, so the layout never jumps later on. A
/// phone's window is its screen and is left alone; the logical 720x1280 layout stays as the
/// project's stretch settings scale it into the window.
/// </summary>
internal static class WindowFit
{
    /// <summary>A desktop window takes <see cref="Compute"/> of its screen's usable rect.</summary>
    public static void ApplyOnce()
    {
        if (SettingsContent.IsMobileDevice) return;
        var (size, position) = Compute(DisplayServer.ScreenGetUsableRect(DisplayServer.WindowGetCurrentScreen()));
        DisplayServer.WindowSetSize(size);
        DisplayServer.WindowSetPosition(position);
    }

    /// <summary>The largest 9:16 window that fits the screen's <paramref name="usable"/> rect,
    /// centred in it: the height sets the size unless the width runs out first.</summary>
    public static (Vector2I Size, Vector2I Position) Compute(Rect2I usable)
    {
        int height = usable.Size.Y;
        int width = height * 9 / 16;
        if (width > usable.Size.X)
        {
            width = usable.Size.X;
            height = width * 16 / 9;
        }
        var size = new Vector2I(width, height);
        return (size, usable.Position + (usable.Size - size) / 2);
    }
}
