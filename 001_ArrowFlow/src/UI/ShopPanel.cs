using System.Collections.Generic;
using System.Linq;
using ArrowFlow.Billing;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>The Arrow Shop — one scrolling page of sections over a single backdrop. The
/// header's back pill closes the page.</summary>
public partial class ShopPanel : Control {
	/// <summary>Restore the home wordmark on close — only when the shop was opened from
	/// home. In-level has no wordmark, and closing there must not conjure one.</summary>
	public bool RestoreWordmarkOnClose { get; set; } = true;

	// Header center lands where home's wordmark sits — the same Prompt-Medium
	// HOME_WORDMARK_FONT_SIZE line wherever the shop opens from, so the handoff
	// on close reads as the wordmark arriving rather than replacing.
	const float HeaderCenterY = 69.5f;
	const float ScrollTop = 160f;
	const float ScrollBottomMargin = 24f;
	const float BackdropTop = 140f;
	const float BackdropStrength = 1f;
	const float MarginX = 48f;
	internal const float RowHeight = 104f;
	const float RowGap = 12f;
	const float SectionHeaderHeight = 56f;

	static ShopPanel _open;

	internal static System.Action<string> OpenUrl = url => OS.ShellOpen(url);

	/// <summary>Section anchors, in page order: stock, grid, vault, coins, music,
	/// your looks. The pill row calls these by name — never by position.</summary>
	internal enum Section { AlwaysInStock, ArrowGrid, Vault, Coins, Music, YourLooks }

	// Section headers follow the release spec wording.
	internal const string StockCategory = "Always in stock";
	internal const string CoinsCategory = "Coins";
	internal static readonly string[] TabLabels = { "Grid", "Vault", "Coins" };
	static readonly Section[] PillSections = { Section.AlwaysInStock, Section.Vault, Section.Coins };
	Control[] _anchors = new Control[System.Enum.GetValues(typeof(Section)).Length];
	// Pill over the topmost section whose header has reached the top bar —
	// Always in stock while its header is still below it, so the row stays on the
	// section being read.
	const float PillLookAhead = 120f;
	const float JumpSec = 0.35f;

	// In-level, the tab row is gone: topleft is the back pill, the bar is just
	// the back pill and the toast icons.
	const float TabsTop = 146f; // below the 122px glyph-clear bar
	const float TabsHeight = 52f;
	const float TabGap = 10f;
	Button[] _tabButtons = new Button[3];
	readonly StyleBoxFlat _tabPill = new StyleBoxFlat();
	internal int ActivePill { get; private set; }

	internal ShopGridView GridView => _gridView;
	ShopGridView _gridView;
	ShopRefillsView _refills;
	ShopStockStrip _strip;
	bool HasTabs => !_inGameContext;
	Tween _jump;
	(string Kind, string Id)? _requestedItem;
	Section? _requestedSection;

	int _lastScroll = -1;

	internal ScrollContainer List => _scroll;
	internal ShopRefillsView RefillsView => _refills;
	internal ShopStockStrip Strip => _strip;
	float ListTop => HasTabs ? TabsTop + TabsHeight + 14f : ScrollTop;

	internal Rect2 TabRect(int i) {
		float w = (Size.X - 2 * MarginX - 2 * TabGap) / 3f;
		return new Rect2(MarginX + i * (w + TabGap), TabsTop, w, TabsHeight);
	}

	void BuildTabs() {
		for (int i = 0; i < _tabButtons.Length; i++) {
			Section section = PillSections[i];
			_tabButtons[i] = MakeButton($"Tab{TabLabels[i]}", default,
				() => { HapticFeedback.Selection(); AudioManager.Instance?.PlaySfx("ui_open"); JumpTo(section); });
		}
		_tabPill.SetCornerRadiusAll(26);
	}

	int ContentY(Control c) => (int)(c.GlobalPosition.Y - _content.GlobalPosition.Y);

	internal void JumpTo(Section section) {
		// Always in stock jumps to 0 and not to its header's offset, so the page top and the
		// content margin show as well.
		ScrollTo(section == Section.AlwaysInStock ? 0 : ContentY(SectionAnchor(section)));
	}

	void ScrollTo(int target) {
		// Killing the previous tween stops two jumps from fighting over scroll_vertical.
		_jump?.Kill();
		var scrollBar = _scroll.GetVScrollBar();
		// The target is clamped to the last full page (MaxValue − Page) so a jump to a short final
		// section cannot overshoot, and to at least 0 when the content is shorter than the
		// viewport.
		target = Mathf.Clamp(target, 0, Mathf.Max(0, (int)(scrollBar.MaxValue - scrollBar.Page)));
		// With reduced motion, or before the panel enters the tree where CreateTween cannot run,
		// the jump is instant. OnListScrolled is called by hand because _Process would only see
		// the change on the next frame.
		if (MotionSettings.ReducedMotion || !IsInsideTree()) {
			_scroll.ScrollVertical = target;
			OnListScrolled();
			return;
		}
		_jump = CreateTween();
		_jump.TweenProperty(_scroll, "scroll_vertical", target, JumpSec)
			.SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
	}

	internal void OnListScrolled() {
		_lastScroll = _scroll.ScrollVertical;
		// The probe looks PillLookAhead below the scroll top, so a header lights its pill 120px
		// before it reaches the top of the list.
		float probe = _lastScroll + PillLookAhead;
		int pill = 0;
		// The loop walks from the last pill down and stops at the first anchor the probe has
		// passed, so the lowest section reached wins. Index 0 is never tested and is the fallback.
		// Example: scroll 500 makes the probe 620, and with the Vault header at 600 and Coins at
		// 1400 the pill is 1.
		for (int i = PillSections.Length - 1; i > 0; i--) {
			var anchor = _anchors[(int)PillSections[i]];
			if (anchor != null && probe >= ContentY(anchor)) { pill = i; break; }
		}
		if (pill != ActivePill) {
			ActivePill = pill;
			QueueRedraw();
		}
		// The grid only processes while it's on screen.
		if (_gridView != null) {
			float gridTop = ContentY(_gridView);
			// This is an overlap test between the grid's span and the visible window [scroll,
			// scroll + height). Example: scroll 0, viewport 800, grid at 900 gives off-screen, so
			// the grid stops processing.
			bool onscreen = gridTop < _lastScroll + _scroll.Size.Y && gridTop + _gridView.Size.Y > _lastScroll;
			// SetProcess is called only when the state flips, because this runs on every scroll
			// change.
			if (_gridView.IsProcessing() != onscreen) _gridView.SetProcess(onscreen);
		}
	}

	void OnStockRequested(Consumable consumable) {
		if (consumable != null) OnConsumablePressed(consumable);
		else ScrollTo(ContentY(_refills.TicketsAnchor));
	}

	public enum ShopFocus { None, HeartRefill, Shield, NameChange }

	/// <summary>Open the shop — or pop it if it's already open, like a sheet toggle.</summary>
	public static void Toggle(Node parent, bool restoreWordmarkOnClose = true) {
		HapticFeedback.Selection();
		if (IsOpen) {
			_open.Close();
		} else {
			_open = new ShopPanel { RestoreWordmarkOnClose = restoreWordmarkOnClose };
			parent.AddChild(_open);
		}
	}

	/// <summary>Open the shop with a consumable highlighted; does nothing if it's already open.</summary>
	public static void Open(Node parent, ShopFocus focus, bool restoreWordmarkOnClose = true) {
		HapticFeedback.Selection();
		if (IsOpen) return;
		_open = new ShopPanel { _requestedFocus = focus, RestoreWordmarkOnClose = restoreWordmarkOnClose };
		parent.AddChild(_open);
	}

	/// <summary>Open the shop scrolled to one item's row; does nothing if it's already open.</summary>
	public static void OpenAt(Node parent, string kind, string id) {
		HapticFeedback.Selection();
		if (IsOpen) return;
		_open = new ShopPanel { _requestedItem = (kind, id) };
		parent.AddChild(_open);
	}

	/// <summary>
	/// Unlike the public openers, OpenTo does not check IsOpen and does not play haptics. It always
	/// makes a new panel and takes over _open.
	/// </summary>
	internal static ShopPanel OpenTo(Node parent, Section section) {
		var panel = new ShopPanel { _requestedSection = section };
		parent.AddChild(panel);
		_open = panel;
		return panel;
	}

	/// <summary>
	/// IsInstanceValid catches a panel already freed by Close. _open is never cleared, so a stale
	/// reference counts as closed.
	/// </summary>
	public static bool IsOpen => _open != null && GodotObject.IsInstanceValid(_open);
	public event System.Action<System.Action<bool>> HeartRefillRequested;
	public event System.Action<System.Action<bool>> ShieldRequested;

	/// <summary>In-level flavor: only the consumables a run can buy.</summary>
	public static ShopPanel OpenInGame(Node parent, ShopFocus focus, System.Func<bool> refillBlocked = null) {
		_open = new ShopPanel { RestoreWordmarkOnClose = false, _inGameContext = true, _requestedFocus = focus,
			_refillBlocked = refillBlocked };
		parent.AddChild(_open);
		return _open;
	}

	bool _inGameContext;
	ShopPanel.ShopFocus _requestedFocus = ShopFocus.None;
	ShopConsumableRow _focusedRow;
	Color _focusColor;
	double _focusRemaining;
	double _focusAge;
	double _returnCountdown;
	const float FocusFadeSec = 2.5f;
	const float ReturnBeatSec = 0.8f;
	const float FocusPulseHz = 9f;
	internal const float FocusExpandPx = 4f;
	System.Func<bool> _refillBlocked;
	ScrollContainer _scroll;
	Control _content;
	VBoxContainer _listStack;
	AnimatedBackdrop _backdrop;
	internal Control SectionAnchor(Section section) => _anchors[(int)section];

	// Music is the fifth category in the shop.
	internal const string MusicCategory = "Music";
	StyleBoxFlat _backPill = new StyleBoxFlat();
	const float CoinPillMargin = 24f;
	const float BackPillWidth = 82f;
	readonly List<ShopItemRow> _itemRows = new List<ShopItemRow>();
	readonly List<ShopSurfaceRow> _surfaceRows = new List<ShopSurfaceRow>();
	readonly List<ShopEffectRow> _effectRows = new List<ShopEffectRow>();
	readonly List<ShopCosmeticRow> _cosmeticRows = new List<ShopCosmeticRow>();
	readonly List<ShopConsumableRow> _consumableRows = new List<ShopConsumableRow>();
	readonly List<MusicPackRow> _packRows = new List<MusicPackRow>();
	string _pendingSpend;
	string _stickyPreviewSkinId, _stickyPreviewSurfaceId;
	readonly HashSet<string> _soldBackIds = new HashSet<string>();
	internal const string MusicPackKind = "trackpack";
	(string Skin, string Effect) _syncedLook = (null, null);
	double _sellTick;

	internal const string NameChangeBoughtToast = "Name Change ready";
	internal const string GuidancePlusBoughtToast = "Guidance+ owned — your next hint costs no heart";
	internal const string ParFreezeBoughtToast = "Par Freeze owned — saves a slow 3★";
	internal const string MistakeEraserBoughtToast = "Mistake Eraser owned — saves a 3★ from one slip";
	internal const string ExitTrailsCategory = "Exit Trails";
	internal const string PaletteSubtitle = "Replaces your skin while equipped";

	internal AnimatedBackdrop BackdropForTest => _backdrop;

	/// <summary>Solid bands are opaque and the sheet is the top of the run: when any
	/// live Control sits across the middle of the panel, the wall and its ticker
	/// behind it are dead work, so the backdrop hides until the cover clears.</summary>
	bool IsCovered() {
		if (Size.X <= 0 || Size.Y <= 0) return false;
		// The rect is shrunk by 2% of its smaller side, so a cover a pixel or two short of the
		// edges still counts as enclosing. Example: a 1080×1920 panel shrinks by about 21.6px on
		// each side.
		Rect2 mine = GetGlobalRect().Grow(-0.02f * Mathf.Min(Size.X, Size.Y));
		bool Covers(Node node, int from) {
			for (int i = from; i < node.GetChildCount(); i++)
				if (node.GetChild(i) is Control c && c.Visible && c.GetGlobalRect().Encloses(mine))
					return true;
			return false;
		}
		// The backdrop's siblings and everything stacked after this panel — dock,
		// toast rail, exit dialog — count; the panel's own child rows never could.
		return Covers(this, _backdrop.GetIndex() + 1)
			|| (GetParent() is Node parent && Covers(parent, GetIndex() + 1));
	}

	public override void _Process(double delta) {
		bool covered = IsCovered();
		// Visible is written only when it differs, so the frame loop does not set it every frame.
		if (_backdrop.Visible == covered) _backdrop.Visible = !covered;
		// Scroll is polled here as well as driven by OnListScrolled, because tweens and drags
		// change ScrollVertical without calling it.
		if (_scroll.ScrollVertical != _lastScroll) OnListScrolled();
		// Requested focus: pulse and fade the highlight. After an in-level buy,
		// pause one beat and leave the page.
		if (_focusRemaining > 0) {
			_focusAge += delta;
			_focusRemaining = System.Math.Max(0, _focusRemaining - delta);
			// The alpha is a linear fade over FocusFadeSec times a ripple between 0.5 and 1.0 at
			// FocusPulseHz radians per second. Example: with 1.25s left the peak is 0.5.
			float alpha = Mathf.Clamp((float)(_focusRemaining / FocusFadeSec), 0, 1)
				* (0.75f + 0.25f * System.MathF.Cos((float)_focusAge * FocusPulseHz));
			if (_focusedRow != null) {
				// The focused row is raised while it glows so its expanded highlight draws over
				// its neighbours, then drops back to 0 on the last tick.
				_focusedRow.ZIndex = _focusRemaining > 0 ? 1 : 0;
				_focusedRow.FocusAlpha = alpha;
				_focusedRow.QueueRedraw();
			}
			if (_strip != null) { _strip.FocusAlpha = alpha; _strip.QueueRedraw(); }
		}
		if (_returnCountdown > 0) {
			_returnCountdown = System.Math.Max(0, _returnCountdown - delta);
			// After an in-level buy the shop closes by itself once ReturnBeatSec has passed.
			if (_returnCountdown <= 0) Close();
		}
		// Sell windows expire while the shop is open; cheaply re-check the visible
		// rows a few times a second instead of polling every frame.
		_sellTick += delta;
		// The sell state is re-checked about four times a second. The early return skips only this
		// check; the focus and return timers above still run every frame.
		if (_sellTick < 0.25) return;
		_sellTick = 0;
		foreach (var row in _itemRows)
			if (row.RefreshSellState() || row.SellCountdownLive) row.QueueRedraw();
		foreach (var row in _surfaceRows)
			if (row.RefreshSellState() || row.SellCountdownLive) row.QueueRedraw();
	}

	internal const float SpendStatusBaseline = 132f; // under the header, above the strip
	List<Control> _vaultRows = new List<Control>();
	internal const string VaultCategory = "The Vault";
	internal const string BoardSurfacesCategory = "Board Surfaces";
	List<(ShopSectionHeader Header, List<(Control Row, System.Func<bool> Owned)> Group)> _looks = new();

	public override void _Ready() {
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		MouseFilter = MouseFilterEnum.Stop;
		_syncedLook = (Cosmetics.Instance.EquippedSkinId, Cosmetics.Instance.EquippedEffectId);

		// The fixed wordmark is hidden on open. Close shows it again only when
		// RestoreWordmarkOnClose is set.
		SceneTransition.Instance.HideFixedWordmark(this);
		// One back affordance for every Shop home — glyph over the wordmark's
		// own pill (TopBar's BackHitRect), 60pt hit.
		MakeButton("BackBtn", TopBar.BackHitRect(268f), Close);

		_scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		AddChild(_scroll);
		var margin = new MarginContainer();
		_content = margin;
		margin.AddThemeConstantOverride("margin_left", 4);
		margin.AddThemeConstantOverride("margin_right", 24);
		margin.AddThemeConstantOverride("margin_top", 4);
		margin.AddThemeConstantOverride("margin_bottom", 4);
		_scroll.AddChild(margin);
		_listStack = new VBoxContainer();
		_listStack.AddThemeConstantOverride("separation", (int)RowGap);
		margin.AddChild(_listStack);

		// One page of sections — headers scroll with their rows, and each tab scrolls to its
		// section instead of swapping content.
		_anchors[(int)Section.AlwaysInStock] = AddHeader(StockCategory, "StockHeader");
		// In-level builds only run-sellable consumable rows, with no strip or grid, so the
		// ArrowGrid anchor stays null. JumpTo(ArrowGrid) then reads a null anchor.
		if (_inGameContext) {
			BuildConsumableRows();
		} else {
			_strip = new ShopStockStrip();
			_strip.Requested += OnStockRequested;
			_listStack.AddChild(_strip);
			_gridView = new ShopGridView(this);
			_listStack.AddChild(_gridView);
			_anchors[(int)Section.ArrowGrid] = _gridView;
		}
		// Focus must be applied after the consumable rows and the strip exist, since it looks both
		// up.
		ApplyRequestedFocus();
		BuildVaultSection();
		_anchors[(int)Section.Coins] = AddHeader(CoinsCategory, "CoinsHeader");
		// Refills sit under the coins header; RepaintAll refreshes them after a buy.
		_refills = new ShopRefillsView(this);
		_listStack.AddChild(_refills);
		_anchors[(int)Section.Music] = AddHeader(MusicCategory, "MusicHeader");

		foreach (var pack in MusicPack.Catalog) {
			var row = new MusicPackRow { Name = "Pack_" + pack.Id, Pack = pack, CustomMinimumSize = new Vector2(0, RowHeight) };
			row.Pressed += () => OnPackPressed(pack);
			_packRows.Add(row);
			_listStack.AddChild(row);
		}
		// Arrows / routes / exit trails — the shop's look categories.
		BuildYourLooks();

		// PositionScroll is run now and again after the backdrop is added. Resized keeps it in
		// step later. It does nothing while Size.X is 0.
		Resized += PositionScroll;
		Resized += QueueRedraw;
		PositionScroll();
		if (NetworkService.Instance != null) NetworkService.Instance.OnlineStateChanged += OnOnlineStateChanged;
		OnlineEconomy.WalletRead += SyncAllRowStates;
		Cosmetics.Instance.OwnershipApplied += SyncAllRowStates;

		var coinPill = new CoinPill();
		coinPill.PlaceTopRight(CoinPillMargin, HeaderCenterY);
		coinPill.Tapped += ShowCoinPacks;
		AddChild(coinPill);
		if (HasTabs) BuildTabs();

		// The animated backdrop sits behind the list; _Process hides it while
		// something opaque covers the panel.
		_backdrop = new AnimatedBackdrop {
			Name = "Backdrop", Mode = AnimatedBackdrop.BackdropMode.ArrowWeave, Strength = BackdropStrength,
			PaintBase = true, ShowBehindParent = true, ClipContents = true,
		};
		_backdrop.OffsetTop = BackdropTop;
		AddChild(_backdrop);

		PositionScroll();
		RefreshLooks();
		// The grid fetch is only started when the grid exists, which means outside a level.
		if (_gridView != null) ShopGridClient.Refresh(null);
		if (_requestedItem is { } item) {
			var row = FindItemRow(item);
			if (row != null) { FocusedItemRow = row; ScrollToWhenLaidOut(row); }
		}
		// Both launch-to paths wait one frame, because ContentY and GlobalPosition are not right
		// until the containers have been laid out.
		if (_requestedSection is var s && s != null) OpenAtSectionWhenLaidOut(s.Value);
	}

	/// <summary>Land at a section after the layout's first pass.</summary>
	async void OpenAtSectionWhenLaidOut(Section section) {
		// The panel may be freed during the awaited frame, hence the tree check after it.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		if (!IsInsideTree()) return;
		_scroll.ScrollVertical = section == Section.AlwaysInStock ? 0 : ContentY(SectionAnchor(section));
		OnListScrolled();
	}

	ShopSectionHeader AddHeader(string category, string name) {
		var header = new ShopSectionHeader { Name = name, Category = category, CustomMinimumSize = new Vector2(0, SectionHeaderHeight) };
		_listStack.AddChild(header);
		return header;
	}

	void BuildConsumableRows() {
		foreach (var consumable in Consumable.Catalog) {
			if (!Consumable.SoldInRun(consumable)) continue;
			var row = new ShopConsumableRow { Consumable = consumable, CustomMinimumSize = new Vector2(0, RowHeight) };
			// Only the heart refill row is given the in-level block check.
			if (consumable.Id == "droplet-refill") row.RefillBlocked = _refillBlocked;
			row.Pressed += () => OnConsumablePressed(consumable);
			_consumableRows.Add(row);
			_listStack.AddChild(row);
		}
	}

	void ApplyRequestedFocus() {
		if (_requestedFocus == ShopFocus.None) return;
		var (focusId, focusColor) = _requestedFocus switch {
			ShopFocus.HeartRefill => ("droplet-refill", RouteStyle.Droplet),
			ShopFocus.NameChange => ("name_change", RouteStyle.AccentOrange),
			_ => ("shield", RouteStyle.ShieldAegis),
		};
		_focusColor = focusColor;
		_focusRemaining = FocusFadeSec;
		// When no row matches, as outside a level where no consumable rows are built, only the
		// strip shows the focus.
		_focusedRow = _consumableRows.Find(r => r.Consumable.Id == focusId);
		if (_focusedRow != null) { _focusedRow.FocusColor = _focusColor; _focusedRow.FocusAlpha = 1; }
		if (_strip != null) {
			_strip.FocusIndex = ShopStockStrip.IndexOf(focusId);
			_strip.FocusColor = _focusColor;
			_strip.FocusAlpha = 1;
		}
	}

	internal Control FocusedItemRow { get; private set; }

	/// <summary>Find the row for a launch-to: built-in kinds resolve to the owning catalog row,
	/// dynamic kinds (frame, founder) are the vault list's rows themselves.</summary>
	Control FindItemRow((string Kind, string Id) item) => item.Kind switch {
		"skin" => _itemRows.Find(r => r.Skin.Id == item.Id && r.Visible) as Control ?? _gridView,
		"trail" => _effectRows.Find(r => r.Effect.Id == item.Id && r.Visible) as Control ?? _gridView,
		"frame" => _vaultRows.Find(r => r is FramePackRow),
		"founder" => _vaultRows.Find(r => r is FounderBadgeRow),
		_ => null,
	};

	async void ScrollToWhenLaidOut(Control row) {
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		if (!GodotObject.IsInstanceValid(row) || !IsInsideTree()) return;
		// This is the offset that centres the row in the viewport. A row taller than the viewport
		// gets no negative margin, so its top lines up with the top. Example: viewport 800 and row
		// 104 put the row 348px below the top.
		float targetY = row.GlobalPosition.Y - _scroll.GlobalPosition.Y
			- Mathf.Max(0, (_scroll.Size.Y - row.Size.Y) / 2);
		_scroll.ScrollVertical += (int)targetY;
		OnListScrolled();
	}

	internal void ShowCoinPacks() => JumpTo(Section.Coins);
	void PositionScroll() {
		if (Size.X <= 0) return;
		// The stack is as wide as the panel minus the side margins, so rows fill the scroll width.
		_listStack.CustomMinimumSize = new Vector2(Size.X - 2 * MarginX, 0);
		// The −4 offset and the +8 size cancel the margin container's 4px insets, so row edges sit
		// exactly on MarginX and ListTop.
		_scroll.Position = new Vector2(MarginX - 4f, ListTop - 4f);
		// The bottom margin leaves the list a gap against the bottom edge.
		float viewportH = Size.Y - ListTop - 24f;
		_scroll.Size = new Vector2(Size.X - 2 * MarginX + 8f + ScrollGutter.Extra(_scroll),
			viewportH + 8f);
		for (int i = 0; i < _tabButtons.Length; i++) if (_tabButtons[i] is Button b) {
			Rect2 r = TabRect(i);
			b.Position = r.Position;
			b.Size = r.Size;
		}
		if (_gridView != null)
			// The grid fits the viewport below its header and the stock strip.
			_gridView.FitHeight = viewportH - SectionHeaderHeight - ShopStockStrip.ContentHeight - 24f - 4f;
	}

	void Close() {
		HapticFeedback.Selection();
		AudioManager.Instance?.PlaySfx("ui_open");
		if (RestoreWordmarkOnClose) SceneTransition.Instance.ShowFixedWordmark();
		QueueFree();
	}

	public override void _UnhandledKeyInput(InputEvent @event) {
		if (@event is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.Escape) {
			Close();
			GetViewport().SetInputAsHandled();
		}
	}

	void OnRowPressed(ArrowSkin skin) {
		// Taps on an equipped or unowned skin do nothing here; buying happens elsewhere.
		if (Cosmetics.Instance.EquippedSkinId == skin.Id || !Cosmetics.Instance.IsOwned(skin.Id)) return;
		AudioManager.Instance?.PlaySfx("ui_open");
		Cosmetics.Instance.Equip(skin.Id);
		SyncAllRowStates();
	}

	void OnSellPressed(ArrowSkin skin) {
		// Sell-back needs a skin that is not exclusive, is owned and still has refund time left.
		// Otherwise the tap is ignored.
		if (!skin.Exclusive && Cosmetics.Instance.IsOwned(skin.Id)
			&& Cosmetics.Instance.RefundWindowRemainingSeconds(skin.Id) > 0) {
			AudioManager.Instance?.PlaySfx("ui_open");
			Spend($"Selling {skin.Name}",
				done => OnlineEconomy.SellBack("skin", skin.Id, done),
				() => { _soldBackIds.Add(skin.Id); InfoToast.Show($"{skin.Name} sold — +{skin.PriceCoins} coins", ""); });
		}
	}

	void OnSurfacePressed(BoardSurface surface) {
		if (Cosmetics.Instance.EquippedSurfaceId == surface.Id || !Cosmetics.Instance.IsSurfaceOwned(surface.Id)) return;
		AudioManager.Instance?.PlaySfx("ui_open");
		Cosmetics.Instance.EquipSurface(surface.Id);
		SyncAllRowStates();
	}

	void OnSurfaceSellPressed(BoardSurface surface) {
		if (Cosmetics.Instance.IsSurfaceOwned(surface.Id)
			&& Cosmetics.Instance.RefundWindowRemainingSeconds(surface.Id) > 0) {
			AudioManager.Instance?.PlaySfx("ui_open");
			Spend($"Selling {surface.Name}",
				done => OnlineEconomy.SellBack("surface", surface.Id, done),
				() => { _soldBackIds.Add(surface.Id); InfoToast.Show($"{surface.Name} sold — +{surface.PriceCoins} coins", ""); });
		}
	}

	void OnEffectPressed(ArrowEffect effect) {
		if (Cosmetics.Instance.EquippedEffectId == effect.Id) return;
		if (Cosmetics.Instance.IsEffectOwned(effect.Id)) {
			AudioManager.Instance?.PlaySfx("ui_open");
			Cosmetics.Instance.EquipEffect(effect.Id);
			SyncAllRowStates();
		} else if (effect.IsGift) {
			AudioManager.Instance?.PlaySfx("ui_open");
			if (!effect.IsUnlockedAt(Progress.Instance.HighestClearedLevel)) {
				InfoToast.Show($"Unlocks at level {effect.UnlockLevel}", "");
				return;
			}
			Spend($"Claiming {effect.Name}",
				done => OnlineEconomy.Purchase("effect", effect.Id, null, null, done),
				() => Cosmetics.Instance.EquipEffect(effect.Id));
		}
	}

	void OnEffectUpsell() {
		var trail = ArrowEffect.Find("arrow-trail");
		if (trail != null) OnEffectPreview(trail);
	}

	void OnEffectPreview(ArrowEffect effect) {
		// The effect previews inside a full arrow + board composition: the sticky
		// skin and surface picked in earlier previews carry over — never one that
		// has been sold back.
		var skin = _stickyPreviewSkinId is string s && CanCompose(s) ? ArrowSkin.Find(s) : null;
		var surface = _stickyPreviewSurfaceId is string k && CanCompose(k) ? BoardSurface.Find(k) : null;
		AudioManager.Instance?.PlaySfx("ui_open");
		AddChild(new ShopPreviewScreen { Effect = effect, ComposedSkin = skin, ComposedSurface = surface });
	}

	void OnFormPressed(ArrowForm form) {
		if (Cosmetics.Instance.EquippedFormId == form.Id || !Cosmetics.Instance.IsFormOwned(form.Id)) return;
		AudioManager.Instance?.PlaySfx("ui_open");
		Cosmetics.Instance.EquipForm(form.Id);
		SyncAllRowStates();
	}

	void OnPalettePressed(RoutePalette palette) {
		if (Cosmetics.Instance.EquippedPaletteId == palette.Id || !Cosmetics.Instance.IsPaletteOwned(palette.Id)) return;
		AudioManager.Instance?.PlaySfx("ui_open");
		Cosmetics.Instance.EquipPalette(palette.Id);
		SyncAllRowStates();
	}

	void OnFormPreview(ArrowForm form) {
		AudioManager.Instance?.PlaySfx("ui_open");
		AddChild(new ShopPreviewScreen { Form = form });
	}

	void OnPalettePreview(RoutePalette palette) {
		AudioManager.Instance?.PlaySfx("ui_open");
		AddChild(new ShopPreviewScreen { Palette = palette });
	}

	// Every buy goes through the server: pending state shows while the call is in
	// flight, and it settles with the server's balance — never a local +/- guess.
	internal void Spend(string what, System.Func<System.Action<SpendResult>, bool> start,
		System.Action onSuccess = null, System.Action<SpendResult> onResult = null) {
		if (!OnlineEconomy.IsOnline) { InfoToast.Show("Spending needs a connection", ""); return; }
		if (OnlineEconomy.SpendInFlight) return;
		// Spend runs one call at a time: a second tap while OnlineEconomy reports a spend in
		// flight is dropped silently, with no toast, so the pending status line stays on the first
		// buy.
		_pendingSpend = what;
		// start returns false when the call could not be sent. Then the callback never runs, so
		// the pending label is cleared here and the offline toast is shown instead.
		if (!start(result => {
			// onSuccess runs before the validity check, so grants such as adding tracks or
			// equipping still land when the panel was freed mid-call. Only the sound, toast and
			// repaint need a live panel.
			if (result.Ok) onSuccess?.Invoke();
			_pendingSpend = null;
			if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
			if (result.Ok) AudioManager.Instance?.PlaySfx("coin-click");
			else if (result.Message != "The grid changed") InfoToast.Show(result.Message, "");
			onResult?.Invoke(result);
			// Everything the shop just re-read: refill counts, gallery states,
			// whether the coin packs show. One truth, server's balance.
			RepaintAll();
		})) {
			_pendingSpend = null;
			InfoToast.Show("Spending needs a connection", "");
		}
		// This repaint shows the pending label straight away. The one inside the callback settles
		// the rows on the server's result.
		RepaintAll();
	}

	void RepaintAll() {
		SyncAllRowStates();
		foreach (var row in _consumableRows) row.QueueRedraw();
		foreach (var row in _packRows) row.QueueRedraw();
		MusicPackSheet.Current?.Refresh();
		RepaintVault();
		_strip?.QueueRedraw();
		_gridView?.QueueRedraw();
		_refills.QueueRedraw();
	}

	void OnSurfacePreview(BoardSurface surface) {
		// Board previews run arrows over the chosen surface — the sticky skin
		// carries across every board.
		_stickyPreviewSurfaceId = surface.Id;
		var skin = _stickyPreviewSkinId is string s && CanCompose(s) ? ArrowSkin.Find(s) : null;
		// A sticky skin that has been sold back is forgotten here, so it does not come back in
		// later previews.
		if (skin == null) _stickyPreviewSkinId = null;
		AudioManager.Instance?.PlaySfx("ui_open");
		AddChild(new ShopPreviewScreen { Surface = surface, ComposedSkin = skin });
	}

	void OnSkinPreview(ArrowSkin skin) {
		_stickyPreviewSkinId = skin.Id;
		var surface = _stickyPreviewSurfaceId is string s && CanCompose(s) ? BoardSurface.Find(s) : null;
		if (surface == null) _stickyPreviewSurfaceId = null;
		AudioManager.Instance?.PlaySfx("ui_open");
		AddChild(new ShopPreviewScreen { Skin = skin, ComposedSurface = surface });
	}

	// Sticky skin + board compositions never use one that's been sold back.
	bool CanCompose(string stickyId) => !_soldBackIds.Contains(stickyId);

	void OnConsumablePressed(Consumable consumable) {
		if (ShopConsumableRow.Maxed(consumable)) return; // the row already reads Owned
		AudioManager.Instance?.PlaySfx("ui_open");
		if (_inGameContext) {
			// In a level, purchases go to the host through the events: heart refill, or shield for
			// everything else. With no subscriber the tap does nothing.
			var request = consumable.Id == "droplet-refill" ? HeartRefillRequested : (ShieldRequested as System.Action<System.Action<bool>>);
			if (request == null) return;
			request(bought => {
				if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
				if (bought) {
					AudioManager.Instance?.PlaySfx("coin-click");
					_returnCountdown = ReturnBeatSec;
				}
				RepaintAll();
			});
			return;
		}
		// A coin shortfall opens the top-up drawer only while online. Offline, Spend shows the
		// connection toast instead.
		if (OnlineEconomy.IsOnline && Progress.Instance.Coins < consumable.PriceCoins) {
			TopUpDrawer.Open(this, consumable.Name, consumable.PriceCoins);
			return;
		}
		if (consumable.Id == "droplet-refill") {
			Spend("Buying a heart",
				done => OnlineEconomy.Purchase("heart", null, null, null, done),
				() => InfoToast.Show("+1 heart · −25 coins", ""));
		} else if (consumable.Id == "name_change") {
			Spend("Buying a name change",
				done => OnlineEconomy.Purchase("name_change", null, null, null, done),
				() => InfoToast.Show("Name Change ready", ""));
		} else if (consumable.Id == "guidance_plus") {
			Spend("Buying a Guidance+",
				done => OnlineEconomy.Purchase("guidance_plus", null, null, null, done),
				() => InfoToast.Show("Guidance+ owned — your next hint costs no heart", ""));
		} else if (consumable.Id == "par_freeze") {
			Spend("Buying a Par Freeze",
				done => OnlineEconomy.Purchase("par_freeze", null, null, null, done),
				() => InfoToast.Show("Par Freeze owned — saves a slow 3★", ""));
		} else if (consumable.Id == "mistake_eraser") {
			Spend("Buying a Mistake Eraser",
				done => OnlineEconomy.Purchase("mistake_eraser", null, null, null, done),
				() => InfoToast.Show("Mistake Eraser owned — saves a 3★ from one slip", ""));
		} else {
			Spend("Buying a shield",
				done => OnlineEconomy.Purchase("shield", null, null, null, done),
				() => InfoToast.Show("Shield owned — absorbs your next mistake", ""));
		}
	}

	void OnPackPressed(MusicPack pack) {
		AudioManager.Instance?.PlaySfx("ui_open");
		MusicPackSheet.Open(this, pack, OnPackBuy);
	}

	void OnPackBuy(MusicPack pack) {
		bool Owned(MusicTrack t) => Cosmetics.Instance.IsTrackOwned(t.Id);
		int price = MusicPack.Price(pack.MissingCoins(Owned));
		// A full pack is a sheet dead end, not a tap that no-ops.
		if (price == 0 && pack.OwnedCount(Owned) == pack.Tracks.Length) return;
		if (OnlineEconomy.IsOnline && Progress.Instance.Coins < price) {
			TopUpDrawer.Open(this, pack.Name, price, () => OnPackBuy(pack));
			return;
		}
		// Credit exactly the tracks the server grants — same missing set, same
		// order — so the player's library matches their ownership row; already-
		// owned tracks in the pack are never re-added.
		var missing = pack.Tracks.Where(t => !Owned(t)).ToArray();
		Spend($"Buying {pack.Name}",
			done => OnlineEconomy.Purchase(MusicPackKind, pack.Id, null, null, done),
			() => {
				// Owned is checked again after success, so only tracks the refreshed ownership now
				// reports are added. A track the server did not grant stays out of the player's
				// library.
				foreach (var track in missing)
					if (Owned(track)) MusicPlayer.Instance?.AddOwnedTrack(track);
				InfoToast.Show($"{pack.Name} is in your music", "");
			});
	}

	void SyncAllRowStates() {
		// Signals such as WalletRead can fire after the panel has been freed, so this guard stops
		// access to dead rows.
		if (!GodotObject.IsInstanceValid(this)) return;
		SyncLookIfChanged();
		RefreshLooks();
		foreach (var row in _itemRows) { row.RefreshSellState(); row.QueueRedraw(); }
		foreach (var row in _surfaceRows) { row.RefreshSellState(); row.QueueRedraw(); }
		foreach (var row in _effectRows) row.QueueRedraw();
		foreach (var row in _cosmeticRows) row.QueueRedraw();
		QueueRedraw();
	}

	/// <summary>Presence must follow the look itself: every look mutation (purchase
	/// via any row, sell-back, grant) lands here, so a move that inlines no equip
	/// call still refreshes the ticker. Send re-reads live state, so one sync per
	/// look change is deterministic, not a hot-path write.</summary>
	void SyncLookIfChanged() {
		var look = (Cosmetics.Instance.EquippedSkinId, Cosmetics.Instance.EquippedEffectId);
		// Presence is synced only when the skin or effect pair actually changes, so repeated
		// repaints do not resend it.
		if (look == _syncedLook) return;
		_syncedLook = look;
		NetworkService.Instance?.TrySyncLook();
	}

	void OnOnlineStateChanged() => RepaintAll();

	public override void _ExitTree() {
		_jump?.Kill();
		// Every subscription made in _Ready and BuildVaultSection is undone here. The static
		// events would otherwise call into a freed panel.
		if (NetworkService.Instance != null) NetworkService.Instance.OnlineStateChanged -= OnOnlineStateChanged;
		Iap.Changed -= RepaintVault;
		OnlineEconomy.WalletRead -= RepaintVault;
		OnlineEconomy.WalletRead -= SyncAllRowStates;
		Cosmetics.Instance.OwnershipApplied -= SyncAllRowStates;
	}

	internal const string RestorePurchasesLabel = "Restore purchases";

	void BuildVaultSection() {
		var header = AddHeader(VaultCategory, "VaultHeader");
		if (Iap.Available) header.AddAction(RestorePurchasesLabel, "RestorePurchasesBtn", Iap.Restore);
		_anchors[(int)Section.Vault] = header;

		// The founder badge leads the vault rows.
		var founderBadgeRow = new FounderBadgeRow { CustomMinimumSize = new Vector2(0, RowHeight) };
		founderBadgeRow.InfoRequested += () => AddChild(InfoModal.FounderBadge());
		_vaultRows.Add(founderBadgeRow);

		_vaultRows.Add(new FlagPackRow { CustomMinimumSize = new Vector2(0, RowHeight) });
		_vaultRows.Add(new FramePackRow { CustomMinimumSize = new Vector2(0, RowHeight) });
		_vaultRows.Add(new StarterPackRow { CustomMinimumSize = new Vector2(0, RowHeight) });
		foreach (var row in _vaultRows) _listStack.AddChild(row);
		Iap.Changed += RepaintVault;
		OnlineEconomy.WalletRead += RepaintVault;
	}

	void RepaintVault() {
		foreach (var row in _vaultRows)
			if (GodotObject.IsInstanceValid(row)) row.QueueRedraw();
	}

	// Owned-looks group headers read "Your <category>".
	internal static string LooksHeader(string category) => "Your " + category.ToLowerInvariant();

	void BuildYourLooks() {
		var cos = Cosmetics.Instance;
		// Owned looks, group by group: arrow effects (gift effects show too), exit
		// trails, route palettes, arrow skins, arrow forms, board surfaces.
		var effectGroup = LooksGroup(ArrowEffect.Category);
		foreach (var effect in ArrowEffect.Catalog)
			if (effect.Trail == null)
				effectGroup.Add((EffectRow(effect), () => cos.IsEffectOwned(effect.Id) || effect.IsGift));
		// The first looks group is the arrow effects, so "your looks" anchors to its header.
		_anchors[(int)Section.YourLooks] = _looks[0].Header;
		var exitTrailGroup = LooksGroup(ExitTrailsCategory);
		foreach (var effect in ArrowEffect.Catalog)
			if (effect.Trail != null)
				exitTrailGroup.Add((EffectRow(effect), () => cos.IsEffectOwned(effect.Id)));

		var paletteGroup = LooksGroup(RoutePalette.Category);
		foreach (var palette in RoutePalette.Catalog) {
			var row = CosmeticRow(palette.Id, palette.Name, PaletteSubtitle, palette.PriceCoins,
				() => cos.IsPaletteOwned(palette.Id), () => cos.EquippedPaletteId == palette.Id,
				(ci, center, radius) => ShopCosmeticRow.DrawPaletteSwatch(ci, palette, center, radius));
			row.Pressed += () => OnPalettePressed(palette);
			row.PreviewRequested += () => OnPalettePreview(palette);
			paletteGroup.Add((row, row.IsOwned));
		}

		// The skins group takes its header from the first catalog skin, so the skin catalog must
		// not be empty.
		var skinGroup = LooksGroup(ArrowSkin.Catalog[0].Category);
		foreach (var skin in ArrowSkin.Catalog) {
			var row = new ShopItemRow { Skin = skin, CustomMinimumSize = new Vector2(0, RowHeight) };
			row.Pressed += () => OnRowPressed(skin);
			row.SellRequested += () => OnSellPressed(skin);
			row.PreviewRequested += () => OnSkinPreview(skin);
			_itemRows.Add(row);
			_listStack.AddChild(row);
			skinGroup.Add((row, () => cos.IsOwned(skin.Id)));
		}

		var formGroup = LooksGroup(ArrowForm.Category);
		foreach (var form in ArrowForm.Catalog) {
			var row = CosmeticRow(form.Id, form.Name, "", form.PriceCoins,
				() => cos.IsFormOwned(form.Id), () => cos.EquippedFormId == form.Id,
				(ci, center, radius) => ShopCosmeticRow.DrawFormSwatch(ci, form, center, radius));
			row.Pressed += () => OnFormPressed(form);
			row.PreviewRequested += () => OnFormPreview(form);
			formGroup.Add((row, row.IsOwned));
		}

		var surfaceGroup = LooksGroup(BoardSurfacesCategory);
		foreach (var surface in BoardSurface.Catalog) {
			var row = new ShopSurfaceRow { Surface = surface, CustomMinimumSize = new Vector2(0, RowHeight) };
			row.Pressed += () => OnSurfacePressed(surface);
			row.SellRequested += () => OnSurfaceSellPressed(surface);
			row.PreviewRequested += () => OnSurfacePreview(surface);
			_surfaceRows.Add(row);
			_listStack.AddChild(row);
			surfaceGroup.Add((row, () => cos.IsSurfaceOwned(surface.Id)));
		}
	}

	List<(Control Row, System.Func<bool> Owned)> LooksGroup(string category) {
		var group = new List<(Control Row, System.Func<bool> Owned)>();
		_looks.Add((AddHeader(LooksHeader(category), "Looks_" + category.Replace(" ", "")), group));
		return group;
	}

	ShopEffectRow EffectRow(ArrowEffect effect) {
		var row = new ShopEffectRow { Effect = effect, CustomMinimumSize = new Vector2(0, RowHeight) };
		row.Pressed += () => OnEffectPressed(effect);
		row.PreviewRequested += () => OnEffectPreview(effect);
		row.UpsellRequested += OnEffectUpsell;
		_effectRows.Add(row);
		_listStack.AddChild(row);
		return row;
	}

	ShopCosmeticRow CosmeticRow(string id, string name, string subtitle, int price,
		System.Func<bool> owned, System.Func<bool> equipped, System.Action<CanvasItem, Vector2, float> swatch) {
		var row = new ShopCosmeticRow {
			ItemId = id, ItemName = name, Subtitle = subtitle, PriceCoins = price,
			IsOwned = owned, IsEquipped = equipped, DrawSwatch = swatch,
			CustomMinimumSize = new Vector2(0, RowHeight),
		};
		_cosmeticRows.Add(row);
		_listStack.AddChild(row);
		return row;
	}

	void RefreshLooks() {
		foreach (var (header, group) in _looks) {
			bool any = false;
			// A group's header is hidden when none of its rows are owned.
			foreach (var (row, owned) in group) { row.Visible = owned(); any |= row.Visible; }
			header.Visible = any;
		}
	}

	Button MakeButton(string name, Rect2 rect, System.Action onPressed) {
		var b = new Button { Name = name, Position = rect.Position, Size = rect.Size };
		var flat = new StyleBoxEmpty();
		b.AddThemeStyleboxOverride("normal", flat);
		b.AddThemeStyleboxOverride("hover", flat);
		b.AddThemeStyleboxOverride("pressed", flat);
		b.AddThemeStyleboxOverride("focus", flat);
		b.Pressed += onPressed;
		AddChild(b);
		return b;
	}

	public override void _Draw() {
		DrawRect(new Rect2(0, 0, Size.X, BackdropTop), RouteStyle.Background);
		Vector2 backCenter = new Vector2(MarginX + 24f, HeaderCenterY);
		Vector2 backSize = new Vector2(BackPillWidth, 58f) * TopBar.Scale;
		_backPill.BgColor = RouteStyle.PanelInset;
		// The radius is half the height, which gives a full stadium pill.
		_backPill.SetCornerRadiusAll((int)(backSize.Y / 2));
		DrawStyleBox(_backPill, new Rect2(backCenter - backSize / 2, backSize));
		TopBar.DrawRowIcon(this, "arrow-back-up", backCenter, RouteStyle.TextDark);
		TopBar.DrawRowTitle(this, "Shop", Size.X);
		// Status line: offline, or the spend in flight.
		string status = !OnlineEconomy.IsOnline ? "Spending needs a connection"
			: _pendingSpend != null ? _pendingSpend + "…"
			: null;
		if (status != null) {
			Vector2 statusSize = UiType.Medium.GetStringSize(status, HorizontalAlignment.Center, -1, UiType.Body);
			DrawString(UiType.Medium, new Vector2((Size.X - statusSize.X) / 2f, SpendStatusBaseline), status,
				HorizontalAlignment.Left, -1, UiType.Body, RouteStyle.TitleWarm);
		}
		if (HasTabs) DrawTabs();
	}

	void DrawTabs() {
		for (int i = 0; i < TabLabels.Length; i++) {
			Rect2 r = TabRect(i);
			bool current = ActivePill == i;
			_tabPill.BgColor = current ? RouteStyle.AccentPurple : RouteStyle.PanelInset;
			DrawStyleBox(_tabPill, r);
			Vector2 textSize = UiType.SemiBold.GetStringSize(TabLabels[i], HorizontalAlignment.Left, -1, UiType.Body);
			// Dividing by 2.8 lowers the baseline so the label sits centred in the pill.
			DrawString(UiType.SemiBold, new Vector2(r.GetCenter().X - textSize.X / 2f, r.GetCenter().Y + UiType.Body / 2.8f),
				TabLabels[i], HorizontalAlignment.Left, -1, UiType.Body,
				current ? RouteStyle.CtaTitle : RouteStyle.TextDark);
		}
	}

	internal string SpendStatusText =>
		OnlineEconomy.IsOnline ? (_pendingSpend == null ? "" : _pendingSpend + "…") : "Spending needs a connection";
}
