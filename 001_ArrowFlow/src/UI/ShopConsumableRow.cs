using System;
using Godot;
using ArrowFlow.Core;

namespace ArrowFlow.UI {
/** One shop catalog entry drawn as a card: its glyph on the left (the shield gets its crest glyph),
 *  the name beside it, the owned count, the coin price and a Buy (orange) / Full / Max pill (gray) on
 *  the right. The whole card is the tap target and raises Pressed. */
internal sealed partial class ShopConsumableRow : Control {
	public event System.Action Pressed;
	public Consumable Consumable;
	/** Droplet refill only: when it answers true the pill reads "Full" instead of "Buy". */
	public Func<bool> RefillBlocked;
	internal const string ShieldMaxLabel = "Max 1";
	internal static string MaxLabel(Consumable consumable)
		=> Consumable.CapOf(consumable) == 1 ? ShieldMaxLabel : $"Max {Consumable.CapOf(consumable)}";
	/// <summary>
	/// Reading of the shield cap, shared by Maxed so the pill and the Max label agree.
	/// </summary>
	internal static bool ShieldMaxed => Progress.Instance.ShieldCount >= 1;

	/** Owned count of each item; items without a tracked count read 0 */
	internal static int OwnedCount(Consumable consumable) => consumable.Id switch {
		"shield" => Progress.Instance.ShieldCount,
		"name_change" => Progress.Instance.NameChangeCount,
		"guidance_plus" => Progress.Instance.GuidancePlusCount,
		"par_freeze" => Progress.Instance.ParFreezeCount,
		"mistake_eraser" => Progress.Instance.MistakeEraserCount,
		_ => 0
	};
	/// <summary>
	/// Caps per item: guidance_plus stops at 3, every other tracked item at 1; untracked ids never
	/// max out.
	/// </summary>
	internal static bool Maxed(Consumable consumable) => consumable.Id switch {
		"shield" => ShieldMaxed,
		"name_change" => Progress.Instance.NameChangeCount >= 1,
		"guidance_plus" => Progress.Instance.GuidancePlusCount >= 3,
		"par_freeze" => Progress.Instance.ParFreezeCount >= 1,
		"mistake_eraser" => Progress.Instance.MistakeEraserCount >= 1,
		_ => false
	};

	const float CardRadius = 20f;
	public Color FocusColor = RouteStyle.Droplet;
	public float FocusAlpha { get; set; }
	const float FocusBorderPx = 3f;

	public ShopConsumableRow() {
		// The card itself ignores input so the child button below receives every tap.
		MouseFilter = MouseFilterEnum.Ignore;
	}

	public override void _Ready() {
		// An invisible full-rect button owns the tap; this control only draws the card
		var btn = new Button { MouseFilter = MouseFilterEnum.Pass };
		// One empty style box for every state hides the button's own look, leaving only the drawn
		// card visible.
		var empty = new StyleBoxEmpty();
		foreach (string state in new[] { "normal", "hover", "pressed", "focus" })
			btn.AddThemeStyleboxOverride(state, empty);
		btn.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		// Relays the button press as the row's own event, so listeners never touch the child
		// button.
		btn.Pressed += () => Pressed?.Invoke();
		AddChild(btn);
	}

	public override void _Draw() {
		var card = new Rect2(Vector2.Zero, Size);
		var bg = new StyleBoxFlat { BgColor = RouteStyle.PanelCream };
		bg.SetCornerRadiusAll((int) CardRadius);
		DrawStyleBox(bg, card);
		// Below this alpha the border would be invisible, so it is not drawn at all.
		if (FocusAlpha > 0.01f) {
			// Focus border, expanded past the card rect
			var frame = new StyleBoxFlat {
				BgColor = new Color(1f, 1f, 1f, 0f), BorderColor = new Color(FocusColor, FocusAlpha),
				BorderWidthLeft = (int) FocusBorderPx, BorderWidthTop = (int) FocusBorderPx,
				BorderWidthRight = (int) FocusBorderPx, BorderWidthBottom = (int) FocusBorderPx
			};
			frame.SetCornerRadiusAll((int) CardRadius);
			// The 4px expand margin draws the border outside the card instead of over its edge.
			frame.SetExpandMarginAll(4f);
			DrawStyleBox(frame, card);
		}
		float y = card.Size.Y / 2f;
		if (Consumable.Id == "shield") {
			HeartsBar.DrawShieldCrest(this, new Vector2(46f, y), 50f, 1f);
		} else {
			Icons.Draw(this, Consumable.Icon, new Vector2(46f, y), 50f, RouteStyle.TitleWarm);
		}
		// The price column is sized for "1200" whatever the real price, so names line up across
		// rows; the extra 45px leaves room for the coin.
		var priceCoins = ShopPills.EquipRect(card.Size.X, y).Position.X - 14f - UiType.SemiBold.GetStringSize("1200", HorizontalAlignment.Left, -1f, ShopPills.PriceFont).X - 8f - 45f;
		// The name shrinks to fit the room left of the price
		int nameSize = ShopPills.NameSize(Consumable.Name, priceCoins);
		Vector2 nameWidth = UiType.SemiBold.GetStringSize(Consumable.Name, HorizontalAlignment.Left, -1f, nameSize);
		DrawString(UiType.SemiBold, new Vector2(92f, y + (float) nameSize / 2.8f), Consumable.Name, fontSize: nameSize, modulate: RouteStyle.TextDark);
		int owned = OwnedCount(Consumable);
		if (owned > 0) {
			float ownedLeft = 92f + nameWidth.X + 16f;
			// Stops 50px before the price text, 5px more than the name's limit, so the owned text
			// keeps a gap from the coin.
			float ownedRight = ShopPills.EquipRect(card.Size.X, y).Position.X - 14f
				- UiType.SemiBold.GetStringSize("1200", HorizontalAlignment.Left, -1f, ShopPills.PriceFont).X - 8f - 50f;
			int ownedSize = UiType.Body;
			string ownedText = $"Owned \u00d7{owned}";
			// When the full text would run into the price, only the count is shown
			if (!Maxed(Consumable) && ownedLeft + UiType.SemiBold.GetStringSize(ownedText, HorizontalAlignment.Left, -1f, ownedSize).X > ownedRight)
				ownedText = $"\u00d7{owned}";
			DrawString(UiType.SemiBold, new Vector2(ownedLeft, y + (float) ownedSize / 2.8f), ownedText, fontSize: ownedSize, modulate: RouteStyle.DropletEmpty);
		}
		var pillRect = ShopPills.EquipRect(card.Size.X, y);
		// Only the droplet refill consults RefillBlocked; a null callback counts as not blocked.
		bool refillBlocked = Consumable.Id == "droplet-refill" && (RefillBlocked?.Invoke() ?? false);
		// Buy is the orange accent; Full / Max and the offline state keep the quiet gray
		bool quietPill = refillBlocked || Maxed(Consumable) || !Gameplay.OnlineEconomy.IsOnline;
		var pill = new StyleBoxFlat { BgColor = quietPill ? RouteStyle.DropletEmpty : RouteStyle.AccentOrange };
		pill.SetCornerRadiusAll(24);
		DrawStyleBox(pill, pillRect);
		// Max takes precedence over Full when both apply.
		string label = Maxed(Consumable) ? MaxLabel(Consumable) : (refillBlocked ? "Full" : "Buy");
		Vector2 labelWidth = UiType.SemiBold.GetStringSize(label, HorizontalAlignment.Left, -1f, UiType.Body);
		// Centres the label across a 108px pill, with its baseline 24px down plus about a third of
		// the font size.
		DrawString(UiType.SemiBold, pillRect.Position + new Vector2((108f - labelWidth.X) / 2f, 24f + (float) UiType.Body / 2.8f), label, fontSize: UiType.Body, modulate: RouteStyle.PanelCream);
		if (Maxed(Consumable)) return; // the Max pill stands in for the price
		var price = Consumable.PriceCoins.ToString();
		var priceWidth = UiType.SemiBold.GetStringSize(price, HorizontalAlignment.Left, -1f, ShopPills.PriceFont);
		var priceRight = pillRect.Position.X - 14f;
		float widestPrice = UiType.SemiBold.GetStringSize("1200", HorizontalAlignment.Left, -1f, ShopPills.PriceFont).X;
		// The coin sits at a fixed spot left of the widest price, so short prices are
		// right-aligned and leave a gap instead of moving the coin.
		float coinCenterX = priceRight - widestPrice - 8f - 25f;
		CoinIcon.DrawCoin(this, new Vector2(coinCenterX, y), 40f, 0d, 1f);
		DrawString(UiType.SemiBold, new Vector2(priceRight - priceWidth.X, y + ShopPills.PriceFont / 2.8f), price, fontSize: ShopPills.PriceFont, modulate: RouteStyle.TitleWarm);
	}
}
}
