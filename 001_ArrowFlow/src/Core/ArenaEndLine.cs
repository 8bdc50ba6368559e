/*
 * Four arena end-line values; None is zero and so the default.
 */
namespace ArrowFlow.Core;

public enum ArenaEndLine
{
    None,
    Here,
    WantsRematch,
    Left,
}
