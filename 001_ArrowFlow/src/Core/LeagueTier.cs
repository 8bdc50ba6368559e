/*
 * Four league tiers, numbered zero through three in declaration order.
 */
namespace ArrowFlow.Core;

public enum LeagueTier
{
    Bronze,
    Silver,
    Gold,
    Grandmaster,
}
