/*
 * Six internal player-card actions; None is zero and so the default.
 */
namespace ArrowFlow.UI;

internal enum PlayerCardAction
{
    None,
    Add,
    AddBack,
    Added,
    Friends,
    Blocked,
}
