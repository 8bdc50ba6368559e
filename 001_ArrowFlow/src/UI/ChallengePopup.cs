/*
 * Shows one incoming challenge as a card at the foot of the screen with the sender's avatar, a
 * title, the match terms, a countdown ring, a Join button and a close cross. Show builds a popup
 * on its own CanvasLayer under the scene root, closing any earlier one first, and remembers it in
 * a static slot. Each frame Tick fades the card in, counts _left down and closes it at zero. Join
 * plays a sound, closes the card, and only then hands the message to
 * ArenaLobbyScreen.JoinChallenge.
 */
using System;
using System.Linq;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI
{
    /// <summary>
    /// First-class branded replacement for the Desktop challenge GenericDialog. Auto-closes after 10s; on Join
    /// it hands off to ArenaLobbyScreen.JoinChallenge.
    /// </summary>
    public partial class ChallengePopup : Control
    {
        // ── Internal representation ──────────────────────────────────────────────────────────────────────

        internal const float ShowSec = 10f;
        private const float FadeSec = 0.2f;
        private const int LayerIndex = 11;

        internal const float CardW = 672f, CardH = 168f;
        private const float BottomGap = 48f;
        private const float Pad = 24f;
        private const float AvatarR = 40f;
        private const float RingR = CardH / 6f;
        private const float Radius = 28f;
        internal const string JoinLabel = "Join";

        private static ChallengePopup _current;
        /// <summary>
        /// A freed or queued-for-deletion instance reads as null, so stale references after Close
        /// or scene teardown are ignored.
        /// </summary>
        internal static ChallengePopup Current => (_current != null && GodotObject.IsInstanceValid(_current) && !_current.IsQueuedForDeletion()) ? _current : null;

        internal InboxMessage Challenge { get; }
        internal string TitleText { get; }
        internal string DetailText { get; }
        /// <summary>
        /// _left counts down from ShowSec and drives the ring and auto-close; _age counts up from
        /// zero and drives only the fade-in.
        /// </summary>
        private double _left = ShowSec;
        internal float Left => (float)_left;
        internal bool IsClosed { get; private set; }
        private double _age;

        /// <summary>
        /// Card-local coordinates: Join spans y 48–120, vertically centered in the 168 px card, and
        /// the close box ends at x 668, inside the 672 px width.
        /// </summary>
        private static readonly Rect2 JoinRect = new Rect2(488f, 48f, 140f, 72f);
        private static readonly Rect2 CloseRect = new Rect2(620f, 4f, 48f, 48f);
        private readonly ChallengeRing _ring = new ChallengeRing();

        // Godot needs a parameterless constructor; the real challenge is passed in through Show(...).
        public ChallengePopup() : this(default) { }

        private ChallengePopup(InboxMessage challenge)
        {
            Challenge = challenge;
            // An empty username falls back to a generic sender in the title.
            var from = challenge.SenderUsername.Length > 0 ? challenge.SenderUsername : "A friend";
            TitleText = from + " challenges you";
            DetailText = DetailFor(challenge.BestOf, challenge.MinArrows);
        }

        /// <summary>
        /// DetailFor(3, 5) gives "Best of 3 · at least 5 arrows"; zero or negative values give
        /// "Duel" and drop the arrow clause.
        /// </summary>
        internal static string DetailFor(int bestOf, int minArrows)
        {
            var bo = bestOf > 0 ? $"Best of {bestOf}" : "Duel";
            var ma = minArrows > 0 ? $" · at least {minArrows} arrows" : "";
            return bo + ma;
        }

        /// <summary>Adds the popup to <c>Engine.GetMainLoop() as SceneTree .Root</c> on its own CanvasLayer (layer 11).</summary>
        internal static ChallengePopup Show(InboxMessage challenge)
        {
            // Without a SceneTree main loop nothing is created and the caller gets null.
            if (Engine.GetMainLoop() is not SceneTree tree)
            {
                return null;
            }

            // Closing the previous popup frees its layer, so at most one popup is tracked.
            Current?.Close();
            var popup = new ChallengePopup(challenge);
            // Each popup gets its own CanvasLayer at layer 11 so it draws above lower layers;
            // Close frees this layer together with the popup.
            var canvasLayer = new CanvasLayer { Name = "ChallengePopupLayer", Layer = LayerIndex };
            canvasLayer.AddChild(popup);
            tree.Root.AddChild(canvasLayer);
            _current = popup;
            return popup;
        }

        public override void _Ready()
        {
            Name = "ChallengePopup";
            // The card sits centred at the foot of the screen and fades in from nothing (Tick).
            var view = GetViewportRect().Size;
            // For a 1080x1920 viewport the card lands at (204, 1704).
            Position = new Vector2((view.X - CardW) / 2f, view.Y - BottomGap - CardH);
            Size = new Vector2(CardW, CardH);
            Modulate = new Color(1f, 1f, 1f, 0f);

            // The countdown ring sits left of Join; ChallengeRing draws 4 px inside its box, so a
            // box of 2 * (RingR + 4) gives a ring of radius RingR.
            float box = (RingR + 4f) * 2f;
            _ring.Name = "Ring";
            _ring.MouseFilter = MouseFilterEnum.Ignore;
            // With RingR 28 the box is 64 px, placing the ring at (400, 52), 24 px left of Join
            // and vertically centered.
            _ring.Position = new Vector2(JoinRect.Position.X - Pad - box, (CardH - box) / 2f);
            _ring.Size = new Vector2(box, box);
            _ring.Left = (float)_left;
            AddChild(_ring);

            // The buttons are invisible hit areas over regions that _Draw paints itself.
            HitButton("JoinBtn", JoinRect, OnJoin);
            HitButton("CloseBtn", CloseRect, Close);
        }

        public override void _Draw()
        {
            var card = new Rect2(Vector2.Zero, Size);
            CanvasDrawing.DrawCardShadow(this, card, Radius, 0f);
            CanvasDrawing.DrawRoundedFlatRect(this, card, RouteStyle.PanelCream, Radius);

            // The sender's letter on their hue, then the title and the duel's terms beside it.
            var avatar = new Vector2(Pad + AvatarR, CardH / 2f);
            DrawCircle(avatar, AvatarR, LeagueRow.AvatarColorFor(Challenge.SenderUsername), true, -1f, antialiased: true);
            LeagueArt.TextCentered(this, UiType.Bold, LeagueRow.InitialFor(Challenge.SenderUsername), avatar,
                UiType.Heading, RouteStyle.PanelCream);
            float textX = avatar.X + AvatarR + Pad;
            // The text column runs from x 128 to the ring's left minus padding, 248 px, and both
            // lines are ellipsized to fit it.
            float textW = _ring.Position.X - Pad - textX;
            DrawString(UiType.Bold, new Vector2(textX, CardH / 2f - 8f),
                UiType.Ellipsize(UiType.Bold, TitleText, UiType.Heading, textW),
                HorizontalAlignment.Left, -1f, UiType.Heading, RouteStyle.TextDark);
            DrawString(UiType.Medium, new Vector2(textX, CardH / 2f + 32f),
                UiType.Ellipsize(UiType.Medium, DetailText, UiType.Body, textW),
                HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TitleWarm);

            CanvasDrawing.DrawPrimaryButton(this, JoinRect, JoinLabel);
            // The ✕: two strokes across the middle of its hit area.
            var x = CloseRect.GetCenter();
            DrawLine(x + new Vector2(-9f, -9f), x + new Vector2(9f, 9f), RouteStyle.TitleWarm, 3f, true);
            DrawLine(x + new Vector2(-9f, 9f), x + new Vector2(9f, -9f), RouteStyle.TitleWarm, 3f, true);
        }

        private void HitButton(string name, Rect2 rect, Action pressed)
        {
            // No focus mode keeps the popup from taking keyboard focus, and the empty stylebox in
            // every state hides the button's own look.
            var button = new Button
            {
                Name = name,
                FocusMode = Control.FocusModeEnum.None,
                Position = rect.Position,
                Size = rect.Size,
            };
            var empty = new StyleBoxEmpty();
            foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
                button.AddThemeStyleboxOverride(state, empty);
            button.Pressed += () => pressed?.Invoke();
            AddChild(button);
        }

        public override void _Process(double delta) => Tick(delta);

        private void Tick(double delta)
        {
            // A closed popup can still receive frames until it is freed, so Tick must stop here.
            if (IsClosed)
            {
                return;
            }

            _age += delta;
            if (Modulate.A < 1f)
            {
                // Alpha rises linearly with age, 0.5 at 0.1 s and full at 0.2 s, after which
                // Modulate is left alone.
                Modulate = new Color(1f, 1f, 1f, Mathf.Min(1f, (float)(_age / FadeSec)));
            }

            var before = ChallengeRing.Digit(_left);
            _left -= delta;
            if (_left <= 0d)
            {
                Close();
                return;
            }

            // Under reduced motion the ring is redrawn only when ChallengeRing.Digit changes;
            // otherwise it updates every frame.
            if (!MotionSettings.ReducedMotion || ChallengeRing.Digit(_left) != before)
            {
                _ring.Left = (float)_left;
                _ring.QueueRedraw();
            }
        }

        private void OnJoin()
        {
            if (IsClosed)
            {
                return;
            }

            AudioManager.Instance?.PlaySfx("ui_open");
            // The message is captured before Close so the hand-off runs after the popup is already
            // marked closed and cleared from Current.
            var target = Challenge;
            Close();
            ArenaLobbyScreen.JoinChallenge(target);
        }

        internal void Close()
        {
            if (IsClosed)
            {
                return;
            }

            IsClosed = true;
            // Only clears the slot if it still points here, so closing an older popup cannot drop
            // a newer one.
            if (_current == this)
            {
                _current = null;
            }

            // A popup created by Show is freed with its layer; one parented elsewhere frees only
            // itself.
            if (GetParent() is CanvasLayer layer)
            {
                layer.QueueFree();
            }
            else
            {
                QueueFree();
            }
        }

        // ── Test seams ──────────────────────────────────────────────────────────────────────────────────

        internal void TickForTest(double delta) => Tick(delta);

        internal void PressJoinForTest() => OnJoin();

        internal void PressCloseForTest() => Close();

        internal ChallengeRing RingForTest => _ring;

        /// <summary>
        /// Closes any live popup and also clears a stale static reference that Current would hide.
        /// </summary>
        internal static void ResetForTest()
        {
            Current?.Close();
            _current = null;
        }
    }
}
