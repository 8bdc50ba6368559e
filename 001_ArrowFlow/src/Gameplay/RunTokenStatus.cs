/*
 * Five internal run-token statuses; None is zero and so the default.
 */
namespace ArrowFlow.Gameplay;

internal enum RunTokenStatus
{
    None,
    Requesting,
    Ready,
    Failed,
    TimedOut,
}
