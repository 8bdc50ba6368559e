/*
 * Shows one arena duel's voice row and keeps it in step with the shared VoiceClips store. _Ready
 * builds three buttons and a mic child, then subscribes to VoiceClips.Changed, palette changes and
 * resizing. Refresh places them over the host-set MicSlot and ChipSlot and decides what is visible
 * from Shown, Live, Note, Incoming and LastPlayed. The buttons draw nothing themselves, so _Draw
 * paints what sits under them: the "Turn on" invitation, a refusal note, an incoming-clip chip, or
 * a played/replay chip. _Process drives VoiceClips polling and counts down the note, and a
 * player-card lookup supplies the opponent id the mic sends to.
 */
using System;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI
{
    /// <summary>
    /// The voice row on an arena duel: a mic to send a clip to the opponent, a chip to play
    /// what they sent (or replay it once), and a "Turn on" button while voice is switched off.
    /// </summary>
    public partial class VoiceArenaStrip : Control
    {
        /// <summary>The whole row, in logical pixels. The Duel screen keeps it clear by this.</summary>
        internal const float StripHeight = 72f;
        /// <summary>
        /// Width cut from the chip's right end for the report dots button when a replay is offered
        /// in place.
        /// </summary>
        private const float DotsW = 64f;
        /// <summary>
        /// Seconds a refusal note replaces the chip section.
        /// </summary>
        private const double NoteSec = 4d;

        // Show is what the mic may do; Live adds the preference. Off keeps the invitation
        // (see DrawOffRow); the chip section collapses either way.
        internal ArenaMatch Match { get; set; }

        /// <summary>
        /// Match can also be set later through the property; Refresh reads it each time.
        /// </summary>
        public VoiceArenaStrip() { }
        public VoiceArenaStrip(ArenaMatch match)
        {
            Match = match;
        }

        internal VoiceMicButton Mic => _mic;
        internal Button ChipButton => _chip;
        internal Button DotsButton => _dots;
        internal Button TurnOnButton => _turnOn;

        private VoiceMicButton _mic;
        private Button _chip;
        private Button _dots;
        private Button _turnOn;

        /// <summary>The mic disc's rect, in this control's coordinates.</summary>
        internal Rect2 MicSlot { get; set; }
        /// <summary>The chip's rect, in this control's coordinates.</summary>
        internal Rect2 ChipSlot { get; set; }

        /// <summary>
        /// With no match the context is built from an empty duel id.
        /// </summary>
        internal string Context => VoiceClips.ArenaContext(Match?.DuelId ?? "");
        /// <summary>The mic may show: the duel is active and the opponent has not recorded.</summary>
        internal bool Shown => Match is {Status: ArenaDuelStatus.Active, OpponentRecorded: false};
        /// <summary>The mic works now: shown and switched on.</summary>
        internal bool Live => Shown && VoiceClips.Enabled;
        /// <summary>Why a tap was refused, while its time runs.</summary>
        internal string Note => _noteLeft > 0d ? _note : null;

        /// <summary>
        /// First waiting clip in this duel's context, or null when none matches.
        /// </summary>
        internal VoiceClipInfo Incoming
        {
            get
            {
                foreach (var clip in VoiceClips.Waiting)
                {
                    if (clip.Context == Context)
                        return clip;
                }
                return null;
            }
        }

        /// <summary>
        /// Walks Played from the end, so the newest match wins. Clips fetched before this row
        /// opened (_openedAt) are ignored, so an old playback never shows here.
        /// </summary>
        internal PlayedVoiceClip LastPlayed
        {
            get
            {
                for (var i = VoiceClips.Played.Count - 1; i >= 0; i--)
                {
                    var played = VoiceClips.Played[i];
                    if (played.Clip.Context == Context && played.FetchedAt >= _openedAt)
                        return played;
                }
                return null;
            }
        }

        /// <summary>
        /// Polling needs all three: app focused, row visible in the tree, and the mic live.
        /// </summary>
        internal bool PollAllowed => _focused && IsVisibleInTree() && Live;

        /// <summary>
        /// Set once in _Ready, in the same clock as VoiceClips.NowMs and FetchedAt.
        /// </summary>
        private long _openedAt;
        private bool _focused = true;
        /// <summary>
        /// Keeps ResolveOpponent from starting a second lookup while one is in flight.
        /// </summary>
        private bool _resolving;
        private string _note;
        private double _noteLeft;
        /// <summary>
        /// One style box reused by DrawNote and _Draw; its colour and radius are set before each
        /// use.
        /// </summary>
        private readonly StyleBoxFlat _box = new();

        public override void _Ready()
        {
            Name = "VoiceArenaStrip";
            // The row itself ignores the mouse; its child buttons still take taps.
            MouseFilter = MouseFilterEnum.Ignore;
            _openedAt = VoiceClips.NowMs;
            _box.AntiAliasing = true;
            _chip = MakeButton("VoiceChip", OnChip);
            _dots = MakeButton("VoiceChipDots", OnDots);
            _turnOn = MakeButton("VoiceTurnOn", OnTurnOn);
            _mic = new VoiceMicButton
            {
                Name = "VoiceMic",
                Large = false,
                Target = MicTarget,
                Refusal = OnRefusal
            };
            AddChild(_mic);
            // Both static subscriptions are removed again in _ExitTree.
            VoiceClips.Changed += Refresh;
            RouteStyle.PaletteChanged += QueueRedraw;
            Resized += Refresh;
            // The stored preference is loaded before the first Refresh so Live is right from the
            // start.
            VoiceClips.LoadPref();
            Refresh();
        }

        public override void _ExitTree()
        {
            VoiceClips.Changed -= Refresh;
            RouteStyle.PaletteChanged -= QueueRedraw;
            // Voice never plays behind a screen you left it on.
            VoiceClips.StopPlayback();
        }

        /// <summary>
        /// Focus changes only flip _focused, which feeds PollAllowed. Becoming hidden also stops
        /// playback.
        /// </summary>
        public override void _Notification(int what)
        {
            if (what == NotificationApplicationFocusOut)
            {
                _focused = false;
                return;
            }
            if (what == NotificationApplicationFocusIn)
            {
                _focused = true;
                return;
            }
            if (what == NotificationVisibilityChanged && !IsVisibleInTree())
                VoiceClips.StopPlayback();
        }

        // Polls only while the row is visible, the mic is live and the app is focused.
        public override void _Process(double delta)
        {
            VoiceClips.TickPoll(delta, PollAllowed);
            // Counts the note down each frame; on the frame it reaches zero, Refresh brings the
            // chip section back. A 4 s note at 60 fps lasts about 240 frames.
            if (_noteLeft > 0d && (_noteLeft -= delta) <= 0d)
                Refresh();
        }

        private Button MakeButton(string name, Action pressed)
        {
            // No focus and an empty style box for every state, so the button is an invisible hit
            // area over what _Draw paints.
            var button = new Button { Name = name, FocusMode = FocusModeEnum.None };
            var empty = new StyleBoxEmpty();
            foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
                button.AddThemeStyleboxOverride(state, empty);
            button.Pressed += pressed;
            AddChild(button);
            return button;
        }

        /// <summary>
        /// Called by the mic; yields null until the mic is live and the opponent's id is known.
        /// </summary>
        private (string opponentId, string context)? MicTarget()
        {
            if (!Live || Match == null)
                return null;
            var opponentId = VoiceClips.OpponentId(Match.DuelId);
            return opponentId == null ? null : (opponentId, Context);
        }

        private Rect2 ChipRect => ChipSlot;
        private Rect2 MicRect => MicSlot;

        internal void Refresh()
        {
            // Change events can arrive while the row is out of the tree; layout is skipped then.
            if (!IsInsideTree())
                return;
            var live = Live;
            var played = LastPlayed;
            // The chip section shows only when live, with no note, and with something to play or
            // show.
            var row = live && Note == null && (Incoming != null || played != null);
            // Once the duel is no longer shown (not active, or the opponent has recorded), stored
            // replays for this context are dropped.
            if (Match != null && !Shown)
                VoiceClips.DropReplaysFor(Context);
            // A replay is offered inside the chip only when nothing new is waiting.
            var inPlace = Incoming == null && played != null && VoiceClips.CanReplay(played);

            _turnOn.Visible = Shown && !live;
            _turnOn.Position = MicRect.Position;
            _turnOn.Size = MicRect.Size;

            _mic.Visible = live;
            _mic.Position = MicRect.Position;
            _mic.Size = MicRect.Size;
            // Passed relative to the mic's own position, with a fixed height of 96.
            _mic.StripRect = new Rect2(ChipRect.Position - MicRect.Position, new Vector2(ChipRect.Size.X, 96f));

            var chip = ChipRect;
            _chip.Visible = row && (Incoming != null || inPlace);
            _chip.Position = chip.Position;
            // With a 400-wide chip and a replay in place, the chip button is 336 wide and the dots
            // button covers the last 64.
            _chip.Size = inPlace ? new Vector2(chip.Size.X - DotsW, chip.Size.Y) : chip.Size;
            _dots.Visible = row && Incoming == null && played != null && VoiceClips.CanReport(played);
            _dots.Position = new Vector2(chip.End.X - DotsW, chip.Position.Y);
            _dots.Size = new Vector2(DotsW, chip.Size.Y);

            // Each Refresh retries the lookup while the opponent's id is still unknown.
            if (live && Match != null && VoiceClips.OpponentId(Match.DuelId) == null)
                ResolveOpponent();

            _mic.QueueRedraw();
            QueueRedraw();
        }

        /// <summary>Looks up the opponent's user id by name, so the mic has someone to send to.</summary>
        private void ResolveOpponent()
        {
            // Skips when a lookup is already running or the opponent name is missing or empty.
            if (_resolving || Match?.OpponentName is not {Length: > 0} name)
                return;
            _resolving = true;
            // Captured so the id is stored under the duel that was asked about, even if Match
            // changes before the reply.
            var duelId = Match.DuelId;
            var asked = NetworkService.Instance?.TryPlayerCard(null, name, response =>
            {
                _resolving = false;
                if (response.Ok)
                {
                    var card = PlayerCard.Parse(response.Body);
                    if (card?.UserId is {Length: > 0})
                    {
                        VoiceClips.RememberOpponent(duelId, card.UserId);
                        // The reply can come after this node was freed; the id is still
                        // remembered, but Refresh runs only on a live instance.
                        if (GodotObject.IsInstanceValid(this))
                            Refresh();
                        return;
                    }
                }
                // A success without a user id is dropped silently; failures other than
                // cancellation are logged.
                if (response.Failure != NakamaFailure.Cancelled && !response.Ok)
                    GD.PushWarning($"VoiceArenaStrip: player_card failed ({response.Failure}): {response.Body}");
            });
            // If the request was not sent (no service, or TryPlayerCard returned false), the flag
            // is cleared so a later Refresh can try again.
            if (asked != true)
                _resolving = false;
        }

        private void OnTurnOn()
        {
            if (!Shown || VoiceClips.Enabled)
                return;
            AudioManager.Instance?.PlaySfx("ui_open", 1f, false);
            VoiceClips.SetPref(true);
        }

        /// <summary>
        /// Returns true only when the reason is known and the note was shown; unknown reasons, or a
        /// row no longer in the tree, return false.
        /// </summary>
        private bool OnRefusal(string reason)
        {
            string note;
            switch (reason)
            {
                case "unavailable":
                    // Opponent name is shortened to 140 pixels at caption size before going into
                    // the line.
                    note = VoiceClips.UnavailableLine(UiType.Ellipsize(UiType.SemiBold, Match?.OpponentName ?? "", UiType.Caption, 140f));
                    break;
                case "slow_down":
                    note = "Wait a moment";
                    break;
                default:
                    return false;
            }
            if (!GodotObject.IsInstanceValid(this) || !IsInsideTree())
                return false;
            _note = note;
            _noteLeft = NoteSec;
            Refresh();
            return true;
        }

        private void OnChip()
        {
            // A waiting clip takes priority over a replay; taps while it is still fetching do
            // nothing.
            if (Incoming is {} clip)
            {
                if (!VoiceClips.IsFetching(clip.ClipId))
                    VoiceClips.Play(clip);
                return;
            }
            if (LastPlayed is {} again && VoiceClips.CanReplay(again))
                VoiceClips.PlayAgain(again);
        }

        private void OnDots()
        {
            if (LastPlayed is not {} played || !VoiceClips.CanReport(played))
                return;
            // The report prompt is hosted on the parent node; with no parent nothing happens.
            if (GetParent() is {} host)
                VoiceClips.AskReport(host, played.Clip);
        }

        private void DrawOffRow()
        {
            var rect = MicRect;
            // Painted into the mic slot, under the invisible Turn on button.
            CanvasDrawing.DrawRoundedFlatRect(this, rect, CanvasDrawing.PrimaryButtonFill(false, false), DuelButtons.Radius);
            VoiceArt.DrawMicLabel(this, rect, "Turn on", CanvasDrawing.PrimaryButtonInk(false));
        }

        private void DrawNote(string note)
        {
            var chip = ChipRect;
            _box.BgColor = RouteStyle.PanelInset;
            _box.SetCornerRadiusAll(36);
            DrawStyleBox(_box, chip);
            // The note may wrap to two lines: center the block, not one line.
            var width = chip.Size.X - 40f;
            var blockH = UiType.Medium.GetMultilineStringSize(
                note, HorizontalAlignment.Center, width, UiType.Caption,
                maxLines: 2, brkFlags: TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound,
                justificationFlags: TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).Y;
            // The draw position is the first line's baseline, so the ascent is added to the
            // block's top edge (center minus half the block height).
            DrawMultilineString(
                UiType.Medium,
                new Vector2(chip.Position.X + 20f, chip.GetCenter().Y - blockH / 2f + UiType.Medium.GetAscent(UiType.Caption)),
                note, HorizontalAlignment.Center, width, UiType.Caption,
                maxLines: 2, modulate: RouteStyle.TextDark.Lerp(RouteStyle.PanelCream, 0.35f),
                brkFlags: TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound,
                justificationFlags: TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound);
        }

        public override void _Draw()
        {
            // Same precedence as Refresh: off row, then note, then incoming clip, then last
            // played.
            if (!Live)
            {
                if (Shown)
                    DrawOffRow();
                return;
            }
            if (Note is {} noteText)
            {
                DrawNote(noteText);
                return;
            }
            var incoming = Incoming;
            // LastPlayed is read only when nothing is waiting.
            var played = incoming == null ? LastPlayed : null;
            if (incoming == null && played == null)
                return;
            var chip = ChipRect;
            var ink = RouteStyle.TextDark.Lerp(RouteStyle.PanelCream, 0.35f);
            _box.BgColor = RouteStyle.PanelInset;
            _box.SetCornerRadiusAll(36);
            DrawStyleBox(_box, chip);
            var pad = new Vector2(chip.Position.X + 36f, chip.GetCenter().Y);

            if (incoming != null)
            {
                DrawCircle(pad, 22f, RouteStyle.AccentOrange, antialiased: true);
                VoiceArt.DrawPlay(this, pad, 18f, RouteStyle.PanelCream);
                var duration = VoiceClips.Duration(incoming.Ms);
                var durationW = UiType.Medium.GetStringSize(duration, HorizontalAlignment.Left, -1f, UiType.Body).X;
                var textX = pad.X + 34f;
                // Width left for the name: chip end, minus 20 right padding, the duration, a 10
                // gap, minus textX. With the chip at 0–400, textX 70 and duration 40, that is 400
                // − 20 − 40 − 10 − 70 = 260.
                var name = UiType.Ellipsize(UiType.SemiBold, incoming.FromUsername, UiType.Body, chip.End.X - 20f - durationW - 10f - textX);
                // Adding a third of the font size puts the baseline so the text sits near the
                // chip's vertical center.
                DrawString(UiType.SemiBold, new Vector2(textX, chip.GetCenter().Y + UiType.Body / 3f), name,
                    fontSize: UiType.Body, modulate: RouteStyle.TextDark);
                DrawString(UiType.Medium, new Vector2(chip.End.X - 20f - durationW, chip.GetCenter().Y + UiType.Body / 3f), duration,
                    fontSize: UiType.Body, modulate: ink);
                return;
            }

            if (VoiceClips.CanReplay(played!))
            {
                DrawCircle(pad, 22f, RouteStyle.AccentOrange, antialiased: true);
                VoiceArt.DrawPlay(this, pad, 18f, RouteStyle.PanelCream);
                var textX = pad.X + 34f;
                DrawString(UiType.SemiBold, new Vector2(textX, chip.GetCenter().Y - 2f), "Play again",
                    fontSize: UiType.Body, modulate: RouteStyle.TextDark);
                DrawString(UiType.Medium, new Vector2(textX, chip.GetCenter().Y + 20f), "1 left",
                    fontSize: UiType.Caption, modulate: ink);
            }
            else
            {
                // No replay left: a check mark and "Played" in the muted ink instead of the play
                // disc.
                PlayerCardBody.DrawCheck(this, new Vector2(pad.X - 10f, pad.Y), 20f, ink, 3f);
                DrawString(UiType.SemiBold, new Vector2(pad.X + 22f, chip.GetCenter().Y + UiType.Body / 3f), "Played",
                    fontSize: UiType.Body, modulate: ink);
            }
            // Centered 32 from the chip's right end, in the middle of the 64-wide dots button.
            if (VoiceClips.CanReport(played!))
                VoiceInboxRows.DrawDots(this, new Vector2(chip.End.X - 32f, chip.GetCenter().Y), ink);
        }
    }
}
