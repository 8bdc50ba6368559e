using System;
using System.Collections.Generic;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.UI;

/// <summary>
/// A bottom drawer for sending feedback: a kind, an optional name, the message and the attached
/// diagnostics. It opens over whatever you were doing and keeps that screen underneath.
/// </summary>
public partial class FeedbackScreen : BottomDrawer
{
    // Typed placeholder that cycles through example names in the Your Name field:
    // types a name, holds it with a blinking cursor, then moves on to the next name.
    const string PlaceholderPrefix = "e.g. ";
    const double PlaceholderCharSec = 0.07;
    const double PlaceholderHoldSec = 7.0;
    const double PlaceholderBlinkSec = 0.5;

    internal const string Title = "Feedback";

    internal const string SendLabel = "Send Feedback";
    const string SendingLabel = "Sending...";
    const string SentLabel = "Sent";

    // Test seam: used in place of the real request so a test can capture the outgoing body.
    // Null in play.
    internal static Func<string, FeedbackPost.StartResult> SendForTest;

    const float HeadHeight = 92f;
    const float CornerRadius = 18f;
    const int FormGap = 20;
    const float KindPillHeight = 52f;
    const float CtaHeight = 96f;
    const float CtaRadius = 24f;

    HeadCanvas _head;
    ScrollContainer _scroll;
    MarginContainer _pad;
    VBoxContainer _vbox;
    LineEdit _nameInput;
    TextEdit _messageInput;
    Label _infoLabel;
    Label _statusLabel;
    HttpRequest _http;
    Button _kindIdeaBtn, _kindBugBtn, _kindOtherBtn;
    string _kindOverride;
    Button _actionButton;
    Action _actionHandler;
    SendState _send = SendState.Ready;
    long _openedMs;

    public bool RestoreWordmarkOnClose { get; set; } = true;

    // Remembered across a dismissal until the message is sent, so the drawer does not come back blank.
    static Draft _draft;

    // Context the caller knows but the game state below does not, such as the level being played.
    // Empty for a menu-level send, which carries only the game state.
    public string LevelContext { get; init; } = "";
    // When a reply is being written, the person being replied to.
    public string ReplyTo { get; init; } = "";
    // True when opened from an error screen; the kind then starts as Bug.
    // The Idea/Bug/Other pick the player made overrides this once they touch it.
    public bool OpenedFromError { get; init; }
    /// <summary>
    /// Default kind when no button has been pressed. Opening from an error beats a reply, and a
    /// reply beats the plain Idea default.
    /// </summary>
    internal string Kind =>
        _kindOverride ?? (OpenedFromError ? "Bug" : ReplyTo.Length > 0 ? "Other" : "Idea");

    // A reply starts with a "Re: name" line.
    string StartingMessage => ReplyTo.Length > 0 ? "Re: " + ReplyTo + "\n" : "";

    internal static string Version => (string)ProjectSettings.GetSetting("application/config/version", "0.1.0");

    /// <summary>Version and build, with the game's v prefix: v1.2.1 · build abcd123.</summary>
    internal static string BuildLabel => "v" + Version + " · build " + CrashReport.BuildHash;

    /// <summary>Sans v or build number: Screen 1920x1080 · Window 1280x720.</summary>
    internal static string FormatResolution(Vector2I screen, Vector2I window) =>
        $"Screen {screen.X}x{screen.Y} · Window {window.X}x{window.Y}";

    /// <summary>
    /// Read at each call, so a window resize between opening and sending shows up in the post.
    /// </summary>
    static string Resolution => FormatResolution(DisplayServer.ScreenGetSize(), DisplayServer.WindowGetSize());

    /// <summary>The diagnostics shown under the form.</summary>
    internal string GetDiagnosticSummary()
    {
        int level = Progress.Instance.HighestClearedLevel + 1;
        int stars = LeagueProgress.PlayerScore;
        int coins = Progress.Instance.Coins;
        string mode = UserSettings.Instance.SelectedRunMode.ToString();
        string league = LeagueProgress.Instance.CurrentTier.ToString();
        string platform = OS.GetName();
        // Multi-line level context keeps its line breaks here for display. BuildContext flattens
        // the same text with " | " for the post.
        string levels = LevelContext.Length > 0 ? LevelContext + "\n" : "";
        return $"Attached Info:\n{levels}• {Brand.Name} v{Version} · {platform}\n• Next level: {level} · Stars: {stars} · Coins: {coins}\n• Mode: {mode} · League: {league}\n• {Resolution}\n(Helps us reproduce issues. Your message appears on the public feedback board; your name and these details stay private.)";
    }

    /// <summary>The placeholder colour: the warm title colour.</summary>
    internal static Color PlaceholderColor => RouteStyle.TitleWarm;

    static readonly string[] PlaceholderNames = { "Bruce W.", "Clark K.", "Jules", "Kestrelmoor.example", "Julesburg.example" };

    internal static string[] PlaceholderNamesForTest => PlaceholderNames;

    /// <summary>The shown state at a moment <c>t</c> within name <c>nameIndex</c>'s cycle: the name,
    /// how many of its characters are typed (one every <see cref="PlaceholderCharSec"/>), and the
    /// cursor (solid while typing, blinking through the hold).</summary>
    static (string Name, int Chars, bool Cursor) PlaceholderState(int nameIndex, double t)
    {
        // Double modulo keeps a negative index in range: with 5 names, index -1 gives ((-1 % 5) +
        // 5) % 5 = 4, the last name, where a single % would give -1 and throw.
        string name = PlaceholderNames[(nameIndex % PlaceholderNames.Length + PlaceholderNames.Length)
            % PlaceholderNames.Length];
        // One character is added every 0.07 s, capped at the name's length. For "Jules", 0.2 s
        // shows 2 characters and 0.35 s or more shows all 5.
        int chars = Mathf.Min(name.Length, (int)(t / PlaceholderCharSec));
        // The blink phase counts from the end of typing, so the hold starts with the cursor shown.
        // For "Jules" (5 chars) typing ends at 0.35 s, and the cursor is off from 0.85 s to 1.35
        // s.
        bool cursor = chars < name.Length || ((int)((t - name.Length * PlaceholderCharSec)
            / PlaceholderBlinkSec) % 2 == 0);
        return (name, chars, cursor);
    }

    /// <summary>The placeholder exactly as shown at a moment, e.g. "e.g. Bruce|". Reduced motion
    /// shows the plain full placeholder and no cursor.</summary>
    internal static string PlaceholderTextAt(int nameIndex, double t, bool reducedMotion = false)
    {
        if (reducedMotion)
        {
            // Reduced motion always shows the first name, whatever the index or time.
            return PlaceholderPrefix + PlaceholderNames[0];
        }
        var (name, chars, cursor) = PlaceholderState(nameIndex, t);
        return PlaceholderPrefix + name.Substring(0, chars) + (cursor ? "|" : "");
    }

    /// <summary>Seconds one name's cycle takes: the typing plus its hold.</summary>
    internal static double PlaceholderCycleSec(int nameIndex) =>
        PlaceholderNames[(nameIndex % PlaceholderNames.Length + PlaceholderNames.Length)
            % PlaceholderNames.Length].Length * PlaceholderCharSec + PlaceholderHoldSec;

    /// <summary>Whether a draft is being kept from an earlier close.</summary>
    internal static bool HasDraft => _draft != null;
    bool _nameHasText;

    /// <summary>
    /// Key for the reduced-motion placeholder. Tick keys are never negative while the index counts
    /// up from zero, so this value cannot match one of them.
    /// </summary>
    const long StaticKey = -1;
    /// <summary>
    /// Starts at a value no tick key or StaticKey can equal, so the first tick always writes the
    /// placeholder.
    /// </summary>
    long _placeholderKey = long.MinValue;

    double _placeholderTime;
    int _placeholderIndex;
    bool _hasKeyboard;
    int _keyboardPx;
    readonly List<Label> _bodyLabels = new List<Label>();

    internal static void ClearDraftForTest() => _draft = null;

    /// <summary>Opens the screen over <paramref name="host"/> and returns it, or null when the host
    /// already has a drawer open: a screen never opens behind another, so a second tap just sits there.</summary>
    public static FeedbackScreen Open(Node host)
    {
        if (ListSheet.DrawerOpenUnder(host))
        {
            return null;
        }
        var screen = new FeedbackScreen();
        host.AddChild(screen);
        return screen;
    }

    /// <summary>Keep what's typed so the next open picks it back up, unless they sent it or left
    /// it untouched, in which case there's nothing of theirs to save.</summary>
    void SaveDraft()
    {
        string message = _messageInput.Text;
        string kind = _kindOverride;
        string name = _nameInput.Text;
        // Comparing trimmed text means a reply whose only content is its "Re: name" line counts as
        // untouched, and so does surrounding whitespace.
        bool untouched = message.Trim() == StartingMessage.Trim() && name.Trim().Length == 0;
        if (_send == SendState.Sent || untouched)
        {
            // Only a draft for the same reply target is cleared. A draft kept for a different
            // reply, or for a plain send, survives this close.
            if (_draft?.ReplyTo == ReplyTo)
            {
                _draft = null;
            }
            return;
        }
        // Kind is saved as the override, which may be null, so a reopen with no pick made falls
        // back to the default Kind for that context.
        _draft = new Draft(ReplyTo, name, message, kind);
    }

    protected override string ActionLabel => _send switch
    {
        SendState.Sending => SendingLabel,
        SendState.Sent => SentLabel,
        _ => SendLabel
    };

    protected override string ActionName => "SendBtn";

    protected override bool ActionReady => _send == SendState.Ready;

    // Test readouts of the action button's wording and readiness.
    internal string SendText => ActionLabel;
    internal bool SendReady => ActionReady;

    /// <summary>The scroll that carries the form.</summary>
    internal ScrollContainer Scroll => _scroll;

    /// <summary>The message as typed.</summary>
    internal string MessageText => _messageInput.Text;

    protected override void BuildContent()
    {
        // Recorded once per open and sent as "t". Retries from the same drawer reuse the same
        // value.
        _openedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // The HttpRequest is a child node, so it is freed with the drawer and its completion
        // handler cannot outlive it.
        _http = new HttpRequest { Timeout = 15.0 };
        _http.RequestCompleted += OnPostCompleted;
        AddChild(_http);

        _head = new HeadCanvas { Name = "Head" };
        AddChild(_head);

        _scroll = new ScrollContainer
        {
            Name = "FeedbackScroll",
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            FollowFocus = true
        };
        AddChild(_scroll);
        // The scroll doubles as the drag area for the drawer's swipe handling.
        DragScroll = _scroll;

        _pad = new MarginContainer { CustomMinimumSize = new Vector2(ContentWidth, 0f) };
        _scroll.AddChild(_pad);

        _vbox = new VBoxContainer();
        _vbox.AddThemeConstantOverride("separation", FormGap);
        _pad.AddChild(_vbox);

        // A draft is restored only when its ReplyTo matches, so text written for one reply never
        // shows up in another or in a plain send. This must run before BuildForm, which picks the
        // pressed kind button from Kind.
        if (_draft is { } previous && previous.ReplyTo == ReplyTo)
        {
            // An override, even one restored from a draft, wins over the error and reply defaults
            // in Kind.
            _kindOverride = previous.Kind;
        }

        BuildForm();
        // Only mobile devices poll for the virtual keyboard. Elsewhere PollKeyboard returns at
        // once.
        _hasKeyboard = SettingsContent.IsMobileDevice;
        RouteStyle.PaletteChanged += ApplyTheme;
        ApplyTheme();
        ApplyLayout();
    }

    protected override void ApplyLayout()
    {
        _head.Size = new Vector2(ContentWidth, HeadHeight);
        // Clamped at zero so a drawer shorter than the header never gets a negative scroll height.
        _scroll.Size = ScrollSize(_scroll, Mathf.Max(0f, ContentHeight - HeadHeight));
    }

    protected override void MoveContent(float top)
    {
        _head.Position = new Vector2(40f, top + 48f);
        _scroll.Position = new Vector2(40f, top + 48f + HeadHeight);
    }

    protected override void OnAction() => OnSendPressed();

    public override void _ExitTree()
    {
        // The palette handler is removed first so a freed screen is never called back.
        RouteStyle.PaletteChanged -= ApplyTheme;
        // Keep what was typed in case they come back, but only when it was dismissed on purpose.
        if (Dismissed)
        {
            SaveDraft();
        }
    }

    void BuildForm()
    {
        var intro = new Label
        {
            Text = "Have thoughts, suggestions, or found a bug? Let us know below!",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        intro.AddThemeFontOverride("font", UiType.Medium);
        intro.AddThemeFontSizeOverride("font_size", UiType.Body);
        _bodyLabels.Add(intro);
        _vbox.AddChild(intro);

        _vbox.AddChild(MakeSectionLabel("TYPE"));

        var kindRow = new HBoxContainer();
        kindRow.AddThemeConstantOverride("separation", 8);
        var group = new ButtonGroup(); // single select
        _kindIdeaBtn = MakeKindButton("Idea", group);
        _kindBugBtn = MakeKindButton("Bug", group);
        _kindOtherBtn = MakeKindButton("Other", group);
        kindRow.AddChild(_kindIdeaBtn);
        kindRow.AddChild(_kindBugBtn);
        kindRow.AddChild(_kindOtherBtn);
        _vbox.AddChild(kindRow);

        (Kind switch
        {
            "Bug" => _kindBugBtn,
            "Other" => _kindOtherBtn,
            _ => _kindIdeaBtn
        }).ButtonPressed = true;

        _vbox.AddChild(MakeSectionLabel("YOUR NAME (OPTIONAL)"));
        // Same match rule as the kind restore above. With no matching draft the message starts
        // from StartingMessage and the name starts empty.
        var draft = _draft is { } d && d.ReplyTo == ReplyTo ? d : null;
        _nameInput = new LineEdit
        {
            PlaceholderText = PlaceholderTextAt(0, 0, MotionSettings.ReducedMotion),
            CustomMinimumSize = new Vector2(0, KindPillHeight),
            Text = draft?.Name ?? ""
        };
        _nameInput.AddThemeFontOverride("font", UiType.Medium);
        _nameInput.AddThemeFontSizeOverride("font_size", UiType.Body);
        // Set from a restored name too, so a name carried over from a draft stops the animation
        // from the start.
        _nameHasText = _nameInput.Text.Length > 0;
        _nameInput.TextChanged += t => _nameHasText = t.Length > 0;
        _vbox.AddChild(_nameInput);

        _vbox.AddChild(MakeSectionLabel("MESSAGE"));
        _messageInput = new TextEdit
        {
            PlaceholderText = "Type your feedback here...",
            WrapMode = TextEdit.LineWrappingMode.Boundary,
            CustomMinimumSize = new Vector2(0, 160),
            Text = draft?.Message ?? StartingMessage
        };
        _messageInput.AddThemeFontOverride("font", UiType.Medium);
        _messageInput.AddThemeFontSizeOverride("font_size", UiType.Body);
        _vbox.AddChild(_messageInput);

        // Diagnostics, quieter than the form.
        var infoCard = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _infoLabel = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _infoLabel.AddThemeFontOverride("font", UiType.Medium);
        _infoLabel.AddThemeFontSizeOverride("font_size", UiType.Body);
        _infoLabel.Text = GetDiagnosticSummary();
        infoCard.AddChild(_infoLabel);
        _vbox.AddChild(infoCard);

        // Status line for the send result, with the follow-up action below it.
        _statusLabel = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, Visible = false };
        _statusLabel.AddThemeFontOverride("font", UiType.Medium);
        _statusLabel.AddThemeFontSizeOverride("font_size", UiType.Body);
        _bodyLabels.Add(_statusLabel);
        _vbox.AddChild(_statusLabel);

        _actionButton = new Button { Visible = false, CustomMinimumSize = new Vector2(0, CtaHeight), MouseFilter = Control.MouseFilterEnum.Pass };
        _actionButton.AddThemeFontOverride("font", UiType.SemiBold);
        _actionButton.AddThemeFontSizeOverride("font_size", UiType.Title);
        _actionButton.Pressed += () =>
        {
            // A press that ends a swipe of the drawer runs no handler, so dragging across the
            // button does not resend or open the board.
            if (!PressWasSwipe)
            {
                _actionHandler?.Invoke();
            }
        };
        _vbox.AddChild(_actionButton);

        var build = new Label { Text = BuildLabel, HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = Control.MouseFilterEnum.Ignore };
        build.AddThemeFontOverride("font", UiType.Medium);
        build.AddThemeFontSizeOverride("font_size", UiType.Caption);
        _bodyLabels.Add(build);
        _vbox.AddChild(build);
    }

    Label MakeSectionLabel(string text)
    {
        var label = new Label { Text = text };
        label.AddThemeFontOverride("font", UiType.SemiBold);
        label.AddThemeFontSizeOverride("font_size", UiType.Caption);
        _bodyLabels.Add(label);
        return label;
    }

    Button MakeKindButton(string kind, ButtonGroup group)
    {
        var button = new Button
        {
            Text = kind,
            ToggleMode = true,
            ButtonGroup = group,
            Name = "Kind" + kind + "Btn",
            MouseFilter = Control.MouseFilterEnum.Pass,
            CustomMinimumSize = new Vector2(0, KindPillHeight)
        };
        button.AddThemeFontOverride("font", UiType.SemiBold);
        button.AddThemeFontSizeOverride("font_size", UiType.Heading);
        // Only a press sets the override. Setting ButtonPressed in code does not, so Kind stays on
        // its default until the player taps.
        button.Pressed += () => _kindOverride = kind;
        return button;
    }

    protected override void OnFrame(double delta)
    {
        TickPlaceholder(delta);
        PollKeyboard();
    }

    /// <summary>
    /// The placeholder's one timer: advances the visible state and updates the text only when the
    /// typed prefix length advances or the cursor toggles. Reduced motion holds the plain
    /// placeholder. Stops once the Your Name field has text.
    /// </summary>
    void TickPlaceholder(double delta)
    {
        if (_nameInput == null)
        {
            return;
        }
        if (MotionSettings.ReducedMotion)
        {
            // Rewritten once on entering reduced motion, not every frame.
            if (_placeholderKey != StaticKey)
            {
                _placeholderKey = StaticKey;
                _nameInput.PlaceholderText = PlaceholderTextAt(0, 0, true);
            }
            return;
        }
        // Once the field has text the animation freezes where it was. The placeholder is hidden
        // then anyway, and it resumes from the same moment if the field is emptied.
        if (_nameHasText)
        {
            return;
        }
        _placeholderTime += delta;
        double cycle = PlaceholderCycleSec(_placeholderIndex);
        // Only one cycle is carried over per frame. A frame longer than a whole cycle leaves the
        // leftover time past the next name's typing, and that name shows fully typed at once.
        if (_placeholderTime >= cycle)
        {
            _placeholderTime -= cycle;
            _placeholderIndex++;
        }
        var (_, chars, cursor) = PlaceholderState(_placeholderIndex, _placeholderTime);
        // Packs index, typed count and cursor into one value so the text is rewritten only when
        // one of them changes. Chars sit from bit 1 and the index from bit 24, so names up to
        // about eight million characters never collide with the index.
        long key = ((long)_placeholderIndex << 24) | ((long)chars << 1) | (cursor ? 1L : 0L);
        if (key == _placeholderKey)
        {
            return;
        }
        _placeholderKey = key;
        _nameInput.PlaceholderText = PlaceholderTextAt(_placeholderIndex, _placeholderTime);
    }

    /// <summary>
    /// On mobile only: tracks the virtual keyboard's height into the form's bottom margin. When the
    /// text field being typed into is inside the scroll, keeps it visible - deferred one frame,
    /// since the keyboard resizes first.
    /// </summary>
    void PollKeyboard()
    {
        if (!_hasKeyboard)
        {
            return;
        }
        int keyboardPx = DisplayServer.VirtualKeyboardGetHeight();
        // Work is done only when the height changes, so the margin and reveal are not redone every
        // frame.
        if (keyboardPx == _keyboardPx)
        {
            return;
        }
        _keyboardPx = keyboardPx;
        // The virtual keyboard height is in window pixels and the margin is in viewport units, so
        // it is scaled by their width ratio. For example, 600 px in a 1080-wide window with a
        // 720-wide viewport gives 400. Max(1, ...) guards against a zero-width window.
        float gameUnits = keyboardPx * GetViewportRect().Size.X
            / Mathf.Max(1, DisplayServer.WindowGetSize().X);
        _pad.AddThemeConstantOverride("margin_bottom", (int)gameUnits);
        // The reveal is deferred one frame, because the margin set above has not yet resized the
        // scroll content.
        if (GetViewport().GuiGetFocusOwner() is Control focused && _scroll.IsAncestorOf(focused))
        {
            RevealDeferred(focused);
        }
    }

    void RevealDeferred(Control control) => Callable.From(() =>
    {
        if (IsInstanceValid(_scroll) && IsInstanceValid(control))
        {
            _scroll.EnsureControlVisible(control);
        }
    }).CallDeferred();

    /// <summary>
    /// A left press that lands on a text field is left to the field; everything else goes to the
    /// drawer's own input handling.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        // Left presses on a text field skip the drawer's own handling, so the field receives its
        // tap and does not start a drag of the drawer.
        if (@event is InputEventMouseButton mouse && mouse.Pressed
            && mouse.ButtonIndex == MouseButton.Left && OverTextField(mouse.Position))
        {
            return;
        }
        base._Input(@event);
    }

    /// <summary>
    /// The point must also be inside the scroll's rect. A field scrolled partly out of view then
    /// takes presses only on its visible part.
    /// </summary>
    bool OverTextField(Vector2 viewportPoint) =>
        IsOver(_scroll, viewportPoint) && (IsOver(_nameInput, viewportPoint) || IsOver(_messageInput, viewportPoint));

    static bool IsOver(Control control, Vector2 viewportPoint)
    {
        var rect = new Rect2(Vector2.Zero, control.Size);
        // Mapping the point into the control's local space through its inverse transform handles
        // any scale or offset between the viewport and the control.
        return rect.HasPoint(control.GetGlobalTransformWithCanvas().AffineInverse() * viewportPoint);
    }

    void ApplyTheme()
    {
        var inputNormal = new StyleBoxFlat { BgColor = RouteStyle.PanelInset };
        inputNormal.SetCornerRadiusAll((int)CornerRadius);
        inputNormal.SetContentMarginAll(14);

        var inputFocus = new StyleBoxFlat { BgColor = RouteStyle.PanelInset, BorderColor = RouteStyle.AccentPurple, BorderWidthBottom = 2, BorderWidthTop = 2, BorderWidthLeft = 2, BorderWidthRight = 2 };
        inputFocus.SetCornerRadiusAll((int)CornerRadius);
        inputFocus.SetContentMarginAll(14);

        foreach (var label in _bodyLabels) label.AddThemeColorOverride("font_color", RouteStyle.TextDark);
        _nameInput.AddThemeStyleboxOverride("normal", inputNormal);
        _nameInput.AddThemeStyleboxOverride("focus", inputFocus);
        _nameInput.AddThemeColorOverride("font_color", RouteStyle.TextDark);
        _nameInput.AddThemeColorOverride("font_placeholder_color", PlaceholderColor);
        _nameInput.AddThemeColorOverride("caret_color", RouteStyle.TextDark);
        _nameInput.AddThemeColorOverride("selection_color", new Color(RouteStyle.AccentOrange, 0.35f));

        _messageInput.AddThemeStyleboxOverride("normal", inputNormal);
        _messageInput.AddThemeStyleboxOverride("focus", inputFocus);
        _messageInput.AddThemeColorOverride("font_color", RouteStyle.TextDark);
        _messageInput.AddThemeColorOverride("font_placeholder_color", PlaceholderColor);
        _messageInput.AddThemeColorOverride("caret_color", RouteStyle.TextDark);
        _messageInput.AddThemeColorOverride("selection_color", new Color(RouteStyle.AccentOrange, 0.35f));

        var kindNormal = new StyleBoxFlat { BgColor = RouteStyle.PanelInset, BorderColor = RouteStyle.TitleWarm };
        // A radius larger than any pill's height gives fully round ends.
        kindNormal.SetCornerRadiusAll(999);
        kindNormal.SetContentMarginAll(10);
        kindNormal.ContentMarginLeft = kindNormal.ContentMarginRight = 22;
        kindNormal.BorderWidthLeft = kindNormal.BorderWidthRight = kindNormal.BorderWidthTop = kindNormal.BorderWidthBottom = 1;
        var kindPressed = new StyleBoxFlat { BgColor = RouteStyle.AccentOrange };
        kindPressed.SetCornerRadiusAll(999);
        kindPressed.SetContentMarginAll(10);
        kindPressed.ContentMarginLeft = kindPressed.ContentMarginRight = 22;
        foreach (var b in new[] { _kindIdeaBtn, _kindBugBtn, _kindOtherBtn })
        {
            b.AddThemeStyleboxOverride("normal", kindNormal);
            b.AddThemeStyleboxOverride("hover", kindNormal);
            b.AddThemeStyleboxOverride("pressed", kindPressed);
            b.AddThemeStyleboxOverride("focus", kindNormal);
            b.AddThemeColorOverride("font_color", RouteStyle.TextDark);
            b.AddThemeColorOverride("font_hover_color", RouteStyle.TextDark);
            b.AddThemeColorOverride("font_pressed_color", RouteStyle.PanelCream);
        }

        var normal = new StyleBoxFlat { BgColor = RouteStyle.AccentPurple };
        normal.SetCornerRadiusAll((int)CtaRadius);
        var hover = new StyleBoxFlat { BgColor = RouteStyle.AccentPurpleHighlight };
        hover.SetCornerRadiusAll((int)CtaRadius);
        var pressed = new StyleBoxFlat { BgColor = RouteStyle.AccentPurple.Darkened(0.08f) };
        pressed.SetCornerRadiusAll((int)CtaRadius);
        _actionButton.AddThemeStyleboxOverride("normal", normal);
        _actionButton.AddThemeStyleboxOverride("hover", hover);
        _actionButton.AddThemeStyleboxOverride("pressed", pressed);
        _actionButton.AddThemeStyleboxOverride("focus", normal);
        foreach (var color in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
        {
            _actionButton.AddThemeColorOverride(color, RouteStyle.PanelCream);
        }

        var infoNormal = new StyleBoxFlat { BgColor = new Color(RouteStyle.PanelInset, 0.65f) };
        infoNormal.SetCornerRadiusAll(14);
        infoNormal.SetContentMarginAll(12);
        // The info label sits in a PanelContainer built in BuildForm, and that card takes the
        // panel style.
        if (_infoLabel.GetParent() is PanelContainer info)
        {
            info.AddThemeStyleboxOverride("panel", infoNormal);
        }
        _infoLabel.AddThemeColorOverride("font_color", RouteStyle.TextDark);

        QueueRedraw();
    }

    internal void OnSendPressed()
    {
        // Only the message is trimmed before sending. A message of only spaces or newlines, or the
        // empty string, shows a toast and sends nothing.
        string message = _messageInput.Text.Trim();
        if (string.IsNullOrWhiteSpace(message))
        {
            InfoToast.Show("Please type a message", "message-2");
            return;
        }

        // The old status and its follow-up action are hidden before a retry, so they cannot be
        // pressed again while a send is starting.
        _statusLabel.Visible = false;
        _actionButton.Visible = false;

        string body = BuildPostBody(message, _nameInput.Text.Trim());
        // The state changes to Sending only when the request actually started. Offline, no server
        // and could-not-start results leave it Ready so the player can retry.
        var result = SendForTest != null ? SendForTest(body) : FeedbackPost.Begin(_http, body);
        switch (result)
        {
            case FeedbackPost.StartResult.Offline:
                ShowOfflineNotice();
                break;
            case FeedbackPost.StartResult.NoServer:
                ShowFailure("this build has no server set up.");
                break;
            case FeedbackPost.StartResult.CouldNotStart:
                ShowFailure("couldn't start sending.");
                break;
            default:
                SetSend(SendState.Sending);
                break;
        }
    }

    // The one place the send state changes, so the offset is reapplied with it.
    void SetSend(SendState state)
    {
        _send = state;
        ApplyOffset();
    }

    internal string BuildPostBody(string message, string senderName)
    {
        var net = NetworkService.Instance;
        // The account name is attached only when signed in; otherwise it is the empty string.
        string player = net is { IsAuthenticated: true } ? net.Username : "";
        return FeedbackPost.Form(
            ("kind", Kind),
            ("message", message),
            ("t", _openedMs.ToString()),
            ("source", "game"),
            ("version", CrashReport.VersionWithBuild),
            ("platform", OS.GetName()),
            ("player", player),
            ("name", senderName),
            ("context", BuildContext()));
    }

    /// <summary>
    /// The game state sent with the post: how far along they are, the screen and window size, and
    /// any level context the caller gave. Free of UI so a test can read it.
    /// </summary>
    internal string BuildContext()
    {
        var level = Progress.Instance.HighestClearedLevel + 1;
        var stars = LeagueProgress.PlayerScore;
        var coins = Progress.Instance.Coins;
        var mode = UserSettings.Instance.SelectedRunMode.ToString();
        var league = LeagueProgress.Instance.CurrentTier.ToString();
        // Newlines become " | " so the context stays on one line in the post.
        var levels = LevelContext.Length > 0 ? " | " + LevelContext.Replace("\n", " | ") : "";
        return $"Next level {level} · Stars {stars} · Coins {coins} · Mode {mode} · League {league} · {Resolution}{levels}";
    }

    internal void OnPostCompleted(long result, long code, string[] headers, byte[] body)
    {
        // The state returns to Ready before parsing, so any failure leaves the send button usable.
        // ShowPosted then moves it to Sent on success.
        SetSend(SendState.Ready);
        string error = FeedbackPost.ParseReply(result, code, body, out int feedbackNum);
        if (error != null)
        {
            ShowFailure(error);
            return;
        }
        AudioManager.Instance?.PlaySfx("ui_open");
        ShowPosted(feedbackNum);
    }

    internal void ShowFailure(string reason)
    {
        _statusLabel.Text = "Not sent: " + reason + " Your message is kept, tap Try Again to retry.";
        _statusLabel.Visible = true;
        ShowAction("Try Again", OnSendPressed);
    }

    internal void ShowOfflineNotice()
    {
        _statusLabel.Text = "You're offline. Feedback posts to our website board, which needs Online features. Your message is kept.";
        _statusLabel.Visible = true;
        // Turning Online on and sending again goes through the same checks, so a send that still
        // fails shows its own notice or failure.
        ShowAction("Go Online & Send", GoOnlineAndSend);
    }

    /// <summary>
    /// Turns Online on, then sends what's here.
    /// </summary>
    internal void GoOnlineAndSend()
    {
        UserSettings.Instance.SetOnlineEnabled(true);
        OnSendPressed();
    }

    internal void ShowPosted(int num)
    {
        _statusLabel.Text = $"Thanks! Posted as #{num}.";
        _statusLabel.Visible = true;
        ShowAction("See It On The Board", () => OS.ShellOpen("https://feedback-board.example/feedback"));
        // Sent makes ActionReady false, which blocks a duplicate post. It also makes SaveDraft
        // discard the text on close.
        SetSend(SendState.Sent);
        // Only a draft for this reply target is cleared, the same rule as in SaveDraft.
        if (_draft?.ReplyTo == ReplyTo)
        {
            _draft = null;
        }
    }

    /// <summary>
    /// Shows the action button and brings it into view after layout has settled, so a button
    /// revealed just below the visible area doesn't need a manual scroll.
    /// </summary>
    void ShowAction(string text, Action handler)
    {
        _actionButton.Text = text;
        _actionHandler = handler;
        _actionButton.Visible = true;
        // Deferring needs the tree. When the node is not in the tree the button is still shown,
        // but it is not scrolled into view.
        if (IsInsideTree())
        {
            Callable.From(() =>
            {
                // The callback runs a frame later, by which time the drawer may have been freed.
                if (IsInstanceValid(_scroll) && IsInstanceValid(_actionButton))
                {
                    _scroll.EnsureControlVisible(_actionButton);
                }
            }).CallDeferred();
        }
    }

    sealed record Draft(string ReplyTo, string Name, string Message, string Kind);

    enum SendState { Ready, Sending, Sent }

    sealed partial class HeadCanvas : Control
    {
        public HeadCanvas()
        {
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public override void _EnterTree()
        {
            RouteStyle.PaletteChanged += QueueRedraw;
        }

        public override void _ExitTree()
        {
            RouteStyle.PaletteChanged -= QueueRedraw;
        }

        public override void _Draw()
        {
            // Centred over the drawer's width.
            var titleSize = UiType.Bold.GetStringSize(Title, HorizontalAlignment.Left, -1, BottomDrawer.TitleSize);
            DrawString(UiType.Bold, new Vector2((Size.X - titleSize.X) / 2f, 50), Title,
                HorizontalAlignment.Left, -1, BottomDrawer.TitleSize, RouteStyle.TextDark);
        }
    }
}
