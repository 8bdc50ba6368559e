using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>
/// Source-generated JSON metadata for the arena RPC bodies <see cref="ArenaDuels"/> sends and
/// reads.
/// </summary>
[JsonSerializable(typeof(ArenaCreateDuelRequest))]
[JsonSerializable(typeof(ArenaJoinDuelRequest))]
[JsonSerializable(typeof(ArenaRefreshCodeRequest))]
[JsonSerializable(typeof(ArenaForfeitRoundRequest))]
[JsonSerializable(typeof(ArenaCancelDuelRequest))]
[JsonSerializable(typeof(ArenaGetDuelRequest))]
[JsonSerializable(typeof(ArenaCreateDuelBody))]
[JsonSerializable(typeof(ArenaJoinDuelBody))]
[JsonSerializable(typeof(ArenaDuelBody))]
[JsonSerializable(typeof(ArenaOpponentRun))]
[JsonSerializable(typeof(ArenaMatchStatusBody))]
[JsonSerializable(typeof(ArenaRecordBody))]
[JsonSerializable(typeof(ArenaRecordStats))]
internal partial class ArenaJsonContext : JsonSerializerContext
{
}
