/*
 * Four arena duel states, numbered zero through three in declaration order.
 */
namespace ArrowFlow.Core;

public enum ArenaDuelStatus
{
    WaitingForOpponent,
    Active,
    Complete,
    Expired,
}
