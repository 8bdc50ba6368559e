/*
 * Drives the season pass screen: it fetches a season payload from the online economy, keeps the
 * latest one in static state, and paints it as a hero card, a weekly chest card, a track/quests
 * tab pair and scrolling lists of rows. Load asks the server for the payload, Show rebuilds the
 * tier, quest and chest rows from it, and Layout places the invisible hit buttons and scroll
 * areas, while _Draw paints everything outside the rows. Taps go to OnCell, OnChestCard, OpenQuest
 * or OnPremium, and claims pass through Claim. Claim counts each successful claim in
 * ClaimsAnswered, so a fetch reply that started before a claim cannot overwrite the claim's newer
 * payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArrowFlow.Billing;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The season pass: a free and a premium lane of tiers, earned through weekly quests, plus weekly chests.
/// </summary>
public partial class SeasonPassScreen : Control
{
    internal const string Title = "Season Pass";
    internal const string OfflineText = "Season Pass needs a connection";
    internal const string RetryLabel = "Retry";
    internal const string LoadingText = "Loading…";
    /// <summary>
    /// Loading shows a centered note, Offline shows the retry button, and Ready shows the full
    /// screen; Layout and _Draw both branch on this value.
    /// </summary>
    internal enum ViewState { Loading, Offline, Ready }
    /// <summary>
    /// The server's per-lane state strings are mapped onto these looks by LookOf, so the rows never
    /// compare raw strings themselves.
    /// </summary>
    internal enum CellLook { Locked, Claim, Claimed, NeedsPremium }
    /// <summary>
    /// Filled from quest ids by GoalOf; None means the quest row gets no button and cannot be
    /// tapped.
    /// </summary>
    internal enum QuestGoal { None, PawnToKing, Hardcore, Arena, Daily }

    /// <summary>The last payload the server sent, so a reopen paints before the new one arrives.</summary>
    internal static SeasonBody? Last { get; private set; }
    /// <summary>
    /// Raised by Remember each time Last is replaced, whether the new payload came from a fetch or
    /// from a claim.
    /// </summary>
    internal static event Action? Changed;

    /// <summary>Claims this process has landed. A fetch that left before one carries an older truth.</summary>
    internal static long ClaimsAnswered { get; private set; }

    /// <summary>
    /// Take a payload only from a fetch that left after the most recent claim we know about — an older reply
    /// still in flight would undo what the claim just returned.
    /// </summary>
    internal static bool RememberRead(SeasonBody season, long claimsWhenSent)
    {
        // Example: a fetch leaves while ClaimsAnswered is 3, then a claim lands and makes it 4;
        // the reply still carries 3, so it is dropped and the claim's payload stays in Last.
        if (claimsWhenSent != ClaimsAnswered) return false;
        Remember(season);
        return true;
    }

    /// <summary>Settable so the tests can hold the clock still.</summary>
    internal static long? NowMsForTest;
    /// <summary>
    /// Milliseconds since the Unix epoch in UTC, unless a test has pinned the value.
    /// </summary>
    internal static long NowMs => NowMsForTest ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Claim calls this before it checks that the screen still exists, so Last stays current even
    /// if the screen was closed while the claim was in flight.
    /// </summary>
    internal static void Remember(SeasonBody season)
    {
        Last = season;
        Changed?.Invoke();
    }

    /// <summary>
    /// Any string not listed, including an empty one, falls through to Locked.
    /// </summary>
    internal static CellLook LookOf(string state) => state switch
    {
        "ready" => CellLook.Claim,
        "claimed" => CellLook.Claimed,
        "needs_premium" => CellLook.NeedsPremium,
        _ => CellLook.Locked,
    };

    /// <summary>
    /// Only the exact tier string "late" gets the lower label; every other value, empty included,
    /// gets the higher one.
    /// </summary>
    internal static string PremiumCtaLabel(string priceTier) =>
        priceTier == "late" ? "Get Premium · $3.99" : "Get Premium · $4.99";

    /// <summary>The IAP product this season sells, or null when none does.</summary>
    internal static string? PremiumProduct(SeasonBody season) =>
        season.Premium ? null : IapProducts.SeasonPremium(season.Season?.Id ?? 0);

    /// <summary>
    /// The shop's price when it has one, otherwise the tier label, so the button never goes blank while the
    /// store has not answered yet.
    /// </summary>
    internal static string PremiumCtaText(SeasonBody season)
    {
        // While the store is unavailable, or there is no product to sell, the tier label is used.
        // While this product is being bought, the button shows an ellipsis in place of the price.
        if (Iap.Available)
        {
            string? product = PremiumProduct(season);
            // When the store has not reported a price yet, the pattern match fails and the tier
            // label fills in.
            if (product is not null && Iap.Buying != product) return Iap.Price(product) is { } price ? "Get Premium · " + price : PremiumCtaLabel(season.PriceTier);
            if (product is not null) return "Get Premium · …";
        }

        return PremiumCtaLabel(season.PriceTier);
    }

    internal static string PremiumChipLabel(bool founder) => founder ? "Premium · Founder" : "Premium";

    /// <summary>
    /// Under one day, this rounds up to whole hours with a floor of 1h; otherwise it rounds up to
    /// whole days. Example: 5,400,000 ms gives (5,400,000 + 3,599,999) / 3,600,000 = 2, shown as
    /// "2h". A time already past clamps to 0 and shows "1h". 90,000,000 ms rounds up to "2d".
    /// </summary>
    internal static string TimeLeft(long untilMs, long nowMs)
    {
        long left = Math.Max(0, untilMs - nowMs);
        return left < 86_400_000L ? $"{Math.Max(1L, (left + 3_600_000 - 1) / 3_600_000)}h" : $"{(left + 86_400_000 - 1) / 86_400_000}d";
    }

    internal static string HomeFooter(SeasonBody? season, bool online, long nowMs)
    {
        // Offline, or with no season metadata, the footer falls back to the screen title instead
        // of tier or start text.
        if (!online || season?.Season == null) return Title;
        return season.Season.Active ? $"Tier {season.Tier}" : "Starts in " + TimeLeft(season.Season.StartsAt, nowMs);
    }

    /// <summary>Anything to claim on either lane or in any chest.</summary>
    internal static bool HasClaimable(SeasonBody? season)
    {
        if (season == null) return false;
        // Either lane of any tier being ready is enough to count.
        if (season.Track.Any(t => t.Free.State == "ready" || t.Premium.State == "ready")) return true;
        // Weekly chests count as well, so a chest can be ready while no tier is.
        return season.Chests.Any(c => c.FreeState == "ready" || c.PremiumState == "ready");
    }

    /// <summary>
    /// Only the premium lane of track tiers is counted; chests are not, so this count is exactly
    /// what the Claim all row reports.
    /// </summary>
    internal static int ReadyPremiumCount(SeasonBody season) =>
        season.Track.Count(t => t.Premium.State == "ready");

    /// <summary>More than one waiting premium reward is worth one tap for all of them.</summary>
    internal static bool ShowClaimAll(SeasonBody season) => season.Premium && ReadyPremiumCount(season) >= 2;

    /// <summary>Progress toward the next tier; a full bar once the player is at the cap.</summary>
    internal static (int Into, float Fraction) XpProgress(SeasonBody season)
    {
        // per is floored at 1, so the division below cannot hit zero. Example: XpPerTier 100, Tier
        // 3, Xp 345 gives into = 345 - 300 = 45 and fraction 0.45; Xp below 300 clamps to 0.
        int per = Math.Max(1, season.XpPerTier);
        // At or past the last tier, the bar is full. A Tiers value of 0 skips this cap.
        if (season.Tiers > 0 && season.Tier >= season.Tiers) return (per, 1);
        int into = Math.Clamp(season.Xp - season.Tier * per, 0, per);
        return (into, (float)into / per);
    }

    internal static int QuestsDone(SeasonBody season) => season.Quests.Count(q => q.Done);

    /// <summary>Null before week one has begun.</summary>
    internal static SeasonChestBody? CurrentChest(SeasonBody season)
    {
        SeasonMetaBody? meta = season.Season;
        // An inactive season, or a week number of zero or below, gives no current chest.
        if (meta == null || !meta.Active || meta.Week <= 0) return null;
        // List.Find returns null when no chest carries the current week number.
        return season.Chests.Find(c => c.Week == meta.Week);
    }

    internal static bool ChestReady(SeasonChestBody? chest) =>
        chest != null && (chest.FreeState == "ready" || chest.PremiumState == "ready");

    /// <summary>
    /// This is worked out again on every read, so it follows whichever quiver season is active at
    /// the moment of the claim.
    /// </summary>
    internal static string ClaimSfx => QuiverSeasons.ClaimSfxFor(QuiverSeasons.Active, 0, QuiverSeasons.SfxFileExists);

    /// <summary>The sound the last claim asked for, kept so a test can read the decision without a mixer.</summary>
    internal static string? LastClaimSfx { get; private set; }

    internal static void ResetClaimSfxForTest() => LastClaimSfx = null;

    /// <summary>"3d 04h 12m 09s" — leading units drop out when they are zero.</summary>
    internal static string Countdown(long untilMs, long nowMs)
    {
        // Whole seconds only; a negative remainder clamps to 0 and shows "0s". Example: 65,000 ms
        // becomes 65 s, with 0 days, 0 hours, 1 minute and 5 seconds, shown as "1m 05s".
        long total = Math.Max(0, untilMs - nowMs) / 1000;
        long days = total / 86_400, hours = total % 86_400 / 3_600, minutes = total % 3_600 / 60, seconds = total % 60;
        // Only the leading unit is left unpadded; every unit after it is padded to two digits.
        if (days <= 0) return hours <= 0 ? (minutes <= 0 ? $"{seconds}s" : $"{minutes}m {seconds:00}s") : $"{hours}h {minutes:00}m {seconds:00}s";
        return $"{days}d {hours:00}h {minutes:00}m {seconds:00}s";
    }

    /// <summary>Which screen a quest sends the player to, if any.</summary>
    internal static QuestGoal GoalOf(string questId) => questId switch
    {
        "quiver_5" => QuestGoal.PawnToKing,
        "hardcore_10" => QuestGoal.Hardcore,
        "arena_win_3" or "arena_play_5" => QuestGoal.Arena,
        "daily_3" => QuestGoal.Daily,
        _ => QuestGoal.None,
    };

    /// <summary>Kinds that change the look of the game, shown as a preview instead of a note.</summary>
    internal static bool IsCosmetic(string kind) => kind is "skin" or "form" or "flag" or "surface"
        or "palette" or "track" or "frame" or "effect";

    /// <summary>
    /// count is floored at 1 for the ticket and shield wording, but coins show the raw Amount. A
    /// cosmetic whose id is missing from its catalog shows the id itself, and an unknown kind shows
    /// only the kind string.
    /// </summary>
    internal static string RewardName(SeasonRewardBody reward)
    {
        int count = Math.Max(1, reward.Amount);
        return reward.Kind switch
        {
            "coins" => $"{reward.Amount} coins",
            "tickets" => count == 1 ? "1 ticket" : $"{count} tickets",
            "shields" => count == 1 ? "1 shield" : $"{count} shields",
            "skin" => (ArrowSkin.Find(reward.Id)?.Name ?? reward.Id) + " skin",
            "surface" => (BoardSurface.Find(reward.Id)?.Name ?? reward.Id) + " board",
            "track" => (MusicTrack.Find(reward.Id)?.Name ?? reward.Id) + " track",
            "effect" => (ArrowEffect.Find(reward.Id)?.Name ?? reward.Id) + " trail",
            "form" => (ArrowForm.Find(reward.Id)?.Name ?? reward.Id) + " arrows",
            "palette" => (RoutePalette.Find(reward.Id)?.Name ?? reward.Id) + " palette",
            "flag" => "Flag " + (FlagAvatar.Find(reward.Id)?.Name ?? reward.Id),
            "frame" => (PaidFrame.Find(reward.Id)?.Name ?? reward.Id) + " frame",
            _ => reward.Kind,
        };
    }

    /// <summary>
    /// Example: a coins reward of 50 plus a single ticket reads "50 coins + 1 ticket".
    /// </summary>
    internal static string RewardList(List<SeasonRewardBody> rewards) =>
        string.Join(" + ", rewards.Select(RewardName));

    /// <summary>
    /// One or two rewards are listed by name, with a "+" before everything except cosmetics; three
    /// or more collapse into a count. Example: three rewards read "+3 rewards". A null or empty
    /// list reads "Claimed".
    /// </summary>
    internal static string GrantedToast(List<SeasonRewardBody>? granted)
    {
        if (granted == null || granted.Count == 0) return "Claimed";
        return granted.Count > 2
            ? $"+{granted.Count} rewards"
            : string.Join(" · ", granted.Select(r => IsCosmetic(r.Kind) ? RewardName(r) : "+" + RewardName(r)));
    }

    // ---- layout, 720 design units -------------------------------------------------------------------
    internal static float ContentWidth => 656;
    /// <summary>
    /// The design width is 720, so 656 of content plus a 32 margin on each side fills it exactly.
    /// </summary>
    internal const float MarginX = 32;
    private const float HeaderCenterY = 69.5f;
    private const float HeroTop = 128, HeroH = 176;
    private const float ChestTop = 320, ChestH = 104;
    private const float TabsTop = 440, TabsH = 68;
    private const float LaneHeadTop = 520, LaneHeadH = 32;
    private const float ScrollGap = 12;
    private const float CtaBottomGap = 36;
    private const float Radius = 24;
    private const float GiftSize = 64;

    /// <summary>
    /// One style box is shared by every outline drawn through DrawRoundedOutline, and each call
    /// resets its color, border width and corner radius before drawing with it.
    /// </summary>
    private static readonly StyleBoxFlat OutlineBox = new() { DrawCenter = false, AntiAliasing = true };

    /// <summary>
    /// Holds the tier rows in track order, and ScrollToCurrent indexes into it. The Claim all row
    /// is not in this list, even though it sits above the tiers in the box.
    /// </summary>
    private readonly List<TierRow> _tierRows = new();
    /// <summary>
    /// Set while a claim request is outstanding, so a second tap is ignored until the reply
    /// arrives.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True while the store reports that it is buying this season's premium product; OnIapChanged
    /// reloads when this flips back to false.
    /// </summary>
    private bool _buying;
    /// <summary>
    /// Set on the first Show and cleared once the track box has a height, at which point _Process
    /// scrolls to the current tier.
    /// </summary>
    private bool _pendingScroll;
    private AnimatedBackdrop? _backdrop;
    private Button? _retryBtn, _chestBtn, _trackTab, _questsTab, _ctaBtn;
    private GiftBox? _gift;
    private ScrollContainer? _trackScroll, _questScroll;
    private VBoxContainer? _trackBox, _questBox;
    /// <summary>
    /// Accumulated seconds for the gift wiggle; it only advances while the wiggle is showing.
    /// </summary>
    private double _clock;

    /// <summary>
    /// Kept so UpdateTimers can refresh the weekly reset countdown without rebuilding the quest
    /// list.
    /// </summary>
    private SubHeader? _questHeader;
    /// <summary>
    /// Starts at -1, which no current clock second matches, so the first unforced timer update
    /// always runs.
    /// </summary>
    private long _tickSecond = -1;
    private string _endsText = "";
    private string _newQuestsText = "";

    internal ViewState State { get; private set; }
    internal SeasonBody? Season { get; private set; }
    internal bool QuestsTab { get; private set; }

    // ---- construct -----------------------------------------------------------------------------

    public override void _Ready()
    {
        // The screen covers the full rect and stops mouse input, so taps do not reach the screens
        // below it.
        Name = "SeasonPassScreen";
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        // Hides the shared wordmark while this screen is open; Close shows it again.
        SceneTransition.Instance.HideFixedWordmark(this);

        _backdrop = new AnimatedBackdrop { Name = "Backdrop", Mode = AnimatedBackdrop.BackdropMode.GildedDust, Strength = 0.6f, PaintBase = true, ShowBehindParent = true };
        AddChild(_backdrop);

        MakeButton("BackBtn", TopBar.BackHitRect()).Pressed += Close;
        // The retry and premium buttons start with an empty rect; Layout sizes them because their
        // positions depend on the screen size.
        _retryBtn = MakeButton("RetryBtn");
        _retryBtn.Pressed += Load;

        // These hit rects use the same constants as DrawChestCard and DrawTabs, so the taps land
        // where the cards are painted.
        _chestBtn = MakeButton("ChestBtn", new Rect2(MarginX, ChestTop, ContentWidth, ChestH));
        _chestBtn.Pressed += OnChestCard;

        _trackTab = MakeButton("TrackTab", new Rect2(MarginX, TabsTop, ContentWidth / 2, TabsH));
        _trackTab.Pressed += () => SelectTab(false);
        _questsTab = MakeButton("QuestsTab", new Rect2(MarginX + ContentWidth / 2, TabsTop, ContentWidth / 2, TabsH));
        _questsTab.Pressed += () => SelectTab(true);

        _ctaBtn = MakeButton("PremiumBtn");
        _ctaBtn.Pressed += OnPremium;

        // The pivot is the center of the 64-unit box, so the wiggle rotates the gift in place over
        // the chest card.
        _gift = new GiftBox { Name = "Gift", Size = new Vector2(GiftSize, GiftSize), PivotOffset = new Vector2(32, 32), Position = new Vector2(52, 340) };
        AddChild(_gift);

        _trackScroll = MakeScroll("TrackScroll", out _trackBox);
        _questScroll = MakeScroll("QuestScroll", out _questBox);

        // Load runs last because Show and SetState call Layout, which dereferences every button
        // and scroll created above.
        Resized += Layout;
        RouteStyle.PaletteChanged += OnPalette;
        Iap.Changed += OnIapChanged;
        Load();
    }

    public override void _ExitTree()
    {
        // Unsubscribes from the static events, so a freed screen is not called by later palette or
        // store changes.
        RouteStyle.PaletteChanged -= OnPalette;
        Iap.Changed -= OnIapChanged;
    }

    /// <summary>
    /// The buttons are hit areas only: every style state gets an empty box, and the look comes from
    /// _Draw. Focus is off, so no focus ring appears.
    /// </summary>
    private Button MakeButton(string name, Rect2 rect = default)
    {
        var button = new Button { Name = name, Position = rect.Position, Size = rect.Size, FocusMode = FocusModeEnum.None };
        var empty = new StyleBoxEmpty();
        foreach (string state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            button.AddThemeStyleboxOverride(state, empty);
        AddChild(button);
        return button;
    }

    private ScrollContainer MakeScroll(string name, out VBoxContainer box)
    {
        // Horizontal scrolling is off; each box is held at the content width, so rows only scroll
        // vertically.
        var scroll = new ScrollContainer { Name = name, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        box = new VBoxContainer { CustomMinimumSize = new Vector2(ContentWidth, 0) };
        box.AddThemeConstantOverride("separation", 12);
        scroll.AddChild(box);
        AddChild(scroll);
        return scroll;
    }

    // ---- data ----------------------------------------------------------------------------------

    internal void Load()
    {
        // A cached payload paints at once. Only a first open with no cache shows the loading
        // state.
        if (Last != null) Show(Last);
        else SetState(ViewState.Loading);

        // Taken before the request leaves, so RememberRead can tell whether a claim landed while
        // this request was in flight.
        long claims = ClaimsAnswered;
        bool asked = OnlineEconomy.SeasonGet(season =>
        {
            // The reply can arrive after the screen was freed, so nothing on this instance is
            // touched then.
            if (!GodotObject.IsInstanceValid(this)) return;
            if (season != null)
            {
                // A reply that raced a claim is older than what the player just saw — see RememberRead.
                if (RememberRead(season, claims)) Show(season);
            }
            else if (Season == null) SetState(ViewState.Offline);
        });
        // SeasonGet returning false means no request was made; the screen then goes Offline only
        // if it has nothing to show.
        if (!asked && Season == null) SetState(ViewState.Offline);
    }

    private void SetState(ViewState state)
    {
        State = state;
        Layout();
    }

    internal void Show(SeasonBody season)
    {
        // Recorded before Season is replaced, because the check is whether this is the first
        // payload this screen has shown.
        bool first = Season == null;
        Season = season;
        State = ViewState.Ready;
        BuildTrack();
        BuildQuests();
        // The first build happens before the rows have any size to scroll to, so the scroll waits for them.
        _pendingScroll |= first;
        Layout();
    }

    private void BuildTrack()
    {
        // The list is rebuilt from scratch on each Show, so a row never has to reconcile an old
        // tier with a new one.
        Clear(_trackBox!);
        _tierRows.Clear();
        if (Season == null) return;
        // The Claim all row is added only for premium owners with two or more ready premium
        // rewards, and it goes first, above tier 1.
        if (ShowClaimAll(Season))
            _trackBox!.AddChild(new ClaimAllRow(this) { Name = "ClaimAll" });
        foreach (SeasonTierBody tier in Season.Track)
        {
            var row = new TierRow(this, tier) { Name = $"Tier{tier.Tier}" };
            _tierRows.Add(row);
            _trackBox!.AddChild(row);
        }
    }

    /// <summary>
    /// Each child is detached before being queued for deletion, so GetChildren no longer returns it
    /// even though the node is only freed later.
    /// </summary>
    private static void Clear(Node box)
    {
        foreach (Node child in box.GetChildren())
        {
            box.RemoveChild(child);
            child.QueueFree();
        }
    }

    private void BuildQuests()
    {
        Clear(_questBox!);
        if (Season == null) return;
        SeasonMetaBody meta = Season.Season;
        // Forced so the header below is built with a fresh reset countdown instead of the text
        // left over from the last tick.
        UpdateTimers(force: true);
        _questHeader = new SubHeader(meta.Active ? $"Week {meta.Week} quests" : "Quests start with the season", _newQuestsText);
        _questBox!.AddChild(_questHeader);
        foreach (SeasonQuestBody quest in Season.Quests)
            _questBox.AddChild(new QuestRow(this, quest));

        // The chest rows follow the quests under their own header, inside the same scroll.
        _questBox.AddChild(new SubHeader("Chests", ""));
        foreach (SeasonChestBody chest in Season.Chests)
            _questBox.AddChild(new ChestRow(this, chest) { Name = $"Chest{chest.Week}" });
    }

    // ---- frames --------------------------------------------------------------------------------

    private bool ShowCta => State == ViewState.Ready && Season != null && PremiumProduct(Season) != null;

    /// <summary>
    /// Anchored above the bottom gap of 36; the scroll areas end just above this rect whenever the
    /// button is shown.
    /// </summary>
    private Rect2 CtaRect => CanvasDrawing.PrimaryButtonRect(Size.X, Size.Y - CtaBottomGap);

    /// <summary>
    /// A 300 by 96 button centered horizontally, with its top 20 below the middle, under the
    /// offline text.
    /// </summary>
    private Rect2 RetryRect => new(Size.X / 2 - 150, Size.Y / 2 + 20, 300, 96);

    private void Layout()
    {
        // Until the control has a width, no frame can be placed; Resized calls this again once it
        // does.
        if (Size.X <= 0) return;
        bool ready = State == ViewState.Ready;
        _retryBtn!.Visible = State == ViewState.Offline;
        _retryBtn.Position = RetryRect.Position;
        _retryBtn.Size = RetryRect.Size;
        _chestBtn!.Visible = _trackTab!.Visible = _questsTab!.Visible = ready;
        _gift!.Visible = ready;
        // Season is only dereferenced when ready is true, because && short-circuits before
        // CurrentChest runs.
        _gift.Wiggle = ready && ChestReady(CurrentChest(Season!));
        _ctaBtn!.Visible = ShowCta;
        _ctaBtn.Position = CtaRect.Position;
        _ctaBtn.Size = CtaRect.Size;

        // Without the purchase button, the lists run down to 36 above the bottom edge.
        float scrollBottom = ShowCta ? CtaRect.Position.Y - ScrollGap : Size.Y - CtaBottomGap;
        _trackScroll!.Visible = ready && !QuestsTab;
        _questScroll!.Visible = ready && QuestsTab;
        // The track list starts below the lane head strip at 520 + 32 = 552; the quests list
        // starts at 520, because the quests tab has no lane heads.
        _trackScroll.Position = new Vector2(MarginX, LaneHeadTop + LaneHeadH);
        // The scrollbar takes width of its own, so the scroll is widened by it — see ScrollGutter.
        _trackScroll.Size = new Vector2(ContentWidth + ScrollGutter.Extra(_trackScroll), MathF.Max(0, scrollBottom - (LaneHeadTop + LaneHeadH)));
        _questScroll.Position = new Vector2(MarginX, LaneHeadTop);
        // MathF.Max keeps the height from going negative on a window too short to fit the lists.
        _questScroll.Size = new Vector2(ContentWidth + ScrollGutter.Extra(_questScroll), MathF.Max(0, scrollBottom - LaneHeadTop));

        QueueRedraw();
        // Tier rows show which tier is current and next, so they are repainted along with the
        // screen.
        foreach (TierRow row in _tierRows) row.QueueRedraw();
    }

    private void OnPalette()
    {
        Layout();
        // The rows are children that drew once at _Ready; without this the recolor waits on a scroll.
        foreach (VBoxContainer box in new[] { _trackBox!, _questBox! })
            foreach (Node child in box.GetChildren())
                if (child is CanvasItem item) item.QueueRedraw();
        // The gift draws itself, so it needs its own redraw to pick up the new palette colors.
        _gift!.QueueRedraw();
    }

    private void UpdateTimers(bool force)
    {
        // Text is refreshed at most once per whole second, because the countdowns only show
        // seconds.
        long second = NowMs / 1000;
        if (!force && second == _tickSecond) return;
        _tickSecond = second;
        SeasonMetaBody? meta = Season?.Season;
        // Before the season starts, both texts are blanked and the quest header is left as it was.
        if (meta == null || !meta.Active) { _endsText = _newQuestsText = ""; return; }
        _endsText = "Ends in " + Countdown(meta.EndsAt, NowMs);
        _newQuestsText = "New quests in " + Countdown(meta.NextWeekAt, NowMs);
        // Only the header's right-hand text changes; the quest rows are not rebuilt each second.
        _questHeader?.SetRight(_newQuestsText);
        // The hero card paints _endsText directly, so the screen itself must redraw.
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        // The countdowns only tick while the screen has data and is visible.
        if (State == ViewState.Ready && IsVisibleInTree()) UpdateTimers(force: false);
        // Waits until the box has been laid out and has a height, so the row positions used for
        // scrolling are real.
        if (_pendingScroll && _trackBox!.Size.Y > 0)
        {
            _pendingScroll = false;
            ScrollToCurrent();
        }

        // With reduced motion, a hidden screen, or no ready chest, the gift is held level; _clock
        // keeps its value, so the next wiggle resumes its cycle.
        if (!_gift!.Wiggle || MotionSettings.ReducedMotion || !IsVisibleInTree()) { _gift.Rotation = 0; return; }
        _clock += delta;
        _gift.Rotation = GiftBox.WiggleAngle(_clock);
    }

    /// <summary>The track opens at the current tier, not at tier 1.</summary>
    internal void ScrollToCurrent()
    {
        if (Season == null || _tierRows.Count == 0) return;
        // Tier numbers start at 1, so tier N sits at index N - 1. Tier 0 clamps to the first row,
        // and a tier past the list clamps to the last one.
        int index = Math.Clamp(Season.Tier - 1, 0, _tierRows.Count - 1);
        // The row's own Y is used, so the Claim all row above tier 1 is already counted in the
        // offset.
        _trackScroll!.ScrollVertical = (int)_tierRows[index].Position.Y;
    }

    internal int TrackScrollForTest => _trackScroll!.ScrollVertical;

    // ---- draw ----------------------------------------------------------------------------------

    public override void _Draw()
    {
        // The header and back icon are painted in every state, so the player can always leave.
        DrawHeader();
        switch (State)
        {
            case ViewState.Loading:
                // Baselines are placed at half the height, so the text sits roughly at the
                // vertical middle.
                DrawCentered(LoadingText, Size.Y / 2, UiType.Heading, RouteStyle.TitleWarm);
                break;
            case ViewState.Offline:
                DrawCentered(OfflineText, Size.Y / 2 - 30, UiType.Heading, RouteStyle.TextDark);
                CanvasDrawing.DrawPrimaryButton(this, RetryRect, RetryLabel, _retryBtn!.IsPressed(), false, true);
                break;
            default:
                SeasonBody season = Season!;
                DrawHero(season);
                DrawChestCard(season);
                DrawTabs(season);
                if (!QuestsTab) DrawLaneHeads();
                // The purchase button is painted here; _ctaBtn only takes the tap on the same
                // rect.
                if (ShowCta) CanvasDrawing.DrawPrimaryButton(this, CtaRect, PremiumCtaText(season), _ctaBtn!.IsPressed(), false);
                break;
        }
    }

    private void DrawHeader()
    {
        TopBar.DrawRowIcon(this, "arrow-back-up", new Vector2(72, HeaderCenterY), RouteStyle.TitleWarm);
        TopBar.DrawRowTitle(this, Title, Size.X);
    }

    private void DrawCentered(string text, float baseline, int size, Color color, Font? font = null)
    {
        // The font falls back to the medium weight; size is the point size passed to the string
        // calls.
        font ??= UiType.Medium;
        // The left edge that centers the measured string across the whole screen width.
        float x = (Size.X - font.GetStringSize(text, HorizontalAlignment.Left, -1, size).X) / 2;
        DrawString(font, new Vector2(x, baseline), text, HorizontalAlignment.Left, -1, size, color);
    }

    // ---- hero ----------------------------------------------------------------------------------

    private static Color HeroTopColor => RouteStyle.PanelCream.Lerp(RouteStyle.AccentOrange, 0.30f);

    private void DrawHero(SeasonBody season)
    {
        SeasonMetaBody meta = season.Season!;
        var rect = new Rect2(MarginX, HeroTop, ContentWidth, HeroH);
        CanvasDrawing.DrawRoundedGradientRect(this, rect, HeroTopColor, RouteStyle.PanelCream, Radius);

        float left = rect.Position.X + 28;
        float right = rect.End.X - 28;
        string season1 = $"SEASON {meta.Id} · {meta.Name.ToUpperInvariant()}";
        // The season line is width-capped at 200 less than the text span, leaving the right side
        // for the premium chip.
        DrawString(UiType.Bold, new Vector2(left, rect.Position.Y + 42), season1, HorizontalAlignment.Left, right - left - 200, UiType.Body, RouteStyle.TextGold);

        if (season.Premium) DrawPremiumChip(new Vector2(right, rect.Position.Y + 18), season.Founder);

        // Before the season starts, the large line counts down to the start in place of the tier.
        string tier = meta.Active ? $"Tier {season.Tier} of {season.Tiers}" : $"Season {meta.Id} starts in {TimeLeft(meta.StartsAt, NowMs)}";
        DrawString(UiType.Bold, new Vector2(left, rect.Position.Y + 92), tier, HorizontalAlignment.Left, -1, UiType.Title, RouteStyle.TextDark);
        if (meta.Active)
        {
            // Measured so the end countdown can be right-aligned to the hero's inner right edge.
            float width = UiType.SemiBold.GetStringSize(_endsText, HorizontalAlignment.Left, -1, UiType.Body).X;
            DrawString(UiType.SemiBold, new Vector2(right - width, rect.Position.Y + 90), _endsText, HorizontalAlignment.Left, -1, UiType.Body, RouteStyle.TitleWarm);
        }

        (int into, float fraction) = XpProgress(season);
        var bar = new Rect2(left, rect.Position.Y + 112, right - left, 16);
        CanvasDrawing.DrawRoundedFlatRect(this, bar, new Color(RouteStyle.TextDark, 0.12f), 8);
        // At least 16 wide, twice the corner radius of 8, so a small fraction still draws as a
        // rounded pill.
        if (fraction > 0) CanvasDrawing.DrawRoundedFlatRect(this, new Rect2(bar.Position, new Vector2(MathF.Max(16, bar.Size.X * fraction), bar.Size.Y)), RouteStyle.AccentOrange, 8);
        // Uses the same cap test as XpProgress, so a full bar always comes with the "Max tier"
        // caption.
        string caption = season.Tiers > 0 && season.Tier >= season.Tiers ? "Max tier" : $"{into} / {season.XpPerTier} XP";
        DrawString(UiType.Medium, new Vector2(left, rect.Position.Y + 156), caption, HorizontalAlignment.Left, -1, UiType.Caption + 2, RouteStyle.TitleWarm);
    }

    private void DrawPremiumChip(Vector2 topRight, bool founder)
    {
        string text = PremiumChipLabel(founder);
        // The text width plus 28 gives 14 of padding on each side; the chip grows leftward from
        // the given right edge.
        float width = UiType.Bold.GetStringSize(text, HorizontalAlignment.Left, -1, UiType.Caption).X + 28;
        var rect = new Rect2(topRight.X - width, topRight.Y, width, 32);
        CanvasDrawing.DrawRoundedFlatRect(this, rect, RouteStyle.TextGold, 16);
        DrawString(UiType.Bold, new Vector2(rect.Position.X + 14, rect.Position.Y + 22), text, HorizontalAlignment.Left, -1, UiType.Caption, RouteStyle.PanelCream);
    }

    // ---- chest card ----------------------------------------------------------------------------

    private void DrawChestCard(SeasonBody season)
    {
        var rect = new Rect2(MarginX, ChestTop, ContentWidth, ChestH);
        SeasonChestBody? chest = CurrentChest(season);
        bool ready = ChestReady(chest);
        CanvasDrawing.DrawRoundedFlatRect(this, rect, RouteStyle.PanelInset, Radius);
        // The green outline marks a chest with either lane ready to claim.
        if (ready) DrawRoundedOutline(this, rect, LadderStyle.Green, Radius);

        // The text starts past the gift: 32 + 20 + 64 + 20 = 136.
        float textLeft = rect.Position.X + 20 + GiftSize + 20;
        string title = chest == null ? "Weekly chests" : $"Week {chest.Week} chest";
        // Checked in order: no current chest, ready to claim, free lane already claimed, and
        // otherwise quest progress.
        string line2 = chest == null ? "Start with the season"
            : ready ? "Ready to open!"
            : LookOf(chest.FreeState) == CellLook.Claimed ? "Opened ✓"
            : $"{QuestsDone(season)} of {season.Quests.Count} quests done";
        DrawString(UiType.Bold, new Vector2(textLeft, rect.Position.Y + 40), title, HorizontalAlignment.Left, -1, UiType.Heading, RouteStyle.TextDark);
        DrawString(UiType.Medium, new Vector2(textLeft, rect.Position.Y + 68), line2, HorizontalAlignment.Left, -1, UiType.Body, ready ? LadderStyle.Green : RouteStyle.TitleWarm);

        // n is floored at 1 to avoid dividing by zero; with no quests the loop draws nothing
        // anyway.
        int n = Math.Max(1, season.Quests.Count);
        float dotRight = rect.End.X - Radius;
        // The text span is split into n equal dots with 6-unit gaps. Example: the card ends at
        // 688, so dotRight is 664; with 5 quests, (664 - 136 - 24) / 5 = 100.8 per dot.
        float dotW = (dotRight - textLeft - 6 * (n - 1)) / n;
        for (int i = 0; i < season.Quests.Count; i++)
        {
            var dot = new Rect2(textLeft + i * (dotW + 6), rect.Position.Y + 80, dotW, 8);
            CanvasDrawing.DrawRoundedFlatRect(this, dot, season.Quests[i].Done ? RouteStyle.AccentOrange : RouteStyle.Background, 4);
        }
    }

    // ---- lanes ---------------------------------------------------------------------------------

    private void DrawTabs(SeasonBody season)
    {
        var rect = new Rect2(MarginX, TabsTop, ContentWidth, TabsH);
        CanvasDrawing.DrawRoundedFlatRect(this, rect, RouteStyle.PanelInset, 18);
        // The lighter chip is inset 6 from the strip and slides to the right half when the quests
        // tab is selected.
        var chip = new Rect2(rect.Position.X + 6 + (QuestsTab ? rect.Size.X / 2 : 0), rect.Position.Y + 6, rect.Size.X / 2 - 12, rect.Size.Y - 12);
        CanvasDrawing.DrawRoundedFlatRect(this, chip, RouteStyle.PanelCream, 14);

        DrawTabLabel(rect.Position.X, rect.Size.X / 2, "Track", !QuestsTab, 0);
        // The badge on the quests tab counts the quests done; a count of 0 hides it.
        DrawTabLabel(rect.Position.X + rect.Size.X / 2, rect.Size.X / 2, "Quests", QuestsTab, QuestsDone(season));
    }

    private void DrawTabLabel(float left, float width, string label, bool selected, int badge)
    {
        Font font = UiType.Bold;
        float textWidth = font.GetStringSize(label, HorizontalAlignment.Left, -1, UiType.Heading).X;
        string count = badge.ToString();
        // The badge adds its own width plus a 10 gap, and the centering below covers the label and
        // badge together.
        float badgeWidth = badge > 0 ? font.GetStringSize(count, HorizontalAlignment.Left, -1, UiType.Caption).X + 18 : 0;
        float textLeft = left + (width - textWidth - (badge > 0 ? badgeWidth + 10 : 0)) / 2;
        // A baseline of 0.35 times the font size below the strip's middle, so the label looks
        // vertically centered.
        float baseline = TabsTop + TabsH / 2 + UiType.Heading * 0.35f;
        DrawString(font, new Vector2(textLeft, baseline), label, HorizontalAlignment.Left, -1, UiType.Heading,
            selected ? RouteStyle.TextDark : RouteStyle.TitleWarm);
        if (badge <= 0) return;
        // y = 461 centers a 26-unit pill on the strip's middle: 461 + 13 = 474 = 440 + 68 / 2.
        var pill = new Rect2(textLeft + textWidth + 10, 461, badgeWidth, 26);
        CanvasDrawing.DrawRoundedFlatRect(this, pill, RouteStyle.AccentOrange, 13);
        DrawString(font, new Vector2(pill.Position.X + 9, pill.Position.Y + 19), count, HorizontalAlignment.Left, -1, UiType.Caption, RouteStyle.CtaTitle);
    }

    private void DrawLaneHeads()
    {
        // The baseline falls inside the lane head strip, which spans 520 to 552.
        float baseline = 542;
        // The columns use TierRow's offsets from the same left margin the track scroll starts at,
        // so each heading sits over its column.
        DrawLaneHead("TIER", MarginX, TierRow.TierW, baseline, RouteStyle.TitleWarm);
        DrawLaneHead("FREE", MarginX + TierRow.FreeX, TierRow.CellW, baseline, RouteStyle.TitleWarm);
        DrawLaneHead("PREMIUM", MarginX + TierRow.PremiumX, TierRow.CellW, baseline, RouteStyle.TextGold);
    }

    private void DrawLaneHead(string text, float left, float width, float baseline, Color color)
    {
        float x = left + (width - UiType.Bold.GetStringSize(text, HorizontalAlignment.Left, -1, UiType.Caption).X) / 2;
        DrawString(UiType.Bold, new Vector2(x, baseline), text, HorizontalAlignment.Left, -1, UiType.Caption, color);
    }

    internal static void DrawRoundedOutline(CanvasItem ci, Rect2 rect, Color color, float radius, float width = 3)
    {
        OutlineBox.BorderColor = color;
        // The style box takes whole units, so fractional widths and radii are truncated here.
        OutlineBox.SetBorderWidthAll((int)width);
        OutlineBox.SetCornerRadiusAll((int)radius);
        ci.DrawStyleBox(OutlineBox, rect);
    }

    // ---- actions -------------------------------------------------------------------------------

    internal void SelectTab(bool quests)
    {
        // Selecting the tab already shown does nothing and plays no sound.
        if (QuestsTab == quests) return;
        AudioManager.Instance?.PlaySfx("ui_open");
        QuestsTab = quests;
        Layout();
    }

    private void OnChestCard()
    {
        var chest = Season == null ? null : CurrentChest(Season);
        // A ready chest is claimed straight from the card; otherwise the tap opens the quests tab,
        // where the chest rows are listed.
        if (ChestReady(chest)) { ClaimChest(chest!.Week); return; }
        SelectTab(true);
    }

    internal void OnPremium()
    {
        string? product = Season == null ? null : PremiumProduct(Season);
        // PremiumProduct is null once the player owns premium, so a stray press does nothing then.
        if (product != null) Iap.Buy(product);
    }

    private void OnIapChanged()
    {
        // True only while the store is buying this season's product; a purchase of any other
        // product does not count.
        bool buying = Season != null && Iap.Buying is { } mine && mine == PremiumProduct(Season);
        // Reloads when a purchase of this product ends, successful or not, so the premium state
        // comes from the server's payload.
        if (_buying && !buying) Load();
        _buying = buying;
        // The button text depends on whether this product is being bought, so it is repainted on
        // every store change.
        QueueRedraw();
    }

    internal void OnCell(SeasonTierBody tier, bool premium)
    {
        SeasonLaneBody lane = premium ? tier.Premium : tier.Free;
        // A claimable cell claims at once; anything else only explains itself.
        if (LookOf(lane.State) == CellLook.Claim) { ClaimTier(tier.Tier, premium ? "premium" : "free"); return; }
        // Cosmetics open a preview sheet whether they are locked, claimed or waiting on premium.
        if (IsCosmetic(lane.Reward.Kind)) { OpenPreview(tier, premium); return; }
        // Other rewards get a toast with the reason, for example "50 coins · reach tier 12".
        InfoToast.Show(RewardName(lane.Reward) + " · " + LookOf(lane.State) switch
        {
            CellLook.Claimed => "claimed",
            CellLook.NeedsPremium => "needs Premium",
            _ => $"reach tier {tier.Tier}",
        });
    }

    internal SeasonRewardSheet? OpenPreview(SeasonTierBody tier, bool premium)
    {
        // Only one drawer at a time: while any BottomDrawer child is still live, this returns null
        // and opens nothing.
        if (GetChildren().OfType<BottomDrawer>().Any(d => !d.IsQueuedForDeletion())) return null;
        var sheet = new SeasonRewardSheet(this, tier, premium) { Name = "RewardSheet" };
        AddChild(sheet);
        return sheet;
    }

    internal void OpenQuest(QuestGoal goal)
    {
        // Destinations are added to the screen's parent, so they open next to the season pass
        // rather than inside it. Without a parent, the screen itself is used.
        Node parent = GetParent() ?? this;
        switch (goal)
        {
            case QuestGoal.PawnToKing:
                AudioManager.Instance?.PlaySfx("ui_open");
                parent.AddChild(new DailyQuiverModal());
                break;
            case QuestGoal.Arena:
                // The next level to play is HighestClearedLevel + 1. Example: with 3 levels
                // cleared, 4 < 5, so the player gets a toast instead of the lobby.
                if (!HomeScreen.ArenaEnabled || Progress.Instance.HighestClearedLevel + 1 < 5)
                { InfoToast.Show("Arena unlocks at level 5"); return; }
                AudioManager.Instance?.PlaySfx("ui_open");
                parent.AddChild(new ArenaLobbyScreen());
                break;
            case QuestGoal.Daily:
                if (Progress.Instance.HighestClearedLevel + 1 < 25)
                { InfoToast.Show("Daily Challenge unlocks at level 25"); return; }
                // The daily challenge opens only when the parent is the home screen; from any
                // other parent the tap does nothing.
                if (parent is HomeScreen home) home.OpenDailyChallenge();
                break;
            case QuestGoal.Hardcore:
                if (parent is not HomeScreen hardcoreHome) return;
                // Sets the run mode before starting, so the run the home screen starts is a
                // hardcore one.
                UserSettings.Instance.SetRunMode(RunMode.Hardcore);
                hardcoreHome.OnStartPressed();
                break;
        }
    }

    /// <summary>
    /// Both claim paths share Claim; each passes a sender that takes the reply callback and reports
    /// whether the request went out.
    /// </summary>
    internal void ClaimTier(int tier, string lane) => Claim(done => OnlineEconomy.SeasonClaim(tier, lane, done));

    internal void ClaimChest(int week) => Claim(done => OnlineEconomy.SeasonChestClaim(week, done));

    private void Claim(Func<Action<SeasonClaimResult>, bool> send)
    {
        // A claim already in flight swallows further taps until its reply clears _busy.
        if (_busy) return;
        _busy = true;
        if (!send(result =>
        {
            // Cleared before anything else in the reply, so a reply that lands after the screen
            // closed still leaves no stale busy flag.
            _busy = false;
            // Counted and cached even when the screen is gone, so a later fetch that left before
            // this claim is rejected by RememberRead.
            if (result.Ok) { ClaimsAnswered++; Remember(result.Season); }
            if (!GodotObject.IsInstanceValid(this)) return;
            // On failure, the server message is shown and the payload is refetched, so the rows
            // match the server again.
            if (!result.Ok) { InfoToast.Show(result.Message); Load(); return; }
            // Stored before playing, so a test can read which sound was chosen.
            LastClaimSfx = ClaimSfx;
            AudioManager.Instance?.PlaySfx(LastClaimSfx);
            HapticFeedback.Selection();
            InfoToast.Show(GrantedToast(result.Granted), "star");
            // The claim's own payload redraws the screen at once, without waiting for a new fetch.
            Show(result.Season);
        }))
        {
            _busy = false;
            InfoToast.Show("Spending needs a connection");
        }
    }

    private void Close()
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        // Shows the wordmark again, undoing the hide done in _Ready.
        SceneTransition.Instance.ShowFixedWordmark();
        QueueFree();
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Only a fresh Escape press closes the screen; key-repeat echoes are ignored.
        if (@event is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.Escape)
        {
            Close();
            // Marks the event as handled so screens below do not also act on the same Escape.
            GetViewport().SetInputAsHandled();
        }
    }

    // ---- test seams ----------------------------------------------------------------------------

    internal IReadOnlyList<TierRow> TierRowsForTest => _tierRows;
    /// <summary>
    /// Test seams: these read the built rows, timer texts, button visibility and gift state
    /// straight from the live nodes.
    /// </summary>
    internal ClaimAllRow? ClaimAllForTest => _trackBox!.GetChildren().OfType<ClaimAllRow>().FirstOrDefault();
    internal IEnumerable<QuestRow> QuestRowsForTest => _questBox!.GetChildren().OfType<QuestRow>();
    internal string EndsTextForTest => _endsText;
    internal string NewQuestsTextForTest => _newQuestsText;
    internal IEnumerable<ChestRow> ChestRowsForTest => _questBox!.GetChildren().OfType<ChestRow>();
    internal bool CtaVisible => _ctaBtn!.Visible;
    internal string CtaText => PremiumCtaText(Season!);
    internal bool GiftWiggles => _gift!.Wiggle;
    internal float GiftRotation => _gift!.Rotation;
    internal void PressChestCardForTest() => OnChestCard();

    // ---- drawing helpers -----------------------------------------------------------------------

    internal static void DrawRewardArt(CanvasItem ci, SeasonRewardBody reward, Vector2 center, float size)
    {
        // Each art piece is sized from the cell's size; r is half of it and sets the radius of the
        // round swatches.
        float r = size / 2;
        switch (reward.Kind)
        {
            case "coins": CoinIcon.DrawCoin(ci, center, size * 0.8f); break;
            case "tickets": TicketGlyph.Draw(ci, center, size * 0.9f, false); break;
            case "shields": HeartsBar.DrawShieldCrest(ci, center, size * 0.8f, 1); break;
            case "skin":
                // A skin is previewed on the default arrow form, stroked in the skin's fixed
                // color; when the id is not in the catalog, the palette stroke is used.
                ShopCosmeticRow.DrawFormSwatch(ci, ArrowForm.Default, center, r * 0.7f,
                    ArrowSkin.Find(reward.Id)?.FixedStroke ?? RouteStyle.Stroke);
                break;
            case "form": ShopCosmeticRow.DrawFormSwatch(ci, ArrowForm.Resolve(reward.Id), center, r * 0.7f); break;
            case "palette": ShopCosmeticRow.DrawPaletteSwatch(ci, RoutePalette.Resolve(reward.Id), center, r * 0.8f); break;
            case "surface":
                ci.DrawCircle(center, r * 0.8f, BoardSurface.Resolve(reward.Id).BaseColor);
                ci.DrawArc(center, r * 0.8f, 0, Mathf.Tau, 32, new Color(RouteStyle.TextDark, 0.25f), 1.5f);
                break;
            case "flag":
                FlagAvatar? avatar = FlagAvatar.Find(reward.Id);
                // The flag fills a square 1.7r wide around the center; an unknown flag id falls
                // back to a gold star.
                if (avatar != null) FlagAvatarArt.Draw(ci, avatar, new Rect2(center - new Vector2(r, r) * 0.85f, new Vector2(r, r) * 1.7f), 0);
                else Icons.Draw(ci, "star", center, size * 0.7f, RouteStyle.TextGold);
                break;
            case "frame":
                // Only frames found in the paid catalog are drawn, over an inset disc; any other
                // id falls back to the star.
                if (FrameId(reward.Id) is { } id)
                {
                    var bounds = new Rect2(center - new Vector2(r, r) * 0.6f, new Vector2(r, r) * 1.2f);
                    ci.DrawCircle(center, r * 0.6f, RouteStyle.PanelInset);
                    AvatarFrames.DrawAt(ci, id, bounds, 0);
                }
                else Icons.Draw(ci, "star", center, size * 0.7f, RouteStyle.TextGold);
                break;
            case "track": Icons.Draw(ci, "music", center, size * 0.7f, RouteStyle.AccentOrange); break;
            case "effect": Icons.Draw(ci, "sparkles", center, size * 0.7f, RouteStyle.AccentOrange); break;
            default: Icons.Draw(ci, "star", center, size * 0.7f, RouteStyle.TextGold); break;
        }
    }

    internal static int? FrameId(string id)
    {
        // Linear search: catalog entry i maps to frame id 4 + i. Example: the third entry, at
        // index 2, gives 6. An id not in the catalog gives null.
        for (int i = 0; i < PaidFrame.Catalog.Count; i++)
            if (PaidFrame.Catalog[i].Id == id) return 4 + i;
        return null;
    }

    internal static void DrawCheck(CanvasItem ci, Vector2 at, Color color)
    {
        // Two antialiased 4-wide strokes that meet at (-3, 7) from the given point, forming a
        // tick.
        ci.DrawLine(at + new Vector2(-9, 0), at + new Vector2(-3, 7), color, 4, true);
        ci.DrawLine(at + new Vector2(-3, 7), at + new Vector2(9, -7), color, 4, true);
    }

    // ==================================================================================================

    /// <summary>One row per tier: the number, then the free cell and the premium cell.</summary>
    internal sealed partial class TierRow : Control
    {
        /// <summary>
        /// The tier column is 64 wide; RowH is also the height of each cell's hit button.
        /// </summary>
        internal const float RowH = 88, TierW = 64;
        private const float Gap = 12;
        /// <summary>
        /// Two equal cells fill the content width after the tier column and the two column gaps.
        /// Example: (656 - 64 - 24) / 2 = 284.
        /// </summary>
        internal static float CellW => (SeasonPassScreen.ContentWidth - TierW - 2 * Gap) / 2;
        /// <summary>
        /// Example: FreeX = 64 + 12 = 76 and PremiumX = 76 + 284 + 12 = 372, so the premium cell
        /// ends at 372 + 284 = 656, the content width.
        /// </summary>
        internal static float FreeX => TierW + Gap;
        internal static float PremiumX => FreeX + CellW + Gap;

        private readonly SeasonPassScreen _screen;
        internal SeasonTierBody Tier { get; }

        /// <summary>
        /// The no-argument form passes a null screen, so a row made this way must not be pressed or
        /// drawn.
        /// </summary>
        public TierRow() : this(null!, new SeasonTierBody()) { }
        /// <summary>
        /// The row ignores the mouse itself; only its two cell buttons take taps, and they pass
        /// events on so the scroll can still drag.
        /// </summary>
        internal TierRow(SeasonPassScreen screen, SeasonTierBody tier) { _screen = screen; Tier = tier; MouseFilter = MouseFilterEnum.Ignore; CustomMinimumSize = new Vector2(SeasonPassScreen.ContentWidth, RowH); }

        public override void _Ready()
        {
            AddCell("FreeBtn", FreeX, premium: false);
            AddCell("PremiumBtn", PremiumX, premium: true);
        }

        private void AddCell(string name, float x, bool premium)
        {
            var button = new Button { Name = name, Position = new Vector2(x, 0), Size = new Vector2(CellW, RowH), MouseFilter = MouseFilterEnum.Pass, FocusMode = FocusModeEnum.None };
            var empty = new StyleBoxEmpty();
            foreach (string state in new[] { "normal", "hover", "pressed", "focus" }) button.AddThemeStyleboxOverride(state, empty);
            // The tier is captured by the closure, so the button always reports the row's own tier
            // and lane.
            button.Pressed += () => _screen.OnCell(Tier, premium);
            AddChild(button);
        }

        internal CellLook FreeLook => LookOf(Tier.Free.State);
        internal CellLook PremiumLook => LookOf(Tier.Premium.State);
        internal void PressForTest(bool premium) => _screen.OnCell(Tier, premium);

        public override void _Draw()
        {
            // With no season, current is 0, so no tier counts as reached and tier 1 gets the
            // next-tier outline.
            int current = _screen.Season?.Tier ?? 0;
            // Example: with the current tier at 7, badges 1 to 7 are filled orange and tier 8 gets
            // the thin outline as the next one.
            bool reached = Tier.Tier <= current;
            var badge = new Rect2(4, 16, 56, 56);
            CanvasDrawing.DrawRoundedFlatRect(this, badge, reached ? RouteStyle.AccentOrange : RouteStyle.PanelInset, 14);
            if (Tier.Tier == current + 1) DrawRoundedOutline(this, badge, RouteStyle.AccentOrange, 14, 2);
            string num = Tier.Tier.ToString();
            float nw = UiType.Bold.GetStringSize(num, HorizontalAlignment.Left, -1, UiType.Heading).X;
            DrawString(UiType.Bold, new Vector2(badge.GetCenter().X - nw / 2, badge.GetCenter().Y + 9), num, HorizontalAlignment.Left, -1, UiType.Heading, reached ? RouteStyle.CtaTitle : RouteStyle.TitleWarm);

            DrawCell(this, new Rect2(FreeX, 0, CellW, RowH), Tier.Free, premium: false);
            DrawCell(this, new Rect2(PremiumX, 0, CellW, RowH), Tier.Premium, premium: true);
        }

        internal static Color CellFill(bool premium) => premium ? RouteStyle.PanelCream.Lerp(RouteStyle.TextGold, 0.14f) : RouteStyle.PanelCream;

        internal static void DrawCell(CanvasItem ci, Rect2 rect, SeasonLaneBody lane, bool premium)
        {
            CellLook look = LookOf(lane.State);
            // Claimed cells fade to 45% opacity, and the premium border fades with them.
            float alpha = look == CellLook.Claimed ? 0.45f : 1f;
            Color fill = CellFill(premium);
            CanvasDrawing.DrawRoundedFlatRect(ci, rect, new Color(fill, alpha), 16);
            if (premium) DrawRoundedOutline(ci, rect, new Color(RouteStyle.TextGold, 0.35f * alpha), 16, 1.5f);
            if (look == CellLook.Claim) DrawRoundedOutline(ci, rect, LadderStyle.Green, 16, 3);

            DrawRewardArt(ci, lane.Reward, new Vector2(rect.Position.X + 34, rect.GetCenter().Y), 40);

            float textLeft = rect.Position.X + 64;
            // Locked cells keep only a 10 margin on the right; every other look reserves 44 for
            // its claim text, check or lock icon.
            float textWidth = rect.End.X - textLeft - (look == CellLook.Locked ? 10 : 44);
            string label = RewardName(lane.Reward);
            int size = UiType.Caption + 2;
            Font font = UiType.SemiBold;
            // Wraps at word bounds into at most 2 lines, and the measured height centers that
            // block vertically on the cell.
            float lineH = font.GetMultilineStringSize(label, HorizontalAlignment.Left, textWidth, size, 2, TextServer.LineBreakFlag.WordBound | TextServer.LineBreakFlag.Mandatory).Y;
            ci.DrawMultilineString(font, new Vector2(textLeft, rect.GetCenter().Y - lineH / 2 + font.GetAscent(size)),
                label, HorizontalAlignment.Left, textWidth, size, 2,
                new Color(RouteStyle.TextDark, alpha), brkFlags: TextServer.LineBreakFlag.WordBound | TextServer.LineBreakFlag.Mandatory);

            // Check marks and lock icons share a point 22 in from the cell's top-right corner; the
            // claim word sits at the bottom right.
            var stateCenter = new Vector2(rect.End.X - 22, rect.Position.Y + 22);
            switch (look)
            {
                case CellLook.Claim:
                    const string claim = "Claim";
                    float cw = UiType.Bold.GetStringSize(claim, HorizontalAlignment.Left, -1, UiType.Caption).X;
                    ci.DrawString(UiType.Bold, new Vector2(rect.End.X - 10 - cw, rect.End.Y - 12), claim, HorizontalAlignment.Left, -1, UiType.Caption, LadderStyle.Green);
                    break;
                case CellLook.Claimed: DrawCheck(ci, stateCenter, LadderStyle.Green); break;
                case CellLook.NeedsPremium: Icons.Draw(ci, "shield-lock", stateCenter, 24, RouteStyle.TextGold); break;
            }
        }
    }

    // ==================================================================================================

    /// <summary>"Claim all Premium" — one row that claims every waiting premium reward.</summary>
    internal sealed partial class ClaimAllRow : Control
    {
        private readonly SeasonPassScreen _screen;
        public ClaimAllRow() : this(null!) { }
        /// <summary>
        /// Uses the premium cell fill and a 72-unit row height, so the row reads as part of the
        /// premium lane.
        /// </summary>
        internal ClaimAllRow(SeasonPassScreen screen) { _screen = screen; MouseFilter = MouseFilterEnum.Ignore; CustomMinimumSize = new Vector2(SeasonPassScreen.ContentWidth, 72); }

        /// <summary>
        /// The count comes from the current season each time the row is drawn, so it matches the
        /// rewards waiting right now.
        /// </summary>
        internal string Label => $"Claim all Premium ({ReadyPremiumCount(_screen.Season!)})";

        public override void _Ready()
        {
            var button = new Button { Name = "ClaimAllBtn", MouseFilter = MouseFilterEnum.Pass, FocusMode = FocusModeEnum.None };
            button.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            var empty = new StyleBoxEmpty();
            foreach (string state in new[] { "normal", "hover", "pressed", "focus" }) button.AddThemeStyleboxOverride(state, empty);
            button.Pressed += Press;
            AddChild(button);
        }

        /// <summary>
        /// Passes tier 0 on the premium lane to the same Claim path that a single tier uses.
        /// </summary>
        internal void Press() => _screen.ClaimTier(0, "premium");

        public override void _Draw()
        {
            var rect = new Rect2(Vector2.Zero, Size);
            CanvasDrawing.DrawRoundedFlatRect(this, rect, TierRow.CellFill(true), 18);
            DrawRoundedOutline(this, rect, LadderStyle.Green, 18, 3);
            float w = UiType.Bold.GetStringSize(Label, HorizontalAlignment.Left, -1, UiType.Heading).X;
            DrawString(UiType.Bold, new Vector2((Size.X - w) / 2, Size.Y / 2 + 9), Label, HorizontalAlignment.Left, -1, UiType.Heading, LadderStyle.Green);
        }
    }

    // ==================================================================================================

    /// <summary>A section title on the left, an optional note such as the weekly reset on the right.</summary>
    private sealed partial class SubHeader : Control
    {
        private readonly string _left;
        private string _right;
        public SubHeader() : this("", "") { }
        internal SubHeader(string left, string right) { _left = left; _right = right; MouseFilter = MouseFilterEnum.Ignore; CustomMinimumSize = new Vector2(SeasonPassScreen.ContentWidth, 36); }

        /// <summary>
        /// Redraws after the text changes; UpdateTimers calls this once per second with the reset
        /// countdown.
        /// </summary>
        internal void SetRight(string right) { _right = right; QueueRedraw(); }

        public override void _Draw()
        {
            DrawString(UiType.Bold, new Vector2(4, 26), _left, HorizontalAlignment.Left, -1, UiType.Body, RouteStyle.TitleWarm);
            float w = UiType.Medium.GetStringSize(_right, HorizontalAlignment.Left, -1, UiType.Caption).X;
            // The right text is right-aligned 4 in from the row's edge, mirroring the left text's
            // 4 inset.
            DrawString(UiType.Medium, new Vector2(Size.X - 4 - w, 26), _right, HorizontalAlignment.Left, -1, UiType.Caption, RouteStyle.TitleWarm);
        }
    }

    /// <summary>One quest: title, XP, progress. A quest with a destination is tappable.</summary>
    internal sealed partial class QuestRow : Control
    {
        private readonly SeasonPassScreen _screen;
        internal SeasonQuestBody Quest { get; }

        public QuestRow() : this(null!, new SeasonQuestBody()) { }
        internal QuestRow(SeasonPassScreen screen, SeasonQuestBody quest) { _screen = screen; Quest = quest; MouseFilter = MouseFilterEnum.Ignore; CustomMinimumSize = new Vector2(SeasonPassScreen.ContentWidth, 96); }

        public override void _Ready()
        {
            // Quests without a destination, or rows made with no screen, get no button, so they
            // take no taps at all.
            if (_screen == null || GoalOf(Quest.Id) == QuestGoal.None) return;
            var button = new Button { Name = "QuestBtn", MouseFilter = MouseFilterEnum.Pass, FocusMode = FocusModeEnum.None };
            button.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            var empty = new StyleBoxEmpty();
            foreach (string state in new[] { "normal", "hover", "pressed", "focus" }) button.AddThemeStyleboxOverride(state, empty);
            button.Pressed += Press;
            AddChild(button);
        }

        internal bool Tappable => GoalOf(Quest.Id) != QuestGoal.None;
        internal void Press() => _screen.OpenQuest(GoalOf(Quest.Id));

        public override void _Draw()
        {
            float alpha = Quest.Done ? 0.55f : 1f;
            var rect = new Rect2(Vector2.Zero, Size);
            CanvasDrawing.DrawRoundedFlatRect(this, rect, new Color(RouteStyle.PanelCream, alpha), 18);

            string xp = $"+{Quest.Xp} XP";
            float xpWidth = UiType.Bold.GetStringSize(xp, HorizontalAlignment.Left, -1, UiType.Body).X;
            // A done quest moves its XP label 30 left to make room for the check mark.
            float xpRight = Size.X - 20 - (Quest.Done ? 30 : 0);
            DrawString(UiType.Bold, new Vector2(xpRight - xpWidth, 42), xp, HorizontalAlignment.Left, -1, UiType.Body, new Color(RouteStyle.TextGold, alpha));
            if (Quest.Done) DrawCheck(this, new Vector2(Size.X - 28, 35), LadderStyle.Green);

            // The title is capped at the space left of the XP label, minus 36, so the two never
            // overlap.
            DrawString(UiType.SemiBold, new Vector2(20, 40), Quest.Title, HorizontalAlignment.Left, xpRight - xpWidth - 36, UiType.Body, new Color(RouteStyle.TextDark, alpha));
            // Progress is shown capped at the target. Example: 7 of 5 reads "5 / 5".
            string pan = $"{Math.Min(Quest.Progress, Quest.Target)} / {Quest.Target}";
            DrawString(UiType.Medium, new Vector2(20, 66), pan, HorizontalAlignment.Left, -1, UiType.Caption, new Color(RouteStyle.TitleWarm, alpha));

            var bar = new Rect2(20, 76, Size.X - 40, 8);
            CanvasDrawing.DrawRoundedFlatRect(this, bar, RouteStyle.PanelInset, 4);
            // A target of 0 or less gives an empty bar instead of a division by zero; progress
            // past the target fills the bar and stops.
            float fraction = Quest.Target > 0 ? Mathf.Clamp((float)Quest.Progress / Quest.Target, 0, 1) : 0;
            if (fraction > 0) CanvasDrawing.DrawRoundedFlatRect(this, new Rect2(bar.Position, new Vector2(MathF.Max(8, bar.Size.X * fraction), bar.Size.Y)), RouteStyle.AccentOrange, 4);
        }
    }

    // ==================================================================================================

    /// <summary>A weekly chest: the gift, its contents, and its own claim.</summary>
    internal sealed partial class ChestRow : Control
    {
        private readonly SeasonPassScreen _screen;
        internal SeasonChestBody Chest { get; }

        public ChestRow() : this(null!, new SeasonChestBody()) { }
        internal ChestRow(SeasonPassScreen screen, SeasonChestBody chest) { _screen = screen; Chest = chest; MouseFilter = MouseFilterEnum.Ignore; CustomMinimumSize = new Vector2(SeasonPassScreen.ContentWidth, 96); }

        /// <summary>
        /// Ready when either lane can be claimed, using the same test as the chest card.
        /// </summary>
        internal bool IsReady => ChestReady(Chest);

        /// <summary>"Open" when either lane is claimable, "Opened" once the free lane is claimed, else "Locked".</summary>
        internal string StateLabel =>
            IsReady ? "Open"
            : LookOf(Chest.FreeState) == CellLook.Claimed ? "Opened"
            : "Locked";

        public override void _Ready()
        {
            var button = new Button { Name = "ChestBtn", MouseFilter = MouseFilterEnum.Pass, FocusMode = FocusModeEnum.None };
            button.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            var empty = new StyleBoxEmpty();
            foreach (string state in new[] { "normal", "hover", "pressed", "focus" }) button.AddThemeStyleboxOverride(state, empty);
            button.Pressed += Press;
            AddChild(button);
        }

        internal void Press()
        {
            // Not ready, the tap explains itself: already opened, or still waiting on quests. It
            // sends no request.
            if (IsReady) _screen.ClaimChest(Chest.Week);
            else InfoToast.Show(StateLabel == "Opened" ? "Chest already opened" : "Finish the week's quests first");
        }

        public override void _Draw()
        {
            var rect = new Rect2(Vector2.Zero, Size);
            // Opened chests fade to 55%, like done quests.
            float alpha = StateLabel == "Opened" ? 0.55f : 1f;
            CanvasDrawing.DrawRoundedFlatRect(this, rect, new Color(RouteStyle.PanelCream, alpha), 18);
            if (IsReady) DrawRoundedOutline(this, rect, LadderStyle.Green, 18);

            GiftBox.DrawGift(this, new Vector2(48, Size.Y / 2), 48, alpha);

            string label = StateLabel;
            float labelWidth = UiType.Bold.GetStringSize(label, HorizontalAlignment.Left, -1, UiType.Body).X;
            Color labelColor = IsReady ? LadderStyle.Green : RouteStyle.TitleWarm;
            DrawString(UiType.Bold, new Vector2(Size.X - 20 - labelWidth, 56), label, HorizontalAlignment.Left, -1, UiType.Body, labelColor);

            // The text runs from x = 96, past the gift, up to the state label, keeping a 36 gap
            // before it.
            float availableWidth = Size.X - 96 - labelWidth - 36;
            DrawString(UiType.Bold, new Vector2(96, 40), $"Week {Chest.Week} chest", HorizontalAlignment.Left, availableWidth, UiType.Body, new Color(RouteStyle.TextDark, alpha));
            DrawString(UiType.Medium, new Vector2(96, 66), RewardList(Chest.Free), HorizontalAlignment.Left, availableWidth, UiType.Caption, new Color(RouteStyle.TitleWarm, alpha));
            // The premium line appears only when the chest has premium rewards.
            if (Chest.Premium.Count > 0)
                DrawString(UiType.Medium, new Vector2(96, 86), "Premium: " + RewardList(Chest.Premium), HorizontalAlignment.Left, availableWidth, UiType.Caption, new Color(RouteStyle.TextGold, alpha));
        }
    }

    // ==================================================================================================

    /// <summary>The gift box, drawn — a wrapped present with a gold ribbon that wiggles while a chest is ready.</summary>
    internal sealed partial class GiftBox : Control
    {
        /// <summary>
        /// A full wiggle cycle lasts 3.4 seconds.
        /// </summary>
        private const double Period = 3.4;

        public GiftBox() => MouseFilter = MouseFilterEnum.Ignore;

        internal bool Wiggle { get; set; }

        /// <summary>0 at rest, else the small tilt for this moment of the cycle, in radians.</summary>
        internal static float WiggleAngle(double seconds)
        {
            // Phase through the cycle from 0 to 1: the box rests for the first 80%, 2.72 s, then
            // swings during the last 0.68 s.
            float t = (float)(seconds % Period / Period);
            if (t < 0.8f) return 0;
            float swing = (t - 0.8f) / 0.2f;
            // One and a half sine swings that shrink to zero, peaking near 8 degrees. Example:
            // 3.06 s gives t = 0.9 and swing = 0.5; sin(1.5π) = -1, so the angle is -4 degrees in
            // radians.
            return Mathf.DegToRad(8) * Mathf.Sin(swing * MathF.PI * 3) * (1 - swing);
        }

        /// <summary>
        /// The gift fills its own control and is centered on it at full opacity; chest rows call
        /// DrawGift directly with their own size and fade.
        /// </summary>
        public override void _Draw() => DrawGift(this, Size / 2, Size.X, 1);

        internal static void DrawGift(CanvasItem ci, Vector2 center, float size, float alpha)
        {
            Color box = new(RouteStyle.AccentOrange, alpha);
            Color ribbon = new(RouteStyle.TextGold, alpha);
            float s = size;

            // All parts scale with size: the body is 0.76 wide and the lid 0.88 wide, so the lid
            // overhangs the body on both sides.
            var body = new Rect2(center.X - s * 0.38f, center.Y - s * 0.12f, s * 0.76f, s * 0.46f);
            var lid = new Rect2(center.X - s * 0.44f, center.Y - s * 0.30f, s * 0.88f, s * 0.20f);
            CanvasDrawing.DrawRoundedFlatRect(ci, body, box, s * 0.06f);
            CanvasDrawing.DrawRoundedFlatRect(ci, lid, box.Lightened(0.12f), s * 0.05f);

            // ribbon: one vertical band, two round bows
            ci.DrawRect(new Rect2(center.X - s * 0.06f, lid.Position.Y, s * 0.12f, body.End.Y - lid.Position.Y), ribbon);
            // The two bows sit 0.12 either side of the center, just above the lid.
            ci.DrawCircle(center + new Vector2(-s * 0.12f, -s * 0.36f), s * 0.10f, ribbon);
            ci.DrawCircle(center + new Vector2(s * 0.12f, -s * 0.36f), s * 0.10f, ribbon);
        }
    }
}
