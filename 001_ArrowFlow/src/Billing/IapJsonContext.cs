using System.Text.Json.Serialization;

namespace ArrowFlow.Billing;

/// <summary>Source-generated JSON for the iap_validate_apple call.</summary>
[JsonSerializable(typeof(IapValidateBody))]
[JsonSerializable(typeof(IapValidateResponseBody))]
internal partial class IapJsonContext : JsonSerializerContext
{
}
