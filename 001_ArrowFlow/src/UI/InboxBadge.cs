using System;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The unread count on the avatar's top-right, read straight off <see cref="InboxClient"/>.
/// When the count goes up the avatar wiggles (-8°, +7°, ... back to 0 in 0.5 s) and the badge
/// pops (1 → 1.35 → 0.92 → 1 over 0.4 s); the wiggle repeats every 8 s, at most 3 times, then
/// rests. Reduced Motion shows the badge and moves nothing. Drawing allocates nothing.
/// </summary>
public static class InboxBadge
{
    private const double WiggleSec = 0.5;
    private const double RepeatSec = 8;
    private const int Repeats = 3;
    private const double PopSec = 0.4;
    private const float Radius = 11f;
    private const int FontSize = 15;

    /// <summary>The wiggle's keys, in degrees, one every 0.1 s.</summary>
    private static readonly float[] WiggleKeys = { 0f, -8f, 7f, -5f, 3f, 0f };
    /// <summary>The pop's keys, spread evenly across <see cref="PopSec"/>.</summary>
    private static readonly float[] PopKeys = { 1f, 1.35f, 0.92f, 1f };
    private static readonly string[] Texts = { "", "1", "2", "3", "4", "5", "6", "7", "8", "9", "9+" };

    /// <summary>Test seam: a fixed clock in seconds.</summary>
    internal static Func<double>? ClockSecForTest { get; set; }

    private static int _lastCount;
    private static double _riseAt = double.NegativeInfinity;

    internal static double NowSec => ClockSecForTest?.Invoke() ?? Time.GetTicksMsec() / 1000d;

    internal static int Count
    {
        get
        {
            int count = InboxClient.UnreadCount;
            // Only a rise starts the wiggle; reading letters, or a sync with nothing new, does not.
            if (count > _lastCount) _riseAt = NowSec;
            if (count == 0) _riseAt = double.NegativeInfinity;
            _lastCount = count;
            return count;
        }
    }

    internal static string Text => Texts[Math.Min(Count, Texts.Length - 1)];

    /// <summary>True from a rise until its last repeat has ended, so the avatar keeps redrawing
    /// through the rests between wiggles.</summary>
    internal static bool Moving =>
        Count > 0 && !MotionSettings.ReducedMotion
        && NowSec - _riseAt < Repeats * RepeatSec + WiggleSec;

    /// <summary>Which wiggle is running at <paramref name="sec"/>: 0 the first, 1-3 the repeats,
    /// -1 none.</summary>
    internal static int WiggleIndexAt(double sec)
    {
        if (Count == 0 || MotionSettings.ReducedMotion) return -1;
        double since = sec - _riseAt;
        if (since < 0) return -1;
        int index = (int)(since / RepeatSec);
        return index <= Repeats && since - index * RepeatSec < WiggleSec ? index : -1;
    }

    /// <summary>The avatar's tilt at <paramref name="sec"/>, in radians.</summary>
    internal static float WiggleRad(double sec)
    {
        int index = WiggleIndexAt(sec);
        if (index < 0) return 0f;
        double t = sec - _riseAt - index * RepeatSec;
        return Mathf.DegToRad(Sample(WiggleKeys, t / WiggleSec));
    }

    /// <summary>The badge's scale at <paramref name="sec"/>; only the first wiggle pops.</summary>
    internal static float PopAt(double sec)
    {
        if (WiggleIndexAt(sec) != 0) return 1f;
        double t = sec - _riseAt;
        return t >= PopSec ? 1f : Sample(PopKeys, t / PopSec);
    }

    /// <summary>Linear between evenly spaced keys across 0..1.</summary>
    private static float Sample(float[] keys, double at)
    {
        double pos = Math.Clamp(at, 0, 1) * (keys.Length - 1);
        int i = Math.Min((int)pos, keys.Length - 2);
        return Mathf.Lerp(keys[i], keys[i + 1], (float)(pos - i));
    }

    /// <summary>Draws the badge at <paramref name="center"/> under the avatar's
    /// <paramref name="wiggle"/> transform, popping about its own centre. With nothing unread, a
    /// pending new frame shows as the plain dot instead.</summary>
    internal static void Draw(CanvasItem ci, Vector2 center, Transform2D wiggle, bool framePending)
    {
        string text = Text;
        if (text.Length == 0)
        {
            if (framePending)
            {
                ci.DrawCircle(center, ProfileAvatar.FrameDotRadius + 2f, RouteStyle.Background);
                ci.DrawCircle(center, ProfileAvatar.FrameDotRadius, RouteStyle.AccentOrange);
            }
            return;
        }
        float pop = PopAt(NowSec);
        if (pop != 1f)
            ci.DrawSetTransformMatrix(wiggle * new Transform2D(0f, new Vector2(pop, pop), 0f, center * (1f - pop)));
        ci.DrawCircle(center, Radius + 2f, RouteStyle.Background);
        ci.DrawCircle(center, Radius, RouteStyle.AccentOrange);
        Vector2 size = UiType.Bold.GetStringSize(text, HorizontalAlignment.Left, -1f, FontSize);
        ci.DrawString(UiType.Bold, new Vector2(center.X - size.X / 2f, center.Y + FontSize / 2.8f), text,
            HorizontalAlignment.Left, -1f, FontSize, Colors.White);
        if (pop != 1f) ci.DrawSetTransformMatrix(wiggle);
    }

    internal static void ResetForTest()
    {
        _lastCount = InboxClient.UnreadCount;
        _riseAt = double.NegativeInfinity;
    }
}
