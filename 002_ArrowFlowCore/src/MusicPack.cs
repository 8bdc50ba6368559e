namespace ArrowFlow.Core;

public sealed record MusicPack(
    string Id,             // stable save id & shop key
    string Name,
    string Blurb,
    MusicTrack[] Tracks,   // the pack's songs, in playlist order
    bool ForSale)          // is the tile in the Music Shop yet?
{
    // Dreadmarch is not offered in the shop; its track data stays.
    public const bool DreadmarchForSale = false;

    // One shared price: coins the player's missing songs would cost, x3/4,
    // rounded down to the nearest 50.
    public static int Price(int missingCoins) => missingCoins * 3 / 4 / 50 * 50;

    // What the songs the player does not own would cost with their own price
    // tags. Owned tracks never count.
    public int MissingCoins(Func<MusicTrack, bool> owned) =>
        Tracks.Where(t => !owned(t)).Sum(t => t.PriceCoins);

    /// <summary>
    /// Tracks the predicate accepts are counted, so free tracks count as owned only if the
    /// predicate says so.
    /// </summary>
    public int OwnedCount(Func<MusicTrack, bool> owned) => Tracks.Count(owned);

    // lengthSec -> whole minutes, for the shop's "N min" label
    public int TotalMinutes => Tracks.Sum(t => t.LengthSec) / 60;

    // The ambient pack is what the Music Shop offers. Dreadmarch is not
    // sales-listed, but its songs and the bundle still exist.
    public static readonly MusicPack Ambient = new(
        "ambient-pack", "Ambient Pack", "3 calm songs for long runs",
        MusicTrack.PaidCatalog, true);
    /// <summary>
    /// Built with ForSale false, but the pack and its seven songs stay in Catalog so owned copies
    /// still resolve.
    /// </summary>
    public static readonly MusicPack Dreadmarch = new(
        "dreadmarch", "Dreadmarch (OST)", "7 songs by Privinia",
        MusicTrack.DreadmarchCatalog, DreadmarchForSale);

    /// <summary>
    /// Static init order matters: the track arrays are read here, so MusicTrack's fields must be
    /// set first.
    /// </summary>
    public static readonly MusicPack[] Catalog = [Dreadmarch, Ambient];
}
