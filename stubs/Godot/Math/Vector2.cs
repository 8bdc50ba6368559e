// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Vector2, Vector2I, Vector3.
using System;
using System.Globalization;

namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
    public enum Axis { X = 0, Y = 1 }

    public float X;
    public float Y;

    public Vector2(float x, float y) { X = x; Y = y; }

    public float this[int index]
    {
        readonly get => index switch { 0 => X, 1 => Y, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
        set { if (index == 0) X = value; else if (index == 1) Y = value; else throw new ArgumentOutOfRangeException(nameof(index)); }
    }

    public readonly void Deconstruct(out float x, out float y) { x = X; y = Y; }

    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);
    public static Vector2 Inf => new(float.PositiveInfinity, float.PositiveInfinity);
    public static Vector2 Up => new(0, -1);
    public static Vector2 Down => new(0, 1);
    public static Vector2 Left => new(-1, 0);
    public static Vector2 Right => new(1, 0);

    public readonly Vector2 Abs() => new(Math.Abs(X), Math.Abs(Y));
    public readonly float Angle() => MathF.Atan2(Y, X);
    public readonly float AngleTo(Vector2 to) => MathF.Atan2(Cross(to), Dot(to));
    public readonly float AngleToPoint(Vector2 to) => MathF.Atan2(to.Y - Y, to.X - X);
    public readonly float Aspect() => X / Y;
    public readonly Vector2 Bounce(Vector2 normal) => -Reflect(normal);
    public readonly Vector2 Ceil() => new(MathF.Ceiling(X), MathF.Ceiling(Y));
    public readonly Vector2 Clamp(Vector2 min, Vector2 max) => new(Mathf.Clamp(X, min.X, max.X), Mathf.Clamp(Y, min.Y, max.Y));
    public readonly Vector2 Clamp(float min, float max) => new(Mathf.Clamp(X, min, max), Mathf.Clamp(Y, min, max));
    public readonly float Cross(Vector2 with) => X * with.Y - Y * with.X;
    public readonly Vector2 DirectionTo(Vector2 to) => (to - this).Normalized();
    public readonly float DistanceSquaredTo(Vector2 to) => (X - to.X) * (X - to.X) + (Y - to.Y) * (Y - to.Y);
    public readonly float DistanceTo(Vector2 to) => MathF.Sqrt(DistanceSquaredTo(to));
    public readonly float Dot(Vector2 with) => X * with.X + Y * with.Y;
    public readonly Vector2 Floor() => new(MathF.Floor(X), MathF.Floor(Y));
    public readonly Vector2 Inverse() => new(1 / X, 1 / Y);
    public readonly bool IsFinite() => float.IsFinite(X) && float.IsFinite(Y);
    public readonly bool IsNormalized() => Math.Abs(LengthSquared() - 1.0f) < Mathf.Epsilon;
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly float LengthSquared() => X * X + Y * Y;
    public readonly Vector2 Lerp(Vector2 to, float weight) => new(Mathf.Lerp(X, to.X, weight), Mathf.Lerp(Y, to.Y, weight));
    public readonly Vector2 LimitLength(float length = 1.0f)
    {
        float l = Length();
        return l > 0 && length < l ? this / l * length : this;
    }
    public readonly Vector2 Max(Vector2 with) => new(Math.Max(X, with.X), Math.Max(Y, with.Y));
    public readonly Vector2 Min(Vector2 with) => new(Math.Min(X, with.X), Math.Min(Y, with.Y));
    public readonly Axis MaxAxisIndex() => X < Y ? Axis.Y : Axis.X;
    public readonly Axis MinAxisIndex() => X < Y ? Axis.X : Axis.Y;
    public readonly Vector2 MoveToward(Vector2 to, float delta)
    {
        Vector2 v = this, vd = to - v;
        float len = vd.Length();
        return len <= delta || len < Mathf.Epsilon ? to : v + vd / len * delta;
    }
    public readonly Vector2 Normalized()
    {
        float l = LengthSquared();
        if (l == 0) return Zero;
        l = MathF.Sqrt(l);
        return new(X / l, Y / l);
    }
    public readonly Vector2 Orthogonal() => new(Y, -X);
    public readonly Vector2 PosMod(float mod) => new(Mathf.PosMod(X, mod), Mathf.PosMod(Y, mod));
    public readonly Vector2 Project(Vector2 onNormal) => onNormal * (Dot(onNormal) / onNormal.LengthSquared());
    public readonly Vector2 Reflect(Vector2 line) => 2.0f * line * Dot(line) - this;
    public readonly Vector2 Rotated(float angle)
    {
        float sin = MathF.Sin(angle), cos = MathF.Cos(angle);
        return new(X * cos - Y * sin, X * sin + Y * cos);
    }
    public readonly Vector2 Round() => new(Mathf.Round(X), Mathf.Round(Y));
    public readonly Vector2 Sign() => new(Mathf.Sign(X), Mathf.Sign(Y));
    /// <summary>
    /// When this vector has zero length, the result here is always Zero, because rotating a zero
    /// vector gives zero. Godot's Slerp falls back to Lerp(to, weight) when either vector has zero
    /// length. For example, (0,0) slerped to (4,0) at weight 0.5 gives (0,0) here but (2,0) in
    /// Godot.
    /// </summary>
    public readonly Vector2 Slerp(Vector2 to, float weight)
    {
        float startLen = Length(), resultLen = Mathf.Lerp(startLen, to.Length(), weight);
        float angle = AngleTo(to);
        return Rotated(angle * weight) * (resultLen / (startLen == 0 ? 1 : startLen));
    }
    public readonly Vector2 Slide(Vector2 normal) => this - normal * Dot(normal);
    public readonly Vector2 Snapped(Vector2 step) => new(Mathf.Snapped(X, step.X), Mathf.Snapped(Y, step.Y));
    public readonly Vector2 Snapped(float step) => new(Mathf.Snapped(X, step), Mathf.Snapped(Y, step));
    public static Vector2 FromAngle(float angle) => new(MathF.Cos(angle), MathF.Sin(angle));
    public readonly bool IsEqualApprox(Vector2 other) => Mathf.IsEqualApprox(X, other.X) && Mathf.IsEqualApprox(Y, other.Y);
    public readonly bool IsZeroApprox() => Mathf.IsZeroApprox(X) && Mathf.IsZeroApprox(Y);

    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2 operator -(Vector2 vec) => new(-vec.X, -vec.Y);
    public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator *(float scale, Vector2 vec) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator *(Vector2 left, Vector2 right) => new(left.X * right.X, left.Y * right.Y);
    public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
    public static Vector2 operator /(Vector2 vec, Vector2 divisorv) => new(vec.X / divisorv.X, vec.Y / divisorv.Y);
    public static Vector2 operator %(Vector2 vec, float divisor) => new(vec.X % divisor, vec.Y % divisor);
    public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
    public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);
    public static bool operator <(Vector2 left, Vector2 right) => left.X == right.X ? left.Y < right.Y : left.X < right.X;
    public static bool operator >(Vector2 left, Vector2 right) => left.X == right.X ? left.Y > right.Y : left.X > right.X;
    public static bool operator <=(Vector2 left, Vector2 right) => left.X == right.X ? left.Y <= right.Y : left.X < right.X;
    public static bool operator >=(Vector2 left, Vector2 right) => left.X == right.X ? left.Y >= right.Y : left.X > right.X;

    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2 v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => ToString(null);
    public readonly string ToString(string? format) => $"({X.ToString(format, CultureInfo.InvariantCulture)}, {Y.ToString(format, CultureInfo.InvariantCulture)})";
}

public struct Vector2I : IEquatable<Vector2I>
{
    public enum Axis { X = 0, Y = 1 }

    public int X;
    public int Y;

    public Vector2I(int x, int y) { X = x; Y = y; }

    public int this[int index]
    {
        readonly get => index switch { 0 => X, 1 => Y, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
        set { if (index == 0) X = value; else if (index == 1) Y = value; else throw new ArgumentOutOfRangeException(nameof(index)); }
    }

    public readonly void Deconstruct(out int x, out int y) { x = X; y = Y; }

    public static Vector2I Zero => new(0, 0);
    public static Vector2I One => new(1, 1);
    public static Vector2I Up => new(0, -1);
    public static Vector2I Down => new(0, 1);
    public static Vector2I Left => new(-1, 0);
    public static Vector2I Right => new(1, 0);

    public readonly Vector2I Abs() => new(Math.Abs(X), Math.Abs(Y));
    public readonly float Aspect() => X / (float)Y;
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly int LengthSquared() => X * X + Y * Y;
    public readonly Vector2I Clamp(Vector2I min, Vector2I max) => new(Mathf.Clamp(X, min.X, max.X), Mathf.Clamp(Y, min.Y, max.Y));
    public readonly Vector2I Sign() => new(Math.Sign(X), Math.Sign(Y));

    public static Vector2I operator +(Vector2I left, Vector2I right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2I operator -(Vector2I left, Vector2I right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2I operator -(Vector2I vec) => new(-vec.X, -vec.Y);
    public static Vector2I operator *(Vector2I vec, int scale) => new(vec.X * scale, vec.Y * scale);
    public static Vector2I operator *(int scale, Vector2I vec) => new(vec.X * scale, vec.Y * scale);
    public static Vector2I operator *(Vector2I left, Vector2I right) => new(left.X * right.X, left.Y * right.Y);
    public static Vector2I operator /(Vector2I vec, int divisor) => new(vec.X / divisor, vec.Y / divisor);
    public static Vector2I operator /(Vector2I vec, Vector2I divisorv) => new(vec.X / divisorv.X, vec.Y / divisorv.Y);
    public static bool operator ==(Vector2I left, Vector2I right) => left.Equals(right);
    public static bool operator !=(Vector2I left, Vector2I right) => !left.Equals(right);
    public static implicit operator Vector2(Vector2I value) => new(value.X, value.Y);
    public static explicit operator Vector2I(Vector2 value) => new((int)value.X, (int)value.Y);

    public readonly bool Equals(Vector2I other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2I v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Vector3 : IEquatable<Vector3>
{
    public float X;
    public float Y;
    public float Z;

    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

    public static Vector3 Zero => new(0, 0, 0);
    public static Vector3 One => new(1, 1, 1);

    public readonly float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
    public readonly float LengthSquared() => X * X + Y * Y + Z * Z;
    public readonly float Dot(Vector3 with) => X * with.X + Y * with.Y + Z * with.Z;
    public readonly Vector3 Cross(Vector3 with) => new(Y * with.Z - Z * with.Y, Z * with.X - X * with.Z, X * with.Y - Y * with.X);
    public readonly Vector3 Normalized() { float l = Length(); return l == 0 ? Zero : new(X / l, Y / l, Z / l); }
    public readonly Vector3 Lerp(Vector3 to, float weight) => new(Mathf.Lerp(X, to.X, weight), Mathf.Lerp(Y, to.Y, weight), Mathf.Lerp(Z, to.Z, weight));
    public readonly float DistanceTo(Vector3 to) => (to - this).Length();

    public static Vector3 operator +(Vector3 left, Vector3 right) => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    public static Vector3 operator -(Vector3 left, Vector3 right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
    public static Vector3 operator -(Vector3 vec) => new(-vec.X, -vec.Y, -vec.Z);
    public static Vector3 operator *(Vector3 vec, float scale) => new(vec.X * scale, vec.Y * scale, vec.Z * scale);
    public static Vector3 operator *(float scale, Vector3 vec) => vec * scale;
    public static Vector3 operator *(Vector3 left, Vector3 right) => new(left.X * right.X, left.Y * right.Y, left.Z * right.Z);
    public static Vector3 operator /(Vector3 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor, vec.Z / divisor);
    public static bool operator ==(Vector3 left, Vector3 right) => left.Equals(right);
    public static bool operator !=(Vector3 left, Vector3 right) => !left.Equals(right);

    public readonly bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly bool Equals(object? obj) => obj is Vector3 v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => $"({X.ToString(CultureInfo.InvariantCulture)}, {Y.ToString(CultureInfo.InvariantCulture)}, {Z.ToString(CultureInfo.InvariantCulture)})";
}
