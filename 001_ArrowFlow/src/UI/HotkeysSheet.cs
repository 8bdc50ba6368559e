using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.UI;

/// <summary>The bottom sheet listing every keyboard shortcut.</summary>
internal sealed partial class HotkeysSheet : ListSheet
{
    internal const string Title = "Hotkeys";

    private const float RowH = 100f;
    private const float IconX = 44f;
    private const float TextX = 92f;
    private const float RightPad = 24f;
    private const float LabelBaseline = 44f;
    private const float KeysBaseline = 80f;

    private static HotkeysSheet _open;

    /// <summary>
    /// A sheet freed or queued for deletion still sits in the static field, so validity is checked
    /// here rather than trusting the field alone.
    /// </summary>
    internal static HotkeysSheet Current => _open is { } sheet
        && GodotObject.IsInstanceValid(sheet) && !sheet.IsQueuedForDeletion() ? sheet : null;

    /// <summary>Open the sheet under <paramref name="parent"/> — or, when none is given, under
    /// the current scene's UI canvas layer so it draws over the HUD. Null while one is
    /// already open or a drawer is open under the host.</summary>
    public static HotkeysSheet Show(SceneTree tree, Node parent = null)
    {
        // A missing UI layer falls back to the scene root, and a null current scene gives a null
        // host and no sheet.
        var host = parent ?? DefaultHost(tree.CurrentScene);
        // Only one sheet may be open at a time, and none opens over a drawer, so a second Show
        // returns null and adds nothing.
        if (Current != null || host == null || DrawerOpenUnder(host, tree.CurrentScene, DefaultHost(tree.CurrentScene)))
            return null;
        HapticFeedback.Selection();
        // The static is set before AddChild so Current already reports this sheet while it enters
        // the tree.
        _open = new HotkeysSheet();
        host.AddChild(_open);
        return _open;
    }

    internal static Node DefaultHost(Node currentScene)
        => (Node)currentScene?.GetNodeOrNull<CanvasLayer>("UI") ?? currentScene;

    /// <summary>Toggle the sheet — the Shift+? hotkey.</summary>
    public static void Toggle(SceneTree tree)
    {
        // Pressing the hotkey again dismisses the open sheet instead of stacking a second one.
        if (Current is { } open) open.Dismiss();
        else Show(tree);
    }

    /// <summary>One shortcut.</summary>
    internal record RowDef(string Label, string Icon, string Keys);

    /// <summary>Every shortcut in the game. An action bound twice lists each vocabulary
    /// on one row.</summary>
    internal static readonly RowDef[] Rows =
    {
        new("Move the cursor", "route", "Arrows  ·  WASD  ·  D-pad"),
        new("Fire an arrow", "circle-open-arrow-up", "Enter  ·  Space  ·  A"),
        new("Hint", "guidance-bulb", "H  ·  Y"),
        new("Back", "arrow-back-up", "Esc  ·  B"),
        new("Next track", "music", "Media Next  ·  Shift+N"),
        new("Previous track", "music", "Media Previous  ·  Shift+P"),
        new("Music on / off", "music", "Media Play  ·  Ctrl+M"),
        new("Music off", "music", "Media Stop"),
        new("SFX on / off", "volume-2", "Ctrl+S"),
        new("Send feedback", "message-2", "F5"),
        new("This panel", "guidance-bulb", "Shift+?"),
    };

    protected override string Heading => Title;
    protected override int RowCount => Rows.Length;
    protected override float RowHeight => RowH;

    protected override void BuildContent()
    {
        Name = "HotkeysSheet";
        base.BuildContent();
    }

    protected override void DrawRow(CanvasItem ci, int index, Rect2 rect)
    {
        // Index comes from the base list and must stay below RowCount, which is tied to
        // Rows.Length.
        var row = Rows[index];
        // The icon is centred vertically using RowH, so it matches the row only while RowHeight
        // returns RowH.
        Icons.Draw(ci, row.Icon, new Vector2(rect.Position.X + IconX, rect.Position.Y + RowH / 2f),
            50f, RouteStyle.TitleWarm);
        // Text width shrinks with the row, e.g. a 400-wide row leaves 400 - 92 - 24 = 284 before
        // ellipsizing.
        float maxW = rect.Size.X - TextX - RightPad;
        ci.DrawString(UiType.SemiBold, new Vector2(rect.Position.X + TextX, rect.Position.Y + LabelBaseline),
            UiType.Ellipsize(UiType.SemiBold, row.Label, UiType.Heading, maxW),
            HorizontalAlignment.Left, -1, UiType.Heading, RouteStyle.TextDark);
        ci.DrawString(UiType.Medium, new Vector2(rect.Position.X + TextX, rect.Position.Y + KeysBaseline),
            UiType.Ellipsize(UiType.Medium, row.Keys, UiType.Body, maxW),
            HorizontalAlignment.Left, -1, UiType.Body, RouteStyle.TitleWarm);
    }
}
