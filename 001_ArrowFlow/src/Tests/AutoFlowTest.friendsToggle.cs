using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Friends & player card (0.13): the card flow — opening from a row, a found name or the arena
/// score header, the level read from the server, the quiet add / pending / accept states, the
/// network-failure card and the drawer's cost.
/// </summary>
public partial class AutoFlowTest
{
    /// <summary>The card's friend button.</summary>
    private static Button FriendButton(PlayerCardSheet sheet) => sheet.FriendButton;

}
