using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The account's Arrow Grid as the server holds it: nine spots, row by row, under a version that
/// every change raises.
/// </summary>
internal sealed class ShopGridBody
{
    [JsonPropertyName("version")] public int Version { get; set; }
    /// <summary>The grid's day, YYYY-MM-DD.</summary>
    [JsonPropertyName("day")] public string Day { get; set; } = "";
    [JsonPropertyName("spots")] public List<GridSpotBody> Spots { get; set; } = new();
    /// <summary>Unix milliseconds of the next slide, when a new row arrives.</summary>
    [JsonPropertyName("next_slide_at")] public long NextSlideAt { get; set; }
    [JsonPropertyName("free_recycles_left")] public int FreeRecyclesLeft { get; set; }
    /// <summary>What the next recycle costs: 0 while free ones are left.</summary>
    [JsonPropertyName("recycle_price")] public int RecyclePrice { get; set; }
    [JsonPropertyName("move_price")] public int MovePrice { get; set; }
}
