/*
 * Builds a full-screen credits overlay in code. It adds a transparent back hitbox, then a scroll
 * container with horizontal scrolling disabled that holds a BBCode rich-text label. The scroll
 * area is re-laid out on every resize, and the text color refreshes whenever the route palette
 * changes until the node leaves the tree. Closing by the hitbox or by Escape plays a sound,
 * optionally re-shows the fixed wordmark hidden in _Ready, and frees the node.
 */
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

// Full-screen credits — info-screen pattern, like OptionsScreen but scrolling.
public partial class CreditsScreen : Control
{
	/// <summary>
	/// Close re-shows the wordmark hidden in _Ready only while this stays true.
	/// </summary>
	public bool RestoreWordmarkOnClose { get; set; } = true;
	private const float MarginX = 48;
	private const float HeaderCenterY = 69.5f;
	/// <summary>
	/// The scroll area spans from 150 px down to 32 px above the bottom, so a 1080-high screen
	/// gives 1080 - 150 - 32 = 898 px of scroll height.
	/// </summary>
	private const float BodyTop = 150;   // header stack + gap
	private const float BodyBottom = 32;

	private ScrollContainer _scroll = null!;
	private RichTextLabel _body = null!;

	internal const string BodyText =
		"[b]arrowVON[/b]\r\n\r\n" +
		"Game by Melvalor.\r\n\r\n" +
		"[b]Fonts[/b]\r\n\r\nInter and Caveat — SIL Open Font License 1.1.\r\n\r\n" +
		"[b]Icons[/b]\r\n\r\n" +
		"Tabler Icons — MIT License. © Paweł Kuna.\r\n" +
		"Star icon (win card) — icon-icons.com, star flat #105977.\r\n" +
		"Crown (Day 7 reward) — Fluent Emoji 3D, MIT License. © Microsoft Corporation.\r\n" +
		"Chess pieces (Pawn to King, alternate sets) — Font Awesome Free, CC BY 4.0 © Fonticons, Inc.; Cburnett set © Colin M.L. Burnett, BSD License.\r\n" +
		"Flags: flag-icons by Panayiotis Lipiridis — MIT License.\r\n" +
		"QR codes: QR Code generator by Project Nayuki (.NET port by Manuel Bleichenbacher) — MIT License.\r\n\r\n" +
		"[b]Music[/b]\r\n\r\n" +
		"[i]Dreadmarch (OST)[/i] by Haboon — used with permission.\r\n\r\n" +
		"Main Theme, Mudwall Keep — arrowVON originals.\r\n" +
		"S&C 2 — Pete Frogs.\r\n" +
		"Ambient, Night — Ambient Pack.\r\n\r\n" +
		"[b]Sound effects[/b]\r\n\r\nProcedurally generated.\r\n\r\n" +
		"[b]Voice call-outs[/b]\r\n\r\nEagle Eye voice call-outs: Melvalor & friends.";

	public override void _Ready()
	{
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		// Stop keeps clicks from falling through to controls under the overlay.
		MouseFilter = MouseFilterEnum.Stop;
		SceneTransition.Instance.HideFixedWordmark(this);

		// The left column is back-button territory — a transparent hitbox,
		// nothing painted.
		var back = new Button
		{
			Position = TopBar.BackHitRect(0).Position,
			Size = TopBar.BackHitRect(0).Size,
		};
		// One empty style box is shared by all four states, so the button paints nothing but still
		// receives presses.
		var clear = new StyleBoxEmpty();
		back.AddThemeStyleboxOverride("normal", clear);
		back.AddThemeStyleboxOverride("hover", clear);
		back.AddThemeStyleboxOverride("pressed", clear);
		back.AddThemeStyleboxOverride("focus", clear);
		back.Pressed += Close;
		AddChild(back);

		_scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		AddChild(_scroll);

		// FitContent lets the label grow to its full text height so the ScrollContainer does the
		// scrolling; Ignore lets wheel and drag input reach the container.
		_body = new RichTextLabel
		{
			BbcodeEnabled = true,
			FitContent = true,
			ScrollActive = false,
			MouseFilter = MouseFilterEnum.Ignore,
			Text = BodyText,
		};
		_body.AddThemeFontOverride("normal_font", UiType.Medium);
		_body.AddThemeFontOverride("bold_font", UiType.SemiBold);
		_body.AddThemeFontSizeOverride("normal_font_size", UiType.Body);
		_body.AddThemeFontSizeOverride("bold_font_size", UiType.Heading);
		_scroll.AddChild(_body);

		Resized += PositionScroll;
		// Run once now; if the size is still zero, the guard returns and a later Resized finishes
		// the layout.
		PositionScroll();
		RouteStyle.PaletteChanged += ApplyTheme;
		ApplyTheme();
		QueueRedraw();
	}

	/// <summary>
	/// Unsubscribing stops the palette event from calling into a freed screen.
	/// </summary>
	public override void _ExitTree() => RouteStyle.PaletteChanged -= ApplyTheme;

	private void PositionScroll()
	{
		if (Size.X <= 0)
		{
			return; // no size before layout — Resized re-runs this
		}
		_scroll.Position = new Vector2(MarginX, BodyTop);
		// With a width of 1920, the scroll width is 1920 - 96 = 1824.
		_scroll.Size = new Vector2(Size.X - MarginX * 2, Size.Y - BodyTop - BodyBottom);
		// Pinning the label's minimum width to the scroll width makes the text wrap there, since
		// horizontal scrolling is off.
		_body.CustomMinimumSize = new Vector2(_scroll.Size.X, 0);
	}

	private void ApplyTheme()
	{
		_body.AddThemeColorOverride("default_color", RouteStyle.TextDark);
		QueueRedraw();
	}

	private void Close()
	{
		AudioManager.Instance?.PlaySfx("ui_open");
		if (RestoreWordmarkOnClose)
		{
			SceneTransition.Instance.ShowFixedWordmark();
		}
		QueueFree();
	}

	public override void _UnhandledKeyInput(InputEvent @event)
	{
		if (@event is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.Escape)
		{
			Close();
			// Marking Escape handled keeps it from reaching other handlers after this screen
			// closes.
			GetViewport().SetInputAsHandled();
		}
	}

	public override void _Draw()
	{
		DrawRect(new Rect2(Vector2.Zero, Size), RouteStyle.Background);
		TopBar.DrawRowIcon(this, "arrow-back-up", new Vector2(72, HeaderCenterY), RouteStyle.TitleWarm);
		TopBar.DrawRowTitle(this, "Credits", Size.X);
	}
}
