using Godot;

namespace ArrowFlow.UI;

/// <summary>A flat, borderless icon button that draws the game's skin icons instead of
/// Godot's default rounded-rect chrome.</summary>
public partial class IconButton : Button
{
    [Export] public string IconName { get; set; } = "guidance-bulb";
    [Export] public float IconSize { get; set; } = 50f;
    public Color Tint { get; set; } = RouteStyle.TitleWarm;

    public IconButton()
    {
        // One empty stylebox for every state removes the default chrome, so only the drawn icon
        // shows.
        var flat = new StyleBoxEmpty();
        AddThemeStyleboxOverride("normal", flat);
        AddThemeStyleboxOverride("hover", flat);
        AddThemeStyleboxOverride("pressed", flat);
        AddThemeStyleboxOverride("focus", flat);
        Resized += QueueRedraw;    // Size is laid out after _Ready, not at construction
    }

    public override void _Draw()
    {
        // The icon is drawn at the centre of the current size, so it stays centred after each
        // resize.
        Icons.Draw(this, IconName, Size / 2f, IconSize, Tint);
    }
}
