// A plain stand-in of the Godot engine's C# API, for running the host without the engine; it is not
// the engine itself. This file: the value types of 2D math (Vector2, Vector2I, Rect2, Rect2I, Color,
// Colors, Mathf).

namespace Godot;

/// <summary>A 2D vector of floats.</summary>
public struct Vector2 : IEquatable<Vector2>
{
    /// <summary>The X component.</summary>
    public float X;

    /// <summary>The Y component.</summary>
    public float Y;

    /// <summary>A vector of the two components.</summary>
    public Vector2(float x, float y)
    {
        X = x;
        Y = y;
    }

    /// <summary>(0, 0).</summary>
    public static Vector2 Zero => new(0, 0);

    /// <summary>(1, 1).</summary>
    public static Vector2 One => new(1, 1);

    /// <summary>The straight-line distance to <paramref name="to"/>.</summary>
    public readonly float DistanceTo(Vector2 to) => MathF.Sqrt((X - to.X) * (X - to.X) + (Y - to.Y) * (Y - to.Y));

    /// <summary>Component-wise sum.</summary>
    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);

    /// <summary>Component-wise difference.</summary>
    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);

    /// <summary>Both components times <paramref name="scale"/>.</summary>
    public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);

    /// <summary>True when both components are equal.</summary>
    public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);

    /// <summary>True when a component differs.</summary>
    public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);

    /// <inheritdoc/>
    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;

    /// <inheritdoc/>
    public override readonly bool Equals(object? obj) => obj is Vector2 other && Equals(other);

    /// <inheritdoc/>
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
}

/// <summary>A 2D vector of integers.</summary>
public struct Vector2I
{
    /// <summary>The X component.</summary>
    public int X;

    /// <summary>The Y component.</summary>
    public int Y;

    /// <summary>A vector of the two components.</summary>
    public Vector2I(int x, int y)
    {
        X = x;
        Y = y;
    }

    /// <summary>Component-wise sum.</summary>
    public static Vector2I operator +(Vector2I left, Vector2I right) => new(left.X + right.X, left.Y + right.Y);

    /// <summary>The same vector in floats.</summary>
    public static implicit operator Vector2(Vector2I value) => new(value.X, value.Y);
}

/// <summary>An axis-aligned rectangle in floats: a position (top-left) and a size.</summary>
public struct Rect2
{
    /// <summary>The top-left corner.</summary>
    public Vector2 Position { readonly get; set; }

    /// <summary>Width and height.</summary>
    public Vector2 Size { readonly get; set; }

    /// <summary>A rectangle at <paramref name="position"/> of <paramref name="size"/>.</summary>
    public Rect2(Vector2 position, Vector2 size)
    {
        Position = position;
        Size = size;
    }

    /// <summary>A rectangle at (x, y) of width by height.</summary>
    public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height))
    {
    }

    /// <summary>The middle point.</summary>
    public readonly Vector2 GetCenter() => new(Position.X + Size.X * 0.5f, Position.Y + Size.Y * 0.5f);

    /// <summary>True when the point lies inside; the far edges are outside.</summary>
    public readonly bool HasPoint(Vector2 point) =>
        point.X >= Position.X && point.Y >= Position.Y
        && point.X < Position.X + Size.X && point.Y < Position.Y + Size.Y;

    /// <summary>True when the two rectangles overlap; touching edges do not count.</summary>
    public readonly bool Intersects(Rect2 b) =>
        !(Position.X >= b.Position.X + b.Size.X || Position.X + Size.X <= b.Position.X
            || Position.Y >= b.Position.Y + b.Size.Y || Position.Y + Size.Y <= b.Position.Y);
}

/// <summary>An axis-aligned rectangle in integers: a position (top-left) and a size.</summary>
public struct Rect2I
{
    /// <summary>The top-left corner.</summary>
    public Vector2I Position { readonly get; set; }

    /// <summary>Width and height.</summary>
    public Vector2I Size { readonly get; set; }
}

/// <summary>A colour of four float channels, 0 to 1.</summary>
public struct Color
{
    /// <summary>Red.</summary>
    public float R;

    /// <summary>Green.</summary>
    public float G;

    /// <summary>Blue.</summary>
    public float B;

    /// <summary>Alpha (1 is opaque).</summary>
    public float A;

    /// <summary>A colour of the four channels.</summary>
    public Color(float r, float g, float b, float a = 1f)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    /// <summary>A colour of four 0-255 channels.</summary>
    public static Color Color8(byte r8, byte g8, byte b8, byte a8 = 255) => new(r8 / 255f, g8 / 255f, b8 / 255f, a8 / 255f);
}

/// <summary>Named colours.</summary>
public static class Colors
{
    /// <summary>Opaque black.</summary>
    public static Color Black => new(0, 0, 0, 1);

    /// <summary>Black with alpha 0.</summary>
    public static Color Transparent => new(0, 0, 0, 0);

    /// <summary>Opaque white.</summary>
    public static Color White => new(1, 1, 1, 1);
}

/// <summary>Float maths helpers.</summary>
public static class Mathf
{
    /// <summary>A full turn in radians, 2π.</summary>
    public const float Tau = 6.2831855f;

    /// <summary>The smaller of two floats.</summary>
    public static float Min(float a, float b) => Math.Min(a, b);
}
