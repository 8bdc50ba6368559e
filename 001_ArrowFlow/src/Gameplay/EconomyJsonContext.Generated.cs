namespace ArrowFlow.Gameplay
{
    using global::System.Text.Json.Serialization;

    /// <summary>
    /// Source-generated JSON type metadata for economy.cs response bodies.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = false)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ArrowFlow.Gameplay.SeasonBody))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ArrowFlow.Gameplay.SeasonClaimResponseBody))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ArrowFlow.Gameplay.SeasonClaimBody))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ArrowFlow.Gameplay.SeasonChestClaimBody))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ArrowFlow.Gameplay.GetWalletBody))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ArrowFlow.Gameplay.SpendResponseBody))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ArrowFlow.Gameplay.LeaveRunResponseBody))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ArrowFlow.Gameplay.PurchaseBody))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ArrowFlow.Gameplay.SellBackBody))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ArrowFlow.Gameplay.LeaveRunBody))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ArrowFlow.Gameplay.WalletBody))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ArrowFlow.Gameplay.RedeemPassBody))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ArrowFlow.Gameplay.GridGetBody))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ArrowFlow.Gameplay.GridBuyBody))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ArrowFlow.Gameplay.GridMoveBody))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ArrowFlow.Gameplay.GridRecycleBody))]
    internal partial class EconomyJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
    }
}
