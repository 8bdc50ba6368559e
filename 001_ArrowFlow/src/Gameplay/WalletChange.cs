/*
 * Three internal wallet change kinds; Read is zero and so the default.
 */
namespace ArrowFlow.Gameplay;

internal enum WalletChange
{
    Read,
    Spend,
    Grant,
}
