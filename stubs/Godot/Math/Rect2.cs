// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Rect2, Rect2I.
using System;

namespace Godot;

public struct Rect2 : IEquatable<Rect2>
{
    private Vector2 _position;
    private Vector2 _size;

    public Rect2(Vector2 position, Vector2 size) { _position = position; _size = size; }
    public Rect2(Vector2 position, float width, float height) { _position = position; _size = new Vector2(width, height); }
    public Rect2(float x, float y, Vector2 size) { _position = new Vector2(x, y); _size = size; }
    public Rect2(float x, float y, float width, float height) { _position = new Vector2(x, y); _size = new Vector2(width, height); }

    public Vector2 Position { readonly get => _position; set => _position = value; }
    public Vector2 Size { readonly get => _size; set => _size = value; }
    public Vector2 End { readonly get => _position + _size; set => _size = value - _position; }
    public readonly float Area => _size.X * _size.Y;

    public readonly Rect2 Abs()
    {
        Vector2 end = End;
        Vector2 topLeft = new(Math.Min(_position.X, end.X), Math.Min(_position.Y, end.Y));
        return new Rect2(topLeft, _size.Abs());
    }

    public readonly Rect2 Intersection(Rect2 b)
    {
        Rect2 newRect = b;
        if (!Intersects(newRect)) return default;
        newRect._position = new Vector2(Math.Max(b._position.X, _position.X), Math.Max(b._position.Y, _position.Y));
        Vector2 bEnd = b.End, end = End;
        newRect._size = new Vector2(Math.Min(bEnd.X, end.X), Math.Min(bEnd.Y, end.Y)) - newRect._position;
        return newRect;
    }

    public readonly bool Encloses(Rect2 b)
        => b._position.X >= _position.X && b._position.Y >= _position.Y
        && b._position.X + b._size.X <= _position.X + _size.X
        && b._position.Y + b._size.Y <= _position.Y + _size.Y;

    public readonly Rect2 Expand(Vector2 to)
    {
        Vector2 begin = _position, end = End;
        if (to.X < begin.X) begin.X = to.X;
        if (to.Y < begin.Y) begin.Y = to.Y;
        if (to.X > end.X) end.X = to.X;
        if (to.Y > end.Y) end.Y = to.Y;
        return new Rect2(begin, end - begin);
    }

    public readonly Vector2 GetCenter() => _position + _size * 0.5f;
    public readonly Vector2 GetSupport(Vector2 direction) => new(direction.X > 0 ? End.X : _position.X, direction.Y > 0 ? End.Y : _position.Y);

    public readonly Rect2 Grow(float by) => new(_position.X - by, _position.Y - by, _size.X + by * 2, _size.Y + by * 2);
    public readonly Rect2 GrowIndividual(float left, float top, float right, float bottom)
        => new(_position.X - left, _position.Y - top, _size.X + left + right, _size.Y + top + bottom);
    public readonly Rect2 GrowSide(Side side, float by) => GrowIndividual(
        side == Side.Left ? by : 0, side == Side.Top ? by : 0, side == Side.Right ? by : 0, side == Side.Bottom ? by : 0);

    public readonly bool HasArea() => _size.X > 0.0f && _size.Y > 0.0f;

    public readonly bool HasPoint(Vector2 point)
    {
        if (point.X < _position.X) return false;
        if (point.Y < _position.Y) return false;
        if (point.X >= _position.X + _size.X) return false;
        if (point.Y >= _position.Y + _size.Y) return false;
        return true;
    }

    public readonly bool Intersects(Rect2 b, bool includeBorders = false)
    {
        if (includeBorders)
        {
            if (_position.X > b._position.X + b._size.X) return false;
            if (_position.X + _size.X < b._position.X) return false;
            if (_position.Y > b._position.Y + b._size.Y) return false;
            if (_position.Y + _size.Y < b._position.Y) return false;
        }
        else
        {
            if (_position.X >= b._position.X + b._size.X) return false;
            if (_position.X + _size.X <= b._position.X) return false;
            if (_position.Y >= b._position.Y + b._size.Y) return false;
            if (_position.Y + _size.Y <= b._position.Y) return false;
        }
        return true;
    }

    public readonly Rect2 Merge(Rect2 b)
    {
        Vector2 begin = new(Math.Min(b._position.X, _position.X), Math.Min(b._position.Y, _position.Y));
        Vector2 end = new(Math.Max(b.End.X, End.X), Math.Max(b.End.Y, End.Y));
        return new Rect2(begin, end - begin);
    }

    public readonly bool IsEqualApprox(Rect2 other) => _position.IsEqualApprox(other._position) && _size.IsEqualApprox(other._size);
    public readonly bool IsFinite() => _position.IsFinite() && _size.IsFinite();

    public static bool operator ==(Rect2 left, Rect2 right) => left.Equals(right);
    public static bool operator !=(Rect2 left, Rect2 right) => !left.Equals(right);
    public readonly bool Equals(Rect2 other) => _position.Equals(other._position) && _size.Equals(other._size);
    public override readonly bool Equals(object? obj) => obj is Rect2 r && Equals(r);
    public override readonly int GetHashCode() => HashCode.Combine(_position, _size);
    public override readonly string ToString() => $"{_position}, {_size}";
}

public struct Rect2I : IEquatable<Rect2I>
{
    private Vector2I _position;
    private Vector2I _size;

    public Rect2I(Vector2I position, Vector2I size) { _position = position; _size = size; }
    public Rect2I(int x, int y, int width, int height) { _position = new Vector2I(x, y); _size = new Vector2I(width, height); }

    public Vector2I Position { readonly get => _position; set => _position = value; }
    public Vector2I Size { readonly get => _size; set => _size = value; }
    public Vector2I End { readonly get => _position + _size; set => _size = value - _position; }
    public readonly int Area => _size.X * _size.Y;
    public readonly Vector2I GetCenter() => _position + _size / 2;
    public readonly bool HasArea() => _size.X > 0 && _size.Y > 0;
    public readonly bool HasPoint(Vector2I point)
        => point.X >= _position.X && point.Y >= _position.Y && point.X < _position.X + _size.X && point.Y < _position.Y + _size.Y;

    public static bool operator ==(Rect2I left, Rect2I right) => left.Equals(right);
    public static bool operator !=(Rect2I left, Rect2I right) => !left.Equals(right);
    public static implicit operator Rect2(Rect2I value) => new(value._position, value._size);
    public static explicit operator Rect2I(Rect2 value) => new((Vector2I)value.Position, (Vector2I)value.Size);
    public readonly bool Equals(Rect2I other) => _position.Equals(other._position) && _size.Equals(other._size);
    public override readonly bool Equals(object? obj) => obj is Rect2I r && Equals(r);
    public override readonly int GetHashCode() => HashCode.Combine(_position, _size);
    public override readonly string ToString() => $"{_position}, {_size}";
}
