using Godot;
using ArrowFlow.Gameplay;

namespace ArrowFlow.UI;

/// <summary>
/// State of a single duel row in "My duels".
/// </summary>
internal sealed class MyDuelsRow
{
    /// <summary>
    /// Id and code must be set whenever a row is created.
    /// </summary>
    public required string DuelId;
    public required string Code;
    public required bool IsCreator;
    public ArenaDuelBody? Duel;
    public bool Unreachable;
    public Button? Button;
    public Button? CancelButton;
    public bool Cancelling;
    /// <summary>
    /// Rows start out loading until their duel details arrive.
    /// </summary>
    public bool Loading = true;
}
