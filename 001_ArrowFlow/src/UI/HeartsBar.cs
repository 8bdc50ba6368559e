using Godot;
using System;

namespace ArrowFlow.UI;

/// <summary>Lives as pink hearts (ADR-0014 §3 / ADR-0017 §3): a dot row — filled pink
/// hearts for lives, broken hearts for spent ones, both in warm-sand palette. <b>Single
/// tap</b> (delayed <c>Tapped</c>)/<b>double tap</b> (<c>DoubleTapped</c>) — <b>nothing
/// auto</b> (the player chooses; double-tap = spend a promo token at the
/// town to refill, no token → nudge shown). Slots grow rightward through heart-2 only (the
/// band owns the right end on mobile — ADR-0016 aesthetics §5). Touch-first: the parent
/// row has a 40px+ tap target.</summary>
public partial class HeartsBar : Control
{
    private const float SlotSpacing = 54f;
    internal const float CrestSize = 25f;          // the shield's display size (glyph is 24)
    internal const float CrestFlyPx = 18f;          // the break arc's peak, canvas px (≤ ~20 — the row is two-player shared, CONTEXT §4 Lives)
    private const float CrestHoldFrac = 0.4f;       // hold-then-break: seated to here, then the arc to gone
    private const float OverflowGap = 10f;          // canvas pt between the last slot's right edge and the "+N"
    private const float OverflowWidth = 24f;        // estimated "+N" footprint (Caption hand-font) for centering only
    private double _singlePending;                 // tap timer — single vs double is a timing read
    private int _hearts;                            // filled hearts (0..cap)
    private int _shields;                           // unabsorbed crests — ONE global pool (ADR-0021; was int[] per-player in ADR-0020)
    internal const float AbsorbDurationSec = 0.45f; // the break arc's lifetime — UI motion (ADR-0012 + R3 amendments)
    private float _absorbFlash;                     // > 0 while the broken crest arcs off (one flash for a lump)
    // The per-heart overlay — "crests over hearts". The shield IS the authored Kenney
    // shield_outline (rewritten as a wide monolithic badge, ArtTest-pinned) fill-skinned
    // at runtime: the SVG carries exactly two fill colors (#E39A2B the guardian-seal fill,
    // #3A2408 its rim — both identity-pinned), and ShieldCrestTex recolors them to the
    // CURRENT skin's colors and rasterizes via Icons.SvgTexture's cache — colors are
    // RUNTIME VIEW DETAIL (CONTEXT.md), changing neither heart count nor move legality;
    // tokens don't count here (ADR-0014 §4).
    // OverflowShields: S - H unabsorbed crests that didn't fit right of the row draw as
    // an honest QUIET "+N" readout (Bold Caption in the skin token — the convention the
    // OSC17T count-variant overflow shipped); count-correct always, NEVER a third icon.
    internal static readonly Vector2 CrestOffset = new(21f, 16f); // within the 50px heart rect — gold beyond its edges
    private static string _crestKey = ShieldGlyphId;
    // Resource ID + authored monochrome source (no color — runtime tint multiplies the
    // rasterized pixels). ArtTest accepts this path only here (identity-pin exception).
    internal const string ShieldGlyphId = "shield-guardian";
    internal const string ShieldSvgPath = "res://assets/ui/shield-guardian.svg.txt";
    private const float ShieldSvgSize = 24f; // the monolithic badge's viewBox (authored + pinned)
    // The authored fill tokens (poisoned by ArtTest): the SVG's fill color → RuntimeSkin's
    // ArrowSeal guardian crest (group B); its rim → ArrowSeal.guardian_seal (the palette's
    // luminance counterpoint for Originals).
    private const string SvgFill = "#E39A2B";
    private const string SvgRim = "#3A2408";
    // The THIRD authored token: the glyph's 3px inner ring (poisoned BEFORE SvgFill/SvgRim
    // in Crest). Inside the skin fill — a brighter crest reads "lit". On no skin's HUD
    // surface: RuntimeSkin's own fill #E39A2B is the lightest authored skin color.
    private const string SvgHighlight = "#F2C98A";
    private const float HighlightLift = 0.45f; // = RuntimeSkin's const, verified equal by CrestTest
    internal static int CrestDrawsForTest; // every crest-glyph blit through ShieldCrestTex
    // Paired cache (one mutable static + an identity guard — the RouteBadge recipe):
    // Colors are not NEW-tokenschecker runtime literals; the guard keeps them current.
    private static string _crestSource;
    private static string _crestSvg;
    private static Color _crestFill;
    private static Color _crestRim;

    public event Action Tapped;       // delayed single tap → quick menu
    public event Action DoubleTapped; // two taps in quick succession

    private double _lastTapSec = -10;
    private int _cap = 1;   // the xp-tier heart cap (1..3) — the bar renders exactly this many slots

    public HeartsBar()
    {
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
    }

    // Rising only — the bank never advances and spending is a player double-tap, so the
    // count can never exceed the cap; clamp + no-op make the idempotent guard explicit.
    public void SetCap(int cap)
    {
        // A cap below 1 is raised to 1 so the row always has at least one slot.
        cap = Mathf.Max(1, cap);
        if (cap == _cap) return;
        _cap = cap;
        // A lowered cap also trims the filled count so hearts never exceed the drawn slots.
        _hearts = Mathf.Clamp(_hearts, 0, _cap);
        QueueRedraw();
    }

    // Idempotent — re-calling Set(same) does not rebuild the row ("no death-pop on refresh").
    public void Set(int hearts)
    {
        int h = Mathf.Clamp(hearts, 0, _cap);
        if (h == _hearts) return;
        _hearts = h;
        QueueRedraw();
    }

    // Idempotent on equal; shield grants clamp to the pool cap (ADR-0021).
    public void SetShields(int shields)
    {
        // The pool holds at most one crest, so OverflowShields can only be nonzero when there are
        // no filled hearts.
        int pool = Mathf.Clamp(shields, 0, 1);
        if (pool == _shields) return;
        _shields = pool;
        QueueRedraw();
    }

    public int ShieldedHearts => Mathf.Min(_shields, _hearts);

    // Crests beyond what fits above COUNTED hearts (ADR-0016: the "+N" overflow readout).
    public int OverflowShields => Mathf.Max(0, _shields - _hearts);

    internal bool BreakingForTest => _absorbFlash > 0f;

    // The breaking crest flashes for a lump (GameBoard: the one death consuming every
    // absorbable piece at once) — one break animation per event, not one per ring.
    public void TriggerShieldAbsorb()
    {
        // Under reduced motion the flash is zero, so no break arc is drawn and _Process never
        // counts down.
        _absorbFlash = MotionSettings.ReducedMotion ? 0f : AbsorbDurationSec; // diegetic → no-shake-alt
        QueueRedraw();
    }

    // Hold-then-break (decided, labyrinth-play-report 2026-05-12 — the "fun down the
    // drain" fix): t∈[0,1) → (rise_px, alpha). Seated until CrestHoldFrac (only the
    // timing shifted — HeldToFactFixTest pins the arc shape around the hold), then
    // rise² + fade to gone: accelerating away, never a linear drift.
    internal static (float FlyY, float Alpha) CrestBreak(float t)
    {
        t = Mathf.Clamp(t, 0f, 1f);
        // Alpha stays 1 through the hold, then falls linearly to 0 at t=1; e.g. t=0.7 gives 1 -
        // 0.3/0.6 = 0.5. The rise is t² over the whole range, so at t=0.4 the crest has already
        // lifted 18·0.16 ≈ 2.9px.
        float alpha = t <= CrestHoldFrac ? 1f : 1f - (t - CrestHoldFrac) / (1f - CrestHoldFrac);
        return (CrestFlyPx * t * t, alpha);
    }

    // The crest's on-screen form for a display size — RUNTIME VIEW DETAIL: the skin's
    // colors filled into the SVG, rasterized through the keyed cache. Null = no art.
    internal static Texture2D ShieldCrestTex(float size)
    {
        if (_crestSource is null)
        {
            using var f = FileAccess.Open(ShieldSvgPath, FileAccess.ModeFlags.Read);
            if (f is null)
            {
                GD.PushWarning("Shield art not found: " + ShieldSvgPath);
                // An empty source marks the file as missing, so later calls return null without
                // retrying the open or repeating the warning.
                _crestSource = "";
                return null;
            }
            _crestSource = f.GetAsText();
        }
        if (_crestSource.Length == 0) return null;
        // Rebuilds the recolored SVG only when the skin's colors differ from the ones last baked
        // in; an unchanged skin reuses the cached string and key.
        if (_crestSvg is null || _crestFill != RouteStyle.ShieldGuardian || _crestRim != RouteStyle.ShieldGuardianRim)
        {
            _crestFill = RouteStyle.ShieldGuardian;
            _crestRim = RouteStyle.ShieldGuardianRim;
            string fill = "#" + _crestFill.ToHtml(false), rim = "#" + _crestRim.ToHtml(false);
            // The highlight token is replaced before the fill token, and its replacement is
            // derived from the fill color, so the order keeps each token rewritten once.
            _crestSvg = _crestSource.Replace(SvgHighlight, "#" + _crestFill.Lerp(Colors.White, HighlightLift).ToHtml(false))
                                    .Replace(SvgFill, fill).Replace(SvgRim, rim);
            // The cache key carries both colors, so a skin change rasterizes a new texture instead
            // of reusing the old one.
            _crestKey = ShieldGlyphId + "|" + fill + "|" + rim;
        }
        return Icons.SvgTexture(_crestKey, _crestSvg, ShieldSvgSize, size);
    }

    // The crest's ONE draw + the test seam (CrestDrawsForTest) — shared by the bar's own
    // _Draw and the board's carrier-overlap tests, so call sites can't desync their FX.
    internal static void DrawShieldCrest(CanvasItem ci, Vector2 center, float size, float alpha = 1f)
    {
        Texture2D tex = ShieldCrestTex(size);
        if (tex is null) return;
        // Counts only crests that actually reach the canvas; a missing texture returns first and
        // is not counted.
        CrestDrawsForTest++;
        Icons.DrawSharp(ci, tex, center, new Color(1f, 1f, 1f, alpha));
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (!(@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left
              && mb.Device != InputEvent.DeviceIdEmulation)
            && !(@event is InputEventScreenTouch st && st.Pressed))
            return;
        double now = Time.GetTicksMsec() / 1000.0;
        // A second press within 0.35s of the first becomes a double tap and cancels the pending
        // single tap; resetting the last tap to -10 makes a third quick press start a new pair
        // instead of forming another double.
        if (now - _lastTapSec <= 0.35)
        {
            _lastTapSec = -10;
            _singlePending = 0;
            DoubleTapped?.Invoke();
        }
        else { _lastTapSec = now; _singlePending = 0.35; }
    }

    public override void _Process(double delta)
    {
        // Redraws every frame while the flash runs so the arc animates, and clamps at 0 so the
        // flash ends exactly once.
        if (_absorbFlash > 0f) { _absorbFlash = Mathf.Max(0f, _absorbFlash - (float)delta); QueueRedraw(); }
        if (_singlePending <= 0) return;
        _singlePending -= delta;
        // Zeroes the timer before invoking so Tapped fires once per single tap.
        if (_singlePending <= 0) { _singlePending = 0; Tapped?.Invoke(); }
    }

    public override void _Draw()
    {
        int overflow = OverflowShields;
        // The row spans slot centers plus one crest size on each side; with a cap of 3 that is
        // 2·54 + 50 = 158 canvas px.
        float rowW = (_cap - 1) * SlotSpacing + CrestSize * 2;
        float overflowW = overflow > 0 ? OverflowGap + OverflowWidth : 0f; // band end, beside the LAST heart
        // Centers the row plus any "+N" within the control, then shifts right by a crest size so
        // originX is the first slot's center.
        float originX = (Size.X - (rowW + overflowW)) / 2 + CrestSize;
        float midY = Size.Y / 2;

        // Hearts first, full size.
        int unshielded = _hearts - ShieldedHearts; // crests sit over the RIGHTMOST hearts
        for (int i = 0; i < _cap; i++)
        {
            bool filled = i < _hearts;
            var c = new Vector2(originX + i * SlotSpacing, midY);
            Icons.Draw(this, filled ? "heart" : "heart-broken", c, 50,
                filled ? (_hearts == 1 && _shields == 0 ? RouteStyle.LockedPiece : RouteStyle.Droplet)
                       : RouteStyle.TitleWarm);
        }
        // The shielded crests, seated over each shielded heart.
        for (int i = unshielded; i < _hearts; i++)
            DrawShieldCrest(this, new Vector2(originX + i * SlotSpacing, midY) + CrestOffset, CrestSize);
        // Board absorb: the broken crest (HeldToFactFixTest pins every call-site value at
        // the SAME args — a lump flashes ONE crest). Phase from the remaining fraction.
        if (_absorbFlash > 0f && _hearts > 0)
        {
            // Phase runs from 0 at trigger to 1 when the flash expires: with 0.45s total and 0.27s
            // left, t = 1 - 0.27/0.45 = 0.4, the last seated frame before the rise begins.
            var (rise, fade) = CrestBreak(1f - _absorbFlash / AbsorbDurationSec);
            // The breaking crest rises from the rightmost filled heart's seat.
            Vector2 at = new Vector2(originX + (_hearts - 1) * SlotSpacing, midY - rise) + CrestOffset;
            DrawShieldCrest(this, at, CrestSize, fade);
        }
        if (overflow > 0) // honest QUIET actual count right of the row — NEVER a third icon
        {
            // rowW - CrestSize lands on the last slot's right edge, so the count sits OverflowGap
            // past it.
            var at = new Vector2(originX + rowW - CrestSize + OverflowGap, midY + UiType.Caption / 2.8f);
            DrawString(UiType.Bold, at, $"+{overflow}", HorizontalAlignment.Left, -1, UiType.Caption,
                RouteStyle.ShieldGuardian);
        }
    }
}
