using System.Text.Json.Serialization;

namespace ArrowFlow.Core;

/// <summary>
/// Source-generated JSON for the local save files: settings, league, cosmetics and progress.
/// </summary>
[JsonSerializable(typeof(UserSettings.SettingsData))]
[JsonSerializable(typeof(LeagueProgress.LeagueData))]
[JsonSerializable(typeof(Cosmetics.CosmeticsData))]
[JsonSerializable(typeof(Progress.ProgressData))]
internal partial class ArrowFlowJsonContext : JsonSerializerContext
{
}
