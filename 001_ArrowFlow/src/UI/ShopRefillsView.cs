/*
 * Lays out and draws the shop's refill tab: one featured coin pack card, a grid of the remaining
 * coin packs, and a row of arena ticket cards. All cards are painted in _Draw, and an invisible
 * button placed over each card sends presses to BuyCoins or BuyTickets. Layout runs on every
 * resize and computes the card rects that both _Draw and the buttons use; LayOutPacks then
 * positions the per-tier pouch art layers and the best-value rays and shimmer quads from those
 * rects. _Process advances a shared clock and requests redraws only for art layers that intersect
 * the enclosing scroll container, and it stops while the view is hidden or the app is away. Store
 * and progress changes trigger a full redraw through events wired in _Ready and removed in
 * _ExitTree.
 */
using System;
using System.Globalization;
using ArrowFlow.Billing;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>Coin packs bought through the store and arena ticket packs bought with coins, each
/// drawn as a card with an invisible buy button laid over it.</summary>
internal sealed partial class ShopRefillsView : Control
{
    internal const string FeaturedTag = "Most popular";
    internal const string FeaturedSub = "Coin pouch";
    internal const string BestValue = "Best value";
    internal const string MoreCoins = "More coins";
    internal const string TicketsCategory = "Arena tickets";
    /// <summary>
    /// Pixel sizes used by Layout; each row of packs advances by PackHeight + Gap + FlagLift, so a
    /// flag on the row below has room.
    /// </summary>
    private const float FeaturedHeight = 196f;
    private const float SectionHeight = 56f;
    private const float Gap = 12f;
    private const float PackHeight = 236f;
    private const float TicketHeight = 176f;
    private const float FlagLift = 14f; // a jutting flag draws above its own rect

    // Built once: the order never moves.
    internal static readonly ArrowFlow.Billing.IapProducts.CoinPack[] MorePacks = Array.FindAll(ArrowFlow.Billing.IapProducts.CoinPacks, p => p.ProductId != "com.melvalor.arrowflow.coins500");
    /// <summary>
    /// The one pack whose product id MorePacks leaves out; it gets the wide featured card, while
    /// MorePacks keeps the rest in their CoinPacks order.
    /// </summary>
    internal static readonly ArrowFlow.Billing.IapProducts.CoinPack Featured = Array.Find(ArrowFlow.Billing.IapProducts.CoinPacks, p => p.ProductId == "com.melvalor.arrowflow.coins500");
    /// <summary>
    /// Rows of (ticket count, coin price, saving percent) built once by BuildTicketCards; index 0
    /// is the single ticket.
    /// </summary>
    internal static readonly (int Tickets, int Coin, int Save)[] TicketCards = BuildTicketCards();
    private readonly ShopPanel _host;
    private readonly ShopSectionHeader _moreHeader;
    private readonly ShopSectionHeader _ticketHeader;
    private readonly Godot.Button _featuredBtn;
    /// <summary>
    /// Buttons and rects run parallel to MorePacks and TicketCards by index; Layout fills the rects
    /// and places each button over its rect.
    /// </summary>
    private readonly Button[] _packBtns = new Button[MorePacks.Length];
    private readonly Button[] _ticketBtns = new Button[TicketCards.Length];
    /// <summary>
    /// _box draws every card and _pill every flag, tag and price pill; because they are shared,
    /// each draw helper sets the colour, border and radius it needs before drawing.
    /// </summary>
    private readonly StyleBoxFlat _box = new();
    private readonly StyleBoxFlat _pill = new();
    private Rect2 _featured;
    private readonly Rect2[] _packs = new Rect2[MorePacks.Length];
    private readonly Rect2[] _tickets = new Rect2[TicketCards.Length];
    // Procedural pack art, one layer per tier; while tracing, each draw records its frame hash
    // and the bytes it allocated.
    private readonly ShopGridLayer[] _art = new ShopGridLayer[Billing.IapProducts.CoinPacks.Length];
    /// <summary>
    /// Indexed by tier in CoinPacks order: the nominal art size set by PlaceArt, whether the layer
    /// was in view on the last _Process, and the last traced frame value.
    /// </summary>
    private readonly float[] _artSize = new float[Billing.IapProducts.CoinPacks.Length];
    private readonly bool[] _live = new bool[Billing.IapProducts.CoinPacks.Length];
    private readonly ulong[] _traced = new ulong[Billing.IapProducts.CoinPacks.Length];
    // The best value's sunburst and shimmer, each a full-rect quad under its own shader. The rays
    // sit below the pack art, the shimmer above it.
    private static readonly StringName UniTurn = "turn";
    private static readonly StringName UniSweep = "sweep";
    private static readonly StringName UniRectSize = "rect_size";
    private static readonly StringName UniCenter = "center";
    private static readonly StringName UniReach = "reach";
    private static readonly StringName UniRayColor = "ray_color";
    private static readonly StringName UniStrength = "strength";
    private static readonly StringName UniLight = "light_color";
    private static readonly StringName UniCardPos = "card_pos";
    private static readonly StringName UniCardSize = "card_size";
    private static readonly StringName UniFlagPos = "flag_pos";
    private static readonly StringName UniFlagSize = "flag_size";
    private const string RaysShaderPath = "res://assets/shaders/shop_coin_rays.gdshader";
    private const string ShimmerShaderPath = "res://assets/shaders/shop_coin_shimmer.gdshader";
    private const double RaysTurnsPerSec = 0.025;     // one turn every 40 seconds
    private const float ShimmerEverySec = 6f;
    private readonly ShopGridLayer _rays;
    private readonly ShopGridLayer _shimmer;
    private readonly ShaderMaterial _raysMat = new();
    private readonly ShaderMaterial _shimmerMat = new();
    /// <summary>
    /// _clip is the nearest ScrollContainer ancestor, found in _Ready; without one, _Process uses
    /// the viewport rect as the visible area.
    /// </summary>
    private Control _clip;
    /// <summary>
    /// _t is the animation clock in seconds, advanced only by _Process. _stillShown records that a
    /// reduced-motion still frame has already been requested.
    /// </summary>
    private double _t;
    private bool _stillShown;
    private bool _appAway;
    private long _tracedBytes;
    private long _tracedDraws;
    private const int Best = 5; // the best-value tier's index in the pack list

    public ShopRefillsView(ShopPanel host)
    {
        _host = host;
        Name = "RefillsView";
        MouseFilter = MouseFilterEnum.Pass;
        _moreHeader = new ShopSectionHeader { Name = "MoreCoinsHeader", Category = MoreCoins };
        _ticketHeader = new ShopSectionHeader { Name = "TicketsHeader", Category = TicketsCategory };
        AddChild(_moreHeader);
        AddChild(_ticketHeader);
        _featuredBtn = HitButton("FeaturedBuyBtn", () => BuyCoins(Featured));
        // Each closure captures a local declared inside the loop body (pack, tickets, coins), so
        // every button buys its own item.
        for (int i = 0; i < MorePacks.Length; i++)
        {
            ArrowFlow.Billing.IapProducts.CoinPack pack = MorePacks[i];
            _packBtns[i] = HitButton($"Pack{pack.Coins}Btn", () => BuyCoins(pack));
        }
        for (int i = 0; i < TicketCards.Length; i++)
        {
            (int tickets, int coins, _) = TicketCards[i];
            _ticketBtns[i] = HitButton($"Tickets{tickets}Btn", () => BuyTickets(tickets, coins));
        }
        _box.SetCornerRadiusAll(20);
        // AddChild order sets the draw order: rays first, then every art layer, then the shimmer.
        _raysMat.Shader = GD.Load<Shader>(RaysShaderPath);
        _rays = new ShopGridLayer("BestRays", DrawQuad) { Material = _raysMat };
        AddChild(_rays);
        for (int tier = 0; tier < _art.Length; tier++)
        {
            // A copy of the loop variable: a C# for loop shares one variable across iterations, so
            // capturing tier directly would make every layer draw with its final value.
            int step = tier;
            _art[tier] = new ShopGridLayer($"Pack{Billing.IapProducts.CoinPacks[tier].Coins}Art",
                layer => DrawArt(layer, step));
            AddChild(_art[tier]);
        }
        _shimmerMat.Shader = GD.Load<Shader>(ShimmerShaderPath);
        _shimmer = new ShopGridLayer("BestShimmer", DrawQuad) { Material = _shimmerMat };
        AddChild(_shimmer);
        // Layout reruns on every resize, so rects, buttons and art follow the width.
        Resized += Layout;
    }

    // Draws one tier's pouch; while tracing, records the frame hash and the bytes it allocated.
    private void DrawArt(ShopGridLayer layer, int tier)
    {
        // Untraced draws go straight to the pouch painter.
        if (!ShopGridArt.Tracing)
        {
            ShopGridArt.DrawCoinPouch(layer, layer.Size / 2f, _artSize[tier], tier, _t);
            return;
        }
        // Allocation is measured on the current thread around one draw and summed into
        // _tracedBytes. Trace is reset to a fixed start value first, so the value kept in _traced
        // reflects only this draw.
        long bytes = GC.GetAllocatedBytesForCurrentThread();
        ShopGridArt.Trace = 14695981039346656037UL;
        ShopGridArt.DrawCoinPouch(layer, layer.Size / 2f, _artSize[tier], tier, _t);
        _traced[tier] = ShopGridArt.Trace;
        _tracedBytes += GC.GetAllocatedBytesForCurrentThread() - bytes;
        _tracedDraws++;
    }

    /// <summary>
    /// Fills the whole layer with white; the layer's shader material decides what actually shows.
    /// </summary>
    private static void DrawQuad(ShopGridLayer layer)
        => layer.DrawRect(new Rect2(Vector2.Zero, layer.Size), Colors.White);

    // The drawn cards stay hit targets: an invisible button over each card is its buy path.
    private Godot.Button HitButton(string name, Action onPressed)
    {
        // FocusMode None keeps these buttons out of keyboard focus, and the empty style boxes on
        // every state make them invisible while they still take presses.
        Godot.Button button = new() { Name = name, MouseFilter = MouseFilterEnum.Pass, FocusMode = FocusModeEnum.None };
        StyleBoxEmpty empty = new();
        foreach (string state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            button.AddThemeStyleboxOverride(state, empty);
        button.Pressed += onPressed;
        AddChild(button);
        return button;
    }

    public override void _Ready()
    {
        // Store or coin changes repaint the cards; both handlers are removed again in _ExitTree.
        Iap.Changed += QueueRedraw;
        Progress.Instance.Changed += QueueRedraw;
        // Walks up the tree and stops at the first ScrollContainer ancestor.
        for (Node parent = GetParent(); parent != null && _clip == null; parent = parent.GetParent())
            _clip = parent as global::Godot.ScrollContainer;
        VisibilityChanged += OnVisibilityChanged;
        // Called once directly, because the event fires only on later changes.
        OnVisibilityChanged();
        Layout();
    }

    // Hidden tabs stop ticking entirely.
    private void OnVisibilityChanged() => SetProcess(IsVisibleInTree());

    // The clock stands still while the app is paused or, on mobile, has lost focus.
    public override void _Notification(int what)
    {
        // && binds tighter than ||: pausing always stops the clock, but focus loss stops it only
        // on mobile; resuming or regaining focus restarts it.
        if (what == NotificationApplicationPaused || what == NotificationApplicationFocusOut
            && OS.HasFeature("mobile"))
            _appAway = true;
        else if (what == NotificationApplicationResumed || what == NotificationApplicationFocusIn)
            _appAway = false;
    }

    // Redraws only the art in view; with reduced motion it draws one still frame and goes quiet.
    public override void _Process(double delta)
    {
        // Nothing ticks while hidden or while the app is away, so _t stays where it was.
        if (!IsVisibleInTree() || _appAway) return;
        bool reduced = MotionSettings.ReducedMotion;
        // With reduced motion, nothing more runs after one still frame until _Draw clears
        // _stillShown, which lets exactly one more still frame through.
        if (reduced && _stillShown) return;
        if (!reduced) _t += delta;
        // Visible area in global coordinates; art layers outside it are marked not live and skip
        // their redraw.
        Rect2 view = _clip?.GetGlobalRect() ?? GetViewportRect();
        for (int tier = 0; tier < _art.Length; tier++)
        {
            // With reduced motion every layer is redrawn once and none counts as live.
            _live[tier] = !reduced && view.Intersects(_art[tier].GetGlobalRect());
            if (_live[tier] || reduced) _art[tier].QueueRedraw();
        }
        if (_live[Best] || reduced)
        {
            // The angle is the fractional part of _t times 0.025, in radians: at _t = 10 that is
            // 0.25 of a turn, about 1.571. Reduced motion pins it to 0.
            _raysMat.SetShaderParameter(UniTurn, reduced ? 0f : (float)(_t * RaysTurnsPerSec % 1d) * (2f * (float)Math.PI));
            // Glint's shine value and origin are packed into one vector for the shimmer shader.
            float shine = AmbientMotion.Glint(_t, 5, out float origin, 1f, ShimmerEverySec, 6f);
            _shimmerMat.SetShaderParameter(UniSweep, new Vector2(origin, shine));
        }
        // Set only after the still frame has been requested above.
        _stillShown = reduced;
    }

    public override void _ExitTree()
    {
        Iap.Changed -= QueueRedraw;
        Progress.Instance.Changed -= QueueRedraw;
    }

    /// <summary>
    /// Card rects in this control's local space, as last computed by Layout.
    /// </summary>
    internal Rect2 FeaturedRect => _featured;
    internal Rect2 PackRect(int i) => _packs[i];
    internal Rect2 TicketRect(int i) => _tickets[i];
    internal Control TicketsAnchor => _ticketHeader;

    /// <summary>
    /// Test hooks: TraceForTest switches tracing on ShopGridArt itself, not per view, and clears
    /// the recorded frames and counters.
    /// </summary>
    internal void SetClockForTest(double t) => _t = t;
    internal void TraceForTest(bool on)
    {
        ShopGridArt.Tracing = on;
        Array.Clear(_traced, 0, _traced.Length);
        _tracedBytes = _tracedDraws = 0;
    }
    internal void RedrawPacksForTest() { foreach (var layer in _art) layer.QueueRedraw(); }
    internal ulong PackFrameForTest(int tier) => _traced[tier];
    internal long TracedBytes => _tracedBytes;
    internal long TracedDraws => _tracedDraws;
    internal bool PackLiveForTest(int tier) => _live[tier];
    internal Control RaysForTest => _rays;
    internal Control ShimmerForTest => _shimmer;

    /// <summary>
    /// Computes all rects from top to bottom. With width 600, the featured card spans y 14 to 210,
    /// the header sits at 222 and the first pack row at 304, and cells are 192 wide: (600 - 24) /
    /// 3, leaving two 12px gaps.
    /// </summary>
    private void Layout()
    {
        float w = Size.X;
        // Before the first resize the width is zero; layout waits for a real width.
        if (w <= 0f) return;
        _featured = new Rect2(0f, FlagLift, w, FeaturedHeight);
        Place(_featuredBtn, _featured);
        float y = _featured.End.Y + Gap;
        Place(_moreHeader, new Rect2(0f, y, w, SectionHeight));
        y += 82f; // the header plus room for the flag jutting above the first row
        float cell = (w - 24f) / 3f; // three columns
        // Row count is rounded up: 5 packs give (5 + 2) / 3 = 2 rows.
        int rows = (MorePacks.Length + 2) / 3;
        for (int i = 0; i < MorePacks.Length; i++)
        {
            int slot = i / 3;
            int col = i % 3;
            int items = Math.Min(3, MorePacks.Length - slot * 3);
            // For a last row of 2 at width 600, the start is (600 - (2 * 192 + 12)) / 2 = 102, so
            // the pair sits centred; full rows start at 0.
            float start = (w - (items * cell + (items - 1) * Gap)) / 2f; // a centred partial row
            _packs[i] = new Rect2(start + col * (cell + Gap), y + slot * (PackHeight + Gap + FlagLift), cell, PackHeight);
            Place(_packBtns[i], _packs[i]);
        }
        // Moves past all rows; the last row's FlagLift is taken back because no flag sits below
        // it.
        y += rows * (PackHeight + Gap + FlagLift) - FlagLift;
        Place(_ticketHeader, new Rect2(0f, y, w, SectionHeight));
        y += 68f;
        for (int i = 0; i < TicketCards.Length; i++)
        {
            // Ticket cards reuse the column width and sit left-aligned from x 0 in a single row.
            _tickets[i] = new Rect2(i * (cell + Gap), y, cell, TicketHeight);
            Place(_ticketBtns[i], _tickets[i]);
        }
        // The minimum height grows to fit the content, so an enclosing scroll container can scroll
        // it; the width is kept.
        CustomMinimumSize = new Vector2(CustomMinimumSize.X, y + TicketHeight + Gap);
        LayOutPacks();
        QueueRedraw();
    }

    /// <summary>
    /// Must run after Layout has set _featured and _packs, since every art, rays and shimmer rect
    /// comes from them.
    /// </summary>
    private void LayOutPacks()
    {
        // Each art layer extends past its card.
        float coin = Mathf.Min(_featured.Size.Y * 0.8f, _featured.Size.X * 0.3f);
        // Art layer 1 goes in the featured card's left part. Its size is the smaller of 80% of the
        // height and 30% of the width: min(156.8, 180) = 156.8 for a 600 by 196 card.
        PlaceArt(1, new Vector2(_featured.Position.X + 24f + coin / 2f, _featured.GetCenter().Y + 6f), coin);
        Rect2 best = new();
        for (int i = 0; i < MorePacks.Length; i++)
        {
            Rect2 card = _packs[i];
            // For a 192 by 236 card the art size is min(134.4, 99.12) = 99.12, centred
            // horizontally and starting 22px below the card top.
            float art = Mathf.Min(card.Size.X * 0.7f, card.Size.Y * 0.42f);
            // MorePacks skips an entry, so the art layer is looked up by the pack's index in the
            // full list.
            int tier = Array.IndexOf(Billing.IapProducts.CoinPacks, MorePacks[i]);
            PlaceArt(tier, new Vector2(card.GetCenter().X, card.Position.Y + 22f + art / 2f), art);
            if (tier == Best) best = card;
        }
        // The rays centre on the best value's art and stay in the card's upper part, clear of the price.
        Vector2 origin = _art[Best].Position + _art[Best].Size / 2f;
        // Inset 4px at the sides and 16px at the top, reaching down to 60% of the card height:
        // 125.6px tall for a 236-high card.
        Rect2 glow = new(best.Position.X + 4f, best.Position.Y + 16f, best.Size.X - 8f, best.Size.Y * 0.6f - 16f);
        Place(_rays, glow);
        _raysMat.SetShaderParameter(UniRectSize, glow.Size);
        // Shader coordinates are local to the glow rect, so the art centre is shifted by the
        // rect's position.
        _raysMat.SetShaderParameter(UniCenter, origin - glow.Position);
        _raysMat.SetShaderParameter(UniReach, best.Size.X * 0.55f);
        // The shimmer covers the card and the flag jutting above it.
        (float W, float H) flag = FlagSize(BestValue);
        // The flag is centred on the card's top edge and so rises h/2 above it; the extra 2px
        // leaves the flag's top 2px inside the quad, matching flag_pos.y below.
        float bleed = flag.H / 2f + 2f;
        Place(_shimmer, new Rect2(best.Position.X, best.Position.Y - bleed, best.Size.X, best.Size.Y + bleed));
        _shimmerMat.SetShaderParameter(UniRectSize, _shimmer.Size);
        _shimmerMat.SetShaderParameter(UniCardPos, new Vector2(0f, bleed));
        _shimmerMat.SetShaderParameter(UniCardSize, best.Size);
        _shimmerMat.SetShaderParameter(UniFlagPos, new Vector2((best.Size.X - flag.W) / 2f, 2f));
        _shimmerMat.SetShaderParameter(UniFlagSize, new Vector2(flag.W, flag.H));
    }

    /// <summary>
    /// Stores the nominal size that DrawArt passes to the painter and gives the layer a square 1.4
    /// times that size around the centre; size 100 gives a 140px layer starting 70px left of and
    /// above the centre.
    /// </summary>
    private void PlaceArt(int tier, Vector2 center, float size)
    {
        _artSize[tier] = size;
        const float Over = 1.4f; // room for the pile's fan
        float side = size * Over;
        Place(_art[tier], new Rect2(center - new Vector2(side, side) / 2f, new Vector2(side, side)));
        _art[tier].QueueRedraw();
    }

    private static void Place(Control c, Rect2 r)
    {
        c.Position = r.Position;
        c.Size = r.Size;
    }

    /// <summary>Starts the store purchase; the store's own dialog confirms and charges.</summary>
    private static void BuyCoins(ArrowFlow.Billing.IapProducts.CoinPack pack)
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        Iap.Buy(pack.ProductId);
    }

    /// <summary>Buys tickets with coins; when online and short of coins, the top-up drawer opens
    /// first and retries the purchase afterwards.</summary>
    private void BuyTickets(int tickets, int coins)
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        // Offline, or with enough coins, the purchase goes straight to the spend. Online and
        // short, the drawer's callback reruns this method after the top-up, which checks the coins
        // again.
        if (OnlineEconomy.IsOnline && Progress.Instance.Coins < coins)
        {
            TopUpDrawer.Open(_host, TicketSheet.TopUpItemName(tickets), coins, () => BuyTickets(tickets, coins));
            return;
        }
        // A single ticket and multi-ticket packs use different economy calls, and a pack's count
        // is sent as an invariant-culture string. The last action shows a toast with the gain and
        // the coin cost.
        _host.Spend($"Buying {TicketName(tickets)}",
            done => tickets == 1
                ? OnlineEconomy.BuyTickets(1, done)
                : OnlineEconomy.Purchase("ticket_pack", tickets.ToString(CultureInfo.InvariantCulture), null, null, done),
            () => InfoToast.Show($"+{TicketName(tickets)} · −{coins} coins", ""));
    }

    private static (int Tickets, int Coin, int Save)[] BuildTicketCards()
    {
        // Index 0 is a fixed single ticket at 20 coins with no saving; ArenaTickets.Packs follow,
        // shifted by one, each with its saving percent.
        var packs = new (int Hearts, int Price, int Save)[ArrowFlow.Core.ArenaTickets.Packs.Length + 1];
        packs[0] = (1, 20, 0);
        for (int i = 0; i < ArrowFlow.Core.ArenaTickets.Packs.Length; i++)
        {
            (int Hearts, int Price) pack = ArrowFlow.Core.ArenaTickets.Packs[i];
            packs[i + 1] = (pack.Hearts, pack.Price, ArrowFlow.Core.ArenaTickets.SavingPercent(pack.Hearts, pack.Price));
        }
        return packs;
    }
    /// <summary>
    /// Shows an ellipsis while this product's purchase is in progress; otherwise the store's price,
    /// falling back to ListPrice when the store returns none.
    /// </summary>
    internal static string PriceText(Billing.IapProducts.CoinPack pack)
        => Iap.Buying == pack.ProductId ? "…" : Iap.Price(pack.ProductId) ?? pack.ListPrice;
    /// <summary>
    /// Grouped with invariant separators: 1500 gives "1,500".
    /// </summary>
    internal static string Amount(int coins) => coins.ToString("N0", CultureInfo.InvariantCulture);
    internal static string TicketName(int tickets) => tickets == 1 ? "1 ticket" : $"{tickets} tickets";

    /// <summary>
    /// Paints every card from the rects Layout stored and sets the theme-dependent shader colours;
    /// store, progress and layout changes reach here through QueueRedraw.
    /// </summary>
    public override void _Draw()
    {
        // Store prices dim while the store is unavailable.
        float bright = Iap.Available ? 1f : 0.55f;
        // The sunburst's colour and strength follow the theme.
        _raysMat.SetShaderParameter(UniRayColor, RouteStyle.IsDark
            ? RouteStyle.TextGold
            : RouteStyle.CardGoldTop.Lerp(RouteStyle.StarHighlight, 0.35f));
        _raysMat.SetShaderParameter(UniStrength, RouteStyle.IsDark ? 0.34f : 0.32f);
        // The shimmer is warm on dark, white on light.
        _shimmerMat.SetShaderParameter(UniLight, new Color(RouteStyle.IsDark ? RouteStyle.StarHighlight : Colors.White, 0.9f));
        // Clearing this lets _Process push one fresh still frame to the art layers when motion is
        // reduced, so they pick up the change too.
        _stillShown = false;
        DrawCard(_featured, RouteStyle.TextGold);
        DrawFlag(FeaturedTag, new Vector2(_featured.Position.X + 28f, _featured.Position.Y), true);
        float coin = Mathf.Min(_featured.Size.Y * 0.8f, _featured.Size.X * 0.3f);
        // Amount text starts right of the pouch art's area. Its size is fitted into the space
        // before the price button, with 52px kept for the coin icon.
        float amountX = _featured.Position.X + 40f + coin;
        // The price button is up to 150px wide or 28% of the card width, right-aligned 20px in,
        // with its top 32px above the card's middle.
        Rect2 buy = PriceButton(_featured, Mathf.Min(150f, _featured.Size.X * 0.28f), _featured.GetCenter().Y - 32f);
        int amountSize = FitSize(Amount(Featured.Coins), UiType.Headline, buy.Position.X - amountX - 52f, UiType.Bold);
        float gap = amountSize * 0.55f;
        CoinIcon.DrawCoin(this, new Vector2(amountX + gap, _featured.GetCenter().Y - amountSize * 0.1f), amountSize * 1.1f);
        DrawString(UiType.Bold, new Vector2(amountX + amountSize * 1.25f, _featured.GetCenter().Y + amountSize * 0.25f),
            Amount(Featured.Coins), HorizontalAlignment.Left, -1f, amountSize, RouteStyle.TextDark);
        int subSize = FitSize(FeaturedSub, UiType.Body, buy.Position.X - amountX - 8f, UiType.Medium);
        DrawString(UiType.Medium, new Vector2(amountX, _featured.GetCenter().Y + amountSize * 0.25f + 34f),
            FeaturedSub, HorizontalAlignment.Left, -1f, subSize, RouteStyle.TitleWarm);
        DrawMoneyButton(buy, PriceText(Featured), RouteStyle.AccentOrange, bright);
        for (int i = 0; i < MorePacks.Length; i++)
        {
            ArrowFlow.Billing.IapProducts.CoinPack pack = MorePacks[i];
            Rect2 card = _packs[i];
            bool best = i == MorePacks.Length - 1; // the last pack is the best value
            DrawCard(card, best ? RouteStyle.TextGold : null);
            if (best) DrawFlag(BestValue, new Vector2(card.GetCenter().X, card.Position.Y), false);
            DrawAmount(Amount(pack.Coins), card, card.Position.Y + card.Size.Y * 0.68f);
            DrawMoneyButton(new Rect2(card.Position.X + 10f, card.End.Y - 58f, card.Size.X - 20f, 48f),
                PriceText(pack), RouteStyle.AccentOrange, bright);
        }
        bool online = OnlineEconomy.IsOnline;
        for (int i = 0; i < TicketCards.Length; i++)
        {
            (int tickets, int coins, int save) = TicketCards[i];
            Rect2 card = _tickets[i];
            DrawCard(card, null);
            // Card i shows min(3, i + 1) ticket icons. Each icon steps 0.55 of the icon size
            // sideways from the centre and 3px further down, so three icons sit at -1, 0 and +1
            // steps.
            int hearts = Math.Min(3, i + 1);
            float mark = Mathf.Min(44f, card.Size.X * 0.28f);
            for (int h = 0; h < hearts; h++)
                Icons.Draw(this, "ticket", new Vector2(card.GetCenter().X + (h - (hearts - 1) / 2f) * mark * 0.55f,
                    card.Position.Y + 18f + mark / 2f + h * 3f), mark, RouteStyle.AccentPurple);
            // Only cards with a positive saving get the tag, so the single ticket has none.
            if (save > 0) DrawSaleTag($"−{save}%", card);
            int labelSize = FitSize(TicketName(tickets), UiType.Body, card.Size.X - 16f, UiType.SemiBold);
            float labelW = UiType.SemiBold.GetStringSize(TicketName(tickets), HorizontalAlignment.Left, -1f, labelSize).X;
            DrawString(UiType.SemiBold, new Vector2(card.GetCenter().X - labelW / 2f, card.Position.Y + card.Size.Y * 0.56f),
                TicketName(tickets), HorizontalAlignment.Left, -1f, labelSize, RouteStyle.TextDark);
            // Coin prices dim to half alpha while offline.
            DrawCoinButton(new Rect2(card.Position.X + 10f, card.End.Y - 58f, card.Size.X - 20f, 48f),
                coins, online ? 1f : 0.5f);
        }
    }

    /// <summary>
    /// Uses the shared _box: a non-null edge colour adds a 3px border, and null removes it.
    /// </summary>
    private void DrawCard(Rect2 r, Color? edge)
    {
        _box.BgColor = RouteStyle.PanelCream;
        _box.SetBorderWidthAll(edge == null ? 0 : 3);
        _box.BorderColor = edge ?? Colors.Transparent;
        DrawStyleBox(_box, r);
    }

    private void DrawFlag(string text, Vector2 at, bool alignLeft)
    {
        (float w, float h) = FlagSize(text);
        // The pill is vertically centred on at.Y, so when drawn at a card's top it straddles the
        // edge. alignLeft puts its left end at at.X; otherwise the pill is centred there.
        Rect2 r = new(alignLeft ? at.X : at.X - w / 2f, at.Y - h / 2f, w, h);
        // A radius of half the height makes a capsule.
        _pill.SetCornerRadiusAll((int)(h / 2f));
        _pill.BgColor = RouteStyle.TextGold;
        DrawStyleBox(_pill, r);
        DrawString(UiType.Bold, new Vector2(r.Position.X + 10f, r.GetCenter().Y + UiType.Caption / 2.8f), text,
            HorizontalAlignment.Left, -1f, UiType.Caption, RouteStyle.PanelCream);
    }

    // The flag pill's size for a caption-sized label.
    private static (float W, float H) FlagSize(string text)
        => (UiType.Bold.GetStringSize(text, HorizontalAlignment.Left, -1f, UiType.Caption).X + 20f,
            UiType.Caption + 12f); // capsule height tracks the caps + 12px of padding, not a fixed band

    private void DrawSaleTag(string text, Rect2 card)
    {
        float w = UiType.Bold.GetStringSize(text, HorizontalAlignment.Left, -1f, UiType.Caption).X;
        // The right end sits 8px inside the card: x is the right edge - w - 20, and the width is w
        // + 12.
        Rect2 r = new(card.End.X - w - 20f, card.Position.Y + 8f, w + 12f, UiType.Caption + 10f);
        _pill.SetCornerRadiusAll(8);
        _pill.BgColor = RouteStyle.AccentOrange;
        DrawStyleBox(_pill, r);
        DrawString(UiType.Bold, new Vector2(r.Position.X + 6f, r.GetCenter().Y + UiType.Caption / 2.8f), text,
            HorizontalAlignment.Left, -1f, UiType.Caption, RouteStyle.PanelCream);
    }

    private void DrawAmount(string amount, Rect2 card, float baseline)
    {
        // The width allowance subtracts the Heading size as room for the coin icon; the coin and
        // text are then centred as one group with a 6px gap.
        int size = FitSize(amount, UiType.Heading, card.Size.X - 24f - UiType.Heading, UiType.Bold);
        float coin = size * 1.05f;
        float width = UiType.Bold.GetStringSize(amount, HorizontalAlignment.Left, -1f, size).X;
        float start = card.GetCenter().X - (coin + 6f + width) / 2f;
        CoinIcon.DrawCoin(this, new Vector2(start + coin / 2f, baseline - size * 0.35f), coin);
        DrawString(UiType.Bold, new Vector2(start + coin + 6f, baseline), amount,
            HorizontalAlignment.Left, -1f, size, RouteStyle.TextDark);
    }

    /// <summary>
    /// Right-aligned 20px inside the card, 64px tall.
    /// </summary>
    private Rect2 PriceButton(Rect2 card, float width, float top) => new(card.End.X - width - 20f, top, width, 64f);

    private void DrawMoneyButton(Rect2 r, string price, Color fill, float alpha)
    {
        _pill.SetCornerRadiusAll((int)(r.Size.Y / 2f));
        _pill.BgColor = new Color(fill, alpha);
        DrawStyleBox(_pill, r);
        int size = FitSize(price, UiType.Body, r.Size.X - 16f, UiType.Bold);
        float width = UiType.Bold.GetStringSize(price, HorizontalAlignment.Left, -1f, size).X;
        // Adding size / 2.8 to the centre places the baseline so the text looks vertically
        // centred.
        DrawString(UiType.Bold, new Vector2(r.GetCenter().X - width / 2f, r.GetCenter().Y + size / 2.8f), price,
            HorizontalAlignment.Left, -1f, size, RouteStyle.PanelCream);
    }

    /// <summary>The ticket price in coins on a purple pill, dimmed by the given alpha.</summary>
    private void DrawCoinButton(Rect2 r, int coins, float alpha)
    {
        // Unlike DrawMoneyButton, the text stays at Body size without fitting, and the coin icon
        // takes the same alpha as the pill.
        _pill.SetCornerRadiusAll((int)(r.Size.Y / 2f));
        _pill.BgColor = new Color(RouteStyle.AccentPurple, alpha);
        DrawStyleBox(_pill, r);
        string text = coins.ToString(CultureInfo.InvariantCulture);
        float width = UiType.Bold.GetStringSize(text, HorizontalAlignment.Left, -1f, UiType.Body).X;
        float coin = UiType.Body * 1.1f;
        float start = r.GetCenter().X - (coin + 6f + width) / 2f;
        CoinIcon.DrawCoin(this, new Vector2(start + coin / 2f, r.GetCenter().Y), coin, 0d, alpha);
        DrawString(UiType.Bold, new Vector2(start + coin + 6f, r.GetCenter().Y + UiType.Body / 2.8f), text,
            HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.CtaTitle);
    }

    /// <summary>
    /// Shrinks one point at a time until the text fits the width or the size reaches 12. A start of
    /// 12 or less comes back unchanged, and text still too wide at 12 overflows.
    /// </summary>
    private static int FitSize(string text, int size, float width, Font font)
    {
        while (size > 12 && font.GetStringSize(text, HorizontalAlignment.Left, -1f, size).X > width) size--;
        return size;
    }
}
