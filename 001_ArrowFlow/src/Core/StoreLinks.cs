using Godot;

namespace ArrowFlow.Core;

/// <summary>
/// Every outside link the game opens or shares, stated in full here and nowhere else: the site, a duel's
/// invite link, the changelog and the store pages where a player rates the game.
/// </summary>
public static class StoreLinks
{
    /// <summary>The site's origin, https and without a trailing slash.</summary>
    public const string SiteUrl = "https://play.example";

    /// <summary>The App Store page that opens straight on the review form.</summary>
    private static readonly string IosRateUsUrl = "https://apps.example/arrowflow?action=write-review";

    /// <summary>The Play Store listing of the app's package.</summary>
    private static readonly string AndroidRateUsUrl = "market://details?id=com.melvalor.arrowflow";

    /// <summary>
    /// A duel's invite link. It is also shown upper-cased as a QR code, so the code must still
    /// resolve in upper case.
    /// </summary>
    public static string DuelLink(string code) => SiteUrl + "/d/" + code;

    public static void OpenChangelog() => OS.ShellOpen(SiteUrl + "/changelog");

    /// <summary>The platform's store review page; on desktop, the site's reviews page.</summary>
    public static void OpenRateUs() => OS.ShellOpen(OS.GetName() switch
    {
        "iOS" => IosRateUsUrl,
        "Android" => AndroidRateUsUrl,
        _ => SiteUrl + "/reviews",
    });
}
