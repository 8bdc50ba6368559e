using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI
{
    /// <summary>
    /// The season reward sheet. It opens the shared bottom drawer with the reward art, its name
    /// and lane state. The action button claims an earned tier of this lane, or offers Premium
    /// for a locked premium lane while Premium is on sale.
    /// </summary>
    public partial class SeasonRewardSheet : BottomDrawer
    {
        private readonly SeasonPassScreen _screen;
        private readonly SeasonTierBody _tier;
        private readonly bool _premium;
        private Control _body;
        private ShopGridItemPreview _shopPreview;

        // The reward art band sits below the sheet title; the name and meta lines are drawn
        // beneath it. A shop preview cell is centered vertically inside this band.
        private const float PreviewArtTop = 90f;
        private const float PreviewArtHeight = 320f;

        /// <summary>
        /// The parameterless constructor leaves the screen null. The Look-based members do not
        /// touch it, but OffersPremium and the claim and Premium actions read it.
        /// </summary>
        public SeasonRewardSheet() : this(null, new SeasonTierBody(), false) { }

        internal SeasonRewardSheet(SeasonPassScreen screen, SeasonTierBody tier, bool premium)
        {
            _screen = screen;
            _tier = tier;
            _premium = premium;
        }

        /// <summary>
        /// Every text, look and art choice reads from this one lane of the tier.
        /// </summary>
        private SeasonLaneBody Lane => _premium ? _tier.Premium : _tier.Free;
        private SeasonPassScreen.CellLook Look => SeasonPassScreen.LookOf(Lane.State);

        /// <summary>True for the premium lane while the season still has a Premium product to sell.</summary>
        private bool OffersPremium => _premium && _screen.Season != null && SeasonPassScreen.PremiumProduct(_screen.Season) != null;

        internal string NameText => SeasonPassScreen.RewardName(Lane.Reward);

        internal ShopGridItemPreview ShopPreviewForTest => _shopPreview;

        /// <summary>Lane caption, tier number, and lane state.</summary>
        internal string MetaText
        {
            get
            {
                string lane = _premium ? "Premium" : "Free";
                string tier = $" · Tier {_tier.Tier} · ";

                string state = Look switch
                {
                    SeasonPassScreen.CellLook.Claim => "ready to claim",
                    SeasonPassScreen.CellLook.Claimed => "claimed",
                    SeasonPassScreen.CellLook.NeedsPremium => "needs Premium",
                    _ => $"reach tier {_tier.Tier}",
                };

                return lane + tier + state;
            }
        }

        internal string ActionText => ActionLabel;

        // Claim for an earned tier of this lane, the Premium offer for a premium lane while
        // Premium is on sale, otherwise a plain close. Every action closes the sheet.
        protected override string ActionLabel => Look == SeasonPassScreen.CellLook.Claim
            ? "Claim"
            : OffersPremium ? SeasonPassScreen.PremiumCtaText(_screen.Season) : "Got it";

        protected override string ActionName => "ActionBtn";

        protected override void BuildContent()
        {
            _body = new PreviewBody(this) { Name = "Body", Size = new Vector2(ContentWidth, ContentHeight) };

            _shopPreview = ShopGridItemPreview.For(new GridSpotBody { Kind = "item", ItemKind = Lane.Reward.Kind, ItemId = Lane.Reward.Id }, ContentWidth);

            if (_shopPreview != null)
            {
                // Centers the preview cell vertically inside the art band. For example, a 240-tall
                // cell sits at 90 + (320 - 240) / 2 = 130.
                _shopPreview.Position = new Vector2(0f, PreviewArtTop + (PreviewArtHeight - _shopPreview.Size.Y) / 2f);
                _body.AddChild(_shopPreview);
            }

            AddChild(_body);
        }

        /// <summary>
        /// Resizes the body to the current content area so the full-width title, art panel and
        /// centered lines follow layout changes.
        /// </summary>
        protected override void ApplyLayout() => _body.Size = new Vector2(ContentWidth, ContentHeight);

        /// <summary>
        /// The body sits 40 to the right and 48 below the top the drawer supplies. The drawing code
        /// measures everything from this origin.
        /// </summary>
        protected override void MoveContent(float top) => _body.Position = new Vector2(40f, top + 48f);

        protected override void OnAction()
        {
            // Claim is checked before the Premium offer, so an earned premium tier is claimed
            // rather than sold. This order matches ActionLabel.
            if (Look == SeasonPassScreen.CellLook.Claim)
            {
                // The lane is passed as the string "premium" or "free", chosen by which lane this
                // sheet shows.
                _screen.ClaimTier(_tier.Tier, _premium ? "premium" : "free");
            }
            else if (OffersPremium)
            {
                _screen.OnPremium();
            }

            // Every branch ends here, so the sheet closes after a claim, after the Premium offer,
            // and after a plain close.
            Dismiss();
        }

        internal void PressActionForTest() => OnAction();

        private sealed partial class PreviewBody : Control
        {
            private readonly SeasonRewardSheet _sheet;

            public PreviewBody() : this(null) { }

            internal PreviewBody(SeasonRewardSheet sheet)
            {
                _sheet = sheet;
                // Ignores the mouse so clicks pass through the drawn body to the drawer and its
                // button.
                MouseFilter = MouseFilterEnum.Ignore;
            }

            public override void _Draw()
            {
                // Sheet title across the full body width.
                DrawTitle(this, "Season reward", 0f, 0f, Size.X, 0f);

                // Reward art panel, then the name and meta lines centered below it.
                Rect2 art = new(0f, PreviewArtTop, Size.X, PreviewArtHeight);

                CanvasDrawing.DrawRoundedFlatRect(this, art, SeasonPassScreen.TierRow.CellFill(_sheet._premium), 28f);

                // A shop preview replaces the drawn reward art, so the art is drawn only when no
                // preview cell was built for this reward.
                if (_sheet._shopPreview == null)
                {
                    SeasonPassScreen.DrawRewardArt(this, _sheet.Lane.Reward, art.GetCenter(), 200f);
                }

                DrawCenteredLine(_sheet.NameText, art.End.Y + 56f, UiType.Title, RouteStyle.TextDark, UiType.Bold);
                DrawCenteredLine(_sheet.MetaText, art.End.Y + 96f, UiType.Body, _sheet._premium ? RouteStyle.TextGold : RouteStyle.TitleWarm, UiType.Medium);
            }

            private void DrawCenteredLine(string text, float baseline, int size, Color color, Font font)
            {
                // Measures the text at the same size and font used to draw it, so the left edge
                // (Size.X - width) / 2 centers the line.
                float width = font.GetStringSize(text, HorizontalAlignment.Left, -1f, size).X;
                DrawString(font, new Vector2((Size.X - width) / 2f, baseline), text, HorizontalAlignment.Left, -1f, size, color);
            }
        }
    }
}
