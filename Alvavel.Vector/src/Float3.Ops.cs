/*
 * Provides arithmetic, conversion, equality and text formatting for Float3. The vector forms of +,
 * -, * and /, and the scalar forms of those four, hand the work to the wrapped
 * System.Numerics.Vector3 in _v and wrap the result again through the private constructor. The
 * remainder operators go one component at a time through X, Y and Z. Equality compares the three
 * floats exactly, the hash mixes their hashes with shifts, and every string overload ends in the
 * last ToString, which formats each component with the same format and provider.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Alvavel.Vector;

public partial struct Float3
{
    #region Operators

   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public static Float3 operator -(Float3 v) => new(-v._v);

   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public static Float3 operator +(Float3 a, Float3 b) => new(a._v + b._v);

   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public static Float3 operator -(Float3 a, Float3 b) => new(a._v - b._v);

   /// <summary>
   /// Multiplication and division between two vectors are componentwise, not dot or cross products:
   /// (1,2,3) * (4,5,6) is (4,10,18).
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public static Float3 operator *(Float3 a, Float3 b) => new(a._v * b._v);

   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public static Float3 operator /(Float3 a, Float3 b) => new(a._v / b._v);

   /// <summary>
   /// System.Numerics.Vector3 has no remainder operator, so each component is taken separately. C#
   /// float remainder keeps the sign of the dividend, so (-5,5,7) % (3,3,3) is (-2,2,1).
   /// </summary>
   public static Float3 operator %(Float3 a, Float3 b) => new(a.X % b.X, a.Y % b.Y, a.Z % b.Z);

   /// <summary>
   /// The scalar is first spread into all three lanes of a Vector3, so v + 2 adds 2 to every
   /// component.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public static Float3 operator +(Float3 v, float scalar) => new(v._v + new System.Numerics.Vector3(scalar));

   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public static Float3 operator -(Float3 v, float scalar) => new(v._v - new System.Numerics.Vector3(scalar));

   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public static Float3 operator *(Float3 v, float scalar) => new(v._v * scalar);

   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public static Float3 operator /(Float3 v, float scalar) => new(v._v / scalar);

   public static Float3 operator %(Float3 v, float scalar) => new(v.X % scalar, v.Y % scalar, v.Z % scalar);

   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public static Float3 operator +(float scalar, Float3 v) => new(new System.Numerics.Vector3(scalar) + v._v);

   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public static Float3 operator -(float scalar, Float3 v) => new(new System.Numerics.Vector3(scalar) - v._v);

   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public static Float3 operator *(float scalar, Float3 v) => new(scalar * v._v);

   /// <summary>
   /// Divides the scalar by each component: 6 / (1,2,3) is (6,3,2). A zero component gives infinity
   /// or NaN, as float division does, rather than an exception.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public static Float3 operator /(float scalar, Float3 v) => new(new System.Numerics.Vector3(scalar) / v._v);

   public static Float3 operator %(float scalar, Float3 v) => new(scalar % v.X, scalar % v.Y, scalar % v.Z);

   /// <summary>
   /// These two conversions are implicit both ways because they only move the same three floats
   /// between the wrapper and _v.
   /// </summary>
   public static implicit operator System.Numerics.Vector3(Float3 value) => value._v;
   public static implicit operator Float3(System.Numerics.Vector3 value) => new(value);

   /// <summary>
   /// Widening sets Z to 0 and narrowing drops Z, so converting (1,2,3) to Float2 and back gives
   /// (1,2,0).
   /// </summary>
   public static explicit operator Float3(Float2 value) => new(value.X, value.Y, 0);
   public static explicit operator Float2(Float3 value) => new(value.X, value.Y);

   public static explicit operator Float3(Double3 v) => new(v);
   public static explicit operator Float3(Int3 v) => new(v);

   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public static bool operator ==(Float3 left, Float3 right) => left.Equals(right);

   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public static bool operator !=(Float3 left, Float3 right) => !left.Equals(right);

   /// <summary>
   /// Only a boxed Float3 matches. A boxed Vector3 holding the same values returns false, because
   /// the type test does not apply the implicit conversion.
   /// </summary>
   public override bool Equals(object? obj) => obj is Float3 s && Equals(s);

   /// <summary>
   /// Uses float ==, so 0 and -0 compare equal, and a NaN component makes a vector unequal even to
   /// itself.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public bool Equals(Float3 other) => X == other.X && Y == other.Y && Z == other.Z;

   /// <summary>
   /// Shifting Y's hash left and Z's hash right before the XOR usually gives swapped components
   /// such as (1,2,0) and (2,1,0) different hashes. A plain XOR of the three hashes would always
   /// make them equal.
   /// </summary>
   public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() << 2) ^ (Z.GetHashCode() >> 2);
   /// <summary>
   /// Returns a new array in X, Y, Z order, the same order the indexer and the float[] constructor
   /// use.
   /// </summary>
   public float[] ToArray() => [X, Y, Z];
   /// <summary>
   /// Uses the general "G" format and the current culture, so both the decimal mark and the
   /// separator follow the thread's culture.
   /// </summary>
   public override string ToString() => ToString("G", CultureInfo.CurrentCulture);

    public string ToString(string? format) => ToString(format, CultureInfo.CurrentCulture);

    public string ToString(string? format, IFormatProvider? formatProvider)
    {
        // The culture's list separator divides the components. A null or non-CultureInfo provider
        // falls back to ", ", while the numbers are still formatted through that provider.
        var separator = formatProvider is CultureInfo info ? info.TextInfo.ListSeparator : ", ";
        // Every component gets the same format string. With "F1" and a provider whose decimal mark
        // is a dot and whose list separator is ", ", (1,2,3) prints as (1.0, 2.0, 3.0).
        return $"({X.ToString(format, formatProvider)}{separator}{Y.ToString(format, formatProvider)}{separator}{Z.ToString(format, formatProvider)})";
    }

    #endregion
}
