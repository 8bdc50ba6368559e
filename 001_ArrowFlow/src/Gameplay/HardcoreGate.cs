using ArrowFlow.Core;

namespace ArrowFlow.Gameplay;

/// <summary>
/// Whether a run mode may start: Hardcore needs the server, which holds the heart bank and
/// issues the run token, so it is refused offline. Softcore is never blocked.
/// </summary>
internal static class HardcoreGate
{
    internal static bool Blocks(RunMode mode) => mode == RunMode.Hardcore && !OnlineEconomy.IsOnline;
}
