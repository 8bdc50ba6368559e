using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ArrowFlow.Core;


namespace ArrowFlow.Gameplay
{
	[JsonSourceGenerationOptions(WriteIndented = false)]
	[JsonSerializable(typeof(SeasonBody))]
	[JsonSerializable(typeof(SeasonClaimResponseBody))]
	[JsonSerializable(typeof(SeasonClaimBody))]
	[JsonSerializable(typeof(SeasonChestClaimBody))]
	[JsonSerializable(typeof(GetWalletBody))]
	[JsonSerializable(typeof(SpendResponseBody))]
	[JsonSerializable(typeof(LeaveRunResponseBody))]
	[JsonSerializable(typeof(PurchaseBody))]
	[JsonSerializable(typeof(SellBackBody))]
	[JsonSerializable(typeof(LeaveRunBody))]
	[JsonSerializable(typeof(WalletBody))]
	[JsonSerializable(typeof(RedeemPassBody))]
	[JsonSerializable(typeof(GridGetBody))]
	[JsonSerializable(typeof(GridBuyBody))]
	[JsonSerializable(typeof(GridMoveBody))]
	[JsonSerializable(typeof(GridRecycleBody))]
	internal partial class EconomyJsonContext : JsonSerializerContext { }
}
