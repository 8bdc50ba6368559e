using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>Source-generated JSON for get_daily_quiver's and claim_daily_quiver's replies.</summary>
[JsonSerializable(typeof(DailyQuiverStateBody))]
[JsonSerializable(typeof(DailyQuiverClaimBody))]
internal partial class DailyQuiverJsonContext : JsonSerializerContext
{
}
