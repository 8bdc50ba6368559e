/*
 * Draws one shop-grid cell: a rounded panel with a rarity or bonus ribbon, a centered name, and
 * for items an optional struck-through list price, a coin mark and the price, plus child layers
 * for item art, the sale badge, a shader glow and sparkles. SetSpot loads a spot's texts and calls
 * PlaceParts, which sizes and places the art and sale layers from the tile's size. _Draw then
 * paints the panel and texts and re-queues those layers. Callers check Can for a motion, drive it
 * through Ambient with a phase p from 0 to 1, and reset it with EndAmbient; a bitmask of running
 * glow motions decides when the glow layer shows. Sizes scale from a 200-pixel-wide reference
 * tile.
 */
using System;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.UI;

/// <summary>
/// One grid cell — its own pixel size so the item art can take most of the
/// vertical, and price/sale colors ride the theme. Hover/cross/selected
/// state lives here so redraws only hit the cells that actually change.
/// </summary>
internal sealed partial class ShopGridTile : Control
{
    /// <summary>Hit target for the cell's input; it paints nothing itself.</summary>
    internal readonly Button Hit;

    /// <summary>
    /// The spot this tile shows; null leaves _Draw and DrawArt painting nothing. Hovered, CrossHint
    /// and Selected change only through SetHighlight.
    /// </summary>
    internal GridSpotBody? Spot { get; private set; }
    internal bool Hovered { get; private set; }
    internal bool CrossHint { get; private set; }
    internal bool Selected { get; private set; }

    // ---- shop ambient motion (tick-driven; spec shop-visual-motion,
    // shop_ambient_motion_spec.md; reduced motion: no calls → static) ----

    private const string GlowShaderPath = "res://assets/shaders/shop_grid_ambient.gdshader";
    /// <summary>
    /// Shared by every tile and loaded on the first SetUpGlow, so the shader resource is fetched
    /// once however many tiles exist.
    /// </summary>
    private static Shader? _glowShader;

    /// <summary>
    /// Peak rotation of the sale badge in radians; Ambient scales it by a decaying sine, so the
    /// badge never swings past this value.
    /// </summary>
    private const float SaleWiggleRad = 0.08726647f;

    /// <summary>
    /// Reusable four-point buffer for DrawStar, so drawing a star allocates no new array; each
    /// polygon overwrites it after the previous one has been submitted.
    /// </summary>
    private static readonly Vector2[] Star = new Vector2[4];

    // Cached shader parameter names, so the per-frame SetShaderParameter
    // calls don't build the same StringName again each time.
    private static readonly StringName UniSize = "rect_size";
    private static readonly StringName UniRadius = "radius";
    private static readonly StringName UniK = "k";
    private static readonly StringName UniEdge = "edge_color";
    private static readonly StringName UniSweep = "sweep";
    private static readonly StringName UniBreath = "breath";
    private static readonly StringName UniAurora = "aurora";
    private static readonly StringName UniStripeColor = "stripe_color";
    private static readonly StringName UniStripeInset = "stripe_inset";
    private static readonly StringName UniStripeStep = "stripe_step";
    private static readonly StringName UniStripeWidth = "stripe_width";
    private static readonly StringName UniStripeShift = "stripe_shift";
    private static readonly StringName UniWaveColor = "wave_color";
    private static readonly StringName UniWave = "wave";
    private static readonly StringName UniLift = "lift";

    /// <summary>
    /// Per-tile material, so each tile's shader values (sweep, breath, wave and so on) move
    /// independently while they share one shader.
    /// </summary>
    private readonly ShaderMaterial _glowMaterial = new();
    /// <summary>
    /// Bitmask of glow motions now running, one bit per Fx value set and cleared by Light; nonzero
    /// keeps the glow layer visible.
    /// </summary>
    private int _lights;
    /// <summary>
    /// Which sparkle motion the sparkle layer is drawing, with _sparkleP as its latest phase;
    /// SetSpot and EndAmbient reset it to None.
    /// </summary>
    private ShopGridAmbient.Fx _sparkle = ShopGridAmbient.Fx.None; // None = static
    private float _sparkleP;
    /// <summary>
    /// Coin center and radius captured during the last _Draw of a priced item, so CoinGlint can
    /// trace the coin drawn on the tile; _coinR stays 0 until then.
    /// </summary>
    private Vector2 _coinAt;
    private float _coinR;

    /// <summary>
    /// Gate for the ambient motions: a null spot allows none, GridWave fits any spot, and each
    /// other kind fits only its matching spot, for example Nudge only for skin or form items and
    /// SaleWiggle only for discounted items. Unknown kinds, including None, return false.
    /// </summary>
    internal bool Can(ShopGridAmbient.Fx kind)
    {
        var spot = Spot;
        if (spot == null) return false;
        return kind switch
        {
            ShopGridAmbient.Fx.Nudge =>
                spot.IsItem && spot.ItemKind is "skin" or "form",
            ShopGridAmbient.Fx.GemBob or ShopGridAmbient.Fx.GemSparkle =>
                spot.IsGem,
            ShopGridAmbient.Fx.RareSweep => spot.IsItem && spot.Rarity == "rare",
            ShopGridAmbient.Fx.EpicBreath => spot.IsItem && spot.Rarity == "epic",
            ShopGridAmbient.Fx.LegendShimmer or ShopGridAmbient.Fx.LegendTwinkle =>
                spot.IsItem && spot.Rarity == "legendary",
            ShopGridAmbient.Fx.StripeDrift => spot.Kind == "empty",
            ShopGridAmbient.Fx.GridWave => true,
            ShopGridAmbient.Fx.SaleWiggle => spot.IsItem && spot.Discount > 0,
            ShopGridAmbient.Fx.CoinGlint => spot.IsItem,
            _ => false,
        };
    }

    /// <summary>
    /// True only for a spot whose kind is "empty"; such spots keep the glow layer visible for their
    /// static stripes.
    /// </summary>
    private bool IsEmptySpot => Spot?.Kind == "empty";

    /// <summary>
    /// Must run after _glow exists, which is why the constructor calls it last among the layer
    /// setup steps; the layer starts hidden until RefreshGlow finds a reason to show it.
    /// </summary>
    private void SetUpGlow()
    {
        _glowMaterial.Shader = _glowShader ??= GD.Load<Shader>(GlowShaderPath);
        _glow.Material = _glowMaterial;
        _glow.Visible = false;
    }

    /// <summary>
    /// Pushes every layout- and theme-dependent shader value from the current size and spot; _Draw
    /// calls it on each paint, so resizes and theme switches reach the shader without extra hooks.
    /// </summary>
    private void StyleGlow(float cornerRadius, float k)
    {
        _glowMaterial.SetShaderParameter(UniSize, Size);
        _glowMaterial.SetShaderParameter(UniRadius, cornerRadius);
        _glowMaterial.SetShaderParameter(UniK, k);
        // Item tiles edge the glow in their rarity face color; gems and empty spots use the theme
        // gold.
        _glowMaterial.SetShaderParameter(UniEdge,
            Spot is { IsItem: true }
                ? ShopGridArt.RarityColors(Spot.Rarity).Face
                : RouteStyle.TextGold);
        _glowMaterial.SetShaderParameter(UniLift, RouteStyle.IsDark ? 0.6f : 0f);
        // Stripe color is transparent for non-empty spots, so only empty tiles show stripes, at 8%
        // opacity of the warm title color.
        _glowMaterial.SetShaderParameter(UniStripeColor,
            IsEmptySpot ? new Color(RouteStyle.TitleWarm, 0.08f) : Colors.Transparent);
        // Stripe geometry scales with the tile: at k = 1.5, inset 12, step 24 and width 4.5; the
        // width never falls below 2 pixels on small tiles.
        _glowMaterial.SetShaderParameter(UniStripeInset, 8f * k);
        _glowMaterial.SetShaderParameter(UniStripeStep, 16f * k);
        _glowMaterial.SetShaderParameter(UniStripeWidth, Mathf.Max(2f, 3f * k));
        _glowMaterial.SetShaderParameter(UniWaveColor,
            new Color(1f, 1f, 1f, RouteStyle.IsDark ? 0.6f : 1f));
        RefreshGlow();
    }

    /// <summary>
    /// The layer fills its whole rect with white; the material on _glow turns that quad into the
    /// actual glow, edge and stripe image.
    /// </summary>
    private static void DrawGlow(ShopGridLayer layer)
    {
        layer.DrawRect(new Rect2(Vector2.Zero, layer.Size), Colors.White);
    }

    private void Light(ShopGridAmbient.Fx kind, bool on)
    {
        // Each Fx value owns bit number (byte)kind, so the mask keeps distinct flags only while
        // those values stay below 32.
        int bit = 1 << (byte)kind;
        _lights = on ? _lights | bit : _lights & ~bit;
        RefreshGlow();
    }

    /// <summary>The expensive glow layer draws only while a light motion runs
    /// (or always for an empty spot's static stripes).</summary>
    private void RefreshGlow()
    {
        // Runs after every change to _lights and at the end of StyleGlow, so visibility always
        // follows the mask and the spot kind.
        _glow.Visible = _lights != 0 || IsEmptySpot;
    }

    /// <summary>Advance one motion. p = phase 0..1 tick-driven; reduced motion
    /// never calls (static tile). Touchless transform/shader-value changes.</summary>
    internal void Ambient(ShopGridAmbient.Fx kind, float p)
    {
        // Motion offsets are given for a 200-pixel-wide tile; a 300-pixel tile gives scale 1.5, so
        // Nudge's 3-pixel swing becomes 4.5.
        float scale = Size.X / 200f;
        switch (kind)
        {
            case ShopGridAmbient.Fx.Nudge:
                // Moves the whole art layer right by a half-sine, 0 at p = 0 and p = 1 and the
                // full swing at p = 0.5, so the art leaves and returns to its resting spot.
                _art.Position = _artAt + new Vector2(3f * scale * MathF.Sin(MathF.PI * p), 0);
                break;
            case ShopGridAmbient.Fx.GemBob:
                // Lifts the art layer (negative y) by up to 2 scaled pixels along the
                // ShopGridAmbient.Bell curve.
                _art.Position = _artAt - new Vector2(0, 2f * scale * ShopGridAmbient.Bell(p));
                break;
            case ShopGridAmbient.Fx.SaleWiggle:
                // Two full sine swings over the phase, shrinking linearly to zero at p = 1; at p =
                // 0.125 the badge sits at 0.875 of SaleWiggleRad. It turns around the center that
                // PlaceParts set as pivot.
                _sale.Rotation = SaleWiggleRad * MathF.Sin(4 * MathF.PI * p) * (1f - p);
                break;
            case ShopGridAmbient.Fx.GemSparkle:
            case ShopGridAmbient.Fx.LegendTwinkle:
            case ShopGridAmbient.Fx.CoinGlint:
                // Sparkle kinds only record kind and phase and ask the sparkle layer to redraw;
                // DrawSparkle does the painting.
                _sparkle = kind; _sparkleP = p; _sparkleLayer.QueueRedraw();
                break;
            case ShopGridAmbient.Fx.RareSweep:
                // x carries the sweep position p; y is an intensity that rises fast and is capped
                // at 1, for example p = 0.05 gives about 0.47 and any p from roughly 0.11 to 0.89
                // gives 1.
                _glowMaterial.SetShaderParameter(UniSweep,
                    new Vector2(p, Mathf.Min(1f, MathF.Sin(MathF.PI * p) * 3f)));
                // Each glow-based motion sets its bit so the hidden glow layer becomes visible
                // while it runs.
                Light(kind, true);
                break;
            case ShopGridAmbient.Fx.EpicBreath:
                _glowMaterial.SetShaderParameter(UniBreath, ShopGridAmbient.Bell(p));
                Light(kind, true);
                break;
            case ShopGridAmbient.Fx.LegendShimmer:
                _glowMaterial.SetShaderParameter(UniAurora,
                    new Vector2(p * 0.35f, ShopGridAmbient.Bell(p)));
                Light(kind, true);
                break;
            case ShopGridAmbient.Fx.StripeDrift:
                // Smoothstep of the phase, so the stripes ease in and out: p = 0.25 gives about
                // 0.156 and p = 0.5 gives 0.5. No Light call is needed, since empty spots keep the
                // glow visible anyway.
                _glowMaterial.SetShaderParameter(UniStripeShift, p * p * (3f - 2f * p));
                break;
            case ShopGridAmbient.Fx.GridWave:
                _glowMaterial.SetShaderParameter(UniWave, p);
                // A wave at phase 0 counts as not running, so the glow layer can hide again when
                // the wave reaches p = 0.
                Light(kind, p > 0f);
                break;
        }
    }

    /// <summary>Snap back to the resting state: art offset zero, shader values
    /// zero, sparkle static, glow light kinds off.</summary>
    internal void EndAmbient(ShopGridAmbient.Fx kind)
    {
        // Each case undoes exactly what the matching Ambient case changed, clearing the glow bit
        // where Ambient set one.
        switch (kind)
        {
            case ShopGridAmbient.Fx.Nudge:
            case ShopGridAmbient.Fx.GemBob:
                _art.Position = _artAt;
                break;
            case ShopGridAmbient.Fx.RareSweep:
                _glowMaterial.SetShaderParameter(UniSweep, Vector2.Zero);
                Light(kind, false);
                break;
            case ShopGridAmbient.Fx.EpicBreath:
                _glowMaterial.SetShaderParameter(UniBreath, 0f);
                Light(kind, false);
                break;
            case ShopGridAmbient.Fx.LegendShimmer:
                _glowMaterial.SetShaderParameter(UniAurora, Vector2.Zero);
                Light(kind, false);
                break;
            case ShopGridAmbient.Fx.StripeDrift:
                _glowMaterial.SetShaderParameter(UniStripeShift, 0f);
                break;
            case ShopGridAmbient.Fx.SaleWiggle:
                _sale.Rotation = 0f;
                break;
            case ShopGridAmbient.Fx.GridWave:
                _glowMaterial.SetShaderParameter(UniWave, 0f);
                Light(kind, false);
                break;
            default:
                // Sparkle kinds clear only if they are the current sparkle, so ending an older
                // sparkle does not stop a newer one of another kind.
                if (_sparkle == kind)
                {
                    _sparkle = ShopGridAmbient.Fx.None;
                    _sparkleLayer.QueueRedraw();
                }
                break;
        }
    }

    /// <summary>
    /// Read-only views of the motion state: offset of the art from rest, whether a sparkle or glow
    /// is active, and the sale badge's current rotation.
    /// </summary>
    internal Vector2 ArtOffset => _art!.Position - _artAt;
    internal bool Sparkling => _sparkle != ShopGridAmbient.Fx.None;
    internal bool Glowing => _lights != 0;
    internal float SaleRotation => _sale.Rotation;

    /// <summary>Test seam: one draw pass of the sparkle layer.</summary>
    internal void DrawSparkleForTest()
    {
        // Sends a draw notification straight to the sparkle layer, so DrawSparkle runs once
        // without waiting for a frame.
        _sparkleLayer.Notification((int)CanvasItem.NotificationDraw);
    }

    private void DrawSparkle(ShopGridLayer layer)
    {
        // Reduced motion suppresses sparkles at draw time even if a sparkle kind was set.
        if (!Sparkling || MotionSettings.ReducedMotion) return;
        // The coin glint follows the coin drawn by _Draw, so it is skipped until _coinR is set;
        // its phase runs 10% faster than p.
        if (_sparkle == ShopGridAmbient.Fx.CoinGlint)
        {   // surface glint along the coin's circle
            if (_coinR > 0f)
                AmbientMotion.DrawDiscGlint(layer, _coinAt, _coinR, _sparkleP * 1.1f,
                    0, 1f, Colors.White, 0.6f, 1.1f, 1.1f);
            return;
        }
        // Same 200-pixel reference scale as Ambient, applied to star size and position.
        float ui = Size.X / 200f;
        float s = ShopGridAmbient.Bell(_sparkleP);
        // Below this brightness from the Bell curve the star would be invisible, so the draw is
        // skipped.
        if (s <= 0.001f) return; // nothing visible at this phase
        Color paint = RouteStyle.IsDark
            ? RouteStyle.StarHighlight : RouteStyle.TextGold;
        // The gem star sits up and to the right of the art center, just outside the art radius;
        // the legend twinkle sits near the bottom-left corner, inset 16 scaled pixels.
        if (_sparkle == ShopGridAmbient.Fx.GemSparkle)
            DrawStar(layer, _artAt + new Vector2(_artR * 1.15f, -_artR * 1.05f),
                6f * ui, new Color(paint, 0.8f * s));
        else if (_sparkle == ShopGridAmbient.Fx.LegendTwinkle)
            DrawStar(layer, new Vector2(16f * ui, Size.Y - 16f * ui),
                6.5f * ui, new Color(paint, 0.75f * s));
    }

    /// <summary>
    /// Builds a four-point star from two thin diamonds, one vertical and one horizontal, both
    /// centered at the given point; with reach 6 the waist half-width is 1.08.
    /// </summary>
    private static void DrawStar(CanvasItem ci, Vector2 at, float reach, Color paint)
    {
        float a = reach * 0.18f; // inner (concave) radius of the plus shape
        Star[0] = at + new Vector2(0, -reach);
        Star[1] = at + new Vector2(a, 0);
        Star[2] = at + new Vector2(0, reach);
        Star[3] = at + new Vector2(-a, 0);
        ci.DrawColoredPolygon(Star, paint);
        Star[0] = at + new Vector2(-reach, 0);
        Star[1] = at + new Vector2(0, -a);
        Star[2] = at + new Vector2(reach, 0);
        Star[3] = at + new Vector2(0, a);
        ci.DrawColoredPolygon(Star, paint);
    }

    // Reused StyleBoxes; sizes and colors are set from Size on each draw.
    private readonly StyleBoxFlat _box = new();
    /// <summary>
    /// _ribbon is also lent to DrawItemArt for surface swatches, which overwrite its BgColor, so
    /// _Draw sets that color again just before drawing the ribbon.
    /// </summary>
    private readonly StyleBoxFlat _ribbon = new();
    private readonly StyleBoxFlat _saleBox = new();

    // Part controls: the art and sale badge, with the shader glow layer and
    // the animated sparkle layer drawn over them.
    private readonly ShopGridLayer _art;
    /// <summary>
    /// Its position is the badge's top-left corner and its pivot the badge's center, both set in
    /// PlaceParts.
    /// </summary>
    private readonly ShopGridLayer _sale;
    private readonly ShopGridLayer _glow;
    private readonly ShopGridLayer _sparkleLayer;

    private int _captionSize = 10;
    private string _name = "", _price = "", _listPrice = "", _ribbonText = "",
        _saleText = "", _sub = "";
    /// <summary>
    /// Art center in tile coordinates; the art layer is placed here and draws around its own
    /// origin, so motions move the layer and EndAmbient restores it to this point.
    /// </summary>
    private Vector2 _artAt;
    /// <summary>
    /// Art radius from PlaceParts; items draw at this radius and gems at 1.6 times it.
    /// </summary>
    private float _artR;
    /// <summary>
    /// Sale badge width, 0 when there is no sale text; it also hides the badge and narrows the
    /// ribbon's space.
    /// </summary>
    private float _saleW;

    public ShopGridTile()
    {
        // The tile itself ignores the mouse so the Hit button receives input; Hit passes events on
        // to parents too.
        MouseFilter = MouseFilterEnum.Ignore;

        // Name/price are custom-drawn; the Hit button only takes input, and
        // every state's style is emptied so it paints nothing over the panel.
        Hit = new Button { Name = "Hit", MouseFilter = MouseFilterEnum.Pass, FocusMode = FocusModeEnum.None };
        // One empty style box serves all five button states, so no hover or press look ever covers
        // the custom-drawn panel.
        var transparent = new StyleBoxEmpty();
        foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            Hit.AddThemeStyleboxOverride(state, transparent);
        Hit.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(Hit);

        // Each layer is built with one of this tile's draw methods, so the art, sale badge, glow
        // and sparkles redraw independently of the panel.
        _art = new ShopGridLayer("Art", DrawArt);
        _sale = new ShopGridLayer("Sale", DrawSale);
        _glow = new ShopGridLayer("Glow", DrawGlow);
        _sparkleLayer = new ShopGridLayer("Sparkle", DrawSparkle);
        _glow.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _sparkleLayer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Child order sets stacking: glow and sparkles are added last, so they are drawn over the
        // art and the sale badge.
        AddChild(_art);
        AddChild(_sale);
        AddChild(_glow);
        AddChild(_sparkleLayer);
        SetUpGlow();
        _ribbon.SetCornerRadiusAll(8);
        _saleBox.SetCornerRadiusAll(8);
        // Every resize re-places the parts and repaints, keeping scale-derived sizes in step with
        // the tile.
        Resized += () => { PlaceParts(); QueueRedraw(); };
    }

    private void PlaceParts()
    {
        float w = Size.X, h = Size.Y;
        float scale = w / 200f;
        // Caption text scales with the tile but never drops below 10 points.
        _captionSize = Math.Max(10, (int)(UiType.Caption * scale));

        // Art sits at horizontal center, 42% down; for a 200×260 tile that is (100, 109.2) with
        // radius min(34, 39) = 34.
        _artAt = new Vector2(w / 2f, h * 0.42f);
        _artR = Mathf.Min(w * 0.17f, h * 0.15f);
        _art.Position = _artAt;
        _art.QueueRedraw();

        float pad = 8f * scale;
        // Badge width is the sale text width plus 6 scaled pixels of padding per side; it depends
        // on _saleText, so SetSpot fills the texts before calling this method.
        _saleW = _saleText.Length == 0 ? 0
            : UiType.Bold.GetStringSize(_saleText, HorizontalAlignment.Left, -1, _captionSize).X
                + 12f * scale;
        _sale.Visible = _saleW > 0;
        // Top-right corner, inset by the same scaled pad on both edges.
        _sale.Position = new Vector2(w - pad - _saleW, pad);
        _sale.Size = new Vector2(_saleW, _captionSize + 10f * scale);
        _sale.PivotOffset = _sale.Size / 2f;
        // Clears any wiggle left in progress, since a re-layout also resets the pivot.
        _sale.Rotation = 0f;
        _sale.QueueRedraw();
    }

    internal void SetSpot(GridSpotBody? spot)
    {
        Spot = spot;
        // All texts are cleared first so a new spot never shows leftovers from the previous one.
        _name = _price = _listPrice = _ribbonText = _saleText = _sub = "";
        if (spot?.IsItem == true)
        {
            _name = ItemName(spot);
            // Invariant culture keeps prices as plain digits whatever the system locale.
            _price = spot.Price.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _listPrice = spot.Discount > 0
                ? spot.ListPrice.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
            _ribbonText = ShopGridArt.RarityLabel(spot.Rarity);
            // The sale text leads with a typographic minus sign, for example a 20 discount reads
            // as −20%.
            _saleText = spot.Discount > 0 ? $"−{spot.Discount}%" : "";
        }
        else if (spot?.IsGem == true)
        {
            _name = GemLabel(spot);
            // Gem tiles use a fixed ribbon and a fixed hint line; any other non-null spot is
            // treated as empty.
            _ribbonText = "Bonus";
            _sub = "In row or column";
        }
        else if (spot != null)
        {
            _name = "Empty";
            _sub = "Fills later";
        }
        // A new spot drops any running sparkle; PlaceParts below also resets the art position and
        // the badge rotation.
        _sparkle = ShopGridAmbient.Fx.None;
        PlaceParts();
        _sparkleLayer?.QueueRedraw();
        QueueRedraw();
    }

    internal void SetHighlight(bool hovered, bool cross, bool selected)
    {
        // Repaints only when one of the three flags actually changes.
        if (Hovered == hovered && CrossHint == cross && Selected == selected) return;
        Hovered = hovered;
        CrossHint = cross;
        Selected = selected;
        QueueRedraw();
    }

    internal string NameText => _name;
    internal string PriceText => _price;
    internal string ListPriceText => _listPrice;
    internal string RibbonText => _ribbonText;
    internal string SaleText => _saleText;
    internal bool RibbonVisible => _ribbonText.Length > 0;
    internal bool SalePanelVisible => _sale.Visible;

    /// <summary>The cosmetic's real name; an unknown id falls back to the
    /// id itself in title case.</summary>
    internal static string ItemName(GridSpotBody spot)
    {
        // Each known kind looks the id up in its own catalog; an unknown kind or an id the catalog
        // cannot find leaves null.
        string? found = spot.ItemKind switch
        {
            "skin" => ArrowSkin.Find(spot.ItemId)?.Name,
            "surface" => BoardSurface.Find(spot.ItemId)?.Name,
            "effect" => ArrowEffect.Find(spot.ItemId)?.Name,
            "form" => ArrowForm.Find(spot.ItemId)?.Name,
            "palette" => RoutePalette.Find(spot.ItemId)?.Name,
            "tapsound" => TapSound.Find(spot.ItemId)?.Name,
            "frame" => PaidFrame.Find(spot.ItemId)?.Name,
            _ => null,
        };
        // Fallback turns hyphens into spaces and title-cases the result, so an id like "neon-dusk"
        // reads "Neon Dusk".
        return found ?? System.Globalization.CultureInfo.InvariantCulture.TextInfo
            .ToTitleCase(spot.ItemId.Replace('-', ' '));
    }

    /// <summary>Plain-language category label for an item kind.</summary>
    internal static string KindLabel(string kind) => kind switch
    {
        "skin" => "Arrow skin",
        "surface" => "Board surface",
        "effect" => "Effect",
        "form" => "Arrow form",
        "palette" => "Route palette",
        "tapsound" => "Tap sound",
        "frame" => "Avatar frame",
        _ => "Item",
    };

    /// <summary>Human label for a gem/pack payout.</summary>
    internal static string GemLabel(GridSpotBody spot) => GemLabel(spot.GemKind, spot.Amount);

    /// <summary>
    /// Tickets get a singular label for exactly 1; unknown gem kinds show only the signed amount.
    /// </summary>
    internal static string GemLabel(string gem, int amount) => gem switch
    {
        "coins" => $"+{amount} coins",
        "guidance_plus" => $"+{amount} Guidance+",
        "ticket" => amount == 1 ? "+1 ticket" : $"+{amount} tickets",
        _ => $"+{amount}",
    };

    // ---- drawing ----

    public override void _Draw()
    {
        // Nothing is drawn without a spot or before the tile has a width.
        if (Spot == null || Size.X <= 0f) return;
        // The art and sale layers are re-queued on every panel paint so theme colors stay in sync
        // with the panel.
        _art.QueueRedraw();
        _sale.QueueRedraw();
        var rect = new Rect2(Vector2.Zero, Size);
        float w = Size.X, h = Size.Y;
        float scale = w / 200f;
        // Corner radius 16 at the 200-pixel reference, so a 150-pixel tile gets 12.
        float r = 16f * scale;

        _box.SetCornerRadiusAll((int)r);
        // Items sit on cream, gems on the gem fill, and empty spots on the inset panel color.
        _box.BgColor = Spot.IsItem ? RouteStyle.PanelCream
            : Spot.IsGem ? ShopGridArt.GemFill : RouteStyle.PanelInset;
        // Selection wins over hover, and hover over the cross hint; the cross hint alone gets a
        // half-transparent purple border.
        int border = Selected ? 4 : Hovered ? 3 : CrossHint ? 3 : 0;
        _box.BorderColor = Selected ? RouteStyle.AccentOrange
            : Hovered ? RouteStyle.AccentPurple
            : new Color(RouteStyle.AccentPurple, 0.5f);
        // Rarity tints the resting border too — it reads as rank at a glance.
        if (border == 0 && Spot.IsItem && Spot.Rarity is "rare" or "epic" or "legendary")
        {
            // Rarity gets a faint 2-pixel border only when no highlight border applies, so
            // highlight borders always show unchanged.
            border = 2;
            _box.BorderColor = new Color(ShopGridArt.RarityColors(Spot.Rarity).Face, 0.35f);
        }
        _box.SetBorderWidthAll(border);
        DrawStyleBox(_box, rect);

        // Pushes the current size and theme to the glow shader on every paint.
        StyleGlow((int)r, scale);
        float pad = 8f * scale; int m = _captionSize;

        // Main text line sits at 73% of the height; body text scales with the tile but never drops
        // below 12 points.
        float bodyBottom = h * 0.73f;
        int bodySize = Math.Max(12, (int)(UiType.Body * scale));

        // Empty spots show only two centered lines, with no ribbon, art or price.
        if (Spot.Kind == "empty")
        {
            DrawCentered(_name, bodyBottom - h * 0.12f,
                bodySize, new Color(RouteStyle.TitleWarm, 0.8f), UiType.SemiBold);
            DrawCentered(_sub, bodyBottom + h * 0.02f,
                m, new Color(RouteStyle.TitleWarm, 0.6f), UiType.Medium);
            return;
        }

        float saleW = _saleW;

        // Shrink the kind badge (never below 9px) until it and the sale badge
        // leave room for each other — a long kind name on a narrow tile would
        // otherwise run straight into it.
        int m2 = m;
        // Steps the ribbon font down one point at a time while ribbon, sale badge and three pads
        // exceed the tile width, stopping at 9 even if they still overflow.
        while (m2 > 9
               && UiType.Bold.GetStringSize(_ribbonText, HorizontalAlignment.Left,
                      -1, m2).X + 12f * scale + saleW + pad * 3f > w)
            m2--;

        // Gems always get the green ribbon with white text; items take their rarity's colors.
        var (rib, ink) = Spot.IsGem
            ? (ShopGridArt.GemGreen, Colors.White)
            : ShopGridArt.RarityColors(Spot.Rarity);
        // The ribbon box is sized from its text at the shrunken size m2, plus 10 scaled pixels of
        // height and 12 of width.
        float rh = m2 + 10f * scale;
        float rw = UiType.Bold.GetStringSize(_ribbonText, HorizontalAlignment.Left, -1, m2).X + 12f * scale;
        _ribbon.BgColor = rib;
        DrawStyleBox(_ribbon, new Rect2(pad, pad, rw, rh));
        // Text y is the ribbon's middle plus m2/2.8, the same baseline offset DrawCentered uses.
        DrawString(UiType.Bold, new Vector2(pad + 6f * scale, pad + rh / 2f + m2 / 2.8f),
            _ribbonText, HorizontalAlignment.Left, -1, m2, ink);

        if (Spot.IsGem)
        {
            DrawCentered(_name, bodyBottom, bodySize, RouteStyle.TextDark, UiType.SemiBold);
            DrawCentered(_sub, bodyBottom + h * 0.14f, m,
                RouteStyle.TitleWarm, UiType.Medium);
            return;
        }

        // Shrinks the item name down to 11 points at most so it fits between the side pads.
        int nameSize = bodySize;
        while (nameSize > 11 && UiType.SemiBold.GetStringSize(
                   _name, HorizontalAlignment.Left, -1, nameSize).X > w - pad * 2f)
            nameSize--;
        DrawCentered(_name, bodyBottom, nameSize, RouteStyle.TextDark, UiType.SemiBold);

        // Price: the struck-through list price (when on sale), then the coin
        // mark, then the price — centered together as one group.
        float coinBand = h * 0.89f;
        // The coin mark is 1.05 times the price font size wide; with a list price, that text plus
        // a 6-pixel gap comes first.
        int ps = bodySize;
        float armW = ps * 1.05f;
        float priceW = UiType.Bold.GetStringSize(
            _price, HorizontalAlignment.Left, -1, ps).X;
        float priceFixed = _listPrice.Length == 0 ? 0f
            : UiType.Medium.GetStringSize(
                  _listPrice, HorizontalAlignment.Left, -1, m).X + 6f * scale;
        // Centers the whole group: list price, coin, a 4-pixel gap and the price; with width 200,
        // group width 80 gives x = 60.
        float x = (w - (priceFixed + armW + 4f * scale + priceW)) / 2f;
        if (priceFixed > 0f)
        {
            Color slash = new(RouteStyle.TitleWarm, 0.75f);
            DrawString(UiType.Medium, new Vector2(x, coinBand + m / 2.8f),
                _listPrice, HorizontalAlignment.Left, -1, m, slash);
            // Strike line crosses the list price at the band's middle and extends one pixel past
            // each end of the text.
            DrawLine(new Vector2(x - 1, coinBand),
                     new Vector2(x + priceFixed - 6f * scale + 1, coinBand),
                     slash, Mathf.Max(1.5f, 2f * scale), antialiased: true);
        }
        // Coin center and radius are stored for the CoinGlint sparkle, which draws on another
        // layer.
        _coinAt = new Vector2(x + priceFixed + armW / 2f, coinBand);
        _coinR = armW * 0.46f;
        CoinIcon.DrawCoin(this, _coinAt, armW, 0, 1f);
        DrawString(UiType.Bold, new Vector2(x + priceFixed + armW + 4f * scale,
            coinBand + ps / 2.8f), _price, HorizontalAlignment.Left, -1, ps,
            RouteStyle.TitleWarm);
    }

    /// <summary>
    /// The y given is the line's middle; adding size/2.8 turns it into the baseline DrawString
    /// expects.
    /// </summary>
    private void DrawCentered(string text, float baseline, int size, Color color, Font font)
    {
        float width = font.GetStringSize(text, HorizontalAlignment.Left, -1, size).X;
        DrawString(font, new Vector2((Size.X - width) / 2f, baseline + size / 2.8f),
            text, HorizontalAlignment.Left, -1, size, color);
    }

    private void DrawSale(ShopGridLayer layer)
    {
        // Draws nothing without sale text or for non-item spots.
        if (_saleW <= 0 || Spot?.IsItem != true) return;
        float scale = Size.X / 200f;
        _saleBox.BgColor = RouteStyle.AccentOrange;
        // Badge box fills the whole sale layer, whose size PlaceParts took from the text width.
        layer.DrawStyleBox(_saleBox, new Rect2(Vector2.Zero, layer.Size));
        layer.DrawString(UiType.Bold, new Vector2(6f * scale, layer.Size.Y / 2f + _captionSize / 2.8f),
            _saleText, HorizontalAlignment.Left, -1, _captionSize, RouteStyle.PanelCream);
    }

    private void DrawArt(ShopGridLayer layer)
    {
        if (Spot == null || Size.X <= 0f) return;
        // Art draws around the layer origin, which PlaceParts placed at _artAt.
        if (Spot.IsGem) DrawGem(layer, _artR * 1.6f);
        else if (Spot.IsItem) DrawItemArt(layer, Spot, _artR, _ribbon);
    }

    /// <summary>Coins / Guidance+ / ticket packs.</summary>
    private void DrawGem(CanvasItem ci, float size)
    {
        // Any gem kind other than coins and Guidance+ is drawn with the ticket icon.
        switch (Spot!.GemKind)
        {
            case "coins":
                CoinIcon.DrawCoin(ci, Vector2.Zero, size);
                break;
            case "guidance_plus":
                Icons.Draw(ci, Consumable.GuidancePlus.Icon, Vector2.Zero, size, ShopGridArt.GemGreen);
                break;
            default:
                Icons.Draw(ci, "ticket", Vector2.Zero, size, ShopGridArt.GemGreen);
                break;
        }
    }

    /// <summary>The item artwork — skin arrow, surface band or effect dots —
    /// drawn around the origin.</summary>
    internal static void DrawItemArt(CanvasItem ci, GridSpotBody spot, float r, StyleBoxFlat box)
    {
        // All art is drawn around the canvas origin; callers place the canvas where the art should
        // appear.
        var center = Vector2.Zero;
        switch (spot.ItemKind)
        {
            case "skin":
                if (ArrowSkin.Find(spot.ItemId) is { } skin)
                    ShopGridArt.DrawGradientArrow(ci, skin, center, r);
                else
                    Icons.Draw(ci, "sparkles", center, r * 2f, RouteStyle.TitleWarm);
                break;
            case "surface":
                if (BoardSurface.Find(spot.ItemId) is { } surface)
                {
                    box.BgColor = surface.BaseColor;
                    // Surface swatch is a rounded 2r by 1.6r box in the surface's base color,
                    // centered on the origin.
                    ci.DrawStyleBox(box, new Rect2(center - new Vector2(r, r * 0.8f), new Vector2(r * 2, r * 1.6f)));
                }
                else
                    Icons.Draw(ci, "sparkles", center, r * 2f, RouteStyle.TitleWarm);
                break;
            case "effect":
                if (ArrowEffect.Find(spot.ItemId) is { Trail: { } trail })
                {
                    var (marker, glow) = ExitTrailPainter.Tints(trail, RouteStyle.Stroke, RouteStyle.IsDark);
                    // Eight dots on a ring of radius 0.8r, alternating marker and glow tints; at r
                    // = 34 the ring is 27.2 and each dot 5.44, never under 3.
                    for (int i = 0; i < 8; i++)
                    {
                        float a = i * Mathf.Tau / 8;
                        ci.DrawCircle(center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r * 0.8f,
                            Mathf.Max(3f, r * 0.16f), (i & 1) == 0 ? marker : glow, antialiased: true);
                    }
                    // A larger glow-tinted dot marks the center.
                    ci.DrawCircle(center, r * 0.28f, glow, antialiased: true);
                }
                else
                    Icons.Draw(ci, "route", center, r * 2f, RouteStyle.AccentPurple);
                break;
            case "form":
                if (ArrowForm.Find(spot.ItemId) is { } form)
                    ShopCosmeticRow.DrawFormSwatch(ci, form, center, r);
                else
                    Icons.Draw(ci, "sparkles", center, r * 2f, RouteStyle.TitleWarm);
                break;
            case "palette":
                if (RoutePalette.Find(spot.ItemId) is { } palette)
                    ShopCosmeticRow.DrawPaletteSwatch(ci, palette, center, r);
                else
                    Icons.Draw(ci, "sparkles", center, r * 2f, RouteStyle.TitleWarm);
                break;
            case "tapsound":
                // The "volume-2" glyph stands for the sound.
                Icons.Draw(ci, "volume-2", center, r * 2f, RouteStyle.TitleWarm);
                break;
            case "frame":
                // Arc ring + a person glyph — readable at tile scale.
                var frameColor = RouteStyle.TextGold;
                // Full ring in 40 segments with a stroke of at least 3 pixels, then a person icon
                // at 1.2r inside it.
                ci.DrawArc(center, r, 0, Mathf.Tau, 40, frameColor,
                    Mathf.Max(3f, r * 0.22f), antialiased: true);
                Icons.Draw(ci, "user", center, r * 1.2f, RouteStyle.TitleWarm);
                break;
            // Unknown item kinds fall back to the sparkles icon, the same placeholder used when a
            // catalog lookup fails.
            default:
                Icons.Draw(ci, "sparkles", center, r * 2f, RouteStyle.TitleWarm);
                break;
        }
    }
}
