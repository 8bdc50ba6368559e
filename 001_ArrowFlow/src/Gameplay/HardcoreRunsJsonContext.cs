using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>Source-generated JSON for the saved Hardcore run.</summary>
[JsonSerializable(typeof(HardcoreRunSave))]
internal partial class HardcoreRunsJsonContext : JsonSerializerContext
{
}
