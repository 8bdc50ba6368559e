/*
 * A full-screen settings overlay. Toggle opens it under a given parent, or closes the open one. On
 * ready it hides the fixed wordmark, places invisible buttons over the header icons that _Draw
 * paints, and puts a scrolling SettingsContent below the header. When the parent is a HomeScreen
 * it also shows a profile avatar and redraws on online, avatar and inbox events, unsubscribing in
 * _ExitTree. Close gives feedback, may restore the wordmark, and frees the node.
 */
using System;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

// Back + title + gear, settings pinned full screen; explicit hit rects on the shared row.
public partial class SettingsPanel : Control
{
    const float HeaderCenterY = 69.5f;
    const float ScrollTop = 140f;

    /// <summary>
    /// Holds the last panel Toggle created. Close frees the node without clearing this field, so
    /// Toggle checks IsInstanceValid before using it.
    /// </summary>
    static SettingsPanel _open;
    Button _settingsButton;
    Button _profileButton;

    /// <summary>
    /// Test hook that reads and writes straight through to SettingsContent.
    /// </summary>
    public static bool? MobileOverrideForTest
    {
        get => SettingsContent.MobileOverrideForTest;
        set => SettingsContent.MobileOverrideForTest = value;
    }
    internal static SettingsContent.CardLayout[] BuildCards() => SettingsContent.BuildCards();

    internal bool ShowProfile { get; private set; }
    internal float ProfileCenterX => TopBar.ProfileCenterXFor(Size.X, false);

    public bool RestoreWordmarkOnClose { get; set; } = true;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect, margin: 0);
        MouseFilter = MouseFilterEnum.Stop;

        SceneTransition.Instance.HideFixedWordmark(this);
        MakeButton("BackBtn", TopBar.BackHitRect(replayButtonCenterX: 268f), _ => Close());

        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        scroll.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect, margin: 0);
        // The scroll area starts 140 px down, so the header row centred at 69.5 stays fixed above
        // the scrolling cards.
        scroll.OffsetTop = ScrollTop;
        AddChild(scroll);
        StyleVScrollBar(scroll.GetVScrollBar());

        var cards = new SettingsContent
        {
            CustomMinimumSize = new Vector2(720f, SettingsContent.ContentHeight),
            Size = new Vector2(720f, SettingsContent.ContentHeight),
            RequestClose = Close,
            SubScreenHost = GetParent()
        };
        scroll.AddChild(cards);

        // Created with an empty rect because its position depends on Size; PositionSettingsButton
        // sets it below and on every resize.
        _settingsButton = MakeButton("SettingsToggleBtn", default, _ => Close());
        Resized += PositionSettingsButton;
        Resized += QueueRedraw;
        // This flag also controls whether _ExitTree unsubscribes, so it keeps the four
        // subscriptions and removals paired.
        ShowProfile = GetParent() is HomeScreen;
        if (ShowProfile)
        {
            _profileButton = MakeButton("ProfileBtn", default, _ => ProfilePopup.Toggle(this, ProfileCenterX));
            NetworkService.Instance.OnlineStateChanged += QueueRedraw;
            UserSettings.Instance.OnlineEnabledChanged += QueueRedraw;
            UserSettings.Instance.AvatarChanged += QueueRedraw;
            InboxClient.Changed += QueueRedraw;
        }
        PositionSettingsButton();
    }

    public override void _ExitTree()
    {
        if (!ShowProfile) return;
        NetworkService.Instance.OnlineStateChanged -= QueueRedraw;
        UserSettings.Instance.OnlineEnabledChanged -= QueueRedraw;
        UserSettings.Instance.AvatarChanged -= QueueRedraw;
        InboxClient.Changed -= QueueRedraw;
    }

    internal Rect2 TitleRect()
    {
        var font = UiType.SemiBold;
        var text = font.GetStringSize("Settings", HorizontalAlignment.Center, -1, UiType.Title);
        // Centres the measured title horizontally at a fixed top of 81.5; with Size.X 720 and a
        // 200 px wide title, x is 260.
        return new Rect2(new Vector2((Size.X - text.X) / 2f, 81.5f), text);
    }

    public static void Toggle(Node parent, bool restoreWordmarkOnClose = true)
    {
        HapticFeedback.Selection();
        // A second Toggle while a panel is open closes it instead of stacking another.
        if (_open != null && GodotObject.IsInstanceValid(_open)) { _open.Close(); return; }
        _open = new SettingsPanel { RestoreWordmarkOnClose = restoreWordmarkOnClose };
        parent.AddChild(_open);
    }

    internal void Close()
    {
        HapticFeedback.Selection();
        AudioManager.Instance?.PlaySfx("ui_open");
        // Callers that pass false keep the wordmark hidden after closing.
        if (RestoreWordmarkOnClose) SceneTransition.Instance.ShowFixedWordmark();
        QueueFree();
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Reacts only to the first press of Escape and ignores key-repeat echoes; marking the
        // input handled keeps it from reaching other handlers.
        if (@event is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
        {
            Close();
            GetViewport().SetInputAsHandled();
        }
    }

    void PositionSettingsButton()
    {
        var center = TopBar.SettingsIconCenterXFor(Size.X);
        // Both hit targets are 56 units converted by HitPx and centred vertically on
        // HeaderCenterY, matching the icons drawn in _Draw.
        var target = TopBar.HitPx(56f);
        _settingsButton.Position = new Vector2(center - target / 2f, HeaderCenterY - target / 2f);
        _settingsButton.Size = Vector2.One * target;
        if (_profileButton != null)
        {
            var avatarTarget = TopBar.HitPx(56f);
            _profileButton.Position = new Vector2(ProfileCenterX - avatarTarget / 2f, HeaderCenterY - avatarTarget / 2f);
            _profileButton.Size = Vector2.One * avatarTarget;
        }
    }

    public override void _Process(double delta)
    {
        // Repositions every frame as well as on Resized, so the buttons follow changes from TopBar
        // that may not fire a resize.
        PositionSettingsButton();
        // Redraws every frame only while the avatar animates and the panel is visible.
        if (ShowProfile && ProfileAvatar.Animating && IsVisibleInTree())
            QueueRedraw();
    }

    /// <summary>
    /// Every state uses an empty stylebox, so only the icons from _Draw are visible; the handler
    /// always receives 0.
    /// </summary>
    Button MakeButton(string name, Rect2 rect, Action<int> onPressed)
    {
        var button = new Button { Name = name, Position = rect.Position, Size = rect.Size };
        var empty = new StyleBoxEmpty();
        button.AddThemeStyleboxOverride("normal", empty);
        button.AddThemeStyleboxOverride("hover", empty);
        button.AddThemeStyleboxOverride("pressed", empty);
        button.AddThemeStyleboxOverride("focus", empty);
        button.Pressed += () => onPressed(0);
        AddChild(button);
        return button;
    }

    static void StyleVScrollBar(VScrollBar bar)
    {
        // The track is the title colour at 18% alpha, and the grabber uses the full colour in
        // every state.
        var track = new StyleBoxFlat { BgColor = new Color(RouteStyle.TitleWarm, 0.18f) };
        track.SetCornerRadiusAll(3);
        track.SetContentMarginAll(4);
        bar.AddThemeStyleboxOverride("scroll", track);
        var grab = new StyleBoxFlat { BgColor = RouteStyle.TitleWarm };
        grab.SetCornerRadiusAll(3);
        grab.SetContentMarginAll(4);
        bar.AddThemeStyleboxOverride("grabber", grab);
        bar.AddThemeStyleboxOverride("grabber_highlight", grab);
        bar.AddThemeStyleboxOverride("grabber_pressed", grab);
    }

    public override void _Draw()
    {
        // An opaque background hides the screen underneath the overlay.
        DrawRect(new Rect2(Vector2.Zero, Size), RouteStyle.Background);

        // Back + gear + title; the gear doubles as the close tap on the settings page.
        TopBar.DrawRowIcon(this, "arrow-back-up", new Vector2(72f, HeaderCenterY), RouteStyle.TitleWarm);
        TopBar.DrawRowTitle(this, "Settings", Size.X);
        TopBar.DrawRowIcon(this, "settings-2", new Vector2(TopBar.SettingsIconCenterXFor(Size.X), HeaderCenterY), RouteStyle.TitleWarm);
        if (ShowProfile)
            TopBar.DrawRowAvatar(this, new Vector2(ProfileCenterX, HeaderCenterY));
    }
}
