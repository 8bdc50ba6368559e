// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: the tween curves
// (the classic easing equations: t elapsed, b start, c change, d duration).
using System;

namespace Godot;

internal static class Easing
{
    public static double Run(Tween.TransitionType trans, Tween.EaseType ease, double t, double b, double c, double d)
    {
        if (d <= 0) return b + c;
        return ease switch
        {
            Tween.EaseType.In => In(trans, t, b, c, d),
            Tween.EaseType.Out => Out(trans, t, b, c, d),
            Tween.EaseType.InOut => InOut(trans, t, b, c, d),
            _ => t < d / 2 ? Out(trans, t * 2, b, c / 2, d) : In(trans, t * 2 - d, b + c / 2, c / 2, d),
        };
    }

    private static double In(Tween.TransitionType trans, double t, double b, double c, double d)
    {
        switch (trans)
        {
            case Tween.TransitionType.Linear: return c * t / d + b;
            case Tween.TransitionType.Sine: return -c * Math.Cos(t / d * (Math.PI / 2)) + c + b;
            case Tween.TransitionType.Quint: t /= d; return c * t * t * t * t * t + b;
            case Tween.TransitionType.Quart: t /= d; return c * t * t * t * t + b;
            case Tween.TransitionType.Quad: t /= d; return c * t * t + b;
            case Tween.TransitionType.Expo: return t == 0 ? b : c * Math.Pow(2, 10 * (t / d - 1)) + b - c * 0.001;
            case Tween.TransitionType.Elastic:
            {
                if (t == 0) return b;
                t /= d;
                if (t == 1) return b + c;
                double p = d * 0.3, s = p / 4;
                t -= 1;
                double post = c * Math.Pow(2, 10 * t);
                return -(post * Math.Sin((t * d - s) * (2 * Math.PI) / p)) + b;
            }
            case Tween.TransitionType.Cubic: t /= d; return c * t * t * t + b;
            case Tween.TransitionType.Circ: t /= d; return -c * (Math.Sqrt(1 - t * t) - 1) + b;
            case Tween.TransitionType.Bounce: return c - BounceOut(d - t, 0, c, d) + b;
            case Tween.TransitionType.Back:
            {
                const double s = 1.70158;
                t /= d;
                return c * t * t * ((s + 1) * t - s) + b;
            }
            case Tween.TransitionType.Spring: return c - SpringOut(d - t, 0, c, d) + b;
            default: return c * t / d + b;
        }
    }

    private static double Out(Tween.TransitionType trans, double t, double b, double c, double d)
    {
        switch (trans)
        {
            case Tween.TransitionType.Linear: return c * t / d + b;
            case Tween.TransitionType.Sine: return c * Math.Sin(t / d * (Math.PI / 2)) + b;
            case Tween.TransitionType.Quint: t = t / d - 1; return c * (t * t * t * t * t + 1) + b;
            case Tween.TransitionType.Quart: t = t / d - 1; return -c * (t * t * t * t - 1) + b;
            case Tween.TransitionType.Quad: t /= d; return -c * t * (t - 2) + b;
            case Tween.TransitionType.Expo: return t == d ? b + c : c * 1.001 * (-Math.Pow(2, -10 * t / d) + 1) + b;
            case Tween.TransitionType.Elastic:
            {
                if (t == 0) return b;
                t /= d;
                if (t == 1) return b + c;
                double p = d * 0.3, s = p / 4;
                return c * Math.Pow(2, -10 * t) * Math.Sin((t * d - s) * (2 * Math.PI) / p) + c + b;
            }
            case Tween.TransitionType.Cubic: t = t / d - 1; return c * (t * t * t + 1) + b;
            case Tween.TransitionType.Circ: t = t / d - 1; return c * Math.Sqrt(1 - t * t) + b;
            case Tween.TransitionType.Bounce: return BounceOut(t, b, c, d);
            case Tween.TransitionType.Back:
            {
                const double s = 1.70158;
                t = t / d - 1;
                return c * (t * t * ((s + 1) * t + s) + 1) + b;
            }
            case Tween.TransitionType.Spring: return SpringOut(t, b, c, d);
            default: return c * t / d + b;
        }
    }

    private static double InOut(Tween.TransitionType trans, double t, double b, double c, double d)
    {
        switch (trans)
        {
            case Tween.TransitionType.Linear: return c * t / d + b;
            case Tween.TransitionType.Sine: return -c / 2 * (Math.Cos(Math.PI * t / d) - 1) + b;
            case Tween.TransitionType.Quint:
                t /= d / 2;
                if (t < 1) return c / 2 * t * t * t * t * t + b;
                t -= 2; return c / 2 * (t * t * t * t * t + 2) + b;
            case Tween.TransitionType.Quart:
                t /= d / 2;
                if (t < 1) return c / 2 * t * t * t * t + b;
                t -= 2; return -c / 2 * (t * t * t * t - 2) + b;
            case Tween.TransitionType.Quad:
                t /= d / 2;
                if (t < 1) return c / 2 * t * t + b;
                t -= 1; return -c / 2 * (t * (t - 2) - 1) + b;
            case Tween.TransitionType.Expo:
                if (t == 0) return b;
                if (t == d) return b + c;
                t /= d / 2;
                if (t < 1) return c / 2 * Math.Pow(2, 10 * (t - 1)) + b - c * 0.0005;
                t -= 1; return c / 2 * 1.0005 * (-Math.Pow(2, -10 * t) + 2) + b;
            case Tween.TransitionType.Elastic:
            {
                if (t == 0) return b;
                t /= d / 2;
                if (t == 2) return b + c;
                double p = d * (0.3 * 1.5), s = p / 4;
                if (t < 1)
                {
                    t -= 1;
                    return -0.5 * (c * Math.Pow(2, 10 * t) * Math.Sin((t * d - s) * (2 * Math.PI) / p)) + b;
                }
                t -= 1;
                return c * Math.Pow(2, -10 * t) * Math.Sin((t * d - s) * (2 * Math.PI) / p) * 0.5 + c + b;
            }
            case Tween.TransitionType.Cubic:
                t /= d / 2;
                if (t < 1) return c / 2 * t * t * t + b;
                t -= 2; return c / 2 * (t * t * t + 2) + b;
            case Tween.TransitionType.Circ:
                t /= d / 2;
                if (t < 1) return -c / 2 * (Math.Sqrt(1 - t * t) - 1) + b;
                t -= 2; return c / 2 * (Math.Sqrt(1 - t * t) + 1) + b;
            case Tween.TransitionType.Bounce:
                return t < d / 2 ? (c - BounceOut(d - t * 2, 0, c, d)) * 0.5 + b : BounceOut(t * 2 - d, 0, c, d) * 0.5 + c * 0.5 + b;
            case Tween.TransitionType.Back:
            {
                const double s = 1.70158 * 1.525;
                t /= d / 2;
                if (t < 1) return c / 2 * (t * t * ((s + 1) * t - s)) + b;
                t -= 2; return c / 2 * (t * t * ((s + 1) * t + s) + 2) + b;
            }
            case Tween.TransitionType.Spring:
                return t < d / 2 ? (c - SpringOut(d - t * 2, 0, c, d)) * 0.5 + b : SpringOut(t * 2 - d, 0, c, d) * 0.5 + c * 0.5 + b;
            default: return c * t / d + b;
        }
    }

    private static double BounceOut(double t, double b, double c, double d)
    {
        t /= d;
        if (t < 1 / 2.75) return c * (7.5625 * t * t) + b;
        if (t < 2 / 2.75) { t -= 1.5 / 2.75; return c * (7.5625 * t * t + 0.75) + b; }
        if (t < 2.5 / 2.75) { t -= 2.25 / 2.75; return c * (7.5625 * t * t + 0.9375) + b; }
        t -= 2.625 / 2.75;
        return c * (7.5625 * t * t + 0.984375) + b;
    }

    private static double SpringOut(double t, double b, double c, double d)
    {
        t /= d;
        double s = Math.Sin(t * Math.PI * (0.2 + 2.5 * t * t * t)) * Math.Pow(1 - t, 2.2) + t;
        s *= 1 + 1.2 * (1 - t);
        return c * s + b;
    }
}
