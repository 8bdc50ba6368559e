using Godot;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// <summary>
/// Draws the player's avatar the way the Home avatar button does, so a test can count what one
/// redraw paints.
/// </summary>
public partial class AvatarProbe : Control
{
    public override void _Draw() => ProfileAvatar.Draw(this, Size / 2f, ProfileAvatar.TopBarRadius);
}
