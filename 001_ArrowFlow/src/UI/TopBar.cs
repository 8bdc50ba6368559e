using System;
using System.Collections.Generic;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The shared top row of every screen: the back arrow at the left, a run of left icons, and the
/// palette, settings gear and avatar at the right, all on the 69.5 px centre line. As a node it is
/// Home's and a level's bar; its static members let the other screens draw their own header row
/// at the same sizes, centre line and slots. On a phone every glyph grows by
/// <see cref="RouteStyle.MobileTopBarScale"/> and every tap area reaches 44 pt.
/// </summary>
public partial class TopBar : Control
{
    /// <summary>One icon of the left run: its glyph, its action, and the optional live state
    /// the bar reads each frame (dimmed, a draining cooldown ring, a count badge, press and
    /// release hooks, a tooltip).</summary>
    public sealed record TopBarIcon(
        string IconName,
        Action OnPressed,
        Func<bool>? IsDisabled = null,
        Func<float>? CooldownFraction = null,
        Func<int>? PipCount = null,
        Action? OnDown = null,
        Action? OnUp = null,
        string? Tooltip = null);

    /// <summary>The row's centre line, shared with every screen's header.</summary>
    public const float RowCenterY = 69.5f;

    /// <summary>The band behind the row on a level: clock y 142 and board y 314 sit below it.</summary>
    public const float BandHeight = 116f;

    /// <summary>The radius of the top bar's old presence dot; <see cref="ProfileAvatar.PresenceSizeFactor"/>
    /// scales it to the presence dot that the bar and the profile's name row now share.</summary>
    public const float ProfileSize = 4.5f;

    private const float EdgeMargin = 24f;
    private const float BackCenterX = 72f;
    /// <summary>Distance between the right-hand slots (settings, palette, avatar, icons by the avatar).</summary>
    private const float SlotPitch = 88f;
    /// <summary>Distance between the left icons.</summary>
    private const float LeftPitch = 90f;
    /// <summary>The square every row glyph is tapped through, before scaling.</summary>
    private const float GlyphHitPx = 56f;
    /// <summary>44 pt on a phone's 720 px canvas: no tap area is smaller.</summary>
    private const float MinPhoneHitPx = 80f;
    private const float CooldownRingWidth = 3f;

    /// <summary>Glyph scale: 1 on desktop, 1.12 on a phone.</summary>
    public static new float Scale => SettingsContent.IsMobileDevice ? RouteStyle.MobileTopBarScale : 1f;

    /// <summary>The rendered size of a row glyph.</summary>
    public static float IconPx => RouteStyle.IconSizePx * Scale;

    /// <summary>Test seam: while set, every row draw is recorded as (canvas, glyph, local
    /// origin, rendered px); the title records "title" and the avatar its scale.</summary>
    internal static List<(CanvasItem Item, string Glyph, Vector2 Pos, float Px)>? RowDrawsForTest;

    /// <summary>The tap size for something drawn <paramref name="drawnPx"/> wide: scaled with
    /// the row, and never under 44 pt on a phone.</summary>
    public static float HitPx(float drawnPx) =>
        Mathf.Max(drawnPx * Scale, SettingsContent.IsMobileDevice ? MinPhoneHitPx : 0f);

    /// <summary>The back arrow's tap area: a square on the arrow at x 72. A screen with a
    /// replay button at <paramref name="replayButtonCenterX"/> widens it up to that button's
    /// own tap area; 0 keeps the square.</summary>
    public static Rect2 BackHitRect(float replayButtonCenterX = 0f)
    {
        float side = HitPx(GlyphHitPx);
        var square = new Rect2(BackCenterX - side / 2f, RowCenterY - side / 2f, side, side);
        if (replayButtonCenterX <= 0f) return square;
        float right = replayButtonCenterX - side / 2f;
        return new Rect2(square.Position, new Vector2(Mathf.Max(side, right - square.Position.X), side));
    }

    /// <summary>The settings gear's centre x: the right margin in from the edge.</summary>
    public static float SettingsIconCenterXFor(float width) => width - EdgeMargin - IconPx / 2f;

    /// <summary>The avatar's centre x: one slot left of the gear, or two when the palette
    /// button takes the first.</summary>
    public static float ProfileCenterXFor(float width, bool themeShown) =>
        SettingsIconCenterXFor(width) - SlotPitch * Scale * (themeShown ? 2 : 1);

    /// <summary>Draws a row glyph centred on <paramref name="center"/> at the row size.</summary>
    public static void DrawRowIcon(CanvasItem ci, string icon, Vector2 center, Color tint)
    {
        RowDrawsForTest?.Add((ci, icon, center, IconPx));
        Icons.Draw(ci, icon, center, IconPx, tint);
    }

    /// <summary>Draws a screen's title centred across <paramref name="width"/> on the row.</summary>
    public static void DrawRowTitle(CanvasItem ci, string title, float width)
    {
        int size = UiType.Title;
        float baseline = RowCenterY + Mathf.Round(size / 2.8f);
        RowDrawsForTest?.Add((ci, "title", new Vector2(width / 2f, baseline), size));
        float w = UiType.SemiBold.GetStringSize(title, HorizontalAlignment.Left, -1f, size).X;
        ci.DrawString(UiType.SemiBold, new Vector2(width / 2f - w / 2f, baseline), title,
            HorizontalAlignment.Left, -1f, size, RouteStyle.TextDark);
    }

    /// <summary>Draws the player's avatar centred on <paramref name="center"/> at the row scale.</summary>
    public static void DrawRowAvatar(CanvasItem ci, Vector2 center)
    {
        RowDrawsForTest?.Add((ci, "avatar", center, Scale));
        if (Mathf.IsEqualApprox(Scale, 1f))
        {
            ProfileAvatar.Draw(ci, center, ProfileAvatar.TopBarRadius);
            return;
        }
        ci.DrawSetTransform(center, 0f, Vector2.One * Scale);
        ProfileAvatar.Draw(ci, Vector2.Zero, ProfileAvatar.TopBarRadius);
        ci.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    /// <summary>Draws the info glyph in a row slot.</summary>
    public static void DrawRowInfo(CanvasItem ci, Vector2 center, Color tint)
    {
        RowDrawsForTest?.Add((ci, "info", center, IconPx));
        Icons.Draw(ci, "info", center, IconPx, tint);
    }

    /// <summary>Draws the band behind the row, <paramref name="width"/> wide, in the screen's
    /// backdrop colour.</summary>
    public static void DrawBand(CanvasItem ci, float width) =>
        ci.DrawRect(new Rect2(0f, 0f, width, BandHeight + SafeArea.TopChrome), RouteStyle.Background);

    public bool ShowBack { get; set; }
    public bool ShowProfile { get; set; }
    public bool ShowTheme { get; set; }
    /// <summary>Draws the band behind the row; a level turns it on, Home leaves it off.</summary>
    public bool ShowBand { get; set; }
    /// <summary>Puts the left icons right-to-left beside the avatar instead of after the back arrow.</summary>
    public bool LeftIconsByProfile { get; set; }
    public List<TopBarIcon> LeftIcons { get; } = new();
    public Action? BackPressed { get; set; }
    public Action? SettingsPressed { get; set; }

    /// <summary>The row's ink.</summary>
    public Color TextColor => RouteStyle.TitleWarm;

    public float ProfileCenterX => ProfileCenterXFor(Size.X, ShowTheme);

    private readonly List<Button> _leftButtons = new();
    private float[] _cooldown = Array.Empty<float>();
    private bool[] _disabled = Array.Empty<bool>();
    private int[] _pips = Array.Empty<int>();
    private Button? _backBtn;
    private Button? _themeBtn;
    private Button _settingsBtn = null!;
    private Button? _profileBtn;

    /// <summary>The cooldown fraction left icon <paramref name="index"/> last drew with.</summary>
    public float LastCooldownFraction(int index) =>
        index >= 0 && index < _cooldown.Length ? _cooldown[index] : 0f;

    public TopBar()
    {
        Name = "TopBar";
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        ApplySafeArea();
        if (ShowBack)
            _backBtn = MakeButton("BackBtn", () => BackPressed?.Invoke());
        for (int i = 0; i < LeftIcons.Count; i++)
        {
            TopBarIcon icon = LeftIcons[i];
            Button b = MakeButton("LeftIcon" + i, icon.OnPressed);
            if (icon.OnDown != null) b.ButtonDown += icon.OnDown;
            if (icon.OnUp != null) b.ButtonUp += icon.OnUp;
            if (icon.Tooltip != null) b.TooltipText = icon.Tooltip;
            _leftButtons.Add(b);
        }
        _cooldown = new float[LeftIcons.Count];
        _disabled = new bool[LeftIcons.Count];
        _pips = new int[LeftIcons.Count];
        if (ShowTheme)
            _themeBtn = MakeButton("ThemeBtn", () => LookDrawer.Open(GetParent()));
        _settingsBtn = MakeButton("SettingsBtn", () => SettingsPressed?.Invoke());
        if (ShowProfile)
            _profileBtn = MakeButton("ProfileBtn", () => ProfilePopup.Toggle(GetParent(), ProfileCenterX));
        Resized += Layout;
        Layout();
        ReadIcons();
    }

    public override void _EnterTree()
    {
        SafeArea.Changed += ApplySafeArea;
        ApplySafeArea();
    }

    public override void _ExitTree()
    {
        SafeArea.Changed -= ApplySafeArea;
    }

    /// <summary>The bar moves down by the part of a top inset past its own headroom.</summary>
    private void ApplySafeArea() => OffsetTop = SafeArea.TopChrome;

    private Button MakeButton(string name, Action onPressed)
    {
        // The row is tapped, never focused, so the board's keys never press a bar button.
        var b = new Button { Name = name, FocusMode = FocusModeEnum.None };
        // One empty style for every state: the button takes the tap, _Draw paints the glyph.
        var empty = new StyleBoxEmpty();
        foreach (string state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            b.AddThemeStyleboxOverride(state, empty);
        b.Pressed += onPressed;
        AddChild(b);
        return b;
    }

    private static void Place(Button b, float centerX)
    {
        float side = HitPx(GlyphHitPx);
        b.Position = new Vector2(centerX - side / 2f, RowCenterY - side / 2f);
        b.Size = new Vector2(side, side);
    }

    private float SettingsCenterX => SettingsIconCenterXFor(Size.X);
    private float ThemeCenterX => SettingsCenterX - SlotPitch * Scale;

    private float LeftIconCenterX(int index)
    {
        if (LeftIconsByProfile)
        {
            float anchor = ShowProfile ? ProfileCenterX : ShowTheme ? ThemeCenterX : SettingsCenterX;
            return anchor - SlotPitch * Scale * (index + 1);
        }
        float first = ShowBack ? BackCenterX + LeftPitch * Scale : BackCenterX;
        return first + LeftPitch * Scale * index;
    }

    private void Layout()
    {
        if (_backBtn != null)
        {
            Rect2 back = BackHitRect();
            _backBtn.Position = back.Position;
            _backBtn.Size = back.Size;
        }
        for (int i = 0; i < _leftButtons.Count; i++)
            Place(_leftButtons[i], LeftIconCenterX(i));
        if (_themeBtn != null) Place(_themeBtn, ThemeCenterX);
        Place(_settingsBtn, SettingsCenterX);
        if (_profileBtn != null) Place(_profileBtn, ProfileCenterX);
        QueueRedraw();
    }

    /// <summary>Reads each left icon's live state; true when anything drawn changed.</summary>
    private bool ReadIcons()
    {
        bool changed = false;
        for (int i = 0; i < LeftIcons.Count && i < _leftButtons.Count; i++)
        {
            TopBarIcon icon = LeftIcons[i];
            bool disabled = icon.IsDisabled?.Invoke() ?? false;
            float cooldown = Mathf.Clamp(icon.CooldownFraction?.Invoke() ?? 0f, 0f, 1f);
            int pips = icon.PipCount?.Invoke() ?? 0;
            if (disabled != _disabled[i] || !Mathf.IsEqualApprox(cooldown, _cooldown[i]) || pips != _pips[i])
                changed = true;
            _disabled[i] = disabled;
            _cooldown[i] = cooldown;
            _pips[i] = pips;
            _leftButtons[i].Disabled = disabled;
        }
        return changed;
    }

    public override void _Process(double delta)
    {
        bool changed = ReadIcons();
        // An animated avatar needs a frame every frame while the bar is shown; a still one is
        // drawn once.
        if (changed || (ShowProfile && ProfileAvatar.Animating && IsVisibleInTree()))
            QueueRedraw();
    }

    public override void _Draw()
    {
        if (ShowBand)
        {
            // The bar sits lowered by the safe-area chrome; its band still starts at the top edge.
            DrawSetTransform(new Vector2(0f, -OffsetTop), 0f, Vector2.One);
            DrawBand(this, Size.X);
            DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        }
        Color ink = TextColor;
        if (ShowBack) DrawRowIcon(this, "arrow-back-up", new Vector2(BackCenterX, RowCenterY), ink);
        for (int i = 0; i < LeftIcons.Count && i < _leftButtons.Count; i++)
        {
            var center = new Vector2(LeftIconCenterX(i), RowCenterY);
            DrawRowIcon(this, LeftIcons[i].IconName, center,
                _disabled[i] ? new Color(ink, ink.A * RouteStyle.DisabledIconAlpha) : ink);
            if (_cooldown[i] > 0f)
            {
                // The ring drains clockwise from the top as the cooldown runs out.
                float radius = IconPx / 2f + CooldownRingWidth;
                float start = -Mathf.Pi / 2f;
                DrawArc(center, radius, start, start + Mathf.Tau * _cooldown[i], 32,
                    RouteStyle.AccentOrange, CooldownRingWidth * Scale, true);
            }
            if (_pips[i] > 0) DrawPip(center, _pips[i]);
        }
        if (ShowTheme) DrawRowIcon(this, "palette", new Vector2(ThemeCenterX, RowCenterY), ink);
        DrawRowIcon(this, "settings-2", new Vector2(SettingsCenterX, RowCenterY), ink);
        if (ShowProfile) DrawRowAvatar(this, new Vector2(ProfileCenterX, RowCenterY));
    }

    /// <summary>A count badge on the glyph's upper right.</summary>
    private void DrawPip(Vector2 iconCenter, int count)
    {
        float size = RouteStyle.ToolbarPipSizePx * Scale;
        var center = iconCenter + new Vector2(IconPx / 2f - size / 4f, -IconPx / 2f + size / 4f);
        DrawCircle(center, size / 2f, RouteStyle.AccentPurple);
        string text = count.ToString();
        int font = UiType.Caption;
        float w = UiType.Bold.GetStringSize(text, HorizontalAlignment.Left, -1f, font).X;
        DrawString(UiType.Bold, new Vector2(center.X - w / 2f, center.Y + font / 2.8f), text,
            HorizontalAlignment.Left, -1f, font, RouteStyle.CtaTitle);
    }
}
