using System;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI
{
    /// <summary>
    /// A short 3-2-1-Go! countdown drawn over the arena just before play unlocks —
    /// the "make the round count" beat. Pure draw; the parent runs a clock,
    /// calls Advance (ticks + SFX), listens for Go (kick off play), and frees it once
    /// IsFinished. The headline reflects BestOf (a best-of round shows its total) and
    /// SuddenDeath.
    ///
    /// Timeline, 0..3.6s: the number ticks down at 1s/step; at 3s "Go!" is shown,
    /// held and faded out until 3.6s.
    /// </summary>
    public partial class ArenaCountdown : Control
    {
        public const int Steps = 3;

        public const double StepSeconds = 1.0;
        public const double GoAtSeconds = Steps * StepSeconds;
        public const double GoLingerSeconds = 0.6;
        private const float CenterX = 360f;
        private const float CircleCenterY = 700f;
        private const float CircleRadius = 132f;
        private const float FadeInSeconds = 0.2f;
        private const float HeadlineMaxWidth = 620f;

        /// <summary>The round this beat kicks off.</summary>
        public int RoundNumber { get; init; } = 1;
        public int BestOf { get; init; }
        public bool SuddenDeath { get; init; }

        public event Action? Go;

        private double _elapsed;
        /// <summary>
        /// Starts at a value Number never returns, so the first Advance always plays the tick for
        /// 3.
        /// </summary>
        private int _lastNumber = int.MaxValue;
        private bool _goFired;

        /// <summary>3..1 while counting, 0 once it is "Go!".</summary>
        public int Number => _elapsed < GoAtSeconds ? Steps - (int)(_elapsed / StepSeconds) : 0;
        public bool IsGoReached => _elapsed >= GoAtSeconds;
        public bool IsFinished => _elapsed >= GoAtSeconds + GoLingerSeconds;

        public string HeadlineText => SuddenDeath
            ? $"Round {RoundNumber} · Sudden death"
            : BestOf > 0 ? $"Round {RoundNumber} of {BestOf} · Make it count" : $"Round {RoundNumber} · Make it count";

        // Font size between Headline and Body that keeps the headline within HeadlineMaxWidth.
        internal int HeadlineSize => UiType.FitSize(UiType.SemiBold, HeadlineText, UiType.Headline, UiType.Body, HeadlineMaxWidth);
        internal float HeadlineWidth => UiType.SemiBold.GetStringSize(HeadlineText, HorizontalAlignment.Left, -1f, HeadlineSize).X;

        public override void _Ready()
        {
            SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            // Lets input pass through to the arena underneath.
            MouseFilter = MouseFilterEnum.Ignore;
            // Nothing runs per frame on its own; the parent drives time through Advance.
            SetProcess(false);
        }

        /// <summary>The parent advances the countdown; numbers and Go tick SFX in step with the count.</summary>
        public void Advance(double delta)
        {
            _elapsed += delta;
            int number = Number;
            if (number != _lastNumber)
            {
                _lastNumber = number;
                // a click for each number, a chime once it reaches "Go!"
                if (number > 0) AudioManager.Instance?.PlaySfx("coin-click", 0.4f);
                else AudioManager.Instance?.Play("chime", 0.55f);
            }

            // Fires exactly once, even if one large delta jumps straight past 1 into Go. Such a
            // jump also plays only a single sound for the skipped steps.
            if (number == 0 && !_goFired)
            {
                _goFired = true;
                Go?.Invoke();
            }

            QueueRedraw();
        }

        private float Alpha()
        {
            // Fades in linearly over the first 0.2s, so at 0.1s the overlay is at half alpha.
            float fadeIn = Mathf.Clamp((float)_elapsed / FadeInSeconds, 0f, 1f);
            float afterGo = (float)((_elapsed - GoAtSeconds) / GoLingerSeconds);
            // Before Go, afterGo is negative and clamps to full opacity. After Go, it holds for
            // the first quarter of the linger (0.15s) and then fades over 0.45s. At 3.3s, afterGo
            // = 0.5, so fadeOut = 1 - 0.25/0.75 ≈ 0.67.
            float fadeOut = 1f - Mathf.Clamp((afterGo - 0.25f) / 0.75f, 0f, 1f);
            return fadeIn * fadeOut;
        }

        public override void _Draw()
        {
            float alpha = Alpha();
            bool go = IsGoReached;

            // Covers a 720×1280 area, and CenterX is its horizontal middle.
            DrawRect(new Rect2(0f, 0f, 720f, 1280f),
                new Color(RouteStyle.Background, 0.66f * alpha));

            DrawCentered(UiType.SemiBold, go ? "Go!" : "Get ready", 388f, UiType.Heading, new Color(RouteStyle.TextGold, alpha));
            // The baseline moves with the fitted size, so the headline's top stays just below the
            // title whatever size FitSize picks.
            DrawCentered(UiType.SemiBold, HeadlineText, 410f + HeadlineSize, HeadlineSize, new Color(RouteStyle.TextDark, alpha));

            // The fraction of the current step already elapsed. At 2.25s this is 0.25, which
            // drives the arc sweep and the digit pop.
            float tickT = go ? 1f : (float)((_elapsed % StepSeconds) / StepSeconds);
            Vector2 center = new(CenterX, CircleCenterY);
            // After Go, the ring swells by up to 10% and settles back over the linger. Before Go,
            // it shrinks 3.5% across each step.
            float ringScale = go
                ? 1f + 0.1f * Mathf.Sin(Mathf.Clamp((float)((_elapsed - GoAtSeconds) / GoLingerSeconds), 0f, 1f) * Mathf.Pi)
                : 1f + 0.035f * (1f - tickT);
            float radius = CircleRadius * ringScale;
            // halo rings, drawn large→small so the brightest small one ends on top
            for (int ring = 9; ring >= 1; ring--)
            {
                float ringT = ring / 9f;
                // Falls off quadratically toward the outer rings. Ring 1 gets 0.3·(8/9)² ≈ 0.237,
                // and the clamp caps any ring at 0.30.
                float glow = 0.075f * (1f - ringT) * (1f - ringT) * 4f * alpha;
                DrawCircle(center, radius + 84f * ringT,
                    new Color(RouteStyle.AccentOrangeHighlight, Mathf.Clamp(glow, 0f, 0.30f)));
            }
            DrawCircle(center, radius, new Color(RouteStyle.AccentOrange, alpha));
            DrawArc(center, radius - 5f, 0f, Mathf.Tau, 64,
                new Color(RouteStyle.AccentOrangeHighlight, 0.9f * alpha), 6f, true);
            // the countdown arc sweeps down one step at a time, then resets
            if (!go)
            {
                DrawArc(center, radius - 5f, -Mathf.Pi / 2f, -Mathf.Pi / 2f + Mathf.Tau * (1f - tickT),
                    64, new Color(RouteStyle.CtaTitle, 0.9f * alpha), 6f, true);
            }

            if (go)
            {
                // Returns early so neither countdown digit is drawn under "GO".
                DrawDigit(center, "GO", 110, 1f, alpha);
                return;
            }

            // over the first 0.3s of each second the previous number swells and fades out
            // while the new one grows into place and fades in
            float pop = Mathf.Clamp(tickT / 0.3f, 0f, 1f);
            int number = Number;
            // At 3 there is no previous number to fade out.
            if (number < Steps)
                DrawDigit(center, (number + 1).ToString(), 150, 1f + 0.25f * pop, alpha * (1f - pop));
            DrawDigit(center, number.ToString(), 150, 0.8f + 0.2f * pop, alpha * pop);
        }

        /// <summary>One glyph, scaled about its own center.</summary>
        private void DrawDigit(Vector2 center, string text, int size, float scale, float alpha)
        {
            // Skips glyphs that would be effectively invisible, such as the outgoing digit once
            // its pop completes.
            if (alpha <= 0.01f) return;
            float width = UiType.ExtraBold.GetStringSize(text, HorizontalAlignment.Left, -1f, size).X;
            DrawSetTransform(center, 0f, new Vector2(scale, scale));
            DrawString(UiType.ExtraBold, new Vector2(-width / 2f, size * 0.365f), text,
                HorizontalAlignment.Left, -1f, size, new Color(RouteStyle.CtaTitle, alpha));
            // Restores the identity transform so later draws are not scaled or offset.
            DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        }

        private void DrawCentered(Font font, string text, float baseline, int size, Color color)
        {
            float width = font.GetStringSize(text, HorizontalAlignment.Left, -1f, size).X;
            DrawString(font, new Vector2(CenterX - width / 2f, baseline), text, HorizontalAlignment.Left, -1f, size, color);
        }
    }
}
