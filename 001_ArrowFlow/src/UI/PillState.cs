/*
 * Four pill states; Use is zero and so the default value.
 */
namespace ArrowFlow.UI;

public enum PillState
{
    Use,
    InUse,
    Locked,
    Buy,
}
