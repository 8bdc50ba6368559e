using System;
using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.Platform;

/// <summary>
/// User-selectable app icons. The home screen reads as two independent switches: the first chooses
/// a specific icon, and "Match theme" hands that job back to the theme.
///
/// On iOS the choice becomes the app's alternate icon; elsewhere it is shown as the window's
/// taskbar/dock icon for the run.
///
/// Android and the web build leave the Look picker section out (<see cref="Available"/>).
/// </summary>
public static class AppIcon
{
    public const string DefaultId = "default";
    internal const string FallbackPath = "res://assets/icons/app/icon-master.png";
    internal const string DesktopHint = "Changes the taskbar icon while the game runs; desktop shortcuts keep theirs.";

    public static readonly string[] Ids = { "default", "dark", "light", "gold" };
    /// <summary>
    /// One cached texture per id, in the same order as Ids; filled lazily by Thumb.
    /// </summary>
    static readonly Texture2D[] Thumbs = new Texture2D[Ids.Length];

    /// <summary>
    /// Whether icons can be chosen on this platform: not on Android or the web, where the section is
    /// removed rather than shown disabled.
    /// </summary>
    public static bool Available => OS.GetName() is not ("Android" or "Web");

    /// <summary>Normalises a saved choice so an unknown id from a newer build still resolves to something valid.</summary>
    public static string Sanitize(string id) => id != null && Array.IndexOf(Ids, id) >= 0 ? id : DefaultId;

    /// <summary>The PNG a screen shows and (on desktop) the window uses.</summary>
    internal static string PngPath(string id) => "res://assets/icons/app/alt/" + id + "/icon-256.png";

    /// <summary>
    /// The alternate icon's name on iOS: "AppIcon" followed by the id with its first letter
    /// capitalised; null for the primary icon.
    /// </summary>
    internal static string IosName(string id) => id == DefaultId ? null : "AppIcon" + char.ToUpperInvariant(id[0]) + id.Substring(1);

    public static Texture2D Thumb(string id)
    {
        // Sanitize guarantees a valid index, so an unknown or null id reads the default slot
        // rather than -1.
        int i = Array.IndexOf(Ids, Sanitize(id));
        // A null result (neither file present) is not cached, so the load is retried on the next
        // call.
        return Thumbs[i] ??= LoadOrFallback(PngPath(Ids[i]));
    }

    /// <summary>The bundled art if it is there, else the master icon -- a missing icon must never blank a row.</summary>
    internal static Texture2D LoadOrFallback(string path)
    {
        // With both the icon and the master missing this returns null, and callers must cope with
        // that.
        if (!ResourceLoader.Exists(path))
            return ResourceLoader.Exists(FallbackPath) ? GD.Load<Texture2D>(FallbackPath) : null;

        return GD.Load<Texture2D>(path);
    }

    /// <summary>The icon that is actually in force -- the one the row would mark as applied.</summary>
    public static string ActiveId => ActiveFor(UserSettings.Instance);

    /// <summary>What <see cref="ActiveId"/> means for a given settings object; kept separate so it is testable against a blank one.</summary>
    internal static string ActiveFor(UserSettings s)
        => !s.AppIconChosen ? (s.DarkModeEnabled ? DefaultId : "light") : Sanitize(s.AppIconId);

    /// <summary>Chooses a specific icon: saves it and puts it on the app.</summary>
    public static void Choose(string id)
    {
        // Saved before Show runs, because Show reads the active id back from the settings.
        UserSettings.Instance.SetAppIcon(Sanitize(id));
        Show();
    }

    /// <summary>"Match theme": hand the icon back to the theme and follow it from now on.</summary>
    public static void MatchTheme()
    {
        UserSettings.Instance.ClearAppIconChosen();
        Show();
    }

    /// <summary>The theme changed -- follow it only while the player is not overriding it.</summary>
    public static void OnThemeChanged()
    {
        // The pattern is false when Instance is null, so a theme change before settings exist does
        // nothing.
        if (UserSettings.Instance is { AppIconChosen: false })
            Show();
    }

    static void Show()
    {
        // Read once so both branches apply the same id.
        string id = ActiveId;

        if (IosNative.IsIos)
        {
            IosNative.SetAlternateIcon(IosName(id));
            // iOS changes only the home-screen icon, so no window icon is set there.
            return;
        }

        ApplyWindowIcon(id);
    }

    /// <summary>Applies the saved choice to the window at startup when it is not the default icon; iOS keeps its own.</summary>
    public static void ApplyAtStartup()
    {
        if (IosNative.IsIos)
            return;
        // The default icon is already the window's at launch, so setting it again is skipped.
        if (ActiveId != DefaultId)
            ApplyWindowIcon(ActiveId);
    }

    static void ApplyWindowIcon(string id)
    {
        // Headless has no window to give an icon to.
        if (DisplayServer.GetName() == "headless")
            return;

        // Thumb may hand back the master icon in place of a missing one; null means there is
        // nothing to show.
        var img = Thumb(id)?.GetImage();
        if (img == null)
            return;

        // Converting needs raw pixels, so a compressed import is expanded first.
        if (img.IsCompressed())
            img.Decompress();
        // Brings every source format to one RGBA8 layout before it is handed to the window.
        img.Convert(Image.Format.Rgba8);
        DisplayServer.SetIcon(img);
    }
}
