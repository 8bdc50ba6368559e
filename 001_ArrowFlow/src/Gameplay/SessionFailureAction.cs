/*
 * Three internal session failure actions; RetryWithBackoff is the zero default.
 */
namespace ArrowFlow.Gameplay;

internal enum SessionFailureAction
{
    RetryWithBackoff,
    DeviceSignIn,
    StopUntilToggle,
}
