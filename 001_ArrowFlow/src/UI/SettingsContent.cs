/*
 * Builds and draws a settings page as one Control. BuildCards fixes each card's kind and top in a
 * static column, and BuildRows holds the labels, icons and press actions that cards reference by
 * index. _Ready adds flat invisible buttons keyed by card index and slot, plus the speed controls
 * and the volume drag zones, and moves them all on every resize. _Draw paints the cards from the
 * same geometry. Toggles flip cached flags and push them to the audio, music and settings
 * singletons. Two rows act only when held: _Process counts up to four seconds, then either resets
 * progress or opens a two-step delete confirmation that ends in a server call.
 */
#nullable enable
using System;
using System.Collections.Generic;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.Platform;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Settings body: cream cards of toggles, sliders and links, the hold-to-delete and
/// hold-to-reset rows, and the version/sponsor footer.
/// </summary>
internal sealed partial class SettingsContent : Control
{
    /// <summary>
    /// Several methods use these values as literals (48 for MarginX, 96 for twice it, 8 for
    /// CardPad, 88 for RowHeight, 40 for RightInset), so a change here must be made there as well.
    /// </summary>
    private const float MarginX = 48f;
    private const float CardTop = 40f;
    private const float RowHeight = 88f;
    private const float CardPad = 8f;
    private const float CardGap = 32f;
    private const float CardRadius = 28f;
    private const float RightInset = 40f;
    private const float ToggleW = 88f;
    private const float ToggleH = 48f;
    private const float VolumeBarsGapFromToggle = 20f;
    private const float VolumeBarW = 8f;
    private const float VolumeBarGap = 6f;
    private const float DividerInset = 18f;
    private const float DividerWidth = 2f;
    /// <summary>
    /// Also the height of the full-width Difficulty, ReduceMotion and CrashReports buttons, and the
    /// band in which captioned cards center their icon, text and toggle.
    /// </summary>
    private const float DifficultyRowHeight = 112f;

    /// <summary>
    /// Read by DifficultyCaption and by the reduce-motion and crash-report card draws; internal so
    /// other code can compare against the same text.
    /// </summary>
    internal const string SoftcoreCaption = "Softcore — relaxed, plays offline";
    internal const string HardcoreCaption = "Hardcore — climb the league, higher rewards, needs a connection";
    internal const string ReduceMotionCaption = "Calmer screens: fewer moving backgrounds and effects";
    internal const string CrashReportsCaption = "Game version, device and error only. Nothing personal.";

    /// <summary>
    /// These sizes add up to AppIconCardH: 8 + 112 + 88 + 36 + 52 + 8 = 304 px.
    /// </summary>
    private const float AppIconTileSide = 88f;
    private const float AppIconTileGap = 28f;
    private const float AppIconTileRadius = 20f;
    private const float AppIconNameH = 36f;
    private const float AppIconMatchH = 52f;
    private const float AppIconHeaderH = 112f;
    internal const string IosAppIconCaption = "Changes the gartaVan icon on your Home Screen";
    internal const string MatchThemeLabel = "Match my theme";
    internal const string FollowsThemeNote = "The icon follows your theme";
    private const string MatchThemeButtonName = "AppIconMatchTheme";

    /// <summary>
    /// Read by index i alongside AppIcon.Ids[i] in DrawAppIconCard, so it needs at least as many
    /// entries as there are ids.
    /// </summary>
    internal static readonly string[] AppIconNames = { "Default", "Brown", "Light", "Classic" };

    /// <summary>
    /// Set in _Ready before any button is made; every ButtonRef stores an index into this array.
    /// </summary>
    private CardLayout[] Cards = null!;

    /// <summary>
    /// QuietGroupH, not the row count, sets the gap to the footer: FooterTop is the quiet group's
    /// top + 280 + 24.
    /// </summary>
    private const int QuietRowCount = 3;
    private const float QuietGroupH = 280f;
    private const float FooterGap = 24f;
    private const float FooterRowH = 36f;
    private const float FooterBottomPad = 16f;
    internal const string SponsorText = "Sponsored by — Lanlaren.com — Domains. Hosting. Websites.";

    /// <summary>
    /// The fixed positions in this array decide which card shows each row, so reordering BuildRows
    /// means updating RowStart in BuildCards and linkBase in _Ready as well.
    /// </summary>
    private RowDef[] Rows = null!;
    private ArrowSpeedControl _arrowSpeed = null!;
    private ArrowSpeedControl _rippleSpeed = null!;
    private ArrowSpeedControl _textSize = null!;
    private Button _versionButton = null!;

    /// <summary>
    /// While _hold is not None, _Process adds frame time to _holdElapsed until it reaches this many
    /// seconds.
    /// </summary>
    private const int HoldDurationSec = 4;
    private HoldTarget _hold;
    private double _holdElapsed;

    /// <summary>
    /// Invoked after a local reset and after a confirmed account deletion, to close the surrounding
    /// menu.
    /// </summary>
    public System.Action? RequestClose;
    /// <summary>
    /// Parent for sheets and modals opened from rows; when null, each opener falls back to the
    /// current scene or a host derived from it.
    /// </summary>
    public Node? SubScreenHost;

    internal const string ResetHoldLabel = "Resets levels — coins & items stay";
    internal const string DeleteHoldLabel = "Keep holding to delete account";

    /// <summary>
    /// Read once at construction. GetToggleState draws from these copies, and each toggle action
    /// flips its copy before pushing it to the service.
    /// </summary>
    private bool _sound = AudioManager.Instance?.SfxEnabled ?? true;
    private bool _vibration = UserSettings.Instance?.VibrationEnabled ?? true;
    private bool _music = MusicPlayer.Instance?.MusicEnabled ?? true;
    private bool _guideline = GuidelineSettings.ShowOnPress;
    private bool _online = UserSettings.Instance?.OnlineEnabled ?? true;

    /// <summary>
    /// Every button made by MakeUnstyledButton, with its card index and slot, so PlaceButtons can
    /// lay them out again on each resize.
    /// </summary>
    private readonly List<ButtonRef> _buttons = new();
    /// <summary>
    /// Holds only the Sound and Music rows; the stored index is the position in Rows and in the
    /// first row card.
    /// </summary>
    private readonly List<(VolumeBarDragZone Zone, int RowIndex)> _volumeBarZones = new();

    public SettingsContent()
    {
        // Ignore keeps this control from taking mouse events itself; the child buttons receive
        // them.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// A block takes priority over the selected mode, so the caption asks for a connection even
    /// when Hardcore is already selected.
    /// </summary>
    internal static string DifficultyCaption(RunMode selected, bool hardcoreBlocked)
    {
        if (hardcoreBlocked)
        {
            return "Hardcore needs a connection";
        }
        return selected == RunMode.Hardcore ? HardcoreCaption : SoftcoreCaption;
    }

    /// <summary>Flips the run mode; refuses to turn Hardcore on while it is blocked.</summary>
    internal static bool ToggleHardcore()
    {
        // Switching off Hardcore is always allowed; only switching it on is checked against
        // HardcoreGate, and a refusal leaves the setting unchanged.
        var toHardcore = UserSettings.Instance.SelectedRunMode != RunMode.Hardcore;
        if (toHardcore && HardcoreGate.Blocks(RunMode.Hardcore))
        {
            return false;
        }
        UserSettings.Instance.SetRunMode(toHardcore ? RunMode.Hardcore : RunMode.Softcore);
        return true;
    }

    private void PressReduceMotion()
    {
        // _Draw reads ReduceMotion from UserSettings, so QueueRedraw is enough to show the new
        // state.
        AudioManager.Instance?.PlaySfx("ui_open");
        UserSettings.Instance.SetReduceMotion(!UserSettings.Instance.ReduceMotion);
        QueueRedraw();
    }

    private void PressCrashReports()
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        UserSettings.Instance.SetAutoSendCrashReports(!UserSettings.Instance.AutoSendCrashReports);
        QueueRedraw();
    }

    private void PressHardcoreToggle()
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        // A refused switch gives only the error haptic; the redraw still runs so the card shows
        // the current state.
        if (!ToggleHardcore())
        {
            HapticFeedback.Error();
        }
        QueueRedraw();
    }

    public override void _Ready()
    {
        // Cards and Rows must exist before any button is made, because the buttons store card
        // indices and the row handlers index Rows.
        Cards = BuildCards();
        Rows = BuildRows();
        // Card 0 is always Difficulty, so its single button toggles the run mode.
        AddRowButton(0, 0, PressHardcoreToggle);
        // The first row card starts at RowStart 0, so i is both the slot and the Rows index.
        for (var i = 0; i < Cards[1].RowCount; i++)
        {
            var index = i;                                 // per-iteration copy for the capturing lambda
            // Only these three rows get node names; any other row button keeps the name Godot
            // gives it.
            var name = Rows[i].Label switch
            {
                "Hotkeys" => "HotkeysRowBtn",
                "Tips" => "TipsRowBtn",
                "How to play" => "HowToPlayRowBtn",
                _ => null,
            };
            AddRowButton(1, i, () => OnTogglePressed(index), name);
        }

        // The first control keeps the default Setting, while the other two pick the ripple and
        // text-size settings. PlaceArrowSpeed positions all three.
        _arrowSpeed = new ArrowSpeedControl { Name = "ArrowSpeed" };
        AddChild(_arrowSpeed);
        _rippleSpeed = new ArrowSpeedControl { Name = "RippleSpeed", Setting = ArrowSpeedControl.SpeedSetting.RippleSpeed };
        AddChild(_rippleSpeed);
        _textSize = new ArrowSpeedControl { Name = "TextSize", Setting = ArrowSpeedControl.SpeedSetting.TextSize };
        AddChild(_textSize);
        // Both kinds are always added by BuildCards, so FindIndex finds them here.
        AddRowButton(Array.FindIndex(Cards, c => c.Kind == CardKind.ReduceMotion), 0, PressReduceMotion, "ReduceMotionRowBtn");
        AddRowButton(Array.FindIndex(Cards, c => c.Kind == CardKind.CrashReports), 0, PressCrashReports, "CrashReportsRowBtn");
        var iconCard = Array.FindIndex(Cards, c => c.Kind == CardKind.AppIcon);
        // iconCard is -1 when the platform cannot switch icons, and the loop condition then skips
        // every tile.
        for (var i = 0; iconCard >= 0 && i < AppIcon.Ids.Length; i++)
        {
            var id = AppIcon.Ids[i];                       // per-iteration copy for the capturing lambda
            AddRowButton(iconCard, i, () => PressAppIcon(id), $"AppIcon-{id}");
        }
        // Match-theme strip under the tiles; only shown while an icon is chosen.
        if (iconCard >= 0)
        {
            // Slot Ids.Length, one past the last tile, marks the match-theme strip; PlaceButtons
            // checks for exactly that value.
            AddRowButton(iconCard, AppIcon.Ids.Length, PressMatchTheme, MatchThemeButtonName);
            SyncMatchThemeButton();
        }

        // The first row card always holds 7 rows, so linkBase is 7. From there the table runs 7
        // Save, 8 Rate, 9 Feedback, 10 Privacy, 11 Delete.
        var linkBase = Cards[1].RowCount;
        // The last two cards are always the single Save row card and the quiet group.
        var soundCard1 = Cards.Length - 2;
        var quietCard = Cards.Length - 1;
        var inlineCard = Array.FindIndex(Cards, c => c.Kind == CardKind.InlinePair);
        AddRowButton(soundCard1, 0, () => PressLinkRow(linkBase), "SaveProgressRowBtn");
        // The Rate Us half gets no node name.
        AddRowButton(inlineCard, 0, () => PressLinkRow(linkBase + 1));
        AddRowButton(inlineCard, 1, () => PressLinkRow(linkBase + 2), "FeedbackRowBtn");
        AddRowButton(quietCard, 0, () => PressLinkRow(linkBase + 3), "PrivacyRowBtn");
        // The Delete and Reset rows use press-and-hold buttons instead of a press action, so
        // Rows[11] is never called from here.
        AddHoldButton(quietCard, 1, HoldTarget.Delete, "DeleteAccountRowBtn");
        AddHoldButton(quietCard, 2, HoldTarget.Reset);

        // "gartaVan vX" footer doubles as a link: tap it to see what the version changed.
        _versionButton = new Button { MouseFilter = MouseFilterEnum.Pass };
        var flatBox = new StyleBoxEmpty();
        _versionButton.AddThemeStyleboxOverride("normal", flatBox);
        _versionButton.AddThemeStyleboxOverride("hover", flatBox);
        _versionButton.AddThemeStyleboxOverride("pressed", flatBox);
        _versionButton.AddThemeStyleboxOverride("focus", flatBox);
        _versionButton.Pressed += () =>
        {
            AudioManager.Instance?.PlaySfx("ui_open");
            StoreLinks.OpenChangelog();
        };
        AddChild(_versionButton);
        // Every placement method is hooked to Resized and also called once at the end, because
        // Size may still be zero here.
        Resized += PositionFooterButton;
        // Zones depend on row labels, so on both desktop and mobile they land on Rows 0 and 1.
        for (var i = 0; i < Rows.Length; i++)
        {
            var label = Rows[i].Label;
            if (label is "Sound" or "Music")
            {
                AddVolumeBarZone(i);
            }
        }
        Resized += PlaceButtons;
        Resized += PlaceArrowSpeed;
        Resized += PositionVolumeBars;
        Resized += QueueRedraw;
        // The Difficulty card's caption and dimming come from HardcoreGate, so an online state
        // change calls for a redraw.
        if (NetworkService.Instance != null)
        {
            NetworkService.Instance.OnlineStateChanged += QueueRedraw;
        }
        // Each placement method returns early while the width is zero or less, and the Resized
        // hooks place the nodes once a size arrives.
        PlaceButtons();
        PlaceArrowSpeed();
        PositionVolumeBars();
        PositionFooterButton();
    }

    public override void _ExitTree()
    {
        // The service is not ours to end (autoload), so the link has to be.
        if (NetworkService.Instance != null)
        {
            // Without this, the service would keep calling QueueRedraw on a freed node after the
            // page closes.
            NetworkService.Instance.OnlineStateChanged -= QueueRedraw;
        }
    }

    /// <summary>
    /// The zone redraws the page through the Redraw callback, and it knows its row by label rather
    /// than by index.
    /// </summary>
    private void AddVolumeBarZone(int rowIndex)
    {
        var zone = new VolumeBarDragZone
        {
            Name = $"{Rows[rowIndex].Label}VolumeZone",
            RowLabel = Rows[rowIndex].Label,
            Redraw = QueueRedraw,
        };
        _volumeBarZones.Add((zone, rowIndex));
        AddChild(zone);
    }

    /// <summary>
    /// Example at width 720: the value passed as the bars' right edge is 48 + (624 - 40 - 88 - 20)
    /// = 524, so the four bars span x 474 to 524. For row 0 the center y is Cards[1].Top + 52.
    /// </summary>
    private Rect2[] VolumeBarRectsFor(int rowIndex)
    {
        // Mirror DrawCard's geometry (shared VolumeBarRects) so the drag zone sits on the
        // bars the player sees.
        var rightEdge = Cards[1].Top + 8f + (rowIndex * 88f) + 44f;
        var rightBarLeft = 48f + ((Size.X - 96f) - 40f - 88f - 20f);
        return VolumeBarRects(rightBarLeft, rightEdge);
    }

    private void PositionVolumeBars()
    {
        // With no width the geometry would be negative, so placement waits for a Resized call.
        if (Size.X <= 0f)
        {
            return;
        }
        foreach (var (zone, rowIndex) in _volumeBarZones)
        {
            var rects = VolumeBarRectsFor(rowIndex);
            var rowCenterY = Cards[1].Top + 8f + (rowIndex * 88f) + 44f;
            // Worked example with bars from 474 to 524: the zone starts at 464, is 50 + 20 = 70
            // wide and 80 tall, centered on the row.
            const float HitPad = 40f;                      // +/- 40px leniency, comfortable thumb target
            zone.Position = new Vector2(rects[0].Position.X - 10f, rowCenterY - HitPad);
            zone.Size = new Vector2(rects[^1].End.X - rects[0].Position.X + 20f, HitPad * 2f);
            // The zone starts 10 px left of the first bar, which is 8 wide, so its center is 10 +
            // 4 = 14; the next bar is 8 + 6 = 14 further on.
            zone.FirstBarCenterX = 14f;                    // matches VolumeBarRects barW 8 / gap 6
            zone.BarPitch = 14f;
        }
    }

    /// <summary>
    /// The button's slot is read against the card's kind in PlaceButtons; onPressed runs on a
    /// normal press.
    /// </summary>
    private void AddRowButton(int cardIndex, int slot, System.Action onPressed, string? name = null)
    {
        var btn = MakeUnstyledButton(cardIndex, slot);
        if (name != null)
        {
            btn.Name = name;
        }
        btn.Pressed += onPressed;
    }

    /// <summary>
    /// Releasing, leaving the button and starting a scroll all end the hold; only _Process can
    /// complete it.
    /// </summary>
    private void AddHoldButton(int cardIndex, int slot, HoldTarget target, string? name = null)
    {
        var btn = MakeUnstyledButton(cardIndex, slot);
        if (name != null)
        {
            btn.Name = name;
        }
        // Each handler captures its own target, so a release from a different row is ignored by
        // OnHoldReleased.
        btn.ButtonDown += () => OnHoldStarted(target);
        btn.ButtonUp += () => OnHoldReleased(target);
        // Dragging off the button cancels the hold:
        btn.MouseExited += () => OnHoldReleased(target);
    }

    /// <summary>
    /// Empty style boxes for every state make the button invisible, so only the drawn card shows.
    /// Pass lets the mouse event also reach ancestor controls.
    /// </summary>
    private Button MakeUnstyledButton(int cardIndex, int slot)
    {
        var btn = new Button { MouseFilter = MouseFilterEnum.Pass };
        var flatBox = new StyleBoxEmpty();
        btn.AddThemeStyleboxOverride("normal", flatBox);
        btn.AddThemeStyleboxOverride("hover", flatBox);
        btn.AddThemeStyleboxOverride("pressed", flatBox);
        btn.AddThemeStyleboxOverride("focus", flatBox);
        _buttons.Add(new ButtonRef(btn, cardIndex, slot));
        AddChild(btn);
        return btn;
    }

    /// <summary>
    /// Button boxes follow the card kind, mirroring what _Draw paints for that card.
    /// </summary>
    private void PlaceButtons()
    {
        if (Size.X <= 0f)
        {
            return;
        }
        // Half the content width: at width 720 it is 312, so the Rate half starts at x 48 and the
        // Feedback half at 360.
        var halfContent = (Size.X - 96f) / 2f;
        foreach (var (btn, cardIndex, slot) in _buttons)
        {
            var card = Cards[cardIndex];
            switch (card.Kind)
            {
                case CardKind.InlinePair:
                    btn.Position = new Vector2(48f + (slot * halfContent), card.Top + 8f);
                    btn.Size = new Vector2(halfContent, 88f);
                    break;
                case CardKind.Difficulty:
                case CardKind.ReduceMotion:
                case CardKind.CrashReports:
                    btn.Position = new Vector2(48f, card.Top + 8f);
                    btn.Size = new Vector2(Size.X - 96f, 112f);
                    break;
                case CardKind.AppIcon:
                    // The extra slot past the last tile is the match-theme strip, which uses its
                    // own rect.
                    if (slot == AppIcon.Ids.Length)
                    {
                        var match = AppIconMatchRect(card.Top, Size.X);
                        btn.Position = match.Position;
                        btn.Size = match.Size;
                    }
                    else
                    {
                        var tile = AppIconTileRect(card.Top, slot, Size.X);
                        btn.Position = tile.Position;
                        btn.Size = tile.Size + new Vector2(0f, AppIconNameH);  // covers the tile + its caption
                    }
                    break;
                case CardKind.Rows:
                case CardKind.QuietGroup:
                    // Rows and quiet rows stack at 88 px per slot from 8 px below the card top;
                    // slot 2 starts at top + 184.
                    btn.Position = new Vector2(48f, card.Top + 8f + (slot * 88f));
                    btn.Size = new Vector2(Size.X - 96f, 88f);
                    break;
            }
        }
    }

    /// <summary>
    /// Each control is 108 tall and 8 px below its card's top, inside the 124 px cream card that
    /// _Draw paints behind it.
    /// </summary>
    private void PlaceArrowSpeed()
    {
        if (Size.X <= 0f)
        {
            return;
        }
        var size = new Vector2(Size.X - 96f, 108f);
        _arrowSpeed.Position = new Vector2(48f, CardTopOf(CardKind.ArrowSpeed) + 8f);
        _arrowSpeed.Size = size;
        _rippleSpeed.Position = new Vector2(48f, CardTopOf(CardKind.RippleSpeed) + 8f);
        _rippleSpeed.Size = size;
        _textSize.Position = new Vector2(48f, CardTopOf(CardKind.TextSize) + 8f);
        _textSize.Size = size;
    }

    /// <summary>
    /// The kind must be present, or FindIndex returns -1 and the indexer throws; the three speed
    /// kinds are always built.
    /// </summary>
    private float CardTopOf(CardKind kind)
        => Cards[Array.FindIndex(Cards, c => c.Kind == kind)].Top;

    /// <summary>
    /// The button covers only the version line, one FooterRowH tall; the sponsor line below it is
    /// not clickable.
    /// </summary>
    private void PositionFooterButton()
    {
        if (Size.X <= 0f)
        {
            return;
        }
        _versionButton.Position = new Vector2(48f, FooterTop);
        _versionButton.Size = new Vector2(Size.X - 96f, FooterRowH);
    }

    /// <summary>
    /// Exactly one of Hotkeys (desktop) or Vibration (mobile) is added, so the first card always
    /// has 7 rows and the later rows keep indexes 7 to 11.
    /// </summary>
    private RowDef[] BuildRows()
    {
        List<RowDef> rows = new()
        {
            new RowDef("Sound", "volume-2", IsToggle: true, OnPressed: _ =>
            {
                _sound = !_sound;
                AudioManager.Instance?.SetSfxEnabled(_sound);
            }),
            new RowDef("Music", "music", IsToggle: true, OnPressed: _ =>
            {
                _music = !_music;
                MusicPlayer.Instance?.SetMusicEnabled(_music);
            }),
            new RowDef("Tips", "star", IsToggle: false, OnPressed: _ =>
            {
                // Tips and How to play fall back to HotkeysSheet.DefaultHost, while the rows
                // further down fall back to the current scene itself.
                TipsSheet.Show(SubScreenHost ?? HotkeysSheet.DefaultHost(GetTree().CurrentScene));
            }),
            // Quick relaunch of the opening tour for anyone who already saw it once.
            new RowDef("How to play", "circle-open-arrow-up", IsToggle: false, OnPressed: _ =>
            {
                WelcomeSheet.Open(SubScreenHost ?? HotkeysSheet.DefaultHost(GetTree().CurrentScene));
            }),
            new RowDef("Guideline", "route", IsToggle: true, OnPressed: _ =>
            {
                _guideline = !_guideline;
                GuidelineSettings.ShowOnPress = _guideline;
            }),
            new RowDef("Online features", "cloud-upload", IsToggle: true, OnPressed: _ =>
            {
                _online = !_online;
                UserSettings.Instance?.SetOnlineEnabled(_online); // App persists to disk
            }),
        };
        // Desktop/laptop only: mobile has no hotkeys to be curious about, so the row
        // would be noise there. Slotted between Music and Tips.
        if (!IsMobileDevice)
        {
            rows.Insert(2, new RowDef("Hotkeys", "guidance-bulb", IsToggle: false, OnPressed: _ =>
            {
                HotkeysSheet.Show(GetTree(), SubScreenHost ?? HotkeysSheet.DefaultHost(GetTree().CurrentScene));
            }));
        }
        if (IsMobileDevice)
        {
            rows.Add(new RowDef("Vibration", "device-mobile-vibration", IsToggle: true, OnPressed: _ =>
            {
                _vibration = !_vibration;
                UserSettings.Instance?.SetVibrationEnabled(_vibration);
                // Only switching it on plays a selection haptic; switching it off stays silent.
                if (_vibration)
                {
                    HapticFeedback.Selection(); // sample the new setting
                }
            }));
        }
        // From here the indexes are fixed: Save 7, Rate 8, Feedback 9, Privacy 10, Delete 11.
        rows.Add(new RowDef("Save Your Progress", "cloud-upload", IsToggle: false, OnPressed: _ =>
        {
            LinkDeviceSheet.Open(SubScreenHost ?? GetTree().CurrentScene, LinkMode.Choose);
        }));
        rows.Add(new RowDef("Rate Us", "star", IsToggle: false, OnPressed: _ =>
        {
            StoreLinks.OpenRateUs();
        }));
        rows.Add(new RowDef("Feedback", "message-2", IsToggle: false, OnPressed: _ =>
        {
            FeedbackScreen.Open(SubScreenHost ?? GetTree().CurrentScene);
        }));
        // Adds the screen node straight to the host rather than through an Open helper; its close
        // does not restore the wordmark.
        rows.Add(new RowDef("Privacy and terms", "shield-lock", IsToggle: false, OnPressed: _ =>
        {
            (SubScreenHost ?? GetTree().CurrentScene).AddChild(new PrivacyTermsScreen { RestoreWordmarkOnClose = false });
        }));
        // Drawn in the quiet group's slot 1, but that slot's button is a hold button, so this
        // action is not what the press runs.
        rows.Add(new RowDef("Delete Account", "user", IsToggle: false, OnPressed: _ => PressDeleteAccount()));
        return rows.ToArray();
    }

    /// <summary>
    /// Used for every row of the first card, toggles and links alike; the redraw refreshes toggle
    /// knobs and volume bars.
    /// </summary>
    private void OnTogglePressed(int index)
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        Rows[index].OnPressed(0);
        QueueRedraw();
    }

    /// <summary>
    /// No redraw, because these rows only open another screen or link.
    /// </summary>
    private void PressLinkRow(int index)
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        Rows[index].OnPressed(0);
    }

    /// <summary>
    /// Starting a hold restarts the count from zero, even when a hold on another row was running.
    /// </summary>
    private void OnHoldStarted(HoldTarget target)
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        _hold = target;
        _holdElapsed = 0;
        QueueRedraw();
    }

    private void OnHoldReleased(HoldTarget target)
    {
        // Ignores releases for a target that is not the one being held, such as the MouseExited
        // that follows a hold _Process already finished.
        if (_hold != target)
        {
            return;                                     // stray release after a completed hold etc.
        }
        CancelHold();
    }

    /// <summary>
    /// Safe to call repeatedly: nothing happens while idle, so scroll notifications do not cause
    /// extra redraws.
    /// </summary>
    internal void CancelHold()
    {
        if (_hold == HoldTarget.None)
        {
            return;
        }
        _hold = HoldTarget.None;
        QueueRedraw();
    }

    internal HoldTarget Holding => _hold;

    /// <summary>
    /// Starts a hold as a press would, including the sound, so tests can drive _Process.
    /// </summary>
    internal void ArmHoldForTest(HoldTarget target) => OnHoldStarted(target);

    public override void _Notification(int what)
    {
        // NotificationScrollBegin arrives when a scroll drag starts, and a moving finger must not
        // finish a hold.
        if (what == NotificationScrollBegin)
        {
            CancelHold();                               // a scroll drag took over mid-hold
        }
    }

    /// <summary>
    /// Does nothing while idle; during a hold it redraws every frame so the countdown digit stays
    /// current.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_hold == HoldTarget.None)
        {
            return;
        }
        _holdElapsed += delta;
        // Example: after 4.0 s of frames at 60 fps (240 × about 0.0167), elapsed reaches 4 and the
        // action fires once.
        if (_holdElapsed >= HoldDurationSec)
        {
            // _hold is cleared before acting, so the next frame and any later release find no
            // running hold.
            var target = _hold;
            _hold = HoldTarget.None;
            AudioManager.Instance?.PlaySfx("ui_open");
            QueueRedraw();
            if (target == HoldTarget.Delete)
            {
                PressDeleteAccount();                  // confirmation + server round trip
            }
            else
            {
                ResetLocalProgress();
                RequestClose?.Invoke();                // closes the menu
            }
            return;
        }
        QueueRedraw();
    }

    /// <summary>
    /// Wipes level progress and, when the instance exists, every cosmetic.
    /// </summary>
    private static void ResetLocalProgress()
    {
        Progress.Instance.ResetProgress();
        Cosmetics.Instance?.ResetAll();
    }

    // ---- account deletion ----

    internal const string DeleteNeedsConnection = "Deleting your account needs a connection";
    internal const string DeleteNeedsOnline = "Turn Online features on first";
    internal const string DeleteUnconfirmed = "Couldn't confirm — try again";
    internal const string AccountDeletedToast = "Account deleted";

    /// <summary>
    /// Gives no confirmation while deletion is not possible, only the error haptic and a toast that
    /// names which switch or link is missing.
    /// </summary>
    private void PressDeleteAccount()
    {
        // A missing NetworkService counts as unable to delete.
        if (NetworkService.Instance?.CanDeleteAccount != true)
        {
            // Say why, and guide to the right switch.
            var offline = UserSettings.Instance?.OnlineEnabled == false; // unset reads as on
            // OnlineEnabled == false is true only when settings exist and online is off; a missing
            // instance gives the connection message.
            HapticFeedback.Error();
            InfoToast.Show(offline ? DeleteNeedsOnline : DeleteNeedsConnection);
            return;
        }
        // Both confirm cards attach to the same host, captured once here.
        var host = SubScreenHost ?? GetTree().CurrentScene;
        // The first card's Delete opens the second, and only the second card's Delete sends the
        // request.
        ShowDeleteCard(host, "Delete your account?",
            "Your name, coins, items and scores are erased.",
            () => ShowDeleteCard(host, "This can't be undone",
                "Any Hardcore run and its hearts are lost too.", SendDeleteAccount));
    }

    /// <summary>
    /// Each call makes one modal; Keep and Delete both free it.
    /// </summary>
    private static void ShowDeleteCard(Node host, string title, string body, System.Action onDelete)
    {
        var card = new ConfirmModal
        {
            Title = title,
            Body = body,
            CancelLabel = "Keep",
            ConfirmLabel = "Delete",
        };
        card.CancelPressed += card.QueueFree;
        card.ConfirmPressed += () =>
        {
            // The card is freed before onDelete runs, so the next card never stacks above a live
            // one.
            card.QueueFree();
            onDelete();
        };
        host.AddChild(card);
    }

    /// <summary>
    /// TryDeleteAccount returns false, or the instance is gone, when the request cannot go out; the
    /// toast then reports the connection.
    /// </summary>
    private void SendDeleteAccount()
    {
        if (NetworkService.Instance?.TryDeleteAccount(OnAccountDeleteAnswered) != true)
        {
            InfoToast.Show(DeleteNeedsConnection);      // flipped offline while the card was up
        }
    }

    /// <summary>
    /// May run after this page has been freed, so only the final close checks that this node is
    /// still valid.
    /// </summary>
    private void OnAccountDeleteAnswered(NakamaResponse response)
    {
        if (!response.Ok)
        {
            // A network failure means the outcome is unknown, so it asks for a retry with
            // DeleteUnconfirmed; any other failure uses the plain retry message.
            InfoToast.Show(response.Failure == NakamaFailure.Network ? DeleteUnconfirmed : "Couldn't delete your account — try again");
            return;
        }
        // After the server confirms, the queued online runs, the cached account economy, local
        // progress and any saved Hardcore run are cleared in turn before the toast.
        OnlineRuns.ClearQueue();
        OnlineEconomy.ForgetAccount();
        ResetLocalProgress();                          // the account's history is erased; so is this device's copy
        HardcoreRuns.Clear(HardcoreRuns.Saved?.RunToken); // an open Hardcore run dies with the account, same as the server
        InfoToast.Show(AccountDeletedToast);
        // Close the menu only if it still exists (the answer may arrive after the screen is gone).
        if (GodotObject.IsInstanceValid(this))
        {
            RequestClose?.Invoke();
        }
    }

    /// <summary>
    /// Whole seconds left, never below 1: elapsed 0.5 shows 4, 1.2 shows 3 and 3.9 shows 1.
    /// </summary>
    private int HoldCountdown => Mathf.Max(1, HoldDurationSec - (int)_holdElapsed);

    /// <summary>
    /// Cards are drawn in Cards order, then the footer; the invisible buttons and child controls
    /// sit over the drawn cards.
    /// </summary>
    public override void _Draw()
    {
        var font = GetThemeDefaultFont();
        var w = Size.X;

        foreach (var card in Cards)
        {
            switch (card.Kind)
            {
                case CardKind.Difficulty:
                    DrawDifficultyCard(font, w, card.Top);
                    break;
                case CardKind.Rows:
                    DrawCard(font, w, card, Rows);
                    break;
                case CardKind.ArrowSpeed:
                case CardKind.RippleSpeed:
                case CardKind.TextSize:
                    // The control draws only its dark disc over the page backdrop, so the
                    // card behind needs to be real.
                    DrawRoundedRect(new Rect2(48f, card.Top, w - 96f, 124f), CardRadius, RouteStyle.PanelCream);
                    break;
                case CardKind.ReduceMotion:
                    DrawCaptionedToggleCard(font, w, card.Top, "leaf", "Reduce motion", ReduceMotionCaption, UserSettings.Instance.ReduceMotion);
                    break;
                case CardKind.CrashReports:
                    DrawCaptionedToggleCard(font, w, card.Top, "shield", "Auto-send crash reports", CrashReportsCaption, UserSettings.Instance.AutoSendCrashReports);
                    break;
                case CardKind.InlinePair:
                    // The inline card has RowStart 8, so it draws Rate Us on the left and Feedback
                    // on the right.
                    DrawInlineLinkRow(font, w, card.Top, Rows[card.RowStart], Rows[card.RowStart + 1]);
                    break;
                case CardKind.AppIcon:
                    DrawAppIconCard(font, w, card.Top);
                    break;
                case CardKind.QuietGroup:
                    DrawQuietGroup(font, w, card);
                    break;
            }
        }
        // The footer's y comes from FooterTop, which is derived from the last card's top.
        DrawFooter(w);
    }

    /// <summary>
    /// Uses the project setting application/config/version, falling back to the default given here
    /// when the setting is absent.
    /// </summary>
    internal static string FooterVersionLabel()
        => $"gartaVan v{(string)ProjectSettings.GetSetting("application/config/version", "0.1.0")}";

    /// <summary>
    /// Both lines are centered by measuring their width and starting at (w - width) / 2; the second
    /// line starts one FooterRowH below the first.
    /// </summary>
    private void DrawFooter(float w)
    {
        // Centered footer: version line, then the sponsor line.
        var font = UiType.SemiBold;
        var version = FooterVersionLabel();
        var vw = font.GetStringSize(version, HorizontalAlignment.Left, -1f, UiType.Body).X;
        // Adding a fraction of the font size to the row's center y roughly centers the glyphs on
        // the row.
        DrawString(font, new Vector2(((w - vw) / 2f), FooterTop + FooterRowH / 2f + (UiType.Body / 2.8f)), version,
            HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.DropletEmpty);
        // SponsorFont fits the sponsor line into the content width (w - 96), starting from the
        // Body size.
        var sponsorSize = SponsorFont(w);
        var swidth = font.GetStringSize(SponsorText, HorizontalAlignment.Left, -1f, sponsorSize).X;
        DrawString(font, new Vector2(((w - swidth) / 2f), FooterTop + FooterRowH + FooterRowH / 2f + (sponsorSize / 2.8f)),
            SponsorText, HorizontalAlignment.Left, -1f, sponsorSize, RouteStyle.DropletEmpty);
    }

    /// <summary>
    /// Reads the mode and gate at draw time, so whatever changed them shows on the next redraw.
    /// </summary>
    private void DrawDifficultyCard(Font font, float w, float top)
    {
        var selected = UserSettings.Instance.SelectedRunMode;
        var blocked = HardcoreGate.Blocks(RunMode.Hardcore);
        var hardcore = selected == RunMode.Hardcore;
        // Dimmed only when blocked and not already Hardcore, so a player who is in Hardcore still
        // sees a live switch to turn it off.
        DrawCaptionedToggleCard(font, w, top, "swords", "Hardcore", DifficultyCaption(selected, blocked), hardcore, disabled: blocked && !hardcore);
    }

    /// <summary>
    /// Cream rounded card, icon + label/caption on the left, <see cref="DrawToggle"/>
    /// pinned at the right inset — shared by Difficulty, Reduce motion and Auto-send
    /// crash reports. <paramref name="disabled"/> dims the toggle.
    /// </summary>
    private void DrawCaptionedToggleCard(Font font, float w, float top, string icon, string label, string caption, bool on, bool disabled = false)
    {
        // The drawn card is 128 tall while its button is 112 tall, starting 8 px below the top.
        const float cardH = 128f;
        var card = new Rect2(48f, top, w - 96f, cardH);
        DrawRoundedRect(card, CardRadius, RouteStyle.PanelCream);

        // top + 8 + 56 = top + 64, the card's vertical middle.
        var centerY = top + 8f + (DifficultyRowHeight / 2f);

        Icons.Draw(this, icon, new Vector2(94f, centerY), 50f, RouteStyle.TitleWarm);

        var textX = 140f;
        // At width 720 the card ends at 672, so the toggle starts at 672 - 40 - 88 = 544 and the
        // caption may wrap at 544 - 16 - 140 = 388.
        var toggleX = (card.End.X - RightInset - ToggleW);
        DrawTitleWithCaption(font, textX, centerY, label, caption, toggleX - 16f - textX);

        DrawToggle(on, new Vector2(toggleX, centerY - 24f), disabled);
    }

    /// <summary>
    /// Heading title stacked over a Medium caption, the pair's visual center on the
    /// icon's center line. The caption wraps at <paramref name="captionWidth"/>.
    /// </summary>
    private void DrawTitleWithCaption(Font font, float textX, float centerY, string label, string caption, float captionWidth)
    {
        // Centers the combined block on centerY: block height is the heading line height + 2 + the
        // wrapped caption height. The title baseline is half of that above center plus the ascent,
        // and the caption baseline follows the title's descent, the gap and the caption ascent.
        const float titleGap = 2f;
        // Y of the multiline size is the height of every wrapped line together, so a longer
        // caption moves the title up.
        var captionLines = UiType.Medium.GetMultilineStringSize(caption, HorizontalAlignment.Left, captionWidth, UiType.Caption).Y;
        var titleAscent = font.GetAscent(UiType.Heading);
        var blockH = (font.GetHeight(UiType.Heading) + titleGap + captionLines);
        var titleY = (centerY - (blockH / 2f)) + titleAscent;
        DrawString(font, new Vector2(textX, titleY), label,
            HorizontalAlignment.Left, -1f, UiType.Heading, RouteStyle.TextDark);
        var captionY = titleY + font.GetDescent(UiType.Heading) + titleGap + UiType.Medium.GetAscent(UiType.Caption);
        DrawMultilineString(UiType.Medium, new Vector2(textX, captionY), caption,
            HorizontalAlignment.Left, captionWidth, UiType.Caption, -1, RouteStyle.TitleWarm);
    }

    /// <summary>
    /// App-icon pick card: same title/caption strip as the captioned toggle cards, then
    /// a row of icon tiles — the chosen one sits on an orange ring, and every tile
    /// carries its name under it. Below them, the match-theme strip.
    /// </summary>
    private void DrawAppIconCard(Font font, float w, float top)
    {
        // The card height matches AppIconCardH, which BuildCards also uses to move later cards
        // down.
        var card = new Rect2(48f, top, w - 96f, AppIconCardH);
        DrawRoundedRect(card, CardRadius, RouteStyle.PanelCream);

        var titleCenterY = top + 8f + (AppIconHeaderH / 2f);
        Icons.Draw(this, "palette", new Vector2(94f, titleCenterY), 50f, RouteStyle.TitleWarm);
        var textX = 140f;
        // Caption width runs from the text start to the right inset, because this card has no
        // toggle.
        DrawTitleWithCaption(font, textX, titleCenterY, "App icon", AppIconCaption, w - MarginX - RightInset - textX);

        var chosen = AppIcon.ActiveId;
        for (var i = 0; i < AppIcon.Ids.Length; i++)
        {
            var tile = AppIconTileRect(top, i, w);
            // Chosen ring: an orange box grown by 6 px with a cream box grown by 3 px over it,
            // which leaves a 3 px orange band around the tile.
            if (AppIcon.Ids[i] == chosen)
            {
                DrawRoundedRect(tile.Grow(6f), 26f, RouteStyle.AccentOrange);   // chosen ring
                DrawRoundedRect(tile.Grow(3f), 23f, RouteStyle.PanelCream);      // gap between ring and art
            }
            // A tile with no thumbnail still gets its ring and name.
            var thumb = AppIcon.Thumb(AppIcon.Ids[i]);
            if (thumb != null)
            {
                CanvasDrawing.DrawRoundedTexturedRect(this, tile, thumb, 20f);
            }
            // Same Medium/warm-brown as the captions above.
            DrawString(UiType.Medium, new Vector2(tile.Position.X, tile.End.Y + AppIconNameH - 8f), AppIconNames[i],
                HorizontalAlignment.Center, tile.Size.X, UiType.Caption, RouteStyle.TitleWarm);
        }
        // The strip text shows whether an icon is chosen, and PressMatchTheme and PressAppIcon
        // toggle the strip's button to match.
        var match = AppIconMatchRect(top, w);
        DrawString(UiType.Medium, new Vector2(match.Position.X, match.GetCenter().Y + (UiType.Caption / 3f)),
            UserSettings.Instance.AppIconChosen ? MatchThemeLabel : FollowsThemeNote,
            HorizontalAlignment.Center, match.Size.X, UiType.Caption,
            UserSettings.Instance.AppIconChosen ? RouteStyle.TextDark : RouteStyle.DropletEmpty);
    }

    /// <summary>
    /// IosNative.IsIos chooses between the Home Screen wording and the taskbar wording.
    /// </summary>
    internal static string AppIconCaption
        => IosNative.IsIos ? IosAppIconCaption : "Changes the taskbar icon while the game runs; desktop shortcuts keep theirs.";

    /// <summary>Header, tile row, tile names and the match strip, padded top and bottom.</summary>
    internal static float AppIconCardH => CardPad + AppIconHeaderH + AppIconTileSide + AppIconNameH + AppIconMatchH + CardPad;

    /// <summary>
    /// Centers the tile row. With four ids the group is 4×88 + 3×28 = 436 wide; at width 720 slot 0
    /// starts at 142 and slot 1 at 258. y is cardTop + 120.
    /// </summary>
    internal static Rect2 AppIconTileRect(float cardTop, int slot, float width)
    {
        var tileY = (cardTop + CardPad + AppIconHeaderH);
        var groupW = (AppIcon.Ids.Length * AppIconTileSide + ((AppIcon.Ids.Length - 1) * AppIconTileGap));
        return new Rect2((width - groupW) / 2f + slot * (AppIconTileSide + AppIconTileGap), tileY, AppIconTileSide, AppIconTileSide);
    }

    /// <summary>Match-theme strip under the tile names.</summary>
    internal static Rect2 AppIconMatchRect(float cardTop, float width)
        => new(MarginX, cardTop + CardPad + AppIconHeaderH + AppIconTileSide + AppIconNameH, width - (MarginX * 2f), AppIconMatchH);

    /// <summary>
    /// After matching, AppIconChosen no longer holds true in the strip's check, so
    /// SyncMatchThemeButton hides the strip's button.
    /// </summary>
    private void PressMatchTheme()
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        HapticFeedback.Selection();
        AppIcon.MatchTheme();
        SyncMatchThemeButton();
        QueueRedraw();
    }

    /// <summary>The match strip only takes taps while an icon is chosen; when the icon
    /// already follows the theme there is nothing to match.</summary>
    private void SyncMatchThemeButton()
    {
        // owned: false is needed because the buttons are added in code without an Owner, and
        // FindChild with owned true would skip them.
        if (FindChild(MatchThemeButtonName, recursive: false, owned: false) is Button btn)
        {
            btn.Visible = UserSettings.Instance.AppIconChosen;
        }
    }

    /// <summary>
    /// Choosing an icon makes AppIconChosen true, so the match-theme strip's button becomes
    /// visible.
    /// </summary>
    private void PressAppIcon(string id)
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        HapticFeedback.Selection();
        AppIcon.Choose(id);                            // App persists to disk
        SyncMatchThemeButton();
        QueueRedraw();
    }

    /// <summary>
    /// When set, IsMobileDevice returns this value instead of asking the OS; null means real
    /// detection.
    /// </summary>
    public static bool? MobileOverrideForTest { get; set; }

    public static bool IsMobileDevice
    {
        get
        {
            if (MobileOverrideForTest is { } forced)
            {
                return forced;
            }
            var os = OS.GetName();
            // True on the iOS and Android OS names, or when the "mobile" feature tag is present.
            return os is "iOS" or "Android" || OS.HasFeature("mobile");
        }
    }

    /// <summary>Card column layout; also sizes the page through <see cref="ContentHeight"/>.</summary>
    internal static CardLayout[] BuildCards()
    {
        // Worked tops without the icon card: Difficulty 40, Rows 200, InlinePair 864, ArrowSpeed
        // 1000, RippleSpeed 1156, TextSize 1312, CrashReports 1468, ReduceMotion 1628, Save 1788,
        // QuietGroup 1924.
        var list = new System.Collections.Generic.List<CardLayout>();
        float top = CardTop;
        list.Add(new CardLayout(CardKind.Difficulty, 0, 1, top));  // 128
        top += 128f + CardGap;
        // RowStart 0 with 7 rows matches the 7 rows that BuildRows always puts first.
        list.Add(new CardLayout(CardKind.Rows, 0, 7, top));  // 632
        top += (7 * RowHeight) + 16f + CardGap;
        list.Add(new CardLayout(CardKind.InlinePair, 8, 2, top));  // 104
        top += RowHeight + 16f + CardGap;
        list.Add(new CardLayout(CardKind.ArrowSpeed, 0, 1, top));  // 124
        top += 124f + CardGap;
        list.Add(new CardLayout(CardKind.RippleSpeed, 0, 1, top));
        top += 124f + CardGap;
        list.Add(new CardLayout(CardKind.TextSize, 0, 1, top));    // 124: same control, third copy
        top += 124f;
        // Only where the platform can switch the app icon.
        if (AppIcon.Available)
        {
            // The gap is added inside the branch so that without the icon card no double gap is
            // left.
            top += CardGap;
            list.Add(new CardLayout(CardKind.AppIcon, 0, AppIcon.Ids.Length, top)); // + match-theme strip
            top += AppIconCardH;
        }
        top += CardGap;
        list.Add(new CardLayout(CardKind.CrashReports, 0, 1, top));
        top += 128f + CardGap;
        list.Add(new CardLayout(CardKind.ReduceMotion, 0, 1, top));
        top += 128f + CardGap;
        // A one-row Rows card for Save Your Progress (Rows[7]), drawn by DrawCard like the first
        // card.
        list.Add(new CardLayout(CardKind.Rows, 7, 1, top));
        top += RowHeight + 16f + CardGap;
        // RowStart 10 covers Privacy and Delete Account; the third quiet row, Reset, has no
        // RowDef.
        list.Add(new CardLayout(CardKind.QuietGroup, 10, QuietRowCount, top));
        return list.ToArray();
    }

    /// <summary>
    /// Without the icon card: 1924 + 280 + 24 = 2228 footer top, + 72 + 16 = 2316. The icon card
    /// adds 304 + 32 = 336.
    /// </summary>
    public static float ContentHeight => GetFooterTop() + (2f * FooterRowH) + FooterBottomPad;

    private static float GetFooterTop()
    {
        // Static, so it rebuilds the layout instead of reading Cards; both follow the same
        // AppIcon.Available check.
        var cards = BuildCards();
        var last = cards[^1];
        return last.Top + QuietGroupH + FooterGap;
    }

    private float FooterTop
    {
        get
        {
            // Same formula as GetFooterTop, but uses the instance's Cards built in _Ready.
            var cards = Cards;
            var last = cards[^1];
            return last.Top + QuietGroupH + FooterGap;
        }
    }

    /// <summary>
    /// Bounded by min(Body, 16) and measured against the content width (width - 96).
    /// </summary>
    internal static int SponsorFont(float width)
        => UiType.FitSize(UiType.SemiBold, SponsorText, UiType.Body, Mathf.Min(UiType.Body, 16), width - 96f);

    /// <summary>
    /// Used for both Rows cards; row i of the card shows rows[card.RowStart + i].
    /// </summary>
    private void DrawCard(Font font, float w, CardLayout card, RowDef[] rows)
    {
        var height = (card.RowCount * 88f) + 16f;           // rows plus a 16px bottom pad
        var cardRect = new Rect2(48f, card.Top, w - 96f, height);
        DrawRoundedRect(cardRect, CardRadius, RouteStyle.PanelCream);

        for (var i = 0; i < card.RowCount; i++)
        {
            var rowDef = rows[card.RowStart + i];
            // Row centers sit 8 + 44 px below the card top, then 88 px apart: top + 52, top + 140,
            // and so on.
            var iconCenterY = card.Top + 8f + (i * 88f) + (RowHeight / 2f);

            var iconCenter = new Vector2(94f, iconCenterY);
            Icons.Draw(this, rowDef.Icon, iconCenter, 50f, RouteStyle.TitleWarm);

            var textX = 140f;
            // The label baseline is 12 px below the icon center, which puts the heading text
            // roughly level with the icon.
            var textY = iconCenterY + 12f;
            DrawString(font, new Vector2(textX, textY), rowDef.Label,
                HorizontalAlignment.Left, -1f, UiType.Heading, RouteStyle.TextDark);

            if (rowDef.IsToggle)
            {
                // At width 720 the toggle's left edge is 544, the same x the captioned cards use.
                var toggleX = (cardRect.End.X - RightInset - ToggleW);
                // Raised by half its height, the toggle is vertically centered on the row.
                DrawToggle(GetToggleState(rowDef.Label), new Vector2(toggleX, iconCenterY - ToggleH / 2f));
            }
            else
            {
                CanvasDrawing.DrawChevronRight(this, new Vector2(cardRect.End.X - RightInset, iconCenterY), RouteStyle.TitleWarm);
            }

            if (rowDef.Label is "Sound" or "Music")
            {
                // The step picks how many bars are lit; Sound reads the sfx step and Music the
                // music step.
                var step = rowDef.Label == "Sound"
                    ? UserSettings.Instance.SfxVolumeStep
                    : UserSettings.Instance.MusicVolumeStep;
                // Same formula as VolumeBarRectsFor, so the drawn bars and the drag zone line up:
                // 524 at width 720, 20 px left of the toggle.
                var rightBarLeft = (cardRect.End.X - RightInset - ToggleW - VolumeBarsGapFromToggle);
                DrawVolumeBars(step, rightBarLeft, iconCenterY);
            }
        }
    }

    /// <summary>
    /// The quiet group is not a card: three flat rows on the page backdrop — Privacy,
    /// hold-to-delete account and hold-to-reset progress.
    /// </summary>
    private void DrawQuietGroup(Font font, float w, CardLayout card)
    {
        // The first two rows come from Rows[10] and Rows[11]; only the second and third are hold
        // rows.
        DrawQuietRow(font, w, card.Top, 0, Rows[card.RowStart].Icon, Rows[card.RowStart].Label,
            HoldTarget.None, null);
        DrawQuietRow(font, w, card.Top, 1, Rows[card.RowStart + 1].Icon, Rows[card.RowStart + 1].Label,
            HoldTarget.Delete, DeleteHoldLabel);
        // The reset row's icon and label are literals, because Rows has no entry for it.
        DrawQuietRow(font, w, card.Top, 2, "rotate", "Reset Progress",
            HoldTarget.Reset, ResetHoldLabel);
    }

    /// <summary>
    /// Rows sit 88 px apart from groupTop + 8, the same as the quiet group's buttons.
    /// </summary>
    private void DrawQuietRow(Font font, float w, float groupTop, int slot, string icon, string label, HoldTarget target, string? holdLabel)
    {
        // A row counts as held only when it is a hold row and its target is the running hold, so
        // the Privacy row (None) is never held.
        var held = target != HoldTarget.None && _hold == target;
        var top = groupTop + 8f + slot * RowHeight;
        var rect = new Rect2(MarginX, top, w - MarginX * 2f, RowHeight);
        if (held)
        {
            // Only a running hold sits on a cream surface; otherwise the row stays flat
            // on the backdrop.
            DrawRoundedRect(rect, CardRadius, RouteStyle.PanelCream);
        }
        // A held row uses the LockedPiece color for icon, label and countdown; otherwise
        // everything uses the flat backdrop color.
        var color = held ? RouteStyle.LockedPiece : RouteStyle.DropletEmpty;
        var centerY = top + RowHeight / 2f;
        Icons.Draw(this, icon, new Vector2(94f, centerY), 50f, color);
        // holdLabel is only read when held is true, which requires a hold target, and both hold
        // rows pass a label.
        DrawString(font, new Vector2(140f, centerY + 12f), held ? holdLabel! : label,
            HorizontalAlignment.Left, -1f, UiType.Heading, color);
        if (held)
        {
            // A running hold shows the seconds left in place of the chevron.
            var countdown = HoldCountdown.ToString();
            var size = UiType.Bold.GetStringSize(countdown, HorizontalAlignment.Center, -1f, UiType.Title);
            // The digit's right edge sits at the right inset, where the chevron would be.
            DrawString(UiType.Bold, new Vector2(rect.End.X - RightInset - size.X, centerY + (UiType.Title / 2.8f)),
                countdown, HorizontalAlignment.Left, -1f, UiType.Title, RouteStyle.LockedPiece);
        }
        else
        {
            CanvasDrawing.DrawChevronRight(this, new Vector2(rect.End.X - RightInset, centerY), color);
        }
    }

    /// <summary>
    /// Two equal halves split by a vertical TitleWarm α 0.35 2px divider, each half's icon
    /// at its outer side, 46px in.
    /// </summary>
    private void DrawInlineLinkRow(Font font, float w, float top, RowDef left, RowDef right)
    {
        const float cardH = 104f;                       // RowHeight + 16px pad
        var card = new Rect2(48f, top, w - 96f, cardH);
        DrawRoundedRect(card, CardRadius, RouteStyle.PanelCream);

        // At width 720 each half is 312 wide and the divider sits at x 360, inset 18 px from the
        // card's top and bottom.
        var halfW = card.Size.X / 2f;
        var divider = new Color(RouteStyle.TitleWarm, 0.35f);
        DrawLine(new Vector2(48f + halfW, top + DividerInset), new Vector2(48f + halfW, top + cardH - DividerInset), divider, 2f);

        var centerY = top + 8f + (RowHeight / 2f);
        // The right half is drawn mirrored, so each icon sits 46 px in from the card's outer edge.
        DrawLinkHalf(font, 48f, halfW, centerY, left, false);
        DrawLinkHalf(font, 48f + halfW, halfW, centerY, right, true);
    }

    /// <summary>
    /// Left half at startX 48: icon center 94 and label from 94 + 25 + 22 = 141. Right half at 360
    /// with width 312: icon center 626 and label ending at 626 - 25 - 22 = 579.
    /// </summary>
    private void DrawLinkHalf(Font font, float startX, float halfWidth, float centerY, RowDef def, bool reversed)
    {
        const float iconX = 46f;                        // padding 46
        const float iconTextGap = 22f;

        if (!reversed)
        {
            Icons.Draw(this, def.Icon, new Vector2(startX + iconX, centerY), 50f, RouteStyle.TitleWarm);
            var labelX = startX + iconX + (50f / 2f) + iconTextGap;
            DrawString(font, new Vector2(labelX, centerY + 12f), def.Label,
                HorizontalAlignment.Left, -1f, UiType.Heading, RouteStyle.TextDark);
        }
        else
        {
            var iconCenterX = startX + halfWidth - iconX;
            Icons.Draw(this, def.Icon, new Vector2(iconCenterX, centerY), 50f, RouteStyle.TitleWarm);

            // Measuring the label lets its right edge, rather than its start, sit one gap from the
            // icon.
            var labelSize = font.GetStringSize(def.Label, HorizontalAlignment.Left, -1f, UiType.Heading);
            var labelX = iconCenterX - (50f / 2f) - iconTextGap;   // label right edge one gap from the icon
            DrawString(font, new Vector2(labelX - labelSize.X, centerY + 12f), def.Label,
                HorizontalAlignment.Left, -1f, UiType.Heading, RouteStyle.TextDark);
        }
    }

    /// <summary>
    /// Only labels from toggle rows reach this; any other label reads as off.
    /// </summary>
    private bool GetToggleState(string label) => label switch
    {
        "Sound" => _sound,
        "Vibration" => _vibration,
        "Music" => _music,
        "Guideline" => _guideline,
        "Online features" => _online,
        _ => false,
    };

    /// <summary>
    /// The track is 88×48 with fully rounded ends and the knob radius is 18. On, the knob center is
    /// at pos.X + 60; off, at pos.X + 28.
    /// </summary>
    private void DrawToggle(bool on, Vector2 pos, bool disabled = false)
    {
        // Disabled keeps the on or off colors but draws track and knob at 40% opacity.
        var alpha = disabled ? 0.4f : 1f;
        var bgColor = on ? RouteStyle.AccentOrange : new Color("#AEB4C8");
        DrawRoundedRect(new Rect2(pos, new Vector2(ToggleW, ToggleH)), ToggleH / 2f,
            new Color(bgColor, alpha));
        var knobX = on ? (pos.X + ToggleW - ToggleH / 2f - 4f) : (pos.X + ToggleH / 2f + 4f);
        DrawCircle(new Vector2(knobX, pos.Y + ToggleH / 2f), ToggleH / 2f - 6f,
            new Color(RouteStyle.PanelCream, alpha));
    }

    /// <summary>Bar heights, shortest to tallest.</summary>
    private static readonly float[] VolumeBarHeights = { 10f, 16f, 22f, 28f };

    /// <summary>The one bar geometry, shared by drawing and the <see cref="VolumeBarDragZone"/> positioning.</summary>
    private static Rect2[] VolumeBarRects(float rightEdge, float centerY)
    {
        // Four bars 8 wide with 6 gaps make 50 px, laid out left of rightEdge; each bar is
        // centered on centerY, with heights 10, 16, 22 and 28.
        var rects = new Rect2[VolumeBarHeights.Length];
        var totalW = VolumeBarHeights.Length * VolumeBarW + (VolumeBarHeights.Length - 1) * VolumeBarGap;
        var left = rightEdge - totalW;
        for (var i = 0; i < rects.Length; i++)
        {
            var h = VolumeBarHeights[i];
            rects[i] = new Rect2(left, centerY - h / 2f, VolumeBarW, h);
            left += VolumeBarW + VolumeBarGap;
        }
        return rects;
    }

    /// <summary>
    /// Label doubles as a key: GetToggleState, the button names in _Ready and the volume-zone check
    /// all match on it.
    /// </summary>
    private record RowDef(string Label, string Icon, bool IsToggle, System.Action<int> OnPressed);

    /// <summary>
    /// Bar i is lit when i &lt;= step: step 0 lights only the shortest bar and step 3 lights all
    /// four.
    /// </summary>
    private void DrawVolumeBars(int step, float rightEdge, float centerY)
    {
        var rects = VolumeBarRects(rightEdge, centerY);
        for (var i = 0; i < rects.Length; i++)
        {
            var color = i <= step ? RouteStyle.AccentOrange : new Color(RouteStyle.TitleWarm, 0.30f);
            var box = new StyleBoxFlat { BgColor = color };
            box.SetCornerRadiusAll(3);
            DrawStyleBox(box, rects[i]);
        }
    }

    /// <summary>
    /// A new StyleBoxFlat per call; the radius is truncated to int for the corner radius.
    /// </summary>
    private void DrawRoundedRect(Rect2 rect, float radius, Color color)
    {
        var box = new StyleBoxFlat { BgColor = color };
        box.SetCornerRadiusAll((int)radius);
        DrawStyleBox(box, rect);
    }

    /// <summary>
    /// RowStart and RowCount index into Rows for the row cards, and count tiles for the app icon
    /// card; Top is the card's y on the page.
    /// </summary>
    internal sealed record CardLayout(CardKind Kind, int RowStart, int RowCount, float Top);

    /// <summary>
    /// Chooses both how _Draw paints a card and how PlaceButtons sizes the buttons that point at
    /// it.
    /// </summary>
    internal enum CardKind
    {
        Rows,
        InlinePair,
        QuietGroup,
        Difficulty,
        ArrowSpeed,
        RippleSpeed,
        TextSize,
        ReduceMotion,
        AppIcon,
        CrashReports,
    }

    /// <summary>
    /// None means no hold is running; the other two name the action _Process runs after four
    /// seconds.
    /// </summary>
    internal enum HoldTarget
    {
        None,
        Delete,
        Reset,
    }

    /// <summary>
    /// RowSlot is a row for row and quiet cards, a half for the inline pair, and a tile or the
    /// strip for the app icon card.
    /// </summary>
    private sealed record ButtonRef(Button Button, int CardIndex, int RowSlot);
}
