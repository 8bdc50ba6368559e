using System;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

// The devices card. Two asks share one modal: a device with progress shows a code to type
// into another device, and a device without shows a place to type one in. Warning is the
// stop before a device switches account.
public partial class LinkDeviceModal : Control
{
    /// <summary>
    /// The card's state machine, read by layout, labels, input and drawing alike. The show path
    /// runs Making, then Showing, then Expired or Failed; the entry path runs Entry, Checking,
    /// Warning, then Linking. Choose is the fork between the two paths.
    /// </summary>
    public enum Stage
    {
        Choose = 0,
        Making = 1,
        Showing = 2,
        Expired = 3,
        Failed = 4,
        Entry = 5,
        Checking = 6,
        Warning = 7,
        Linking = 8,
    }

    internal const string ShowTitle = "Link a device";
    internal const string EnterTitle = "I have a code";
    internal const string WarningTitle = "Switch accounts?";
    internal const string ShowChoice = "Show my code";
    internal const string ChooseHint = "Move your progress to another device, or bring it to this one.";
    internal const string EntryHint = "Type the code from your other device.";

    internal static string ShowHint => "On your other device open arrowVON, choose \"I have a code\" and type this.";

    /// <summary>
    /// Picks the opening path in _Ready, so it has to be set before the card enters the tree, as
    /// Open does. It also picks the title for every stage except Choose, Warning and Linking.
    /// OpenEntry and the Choose primary overwrite it, so the title follows the path actually taken.
    /// </summary>
    public LinkMode Kind { get; set; } = LinkMode.ShowCode;

    /// <summary>
    /// Only SetStage writes this, and SetStage always refreshes the buttons and redraws, so a
    /// change of stage never leaves a stale layout.
    /// </summary>
    internal Stage Current { get; private set; } = Stage.Choose;

    /// <summary>
    /// CardX and CardTop are screen positions; the other Top and Baseline values are offsets from
    /// the card's top edge. The literal 100 used for the inner x equals CardX + Inset (60 + 40),
    /// and InnerWidth is CardWidth minus two insets (600 - 80 = 520).
    /// </summary>
    private const float CardWidth = 600, CardX = 60, CardTop = 300, CardRadius = 32;
    private const float Inset = 40, InnerWidth = 520;
    private const float TitleBaseline = 64;
    private const float PillRadius = 24, ButtonH = 88, ButtonGap = 20;
    private const float CodeTop = 220, CodeH = 120;
    private const float CountdownBaseline = 384;
    private const float ShowButtonsTop = 420;
    private const float InputTop = 150, InputH = 96, StatusTop = 262, StatusH = 56;
    private const float EntryButtonTop = 336;
    private const float BodyTop = 116;
    private const float WarnButtonsTop = 310, ChooseButtonsTop = 200;

    private LineEdit _input;
    private Button _primary, _secondary;
    private string _code = "";
    /// <summary>
    /// An absolute deadline on the NowMs clock, not a duration, so the countdown can be recomputed
    /// from the clock at any time.
    /// </summary>
    private ulong _deadlineMs;
    private int _secondsLeft;
    private string _status = "";
    private string _accountName = "";
    /// <summary>
    /// Taken once in _Ready and passed to every ModalKeys check along with the key event.
    /// </summary>
    private ulong _openedAt;
    /// <summary>
    /// Set by the first Close; it makes later Close calls do nothing and tells late network
    /// callbacks that the card is gone.
    /// </summary>
    private bool _closed;
    internal string LastCopied { get; private set; } = "";

    internal string StatusText => _status;
    internal string Code => _code;
    internal int SecondsLeft => _secondsLeft;
    internal string AccountName => _accountName;
    internal string InputText => _input?.Text ?? "";
    internal LineEdit Input => _input;

    // Overridable so the countdown math is testable.
    internal static Func<ulong> NowMs = () => (ulong)Godot.Time.GetTicksMsec();

    internal static void Open(Node host, LinkMode mode)
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        if (!OnlineEconomy.IsOnline)
        {
            // Worded for why it's off, not just that it is: someone who switched online
            // off themselves needs a different message than one whose launch check failed.
            InfoToast.Show(
                UserSettings.Instance.OnlineEnabled
                    ? "Not connected — try again later"
                    : "Turn on Online features first",
                "info");
            return;
        }
        // A false IsOnline stops here with only a toast, so no card is ever added while offline;
        // the open sound has already played by then.
        host.AddChild(new LinkDeviceModal { Kind = mode });
    }

    // Something goes elsewhere, so tell them how much ahead they are — never the only place
    // their progress lives. The account name gives them a reason to have it; unnamed, it
    // still does its job.
    internal static string WarningText(string name, int level, int coins)
        => $"This device will switch to {(name.Length > 0 ? name + "'s" : "that account's")} progress. "
         + $"This device's current progress (Level {level}, {coins} coins) will be left behind.";

    public override void _Ready()
    {
        _openedAt = ModalKeys.Now();
        Name = "LinkDeviceModal";
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;

        // Both buttons must exist before the first SetStage, because UpdateButtons returns early
        // while _primary is null.
        _primary = MakeButton("PrimaryBtn", OnPrimary);
        _secondary = MakeButton("SecondaryBtn", OnSecondary);

        // LinkMode.ShowCode and any other value not listed go to the default branch, which starts
        // requesting a code straight away.
        switch (Kind)
        {
            case LinkMode.Choose: SetStage(Stage.Choose); break;
            case LinkMode.EnterCode: OpenEntry(); break;
            default: RequestCode(); break;
        }
    }

    private void OpenEntry()
    {
        Kind = LinkMode.EnterCode;
        // The input is built on first entry only; going back to Entry from Warning reuses the same
        // box with its digits still in it.
        if (_input == null) BuildInput();
        SetStage(Stage.Entry);
    }

    private void BuildInput()
    {
        // A real input over a drawn one: it brings editing, selection, paste and the system
        // keyboard, which are what people expect a code box to have.
        _input = new LineEdit
        {
            Name = "LinkCodeInput",
            Alignment = HorizontalAlignment.Center,
            // The hyphen arrives from Format() — numeric-only keyboards vary on whether they
            // carry it, and the box would then show digits that never become a valid code.
            PlaceholderText = "1234-5678",
            VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.Number,
            Position = new Vector2(100, CardTop + InputTop),
            Size = new Vector2(InnerWidth, InputH),
        };
        _input.AddThemeFontOverride("font", UiType.Bold);
        _input.AddThemeFontSizeOverride("font_size", 48);
        _input.AddThemeColorOverride("font_color", RouteStyle.TextDark);
        _input.AddThemeColorOverride("font_placeholder_color", new Color(RouteStyle.TitleWarm, 0.5f));
        _input.AddThemeColorOverride("caret_color", RouteStyle.TextDark);
        var box = new StyleBoxFlat { BgColor = RouteStyle.PanelInset };
        box.SetCornerRadiusAll(24);
        box.SetContentMarginAll(8);
        // One stylebox serves normal, focus and read_only, so the box looks the same when SetStage
        // makes it read-only during Checking.
        _input.AddThemeStyleboxOverride("normal", box);
        _input.AddThemeStyleboxOverride("focus", box);
        _input.AddThemeStyleboxOverride("read_only", box);
        _input.TextChanged += OnTextChanged;
        // Enter goes through OnPrimary, which ignores it until PrimaryReady allows it, so an
        // incomplete code can't be submitted this way.
        _input.TextSubmitted += _ => OnPrimary();
        AddChild(_input);
        _input.GrabFocus();
    }

    private Button MakeButton(string name, Action pressed)
    {
        // Every state gets an empty stylebox, so the Button is only an invisible hit area; its
        // visible pill and label are painted in _Draw at the same rects.
        var b = new Button { Name = name };
        var noBox = new StyleBoxEmpty();
        foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            b.AddThemeStyleboxOverride(state, noBox);
        b.Pressed += () => { AudioManager.Instance?.PlaySfx("ui_open"); pressed(); };
        AddChild(b);
        return b;
    }

    private void RequestCode()
    {
        // Clearing the code and moving to Making hides the primary button, so nothing can copy an
        // old code while a new one is being made.
        _code = "";
        _status = "Making your code…";
        SetStage(Stage.Making);

        bool started = LinkDeviceClient.CreateCode(result =>
        {
            // The reply may arrive after the card was closed or freed; touching it then would act
            // on a node that is gone, so the reply is dropped.
            if (_closed || !GodotObject.IsInstanceValid(this)) return;
            if (!result.Ok)
            {
                _status = result.Message;
                SetStage(Stage.Failed);
                return;
            }
            _code = result.Code;
            // The cast comes before multiplying, so the milliseconds are computed as ulong; 300
            // seconds at a clock of 10000 gives a deadline of 310000.
            _deadlineMs = NowMs() + (ulong)result.ExpiresInSec * 1000UL;
            _secondsLeft = LinkCode.SecondsLeft(_deadlineMs, NowMs());
            _status = "";
            SetStage(Stage.Showing);
        });
        // A false return is treated as no request sent and is reported as Failed straight away,
        // with a fixed message.
        if (!started)
        {
            _status = "Not connected — try again later";
            SetStage(Stage.Failed);
        }
    }

    public override void _Process(double delta) => Tick();

    // The countdown is the whole point of this card, and Godot moves no frames while the
    // window is unfocused — so the visible second counter isn't what we should subtract.
    // The clock is. Redraw only on a change: _Process may run every frame anyway.
    internal void Tick()
    {
        // Only Showing counts down; Expired and Failed stay put until the player asks for a new
        // code.
        if (Current != Stage.Showing) return;
        int left = LinkCode.SecondsLeft(_deadlineMs, NowMs());
        if (left == _secondsLeft) return;
        _secondsLeft = left;
        // Reaching zero or below moves to Expired, and SetStage does the redraw, so the else
        // branch covers only a visible second changing.
        if (left <= 0) SetStage(Stage.Expired);
        else QueueRedraw();
    }

    internal void CopyCode()
    {
        // Without a code there is nothing to copy, so it returns without a toast. LastCopied
        // records the exact string sent to the clipboard.
        if (_code.Length == 0) return;
        LastCopied = _code;
        DisplayServer.ClipboardSet(_code);
        InfoToast.Show("Code copied", "success");
    }

    #region Entry

    private void OnTextChanged(string text)
    {
        // Whatever is typed or pasted is normalized and then formatted, so the hyphen is inserted
        // by the code rather than typed by the player.
        string formatted = LinkCode.Format(LinkCode.Normalize(text));
        if (formatted != text && _input != null)
        {
            _input.Text = formatted;
            // The caret goes to the end so typing carries on after a hyphen the formatter just
            // inserted.
            _input.CaretColumn = formatted.Length;
        }
        // Any earlier error line clears as soon as the player edits the code.
        _status = "";
        UpdateButtons();
        QueueRedraw();
    }

    internal void TypeForTest(string text)
    {
        if (_input == null) return;
        _input.Text = text;
        // Calls OnTextChanged directly, the same handler a keystroke reaches, so the box ends up
        // formatted the same way.
        OnTextChanged(text);
    }

    /// <summary>
    /// Read afresh from the box on each use, so Check and Switch both send whatever the box holds
    /// at that moment.
    /// </summary>
    private string EnteredDigits => LinkCode.Normalize(_input?.Text);

    private void Check()
    {
        // Runs only from Entry and only with a complete code. In Checking the box stays visible
        // but read-only, so the digits being previewed can't change.
        if (Current != Stage.Entry || !LinkCode.IsComplete(EnteredDigits)) return;
        _status = "";
        SetStage(Stage.Checking);

        bool started = LinkDeviceClient.Preview(EnteredDigits, result =>
        {
            if (_closed || !GodotObject.IsInstanceValid(this)) return;
            if (!result.Ok)
            {
                HapticFeedback.Error();
                _status = result.Message;
                SetStage(Stage.Entry);
                return;
            }
            // Kept for WarningText; an empty name falls back to the unnamed wording.
            _accountName = result.Name;
            SetStage(Stage.Warning);
        });
        if (!started)
        {
            _status = "Not connected — try again later";
            SetStage(Stage.Entry);
        }
    }

    private void Switch()
    {
        // In Warning the box is hidden and read-only, so EnteredDigits here is the same text that
        // Preview accepted.
        if (Current != Stage.Warning) return;
        SetStage(Stage.Linking);

        bool started = LinkDeviceClient.Switch(EnteredDigits, result =>
        {
            // If the card closed during the switch, a success is still announced, because the
            // device has changed account even with no card left to show it.
            if (_closed || !GodotObject.IsInstanceValid(this))
            {
                if (result.Ok) InfoToast.Show(SwitchedToast(result.Name), "success");
                return;
            }
            if (!result.Ok)
            {
                // A code that has gone stale since Check — the next Entry is where to find
                // out why, not a dead box.
                HapticFeedback.Error();
                // Going back to Entry keeps the typed digits and shows the server's reason under
                // the box.
                _status = result.Message;
                SetStage(Stage.Entry);
                return;
            }
            InfoToast.Show(SwitchedToast(result.Name), "success");
            Close(silent: true);
        });
        if (!started)
        {
            _status = "Not connected — try again later";
            SetStage(Stage.Entry);
        }
    }

    internal static string SwitchedToast(string name)
        => name.Length > 0 ? "Switched to " + name + "'s progress" : "Switched accounts";

    #endregion

    #region Geometry & presentation

    private void SetStage(Stage stage)
    {
        Current = stage;
        if (_input != null)
        {
            // The box shows only in Entry and Checking, and it can be edited only in Entry.
            _input.Visible = stage is Stage.Entry or Stage.Checking;
            _input.Editable = stage == Stage.Entry;
            // GrabFocus needs the node in the tree, and there is no point focusing a card that is
            // closing.
            if (stage == Stage.Entry && !_closed && IsInsideTree()) _input.GrabFocus();
        }
        UpdateButtons();
        QueueRedraw();
    }

    /// <summary>
    /// Entry, Checking, Making and Linking have a single full-width primary; all other stages pair
    /// it with a secondary on the left.
    /// </summary>
    private bool TwoButtons => Current is Stage.Choose or Stage.Showing or Stage.Expired
                                      or Stage.Failed or Stage.Warning;

    /// <summary>
    /// Besides the drawn height, this decides which clicks count as outside the card in _GuiInput.
    /// </summary>
    private float CardHeight => Current switch
    {
        Stage.Choose => 320,
        Stage.Making or Stage.Showing or Stage.Expired or Stage.Failed => 540,
        Stage.Entry or Stage.Checking => 456,
        _ => 430,
    };

    private float ButtonsTop => Current switch
    {
        Stage.Choose => ChooseButtonsTop,
        Stage.Making or Stage.Showing or Stage.Expired or Stage.Failed => ShowButtonsTop,
        Stage.Entry or Stage.Checking => EntryButtonTop,
        _ => WarnButtonsTop,
    };

    private Rect2 CardRect() => new(CardX, CardTop, CardWidth, CardHeight);

    /// <summary>
    /// With two buttons each is (520 - 20) / 2 = 250 wide; the secondary sits at x 100 and the
    /// primary at 100 + 250 + 20 = 370, ending at 620, the card's inner right edge.
    /// </summary>
    private Rect2 PrimaryRect()
    {
        float y = CardTop + ButtonsTop;
        if (!TwoButtons) return new Rect2(100, y, InnerWidth, ButtonH);
        float each = (InnerWidth - ButtonGap) / 2;
        return new Rect2(100 + each + ButtonGap, y, each, ButtonH);
    }

    private Rect2 SecondaryRect()
    {
        float each = (InnerWidth - ButtonGap) / 2;
        return new Rect2(100, CardTop + ButtonsTop, each, ButtonH);
    }

    /// <summary>
    /// This gates both the Button's Disabled flag and OnPrimary itself, so keys and Enter follow
    /// the same rule as clicks. Making, Checking and Linking are never ready.
    /// </summary>
    private bool PrimaryReady => Current switch
    {
        Stage.Showing => true,          // copy again is always fine
        Stage.Choose or Stage.Expired or Stage.Failed or Stage.Warning => true,
        Stage.Entry => LinkCode.IsComplete(EnteredDigits),
        _ => false,
    };

    // What the card says, and what the buttons say.
    private string PrimaryLabel => Current switch
    {
        Stage.Choose => ShowChoice,
        Stage.Showing => "Copy code",
        Stage.Expired => "New code",
        Stage.Failed => "Try again",
        Stage.Entry => "Continue",
        Stage.Checking => "Checking…",
        Stage.Warning => "Switch",
        Stage.Linking => "Switching…",
        _ => "",
    };

    private string SecondaryLabel => Current switch
    {
        Stage.Warning => "Cancel",
        Stage.Choose => EnterTitle,
        _ => "Done",
    };

    /// <summary>
    /// Lays the invisible hit areas over the rects that DrawButtons paints. Making hides the
    /// primary, and the secondary shows only when TwoButtons is true.
    /// </summary>
    private void UpdateButtons()
    {
        if (_primary == null) return;
        // Nothing to do while a code is being built — there is no code to act on yet
        _primary.Visible = Current != Stage.Making;
        _primary.Position = PrimaryRect().Position;
        _primary.Size = PrimaryRect().Size;
        _primary.Disabled = !PrimaryReady;
        _secondary.Position = SecondaryRect().Position;
        _secondary.Size = SecondaryRect().Size;
        _secondary.Visible = TwoButtons;
    }

    #endregion

    #region Input

    internal void OnPrimary()
    {
        if (!PrimaryReady) return;
        switch (Current)
        {
            // Choosing to show a code sets Kind so that the title reads ShowTitle from then on.
            case Stage.Choose: Kind = LinkMode.ShowCode; RequestCode(); break;
            case Stage.Showing: CopyCode(); break;
            case Stage.Expired:
            // Expired and Failed both start a fresh request, which clears the old code first.
            case Stage.Failed: RequestCode(); break;
            case Stage.Entry: Check(); break;
            case Stage.Warning: Switch(); break;
        }
    }

    internal void OnSecondary()
    {
        if (Current == Stage.Choose) OpenEntry();
        else if (Current == Stage.Warning) { _status = ""; SetStage(Stage.Entry); }
        else Close();
    }

    // The card is the only thing on screen apart from the scrim, so clicking off it means
    // done. The exception is mid-switch: dropping away there would leave the outcome
    // reported to nobody while the device has quietly changed account.
    // silent: for the success path, which gives its own feedback.
    internal void Close(bool silent = false)
    {
        // Running twice would replay the feedback and queue the node for freeing a second time.
        if (_closed) return;
        _closed = true;
        if (!silent)
        {
            HapticFeedback.Selection();
            AudioManager.Instance?.PlaySfx("ui_open");
        }
        QueueFree();
    }

    private bool Busy => Current == Stage.Linking;

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // While Linking, all keys are ignored so the card stays open until the switch reports
        // back.
        if (Busy) return;
        if (ModalKeys.IsCancel(@event, _openedAt))
        {
            // Cancel on Warning steps back to Entry, the same as the Cancel button, rather than
            // closing.
            if (Current == Stage.Warning) OnSecondary();
            else Close();
            GetViewport().SetInputAsHandled();
        }
        else if (ModalKeys.IsPrimary(@event, _openedAt) && Current != Stage.Warning)
        {
            OnPrimary();
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _GuiInput(InputEvent @event)
    {
        // While Linking, clicks outside the card are ignored as well.
        if (Busy) return;
        if (@event is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } click)
            return;
        // MouseFilter Stop in _Ready is what sends scrim clicks here; a left press inside the card
        // does nothing, and a press outside it closes the card.
        if (CardRect().HasPoint(click.Position)) return;
        Close();
    }

    #endregion

    #region Drawing

    public override void _Draw()
    {
        // The translucent scrim covers the whole control and is drawn first, so the card sits
        // above it.
        DrawRect(new Rect2(Vector2.Zero, Size), new Color(0, 0, 0, 0.45f));
        Rect2 card = CardRect();
        CanvasDrawing.DrawRoundedFlatRect(this, card, RouteStyle.PanelCream, CardRadius);

        string title = Current switch
        {
            Stage.Choose => ShowTitle,
            Stage.Warning or Stage.Linking => WarningTitle,
            _ => Kind == LinkMode.ShowCode ? ShowTitle : EnterTitle,
        };
        DrawCentered(UiType.SemiBold, title, card.Position.Y + TitleBaseline, 48,
            RouteStyle.TextDark);

        // The default branch covers Warning and Linking, which both show the warning text.
        switch (Current)
        {
            case Stage.Making:
            case Stage.Showing:
            case Stage.Expired:
            case Stage.Failed:
                DrawShow(card);
                break;
            case Stage.Choose:
                DrawMultilineString(UiType.Medium, new Vector2(card.Position.X + Inset, card.Position.Y + 112),
                    ChooseHint, HorizontalAlignment.Center, InnerWidth, 20, 3, RouteStyle.TitleWarm);
                break;
            case Stage.Entry:
            case Stage.Checking:
                DrawEntry(card);
                break;
            default:
                DrawMultilineString(UiType.Medium, new Vector2(card.Position.X + Inset, card.Position.Y + BodyTop),
                    WarningText(_accountName, Progress.Instance.NextLevelId, Progress.Instance.Coins),
                    HorizontalAlignment.Center, InnerWidth, 20, 6, RouteStyle.TitleWarm);
                break;
        }

        // Buttons are not drawn in Making, to match the hidden primary.
        if (Current != Stage.Making) DrawButtons();
    }

    private void DrawShow(Rect2 card)
    {
        DrawMultilineString(UiType.Medium, new Vector2(card.Position.X + Inset, card.Position.Y + 112),
            ShowHint, HorizontalAlignment.Center, InnerWidth, 20, 3, RouteStyle.TitleWarm);

        // The code gets a well of its own, so the digits read as the thing to tell someone
        var well = new Rect2(card.Position.X + Inset, card.Position.Y + CodeTop, InnerWidth, CodeH);
        CanvasDrawing.DrawRoundedFlatRect(this, well, RouteStyle.PanelInset, 28);

        bool show = Current == Stage.Showing;
        // Only Showing displays the real code; Making shows an ellipsis, and Expired or Failed
        // show a dimmed placeholder mask.
        string text = show ? LinkCode.Format(_code) : (Current == Stage.Making ? "…" : "••••-••••");
        Vector2 size = UiType.Bold.GetStringSize(text, fontSize: 60);
        DrawString(UiType.Bold,
            new Vector2(well.GetCenter().X - size.X / 2, well.GetCenter().Y + 20),
            text, fontSize: 60,
            modulate: show ? RouteStyle.TextDark : new Color(RouteStyle.TextDark, 0.35f));

        // Outside Showing the caption is the status when there is one, such as "Making your code…"
        // or a failure message, and otherwise the zero-seconds expiry text.
        string caption = show ? LinkCode.ExpiryText(_secondsLeft)
                       : (_status.Length > 0 ? _status : LinkCode.ExpiryText(0));
        Color captionColor = Current == Stage.Failed ? RouteStyle.LockedPiece : RouteStyle.TitleWarm;
        DrawCentered(UiType.SemiBold, caption, card.Position.Y + CountdownBaseline, 20, captionColor);
    }

    private void DrawEntry(Rect2 card)
    {
        // The typed digits are the content of the input's own box, not a second copy
        DrawMultilineString(UiType.Medium, new Vector2(card.Position.X + Inset, card.Position.Y + 112),
            EntryHint, HorizontalAlignment.Center, InnerWidth, 20, 2, RouteStyle.TitleWarm);
        if (_status.Length == 0) return;

        float statusY = card.Position.Y + StatusTop;
        Vector2 s = UiType.Medium.GetMultilineStringSize(_status, HorizontalAlignment.Center,
            InnerWidth, 20, 2);
        // Centers the status block inside the StatusH band, and the + 20 drops it by one font
        // size; a block 28 tall starts 14 + 20 = 34 below StatusTop.
        DrawMultilineString(UiType.Medium, new Vector2(card.Position.X + Inset, statusY + (StatusH - s.Y) / 2 + 20),
            _status, HorizontalAlignment.Center, InnerWidth, 20, 2, RouteStyle.LockedPiece);
    }

    private void DrawButtons()
    {
        if (TwoButtons)
        {
            var secondary = SecondaryRect();
            CanvasDrawing.DrawRoundedFlatRect(this, secondary, RouteStyle.PanelInset, PillRadius);
            DrawButtonLabel(secondary, SecondaryLabel, RouteStyle.TextDark);
        }

        var primary = PrimaryRect();
        bool ready = PrimaryReady;
        // A disabled primary is painted with the inset colour, the Entry Continue button in
        // purple, and every other ready primary in orange.
        Color fill = !ready ? RouteStyle.PanelInset
                   : Current == Stage.Entry ? RouteStyle.AccentPurple
                   : RouteStyle.AccentOrange;
        CanvasDrawing.DrawRoundedFlatRect(this, primary, fill, PillRadius);
        Color ink = !ready ? new Color(RouteStyle.TextDark, 0.5f)
                  : Current == Stage.Entry ? RouteStyle.CtaTitle
                  : RouteStyle.PanelCream;
        DrawButtonLabel(primary, PrimaryLabel, ink);
    }

    private void DrawButtonLabel(Rect2 rect, string text, Color color)
    {
        int size = 34;
        Vector2 s = UiType.Bold.GetStringSize(text, fontSize: size);
        // Shrinks the font 2 points at a time from 34 until the label fits the width minus
        // PillRadius or reaches 20; on a 250-wide button the limit is 226.
        while (s.X > rect.Size.X - PillRadius && size > 20)
            s = UiType.Bold.GetStringSize(text, fontSize: size -= 2);
        DrawString(UiType.Bold,
            new Vector2(rect.GetCenter().X - s.X / 2, rect.GetCenter().Y + size / 3f),
            text, fontSize: size, modulate: color);
    }

    private void DrawCentered(Font font, string text, float baseline, int size, Color color)
    {
        Vector2 s = font.GetStringSize(text, fontSize: size);
        // Centers on the card's middle, 60 + 300 = 360, not on any rect passed in.
        DrawString(font, new Vector2(CardX + CardWidth / 2 - s.X / 2, baseline),
            text, fontSize: size, modulate: color);
    }

    #endregion
}
