/*
 * Nine internal failure kinds; None is zero and so the default value.
 */
namespace ArrowFlow.Gameplay;

internal enum NakamaFailure
{
    None,
    Network,
    Unauthenticated,
    Conflict,
    InvalidArgument,
    NotFound,
    Server,
    Cancelled,
    Unknown,
}
