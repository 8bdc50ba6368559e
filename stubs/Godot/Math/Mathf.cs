// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Mathf.
using System;

namespace Godot;

public static class Mathf
{
    public const float Tau = 6.2831855f;
    public const float Pi = 3.1415927f;
    public const float E = 2.7182817f;
    public const float Sqrt2 = 1.4142135f;
    public const float Inf = float.PositiveInfinity;
    public const float NaN = float.NaN;
    public const float Epsilon = 1e-06f;

    public static int Abs(int s) => Math.Abs(s);
    public static float Abs(float s) => Math.Abs(s);
    public static double Abs(double s) => Math.Abs(s);
    public static float Acos(float s) => MathF.Acos(s);
    public static double Acos(double s) => Math.Acos(s);
    public static float Asin(float s) => MathF.Asin(s);
    public static double Asin(double s) => Math.Asin(s);
    public static float Atan(float s) => MathF.Atan(s);
    public static double Atan(double s) => Math.Atan(s);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static double Atan2(double y, double x) => Math.Atan2(y, x);
    public static float Ceil(float s) => MathF.Ceiling(s);
    public static double Ceil(double s) => Math.Ceiling(s);
    public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
    public static int CeilToInt(double s) => (int)Math.Ceiling(s);
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    public static float Cos(float s) => MathF.Cos(s);
    public static double Cos(double s) => Math.Cos(s);
    public static float Cosh(float s) => MathF.Cosh(s);
    public static float DbToLinear(float db) => MathF.Exp(db * 0.11512925f);
    public static double DbToLinear(double db) => Math.Exp(db * 0.11512925464970228);
    public static float DegToRad(float deg) => deg * (Pi / 180f);
    public static double DegToRad(double deg) => deg * (Math.PI / 180.0);
    public static float Exp(float s) => MathF.Exp(s);
    public static double Exp(double s) => Math.Exp(s);
    public static float Floor(float s) => MathF.Floor(s);
    public static double Floor(double s) => Math.Floor(s);
    public static int FloorToInt(float s) => (int)MathF.Floor(s);
    public static int FloorToInt(double s) => (int)Math.Floor(s);
    public static float InverseLerp(float from, float to, float weight) => (weight - from) / (to - from);
    public static double InverseLerp(double from, double to, double weight) => (weight - from) / (to - from);
    public static bool IsEqualApprox(float a, float b)
    {
        if (a == b) return true;
        float tolerance = Epsilon * Math.Abs(a);
        if (tolerance < Epsilon) tolerance = Epsilon;
        return Math.Abs(a - b) < tolerance;
    }
    public static bool IsEqualApprox(double a, double b)
    {
        if (a == b) return true;
        double tolerance = 1e-14 * Math.Abs(a);
        if (tolerance < 1e-14) tolerance = 1e-14;
        return Math.Abs(a - b) < tolerance;
    }
    public static bool IsEqualApprox(float a, float b, float tolerance) => a == b || Math.Abs(a - b) < tolerance;
    public static bool IsFinite(float s) => float.IsFinite(s);
    public static bool IsFinite(double s) => double.IsFinite(s);
    public static bool IsInf(float s) => float.IsInfinity(s);
    public static bool IsInf(double s) => double.IsInfinity(s);
    public static bool IsNaN(float s) => float.IsNaN(s);
    public static bool IsNaN(double s) => double.IsNaN(s);
    public static bool IsZeroApprox(float s) => Math.Abs(s) < Epsilon;
    public static bool IsZeroApprox(double s) => Math.Abs(s) < 1e-14;
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static double Lerp(double from, double to, double weight) => from + (to - from) * weight;
    public static float LerpAngle(float from, float to, float weight)
    {
        float difference = (to - from) % Tau;
        float distance = (2.0f * difference) % Tau - difference;
        return from + distance * weight;
    }
    public static double LerpAngle(double from, double to, double weight)
    {
        double difference = (to - from) % Math.Tau;
        double distance = (2.0 * difference) % Math.Tau - difference;
        return from + distance * weight;
    }
    public static float LinearToDb(float linear) => MathF.Log(linear) * 8.685889f;
    public static double LinearToDb(double linear) => Math.Log(linear) * 8.685889638065037;
    public static float Log(float s) => MathF.Log(s);
    public static double Log(double s) => Math.Log(s);
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static double Max(double a, double b) => a > b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static double Min(double a, double b) => a < b ? a : b;
    public static float MoveToward(float from, float to, float delta) => Math.Abs(to - from) <= delta ? to : from + Math.Sign(to - from) * delta;
    public static double MoveToward(double from, double to, double delta) => Math.Abs(to - from) <= delta ? to : from + Math.Sign(to - from) * delta;
    public static int NearestPo2(int value)
    {
        value--;
        value |= value >> 1; value |= value >> 2; value |= value >> 4; value |= value >> 8; value |= value >> 16;
        return value + 1;
    }
    public static float PingPong(float value, float length)
        => length != 0 ? Math.Abs(Fract((value - length) / (length * 2f)) * length * 2f - length) : 0f;
    public static double PingPong(double value, double length)
        => length != 0 ? Math.Abs(Fract((value - length) / (length * 2.0)) * length * 2.0 - length) : 0.0;
    private static float Fract(float value) => value - MathF.Floor(value);
    private static double Fract(double value) => value - Math.Floor(value);
    public static int PosMod(int a, int b) { int c = a % b; if ((c < 0 && b > 0) || (c > 0 && b < 0)) c += b; return c; }
    public static float PosMod(float a, float b) { float c = a % b; if ((c < 0 && b > 0) || (c > 0 && b < 0)) c += b; return c; }
    public static double PosMod(double a, double b) { double c = a % b; if ((c < 0 && b > 0) || (c > 0 && b < 0)) c += b; return c; }
    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static double Pow(double x, double y) => Math.Pow(x, y);
    public static float RadToDeg(float rad) => rad * (180f / Pi);
    public static double RadToDeg(double rad) => rad * (180.0 / Math.PI);
    public static float Remap(float value, float inFrom, float inTo, float outFrom, float outTo) => Lerp(outFrom, outTo, InverseLerp(inFrom, inTo, value));
    public static double Remap(double value, double inFrom, double inTo, double outFrom, double outTo) => Lerp(outFrom, outTo, InverseLerp(inFrom, inTo, value));
    /// <summary>
    /// Halves round away from zero here and in RoundToInt below, so Round(2.5f) gives 3. Godot's C#
    /// Mathf.Round rounds halves to the nearest even number and gives 2.
    /// </summary>
    public static float Round(float s) => MathF.Round(s, MidpointRounding.AwayFromZero);
    public static double Round(double s) => Math.Round(s, MidpointRounding.AwayFromZero);
    public static int RoundToInt(float s) => (int)MathF.Round(s, MidpointRounding.AwayFromZero);
    public static int RoundToInt(double s) => (int)Math.Round(s, MidpointRounding.AwayFromZero);
    public static int Sign(int s) => Math.Sign(s);
    public static int Sign(float s) => s == 0 ? 0 : s < 0 ? -1 : 1;
    public static int Sign(double s) => s == 0 ? 0 : s < 0 ? -1 : 1;
    public static float Sin(float s) => MathF.Sin(s);
    public static double Sin(double s) => Math.Sin(s);
    public static float Sinh(float s) => MathF.Sinh(s);
    public static float SmoothStep(float from, float to, float weight)
    {
        if (IsEqualApprox(from, to)) return from;
        float x = Clamp((weight - from) / (to - from), 0f, 1f);
        return x * x * (3 - 2 * x);
    }
    public static double SmoothStep(double from, double to, double weight)
    {
        if (IsEqualApprox(from, to)) return from;
        double x = Clamp((weight - from) / (to - from), 0.0, 1.0);
        return x * x * (3 - 2 * x);
    }
    public static float Snapped(float s, float step) => step != 0f ? MathF.Floor(s / step + 0.5f) * step : s;
    public static double Snapped(double s, double step) => step != 0 ? Math.Floor(s / step + 0.5) * step : s;
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static double Sqrt(double s) => Math.Sqrt(s);
    public static float Tan(float s) => MathF.Tan(s);
    public static double Tan(double s) => Math.Tan(s);
    public static float Tanh(float s) => MathF.Tanh(s);
    public static int Wrap(int value, int min, int max) { int range = max - min; return range == 0 ? min : min + ((value - min) % range + range) % range; }
    public static float Wrap(float value, float min, float max) { float range = max - min; return IsZeroApprox(range) ? min : min + PosMod(value - min, range); }
    public static double Wrap(double value, double min, double max) { double range = max - min; return IsZeroApprox(range) ? min : min + PosMod(value - min, range); }
    public static float CubicInterpolate(float from, float to, float pre, float post, float weight)
        => 0.5f * ((from * 2.0f) + (-pre + to) * weight + (2.0f * pre - 5.0f * from + 4.0f * to - post) * (weight * weight) + (-pre + 3.0f * from - 3.0f * to + post) * (weight * weight * weight));
    public static float BezierInterpolate(float start, float control1, float control2, float end, float t)
    {
        float omt = 1 - t, omt2 = omt * omt, omt3 = omt2 * omt, t2 = t * t, t3 = t2 * t;
        return start * omt3 + control1 * omt2 * t * 3 + control2 * omt * t2 * 3 + end * t3;
    }
    /// <summary>
    /// This counts every digit printed after the point, up to ten, so 0.25 gives 2 and 1.5 gives 1.
    /// Godot strips the integer part and returns the index of the first threshold in 0.9999,
    /// 0.09999 and so on that the fraction reaches, which is the place of the first nonzero
    /// decimal. So 0.25 gives 1 in Godot.
    /// </summary>
    public static int StepDecimals(double step)
    {
        string s = Math.Abs(step).ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture);
        int dot = s.IndexOf('.');
        return dot < 0 ? 0 : s.Length - dot - 1;
    }
}
