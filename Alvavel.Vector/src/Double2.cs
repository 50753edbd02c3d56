/*
 * Holds a two-component double-precision vector as a mutable value type, and supplies construction
 * from scalars, arrays, spans, sequences and the Float2 and Int2 types, component-wise arithmetic
 * operators, static geometric helpers, exact equality, culture-aware formatting and swizzle
 * properties. The helpers build on one another: Length takes Maths.Sqrt of LengthSquared,
 * Normalize divides by Length, and AngleBetween, IsParallel and SlerpUnclamped all run Normalize
 * before Dot. SignedAngleBetween feeds the cross and dot terms to Math.Atan2, so the result is in
 * the range -π to π and is positive when b lies counterclockwise of a in standard axes. Every
 * helper returns a new value and none changes its arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Alvavel.Vector
{

    /// <summary>
    /// As a struct, each assignment or argument pass copies both components, so changing a copy
    /// never affects the source value.
    /// </summary>
    [Serializable]
    public struct Double2 : IEquatable<Double2>, IFormattable
    {
        /// <summary>
        /// The indexer, R, G and the settable swizzles read and write these two fields, so the
        /// struct has no other storage.
        /// </summary>
        public double X, Y;

        /// <summary>
        /// Zero, One, UnitX and UnitY are computed properties, so each read builds a fresh value
        /// and no caller can overwrite the shared constants.
        /// </summary>
        public static Double2 Zero => new(0, 0);

        public static Double2 One => new(1, 1);

        public static Double2 UnitX => new(1, 0);

        public static Double2 UnitY => new(0, 1);

        /// <summary>
        /// Index 0 maps to X and index 1 maps to Y. Any other index, such as -1 or 2, throws
        /// IndexOutOfRangeException in both the getter and the setter.
        /// </summary>
        public double this[int index]
        {
            get => index switch
            {
                0 => X,
                1 => Y,
                _ => throw new IndexOutOfRangeException($"Index must be between 0 and 1, but was {index}")
            };
            set
            {
                switch (index)
                {
                    case 0: X = value; break;
                    case 1: Y = value; break;
                    default: throw new IndexOutOfRangeException($"Index must be between 0 and 1, but was {index}");
                }
            }
        }

        /// <summary>
        /// The single scalar is copied into both components, so new Double2(3) gives (3, 3).
        /// </summary>
        public Double2(double scalar) : this(scalar, scalar) { }
        public Double2(double x, double y) { X = x; Y = y; }
        public Double2(Double2 v) : this(v.X, v.Y) { }

        /// <summary>
        /// A null array throws ArgumentNullException and a shorter array throws ArgumentException.
        /// Elements after the first two are ignored, so { 1, 2, 3 } gives (1, 2).
        /// </summary>
        public Double2(double[] array)
        {
            if (array == null)
                throw new ArgumentNullException(nameof(array));
            if (array.Length < 2)
                throw new ArgumentException("Array must contain at least 2 elements.", nameof(array));
            X = array[0];
            Y = array[1];
        }

        /// <summary>
        /// Both conversions read the source's X and Y through the two-argument constructor; the
        /// operators near the end of the struct route through them.
        /// </summary>
        public Double2(Float2 v) : this(v.X, v.Y) { }
        public Double2(Int2 v) : this(v.X, v.Y) { }

        public Double2(IEnumerable<double> values)
        {
            // ToArray copies the whole sequence even though only the first two elements are used,
            // so a long or lazy sequence is fully enumerated before the length check.
            var valueArray = values.ToArray();
            if (valueArray.Length < 2)
                throw new ArgumentException("Collection must contain at least 2 elements.", nameof(values));
            X = valueArray[0];
            Y = valueArray[1];
        }

        /// <summary>
        /// This follows the same rule as the array constructor: at least two elements are required
        /// and any extra elements are ignored.
        /// </summary>
        public Double2(ReadOnlySpan<double> span)
        {
            if (span.Length < 2)
                throw new ArgumentException("Span must contain at least 2 elements.", nameof(span));
            X = span[0];
            Y = span[1];
        }

        /// <summary>
        /// This is a separate overload from the ReadOnlySpan version, but it applies the same
        /// length check and reads the same two elements.
        /// </summary>
        public Double2(Span<double> span)
        {
            if (span.Length < 2)
                throw new ArgumentException("Span must contain at least 2 elements.", nameof(span));
            X = span[0];
            Y = span[1];
        }

        // Vector operations

        /// <summary> Returns the normalized version of the vector. </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Double2 Normalize(Double2 v)
        {
            var length = Length(v);
            // A zero vector returns Zero instead of the NaN components that 0 / 0 would give. For
            // example, (3, 4) has length 5 and becomes (0.6, 0.8).
            return length > double.Epsilon ? v / length : Zero;
        }

        /// <summary> Like Normalize, but returns defaultValue instead of Zero when the length is not above double.Epsilon. </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Double2 NormalizeSafe(Double2 v, Double2 defaultValue)
        {
            var length = Length(v);
            // For example, NormalizeSafe(Zero, UnitX) returns UnitX, while any vector with a
            // usable length is normalized just as Normalize would do it.
            return length > double.Epsilon ? v / length : defaultValue;
        }

        /// <summary> Returns the length of the vector. </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Length(Double2 v) { return Maths.Sqrt(LengthSquared(v)); }

        /// <summary> Returns the squared length of the vector. Note: Faster than Length. </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double LengthSquared(Double2 v) { return (v.X * v.X) + (v.Y * v.Y); }

        /// <summary> Returns the 2D cross product of two vectors (returns the Z component of the 3D cross product). </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Cross(Double2 a, Double2 b) => a.X * b.Y - a.Y * b.X;

        /// <summary> Returns the angle between two vectors in radians. </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double AngleBetween(Double2 a, Double2 b) => Maths.Acos(Maths.Clamp(Dot(Normalize(a), Normalize(b)), -1, 1));

        /// <summary> Returns the distance between two points. </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Distance(Double2 x, Double2 y) { return Length(x - y); }

        /// <summary> Returns the squared distance between two points. </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double DistanceSquared(Double2 x, Double2 y) { return LengthSquared(x - y); }

        /// <summary> Returns the dot product of two vectors. </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Dot(Double2 x, Double2 y) { return (x.X * y.X) + (x.Y * y.Y); }

        /// <summary>Returns true if two direction vectors are parallel within tolerance.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsParallel(Double2 a, Double2 b, double tolerance = 1e-15) => Math.Abs(Dot(Normalize(a), Normalize(b))) >= 1 - tolerance;

        /// <summary>Returns true if two vectors are perpendicular within tolerance.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsPerpendicular(Double2 a, Double2 b, double tolerance = 1e-15) => Math.Abs(Dot(a, b)) <= tolerance;

        /// <summary>Project vector a onto b.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Double2 Project(Double2 a, Double2 b)
        {
            // Dot(b, b) is the squared length of b, so b is divided out as b·b and never needs a
            // square root.
            double dotProduct = Dot(b, b);
            // The threshold here is float.Epsilon, so only b with a squared length at or below it
            // returns Zero and avoids a division by zero.
            if (dotProduct <= float.Epsilon)
                return Zero;
            // For example, a = (3, 4) and b = (2, 0) give Dot(a, b) = 6 and Dot(b, b) = 4, so the
            // factor is 1.5 and the result is (3, 0).
            return b * (Dot(a, b) / dotProduct);
        }

        /// <summary>Projects a vector onto a plane defined by a normal.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Double2 ProjectOntoPlane(Double2 vector, Double2 planeNormal) => vector - Project(vector, planeNormal);

        /// <summary>Returns the reflection direction of a vector.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Double2 Reflect(Double2 vector, Double2 normal)
        {
            // The normal is not normalized here, so the result is a true mirror image only when
            // the caller passes a unit-length normal.
            var d = Dot(vector, normal);
            // For example, vector (1, -1) and normal (0, 1) give d = -1, so (1, -1) - (0, -2) =
            // (1, 1).
            return vector - (2 * d * normal);
        }

        /// <summary>Returns the refraction direction of a vector.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Double2 Refract(Double2 incident, Double2 normal, double eta)
        {
            double d = Dot(normal, incident);
            // k is one minus the squared sine of the refracted angle, scaled by eta². A negative k
            // means no refracted direction exists, which is total internal reflection.
            double k = 1.0 - eta * eta * (1.0 - d * d);
            // When refraction is impossible, Zero is the signal to the caller and no reflected
            // vector is returned.
            if (k < 0.0)
                return Zero;

            // For example, incident (0, -1), normal (0, 1) and eta 1 give d = -1 and k = 1, so the
            // result is (0, -1) - (-1 + 1)·(0, 1) = (0, -1), passing straight through.
            return eta * incident - (eta * d + Maths.Sqrt(k)) * normal;
        }

        /// <summary>Returns the signed angle between two vectors in radians.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double SignedAngleBetween(Double2 a, Double2 b) => Math.Atan2(a.X * b.Y - a.Y * b.X, a.X * b.X + a.Y * b.Y);

        /// <summary>Spherically interpolates between two vectors.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Double2 Slerp(Double2 a, Double2 b, double t)
        {
            // The only difference from SlerpUnclamped is that t first goes through Maths.Saturate;
            // the interpolation itself is done in SlerpUnclamped.
            t = Maths.Saturate(t);
            return SlerpUnclamped(a, b, t);
        }

        /// <summary>Spherically interpolates between two vectors, without clamping the t parameter.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Double2 SlerpUnclamped(Double2 a, Double2 b, double t)
        {
            // Both inputs are reduced to directions, and their lengths are blended back in at the
            // end. A zero input normalizes to Zero, which gives a dot of 0, so it is handled as if
            // it were perpendicular.
            Double2 ln = Normalize(a);
            Double2 rn = Normalize(b);
            double dot = Dot(ln, rn);

            const double DOT_THRESHOLD = 0.999999999999999;
            // When the directions almost coincide, theta0 and sinTheta0 approach zero and the
            // weight division would blow up. Lerping the directions and renormalizing gives nearly
            // the same result without that division.
            if (dot > DOT_THRESHOLD)
                return Normalize(ln + t * (rn - ln)) * Maths.Lerp(Length(a), Length(b), t);

            // The clamp keeps rounding errors from pushing dot slightly past ±1, where Math.Acos
            // would return NaN.
            double theta0 = Math.Acos(Maths.Clamp(dot, -1.0, 1.0));
            double sinTheta0 = Math.Sin(theta0);
            // These are the standard slerp weights. For example, (1, 0) and (0, 2) at t = 0.5 give
            // theta0 = π/2 and both weights sin(π/4) ≈ 0.7071.
            double lnWeight = Math.Sin((1.0 - t) * theta0) / sinTheta0;
            double rnWeight = Math.Sin(t * theta0) / sinTheta0;

            // The direction on the unit circle is scaled by Maths.Lerp of the two original
            // lengths, so magnitude and direction are interpolated separately.
            return (lnWeight * ln + rnWeight * rn) * Maths.Lerp(Length(a), Length(b), t);
        }

        /// <summary>Moves a point towards another point by up to a maximum distance.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Double2 MoveTowards(Double2 current, Double2 target, double maxDistanceDelta)
        {
            Double2 toTarget = target - current;
            double distance = Length(toTarget);

            // If the target is in reach, or current already sits on it, the method snaps to the
            // target exactly, which also avoids dividing by a zero distance.
            if (distance <= maxDistanceDelta || distance < double.Epsilon)
                return target;

            // For example, current (0, 0), target (10, 0) and maxDistanceDelta 3 give (3, 0). A
            // negative maxDistanceDelta fails the first test and steps away from the target.
            return current + (toTarget / distance) * maxDistanceDelta;
        }

        // Operators
        public static Double2 operator -(Double2 v) => new(-v.X, -v.Y);
        public static Double2 operator +(Double2 a, Double2 b) => new(a.X + b.X, a.Y + b.Y);
        public static Double2 operator -(Double2 a, Double2 b) => new(a.X - b.X, a.Y - b.Y);
        /// <summary>
        /// Multiplying and dividing two vectors works per component (for example (2, 3) * (4, 5) =
        /// (8, 15)); use Dot for the scalar product. Division by a zero component follows IEEE
        /// rules and yields infinity or NaN.
        /// </summary>
        public static Double2 operator *(Double2 a, Double2 b) => new(a.X * b.X, a.Y * b.Y);
        public static Double2 operator /(Double2 a, Double2 b) => new(a.X / b.X, a.Y / b.Y);
        /// <summary>
        /// % is the C# remainder per component, so the sign of each result follows the left
        /// operand: (-5, 5) % 3 gives (-2, 2).
        /// </summary>
        public static Double2 operator %(Double2 a, Double2 b) => new(a.X % b.X, a.Y % b.Y);
        public static Double2 operator +(Double2 v, double scalar) => new(v.X + scalar, v.Y + scalar);
        public static Double2 operator -(Double2 v, double scalar) => new(v.X - scalar, v.Y - scalar);
        public static Double2 operator *(Double2 v, double scalar) => new(v.X * scalar, v.Y * scalar);
        public static Double2 operator /(Double2 v, double scalar) => new(v.X / scalar, v.Y / scalar);
        public static Double2 operator %(Double2 v, double scalar) => new(v.X % scalar, v.Y % scalar);
        public static Double2 operator +(double scalar, Double2 v) => new(scalar + v.X, scalar + v.Y);
        /// <summary>
        /// The scalar-first forms keep the operand order, so 10 - (1, 2) is (9, 8) and 1 / (2, 4)
        /// is (0.5, 0.25).
        /// </summary>
        public static Double2 operator -(double scalar, Double2 v) => new(scalar - v.X, scalar - v.Y);
        public static Double2 operator *(double scalar, Double2 v) => new(scalar * v.X, scalar * v.Y);
        public static Double2 operator /(double scalar, Double2 v) => new(scalar / v.X, scalar / v.Y);
        public static Double2 operator %(double scalar, Double2 v) => new(scalar % v.X, scalar % v.Y);
        /// <summary>
        /// The Float2 conversion is implicit and the Int2 conversion needs an explicit cast; both
        /// go through the matching constructor.
        /// </summary>
        public static implicit operator Double2(Float2 v) => new(v);
        public static explicit operator Double2(Int2 v) => new(v);

        /// <summary> Returns a boolean indicating whether the two given vectors are equal. </summary>
        public static bool operator ==(Double2 left, Double2 right) => left.Equals(right);

        /// <summary> Returns a boolean indicating whether the two given vectors are not equal. </summary>
        public static bool operator !=(Double2 left, Double2 right) => !left.Equals(right);

        /// <summary> Returns a boolean indicating whether the given Object is equal to this vector instance. </summary>
        public override readonly bool Equals(object obj) => obj is Double2 other && Equals(other);

        /// <summary> Returns a boolean indicating whether the given vector is equal to this vector instance. </summary>
        public readonly bool Equals(Double2 other) => X == other.X && Y == other.Y;
        /// <summary>
        /// Equals uses == on each component, so equal vectors always hash alike. The shift keeps
        /// (a, b) and (b, a) from always colliding, as a plain XOR would. A vector with a NaN
        /// component is not equal even to itself.
        /// </summary>
        public override readonly int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() << 2);

        /// <summary>
        /// Each call allocates a new two-element array, so changing the array never changes the
        /// vector.
        /// </summary>
        public readonly double[] ToArray() => [X, Y];

        public override readonly string ToString()
        {
            // "G" with the current culture gives round-trippable-style general formatting, with
            // decimal and list separators that change with the thread's culture.
            return ToString("G", CultureInfo.CurrentCulture);
        }

        public readonly string ToString(string format)
        {
            // The format string is applied to each component separately, for example "F2".
            return ToString(format, CultureInfo.CurrentCulture);
        }

        public readonly string ToString(string format, IFormatProvider formatProvider)
        {
            // Only a CultureInfo supplies its list separator; a null provider or any other
            // IFormatProvider falls back to ", ". For example, the invariant culture and "F1"
            // format (1, 2) as "(1.0,2.0)".
            var sep = formatProvider is CultureInfo ci ? ci.TextInfo.ListSeparator : ", ";
            return $"({X.ToString(format, formatProvider)}{sep}{Y.ToString(format, formatProvider)})";
        }

        /// <summary>
        /// Swizzles that repeat a component are read-only, since a setter would have to write one
        /// field twice.
        /// </summary>
        public Double2 XX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X); }
        /// <summary>
        /// XY reads or replaces the whole vector, so v.XY = w is the same as copying both fields of
        /// w.
        /// </summary>
        public Double2 XY { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new(X, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; Y = value.Y; } }
        /// <summary>
        /// YX swaps on both read and write: assigning (1, 2) sets Y = 1 and X = 2, so the vector
        /// becomes (2, 1).
        /// </summary>
        public Double2 YX { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new(Y, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; X = value.Y; } }
        public Double2 YY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y); }
        /// <summary>
        /// The three-component swizzles build a Double3 in the order the letters name, so XXY on
        /// (1, 2) gives (1, 1, 2).
        /// </summary>
        public Double3 XXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, X); }
        public Double3 XXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Y); }
        public Double3 XYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, X); }
        public Double3 XYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Y); }
        public Double3 YXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, X); }
        public Double3 YXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Y); }
        public Double3 YYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, X); }
        public Double3 YYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Y); }
        /// <summary>
        /// The four-component swizzles follow the same letter-order rule and build a Double4, so
        /// YXYX on (1, 2) gives (2, 1, 2, 1).
        /// </summary>
        public Double4 XXXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, X, X); }
        public Double4 XXXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, X, Y); }
        public Double4 XXYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Y, X); }
        public Double4 XXYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Y, Y); }
        public Double4 XYXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, X, X); }
        public Double4 XYXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, X, Y); }
        public Double4 XYYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Y, X); }
        public Double4 XYYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Y, Y); }
        public Double4 YXXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, X, X); }
        public Double4 YXXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, X, Y); }
        public Double4 YXYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Y, X); }
        public Double4 YXYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Y, Y); }
        public Double4 YYXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, X, X); }
        public Double4 YYXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, X, Y); }
        public Double4 YYYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Y, X); }
        public Double4 YYYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Y, Y); }

        /// <summary>
        /// R and G are aliases that read and write the same X and Y fields, so color-style and
        /// position-style code share one storage.
        /// </summary>
        public double R { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => X; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => X = value; }
        public double G { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => Y; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => Y = value; }
        public Double2 RR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X); }
        /// <summary>
        /// RG and GR behave exactly like XY and YX, and GR swaps the components on assignment as
        /// well.
        /// </summary>
        public Double2 RG { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new(X, Y); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { X = value.X; Y = value.Y; } }
        public Double2 GR { [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new(Y, X); [MethodImpl(MethodImplOptions.AggressiveInlining)] set { Y = value.X; X = value.Y; } }
        public Double2 GG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y); }
        /// <summary>
        /// The R/G swizzles mirror the X/Y ones letter for letter, with R standing for X and G for
        /// Y.
        /// </summary>
        public Double3 RRR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, X); }
        public Double3 RRG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Y); }
        public Double3 RGR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, X); }
        public Double3 RGG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Y); }
        public Double3 GRR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, X); }
        public Double3 GRG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Y); }
        public Double3 GGR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, X); }
        public Double3 GGG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Y); }
        /// <summary>
        /// The four-letter R/G forms match the X/Y forms above them, so RGGR on (1, 2) gives (1, 2,
        /// 2, 1).
        /// </summary>
        public Double4 RRRR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, X, X); }
        public Double4 RRRG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, X, Y); }
        public Double4 RRGR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Y, X); }
        public Double4 RRGG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Y, Y); }
        public Double4 RGRR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, X, X); }
        public Double4 RGRG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, X, Y); }
        public Double4 RGGR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Y, X); }
        public Double4 RGGG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Y, Y); }
        public Double4 GRRR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, X, X); }
        public Double4 GRRG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, X, Y); }
        public Double4 GRGR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Y, X); }
        public Double4 GRGG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Y, Y); }
        public Double4 GGRR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, X, X); }
        public Double4 GGRG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, X, Y); }
        public Double4 GGGR { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Y, X); }
        public Double4 GGGG { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Y, Y); }
    }
}
