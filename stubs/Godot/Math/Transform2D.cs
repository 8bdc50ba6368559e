// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Transform2D.
using System;

namespace Godot;

/// <summary>A 2D affine transform: basis columns X and Y, and Origin.</summary>
public struct Transform2D : IEquatable<Transform2D>
{
    public Vector2 X;
    public Vector2 Y;
    public Vector2 Origin;

    public Transform2D(Vector2 xAxis, Vector2 yAxis, Vector2 originPos) { X = xAxis; Y = yAxis; Origin = originPos; }
    public Transform2D(float xx, float xy, float yx, float yy, float ox, float oy) { X = new Vector2(xx, xy); Y = new Vector2(yx, yy); Origin = new Vector2(ox, oy); }
    public Transform2D(float rotation, Vector2 origin)
    {
        float c = MathF.Cos(rotation), s = MathF.Sin(rotation);
        X = new Vector2(c, s); Y = new Vector2(-s, c); Origin = origin;
    }
    public Transform2D(float rotation, Vector2 scale, float skew, Vector2 origin)
    {
        X = new Vector2(MathF.Cos(rotation), MathF.Sin(rotation)) * scale.X;
        Y = new Vector2(-MathF.Sin(rotation + skew), MathF.Cos(rotation + skew)) * scale.Y;
        Origin = origin;
    }

    public static Transform2D Identity => new(1, 0, 0, 1, 0, 0);
    public static Transform2D FlipX => new(-1, 0, 0, 1, 0, 0);
    public static Transform2D FlipY => new(1, 0, 0, -1, 0, 0);

    public Vector2 this[int column]
    {
        readonly get => column switch { 0 => X, 1 => Y, 2 => Origin, _ => throw new ArgumentOutOfRangeException(nameof(column)) };
        set { switch (column) { case 0: X = value; break; case 1: Y = value; break; case 2: Origin = value; break; default: throw new ArgumentOutOfRangeException(nameof(column)); } }
    }

    public readonly float Rotation => MathF.Atan2(X.Y, X.X);
    public readonly Vector2 Scale
    {
        get
        {
            float detSign = Math.Sign(BasisDeterminant());
            return new Vector2(X.Length(), detSign * Y.Length());
        }
    }
    public readonly float Skew => MathF.Acos(X.Normalized().Dot(Math.Sign(BasisDeterminant()) * Y.Normalized())) - Mathf.Pi * 0.5f;

    private readonly float BasisDeterminant() => X.X * Y.Y - X.Y * Y.X;
    public readonly float Determinant() => BasisDeterminant();

    public readonly Vector2 BasisXform(Vector2 v) => new(X.X * v.X + Y.X * v.Y, X.Y * v.X + Y.Y * v.Y);
    public readonly Vector2 BasisXformInv(Vector2 v) => new(X.Dot(v), Y.Dot(v));

    public readonly Transform2D AffineInverse()
    {
        float det = BasisDeterminant();
        // A zero determinant returns this transform unchanged in this stub. Godot's AffineInverse
        // instead throws InvalidOperationException when the basis cannot be inverted, so a caller
        // here gets no error and keeps the original transform.
        if (det == 0) return this;
        float idet = 1.0f / det;
        var inv = new Transform2D(Y.Y * idet, -X.Y * idet, -Y.X * idet, X.X * idet, 0, 0);
        inv.Origin = inv.BasisXform(-Origin);
        return inv;
    }

    public readonly Transform2D Inverse()
    {
        var inv = new Transform2D(X.X, Y.X, X.Y, Y.Y, 0, 0);
        inv.Origin = inv.BasisXform(-Origin);
        return inv;
    }

    public readonly Transform2D Orthonormalized()
    {
        Vector2 x = X.Normalized();
        Vector2 y = (Y - x * x.Dot(Y)).Normalized();
        return new Transform2D(x, y, Origin);
    }

    public readonly Transform2D Rotated(float angle) => new Transform2D(angle, Vector2.Zero) * this;
    public readonly Transform2D RotatedLocal(float angle) => this * new Transform2D(angle, Vector2.Zero);
    public readonly Transform2D Scaled(Vector2 scale) => new(X * scale, Y * scale, Origin * scale);
    public readonly Transform2D ScaledLocal(Vector2 scale) => new(X * scale.X, Y * scale.Y, Origin);
    public readonly Transform2D Translated(Vector2 offset) => new(X, Y, Origin + offset);
    public readonly Transform2D TranslatedLocal(Vector2 offset) => new(X, Y, Origin + BasisXform(offset));

    public readonly Transform2D InterpolateWith(Transform2D transform, float weight)
    {
        float r1 = Rotation, r2 = transform.Rotation;
        Vector2 s1 = Scale, s2 = transform.Scale;
        return new Transform2D(Mathf.LerpAngle(r1, r2, weight), s1.Lerp(s2, weight), 0, Origin.Lerp(transform.Origin, weight));
    }

    public static Transform2D operator *(Transform2D left, Transform2D right)
    {
        left.Origin = left * right.Origin;
        float x0 = left.Tdotx(right.X), x1 = left.Tdoty(right.X);
        float y0 = left.Tdotx(right.Y), y1 = left.Tdoty(right.Y);
        left.X = new Vector2(x0, x1);
        left.Y = new Vector2(y0, y1);
        return left;
    }

    private readonly float Tdotx(Vector2 with) => X.X * with.X + Y.X * with.Y;
    private readonly float Tdoty(Vector2 with) => X.Y * with.X + Y.Y * with.Y;

    public static Vector2 operator *(Transform2D transform, Vector2 vector) => transform.BasisXform(vector) + transform.Origin;
    public static Vector2 operator *(Vector2 vector, Transform2D transform)
    {
        Vector2 v = vector - transform.Origin;
        return new Vector2(transform.X.Dot(v), transform.Y.Dot(v));
    }
    public static Rect2 operator *(Transform2D transform, Rect2 rect)
    {
        Vector2 pos = transform * rect.Position;
        Vector2 toX = transform.X * rect.Size.X, toY = transform.Y * rect.Size.Y;
        return new Rect2(pos, Vector2.Zero).Expand(pos + toX).Expand(pos + toY).Expand(pos + toX + toY);
    }
    public static Vector2[] operator *(Transform2D transform, Vector2[] array)
    {
        var r = new Vector2[array.Length];
        for (int i = 0; i < array.Length; i++) r[i] = transform * array[i];
        return r;
    }

    public static bool operator ==(Transform2D left, Transform2D right) => left.Equals(right);
    public static bool operator !=(Transform2D left, Transform2D right) => !left.Equals(right);
    public readonly bool Equals(Transform2D other) => X.Equals(other.X) && Y.Equals(other.Y) && Origin.Equals(other.Origin);
    public override readonly bool Equals(object? obj) => obj is Transform2D t && Equals(t);
    public readonly bool IsEqualApprox(Transform2D other) => X.IsEqualApprox(other.X) && Y.IsEqualApprox(other.Y) && Origin.IsEqualApprox(other.Origin);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Origin);
    public override readonly string ToString() => $"[X: {X}, Y: {Y}, O: {Origin}]";
}
