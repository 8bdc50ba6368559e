/*
 * Builds a bottom drawer of appearance settings in one scroll list: a trail preview or a no-trail
 * shop row on top, three speed sliders, a dark mode toggle, and pill carousels for tap sounds and
 * gold entrances. Open refuses to stack drawers under a parent, and BuildContent places every row
 * at a fixed offset below a top block whose height depends on whether the equipped effect has a
 * trail. Pill taps check ownership, save owned picks to UserSettings and rebuild the carousel from
 * static pill builders. Priced tap sounds go through a confirm modal, a top-up drawer or an online
 * purchase callback. The nested TrailPreview steps a looping trail simulation about thirty times a
 * second.
 */
using System;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.Platform;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The Look drawer: a preview of the equipped exit trail, the speed sliders, the
/// dark mode toggle, and the tap sound and gold entrance pickers, all in one
/// scrolling list. With MotionSettings.ReducedMotion on, the preview shows a
/// still frame and says so.
/// </summary>
public partial class LookDrawer : BottomDrawer
{
    internal const string Title = "Look";
    internal const string DoneLabel = "Done";
    internal const string DarkModeLabel = "Dark Mode";
    internal const string NoTrailText = "No exit trail yet";
    internal const string ShopPillText = "Shop ›";
    internal const string ReducedText = "Reduce Motion is on";
    /// <summary>
    /// Height of the title band; ApplyLayout subtracts it from the content height to get the scroll
    /// area's height.
    /// </summary>
    private const float HeadHeight = 88f;
    internal const float PreviewHeight = 110f;
    internal const float NoTrailHeight = 52f;
    private const float TopGap = 12f;
    private const float DarkRowHeight = 80f;
    /// <summary>
    /// The three speed sliders are 108 px tall and stacked from the top block (3 × 108 = 324), so
    /// the dark mode row starts right under the last slider.
    /// </summary>
    private const float DarkOffset = 324f;
    internal const float CarouselRowHeight = 84f;
    private const float CarouselLabelBaseline = 18f;
    /// <summary>
    /// A carousel sits 24 px below its row top and is 60 px tall, filling the 84 px row; the row
    /// label is drawn in the gap above it.
    /// </summary>
    private const float CarouselTop = 24f;
    /// <summary>
    /// Worked offsets from the top of the rows: tap row 324 + 80 = 404, gold row 404 + 84 = 488,
    /// end 488 + 84 = 572.
    /// </summary>
    private const float TapOffset = DarkOffset + DarkRowHeight;
    private const float GoldOffset = TapOffset + CarouselRowHeight;
    private const float RowsEnd = GoldOffset + CarouselRowHeight;
    internal const string TapSoundLabel = "Tap sound";
    internal const string GoldEntranceLabel = "Gold entrance";
    private const float ToggleW = 64f;
    private const float ToggleH = 36f;
    private const float RowPadX = 20f;

    /// <summary>The gold entrance looks you choose between, in <see cref="GoldNames"/> order.</summary>
    internal static readonly GoldEntranceStyle[] GoldLooks =
    [
        GoldEntranceStyle.RailSwoosh,
        GoldEntranceStyle.InkDraw,
        GoldEntranceStyle.ShootingStar,
        GoldEntranceStyle.CoinMint,
        GoldEntranceStyle.Teleport,
        GoldEntranceStyle.Off
    ];

    /// <summary>
    /// Parallel to GoldLooks by index: GoldLookPills reads both arrays with the same i, so both
    /// need the same length and order.
    /// </summary>
    private static readonly string[] GoldNames =
        ["Rail swoosh", "Ink draw", "Shooting star", "Coin mint", "Teleport", "Off"];

    /// <summary>
    /// The one drawer opened through Open; _ExitTree clears it, and Current also drops it once it
    /// is freed or queued for deletion.
    /// </summary>
    private static LookDrawer _open;

    private TitleBar _head;
    private ScrollContainer _scroll;
    private LookList _list;
    private TrailPreview _preview;
    private NoTrailButton _noTrail;
    private ArrowSpeedControl[] _sliders;
    private Button _darkButton;
    private PillCarousel _tapSounds;
    private PillCarousel _goldLooks;

    internal static LookDrawer Current =>
        _open != null && GodotObject.IsInstanceValid(_open) && !_open.IsQueuedForDeletion() ? _open : null;

    public static LookDrawer Open(Node parent)
    {
        // Refuses when any BottomDrawer of any kind, not queued for deletion, is already under
        // this parent, so callers must handle a null result.
        if (Current != null || parent.GetChildren().OfType<BottomDrawer>().Any(d => !d.IsQueuedForDeletion()))
        {
            return null;
        }

        HapticFeedback.Selection();
        _open = new LookDrawer();
        parent.AddChild(_open);
        return _open;
    }

    protected override string ActionLabel => DoneLabel;
    protected override string ActionName => "DoneBtn";

    /// <summary>
    /// Preview is null when no trail was equipped at build time and NoTrailRow is null when one
    /// was; StrengthSlider is the TrailStrength control because it is first in _sliders.
    /// </summary>
    internal TrailPreview Preview => _preview;
    internal Button NoTrailRow => _noTrail;
    internal ArrowSpeedControl StrengthSlider => _sliders[0];
    internal Button DarkModeButton => _darkButton;
    internal ScrollContainer Scroll => _scroll;
    internal PillCarousel TapSounds => _tapSounds;
    internal PillCarousel GoldLooksRow => _goldLooks;
    internal float ListHeight => _list.CustomMinimumSize.Y;

    protected override void BuildContent()
    {
        Name = "LookDrawer";

        _head = new TitleBar { Name = "Head" };
        AddChild(_head);

        // The trail check runs once here, so equipping a different effect later does not resize
        // the top block; only the preview re-reads the equipped id.
        var trailed = ArrowEffect.Resolve(Cosmetics.Instance?.EquippedEffectId ?? "none").Trail != null;
        // With a trail the rows start at 110 + 12 = 122 px, without one at 52 + 12 = 64 px.
        var topY = (trailed ? PreviewHeight : NoTrailHeight) + TopGap;
        var listerY = topY + DarkOffset;

        _scroll = new ScrollContainer { Name = "LookScroll", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, VerticalScrollMode = ScrollContainer.ScrollMode.Auto };
        // RowsTop hands topY to LookList so its drawn labels line up with the rows placed here;
        // the minimum height (for example 122 + 572 = 694) is what lets the container scroll.
        _list = new LookList { Name = "Rows", RowsTop = topY, CustomMinimumSize = new Vector2(ContentWidth, topY + RowsEnd) };
        _scroll.AddChild(_list);
        AddChild(_scroll);
        DragScroll = _scroll;

        // One empty style box is shared by every state override, so the buttons draw no chrome of
        // their own and the visuals come from the custom _Draw code.
        var clear = new StyleBoxEmpty();
        if (trailed)
        {
            _preview = new TrailPreview { Name = "Preview", Size = new Vector2(ContentWidth, PreviewHeight) };
            _list.AddChild(_preview);
        }
        else
        {
            _noTrail = new NoTrailButton { Name = "NoTrailRow", Size = new Vector2(ContentWidth, NoTrailHeight) };
            // "disabled" is included because NoTrailButton disables itself while the shop is
            // locked.
            foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            {
                _noTrail.AddThemeStyleboxOverride(state, clear);
            }

            _noTrail.Pressed += OnShopPressed;
            _list.AddChild(_noTrail);
        }

        _sliders =
        [
            new ArrowSpeedControl { Name = "TrailStrength", Setting = ArrowSpeedControl.SpeedSetting.TrailStrength },
            new ArrowSpeedControl { Name = "ArrowSpeed", Setting = ArrowSpeedControl.SpeedSetting.ArrowSpeed },
            new ArrowSpeedControl { Name = "RippleSpeed", Setting = ArrowSpeedControl.SpeedSetting.RippleSpeed }
        ];
        for (var i = 0; i < _sliders.Length; i++)
        {
            // Slider i sits at topY + i × 108: topY, topY + 108 and topY + 216.
            _sliders[i].Position = new Vector2(0f, topY + i * 108f);
            _sliders[i].Size = new Vector2(ContentWidth, 108f);
            _list.AddChild(_sliders[i]);
        }

        _darkButton = new Button
        {
            Name = "DarkModeBtn",
            MouseFilter = Control.MouseFilterEnum.Pass,
            Position = new Vector2(0f, listerY),
            Size = new Vector2(ContentWidth, DarkRowHeight)
        };
        // No "disabled" override here, since this button is never disabled.
        foreach (var state in new[] { "normal", "hover", "pressed", "focus" })
        {
            _darkButton.AddThemeStyleboxOverride(state, clear);
        }

        _darkButton.Pressed += OnDarkPressed;
        _list.AddChild(_darkButton);

        // Carousel rows start at topY + 404 and topY + 488; only the tap sound row reports price
        // taps, because gold looks carry no price.
        _tapSounds = AddCarousel("TapSounds", topY + TapOffset, OnTapSoundPill);
        _tapSounds.PriceTapped += OnTapSoundPrice;
        _goldLooks = AddCarousel("GoldLooks", topY + GoldOffset, OnGoldPill);

        // Pills are set before ScrollToShow so the carousels can scroll to the current choice's
        // index.
        RefreshTapSounds();
        RefreshGoldLooks();
        _tapSounds.ScrollToShow(Array.IndexOf(TapSound.All, TapSound.Current), true);
        _goldLooks.ScrollToShow(Array.IndexOf(GoldLooks, CurrentGold), true);
        ApplyLayout();
    }

    /// <summary>
    /// Falls back to 0 when there is no Progress, so every level-gated pill above level 0 reads as
    /// locked.
    /// </summary>
    private static int BestCleared => Progress.Instance?.HighestClearedLevel ?? 0;

    private static GoldEntranceStyle CurrentGold => UserSettings.Instance?.CurrentGoldEntrance ?? GoldEntranceStyle.RailSwoosh;

    private void OnShopPressed()
    {
        // Ignores swipes, a drawer already dismissed and a locked shop; a missing Progress counts
        // as locked through the != true test.
        if (PressWasSwipe || Dismissed || Progress.Instance?.ShopUnlocked != true)
        {
            return;
        }

        // The parent is read before Dismiss because the shop opens as a sibling under the same
        // parent.
        var parent = GetParent();
        if (parent == null)
        {
            return;
        }

        Dismiss();
        ShopPanel.OpenAt(parent, "trail", FirstTrailId);
        // The last ShopPanel under the parent is taken to be the one just opened.
        if (parent.GetChildren().OfType<ShopPanel>().LastOrDefault() is { } shop)
        {
            shop.RestoreWordmarkOnClose = false;
        }
    }

    /// <summary>
    /// LINQ First throws InvalidOperationException if no catalog effect has a trail.
    /// </summary>
    private static string FirstTrailId => ArrowEffect.Catalog.First(e => e.Trail != null).Id;

    /// <summary>
    /// Places a 60 px carousel 24 px below the given row top, wires its pill taps and adds it to
    /// the scroll list.
    /// </summary>
    private PillCarousel AddCarousel(string name, float rowTop, Action<int> onTap)
    {
        var carousel = new PillCarousel
        {
            Name = name,
            Position = new Vector2(0f, rowTop + CarouselTop),
            Size = new Vector2(ContentWidth, 60f)
        };
        carousel.PillTapped += onTap;
        _list.AddChild(carousel);
        return carousel;
    }

    /// <summary>
    /// Static and independent of the drawer, it builds one pill per TapSound.All entry. A null
    /// isBought treats nothing as bought, and the InUse pill is whatever TapSound.Resolve returns,
    /// which need not be chosenId.
    /// </summary>
    internal static PillCarousel.Pill[] TapSoundPills(string chosenId, int bestCleared, Func<string, bool> isBought = null)
    {
        var chosen = TapSound.Resolve(chosenId, bestCleared, chosenId != null && (isBought?.Invoke(chosenId) ?? false));
        var pills = new PillCarousel.Pill[TapSound.All.Length];
        for (var i = 0; i < pills.Length; i++)
        {
            var sound = TapSound.All[i];
            // The pill state is chosen in order InUse, Use, Buy, Locked: a sound with a price
            // becomes buyable before its level is reached, and one with no price stays locked.
            var state = sound == chosen ? PillState.InUse
                : sound.IsOwned(bestCleared, sound.Id != null && (isBought?.Invoke(sound.Id) ?? false)) ? PillState.Use
                : sound.PriceCoins > 0 ? PillState.Buy : PillState.Locked;
            // Locked pills show "Level N"; Buy pills show "Level N · or" plus the price, e.g. a
            // not-owned sound with level 5 and price 200 gives "Level 5 · or" and "200"; InUse and
            // Use pills have no sub-label.
            pills[i] = state switch
            {
                PillState.Locked => new PillCarousel.Pill(sound.Name, state, $"Level {sound.UnlockLevel}"),
                PillState.Buy => new PillCarousel.Pill(sound.Name, state, BuyLockText(sound.UnlockLevel), sound.PriceCoins.ToString()),
                _ => new PillCarousel.Pill(sound.Name, state)
            };
        }

        return pills;
    }

    /// <summary>The sub-label under a sale pill's name.</summary>
    internal static string BuyLockText(int level) => $"Level {level} · or";

    private void RefreshTapSounds()
    {
        // TapSound.IsBought is passed as the bought test, so pill states follow the same purchase
        // record that the tap handler checks.
        _tapSounds.SetPills(TapSoundPills(UserSettings.Instance?.TapSound, BestCleared, TapSound.IsBought));
    }

    /// <summary>
    /// Gold looks have no price: a look is usable once bestCleared reaches its unlock level. InUse
    /// is tested first, so the resolved look shows as in use even when its level is not reached.
    /// </summary>
    internal static PillCarousel.Pill[] GoldLookPills(GoldEntranceStyle chosen, int bestCleared)
    {
        var resolved = UserSettings.ResolveGoldEntrance(chosen, bestCleared);
        var pills = new PillCarousel.Pill[GoldLooks.Length];
        for (var i = 0; i < pills.Length; i++)
        {
            var level = UserSettings.GoldEntranceUnlockLevel(GoldLooks[i]);
            var state = GoldLooks[i] == resolved ? PillState.InUse : bestCleared >= level ? PillState.Use : PillState.Locked;
            // Only locked pills get a sub-label; the others get an empty string.
            pills[i] = new PillCarousel.Pill(GoldNames[i], state, state == PillState.Locked ? $"Level {level}" : "");
        }

        return pills;
    }

    private void RefreshGoldLooks()
    {
        // Uses the stored GoldEntrance, or RailSwoosh with no settings; GoldLookPills then
        // resolves it against the best cleared level.
        _goldLooks.SetPills(GoldLookPills(UserSettings.Instance?.GoldEntrance ?? GoldEntranceStyle.RailSwoosh, BestCleared));
    }

    /// <summary>
    /// A tap always plays the sound as a sample, even for a sound not owned; only owned sounds are
    /// then saved.
    /// </summary>
    private void OnTapSoundPill(int index)
    {
        if (PressWasSwipe || Dismissed)
        {
            return;
        }

        var picked = TapSound.All[index];
        HapticFeedback.Selection();
        AudioManager.Instance?.PlayTap(picked);
        if (!picked.IsOwned(BestCleared, TapSound.IsBought(picked.Id)))
        {
            return;
        }

        UserSettings.Instance?.SetTapSound(picked.Id);
        // Rebuilding the pills moves the InUse mark to the new pick.
        RefreshTapSounds();
    }

    internal const string BuyTitle = TapSoundLabel;
    internal const string BuyLabel = "Buy";
    internal const string NotNowLabel = "Not now";

    internal static string BuyQuestion(TapSound sound) => $"Buy {sound.Name} for {sound.PriceCoins} coins?";

    /// <summary>
    /// The drawer stays open while the buy modal is up.
    /// </summary>
    protected override bool CanDismiss => BuyConfirm == null;

    private ConfirmModal _confirm;
    /// <summary>
    /// True from the moment a purchase request starts until its callback runs; it blocks a second
    /// AskToBuy meanwhile.
    /// </summary>
    private bool _buying;

    /// <summary>
    /// IsInstanceValid also covers a modal that was freed by some path other than CloseConfirm.
    /// </summary>
    internal ConfirmModal BuyConfirm => _confirm != null && GodotObject.IsInstanceValid(_confirm) ? _confirm : null;

    /// <summary>
    /// Handles a tap on a Buy pill's price part, which PriceTapped reports.
    /// </summary>
    private void OnTapSoundPrice(int index)
    {
        if (PressWasSwipe || Dismissed)
        {
            return;
        }

        HapticFeedback.Selection();
        AskToBuy(TapSound.All[index]);
    }

    private void AskToBuy(TapSound sound)
    {
        // Nothing to ask when the drawer is dismissed, a purchase is in flight, a modal is already
        // open or the sound is already owned.
        if (Dismissed || _buying || BuyConfirm != null || sound.IsOwned(BestCleared, TapSound.IsBought(sound.Id)))
        {
            return;
        }

        // Uses the local coin count; with no Progress the count is 0, so any priced sound goes
        // straight to top-up.
        if ((Progress.Instance?.Coins ?? 0) < sound.PriceCoins)
        {
            OpenTopUp(sound);
            return;
        }

        _confirm = new ConfirmModal
        {
            Name = "BuyTapSound",
            Title = BuyTitle,
            Body = BuyQuestion(sound),
            CancelLabel = NotNowLabel,
            ConfirmLabel = BuyLabel
        };
        _confirm.CancelPressed += CloseConfirm;
        // The modal closes before Buy runs; the lambda captures this sound, so the modal always
        // buys what it asked about.
        _confirm.ConfirmPressed += () =>
        {
            CloseConfirm();
            Buy(sound);
        };
        AddChild(_confirm);
    }

    private void CloseConfirm()
    {
        _confirm?.QueueFree();
        _confirm = null;
    }

    private void OpenTopUp(TapSound sound)
    {
        // After topping up, the drawer asks to buy the sound again.
        TopUpDrawer.Open(this, sound.Name, sound.PriceCoins, () =>
        {
            // The top-up drawer can outlive this one, so the retry only runs on a live,
            // undismissed drawer.
            if (IsInstanceValid(this) && !Dismissed)
            {
                AskToBuy(sound);
            }
        });
    }

    private void Buy(TapSound sound)
    {
        // Checked before _buying is set, so an offline tap leaves no purchase flagged.
        if (!OnlineEconomy.IsOnline)
        {
            HapticFeedback.Error();
            InfoToast.Show("Spending needs a connection");
            return;
        }

        _buying = true;
        // Purchase returning false means the request never started, so the flag is cleared here
        // and the callback will not run.
        if (!OnlineEconomy.Purchase("tapsound", sound.Id, null, null, result =>
        {
            // The flag is cleared before any other check so every completed request releases it.
            _buying = false;
            if (!IsInstanceValid(this) || Dismissed)
            {
                return;
            }

            if (result.Ok)
            {
                AudioManager.Instance?.PlayTap(sound);
                UserSettings.Instance?.SetTapSound(sound.Id);
            }
            else if (result.Message == "Not enough coins")
            {
                OnlineEconomy.RefreshWallet(_ =>
                {
                    if (IsInstanceValid(this) && !Dismissed)
                    {
                        OpenTopUp(sound);
                    }
                });
            }
            else
            {
                HapticFeedback.Error();
                InfoToast.Show(result.Message);
            }

            // Runs after every outcome so a successful buy shows as InUse and a failed one keeps
            // its Buy pill.
            RefreshTapSounds();
        }))
        {
            _buying = false;
            InfoToast.Show("Spending needs a connection");
        }
    }

    /// <summary>
    /// The chime plays for any pick except Off, locked or not; locked picks then return without
    /// saving.
    /// </summary>
    private void OnGoldPill(int index)
    {
        if (PressWasSwipe || Dismissed)
        {
            return;
        }

        var picked = GoldLooks[index];
        HapticFeedback.Selection();
        if (picked != GoldEntranceStyle.Off)
        {
            AudioManager.Instance?.Play("chime", 0.30f);
        }

        if (BestCleared < UserSettings.GoldEntranceUnlockLevel(picked))
        {
            return;
        }

        UserSettings.Instance?.SetGoldEntrance(picked);
        RefreshGoldLooks();
    }

    public override void _EnterTree()
    {
        // Subscribing on enter and removing on exit keeps the static event from calling a drawer
        // that has left the tree.
        RouteStyle.PaletteChanged += Repaint;
    }

    public override void _ExitTree()
    {
        RouteStyle.PaletteChanged -= Repaint;
        // Clears the static handle only if it still points at this drawer.
        if (_open == this)
        {
            _open = null;
        }

        base._ExitTree();
    }

    /// <summary>
    /// Queues a redraw on each custom-drawn part, since they all read RouteStyle colours at draw
    /// time; the sliders and the dark button are not included.
    /// </summary>
    private void Repaint()
    {
        QueueRedraw();
        _head.QueueRedraw();
        _list.QueueRedraw();
        _preview?.QueueRedraw();
        _noTrail?.QueueRedraw();
        _tapSounds.QueueRedraw();
        _goldLooks.QueueRedraw();
    }

    protected override void ApplyLayout()
    {
        _head.Size = new Vector2(ContentWidth, HeadHeight);
        // The scroll area takes the height left under the title band, never below zero.
        _scroll.Size = ScrollSize(_scroll, Mathf.Max(0f, ContentHeight - HeadHeight));
    }

    protected override void MoveContent(float top)
    {
        // Title and scroll are inset 40 px and the scroll starts right below the 88 px title band.
        _head.Position = new Vector2(40f, top + 48f);
        _scroll.Position = new Vector2(40f, top + 48f + HeadHeight);
    }

    protected override bool OwnsPress(Vector2 at)
    {
        // The press point is drawer-local; the global transform turns it into a global point for
        // comparison with each slider's global rect.
        var global = GetGlobalTransform() * at;
        // True when the press lands on any slider, reporting that press to BottomDrawer as owned
        // by this content.
        return _sliders.Any(s => s.GetGlobalRect().HasPoint(global));
    }

    protected override void OnAction()
    {
        Dismiss();
    }

    private void OnDarkPressed()
    {
        if (PressWasSwipe || Dismissed)
        {
            return;
        }

        AudioManager.Instance?.PlaySfx("ui_open", 1f, false);
        // Flips from the live palette, not the stored setting, then applies, saves and updates the
        // app icon in that order.
        var dark = !RouteStyle.IsDark;
        RouteStyle.ApplyPalette(dark);
        UserSettings.Instance?.SetDarkModeEnabled(dark);
        AppIcon.OnThemeChanged();
        Repaint();
    }

    /// <summary>The drawer's title.</summary>
    internal sealed partial class TitleBar : Control
    {
        public TitleBar()
        {
            // Ignores the mouse so presses go through to the controls under it.
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public override void _Draw()
        {
            BottomDrawer.DrawTitle(this, Title, 0f, 0f, Size.X, 0f);
        }
    }

    /// <summary>The drawer's row labels, and its dark mode toggle.</summary>
    internal sealed partial class LookList : Control
    {
        /// <summary>
        /// One style box reused on every draw, with its colour reset each time.
        /// </summary>
        private readonly StyleBoxFlat _box = new();

        public LookList()
        {
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public float RowsTop { get; init; }

        public override void _Draw()
        {
            // Centre of the dark row, e.g. 122 + 324 + 40 = 486 with a trail.
            var darkRowMid = RowsTop + DarkOffset + DarkRowHeight / 2f;
            var font = UiType.SemiBold;
            // Puts the midpoint between the ascent and descent lines on the row centre: baseline =
            // centre + (ascent − descent) / 2.
            var rowBaseline = darkRowMid + (font.GetAscent(UiType.Heading) - font.GetDescent(UiType.Heading)) / 2f;
            DrawString(font, new Vector2(RowPadX, rowBaseline), DarkModeLabel, alignment: HorizontalAlignment.Left, -1f, UiType.Heading, RouteStyle.TextDark);
            DrawString(font, new Vector2(RowPadX, RowsTop + TapOffset + CarouselLabelBaseline), TapSoundLabel, alignment: HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TextDark);
            DrawString(font, new Vector2(RowPadX, RowsTop + GoldOffset + CarouselLabelBaseline), GoldEntranceLabel, alignment: HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TextDark);

            var dark = RouteStyle.IsDark;
            // The 64 × 36 toggle is right-aligned 20 px from the edge and centred on the row.
            var at = new Vector2(Size.X - RowPadX - ToggleW, darkRowMid - ToggleH / 2f);
            _box.BgColor = dark ? RouteStyle.AccentOrange : new Color("#AEB4C8");
            _box.SetCornerRadiusAll(18);
            DrawStyleBox(_box, new Rect2(at, new Vector2(ToggleW, ToggleH)));
            // The 12 px knob's centre sits 18 + 4 = 22 px in from the track's right end when dark,
            // and from its left end when light.
            var knobX = dark ? at.X + ToggleW - ToggleH / 2f - 4f : at.X + ToggleH / 2f + 4f;
            DrawCircle(new Vector2(knobX, at.Y + ToggleH / 2f), 12f, RouteStyle.PanelCream, antialiased: true);
        }
    }

    /// <summary>
    /// The row shown when no exit trail is equipped, with a pill that opens the
    /// shop once the shop is unlocked.
    /// </summary>
    internal sealed partial class NoTrailButton : Button
    {
        private const float Radius = 18f;
        private const float ChipH = 32f;
        private const float ChipPadX = 16f;
        private readonly StyleBoxFlat _box = new();

        public NoTrailButton()
        {
            MouseFilter = MouseFilterEnum.Pass;
        }

        public override void _Ready()
        {
            // Set once when the row is ready and not updated later; it matches the shop check in
            // OnShopPressed.
            Disabled = Progress.Instance?.ShopUnlocked != true;
        }

        public override void _Draw()
        {
            _box.BgColor = RouteStyle.Background;
            _box.SetCornerRadiusAll((int)Radius);
            DrawStyleBox(_box, new Rect2(Vector2.Zero, Size));

            var font = UiType.SemiBold;
            var center = Size.Y / 2f;
            DrawString(font, new Vector2(RowPadX, center + (font.GetAscent(UiType.Body) - font.GetDescent(UiType.Body)) / 2f), NoTrailText, alignment: HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TitleWarm);
            // A disabled row shows only its text, with no shop pill.
            if (Disabled)
            {
                return;
            }

            var pillW = font.GetStringSize(ShopPillText, fontSize: UiType.Caption).X;
            // The pill's right edge sits at Size.X − 14 (20 padding less 6), and its width is the
            // text width plus 16 px on each side.
            var pill = new Rect2(Size.X - RowPadX + 6f - pillW - 2f * ChipPadX, center - ChipH / 2f, pillW + 2f * ChipPadX, ChipH);
            _box.BgColor = RouteStyle.AccentOrange;
            _box.SetCornerRadiusAll(16);
            DrawStyleBox(_box, pill);
            DrawString(font, new Vector2(pill.Position.X + ChipPadX, center + (font.GetAscent(UiType.Caption) - font.GetDescent(UiType.Caption)) / 2f), ShopPillText, alignment: HorizontalAlignment.Left, -1f, UiType.Caption, RouteStyle.PanelCream);
        }
    }

    /// <summary>
    /// The equipped exit trail on a small board: an arrow slides to the board's
    /// edge and leaves its trail. Steps about thirty times a second while
    /// visible; off screen or with reduced motion it shows one still frame.
    /// </summary>
    internal sealed partial class TrailPreview : Control
    {
        private const float CellPx = 64f;
        private const float StepSec = 1f / 30f;
        private const float CrossSec = 1.0f;
        private const float BoardLeft = 24f;
        private const float BodyPx = 84f;
        /// <summary>
        /// The edge the arrow slides into is 150 px in from the right, leaving room for the splash.
        /// </summary>
        private const float EdgeInset = 150f;
        private const float Radius = 20f;
        private const float NameBaseline = 30f;
        private const float LaneTop = 42f;
        /// <summary>
        /// The trail simulation; it is released whenever it is replaced, dropped or the preview
        /// leaves the tree.
        /// </summary>
        private ArrowFlow.Core.ExitTrailFx _fx;
        /// <summary>
        /// The trail strength notch the current _fx was built with, compared on every step.
        /// </summary>
        private int _fxNotch;
        private float _t;
        /// <summary>
        /// Real time gathered across frames until one 1/30 s step is due.
        /// </summary>
        private double _acc;
        /// <summary>
        /// Keeps the splash to one per loop.
        /// </summary>
        private bool _splashed;
        private string _effectId;
        private ArrowFlow.Core.ArrowEffect _effect = ArrowFlow.Core.ArrowEffect.Default;
        private readonly StyleBoxFlat _box = new();

        public TrailPreview()
        {
            MouseFilter = MouseFilterEnum.Ignore;
            ClipContents = true;
        }

        private ArrowFlow.Core.ArrowEffect Effect
        {
            get
            {
                // Read every frame: a new look changes the trail.
                var id = ArrowFlow.Core.Cosmetics.Instance?.EquippedEffectId ?? "none";
                // Resolves the effect only when the equipped id changes, and caches it otherwise.
                if (id != _effectId)
                {
                    _effectId = id;
                    _effect = ArrowFlow.Core.ArrowEffect.Resolve(id);
                }

                return _effect;
            }
        }

        private ArrowFlow.Core.ExitTrailStyle Trail => Effect.Trail;

        /// <summary>Test-only, to inspect the running simulation in isolation.</summary>
        internal ArrowFlow.Core.ExitTrailFx FxForTest => _fx;

        private float Edge => Size.X - EdgeInset;
        private float Mid => (LaneTop + Size.Y) / 2f;

        /// <summary>The arrow's leading tip, crossing the whole width in <see cref="CrossSec"/>.</summary>
        private float TipX => BoardLeft + BodyPx + Mathf.Clamp(_t / CrossSec, 0f, 1f) * (Size.X - BoardLeft - BodyPx);

        /// <summary>
        /// One loop is the crossing, plus the trail's lifetime, plus a 0.35 s pause before the
        /// restart.
        /// </summary>
        private float LoopSec => CrossSec + (_fx?.LifeSec ?? 0f) + 0.35f;

        /// <summary>
        /// One preview frame, <paramref name="dt"/> on the looping clock. Rebuilds
        /// the trail when the style, strength notch or reduced motion changes;
        /// with reduced motion it runs once to a still frame and stops there.
        /// </summary>
        internal void Step(float dt)
        {
            var style = Trail;
            if (style == null)
            {
                // With no trail equipped, any running simulation is freed and nothing is stepped.
                _fx?.Release();
                _fx = null;
                return;
            }

            var notch = TrailStrength.CurrentNotch;
            // Rebuilds when there is none yet, or when the style, the strength notch or reduced
            // motion differs from what _fx was built with.
            if (_fx == null || _fx.Style != style || _fxNotch != notch || _fx.Reduced != MotionSettings.ReducedMotion)
            {
                _fx?.Release();
                _fx = new ArrowFlow.Core.ExitTrailFx(style, 1u, CellPx, style.FadeSec, MotionSettings.ReducedMotion, Edge - BoardLeft, notch);
                _fxNotch = notch;
                _t = 0f;
                _splashed = false;
                // Runs about 24 fixed steps to roughly 0.8 s and stops, so the still frame shows
                // the arrow already past the edge with its splash fired.
                if (MotionSettings.ReducedMotion)
                {
                    while (_t < 0.8f)
                    {
                        _t += StepSec;
                        Advance(StepSec);
                    }

                    return;
                }
            }

            // Reduced: one static frame, nothing repeats or moves.
            if (MotionSettings.ReducedMotion)
            {
                return;
            }

            _t += dt;
            // At the loop's end the trail and the clock restart together and the splash is
            // re-armed.
            if (_t >= LoopSec)
            {
                _fx.Reset();
                _t = 0f;
                _splashed = false;
            }

            Advance(dt);
        }

        /// <summary>Advance by <paramref name="dt"/>, splashing when the tip hits the edge.</summary>
        private void Advance(float dt)
        {
            var tip = TipX;
            if (!_splashed && tip >= Edge)
            {
                _splashed = true;
                _fx.Splash(Edge, Mid, 1f, 0f);
            }

            var leading = tip - BodyPx;
            // The trail follows the arrow's back end (tip minus 84 px) and a point 24 px behind
            // it, along the middle lane.
            _fx.Advance(dt, leading - 24f, leading, Mid, 1f, 0f);
        }

        public override void _Process(double delta)
        {
            // With reduced motion or off screen no clock runs; the still frame is built only when
            // none exists.
            if (MotionSettings.ReducedMotion || !IsVisibleInTree())
            {
                // No clock: build the still frame once, if there is none yet.
                if (_fx == null && Trail != null)
                {
                    Step(0f);
                    QueueRedraw();
                }

                return;
            }

            _acc += delta;
            // Skips frames until at least 1/30 s has gathered.
            if (_acc < StepSec)
            {
                return;
            }

            var dt = (float)_acc;
            _acc = 0;
            // The step is capped at 0.1 s so a long stall does not jump the arrow across the
            // board.
            Step(Mathf.Min(dt, 0.1f));
            QueueRedraw();
        }

        public override void _ExitTree()
        {
            _fx?.Release();
        }

        public override void _Draw()
        {
            _box.BgColor = RouteStyle.Background;
            _box.SetCornerRadiusAll((int)Radius);
            // The rounded background is drawn even when no trail is equipped.
            DrawStyleBox(_box, new Rect2(Vector2.Zero, Size));

            var style = Trail;
            if (style == null)
            {
                return;
            }

            // The effect name is drawn as soon as a trail exists, even before the first step
            // builds _fx.
            DrawString(UiType.SemiBold, new Vector2(20f, NameBaseline), Effect.Name, alignment: HorizontalAlignment.Left, width: Size.X - 40f, fontSize: UiType.Body, modulate: RouteStyle.TextDark);

            if (MotionSettings.ReducedMotion)
            {
                var w = UiType.Medium.GetStringSize(ReducedText, fontSize: UiType.Caption).X;
                DrawString(UiType.Medium, new Vector2(Size.X - 20f - w, NameBaseline), ReducedText, alignment: HorizontalAlignment.Left, -1f, UiType.Caption, RouteStyle.TitleWarm);
            }

            if (_fx == null)
            {
                return;
            }

            // The edge, and the arrow sliding along into it.
            DrawLine(new Vector2(Edge, LaneTop + 4), new Vector2(Edge, Size.Y - 10f), new Color(RouteStyle.TitleWarm, 0.25f), 2f);
            var tipX = TipX;
            // The arrow fades as it passes the edge; reduced motion holds it at full.
            var bodyAlpha = MotionSettings.ReducedMotion
                ? 1f
                : Mathf.Clamp(1f - (tipX - Edge) / (Size.X - Edge), 0f, 1f);
            var bodyWidth = CellPx * 0.08f;
            var ball = new Color(RouteStyle.Stroke, bodyAlpha);
            DrawLine(new Vector2(tipX - BodyPx, Mid), new Vector2(tipX, Mid), ball, bodyWidth, true);
            DrawCircle(new Vector2(tipX, Mid), bodyWidth * 0.9f, ball, true, -1f, true);

            // The fx
            var (ink, gone) = ExitTrailPainter.Tints(style, RouteStyle.Stroke, RouteStyle.IsDark);
            ExitTrailPainter.Draw(this, _fx, ink, gone, CellPx);
        }
    }
}
