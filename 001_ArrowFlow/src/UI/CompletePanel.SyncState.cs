using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The level-complete panel. Stars fill in, translation reveals, title + sentence fade in.
/// </summary>
public partial class CompletePanel : Control
{
    /// <summary>
    /// Local is the first member, so a default SyncState is Local.
    /// </summary>
    public enum SyncState { Local, Checking, Server, Pending, Rejected }
}
