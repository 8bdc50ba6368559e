using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// In-engine replacement for the HTML mockup's native <c>&lt;select&gt;</c>.
/// Clicking the Theme chip spawns a full-screen scrim + a settings card,
/// anchored under the chip the same way the mockup's
/// <c>.settings-card</c> is anchored absolutely under its trigger button.
/// </summary>
public partial class ThemeDropdown : Control
{
	// Wide enough for the "Dark Mode" row without clipping
	private static readonly float CardWidth = ThemeDropdownCard.ComputeWidth();
	private const float CardHeight = 204f; // dark-mode row (96) + arrow-speed row (108)
	private const float TopBarMarginX = 24f;  // matches TopBar's offset on left/right
	private const float TopBarRowCenterY = 69.5f; // matches TopBar's title-row center line
	private const float GapBelowTopBarPx = 18f;

	private ThemeDropdownCard _card;

	/// <summary>
	/// The single popup shared by every chip; Toggle reads it to decide between opening and
	/// closing.
	/// </summary>
	private static ThemeDropdown _open;

	public override void _Ready()
	{
		Name = nameof(ThemeDropdown);
		// Fill the whole screen so the scrim can catch any click that
		// misses the floating panel
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

		var scrim = new Button
		{
			Name = "Scrim",
		};
		// One empty style for every state keeps the full-screen button invisible while it still
		// takes clicks.
		var clearStyle = new StyleBoxEmpty();
		scrim.AddThemeStyleboxOverride("normal", clearStyle);
		scrim.AddThemeStyleboxOverride("hover", clearStyle);
		scrim.AddThemeStyleboxOverride("pressed", clearStyle);
		scrim.AddThemeStyleboxOverride("focus", clearStyle);
		scrim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		scrim.Pressed += Close;
		AddChild(scrim);

		// Card is spawned as a child of this dropdown so that freeing the
		// dropdown on close takes the card with it
		_card = new ThemeDropdownCard();
		// Toggling closes with QueueFree directly, skipping Close, so the sound only plays once,
		// from the card's own press handler.
		_card.Toggled += QueueFree;
		AddChild(_card);

		Resized += PositionCard;

		PositionCard();
		// Re-position once sizes have settled in case the parent's size
		// wasn't ready when we were added (_Ready fires during the add).
		Callable.From(PositionCard).CallDeferred();
	}

	private void PositionCard()
	{
		// Right edge of the TopBar row (its right margin)
		float right = Size.X - TopBarMarginX;
		// The chip is 88px wide and ends 25px in from the right margin;
		// the card is centered on the chip's left edge
		float chipLeftX = right - 25f - 88f;

		_card.Position = new Vector2(
			chipLeftX - CardWidth / 2f,
			TopBarRowCenterY + GapBelowTopBarPx + 28f
		);
		_card.Size = new Vector2(CardWidth, CardHeight);
	}

	private void Close()
	{
		AudioManager.Instance?.PlaySfx("ui_open");
		QueueFree();
	}

	// ESC closes the popup
	public override void _UnhandledKeyInput(InputEvent @event)
	{
		// Echo repeats from a held Escape are ignored so a single press can't close the popup and
		// then reach whatever handles Escape underneath.
		if (@event is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.Escape)
		{
			Close();
			// Marks Escape consumed so other unhandled-key handlers don't also react to it.
			GetViewport().SetInputAsHandled();
		}
	}

	/// <summary>
	/// Opens the dropdown under the chip, or closes it again when it's
	/// already open.
	/// </summary>
	public static void Toggle(Node parent)
	{
		// _open is never cleared on close, so IsInstanceValid is what tells a freed popup from a
		// live one; a second press on the chip closes instead of stacking another.
		if (_open != null && GodotObject.IsInstanceValid(_open))
		{
			_open.Close();
			return;
		}

		_open = new ThemeDropdown();
		parent.AddChild(_open);
	}
}

/// <summary>
/// The styled card itself - kept separate from the scrim/close-on-click
/// layout in <see cref="ThemeDropdown"/>. Holds the dark mode row and the
/// arrow-speed control below it.
/// </summary>
internal sealed partial class ThemeDropdownCard : Control
{
	/// <summary>
	/// Raised after dark mode is toggled so <see cref="ThemeDropdown"/> can close.
	/// </summary>
	public System.Action Toggled;

	/// <summary>
	/// Column width from Dark Mode label + gap + toggle + padding (290px minimum).
	/// Matches mockup: .settings-card width so "Dark Mode" fits on one line.
	/// </summary>
	public static float ComputeWidth()
	{
		// Measured with the same font and size 26 used in _Draw, so the computed width matches the
		// drawn label.
		float labelW = UiType.SemiBold.GetStringSize(Label, HorizontalAlignment.Left, -1,
			26).X;

		// Example: a 100px label gives 20 + 100 + 30 + 64 + 20 = 234, which is raised to the 290
		// minimum.
		return Mathf.Max(RowPadX + labelW + GapAfterLabelPx + ToggleW + RowPadX, MinCardWidth);
	}

	private const string Label = "Dark Mode";

	public const float DarkRowHeight = 96f;
	private const float MinCardWidth = 290f;
	private const float CardRadius = 20f;
	private const float RowPadX = 20f; // kept as a small readability pad inside the popup
	private const float ToggleW = 64f;
	private const float ToggleH = 36f;
	private const float GapAfterLabelPx = 30f;

	public override void _Ready()
	{
		// Swallow clicks on the card so they don't fall through to the
		// scrim behind it and close the popup.
		MouseFilter = MouseFilterEnum.Stop;

		// Clicking anywhere on the dark band toggles dark mode without
		// needing pixel-perfect aim at the 64x36 toggle.
		var btn = new Button
		{
			Name = "ToggleBtn",
		};
		var clearStyle = new StyleBoxEmpty();
		btn.AddThemeStyleboxOverride("normal", clearStyle);
		btn.AddThemeStyleboxOverride("hover", clearStyle);
		btn.AddThemeStyleboxOverride("pressed", clearStyle);
		btn.AddThemeStyleboxOverride("focus", clearStyle);
		// Covers only the top 96px dark-mode band, leaving the arrow-speed row below free to take
		// its own input.
		btn.SetAnchorsAndOffsetsPreset(LayoutPreset.TopWide);
		btn.OffsetBottom = DarkRowHeight;
		btn.Pressed += OnPressed;
		AddChild(btn);

		var arrowSpeed = new ArrowSpeedControl
		{
			Name = "ArrowSpeed",
		};
		arrowSpeed.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomWide);
		// Fills the bottom 108px, which with the 96px dark row adds up to the dropdown's 204px
		// CardHeight.
		arrowSpeed.OffsetTop = -108f;
		AddChild(arrowSpeed);
	}

	private void OnPressed()
	{
		AudioManager.Instance?.PlaySfx("ui_open");
		// The new value is read from RouteStyle, so the palette, the saved setting and the drawn
		// toggle all follow the same state.
		bool dark = !RouteStyle.IsDark;
		RouteStyle.ApplyPalette(dark);
		UserSettings.Instance.SetDarkModeEnabled(dark);
		Toggled?.Invoke();
	}

	public override void _Draw()
	{
		var full = new Rect2(Vector2.Zero, Size);

		DrawRoundedRect(full, CardRadius, RouteStyle.PanelCream);

		var font = UiType.SemiBold;
		const int fontSize = 26;
		float topRowCenterY = DarkRowHeight / 2f;
		// Centers the text box on the row: the baseline sits half of (ascent - descent) below the
		// row center.
		float textBaselineY = topRowCenterY
			+ (font.GetAscent(fontSize) - font.GetDescent(fontSize)) / 2f;

		DrawString(font, new Vector2(RowPadX, textBaselineY),
			Label,
			HorizontalAlignment.Left, -1, fontSize, RouteStyle.TextDark);

		DrawToggle(RouteStyle.IsDark, new Vector2(
			Size.X - RowPadX - ToggleW, topRowCenterY - ToggleH / 2f));
	}

	/// <summary>True->knob right/orange track; false->knob left/gray track.</summary>
	private void DrawToggle(bool on, Vector2 pos)
	{
		Color track = on ? RouteStyle.AccentOrange : new Color("#AEB4C8");
		DrawRoundedRect(new Rect2(pos, new Vector2(ToggleW, ToggleH)),
			ToggleH / 2f, track);

		// Example: a 36px track gives an 18px half-height, so knob radius 12 and a 6px margin all
		// round.
		float knobR = ToggleH / 2f - 6f;
		float knobX = on
			? pos.X + ToggleW - ToggleH / 2f - 4f
			: pos.X + ToggleH / 2f + 4f;
		DrawCircle(new Vector2(knobX, pos.Y + ToggleH / 2f), knobR,
			RouteStyle.PanelCream);
	}

	private void DrawRoundedRect(Rect2 rect, float radius, Color color)
	{
		var style = new StyleBoxFlat { BgColor = color };
		style.SetCornerRadiusAll((int)radius);
		DrawStyleBox(style, rect);
	}
}
