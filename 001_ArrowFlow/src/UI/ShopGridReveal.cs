using System.Collections.Generic;

namespace ArrowFlow.UI;
using Gameplay;
using Godot;

/// <summary>
/// The reveal won with a grid box: a dim scrim, the item drawn big and the
/// rarity word, name and bonus underneath.  Common/uncommon show a cream card
/// with one "Nice!" button; a tap outside the card, the button or Escape closes
/// it, and it closes on its own after <see cref="AutoCloseSec"/>.  Rare and up
/// add full-screen radial rays, bigger art and a "Tap anywhere" hint after
/// <see cref="HintAfterSec"/>; any tap closes them.
/// </summary>
sealed partial class ShopGridReveal : Control
{
    internal GridSpotBody Spot { get; }
    internal bool Spotlight { get; }
    internal bool HintShown { get; private set; }
    internal bool Closed { get; private set; }
    internal Button NiceButton { get; private set; }
    internal ShaderMaterial Rays { get; private set; }

    internal ShopGridLayer Stage { get; private set; }

    internal double Elapsed => _time;

    internal const string NodeName = "GridReveal";
    internal const string Sound = "success-wow";
    internal const string NiceLabel = "Nice!";
    internal const string EquippedLabel = "Equipped";
    internal const string HintLabel = "Tap anywhere";
    internal const float AutoCloseSec = 3;
    internal const float HintAfterSec = 1;

    /// <summary>The common/uncommon pop-in: Stage 0.7 → 1, BACK/OUT.</summary>
    internal const float PopSec = 0.4f;
    internal const float PopFrom = 0.7f;

    /// <summary>Ignore a tap this soon — the pack tap that revealed the card
    /// must not also close it.</summary>
    const float TapGuardSec = 0.3f;

    const string RaysShaderPath = "res://assets/shaders/shop_grid_reveal.gdshader";
    static Shader _raysShader;

    readonly string _name, _kindLine, _rarityWord, _bonus;
    readonly bool _equipped;
    readonly Color _rarityColor;

    double _time;

    // This panel's own layout, recomputed by Place.
    Vector2 _artAt;
    float _artR;
    Rect2 _card, _button, _chip;
    float _nameY, _kindY, _bonusY, _hintY;

    const float CardMaxWidth = 520;                      // card width cap; narrow screens fill
    const float CardPad = 28f;                           // padding around the art
    const float ChipH = 44f;                             // "Equipped" chip height
    const float ButtonH = 88f;

    static readonly Vector2[] Tick = new Vector2[3];     // the ✓ mark

    /// <summary>Rare and up are the spotlight.</summary>
    internal static bool IsSpotlight(string rarity) => rarity is "rare" or "epic" or "legendary";

    /// <summary>The bonus, underneath the item: a single gem names itself,
    /// several read "+n bonuses", none draws no line.</summary>
    internal static string BonusLine(List<GridGemBody> gems) => gems == null || gems.Count == 0 ? null
        : gems.Count == 1 ? ShopGridTile.GemLabel(gems[0].Gem, gems[0].Amount)
        : $"+{gems.Count} bonuses";

    /// <summary>Mount the reveal under <paramref name="host"/>.</summary>
    internal static ShopGridReveal Open(Node host, GridSpotBody spot, List<GridGemBody> gems, bool equipped)
    {
        var reveal = new ShopGridReveal(spot, gems, equipped);
        host.AddChild(reveal);
        return reveal;
    }

    /// <summary>
    /// The items default to an empty GridSpotBody with no gems and not equipped.
    /// </summary>
    public ShopGridReveal() : this(new GridSpotBody(), null, false) { }  // Godot instantiation + tests

    readonly StyleBoxFlat _box = new(), _artBox = new();

    internal ShopGridReveal(GridSpotBody spot, List<GridGemBody> gems, bool equipped)
    {
        Spot = spot;
        Spotlight = IsSpotlight(spot.Rarity);
        _name = ShopGridTile.ItemName(spot);
        _rarityWord = ShopGridArt.RarityLabel(spot.Rarity);
        _kindLine = $"{_rarityWord} · {ShopGridTile.KindLabel(spot.ItemKind)}";
        _bonus = BonusLine(gems);
        _equipped = equipped;
        _rarityColor = Spotlight ? ShopGridArt.RarityColors(spot.Rarity).Item1 : RouteStyle.TitleWarm;
    }

    public override void _Ready()
    {
        Name = NodeName;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;

        _box.SetCornerRadiusAll(32);
        _artBox.SetCornerRadiusAll(8);

        Stage = new ShopGridLayer("Stage", DrawStage);
        if (Spotlight)
        {
            // The rays first, full-rect.  MouseFilter Ignore so a tap reaches this.
            var rays = new ColorRect
            {
                Name = "Rays",
                Color = Colors.White,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            rays.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            // The shader loads once and is then shared by every reveal.
            Rays = new ShaderMaterial { Shader = _raysShader ??= GD.Load<Shader>(RaysShaderPath) };
            rays.Material = Rays;
            AddChild(rays);
            Stage.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);   // full screen, no button
        }
        else
        {
            // An invisible button over the drawn one; Pass lets the tap through as well.
            NiceButton = new Button { Name = "NiceBtn", MouseFilter = MouseFilterEnum.Pass,
                FocusMode = FocusModeEnum.None };
            var flat = new StyleBoxEmpty();
            foreach (var s in new[] { "normal", "hover", "pressed", "focus", "disabled" })
                NiceButton.AddThemeStyleboxOverride(s, flat);
            NiceButton.Pressed += Close;
            Stage.AddChild(NiceButton);
        }
        AddChild(Stage);

        Resized += Place;
        Place();
        // Spotlight reveals have no pop-in. Under reduced motion, Stage is simply shown at scale
        // 1.
        if (!Spotlight && !MotionSettings.ReducedMotion)
        {
            // Back-out: a small overshoot past 1 and back.
            Stage.Scale = new Vector2(PopFrom, PopFrom);
            CreateTween().TweenProperty(Stage, "scale", Vector2.One, PopSec)
                .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        }
        AudioManager.Instance?.PlaySfx(Sound);
    }

    /// <summary>Lays out the art, the text lines, the chip and the button for the
    /// current size; the small card is centred on screen.</summary>
    void Place()
    {
        float w = Size.X, h = Size.Y;
        // Place runs before the first layout pass, when Size can still be zero. The Resized event
        // runs it again once the size is real.
        if (w <= 0) return;

        if (Spotlight)
        {
            // The art top-anchored at 0.34 h, then the rarity word, the title, the
            // bonus and the chip below it; the hint bottom-anchored at 0.84 h.
            _artR = Mathf.Min(w * 0.17f, 96);
            float artTop = h * 0.34f;
            _artAt = new Vector2(w / 2f, artTop);
            // The rarity word sits below the ring, which is drawn at radius _artR × 1.45, with an
            // 18 px gap and one Heading of room for its baseline.
            float y = artTop + _artR * 1.45f + 18f + UiType.Heading;
            _kindY = y;                          // rarity word below the art
            _nameY = y + UiType.Title * 1.15f;
            y = _nameY + (_bonus != null ? UiType.Body * 1.5f : 0f);
            _bonusY = y;
            _chip = ChipRect(w / 2f, y + UiType.Body * 1.9f);
            _hintY = h * 0.84f;

            // The shader parameters are set here, not in _Ready, because center, rect_size and
            // reach all depend on the current size. Rays is only non-null when Spotlight is true,
            // and this branch only runs then.
            Rays.SetShaderParameter("ray_color", _rarityColor);
            Rays.SetShaderParameter("center", _artAt);
            Rays.SetShaderParameter("rect_size", Size);
            Rays.SetShaderParameter("reach", h * 0.55f);
            // Reduced motion keeps the rays on screen but stops them turning.
            Rays.SetShaderParameter("speed", MotionSettings.ReducedMotion ? 0f : 0.04f);
        }
        else
        {
            // Common/uncommon: a cream card, small art, the Nice! button.
            float cardW = Mathf.Min(w - 80f, CardMaxWidth);
            _artR = 44f;
            float y = CardPad + _artR * 2.2f + 14f;              // below the art
            _artAt = new Vector2(cardW / 2f, CardPad + _artR * 1.1f + 6f);
            _nameY = y + UiType.Heading;
            _kindY = _nameY + UiType.Body * 1.7f;
            y = _kindY;
            if (_bonus != null) { _bonusY = y + UiType.Body * 1.5f; y = _bonusY; }
            _chip = ChipRect(cardW / 2f, y + 16f + 22f);
            // The button spans the card minus CardPad on each side: 56 = 2 × 28.
            _button = new Rect2(CardPad, _chip.End.Y + 22f, cardW - 56f, 74.8f);

            float cardH = _button.End.Y + CardPad;
            // The card is centred on screen. Stage is moved and sized to it, so all card-local
            // coordinates above start at the card's top-left.
            _card = new Rect2((w - cardW) / 2f, (h - cardH) / 2f, cardW, cardH);
            Stage.Position = _card.Position;
            Stage.Size = _card.Size;
            Stage.PivotOffset = _card.Size / 2f;        // the pop-in scales about the card's centre

            NiceButton.Position = _button.Position;
            NiceButton.Size = _button.Size;
        }
        Stage.QueueRedraw();
        QueueRedraw();
    }

    /// <summary>The "✓ Equipped" chip, centred on (`centerX`, `centerY`); a
    /// zero-size rect when the item is not equipped.</summary>
    Rect2 ChipRect(float centerX, float centerY)
    {
        // The chip width is measured before the equipped check, so it is computed even when not
        // equipped. The width is the label plus ChipH for the tick area plus 24 px padding.
        float textW = UiType.SemiBold.GetStringSize(EquippedLabel,
            fontSize: UiType.Body).X + ChipH + 24f;
        // When not equipped, the rect is zero-size at the centre point. Callers only draw the chip
        // when _equipped, but _button still stacks below _chip.End.Y, so the button's place does
        // not depend on the chip being shown.
        if (!_equipped) return new Rect2(centerX, centerY, 0, 0);
        return new Rect2(centerX - textW / 2f, centerY - 22f, textW, ChipH);   // 44/2
    }

    public override void _Draw() => DrawRect(new Rect2(Vector2.Zero, Size),
        new Color(0, 0, 0, Spotlight ? 0.72f : 0.35f));

    void DrawStage(ShopGridLayer l)
    {
        float w = l.Size.X;
        if (w <= 0) return;

        if (!Spotlight)
        {
            _box.BgColor = RouteStyle.PanelCream;
            l.DrawStyleBox(_box, new Rect2(Vector2.Zero, l.Size));
        }

        // Concentric soft washes in the rarity colour behind the art.
        for (int i = 0; i < 5; i++)
            l.DrawCircle(_artAt, _artR * (2.2f - i * 0.28f),
                new Color(_rarityColor, Spotlight ? 0.07f : 0.05f), antialiased: true);
        if (Spotlight)
            l.DrawArc(_artAt, _artR * 1.45f, 0, Mathf.Tau, 64,
                new Color(_rarityColor, 0.85f), 5f, true);

        // The item art is drawn around the origin, so the transform moves it to _artAt and is then
        // reset for the text.
        l.DrawSetTransform(_artAt);
        ShopGridTile.DrawItemArt(l, Spot, _artR, _artBox);
        l.DrawSetTransform(Vector2.Zero);

        // _box is shared by the card, chip and button, and each one sets its own radius. This line
        // brings it back to the card's 32 before the next use.
        _box.SetCornerRadiusAll(32);
        if (Spotlight)
        {
            Centered(l, _rarityWord.ToUpperInvariant(), _kindY, UiType.Heading,
                _rarityColor, UiType.Bold);
            Centered(l, _name, _nameY,
                UiType.FitSize(UiType.Bold, _name, UiType.Title, UiType.Body, w - 48),   // 24 px insets
                RouteStyle.CtaTitle, UiType.Bold);
            if (_bonus != null)
                Centered(l, _bonus, _bonusY, UiType.Body, new Color(RouteStyle.CtaTitle, 0.85f), UiType.Medium);
            if (HintShown)
                Centered(l, HintLabel, _hintY, UiType.Body, new Color(RouteStyle.CtaTitle, 0.7f), UiType.Medium);
        }
        else
        {
            Centered(l, _name, _nameY,
                // 28 px inset each side, single line
                UiType.FitSize(UiType.Bold, _name, UiType.Heading, UiType.Body, w - 56),
                RouteStyle.TextDark, UiType.Bold);
            Centered(l, _kindLine, _kindY, UiType.Body, RouteStyle.TitleWarm, UiType.Medium);
            if (_bonus != null)
                Centered(l, _bonus, _bonusY, UiType.Body, RouteStyle.TextGold, UiType.SemiBold);
        }

        if (_equipped)
            DrawChip(l);

        if (!Spotlight)
            DrawNice(l);
    }

    /// <summary>One centred string on the art's spine.</summary>
    static void Centered(ShopGridLayer ci, string text, float baseline, int size, Color color, Font font)
        => ci.DrawString(font, new Vector2(0, baseline), text, HorizontalAlignment.Center,
            ci.Size.X, size, color);

    void DrawChip(ShopGridLayer l)
    {
        _box.BgColor = ShopGridArt.GemGreen;
        // A corner radius of half the chip height makes pill ends: 44/2 = 22. Every other draw
        // shares _box and expects 32, so it is put back right after.
        _box.SetCornerRadiusAll((int)(_chip.Size.Y / 2f));
        l.DrawStyleBox(_box, _chip);
        _box.SetCornerRadiusAll(32);

        var c = _chip.GetCenter();
        // 27.28 puts the tick inside the ChipH-wide left part that ChipRect allowed for. The label
        // starts 18 px to the right of the tick's centre.
        float cx = _chip.Position.X + 27.28f;
        Tick[0] = new Vector2(cx - 8f, c.Y);
        Tick[1] = new Vector2(cx - 2f, c.Y + 6f);
        Tick[2] = new Vector2(cx + 8f, c.Y - 6f);
        l.DrawPolyline(Tick, Colors.White, 3.5f, true);
        l.DrawString(UiType.SemiBold, new Vector2(cx + 18f, c.Y + UiType.Body / 2.8f),
            EquippedLabel, fontSize: UiType.Body, modulate: Colors.White);
    }

    void DrawNice(ShopGridLayer l)
    {
        _box.BgColor = RouteStyle.AccentOrange;
        _box.SetCornerRadiusAll(24);
        l.DrawStyleBox(_box, _button);
        _box.SetCornerRadiusAll(32);
        // 16 px insets each side: the label shrinks to fit, never clips.
        int sz = UiType.FitScaled(UiType.SemiBold, NiceLabel, 34, _button.Size.X - 32);
        l.DrawString(UiType.SemiBold, new Vector2(_button.GetCenter().X
            - UiType.SemiBold.GetStringSize(NiceLabel, fontSize: sz).X / 2f,
            _button.GetCenter().Y + sz / 3f), NiceLabel,
            fontSize: sz, modulate: RouteStyle.PanelCream);
    }

    // The reveal keeps its own clock: a spotlight shows the hint after
    // HintAfterSec, the small card closes itself after AutoCloseSec.
    public override void _Process(double delta)
    {
        // Once closed, the clock stops. Without this, AutoCloseSec could call Close again, or the
        // hint could redraw on a node that is being freed. While the reveal is hidden the clock
        // also pauses, so the auto-close counts only time that was on screen.
        if (Closed || !IsVisibleInTree()) return;
        _time += delta;
        if (Spotlight && !HintShown && _time >= HintAfterSec) { HintShown = true; Stage.QueueRedraw(); }
        if (!Spotlight && _time >= AutoCloseSec) Close();
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Taps in the first TapGuardSec are dropped, so the tap that opened the reveal can't close
        // it at once. Closed is checked first because QueueFree only frees the node at the end of
        // the frame, and events can still arrive until then.
        if (Closed || _time < TapGuardSec) return;
        bool tap = (@event is InputEventMouseButton m && m.Pressed)
                || (@event is InputEventScreenTouch t && t.Pressed);
        if (!tap) return;
        // Only pressed mouse buttons and screen touches get this far, so the cast is safe. Both
        // event kinds give a position in this control's space, and it fills the screen, so it can
        // be tested against _card.
        var at = @event is InputEventMouseButton mb ? mb.Position : ((InputEventScreenTouch)@event).Position;
        // The spotlight is a page: any tap closes it.  The small card is a sheet.
        if (Spotlight || !_card.HasPoint(at)) Close();
    }

    /// <summary>Escape closes the reveal.</summary>
    public override void _UnhandledKeyInput(InputEvent @event)
    {
        if (@event is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
        {
            Close();
            // Marking Escape as handled stops other nodes from acting on the same key press.
            GetViewport().SetInputAsHandled();
        }
    }

    internal void Close()
    {
        // Close is reached from the button, a tap, Escape and the auto-close timer, often in the
        // same frame. This guard makes sure the sound plays and QueueFree is asked for only once.
        if (Closed) return;
        Closed = true;
        AudioManager.Instance?.PlaySfx("ui_open");
        QueueFree();
    }

    /// <summary>
    /// These hooks drive the clock and taps directly, without a scene tree frame.
    /// </summary>
    internal void StepForTest(double dt) => _Process(dt);
    internal void TapForTest(Vector2 at) => _GuiInput(new InputEventMouseButton { Pressed = true, Position = at });
    internal Rect2 CardRect => _card;
}
