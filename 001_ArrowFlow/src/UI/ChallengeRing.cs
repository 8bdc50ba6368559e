/*
 * Draws a countdown ring with a full background circle, then an orange arc for Left out of 10
 * seconds starting at the top, then the rounded-up seconds as centered text. The arc is skipped
 * under reduced motion, but the digit still shows.
 */
using System;
using System.Globalization;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Countdown ring for the compact HUD timer. Its arc is the only hot motion;
/// digit strings are cached up front so drawing stays out of GC.
/// </summary>
public partial class ChallengeRing : Control
{
    private static readonly string[] Digits = BuildDigits();

    internal bool MeasureDrawForTest;
    internal long DrawAllocatedForTest;
    internal int Draws;
    internal float Left = 10f;

    private static string[] BuildDigits()
    {
        // Eleven entries cover 0 through 10, every index Digit can return.
        var values = new string[11];
        for (int i = 0; i < values.Length; i++)
            values[i] = i.ToString(CultureInfo.InvariantCulture);
        return values;
    }

    internal static int Digit(double left)
    {
        // Ceiling rounds up, so 9.2 shows "10" and 0.1 shows "1"; only 0 or less shows "0".
        return Math.Clamp((int)Math.Ceiling(left), 0, 10);
    }

    internal static string DigitText(double left)
    {
        return Digits[Digit(left)];
    }

    public override void _Draw()
    {
        Draws++;
        // Allocation is sampled only when measuring, and the difference is added at the end.
        long before = MeasureDrawForTest
            ? GC.GetAllocatedBytesForCurrentThread()
            : 0L;

        Vector2 center = Size / 2f;
        float radius = Mathf.Min(center.X, center.Y) - 4f;
        DrawArc(center, radius, 0f, Mathf.Tau, 48, RouteStyle.PanelInset, 5f, true);
        if (!MotionSettings.ReducedMotion)
        {
            // Left 2.5 gives 0.25, a quarter turn from the top.
            float fraction = Mathf.Clamp(Left / 10f, 0f, 1f);
            if (fraction > 0f)
            {
                DrawArc(
                    center,
                    radius,
                    -Mathf.Pi * 0.5f,
                    -Mathf.Pi * 0.5f + Mathf.Tau * fraction,
                    48,
                    RouteStyle.AccentOrange,
                    5f,
                    true);
            }
        }
        LeagueArt.TextCentered(
            this,
            UiType.Bold,
            DigitText(Left),
            center,
            UiType.Body,
            RouteStyle.TextDark);

        if (MeasureDrawForTest)
            DrawAllocatedForTest +=
                GC.GetAllocatedBytesForCurrentThread() - before;
    }
}
