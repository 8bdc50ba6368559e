/*
 * Draws one arrow skin as a shop row: a rounded cream card with an arrow swatch, the skin name, an
 * optional exclusive tag, a "Preview" label, and then an Equipped pill, an Equip pill or a coin
 * price, plus a sell countdown while a refund is possible. The row takes no clicks itself. _Ready
 * adds three unstyled child buttons: one covers the whole row and raises Pressed, and the sell and
 * preview buttons are laid over the pills that _Draw paints. PositionSideButtons repeats that
 * placement on every resize. Callers use RefreshSellState to show or hide the sell button.
 */
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

internal sealed partial class ShopItemRow : Control
{
	private const float SwatchRadius = 22f;
	private const float CardRadius = 20f;
	private const float PreviewW = 92f;
	private const float SwatchStroke = 5f;
	internal const string ExclusiveLabel = "EXCLUSIVE";

	/// <summary>
	/// Read without null checks by _Draw, RefreshSellState and PositionSideButtons, so it must be
	/// set before the row is drawn or sized.
	/// </summary>
	public ArrowSkin Skin;

	public ShopItemRow()
	{
		// Input is handled by the child buttons added in _Ready, not by the row.
		MouseFilter = MouseFilterEnum.Ignore;
	}

	public event System.Action? Pressed;
	public event System.Action? SellRequested;
	public event System.Action? PreviewRequested;
	public bool SellCountdownLive { get; private set; }

	/// <summary>
	/// Sell is live only for a non-exclusive skin that is owned, has refund seconds left and is
	/// used while online. Returns true only when that state flips, so a second call with nothing
	/// changed returns false. It uses _sellButton, so call it only after _Ready.
	/// </summary>
	public bool RefreshSellState()
	{
		bool live = !Skin.Exclusive && Cosmetics.Instance.IsOwned(Skin.Id)
				&& Cosmetics.Instance.RefundWindowRemainingSeconds(Skin.Id) > 0 && OnlineEconomy.IsOnline;
		bool changed = live != SellCountdownLive;
		SellCountdownLive = live;
		_sellButton.Visible = live;
		return changed;
	}
	private Button _sellButton = null!;

	public override void _Ready()
	{
		// Added first, so the sell and preview buttons added later sit above it and take clicks in
		// their own areas.
		Button button = new() { MouseFilter = MouseFilterEnum.Pass };
		// One empty stylebox is shared by every state of all three buttons, so they are invisible
		// and only the painting in _Draw shows.
		StyleBoxEmpty noStyle = new();
		button.AddThemeStyleboxOverride("normal", noStyle);
		button.AddThemeStyleboxOverride("hover", noStyle);
		button.AddThemeStyleboxOverride("pressed", noStyle);
		button.AddThemeStyleboxOverride("focus", noStyle);
		button.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		button.Pressed += () => Pressed?.Invoke();
		AddChild(button);

		_sellButton = new Button { MouseFilter = MouseFilterEnum.Pass };
		_sellButton.AddThemeStyleboxOverride("normal", noStyle);
		_sellButton.AddThemeStyleboxOverride("hover", noStyle);
		_sellButton.AddThemeStyleboxOverride("pressed", noStyle);
		_sellButton.AddThemeStyleboxOverride("focus", noStyle);
		_sellButton.Pressed += () => SellRequested?.Invoke();
		AddChild(_sellButton);

		_previewButton = new Button { MouseFilter = MouseFilterEnum.Pass };
		_previewButton.AddThemeStyleboxOverride("normal", noStyle);
		_previewButton.AddThemeStyleboxOverride("hover", noStyle);
		_previewButton.AddThemeStyleboxOverride("pressed", noStyle);
		_previewButton.AddThemeStyleboxOverride("focus", noStyle);
		_previewButton.Pressed += () => PreviewRequested?.Invoke();
		AddChild(_previewButton);
		// The resize hook covers later layout changes, and the direct call covers a row that
		// already has its size.
		Resized += PositionSideButtons;
		PositionSideButtons();
	}

	private Button _previewButton = null!;

	private void PositionSideButtons()
	{
		// Before layout the width is zero, so placement waits for Resized.
		if (Size.X <= 0f) return;
		float cy = Size.Y / 2f;
		Rect2 sup = ShopPills.SellRect(Size.X, cy);
		_sellButton.Position = sup.Position;
		_sellButton.Size = sup.Size;
		// Same shift and size as DrawPreviewPill (104 px left of the sell slot, 92x48), so the
		// button lies over the drawn label; both must change together.
		Rect2 pre = ShopPills.SellRect(Size.X, cy);
		pre.Position -= new Vector2(104f, 0f); // preview sits left of the sell slot
		pre.Size = new Vector2(PreviewW, 48f);
		_previewButton.Position = pre.Position;
		_previewButton.Size = pre.Size;
		_previewButton.Visible = !Skin.Exclusive; // exclusive has no preview
	}

	public override void _Draw()
	{
		Rect2 card = new(Vector2.Zero, Size);
		StyleBoxFlat bg = new() { BgColor = RouteStyle.PanelCream };
		bg.SetCornerRadiusAll((int)CardRadius);
		DrawStyleBox(bg, card);

		float centerY = card.Size.Y / 2f;
		bool owned = Cosmetics.Instance.IsOwned(Skin.Id);
		bool equipped = Cosmetics.Instance.EquippedSkinId == Skin.Id;

		// Drawing order: card, swatch, name, tag, preview label, then the state pills on the
		// right.
		Vector2 swatchCenter = new(46f, centerY);
		Color swatchStroke = Skin.FixedStroke ?? RouteStyle.Stroke;
		// Halos are drawn before the arrow so they sit under it, and the core is drawn after so it
		// lies on top.
		if (Skin.Glow is { } sg) DrawSwatchGlow(sg, swatchCenter, swatchStroke); // halo rings sit outside the shaft, under it
		if (Skin.Gradient is not null) ShopGridArt.DrawGradientArrow(this, Skin, swatchCenter, SwatchRadius);
		else ShopCosmeticRow.DrawFormSwatch(this, ArrowForm.Default, swatchCenter, SwatchRadius, swatchStroke);
		if (Skin.Glow is { } sg2) DrawSwatchCore(sg2, swatchCenter, swatchStroke);

		int nameFont = NameFont(centerY);
		DrawString(UiType.SemiBold, new Vector2(ShopPills.NameX, centerY + nameFont / 2.8f),
				Skin.Name, HorizontalAlignment.Left, -1f, nameFont, RouteStyle.TextDark);

		if (Skin.Exclusive) DrawExclusiveTag(centerY);
		float rightEdge = card.Size.X - 40;
		if (!Skin.Exclusive)
		{
			// Exclusive skins have no preview.
			DrawPreviewPill(card.Size.X, centerY);
		}

		// Equipped and owned skins both add the sell countdown under the same refund and online
		// test.
		if (equipped)
		{
			ShopPills.DrawEquipped(this, card.Size.X, centerY);
			int remaining = Cosmetics.Instance.RefundWindowRemainingSeconds(Skin.Id);
			if (remaining > 0 && OnlineEconomy.IsOnline) ShopPills.DrawSell(this, remaining, card.Size.X, centerY);
		}
		else if (owned)
		{
			ShopPills.DrawEquip(this, card.Size.X, centerY, "Equip");
			int remaining = Cosmetics.Instance.RefundWindowRemainingSeconds(Skin.Id);
			if (remaining > 0 && OnlineEconomy.IsOnline) ShopPills.DrawSell(this, remaining, card.Size.X, centerY);
		}
		else if (!Skin.Exclusive)
		{
			string stat = Skin.PriceCoins.ToString();
			Vector2 statSize = UiType.SemiBold.GetStringSize(stat, HorizontalAlignment.Left, -1f, ShopPills.PriceFont);
			// The coin's place depends on the width of "1200", not on the price, so the coin stays
			// put while the price is right-aligned to rightEdge: blockLeft = rightEdge -
			// width("1200") - 33.
			float coinSide = UiType.SemiBold.GetStringSize("1200", HorizontalAlignment.Left, -1f, ShopPills.PriceFont).X;
			float blockLeft = rightEdge - coinSide - 8 - 25f;
			CoinIcon.DrawCoin(this, new Vector2(blockLeft, centerY), 40f);
			// The price is drawn at half alpha while offline.
			DrawString(UiType.SemiBold, new Vector2(rightEdge - statSize.X, centerY + ShopPills.PriceFont / 2.8f),
					stat, HorizontalAlignment.Left, -1f, ShopPills.PriceFont,
					new Color(RouteStyle.TitleWarm, OnlineEconomy.IsOnline ? 1f : 0.5f));
		}
	}

	internal static readonly Color ExclusiveTagFill = new("FF2E88");  // pink
	private static readonly Color ExclusiveTagInk = new("2A0514");  // deep wine on pink

	/// <summary>
	/// The shaft runs from 20.9 px left of center to 9.9 px right of center, then on by (ShaftReach
	/// - 0.5) * 27.5. Given an array, it also fills it with the head polygon.
	/// </summary>
	private static (Vector2 start, Vector2 end) SwatchShaft(Vector2 center, Vector2[]? head = null)
	{
		ArrowForm form = ArrowForm.Default;
		float w = 27.5f;
		Vector2 tail = center + new Vector2(9.9f, 0f);
		if (head is not null)
			ArrowFormArt.Head(form, tail, Vector2.Right, w, 15.84f, head);
		// The shaft must reach under the head or the swatch shows a gap.
		return (center + new Vector2(-20.9f, 0f), tail + Vector2.Right * ((ArrowFormArt.ShaftReach(form) - 0.5f) * w));
	}

	private void DrawSwatchGlow(SkinGlow glow, Vector2 center, Color color)
	{
		// Head corners must be the same polygon the core draws.
		Vector2[] head = new Vector2[ArrowFormArt.HeadPointCount(ArrowForm.Default)];
		var (start, end) = SwatchShaft(center, head);
		// Centroid as the head's middle.
		Vector2 headCenter = head.Aggregate(Vector2.Zero, (sum, p) => sum + p) / head.Length;
		Vector2[] grown = new Vector2[head.Length];
		// HaloAlphas is indexed in step with HaloWidths, so it must be at least as long.
		for (int index = 0; index < glow.HaloWidths.Length; index++)
		{
			// For example, a factor of 3 gives width 15, so each head corner moves (15 - 5) / 2 =
			// 5 px out. That matches how far the shaft halo reaches past the 5 px stroke on each
			// side.
			float width = SwatchStroke * glow.HaloWidths[index]; // total outer width, shaft and head alike
			Color haloColor = new(color, glow.HaloAlphas[index]);
			// Line plus cap circles so the halo rounds off at both ends.
			DrawLine(start, end, haloColor, width, true);
			DrawCircle(start, width / 2, haloColor, true, -1f, true);
			DrawCircle(end, width / 2, haloColor, true, -1f, true);
			// The head's halo follows its outline so it merges with the shaft.
			for (int p = 0; p < head.Length; p++) grown[p] = head[p] + (head[p] - headCenter).Normalized() * ((width - SwatchStroke) / 2);
			DrawColoredPolygon(grown, haloColor);
		}
	}

	// The brighter heart inside the shaft's own stroke.
	private void DrawSwatchCore(SkinGlow glow, Vector2 center, Color color)
	{
		// No head is needed here, only the shaft ends. The line is lightened toward white by
		// CoreLighten and scaled by CoreWidth.
		var (start, end) = SwatchShaft(center);
		DrawLine(start, end, color.Lerp(Colors.White, glow.CoreLighten), SwatchStroke * glow.CoreWidth, true);
	}

	/// <summary>
	/// The name may use the width from NameX up to 12 px short of the sell slot.
	/// </summary>
	private int NameFont(float centerY) => ShopPills.NameSize(Skin.Name,
			ShopPills.SellRect(Size.X, centerY).Position.X - 12f - ShopPills.NameX);

	private void DrawExclusiveTag(float centerY)
	{
		// 24 px of padding is added around the caption text.
		float tagW = UiType.SemiBold.GetStringSize(ExclusiveLabel, HorizontalAlignment.Left, -1f, UiType.Caption).X + 24;
		float nameW = UiType.SemiBold.GetStringSize(Skin.Name, HorizontalAlignment.Left, -1f, NameFont(centerY)).X;
		// The tag overlaps the end of the name by 20 px and sits 32 px above the row's center.
		float left = ShopPills.NameX + nameW - 20f;
		// The skew's origin is the tag center, so the box and text are drawn around (0,0). The
		// reset below keeps the skew off any later drawing.
		DrawSetTransformMatrix(new Transform2D(new Vector2(1f, 0f), new Vector2(ShopEffectRow.SkewX, 1f),
				new Vector2(left + tagW / 2, centerY - 32f)));
		StyleBoxFlat fill = new() { BgColor = ExclusiveTagFill };
		fill.SetCornerRadiusAll(8);
		DrawStyleBox(fill, new Rect2(-tagW / 2, -12, tagW, 24));
		DrawString(UiType.SemiBold, new Vector2(-UiType.SemiBold.GetStringSize(ExclusiveLabel, HorizontalAlignment.Left, -1f, UiType.Caption).X / 2,
				UiType.Caption / 2.8f + 1), ExclusiveLabel, HorizontalAlignment.Left, -1f, UiType.Caption, ExclusiveTagInk);
		DrawSetTransform(Vector2.Zero, 0f, null);
	}

	private void DrawPreviewPill(float rowWidth, float centerY)
	{
		Rect2 rect = ShopPills.SellRect(rowWidth, centerY);
		rect.Position -= new Vector2(104f, 0f); // preview sits left of the sell slot
		rect.Size = new Vector2(PreviewW, 48f);
		// Picks a font size that fits "Preview" into the 92 px pill.
		int pFont = ShopPills.PillFont("Preview", PreviewW);
		Vector2 textSize = UiType.SemiBold.GetStringSize("Preview", HorizontalAlignment.Left, -1f, pFont);
		// Centered across the pill; 24 is half its 48 px height.
		DrawString(UiType.SemiBold, rect.Position + new Vector2((PreviewW - textSize.X) / 2, 24 + pFont / 2.8f),
				"Preview", HorizontalAlignment.Left, -1f, pFont, RouteStyle.TitleWarm);
	}
}
