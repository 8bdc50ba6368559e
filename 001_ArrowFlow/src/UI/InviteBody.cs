/*
 * Lays out and paints the invite drawer's rows on a single Control. Four invisible child buttons
 * sit over the drawn regions and send presses to the sheet, and _Draw paints the visuals at the
 * same rectangles from the static rect helpers. The sheet sets ShareOpen and LinkCopied, then
 * calls Layout or Refresh, which move the buttons and the QR TextureRect and queue a redraw. _Draw
 * reads the Qr.Visible value that Refresh sets, so Refresh has to run after any state change.
 * While the share panel is open, the ticket note moves down below the QR and its caption.
 */
using Godot;

namespace ArrowFlow.UI;

// The invite drawer's body: the sheet owns the state and actions, the body draws the rows and
// forwards the touches. The ticket-note drawing lives in InviteDrawing.
internal sealed partial class InviteBody : Control {
  const float SubtitleBaseline = 94, RowsTop = 140, RowHeight = 136, RowGap = 28;
  /// <summary>
  /// TextX starts the row text after the tile: 28 + 80 + 28 = 136.
  /// </summary>
  const float RowRadius = 36, TileSize = 80, TilePad = 28, TextX = TilePad + TileSize + 28;
  const float GroupGap = 48, QrSide = 232, QrCaptionGap = 40, PillW = 176, PillH = 56;
  readonly InviteFriendSheet _sheet;
  readonly Button _challenge, _share, _getTickets, _notNow;
  internal readonly TextureRect Qr;
  readonly StyleBoxFlat _box = new();
  /// <summary>
  /// Top of the "Not now" band, supplied by Layout; both the hit button and the drawn label use it.
  /// </summary>
  float _quietTop;
  // State the sheet sets.
  internal bool ShareOpen;
  internal bool LinkCopied;

  public InviteBody(InviteFriendSheet sheet) {
    _sheet = sheet;
    // The body itself ignores the mouse; only its child buttons take touches.
    MouseFilter = MouseFilterEnum.Ignore;
    _challenge = HitButton("ChallengeBtn", sheet.OnChallenge);
    _share = HitButton("ShareBtn", sheet.OnShare);
    _getTickets = HitButton("GetTicketsBtn", sheet.OnGetTickets);
    _notNow = HitButton("NotNowQuietBtn", sheet.OnNotNow);
    // Nearest filtering keeps the QR modules sharp when scaled; the QR stays hidden until Refresh
    // finds a texture while ShareOpen is set.
    Qr = new TextureRect { Name = "SiteQr", MouseFilter = MouseFilterEnum.Ignore, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
      StretchMode = TextureRect.StretchModeEnum.Scale, TextureFilter = CanvasItem.TextureFilterEnum.Nearest, Visible = false };
    AddChild(Qr);
  }

  // A transparent hit button whose press is routed back to the sheet.
  Button HitButton(string name, System.Action pressed) {
    var b = new Button { Name = name, FocusMode = FocusModeEnum.None };
    var empty = new StyleBoxEmpty();
    // One empty style for every state makes the button invisible while it still takes presses, so
    // the drawn row beneath it shows through.
    foreach (string style in new[] { "normal", "hover", "pressed", "focus", "disabled" })
      b.AddThemeStyleboxOverride(style, empty);
    b.Pressed += pressed;
    AddChild(b);
    return b;
  }

  static Rect2 ChallengeRect(float width) => new(0, RowsTop, width, RowHeight);
  static Rect2 ShareRect(float width) => new(0, RowsTop + RowHeight + RowGap, width, RowHeight);
  /// <summary>
  /// The pill sits right-aligned inside the Challenge row, inset by TilePad and centred vertically:
  /// y = 140 + (136 - 56) / 2 = 180.
  /// </summary>
  static Rect2 PillRect(float width) => new(width - TilePad - PillW, RowsTop + (RowHeight - PillH) / 2, PillW, PillH);

  // The QR block: centred, snapped to whole screen pixels per module so the dots stay crisp.
  // Zero-sized until the texture exists, so the note under it slides up to the spec gap.
  Rect2 QrPanel() {
    // The texture width is read as the module count, one texel per module.
    int modules = Qr.Texture?.GetWidth() ?? 0;
    if (modules == 0) return new(Size.X / 2, ShareRect(Size.X).End.Y, 0, 0);
    float scale = Icons.DeviceScale();
    // The eight extra modules give a four-module margin on each side, which matches the 4-module
    // offset applied in Refresh.
    int cell = modules + 8;
    // With 25 modules at scale 2: cell 33, floor(464 / 33) = 14, side = 14 * 33 / 2 = 231, so each
    // module is 14 device pixels.
    float side = Mathf.Floor(QrSide * scale / cell) * cell / scale;
    float y = ShareRect(Size.X).End.Y + TilePad;
    // The position is scaled up, rounded and scaled back, so the panel starts on a whole device
    // pixel.
    return new(Mathf.Round((Size.X - side) / 2 * scale) / scale, Mathf.Round(y * scale) / scale, side, side);
  }

  /// <summary>
  /// When closed, the note top is 140 + 136 + 28 + 136 + 48 = 488.
  /// </summary>
  float NoteTop => ShareOpen
    ? QrPanel().End.Y + QrCaptionGap + GroupGap
    : ShareRect(Size.X).End.Y + GroupGap;

  internal void Layout(Vector2 size, float quietTop) {
    Size = size;
    _quietTop = quietTop;
    Refresh();
  }

  internal void Refresh() {
    Place(_challenge, ChallengeRect(Size.X));
    Place(_share, ShareRect(Size.X));
    Place(_getTickets, PillRect(Size.X));
    // The pill only takes presses when the challenge is unavailable, which is the same condition
    // under which _Draw paints it.
    _getTickets.Visible = !_sheet.ChallengeEnabled;
    Place(_notNow, new(0, _quietTop, Size.X, 88));
    Rect2 qr = QrPanel();
    Qr.Visible = ShareOpen && Qr.Texture != null;
    if (Qr.Visible) {
      // px is one module in body units, recovered from the panel side; the texture is offset by
      // four modules and covers only the code itself.
      float px = qr.Size.X / (Qr.Texture.GetWidth() + 8);
      Qr.Position = qr.Position + Vector2.One * px * 4f;
      Qr.Size = Vector2.One * px * Qr.Texture.GetWidth();
    }
    // A redraw is needed because _Draw depends on the new positions and on Qr.Visible.
    QueueRedraw();
  }

  static void Place(Control c, Rect2 r) { c.Position = r.Position; c.Size = r.Size; }

  public override void _Draw() {
    float w = Size.X;
    DrawCentered("Play with a friend", UiType.Bold, BottomDrawer.TitleSize, 50, RouteStyle.TextDark);
    DrawCentered("Beat someone you know. It's more fun.", UiType.Medium, UiType.Body, SubtitleBaseline, RouteStyle.TitleWarm);
    bool challenge = _sheet.ChallengeEnabled;
    // When the challenge is unavailable, the row is dimmed to 0.45 alpha and drops its chevron to
    // make room for the pill.
    DrawRow(ChallengeRect(w), "swords", "Challenge a friend", "Make a duel, share the code or QR. Costs 1 ticket.",
      challenge ? 1f : 0.45f, hideChevron: !challenge);
    if (!challenge) {
      Rect2 pill = PillRect(w);
      Box(pill, RouteStyle.AccentOrange, 28);
      Vector2 at = UiType.Bold.GetStringSize("Get tickets", fontSize: UiType.Body);
      // Adding a third of the font size to the pill's middle roughly centres the label's baseline.
      DrawString(UiType.Bold, new Vector2(pill.Position.X + (pill.Size.X - at.X) / 2, pill.Position.Y + pill.Size.Y / 2 + UiType.Body / 3f),
        "Get tickets", fontSize: UiType.Body, modulate: RouteStyle.CtaTitle);
    }
    DrawRow(ShareRect(w), "world", "Share arrowVON", "Send a link or show a QR. Free, no ticket.", 1f, hideChevron: false);
    if (Qr.Visible) {
      Rect2 qr = QrPanel();
      // The paper box fills the whole panel, margin included; its corner radius grows with the
      // side.
      Box(qr, DuelQr.Paper, (int)(qr.Size.X / 16));
      DrawCentered(InviteFriendSheet.Caption(_sheet.SharedName, LinkCopied, w), UiType.Medium, UiType.Body,
        qr.End.Y + QrCaptionGap - 8, RouteStyle.TitleWarm);
    }
    InviteDrawing.DrawTicketNote(this, _box, new Rect2(0, NoteTop, w, InviteDrawing.NoteHeight), InviteFriendSheet.TicketLine);
    // The baseline sits in the middle of the 88-high "Not now" band, 44 down, plus a third of the
    // font size.
    DrawCentered("Not now", UiType.SemiBold, UiType.Title, _quietTop + 44f + UiType.Title / 3f,
      RouteStyle.TitleWarm);
  }

  // The design's button-xxl: mauve-tint panel, orange (callout) or purple (focus) tile under the
  // glyph, Bold Heading name and Medium Body-size description. The pill-badged Challenge row hides
  // the chevron.
  void DrawRow(Rect2 r, string icon, string title, string line, float alpha, bool hideChevron) {
    Box(r, new Color(RouteStyle.PanelInset, alpha), (int)RowRadius);
    var tile = new Rect2(r.Position.X + TilePad, r.Position.Y + (r.Size.Y - TileSize) / 2, TileSize, TileSize);
    // The tile colour follows the icon name: "swords" gets orange, every other icon gets purple.
    Box(tile, new Color(icon == "swords" ? RouteStyle.AccentOrange : RouteStyle.AccentPurple, alpha), 24);
    Icons.Draw(this, icon, tile.GetCenter(), 50, new Color(RouteStyle.CtaTitle, alpha));
    // The text width leaves 216 free for the pill when the chevron is hidden, otherwise 64 for the
    // chevron.
    float textWidth = r.Size.X - TextX - (hideChevron ? 216 : 64);
    DrawString(UiType.Bold, new Vector2(TextX, r.Position.Y + 52), title, width: textWidth, fontSize: UiType.Heading,
      modulate: new Color(RouteStyle.TextDark, alpha));
    DrawMultilineString(UiType.Medium, new Vector2(TextX, r.Position.Y + 52 + 34), line, width: textWidth, fontSize: UiType.Body,
      maxLines: 2, modulate: new Color(RouteStyle.TitleWarm, alpha));
    if (!hideChevron)
      DrawString(UiType.Bold, new Vector2(r.End.X - 44, r.Position.Y + r.Size.Y / 2 + UiType.Title / 3f), "›",
        fontSize: UiType.Title, modulate: RouteStyle.TitleWarm);
  }

  void Box(Rect2 r, Color c, int radius) {
    // Every call rewrites the one shared StyleBoxFlat before drawing, so each caller must pass its
    // own colour and radius.
    _box.BgColor = c;
    _box.SetCornerRadiusAll(radius);
    DrawStyleBox(_box, r);
  }

  void DrawCentered(string text, Font font, int size, float baseline, Color color) {
    Vector2 at = font.GetStringSize(text, fontSize: size);
    DrawString(font, new Vector2((Size.X - at.X) / 2, baseline), text, fontSize: size, modulate: color);
  }
}
