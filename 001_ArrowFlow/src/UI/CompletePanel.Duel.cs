/*
 * Turns the completion panel into an end-of-duel screen. ConfigureDuel takes an ArenaMatch and
 * works out the stars, title, kicker, grid strings, coin payout and confetti once, storing them in
 * fields that the draw methods below read every frame. After that, ProcessDuel eases the shown
 * coin count up, ticks a server poll for the duel, and runs a home countdown that calls
 * ActivateHome at zero unless something holds it. Poll answers update the match and the opponent's
 * live line, then trigger a fetch of the opponent's player card. That card's id and friend flags
 * drive the Add friend and View profile row.
 */
using Godot;
using System.Globalization;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.UI
{
    public partial class CompletePanel : Control
    {
        /// <summary>
        /// Configure this panel as a finished Arena DUEL rather than a finished level. Everything the
        /// level path reads at <c>_Ready</c> is set to a duel shape here too — a duel win is a win.
        /// </summary>
        public void ConfigureDuel(ArenaMatch match)
        {
            // Setting _duel switches the panel into duel mode: DuelMode, DrawCta and OnDuelPolled
            // all check whether it is null.
            _duel = match;
            Sync = SyncState.Server;
            StatusLine = "";
            // Comparing with true means only an explicit win sets the flag; any other value counts
            // as not won.
            _duelWon = match.YouWonDuel == true;
            // A blank or whitespace-only name gets a generic label, which then appears in the
            // kicker and in every live-line message.
            _duelOpponent = string.IsNullOrWhiteSpace(match.OpponentName)
                ? "Your opponent"
                : match.OpponentName;

            // A draw pays two stars, a win three, a loss one.
            _stars = match.IsDraw ? 2 : _duelWon ? 3 : 1;
            // The draw is tested before the win, the same order as the stars above, so a draw
            // never shows the won title.
            string title = match.IsDraw ? DuelDrawTitle : _duelWon ? DuelWonTitle : DuelLostTitle;
            _titlePhrase = new TitlePhrase(title, title);
            // The panel's level id comes from the first round; with no rounds it is 0.
            _levelId = match.RoundLevelIds.Count > 0 ? match.RoundLevelIds[0] : 0;
            // The payout is worked out at the grind rate for the highest level cleared so far; a
            // null payout counts as zero coins.
            _coinsAwarded = match.PayoutCoins(Rewards.InGrind(Progress.Instance.HighestClearedLevel)) ?? 0;

            // The kicker and the grid's numbers — each formatted ONCE, here, rather than on every
            // draw pass.
            _duelKicker = match.CloseLoss() switch
            {
                (var round, var ms) => $"SO CLOSE · ROUND {round + 1} BY {(ms / 1000.0).ToString("0.0", CultureInfo.InvariantCulture)} S",
                null                => $"DUEL · BEST OF {match.BestOf} · VS {_duelOpponent.ToUpperInvariant()}",
            };
            _gScore = $"{match.YourWins} – {match.OpponentWins}";
            // BestRound gives a nullable pair: Item1 is the round time in ms, shown as elapsed
            // time, and Item2 is an optional margin in ms, e.g. 2400 becomes "by 2.4 s".
            var best = match.BestRound();
            _gBest = best != null
                ? GameState.FormatElapsed(best.Value.Item1 / 1000.0)
                : "—";
            // With no best round, or no margin, the sub line is empty, and DrawDuelCard then draws
            // the cell without one.
            _gBestSub = best?.Item2 is long bestMs ? "by " + (bestMs / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " s" : "";
            _gRounds = match.RoundsPlayed.ToString();
            _sRounds = match.YourWins.ToString();
            // The total is in ms, so 95000 is passed on as 95.0 seconds.
            _sTime = GameState.FormatElapsed(match.YourTotalMs / 1000.0);
            SetTicketStrip();

            // Resetting these restarts the reveal: title typing and the coin count are timed from
            // _time, and Card() scales every colour by _cardAlpha, so the card starts invisible.
            _time = 0.0;
            _cardAlpha = 0f;
            // Seeded from the result, so one result always gets the same shower.
            _rng = new System.Random(9127 + match.YourWins * 31 + match.OpponentWins);
            // Confetti only for a win.
            _confetti = _duelWon
                ? System.Linq.Enumerable.SelectMany(ConfettiLayout, spec =>
                    new[] { NewConfettiPiece(spec, 0), NewConfettiPiece(spec, 1) }).ToArray()
                : System.Array.Empty<ConfettiPiece>();
            // Coins fly to the centre of grid cell (1, 1), the same cell DrawDuelCard uses for the
            // Coins stat; no more than 20 coins fly, whatever the payout.
            var coinTarget = GridCellRect(InsetRect(), 1, 1, 0f).GetCenter();
            BuildCoinFlights(coinTarget, 2f, System.Math.Min(_coinsAwarded, 20));

            // The poll is created once, so configuring again reuses it and its callback.
            if (_poll == null)
            {
                _poll = new ArenaDuelPoll(OnDuelPolled);
            }

            _homeLeft = HomeCountdownSec;
            // Run once here so the live line and avatar show before the first poll answer arrives.
            UpdateLiveLine();

            _configured = true;

            // The row is built only once and only inside the tree; until it exists,
            // RefreshDuelControls below returns at once because _addFriendBtn is null.
            if (_addFriendBtn == null && IsInsideTree())
            {
                BuildDuelControls();
            }
            RefreshDuelControls();
            QueueRedraw();
        }

        private void SetTicketStrip()
        {
            // A null ticket count shows as a dash.
            _sTickets = OnlineEconomy.Tickets?.ToString() ?? "—";
        }

        /// <summary>The winner's coin total on screen this frame — 0 till the title starts, then
        /// easing up to the payout.</summary>
        internal int DuelCoinsShown
        {
            get
            {
                // Reduced motion skips the count and shows the full payout.
                if (MotionSettings.ReducedMotion)
                {
                    return _coinsAwarded;
                }
                // t goes from 0 at the title's reveal delay to 1 after CoinCountSec more, and the
                // ease-out curve makes the count rise fast then slow: a payout of 100 at t = 0.5
                // shows round(100 × 0.75) = 75.
                float t = Mathf.Clamp(((float)_time - TitleRevealDelaySec) / CoinCountSec, 0f, 1f);
                return Mathf.RoundToInt(_coinsAwarded * (1f - (1f - t) * (1f - t)));
            }
        }

        internal int DuelCoinsTarget => _coinsAwarded;

        private void ProcessDuel(double delta)
        {
            // The text is rebuilt only when the shown value changes, not every frame.
            int shown = DuelCoinsShown;
            if (shown != _coinShown)
            {
                _coinShown = shown;
                // N0 with the invariant culture groups thousands with commas, e.g. 1234 becomes
                // "+1,234".
                _coinText = "+" + shown.ToString("N0", CultureInfo.InvariantCulture);
            }
            // Polling and the home countdown run only while the panel has focus and a poll exists;
            // the coin count above keeps updating regardless.
            if (!_focused || _poll == null)
            {
                return;
            }
            _poll.Tick(delta, _duel!.DuelId);
            TickHomeCountdown(delta);
        }

        /// <summary>The home countdown holds while a profile sheet, the shop or feedback is up.</summary>
        private bool HomeHeld =>
            (_profileSheet != null && GodotObject.IsInstanceValid(_profileSheet) && _profileSheet.IsInsideTree())
            || ShopPanel.IsOpen
            || HasFeedbackOpen()
            || VoiceClips.FocusMuted;

        /// <summary>
        /// The line index is the seconds left rounded up and clamped to the array, so 2.3 s left
        /// picks HomeLines[3]; once the countdown has fired it is empty.
        /// </summary>
        internal string HomeCountdownLine => _homeLeft > 0.0
            ? HomeLines[System.Math.Clamp((int)System.Math.Ceiling(_homeLeft), 0, HomeLines.Length - 1)]
            : "";

        private void TickHomeCountdown(double delta)
        {
            // A held countdown pauses rather than resets, and one that has already fired never
            // ticks again.
            if (_homeLeft <= 0.0 || HomeHeld)
            {
                return;
            }
            _homeLeft -= delta;
            if (_homeLeft <= 0.0)
            {
                // Pinning the value below zero makes the check above stop further ticks, so
                // ActivateHome is called only once per countdown.
                _homeLeft = -1.0;
                ActivateHome();
            }
        }

        internal void TickDuelForTest(double seconds)
        {
            // Advances the panel clock and runs the per-frame step, so coin easing and the
            // countdown can be driven without real frames.
            _time += seconds;
            ProcessDuel(seconds);
        }

        private void OnDuelPolled(ArenaDuelBody body)
        {
            // An answer can arrive after the panel is freed, or before any duel is set; either way
            // it is dropped.
            if (!GodotObject.IsInstanceValid(this) || IsQueuedForDeletion() || _duel == null)
            {
                return;
            }
            // An empty DuelId in the body is treated as this duel; a different non-empty id
            // belongs to another duel and is ignored.
            if (body.DuelId.Length > 0 && body.DuelId != _duel.DuelId)
            {
                return;
            }
            _duel.ApplyServerState(body);
            UpdateLiveLine();
            // After a transport failure on the card fetch, each poll answer clears both flags so
            // the card request below is sent again; otherwise that call returns at once.
            if (_cardRetry)
            {
                _cardRetry = false;
                _cardRequested = false;
            }
            RequestOpponentCard();
            RefreshDuelControls();
        }

        internal void OnDuelPolledForTest(ArenaDuelBody body) => OnDuelPolled(body);

        private void UpdateLiveLine()
        {
            if (_duel == null)
            {
                return;
            }
            // Only the first part of the parsed avatar value is kept for drawing.
            _liveAvatar = AvatarArt.ParseServerValue(_duel.OpponentAvatarUrl).Item1;
            // Captured before the line changes, so _leagueShownAt is set only when ShowsLeagueRow
            // goes from false to true.
            bool wasShown = ShowsLeagueRow;
            (string text, Color dot) = _duel.EndLine switch
            {
                ArenaEndLine.WantsRematch => (_duelOpponent + " wants a rematch!", LeagueRow.OnlineDot),
                ArenaEndLine.Here         => (_duelOpponent + " is here", LeagueRow.OnlineDot),
                ArenaEndLine.Left         => (_duelOpponent + " left", LeftGrey),
                _                         => ("", LeftGrey),
            };
            _liveLine = text;
            _liveDot = dot;
            if (ShowsLeagueRow && !wasShown)
            {
                _leagueShownAt = _time;
            }
        }

        // ========================================================
        // MARK: - Drawing
        // ========================================================

        // --- The CTA ---------------------------------------------

        private void DrawCta()
        {
            // In duel mode the level's Next Level or Play Again button is replaced by the duel
            // row.
            if (_duel != null) { DrawDuelRow(); return; }

            var ctaRect = new Rect2(CardX, CtaTop, CardWidth, CtaHeight);
            DrawRoundedFlatRect(ctaRect, Card(RouteStyle.AccentOrange), 24f);

            string label = _prototypeDone ? "Play Again" : "Next Level";
            // The label is measured so it can be centred across the panel, with its baseline a
            // third of the font size below the button's middle.
            var labelSize = UiType.SemiBold.GetStringSize(label, HorizontalAlignment.Center, -1,
                UiType.Title, TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound);
            DrawString(UiType.SemiBold,
                new Vector2(CenterX - labelSize.X / 2f, ctaRect.Position.Y + ctaRect.Size.Y / 2f + UiType.Title / 3f),
                label, HorizontalAlignment.Left, -1, UiType.Title, Card(RouteStyle.PanelCream),
                TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound);
        }

        /// <summary>
        /// Only alpha is scaled, so every card element fades together with _cardAlpha.
        /// </summary>
        private Color Card(Color color) => new Color(color.R, color.G, color.B, color.A * _cardAlpha);

        // --- Drawing helpers -------------------------------------

        // An all-corners rounded flat box.
        private void DrawRoundedFlatRect(Rect2 rect, Color color, float radius)
        {
            // A new box is built on each call, and the radius is cut to a whole number.
            var box = new StyleBoxFlat { BgColor = color };
            box.SetCornerRadiusAll((int)radius);
            DrawStyleBox(box, rect);
        }

        // --- Arena DUEL -------------------------------------------

        /// <summary>True once ConfigureDuel has run.</summary>
        internal bool DuelMode => _duel != null;

        internal string LiveLineForTest => _liveLine;

        /// <summary>The duel opponent's id: the card's once it carries one, else the duel's own.</summary>
        private string? OpponentId => _opponentCard?.UserId is { Length: > 0 } cardId
            ? cardId
            : _duel?.OpponentFriendId;

        /// <summary>
        /// The row needs a non-blank opponent name and stays hidden for good once the card lookup
        /// has returned NotFound.
        /// </summary>
        private bool RowShown => _duel != null
            && !string.IsNullOrWhiteSpace(_duel.OpponentName)
            && !_cardLookupFailed;

        /// <summary>
        /// The local friends record decides first; if it has no answer, the card's flag and then
        /// the duel's flag are used. With no known id, this is false.
        /// </summary>
        private bool Following => OpponentId is string id
            ? Friends.IsFriend(id) ?? (_opponentCard?.IsFriend ?? _duel!.OpponentIsFriend)
            : false;

        /// <summary>The row: <c>AddFriendLabel</c>, <c>RequestedLabel</c> while my follow is pending,
        /// or <c>FriendsLabel</c> once they follow me too.</summary>
        internal string AddFriendState
        {
            get
            {
                if (Following && (_duel?.OpponentIsFriend == true || _opponentCard?.TheyAddedMe == true))
                {
                    return FriendsLabel;
                }
                return Following ? RequestedLabel : AddFriendLabel;
            }
        }

        /// <summary>One request per tap, and only once the opponent's id is known.</summary>
        internal bool AddFriendEnabled => AddFriendState == AddFriendLabel && OpponentId != null && !_adding;

        /// <summary>Asked once (again after a transport failure): the opponent's card, for their id
        /// and their own answer about us.</summary>
        private void RequestOpponentCard()
        {
            // Returns while a request is in flight or already answered, and when there is no named
            // opponent to look up.
            if (_cardRequested || _duel == null || string.IsNullOrWhiteSpace(_duel.OpponentName))
            {
                return;
            }
            _cardRequested = true;
            // If the service is missing or does not accept the request, the flag is cleared so a
            // later call can try again.
            if (NetworkService.Instance?.TryPlayerCard(_duel.OpponentFriendId, _duel.OpponentName, OnOpponentCard) != true)
            {
                _cardRequested = false;
            }
        }

        private void OnOpponentCard(NakamaResponse response)
        {
            if (!GodotObject.IsInstanceValid(this) || IsQueuedForDeletion())
            {
                return;
            }
            // Only a card with a non-empty UserId is kept, and its friend flag is stored in the
            // local friends record.
            if (response.Ok && PlayerCard.Parse(response.Body) is { UserId.Length: > 0 } card)
            {
                _opponentCard = card;
                Friends.Remember(card.UserId, card.IsFriend);
            }
            else if (response.Failure == NakamaFailure.NotFound)
            {
                // NotFound makes RowShown false, which hides both row buttons.
                _cardLookupFailed = true;
            }
            else if (response.Failure != NakamaFailure.Cancelled)
            {
                // Other failures mark a retry, which the next poll answer acts on; a cancelled
                // request changes nothing.
                _cardRetry = !response.Ok;
                GD.PushWarning($"CompletePanel: player_card failed ({response.Failure}): {response.Body}");
            }
            RefreshDuelControls();
        }

        /// <summary>One request per tap. The row shows Requested at once; a failed send puts it
        /// back to Add friend.</summary>
        private void OnAddFriend()
        {
            if (!AddFriendEnabled || OpponentId is not string id)
            {
                return;
            }
            AudioManager.Instance?.PlaySfx("ui_open");
            HapticFeedback.Selection();
            // _adding disables the button until the answer arrives, and recording the friend now
            // makes Following true, so the row shows RequestedLabel at once.
            _adding = true;
            Friends.Remember(id, true);
            RefreshDuelControls();
            if (NetworkService.Instance?.TrySetFriend(id, true, r => OnFriendAdded(r, id)) != true)
            {
                // A request that could not be sent goes through the same callback as a network
                // failure, so the row is put back.
                OnFriendAdded(new NakamaResponse(NakamaFailure.Network, "not sent"), id);
            }
        }

        private void OnFriendAdded(NakamaResponse response, string id)
        {
            if (!response.Ok)
            {
                // Put the row back to Add friend rather than leaving a Requested that may never resolve.
                Friends.Remember(id, false);
                // Cancellations are not logged, but the toast below still shows for every failure.
                if (response.Failure != NakamaFailure.Cancelled)
                {
                    GD.PushWarning($"CompletePanel: friend_add failed ({response.Failure}): {response.Body}");
                }
                InfoToast.Show("Couldn't reach the server. Try again.");
            }
            // The panel may already be queue-freed by the time the answer arrives.
            if (!GodotObject.IsInstanceValid(this) || IsQueuedForDeletion())
            {
                return;
            }
            // Clearing _adding re-enables the button if the row is back to Add friend.
            _adding = false;
            RefreshDuelControls();
        }

        /// <summary>Opens the opponent's profile sheet, or returns the one already open.</summary>
        internal PlayerCardSheet? OpenOpponentProfile()
        {
            if (!RowShown || _duel == null)
            {
                return null;
            }
            // A second tap returns the sheet already open instead of stacking another.
            if (_profileSheet != null && GodotObject.IsInstanceValid(_profileSheet) && _profileSheet.IsInsideTree())
            {
                return _profileSheet;
            }
            AudioManager.Instance?.PlaySfx("ui_open");
            // OpponentId may be null here, and the two numeric seed fields are passed as zero.
            _profileSheet = PlayerCardSheet.Open(this, new PlayerCardSeed(
                OpponentId, _duel.OpponentName, 0, 0, _duel.OpponentCountry));
            // Refreshes the row when the sheet closes; HomeHeld checks the same sheet, so the
            // countdown resumes once it has left the tree.
            _profileSheet.TreeExited += RefreshDuelControls;
            return _profileSheet;
        }

        // --- The row: ADD FRIEND and VIEW PROFILE -------------------

        /// <summary>Two slots while the opponent row shows, none otherwise.</summary>
        private int RowCount => !RowShown ? 0 : 2;

        private static Rect2 RowSlot(int index, int count) =>
            DuelButtons.Slot(CenterX, CtaTop, 248f, index, count);

        private void BuildDuelControls()
        {
            // The level's Next Level button gives way to the duel row.
            _primaryBtn.Visible = false;
            // The buttons only take taps; DrawDuelRow paints the visible row in the same slots.
            _addFriendBtn = MakeInvisibleButton("AddFriendBtn", RowSlot(0, 2));
            _addFriendBtn.Pressed += OnAddFriend;
            _profileBtn = MakeInvisibleButton("ViewProfileBtn", RowSlot(1, 2));
            _profileBtn.Pressed += () => OpenOpponentProfile();
            // Keeps the ticket strip in step with the wallet while the panel shows.
            OnlineEconomy.TicketsChanged += OnDuelTicketsChanged;
            RequestOpponentCard();
            RefreshDuelControls();
        }

        /// <summary>
        /// The strip caches its ticket count and changes only when the wallet does.
        /// </summary>
        private void OnDuelTicketsChanged()
        {
            SetTicketStrip();
            QueueRedraw();
        }

        private void RefreshDuelControls()
        {
            if (_addFriendBtn == null || !GodotObject.IsInstanceValid(this))
            {
                return;
            }
            bool visible = RowCount > 0;
            _addFriendBtn.Visible = visible;
            // The enabled state follows AddFriendEnabled, so the button is disabled while
            // requested, already friends, the id is unknown, or a send is pending.
            _addFriendBtn.Disabled = !AddFriendEnabled;
            _profileBtn.Visible = visible;
            QueueRedraw();
        }

        internal Button? AddFriendButtonForTest => _addFriendBtn;
        internal Button? ProfileButtonForTest => _profileBtn;

        internal string DuelKickerForTest => _duelKicker;
        internal string TitleTextForTest => _titlePhrase.Text;
        internal (string Score, string Best, string BestSub, string Rounds, string Coins)
            DuelGridForTest => (_gScore, _gBest, _gBestSub, _gRounds, CoinsValue);
        internal bool ConfettiShownForTest => _confetti.Length > 0;

        internal static Rect2 CardRectForTest => new Rect2(CardX, CardTop, CardWidth, CardHeight);
        internal static Rect2 CtaRectForTest => new Rect2(CardX, CtaTop, CardWidth, CtaHeight);

        internal OpponentLineView.Layout LiveLayoutForTest =>
            OpponentLineView.Measure(LiveSlotRect(), _liveLine, "");
        internal static Rect2 LiveSlotForTest => LiveSlotRect();

        /// <summary>The crown art, loaded on first use; null when the asset is missing.</summary>
        private static Texture2D? CrownTexture()
        {
            if (!_crownTried)
            {
                _crownTried = true;
                // The existence check gives null for a missing asset, and _crownTried makes the
                // lookup run only once even when it fails.
                _crown = ResourceLoader.Exists("res://assets/ui/crown-3d.png")
                    ? GD.Load<Texture2D>("res://assets/ui/crown-3d.png") : null;
            }
            return _crown;
        }

        private void DrawDuelTitle()
        {
            string text = _titlePhrase.Text;
            int titleSz = UiType.FitSize(UiType.Cursive, text, UiType.CursiveTitle, UiType.Headline, 456f);
            float titleT = (float)_time - TitleRevealDelaySec;
            // One character appears per TitleCharIntervalSec, the first as soon as the reveal
            // delay passes: at titleT = 0.25 with an interval of 0.1, floor(2.5) + 1 = 3
            // characters show.
            int typed = MotionSettings.ReducedMotion
                ? text.Length
                : titleT <= 0f ? 0 : Mathf.Min(text.Length, Mathf.FloorToInt(titleT / TitleCharIntervalSec) + 1);
            // The width of the full text is used, so the typed part starts where the finished
            // title will sit.
            float titleW = UiType.Cursive.GetStringSize(text, HorizontalAlignment.Left, -1, titleSz,
                TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X;
            // Wins and draws use the dark title colour; only a loss uses the warm one.
            Color titleColor = _duelWon || _duel.IsDraw ? RouteStyle.TextDark : RouteStyle.TitleWarm;
            DrawString(UiType.Cursive, new Vector2(CenterX - titleW / 2f, 513f),
                typed == text.Length ? text : text.Substring(0, typed), HorizontalAlignment.Left, -1, titleSz, Card(titleColor),
                TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound);
            DrawString(UiType.SemiBold, new Vector2(CardX, 553f), _duelKicker,
                HorizontalAlignment.Center, CardWidth, UiType.Caption, Card(RouteStyle.TextGold),
                TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound);
        }

        private void DrawDuelCard(Rect2 insetRect, float shiftY)
        {
            // The two-by-two grid: score, best round, rounds and coins.
            DrawStatCell(GridCellRect(insetRect, 0, 0, shiftY), "Score", _gScore, RouteStyle.TextDark, "", false);
            // The best-round sub line is drawn only when there is a margin to show.
            DrawStatCell(GridCellRect(insetRect, 1, 0, shiftY), "Best round", _gBest, RouteStyle.TextDark, _gBestSub, _gBestSub.Length > 0);
            DrawStatCell(GridCellRect(insetRect, 0, 1, shiftY), "Rounds", _gRounds, RouteStyle.TextDark, "", false);
            // Coins shows _coinText, which ProcessDuel updates, so the value counts up on screen.
            DrawStatCell(GridCellRect(insetRect, 1, 1, shiftY), "Coins", _coinText, RouteStyle.TextGold, "", false, 1f);
            // The opponent's live line, when there is one.
            DrawGridHairline(insetRect, shiftY);
            if (_liveLine.Length > 0)
            {
                DrawLiveLine(LeagueMix());
            }

            // The stats strip.
            var strip = StripRect();
            DrawRoundedFlatRect(strip, Card(RouteStyle.PanelInset), 18f);
            DrawStripCell(strip, 0, center => Icons.Draw(this, "trophy", center, 50f, Card(RouteStyle.AccentPurple)), _sRounds);
            DrawStripCell(strip, 1, center => DrawTargetGlyph(center, 16f, Card(RouteStyle.AccentOrange)), _sTime);
            DrawStripCell(strip, 2, center => TicketGlyph.Draw(this, center, 50f, false, 0.0), _sTickets);
            for (int i = 1; i < 3; i++)
            {
                // The dividers sit at one and two thirds of the strip's width, inset 18 from its
                // top and bottom.
                float y = strip.Position.X + strip.Size.X / 3f * i;
                DrawLine(new Vector2(y, strip.Position.Y + 18f), new Vector2(y, strip.Position.Y + strip.Size.Y - 18f),
                    Card(new Color(RouteStyle.TitleWarm, 0.30f)), 2f);
            }
        }

        private static Rect2 LiveSlotRect()
        {
            var rect = InsetRect();
            // The live line gets a 44-high slot starting 200 below the top of the inset area.
            return new Rect2(rect.Position.X, rect.Position.Y + 20f + 180f,
                rect.Size.X, 44f);
        }

        private void DrawLiveLine(float alpha)
        {
            // When the opponent has left, the text uses the warm colour, matching the grey dot
            // chosen in UpdateLiveLine.
            Color textColor = _duel!.EndLine == ArenaEndLine.Left ? RouteStyle.TitleWarm : RouteStyle.TextDark;
            // The layout is measured again on each draw, using the current live line.
            OpponentLineView.Draw(this, LiveLayoutForTest, _liveLine, "", _liveAvatar, Card(_liveDot),
                Card(textColor), Card(textColor), alpha);
        }

        private void DrawDuelRow()
        {
            int count = RowCount;
            if (count == 0)
            {
                return;
            }
            // The drawn disabled look follows the same AddFriendEnabled test as the real button.
            DuelButtons.Draw(this, RowSlot(0, count), AddFriendState, !AddFriendEnabled, _cardAlpha);
            DuelButtons.Draw(this, RowSlot(1, count), ViewProfileLabel, false, _cardAlpha);
        }

        private void DrawDuelCountdown()
        {
            string line = HomeCountdownLine;
            if (line.Length == 0)
            {
                return;
            }
            float width = UiType.Medium.GetStringSize(line, HorizontalAlignment.Left, -1,
                UiType.Body, TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X;
            // The countdown sits at a fixed height, centred across the panel, at 70% of the dark
            // text's opacity.
            DrawString(UiType.Medium, new Vector2(CenterX - width / 2f, 1144f + UiType.Body * 0.36f),
                line, HorizontalAlignment.Left, -1, UiType.Body,
                Card(new Color(RouteStyle.TextDark, 0.7f)), TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound);
        }

    }
}
