/*
 * Holds a 2D float vector with componentwise arithmetic, scaling by a scalar from either side, a
 * dot product and the squared and plain lengths built on it; equality compares both components
 * exactly.
 */
using System.Runtime.InteropServices;

namespace Alvavel.Vector;

[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct Float2 : IEquatable<Float2>
{
    public float X;
    public float Y;

    public Float2(float x, float y)
    {
        X = x;
        Y = y;
    }

    public static Float2 operator +(Float2 a, Float2 b) => new(a.X + b.X, a.Y + b.Y);

    public static Float2 operator -(Float2 a, Float2 b) => new(a.X - b.X, a.Y - b.Y);

    public static Float2 operator -(Float2 v) => new(-v.X, -v.Y);

    public static Float2 operator *(Float2 v, float s) => new(v.X * s, v.Y * s);

    public static Float2 operator *(float s, Float2 v) => new(v.X * s, v.Y * s);

    /// <summary>
    /// Nothing checks for zero: by IEEE float rules, dividing by 0 gives infinities, or NaN for a
    /// zero component.
    /// </summary>
    public static Float2 operator /(Float2 v, float s) => new(v.X / s, v.Y / s);

    public static bool operator ==(Float2 a, Float2 b) => a.X == b.X && a.Y == b.Y;

    public static bool operator !=(Float2 a, Float2 b) => !(a == b);

    public static float Dot(Float2 a, Float2 b) => a.X * b.X + a.Y * b.Y;

    /// <summary>
    /// The dot of the vector with itself, e.g. (3, 4) gives 9 + 16 = 25; Length hands this to
    /// Maths.Sqrt.
    /// </summary>
    public static float LengthSquared(Float2 v) => Dot(v, v);

    public static float Length(Float2 v) => Maths.Sqrt(LengthSquared(v));

    public bool Equals(Float2 other) => this == other;

    public override bool Equals(object? obj) => obj is Float2 other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(X, Y);
}
