using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.UI;

/// <summary>Arrow-head headline glyph plus the vector coin-pouch icons shop tiers show
/// instead of text codes. 90 coins reads as a pouch with one coin hopping beside it;
/// 500 sends three coins on a lazy circuit around the pouch; 1200 shows coins heaped
/// with a fresh one turning onto the top; 3000 tosses four coins in arcs over the pouch,
/// two small sparkles above; 6000 a treasure chest whose lid lifts and spills light;
/// 12000 an open chest brimming with coins and a green gem, twinkling, with a sparkle
/// over the gem.</summary>
internal static class ShopGridArt
{
    /// <summary>Steps the headline glyph's shaft is cut into (see
    /// <see cref="DrawGradientArrow"/>).</summary>
    private const int ShaftSteps = 8;

    /// <summary>Rarity keys.</summary>
    internal const string Common = "common";
    internal const string Rare = "rare";
    internal const string Epic = "epic";
    internal const string Legendary = "legendary";

    /// <summary>When on, every drawing argument is hashed into <see cref="Trace"/>.</summary>
    internal static bool Tracing;

    /// <summary>Running hash of the traced drawing arguments.</summary>
    internal static ulong Trace;

    /// <summary>Gem green — the ladder's green.</summary>
    internal static Godot.Color GemGreen => LadderStyle.Green;

    /// <summary>Card fill behind the gem — the cream panel lifted toward the gem green.</summary>
    internal static Godot.Color GemFill =>
        RouteStyle.PanelCream.Lerp(LadderStyle.Green, RouteStyle.IsDark ? 0.3f : 0.2f);

    /// <summary>Human-readable rarity, for cards and tooltips.</summary>
    internal static string RarityLabel(string rarity) => rarity switch
    {
        Rare => "Rare",
        Epic => "Epic",
        Legendary => "Legendary",
        _ => "Common",
    };

    /// <summary>(Face, mark) tints for a rarity.</summary>
#pragma warning disable IDE0072, IDE0066 // string-keyed rarities
    internal static (Godot.Color Face, Godot.Color Mark) RarityColors(string rarity)
    {
        return rarity switch
        {
            Rare => (RouteStyle.Droplet, RouteStyle.PanelCream),
            Epic => (RouteStyle.AccentPurple, RouteStyle.CtaTitle),
            Legendary => (RouteStyle.TextGold, RouteStyle.PanelCream),
            _ => (RouteStyle.PanelInset, RouteStyle.TitleWarm),
        };
    }
#pragma warning restore IDE0072, IDE0066

    /// <summary>The gradient arrow headline glyph: a thick shaft of <see cref="ShaftSteps"/>
    /// steps running right from a rounded butt, each step tinted along the skin's gradient,
    /// ending in a solid triangular head at the tip.
    /// NOTE: the head vertices live in one shared array — draw synchronously within the
    /// call, never retain a reference across calls.</summary>
    internal static void DrawGradientArrow(
        CanvasItem ci, ArrowSkin skin, Vector2 center, float radius)
    {
        // The shaft is at least 5 px thick, so a tiny glyph still shows a visible shaft.
        float shaftW = Mathf.Max(5.0f, radius * 0.23f);
        float reachX = radius * 1.25f;
        float headD = radius * 0.72f;
        var tip = center + new Vector2(radius * 0.45f, 0);
        var butt = center + new Vector2(-radius * 0.95f, 0);
        var shoulder = tip - new Vector2(reachX * 0.5f, 0);
        for (int s = 0; s < ShaftSteps; s++)
        {
            Vector2 a = butt.Lerp(shoulder, s / (float)ShaftSteps);
            Vector2 b = butt.Lerp(shoulder, (s + 1) / (float)ShaftSteps);
            // Gradient positions run 0.05 to 0.75, so the shaft never reaches the head's colour at
            // 1 and the head stays distinct.
            ci.DrawLine(a, b, skin.ColorAt((s + 0.5f) / ShaftSteps * 0.8f), shaftW, antialiased: true);
        }

        // The rounded butt cap — a disc at the flat end of the shaft.
        ci.DrawCircle(butt, shaftW * 0.5f, skin.ColorAt(0), filled: true, antialiased: true);

        // The arrowhead triangle (base width 2 * headD, length reachX) centred on the tip.
        Head[0] = tip + new Vector2(reachX * 0.5f, 0);
        Head[1] = tip + new Vector2(-reachX * 0.5f, -headD);
        Head[2] = tip + new Vector2(-reachX * 0.5f, headD);
        ci.DrawColoredPolygon(Head, skin.ColorAt(1));
    }

    // REUSED scratch: draw/read synchronously within one call.
    private static readonly Vector2[] Head = new Vector2[3];

    /// <summary>Paint a reward's vector coin-pouch icon, scaled per tier:
    /// <list type="bullet">
    /// <item><description>0 (90 coins) - the pouch with one coin beside it that hops and
    /// turns over now and again;</description></item>
    /// <item><description>1 (500) - three coins a third of a circuit apart orbiting the pouch,
    /// with a glint sweeping the pouch;</description></item>
    /// <item><description>2 (1200) - a small heap beside the pouch with a fresh coin dropping
    /// onto it and turning over, a sparkle as it lands;</description></item>
    /// <item><description>3 (3000) - four coins tossed in arcs over the pouch, two small
    /// sparkles above;</description></item>
    /// <item><description>4 (6000) - a treasure chest whose lid lifts every 4.8 s, a glow and
    /// a fan of light spilling from the gap;</description></item>
    /// <item><description>5 (12000) - an open chest brimming with bobbing coins and a green
    /// gem, with twinkles and a sparkle over the gem.</description></item>
    /// </list>
    /// With no <paramref name="time"/> or under <see cref="MotionSettings.ReducedMotion"/>
    /// every tier is sampled at a fixed still-frame time. With <see cref="Tracing"/> on,
    /// every drawing argument is hashed into <see cref="Trace"/>.</summary>
    internal static void DrawCoinPouch(CanvasItem ci, Vector2 center, float size, int tier,
        double? time = null)
    {
        // Out-of-range tiers draw as the nearest end: -3 draws tier 0 and 9 draws tier 5, so
        // StillAt never indexes outside its six entries.
        tier = Godot.Mathf.Clamp(tier, 0, 5);
        bool still = time == null || MotionSettings.ReducedMotion;
        // Still frames sample the animation at a fixed per-tier time, so reduced motion still
        // shows a representative pose and the same image every frame.
        double t = still ? StillAt[tier] : time.Value;
        float scale = tier == 5 ? 1.15f : 1f;
        // Pouch radius grows 7.6% of the base per tier on top of 0.62. At size 100 tier 0 gives
        // 18.6, and tier 5 gives 30 * 1.0 * 1.15 = 34.5.
        float r = size * 0.3f * (0.62f + 0.076f * tier) * scale;
        float coin = size * 0.2f * scale;
        // Traced before anything is drawn so the tier and placement head every hash. Mix runs on
        // every call, even when the shape later draws nothing, which keeps the hash sequence
        // stable.
        Mix(tier, size, center.X, center.Y);
        // Squashes the shadow disc to 22% height so it reads as an ellipse on the ground just
        // below the pouch.
        ci.DrawSetTransform(
            center + new Vector2(0, r * 1.05f), 0, new Vector2(1, 0.22f));
        ci.DrawCircle(Vector2.Zero, r * 1.25f, new Color(0f, 0f, 0f, 0.18f), true, -1, true);
        // Resets the transform, otherwise every later draw would inherit the squash.
        ci.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        switch (tier)
        {
            case 0:
                Draw90(ci, center, r, coin, t);
                break;
            case 1:
                Draw500(ci, center, r, coin, t, still);
                break;
            case 2:
                Draw1200(ci, center, r, coin, t, still);
                break;
            case 3:
                Draw3000(ci, center, r, coin, t, still);
                break;
            case 4: // 6000: the treasure chest opening
                Draw6000(ci, center, r, t);
                break;
            default: // 12000: the open chest full of coins
                Draw12000(ci, center, r, coin, t, still);
                break;
        }
    }

    private static void Draw90(CanvasItem ci, Vector2 center, float r, float coin, double t)
    {
        // Just a little breathing.
        float breath = Wave(t, 3.2f);
        var body = center + new Vector2(0, r * 0.15f - r * 0.05f * breath);
        Pouch(ci, body, r * (1f + 0.025f * breath));

        // For the first 0.8 s of every 3.6 s the coin hops and turns over.
        float phase = Cycle(t, 3.6f) * 3.6f / 0.8f;
        float drop = 0f, flip = 1f;
        if (phase < 1f)
        {
            drop = System.MathF.Sin(System.MathF.PI * phase) * coin * 0.5f;
            // The smoothstep on phase eases the turnover in and out. Abs keeps the squash
            // non-negative and it ends at 1, so the coin finishes face-on.
            flip = System.MathF.Abs(System.MathF.Cos(System.MathF.PI * 2f * phase * phase * (3f - 2f * phase)));
        }
        Coin(ci, center + new Vector2(r * 1.05f, r * 0.85f - drop), coin, t, 1f, flip);
    }

    private static void Draw500(CanvasItem ci, Vector2 center, float r, float coin, double t, bool still)
    {
        // Three coins, a third of a circuit apart, orbit the pouch: those behind it are
        // drawn first, those in front after it, with a glint sweeping the pouch between.
        var body = center + new Vector2(0, r * 0.15f - r * 0.04f * Wave(t, 3.6f));

        Orbit(ci, body, r, coin, t, front: false);
        Pouch(ci, body, r);

        if (!still)
        {
            // Traced only when the glint is drawn, so still and moving frames hash differently.
            Mix(AmbientMotion.Glint(t, 5, out float glintStart, 1f, 4.5f, 4.5f), glintStart, 0, 0);
            AmbientMotion.DrawDiscGlint(ci, body, r, t, 5, 1f, Colors.White, 0.3f, 4.5f, 4.5f);
        }
        Orbit(ci, body, r, coin, t, front: true);
    }

    private static void Orbit(CanvasItem ci, Vector2 body, float r, float coin, double t, bool front)
    {
        for (int k = 0; k < 3; k++)
        {
            // A full circuit every 7 s, each coin a third of a circuit behind the last.
            float theta = System.MathF.PI * 2f * (Cycle(t, 7f) + k / 3f);
            float s = System.MathF.Sin(theta);
            // Coins with sin >= 0 are treated as in front. Each call draws only one half, so
            // calling with front false before the pouch and front true after it layers the orbit
            // around the pouch.
            if (s >= 0 != front) continue;
            var at = body + new Vector2(
                System.MathF.Cos(theta) * r * 1.45f,
                r * 0.45f + s * r * 0.3f);
            // Bigger and brighter in front, smaller and dimmer behind.
            Coin(ci, at, coin * (0.86f + 0.14f * s), t + k, alpha: 0.8f + 0.1f * (s + 1f),
                flip: 1f);
        }
    }

    private static void Draw1200(CanvasItem ci, Vector2 center, float r, float coin, double t, bool still)
    {
        // A coin behind the pouch, a small heap of three at its lower right, and a fresh
        // coin dropping onto the heap.
        Coin(ci, center + new Vector2(-r * 1.3f, r * 0.85f), coin, t);
        Pouch(ci, center + new Vector2(-r * 0.2f, r * 0.15f), r);
        var heap = center + new Vector2(r * 0.95f, r * 0.9f);
        Coin(ci, heap, coin, t + 0.5);
        Coin(ci, heap + new Vector2(coin * 0.62f, 0), coin, t + 1);
        Coin(ci, heap + new Vector2(coin * 0.31f, -coin * 0.4f), coin, t + 1.5);
        var bank = heap + new Vector2(coin * 0.31f, -coin * 0.8f);

        // The fresh coin falls and turns over, bounces, rests and fades, every 2.8 s.
        float phase = Cycle(t, 2.8f);
        float drop = 0f, scale = 1f, flip = 1f;
        if (phase < 0.32f)
        {
            float u = phase / 0.32f;
            // Starts 2.4r above the heap and lands as u reaches 1, accelerating like a fall.
            drop = -r * 2.4f * (1f - u * u);
            // The coin grows to full size over the first quarter of the fall, so it appears rather
            // than pops in.
            scale = Godot.Mathf.Min(1f, u * 4f);
            flip = System.MathF.Abs(System.MathF.Cos(System.MathF.PI * 2f * u));
        }
        else if (phase < 0.45f)
        {
            // A small bounce, 15% of a coin high, from phase 0.32 to 0.45.
            drop = -System.MathF.Sin(System.MathF.PI * (phase - 0.32f) / 0.13f) * coin * 0.15f;
        }
        else if (phase > 0.8f)
        {
            // Fades out by scale over the last 20%, reaching 0 at the wrap, so the restart at the
            // top is unseen.
            scale = 1f - (phase - 0.8f) / 0.2f;
        }
        Coin(ci, bank + new Vector2(0, drop), coin, t + 2, scale, flip);

        // Sparkle: a small sparkle over the fresh coin once it has landed.
        if (!still && phase >= 0.32f && phase < 0.62f)
        {
            Sparkle(ci, bank + new Vector2(coin * 0.55f, -coin * 0.35f), coin * 0.38f,
                ShopGridAmbient.Bell((phase - 0.32f) / 0.30f));
        }
    }

    private static void Draw3000(CanvasItem ci, Vector2 center, float r, float coin, double t, bool still)
    {
        var body = center + new Vector2(0, r * 0.15f);

        // Two settled at rest either side of the pouch — never overlapping it.
        Coin(ci, center + new Vector2(-r * 1.1f, r * 0.85f), coin, t);
        Coin(ci, center + new Vector2(r * 1.1f, r * 0.85f), coin, t + 1);
        Pouch(ci, body, r);

        // Four coins tossed from above the pouch, alternating sides, each on a 2.4 s arc
        // staggered 0.6 s apart; the second pair flies wider.
        var origin = body + new Vector2(0, -r * 1.2f);
        for (int k = 0; k < 4; k++)
        {
            float u = Cycle(t + k * 0.6, 2.4f);
            float side = (k & 1) == 0 ? 1f : -1f;
            // The x offset grows linearly with u. Pairs k >> 1 = 1 fly 35% wider, and even k go
            // right, odd k go left.
            var at = origin + new Vector2(side * r * (1f + 0.35f * (k >> 1)) * u,
                -r * 4.4f * u * (1f - u) + r * 1.4f * u * u);
            // Fades in over the first 12% of the arc and out over the last 20%, so the wrap back
            // to the origin is invisible.
            float a = Godot.Mathf.Min(1f, u / 0.12f) * Godot.Mathf.Min(1f, (1f - u) / 0.2f);
            Coin(ci, at, coin * 0.72f, t + k, alpha: a,
                flip: System.MathF.Abs(System.MathF.Cos(System.MathF.PI * 2f * u + k)));
        }

        if (still) return;

        // Two small sparkles above the arcs.
        for (int i = 0; i < 2; i++)
        {
            float u = Cycle(t + i * 0.9, 1.8f);
            if (u < 0.4f)
            {
                Sparkle(ci, origin + new Vector2((i == 0 ? 1f : -1f) * r * 0.75f, -r * 1.3f),
                    coin * 0.32f, ShopGridAmbient.Bell(u / 0.4f));
            }
        }
    }

    /// <summary>Tier 4's chest: planked wood with gold bands and a lock plate. Every 4.8 s
    /// the lid lifts and settles back; while it is up a glow breathes behind the chest and
    /// a fan of light with a gold wash rises out of the gap.</summary>
    private static void Draw6000(CanvasItem ci, Vector2 center, float r, double t)
    {
        float w = r * 2.1f, depth = r * 1.25f;
        var floor = new Rect2(center.X - w / 2f, center.Y - depth * 0.2f, w, depth);

        // The lid rises and falls over the first 60% of each 4.8 s cycle.
        float u = Cycle(t, 4.8f);
        // The lid is shut, spill 0, for the last 40% of each cycle.
        float spill = u < 0.6f ? ShopGridAmbient.Bell(u / 0.6f) : 0f; // one hump: base to apex and back to base
        float peek = spill * depth * 0.22f;
        var lid = new Rect2(floor.Position.X - r * 0.06f, floor.Position.Y - depth * 0.42f - peek,
            w + r * 0.12f, depth * 0.46f);
        // The glow is skipped when negligible, which also keeps it out of the trace while the lid
        // is shut.
        if (spill > 0.01f)
        {
            Glow(ci, new Vector2(center.X, floor.Position.Y - peek), w, spill);
        }
        ChestBox(ci, floor, r);
        float gap = floor.Position.Y - lid.End.Y;
        // The light is drawn only once the lid clears the box by more than half a pixel.
        if (gap > 0.5f)
        {
            // A fan of light widening upward from the middle of the gap, fading out at the
            // top, over a gold wash filling the gap itself.
            float anchor = floor.Position.Y - gap * 0.5f;
            // The fan's top edge sits 1.15 depths above the gap, where its colours reach alpha 0.
            float plotMax = anchor - depth * 1.15f;
            Color light = RouteStyle.StarHighlight;
            Fan[0] = new Vector2(center.X - w * 0.46f, anchor);
            Fan[1] = new Vector2(center.X + w * 0.46f, anchor);
            Fan[2] = new Vector2(center.X + w * 0.8f, plotMax);
            Fan[3] = new Vector2(center.X - w * 0.8f, plotMax);
            // The bottom of the fan is half-opaque at full spill and the top is transparent, so
            // the vertex colours form the vertical fade.
            FanPaint[0] = FanPaint[1] = new Color(light, 0.5f * spill);
            FanPaint[2] = FanPaint[3] = new Color(light, 0f);
            ci.DrawPolygon(Fan, FanPaint);
            ci.DrawRect(new Rect2(floor.Position.X + w * 0.04f, lid.End.Y, w * 0.92f, gap),
                new Color(RouteStyle.CardGoldTop.Lerp(light, 0.7f), spill), true);
        }

        // The lid is drawn last so it covers the fan and the wash where they overlap.
        ChestLid(ci, lid, floor); // over the spill
    }

    /// <summary>Tier 5's chest: the lid stands open behind it with a soft glow, a coin on
    /// top, rows of gently bobbing coins and a green gem inside, two coins spilled at the
    /// foot. In motion two twinkles ride the coins and a sparkle flashes over the gem
    /// every 5.2 s.</summary>
    private static void Draw12000(CanvasItem ci, Vector2 center, float r, float coin, double t, bool still)
    {
        float w = r * 2.1f, depth = r * 1.25f;
        var floor = new Rect2(center.X - w / 2f, center.Y - depth * 0.2f, w, depth);
        var lid = new Rect2(floor.Position.X + r * 0.04f, floor.Position.Y - depth * 0.95f,
            w - r * 0.08f, depth * 0.62f);
        // The open lid is drawn first so it sits behind the box and its contents.
        ChestLid(ci, lid, floor);
        Glow(ci, new Vector2(center.X, floor.Position.Y - depth * 0.15f), w, 0.7f);

        float rim = floor.Position.Y;
        var top = new Vector2(center.X, rim - coin * 0.95f + Bob(t, coin, 0, still));
        Coin(ci, top, coin, t + 0.2);
        // Back row: four coins at 20% steps across the box. The bob index k + 1 keeps them out of
        // phase with the top coin.
        for (int k = 0; k < 4; k++)
        {
            Coin(ci, new Vector2(floor.Position.X + w * (0.2f + 0.2f * k),
                rim - coin * 0.55f + Bob(t, coin, k + 1, still)), coin, t + k * 0.7);
        }
        var gem = new Vector2(floor.Position.X + w * 0.72f, rim - coin * 0.85f);
        Gem(ci, gem, coin * 0.36f);
        // The front row of five is drawn after the gem and overlaps its lower part. Bob indices 5
        // to 9 stay distinct from the back row's.
        for (int k = 0; k < 5; k++)
        {
            Coin(ci, new Vector2(floor.Position.X + w * (0.1f + 0.2f * k),
                rim - coin * 0.18f + Bob(t, coin, k + 5, still)), coin, t + k * 0.9 + 0.3);
        }
        // The box is drawn over the coin rows so only their tops show above the rim.
        ChestBox(ci, floor, r);

        // Two coins spilled at the chest's foot.
        Coin(ci, new Vector2(floor.Position.X - coin * 0.2f, floor.End.Y - coin * 0.28f), coin * 0.85f, t + 3);
        Coin(ci, new Vector2(floor.End.X + coin * 0.3f, floor.End.Y - coin * 0.3f), coin * 0.85f, t + 4,
            flip: 0.55f);

        if (still) return;

        Color twinkle = RouteStyle.IsDark ? RouteStyle.StarHighlight : Colors.White;
        // Only the start times are hashed here, so the hash tracks the twinkle timing.
        Mix(AmbientMotion.Twinkle(t, 21, out float topStart, 1f), topStart,
            AmbientMotion.Twinkle(t, 22, out float frontStart, 1f), frontStart);
        AmbientMotion.DrawTwinkle(ci, top, coin * 0.46f, t, 21, twinkle, 0.9f);
        AmbientMotion.DrawTwinkle(ci, new Vector2(floor.Position.X + w * 0.3f, rim - coin * 0.18f),
            coin * 0.46f, t, 22, twinkle, 0.9f);
        float u = Cycle(t, 5.2f);
        // The gem sparkle fills the first 16% of each 5.2 s cycle, about 0.83 s.
        if (u < 0.16f)
        {
            Sparkle(ci, gem + new Vector2(coin * 0.2f, -coin * 0.28f), coin * 0.4f,
                ShopGridAmbient.Bell(u / 0.16f));
        }
    }

    /// <summary>The coin pouch: a round bag with a flared neck, a dark drawstring and a gold
    /// emblem ringed in the dark leather tone.</summary>
    private static void Pouch(CanvasItem ci, Vector2 body, float r)
    {
        Mix(body.X, body.Y, r, 1f);
        Neck[0] = body + new Vector2(-r * 0.32f, -r * 0.8f);
        Neck[1] = body + new Vector2(r * 0.32f, -r * 0.8f);
        Neck[2] = body + new Vector2(r * 0.55f, -r * 1.25f);
        Neck[3] = body + new Vector2(-r * 0.55f, -r * 1.25f);
        ci.DrawColoredPolygon(Neck, PouchBody);
        ci.DrawCircle(body, r, PouchBody, true, -1, true);
        ci.DrawLine(body + new Vector2(-r * 0.36f, -r * 0.82f), body + new Vector2(r * 0.36f, -r * 0.82f),
            PouchDark, Godot.Mathf.Max(2f, r * 0.14f), true);
        ci.DrawCircle(body + new Vector2(0, r * 0.12f), r * 0.42f, Band, true, -1, true);
        ci.DrawArc(body + new Vector2(0, r * 0.12f), r * 0.28f, 0f, System.MathF.PI * 2f, 20,
            PouchDark, Godot.Mathf.Max(1.5f, r * 0.06f), true);
    }

    private static void ChestBox(CanvasItem ci, Rect2 box, float r)
    {
        Mix(box.Position.X, box.Position.Y, box.Size.X, 2f);
        float w = box.Size.X;
        float band = Godot.Mathf.Max(3f, w * 0.08f);
        ci.DrawRect(box, ChestWood, true);
        ci.DrawRect(new Rect2(box.Position.X + w * 0.18f, box.Position.Y, band, box.Size.Y * 1.04f),
            Band, true); // a metal band on the left…
        ci.DrawRect(new Rect2(box.End.X - w * 0.18f - band, box.Position.Y, band, box.Size.Y * 1.04f),
            Band, true); // …and one on the right
        float cx = box.GetCenter().X;
        ci.DrawRect(new Rect2(cx - r * 0.16f, box.Position.Y - r * 0.08f, r * 0.32f, r * 0.36f),
            Band, true); // the lock plate
        ci.DrawCircle(new Vector2(cx, box.Position.Y + r * 0.1f), r * 0.05f, ChestDark, true, -1, true);
    }

    private static void ChestLid(CanvasItem ci, Rect2 lid, Rect2 box)
    {
        Mix(lid.Position.X, lid.Position.Y, lid.Size.Y, 3f);
        float w = box.Size.X;
        float band = Godot.Mathf.Max(3f, w * 0.08f);
        ci.DrawRect(lid, ChestDark, true);
        ci.DrawRect(new Rect2(box.Position.X + w * 0.18f, lid.Position.Y, band, lid.Size.Y),
            Band, true);
        ci.DrawRect(new Rect2(box.End.X - w * 0.18f - band, lid.Position.Y, band, lid.Size.Y),
            Band, true);
    }

    private static void Coin(CanvasItem ci, Vector2 at, float size, double t, float alpha = 1f, float flip = 1f)
    {
        Mix(at.X, at.Y, size * flip, alpha);
        // Skips near-invisible coins after tracing them, so faded toss coins still count in the
        // hash.
        if (alpha <= 0.01f) return;
        // `flip` squashes the coin about its center — the faux spin: horizontal scale eases
        // through zero so it looks like it turns over.
        if (flip >= 0.999f)
        {
            CoinIcon.DrawCoin(ci, at, size, t, alpha);
        }
        else
        {
            // Horizontal scale is floored at 0.12 so a coin mid-turn stays a thin sliver instead
            // of vanishing.
            ci.DrawSetTransform(at, 0f, new Vector2(Godot.Mathf.Max(0.12f, flip), 1f));
            CoinIcon.DrawCoin(ci, Vector2.Zero, size, t, alpha);
            // Restores the identity transform; later draws assume it.
            ci.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        }
    }

    /// <summary>A soft bloom behind the chest: three stacked squashed ellipses of
    /// <c>StarHighlight</c> at sizes 0.78, 0.55 and 0.32 of <paramref name="w"/> — a radial
    /// falloff from wide/dim to narrow/brighter, scaled by <paramref name="strength"/>.</summary>
    private static void Glow(CanvasItem ci, Vector2 at, float w, float strength)
    {
        Mix(at.X, at.Y, w, strength);
        ci.DrawSetTransform(at, 0f, new Vector2(1f, 0.5f));
        ci.DrawCircle(Vector2.Zero, w * 0.78f, new Color(RouteStyle.StarHighlight, 0.07f * strength), true, -1, true);
        ci.DrawCircle(Vector2.Zero, w * 0.55f, new Color(RouteStyle.StarHighlight, 0.10f * strength), true, -1, true);
        ci.DrawCircle(Vector2.Zero, w * 0.32f, new Color(RouteStyle.StarHighlight, 0.16f * strength), true, -1, true);
        ci.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }

    private static void Gem(CanvasItem ci, Vector2 at, float reach)
    {
        Mix(at.X, at.Y, reach, 4f);
        // Fills all four Star slots, replacing any points left over from an earlier call.
        int idx = 0;
        Star[idx++] = at + new Vector2(0, -reach);
        Star[idx++] = at + new Vector2(reach * 0.8f, 0);
        Star[idx++] = at + new Vector2(0, reach);
        Star[idx++] = at + new Vector2(-reach * 0.8f, 0);
        ci.DrawColoredPolygon(Star, GemGreen);
        // A facet glint: a small sliver from the top point toward the left.
        Star[1] = at + new Vector2(reach * 0.15f, -reach * 0.1f);
        Star[2] = at + new Vector2(-reach * 0.1f, reach * 0.15f);
        ci.DrawColoredPolygon(Star, new Color(Colors.White, 0.35f));
    }

    /// <summary>A four-point star of two crossed thin diamonds at <paramref name="strength"/>
    /// 0-1; nothing is drawn at (near) zero strength.</summary>
    private static void Sparkle(CanvasItem ci, Vector2 at, float reach, float strength)
    {
        Mix(at.X, at.Y, reach, strength);
        // Traced before the early return, so a zero-strength sparkle still adds its arguments to
        // the hash.
        if (strength <= 0.001f) return;
        var c = new Color(RouteStyle.IsDark ? RouteStyle.StarHighlight : RouteStyle.TextGold, 0.85f * strength);
        float f = reach * 0.18f;
        Star[0] = at + new Vector2(0, -reach);
        Star[1] = at + new Vector2(f, 0);
        Star[2] = at + new Vector2(0, reach);
        Star[3] = at + new Vector2(-f, 0);
        ci.DrawColoredPolygon(Star, c);
        Star[0] = at + new Vector2(-reach, 0);
        Star[1] = at + new Vector2(0, -f);
        Star[2] = at + new Vector2(reach, 0);
        Star[3] = at + new Vector2(0, f);
        ci.DrawColoredPolygon(Star, c);
    }

    /// <summary>The shared bob: 0 when still, else a small sine around 0 whose phase comes
    /// from the coin's index via <see cref="AmbientMotion.Phase"/>.</summary>
    private static float Bob(double t, float coin, int k, bool still) =>
        still ? 0f : coin * 0.05f * Wave(t, 3.4f, AmbientMotion.Phase(k));

    private static float Cycle(double t, float period)
    {
        double u = t / period;
        // Keeps the fractional part in [0, 1) even for negative t, because Floor rounds downward.
        // For t = 7.5 and a period of 3 this gives 0.5.
        return (float)(u - System.Math.Floor(u));
    }

    private static float Wave(double t, float period, float phase = 0f) =>
        System.MathF.Sin(System.MathF.PI * 2f * (Cycle(t, period) + phase));

    /// <summary>Hash four drawing arguments into <see cref="Trace"/> when
    /// <see cref="Tracing"/> is on.</summary>
    private static void Mix(float a, float b, float c, float d)
    {
        // Nothing is hashed while tracing is off, so Trace keeps whatever value it last held.
        if (!Tracing) return;
        // Order matters: a, b, c, d are folded in sequence, so swapping two arguments gives a
        // different hash.
        Trace = Hash(Hash(Hash(Hash(Trace, a), b), c), d);
    }

    /// <summary>
    /// FNV-1a style step: XOR in the float's raw bits, then multiply by the 64-bit FNV prime. Bits
    /// rather than value keep -0 and 0 distinct, and any change in a drawn argument shifts the
    /// hash.
    /// </summary>
    private static ulong Hash(ulong h, float v) =>
        (h ^ System.BitConverter.SingleToUInt32Bits(v)) * 1099511628211u;

    private static readonly Color PouchBody = new("#8A6A45");
    private static readonly Color PouchDark = new("#6F5436");
    private static readonly Color ChestWood = new("#8A5A2B");
    private static readonly Color ChestDark = new("#6B4220");
    private static readonly Color Band = new("#D4AF37");

    // REUSED scratch: read or draw synchronously within one call.
    private static readonly Vector2[] Neck = new Vector2[4];
    private static readonly Vector2[] Star = new Vector2[4];
    private static readonly Vector2[] Fan = new Vector2[4];
    private static readonly Color[] FanPaint = new Color[4];

    // Still-frame sample time per tier.
    private static readonly float[] StillAt =
        { 1.6f, 0.9f, 1.7f, 0.85f, 0.9f, 0f };
}
