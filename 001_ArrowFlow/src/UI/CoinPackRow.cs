using Godot;
using ArrowFlow.Core;

namespace ArrowFlow.UI {
/** One coin pack drawn as a card: a spinning coin on the left, the pack name beside it, the store
 *  price on the right. While store billing is unavailable the card is dimmed, shows a placeholder
 *  price and gets no buy button. */
internal sealed partial class CoinPackRow : Control {
	internal const string PackName = "500 Coins";
	internal static string TitleText => PackName;
	internal const string PlaceholderPrice = "$5"; // shown while store billing is unavailable
	/// <summary>
	/// While a purchase of this pack is in flight, or the store has no price for it yet, an
	/// ellipsis is shown.
	/// </summary>
	internal static string PriceText => ArrowFlow.Billing.Iap.Available
		? ArrowFlow.Billing.Iap.Buying == "com.melvalor.arrowflow.coins500" ? "…" : ArrowFlow.Billing.Iap.Price("com.melvalor.arrowflow.coins500") ?? "…"
		: PlaceholderPrice;

	const float CardRadius = 20f;

	public CoinPackRow() {
		Name = "CoinPackRow";
		MouseFilter = MouseFilterEnum.Ignore;
		// Billing availability is checked once, at construction; a row built while billing is
		// unavailable never gets a buy button, even if billing comes up later.
		if (Disabled) return;
		var buy = new Button { Name = "CoinPackBuyBtn", MouseFilter = MouseFilterEnum.Pass };
		var empty = new StyleBoxEmpty();
		foreach (string state in new[] { "normal", "hover", "pressed", "focus" })
			buy.AddThemeStyleboxOverride(state, empty);
		buy.Pressed += () => ArrowFlow.Billing.Iap.Buy("com.melvalor.arrowflow.coins500");
		AddChild(buy);
		// The button is sized by hand on every resize because no anchors are set on it.
		Resized += () => buy.Size = Size; // the invisible button always covers the whole card
	}

	// The coin spins only while the row is visible and reduced motion is off
	internal bool Animating => !MotionSettings.ReducedMotion && IsVisibleInTree();
	internal double CoinTime { get; private set; }

	public override void _Process(double delta) {
		// Skipping the redraw while hidden or in reduced motion leaves the coin frozen at its last
		// angle.
		if (!Animating) return;
		CoinTime += delta;
		QueueRedraw();
	}

	internal static bool Disabled => !ArrowFlow.Billing.Iap.Available;

	public override void _Draw() {
		var card = new Rect2(Vector2.Zero, Size);
		var bg = new StyleBoxFlat { BgColor = RouteStyle.PanelCream };
		bg.SetCornerRadiusAll((int) CardRadius);
		DrawStyleBox(bg, card);
		float y = card.Size.Y / 2f;
		// Dimming covers the coin and title at 0.55 alpha; the price uses its own 0.6.
		float dim = Disabled ? 0.55f : 1f;
		CoinIcon.DrawCoin(this, new Vector2(46f, y), 40f, CoinTime, dim);
		DrawString(UiType.SemiBold, new Vector2(92f, y + (float) UiType.Heading / 2.8f), TitleText, fontSize: UiType.Heading, modulate: new Color(RouteStyle.TextDark, dim));
		ShopPills.DrawMoneyPrice(this, card.Size.X, y, PriceText, new Color(RouteStyle.TitleWarm, Disabled ? 0.6f : 1f));
	}
}
}
