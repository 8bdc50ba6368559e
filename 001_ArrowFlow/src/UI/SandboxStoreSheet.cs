/*
 * A full-screen modal that stands in for a store purchase sheet: it dims the screen, draws a
 * centered card showing the product name and price, and reports the tester's choice through one of
 * four events. The five Buttons built in _Ready are invisible and only catch input, while _Draw
 * paints their look from each button's position and disabled state. Each outcome goes through
 * Finish, which plays feedback, raises the chosen event and frees the node. The slow-network path
 * disables the buttons, waits, then reports a buy.
 */
using Godot;
using System;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.UI;

/// <summary>
/// Sandbox store simulator — stands in for the store purchase sheet.
/// </summary>
internal sealed partial class SandboxStoreSheet : Control
{
	public event Action? BuyPressed;
	public event Action? CancelPressed;
	public event Action? FailPressed;
	public event Action? PendingPressed;

	private const float CardW = 560f;
	private const float CardH = 460f;
	private const float ButtonH = 56f;
	/// <summary>
	/// Seconds the slow-network path waits before it raises BuyPressed.
	/// </summary>
	private const float SlowNetworkDelaySec = 1.8f;

	private readonly string _productId;
	private readonly string _price;
	private readonly string _productName;

	private Rect2 _cardRect;
	private Button? _buyBtn, _cancelBtn, _failBtn, _pendingBtn, _slowBtn;
	/// <summary>
	/// Set when the slow-network wait starts and never cleared, since the sheet is freed
	/// afterwards; it blocks a second wait and switches the Buy label to "Connecting…".
	/// </summary>
	private bool _busy;

	public SandboxStoreSheet(string productId, string price)
	{
		_productId = productId;
		_price = price;
		// Any id that is not listed, including an empty one, is shown as "500 Coins".
		_productName = productId switch
		{
			"com.melvalor.arrowflow.founder" => "Founder Badge",
			"com.melvalor.arrowflow.flagpack" => "World Flag Pack",
			"com.melvalor.arrowflow.framepack" => "Frame Pack",
			_ => "500 Coins",
		};
	}

	/// <inheritdoc/>
	public override void _Ready()
	{
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		// Stop makes the full-rect overlay take mouse input, so controls behind the sheet cannot
		// be clicked while it is open.
		MouseFilter = MouseFilterEnum.Stop;

		_buyBtn = MakeButton("SandboxBuyBtn", OnBuy);
		_cancelBtn = MakeButton("SandboxCancelBtn", OnCancel);
		_failBtn = MakeButton("SandboxFailBtn", () => Finish(() => FailPressed?.Invoke()));
		_pendingBtn = MakeButton("SandboxPendingBtn", () => Finish(() => PendingPressed?.Invoke()));
		_slowBtn = MakeButton("SandboxSlowNetworkBtn", OnSlowNetwork);

		// Layout and drawing both depend on Size, so both rerun on every resize. If Size is still
		// zero, the direct call below does nothing and layout waits for Resized.
		Resized += PositionButtons;
		Resized += QueueRedraw;
		PositionButtons();
	}

	private Button MakeButton(string name, Action onPressed)
	{
		// Empty styleboxes for every state leave only the button's hit area; _Draw paints its
		// visible shape.
		var b = new Button { Name = name, MouseFilter = MouseFilterEnum.Pass };
		var flat = new StyleBoxEmpty();
		foreach (var state in new[] { "normal", "hover", "pressed", "focus" })
			b.AddThemeStyleboxOverride(state, flat);
		b.Pressed += onPressed;
		AddChild(b);
		return b;
	}

	private void OnBuy() => Finish(() => BuyPressed?.Invoke());
	private void OnCancel() => Finish(() => CancelPressed?.Invoke());

	private async void OnSlowNetwork()
	{
		// A repeated call during the wait returns here and does not start a second timer.
		if (_busy) return;
		_busy = true;
		SetButtonsDisabled(true);
		QueueRedraw();

		await ToSignal(GetTree().CreateTimer(SlowNetworkDelaySec), SceneTreeTimer.SignalName.Timeout);
		// Disabling the buttons does not stop Escape, so the sheet can be cancelled and freed
		// during the wait; this check stops before the freed node is used.
		if (!IsInstanceValid(this))
			return;

		Finish(() => BuyPressed?.Invoke());
	}

	/// <summary>
	/// Feedback plays first, then the event, then QueueFree, so handlers run while the node still
	/// exists.
	/// </summary>
	private void Finish(Action fire)
	{
		HapticFeedback.Selection();
		AudioManager.Instance?.PlaySfx("ui_open");
		fire();
		QueueFree();
	}

	private void SetButtonsDisabled(bool disabled)
	{
		if (_buyBtn != null) _buyBtn.Disabled = disabled;
		if (_cancelBtn != null) _cancelBtn.Disabled = disabled;
		if (_failBtn != null) _failBtn.Disabled = disabled;
		if (_pendingBtn != null) _pendingBtn.Disabled = disabled;
		if (_slowBtn != null) _slowBtn.Disabled = disabled;
	}

	/// <inheritdoc/>
	public override void _UnhandledKeyInput(InputEvent @event)
	{
		// Only a fresh Escape press cancels, not key repeats. Marking the input handled stops
		// other nodes from also reacting to it.
		if (@event is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
		{
			OnCancel();
			GetViewport().SetInputAsHandled();
		}
	}

	private void PositionButtons()
	{
		// Skip layout until the control has a real size.
		if (Size.X <= 0f || Size.Y <= 0f)
			return;

		// The card is centered: in a 1080×1920 viewport it starts at x=(1080−560)/2=260,
		// y=(1920−460)/2=730.
		_cardRect = new Rect2(
			(Size.X - CardW) / 2f,
			(Size.Y - CardH) / 2f,
			CardW,
			CardH);

		// Measured from the card top, Buy sits at 220, Cancel at 288, and the test row at 388. The
		// test row ends at 436, inside the 460 card.
		var y = _cardRect.Position.Y + 220f;
		if (_buyBtn != null)
		{
			_buyBtn.Position = new Vector2(_cardRect.Position.X + 32f, y);
			_buyBtn.Size = new Vector2(CardW - 64f, ButtonH);
			y += ButtonH + 12f;
		}
		if (_cancelBtn != null)
		{
			_cancelBtn.Position = new Vector2(_cardRect.Position.X + 32f, y);
			_cancelBtn.Size = new Vector2(CardW - 64f, ButtonH);
			y += ButtonH + 44f;
		}

		// Three 160-wide buttons with two 8-pixel gaps span 496, which equals CardW−64. They fill
		// the same inset as Buy.
		var testW = 160f;
		if (_failBtn != null)
		{
			_failBtn.Position = new Vector2(_cardRect.Position.X + 32f, y);
			_failBtn.Size = new Vector2(testW, 48f);
		}
		if (_pendingBtn != null)
		{
			// Each test button is placed just right of the one before it.
			_pendingBtn.Position = new Vector2(_failBtn?.Position.X + testW + 8f ?? 0f, y);
			_pendingBtn.Size = new Vector2(testW, 48f);
		}
		if (_slowBtn != null)
		{
			_slowBtn.Position = new Vector2(_pendingBtn?.Position.X + testW + 8f ?? 0f, y);
			_slowBtn.Size = new Vector2(testW, 48f);
		}
	}

	/// <inheritdoc/>
	public override void _Draw()
	{
		// A 55% black scrim dims whatever is behind the card.
		DrawRect(new Rect2(Vector2.Zero, Size), new Color(0f, 0f, 0f, 0.55f));

		var cardStyle = new StyleBoxFlat { BgColor = RouteStyle.PanelCream };
		cardStyle.SetCornerRadiusAll(24);
		DrawStyleBox(cardStyle, _cardRect);

		var cx = _cardRect.Position.X;
		var cy = _cardRect.Position.Y;
		var centerX = cx + CardW / 2f;

		// Sandbox label
		var badgeSize = UiType.SemiBold.GetStringSize("SANDBOX", HorizontalAlignment.Center, fontSize: UiType.Caption);
		// The pill adds 14 pixels of padding on each side of the measured text. The text baseline
		// sits 22 pixels into the 32-pixel height.
		var badgeRect = new Rect2(centerX - badgeSize.X / 2f - 14f, cy + 20f, badgeSize.X + 28f, 32f);
		var badgeStyle = new StyleBoxFlat { BgColor = RouteStyle.AccentOrange };
		badgeStyle.SetCornerRadiusAll(16);
		DrawStyleBox(badgeStyle, badgeRect);
		DrawString(UiType.SemiBold, new Vector2(badgeRect.Position.X + 14f, badgeRect.Position.Y + 22f),
			"SANDBOX", fontSize: UiType.Caption, modulate: RouteStyle.PanelCream);

		// Product info
		var productNameWidth = UiType.SemiBold.GetStringSize(_productName, HorizontalAlignment.Center, fontSize: UiType.Title);
		DrawString(UiType.SemiBold, new Vector2(centerX - productNameWidth.X / 2f, cy + 96f),
			_productName, fontSize: UiType.Title, modulate: RouteStyle.TextDark);

		var priceWidth = UiType.Medium.GetStringSize(_price, HorizontalAlignment.Center, fontSize: UiType.Heading);
		DrawString(UiType.Medium, new Vector2(centerX - priceWidth.X / 2f, cy + 130f),
			_price, fontSize: UiType.Heading, modulate: RouteStyle.TitleWarm);

		var subWidth = UiType.Medium.GetStringSize("Sandbox tester", HorizontalAlignment.Center, fontSize: UiType.Body);
		DrawString(UiType.Medium, new Vector2(centerX - subWidth.X / 2f, cy + 168f),
			"Sandbox tester", fontSize: UiType.Body, modulate: new Color(RouteStyle.TextDark, 0.7f));

		if (_buyBtn != null)
			DrawFilledButton(_buyBtn, _busy ? "Connecting…" : "Buy", RouteStyle.AccentOrange, RouteStyle.PanelCream);
		if (_cancelBtn != null)
			DrawFilledButton(_cancelBtn, "Cancel", RouteStyle.PanelInset, RouteStyle.TextDark);

		// The "Simulate" caption sits 16 pixels above the test row.
		DrawString(UiType.SemiBold, new Vector2(cx + 32f, _failBtn?.Position.Y - 16f ?? 0f),
			"Simulate", fontSize: UiType.Caption, modulate: new Color(RouteStyle.TextDark, 0.55f));
		if (_failBtn != null)
			DrawFilledButton(_failBtn, "Fail", RouteStyle.PanelInset, RouteStyle.TextDark);
		if (_pendingBtn != null)
			DrawFilledButton(_pendingBtn, "Pending", RouteStyle.PanelInset, RouteStyle.TextDark);
		if (_slowBtn != null)
			DrawFilledButton(_slowBtn, "Slow network", RouteStyle.PanelInset, RouteStyle.TextDark);
	}

	private void DrawFilledButton(Button button, string label, Color fill, Color textColor)
	{
		var labelSize = UiType.SemiBold.GetStringSize(label, HorizontalAlignment.Center, fontSize: UiType.Body);
		var rect = new Rect2(button.Position, button.Size);
		// A disabled button is drawn with its fill at half alpha and its text at 60%.
		var style = new StyleBoxFlat { BgColor = button.Disabled ? new Color(fill, 0.5f) : fill };
		// A radius of half the height gives rounded pill ends, for example 28 for a 56-pixel
		// button.
		style.SetCornerRadiusAll((int)(rect.Size.Y / 2f));
		DrawStyleBox(style, rect);
		// The label is centered across the button by its measured width. Its baseline is set at
		// half the height plus Body/2.8.
		DrawString(UiType.SemiBold, rect.Position + new Vector2((rect.Size.X - labelSize.X) / 2f,
			rect.Size.Y / 2f + UiType.Body / 2.8f), label, fontSize: UiType.Body,
			modulate: new Color(textColor, button.Disabled ? 0.6f : 1f));
	}
}
