using System;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The once-only reveal behind a League row: the avatar fade when the avatar changes, the points-gained tag at
/// the right badge. Children of the (clipped) snapshot, above the glyphs. Nothing runs until asked; after the
/// span it hides and stops processing.
/// </summary>
internal sealed partial class RowFx : Control
{
    internal const double GainSec = 1.6;
    internal const double AvatarSec = 0.2;

    // The one-time completion pulse behind the finished League row.
    internal const double RiseSec = 1.4;
    internal const double RiseReducedSec = 0.3;
    private const float GlowAlpha = 0.16f;
    private const int TagSize = 15;

    internal LeagueRow Row;

    private string _gainText = "";
    private float _gainWidth;
    private Rect2 _badge;
    /// <summary>
    /// A negative start means the effect is not playing; every draw branch checks this before using
    /// its timing.
    /// </summary>
    private double _gainStart = -1;
    private int _oldAvatar;
    private int _oldFrame;
    private string _oldInitial = "";
    private Color _oldColor;
    private Rect2 _tile;
    private double _avatarStart = -1;
    private double _riseStart = -1;
    private double _riseSec = RiseSec;
    /// <summary>
    /// One shared deadline for all three effects. It only grows, so a short effect started later
    /// never cuts off a longer one still playing.
    /// </summary>
    private double _end;

    public RowFx()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
        SetProcess(false);
    }

    /// <summary>
    /// Empty once the tag's span has passed, even before _Process clears the start time at the
    /// shared deadline.
    /// </summary>
    internal string GainText => _gainStart >= 0 && FlipDigits.NowSec() < _gainStart + GainSec ? _gainText : "";

    /// <summary>Still showing something — avatar, gain tag, or pulse. False once everything has played out and
    /// the node has hidden itself.</summary>
    internal bool Running => Visible;

    /// <summary>The points-gained tag floating up at the badge's left: sign + value, "−2" with a real minus, Bold
    /// 15, warm for losses.</summary>
    internal void ShowGain(long gain, Rect2 badge)
    {
        // Builds the sign by hand so a loss shows the typographic minus. For example, -2 becomes
        // "−2" and 0 becomes "+0".
        _gainText = gain < 0 ? "−" + (-gain) : "+" + gain;
        _gainWidth = LeagueArt.Width(UiType.Bold, _gainText, TagSize);
        _badge = badge;
        Begin(ref _gainStart, GainSec);
    }

    /// <summary>Cross-fade the avatar tile: the outgoing drawn from a seeded before-row (so its original colors
    /// and frame are exact), the fresh art fading in over it.</summary>
    internal void FadeAvatar(Gameplay.LiveLeagueEntry before, Rect2 tile)
    {
        _oldAvatar = LeagueRow.AvatarFor(before);
        _oldFrame = LeagueRow.FrameFor(before);
        var beforeName = LeagueRow.DisplayName(before);
        _oldInitial = LeagueRow.InitialFor(beforeName);
        _oldColor = LeagueRow.AvatarColorFor(beforeName);
        _tile = tile;
        Begin(ref _avatarStart, AvatarSec);
    }

    /// <summary>A soft orange pulse behind the row for 1.4s (0.3s with reduced motion), fading out.</summary>
    internal void Rise()
    {
        _riseSec = MotionSettings.ReducedMotion ? RiseReducedSec : RiseSec;
        Begin(ref _riseStart, _riseSec);
    }

    private void Begin(ref double start, double length)
    {
        var now = FlipDigits.NowSec();
        start = now;
        // Restarting one effect pushes the shared deadline out but never pulls it in.
        _end = Math.Max(_end, now + length);
        Visible = true;
        SetProcess(true);
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        // Hides and stops processing only when the latest effect has ended, then resets all start
        // times so nothing redraws stale state.
        if (FlipDigits.NowSec() >= _end)
        {
            _gainStart = _avatarStart = _riseStart = -1;
            Visible = false;
            SetProcess(false);
        }
        else if (Row?.Host?.CanAnimate ?? true)
        {
            QueueRedraw();
        }
    }

    public override void _Draw()
    {
        if (Row == null)
            return;
        var now = FlipDigits.NowSec();
        var gold = Row.Entry.IsPlayer;

        if (_riseStart >= 0 && now < _riseStart + _riseSec)
        {
            // The fade runs from 1 to 0. Squaring it makes the pulse drop off quickly: at the
            // halfway point the alpha is 0.16 × 0.25 = 0.04.
            var fade = 1 - (float)((now - _riseStart) / _riseSec);
            CanvasDrawing.DrawRoundedFlatRect(this, new Rect2(Vector2.Zero, Size),
                new Color(RouteStyle.AccentOrange, GlowAlpha * fade * fade), 24f);
        }

        if (_avatarStart >= 0 && now < _avatarStart + AvatarSec)
        {
            var fade = 1 - (float)((now - _avatarStart) / AvatarSec);
            // An avatar index of zero means there was no art, so the old tile is redrawn as a
            // coloured circle with the initial instead.
            if (_oldAvatar != 0)
            {
                AvatarArt.Draw(this, _oldAvatar, _tile, fade);
            }
            else
            {
                DrawCircle(_tile.GetCenter(), _tile.Size.X / 2f, new Color(_oldColor, fade));
                LeagueArt.TextCentered(this, UiType.Bold, _oldInitial, _tile.GetCenter(), UiType.Heading,
                    new Color(RouteStyle.PanelCream, fade));
            }

            AvatarArt.DrawFrame(this, _oldFrame, _tile, fade);
        }

        if (_gainStart < 0 || now >= _gainStart + GainSec)
            return;
        var t = (float)((now - _gainStart) / GainSec);
        // The tag stays fully opaque for the first 35% of its span, then fades linearly. For
        // example, at t = 0.675 the alpha is 0.5.
        var alpha = t < 0.35f ? 1f : 1 - (t - 0.35f) / 0.65f;
        // The tag's right edge sits 8px left of the badge's right edge. It is padded 18px wider
        // than the text and centred 12px above the badge's top edge.
        var bg = new Rect2(_badge.End.X - 8f - _gainWidth - 18, _badge.Position.Y - 12,
            _gainWidth + 18, 24);
        // The first character decides the ink: '+' means a gain, and anything else, including the
        // minus sign, means a loss.
        var ink = _gainText[0] == '+' ? LeagueArt.UpInk : RouteStyle.TitleWarm;
        CanvasDrawing.DrawRoundedFlatRect(this, bg, new Color(LeagueRow.FillFor(gold), alpha), 8f);
        // An opaque row-coloured fill goes underneath, then a faint tint of the ink on top, so the
        // tag hides the glyphs behind it.
        CanvasDrawing.DrawRoundedFlatRect(this, bg, new Color(ink, GlowAlpha * alpha), 8f);
        LeagueArt.TextCentered(this, UiType.Bold, _gainText, bg.GetCenter(), TagSize,
            new Color(ink, alpha));
    }
}
