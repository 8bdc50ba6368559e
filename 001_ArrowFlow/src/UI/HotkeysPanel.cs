using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>A desktop-first reference for the shortcuts. Opened from a hint (it stays aimed at the reader), so
/// it carries no wordmark of its own — it reserves the same header band the wordmark occupies in Play, and
/// restores the wordmark when it closes (or leaves it hidden, if the caller asks for that, so the two panels don't
/// both leave it peeking up). <c>Esc</c> or the back arrow closes it.</summary>
public partial class HotkeysPanel : Control
{
    private const float MarginX = 48f;
    private const float HeaderCenterY = 69.5f;     // matches Settings / Sign in / League
    private const float CardTop = 180f;
    private const float RowHeight = 88f;
    private const float CardPad = 8f;
    private const float CardRadius = 28f;
    private const float KeyTextInset = 40f;

    private record RowDef(string Label, string Icon, string Keys);

    // Scheme order.
    private static readonly RowDef[] Rows =
    [
        new("Move the cursor", "route", "Arrows  ·  WASD  ·  D-pad"),
        new("Fire an arrow", "circle-open-arrow-up", "Enter  ·  Space  ·  A"),
        new("Hint", "guidance-bulb", "H  ·  Y"),
        new("Back", "arrow-back-up", "Esc  ·  B"),
        new("Next track", "music", "Media Next  ·  Shift+N"),
        new("Previous track", "music", "Media Previous  ·  Shift+P"),
        new("Music on / off", "music", "Media Play  ·  Ctrl+M"),
        new("Music off", "music", "Media Stop"),
        new("SFX on / off", "volume-2", "Ctrl+S"),
        new("This panel", "guidance-bulb", "Shift+?"),
    ];

    private static HotkeysPanel? _open;

    public bool RestoreWordmarkOnClose { get; set; } = true;

    /// <param name="parent">Where to add the panel; null uses <see cref="DefaultHost"/>.</param>
    public static void Show(SceneTree tree, bool restoreWordmarkOnClose = true, Node? parent = null)
    {
        var host = parent ?? DefaultHost(tree.CurrentScene);
        // A live panel blocks a second one, so repeated Show calls never stack panels; a freed
        // panel fails IsInstanceValid and allows a new one.
        if (GodotObject.IsInstanceValid(_open) || host is null) return;
        // The static slot is not cleared on close; IsInstanceValid is what tells a closed panel
        // apart from an open one.
        _open = new HotkeysPanel { RestoreWordmarkOnClose = restoreWordmarkOnClose };
        host.AddChild(_open);
    }

    // In Play the host is the UI layer of the current scene (CanvasLayer.Visible rides up its whole subtree, so
    // hide-card-mode's layer hide and the wordmark's Hidden state both carry over for free — see SettingsPanel);
    // no CanvasLayer means straight onto the scene.
    internal static Node? DefaultHost(Node? currentScene) =>
        currentScene?.GetNodeOrNull<CanvasLayer>("UI") ?? currentScene;

    /// <summary>The same toggle as <see cref="Show"/>, for the <c>shift + ?</c> action (see
    /// <see cref="Input.Hotkeys"/>).</summary>
    public static void Toggle(SceneTree tree)
    {
        // IsInstanceValid guards this branch, so the null-forgiving dereference only runs on a
        // live panel.
        if (GodotObject.IsInstanceValid(_open)) _open!.Close();
        else Show(tree);
    }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Stop keeps clicks from reaching the screen underneath while the panel covers it.
        MouseFilter = MouseFilterEnum.Stop;
        // Hidden on open and shown again in Close only when RestoreWordmarkOnClose is set, so a
        // caller passing false leaves it hidden afterwards.
        SceneTransition.Instance.HideFixedWordmark();   // peeking up from under it, like Settings and Menu

        var back = new Button { Position = new Vector2(40f, HeaderCenterY - 32f), Size = new(64f, 64f) };
        var empty = new StyleBoxEmpty();
        // Empty styleboxes in every state leave only the hit area; the visible arrow is drawn in
        // _Draw.
        foreach (var state in new[] { "normal", "hover", "pressed", "focus" }) back.AddThemeStyleboxOverride(state, empty);
        back.Pressed += Close;
        AddChild(back);
    }

    private void Close()
    {
        // Close can run from both the back button and Escape; each path plays the sound and frees
        // the node once per event.
        AudioManager.Instance?.PlaySfx("ui_open");
        if (RestoreWordmarkOnClose) SceneTransition.Instance.ShowFixedWordmark();
        QueueFree();
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Key, not a named action: Esc is the only close this panel needs.
        if (@event is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
        {
            Close();
            // Marking the event handled stops the same Escape from also reaching screens behind
            // the panel.
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _Draw()
    {
        var font = GetThemeDefaultFont();
        var w = Size.X;

        DrawRect(new Rect2(Vector2.Zero, Size), RouteStyle.Background);
        DrawIconCentered("arrow-back-up", new(72f, HeaderCenterY), 50f, RouteStyle.TitleWarm);
        var titleSize = UiType.SemiBold.GetStringSize("Hotkeys", HorizontalAlignment.Center, -1, 34);
        DrawString(UiType.SemiBold, new(((w - titleSize.X) / 2f), 81.5f), "Hotkeys",
            HorizontalAlignment.Left, -1, 34, RouteStyle.TextDark);

        // Card height follows the row count: 10 rows give 10 * 88 + 2 * 8 = 896 pixels.
        var card = new Rect2(MarginX, CardTop, w - MarginX * 2, Rows.Length * RowHeight + CardPad * 2);
        DrawRoundedRect(card, CardRadius, RouteStyle.PanelCream);

        for (var i = 0; i < Rows.Length; i++)
        {
            var row = Rows[i];
            // Vertical centre of row i: the first row sits at 180 + 8 + 44 = 232.
            var textY = CardTop + CardPad + i * RowHeight + RowHeight * 0.5f;
            Icons.Draw(this, row.Icon, new(94f, textY), 50f, RouteStyle.TitleWarm);
            DrawString(font, new(140f, textY + 12f), row.Label,
                HorizontalAlignment.Left, -1, 26, RouteStyle.TextDark);
            // Right-align so the column reads flush.
            var keysWidth = font.GetStringSize(row.Keys, HorizontalAlignment.Left, -1, 20).X;
            // Key text ends KeyTextInset inside the card's right edge, whatever its measured
            // width.
            DrawString(font, new(w - MarginX - KeyTextInset - keysWidth, textY + 8f), row.Keys,
                HorizontalAlignment.Left, -1, 20, RouteStyle.TitleWarm);
        }
    }

    private void DrawIconCentered(string name, Vector2 center, float size, Color tint) =>
        Icons.Draw(this, name, center, size, tint);

    private void DrawRoundedRect(Rect2 rect, float radius, Color color)
    {
        var style = new StyleBoxFlat { BgColor = color };
        // StyleBoxFlat takes integer radii, so the float radius is truncated.
        style.SetCornerRadiusAll((int)radius);
        DrawStyleBox(style, rect);
    }
}
