/*
 * Five arena opponent-line values; None is zero and so the default.
 */
namespace ArrowFlow.Core;

public enum ArenaOpponentLine
{
    None,
    Playing,
    WaitingOnYou,
    YouAhead,
    Left,
}
