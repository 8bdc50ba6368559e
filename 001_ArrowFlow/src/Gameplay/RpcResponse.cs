using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>The body of POST /v2/rpc/{id}: the RPC's own reply, sent as a JSON string in
/// <see cref="Payload"/>.</summary>
internal sealed class RpcResponse
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("payload")] public string? Payload { get; set; }
}
