using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Lets a player claim a username. Typed chars are capped at the server's
/// length limit. Stays open on any failure so the player can fix the name
/// and retry.
/// </summary>
public partial class UsernameModal : Control
{
    private const float CenterX = 360f;
    /// <summary>Card is inset 80px on each side.</summary>
    private const float CardWidth = 560f;
    private const float CardX = 80f;
    /// <summary>Card block occupies 380–752.</summary>
    private const float CardTop = 380f;
    private const float CardHeight = 372f;
    private const float CardRadius = 32f;
    /// <summary>Inner content inset.</summary>
    private const float InsetX = 24f;
    internal const string Title = "Your name";
    /// <summary>Title baseline, measured from the card top.</summary>
    private const float TitleBaseline = 64f;
    /// <summary>Line-edit box, measured from the card top.</summary>
    private const float InputTop = 100f;
    private const float InputH = 88f;
    /// <summary>Status text band, measured from the card top.</summary>
    private const float StatusTop = 196f;
    private const float StatusH = 56f;
    private const float SaveTop = 260f;
    private const float SaveH = 88f;
    private const float PillRadius = 24f;
    internal const string ReleaseNoticeText = "Your name was released — pick another";
    private static readonly string ReleaseNoticePath = UserPath.For("name_release_seen.txt");
    private static long _releaseNoticeShownAt = -1;

    /// <summary>
    /// Shows the release info toast and this modal once for each distinct
    /// server release. The modal is hosted by the given node so it is freed
    /// along with it.
    /// </summary>
    public static void ShowReleasedNoticeOnce(Node host)
    {
        // A missing network service maps to release time 0, which never shows the notice.
        if (!TryMarkReleaseNoticeShown(NetworkService.Instance?.NameReleasedAt ?? 0))
            return;

        InfoToast.Show(ReleaseNoticeText);
        host.AddChild(new UsernameModal());
    }

    /// <summary>Returns true only for a release newer than the last one seen.
    /// Headless runs never read or write the marker file.</summary>
    internal static bool TryMarkReleaseNoticeShown(long releasedAt)
    {
        // A negative value means the marker has not been loaded yet; loading happens once, and a
        // missing or unreadable file loads as 0.
        if (_releaseNoticeShownAt < 0)
            _releaseNoticeShownAt = LoadReleaseNoticeShownAt();
        // A release time of 0 or one already seen returns false, so a player with no release, or a
        // repeated event, gets no toast and no modal.
        if (releasedAt <= _releaseNoticeShownAt)
            return false;
        // The in-memory mark is updated before the disk write, so a failed write still suppresses
        // the notice for the rest of this run.
        _releaseNoticeShownAt = releasedAt;
        if (DiskIoEnabled)
            SaveReleaseNoticeShownAt(releasedAt);
        return true;
    }

    /// <summary>
    /// Setting 0 rather than -1 skips the file load, so tests start from "nothing seen" without
    /// touching disk.
    /// </summary>
    internal static void ResetReleaseNoticeForTest() => _releaseNoticeShownAt = 0;
    /// <summary>Headless runs must not touch the notice file.</summary>
    private static bool DiskIoEnabled => DisplayServer.GetName() != "headless";

    private static long LoadReleaseNoticeShownAt()
    {
        if (!DiskIoEnabled || !FileAccess.FileExists(ReleaseNoticePath)) return 0;
        using var file = FileAccess.Open(ReleaseNoticePath, FileAccess.ModeFlags.Read);
        if (file == null)
        {
            GD.PushWarning($"UsernameModal: {ReleaseNoticePath} can't be opened ({FileAccess.GetOpenError()}); the notice may show again");
            return 0;
        }
        // Unparseable content counts as 0, so the next nonzero release will show the notice again.
        return long.TryParse(file.GetAsText().Trim(), out long releasedAt) ? releasedAt : 0;
    }

    private static void SaveReleaseNoticeShownAt(long releasedAt)
    {
        using var file = FileAccess.Open(ReleaseNoticePath, FileAccess.ModeFlags.Write);
        if (file == null)
        {
            GD.PushWarning($"UsernameModal: can't write {ReleaseNoticePath} ({FileAccess.GetOpenError()}); the notice may show again next launch");
            return;
        }
        // Invariant culture keeps the digits parseable by long.TryParse on the read side, whatever
        // the device locale.
        file.StoreString(releasedAt.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private LineEdit _input;
    private string _status = "";
    private bool _saving;
    private ulong _openedAt;

    public override void _Ready()
    {
        _openedAt = ModalKeys.Now();
        Name = "UsernameModal";
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;

        _input = new LineEdit
        {
            Name = "UsernameInput",
            Text = NetworkService.Instance?.Username ?? "",
            PlaceholderText = "3–24 letters, numbers, _, -, .",
            // The engine enforces the cap at insert time, so set_text /
            // paste / IME composition all respect it.
            MaxLength = 24,
            Alignment = HorizontalAlignment.Center,
            Position = new Vector2(104, 480),
            Size = new Vector2(512, 88),
        };
        _input.AddThemeFontOverride("font", UiType.Medium);
        _input.AddThemeFontSizeOverride("font_size", 26);
        foreach (string state in new[] { "normal", "focus", "read_only" })
        {
            var style = new StyleBoxFlat { BgColor = RouteStyle.PanelInset, ContentMarginLeft = 20f, ContentMarginRight = 20f };
            style.SetCornerRadiusAll(24);
            if (state == "focus")
            {
                style.BorderColor = RouteStyle.AccentOrange;
                style.SetBorderWidthAll(2);
            }
            _input.AddThemeStyleboxOverride(state, style);
        }
        _input.AddThemeColorOverride("font_color", RouteStyle.TextDark);
        _input.AddThemeColorOverride("font_placeholder_color", new Color(RouteStyle.TitleWarm, 0.7f));
        _input.AddThemeColorOverride("caret_color", RouteStyle.TextDark);
        _input.AddThemeColorOverride("selection_color", new Color(RouteStyle.AccentOrange, 0.35f));
        _input.TextSubmitted += _ => Save();
        AddChild(_input);

        // The button is invisible; its look comes from _Draw, which paints the pill at the same
        // SaveRect.
        MakeInvisibleButton("SaveBtn", SaveRect()).Pressed += Save;
        // The handler is removed again in _ExitTree, so a freed modal is not called by the
        // long-lived service.
        if (NetworkService.Instance != null)
            NetworkService.Instance.UsernameUpdateFinished += OnUsernameUpdateFinished;
        QueueRedraw();
    }

    public override void _ExitTree()
    {
        if (NetworkService.Instance != null)
            NetworkService.Instance.UsernameUpdateFinished -= OnUsernameUpdateFinished;
    }

    /// <summary>Card rect in Control coordinates.</summary>
    private static Rect2 CardRect() => new(CardX, CardTop, CardWidth, CardHeight);
    /// <summary>Save button band.</summary>
    private static Rect2 SaveRect() => new(104, 640, 512, 88);

    private void Save()
    {
        // While a request is in flight, further Enter presses, taps or submits are ignored until
        // the finished event clears the flag.
        if (_saving) return;
        string name = _input.Text.Trim();
        if (!UsernameValidator.IsValid(name, out string problem))
        {
            HapticFeedback.Error();
            SetStatus(problem);
            return;
        }
        // Any result but true, including a null service, counts as not connected; the flag stays
        // clear so the player can retry.
        if (NetworkService.Instance?.TrySetUsername(name) != true)
        {
            HapticFeedback.Error();
            SetStatus("Not connected — try again later");
            return;
        }
        // The save is player-initiated, so it is heard on dispatch rather
        // than on the finished toast; error paths above stay silent.
        AudioManager.Instance?.PlaySfx("ui_open");
        // The flag is set only after dispatch succeeds, so validation and connection failures
        // leave the modal free to save again.
        _saving = true;
        SetStatus("Saving…");
    }

    private void OnUsernameUpdateFinished(bool ok, string message)
    {
        // Cleared on every outcome; on failure the modal stays open with the server's message so
        // the name can be edited and resent.
        _saving = false;
        if (!ok)
        {
            HapticFeedback.Error();
            SetStatus(message);
            return;
        }

        InfoToast.Show(message);
        QueueFree();
    }

    private void Dismiss()
    {
        HapticFeedback.Selection();
        AudioManager.Instance?.PlaySfx("ui_open");
        QueueFree();
    }

    private void SetStatus(string status)
    {
        _status = status;
        QueueRedraw();
    }

    /// <summary>Cancel dismisses; the primary key saves.</summary>
    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Both checks receive the open time, so a key press that happened right as the modal
        // appeared is not taken as a cancel or save.
        if (ModalKeys.IsCancel(@event, _openedAt))
        {
            Dismiss();
            GetViewport().SetInputAsHandled();
        }
        else if (ModalKeys.IsPrimary(@event, _openedAt))
        {
            Save();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>Backdrop tap outside the card cancels. Press events only.</summary>
    public override void _GuiInput(InputEvent @event)
    {
        if (@event is not InputEventMouseButton click ||
            !click.Pressed || click.ButtonIndex != MouseButton.Left)
            return;
        // Taps inside the card, including the input and Save button area, never dismiss the modal.
        if (CardRect().HasPoint(click.Position))
            return;
        Dismiss();
    }

    private Button MakeInvisibleButton(string name, Rect2 rect)
    {
        var button = new Button
        {
            Name = name,
            Position = rect.Position,
            Size = rect.Size,
        };
        var empty = new StyleBoxEmpty();
        foreach (string state in new[] { "normal", "hover", "pressed", "focus" })
            button.AddThemeStyleboxOverride(state, empty);
        AddChild(button);
        return button;
    }

    public override void _Draw()
    {
        DrawRect(
            new Rect2(Vector2.Zero, Size),
            new Color(0, 0, 0, 0.45f), filled: true);

        DrawRoundedFlatRect(CardRect(), RouteStyle.PanelCream, CardRadius);
        DrawCentered(UiType.SemiBold, Title, CardTop + TitleBaseline, 48, RouteStyle.TextDark);
        if (_status.Length > 0)
        {
            // Status text, centered in its band.
            float w = CardWidth - 2 * InsetX;
            var sz = UiType.Medium.GetMultilineStringSize(
                _status, HorizontalAlignment.Center, w, 20, 2);
            // Centres the block of up to two lines in the 56px band; the extra 20 moves from the
            // top edge to the first baseline, since font size is 20.
            float y = CardTop + StatusTop + (StatusH - sz.Y) / 2 + 20;
            DrawMultilineString(UiType.Medium, new Vector2(CardX + InsetX, y),
                _status, HorizontalAlignment.Center, w, 20, 2, RouteStyle.LockedPiece);
        }
        DrawRoundedFlatRect(SaveRect(), RouteStyle.AccentOrange, PillRadius);
        DrawCentered(UiType.SemiBold, _saving ? "Saving…" : "Save",
            CardTop + SaveTop + SaveH / 2f + 34f / 3f, 34, RouteStyle.PanelCream);
    }

    private void DrawCentered(Font font, string text, float baseline, int size, Color color)
    {
        var textSize = font.GetStringSize(
            text, HorizontalAlignment.Center, -1, size);
        DrawString(font,
            new Vector2(CenterX - textSize.X / 2, baseline), text,
            HorizontalAlignment.Left, -1, size, color);
    }

    private void DrawRoundedFlatRect(Rect2 rect, Color color, float radius)
    {
        var style = new StyleBoxFlat { BgColor = color };
        // The radius is truncated to whole pixels because StyleBoxFlat takes integer corner radii.
        style.SetCornerRadiusAll((int)radius);
        DrawStyleBox(style, rect);
    }
}
