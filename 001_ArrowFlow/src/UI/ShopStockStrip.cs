/*
 * Shows the store's stock as a grid of compact cards with a full-width ticket card underneath, and
 * turns presses into purchase requests. The constructor builds one style-less Button per Stock
 * entry as its hit target. Layout places those buttons using CardRect and chooses one label size
 * for all cards; _Draw then paints every card and the focus ring. Blocked decides both whether a
 * press raises Requested or shows a toast, and whether a card is dimmed. Because Blocked reads
 * Progress, the strip redraws on Progress.Changed between _Ready and _ExitTree. The focus
 * properties are only read here, at draw time.
 */
using System;
using System.Globalization;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>The Store's stock strip: the six consumables as compact cards plus a full-width "Arena tickets"
/// card. A card is label + icon + price. Cards at their cap stay in position, dimmed, so nothing moves.</summary>
internal sealed partial class ShopStockStrip : Control {
  internal const float MiniHeight = 64f;
  private const float MiniGap = 10f;
  private const int Columns = 3;
  // The focus ring drawn around the strip's focused card.
  private const float FocusBorderPx = 3f;
  internal const string HeartsFullToast = "Your hearts are full";

  internal sealed record StockItem(string Label, string Icon, Consumable? Consumable, string Price);

  internal static readonly StockItem[] Stock = [
    Card("Heart", Consumable.DropletRefill),
    Card("Shield", Consumable.Shield),
    Card("Guidance+", Consumable.GuidancePlus),
    Card("Par Freeze", Consumable.ParFreeze),
    Card("Eraser", Consumable.MistakeEraser),
    Card("Name Change", Consumable.NameChange),
    new("Arena tickets", "ticket", null, $"from {20.ToString(CultureInfo.InvariantCulture)}")
  ];
  /// <summary>
  /// Stock holds seven entries, so TicketsIndex is 6. CardRect uses it to give that card the whole
  /// bottom row.
  /// </summary>
  internal static readonly int TicketsIndex = Stock.Length - 1;

  public event Action<Consumable>? Requested;

  /// <summary>
  /// A value of -1 means no card is focused, and _Draw then skips the ring.
  /// </summary>
  internal int FocusIndex { get; set; } = -1;
  internal float FocusAlpha { get; set; }
  internal Color FocusColor { get; set; }

  /// <summary>
  /// Returns -1 when no consumable in Stock has the given id.
  /// </summary>
  internal static int IndexOf(string consumableId) => Array.FindIndex(
    Stock, s => s.Consumable?.Id == consumableId);

  private static StockItem Card(string label, Consumable consumable) => new(
    label, consumable.Icon, consumable, consumable.PriceCoins.ToString(CultureInfo.InvariantCulture));
  /// <summary>
  /// The ticket card has no Consumable, so it is never blocked or dimmed.
  /// </summary>
  internal static bool Blocked(StockItem item) {
    if (item.Consumable == null) { return false; }
    // Heart is capped by the three-slot bank; the others by their own per-round cap.
    if (item.Consumable.Id == "droplet-refill") {
      return Progress.Instance.BankDroplets >= 3;
    }
    return ShopConsumableRow.Maxed(item.Consumable);
  }
  /// <summary>
  /// The toast text for a press on a capped card, so it must agree with Blocked's Heart special
  /// case.
  /// </summary>
  internal static string BlockedReason(StockItem item) => item.Consumable?.Id == "droplet-refill"
    ? HeartsFullToast
    : ShopConsumableRow.MaxLabel(item.Consumable) + " " + item.Label;
  /// <summary>
  /// Computed once, in Stock order, so DrawCard can index it with the card's position. The ticket
  /// card gets an empty string.
  /// </summary>
  private static readonly string[] BlockedText = [.. Stock.Select(s => s.Consumable?.Id switch
    {
      null => "",
      "droplet-refill" => "Full",
      _ => ShopConsumableRow.MaxLabel(s.Consumable)
    })];

  private readonly Button[] _buttons = new Button[Stock.Length];
  private readonly StyleBoxFlat _card = new();
  // The focus ring: transparent body + a wide border, i.e. a ring that never fills the card.
  private readonly StyleBoxFlat _ring = new();
  private int _textSize = UiType.Body;

  public ShopStockStrip() {
    Name = "StockStrip";
    MouseFilter = MouseFilterEnum.Ignore;
    for (int i = 0; i < Stock.Length; i++) {
      StockItem item = Stock[i];
      var button = new Button {
        Name = $"Stock{i}",
        MouseFilter = MouseFilterEnum.Pass, // the whole mini-card is the hit target
        FocusMode = FocusModeEnum.None
      };
      var empty = new StyleBoxEmpty();
      // Every visual state is blanked because _Draw paints the cards, so the button only catches
      // presses.
      foreach (string state in new[] { "normal", "hover", "pressed", "focus", "disabled" }) {
        button.AddThemeStyleboxOverride(state, empty);
      }
      button.Pressed += () => {
        if (Blocked(item)) { InfoToast.Show(BlockedReason(item)); return; }
        AudioManager.Instance?.PlaySfx("ui_open");
        Requested?.Invoke(item.Consumable!);
      };
      _buttons[i] = button;
      AddChild(button);
    }
    _card.SetCornerRadiusAll(16);
    _ring.SetCornerRadiusAll(16);
    _ring.BgColor = Colors.Transparent;
    _ring.SetBorderWidthAll((int)FocusBorderPx);
    _ring.SetExpandMarginAll(4f); // the ring sits OUTSIDE the card
    CustomMinimumSize = new(0, ContentHeight);
    Resized += Layout;
  }

  /// <summary>
  /// With seven entries this gives (6 + 2) / 3 + 1 = 3 rows: two rows of three cards, then the
  /// ticket row.
  /// </summary>
  private static int Rows => (Stock.Length - 1 + Columns - 1) / Columns + 1; // the ticket card takes the last row
  /// <summary>
  /// For example, 3 × 64 + 2 × 10 = 212 px, which the constructor sets as the minimum height.
  /// </summary>
  internal static float ContentHeight => Rows * MiniHeight + (Rows - 1) * MiniGap;

  public override void _Ready() {
    Progress.Instance.Changed += QueueRedraw; // the at-cap dim reads LIVE consumable counts
    Layout();
  }

  public override void _ExitTree() {
    Progress.Instance.Changed -= QueueRedraw;
  }

  internal Rect2 CardRect(int i) {
    // For example, on a 320 px wide strip the ticket card sits at y = 2 × 74 = 148 and spans all
    // 320 px.
    if (i == TicketsIndex) { return new Rect2(0, (Rows - 1) * (MiniHeight + MiniGap), Size.X, MiniHeight); }
    // For example, on a 320 px wide strip width = (320 − 20) / 3 = 100, so card 4 lands at column
    // 1, row 1: x = 110, y = 74.
    float width = (Size.X - (Columns - 1) * MiniGap) / Columns;
    return new Rect2(i % Columns * (width + MiniGap), i / Columns * (MiniHeight + MiniGap), width, MiniHeight);
  }

  private void Layout() {
    // Before the first resize the width is zero and CardRect would give negative card widths.
    if (Size.X <= 0) { return; }
    for (int i = 0; i < Stock.Length; i++) {
      Rect2 rect = CardRect(i);
      _buttons[i].Position = rect.Position;
      _buttons[i].Size = rect.Size;
    }
    // The largest size at which every label fits beside its icon, down to a 12px floor.
    float textWidth = CardRect(0).Size.X - 48f - MiniGap;
    _textSize = UiType.Body;
    // Steps down one point at a time until every label fits, stopping at 12 even if some still
    // overflow.
    while (_textSize > 12 && Stock.Any(s =>
      UiType.SemiBold.GetStringSize(s.Label, HorizontalAlignment.Left, -1, _textSize).X > textWidth)) {
      _textSize--;
    }
    QueueRedraw();
  }

  public override void _Draw() {
    for (int i = 0; i < Stock.Length; i++) { DrawCard(i, CardRect(i)); }
    // Drawn after the cards so the ring sits on top of them. Near-zero alpha skips it altogether.
    if (FocusIndex >= 0 && FocusAlpha > 0.01f) {
      _ring.BorderColor = FocusColor with { A = FocusAlpha };
      DrawStyleBox(_ring, CardRect(FocusIndex));
    }
  }

  private void DrawCard(int i, Rect2 r) {
    StockItem item = Stock[i];
    bool maxed = Blocked(item);
    // A capped card keeps its place but draws its icon and label at 55% alpha.
    float mod = maxed ? 0.55f : 1f;
    _card.BgColor = RouteStyle.PanelCream;
    DrawStyleBox(_card, r);
    const float icon = 32f;
    Vector2 center = r.Position + new Vector2(MiniGap + icon / 2, r.Size.Y / 2);
    if (item.Consumable?.Id == "shield") {
      HeartsBar.DrawShieldCrest(this, center, icon, mod);
    } else {
      Icons.Draw(this, item.Icon, center, icon, new Color(RouteStyle.TitleWarm, mod));
    }
    float x = r.Position.X + 16f + icon;
    DrawString(UiType.SemiBold, new Vector2(x, r.Position.Y + r.Size.Y * 0.44f),
      item.Label, HorizontalAlignment.Left, r.End.X - x - 4, _textSize, new Color(RouteStyle.TextDark, mod));
    float meta = r.Position.Y + r.Size.Y * 0.74f + UiType.Caption / 2.8f;
    // A capped card shows its cap text instead of the coin icon and price.
    if (maxed) {
      DrawString(UiType.SemiBold, new Vector2(x, meta), BlockedText[i],
        HorizontalAlignment.Left, r.End.X - x - 4, UiType.Caption, RouteStyle.DropletEmpty);
    } else {
      float coin = UiType.Caption * 1.1f;
      CoinIcon.DrawCoin(this, new Vector2(x + coin / 2, r.Position.Y + r.Size.Y * 0.74f), coin);
      DrawString(UiType.Medium, new Vector2(x + coin + 4, meta),
        item.Price, HorizontalAlignment.Left, r.End.X - x - coin - 6, UiType.Caption, RouteStyle.TitleWarm);
    }
  }
}
