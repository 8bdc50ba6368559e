using System;
using System.Text.RegularExpressions;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

// This carries the report string deliberately rather than reading CrashReport.Pending. The
// string IS the crash, and a drawer that re-read Pending would show "No crash this time" the
// moment the summons called DiscardPending. Nobody could press this sheet with Pending empty,
// but the data flow should say so.

/// <summary>
/// The crash drawer. Shown on the next load after a crash, and only when real data was
/// captured for it.
/// </summary>
public partial class CrashReportSheet : BottomDrawer
{
    public string ReportText { get; init; } = "";

    internal static readonly string TitleText = "gartaVan hit a snag last time";
    internal const string SendLabel = "Send report";
    internal const string CopyLabel = "Copy error";
    internal const string CopiedLabel = "Copied";
    internal const string DetailsLabel = "Details";
    internal const string BodyText = "A small report helps us fix it: game version, device and the error. Nothing personal.";
    internal const string AutoLabel = "Always send automatically";
    internal const string AutoCaption = "Change it any time in Settings";
    internal const int MaxSummaryChars = 200;

    private const float UnderAction = 76f;
    private const float DetailInset = 14f;
    // The auto-send row draws its own 40x40 tick box and checkmark rather than using a CheckBox.
    private const float TickBox = 40f;
    private const float TickPad = 20f;
    private const double CopiedSec = 1.5;

    // Context holds the first 1000 chars of the report.
    private const int ContextChars = 1000;

    private const string GameFramePrefix = "at ArrowFlow.";

    private static readonly Regex TypeName = new("^[A-Za-z_][A-Za-z0-9_.]{0,99}$", RegexOptions.Compiled);
    private static readonly Regex Identifier = new("^[A-Za-z_][A-Za-z0-9_]{0,59}$", RegexOptions.Compiled);
    private static readonly Regex VersionText = new("^[A-Za-z0-9.\\-]{1,20}$", RegexOptions.Compiled);
    private static readonly Regex PlatformText = new("^[A-Za-z0-9 .\\-]{1,20}$", RegexOptions.Compiled);

    // Test seam: the post itself is asserted, and a test never starts a real request. This seam
    // is the only way to assert what would be sent, and it sends nothing. Null means the real
    // request.
    internal static System.Func<string, FeedbackPost.StartResult>? SendForTest;

    private ScrollContainer _scroll = null!;
    private VBoxContainer _content = null!;
    private TitleHead _head = null!;
    private Label _body = null!;
    private Label _note = null!;
    private Label _status = null!;
    private Label _detail = null!;
    private Button _expander = null!;
    private Button _copy = null!;
    private Button _notNow = null!;
    private Button _autoRow = null!;
    private PanelContainer _detailBox = null!;
    private HttpRequest _http = null!;

    private string _actionLabel = SendLabel;
    // On by default, and not remembered across sheets. Choosing Not now must leave no stored fact.
    private bool _autoSend = true;
    // The string the last "Copy error" put on the clipboard. The feature tests read this and
    // nothing else: DisplayServer.ClipboardGet() is a no-op under the headless checks, so a
    // test pressing Copy and then asserting the clipboard would pass while asserting nothing.
    internal string LastCopied { get; private set; } = "";
    private bool _expanded;
    private bool _sending;
    private long _openedMs;
    private double _copiedLeft;

    public CrashReportSheet()
    {
    }

    protected override string ActionLabel => _actionLabel;
    protected override string ActionName => "SendBtn";
    protected override float UnderActionHeight => UnderAction;
    protected override bool ActionReady => !_sending;

    // Fit to content.
    protected override float FitContentHeight =>
        _content is { } ? _content.GetCombinedMinimumSize().Y : -1f;

    internal bool AutoSendTicked => _autoSend;

    internal void ToggleAutoSend()
    {
        _autoSend = !_autoSend;
        AudioManager.Instance?.PlaySfx("ui_open");
        _autoRow.QueueRedraw();
    }

    // The feature tests drive the sheet through these rather than re-deriving what a screen
    // reader would see.
    internal bool Expanded => _expanded;
    internal bool DetailVisible => _detailBox.Visible;
    internal string DetailText => _detail.Text;
    internal string StatusText => _status.Visible ? _status.Text : "";
    internal string ActionText => _actionLabel;
    internal string CopyText => _copy.Text;
    internal float BodyHeight => _content.Size.Y;
    internal Rect2 ScrollRect => new(_scroll.Position, _scroll.Size);

    // The feature tests press through this, not by reaching for the Godot signal.
    internal void PressSendForTest() => OnAction();

    protected override void BuildContent()
    {
        Name = "CrashReportSheet";
        // The open time, in Unix milliseconds, is sent as the "t" field, so it reflects when the
        // sheet opened, not when Send was pressed.
        _openedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // The scroll contains the copy; Not now sits outside it and never scrolls away.
        _http = new HttpRequest { Timeout = 15 };
        _http.RequestCompleted += OnPostCompleted;
        AddChild(_http);

        _scroll = new ScrollContainer
        {
            Name = "CrashScroll",
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
        };
        _content = new VBoxContainer
        {
            Name = "Content",
            CustomMinimumSize = new Vector2(ContentWidth, 0),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
        };
        _content.AddThemeConstantOverride("separation", 14);
        _scroll.AddChild(_content);
        AddChild(_scroll);

        // The copy drags at every pixel, buttons and rows included.
        base.DragScroll = _scroll;

        _head = new TitleHead
        {
            Name = "Title",
            CustomMinimumSize = new Vector2(ContentWidth, UnderAction),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _content.AddChild(_head);

        _body = AddLabel("Body", BodyText, UiType.Medium, UiType.Body);

        // Auto-send, above the expander and on by default. The row is a Button for keyboard
        // focus and gamepad activation; a swipe does not toggle it.
        _autoRow = new Button
        {
            Name = "AutoSendRow",
            Flat = false,
            MouseFilter = Control.MouseFilterEnum.Pass,
            CustomMinimumSize = new Vector2(ContentWidth, AutoRowHeight()),
        };
        // A press that ended a swipe is ignored, so scrolling over the row never flips the opt-in.
        _autoRow.Pressed += () => { if (!PressWasSwipe) ToggleAutoSend(); };
        _autoRow.Draw += DrawAutoRow;
        _content.AddChild(_autoRow);

        _expander = new Button
        {
            Name = "DetailsBtn", Text = DetailsLabel, Flat = true,
            CustomMinimumSize = new Vector2(0, 48f),
            MouseFilter = Control.MouseFilterEnum.Pass, SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
        };
        _expander.AddThemeFontOverride("font", UiType.SemiBold);
        _expander.AddThemeFontSizeOverride("font_size", UiType.Body);
        _expander.Pressed += () => { if (!PressWasSwipe) ToggleDetails(); };
        _expander.Draw += DrawChevron;
        _content.AddChild(_expander);

        _detail = new Label
        {
            Text = ReportText, AutowrapMode = TextServer.AutowrapMode.Arbitrary,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(612f, 0),
        };
        _detail.AddThemeFontOverride("font", UiType.Medium);
        _detail.AddThemeFontSizeOverride("font_size", UiType.Caption);

        _detailBox = new PanelContainer { Name = "Detail", Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        _detailBox.AddChild(_detail);
        _content.AddChild(_detailBox);

        // The consent line lives in the expanded region, below the report itself, and is
        // hidden with it.
        _note = AddLabel("Note", "This is everything that would be sent, privately, to the " +
            "gartaVan team. No name, no account, no device ID.", UiType.Medium, UiType.Caption);
        // Hidden until the details expand, matching ToggleDetails.
        _note.Visible = false;

        _copy = AddQuietButton(_content, "CopyBtn", CopyLabel);
        _copy.Visible = false;
        _copy.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        _copy.Pressed += () => { if (!PressWasSwipe) CopyReport(); };

        _status = AddLabel("Status", "", UiType.Medium, UiType.Caption);
        _status.Visible = false;

        _notNow = new Button { Name = "NotNowBtn", Text = "Not now", Flat = true, };
        _notNow.AddThemeFontOverride("font", UiType.SemiBold);
        _notNow.AddThemeFontSizeOverride("font_size", UiType.Body);
        _notNow.Pressed += () => { if (!PressWasSwipe) Dismiss(); };
        AddChild(_notNow);

        RouteStyle.PaletteChanged += ApplyTheme;
        ApplyTheme();
        ApplyLayout();
    }

    private Label AddLabel(string name, string text, Godot.Font font, int size)
    {
        Label label = new()
        {
            Name = name, Text = text, HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = Control.MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(ContentWidth, 0),
        };
        label.AddThemeFontOverride("font", font);
        label.AddThemeFontSizeOverride("font_size", size);
        _content.AddChild(label);
        return label;
    }

    // The row's own height: the 40px tick is the fixed part, the lockup beside it is two lines.
    private static float AutoRowHeight() => Mathf.Max(80f,
        (2 * TickPad) + UiType.SemiBold.GetHeight(UiType.Body) + UiType.Medium.GetHeight(UiType.Caption) +
        2f);

    // The tick: a rounded box, orange when checked, with the checkmark drawn over it. The mark
    // is drawn rather than taken from an emoji glyph, which falls back to a missing-glyph box on
    // the desktop font.
    private void DrawAutoRow()
    {
        float cy = _autoRow.Size.Y / 2f;
        Rect2 tick = new(TickPad, cy - (TickBox / 2f), TickBox, TickBox);
        StyleBoxFlat box = new()
        {
            BgColor = _autoSend ? RouteStyle.AccentOrange : new Color(RouteStyle.TitleWarm, 0.18f),
        };
        box.SetCornerRadiusAll(12);
        _autoRow.DrawStyleBox(box, tick);

        if (_autoSend)
        {
            Vector2 c = tick.GetCenter();
            _autoRow.DrawPolyline([c + new Vector2(-9f, 0f), c + new Vector2(-3f, 7f),
                c + new Vector2(9f, -7f)], RouteStyle.PanelCream, 4f, antialiased: true);
        }

        // Two lines in one column, shrunk by font size rather than wrapped; the measured
        // heights centre the pair.
        float textX = 78f;
        float textW = _autoRow.Size.X - textX - TickPad;
        // Sizes start at 20 and 16 and are scaled down to fit textW rather than wrapping.
        int labelSize = UiType.FitScaled(UiType.SemiBold, AutoLabel, 20, textW);
        int captionSize = UiType.FitScaled(UiType.Medium, AutoCaption, 16, textW);
        float lockupH = UiType.SemiBold.GetHeight(labelSize) + 2f + UiType.Medium.GetHeight(captionSize);
        float rowTop = cy - (lockupH / 2f);
        _autoRow.DrawString(UiType.SemiBold, new Vector2(textX, rowTop + UiType.SemiBold.GetAscent(labelSize)),
            AutoLabel, HorizontalAlignment.Left, -1f, labelSize, RouteStyle.TextDark);
        _autoRow.DrawString(UiType.Medium, new Vector2(textX,
            rowTop + UiType.SemiBold.GetHeight(labelSize) + 2f + UiType.Medium.GetAscent(captionSize)),
            AutoCaption, HorizontalAlignment.Left, -1f, captionSize, RouteStyle.TitleWarm);
    }

    private static Button AddQuietButton(Container row, string name, string text)
    {
        Button button = new() { Name = name, Text = text, Flat = true, CustomMinimumSize = new Vector2(0, 48f),
            MouseFilter = Control.MouseFilterEnum.Pass };
        button.AddThemeFontOverride("font", UiType.SemiBold);
        button.AddThemeFontSizeOverride("font_size", UiType.Body);
        row.AddChild(button);
        return button;
    }

    protected override void ApplyLayout()
    {
        _scroll.Size = ScrollSize(_scroll, ContentHeight);
    }

    // The base moves these two with the panel's top edge.
    protected override void MoveContent(float top)
    {
        _scroll.Position = new Vector2(40f, top + 48f);
        // Not now is placed below the action row outside the scroll, so it stays reachable however
        // the content scrolls.
        _notNow.Position = new Vector2(40f, top + ActionTop + 88f);
        _notNow.Size = new Vector2(ContentWidth, UnderAction);
    }

    private void ApplyTheme()
    {
        foreach (Label label in new[] { _body, _status, _detail })
            label.AddThemeColorOverride("font_color", RouteStyle.TextDark);
        _note.AddThemeColorOverride("font_color", RouteStyle.TitleWarm);

        StyleBoxFlat inset = new() { BgColor = RouteStyle.PanelInset };
        inset.SetCornerRadiusAll(18);
        inset.SetContentMarginAll(DetailInset);
        _detailBox.AddThemeStyleboxOverride("panel", inset);

        // The auto-send row gets its own inset styleboxes for every state.
        StyleBoxFlat rowInset = new() { BgColor = RouteStyle.PanelInset };
        rowInset.SetCornerRadiusAll(18);
        foreach (string state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            _autoRow.AddThemeStyleboxOverride(state, rowInset);
        _autoRow.QueueRedraw();

        // Each text button keeps its own colour across every state.
        StyleBoxEmpty flat = new();
        // The expander reserves 32px on the right so its text clears the chevron drawn at Size.X -
        // 12.
        StyleBoxEmpty bleed = new() { ContentMarginRight = 32f };
        foreach ((Button b, Color color) in new[] {
            (_expander, RouteStyle.TextDark), (_copy, RouteStyle.TitleWarm), (_notNow, RouteStyle.TitleWarm) })
        {
            foreach (string state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
                b.AddThemeStyleboxOverride(state, ReferenceEquals(b, _expander) ? bleed : flat);
            foreach (string prop in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
                b.AddThemeColorOverride(prop, color);
        }
        _head.QueueRedraw();
        _expander.QueueRedraw();
        QueueRedraw();
    }

    private void DrawChevron()
    {
        Vector2 c = new(_expander.Size.X - 12f, _expander.Size.Y / 2f);
        // The sign flips the chevron: pointing down when collapsed, up when expanded.
        float sign = _expanded ? -3f : 3f;
        _expander.DrawLine(c + new Vector2(-7f, -sign),
            c + new Vector2(0, sign), RouteStyle.TextDark, 2.5f, true);
        _expander.DrawLine(c + new Vector2(0, sign),
            c + new Vector2(7f, -sign), RouteStyle.TextDark,
            2.5f, true);
    }

    internal void ToggleDetails()
    {
        // The detail box, consent note and Copy button always share one visibility, so the consent
        // line is never shown without the report it describes.
        _expanded = !_expanded;
        _detailBox.Visible = _expanded;
        _note.Visible = _expanded;
        _copy.Visible = _expanded;
        _expander.QueueRedraw();
        AudioManager.Instance?.PlaySfx("ui_open");
        // The detail panel changes the content height, so the drawer refits to it.
        Refit();
    }

    // The exact report, to the clipboard, no web connection involved. The label flips for a
    // moment so the player knows it worked, and is restored by OnFrame, never by a timer of
    // its own lifetime.
    private void CopyReport()
    {
        // Recorded before the clipboard call so tests see exactly what was sent to the clipboard.
        LastCopied = ReportText;
        DisplayServer.ClipboardSet(ReportText);
        AudioManager.Instance?.PlaySfx("ui_open");
        _copy.Text = CopiedLabel;
        // A second copy press within the window restarts the full 1.5 seconds.
        _copiedLeft = CopiedSec;
    }

    protected override void OnFrame(double delta)
    {
        // Nothing to do unless a "Copied" label is showing; once the countdown crosses zero the
        // label reverts once and stays reverted.
        if (_copiedLeft <= 0) return;
        _copiedLeft -= delta;
        if (_copiedLeft > 0) return;
        _copy.Text = CopyLabel;
    }

    // Remember the opt-in only at the moment Send is pressed, not on toggle: a player who
    // flips it and then taps Not now must leave no stored fact.
    protected override void OnAction()
    {
        // Guards against a second press while a request is in flight and against presses after
        // dismissal.
        if (Dismissed || _sending) return;
        _status.Visible = false;
        // Only a true value is ever written here. Sending with the box unticked leaves any stored
        // setting unchanged rather than clearing it.
        if (_autoSend) UserSettings.Instance?.SetAutoSendCrashReports(true);
        string json = BuildPostBody();
        // With SendForTest set, the body goes to the test delegate and FeedbackPost.Begin is never
        // called, so no request starts.
        FeedbackPost.StartResult result = SendForTest?.Invoke(json) ?? FeedbackPost.Begin(_http, json);
        switch (result)
        {
            case FeedbackPost.StartResult.Offline: ShowFailure("online features are off."); break;
            case FeedbackPost.StartResult.NoServer: ShowFailure("this build has no server set up."); break;
            case FeedbackPost.StartResult.CouldNotStart: ShowFailure("couldn't start sending."); break;
            default:
                // Only a started request sets _sending; every failure path above leaves it false,
                // so the action button stays ready for Try Again.
                _sending = true;
                SetActionLabel("Sending...");
                break;
        }
    }

    internal string BuildPostBody() => PostBody(ReportText, _openedMs);

    // The message is the summary, not the whole report: the exception type, with its frame
    // where that frame is one of ours, else just the prefix. A summary longer than
    // MaxSummaryChars falls back to the prefix.
    internal static string Summary(string report, string version, string platform)
    {
        // The build suffix after '+' is dropped and the rest kept only if it matches VersionText
        // (1 to 20 of letters, digits, dot, hyphen); anything else leaves the version out of the
        // summary rather than passing arbitrary text through.
        string verBit = VersionText.IsMatch(version.Split('+')[0].Trim()) ? " " + version.Split('+')[0].Trim() : "";
        // The platform joins the prefix only if it is 1 to 20 characters of letters, digits,
        // spaces, dots or hyphens, so an odd OS name shortens the summary instead of leaking into
        // it.
        string platBit = PlatformText.IsMatch(platform.Trim()) ? " · " + platform.Trim() : "";
        string prefix = "Crash report · gartaVan" + verBit + platBit;

        string? type = null, frame = null;
        foreach (string line in report.Split('\n'))
        {
            string l = line.Trim();
            // Only the first "Error: " line counts. The type is the text before the first ": ", so
            // "Error: System.NullReferenceException: Object reference..." yields
            // "System.NullReferenceException".
            if (type is null && l.StartsWith("Error: ", StringComparison.Ordinal))
            {
                string rest = l["Error: ".Length..];
                int colon = rest.IndexOf(": ", StringComparison.Ordinal);
                if (colon >= 0) rest = rest[..colon];
                // A type that fails TypeName is set to "" rather than left null: the first Error
                // line is still consumed, and the empty type later sends the summary back to the
                // bare prefix.
                type = TypeName.IsMatch(rest) ? rest : "";
            }
            else if (frame is null && l.StartsWith(GameFramePrefix, StringComparison.Ordinal))
            {
                int open = l.IndexOf('(');
                // The slice starts at index 3 to skip "at ", and stops before '(' so the parameter
                // list is never split on its dots. "at ArrowFlow.Gameplay.Board.Step(Int32 n)"
                // splits into ArrowFlow, Gameplay, Board, Step.
                string[] seg = (open < 0 ? l[3..] : l[3..open]).Split('.');
                // Only the last two segments, class and method, are kept, each at most 60
                // identifier characters, so "Board.Step" is all a frame ever contributes. Frames
                // outside ArrowFlow never match GameFramePrefix and add nothing.
                if (seg.Length >= 2 && Identifier.IsMatch(seg[^2]) && Identifier.IsMatch(seg[^1]))
                    frame = seg[^2] + "." + seg[^1];
            }
        }
        // With no recognisable exception type the summary is just the prefix, even if a game frame
        // was found.
        if (string.IsNullOrEmpty(type)) return prefix;
        string m = prefix + ": " + type + (frame is null ? "" : " in " + frame);
        // A summary over MaxSummaryChars (200) falls back to the prefix rather than being cut off
        // mid-name.
        return m.Length <= MaxSummaryChars ? m : prefix;
    }

    // The feedback form with the crash fields and source "crash".
    internal static string PostBody(string report, long openedMs) =>
        FeedbackPost.Form(
            ("kind", "Crash"),
            ("message", Summary(report, CrashReport.VersionWithBuild, OS.GetName())),
            ("t", openedMs.ToString()),
            ("source", "crash"),
            ("version", CrashReport.VersionWithBuild),
            ("platform", OS.GetName()),
            ("player", ""),
            ("name", ""),
            ("context", report[..Math.Min(ContextChars, report.Length)]),
            ("report", report));

    internal void OnPostCompleted(long result, long code, string[] headers, byte[] body)
    {
        // Cleared before parsing the reply so both success and failure unblock the action button.
        _sending = false;
        string? failure = FeedbackPost.ParseReply(result, code, body, out int number);
        if (failure is not null) { ShowFailure(failure); return; }
        // The pending crash file is discarded only once the report has been sent.
        CrashReport.DiscardPending();
        InfoToast.Show($"Thanks! Sent as #{number}.", "");
        // Dismiss after DiscardPending: _ExitTree discards again when Dismissed, which here is a
        // repeat of the discard just done.
        Dismiss();
    }

    internal void ShowFailure(string reason)
    {
        _sending = false;
        _status.Text = "Not sent: " + reason + " Tap Try Again to retry.";
        _status.Visible = true;
        SetActionLabel("Try Again");
        Refit();
    }

    private void SetActionLabel(string text)
    {
        _actionLabel = text;
        ApplyOffset();
    }

    public override void _ExitTree()
    {
        // Unsubscribe so a palette change after the sheet is gone does not call ApplyTheme on
        // freed controls.
        RouteStyle.PaletteChanged -= ApplyTheme;
        // Decline-on-dismiss: once the player dismisses the sheet, the pending report is
        // dropped. Scoped to user-initiated removal, never app quit.
        if (Dismissed) CrashReport.DiscardPending();
    }

    private sealed partial class TitleHead : Control
    {
        private const float IconSize = 46f;

        public override void _Draw() => Icons.Draw(this, "shield",
            BottomDrawer.DrawTitle(this, TitleText, 0, 0, 640f, IconSize), IconSize, RouteStyle.AccentOrange);
    }
}
