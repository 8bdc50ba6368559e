using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The game always uses the dark palette.
///
/// Systems read ThemeManager.Instance.BgColor (etc.) instead of hardcoding Color constants.
/// ThemeChanged is the signal systems can listen on to react to a palette change.
/// It also sets the project-wide default font and font size and refreshes the tree when the
/// text-size setting changes.
/// </summary>
public partial class ThemeManager : Node
{
    [Signal]
    public delegate void ThemeChangedEventHandler(int themeIndex);

    /// <summary>
    /// Set in _Ready; reading it before this node is ready gets null despite the null-forgiving
    /// initializer.
    /// </summary>
    public static ThemeManager Instance { get; private set; } = null!;

    // Dark palette, the only palette the game uses.
    private static readonly Color[] DarkPalette =
    {
        /* 0 void        */ new Color("#0D0D0D"),
        /* 1 surface     */ new Color("#1A1A1A"),
        /* 2 neon cyan   */ new Color("#00FFFF"),
        /* 3 neon magenta*/ new Color("#FF00FF"),
        /* 4 neon yellow */ new Color("#FFFF00"),
        /* 5 neon green  */ new Color("#00FF00"),
        /* 6 neon orange */ new Color("#FF6600"),
        /* 7 text        */ new Color("#FFFFFF"),
        /* 8 error       */ new Color("#FF3333"),
        /* 9 success     */ new Color("#33FF33"),
    };

    /// <summary>
    /// The palette currently in effect. The only palette there is, kept as a palette read;
    /// <para>components read it as needed and re-read on <see cref="ThemeChanged"/> for any live redraw.</para>
    /// </summary>
    public Color[] CurrentPalette => DarkPalette;

    public Color BgColor => CurrentPalette[0];
    public Color GridColor => CurrentPalette[1];
    /// <summary>
    /// Builds a new array on every read, so callers may change it without touching the palette;
    /// cache it in hot paths.
    /// </summary>
    public Color[] ArrowColors => new Color[]
    {
        CurrentPalette[2], CurrentPalette[3], CurrentPalette[4], CurrentPalette[5], CurrentPalette[6]
    };
    public Color TextColor => CurrentPalette[7];
    public Color ErrorColor => CurrentPalette[8];
    public Color SuccessColor => CurrentPalette[9];

    public override void _Ready()
    {
        // Instance is published before the font setup so that anything reacting during it can
        // already reach the palette.
        Instance = this;
        // Set the project-wide default font explicitly, otherwise every Label / Button / LineEdit
        // that doesn't override its font falls back to Godot's stock font.
        // Apply the chosen size as well, since the default theme carries both the face and the size.
        var themeDb = Godot.ThemeDB.GetDefaultTheme();
        // The face is set on both the default theme and the fallback, so controls outside the
        // default theme also get it.
        themeDb.DefaultFont = UiType.Medium;
        Godot.ThemeDB.FallbackFont = UiType.Medium;
        ApplyDefaultFontSize();

        // The text-size setting: when it changes, the default theme size is refreshed and every
        // control on the tree re-reads it (Refresh).
        UiType.Changed += OnTextScaleChanged;

        RouteStyle.ApplyPalette(Core.UserSettings.Instance.DarkModeEnabled);
    }

    public override void _ExitTree()
    {
        // Unsubscribes the static event; a freed node left subscribed would be called on the next
        // text-size change.
        UiType.Changed -= OnTextScaleChanged;
    }

    /// <summary>
    /// Sets the default theme's and the fallback font size to the body size, so every control
    /// that doesn't override its own size follows the text-size setting.
    /// </summary>
    private static void ApplyDefaultFontSize()
    {
        Godot.ThemeDB.GetDefaultTheme().DefaultFontSize = UiType.Body;
        Godot.ThemeDB.FallbackFontSize = UiType.Body;
    }

    private void OnTextScaleChanged()
    {
        ApplyDefaultFontSize();
        // Walks the whole tree from the root; the cost grows with the node count on every
        // text-size change.
        Refresh(GetTree().Root);
    }

    /// <summary>Tells every Control on the tree that its theme changed and repaints every canvas item.</summary>
    private static void Refresh(Node node)
    {
        if (node is Control control)
        {
            // The cached size of a Control only changes when it is told its theme changed, so
            // setting the size alone would not update layouts already built.
            control.Notification((int)Control.NotificationThemeChanged);
            control.UpdateMinimumSize();   // re-derive cached minimum sizes
        }
        if (node is CanvasItem ci) ci.QueueRedraw();
        // Recursive, depth first; a very deep tree means a deep call stack.
        for (int i = 0; i < node.GetChildCount(); i++) Refresh(node.GetChild(i));
    }
}
