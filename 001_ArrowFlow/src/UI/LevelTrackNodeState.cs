/*
 * Three level track node states; Completed is zero and so the default.
 */
namespace ArrowFlow.UI;

public enum LevelTrackNodeState
{
    Completed,
    Current,
    Locked,
}
