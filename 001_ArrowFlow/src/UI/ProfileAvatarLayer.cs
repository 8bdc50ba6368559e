using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The player's avatar on its own small canvas (the League header's), drawn upright and
/// repainted by itself only while it moves and is visible, so the screen under it need not
/// redraw every frame.
/// </summary>
internal sealed partial class ProfileAvatarLayer : Control
{
    /// <summary>How many repaints this layer has asked for.</summary>
    internal int RedrawRequests { get; private set; }

    public ProfileAvatarLayer()
    {
        // Presses go through to the profile button under it.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta)
    {
        if (!ProfileAvatar.Animating || !IsVisibleInTree()) return;
        RedrawRequests++;
        QueueRedraw();
    }

    public override void _Draw() => ProfileAvatar.Draw(this, Size / 2f, ProfileAvatar.TopBarRadius);
}
