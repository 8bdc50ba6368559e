/*
 * Two duel roles, internal to the assembly; Creator is the zero default.
 */
namespace ArrowFlow.Gameplay;

internal enum ArenaDuelRole
{
    Creator,
    Opponent,
}
