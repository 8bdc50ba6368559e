/*
 * Runs a daily-reward popup as one full-screen Control that paints the whole card in _Draw. Two
 * borderless Buttons sit over the close and claim areas, and the same rect methods place them,
 * draw the card and hit-test taps, so both always agree. _Ready fixes online or offline mode once,
 * starts a state refresh whose callback clears _loading, and ducks music in royal seasons.
 * _Process advances the shared clocks (_time, _burstT, the per-tile _nudgeT) that the draw code
 * reads, and stops redraws while another view covers the modal. A nested AuraLayer paints the
 * backdrop, and a nested RoyalVoice plays the voice clips; on dismissal it moves to the scene root
 * so its current clip can finish.
 */
using System;
using System.Collections.Generic;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI
{
    /// The 7-day daily reward modal: a centered cream card over a fading-in aura backdrop
    /// (plus the animated royal board in royal seasons). Online it shows the header with the
    /// total days, the milestone track, six day cells plus the wide day-7 tile, and the claim
    /// button; offline it shows a short note with an Okay button. The state is refreshed once
    /// on open. A successful claim plays the season's claim sound and a coin burst, and a status
    /// line reads "Day X · +N coins collected" (with the milestone bonus when there is one).
    /// In royal seasons the music ducks behind the modal and "Royal Climb" plays a random voice
    /// clip; milestone pieces sway, float and breathe, and future day tiles nudge when tapped.
    public partial class DailyQuiverModal : Control
    {
        /// <summary>
        /// Layout values below are pixels in the modal's own space; those marked Top or Baseline
        /// are offsets from the card's top edge, so the title baseline lands at 120 + 56 = 176.
        /// </summary>
        private const float MaxCardWidth = 648f;
        private const float SideMargin = 24f;
        private const float CardTop = 120f;
        private const float BackdropCenterY = 380f;
        private const float CardRadius = 32f;
        private const float InsetX = 22f;
        private const float CloseBtnSize = 44f;
        /// <summary>
        /// Each header line is drawn left-aligned at InsetX. The Royal Climb label shares the
        /// TotalDaysBaseline row, right-aligned.
        /// </summary>
        private const float TitleBaseline = 56f;
        private const float SubtitleBaseline = 90f;
        private const float TotalDaysBaseline = 120f;
        /// <summary>
        /// The track line sits at TrackTop + TrackLineY = 166 below the card top. Milestone labels
        /// start under the dot at 166 + 17 + 4 = 187.
        /// </summary>
        private const float TrackTop = 140f;
        private const float TrackHeight = 80f;
        private const float TrackLineY = 26f;
        private const float TrackDotR = 17f;
        private const float KingDotR = 19f;
        private const float RankGlyphScale = 1.5f;
        private const float LockedPieceAlpha = 0.6f;
        private const float PieceSize = 62f;
        /// <summary>
        /// The grid takes two rows of three cells, then the wide day-7 tile: 234 + 2 × (134 + 10) +
        /// 112 = 634, which is GridBottom.
        /// </summary>
        private const float GridTop = 234f;
        private const float CellGap = 10f;
        /// <summary>
        /// CellRect turns a day into a column with index % 3 and a row with index / 3, so days 1–3
        /// fill the first row and 4–6 the second.
        /// </summary>
        private const int GridColumns = 3;
        private const float CellRowHeight = 134f;
        private const float Day7Height = 112f;
        private const float Day7PillMargin = 24f;
        private const float Day7HeroSize = 88f;
        private const float MedallionRim = 2f;
        private const float Day7TextX = 116f;  // CSS left:116, text left

        // The day-7 hero art: both options stay in; flip the const to switch.
        internal const Day7Art DefaultHeroArt = Day7Art.FluentCrown;
        internal const BadgeStyle DefaultBadgeStyle = BadgeStyle.CreamHairline;

        // Test-only art preview: null = the shipped const; wins over the const while set.
        internal static Day7Art? HeroArtOverride;
        internal static BadgeStyle? BadgeStyleOverride;

        // Cell-icon piece preview (test-only): null = the shipped const. Drives every
        // cell/track piece.
        internal const Icons.PieceSet DefaultPieceSet = Icons.PieceSet.Tabler;
        internal static Icons.PieceSet? PieceSetOverride;

        /// <summary>
        /// Each getter returns the static override when it is set, so setting one changes every
        /// later draw of every modal until it is set back to null.
        /// </summary>
        internal static Icons.PieceSet Pieces { get { return PieceSetOverride ?? DefaultPieceSet; } }

        internal static Day7Art HeroArt { get { return HeroArtOverride ?? DefaultHeroArt; } }

        internal static BadgeStyle Badge { get { return BadgeStyleOverride ?? DefaultBadgeStyle; } }

        // The crown art for the day-7 hero, loaded once on first draw.
        private const string CrownPath = "res://assets/ui/crown-3d.png";
        /// <summary>
        /// Static, so every instance shares one loaded texture. A failed load leaves it null, so
        /// the next draw tries to load it again.
        /// </summary>
        private static Texture2D _crownTexture;
        private const float ButtonGapAfterGrid = 20f;
        private const float ButtonHeight = 92f;
        private const float StatusGap = 14f;
        private const float StatusHeight = 28f;
        internal const float CardPadBottom = 28f;
        /// <summary>
        /// _Process ramps Modulate alpha from 0 to 1 over this many seconds of _time. Taps are
        /// ignored until the ramp ends.
        /// </summary>
        private const float FadeSec = 0.25f;
        /// <summary>
        /// The coin burst runs while _burstT is in [0, 0.9), and DrawCoinBurst maps that time onto
        /// 0..1.
        /// </summary>
        private const float BurstSec = 0.9f;

        private double _burstT = -1d;                // < 0 = no active burst
        /// <summary>
        /// Empty until a successful claim. Its length also decides whether CardHeight reserves the
        /// status row, so the card grows by 14 + 28 = 42 px after a claim.
        /// </summary>
        private string _resultLine = "";

        /// <summary>
        /// Read once when the modal is built, so every draw and sound in one session uses the same
        /// season.
        /// </summary>
        private readonly QuiverSeason _season = QuiverSeasons.Active;
        private readonly Random _voiceRng = new Random();
        /// <summary>
        /// Both arrays are sized 8 so cycle days 1–7 index them directly. Slot 0 is never read,
        /// because the _Process loop, OnDayPressed and NudgeOffset only see days 1–7.
        /// </summary>
        private readonly ulong[] _lockedFeedbackAt = new ulong[8]; // per cycle day; 0 = never
        private readonly float[] _nudgeT = { -1f, -1f, -1f, -1f, -1f, -1f, -1f, -1f }; // per-tile nudge remaining (-1 = off)

        /// <summary>
        /// Set once in _Ready and never changed, so a modal opened offline stays on the offline
        /// note even if the connection returns.
        /// </summary>
        private bool _online;
        /// <summary>
        /// True only while the client has no known state. The refresh callback clears it, and taps
        /// on day tiles and the claim button are ignored until then.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Guards against a second claim while one is in flight. Both the claim callback and the
        /// not-started path clear it.
        /// </summary>
        private bool _claiming;
        /// <summary>
        /// Seconds since the modal entered the tree. It drives the fade, the aura, every ambient
        /// motion call and the coin spin.
        /// </summary>
        private double _time;
        private bool _fadeDone;
        private Button _closeButton;
        private Button _claimButton;
        /// <summary>
        /// Passed to ModalKeys.IsCancel with each unhandled key event.
        /// </summary>
        private ulong _openedAt;
        private AuraLayer _aura;
        private AnimatedBackdrop _backdrop;
        /// <summary>
        /// Cached once per frame in _Process, so RequestRedraw and the backdrop visibility use the
        /// same answer.
        /// </summary>
        private bool _covered;

        // Motion seeds: milestones 40+index, day tiles 60+day (the day-7 hero included).
        internal const int MilestoneSeed = 40;
        private const int DayTileSeed = 60;
        /// <summary>
        /// These scale the motion amplitude. Reached milestones move at 1 and future ones at 0.55.
        /// Tile pieces use 0.5 × that, which is 0.5 for today or claimed days and 0.275 for future
        /// ones.
        /// </summary>
        private const float ReachedMotion = 1f;
        private const float FutureMotion = 0.55f;
        private const float TileMotion = 0.5f;
        private const float GlintAlpha = 0.4f;
        private const float BoardStrength = 0.7f;
        // Rook rings: full strength for reached Rook dots; future Rook dots breathe at a fraction.
        private const float RookRingAlpha = 0.14f;
        private const float RookRingAlphaFuture = 0.06f;

        // Music ducks behind this modal in royal seasons, like Settings/Credits.
        private bool _musicDucked;

        // Royal Climb: the bundled voice clips, played through the ducked-voice player.
        private RoyalVoice _voice;
        /// <summary>
        /// Null until the first clip plays. PickRoyalClimbSound removes this clip from the pool
        /// when another one is available.
        /// </summary>
        private string _lastVoiceClip;

        internal static readonly string[] RoyalClimbSounds =
            { "royal_climb_1", "royal_climb_2", "royal_climb_3" };

        // Locked-tile tap nudge: a short damped shake.
        private const float NudgeSec = 0.15f;
        /// <summary>
        /// Peak sideways shift of a nudged tile in pixels. NudgeOffset damps it to zero over
        /// NudgeSec.
        /// </summary>
        private const float NudgePx = 3f;

        // The daily auto-show guard: at most once per game day, across launches.
        private const string AutoShownPath = "user://daily_quiver_autoshown.txt";
        /// <summary>
        /// Static and null until the first TryMarkAutoShown reads the file. After that, the
        /// in-memory value answers every later check in the process.
        /// </summary>
        private static string _autoShownDay;

        // Offline card sizing: text state only.
        private const float OfflineCardHeight = 320f;
        private const float BadgeHeight = 30f;      // CSS badge height 30px
        private const float BadgePadX = 16f;        // CSS 0 16px
        // CSS letter-spacing .05em at the pill's 13px size. The text is drawn one glyph at a
        // time, so the tracking lives in DrawTracked.
        private const float BadgeTracking = 1.8f;

        // The drawn-queen hero art, rasterized through Icons.SvgTexture.
        internal const string QueenSvg =
            "<svg xmlns='http://www.w3.org/2000/svg' width='100' height='100' viewBox='0 0 100 100'>"
            + "<defs><linearGradient id='g' x1='0.1' y1='0' x2='0.9' y2='1'>"
            + "<stop offset='0' stop-color='#FBEBB4'/><stop offset='0.42' stop-color='#E4BB54'/>"
            + "<stop offset='1' stop-color='#A67A2C'/></linearGradient>"
            + "<linearGradient id='b' x1='0' y1='0' x2='0' y2='1'>"
            + "<stop offset='0' stop-color='#F0CB6E'/><stop offset='1' stop-color='#94681F'/></linearGradient></defs>"
            + "<g stroke='#8A5E17' stroke-width='1.3' stroke-linejoin='round'>"
            + "<path fill='url(#g)' d='M27 78 L9 34 L22 54 L30 22 L40 50 L50 15 L60 50 L70 22 L78 54 L91 34 L73 78 Z'/>"
            + "<circle cx='9' cy='30.5' r='4.6' fill='url(#g)'/><circle cx='30' cy='18.5' r='4.6' fill='url(#g)'/>"
            + "<circle cx='50' cy='10.5' r='5.6' fill='url(#g)'/><circle cx='70' cy='18.5' r='4.6' fill='url(#g)'/>"
            + "<circle cx='91' cy='30.5' r='4.6' fill='url(#g)'/>"
            + "<rect x='24' y='77' width='52' height='9' rx='3.5' fill='url(#b)'/>"
            + "<path fill='url(#b)' d='M17 95 L17 91 Q17 87 21 87 L79 87 Q83 87 83 91 L83 95 Z'/></g>"
            + "<path fill='#FFFFFF' fill-opacity='0.22' d='M27 76 L11 35 L22 53 L30 24 L40 49 L45 30 L43 76 Z'/></svg>";

        /// <summary>
        /// Drawn centered and wrapped to the card width minus both insets by DrawOfflineCard.
        /// </summary>
        internal const string OfflineBody =
            "Online only. Connect to claim today's reward — nothing is lost by waiting, your total days keep counting from wherever you left off.";

        /// <summary>
        /// Falls back to 720 while the control has no size yet, so rect math before the first
        /// layout still produces a usable card.
        /// </summary>
        private float ViewWidth { get { return Size.X > 0f ? Size.X : 720f; } }

        /// <summary>
        /// 648 on any view at least 696 px wide. Narrower views keep the 24 px side margins, so a
        /// 600 px view gives a 552 px card.
        /// </summary>
        internal float CardWidth { get { return Mathf.Min(MaxCardWidth, ViewWidth - SideMargin * 2f); } }

        /// <summary>
        /// Centers the card horizontally. On a 720 px view that is (720 − 648) / 2 = 36.
        /// </summary>
        private float CardX { get { return (ViewWidth - CardWidth) / 2f; } }

        /// <summary>
        /// Three equal columns inside the insets, with two gaps between them. A 648 px card gives
        /// (648 − 44 − 20) / 3 ≈ 194.7 px per cell.
        /// </summary>
        private float CellWidth { get { return ((CardWidth - 2f * InsetX) - CellGap * (GridColumns - 1)) / GridColumns; } }

        /// <summary>
        /// Counts only the RequestRedraw calls that got past the hidden/covered guard, not direct
        /// QueueRedraw calls.
        /// </summary>
        internal int RedrawRequests { get; private set; }

        internal AnimatedBackdrop BackdropForTest { get { return _backdrop; } }

        internal double MotionTime { get { return _time; } }

        /// <summary>
        /// Order matters here: _online must be set before PlaceButtons, which reads it to choose
        /// the claim-and-close layout or the single Okay layout.
        /// </summary>
        public override void _Ready()
        {
            Name = "DailyQuiverModal";
            _openedAt = ModalKeys.Now();
            SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            // The full-rect control stops every click the child buttons do not take, so taps
            // outside the card reach _GuiInput and dismiss instead of falling through.
            MouseFilter = MouseFilterEnum.Stop;
            TextureFilter = TextureFilterEnum.LinearWithMipmaps;
            // The aura first; the royal board draws behind the parent.
            _aura = new AuraLayer { Name = "Aura" };
            AddChild(_aura);
            if (_season.Royal)
            {
                _backdrop = new AnimatedBackdrop
                {
                    Name = "Backdrop",
                    Mode = AnimatedBackdrop.BackdropMode.RoyalBoard,
                    Strength = BoardStrength,
                    ShowBehindParent = true,
                };
                AddChild(_backdrop);
            }
            // Paired with ShowFixedWordmark in Dismiss. Removing the modal any other way skips the
            // show call.
            SceneTransition.Instance.HideFixedWordmark(this);

            _closeButton = MakeInvisibleButton("CloseBtn");
            _closeButton.Pressed += Dismiss;
            _claimButton = MakeInvisibleButton("ClaimBtn");
            _claimButton.Pressed += OnClaimPressed;

            // Without a connection the modal simply opens on the offline note.
            _online = DailyQuiverClient.IsOnline;
            // CardX depends on the current Size, so the buttons are moved on every resize to stay
            // over their drawn areas.
            Resized += PlaceButtons;
            PlaceButtons();

            if (_online)
            {
                // A state the client already knows is drawn at once while the refresh runs. Only
                // an unknown state shows the Loading placeholder.
                _loading = !DailyQuiverClient.StateKnown;
                // The callback ignores its success flag and always leaves loading. The
                // IsInstanceValid check covers a modal freed before the refresh answers.
                DailyQuiverClient.RefreshState(delegate(bool _)
                {
                    if (!GodotObject.IsInstanceValid(this)) return;
                    _loading = false;
                    QueueRedraw();
                });
            }
            // With reduced motion there is no fade. Modulate keeps its default opaque value and
            // taps work at once.
            if (MotionSettings.ReducedMotion) _fadeDone = true;
            if (_season.Royal)
            {
                // Undone in _ExitTree, which runs however the modal leaves the tree.
                MusicPlayer.Instance?.SetModalDucking(true);
                _musicDucked = true;
                PlayRoyalClimb(); // the opening clip plays right away
            }
            QueueRedraw();
        }

        public override void _ExitTree()
        {
            // Runs on any removal, not only Dismiss, so the music never stays ducked after the
            // modal is gone.
            if (!_musicDucked) return;
            _musicDucked = false;
            MusicPlayer.Instance?.SetModalDucking(false);
        }

        private void Dismiss()
        {
            HapticFeedback.Selection();
            AudioManager.Instance?.PlaySfx("ui_open");
            SceneTransition.Instance.ShowFixedWordmark();
            // Called before QueueFree, because freeing this node would also free the child player.
            // FinishAndFree moves it to the scene root first when a clip is still playing.
            _voice?.FinishAndFree(); // the clip plays out, then the player frees itself
            QueueFree();
        }

        public override void _UnhandledKeyInput(InputEvent @event)
        {
            // On a cancel key the input is marked handled so no other node reacts to the same
            // press.
            if (ModalKeys.IsCancel(@event, _openedAt))
            {
                Dismiss();
                GetViewport().SetInputAsHandled();
            }
        }

        public override void _GuiInput(InputEvent @event)
        {
            // Only left-button presses count. The close and claim Buttons are Controls that stop
            // their own clicks, so presses on them do not arrive here.
            if (!(@event is InputEventMouseButton button) || !button.Pressed || button.ButtonIndex != MouseButton.Left)
                return;
            if (!_fadeDone) return; // don't cut the fade short
            // The Royal Climb rect lies inside the card, so it is tested before the day tiles and
            // the inert-card check, which would otherwise swallow the tap.
            if (_online && _season.Royal && RoyalClimbRect().HasPoint(button.Position))
            {
                PlayRoyalClimb();
                return;
            }
            // Day tiles answer a tap (future ones with the locked knock); the rest of the
            // card is inert, and a tap outside it dismisses.
            if (_online && !_loading && DayAt(button.Position) is int tapped)
            {
                OnDayPressed(tapped, Godot.Time.GetTicksMsec());
                return;
            }
            if (CardRect().HasPoint(button.Position)) return; // inert inside the card
            Dismiss();
        }

        // A random Royal Climb clip, never the last one played while another is available;
        // null when every clip is missing.
        internal static string PickRoyalClimbSound(Random rng, string last,
            Func<string, bool> unavailable = null)
        {
            // Builds the pool of clips not reported unavailable, then drops the last clip only
            // when two or more remain. With last = royal_climb_2 and all three available, the pick
            // comes from clips 1 and 3; with only clip 2 available, clip 2 repeats. A null or
            // absent last leaves the pool unchanged.
            var pool = new List<string>();
            foreach (var c in RoyalClimbSounds)
                if (unavailable == null || !unavailable(c)) pool.Add(c);
            if (pool.Count == 0) return null;
            if (pool.Count > 1) pool.Remove(last);
            return pool[rng.Next(pool.Count)];
        }

        // Test-only: the ducked-voice player (voice tests).
        internal RoyalVoice VoiceForTest { get { return _voice; } }

        // Royal Climb: one random clip, never twice running, through the lazily created
        // ducked player.
        internal void PlayRoyalClimb()
        {
            // With SFX off, nothing happens and no player is created.
            if (!UserSettings.Instance.SfxEnabled) return;
            if (_voice == null)
            {
                _voice = new RoyalVoice { Name = "RoyalVoice" };
                AddChild(_voice);
            }
            // A clip that fails to load is marked missing, so the next pick skips it.
            string pick;
            // Each failed Load adds that clip to RoyalVoice's missing set, so the next pick
            // excludes it. The loop therefore ends after at most three failures, when the pick
            // returns null.
            do pick = PickRoyalClimbSound(_voiceRng, _lastVoiceClip, RoyalVoice.IsMissing);
            while (pick != null && RoyalVoice.Load(pick) == null);
            if (pick == null) return; // the whole bank is missing: silence
            _lastVoiceClip = pick;
            // If a clip is already playing, PlayClip fades it out and starts this one instead of
            // overlapping.
            _voice.PlayClip(pick);
        }

        // The Royal Climb label's tap area: right-aligned on the total-days row, padded past
        // the glyphs.
        internal Rect2 RoyalClimbRect()
        {
            // Measures "Royal Climb" with the same font and size as DrawHeader, so the tap area
            // follows the drawn label. It extends 12 px past each side, from the baseline minus
            // the font size minus 6 down to the baseline plus 8.
            var c = CardRect();
            var size = UiType.SemiBold.GetStringSize("Royal Climb", HorizontalAlignment.Left, -1f, UiType.Body);
            return new Rect2(c.End.X - InsetX - size.X - 12f, c.Position.Y + TotalDaysBaseline - UiType.Body - 6f,
                size.X + 24f, UiType.Body + 6f + 8f);
        }

        private int? DayAt(Vector2 pos)
        {
            // Tests days 1–6 against their cells, then the wide day-7 tile, using the un-nudged
            // rects. It returns null for any point outside all seven.
            for (int day = 1; day <= 6; day++)
                if (CellRect(day).HasPoint(pos)) return day;
            return Day7Rect().HasPoint(pos) ? 7 : (int?)null;
        }

        // A tap on a future tile knocks (rate-limited per tile) and nudges the tile.
        internal bool OnDayPressed(int cycleDay, ulong nowMsec)
        {
            // Only future days react, and the method returns true only when the knock fires. A
            // repeat tap within 120 ms of the last knock on the same tile is dropped: a knock at
            // 1000 ms blocks 1100 but allows 1130. A stored 0 means no earlier knock, so the first
            // tap always passes.
            if (StateFor(cycleDay) != CellState.Future) return false;
            if (_lockedFeedbackAt[cycleDay] != 0 && nowMsec - _lockedFeedbackAt[cycleDay] < 120) return false;
            _lockedFeedbackAt[cycleDay] = nowMsec;
            LockedFeedback.Knock();
            // Restarts the shake from zero even if one is already running on this tile.
            if (!MotionSettings.ReducedMotion) _nudgeT[cycleDay] = 0f;
            return true;
        }

        /// <summary>
        /// One full sine period, damped linearly to zero over NudgeSec. At t = 0.0375 s, p = 0.25
        /// and the offset is 3 × 1 × 0.75 = 2.25 px; at p = 0.5 it is 0; at p = 0.75 it is −0.75
        /// px.
        /// </summary>
        private float NudgeOffset(int cycleDay)
        {
            float t = _nudgeT[cycleDay];
            if (t < 0f) return 0f;
            float p = t / NudgeSec;
            return NudgePx * Mathf.Sin(p * Mathf.Tau) * (1f - p);
        }

        private void OnClaimPressed()
        {
            // Returns early while a claim is in flight, offline, loading or already claimed today,
            // so repeated button presses start at most one request.
            if (_claiming || !_online || _loading || DailyQuiverClient.ClaimedToday) return;
            _claiming = true;
            HapticFeedback.Selection();
            bool started = DailyQuiverClient.Claim(result =>
            {
                // Cleared before the validity check, so the flag is released however the callback
                // ends.
                _claiming = false;
                if (!GodotObject.IsInstanceValid(this)) return;
                // Transport failure: the toast is the only feedback, and the button becomes
                // actionable again because _claiming is false.
                if (!result.Ok)
                {
                    InfoToast.Show("Couldn't reach the server — try again", "");
                    return;
                }
                // A refusal (another device took today's claim): the day now reads as claimed,
                // with its countdown, and no gain is announced.
                if (!result.Claimed)
                {
                    QueueRedraw();
                    return;
                }
                // The claim sound is chosen from the season and the new total days, with
                // SfxFileExists as the availability check.
                AudioManager.Instance?.PlaySfx(QuiverSeasons.ClaimSfxFor(_season, result.TotalDays, QuiverSeasons.SfxFileExists));
                _resultLine = BuildResultLine(result.DayInCycle, result.Coins, result.MilestoneBonus);
                // Setting the burst to 0 starts it; _Process advances it and ends it after 0.9 s.
                if (!MotionSettings.ReducedMotion) _burstT = 0d;
                QueueRedraw();
            });
            // When Claim reports it did not start, the in-flight flag is released here and a toast
            // explains why.
            if (!started)
            {
                _claiming = false;
                InfoToast.Show("Spending needs a connection", "");
            }
        }

        /// <summary>
        /// A bonus of zero or less is treated as none. (3, 50, 0) gives "Day 3 · +50 coins
        /// collected"; (7, 200, 100) adds " · +100 milestone bonus!".
        /// </summary>
        internal static string BuildResultLine(int day, int coins, int milestoneBonus)
        {
            if (milestoneBonus <= 0)
                return $"Day {day} · +{coins} coins collected";
            return $"Day {day} · +{coins} coins collected · +{milestoneBonus} milestone bonus!";
        }

        /// <summary>
        /// Under the headless display server the auto-show mark is kept in memory only; the file is
        /// never read or written.
        /// </summary>
        private static bool DiskIoEnabled { get { return DisplayServer.GetName() != "headless"; } }

        /// <summary>
        /// The key comes from the current UTC time through GameDay and is compared as a plain
        /// string with the stored day.
        /// </summary>
        internal static string TodayGameDay()
        {
            return GameDay.Key(GameDay.Today(DateTime.UtcNow));
        }

        // Takes today's one auto-show: only online with a known, unclaimed state, and at most
        // once per game day (persisted across launches unless headless).
        internal static bool TryMarkAutoShown(string day)
        {
            // The client checks come first, so a day where the modal may not auto-show does not
            // use up that day's one show.
            if (!DailyQuiverClient.IsOnline || !DailyQuiverClient.StateKnown || DailyQuiverClient.ClaimedToday)
                return false;
            // The file is read at most once per process; a missing or unreadable file counts as
            // "no day shown yet".
            if (_autoShownDay == null) _autoShownDay = LoadAutoShownDay();
            if (_autoShownDay == day) return false;
            _autoShownDay = day;
            // The in-memory mark is set even when the write fails, so within this process the same
            // day still shows only once.
            if (DiskIoEnabled) SaveAutoShownDay(day);
            return true;
        }

        internal static void ResetAutoShownForTest()
        {
            // Set to "" rather than null, so the next TryMarkAutoShown treats the value as loaded
            // and skips the disk read.
            _autoShownDay = "";
        }

        private static string LoadAutoShownDay()
        {
            // Trim drops surrounding whitespace and line breaks, so a hand-edited file with a
            // trailing newline still matches the day key.
            if (!DiskIoEnabled || !FileAccess.FileExists(AutoShownPath)) return "";
            using (var file = FileAccess.Open(AutoShownPath, FileAccess.ModeFlags.Read))
            {
                if (file == null)
                {
                    GD.PushWarning($"DailyQuiverModal: {AutoShownPath} can't be opened ({FileAccess.GetOpenError()}); the pop-up may show again today");
                    return "";
                }
                return file.GetAsText().Trim();
            }
        }

        private static void SaveAutoShownDay(string day)
        {
            // Write mode truncates the file, so it only ever holds the most recent day key.
            using (var file = FileAccess.Open(AutoShownPath, FileAccess.ModeFlags.Write))
            {
                if (file == null)
                {
                    GD.PushWarning($"DailyQuiverModal: can't write {AutoShownPath} ({FileAccess.GetOpenError()}); the pop-up may show again next launch");
                    return;
                }
                file.StoreString(day);
            }
        }

        internal Rect2 CardRect()
        {
            // The online height depends on _resultLine, so this rect, and everything built from
            // it, grows once a claim succeeds.
            return new Rect2(CardX, CardTop, CardWidth, _online ? CardHeight() : OfflineCardHeight);
        }

        private float CardHeight()
        {
            // 634 + 20 + 92 + 28 = 774 px before a claim, and 816 px once the status line adds its
            // 42 px.
            return GridBottom() + ButtonGapAfterGrid + ButtonHeight
                + (_resultLine.Length > 0 ? StatusGap + StatusHeight : 0f) + CardPadBottom;
        }

        private float GridBottom()
        {
            return GridTop + 2f * (CellRowHeight + CellGap) + Day7Height;
        }

        private Rect2 ClaimButtonRect()
        {
            // Sits 20 px under the grid, at 120 + 634 + 20 = 774 in view space. The status line is
            // drawn below it, so growing the card never moves the button.
            return new Rect2(CardX + InsetX, CardTop + GridBottom() + ButtonGapAfterGrid, CardWidth - 2f * InsetX, ButtonHeight);
        }

        private Rect2 CloseButtonRect()
        {
            // A 44 px square placed 20 px in from the card's top and right edges. DrawCloseButton
            // draws a circle at its center.
            return new Rect2(CardX + CardWidth - CloseBtnSize - 20f, CardTop + 20f, CloseBtnSize, CloseBtnSize);
        }

        internal Rect2 CellRect(int cycleDay)
        {
            // Valid for days 1–6. Day 5 is index 4, column 1 and row 1, so x = CardX + 22 + 194.7
            // + 10 and y = 120 + 234 + 144 = 498 on a 720 px view. Day 7 uses Day7Rect instead.
            int index = cycleDay - 1;
            int column = index % GridColumns;
            int row = index / GridColumns;
            float x = CardX + InsetX + column * (CellWidth + CellGap);
            float y = CardTop + GridTop + row * (CellRowHeight + CellGap);
            return new Rect2(x, y, CellWidth, CellRowHeight);
        }

        private Rect2 Day7Rect()
        {
            // Spans the full inner width directly under the two rows, at card offset 234 + 288 =
            // 522.
            return new Rect2(CardX + InsetX, CardTop + GridTop + 2f * (CellRowHeight + CellGap), CardWidth - 2f * InsetX, Day7Height);
        }

        private Rect2 OfflineOkayRect()
        {
            var card = OfflineCardRect();
            // A 96 px button ending 24 px above the card bottom. In the 320 px offline card it
            // spans card offsets 200 to 296.
            return new Rect2(card.Position.X + InsetX, card.Position.Y + card.Size.Y - 96f - 24f, card.Size.X - 2f * InsetX, 96f);
        }

        private Rect2 OfflineCardRect()
        {
            return new Rect2(CardX, CardTop, CardWidth, OfflineCardHeight);
        }

        /// <summary>
        /// Offline, the close button moves onto the Okay rect and the claim button is hidden, so
        /// one Button serves both dismiss paths.
        /// </summary>
        private void PlaceButtons()
        {
            if (_online)
            {
                var close = CloseButtonRect();
                _closeButton.Position = close.Position;
                _closeButton.Size = close.Size;
                var claim = ClaimButtonRect();
                _claimButton.Position = claim.Position;
                _claimButton.Size = claim.Size;
                _claimButton.Visible = true;
            }
            else
            {
                var okay = OfflineOkayRect();
                _closeButton.Position = okay.Position;
                _closeButton.Size = okay.Size;
                _claimButton.Visible = false;
            }
            QueueRedraw();
        }

        /// <summary>
        /// Empty style boxes for the normal, hover, pressed and focus states, with no text, leave
        /// the Button drawing nothing of its own while still handling clicks; the visuals come from
        /// _Draw.
        /// </summary>
        private Button MakeInvisibleButton(string name)
        {
            var button = new Button { Name = name };
            var empty = new StyleBoxEmpty();
            button.AddThemeStyleboxOverride("normal", empty);
            button.AddThemeStyleboxOverride("hover", empty);
            button.AddThemeStyleboxOverride("pressed", empty);
            button.AddThemeStyleboxOverride("focus", empty);
            AddChild(button);
            return button;
        }

        /// <summary>
        /// Coverage is computed first so this frame's redraw guard uses it. Timers advance even
        /// while covered, so animations resume at the right phase.
        /// </summary>
        public override void _Process(double delta)
        {
            _time += delta;
            _covered = IsCovered();
            if (_backdrop != null) _backdrop.Visible = !_covered;
            if (_burstT >= 0d)
            {
                _burstT += delta;
                if (_burstT >= BurstSec) _burstT = -1d;
            }
            // Each active nudge runs for NudgeSec and then returns to −1.
            for (int day = 1; day < _nudgeT.Length; day++)
            {
                if (_nudgeT[day] < 0f) continue;
                _nudgeT[day] += (float)delta;
                if (_nudgeT[day] >= NudgeSec) _nudgeT[day] = -1f;
            }
            if (!_fadeDone)
            {
                // At _time 0.1 s the alpha is 0.4. While fading, the modal redraws every frame and
                // skips the steady-state rule below.
                float alpha = Mathf.Clamp((float)_time / FadeSec, 0f, 1f);
                Modulate = new Color(1f, 1f, 1f, alpha);
                if (alpha >= 1f) _fadeDone = true;
                RequestRedraw();
                return;
            }
            // After the fade, redraws continue when motion is allowed, while a burst runs, or once
            // today is claimed, so the countdown keeps ticking even under reduced motion.
            if (!MotionSettings.ReducedMotion || _burstT >= 0d || DailyQuiverClient.ClaimedToday)
                RequestRedraw();
        }

        // Covered when a later visible sibling fills (nearly) the whole view: the backdrop
        // hides and redraws stop until it goes away.
        private bool IsCovered()
        {
            // Only siblings after this one are checked. A visible Control counts when both
            // dimensions are non-zero and at least 90% of this modal's size, so a 700 × 1200 panel
            // covers a 720 × 1280 modal.
            var parent = GetParent();
            if (parent == null) return false;
            for (int i = GetIndex() + 1; i < parent.GetChildCount(); i++)
            {
                if (parent.GetChild(i) is Control c && c.Visible
                    && c.Size.X > 0f && c.Size.Y > 0f
                    && c.Size.X >= Size.X * 0.9f && c.Size.Y >= Size.Y * 0.9f)
                    return true;
            }
            return false;
        }

        private void RequestRedraw()
        {
            // Skipped while hidden or covered. With reduced motion the aura's time is never
            // advanced, so it keeps drawing at time 0.
            if (!IsVisibleInTree() || _covered) return;
            RedrawRequests++;
            if (!MotionSettings.ReducedMotion)
            {
                _aura.Time = _time;
                _aura.QueueRedraw();
            }
            QueueRedraw();
        }

        /// <summary>
        /// Drawn in layer order: card, header, track and grid, buttons, status line, then the coin
        /// burst above everything.
        /// </summary>
        public override void _Draw()
        {
            if (!_online)
            {
                DrawOfflineCard();
                return;
            }
            var card = CardRect();
            DrawRoundedFlatRect(card, RouteStyle.PanelCream, CardRadius);
            DrawHeader(card);
            // While loading, a placeholder replaces the milestone track and the grid; the header
            // and buttons still draw.
            if (_loading)
            {
                DrawCenteredLabel(new Rect2(card.Position.X, card.Position.Y + GridTop, card.Size.X, CellRowHeight),
                    "Loading…", RouteStyle.TitleWarm, UiType.Heading);
            }
            else
            {
                DrawMilestoneTrack(card);
                DrawGrid();
            }
            DrawCloseButton();
            DrawClaimButton();
            DrawStatusLine();
            if (_burstT >= 0d) DrawCoinBurst();
        }

        /// <summary>
        /// Each line uses a fixed baseline offset from the card top. The Royal Climb text is
        /// right-aligned by its measured width, the same measurement RoyalClimbRect uses for its
        /// tap area.
        /// </summary>
        private void DrawHeader(Rect2 card)
        {
            var title = _season.Title;
            DrawString(UiType.SemiBold, new Vector2(card.Position.X + InsetX, card.Position.Y + TitleBaseline),
                title, HorizontalAlignment.Left, -1f, UiType.Title, RouteStyle.TextDark);
            var subtitle = _season.Subtitle;
            DrawString(UiType.Medium, new Vector2(card.Position.X + InsetX, card.Position.Y + SubtitleBaseline),
                subtitle, HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TitleWarm);
            var total = "Total days · " + DailyQuiverClient.TotalDays;
            DrawString(UiType.SemiBold, new Vector2(card.Position.X + InsetX, card.Position.Y + TotalDaysBaseline),
                total, HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TextDark);
            var royalClimb = "Royal Climb";
            var climbSize = UiType.SemiBold.GetStringSize(royalClimb, HorizontalAlignment.Left, -1f, UiType.Body);
            DrawString(UiType.SemiBold, new Vector2(card.Position.X + card.Size.X - InsetX - climbSize.X,
                    card.Position.Y + TotalDaysBaseline),
                royalClimb, HorizontalAlignment.Left, -1f, UiType.Body, RoyalPalette.GoldText);
        }

        /// <summary>
        /// The cross arms reach 8 px from the center along both diagonals and are drawn
        /// antialiased.
        /// </summary>
        private void DrawCloseButton()
        {
            var center = CloseButtonRect().GetCenter();
            DrawCircle(center, CloseBtnSize / 2f, RouteStyle.PanelInset);
            float arm = 8f;
            DrawLine(center + new Vector2(-arm, -arm), center + new Vector2(arm, arm), RouteStyle.TextDark, 3f, true);
            DrawLine(center + new Vector2(-arm, arm), center + new Vector2(arm, -arm), RouteStyle.TextDark, 3f, true);
        }

        /// <summary>
        /// Dot positions and progress are fractions of the last milestone's day count. With a last
        /// milestone of 100 days and 25 total days, the ahead line covers a quarter of the track.
        /// This needs a non-empty milestone list whose last entry has a positive day count.
        /// </summary>
        private void DrawMilestoneTrack(Rect2 card)
        {
            var milestones = DailyQuiver.Milestones;
            int lastDays = milestones[milestones.Length - 1].Item1;
            int total = DailyQuiverClient.TotalDays;
            // Reaching the last milestone fills the bar and adds a "Legend" label just left of the
            // larger final dot.
            bool legend = total >= lastDays;
            float left = card.Position.X + InsetX;
            float right = card.Position.X + card.Size.X - InsetX;
            float y = card.Position.Y + TrackTop + TrackLineY;
            DrawLine(new Vector2(left, y), new Vector2(right, y), RouteStyle.TrackPale, 4f, true);
            float progress = legend ? 1f : Mathf.Clamp((float)total / lastDays, 0f, 1f);
            DrawLine(new Vector2(left, y), new Vector2(Mathf.Lerp(left, right, progress), y), RouteStyle.TrackAhead, 4f, true);
            for (int i = 0; i < milestones.Length; i++)
            {
                float x = Mathf.Lerp(left, right, (float)milestones[i].Item1 / lastDays);
                bool reached = total >= milestones[i].Item1;
                DrawRankDisc(new Vector2(x, y), i, reached);
                var label = TrackLabelRect(i);
                // DrawMultilineString takes a baseline, so the font ascent is added to the rect's
                // top to put the label's first line inside the rect.
                DrawMultilineString(UiType.Medium,
                    new Vector2(label.Position.X, label.Position.Y + UiType.Medium.GetAscent(UiType.Caption)),
                    TrackLabelText(i), HorizontalAlignment.Center, -1f, UiType.Caption, -1,
                    reached ? RouteStyle.TextDark : RouteStyle.TitleWarm);
            }
            if (legend)
            {
                var size = UiType.SemiBold.GetStringSize("Legend", HorizontalAlignment.Left, -1f, UiType.Caption);
                DrawString(UiType.SemiBold, new Vector2(right - KingDotR - 10f - size.X, y - 8f),
                    "Legend", HorizontalAlignment.Left, -1f, UiType.Caption, RoyalPalette.GoldText);
            }
        }

        /// <summary>
        /// The last milestone is the king: a larger disc, rings and a crown once reached, and a
        /// glint. Outside royal seasons motion is 0, so every piece stays still.
        /// </summary>
        private void DrawRankDisc(Vector2 center, int index, bool reached)
        {
            bool king = index == DailyQuiver.Milestones.Length - 1;
            float radius = king ? KingDotR : TrackDotR;
            Color gold = RoyalPalette.GoldRim;
            int seed = MilestoneSeed + index;
            float motion = reached ? ReachedMotion : FutureMotion;
            string kind = QuiverSeasons.PieceKind(QuiverSeasons.MilestoneIcon(index));
            if (!_season.Royal) motion = 0f;
            // Three rings are drawn outermost first with the same alpha, so overlap makes them
            // brighter toward the disc. A reached king with radius 19 gets rings at 31, 27 and 23
            // px.
            if ((kind == "rook" && _season.Royal) || (king && reached))
            {
                // Base alphas are 0.16 for the king, 0.14 for reached rooks and 0.06 for future
                // rooks, each scaled by BreatheGlow.
                float ringAlpha = king ? 0.16f : reached ? RookRingAlpha : RookRingAlphaFuture;
                ringAlpha *= AmbientMotion.BreatheGlow(_time, seed, motion);
                for (int ring = 3; ring >= 1; ring--)
                    DrawCircle(center, radius + ring * (king ? 4f : 3f), new Color(gold, ringAlpha));
            }
            // The crown's base sits 3 px above the top of the disc.
            if (king && reached) DrawCrown(center + new Vector2(0f, -radius - 3f), gold);
            float lift = kind == "bishop" ? AmbientMotion.Float(_time, seed, motion) : 0f;
            float sway = kind == "knight" ? AmbientMotion.Sway(_time, seed, motion) : 0f;
            // A bishop's lift is applied before the disc is drawn, so disc and piece rise
            // together.
            if (lift != 0f) DrawSetTransform(new Vector2(0f, lift), 0f);
            DrawCircle(center, radius, reached ? gold : RouteStyle.TrackPale);
            float glyph = radius * RankGlyphScale;
            var look = RoyalPalette.PieceLook(reached);
            float alpha = reached ? 1f : LockedPieceAlpha;
            if (sway != 0f)
            {
                // A knight rotates about a point 0.55 radius below the center: 9.35 px for a 17 px
                // dot. The transform moves the origin to the pivot and the piece is drawn at
                // center − pivot, so only the piece tilts.
                var pivot = center + new Vector2(0f, radius * 0.55f);
                DrawSetTransform(pivot, sway);
                Icons.DrawPiece(this, Pieces, kind, center - pivot, glyph, look, alpha);
            }
            else
            {
                Icons.DrawPiece(this, Pieces, kind, center, glyph, look, alpha);
            }
            // Resets the transform so the glint and the next disc are drawn unshifted.
            DrawSetTransform(Vector2.Zero, 0f);
            if (king)
                AmbientMotion.DrawDiscGlint(this, center, radius, _time, seed, motion, Colors.White, GlintAlpha, 5f, 8f);
        }

        /// <summary>
        /// A seven-point polygon 16 px wide and up to 9 px tall, with side points at ±8, inner dips
        /// at ±4 and the middle peak at −9.
        /// </summary>
        private void DrawCrown(Vector2 baseCenter, Color color)
        {
            var b = baseCenter;
            DrawColoredPolygon(new[]
            {
                b + new Vector2(-8f, 0f), b + new Vector2(-8f, -8f), b + new Vector2(-4f, -4f),
                b + new Vector2(0f, -9f), b + new Vector2(4f, -4f), b + new Vector2(8f, -8f),
                b + new Vector2(8f, 0f),
            }, color);
        }

        /// <summary>
        /// Two lines: the milestone's day count, then "+" and its bonus.
        /// </summary>
        private static string TrackLabelText(int index)
        {
            return $"{DailyQuiver.Milestones[index].Item1}\n+{DailyQuiver.Milestones[index].Item2}";
        }

        /// <summary>
        /// The label is centered under its dot, then clamped so it stays inside the insets. A label
        /// for a dot at the right edge is shifted left until its right side meets the inset.
        /// </summary>
        internal Rect2 TrackLabelRect(int index)
        {
            var card = CardRect();
            float left = card.Position.X + InsetX;
            float right = card.End.X - InsetX;
            var milestones = DailyQuiver.Milestones;
            float x = Mathf.Lerp(left, right, (float)milestones[index].Item1 / milestones[milestones.Length - 1].Item1);
            var size = UiType.Medium.GetMultilineStringSize(TrackLabelText(index), HorizontalAlignment.Center, -1f, UiType.Caption);
            return new Rect2(Mathf.Clamp(x - size.X / 2f, left, right - size.X),
                card.Position.Y + TrackTop + TrackLineY + TrackDotR + 4f, size.X, size.Y);
        }

        /// <summary>
        /// With day 4 current and unclaimed, days 1–3 are Claimed, 4 is Today and 5–7 are Future.
        /// Once day 4 is claimed it turns Claimed as well.
        /// </summary>
        private CellState StateFor(int cycleDay)
        {
            int today = DailyQuiverClient.DayInCycle;
            if (cycleDay < today) return CellState.Claimed;
            if (cycleDay > today) return CellState.Future;
            return DailyQuiverClient.ClaimedToday ? CellState.Claimed : CellState.Today;
        }

        /// <summary>
        /// Each tile is drawn under a transform that shifts it by its own nudge offset. The reset
        /// afterwards keeps later drawing unshifted.
        /// </summary>
        private void DrawGrid()
        {
            for (int day = 1; day <= 7; day++)
            {
                DrawSetTransform(new Vector2(NudgeOffset(day), 0f), 0f);
                DrawCell(day == 7 ? Day7Rect() : CellRect(day), day, StateFor(day), day == 7);
            }
            DrawSetTransform(Vector2.Zero, 0f);
        }

        /// <summary>
        /// Today uses the season accent fill, claimed days cream with an inset border, and future
        /// days the inset colour. In royal seasons the wide tile gets a gold border instead.
        /// </summary>
        private void DrawCell(Rect2 rect, int cycleDay, CellState state, bool wide)
        {
            Color fill = state == CellState.Claimed ? RouteStyle.PanelCream
                : state == CellState.Today ? _season.Accent() : RouteStyle.PanelInset;
            var box = new StyleBoxFlat { BgColor = fill };
            if (wide && _season.Royal)
            {
                box.BorderColor = RoyalPalette.GoldRim;
                box.SetBorderWidthAll(2);
            }
            else if (state == CellState.Claimed)
            {
                box.BorderColor = RouteStyle.PanelInset;
                box.SetBorderWidthAll(2);
            }
            box.SetCornerRadiusAll(18);
            DrawStyleBox(box, rect);

            // In royal seasons the ink is picked from the fill by InkOn. Only the Today tile uses
            // it; other states keep the fixed dark and warm text colours.
            Color ink = _season.Royal ? RoyalPalette.InkOn(fill) : RouteStyle.CtaTitle;
            Color textColor = state == CellState.Today ? ink : RouteStyle.TextDark;
            Color mutedColor = state == CellState.Today ? ink : RouteStyle.TitleWarm;
            string label = state == CellState.Today ? "TODAY" : $"DAY {cycleDay}";
            // The coin amount depends on the cycle day and on whether Progress reports grind mode.
            int coins = DailyQuiver.CoinsForCycleDay(cycleDay, Progress.Instance.InGrind);
            if (wide)
            {
                DrawDay7(rect, state, mutedColor, textColor, coins);
                return;
            }

            var labelSize = UiType.Bold.GetStringSize(label, HorizontalAlignment.Center, -1f, UiType.Caption);
            DrawString(UiType.Bold, new Vector2(rect.GetCenter().X - labelSize.X / 2f, rect.Position.Y + 32f),
                label, HorizontalAlignment.Left, -1f, UiType.Caption, mutedColor);
            string amount = $"+{coins}";
            var amountSize = UiType.Bold.GetStringSize(amount, HorizontalAlignment.Center, -1f, UiType.Body);
            float baseline = rect.Position.Y + rect.Size.Y - 16f;
            if (_season.CellIcon != null)
            {
                Color iconColor = state == CellState.Claimed ? _season.Accent()
                    : state == CellState.Today ? ink : _season.Accent2();
                var iconCenter = rect.Position + new Vector2(rect.Size.X / 2f, rect.Size.Y * 0.5f);
                if (_season.Royal)
                {
                    string kind = QuiverSeasons.PieceKind(_season.CellIcon);
                    // DrawSetTransform replaces the whole transform rather than adding to it, so
                    // the nudge offset is repeated here with the lift, and afterwards the
                    // transform goes back to the nudge alone.
                    float lift = AmbientMotion.Float(_time, DayTileSeed + cycleDay,
                        TileMotion * (state == CellState.Future ? FutureMotion : ReachedMotion));
                    DrawSetTransform(new Vector2(NudgeOffset(cycleDay), lift), 0f);
                    if (state == CellState.Today)
                        Icons.DrawPiece(this, Pieces, kind, iconCenter, PieceSize, RoyalPalette.PieceLook(true), 1f);
                    else
                        Icons.DrawPiece(this, Pieces, kind, iconCenter, PieceSize, RoyalPalette.PieceLook(false),
                            state == CellState.Claimed ? 1f : LockedPieceAlpha);
                    DrawSetTransform(new Vector2(NudgeOffset(cycleDay), 0f), 0f);
                }
                else
                {
                    Icons.Draw(this, _season.CellIcon, iconCenter, 44f, iconColor);
                }
                // The row is an 18 px coin, a 6 px gap and the amount, centered as one block; the
                // coin's center sits 9 px into the row.
                float rowWidth = 24f + amountSize.X;
                float rowX = rect.GetCenter().X - rowWidth / 2f;
                CoinIcon.DrawCoin(this, new Vector2(rowX + 9f, baseline - UiType.Body * 0.36f), 18f,
                    MotionSettings.ReducedMotion ? 0d : _time, 1f);
                DrawString(UiType.Bold, new Vector2(rowX + 18f + 6f, baseline),
                    amount, HorizontalAlignment.Left, -1f, UiType.Body, textColor);
            }
            else
            {
                // Without a season cell icon, a larger 34 px coin takes the icon's place just
                // below the cell's middle, and the amount is centered under it.
                var coinCenter = rect.Position + new Vector2(rect.Size.X / 2f, rect.Size.Y * 0.52f);
                CoinIcon.DrawCoin(this, coinCenter, 34f, MotionSettings.ReducedMotion ? 0d : _time, 1f);
                DrawString(UiType.Bold, new Vector2(rect.GetCenter().X - amountSize.X / 2f, baseline),
                    amount, HorizontalAlignment.Left, -1f, UiType.Body, textColor);
            }
            // The check goes near the top-right corner, InsetX in from the right edge and 18 px
            // down.
            if (state == CellState.Claimed)
                DrawCheck(rect.Position + new Vector2(rect.Size.X - InsetX, 18f), textColor);
        }

        /// <summary>
        /// In royal seasons the medallion sits 60 px in and the text starts at 116; otherwise the
        /// icon sits at 46 and the text at 84. The text block starts 34 + (112 − 96) / 2 = 42 px
        /// below the tile top.
        /// </summary>
        private void DrawDay7(Rect2 rect, CellState state, Color mutedColor, Color textColor, int coins)
        {
            bool royal = _season.Royal;
            float midY = rect.Size.Y / 2f;
            if (royal)
            {
                DrawRoyalHero(rect.Position + new Vector2(60f, midY));
            }
            else
            {
                var iconCenter = rect.Position + new Vector2(46f, midY);
                if (_season.BigIcon != null)
                {
                    DrawCircle(iconCenter, 34f, _season.Accent2());
                    Icons.Draw(this, _season.BigIcon, iconCenter, 48f, RouteStyle.AccentOrangeHighlight);
                }
                else
                {
                    CoinIcon.DrawCoin(this, iconCenter, 40f, MotionSettings.ReducedMotion ? 0d : _time, 1f);
                }
            }
            float textX = rect.Position.X + (royal ? Day7TextX : 84f);
            float textY = rect.Position.Y + 34f + (rect.Size.Y - 96f) / 2f;
            var daySize = UiType.Bold.GetStringSize("DAY 7", HorizontalAlignment.Left, -1f, UiType.Caption);
            DrawString(UiType.Bold, new Vector2(textX, textY), "DAY 7",
                HorizontalAlignment.Left, -1f, UiType.Caption, mutedColor);
            DrawString(UiType.Bold, new Vector2(textX, textY + daySize.Y + 8f), $"+{coins}",
                HorizontalAlignment.Left, -1f, UiType.Heading, textColor);
            // The badge is drawn for every season, with its text from the season's Day7Pill.
            DrawBadge(rect, _season.Day7Pill);
            if (state == CellState.Claimed)
                DrawCheck(rect.Position + new Vector2(rect.Size.X - 24f, 16f), textColor);
        }

        /// <summary>
        /// BrownGold gets the brown fill and text; every other style falls back to cream with dark
        /// text. Both share the gold rim.
        /// </summary>
        internal static (Color Fill, Color Rim, Color Text) BadgeColors(BadgeStyle style)
        {
            if (style == BadgeStyle.BrownGold)
                return (RoyalPalette.BadgeBrownFill, RoyalPalette.GoldRim, RoyalPalette.BadgeBrownText);
            return (RouteStyle.PanelCream, RoyalPalette.GoldRim, RouteStyle.TextDark);
        }

        /// <summary>
        /// The pill is right-aligned 24 px from the tile's right edge and vertically centered. Its
        /// width is the tracked text width plus 32, and the 15 px corner radius is half its 30 px
        /// height, so the ends are fully round.
        /// </summary>
        private void DrawBadge(Rect2 tile, string label)
        {
            var (fill, rim, text) = BadgeColors(Badge);
            float textWidth = TrackedWidth(UiType.SemiBold, label, UiType.Caption, BadgeTracking);
            var pill = new Rect2(tile.End.X - Day7PillMargin - textWidth - 2f * BadgePadX,
                tile.GetCenter().Y - BadgeHeight / 2f, textWidth + 2f * BadgePadX, BadgeHeight);
            var box = new StyleBoxFlat { BgColor = fill, BorderColor = rim };
            box.SetBorderWidthAll(1);
            box.SetCornerRadiusAll(15);
            DrawStyleBox(box, pill);
            DrawTracked(UiType.SemiBold, new Vector2(pill.Position.X + BadgePadX, pill.GetCenter().Y + UiType.Caption / 3f),
                label, UiType.Caption, text, BadgeTracking);
        }

        /// <summary>
        /// Adds each glyph's width plus the tracking and then removes the trailing gap. Three 8 px
        /// glyphs give 24 + 5.4 − 1.8 = 27.6; an empty string gives 0. It measures glyph by glyph
        /// like DrawTracked, so the pill width matches the drawn text.
        /// </summary>
        private static float TrackedWidth(Font font, string text, int size, float tracking)
        {
            float width = 0f;
            foreach (char ch in text)
                width += font.GetStringSize(ch.ToString(), HorizontalAlignment.Left, -1f, size).X + tracking;
            return Mathf.Max(0f, width - tracking);
        }

        /// <summary>
        /// Advances by each glyph's width plus the tracking, the same step TrackedWidth sums, so
        /// the text ends where the pill expects.
        /// </summary>
        private void DrawTracked(Font font, Vector2 baselineLeft, string text, int size, Color color, float tracking)
        {
            float x = baselineLeft.X;
            foreach (char ch in text)
            {
                string glyph = ch.ToString();
                DrawString(font, new Vector2(x, baselineLeft.Y), glyph, HorizontalAlignment.Left, -1f, size, color);
                x += font.GetStringSize(glyph, HorizontalAlignment.Left, -1f, size).X + tracking;
            }
        }

        /// <summary>
        /// A gold disc with radius 44 and a cream disc 2 px smaller on top leave a thin gold rim,
        /// ringed by three faint halos at 53, 50 and 47 px. The medallion takes DrawGrid's nudge;
        /// only the art also floats.
        /// </summary>
        private void DrawRoyalHero(Vector2 center)
        {
            Color gold = RoyalPalette.GoldRim;
            float radius = Day7HeroSize / 2f;
            for (int ring = 3; ring >= 1; ring--)
                DrawCircle(center, radius + ring * 3f, new Color(gold, 0.1f));
            DrawCircle(center, radius, gold);
            DrawCircle(center, radius - MedallionRim, RouteStyle.PanelCream);
            DrawSetTransform(new Vector2(NudgeOffset(7), AmbientMotion.Float(_time, DayTileSeed + 7, TileMotion)), 0f);
            DrawHeroArt(center, 73.92f);
            DrawSetTransform(new Vector2(NudgeOffset(7), 0f), 0f);
        }

        /// <summary>
        /// The queen SVG is rasterized at a 100 px base and drawn at 90% of the art size. Otherwise
        /// the crown texture is drawn at the full art size, or a warning is pushed and no art is
        /// drawn.
        /// </summary>
        private void DrawHeroArt(Vector2 center, float art)
        {
            if (HeroArt == Day7Art.DrawnQueen)
            {
                var queen = Icons.SvgTexture("day7-queen", QueenSvg, 100f, art * 0.9f);
                if (queen != null) Icons.DrawSharp(this, queen, center, Colors.White);
                return;
            }
            if (_crownTexture == null) _crownTexture = ResourceLoader.Load<Texture2D>(CrownPath);
            if (_crownTexture == null)
            {
                GD.PushWarning("DailyQuiverModal: " + CrownPath + " is missing; the day-7 tile has no crown");
                return;
            }
            DrawTextureRect(_crownTexture, new Rect2(center - new Vector2(art, art) / 2f, art, art), false);
        }

        /// <summary>
        /// The given point is the center of the 11 px circle; the two cream strokes form the tick
        /// inside it.
        /// </summary>
        private void DrawCheck(Vector2 topRight, Color color)
        {
            DrawCircle(topRight, 11f, color);
            var a = topRight + new Vector2(-5f, 0f);
            var b = topRight + new Vector2(-1f, 4f);
            var c = topRight + new Vector2(6f, -5f);
            DrawLine(a, b, RouteStyle.PanelCream, 2.5f, true);
            DrawLine(b, c, RouteStyle.PanelCream, 2.5f, true);
        }

        /// <summary>
        /// The label is "Loading…" while loading, the claim amount for today when the button can
        /// act, and otherwise the countdown text or "Claiming…". Only the actionable state uses the
        /// accent fill.
        /// </summary>
        private void DrawClaimButton()
        {
            var rect = ClaimButtonRect();
            bool actionable = !_loading && !DailyQuiverClient.ClaimedToday && !_claiming;
            Color fill = actionable ? _season.Accent2() : RouteStyle.PanelInset;
            DrawRoundedFlatRect(rect, fill, 24f);
            string label = _loading ? "Loading…"
                : actionable ? $"CLAIM +{DailyQuiver.CoinsForCycleDay(DailyQuiverClient.DayInCycle, Progress.Instance.InGrind)} COINS"
                : Countdown();
            Color ink = !actionable ? RouteStyle.TitleWarm
                : _season.Royal ? RoyalPalette.InkOn(fill) : RouteStyle.CtaTitle;
            DrawCenteredLabel(rect, label, ink, UiType.Title);
        }

        /// <summary>
        /// Passes the milliseconds left until NextClaimAtMs to the season's formatter; the value
        /// can be zero or negative once that time has passed.
        /// </summary>
        private string Countdown()
        {
            if (_claiming) return "Claiming…";
            return QuiverSeasons.CountdownText(_season,
                DailyQuiverClient.NextClaimAtMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        /// <summary>
        /// The status line's baseline sits StatusGap plus the font size below the claim button,
        /// inside the 42 px the card adds for it.
        /// </summary>
        private void DrawStatusLine()
        {
            if (string.IsNullOrEmpty(_resultLine)) return;
            var button = ClaimButtonRect();
            var size = UiType.Medium.GetStringSize(_resultLine, HorizontalAlignment.Center, -1f, UiType.Body);
            DrawString(UiType.Medium, new Vector2(button.GetCenter().X - size.X / 2f, button.End.Y + StatusGap + UiType.Body),
                _resultLine, HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TitleWarm);
        }

        /// <summary>
        /// Eight coins at 45° steps move out linearly to 60 px while their size follows sin(πt). At
        /// t = 0.5 the coins are 20 px and 30 px out; near t = 1 they shrink to nothing.
        /// </summary>
        private void DrawCoinBurst()
        {
            if (MotionSettings.ReducedMotion) return;
            var origin = ClaimButtonRect().GetCenter();
            float t = (float)(_burstT / BurstSec);
            float scale = Mathf.Sin(t * Mathf.Pi);
            for (int i = 0; i < 8; i++)
            {
                float angle = Mathf.Tau * i / 8f;
                float distance = 60f * t;
                var pos = origin + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
                CoinIcon.DrawCoin(this, pos, 20f * scale, _time, 1f);
            }
        }

        /// <summary>
        /// Uses the fixed 320 px offline rect: the centered title at 72 px, the wrapped body from
        /// 140 px, and the Okay button drawn over the rect the close Button occupies.
        /// </summary>
        private void DrawOfflineCard()
        {
            var card = OfflineCardRect();
            DrawRoundedFlatRect(card, RouteStyle.PanelCream, CardRadius);
            string title = _season.Title;
            var titleSize = UiType.SemiBold.GetStringSize(title, HorizontalAlignment.Left, -1f, UiType.Title);
            DrawString(UiType.SemiBold, new Vector2(card.GetCenter().X - titleSize.X / 2f, card.Position.Y + 72f),
                title, HorizontalAlignment.Left, -1f, UiType.Title, RouteStyle.TextDark);
            float bodyWidth = card.Size.X - 2f * InsetX;
            DrawMultilineString(UiType.Medium, new Vector2(card.Position.X + InsetX, card.Position.Y + 140f),
                OfflineBody, HorizontalAlignment.Center, bodyWidth, UiType.Body, -1, RouteStyle.TitleWarm);
            var okay = OfflineOkayRect();
            DrawRoundedFlatRect(okay, RouteStyle.AccentOrange, 24f);
            DrawCenteredLabel(okay, "Okay", RouteStyle.CtaTitle, UiType.Title);
        }

        private void DrawCenteredLabel(Rect2 rect, string text, Color color, int fontSize)
        {
            var size = UiType.Bold.GetStringSize(text, HorizontalAlignment.Center, -1f, fontSize);
            // Adding a third of the font size to the center line sets the baseline so the text
            // sits roughly centered vertically in the rect.
            DrawString(UiType.Bold, new Vector2(rect.GetCenter().X - size.X / 2f, rect.GetCenter().Y + fontSize / 3f),
                text, HorizontalAlignment.Left, -1f, fontSize, color);
        }

        private void DrawRoundedFlatRect(Rect2 rect, Color color, float radius)
        {
            var box = new StyleBoxFlat { BgColor = color };
            // The radius is truncated to whole pixels, because StyleBoxFlat corner radii are
            // integers.
            box.SetCornerRadiusAll((int)radius);
            DrawStyleBox(box, rect);
        }

        internal enum BadgeStyle
        {
            CreamHairline,
            BrownGold,
        }

        private enum CellState
        {
            Claimed,
            Today,
            Future,
        }

        internal enum Day7Art
        {
            FluentCrown,
            DrawnQueen,
        }

        // The aura backdrop behind the card, centered horizontally at BackdropCenterY.
        private sealed partial class AuraLayer : Control
        {
            /// <summary>
            /// Set from the modal's _time in RequestRedraw before each aura redraw.
            /// </summary>
            internal double Time;

            public AuraLayer()
            {
                MouseFilter = MouseFilterEnum.Ignore;
                ShowBehindParent = true;
                SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            }

            public override void _Draw()
            {
                // Uses the same 720 px fallback width as the modal, so the aura stays centered
                // before the first layout.
                CanvasDrawing.DrawAuraBackdrop(this,
                    new Vector2((Size.X > 0f ? Size.X : 720f) / 2f, BackdropCenterY), Time, true);
            }
        }

        // The ducked voice player behind Royal Climb: fades each clip in, cross-fades to a new
        // pick, and on close keeps playing the current clip at the scene root, then frees itself.
        internal sealed partial class RoyalVoice : AudioStreamPlayer
        {
            /// <summary>
            /// The clip's gain is multiplied by this level and by the user's SFX volume fraction
            /// before conversion to decibels.
            /// </summary>
            internal const float Level = 0.75f;
            internal const float FadeInSec = 0.15f;
            internal const float RestartFadeSec = 0.06f;
            /// <summary>
            /// When playback is never observed, the clip counts as finished once elapsed time
            /// passes its length plus this slack.
            /// </summary>
            internal const float EndSlackSec = 0.5f;

            /// <summary>
            /// Static, so loaded streams and known-missing clips are shared across every player for
            /// the process. A missing clip is not retried until ResetForTest clears the set.
            /// </summary>
            private static readonly Dictionary<string, AudioStream> Cache = new Dictionary<string, AudioStream>();
            private static readonly HashSet<string> Missing = new HashSet<string>();
            /// <summary>
            /// Swappable loader; ResetForTest restores LoadFromDisk.
            /// </summary>
            internal static Func<string, AudioStream> Loader = LoadFromDisk;
            internal static Func<RoyalVoice, bool> FinishedForTest = null;

            private float _elapsed;
            private float _length;
            /// <summary>
            /// −1 means no fade-out is running. Otherwise it counts seconds into a fade of _outSec,
            /// starting from _outFromGain.
            /// </summary>
            private float _outT = -1f;
            private float _outSec;
            private float _outFromGain;
            /// <summary>
            /// Clip to start once the current fade-out ends. A newer PlayClip call replaces it, so
            /// only the last pick plays.
            /// </summary>
            private string _pending;
            private bool _closing;
            /// <summary>
            /// Once Playing has been seen true, the end is detected by Playing turning false;
            /// before that, the time-based fallback applies.
            /// </summary>
            private bool _seenPlaying;

            /// <summary>
            /// The Game bus is ensured before it is assigned, so the player never points at a bus
            /// that does not exist.
            /// </summary>
            public RoyalVoice()
            {
                AudioManager.EnsureGameBus();
                Bus = "Game";
            }

            internal string Clip { get; private set; }

            internal float Gain { get; private set; }

            internal bool Closing { get { return _closing; } }

            private static AudioStream LoadFromDisk(string clip)
            {
                return GD.Load<AudioStream>("res://assets/sfx/" + clip + ".ogg");
            }

            internal static bool IsMissing(string clip)
            {
                return Missing.Contains(clip);
            }

            internal static void ResetForTest()
            {
                Cache.Clear();
                Missing.Clear();
                Loader = LoadFromDisk;
                FinishedForTest = null;
            }

            /// <summary>
            /// Checks the cache first, then the missing set, and only then the loader. A null load
            /// marks the clip missing and warns once.
            /// </summary>
            internal static AudioStream Load(string clip)
            {
                if (Cache.TryGetValue(clip, out var cached)) return cached;
                if (Missing.Contains(clip)) return null;
                var stream = Loader(clip);
                if (stream == null)
                {
                    Missing.Add(clip);
                    GD.PushWarning("SFX not found: " + clip);
                    return null;
                }
                Cache[clip] = stream;
                return stream;
            }

            /// <summary>
            /// An idle player starts the clip at once. A closing player ignores new picks.
            /// Otherwise the clip is queued and the current one fades out over 0.06 s, starting
            /// from whatever gain it has reached.
            /// </summary>
            internal void PlayClip(string clip)
            {
                if (Clip == null)
                {
                    Begin(clip);
                    return;
                }
                if (_closing) return;
                _pending = clip;
                StartFadeOut(RestartFadeSec);
            }

            /// <summary>
            /// A clip that fails to load leaves the player idle. Gain starts at 0, so the first
            /// volume applied is the −80 dB floor and Advance fades in from there.
            /// </summary>
            private void Begin(string clip)
            {
                var stream = Load(clip);
                if (stream == null) return;
                AudioManager.TestPlayCallback?.Invoke(clip);
                Stream = stream;
                Clip = clip;
                _length = (float)stream.GetLength();
                _elapsed = 0f;
                _seenPlaying = false;
                _outT = -1f;
                _pending = null;
                Gain = 0f;
                ApplyVolume();
                Play();
            }

            private void StartFadeOut(float seconds)
            {
                _outT = 0f;
                _outSec = seconds;
                _outFromGain = Gain;
            }

            /// <summary>
            /// An idle player frees itself at once. Otherwise it moves to the scene root, so
            /// freeing the modal does not free it, and Silence frees it when the clip ends.
            /// </summary>
            internal void FinishAndFree()
            {
                _closing = true;
                _pending = null;
                if (Clip == null)
                {
                    QueueFree();
                    return;
                }
                var tree = GetTree();
                if (tree != null && GetParent() != tree.Root)
                    Reparent(tree.Root);
            }

            public override void _Process(double delta)
            {
                Advance((float)delta);
            }

            /// <summary>
            /// Turning SFX off mid-clip silences at once, and also frees a closing player.
            /// </summary>
            internal void Advance(float delta)
            {
                if (Clip == null) return;
                if (!UserSettings.Instance.SfxEnabled)
                {
                    Silence();
                    return;
                }
                if (_outT >= 0f)
                {
                    _outT += delta;
                    // A linear ramp from the starting gain. With a gain of 1 and a 0.06 s fade,
                    // the gain is 0.5 at 0.03 s. When the fade ends, the pending clip, if any,
                    // begins.
                    Gain = _outFromGain * Mathf.Clamp(1f - _outT / _outSec, 0f, 1f);
                    if (_outT >= _outSec)
                    {
                        string next = _pending;
                        Silence();
                        if (next != null) Begin(next);
                        return;
                    }
                }
                else
                {
                    _elapsed += delta;
                    // Fade-in is linear over 0.15 s: 0.5 at 0.075 s, full from 0.15 s.
                    Gain = Mathf.Clamp(_elapsed / FadeInSec, 0f, 1f);
                    if (Playing) _seenPlaying = true;
                    var finishedCheck = FinishedForTest;
                    // A check hook takes priority; otherwise the end is detected by Playing once
                    // playback has been seen, or by length plus slack before that.
                    bool finished = finishedCheck != null
                        ? finishedCheck(this)
                        : _seenPlaying ? !Playing : _elapsed >= _length + EndSlackSec;
                    if (finished)
                    {
                        Silence();
                        return;
                    }
                }
                ApplyVolume();
            }

            private void Silence()
            {
                // Resets to idle, so the next PlayClip starts a clip directly instead of fading.
                Stop();
                Clip = null;
                Gain = 0f;
                _outT = -1f;
                _pending = null;
                if (_closing) QueueFree();
            }

            private void ApplyVolume()
            {
                // Clamping to at least 0.0001 keeps the decibel value finite at −80 dB. Full gain
                // at level 0.75 and full user volume gives about −2.5 dB.
                VolumeDb = Mathf.LinearToDb(Mathf.Clamp(Gain * Level * UserSettings.Instance.SfxVolumeFraction, 0.0001f, 1f));
            }
        }
    }
}
