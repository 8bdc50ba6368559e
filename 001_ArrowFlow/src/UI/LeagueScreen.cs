using System;
using System.Collections.Generic;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;
using GFColor = Godot.Color;
using GFControl = Godot.Control;

namespace ArrowFlow.UI
{
    /// <summary>
    /// Weekly League screen. It shows this week's live standings (or a bundled practice table
    /// while not online), last week's results, the tier crest, the halving chip and the play
    /// button. The tables scroll locally; everything else is drawn on this control.
    /// </summary>
    public partial class LeagueScreen : GFControl
    {
        /// <summary>Completion hook: parent opens Play screen when tapped.</summary>
        public Action OnPlay;

        /// <summary>Center line of the header row (back, title, info, avatar).</summary>
        private const float HeaderRowCenterY = 69.5f;

        private const float PadX = 32f;
        private const float SectionGap = 10f;

        /// <summary>Height of one table row at scale 1.</summary>
        internal const float RowHeight = 80f;

        /// <summary>Top of the week stepper.</summary>
        private const float StepperTop = 118f;
        private const float StepperButtonWidth = 96f;
        private const float CrestHeight = 176f;
        private const float CrestPillLineHeight = RowHeight - 34f;
        private const float CrestSize = 112f;
        private const float BannerHeight = 52f;
        private const float RowGap = 10f;
        private const float PromotionLineHeight = 40f;
        private const float ListEdgePad = 6f;

        /// <summary>Air between the list's last row and the CTA.</summary>
        private const float StickyGapAboveCta = 12f;

        /// <summary>No dead strip below the CTA: the bottom inset is the CTA's own 28px.</summary>
        private const float CtaBottomMargin = 28f;

        /// <summary>Swipe thresholds: distance gate, then a clearly-horizontal bias.</summary>
        private const float SwipeMinPx = 100f;
        private const float SwipeHorizontalBias = 1.6f;

        private LeagueTier _practiceTier;
        private List<LiveLeagueEntry> _practiceRows = new();
        private LiveLeagueEntry _practicePlayerRow;
        private ScrollContainer _scroll;
        private ScrollContainer _liveScroll;
        private ScrollContainer _lastScroll;
        private GFControl _practiceOwnRow;
        private GFControl _liveOwnRow;
        private GFControl _lastOwnRow;
        private LeagueStickyRow _sticky;
        private readonly Dictionary<string, int> _avatars = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _frames = new(StringComparer.OrdinalIgnoreCase);
        private readonly LeaguePollClock _poll = new();
        private bool _appFocused = true;
        private ProfileAvatarLayer _avatarLayer;
        private Button _bannerButton;
        private Button _prevButton;
        private Button _nextButton;
        private Button _chipButton;
        private Button _playButton;
        private bool _ctaPressed;
        private float _layoutScale = 1f;
        private Vector2? _swipeStart;

        /// <summary>Countdown and subtitle text, rebuilt once per second. The width texts
        /// replace every digit with '0' so the chevrons and pills hold still between ticks.</summary>
        private long _countdownSec = -1;

        private string _countdownText = "";
        private string _countdownWidthText = "";
        private string _weekSubtitle = "";
        private string _weekSubtitleWidthText = "";

        internal ProfileAvatarLayer AvatarLayer => _avatarLayer;

        /// <summary>Goal line and progress strip for the info sheet: which rank to finish
        /// and how far the player is from it.</summary>
        internal static (string Ink, string Strip, string SkipReason) ChestStrip(LeagueTier tier,
            LiveLeagueEntry own, IReadOnlyList<LiveLeagueEntry> rows, LiveLeaguePrizes? prizes,
            int promote, bool chest = true)
        {
            // winners is true only when a prize ladder exists and actually pays. In that case the
            // cut is the count of paid ranks. Otherwise it is the promote count, with a floor of
            // 1.
            var winners = prizes is { } p && LeaguePrizes.Pays(p);
            long cut = winners ? LeaguePrizes.PaidRanks(prizes!.Value) : Math.Max(1, promote);
            // Example: a cut of 1 reads "#1", and a cut of 5 reads "top 5".
            string rank = cut == 1 ? "#1" : $"top {cut}";
            string ohQuest = chest ? $"Finish {rank} to open the {LeagueTierInfo.DisplayName(tier)} chest" : $"Finish {rank} to move up";
            // A ladder that exists but pays nothing shows its locked text instead of a rank goal.
            // This applies only to the chest line.
            if (chest && prizes is { } lp && !winners) return (ohQuest, LeaguePrizes.LockedText(lp), "");
            // Rank 0 means the player is not on the board yet.
            if (own.Rank == 0) return (ohQuest, "Score a medal to join the board", "");
            if (own.Rank <= cut)
            {
                long coins = winners ? LeaguePrizes.CoinsForRank(prizes!.Value, own.Rank) : 0L;
                return (ohQuest, $"You're #{own.Rank} · hold it to {(coins > 0 ? $"win +{coins} coins" : "move up")}", "ON TRACK");
            }
            // FirstOrDefault on a struct list returns a default entry with Rank 0 when no row
            // holds the cut rank. The check below reads that as "unknown gap".
            var target = System.Linq.Enumerable.FirstOrDefault(rows, r => r.Rank == cut);
            if (target.Rank == 0) return (ohQuest, $"You're #{own.Rank}", "");
            // One more than the score difference is needed to pass the cut row. Example: target
            // 120, own 100 gives 21 medals. A tie or a negative gap still reads as at least 1.
            long medalGap = Math.Max(1, target.Score - own.Score + 1);
            return (ohQuest, $"You're #{own.Rank} · {medalGap} {(medalGap == 1 ? "medal" : "medals")} to reach #{cut}", "");
        }

        internal (string Ink, string Strip, string SkipReason) ChestText
        {
            get
            {
                // This week, or no history: the goal is built from the shown table. On last week
                // the result strip comes from the history itself.
                if (!_showLast || _last == null)
                    return ChestStrip(ShownTier, StickyEntry,
                        ShowsPracticeLeague ? (IReadOnlyList<LiveLeagueEntry>)_practiceRows : LiveRows,
                        ShownPrizes, PromoteCount, chest: !ShowsPracticeLeague);
                return _last.ResultStrip();
            }
        }

        /// <summary>Ranks promoted on the shown table.</summary>
        internal int PromoteCount
        {
            get
            {
                var rows = ShownRows;
                // The third argument counts ranked entries that have a score. Zero scorers are
                // removed so they cannot take promotion places.
                return LeaguePrizes.PromoteCount(ShownTier, RankedCount, RankedCount - ZeroScorers(rows));
            }
        }

        /// <summary>Rows with no score yet.</summary>
        private static long ZeroScorers(IEnumerable<LiveLeagueEntry> rows)
            => System.Linq.Enumerable.Count(rows, r => r.Score <= 0);

        private IReadOnlyList<LiveLeagueEntry> ShownRows
            => ShowsPracticeLeague ? _practiceRows : LiveRows;

        /// <summary>Ranks demoted at the bottom of the shown table, under the drop line.</summary>
        internal int DemoteCount
        {
            get
            {
                return LeaguePrizes.DemoteCount(ShownTier, RankedCount, ZeroScorers(ShownRows));
            }
        }

        /// <summary>First rank below the drop line; 0 when nobody is demoted.</summary>
        private long FirstDemotedRank => DemoteCount is var n && n > 0 ? RankedCount - n + 1 : 0;

        internal string PromotePillText => PromoteCount > 0 ? $"Top {PromoteCount} up" : "";
        internal string DemotePillText => DemoteCount > 0 ? $"Bottom {DemoteCount} down" : "";

        /// <summary>All ranked bracket entries: the prize ladder's count or the visible rows,
        /// whichever is larger.</summary>
        private long RankedCount => ShowsPracticeLeague ? _practiceRows.Count
            : Math.Max(ShownPrizes is { } p ? p.Ranked : 0L, LiveRows.Count);

        /// <summary>Current tier's prize ladder (null on the practice table).</summary>
        internal LiveLeaguePrizes? ShownPrizes => CurrentView is ViewState.Live or ViewState.LiveEmpty
            ? _live?.Prizes : null;

        /// <summary>The halving chip shows on this week only.</summary>
        internal bool ShowsHalvingChip => !_showLast;

        internal const int ChipFontSize = 19;

        internal string HalvingChipText => HalvingChipTexts(HalvingClient.Current)[0];

        /// <summary>Chip texts from longest to shortest; the chip shows the first that fits.</summary>
        internal static string[] HalvingChipTexts(HalvingState state)
        {
            if (state == null)
                return new[] { "Halving · tap to see how coins work", "Halving · how coins work", "Halving" };
            var word = HalvingClient.RewardWord(state.Era).ToLowerInvariant();
            var multiplier = HalvingClient.RewardMultiplier(state.Era);
            return new[]
            {
                "Halving · levels pay " + word + " coins " + multiplier,
                "Halving · " + word + " coins " + multiplier,
                "Halving · " + multiplier,
            };
        }

        /// <summary>Width of a chip text: bold up to the " · " separator, medium after it.</summary>
        internal static float ChipTextWidth(string text, int size)
        {
            int split = text.IndexOf(" · ", StringComparison.Ordinal);
            // With no separator, or one at index 0, the whole text is measured bold. This matches
            // how DrawHalvingChip paints it.
            if (split <= 0)
                return LeagueArt.Width(UiType.Bold, text, size);
            return LeagueArt.Width(UiType.Bold, text.Substring(0, split), size)
                + LeagueArt.Width(UiType.Medium, text.Substring(split), size);
        }

        /// <summary>Left and right edge of the chip's text, between the icon and the counter.</summary>
        internal static (float Left, float Right) ChipTextSpan(Rect2 rect, HalvingState state)
        {
            string counter = state != null ? HalvingClient.CounterText(state) + " ›" : "›";
            // The text starts 72px in, past the icon. It ends before the right-aligned counter,
            // 20px from the edge, with 16px of air.
            return (rect.Position.X + 72f,
                rect.End.X - 20f - LeagueArt.Width(UiType.SemiBold, counter, 18) - 16f);
        }

        /// <summary>Picks the longest chip text that fits, stepping the size down by two from the
        /// scaled chip size to the caption floor. The last resort is the shortest text, truncated.</summary>
        internal static (string Text, int Size) FitHalvingChip(HalvingState state, float maxWidth, float scale)
        {
            // The start size scales with density. Example: scale 1.2 gives round(19 · 1.2) = 23.
            int start = Mathf.RoundToInt(ChipFontSize * scale);
            // The floor is the caption size, or the start size when that is already smaller. This
            // keeps a small scale from raising the size.
            int floor = Math.Min(UiType.Caption, start);
            var texts = HalvingChipTexts(state);
            foreach (var text in texts)
            {
                int size = start;
                while (true)
                {
                    // Stepping down by 2 can overshoot the floor, so the size is clamped. The
                    // floor itself is tried once before moving to the next, shorter text.
                    size = Math.Max(size, floor);
                    if (ChipTextWidth(text, size) <= maxWidth)
                        return (text, size);
                    if (size == floor)
                        break;
                    size -= 2;
                }
            }
            // No text fits even at the floor, so the shortest one is truncated to the width.
            return (LeagueRow.Fit(UiType.Bold, texts[texts.Length - 1], floor, maxWidth), floor);
        }

        internal string CtaLabel => _showLast ? "Back to this week" : "Let's Play";

        internal GFColor CtaColor => _showLast ? RouteStyle.PanelInset : RouteStyle.AccentOrange;

        /// <summary>Density of this screen. Setting it rescales every row and lays the
        /// screen out again.</summary>
        internal float LayoutScale
        {
            get => _layoutScale;
            set
            {
                // Scale is kept at 0.5 or above so rows never collapse to nothing.
                _layoutScale = Mathf.Max(0.5f, value);
                // Before _Ready the scrollers do not exist yet. The scale is stored, and NewRow
                // uses it when rows are built.
                if (!IsInsideTree())
                    return;
                // rows draw on their own canvas items, so each one is rescaled directly
                foreach (var scroll in new[] { _scroll, _liveScroll, _lastScroll })
                    foreach (var row in LeagueRows(scroll))
                    {
                        row.ApplyScale(_layoutScale, RowHeightPx);
                        (row.GetParent()?.GetParent() as MarginContainer)?.AddThemeConstantOverride(
                            "margin_bottom", (int)(RowHeightPx + StickyGapAboveCta + ListEdgePad));
                    }
                Relayout();
            }
        }

        internal float RowHeightPx => RowHeight * _layoutScale;

        /// <summary>Which states can this screen be in, given the online signals? Pure and static so
        /// every branch is testable without a scene — the poll makes these reachable at runtime.</summary>
        internal static ViewState ResolveViewState(bool onlineEnabled, OnlineState state,
            LiveLoad load = LiveLoad.NotRequested, bool hasRecords = false)
        {
            // Online turned off in settings wins over any network state.
            if (!onlineEnabled || state == OnlineState.Disabled)
                return ViewState.TurnOnOnline;
            return state switch
            {
                OnlineState.Connecting => ViewState.Loading,
                OnlineState.Online => load switch
                {
                    LiveLoad.Loaded => hasRecords ? ViewState.Live : ViewState.LiveEmpty,
                    // An empty body is a real truth, not an error ("No one has scored yet").
                    LiveLoad.Failed => ViewState.LiveError,
                    _ => ViewState.Loading, // requested, or no answer yet
                },
                _ => ViewState.Offline,
            };
        }

        /// <summary>A player outside Hardcore looking at a live table is nudged toward
        /// Hardcore, the mode the ladder counts.</summary>
        internal static bool ShowsHardcoreHint(ViewState view, RunMode mode)
            => mode == RunMode.Softcore && view is ViewState.LiveEmpty or ViewState.Live;

        /// <summary>Exact banner copy per state. Live says nothing — the table is the truth.</summary>
        internal const string SwitchToHardcoreText = "Switch to Hardcore to climb the ladder";

        private const string LiveBannerText = "Live league";

        internal static string BannerText(ViewState view, RunMode mode = RunMode.Hardcore)
        {
            if (ShowsHardcoreHint(view, mode))
                return SwitchToHardcoreText;
            return view switch
            {
                ViewState.TurnOnOnline => "Turn on Online features",
                ViewState.Loading => "Connecting…",
                ViewState.Offline => "Offline — practice league (simulated)",
                ViewState.LiveError => "Couldn't load standings — tap to retry",
                _ => LiveBannerText,
            };
        }

        internal ViewState CurrentView { get; private set; }

        /// <summary>Profile anchor on the window right area.</summary>
        private float ProfileCenterX => TopBar.ProfileCenterXFor(Size.X, false);

        private float InfoCenterX => TopBar.SettingsIconCenterXFor(Size.X);

        /// <summary>Banners that act on tap: turn on online, retry a failed load, or switch
        /// to Hardcore.</summary>
        private bool BannerActionable => CurrentView is ViewState.TurnOnOnline or ViewState.LiveError
            || ShowsHardcoreHint(CurrentView, UserSettings.Instance.SelectedRunMode);

        /// <summary>Actionable banner: real states only. Steady online hides it.</summary>
        private bool BannerVisible => !_showLast
            && BannerText(CurrentView, UserSettings.Instance.SelectedRunMode)
                != LiveBannerText;

        /// <summary>Practice rows are shown until the live board answers: not connected,
        /// connecting, or simulated-offline.</summary>
        internal bool ShowsPracticeLeague => CurrentView is ViewState.TurnOnOnline or ViewState.Loading or ViewState.Offline;

        /// <summary>Real live ladder rows (empty on practice/error).</summary>
        internal IReadOnlyList<LiveLeagueEntry> LiveRows =>
            CurrentView == ViewState.Live && _live != null ? _live.Records : Array.Empty<LiveLeagueEntry>();

        /// <summary>Ladder tier of shown rows / top column.</summary>
        private LeagueTier ShownTier => ShowsPracticeLeague
            || _live == null ? _practiceTier : _live.Tier;

        /// <summary>The heading follows the stepper: history wears last week's tier.</summary>
        private LeagueTier HeaderTier => _showLast && _last != null ? _last.Tier : ShownTier;

        /// <summary>Prev/next stepper: this week joins the small history already on the device.</summary>
        private bool _showLast;

        /// <summary>True while a user-looks request is out; only one runs at a time.</summary>
        private bool _avatarsInFlight;
        private LiveLoad _liveLoad = LiveLoad.NotRequested;
        private LiveLeague _live;
        private LiveLoad _lastLoad = LiveLoad.NotRequested;
        private LastWeek _last;

        internal enum LiveLoad
        {
            NotRequested,
            Loading,
            Loaded,
            Failed,
        }

        internal enum ViewState
        {
            TurnOnOnline,
            Loading,
            Offline,
            LiveEmpty,
            Live,
            LiveError,
        }

        internal bool ShowingLastWeek => _showLast;
        internal bool HasLastWeek => _last != null;
        internal bool PrevEnabled => !_showLast && HasLastWeek;
        internal bool NextEnabled => _showLast;
        internal string StepperTitle => _showLast ? "Last week" : "This week";

        internal string StepperSubtitle
        {
            get
            {
                if (!_showLast || _last == null)
                    return _weekSubtitle;
                return string.Join(" · ",
                    new[] { LastWeek.DateRange(_last.CycleStartUtc, _last.CycleEndUtc),
                            $"{_last.Players} players" }
                        .Where(s => s.Length > 0));
            }
        }

        /// <summary>Live cycle countdown beside "This week", e.g. "3d 12h 08m 44s".</summary>
        internal string CountdownText => _countdownText;

        private TimeSpan _remaining;

        /// <summary>Set by InjectForTest: the injected tables stand in for the network.</summary>
        private bool _injected;

        /// <summary>End of the shown cycle: the live table's when it has one, the local
        /// league's otherwise.</summary>
        internal DateTime CycleEndUtc
            => ShowsPracticeLeague || _live == null
               || _live.CycleEndUtc == DateTime.MinValue
                ? LeagueProgress.Instance.CycleEndUtc : _live.CycleEndUtc;

        /// <summary>Test seam (no Godot needs): same state at the same clock reports no change, so the
        /// screen pays one comparison per frame instead of rebuilding two countdown strings
        /// sixty times a second, and the subtitle changes only when a digit moved.</summary>
        internal bool UpdateCountdown(DateTime nowUtc)
        {
            var end = CycleEndUtc;
            var remaining = end - nowUtc;
            // A cycle that has ended shows 0s rather than a negative time.
            if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
            // Sub-second remainders are truncated. The text is rebuilt only when the whole second
            // changes.
            long sec = (long)remaining.TotalSeconds;
            if (sec == _countdownSec) return false;
            _countdownSec = sec;
            _remaining = remaining;
            _countdownText = FormatCountdown(remaining);
            _countdownWidthText = WidestDigits(_countdownText);
            _weekSubtitle = string.Join(" · ", new[] {
                LastWeek.DateRange(end.AddDays(-7), end), "ends in " + _countdownText }
                .Where(s => s.Length > 0));
            _weekSubtitleWidthText = WidestDigits(_weekSubtitle);
            return true;
        }

        private static string WidestDigits(string text)
            => string.Concat(text.Select(c => char.IsDigit(c) ? '0' : c));

        private void InvalidateCountdown()
        {
            // -1 can never equal a real second count, so the next update always rebuilds the
            // texts.
            _countdownSec = -1;
            UpdateCountdown(DateTime.UtcNow);
        }

        /// <summary>0 when the travel is not a clear horizontal swipe, else the sign of the
        /// horizontal travel. Static so the thresholds are unit-tested without a viewport.</summary>
        internal static int SwipeDirection(Vector2 delta)
        {
            // Both gates must pass. Horizontal travel must be at least 100px and more than 1.6
            // times the vertical travel. Example: dx 120 with dy 80 fails, because 120 ≤ 128.
            if (Mathf.Abs(delta.X) < SwipeMinPx || Mathf.Abs(delta.X) <= Mathf.Abs(delta.Y) * SwipeHorizontalBias)
                return 0;
            return Math.Sign(delta.X);
        }

        /// <summary>Picks a stepper week: this week or last week. No-op without history.</summary>
        internal void SelectWeek(bool last)
        {
            // Picking the week already shown, or last week without history, does nothing, not even
            // the sound.
            if (last == _showLast || (last && !HasLastWeek))
                return;
            AudioManager.Instance?.PlaySfx("ui_open");
            _showLast = last;
            // A pull gesture belongs to the table being left, so it is reset before the lists
            // move.
            _pull.Reset();
            Relayout();
            SyncPull(FlipDigits.NowSec());
        }

        public override void _Ready()
        {
            Name = "LeagueScreen";
            SetAnchorsAndOffsetsPreset(GFControl.LayoutPreset.FullRect);
            MouseFilter = GFControl.MouseFilterEnum.Stop;
            SceneTransition.Instance.HideFixedWordmark(this);

            // The rollover is checked before reading the tier and standings, so the practice table
            // is never a finished week's.
            LeagueProgress.Instance.CheckCycleRollover();
            _practiceTier = LeagueProgress.Instance.CurrentTier;
            foreach (var e in LeagueProgress.Instance.GetStandings())
                _practiceRows.Add(new LiveLeagueEntry(
                    e.Rank, e.Name, e.Score, e.IsPlayer, 0L, 0, 0, false));
            // Find returns a default struct when no practice row is the player's.
            _practicePlayerRow = _practiceRows.Find(e => e.IsPlayer);

            MakeInvisibleButton("BackBtn", TopBar.BackHitRect(0f)).Pressed += Close;

            float infoHit = TopBar.HitPx(56f);
            MakeInvisibleButton("InfoBtn", new Rect2(InfoCenterX - infoHit / 2f,
                HeaderRowCenterY - infoHit / 2f, infoHit, infoHit)).Pressed += ShowInfo;

            float pcx = ProfileCenterX;
            float profileHit = TopBar.HitPx(56f);
            MakeInvisibleButton("ProfileBtn", new Rect2(pcx - profileHit / 2f,
                HeaderRowCenterY - profileHit / 2f, profileHit, profileHit)).Pressed += () => {
                AudioManager.Instance?.PlaySfx("ui_open");
                ProfilePopup.Toggle(this, ProfileCenterX);
            };
            _avatarLayer = new ProfileAvatarLayer
            {
                Name = "ProfileAvatarLayer",
                Size = Vector2.One * 56f,
                Position = new Vector2(pcx, HeaderRowCenterY) - Vector2.One * 56f / 2f,
                PivotOffset = Vector2.One * 56f / 2f,
                Scale = Vector2.One * TopBar.Scale,
            };
            AddChild(_avatarLayer);

            _prevButton = MakeInvisibleButton("WeekPrevBtn", new Rect2(PadX, StepperTop, StepperButtonWidth, RowHeightPx));
            _prevButton.Pressed += () => SelectWeek(last: true);
            _nextButton = MakeInvisibleButton("WeekNextBtn",
                new Rect2(Size.X - PadX - StepperButtonWidth, StepperTop, StepperButtonWidth, RowHeightPx));
            _nextButton.Pressed += () => SelectWeek(last: false);

            _chipButton = MakeInvisibleButton("HalvingChipBtn", ChipRect());
            _chipButton.Pressed += ShowHalving;

            _playButton = MakeInvisibleButton("PlayBtn", CtaRect());
            _playButton.Pressed += CtaPressed;
            _playButton.ButtonDown += () => SetCtaPressed(true);
            _playButton.ButtonUp += () => SetCtaPressed(false);

            _scroll = MakeScroll();
            // The practice table uses the same promote and demote rule as the live one, counting
            // only its own rows.
            _practiceOwnRow = FillRows(_scroll, _practiceRows,
                LeaguePrizes.PromoteCount(_practiceTier, _practiceRows.Count, _practiceRows.Count - ZeroScorers(_practiceRows)),
                PracticeFirstDemotedRank());
            // Prototype dimming: practice is not the live board.
            _scroll.Modulate = new GFColor(1, 1, 1, 0.7f);

            _liveScroll = MakeScroll();
            _lastScroll = MakeScroll();
            _spinner = new PullSpinner { Name = "PullSpinner", Host = this };
            AddChild(_spinner);

            _sticky = new LeagueStickyRow { Name = "StickyRow", Visible = false, Host = this };
            AddChild(_sticky);

            _bannerButton = MakeInvisibleButton("OnlineBannerBtn", BannerRect());
            _bannerButton.Pressed += OnBannerPressed;

            NetworkService.Instance.OnlineStateChanged += RefreshOnlineState;
            UserSettings.Instance.OnlineEnabledChanged += RefreshOnlineState;
            UserSettings.Instance.RunModeChanged += RefreshOnlineState;
            UserSettings.Instance.AvatarChanged += OnOwnAvatarChanged;
            HalvingClient.Changed += QueueRedraw;
            HalvingClient.Refresh();
            RefreshOnlineState();
        }

        public override void _ExitTree()
        {
            NetworkService.Instance.OnlineStateChanged -= RefreshOnlineState;
            UserSettings.Instance.OnlineEnabledChanged -= RefreshOnlineState;
            UserSettings.Instance.RunModeChanged -= RefreshOnlineState;
            UserSettings.Instance.AvatarChanged -= OnOwnAvatarChanged;
            HalvingClient.Changed -= QueueRedraw;
        }

        private ScrollContainer MakeScroll()
        {
            var scroll = new ScrollContainer
            {
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
                VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
                Visible = false,
            };
            AddChild(scroll);
            return scroll;
        }

        /// <summary>Replaces a scroller's table: the rows with the promote and drop lines between
        /// them. Returns the player's own row, if the table has one.</summary>
        private GFControl FillRows(ScrollContainer scroll, IEnumerable<LiveLeagueEntry> rows,
            int promote, long firstDemotedRank = 0, Func<LiveLeagueEntry, RowResult?> results = null)
        {
            foreach (var child in scroll.GetChildren())
                child.QueueFree();
            var list = rows.ToList();
            var w = Size.X - PadX * 2;
            var v = new VBoxContainer();
            v.AddThemeConstantOverride("separation", (int)RowGap);
            GFControl own = null;
            for (var i = 0; i < list.Count; i++)
            {
                var entry = list[i];
                if (i > 0 && IsDemoted(entry.Rank, firstDemotedRank) && !IsDemoted(list[i - 1].Rank, firstDemotedRank))
                    v.AddChild(new DemotionLine { CustomMinimumSize = new Vector2(w, PromotionLineHeight) });
                var row = entry;
                var row1 = NewRow(row, results?.Invoke(row), w);
                if (entry.IsPlayer) own = row1;
                v.AddChild(row1);
                if (i < list.Count - 1 && IsPromoted(entry.Rank, promote) && !IsPromoted(list[i + 1].Rank, promote))
                    v.AddChild(new PromotionLine { CustomMinimumSize = new Vector2(w, PromotionLineHeight) });
            }

            var margin = new MarginContainer();
            margin.AddThemeConstantOverride("margin_left", (int)PadX);
            margin.AddThemeConstantOverride("margin_right", (int)PadX);
            margin.AddThemeConstantOverride("margin_top", (int)ListEdgePad);
            margin.AddThemeConstantOverride("margin_bottom",
                (int)(RowHeightPx + StickyGapAboveCta + ListEdgePad)); // so the last row is never under the sticky strip
            margin.AddChild(v);
            scroll.AddChild(margin);
            return own;
        }

        private LeagueRow NewRow(LiveLeagueEntry entry, RowResult? result, float width) => new()
        {
            Entry = entry, Result = result, Host = this,
            Scale = _layoutScale,
            CustomMinimumSize = new Vector2(width, RowHeightPx),
        };

        private long PracticeFirstDemotedRank()
        {
            var n = LeaguePrizes.DemoteCount(_practiceTier, _practiceRows.Count, ZeroScorers(_practiceRows));
            return n > 0 ? _practiceRows.Count - n + 1 : 0;
        }

        /// <summary>The first of last week's demoted rows; the drop line sits above it.</summary>
        private static long FirstDownRank(LastWeek last)
            => last.Entries.Where(e => e.Moved == "down").Select(e => e.Rank).DefaultIfEmpty(0).Min();

        /// <summary>Whether a rank sits above the promote cut.</summary>
        private static bool IsPromoted(long rank, int promoteRanks)
            => rank >= 1 && rank <= promoteRanks;

        /// <summary>Whether a rank sits at or below the drop cut.</summary>
        private static bool IsDemoted(long rank, long firstDemotedRank)
            => firstDemotedRank > 0 && rank >= firstDemotedRank;

        private void RefreshOnlineState()
        {
            // Leaving Online drops both loaded tables and history, so a reconnect fetches fresh
            // ones. Injected tables ignore the network.
            if (!_injected && NetworkService.Instance.State != OnlineState.Online)
            {
                _liveLoad = LiveLoad.NotRequested;
                _live = null;
                _lastLoad = LiveLoad.NotRequested;
                _last = null;
                _showLast = false;
            }
            else if (!_injected && _liveLoad == LiveLoad.NotRequested)
            {
                RequestLiveStandings();
            }

            CurrentView = _injected
                ? ResolveViewState(true, OnlineState.Online,
                    _live != null ? LiveLoad.Loaded : LiveLoad.NotRequested,
                    _live?.Records is { Count: > 0 })
                : ResolveViewState(UserSettings.Instance.OnlineEnabled, NetworkService.Instance.State,
                    _liveLoad, _live?.Records is { Count: > 0 });
            Relayout();
        }

        /// <summary>One-shot guard: exactly one get_league attempt per mount/reconnect. A failed
        /// RPC is NOT retried in a loop — the banner says so and the player asks again.</summary>
        private void RequestLiveStandings()
        {
            var requested = NetworkService.Instance.TryRpc("get_league", "{}", (NakamaResponse response) =>
            {
                // The callback can arrive after the screen has been freed or detached. Touching
                // nodes then would fail.
                if (!GodotObject.IsInstanceValid(this) || !IsInsideTree())
                    return;
                if (response.Failure == NakamaFailure.Cancelled)
                {
                    // A cancelled request is set back to NotRequested so the next refresh asks
                    // again. It does not show the error banner.
                    _liveLoad = LiveLoad.NotRequested;
                    return;
                }
                var live = response.Ok ? LiveLeague.Parse(response.Body) : null;
                if (live == null)
                {
                    // Transport failure and malformed body are the same failure here.
                    GD.PushWarning($"LeagueScreen: live standings unavailable ({response.Failure}): {response.Body}");
                    _liveLoad = LiveLoad.Failed;
                }
                else
                {
                    // The server's tier is applied before ApplyLive so local league progress
                    // agrees with the table shown.
                    LeagueProgress.Instance.ApplyServerTier(live.Tier);
                    ApplyLive(live);
                    LeagueRewardModal.ShowOnce(this, live.LastReward);
                }
                RefreshOnlineState();
            });
            // A request that never went out counts as a failure the banner can retry.
            _liveLoad = requested ? LiveLoad.Loading : LiveLoad.Failed;
            if (requested)
                RequestLastWeek();
        }

        private void RequestLastWeek()
        {
            var requested = NetworkService.Instance.TryRpc("league_last_week", "{}", (NakamaResponse response) =>
            {
                if (!GodotObject.IsInstanceValid(this) || !IsInsideTree())
                    return;
                if (response.Failure == NakamaFailure.Cancelled)
                {
                    _lastLoad = LiveLoad.NotRequested;
                    return;
                }
                if (!response.Ok)
                    GD.PushWarning($"LeagueScreen: last week unavailable ({response.Failure}): {response.Body}");
                // A failed or unparsed history becomes null, which hides the stepper's previous
                // step.
                ApplyLastWeek(response.Ok ? LastWeek.Parse(response.Body) : null);
                RefreshOnlineState();
            });
            _lastLoad = requested ? LiveLoad.Loading : LiveLoad.Failed;
        }

        private void ApplyLive(LiveLeague live)
        {
            // Known avatars and frames are merged in before the rows are built, so kept looks do
            // not flash back to defaults.
            live = live.WithAvatars(_avatars, _frames);
            _live = live;
            _liveLoad = LiveLoad.Loaded;
            var (promote, demote) = LiveLines(live);
            _liveOwnRow = FillRows(_liveScroll, live.Records, promote, demote);
            RequestAvatars(live);
        }

        /// <summary>The live table's cut lines: promote count and first demoted rank.</summary>
        private static (int Promote, long FirstDemoted) LiveLines(LiveLeague live)
        {
            // This mirrors RankedCount for a given table, so the line placement matches the pills
            // in the crest.
            var ranked = Math.Max(live.Prizes is { } prizes ? prizes.Ranked : 0L, live.Records.Count);
            var promote = LeaguePrizes.PromoteCount(live.Tier, ranked, ranked - ZeroScorers(live.Records));
            var demote = LeaguePrizes.DemoteCount(live.Tier, ranked, ZeroScorers(live.Records));
            // The same rule as FirstDemotedRank: with ranked 30 and demote 5, the first demoted
            // rank is 26. With no demotion it is 0, which disables drop lines.
            return (promote, demote > 0 ? ranked - demote + 1 : 0);
        }

        internal bool AppFocused { get => _appFocused; set => _appFocused = value; }

        /// <summary>Polling runs only while the player can see the live table: app focused,
        /// window not minimized, this week shown, no overlay open, and online (or injected).</summary>
        internal bool PollAllowed => _appFocused && !_showLast && IsVisibleInTree()
            && !WindowMinimized && CurrentView is ViewState.Live or ViewState.LiveEmpty
            && !HasOverlayOpen()
            && (_injected || NetworkService.Instance.State == OnlineState.Online);

        /// <summary>Desktop window minimized.</summary>
        private static bool WindowMinimized =>
            DisplayServer.GetName() != "headless"
            && DisplayServer.WindowGetMode() == DisplayServer.WindowMode.Minimized;

        /// <summary>Test seam: one frame of the clock, with the gate the test controls.</summary>
        internal void TickPollForTest(double delta) => TickPoll(delta);

        internal ScrollContainer LiveScroll => _liveScroll;
        internal LeaguePollClock PollClock => _poll;

        /// <summary>Redraw-driven animation runs only while the screen is visible and uncovered.</summary>
        internal bool CanAnimate => IsVisibleInTree() && !HasOverlayOpen();

        public override void _Notification(int what)
        {
            // On mobile, losing app focus pauses polling; regaining it resumes.
            if (what == NotificationApplicationFocusOut && OS.HasFeature("mobile")) { _appFocused = false; return; }
            if (what == NotificationApplicationFocusIn) _appFocused = true;
        }

        private void TickPoll(double delta)
        {
            if (!_poll.Tick(delta, PollAllowed))
                return;
            if (!SendPoll())
                _poll.Complete(ok: false); // nothing went out — retry on the normal wall
        }

        /// <summary>The one league reader: get_league, for both the poll and the pull.</summary>
        private bool SendPoll()
            => PollSender?.Invoke(OnPollAnswer)
               ?? NetworkService.Instance.TryRpc("get_league", "{}", OnPollAnswer);

        /// <summary>Test seam for the poll request; null sends over the network.</summary>
        internal Func<Action<NakamaResponse>, bool> PollSender;

        private void OnPollAnswer(NakamaResponse response)
        {
            if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
            if (response.Failure == NakamaFailure.Cancelled)
            {
                // A cancelled poll also ends any pull waiting on it, as a failure.
                _poll.Cancel();
                _pull.FetchDone(FlipDigits.NowSec(), false);
                return;
            }
            var live = response.Ok ? LiveLeague.Parse(response.Body) : null;
            // Only a parsed payload counts as an answered poll.
            _poll.Complete(live != null);
            if (live != null)
                ApplyPoll(live);
            _pull.FetchDone(FlipDigits.NowSec(), live != null);
        }

        // ─── pull to refresh (live table) ────────────────────────────────────
        private readonly PullToRefresh _pull = new();
        private PullSpinner _spinner;
        private bool _pullWheel;
        private bool _pullErrorDrawn;
        private double _wheelLastSec;
        private const double WheelReleaseSec = 0.18;
        private const float WheelStepPx = 24f;
        private const float PanGainPx = 14f;

        internal PullToRefresh Pull => _pull;

        /// <summary>Test seam: one frame of pull settle/hold/dismiss, no Godot process loop.</summary>
        internal void TickPullForTest() => TickPull();

        private bool PullAllowed => IsVisibleInTree() && !HasOverlayOpen() && !_showLast
            && CurrentView == ViewState.Live;

        private bool ListAtTop => CurrentScroll.ScrollVertical <= 0;

        /// <summary>Touch-down position may begin a pull: table mounted, list at top, AND the
        /// touch is inside the scroller's own rect — so a TopBar/stepper/CTA tap can never start
        /// a gesture the list never hears.</summary>
        private bool CanStartPull(Vector2 at)
        {
            if (!PullAllowed || !ListAtTop
                || !CurrentScroll.GetGlobalRect().HasPoint(at))
                return false;
            // The sticky row is NOT the list: touch-down there stays a row tap.
            return !_sticky.Visible || !_sticky.GetGlobalRect().HasPoint(at);
        }

        /// <summary>Normalized pull input. ScreenTouch/ScreenDrag are the drag grammar; the mouse
        /// pair binds real desktop pointers. Wheel up at the top grows the same pull; a touchpad
        /// swipe arrives as PanGesture and counts too.</summary>
        private void HandlePullInput(InputEvent @event)
        {
            double now = FlipDigits.NowSec();
            switch (@event)
            {
                case InputEventScreenTouch touch:
                    if (touch.Pressed) BeginPull(touch.Position, now);
                    else EndPull(now);
                    break;
                case InputEventScreenDrag drag:
                    PullTo(drag.Position.Y, now);
                    break;
                // Device -1 marks mouse events emulated from touch. Those are skipped so one touch
                // does not start two pulls.
                case InputEventMouseButton { ButtonIndex: MouseButton.Left } mouse when mouse.Device != -1:
                    if (mouse.Pressed) BeginPull(mouse.Position, now);
                    else EndPull(now);
                    break;
                case InputEventMouseMotion { Device: not -1 } move when (move.ButtonMask & MouseButtonMask.Left) != 0:
                    PullTo(move.Position.Y, now);
                    break;
                case InputEventMouseButton { ButtonIndex: MouseButton.WheelUp, Pressed: true } wheel:
                    WheelPull(wheel.Position, WheelStepPx * Math.Max(1f, wheel.Factor), now);
                    break;
                case InputEventMouseButton { ButtonIndex: MouseButton.WheelDown, Pressed: true } wheel:
                    WheelPull(wheel.Position, -WheelStepPx * Math.Max(1f, wheel.Factor), now);
                    break;
                case InputEventPanGesture pan:
                    // A touchpad reports upward travel as negative Y, so the sign is flipped to
                    // make "pull down" positive, with a 14px gain.
                    WheelPull(pan.Position, -pan.Delta.Y * PanGainPx, now);
                    break;
            }
        }

        private void BeginPull(Vector2 at, double now)
        {
            _pullWheel = false;
            if (CanStartPull(at) && _pull.Begin(now, at.Y, MotionSettings.ReducedMotion))
                SyncPull(now);
        }

        private void PullTo(float y, double now)
        {
            // Drags move only a touch or mouse pull. A wheel pull grows only through WheelPull.
            if (_pull.State != PullToRefresh.Phase.Dragging || _pullWheel)
                return;
            if (!ListAtTop || !PullAllowed)
                _pull.Cancel(now);
            else
                _pull.Drag(now, y);
            SyncPull(now);
        }

        /// <summary>Wheel/touchpad gesture: each step adds its distance to the pull. Only an
        /// upward step starts a gesture, and it never takes over another input's gesture.</summary>
        private void WheelPull(Vector2 at, float px, double now)
        {
            if (_pull.State == PullToRefresh.Phase.Idle)
            {
                // Only an upward step can start a gesture. A downward step while idle is ignored.
                if (px <= 0 || !CanStartPull(at) || !_pull.Begin(now, at.Y, MotionSettings.ReducedMotion))
                    return;
                // A wheel gesture ends on its own once the wheel stops (see TickPull).
                _pullWheel = true;
            }
            else if (!_pullWheel || _pull.State != PullToRefresh.Phase.Dragging)
            {
                return;
            }
            _wheelLastSec = now;
            _pull.Add(now, px);
            SyncPull(now);
        }

        private void EndPull(double now)
        {
            if (_pull.State != PullToRefresh.Phase.Dragging)
                return;
            if (_pull.Release(now))
                StartPullRefresh();
            SyncPull(now);
        }

        /// <summary>Committed gesture → the real poll RPC. A send that never went out ends
        /// the pull with its error state.</summary>
        private void StartPullRefresh()
        {
            // Ticking by a whole interval with the gate forced open makes the clock due now. It
            // refuses when a poll is already out, and the pull then waits on that poll's answer.
            if (!_poll.Tick(_poll.Interval, true))
                return;
            if (!SendPoll())
            {
                _poll.Complete(ok: false);
                _pull.FetchDone(FlipDigits.NowSec(), false);
            }
        }

        /// <summary>Frame advance: a pull that is no longer allowed is cancelled, an idle wheel
        /// gesture is released, the phase machine progresses and the lists are re-placed.</summary>
        private void TickPull()
        {
            if (!_pull.Active)
                return;
            double now = FlipDigits.NowSec();
            if (_pull.State == PullToRefresh.Phase.Dragging)
            {
                if (!PullAllowed)
                    _pull.Cancel(now); // tab/overlay/online change: the list must not scroll under a dismiss
                else if (_pullWheel && now - _wheelLastSec > WheelReleaseSec)
                    EndPull(now);
            }
            _pull.Tick(now);
            SyncPull(now);
        }

        /// <summary>Re-places the live regions and the pull glyph from the current phase.</summary>
        private void SyncPull(double now)
        {
            PlaceLists();
            bool shown = _pull.Active;
            if (_spinner.Visible != shown)
                _spinner.Visible = shown;
            if (_pull.ConsumeSnap())
                HapticFeedback.Light(); // once per threshold crossing, never per frame
            if (!shown || !CanAnimate)
                return;
            // A steady error line needs no further redraws.
            bool error = _pull.ErrorVisible(now);
            // Redraws continue while animating. A steady error line is drawn once and then left
            // alone.
            if (!error || !_pullErrorDrawn)
                _spinner.QueueRedraw();
            _pullErrorDrawn = error;
        }

        /// <summary>Draws the pull spinner, or the error line when a refresh failed.</summary>
        internal void DrawPull(GFControl canvas)
        {
            double now = FlipDigits.NowSec();
            bool reduced = MotionSettings.ReducedMotion;
            // With reduced motion the glyph stays fixed at 30px. Otherwise it rides at half the
            // pull offset.
            float offset = reduced ? 30f : _pull.Offset / 2f;
            var center = new Vector2(canvas.Size.X / 2f, offset);
            if (_pull.ErrorVisible(now))
            {
                LeagueArt.TextCentered(canvas, UiType.Medium, "Couldn't refresh",
                    center, UiType.Body, RouteStyle.TitleWarm);
                return;
            }
            // The glyph fades in over the first 30px of pull.
            var alpha = reduced ? _pull.Progress : Math.Clamp(_pull.Offset / 30f, 0f, 1f);
            int head = _pull.Spinning ? _pull.SpinHead(now) : -1;
            PullSpinner.DrawSpinner(canvas, center, _pull.Progress, head, alpha, _pull.SnapScale(now));
        }

        internal void ApplyPoll(LiveLeague live)
        {
            live = live.WithAvatars(_avatars, _frames);
            var previous = _live;
            var wasLive = CurrentView == ViewState.Live;
            // The first table, an empty side, a tier change or a cycle change cannot be diffed
            // against the rows on screen, so the table is rebuilt outright.
            if (previous == null || previous.Records.Count == 0 || live.Records.Count == 0
                || previous.Tier != live.Tier || previous.CycleEndUtc != live.CycleEndUtc)
            {
                // A first table, an empty side, or a new tier or week rebuilds the list outright.
                ApplyLive(live);
                RefreshOnlineState();
                return;
            }
            var diff = LeagueDiff.Compute(previous.Records, live.Records);
            // _live is set before ApplyDiff because the rebuild branch inside it, and StickyEntry,
            // read the new table.
            _live = live;
            ApplyDiff(diff, live);
            // Only names whose rows changed are refreshed. The comparer is case-insensitive to
            // match the avatar map.
            var refresh = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var change in diff.Changes)
                refresh.Add(change.New.Name);
            RequestAvatars(live, refresh, _poll.AvatarSweepDue);
            // Refresh only on the Live transition. A Live-to-Live poll needs no relayout, which
            // keeps the moving rows undisturbed.
            if (!wasLive)
                RefreshOnlineState();
        }

        private VBoxContainer LiveList()
        {
            return _liveScroll.GetChildCount() > 0
                    && _liveScroll.GetChild(0).GetChildCount() > 0
                ? _liveScroll.GetChild(0).GetChild(0) as VBoxContainer
                : null;
        }

        private void ApplyDiff(LeagueDiff diff, LiveLeague next)
        {
            if (!diff.Any)
                return;
            var list = LiveList();
            var old = new List<LeagueRow>(diff.OldKeys.Count);
            if (list != null)
                foreach (Node child in list.GetChildren())
                    if (child is LeagueRow r)
                        old.Add(r);
            // When the child rows do not line up one-to-one with the old keys, indexing into old
            // would be wrong, so the table is rebuilt from the new records.
            if (list == null || old.Count != diff.OldKeys.Count)
            {
                // no rows to address, or the shape does not match: rebuild the table
                var (rebuildPromote, rebuildDemote) = LiveLines(next);
                _liveOwnRow = FillRows(_liveScroll, next.Records, rebuildPromote, rebuildDemote);
                return;
            }
            // A reorder, a removal, a new row or a rank change moves rows or cut lines. Only a
            // pure in-place change, such as a score or a look, takes the cheap path.
            bool layoutChanged = diff.OrderChanged || diff.RemovedOldIndexes.Count > 0;
            foreach (var c in diff.Changes)
                layoutChanged |= c.IsNew || c.New.Rank != c.Old.Rank;
            if (!layoutChanged)
            {
                foreach (var c in diff.Changes)
                    old[c.OldIndex].ApplyChange(c); // rank text + medal glyph, in place
                return;
            }
            // Rows are keyed, kept and moved; only new rows are built.
            var mine = new Dictionary<string, LeagueRow>(old.Count, StringComparer.OrdinalIgnoreCase);
            // OldKeys and the LeagueRow children are paired by index. This only holds because the
            // count check above ensured the row count equals OldKeys.Count.
            for (var i = 0; i < old.Count; i++) mine[diff.OldKeys[i]] = old[i];
            if (diff.OrderChanged && !MotionSettings.ReducedMotion)
            {
                // Rows already mid-slide restart from where they stand now.
                foreach (var moved in _slides)
                    if (GodotObject.IsInstanceValid(moved.Row))
                        moved.Row.ZIndex = 0;
                _slides.Clear();
                // Each kept row's current Y, including a mid-slide position, becomes its new
                // origin.
                foreach (var row in old)
                    _slideFrom[row] = row.Position.Y;
                // The frame is armed one ahead. If TickSlides ran this frame, it would read
                // positions before the VBoxContainer lays out the new order.
                _slideArmedFrame = Godot.Engine.GetProcessFrames() + 1;
            }
            foreach (var removed in diff.RemovedOldIndexes)
            {
                // A removed row must not keep an origin entry, or the slide pass would touch a
                // freed node.
                _slideFrom.Remove(old[removed]);
                list.RemoveChild(old[removed]);
                old[removed].QueueFree();
            }

            // RankLine nodes are transient boundary decorations: clear them before
            // placing rows so every removed row leaves no stale line behind.
            foreach (var child in list.GetChildren())
                if (child is RankLine line)
                {
                    list.RemoveChild(line);
                    line.QueueFree();
                }

            // This maps new index to change, so a kept row picks up its score or look update while
            // it is being placed.
            var newByIndex = new Dictionary<int, RowChange>(diff.Changes.Count);
            foreach (var c in diff.Changes)
                newByIndex[c.NewIndex] = c;
            var (promote, demote) = LiveLines(next);
            var w = Size.X - PadX * 2;
            // re-place the rows in the new order with fresh cut lines, and find the own row again
            int placed = 0;
            _liveOwnRow = null;
            for (var i = 0; i < next.Records.Count; i++)
            {
                var entry = next.Records[i];
                // A drop line goes above the first demoted row, but only where the previous row is
                // not demoted. This gives exactly one line at the boundary.
                if (i > 0 && IsDemoted(entry.Rank, demote) && !IsDemoted(next.Records[i - 1].Rank, demote))
                {
                    var line = new DemotionLine { CustomMinimumSize = new Vector2(w, PromotionLineHeight) };
                    list.AddChild(line);
                    // Each line is moved to the next slot right away, so placed always counts
                    // every child already ordered, rows and lines alike.
                    list.MoveChild(line, placed++);
                }
                LeagueRow row;
                // NewKeys[i] and next.Records[i] are read together, so the diff's new order must
                // match next.Records one for one.
                if (!mine.TryGetValue(diff.NewKeys[i], out row))
                {
                    row = NewRow(entry, null, w);
                    list.AddChild(row);
                }
                else if (newByIndex.TryGetValue(i, out var c))
                {
                    row.ApplyChange(c);
                }
                // MoveChild is called only when the row is not already in its slot. This avoids
                // needless reorders of the VBox.
                if (row.GetIndex() != placed)
                    list.MoveChild(row, placed);
                placed++;
                if (entry.IsPlayer)
                    _liveOwnRow = row;
                // A promotion line goes below the last promoted row. It is not added after the
                // final record, so a table that is all promoted has no trailing line.
                if (i < next.Records.Count - 1 && IsPromoted(entry.Rank, promote)
                    && !IsPromoted(next.Records[i + 1].Rank, promote))
                {
                    var line = new PromotionLine { CustomMinimumSize = new Vector2(w, PromotionLineHeight) };
                    list.AddChild(line);
                    list.MoveChild(line, placed++);
                }
            }
        }

        // ─── reorder motion ──────────────────────────────────────────────────

        /// <summary>After a reorder, rows that stay glide from their old place to their new one.</summary>
        private readonly Dictionary<LeagueRow, float> _slideFrom = new();
        private readonly List<RowSlide> _slides = new();

        private struct RowSlide
        {
            public LeagueRow Row;
            public float FinalY;
            public float Offset;
            public double Start;
        }

        /// <summary>Test seam: rows still sliding.</summary>
        internal int SlidingRows => _slides.Count;

        /// <summary>One-frame defer: rows placed during this process callback must not also fly in.</summary>
        private ulong _slideArmedFrame;

        /// <summary>Each mover eases from its recorded origin to its placed one over this window
        /// and drops its raised z-index once it lands.</summary>
        internal const double SlideSec = 0.4;

        private void TickSlides()
        {
            // Origins are turned into slides only from the frame after the reorder. By then the
            // container has placed the rows, so row.Position.Y is the new spot, not the old one.
            if (_slideFrom.Count > 0 && Godot.Engine.GetProcessFrames() >= _slideArmedFrame)
            {
                double now0 = FlipDigits.NowSec();
                foreach (var (row, fromY) in _slideFrom)
                {
                    if (!GodotObject.IsInstanceValid(row) || !row.IsInsideTree()) continue;
                    // A positive offset means the row came from lower down and is moving up the
                    // table.
                    float offset = fromY - row.Position.Y;
                    // Rows that moved a pixel or less are left alone, so a reorder that barely
                    // shifts a row does not start a slide.
                    if (Mathf.Abs(offset) <= 1f) continue;
                    row.ZIndex = offset > 0 ? 1 : 0; // a mover leads the rows it passes
                    _slides.Add(new RowSlide { Row = row, FinalY = row.Position.Y, Offset = offset, Start = now0 });
                }
                _slideFrom.Clear();
            }
            if (_slides.Count == 0)
                return;
            double now = FlipDigits.NowSec();
            // This walks backwards so RemoveAt(i) does not shift entries that have not been
            // visited yet.
            for (int i = _slides.Count - 1; i >= 0; i--)
            {
                var slide = _slides[i];
                if (!GodotObject.IsInstanceValid(slide.Row)) { _slides.RemoveAt(i); continue; }
                double t = Math.Clamp((now - slide.Start) / SlideSec, 0, 1);
                // Smoothstep easing: e = t²(3 − 2t), so the row starts and lands with zero speed.
                // At t = 0.5, e = 0.5; at t = 0.25, e ≈ 0.156.
                float e = (float)(t * t * (3 - 2 * t)); // smoothstep
                // The row is drawn at FinalY + Offset·(1 − e). At t = 0 it stands at its recorded
                // origin, and at t = 1 it stands at its placed position.
                slide.Row.Position = new Vector2(slide.Row.Position.X, slide.FinalY + slide.Offset * (1 - e));
                if (t >= 1)
                {
                    slide.Row.ZIndex = 0;
                    _slides.RemoveAt(i);
                }
            }
        }

        /// <summary>One user-looks call for up to 50 unknown names: fills _avatars, then
        /// repaints only the live rows whose badge actually changed. A failed look-up is never
        /// remembered, so it is retried. `all` is the once-per-cycle full sweep.</summary>
        private void RequestAvatars(LiveLeague live, ISet<string> refresh = null, bool all = false)
        {
            // A poll must not abort or strand an in-flight request: exactly one is live at a time.
            if (_avatarsInFlight) return;
            // At most 50 names go out per call. all asks for known names too, for the periodic
            // sweep.
            var names = live.UsernamesToFetch(_avatars, 50, all, refresh);
            if (names.Count == 0) return;
            bool polling = refresh != null;
            _avatarsInFlight = true;
            bool sent = NetworkService.Instance.TryGetUsers(names,
                response =>
                {
                    // The in-flight flag is cleared before the validity check. A reply that
                    // arrives after the screen is freed or the request is cancelled still frees
                    // the slot.
                    _avatarsInFlight = false;
                    if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()
                        || response.Failure == NakamaFailure.Cancelled)
                        return;
                    if (!response.Ok)
                    {
                        // A failure during a poll is not logged, because polls repeat and would
                        // flood the log.
                        if (!polling)
                            GD.PushWarning($"LeagueScreen: avatars unavailable ({response.Failure}): {response.Body}");
                        return;
                    }
                    // A requested user still missing after a successful lookup gets the default
                    // look, so this tick does not ask again; a later sweep tries once more.
                    foreach (var n in names) { _avatars[n] = 0; _frames[n] = 0; }
                    foreach (var (name, look) in NakamaRestClient.ParseUserLooks(response.Body))
                    {
                        _avatars[name] = look.Item1;
                        _frames[name] = look.Item2;
                    }
                    // If the table was cleared while the lookup was out, for example by going
                    // offline, there are no rows to repaint.
                    if (_live == null) return;
                    var previous = _live.Records;
                    var next = _live.WithAvatars(_avatars, _frames);
                    var diff = LeagueDiff.Compute(previous, next.Records);
                    // Assign before ApplyDiff so a hard replace (shape mismatch) reads
                    // the look-up's map — the diff side then finds nothing left to do.
                    _live = next;
                    ApplyDiff(diff, next);
                });
            // When the send never went out, no callback will ever clear the flag, so it is cleared
            // here.
            if (!sent)
                _avatarsInFlight = false; // nothing went out — retry next cycle
        }

        private static IEnumerable<LeagueRow> LeagueRows(Node root)
        {
            foreach (Node child in root.GetChildren())
                if (child is LeagueRow row)
                    yield return row;
                else
                    foreach (var nested in LeagueRows(child))
                        yield return nested;
        }

        /// <summary>Choosing a new avatar repaints the player's rows and the sticky strip.</summary>
        private void OnOwnAvatarChanged()
        {
            foreach (var scroll in new[] { _scroll, _liveScroll, _lastScroll })
                foreach (var row in LeagueRows(scroll))
                    if (row.Entry.IsPlayer)
                        row.QueueRedraw(); // the badge paints on the row's own canvas item
            _sticky.QueueRedraw();
        }

        private void ApplyLastWeek(LastWeek last)
        {
            _last = last;
            _lastLoad = LiveLoad.Loaded;
            if (last == null)
            {
                _showLast = false;
                _lastOwnRow = null;
                return;
            }
            var entries = last.Entries.Select(e => new LiveLeagueEntry(
                e.Rank, e.Name, e.Score, last.IsPlayer(e), 0, 0, 0, false)).ToList();
            // the row tag and the result pill read the same `moved` field
            var byRank = last.Entries.GroupBy(e => e.Rank).ToDictionary(g => g.Key, g => g.First());
            // Last week's promote line uses the server's last promoted rank, and its drop line
            // uses the first row marked "down".
            _lastOwnRow = FillRows(_lastScroll, entries, (int)last.LastPromotedRank, FirstDownRank(last),
                results: row => byRank.TryGetValue(row.Rank, out var e) ? new RowResult(e.Moved, e.Coins, last.Tier) : null);
        }

        /// <summary>Test seam: the live table is unreachable in a scene test because
        /// LeagueProgress is a real autoload. Inject a record set and last week, and repaint.</summary>
        internal void InjectForTest(LiveLeague live, LastWeek last = null)
        {
            _injected = true;
            // _live is cleared first, so a null injection leaves no earlier table behind.
            _live = null;
            if (live != null) ApplyLive(live);
            else _liveLoad = LiveLoad.NotRequested; // an injection clears a prior failed fetch
            ApplyLastWeek(last);
            RefreshOnlineState();
        }

        private void OnBannerPressed()
        {
            AudioManager.Instance?.PlaySfx("ui_open");
            if (ShowsHardcoreHint(CurrentView, UserSettings.Instance.SelectedRunMode))
            {
                // Switching mode raises RunModeChanged, which refreshes the view, so no relayout
                // is needed here.
                UserSettings.Instance.SetRunMode(RunMode.Hardcore);
                return;
            }
            if (CurrentView == ViewState.LiveError)
            {
                // Retry ONCE. _liveLoad != NotRequested blocks any repeated Refresh pass, so a
                // dead gateway stays a banner until the player asks again.
                _liveLoad = LiveLoad.NotRequested;
                RefreshOnlineState();
                return;
            }
            if (CurrentView != ViewState.TurnOnOnline)
                return;
            UserSettings.Instance.SetOnlineEnabled(true);
        }

        // ─── layout ──────────────────────────────────────────────────────────
        internal Rect2 StepperRect() => new(PadX, StepperTop, Size.X - PadX * 2, RowHeightPx);

        internal Rect2 ChipRect() => new(PadX, StepperTop + RowHeightPx + SectionGap, Size.X - PadX * 2, RowHeightPx);

        /// <summary>
        /// The crest starts below the chip only when the chip shows, so on last week it moves up.
        /// </summary>
        private float CrestTop => StepperTop + RowHeightPx + SectionGap
            + (ShowsHalvingChip ? RowHeightPx + SectionGap : 0f);

        /// <summary>
        /// Adding a demote pill adds a second pill line, so the crest grows to fit it.
        /// </summary>
        private float CrestHeightPx => CrestHeight + (!_showLast && DemoteCount > 0 ? CrestPillLineHeight : 0f);

        internal Rect2 CrestRect() => new(PadX, CrestTop, Size.X - PadX * 2, CrestHeightPx);

        private float BelowCrestY => CrestTop + CrestHeightPx + SectionGap;
        private float BannerTop => BelowCrestY;

        private Rect2 BannerRect() => new(PadX, BannerTop, Size.X - PadX * 2, BannerHeight);

        private float ListTop => BannerTop + (BannerVisible ? (BannerHeight + SectionGap) : 0f);

        internal Rect2 CtaRect() => CanvasDrawing.PrimaryButtonRect(Size.X, Size.Y - CtaBottomMargin);

        /// <summary>End of the list region: the CTA, minus the sticky row's gap above it.</summary>
        private float ListBottom => CtaRect().Position.Y - StickyGapAboveCta;

        /// <summary>Sticky row top edge: pinned just above the CTA with a small air gap.</summary>
        private float StickyTop => ListBottom - RowHeightPx;

        private void SetCtaPressed(bool pressed)
        {
            _ctaPressed = pressed;
            QueueRedraw();
        }

        /// <summary>List bounds, latched on relayout. The pull offset is applied on top of them
        /// and never written back, so repeated pulls cannot drift the lists.</summary>
        private float _listTop, _listBottom;

        private void PlaceLists(bool relayout = false)
        {
            if (relayout)
            {
                // Bounds are latched only on relayout. Per-frame pull placement adds the offset to
                // these, never to the current position.
                _listTop = ListTop;
                _listBottom = ListBottom;
            }
            var shown = CurrentScroll;
            PlaceList(_scroll, shown);
            PlaceList(_liveScroll, shown);
            PlaceList(_lastScroll, shown);
            _spinner.Position = new Vector2(0f, _listTop);
            _spinner.Size = new Vector2(Size.X, 60f);
        }

        private void PlaceList(ScrollContainer scroll, ScrollContainer shown)
        {
            // Only the shown list moves with the pull. It also shrinks by the same amount so its
            // bottom stays on the sticky line.
            float off = ReferenceEquals(scroll, shown) ? _pull.Offset : 0f;
            scroll.Position = new Vector2(0f, _listTop + off);
            scroll.Size = new Vector2(Size.X, _listBottom - _listTop - off);
        }

        private void Relayout()
        {
            PlaceLists(relayout: true);

            _scroll.Visible = !_showLast && ShowsPracticeLeague;
            _liveScroll.Visible = !_showLast && CurrentView == ViewState.Live;
            _lastScroll.Visible = _showLast;

            var banner = BannerRect();
            _bannerButton.Position = banner.Position;
            _bannerButton.Size = banner.Size;
            _bannerButton.Visible = BannerVisible && BannerActionable;

            // Prev/next hit only the ends of the stepper, not the whole row.
            var stepper = StepperRect();
            _prevButton.Position = stepper.Position;
            _prevButton.Size = new Vector2(StepperButtonWidth, stepper.Size.Y);
            _nextButton.Position = new Vector2(stepper.End.X - StepperButtonWidth, stepper.Position.Y);
            _nextButton.Size = _prevButton.Size;
            _prevButton.Disabled = !PrevEnabled;
            _nextButton.Disabled = !NextEnabled;

            var chip = ChipRect();
            _chipButton.Position = chip.Position;
            _chipButton.Size = chip.Size;
            _chipButton.Visible = ShowsHalvingChip;

            var cta = CtaRect();
            _playButton.Position = cta.Position;
            _playButton.Size = cta.Size;

            InvalidateCountdown();
            UpdateSticky();
            QueueRedraw();
        }

        private Button MakeInvisibleButton(string name, Rect2 rect)
        {
            var button = new Button { Name = name, Position = rect.Position, Size = rect.Size };
            var style = new StyleBoxEmpty();
            button.AddThemeStyleboxOverride("normal", style);
            button.AddThemeStyleboxOverride("hover", style);
            button.AddThemeStyleboxOverride("pressed", style);
            button.AddThemeStyleboxOverride("focus", style);
            button.AddThemeStyleboxOverride("disabled", style);
            AddChild(button);
            return button;
        }

        private void Close()
        {
            AudioManager.Instance?.PlaySfx("ui_open");
            // The screen hid the shared wordmark on entry; give it back.
            SceneTransition.Instance.ShowFixedWordmark();
            // The wordmark is restored before this node frees itself, because _ExitTree does not
            // restore it.
            QueueFree();
        }

        public override void _UnhandledKeyInput(InputEvent @event)
        {
            if (@event is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
            {
                Close();
                GetViewport().SetInputAsHandled();
            }
        }

        public override void _Input(InputEvent @event)
        {
            HandlePullInput(@event);
            if (@event is InputEventScreenTouch touch)
            {
                if (touch.Pressed)
                    _swipeStart = touch.Position;
                else if (_swipeStart is Vector2 start)
                {
                    _swipeStart = null;
                    if (HasOverlayOpen())
                        return; // a swipe over an open drawer/popup/modal is not a period switch
                    int dir = SwipeDirection(touch.Position - start);
                    if (dir != 0)
                        SelectWeek(last: dir > 0);
                }
            }
        }

        /// <summary>A swipe over an open drawer/popup/modal must not switch the period underneath.</summary>
        private bool HasOverlayOpen()
        {
            for (var i = 0; i < GetChildCount(); i++)
            {
                var child = GetChild(i);
                if (child is BottomDrawer or ProfilePopup or LeagueRewardModal)
                    return true;
            }
            return false;
        }

        /// <summary>Long-press seam: opens the player card for a row. Null on the practice
        /// table and under an overlay; placement mirrors <see cref="ShowInfo"/>.</summary>
        internal PlayerCardSheet OpenPlayerCard(LiveLeagueEntry entry, Vector2 globalAt)
        {
            if (ShowsPracticeLeague || HasOverlayOpen()) return null;
            // On the sticky strip the card opens for the strip's own entry.
            if (_sticky.Visible && _sticky.GetGlobalRect().HasPoint(globalAt))
            {
                var c = StickyContent();
                return c.HasValue ? OpenCard(c.Value.Entry) : null;
            }
            return OpenCard(entry);
        }

        private PlayerCardSheet OpenCard(LiveLeagueEntry entry)
        {
            var name = LeagueRow.DisplayName(entry);
            // "Player" is treated as a name with no identity, so no card is opened for it.
            if (name == "Player") return null; // no identity to look up
            return PlayerCardSheet.Open(this, new PlayerCardSeed(
                null, name, LeagueRow.AvatarFor(entry), LeagueRow.FrameFor(entry), null,
                (_showLast ? (LeagueTier?)null : ShownTier), _showLast ? 0L : entry.Rank,
                !_showLast && entry.Online, entry.IsPlayer));
        }

        private void ShowInfo()
        {
            if (HasOverlayOpen())
                return;
            AudioManager.Instance?.PlaySfx("ui_open");
            AddChild(new LeagueInfoSheet(HeaderTier, ChestText));
        }

        /// <summary>The halving chip under the stepper opens the halving sheet; every
        /// player, offline included, can read it.</summary>
        private void ShowHalving()
        {
            if (!ShowsHalvingChip) return;
            AudioManager.Instance?.PlaySfx("ui_open");
            AddChild(new HalvingSheet());
        }

        /// <summary>On last week the button returns to this week; otherwise it starts play.</summary>
        private void CtaPressed()
        {
            if (_showLast)
            {
                SelectWeek(last: false);
                return;
            }
            PlayPressed();
        }

        private void PlayPressed()
        {
            Close();
            // The screen closes first, then the parent opens play.
            OnPlay?.Invoke();
        }

        private ScrollContainer CurrentScroll => _showLast ? _lastScroll
            : ShowsPracticeLeague ? _scroll : _liveScroll;

        private GFControl CurrentOwnRow => _showLast ? _lastOwnRow
            : ShowsPracticeLeague ? _practiceOwnRow : _liveOwnRow;

        /// <summary>The visible table's own row (null when the table has none).</summary>
        internal LeagueRow OwnRow => CurrentOwnRow as LeagueRow;

        /// <summary>The player's entry for the sticky strip: the practice row offline, the
        /// live table's own entry or a placeholder online.</summary>
        internal LiveLeagueEntry StickyEntry => ShowsPracticeLeague
            ? _practicePlayerRow
            : (_live?.Own ?? new LiveLeagueEntry(0, "You", 0, true, 0, 0, 0, false));

        /// <summary>Sticky-row content matching the visible table's own row. Null when there is
        /// no row to answer to (a last-week table without the player's row): the strip is
        /// hidden then, not relabelled.</summary>
        private (LiveLeagueEntry Entry, RowResult? Result)? StickyContent()
        {
            if (!_showLast)
                return (StickyEntry, null);
            if (_last is not { Entries: var entries })
                return null;
            foreach (var e in entries)
                if (_last.IsPlayer(e))
                    return (new LiveLeagueEntry(e.Rank, e.Name, e.Score, true, 0, 0, 0, false),
                        new RowResult(e.Moved, e.Coins, _last.Tier));
            return null;
        }

        /// <summary>Whether the visible table's own row is fully on screen. Hidden tabs are not.</summary>
        private bool OwnRowVisible()
        {
            var scroll = CurrentScroll;
            var row = CurrentOwnRow;
            if (row == null || !row.IsInsideTree() || !scroll.Visible) return false;
            float top = row.GlobalPosition.Y - scroll.GlobalPosition.Y;
            // The row counts as visible only when it sits fully above the sticky strip's space,
            // with 2px of slack at each end.
            return top >= -2f && top + RowHeightPx <= scroll.Size.Y - RowHeightPx
                - StickyGapAboveCta + 2f;
        }

        /// <summary>Pinned strip shown whenever the player's row is out of sight.</summary>
        internal bool StickyShown => _sticky.Visible;

        private void UpdateSticky()
        {
            var content = StickyContent();
            var show = content.HasValue && !OwnRowVisible();
            if (show)
            {
                // The strip owns the whole gap from just above its row down to the CTA.
                _sticky.Position = new Vector2(0f, StickyTop - 10f);
                // The strip reaches from 10px above its row down to the CTA top, covering the gap
                // too.
                _sticky.Size = new Vector2(Size.X, ListBottom + StickyGapAboveCta - _sticky.Position.Y);
                // a last-week result keeps its answer on the strip too
                _sticky.SetRow(content.Value.Entry, content.Value.Result,
                    PadX, 10f, Size.X - PadX * 2, _layoutScale);
            }
            _sticky.Visible = show;
        }

        public override void _Process(double delta)
        {
            UpdateSticky();
            if (UpdateCountdown(DateTime.UtcNow))
                QueueRedraw();
            TickMotion(delta);
            TickPoll(delta);
            TickSlides();
            TickPull();
        }

        // ─── row motion ──────────────────────────────────────────────────────
        private const double MotionRedrawSec = 1.0 / 30.0;
        private double _motionTime;
        private double _motionAccum;
        private bool _motionDrawn;
        private readonly List<RowMotionLayer> _layers = new();

        /// <summary>Test seam.</summary>
        internal double MotionTime => _motionTime;

        /// <summary>Count of redraws the motion clock requested.</summary>
        internal int MotionRedrawRequests { get; private set; }

        internal bool MotionRunning => !MotionSettings.ReducedMotion && IsVisibleInTree()
            && !HasOverlayOpen();

        internal void RegisterMotion(RowMotionLayer layer) => _layers.Add(layer);
        internal void UnregisterMotion(RowMotionLayer layer) => _layers.Remove(layer);

        /// <summary>Advances the motion clock. It pauses when the screen is hidden or covered
        /// by an overlay, and reduced motion stops it after one final still frame.</summary>
        private void TickMotion(double delta)
        {
            if (!MotionRunning)
            {
                // Under reduced motion, one more redraw paints the still pose. Without it, rows
                // would freeze mid-animation.
                if (_motionDrawn && MotionSettings.ReducedMotion)
                {
                    _motionDrawn = false; // one final reduced-motion frame
                    RequestMotionRedraw(); // covers the scroll layer, not just the shell
                }
                return;
            }
            _motionTime += delta;
            _motionAccum += delta;
            // Redraws are capped at about 30 per second, however fast frames run.
            if (_motionAccum < MotionRedrawSec) return;
            _motionAccum = 0;
            _motionDrawn = true;
            RequestMotionRedraw();
        }

        /// <summary>The only place motion requests work: visible layers that intersect the
        /// scroll viewport (sticky layers always). Never redraws the root.</summary>
        private void RequestMotionRedraw()
        {
            var view = CurrentScroll.GetGlobalRect();
            for (var i = 0; i < _layers.Count; i++)
            {
                var layer = _layers[i];
                if (!layer.IsVisibleInTree()) continue;
                // Off-screen rows are skipped. Sticky layers are always redrawn because they sit
                // outside the scroll view.
                if (!layer.IsSticky && !layer.GetGlobalRect().Intersects(view)) continue;
                layer.QueueRedraw();
                MotionRedrawRequests++;
            }
        }

        public override void _Draw()
        {
            DrawRect(new Rect2(Vector2.Zero, Size), RouteStyle.Background);
            DrawHeader();
            DrawStepper();
            if (ShowsHalvingChip)
                DrawHalvingChip();
            DrawCrestHeader();
            if (BannerVisible)
                DrawOnlineBanner();
            if (!_showLast && CurrentView is ViewState.LiveEmpty or ViewState.LiveError)
                DrawLiveEmptyState();
            DrawCta();
        }

        private void DrawOnlineBanner()
        {
            var rect = BannerRect();
            var actionable = BannerActionable;
            CanvasDrawing.DrawRoundedFlatRect(this, rect,
                actionable ? RouteStyle.AccentOrange : RouteStyle.PanelInset, 26f);
            var text = BannerText(CurrentView,
                UserSettings.Instance.SelectedRunMode);
            var ink = actionable ? RouteStyle.PanelCream : RouteStyle.TitleWarm;
            LeagueArt.TextCentered(this, UiType.SemiBold, text, rect.GetCenter(), UiType.Body, ink);
        }

        /// <summary>Empty-table copy. "No one has scored" is real data; a failed fetch says the
        /// standings are unavailable and does not blame the player.</summary>
        internal static (string Title, string Subtitle) LiveEmptyText(ViewState view) => view == ViewState.LiveError
                ? ("Standings unavailable", "Your clears still count — try again soon.")
                : ("No one has scored yet", "Clear Hardcore levels from level 10 to get on the board.");

        /// <summary>Centered in the gap between the list top and the sticky strip, so the copy
        /// never hides behind the button.</summary>
        private void DrawLiveEmptyState()
        {
            // The empty-state copy sits midway between the list top and the sticky strip.
            float y = (ListTop + StickyTop) / 2f; // the gap between banner and sticky strip
            var (title, sub) = LiveEmptyText(CurrentView);
            LeagueArt.TextCentered(this, UiType.SemiBold, title, new Vector2(Size.X / 2f, y),
                UiType.Heading, RouteStyle.TextDark);
            LeagueArt.TextCentered(this, UiType.Medium, sub, new Vector2(Size.X / 2f, y + 44f),
                UiType.Body, RouteStyle.TitleWarm);
        }

        private void DrawHeader()
        {
            // back arrow, title, avatar and info share the header row
            TopBar.DrawRowIcon(this, "arrow-back-up", new Vector2(72f, HeaderRowCenterY), RouteStyle.TitleWarm);
            TopBar.DrawRowTitle(this, "Weekly League", Size.X);
            TopBar.DrawRowAvatar(this, new Vector2(ProfileCenterX, HeaderRowCenterY));
            TopBar.DrawRowInfo(this, new Vector2(InfoCenterX, HeaderRowCenterY), RouteStyle.TitleWarm);
        }

        /// <summary>The local-cycle clock display: days, hours, minutes, and seconds.</summary>
        internal static string FormatCountdown(TimeSpan remaining)
        {
            // Example: 3 days 12h 8m 44s reads "3d 12h 08m 44s". Under an hour it reads "8m 44s",
            // and under a minute "44s".
            if (remaining.TotalDays >= 1)
                return $"{(int)remaining.TotalDays}d {remaining.Hours}h {remaining.Minutes:00}m {remaining.Seconds:00}s";
            if (remaining.TotalHours >= 1)
                return $"{(int)remaining.TotalHours}h {remaining.Minutes:00}m {remaining.Seconds:00}s";
            if (remaining.TotalMinutes >= 1)
                return $"{(int)remaining.TotalMinutes}m {remaining.Seconds:00}s";
            return $"{remaining.Seconds}s";
        }

        private void DrawChevron(Godot.Vector2 center, bool left, bool enabled)
        {
            // A warm drawn stroke, not a font glyph; dimmed when disabled.
            float d = left ? -1f : 1f;
            var ink = new GFColor(RouteStyle.TitleWarm, enabled ? 1f : 0.3f);
            DrawPolyline(new[] { center + new Vector2(-5 * d, -12), center + new Vector2(5 * d, 0),
                    center + new Vector2(-5 * d, 12) }, ink, 3.4f, antialiased: true);
        }

        private void DrawStepper()
        {
            var rect = StepperRect();
            // The title (and the FINAL stamp) are centered as one unit between the chevrons.
            CanvasDrawing.DrawRoundedFlatRect(this, rect, RouteStyle.PanelInset, 24f);
            float mid = rect.GetCenter().Y;
            DrawChevron(new Vector2(rect.Position.X + 44f, mid), left: true, enabled: PrevEnabled);
            DrawChevron(new Vector2(rect.End.X - 44f, mid), left: false, enabled: NextEnabled);
            var title = StepperTitle;
            float titleW = LeagueArt.Width(UiType.Bold, title, UiType.Heading);
            float nav = titleW + (_showLast ? 88f : 0f); // the FINAL stamp follows last week's title
            float textX = rect.GetCenter().X - nav / 2f;
            float textY = mid - 17f;
            LeagueArt.Text(this, UiType.Bold, title, new Vector2(textX, textY), UiType.Heading, RouteStyle.TextDark);
            if (_showLast)
            {
                // FINAL stamp right after the title.
                var badge = new Rect2(textX + titleW + 12f, textY - 13f, 76f, 26f);
                CanvasDrawing.DrawRoundedFlatRect(this, badge.Grow(1.5f),
                    RouteStyle.TrackPale.Lerp(RouteStyle.TitleWarm, 0.5f), 9f); // warm ring — FINAL is history, not the accent
                CanvasDrawing.DrawRoundedFlatRect(this, badge, RouteStyle.PanelInset, 8f);
                LeagueArt.TextCentered(this, UiType.Bold, "FINAL",
                    badge.GetCenter(), 15, RouteStyle.TitleWarm);
            }
            // This week's subtitle centers on its worst-case digit width so it holds still as the clock ticks.
            float subW = LeagueArt.Width(UiType.Medium, _showLast ? StepperSubtitle : _weekSubtitleWidthText, 18);
            LeagueArt.Text(this, UiType.Medium, StepperSubtitle,
                new Vector2(rect.GetCenter().X - subW / 2f, mid + 18f),
                18, RouteStyle.TitleWarm);
        }

        /// <summary>The three tiers shown under the crest title, around the given tier and
        /// clamped to the ends of the ladder.</summary>
        internal static LeagueTier[] PathTiers(LeagueTier current)
        {
            // The window starts one tier below the current tier, clamped to start at 0 or 1.
            // Example: tier 0 gives 0,1,2; tier 2 gives 1,2,3; tier 4 also gives 1,2,3.
            int i = Math.Clamp((int)current - 1, 0, 1);
            return new[] { (LeagueTier)i, (LeagueTier)(i + 1), (LeagueTier)(i + 2) };
        }

        /// <summary>Crest hero: ringed crest, tier name, the tier path with a dot on the current
        /// tier, then the countdown/promote/demote pills or last week's result pill.</summary>
        private void DrawCrestHeader()
        {
            var rect = CrestRect();
            // on last week the crest shows that week's tier
            var tier = HeaderTier;
            var accent = LeagueTierInfo.AccentColor(tier);
            CanvasDrawing.DrawRoundedGradientRect(this, rect, RouteStyle.PanelInset, RouteStyle.PanelInset.Darkened(0.04f), 30f);
            var center = new Vector2(rect.Position.X + 24f + 56f, rect.GetCenter().Y);
            for (var ring = 3; ring >= 1; ring--)
                DrawCircle(center, 56f + ring * 6f, new GFColor(accent, 0.07f));
            LeagueArt.DrawCrest(this, center, CrestSize, accent, _showLast ? 0.25f : 0f);

            // The 28px offset is the gap between the crest and the text column.
            float x = center.X + 56f + 28f;
            LeagueArt.Text(this, UiType.Bold, LeagueTierInfo.DisplayName(tier).ToUpperInvariant(),
                new Vector2(x, rect.Position.Y + 38f), UiType.Headline, accent);
            // last week's path centers on the tier the result led to
            var pathTier = _showLast && _last != null ? _last.ResultTier : tier;
            float y = rect.Position.Y + 82f;
            var tiers = PathTiers(pathTier);
            for (var i = 0; i < tiers.Length; i++)
            {
                if (i > 0)
                {
                    DrawLine(new Vector2(x, y), new Vector2(x + 16f, y),
                        RouteStyle.TrackPale.Lerp(RouteStyle.TitleWarm, 0.4f), 2f);
                    x += 26f;
                }
                bool isCurrent = tiers[i] == pathTier;
                var c = LeagueTierInfo.AccentColor(tiers[i]);
                var dot = new Vector2(x + 6f, y);
                if (isCurrent)
                    DrawCircle(dot, 10f, new GFColor(c, 0.28f));
                DrawCircle(dot, 6f, isCurrent ? c : new GFColor(RouteStyle.TitleWarm, 0.55f));
                var name = LeagueTierInfo.DisplayName(tiers[i]);
                LeagueArt.Text(this, UiType.Bold, name,
                    new Vector2(x + 20f, y), 18,
                    isCurrent ? c : new GFColor(RouteStyle.TitleWarm, 0.75f));
                x += 20f + LeagueArt.Width(UiType.Bold, name, 18) + 4f;
            }

            x = center.X + 56f + 28f;
            float pillY = rect.Position.Y + 130f;
            if (_showLast)
            {
                if (_last?.ResultPill is { Length: > 0 } resultPill)
                {
                    var moveTint = _last.You?.Moved == "up" ? LeagueArt.UpInk
                        : _last.You?.Moved == "down" ? RouteStyle.LockedPiece
                        : RouteStyle.TitleWarm;
                    DrawPill(x, pillY, resultPill,
                        moveTint, _last.You?.Moved == "up" ? PillGlyph.Up : _last.You?.Moved == "down" ? PillGlyph.Down : PillGlyph.None);
                }
                return;
            }
            bool urgent = LeaguePrizes.IsUrgent(_remaining);
            x = DrawPill(x, pillY, _countdownText,
                urgent ? RouteStyle.LockedPiece : RouteStyle.TitleWarm, PillGlyph.Clock,
                _remaining, _countdownWidthText) + 10f;
            if (PromotePillText is { Length: > 0 } promotePill)
                DrawPill(x, pillY, promotePill, RouteStyle.TitleWarm, PillGlyph.Up);
            if (DemotePillText is { Length: > 0 } demotePill)
                DrawPill(center.X + 56f + 28f, pillY + CrestPillLineHeight, demotePill,
                    RouteStyle.LockedPiece, PillGlyph.Down);
        }

        /// <summary>Glyphs a pill can lead with, drawn in the pill's own ink.</summary>
        private enum PillGlyph { None, Clock, Up, Down }

        /// <summary>Pill chip; returns its right edge. A clock pill draws <paramref name="remaining"/>;
        /// <paramref name="widthText"/> sizes the pill so it doesn't jitter each tick.</summary>
        private float DrawPill(float x, float centerY, string text, Godot.Color ink,
            PillGlyph glyph, TimeSpan? remaining = null, string widthText = null)
        {
            const float glyphBox = 26f; // glyph center stays width-invariant
            // The pill is sized from widthText when one is given. The countdown pill's width then
            // holds still between ticks.
            float width = 28f + (glyph == PillGlyph.None ? 0f : glyphBox) + LeagueArt.Width(UiType.SemiBold, widthText ?? text, 18);
            var rect = new Rect2(x, centerY - 19f, width, 38f);
            CanvasDrawing.DrawRoundedFlatRect(this, rect,
                (ink == RouteStyle.LockedPiece || ink == LeagueArt.UpInk)
                    ? new GFColor(ink, 0.16f) : LeagueArt.Chip, 19f);
            float textX = rect.Position.X + 14f + 8f; // 14px side inset + 8px to the glyph center
            switch (glyph)
            {
                case PillGlyph.Clock:
                {
                    var c = new Vector2(textX, centerY);
                    const float r = 8.5f;
                    DrawClockGlyph(c, r, remaining ?? TimeSpan.Zero, ink);
                    break;
                }
                case PillGlyph.Up:
                case PillGlyph.Down:
                {
                    var d = glyph == PillGlyph.Up ? -1f : 1f;
                    var c = new Vector2(textX, centerY);
                    DrawLine(c + new Vector2(0, 7 * -d), c + new Vector2(0, 7 * d), ink, 2.4f, true);
                    DrawPolyline(new[] { c + new Vector2(-5, 2 * d), c + new Vector2(0, 7 * d), c + new Vector2(5, 2 * d) },
                        ink, 2.4f, antialiased: true);
                    break;
                }
            }
            LeagueArt.Text(this, UiType.SemiBold, text,
                new Vector2(rect.Position.X + 14f + (glyph == PillGlyph.None ? 0f : glyphBox), centerY),
                18, ink);
            return rect.End.X;
        }

        /// <summary>The countdown pill's clock: an hours hand (the 12-hour dial — the cycle can
        /// run past a day) and a minutes hand, pivoting from the center.</summary>
        private void DrawClockGlyph(Godot.Vector2 center, float radius, TimeSpan remaining, GFColor tint)
        {
            DrawArc(center, radius, 0f, Mathf.Tau, 24, tint, 2f, true);
            // Hours wrap on a 12-hour dial. Example: 30 hours left places the hand at 6.
            var hourAngle = (float)(remaining.TotalHours % 12) / 12f * Mathf.Tau - Mathf.Pi / 2f;
            DrawLine(center, center + new Vector2(Mathf.Cos(hourAngle), Mathf.Sin(hourAngle)) * radius * 0.5f,
                tint, 2.4f, true);
            var minuteAngle = remaining.Minutes / 60f * Mathf.Tau - Mathf.Pi / 2f;
            DrawLine(center, center + new Vector2(Mathf.Cos(minuteAngle), Mathf.Sin(minuteAngle)) * radius * 0.78f,
                tint, 1.8f, true);
            DrawCircle(center, 1.6f, tint, true, -1f, true);
        }

        private void DrawHalvingChip()
        {
            var rect = ChipRect();
            var accent = RouteStyle.AccentOrange;
            CanvasDrawing.DrawRoundedFlatRect(this, rect.Grow(1.5f), new GFColor(accent, 0.35f), 24f);
            CanvasDrawing.DrawRoundedFlatRect(this, rect, RouteStyle.PanelInset, 22f);
            CanvasDrawing.DrawRoundedFlatRect(this, rect, new GFColor(accent, 0.08f), 22f);
            float mid = rect.GetCenter().Y;
            Icons.Draw(this, "currency-bitcoin", new Vector2(rect.Position.X + 38f, mid), 36f, accent);
            var state = HalvingClient.Current;
            float textY = state != null ? mid - 12f : mid;
            string counter = state != null ? HalvingClient.CounterText(state) + " ›" : "›";
            float rightEdge = rect.End.X - 20f;
            LeagueArt.TextRight(this, UiType.SemiBold, counter,
                rightEdge, textY, 18, RouteStyle.TitleWarm);
            var (left, right) = ChipTextSpan(rect, state);
            var (text, size) = FitHalvingChip(state, right - left, _layoutScale);
            // bold lead in the accent, the rest after " · " in medium body ink
            int split = text.IndexOf(" · ", StringComparison.Ordinal);
            if (split > 0)
            {
                var lead = text.Substring(0, split);
                LeagueArt.Text(this, UiType.Bold, lead, new Vector2(left, textY), size, accent);
                LeagueArt.Text(this, UiType.Medium, text.Substring(split),
                    new Vector2(left + LeagueArt.Width(UiType.Bold, lead, size), textY),
                    size, RouteStyle.TextDark);
            }
            else
            {
                LeagueArt.Text(this, UiType.Bold, text, new Vector2(left, textY), size, accent);
            }
            if (state == null) return;
            var bar = new Rect2(left, mid + 12f, rightEdge - left, 8f);
            CanvasDrawing.DrawRoundedFlatRect(this, bar, LeagueArt.Chip, 4f);
            // Era progress is clears divided by the interval, clamped to 0–1. The final era shows
            // full.
            float fill = state.Final ? 1f : Mathf.Clamp((float)state.ClearsIntoEra / state.Interval, 0f, 1f);
            if (fill > 0f)
                CanvasDrawing.DrawRoundedFlatRect(this,
                    new Rect2(bar.Position, new Vector2(Mathf.Max(8f, bar.Size.X * fill), bar.Size.Y)), accent, 4f);
        }

        private void DrawCta()
        {
            var rect = CtaRect();
            CanvasDrawing.DrawPrimaryButton(this, rect, CtaLabel, _ctaPressed, false, _showLast);
        }
    }
}
