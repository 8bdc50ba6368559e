namespace ArrowFlow.Core;

public sealed record MusicTrack(
    string Id,            // stable save id
    string Name,
    string Path,          // res:// resource, streamed
    int PriceCoins,
    bool Free,
    string Album = "arrowVON",  // album name, as the player names it
    int LengthSec = 0,          // track length in whole seconds (0 = not logged)
    int UnlockLevel = 0)        // 0 = no level gate
{
    // One canonical reference per track
    public const string MainThemeId = "main-theme";
    /// <summary>
    /// Ids are save keys; changing one orphans what a player already owns.
    /// </summary>
    public const string MudwallKeepId = "mudwall-keep";
    /// <summary>
    /// The id does not match the name; keep it as is, since saves hold it.
    /// </summary>
    public const string PeteFrogsId = "sc-2";
    public const string AmbientTrackId = "ambient";
    public const string NightId = "night";

    // Catalog entries
    public static readonly MusicTrack MainTheme = new(
        MainThemeId, "Main Theme",
        "res://assets/music/main_theme.ogg", 0, true);

    public static readonly MusicTrack MudwallKeep = new(
        MudwallKeepId, "Mudwall Keep",
        "res://assets/music/playlist/Mudwall Keep.ogg", 0, true);

    public static readonly MusicTrack PeteFrogs = new(
        PeteFrogsId, "S&C 2",
        "res://assets/music/playlist/S&C 2.ogg", 200, false,
        Album: "Ambient Pack", LengthSec: 1971);

    public static readonly MusicTrack AmbientTrack = new(
        AmbientTrackId, "Ambient",
        "res://assets/music/playlist/Ambient.ogg", 500, false,
        Album: "Ambient Pack", LengthSec: 1920);

    public static readonly MusicTrack Night = new(
        NightId, "Night",
        "res://assets/music/playlist/Night.ogg", 500, false,
        Album: "Ambient Pack", LengthSec: 1920);

    // -- Dreadmarch (OST) -- one track per song, each gated behind its own
    // level, stored under assets/music/albums/dreadmarch/.
    public const string DreadmarchAlbum = "Dreadmarch (OST)";
    /// <summary>
    /// Seven songs at 150 give MissingCoins 1050, and the pack price is then 1050*3/4 = 787,
    /// floored to 750.
    /// </summary>
    public const int DreadmarchSongPrice = 150;
    /// <summary>
    /// The song number, not the file number, sets the gate: Dead Kingdom (file 06) is song 4, so it
    /// unlocks at level 40.
    /// </summary>
    public const int DreadmarchLevelStep = 10;  // song n unlocks at level n * 10
    private const string DreadmarchPathPrefix = "res://assets/music/albums/dreadmarch/";

    /// <summary>
    /// Every Dreadmarch track is paid (Free false) and shares one price, album and path prefix.
    /// </summary>
    private static MusicTrack Dreadmarch(string id, string name, string file, int lengthSec, int song) =>
        new(id, name, DreadmarchPathPrefix + file, DreadmarchSongPrice, false,
            Album: DreadmarchAlbum, LengthSec: lengthSec,
            UnlockLevel: song * DreadmarchLevelStep);

    /// <summary>
    /// The song argument runs 1 to 7 in album order; the file numbers skip 04 and 05.
    /// </summary>
    public static readonly MusicTrack Dreadmarch01 = Dreadmarch(
        "dreadmarch_01_grimwood_frontier", "Grimwood Frontier", "01-grimwood-frontier.ogg", 209, 1);
    public static readonly MusicTrack Dreadmarch02 = Dreadmarch(
        "dreadmarch_02_blackfen", "Blackfen", "02-blackfen.ogg", 120, 2);
    public static readonly MusicTrack Dreadmarch03 = Dreadmarch(
        "dreadmarch_03_ironspine", "Ironspine", "03-ironspine.ogg", 120, 3);
    /// <summary>
    /// Field name and file name keep 06, while its song number and unlock level follow its place as
    /// the fourth song.
    /// </summary>
    public static readonly MusicTrack Dreadmarch06 = Dreadmarch(
        "dreadmarch_06_dead_kingdom", "Dead Kingdom", "06-dead-kingdom.ogg", 120, 4);
    public static readonly MusicTrack Dreadmarch07 = Dreadmarch(
        "dreadmarch_07_blood_coast", "Blood Coast", "07-blood-coast.ogg", 120, 5);
    public static readonly MusicTrack Dreadmarch08 = Dreadmarch(
        "dreadmarch_08_hellscar", "Hellscar", "08-hellscar.ogg", 193, 6);
    public static readonly MusicTrack Dreadmarch09 = Dreadmarch(
        "dreadmarch_09_the_abyss", "The Abyss", "09-the-abyss.ogg", 180, 7);

    // The Dreadmarch pack's songs, in album order
    public static readonly MusicTrack[] DreadmarchCatalog =
    [
        Dreadmarch01, Dreadmarch02, Dreadmarch03, Dreadmarch06,
        Dreadmarch07, Dreadmarch08, Dreadmarch09,
    ];

    // null for an unknown id, so a lookup never throws on a miss.
    public static MusicTrack? Find(string id) => Array.Find(Catalog, t => t.Id == id);

    // Track-length label: songs under ten minutes as clock time ("3:29",
    // "0:00"), longer ones as whole minutes ("33 min") with 30s+ rounding up.
    public string LengthLabel => LengthSec < 600
        ? $"{LengthSec / 60}:{LengthSec % 60:00}"
        : $"{(LengthSec + 30) / 60} min";

    // Paywall tiers -- the default playlist stays free
    public static readonly MusicTrack[] Catalog =
    [
        MainTheme, MudwallKeep, .. DreadmarchCatalog, PeteFrogs, AmbientTrack, Night
    ];

    // Deliberately the three ambient-pack songs, not Dreadmarch.
    public static readonly MusicTrack[] PaidCatalog =
        [PeteFrogs, AmbientTrack, Night];
}
