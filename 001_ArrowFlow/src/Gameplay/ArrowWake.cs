using Godot;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The equipped wake of a leaving arrow: its own canvas item under the arrow, started by
/// <see cref="ArrowVisual.BeginExit"/> and drawn by the arrow it follows.
/// </summary>
public partial class ArrowWake : Node2D
{
    private readonly ArrowVisual _piece;

    public ArrowWake(ArrowVisual piece)
    {
        _piece = piece;
        ShowBehindParent = true;
    }

    public override void _Draw() => _piece.DrawWake(this);
}
