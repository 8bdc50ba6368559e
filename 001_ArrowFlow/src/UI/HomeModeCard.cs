using System;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// A single tappable mode tile on the Home menu. It lifts 10px and swells on hover, and at rest it plays an idle
/// float with a slight tilt. The pointer lift sits on top of the idle motion. Reduced Motion freezes only the idle
/// and keeps the interaction presses. A press insets the card. An available mode navigates; any other state shows
/// a toast instead.
/// <para>
/// The visual is a <see cref="HomeModeCardVisual"/> child node rather than a <c>_Draw</c> override, and every
/// behavioural signal stays a plain C# event.
/// </para>
/// </summary>
public partial class HomeModeCard : Control
{
    /// <summary>Fired when the "i" info button in the card's corner is pressed.</summary>
    public Action InfoRequested;

    /// <summary>Radius of the "i" button in the card's corner, giving a 32px hit target.</summary>
    internal const float InfoIconRadius = 16f;
    internal const float InfoIconMargin = 14f;
    private Button _infoBtn;

    /// <summary>Fired when the footer band of an available card is pressed. The invisible footer button over the
    /// bottom of the card is only created when this is set before the card is ready. Pressing the footer of a card
    /// in any other state goes through <see cref="Activate"/> instead.</summary>
    public Action FooterPressed;
    private Button _footerBtn;

    /// <summary>Asks the owning row to scroll this card into view when it gains focus.</summary>
    public Action<HomeModeCard> RequestScrollIntoView;

    /// <summary>Fires on a completed press of an actionable card.</summary>
    public Action Activated;

    /// <summary>Set true by a scroll row while a drag is in progress so cards don't hover-lift or press in.</summary>
    public static bool RowDragging;

    /// <summary>True while the pointer is over a card, process-wide: set when the pointer enters a card and cleared
    /// when it leaves one.</summary>
    public static bool AnyHovered;

    private HomeModeCardVisual _visual;
    private bool _hovered;
    private bool _pointerDown;

    /// <summary>Eased hover amount: the rest → hover colour crossfade, plus the 10px lift and 1.03× swell.</summary>
    private float _hoverAmount;

    /// <summary>Eased press amount, for the inset press.</summary>
    private float _pressAmount;

    /// <summary>Seconds into the current resting-float cycle.</summary>
    private float _floatT;
    private float _floatAmplitude;
    private float _cycleSec;
    private float _phase;
    private float _tiltPhase;

    /// <summary>Seconds the press celebration takes to play out.</summary>
    private const float CelebrateSec = 1.8f;

    /// <summary>Seconds into the press celebration, or -1 when idle. Purely cosmetic: the tap still navigates the
    /// instant the press lands.</summary>
    private float _celebrateT = -1f;

    internal const string PreparingLabel = "Preparing…";

    public string Title { get; set; } = "";

    public string FooterLabel { get; set; } = "";

    public string IconName { get; set; } = "";

    public Color TopColor { get; set; } = RouteStyle.CardGoldTop;

    public Color BottomColor { get; set; } = RouteStyle.CardGoldBottom;

    public string CornerLabel { get; set; } = "";

    public string CornerIconName { get; set; } = "";

    /// <summary>The card's availability state; drives the visual and the tooltip.</summary>
    public HomeModeCardState State { get; set; }

    /// <summary>Shows the "i" info button in the card's corner.</summary>
    public bool ShowInfoIcon { get; set; }

    /// <summary>Passed to the visual to keep the footer band shown. See <see cref="FooterBandHeight"/>.</summary>
    public bool AlwaysShowFooter { get; set; }

    /// <summary>The footer-band height: a heading line plus 36px.</summary>
    private static float FooterBandHeight => UiType.Bold.GetHeight(UiType.Heading) + 36f;

    /// <summary>Stands in for the footer button's press in tests. Produces the same outcome as pressing it.</summary>
    internal void PressFooterForTest() => OnFooterPressed();

    private void OnFooterPressed()
    {
        // An available card hands the footer tap to its owner.
        if (State == HomeModeCardState.Available)
        {
            FooterPressed?.Invoke();
            return;
        }
        // A Done/locked/coming-soon card keeps its communicative toast in this band.
        Activate();
    }

    /// <summary>The footer press target: an invisible button spanning the card's width, ending 12px above the
    /// card's bottom.</summary>
    private void PlaceFooterButton()
    {
        // This guards against the resize hook running when no footer button was created.
        if (_footerBtn == null) return;
        float bottom = Size.Y - 12f;
        // The band ends 12px above the card's bottom, and its height is a heading line plus 36px.
        _footerBtn.Position = new Vector2(0f, bottom - FooterBandHeight);
        _footerBtn.Size = new Vector2(Size.X, FooterBandHeight);
    }

    /// <summary>Shows the notification dot on the visual.</summary>
    public bool ShowNotificationDot { get; set; }

    /// <summary>Optional per-mode background passed to the visual. Null keeps the plain tinted panel.</summary>
    public Texture2D BackgroundTexture { get; set; }

    public override void _Ready()
    {
        // Pass lets pointer events continue on to the parent scroll row, so a drag that starts on
        // a card can still scroll the row.
        MouseFilter = MouseFilterEnum.Pass;
        FocusMode = FocusModeEnum.All; // gamepad / keyboard reachability
        TooltipText = BuildTooltip();

        _visual = new HomeModeCardVisual
        {
            Title = Title,
            FooterLabel = FooterLabel,
            IconName = IconName,
            State = State,
            TopColor = TopColor,
            BottomColor = BottomColor,
            BackgroundTexture = BackgroundTexture,
            CornerLabel = CornerLabel,
            CornerIconName = CornerIconName,
            ShowInfoIcon = ShowInfoIcon,
            AlwaysShowFooter = AlwaysShowFooter,
            ShowNotificationDot = ShowNotificationDot,
            MouseFilter = MouseFilterEnum.Ignore, // input handled here
        };
        AddChild(_visual);
        Resized += SyncVisualTransform;
        SyncVisualTransform();

        // ShowInfoIcon is read once here. Turning it on later through Refresh changes only the
        // visual and adds no hit target.
        if (ShowInfoIcon)
        {
            // The "i" hit target over the visual's info disc, so the click goes to the button before the card sees it.
            _infoBtn = MakeInvisibleButton("InfoBtn");
            _infoBtn.Pressed += () => InfoRequested?.Invoke();
            Resized += PlaceInfoButton;
            PlaceInfoButton();
        }
        // The footer button is only built if a handler is present at ready time. Assigning
        // FooterPressed later adds no button.
        if (FooterPressed != null)
        {
            _footerBtn = MakeInvisibleButton("FooterBtn");
            _footerBtn.Pressed += OnFooterPressed;
            Resized += PlaceFooterButton;
            PlaceFooterButton();
        }

        // Idle float: 3–6px amplitude, 2.5–4.5 s period, random phase.
        _floatAmplitude = (float)GD.RandRange(3.0, 6.0);
        _cycleSec = (float)GD.RandRange(2.5, 4.5);
        _phase = GD.Randf();
        _tiltPhase = GD.Randf() * Mathf.Tau;

        // The static flag is shared by all cards.
        MouseEntered += () => { _hovered = true; AnyHovered = true; };
        // This clears the shared flag whenever any card is left, even if the pointer has already
        // entered another card. The flag therefore reflects the most recent enter or exit event.
        MouseExited += () => { _hovered = false; AnyHovered = false; };
        FocusEntered += () => RequestScrollIntoView?.Invoke(this);
    }

    /// <summary>Re-reads the bound model fields into the visual (called by the owner when state/progress changes).</summary>
    public void Refresh()
    {
        // Calls made before _Ready are skipped. _Ready copies the same fields when it builds the
        // visual.
        if (_visual == null) return;
        _visual.Title = Title;
        _visual.FooterLabel = FooterLabel;
        _visual.IconName = IconName;
        _visual.State = State;
        _visual.TopColor = TopColor;
        _visual.BottomColor = BottomColor;
        _visual.BackgroundTexture = BackgroundTexture;
        _visual.CornerLabel = CornerLabel;
        _visual.CornerIconName = CornerIconName;
        _visual.ShowInfoIcon = ShowInfoIcon;
        _visual.AlwaysShowFooter = AlwaysShowFooter;
        _visual.ShowNotificationDot = ShowNotificationDot;
        TooltipText = BuildTooltip();
        _visual.QueueRedraw();
    }

    /// <summary>Keeps the (unscaled) visual the card's width and 32px shorter than the card, with its scale/rotation
    /// pivot at its centre, so the idle tilt and the hover/press scale and float all swell and rock in place.</summary>
    private void SyncVisualTransform()
    {
        // The height minus 20 and minus 12 goes with the 20px resting y-offset set in _Process and
        // the 12px footer gap used by PlaceFooterButton.
        _visual.Size = new Vector2(Size.X, Size.Y - 20f - 12f);
        // The pivot has to follow the size on every resize. Otherwise the scale and the tilt swing
        // around the top-left corner rather than the centre.
        _visual.PivotOffset = _visual.Size / 2f;
    }

    /// <summary>The "i" button's rest centre — <see cref="PlaceInfoButton"/> sizes the button around it.</summary>
    private Vector2 InfoIconCenter => new(Size.X - InfoIconMargin - InfoIconRadius, 50f);

    private void PlaceInfoButton()
    {
        if (_infoBtn == null) return;
        // 32px hit target, centred on the disc.
        var center = InfoIconCenter;
        // The button's top-left is one radius up and left of the centre, and its size is twice the
        // radius. That gives a 32×32 square centred on the disc.
        _infoBtn.Position = center - new Vector2(InfoIconRadius, InfoIconRadius);
        _infoBtn.Size = new Vector2(InfoIconRadius, InfoIconRadius) * 2f;
    }

    private Button MakeInvisibleButton(string name)
    {
        // The button is added after the visual, so it sits above it in draw and input order and
        // receives the click first.
        var btn = new Button { Name = name };
        // Kill every visual state of the button so it stays invisible at rest, hover and pressed — the visual's
        // disc/band, and the card's lift, cover up for it.
        var empty = new StyleBoxEmpty();
        btn.AddThemeStyleboxOverride("normal", empty);
        btn.AddThemeStyleboxOverride("hover", empty);
        btn.AddThemeStyleboxOverride("pressed", empty);
        btn.AddThemeStyleboxOverride("focus", empty);
        AddChild(btn);
        return btn;
    }

    private string BuildTooltip() => State switch
    {
        HomeModeCardState.Locked => $"{Title} — {FooterLabel}, locked",
        HomeModeCardState.ComingSoon => $"{Title} — coming soon",
        HomeModeCardState.Done => $"Next Daily in {FooterLabel}",
        _ => Title,
    };

    /// <summary>Driven by the row from raw pointer state (press and drag alike) so a card springs back even on an
    /// end-of-drag, where the pointer has already left the row. Cosmetic only — activation stays on this card's own
    /// Activated event.</summary>
    public void SetPointerDown(bool down) => _pointerDown = down;

    /// <summary>Shows the visual's busy overlay.</summary>
    public bool Preparing { get; set; }

    /// <summary>True while the press celebration is still playing (see <see cref="Celebrate"/>).</summary>
    internal bool IsCelebrating => _celebrateT >= 0f;

    /// <summary>Kicks the press celebration, rendered by <see cref="HomeModeCardVisual"/>. Cosmetic by design: route
    /// navigation is driven by <see cref="Activated"/> and never waits on this.</summary>
    public void Celebrate() => _celebrateT = 0f;

    /// <summary>An available card fires its route; any other state toasts its tooltip text, so a tap always answers.</summary>
    public void Activate()
    {
        if (State == HomeModeCardState.Available)
        {
            Activated?.Invoke();
            return;
        }

        // A non-available card shows the same text as its tooltip, so the toast and the hover text
        // always agree.
        InfoToast.Show(BuildTooltip(), "");
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Only keyboard or gamepad accept is handled here. Pointer taps reach Activated through
        // the row or through the child buttons.
        if (@event.IsActionPressed("ui_accept")) Activate();
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;

        // Eased hover feedback: rest -> hover crossfade, up-10px lift, 1.03x swell. Scroll rows set
        // RowDragging during a drag so a passing pointer doesn't hover-lift; focus still counts.
        bool hovering = !RowDragging && (_hovered || HasFocus());
        // MoveToward with a step of dt / 0.15 takes the hover amount from 0 to 1 in 0.15 s
        // whatever the frame rate. The press below uses dt / 0.09, so it eases in over 0.09 s.
        _hoverAmount = Mathf.MoveToward(_hoverAmount, hovering ? 1f : 0f, dt / 0.15f);
        _pressAmount = Mathf.MoveToward(_pressAmount, _pointerDown && !RowDragging ? 1f : 0f, dt / 0.09f);

        // Resting idle: 3–6px float, 2.5–4.5 s cycle, gently out of phase, slight tilt. Additive
        // on top of the hover lift; Reduced Motion freezes it while the interactions above still play.
        float floatY = 0f, tilt = 0f;
        if (!MotionSettings.ReducedMotion)
        {
            // _floatT only advances while motion is allowed, so turning Reduced Motion off picks
            // up the float where it froze.
            _floatT += dt;
            // The phase is a fraction of a cycle from 0 to 1, added before the multiply by Tau.
            // For example, with a 4 s cycle and a 0.25 phase, w starts at a quarter turn.
            float w = (_floatT / _cycleSec + _phase) * Mathf.Tau;
            // The sign is negated because screen y grows downward, so a positive sine lifts the
            // card.
            floatY = -Mathf.Sin(w) * _floatAmplitude;
            // Running the tilt at 0.77 times the float rate, with its own random phase, keeps the
            // rocking out of step with the bob. The peak tilt is ±1.5 degrees.
            tilt = Mathf.Sin(w * 0.77f + _tiltPhase) * 1.5f;
        }

        float lift = -10f * _hoverAmount;
        // Hover adds up to +0.03 and a press takes away up to 0.03. Fully hovered and fully
        // pressed comes to 1.03 - 0.03 = 1.0, and a press with no hover gives 0.97.
        float scale = 1f + (1.03f - 1f) * _hoverAmount - (1f - 0.97f) * _pressAmount;
        // The 20px top offset matches the 20px taken off the visual's height in
        // SyncVisualTransform. Together with the 12px taken off the bottom, this leaves room for
        // the 10px hover lift plus the up-to-6px float without the visual leaving the card.
        _visual.Position = new Vector2(0f, 20f + floatY + lift);
        _visual.Rotation = Mathf.DegToRad(tilt);
        _visual.Scale = Vector2.One * scale; // pivot = visual centre → swells & insets in place
        _visual.HoverAmount = _hoverAmount;

        if (_celebrateT >= 0f)
        {
            _celebrateT += dt;
            // Going back to -1 ends the celebration, and IsCelebrating becomes false. A new
            // Celebrate call restarts it from 0 at any point.
            if (_celebrateT >= CelebrateSec) _celebrateT = -1f; // run once per tap
        }
        // The visual receives a 0–1 progress value, or -1 when no celebration is running.
        _visual.CelebrateT = _celebrateT < 0f ? -1f : _celebrateT / CelebrateSec;
        _visual.Preparing = Preparing;
        _visual.QueueRedraw();
    }
}
