/*
 * Shows the player's coin balance as a flat, non-focusable button drawn as a rounded pill near the
 * top-right corner. While the pill is in the tree it listens to Progress.Changed. A new balance
 * starts a 0.7 s roll of the shown number toward the target and a 0.45 s scale pulse of the whole
 * pill; under reduced motion the number jumps straight to the target instead. _Process advances
 * these clocks and asks for a redraw only while something is moving, plus one final frame. _Draw
 * paints the pill, a diagonal shimmer, the number and the coin with spin, sweep and glint timed by
 * CoinPillFx. Each text change re-measures the width and re-runs ApplyLayout, so the right edge
 * stays put.
 */
using System;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;
using GColor = Godot.Color;

namespace ArrowFlow.UI;

/// <summary>
/// 金幣錢袋的顯示本體：圓角膠囊 + 金幣圖示 + 數字。
/// 餘額變動（Changed，任何來源）時 0.7 秒數字滾動到新值，容器呼吸一下。
/// 不取焦點（FocusMode.None）；點擊時播音效、金幣轉一圈並發出 Tapped。
/// 以 SetAnchorsPreset(TopRight) + PlaceTopRight 定位於右上角。
/// </summary>
public partial class CoinPill : Button
{
    /// <summary>
    /// Raised on every press after the sound plays and the spin starts, including under reduced
    /// motion.
    /// </summary>
    public event Action Tapped;

    internal const float PillHeight = 58f;            // 膠囊高
    internal const float IconPx = 50f;                // 金幣圖示大小
    internal const float IconX = 30f;                 // 金幣圖示中心 X
    internal const float TextStartX = 63f;            // 數字文字起始 X
    private const float TextGap = 8f;
    internal const float RightPad = 14f;              // 數字右緣到膠囊右緣間距
    private const string WidthReference = "99999";    // 膠囊寬至少以 5 碼數字寬為基準
    private const float SweepBandW = 36f;             // 斜掃亮帶出入場的餘裕寬

    /// <summary>
    /// Grows with the heading font size, so the number stays visually centred at any text scale.
    /// </summary>
    internal static float TextBaselineDrop => UiType.Heading / 2.8f;  // 數字基線相對垂直中心的下移

    /// <summary>
    /// Each clock counts seconds upward from 0 while running; -1 means idle, and every branch in
    /// _Process and _Draw tests for &gt;= 0.
    /// </summary>
    private double _tapT = -1;                        // tap 旋轉 clock（-1 = 靜止；0.7 s）
    private double _rollT = -1;                       // 數字滾動 clock（-1 = 定格）
    private double _breathT = -1;                     // 容器呼吸 clock（-1 = 靜止）
    /// <summary>
    /// The number on screen when the current roll began, so the roll starts from what the player
    /// sees.
    /// </summary>
    private int _rollFrom;
    private int _target;
    private int _shown;
    private string _text = "0";
    private float _textW;
    private float _rightMargin = 24f;                 // PlaceTopRight 設的距右緣距離
    private float _centerY = 69.5f;                   // PlaceTopRight 設的垂直中心
    /// <summary>
    /// Remembers whether the previous frame was animating, so one last redraw paints the resting
    /// pose.
    /// </summary>
    private bool _wasActive;                          // 末幀忙閒偵測（靜止只重繪一次）

    // 掃光/反光幾何（每幀重填再 DrawColoredPolygon、0 alloc）。
    private readonly Vector2[] _strip = new Vector2[14];
    private readonly Vector2[] _quad = new Vector2[4];
    private readonly Vector2[] _glintA = new Vector2[4];
    private readonly Vector2[] _glintB = new Vector2[4];
    /// <summary>
    /// One style box reused for every draw; its colour and corner radius are set again each frame.
    /// </summary>
    private readonly StyleBoxFlat _box = new StyleBoxFlat();
    private double _time;                             // 光 clock（_Process 累加）

    internal bool Animating => _wasActive;            // 動畫中？
    internal int ShownForTest => _shown;
    internal bool RollingForTest => _rollT >= 0;       // test：數字滾動計秒中？
    internal bool BreathingForTest => _breathT >= 0;   // test：容器呼吸計秒中？

    public CoinPill()
    {
        Name = "CoinPill";
        Flat = true;
        FocusMode = FocusModeEnum.None;
        // With no focus mode and an empty focus style, a click never leaves a focus ring.
        AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        // The top-right anchor makes the negative offsets in ApplyLayout measure leftward from the
        // parent's right edge.
        SetAnchorsPreset(LayoutPreset.TopRight);
        Pressed += OnPressed;
    }

    public override void _EnterTree()
    {
        // Each subscription here must have a matching removal in _ExitTree, or static events keep
        // calling a freed node.
        Progress.Instance.Changed += OnProgressChanged;
        RouteStyle.PaletteChanged += QueueRedraw;     // 主題色變動時重繪
        UiType.Changed += OnTextScaleChanged;         // 字級變動時重新量寬重排
        // 進場初值：直接定格在目前餘額（不滾動）。
        _shown = _target = Progress.Instance.Coins;
        SetText(_shown);
    }

    public override void _ExitTree()
    {
        Progress.Instance.Changed -= OnProgressChanged;
        RouteStyle.PaletteChanged -= QueueRedraw;
        UiType.Changed -= OnTextScaleChanged;
    }

    // 重複值 guard：餘額沒變就不動。
    private void OnProgressChanged()
    {
        int v = Progress.Instance.Coins;
        if (v != _target) SetBalance(v);
    }

    /// <summary>設定目標餘額：reduced-motion 直接定格、否則數字滾動+容器呼吸。由 OnProgressChanged 呼叫。</summary>
    internal void SetBalance(int coins)
    {
        if (coins == _target) return;
        _target = coins;
        if (MotionSettings.ReducedMotion)
        {
            _shown = coins;
            // Cancels any roll or pulse already running, since the text is already final.
            _rollT = _breathT = -1;
            SetText(coins);
        }
        else
        {
            // Rolls from _shown, not the old target: shown 140 mid-roll from 100 to 200, then a
            // new target of 300 rolls 140→300.
            _rollFrom = _shown;
            _rollT = 0;
            _breathT = 0;
        }
        QueueRedraw();
    }

    private void OnTextScaleChanged() => SetText(_shown);
    private void SetText(int value)
    {
        _text = value.ToString();  // 重新量文字寬並重排
        // Measured with the same font and size that _Draw uses, so the layout width matches the
        // drawn text.
        _textW = UiType.SemiBold.GetStringSize(_text, HorizontalAlignment.Left, -1, UiType.Heading).X;
        ApplyLayout();
    }

    /// <summary>按 _rightMargin/_centerY 定膠囊位置；膠囊寬取 5 碼參考寬與數字寬的較大者。pivot 在右中心。</summary>
    private void ApplyLayout()
    {
        float refW = UiType.SemiBold.GetStringSize(WidthReference, HorizontalAlignment.Left, -1, UiType.Heading).X;
        // Example: if the "99999" reference is 100 px wide and the text is narrower, w = 63 + 100
        // + 14 = 177; six or more digits widen the pill leftward.
        float w = TextStartX + Mathf.Max(refW, _textW) + RightPad;
        OffsetRight = -_rightMargin;
        OffsetLeft = -_rightMargin - w;
        OffsetTop = _centerY - PillHeight / 2f;
        OffsetBottom = _centerY + PillHeight / 2f;
        // Pivot at the right-centre, so the TopBar.Scale factor shrinks or grows the pill toward
        // its right edge.
        PivotOffset = new Vector2(w, PillHeight / 2f);  // 縮放 pivot = 右中心（右緣不動）
        Scale = Vector2.One * TopBar.Scale;
        QueueRedraw();
    }

    /// <summary>公開定位 API：距右緣 rightMargin、垂直中心 centerY。</summary>
    public void PlaceTopRight(float rightMargin, float centerY)
    {
        _rightMargin = rightMargin;
        _centerY = centerY;
        ApplyLayout();
    }

    private void OnPressed()
    {
        AudioManager.Instance?.PlaySfx("coin-click", 1f, false);
        if (!MotionSettings.ReducedMotion) _tapT = 0;
        Tapped?.Invoke();
    }

    // ========================================================================
    // Process / Draw
    // ========================================================================

    /// <summary>時鐘 + 忙閒偵測——ReducedMotion：滾動即定格。</summary>
    public override void _Process(double delta)
    {
        bool active = false;
        // Checked every frame, so turning on reduced motion mid-roll snaps to the target on the
        // next frame.
        if (MotionSettings.ReducedMotion)
        {
            if (_rollT >= 0)
            {
                _shown = _target;  // 直接定格到目標值
                SetText(_shown);
            }
            _rollT = _breathT = _tapT = -1;
        }
        else
        {
            _time += delta;
            if (_tapT >= 0 && (_tapT += delta) >= 0.70) _tapT = -1;
            if (_breathT >= 0 && (_breathT += delta) >= 0.45) _breathT = -1;
            if (_rollT >= 0)
            {
                _rollT += delta;
                // At or past 0.70 s it uses the exact target, so the final value never depends on
                // interpolation; e.g. _rollT 0.35 gives progress 0.5.
                int v = _rollT >= 0.70 ? _target : CoinPillFx.RollValue(_rollFrom, _target, (float)(_rollT / 0.70));
                if (_rollT >= 0.70) _rollT = -1;
                // Re-measures and re-lays out only when the whole number actually changes.
                if (v != _shown) { _shown = v; SetText(v); }
            }
            active = _tapT >= 0 || _breathT >= 0 || _rollT >= 0 || CoinPillFx.AnyActive(_time);
        }
        if (active || _wasActive) QueueRedraw();  // 轉靜止時再畫一幀
        _wasActive = active;
    }

    public override void _Draw()
    {
        Vector2 size = Size;
        float h = size.Y;
        bool rm = MotionSettings.ReducedMotion;
        bool tap = _tapT >= 0;

        // 容器呼吸：從整體中心縮放
        float breath = _breathT >= 0 ? CoinPillFx.BreathScale((float)(_breathT / 0.45)) : 1f;
        Vector2 c0 = size / 2f;
        DrawSetTransform(c0 * (1f - breath), 0f, new Vector2(breath, breath));

        // 主體膠囊：純色填充、全圓角
        _box.BgColor = RouteStyle.PanelInset;
        _box.SetCornerRadiusAll((int)(h / 2f));
        DrawStyleBox(_box, new Rect2(Vector2.Zero, size));

        Vector2 coinCenter = new Vector2(IconX, h / 2f);
        const float coinR = 23f;
        // The sweep and glint are off during a tap spin and under reduced motion; -1 means no
        // sweep this frame.
        float sweepCenter = rm || tap ? -1f : CoinPillFx.Sweep(_time);
        float bandX = 0f;
        if (sweepCenter >= 0)
        {
            // 膠囊斜掃亮帶：smoothstep 由左外側掃到右外側。
            float u = sweepCenter * sweepCenter * (3f - 2f * sweepCenter);  // smoothstep ∈ [0,1]
            // Travels from 36 px left of the pill to 36 px past its right end, so the band enters
            // and leaves out of view.
            bandX = Mathf.Lerp(-SweepBandW, size.X + SweepBandW, u);
            DrawPillBand(size, bandX);
        }

        // 文字（從左畫）
        DrawString(UiType.SemiBold, new Vector2(TextStartX, h / 2f + TextBaselineDrop), _text, HorizontalAlignment.Left, -1f, UiType.Heading, RouteStyle.TitleWarm);
        {
            // 金幣外圍兩圈微弱光暈
            DrawCircle(coinCenter, coinR * 1.55f, new GColor(RouteStyle.CardGoldTop, 0.07f));
            DrawCircle(coinCenter, coinR * 1.3f, new GColor(RouteStyle.CardGoldTop, 0.09f));

            // tap 旋轉（繞垂直軸 X-scale）
            float spinT = rm ? -1f : tap ? (float)(_tapT / 0.70f) : CoinPillFx.Spin(_time);
            float spinCos = spinT >= 0 ? CoinPillFx.SpinScaleX(spinT) : 1f;
            // Composes the breath transform with the coin centre, so the coin drawn at
            // Vector2.Zero lands at coinCenter; spinCos squashes only X.
            DrawSetTransform(c0 * (1f - breath) + coinCenter * breath, 0f, new Vector2(breath * spinCos, breath));
            CoinIcon.DrawCoin(this, Vector2.Zero, IconPx, 0d, 1f);
            if (spinCos < 1f)
                DrawCircle(Vector2.Zero, coinR + 2f, new GColor(0.22f, 0.13f, 0.02f, 0.50f * (1f - spinCos) / 0.85f));  // 轉到側面時壓暗

            // 金幣掃光（跟膠囊亮帶同步）
            if (sweepCenter >= 0)
                DrawCoinSweep(coinR, (bandX - coinCenter.X) * 0.70710677f);   // 對角投影

            // 反光點
            float glint = rm || tap ? -1f : CoinPillFx.Glint(_time);
            if (glint >= 0)
            {
                // Drops the spin squash so the glint keeps its shape while the coin turns.
                DrawSetTransform(c0 * (1f - breath) + coinCenter * breath, 0f, new Vector2(breath, breath));
                // Sits on the coin's upper-right diagonal; sin(π·glint) fades the glint in to full
                // and back to zero.
                DrawGlint(new Vector2(0.72f, -0.72f) * coinR * 1.04f, coinR * 0.50f, Mathf.Sin(Mathf.Pi * glint));
            }
        }
        // Resets the canvas transform so later drawing on this node is not scaled or shifted.
        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    /// <summary>膠囊上的斜掃亮帶（夾在膠囊直段內的平行四邊形）。</summary>
    private void DrawPillBand(Vector2 size, float bandX)
    {
        // The band runs from y=6 to y=h−6, and slantX equals half that height, giving a 45° lean.
        float halfH = size.Y / 2f, slantX = (size.Y - 12f) / 2f;
        float r = 14f;                                   // 亮帶半寬
        // Clamped to the straight middle of the pill, so the band never spills past the rounded
        // ends.
        float lo = halfH, hi = size.X - halfH;          // x∈[lo,hi]：只在膠囊直段內
        _quad[0] = new Vector2(Mathf.Clamp(bandX + slantX - r, lo, hi), 6f);
        _quad[1] = new Vector2(Mathf.Clamp(bandX + slantX + r, lo, hi), 6f);
        _quad[2] = new Vector2(Mathf.Clamp(bandX - slantX + r, lo, hi), size.Y - 6f);
        _quad[3] = new Vector2(Mathf.Clamp(bandX - slantX - r, lo, hi), size.Y - 6f);
        // Skips drawing when the top and bottom widths together are under 2 px after clamping.
        if (_quad[1].X - _quad[0].X + _quad[2].X - _quad[3].X < 2f) return;   // 被夾到幾乎沒寬度
        DrawColoredPolygon(_quad, new GColor(RouteStyle.CardGoldTop, 0.12f));
    }

    /// <summary>掃光穿過金幣：寬淡帶 + 窄亮帶，裁在幣面圓內。</summary>
    private void DrawCoinSweep(float coinR, float d)
    {
        // Both passes share the _strip buffer, so each polygon is drawn before the next call
        // refills it; the wide pass spans ±0.34·R and the narrow one ±0.13·R.
        if (CoinPillFx.StripDiskPolygon(_strip, coinR, d - coinR * 0.34f, d + coinR * 0.34f))
            DrawColoredPolygon(_strip, new GColor(1f, 0.97f, 0.85f, 0.14f));
        if (CoinPillFx.StripDiskPolygon(_strip, coinR, d - coinR * 0.13f, d + coinR * 0.13f))
            DrawColoredPolygon(_strip, new GColor(1f, 0.97f, 0.85f, 0.30f));
    }

    /// <summary>四線星形反光點。</summary>
    private void DrawGlint(Vector2 at, float size, float k)
    {
        GColor hot = new GColor(1f, 0.98f, 0.90f, 0.90f * k);
        // The arm length runs from 0.6·size at k=0 to 1.0·size at k=1.
        float s2 = size * (0.6f + 0.4f * k);   // 亮時抽長
        _glintA[0] = at + new Vector2(0, -s2);
        // Each arm is a thin diamond whose half-width is 0.16 of its length; _glintB is the same
        // shape turned 90°.
        _glintA[1] = at + new Vector2(s2 * 0.16f, 0);
        _glintA[2] = at + new Vector2(0, s2);
        _glintA[3] = at + new Vector2(-s2 * 0.16f, 0);
        _glintB[0] = at + new Vector2(-s2, 0);
        _glintB[1] = at + new Vector2(0, s2 * 0.16f);
        _glintB[2] = at + new Vector2(s2, 0);
        _glintB[3] = at + new Vector2(0, -s2 * 0.16f);
        DrawColoredPolygon(_glintA, hot);
        DrawColoredPolygon(_glintB, hot);
    }
}
