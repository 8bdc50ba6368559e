/*
 * Four home mode card states; Locked is zero and so the default.
 */
namespace ArrowFlow.UI;

public enum HomeModeCardState
{
    Locked,
    ComingSoon,
    Available,
    Done,
}
