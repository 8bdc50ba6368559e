/*
 * A bottom drawer that offers in-app coin purchases when the player is short of coins for an item.
 * It shows the shortfall, a coin pack action, an optional starter pack row and a button that just
 * closes the drawer. A static reference tracks the open drawer, and Open returns that drawer
 * instead of stacking a second one. StartPurchase records the coin balance and marks a purchase as
 * pending. OnIapChanged and OnWalletChanged then compare the balance with that record to decide
 * whether coins arrived; when they did, the drawer dismisses itself and runs the affordability
 * callback. _ExitTree removes both event subscriptions made in BuildContent.
 */
using System;
using ArrowFlow.Billing;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI
{
	public partial class TopUpDrawer : BottomDrawer
	{
		internal const string ShortTitle = "Almost there";
		internal const string PlainTitle = "Top up";
		internal const int PackCoins = 500;
		internal const string PackNote = "coins · keep the rest";
		internal const string NoStoreLine = "Coins are sold in the iPhone app";
		internal const string EarnLabel = "Earn coins by playing";
		internal const string NotAddedLine = "No coins added yet";
		private const string Loading = "…";
		private const float UnderAction = 76f;
		internal const string StarterName = "Starter Pack";
		internal const string StarterLine = "500 coins + a frame of your choice";
		internal const int StarterMinLevel = 10;
		private const string CoinsProduct = "com.melvalor.arrowflow.coins500";
		private const string StarterProduct = "com.melvalor.arrowflow.starter";

		/// <summary>
		/// Set by the constructor. _ExitTree clears it only if it still points to this drawer, so
		/// an older drawer leaving the tree cannot clear a newer one.
		/// </summary>
		private static TopUpDrawer _current;

		private readonly string _itemName;
		private readonly int _price;
		private readonly Action _onAffordable;
		private TopUpBody _body;
		private Button _earn;
		private Button _starter;
		private ShineSweep _shine;
		/// <summary>
		/// True while a purchase started here is still running in the store.
		/// </summary>
		private bool _waiting;
		/// <summary>
		/// Stays true after the first attempt, so a later wallet change can still be counted as a
		/// purchase.
		/// </summary>
		private bool _attempted;
		/// <summary>
		/// The coin balance at the moment the latest purchase was started.
		/// </summary>
		private int _coinsBefore;
		private string _product = CoinsProduct;

		/// <summary>
		/// For price 300 and have 120 this yields Count(300) + " · need " + Count(180); when have
		/// reaches price, only the price is shown.
		/// </summary>
		internal static string PriceLabel(int price, int have)
		{
			if (have < price)
			{
				return Count(price) + " · need " + Count(price - have);
			}
			return Count(price);
		}

		internal static string ToGoText(int need)
		{
			return Count(need) + " to go";
		}

		/// <summary>
		/// Shows the loading mark while the coin pack is being bought or while the store has no
		/// price for it yet.
		/// </summary>
		internal static string PackPriceText
		{
			get
			{
				if (Iap.Buying == CoinsProduct)
				{
					return Loading;
				}
				return Iap.Price(CoinsProduct) ?? Loading;
			}
		}

		internal static string ActionText(string price)
		{
			return $"Get {PackCoins} coins · {price}";
		}

		internal static string StarterPriceText
		{
			get
			{
				// Null hides the starter offer: fewer than 10 levels cleared, pack already owned,
				// or no store price.
				if ((Progress.Instance?.HighestClearedLevel ?? 0) < StarterMinLevel)
				{
					return null;
				}
				if (Cosmetics.Instance?.OwnsStarterPack ?? false)
				{
					return null;
				}
				string price = Iap.Price(StarterProduct);
				if (price == null)
				{
					return null;
				}
				return Iap.Buying == StarterProduct ? Loading : price;
			}
		}

		private static string Count(long n)
		{
			return HalvingClient.FormatCount(n);
		}

		internal static TopUpDrawer Current
		{
			get
			{
				// A freed, queued-for-deletion or dismissed drawer counts as absent, so Open will
				// build a fresh one.
				if (_current == null || !IsInstanceValid(_current) || _current.IsQueuedForDeletion() || _current.Dismissed)
				{
					return null;
				}
				return _current;
			}
		}

		internal static TopUpDrawer Open(Node from, string itemName = null, int price = 0, Action onAffordable = null)
		{
			TopUpDrawer open = Current;
			if (open != null)
			{
				return open;
			}
			// When opened from another drawer, the new drawer is attached to that drawer's parent,
			// making it a sibling rather than a child.
			Node host = from is BottomDrawer && from.GetParent() is Node parent ? parent : from;
			TopUpDrawer drawer = new TopUpDrawer(itemName, price, onAffordable);
			host.AddChild(drawer);
			return drawer;
		}

		private TopUpDrawer(string itemName, int price, Action onAffordable)
		{
			_itemName = itemName;
			// Negative prices become 0, which Bought treats as having no item to afford.
			_price = Math.Max(0, price);
			_onAffordable = onAffordable;
			_current = this;
		}

		public TopUpDrawer() : this(null, 0, null)
		{
		}

		protected override string ActionLabel => ActionText(PackPriceText);
		protected override string ActionName => "GetCoinsBtn";
		protected override float UnderActionHeight => UnderAction;
		protected override bool ActionVisible => Iap.Available;
		/// <summary>
		/// The coin pack can be bought only when no purchase is running and the store has reported
		/// a price.
		/// </summary>
		protected override bool ActionReady => Iap.Buying == null && Iap.Price(CoinsProduct) != null;

		internal string TitleText => _body.Title;
		internal string LineText => _body.LineText;
		internal string ToGo => _body.ToGo;
		internal float MeterFill => _body.Fill;
		internal string PackLine => _body.PackLine;
		internal string PackPrice => _body.PackPrice;
		internal string NoteText => _body.Note;
		internal string CtaText => ActionLabel;
		internal bool BuyShown => ActionVisible && GetNode<Button>(ActionName).Visible;
		internal ShineSweep Shine => _shine;

		internal void PressActionForTest()
		{
			OnAction();
		}

		internal void PressEarnForTest()
		{
			_earn.EmitSignal(BaseButton.SignalName.Pressed);
		}

		internal bool StarterShown => _starter.Visible;
		internal string StarterPrice => _body.StarterPrice;

		internal void PressStarterForTest()
		{
			_starter.EmitSignal(BaseButton.SignalName.Pressed);
		}

		protected override void BuildContent()
		{
			Name = "TopUpDrawer";
			_body = new TopUpBody { Name = "Body" };
			AddChild(_body);
			_shine = new ShineSweep { Name = "CtaShine", Radius = 24f };
			AddChild(_shine);

			_earn = new Button { Name = "EarnBtn", Text = EarnLabel, Flat = true };
			StyleBoxEmpty empty = new StyleBoxEmpty();
			foreach (string state in new[] { "normal", "hover", "pressed", "focus" })
			{
				_earn.AddThemeStyleboxOverride(state, empty);
			}
			_earn.AddThemeFontOverride("font", UiType.SemiBold);
			_earn.AddThemeFontSizeOverride("font_size", UiType.Body);
			foreach (string color in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
			{
				_earn.AddThemeColorOverride(color, RouteStyle.TitleWarm);
			}
			_earn.Pressed += () =>
			{
				// Presses that ended a swipe on the drawer are ignored.
				if (!PressWasSwipe)
				{
					Dismiss();
				}
			};
			AddChild(_earn);

			_starter = new Button { Name = "StarterBtn", Flat = true };
			foreach (string state in new[] { "normal", "hover", "pressed", "focus" })
			{
				_starter.AddThemeStyleboxOverride(state, empty);
			}
			_starter.Pressed += () =>
			{
				if (!PressWasSwipe)
				{
					StartPurchase(StarterProduct);
				}
			};
			AddChild(_starter);

			// _ExitTree undoes both subscriptions; Progress.Instance must already exist at this
			// point.
			Iap.Changed += OnIapChanged;
			Progress.Instance.Changed += OnWalletChanged;
			Refresh();
			ApplyLayout();
		}

		public override void _ExitTree()
		{
			Iap.Changed -= OnIapChanged;
			Progress.Instance.Changed -= OnWalletChanged;
			if (_current == this)
			{
				_current = null;
			}
		}

		private void Refresh()
		{
			int coins = Progress.Instance.Coins;
			_body.Set(_itemName, _price, coins, Iap.Available ? PackPriceText : null, StarterPriceText);
			// The starter button is shown only when the body holds a non-empty starter price.
			_starter.Visible = _body.StarterPrice.Length > 0;
			_shine.Visible = ActionVisible && ActionReady;
		}

		private void OnWalletChanged()
		{
			// Nothing to do if the balance matches what the body already shows, or if the drawer
			// is closing.
			if (_body.Have == Progress.Instance.Coins || Dismissed)
			{
				return;
			}
			// Catches coins that arrive after the store flow has ended. For example, with 200
			// coins before and a 500 pack, reaching 700 counts as bought.
			if (_attempted && !_waiting && Progress.Instance.Coins >= _coinsBefore + PackCoins)
			{
				Bought();
				return;
			}
			Refresh();
		}

		private void OnIapChanged()
		{
			if (!IsInstanceValid(this) || Dismissed)
			{
				return;
			}
			// Buying moving away from the product means the purchase finished or failed. Any gain
			// over the recorded balance counts as success; otherwise the note says nothing was
			// added.
			if (_waiting && Iap.Buying != _product)
			{
				_waiting = false;
				if (Progress.Instance.Coins > _coinsBefore)
				{
					Bought();
					return;
				}
				_body.SetNote(NotAddedLine);
			}
			Refresh();
			ApplyOffset();
		}

		private void Bought()
		{
			Dismiss();
			// The callback runs only when an item price was given and the new balance now covers
			// it.
			if (_price > 0 && Progress.Instance.Coins >= _price)
			{
				_onAffordable?.Invoke();
			}
		}

		protected override void ApplyLayout()
		{
			_body.Size = new Vector2(ContentWidth, ContentHeight);
		}

		protected override void MoveContent(float top)
		{
			_body.Position = new Vector2(PadX, top + ContentTop);
			// The starter button lies over the body's starter row.
			_starter.Position = _body.Position + TopUpBody.StarterRect.Position;
			_starter.Size = TopUpBody.StarterRect.Size;
			// The shine follows the action button; "Earn coins by playing" sits under it.
			_shine.Position = new Vector2(PadX, top + ActionTop);
			_shine.Size = new Vector2(ContentWidth, ActionHeight);
			_earn.Position = new Vector2(PadX, top + ActionTop + ActionHeight);
			_earn.Size = new Vector2(ContentWidth, UnderAction);
		}

		protected override void OnAction()
		{
			if (ActionReady)
			{
				StartPurchase(CoinsProduct);
			}
		}

		private void StartPurchase(string product)
		{
			// Refuses to start a second purchase while one is pending here or anywhere in the
			// store.
			if (Dismissed || _waiting || Iap.Buying != null)
			{
				return;
			}
			_body.SetNote("");
			_coinsBefore = Progress.Instance.Coins;
			_product = product;
			_waiting = _attempted = true;
			Iap.Buy(product);
			// If Buy did not leave this product marked as buying, nothing is awaited, but
			// _attempted stays set for OnWalletChanged.
			if (Iap.Buying != product)
			{
				_waiting = false;
			}
			Refresh();
			ApplyOffset();
		}
	}
}
