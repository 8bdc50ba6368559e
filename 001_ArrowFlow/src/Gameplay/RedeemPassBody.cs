using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The redeem_pass_create rpc's answer: the pass made for this account.
/// </summary>
internal sealed class RedeemPassBody
{
    [JsonPropertyName("pass")] public string? Pass { get; set; }
}
