using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Regression sweep for the Shop: its sections, the height of every item row, the Whisper Trail's sub-pill
/// through its locked, claimable and owned states, the skin-tinted form icons, and the gutter that keeps
/// the scrollbar clear of the rows.
/// </summary>
public partial class AutoFlowTest
{
    /// <summary>The clear gap kept between a row's sell pill and the lifted preview card.</summary>
    private const float DrawerGutterMinGap = 12f;

    async Task CheckShopRows()
    {
        // The fake server starts with 500 coins. Its disposal in finally runs even if a check
        // throws partway through.
        FakeEconomy server = new() { Coins = 500 };

        try
        {
            OnlineEconomy.RefreshWallet();
            // Reset progress comes before the panel is built, so the Whisper Trail is constructed
            // in its locked state.
            Progress.Instance.ResetProgress(); // every gift locked for the rows we build

            ShopPanel panel = new();
            AddChild(panel);
            VBoxContainer vbox = ShopList(panel);
            Window window = GetWindow();
            float oldScale = window.ContentScaleFactor;

            List<Node> kids = [.. vbox.GetChildren()];
            List<Consumable> stocked = [.. ShopStockStrip.Stock.Where((s) => s.Consumable != null).Select((s) => s.Consumable!)];
            Check(stocked.Count == Consumable.Catalog.Length && Consumable.Catalog.All(stocked.Contains)
                && ShopStockStrip.Stock[ShopStockStrip.TicketsIndex].Consumable == null
                && ShopStockStrip.TicketsIndex == ShopStockStrip.Stock.Length - 1,
                "shop rows: Always in stock sells every consumable (Guidance+, Par Freeze, Mistake Eraser, Name Change included), then Arena tickets");

            // If the header is missing, FindIndex gives -1, Skip(0) starts at the first child, and
            // the vaultHeader > 0 test fails the check.
            int vaultHeader = kids.FindIndex((c) => c is ShopSectionHeader header && header.Category == "The Vault");
            List<Node> vault = [.. kids.Skip(vaultHeader + 1).TakeWhile((c) => c is not ShopSectionHeader)];
            Check(vaultHeader > 0 && vault.Count == 4 && vault[0] is FounderBadgeRow && vault[1] is FlagPackRow
                && vault[2] is FramePackRow && vault[3] is StarterPackRow,
                "shop rows: The Vault lists the Founder Badge, the World Flag Pack, the Frame Pack and the Starter Pack");

            int effectsHeader = kids.FindIndex((c) => c is ShopSectionHeader header && header.Category == "Your effects");
            // If the surfaces header is missing it reads as -1, so the ordering check fails
            // instead of passing.
            int surfacesHeader = kids.FindIndex((c) => c is ShopSectionHeader header && header.Category == "Your board surfaces");
            Check(effectsHeader > vaultHeader && effectsHeader < surfacesHeader, "shop rows: Effects sit above Board Surfaces");

            ShopEffectRow whisper = vbox.GetChildren().OfType<ShopEffectRow>().First((r) => r.Effect.Id == "whisper-trail");
            Check(whisper.Locked && !whisper.GiftPillVisible, "shop rows: a locked Whisper Trail shows its unlock rule, not the gift pill");

            // Every item row keeps one height whatever its pills show.
            await CheckEveryRowOneHeight(vbox, window, "locked gift");
            await CheckWhisperSubPill(whisper, window, "locked", "Unlocks at level 15"); // the rule, under the name like the Founder Badge's badge

            // Progression reaches the server: the gift turns claimable.
            Progress.Instance.ReportCompletion(15, 3);
            // The server's highest cleared level is raised as well as local progress, because the
            // gift only turns claimable once the server agrees.
            server.ServerHighestCleared = 15;
            Check(!whisper.Locked && whisper.GiftPillVisible, "shop rows: a claimable Whisper Trail wears the FREE GIFT pill");
            await CheckEveryRowOneHeight(vbox, window, "claimable gift"); // the gift pill keeps every row's height
            await CheckWhisperSubPill(whisper, window, "claimable", "FREE GIFT");

            // Pressing the row claims the gift: the upsell pill takes the gift pill's place.
            whisper.GetChild<Button>(0).EmitSignal(BaseButton.SignalName.Pressed);
            Check(whisper.UpsellVisible && !whisper.GiftPillVisible, "shop rows: once claimed the gift pill gives way to the upsell pill");
            await CheckEveryRowOneHeight(vbox, window, "owned gift with upsell"); // what a row shows changes, never how tall it is
            await CheckWhisperSubPill(whisper, window, "owned upsell", "Full glow · 400");

            // This runs after the rows and their state changes, so the list holds real content to
            // scroll.
            await CheckShopScrollGutter(panel, vbox, window); // after the rows are built: real content to scroll and rescroll

            // The form icons wear the player's chosen ink, and with the default skin that ink is the theme stroke.
            // Equipping a fixed-stroke skin recolours every icon.
            Cosmetics.Instance.ApplyServerOwned([
                new Cosmetics.ServerOwnedItem("skin", "teal", 0, 0),
                new Cosmetics.ServerOwnedItem("skin", "gold", 0, 0)
            ]);
            // Default goes on first, so the stroke comparison starts from a known skin. The two
            // fixed-stroke skins must be owned before their rows can equip them.
            Cosmetics.Instance.Equip("default");
            Check(ShopCosmeticRow.EquippedSkinColor() == RouteStyle.Stroke,
                "shop rows: with the default skin the form icons wear the theme stroke");
            foreach (string id in new[] { "teal", "gold" })
            {
                ArrowSkin skin = ArrowSkin.Resolve(id);
                vbox.GetChildren().OfType<ShopItemRow>().First((r) => r.Skin.Id == id)
                    .GetChild<Button>(0).EmitSignal(BaseButton.SignalName.Pressed);
                // Each skin's stroke must differ from the theme stroke, or the recolouring would
                // pass unseen.
                Check(Cosmetics.Instance.EquippedSkinId == id
                    && ShopCosmeticRow.EquippedSkinColor() == skin.FixedStroke
                    && ShopCosmeticRow.EquippedSkinColor() != RouteStyle.Stroke,
                    $"shop rows: after equipping {id} the form icons wear its stroke {skin.FixedStroke?.ToHtml(false)}");
            }

            // The skin, the owned list and the window scale are all put back, since the singleton
            // and the window outlive this test.
            Cosmetics.Instance.Equip("default"); // leave the singleton as found
            Cosmetics.Instance.ApplyServerOwned([]);
            window.ContentScaleFactor = oldScale;
            panel.QueueFree();
        }
        finally
        {
            server.Dispose();
        }
    }

    /// <summary>The Whisper Trail's sub-pill sits under the name like the Founder Badge's badge, in the
    /// row's bounds and clear of the lifted preview card.</summary>
    async Task CheckWhisperSubPill(ShopEffectRow whisper, Window window, string state, string expectedText)
    {
        // Each check pins its own scale, since the previous check can leave the window at 1.5x and
        // the pill's size would then be measured at the wrong scale.
        window.ContentScaleFactor = 1f; // the pill's size must not read the earlier states' scale
        // Three frames let the scale change reach the container layout before any rect is read;
        // reading sooner returns the old sizes.
        for (int frame = 0; frame < 3; frame++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Rect2 pill = whisper.SubPillRect();
        float cap = whisper.Size.Y / 2f;
        float baseline = ShopPills.NameBaselineY(cap);             // the pill tucks under the name's baseline
        Rect2 badge = FounderBadgeRow.PillRect(cap);               // the visible reference: the Founder Badge's pill
        // The preview card starts where the sell pill does, less the 12px gutter and 92px more.
        // With a sell pill at x 500 that puts it at 500 - 12 - 92 = 396, and the sub-pill has to
        // end before that.
        float previewLeft = ShopPills.SellRect(whisper.Size.X, cap).Position.X - DrawerGutterMinGap - 92f;
        // The pill's top and height must equal the Founder Badge pill's exactly, not
        // approximately, because both are meant to come from the same cap value.
        Check(pill.Size.X > 0f && pill.Position.Y > baseline         // under the name
                && Mathf.IsEqualApprox(pill.Position.X, 92f)         // the name column
                && pill.Position.Y == badge.Position.Y && pill.Size.Y == badge.Size.Y // the badge pill's height AND top
                && pill.End.Y <= whisper.Size.Y && pill.End.X <= whisper.Size.X // in bounds
                && pill.End.X < previewLeft,                                    // never into the lifted preview card
            $"shop rows: the Whisper Trail's {state} pill sits under the name like the Founder Badge's (rect {pill}, baseline {baseline}, preview at {previewLeft})");
        Check(whisper.SubPillText == expectedText, $"shop rows: the Whisper Trail's {state} pill reads \"{expectedText}\"");
    }

    /// <summary>Every visible item row in the shop list (section headers, the stock strip, the grid and the
    /// refills view aside) is 104px tall at 1x and 1.5x.</summary>
    async Task CheckEveryRowOneHeight(VBoxContainer vbox, Window window, string state)
    {
        foreach (float scale in (float[])[1f, 1.5f])
        {
            window.ContentScaleFactor = scale;
            for (int frame = 0; frame < 3; frame++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // Headers, the stock strip, the grid and the refills view have their own heights. Only
            // item rows are held to 104px, and hidden rows are skipped because they have no
            // laid-out size.
            List<Control> rows = [.. vbox.GetChildren().OfType<Control>()
                .Where((c) => c.Visible && c is not ShopSectionHeader and not ShopStockStrip and not ShopGridView and not ShopRefillsView)];
            List<string> odd = [.. rows.Where((r) => !Mathf.IsEqualApprox(r.Size.Y, 104f))
                .Select((r) => $"{r.GetType().Name}={r.Size.Y}")];
            // The count has to exceed 8, so an empty or barely built list cannot pass just because
            // there is nothing odd in it.
            Check(rows.Count > 8 && odd.Count == 0,
                $"shop rows: all {rows.Count} item rows are {104f}px tall at {scale}x ({state}){(odd.Count > 0 ? " — odd: " + string.Join(", ", odd) : "")}");
        }
    }

    async Task CheckShopScrollGutter(ShopPanel panel, VBoxContainer vbox, Window window)
    {
        ScrollContainer scroll = panel.GetChild<ScrollContainer>(1);
        VScrollBar bar = scroll.GetVScrollBar();
        FounderBadgeRow row = vbox.GetChildren().OfType<FounderBadgeRow>().First();
        // Going from 1.5x back to 1x means the pass ends at 1x, where the scroll test below reads
        // its offsets.
        foreach (float scale in (float[])[1.5f, 1f])
        {
            window.ContentScaleFactor = scale;
            // This waits eight frames, more than the row checks do. The scroll container and its
            // bar settle after the rows do, so fewer frames can read a stale bar position.
            for (int frame = 0; frame < 8; frame++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // The 4px covers the outline drawn past the row's rect. Without it, the 16px gap below
            // would be measured from inside the visible edge.
            float rowRight = row.GlobalPosition.X + row.Size.X + 4f; // row outline + margin
            float barLeft = bar.GlobalPosition.X;
            Check(bar.Visible && rowRight + 16f <= barLeft                       // a clear 16px between row and bar
                    && bar.GlobalPosition.X + bar.Size.X <= panel.Size.X         // ...and never off the panel
                    && Mathf.IsEqualApprox(row.GlobalPosition.X, panel.Size.X - (row.GlobalPosition.X + row.Size.X)), // symmetric end margins: rows stay centred
                $"shop rows: at {scale}x the scrollbar (x {barLeft}) sits clear of the row outline (right edge {rowRight}), rows stay centred");
        }

        // Scrolling still works, and a wheel over the LIST still scrolls it - the gutter doesn't eat input.
        scroll.ScrollVertical = 0;
        // Asking for 400 on content that is taller than the view must move it. If the scroll
        // offset stays at 0, the content never overflowed or scrolling is blocked.
        scroll.ScrollVertical = 400;
        Check(scroll.ScrollVertical > 0, "shop rows: programmatic scrolling still moves the list");
        int before = scroll.ScrollVertical;
        // Position and GlobalPosition are both set to the list's centre, so the wheel lands over
        // the rows and not over the gutter or the bar.
        var wheel = new InputEventMouseButton { ButtonIndex = MouseButton.WheelDown, Pressed = true, Position = scroll.GlobalPosition + scroll.Size / 2f, GlobalPosition = scroll.GlobalPosition + scroll.Size / 2f };
        // This pushes the wheel event through the viewport rather than calling the container
        // directly, so the check exercises the same input path as a real wheel and anything in the
        // gutter could still swallow it.
        GetViewport().PushInput(wheel, true);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Check(scroll.ScrollVertical > before, $"shop rows: the mouse wheel still scrolls the list ({before} -> {scroll.ScrollVertical})");
        // Scrolling back to the top keeps the position from carrying into later checks.
        scroll.ScrollVertical = 0;
    }

    /// <summary>Whether the player may wear what the row sells: owned, or (for an effect) a gift.</summary>
    static bool Wearable(Control row) => row switch
    {
        ShopItemRow item => Cosmetics.Instance.IsOwned(item.Skin.Id),
        ShopSurfaceRow surface => Cosmetics.Instance.IsSurfaceOwned(surface.Surface.Id),
        ShopEffectRow effect => Cosmetics.Instance.IsEffectOwned(effect.Effect.Id) || effect.Effect.IsGift,
        ShopCosmeticRow cosmetic => cosmetic.IsOwned(),
        _ => false,
    };

    /// <summary>
    /// This returns null when the panel has no strip or no button exists at that stock index.
    /// </summary>
    static Button StockButton(ShopPanel shop, Consumable consumable) =>
        shop.Strip?.GetNodeOrNull<Button>($"Stock{ShopStockStrip.IndexOf(consumable.Id)}");

    /// <summary>The server grants the look now, and the wallet refreshes to pick it up.</summary>
    static void GrantLook(FakeEconomy server, string key)
    {
        // The grant time is stored in Unix milliseconds, and the wallet refresh right after makes
        // the client see it.
        server.Owned[key] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        OnlineEconomy.RefreshWallet();
    }

    static bool InView(ScrollContainer scroll, Control anchor)
    {
        float offset = anchor.GlobalPosition.Y - scroll.GlobalPosition.Y;
        // The anchor is counted as in view when its top is at most 1px above the scroll top and at
        // least 40px above the bottom. The 1px allows for rounding, and the 40px means a row only
        // peeking in at the bottom does not count.
        return offset >= -1f && offset < scroll.Size.Y - 40f;
    }
}
