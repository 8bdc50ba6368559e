using System;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

#nullable enable

namespace ArrowFlow.UI;

// ScriptPathAttribute so `new WelcomeSheet()` resolves to this script.
[ScriptPath("res://src/UI/WelcomeSheet.cs")]
/// <summary>
/// The first-run welcome. Three rows teach the rule without a demo board:
/// a clear arrow leaves, blocked costs a heart, clear them all to win.
/// Shown once and marked as seen when it leaves the tree.
/// </summary>
public partial class WelcomeSheet : BottomDrawer
{
    internal static readonly (string icon, string head, string body)[] Rows =
    [
        ("arrow", "Tap a clear arrow", "It leaves only if its path off the board is empty."),
        ("heart", "Blocked costs a heart", "Look before you tap. You start with 3."),
        ("star", "Clear them all", "Empty the board to win."),
    ];

    internal const string Title = "Welcome to arrowVON";
    internal const string Lead = "Three things, then you're playing.";
    internal const string CtaLabel = "Let's play";
    protected override string ActionLabel => CtaLabel;
    protected override string ActionName => "LetsPlayBtn";

    private readonly Action? _onPlay;
    private ScrollContainer _scroll = null!;
    private WelcomeBody _body = null!;

    private WelcomeSheet(Action? onPlay) => _onPlay = onPlay;

    // Parameterless for GDScript load(); C# callers use Open().
    public WelcomeSheet() : this(null) { }

    // At most one in the tree: a second open must not stack a sheet under
    // the one still animating away.
    internal static WelcomeSheet? Open(Node host, Action? onPlay = null)
    {
        // A sheet already queued for deletion doesn't count, so a new one can open while the old
        // one frees. Returns null when a live sheet is present.
        foreach (Node child in host.GetChildren())
            if (child is WelcomeSheet existing && !existing.IsQueuedForDeletion())
                return null;
        var sheet = new WelcomeSheet(onPlay);
        host.AddChild(sheet);
        return sheet;
    }

    // Due until the player has either seen it or cleared a level.
    internal static bool Due =>
        UserSettings.Instance is {} settings && !settings.WelcomeSeen
            && Progress.Instance is {} progress && progress.HighestClearedLevel == 0;

    // Home calls this from _Ready.
    internal static bool ShowOnce(HomeScreen home) =>
        Due && Open(home, home.OnStartPressed) != null;

    internal Rect2 ScrollRect => new(_scroll.Position, _scroll.Size);

    // The body's fixed height, for tests.
    internal float BodyHeight => _body.Size.Y;

    internal void PressActionForTest() => OnAction();

    protected override void BuildContent()
    {
        Name = "WelcomeSheet";

        // Horizontal scrolling is disabled because the body keeps a fixed 640 width.
        _scroll = new ScrollContainer { Name = "WelcomeScroll",
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
        };
        _body = new WelcomeBody { Name = "Body" };
        _scroll.AddChild(_body);
        AddChild(_scroll);
        DragScroll = _scroll;

        // Sizes the scroll once at build, before any later layout pass.
        ApplyLayout();
    }

    public override void _ExitTree()
    {
        // Marks the sheet seen on any exit from the tree, whether the player pressed play,
        // dismissed it or the host was freed. So it never shows again either way.
        UserSettings.Instance?.MarkWelcomeSeen();
        base._ExitTree();
    }

    protected override void ApplyLayout() => _scroll.Size = ScrollSize(_scroll, ContentHeight);

    protected override void MoveContent(float top)
    {
        _scroll.Position = new Vector2(40, top + 48);
    }

    protected override void OnAction()
    {
        // Without this guard, a repeated press would invoke _onPlay more than once.
        if (Dismissed) return;
        // Dismiss starts before the callback, so whatever _onPlay opens sees this sheet already
        // leaving.
        Dismiss();
        _onPlay?.Invoke();
    }
}
