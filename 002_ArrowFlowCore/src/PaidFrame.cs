namespace ArrowFlow.Core;

// A paid level frame: a tile-box border with its own look, drawn from
// art/tile_frames/<Id>.png instead of the tile's own color. Every frame
// shares the same default price.
public sealed record PaidFrame(
    string Id,            // stable save id -- also the frame png name
    string Name,
    int PriceCoins = 420)
{
    /// <summary>
    /// Matches the record's default parameter; change both together.
    /// </summary>
    public const int DefaultPriceCoins = 420;

    // The paid frames, in catalog order.
    private static readonly PaidFrame[] All =
    [
        new("deco",        "Gilded Deco"),
        new("synthwave",   "Synthwave Grid"),
        new("laurel",      "Royal Laurel"),
        new("aurora",      "Aurora"),
        new("ember-ring",  "Ember Ring"),
        new("frost",       "Frost Crystal"),
        new("pixel",       "Pixel Arcade"),
        new("chess",       "Chess King"),
    ];
    // The full paid-frame set.
    public static IReadOnlyList<PaidFrame> Catalog => All;

    // Shared save key kind for frames.
    public const string Kind = "frame";

    /// <summary>
    /// Returns null for an unknown id, so a stale save id reads as no frame.
    /// </summary>
    public static PaidFrame? Find(string id)
    {
        // Linear scan; with eight frames this is cheap, and the first id match wins if ids ever
        // repeat.
        foreach (var c in All) if (c.Id == id) return c;
        return null;
    }

    // Whether a paid frame reads as owned: either every frame is owned at once
    // (ownsEveryFrame), or this frame was bought on its own (bought).
    public static bool IsOwned(bool ownsEveryFrame, bool bought)
        => ownsEveryFrame || bought;
}
