/*
 * Maps duel status strings onto ArenaDuelStatus values, treating any unrecognised string as an
 * active duel.
 */
namespace ArrowFlow.Core;

internal static class ArenaDuelStatusParser
{
    public static ArenaDuelStatus Parse(string status)
    {
        // Matching is exact and case-sensitive, so "Complete" or null falls through to Active.
        return status switch
        {
            "waiting_for_opponent" => ArenaDuelStatus.WaitingForOpponent,
            "complete" => ArenaDuelStatus.Complete,
            "expired" => ArenaDuelStatus.Expired,
            _ => ArenaDuelStatus.Active
        };
    }
}
