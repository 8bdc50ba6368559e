using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>A full-width row of the shop's effects: a swatch that plays the effect (its wake behind a little arrow, or
/// its exit trail's particles), the name, a sub-pill under the name for a gift (its unlock rule, FREE GIFT, then the
/// upsell to the full trail), a Preview pill, and Equip/Equipped once owned. The row only raises events; the shop
/// decides what a press does.</summary>
internal sealed partial class ShopEffectRow : Control
{
    public ArrowEffect Effect = ArrowEffect.Default;

    public event System.Action? Pressed;
    public event System.Action? PreviewRequested;
    /// <summary>The upsell pill of an owned gift, which leads to the full trail.</summary>
    public event System.Action? UpsellRequested;

    /// <summary>The lean of the shop's slanted tags (this row's FREE GIFT pill, the skins' EXCLUSIVE tag): the x shift
    /// per pixel of height.</summary>
    internal const float SkewX = -0.2f;

    internal const string GiftLabel = "FREE GIFT";
    private const float SwatchRadius = 22f;
    private const float CardRadius = 20f;
    private const float PreviewW = 92f;
    // The swatch's trail runs from the card's left edge across the swatch circle.
    private const float SwatchLeft = 14f, SwatchSpan = 64f, SwatchCell = 16f, SwatchTrailLife = 0.6f;
    private const float SwatchSpeed = 96f;

    private Button _previewButton = null!;
    private Button _upsellButton = null!;
    private ExitTrailFx? _fx;
    private float _travel;

    public ShopEffectRow() => MouseFilter = MouseFilterEnum.Ignore;

    /// <summary>A gift the player has not reached yet: a tap only tells the rule.</summary>
    internal bool Locked => Effect.IsGift && !Cosmetics.Instance.IsEffectOwned(Effect.Id)
        && !Effect.IsUnlockedAt(Progress.Instance.HighestClearedLevel);

    /// <summary>A reached gift not claimed yet.</summary>
    internal bool GiftPillVisible => Effect.IsGift && !Cosmetics.Instance.IsEffectOwned(Effect.Id) && !Locked;

    /// <summary>An owned gift while the full trail it is the lite of is not owned.</summary>
    internal bool UpsellVisible => Effect.IsGift && Cosmetics.Instance.IsEffectOwned(Effect.Id)
        && !Cosmetics.Instance.IsEffectOwned(ArrowEffect.TrailId);

    /// <summary>The sub-pill's text under the name; empty when the row shows none.</summary>
    internal string SubPillText =>
        Locked ? $"Unlocks at level {Effect.UnlockLevel}"
        : GiftPillVisible ? GiftLabel
        : UpsellVisible ? $"Full glow · {ArrowEffect.Find(ArrowEffect.TrailId)?.PriceCoins}"
        : "";

    /// <summary>The sub-pill's rect, under the name like the Founder Badge's pill.</summary>
    internal Rect2 SubPillRect() => ShopPills.SubPillRect(Size.Y / 2f, SubPillText);

    /// <summary>The Preview pill's slot, one gap left of the Sell column.</summary>
    internal Rect2 PreviewSlot
    {
        get
        {
            var rect = ShopPills.SellRect(Size.X, Size.Y / 2f);
            rect.Position -= new Vector2(PreviewW + ShopPills.Gap, 0f);
            rect.Size = new Vector2(PreviewW, ShopPills.H);
            return rect;
        }
    }

    /// <summary>The exit trail the swatch plays; null for a wake effect.</summary>
    internal ExitTrailFx? SwatchFxForTest => _fx;

    public override void _Ready()
    {
        var empty = new StyleBoxEmpty();
        // The whole-row button comes first, so the Preview and upsell buttons added after it sit above it and take the
        // presses in their rects.
        var main = new Button { MouseFilter = MouseFilterEnum.Pass };
        main.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        main.Pressed += () => Pressed?.Invoke();
        _previewButton = new Button { MouseFilter = MouseFilterEnum.Pass };
        _previewButton.Pressed += () => PreviewRequested?.Invoke();
        _upsellButton = new Button { MouseFilter = MouseFilterEnum.Pass };
        _upsellButton.Pressed += () => UpsellRequested?.Invoke();
        foreach (var button in new[] { main, _previewButton, _upsellButton })
        {
            foreach (var state in new[] { "normal", "hover", "pressed", "focus" })
                button.AddThemeStyleboxOverride(state, empty);
            AddChild(button);
        }
        // The bare effect has nothing to preview.
        _previewButton.Visible = Effect != ArrowEffect.Default;
        if (Effect.Trail != null)
            _fx ??= new ExitTrailFx(Effect.Trail, 7, SwatchCell, SwatchTrailLife, MotionSettings.ReducedMotion, SwatchSpan);
        Resized += PlaceButtons;
        PlaceButtons();
    }

    public override void _ExitTree()
    {
        // The particles count toward the shared cap until released.
        _fx?.Release();
    }

    private void PlaceButtons()
    {
        // Before the first layout the size is zero and every rect would be meaningless.
        if (Size.X <= 0f) return;
        Rect2 preview = PreviewSlot;
        _previewButton.Position = preview.Position;
        _previewButton.Size = preview.Size;
        bool upsell = UpsellVisible;
        _upsellButton.Visible = upsell;
        if (!upsell) return;
        Rect2 pill = SubPillRect();
        _upsellButton.Position = pill.Position;
        _upsellButton.Size = pill.Size;
    }

    public override void _Process(double delta)
    {
        if (_fx == null) return;
        // Off screen the trail rests and starts over when the row shows again.
        if (!IsVisibleInTree())
        {
            if (_travel > 0f) { _fx.Reset(); _travel = 0f; }
            return;
        }
        float dt = (float)delta;
        _travel += SwatchSpeed * dt;
        // Once the flight has crossed the swatch and every particle has faded, it flies again.
        if (_travel > SwatchSpan && _fx.Live == 0)
        {
            _fx.Reset();
            _travel = 0f;
        }
        float tip = SwatchLeft + Mathf.Min(_travel, SwatchSpan);
        _fx.Advance(dt, _travel, tip, Size.Y / 2f, 1f, 0f);
        QueueRedraw();
    }

    public override void _Draw()
    {
        var card = new StyleBoxFlat { BgColor = RouteStyle.PanelCream };
        card.SetCornerRadiusAll((int)CardRadius);
        DrawStyleBox(card, new Rect2(Vector2.Zero, Size));

        float cy = Size.Y / 2f;
        DrawSwatch(new Vector2(46f, cy));

        string pill = SubPillText;
        Rect2 preview = PreviewSlot;
        int nameFont = ShopPills.NameSize(Effect.Name, preview.Position.X - 12f);
        // With a sub-pill the name sits on the shop's name baseline above it; alone it is centred.
        float baseline = pill.Length > 0 ? ShopPills.NameBaselineY(cy) : cy + nameFont / 2.8f;
        DrawString(UiType.SemiBold, new Vector2(ShopPills.NameX, baseline), Effect.Name,
            HorizontalAlignment.Left, -1f, nameFont, RouteStyle.TextDark);
        if (pill == GiftLabel) DrawGiftPill(SubPillRect());
        else if (pill.Length > 0) ShopPills.DrawSubPill(this, SubPillRect(), pill);
        PlaceButtons();

        if (_previewButton.Visible)
        {
            int pFont = ShopPills.PillFont("Preview", PreviewW);
            Vector2 textSize = UiType.SemiBold.GetStringSize("Preview", HorizontalAlignment.Left, -1f, pFont);
            DrawString(UiType.SemiBold, preview.Position + new Vector2((PreviewW - textSize.X) / 2f, 24f + pFont / 2.8f),
                "Preview", HorizontalAlignment.Left, -1f, pFont, RouteStyle.TitleWarm);
        }

        if (Cosmetics.Instance.EquippedEffectId == Effect.Id)
            ShopPills.DrawEquipped(this, Size.X, cy);
        else if (Cosmetics.Instance.IsEffectOwned(Effect.Id))
            ShopPills.DrawEquip(this, Size.X, cy);
        else if (GiftPillVisible)
            ShopPills.DrawEquip(this, Size.X, cy, "Claim");
    }

    // The FREE GIFT pill leans like the shop's other tags, around its own centre.
    private void DrawGiftPill(Rect2 pill)
    {
        Vector2 center = pill.GetCenter();
        DrawSetTransformMatrix(new Transform2D(new Vector2(1f, 0f), new Vector2(SkewX, 1f), center));
        var local = new Rect2(-pill.Size / 2f, pill.Size);
        ShopPills.DrawSubPillFill(this, local, RouteStyle.AccentOrange);
        ShopPills.DrawSubPillText(this, local, GiftLabel, RouteStyle.PanelCream);
        // Reset so the skew does not leak into later draws.
        DrawSetTransform(Vector2.Zero, 0f, null);
    }

    // The swatch plays the effect: the exit trail's particles, or the wake behind a little arrow.
    private void DrawSwatch(Vector2 center)
    {
        Color ink = ShopCosmeticRow.EquippedSkinColor();
        if (_fx != null && Effect.Trail != null)
        {
            var (main, accent) = ExitTrailPainter.Tints(Effect.Trail, ink, RouteStyle.IsDark);
            ExitTrailPainter.Draw(this, _fx, main, accent, SwatchCell);
            return;
        }
        if (Effect.Wake is { } wake)
            DrawWake(wake, center, ink);
        ShopCosmeticRow.DrawFormSwatch(this, ArrowForm.Default, center + new Vector2(SwatchRadius * 0.45f, 0f),
            SwatchRadius * 0.55f, ink);
    }

    // The wake, tail faint to head strong, in the look of its kind.
    private void DrawWake(WakeStyle wake, Vector2 center, Color ink)
    {
        float left = center.X - SwatchRadius * 1.1f, right = center.X + SwatchRadius * 0.2f;
        const int steps = 8;
        for (int i = 0; i < steps; i++)
        {
            float t0 = i / (float)steps, t1 = (i + 1) / (float)steps;
            var a = new Vector2(Mathf.Lerp(left, right, t0), center.Y);
            var b = new Vector2(Mathf.Lerp(left, right, t1), center.Y);
            float alpha = wake.MaxAlpha * t1;
            Color color = wake.Kind == WakeKind.Prism
                ? Color.FromHsv(Mathf.PosMod(i * WakeStyle.PrismHuePerCell * 0.5f, 1f), 0.75f, 0.95f, alpha)
                : new Color(ink, alpha);
            switch (wake.Kind)
            {
                case WakeKind.Tiles:
                    if (i % 2 == 0) DrawRect(new Rect2((a + b) / 2f - new Vector2(3f, 3f), new Vector2(6f, 6f)), color);
                    break;
                case WakeKind.Crumbs:
                    DrawCircle((a + b) / 2f, 1.5f + 1.5f * t1, color, true, -1f, true);
                    break;
                default:
                    if (wake.GlowAlpha > 0f)
                        DrawLine(a, b, new Color(ink, wake.GlowAlpha * t1), 4f * wake.GlowWidth, true);
                    DrawLine(a, b, color, 4f * wake.CoreWidth, true);
                    break;
            }
        }
    }
}
