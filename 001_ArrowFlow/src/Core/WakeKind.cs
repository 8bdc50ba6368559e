/*
 * Four wake kinds stored as a byte; Line is the zero default.
 */
namespace ArrowFlow.Core;

public enum WakeKind : byte
{
    Line,
    Tiles,
    Crumbs,
    Prism,
}
