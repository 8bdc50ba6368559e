using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>
/// Source-generated JSON metadata for the Nakama REST bodies <see cref="NakamaRestClient"/>
/// reads.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(AccountResponse))]
[JsonSerializable(typeof(UsersResponse))]
[JsonSerializable(typeof(SessionResponse))]
[JsonSerializable(typeof(RpcResponse))]
internal partial class NakamaJsonContext : JsonSerializerContext
{
}
