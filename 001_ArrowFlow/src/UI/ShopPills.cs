using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI
{
	// =========================================================================================
	// Pill layouts for shop rows and equipped gadget slots (Money / Equip / Sell).
	// =========================================================================================
	internal static class ShopPills
	{
		public const float H = 48f;
		public const float EquipW = 108f;
		public const float SellW = 76f;
		public const float Gap = 12f;
		public const float CountdownGap = 10f;
		public const float RightInset = 40f;

		// Sub-label pill (e.g. gadget effect) transparent over card cream
		public const float SubPillH = 32f;
		public const float SubPillPadX = 14f;
		// Left-of-centre column x where name and countdown sub-pill start
		public const float NameX = 92f;
		// Max text width inside the sub-label pill before shrinking (Text_XXS floor)
		private const float SubPillMaxTextW = 280f;

		/// <summary>
		/// Anchored to the right edge. With rowWidth 600: x = 600 - 40 - 108 = 452, and the pill is
		/// vertically centred on centerY.
		/// </summary>
		public static Rect2 EquipRect(float rowWidth, float centerY) =>
			new(rowWidth - RightInset - EquipW, centerY - H * 0.5f, EquipW, H);

		/// <summary>
		/// One Gap to the left of the Equip pill. With rowWidth 600: x = 600 - 40 - 108 - 12 - 76 =
		/// 364.
		/// </summary>
		public static Rect2 SellRect(float rowWidth, float centerY) =>
			new(rowWidth - RightInset - EquipW - Gap - SellW, centerY - H * 0.5f, SellW, H);

		public static Rect2 MoneyPriceRect(float rowWidth, float centerY, string price)
		{
			float textW = UiType.SemiBold.GetStringSize(price, HorizontalAlignment.Left, -1, UiType.Heading).X;
			return new Rect2(rowWidth - RightInset - textW, centerY - H * 0.5f, textW, H);
		}

		public static void DrawMoneyPrice(
			CanvasItem ci, float rowWidth, float centerY, string price, Color color)
		{
			var r = MoneyPriceRect(rowWidth, centerY, price);
			// Adding about a third of the font size to centerY puts the baseline so that the
			// glyphs sit roughly centred on the row.
			ci.DrawString(UiType.SemiBold, new Vector2(r.Position.X, centerY + UiType.Heading / 2.8f), price,
				HorizontalAlignment.Left, -1, UiType.Heading, color);
		}

		// Gadget name size, capped by the column width (full row minus the pill column, so it
		// never depends on the countdown's own width — no Measure/Draw width mismatch).
		public static int NameSize(string name, float right) =>
			UiType.FitScaled(UiType.SemiBold, name, 26, right - NameX - Gap);

		/// <summary>
		/// The base size is 26, and it is scaled by at most 1.1.
		/// </summary>
		public static int PriceFont => Mathf.RoundToInt(26f * UiType.ScaleCapped(1.1f));

		public static int PillFont(string label, float pillW) =>
			UiType.FitScaled(UiType.SemiBold, label, 20, pillW - Gap);

		public static float NameBaselineY(float centerY) => centerY - 6f;

		public static Rect2 SubPillRect(float centerY, string text)
		{
			int fontSize = SubPillFont(text);
			float textW  = UiType.SemiBold.GetStringSize(text, HorizontalAlignment.Left, -1, fontSize).X;
			float w      = textW + SubPillPadX * 2f;
			// The pill starts 4 below centre, while the name baseline is 6 above, so the pill sits
			// under the name. Its width grows with the text plus padding on both sides.
			return new Rect2(NameX, centerY + 4f, w, SubPillH);
		}

		public static int SubPillFont(string text) =>
			UiType.FitScaled(UiType.SemiBold, text, 16, SubPillMaxTextW);

		// Draw the sub-label pill background (cream inset on any card).
		public static void DrawSubPillFill(CanvasItem ci, Rect2 pill, Color fill)
		{
			CanvasDrawing.DrawRoundedFlatRect(ci, pill, fill, 16f);
		}

		// Draw the text inside a pill independently (so callers can layer fills/borders).
		public static void DrawSubPillText(CanvasItem ci, Rect2 pill, string text, Color color)
		{
			int fontSize = SubPillFont(text);
			Vector2 pos = pill.Position + new Vector2(SubPillPadX, SubPillH * 0.5f + fontSize / 2.8f);
			ci.DrawString(UiType.SemiBold, pos, text, HorizontalAlignment.Left, -1, fontSize, color);
		}

		public static void DrawSubPill(CanvasItem ci, Rect2 pill, string text)
		{
			DrawSubPillFill(ci, pill, RouteStyle.PanelInset);
			DrawSubPillText(ci, pill, text, RouteStyle.TitleWarm);
		}

		/// <summary>
		/// Minutes are not zero-padded and seconds are always two digits; for example 125 becomes
		/// "2:05".
		/// </summary>
		public static string CountdownText(int seconds) =>
			$"{seconds / 60}:{seconds % 60:D2}";

		// "Equipped" label (same geometry as the old outlined pill, no border)
		public static void DrawEquipped(CanvasItem ci, float rowWidth, float centerY)
		{
			Vector2 s = UiType.SemiBold.GetStringSize("Equipped", HorizontalAlignment.Left, -1, UiType.Body);
			Vector2 pos = new(rowWidth - RightInset - s.X, centerY + UiType.Body / 2.8f);
			ci.DrawString(UiType.SemiBold, pos, "Equipped", HorizontalAlignment.Left, -1, UiType.Body,
				RouteStyle.AccentOrange);
		}

		public static void DrawEquip(CanvasItem ci, float rowWidth, float centerY, string label = "Equip")
		{
			var r = EquipRect(rowWidth, centerY);
			var sb = new StyleBoxFlat { BgColor = RouteStyle.AccentOrange };
			sb.SetCornerRadiusAll(24);
			ci.DrawStyleBox(sb, r);
			Vector2 s = UiType.SemiBold.GetStringSize(label, HorizontalAlignment.Left, -1, UiType.Body);
			// 24 is half of H, so this baseline centres the label inside the pill.
			Vector2 pos = r.Position + new Vector2((EquipW - s.X) * 0.5f, 24f + UiType.Body / 2.8f);
			ci.DrawString(UiType.SemiBold, pos, label, HorizontalAlignment.Left, -1, UiType.Body,
				RouteStyle.PanelCream);
		}

		// "Sell" label in the Sell column, countdown underneath
		public static void DrawSell(CanvasItem ci, int remainingSeconds, float rowWidth, float centerY)
		{
			var r = SellRect(rowWidth, centerY);
			Vector2 sellSz = UiType.SemiBold.GetStringSize("Sell", HorizontalAlignment.Left, -1, UiType.Body);
			// "Sell" sits just above the centre line and the countdown just below it, so both fit
			// in the same column.
			Vector2 spos = new(r.Position.X + (SellW - sellSz.X) * 0.5f, centerY - 2f);
			ci.DrawString(UiType.SemiBold, spos, "Sell", HorizontalAlignment.Left, -1, UiType.Body,
				RouteStyle.TitleWarm);
			var countRect = CountdownRect(remainingSeconds, rowWidth, centerY);
			ci.DrawString(UiType.SemiBold, new Vector2(countRect.Position.X, countRect.End.Y - 2f),
				CountdownText(remainingSeconds), HorizontalAlignment.Left, -1, UiType.Caption, RouteStyle.DropletEmpty);
		}

		// Centered under the Sell pill
		public static Rect2 CountdownRect(int remainingSeconds, float rowWidth, float centerY)
		{
			var r = SellRect(rowWidth, centerY);
			Vector2 sz = UiType.SemiBold.GetStringSize(CountdownText(remainingSeconds),
				HorizontalAlignment.Left, -1, UiType.Caption);
			// The height is the caption size plus 2. DrawSell puts the baseline 2 above End.Y, so
			// the baseline sits at centerY + 4 + Caption.
			return new Rect2(r.Position.X + (SellW - sz.X) * 0.5f, centerY + 4f, sz.X, UiType.Caption + 2f);
		}
	}

	// =========================================================================================
	// Full-width surface entry: cream card, colour-circle swatch, name + Preview pill, Money/Equip,
	// "Equipped", and a Sell pill for the refund window.
	// =========================================================================================
	internal sealed partial class ShopSurfaceRow : Control
	{
		public BoardSurface Surface;
		const float SwatchRadius = 22f;
		const float CardRadius = 20f;
		const float PreviewW = 92f;
		Button _sellButton;
		Button _previewButton;

		// True while Sell is clickable: the surface is owned, the refund timer is
		// still ticking and the economy is online.
		public bool SellCountdownLive { get; private set; }

		// Updates the Sell button's visibility without rebuilding. Returns true
		// only when SellCountdownLive actually flips (so the shop can skip the
		// whole-list rebuild).
		public bool RefreshSellState()
		{
			// These are the same three conditions _Draw checks before drawing the Sell label, so
			// the clickable button and the drawn label stay in step.
			bool live = Cosmetics.Instance.IsSurfaceOwned(Surface.Id)
				&& Cosmetics.Instance.RefundWindowRemainingSeconds(Surface.Id) > 0
				&& OnlineEconomy.IsOnline;
			// Compare before assigning, so the return value reports a flip and not just the
			// current state.
			bool changed = live != SellCountdownLive;
			SellCountdownLive = live;
			_sellButton.Visible = live;
			return changed;
		}

		public event System.Action Pressed;
		public event System.Action SellRequested;
		public event System.Action PreviewRequested;

		/// <summary>
		/// The row itself ignores the mouse; the full-rect button added in _Ready takes the clicks
		/// instead.
		/// </summary>
		public ShopSurfaceRow() => MouseFilter = MouseFilterEnum.Ignore;

		public override void _Ready()
		{
			// Pass lets the press reach this button and still travel on to ancestors, for example
			// an enclosing scroll container.
			var click = new Button { MouseFilter = MouseFilterEnum.Pass };
			var empty = new StyleBoxEmpty();
			click.AddThemeStyleboxOverride("normal", empty);
			click.AddThemeStyleboxOverride("hover", empty);
			click.AddThemeStyleboxOverride("pressed", empty);
			click.AddThemeStyleboxOverride("focus", empty);
			// Added first, so the Sell and Preview buttons added after it sit on top and get their
			// clicks before this whole-row button.
			click.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
			click.Pressed += () => Pressed?.Invoke();
			AddChild(click);

			_sellButton = new Button { MouseFilter = MouseFilterEnum.Pass };
			_sellButton.AddThemeStyleboxOverride("normal", empty);
			_sellButton.AddThemeStyleboxOverride("hover", empty);
			_sellButton.AddThemeStyleboxOverride("pressed", empty);
			_sellButton.AddThemeStyleboxOverride("focus", empty);
			_sellButton.Pressed += () => SellRequested?.Invoke();
			AddChild(_sellButton);

			_previewButton = new Button { MouseFilter = MouseFilterEnum.Pass };
			_previewButton.AddThemeStyleboxOverride("normal", empty);
			_previewButton.AddThemeStyleboxOverride("hover", empty);
			_previewButton.AddThemeStyleboxOverride("pressed", empty);
			_previewButton.AddThemeStyleboxOverride("focus", empty);
			_previewButton.Pressed += () => PreviewRequested?.Invoke();
			AddChild(_previewButton);

			// The side buttons are placed by hand from ShopPills geometry, so they must be placed
			// again whenever the row size changes.
			Resized += PositionSideButtons;
			PositionSideButtons();
		}

		// Sell sits in the right Sell pill column (matches gadget rows; never
		// overlaps the name).
		void PositionSideButtons()
		{
			// Before the first layout Size is zero and every rect would land at negative x, so
			// skip it; the Resized hook positions the buttons once a real width arrives.
			if (Size.X <= 0f) return;
			float cy = Size.Y * 0.5f;
			var s = ShopPills.SellRect(Size.X, cy);
			_sellButton.Position = s.Position;
			_sellButton.Size = s.Size;

			// Preview button sits to the left of Sell.
			var p = ShopPills.SellRect(Size.X, cy);
			// The Preview slot is one Gap left of Sell. With rowWidth 600: x = 364 - 92 - 12 =
			// 260.
			p.Position -= new Vector2(PreviewW + ShopPills.Gap, 0f);
			p.Size = new Vector2(PreviewW, ShopPills.H);
			_previewButton.Position = p.Position;
			_previewButton.Size = p.Size;
			_previewButton.Visible = true;
		}

		public override void _Draw()
		{
			var rect = new Rect2(Vector2.Zero, Size);
			var cardSb = new StyleBoxFlat { BgColor = RouteStyle.PanelCream };
			cardSb.SetCornerRadiusAll((int)CardRadius);
			DrawStyleBox(cardSb, rect);

			float cy = rect.Size.Y * 0.5f;
			bool owned = Cosmetics.Instance.IsSurfaceOwned(Surface.Id);
			bool equipped = Cosmetics.Instance.EquippedSurfaceId == Surface.Id;

			// colour-circle swatch (Default = empty circle outline)
			Vector2 sp = new(46f, cy);
			// Only the "default" id draws as an empty outline; every other surface gets a filled
			// circle in its base colour plus a faint rim.
			if (Surface.Id == "default")
			{
				DrawArc(sp, SwatchRadius, 0f, Mathf.Tau, 32, RouteStyle.Stroke, 3f, antialiased: true);
			}
			else
			{
				DrawCircle(sp, SwatchRadius, Surface.BaseColor, antialiased: true);
				DrawArc(sp, SwatchRadius, 0f, Mathf.Tau, 32, new Color(RouteStyle.TextDark, 0.25f), 2f, antialiased: true);
			}

			// name on the left; the columns clear the Preview pill (sits to the left of Sell)
			int nameFont = ShopPills.NameSize(Surface.Name, ShopPills.SellRect(rect.Size.X, cy).Position.X - 12f - ShopPills.NameX);
			DrawString(UiType.SemiBold, new Vector2(ShopPills.NameX, cy + nameFont / 2.8f), Surface.Name,
				HorizontalAlignment.Left, -1, nameFont, RouteStyle.TextDark);

			// Preview pill
			DrawPreviewPill(rect.Size.X, cy);

			// status / actions on the right
			if (equipped)
			{
				ShopPills.DrawEquipped(this, rect.Size.X, cy);
				int r = Cosmetics.Instance.RefundWindowRemainingSeconds(Surface.Id);
				if (r > 0 && OnlineEconomy.IsOnline)
					ShopPills.DrawSell(this, r, rect.Size.X, cy);
				return;
			}
			if (owned)
			{
				ShopPills.DrawEquip(this, rect.Size.X, cy);
				int r = Cosmetics.Instance.RefundWindowRemainingSeconds(Surface.Id);
				if (r > 0 && OnlineEconomy.IsOnline)
					ShopPills.DrawSell(this, r, rect.Size.X, cy);
				return;
			}

			// Money price — right-aligned at a 40 px margin; the coin sits left of a fixed "1200"-wide slot
			float rightMargin = rect.Size.X - 40f;
			string priceStr = Surface.PriceCoins.ToString();
			Vector2 priceStrSz = UiType.SemiBold.GetStringSize(priceStr, HorizontalAlignment.Left, -1, ShopPills.PriceFont);
			// The coin is placed from the width of "1200" rather than the real price, so it stays
			// in the same column whatever the price length. Shorter prices leave a gap between the
			// coin and the digits.
			float coinW = UiType.SemiBold.GetStringSize("1200", HorizontalAlignment.Left, -1, ShopPills.PriceFont).X;
			CoinIcon.DrawCoin(this, new Vector2(rightMargin - coinW - 8f - 25f, cy), 40f);
			// While offline the price is drawn at half alpha.
			Color priceFill = new(RouteStyle.TitleWarm, OnlineEconomy.IsOnline ? 1f : 0.5f);
			DrawString(UiType.SemiBold, new Vector2(rightMargin - priceStrSz.X, cy + ShopPills.PriceFont / 2.8f),
				priceStr, HorizontalAlignment.Left, -1, ShopPills.PriceFont, priceFill);
		}

		// "Preview" label centered in the pill slot left of the Sell column
		void DrawPreviewPill(float rowWidth, float centerY)
		{
			var r = ShopPills.SellRect(rowWidth, centerY);
			r.Position -= new Vector2(PreviewW + ShopPills.Gap, 0f);  // left of Sell
			r.Size = new Vector2(PreviewW, ShopPills.H);
			Vector2 s = UiType.SemiBold.GetStringSize("Preview", HorizontalAlignment.Left, -1, ShopPills.PillFont("Preview", PreviewW));
			Vector2 pos = r.Position + new Vector2((PreviewW - s.X) * 0.5f, 24f + ShopPills.PillFont("Preview", PreviewW) / 2.8f);
			DrawString(UiType.SemiBold, pos, "Preview", HorizontalAlignment.Left, -1, ShopPills.PillFont("Preview", PreviewW),
				RouteStyle.TitleWarm);
		}
	}
}
