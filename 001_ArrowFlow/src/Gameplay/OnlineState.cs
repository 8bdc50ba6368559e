/*
 * Five online states; Disabled is zero and so the default value.
 */
namespace ArrowFlow.Gameplay;

public enum OnlineState
{
    Disabled,
    Unavailable,
    Offline,
    Connecting,
    Online,
}
