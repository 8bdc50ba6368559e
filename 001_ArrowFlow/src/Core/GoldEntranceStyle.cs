/*
 * Six gold entrance styles; Off is zero and so the default value.
 */
namespace ArrowFlow.Core;

public enum GoldEntranceStyle
{
    Off,
    Teleport,
    InkDraw,
    ShootingStar,
    RailSwoosh,
    CoinMint,
}
