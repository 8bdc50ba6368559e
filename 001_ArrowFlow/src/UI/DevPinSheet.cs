/*
 * Collects a digits-only PIN in a bottom drawer and hands it to DevCommander.Unlock. The field
 * stays locked until OnFrame sees Kp0 released, then it is cleared and focused. Each edit strips
 * non-digits, and Submit locks the sheet while the check runs. The callback either dismisses the
 * drawer or shows the refusal and reopens the field. DevPinBody paints the title, hint and status
 * around the LineEdit.
 */
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The dev mode drawer: a masked, digits-only PIN entry. The PIN is checked by
/// DevCommander.Unlock; on success the drawer closes, otherwise the refusal
/// message is shown and the field is cleared for another try.
/// </summary>
public partial class DevPinSheet : BottomDrawer
{
    /// <summary>
    /// Internal so DevPinBody can draw the same title and hint strings.
    /// </summary>
    internal const string Title = "Dev mode";
    internal const string Hint = "Enter the dev PIN.";
    internal const string UnlockLabel = "Unlock";

    /// <summary>
    /// The field spans 120 to 216 in body coordinates, between the hint baseline at 96 and the
    /// status baseline at 266.
    /// </summary>
    private const float InputTop = 120f;
    private const float InputH = 96f;
    /// Title + hint + input + gap + action - the no-scroll fit height.
    private const float FitHeight = 284f;

    private LineEdit _input;
    private DevPinBody _body;
    /// Waiting for Kp0 to lift before the field may take text.
    private bool _waitRelease = true;
    /// <summary>
    /// True only while an Unlock call is pending. It blocks ActionReady and CanDismiss, so the
    /// sheet can be neither resubmitted nor closed mid-check.
    /// </summary>
    private bool _busy;

    internal LineEdit Input => _input;
    internal string StatusText => _body.Status;

    protected override string ActionLabel => UnlockLabel;
    protected override string ActionName => "UnlockBtn";
    protected override bool ActionReady =>
        !_busy && _input != null && DevCommander.PinFormatOk(_input.Text);
    protected override bool CanDismiss => !_busy;
    protected override float FitContentHeight => FitHeight;

    protected override void BuildContent()
    {
        Name = "DevPinSheet";

        _body = new DevPinBody { Name = "Body" };
        AddChild(_body);

        // Editable starts false so nothing typed while Kp0 is still held lands in the field;
        // OnFrame unlocks it.
        _input = new LineEdit
        {
            Name = "DevPinInput",
            Alignment = HorizontalAlignment.Center,
            Secret = true,
            MaxLength = 16,
            Editable = false,
            VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.Number,
        };
        _input.AddThemeFontOverride("font", UiType.Bold);
        _input.AddThemeFontSizeOverride("font_size", UiType.Display);
        _input.AddThemeColorOverride("font_color", RouteStyle.TextDark);
        _input.AddThemeColorOverride("font_uneditable_color", RouteStyle.TextDark);
        _input.AddThemeColorOverride("caret_color", RouteStyle.TextDark);
        var box = new StyleBoxFlat { BgColor = RouteStyle.PanelInset };
        box.SetCornerRadiusAll(24);
        box.SetContentMarginAll(8);
        _input.AddThemeStyleboxOverride("normal", box);
        // One stylebox for normal, focus and read_only keeps the field looking the same whether
        // locked or editable.
        _input.AddThemeStyleboxOverride("focus", box);
        _input.AddThemeStyleboxOverride("read_only", box);
        _input.TextChanged += OnTextChanged;
        // Pressing Enter follows the same guarded path as the Unlock button.
        _input.TextSubmitted += _ => Submit();
        AddChild(_input);
    }

    protected override void ApplyLayout()
    {
        _body.Size = new Vector2(ContentWidth, FitHeight);
        _input.Size = new Vector2(ContentWidth, InputH);
    }

    protected override void MoveContent(float top)
    {
        // Body and input share the origin top + 48, so InputTop is measured in the body's own
        // coordinates.
        _body.Position = new Vector2(40f, top + 48f);
        _input.Position = new Vector2(40f, top + 48f + InputTop);
    }

    protected override void OnFrame(double delta)
    {
        // Kp0 (the trigger) must be lifted before the field takes text.
        if (!_waitRelease || DevCommander.Kp0Held())
        {
            return;
        }
        // _waitRelease is never set back, so this unlock runs once per sheet; Clear drops anything
        // entered before it.
        _waitRelease = false;
        _input.Clear();
        _input.Editable = true;
        _input.GrabFocus();
    }

    private void OnTextChanged(string text)
    {
        // Keeps only ASCII digits, e.g. "12a4" becomes "124" with the caret at column 3. Text is
        // rewritten only when something was removed.
        var digits = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (c is >= '0' and <= '9')
            {
                digits.Append(c);
            }
        }
        if (digits.Length != text.Length)
        {
            _input.Text = digits.ToString();
            _input.CaretColumn = digits.Length;
        }
        // ApplyOffset follows each change that can flip ActionReady.
        ApplyOffset();
    }

    protected override void OnAction() => Submit();

    /// The shared Unlock verb: readiness guards, then the PIN check.
    internal void Submit()
    {
        // Rejects taps while a check is pending, PINs failing PinFormatOk, and calls after
        // dismissal.
        if (!ActionReady || Dismissed)
        {
            return;
        }
        _busy = true;
        _input.Editable = false;
        ApplyOffset();
        DevCommander.Unlock(_input.Text, (ok, message) =>
        {
            // The reply may come after this node is freed, so nothing on it is touched then.
            if (!GodotObject.IsInstanceValid(this))
            {
                return;
            }
            _busy = false;
            // Cleared on both outcomes, so a refused PIN must be typed again in full.
            _input.Clear();
            if (ok)
            {
                Dismiss();
            }
            else
            {
                _body.Status = message;
                _input.Editable = true;
                _input.GrabFocus();
                ApplyOffset();
            }
        });
    }
}

/// The PIN sheet's own canvas: the field itself is a LineEdit, this draws the
/// title, the hint and the refusal/status line.
internal sealed partial class DevPinBody : Control
{
    private const float HintBaseline = 96f;
    private const float StatusBaseline = 266f;

    private string _status = "";

    public DevPinBody()
    {
        // Ignore lets clicks fall through to the LineEdit placed over this canvas.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    internal string Status
    {
        get => _status;
        set
        {
            _status = value;
            QueueRedraw();
        }
    }

    public override void _Ready()
    {
        // Text is centred across Size.X, so a resize must repaint.
        Resized += QueueRedraw;
    }

    public override void _Draw()
    {
        BottomDrawer.DrawTitle(this, DevPinSheet.Title, 0f, 0f, Size.X);
        DrawString(UiType.Medium, new Vector2(0f, HintBaseline), DevPinSheet.Hint, HorizontalAlignment.Center,
            Size.X, UiType.Body, RouteStyle.TitleWarm);
        // An empty status draws nothing, so the line appears only once a message is set.
        if (_status.Length > 0)
        {
            DrawString(UiType.Medium, new Vector2(0f, StatusBaseline), _status, HorizontalAlignment.Center,
                Size.X, UiType.Heading, RouteStyle.TextDark);
        }
    }
}
