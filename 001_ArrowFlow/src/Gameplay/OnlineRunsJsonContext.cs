using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>
/// Source-generated JSON for the online run calls (start_level, submit_level_result, get_streak)
/// and the pending-runs queue file.
/// </summary>
[JsonSerializable(typeof(PendingRunsData))]
[JsonSerializable(typeof(StartLevelBody))]
[JsonSerializable(typeof(SubmitLevelResultBody))]
[JsonSerializable(typeof(StartLevelResponseBody))]
[JsonSerializable(typeof(SubmitLevelResponseBody))]
[JsonSerializable(typeof(StreakResponseBody))]
internal partial class OnlineRunsJsonContext : JsonSerializerContext
{
}
