/*
 * Defines a mutable three-component double-precision vector value type with public X, Y and Z
 * fields, plus an indexer and constructors from arrays, spans, sequences and the sibling Double2,
 * Float3 and Int3 types. Static geometric helpers build on one another: Length takes Maths.Sqrt of
 * LengthSquared, and Normalize divides by Length but returns a fallback when the length is not
 * above double.Epsilon. AngleBetween, IsParallel, SlerpUnclamped and OrthoNormalize all normalize
 * their inputs through Normalize before working on directions. Operators work component by
 * component, and equality compares components exactly. The type also offers culture-aware
 * formatting and swizzle properties under both XYZ and RGB names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Alvavel.Vector;

/// <summary>
/// A struct, so assignment and parameter passing copy all three components. Mutating a copy, such
/// as a value taken from a property getter or a method result, never changes the source vector.
/// Instances hold no references and share no state.
/// </summary>
[Serializable]
public struct Double3 : IEquatable<Double3>, IFormattable
{
    /// <summary>
    /// Public mutable storage for the first component; the indexer at 0, the R alias and every
    /// swizzle starting with X or R read or write this field directly.
    /// </summary>
    public double X;
    /// <summary>
    /// Second component; indexer slot 1 and the G alias map here.
    /// </summary>
    public double Y;
    /// <summary>
    /// Third component; indexer slot 2 and the B alias map here.
    /// </summary>
    public double Z;

    /// <summary>
    /// Each access builds a new value, so callers can modify the result freely without affecting
    /// later reads of Zero. Normalize and Project return this when they cannot divide.
    /// </summary>
    public static Double3 Zero => new Double3(0, 0, 0);
    /// <summary>
    /// All three components set to 1, built fresh on every access like the other constants.
    /// </summary>
    public static Double3 One => new Double3(1, 1, 1);
    /// <summary>
    /// Unit vector along X. Cross(UnitX, UnitY) yields UnitZ with the formula below.
    /// </summary>
    public static Double3 UnitX => new Double3(1, 0, 0);
    public static Double3 UnitY => new Double3(0, 1, 0);
    public static Double3 UnitZ => new Double3(0, 0, 1);

    /// <summary>
    /// Maps index 0, 1 and 2 to X, Y and Z. Any other index, including a negative one, throws
    /// IndexOutOfRangeException in both the getter and the setter. The setter only changes the
    /// variable it is called on, because the type is a value type.
    /// </summary>
    public double this[int index]
    {
        get
        {
            switch (index)
            {
                case 0: return X;
                case 1: return Y;
                case 2: return Z;
                // The message includes the offending index, so a report such as "was 3" shows an
                // off-by-one from a length-based loop.
                default: throw new IndexOutOfRangeException($"Index must be between 0 and 2, but was {index}");
            }
        }
        set
        {
            switch (index)
            {
                case 0: X = value; break;
                case 1: Y = value; break;
                case 2: Z = value; break;
                // The setter rejects the same indices as the getter, so a bad index never writes
                // any component.
                default: throw new IndexOutOfRangeException($"Index must be between 0 and 2, but was {index}");
            }
        }
    }

    /// <summary>
    /// Broadcasts one value into all three components, so Double3(2) equals (2, 2, 2).
    /// </summary>
    public Double3(double scalar) : this(scalar, scalar, scalar) { }

    public Double3(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    /// <summary>
    /// Component copy; ordinary assignment has the same effect for this struct.
    /// </summary>
    public Double3(Double3 v) : this(v.X, v.Y, v.Z) { }

    /// <summary>
    /// Reads the first three elements only, so { 1, 2, 3, 4 } gives (1, 2, 3) and the fourth
    /// element is ignored. A null array throws ArgumentNullException and a shorter array throws
    /// ArgumentException before any field is read.
    /// </summary>
    public Double3(double[] array)
    {
        if (array == null)
            throw new ArgumentNullException(nameof(array));
        if (array.Length < 3)
            throw new ArgumentException("Array must contain at least 3 elements.", nameof(array));
        X = array[0];
        Y = array[1];
        Z = array[2];
    }

    /// <summary>
    /// Puts the Double2 into X and Y and the scalar into Z. The next overload uses the other order,
    /// so the argument position decides which components the pair fills.
    /// </summary>
    public Double3(Double2 xy, double z) : this(xy.X, xy.Y, z) { }
    /// <summary>
    /// The scalar becomes X and the pair fills Y and Z, so (1, (2, 3)) gives (1, 2, 3).
    /// </summary>
    public Double3(double x, Double2 yz) : this(x, yz.X, yz.Y) { }

    /// <summary>
    /// Takes each Float3 component through the three-double constructor; the implicit cast further
    /// down relies on this overload.
    /// </summary>
    public Double3(Float3 v) : this(v.X, v.Y, v.Z) { }
    /// <summary>
    /// Same route for Int3, used by the explicit Int3 cast.
    /// </summary>
    public Double3(Int3 v) : this(v.X, v.Y, v.Z) { }

    /// <summary>
    /// Calls ToArray, which enumerates the whole sequence before the length check. An infinite
    /// sequence therefore never returns, and a lazy query runs once in full. A null sequence makes
    /// ToArray throw ArgumentNullException. Only the first three elements are kept.
    /// </summary>
    public Double3(IEnumerable<double> values)
    {
        var arr = values.ToArray();
        if (arr.Length < 3)
            throw new ArgumentException("Collection must contain at least 3 elements.", nameof(values));
        X = arr[0];
        Y = arr[1];
        Z = arr[2];
    }

    /// <summary>
    /// Needs at least three elements and ignores any extra ones. It copies values out, so the
    /// struct keeps no link to the span's memory.
    /// </summary>
    public Double3(ReadOnlySpan<double> span)
    {
        if (span.Length < 3)
            throw new ArgumentException("Span must contain at least 3 elements.", nameof(span));
        X = span[0];
        Y = span[1];
        Z = span[2];
    }

    /// <summary>
    /// Same checks and copying as the ReadOnlySpan overload, taking a writable span directly.
    /// </summary>
    public Double3(Span<double> span)
    {
        if (span.Length < 3)
            throw new ArgumentException("Span must contain at least 3 elements.", nameof(span));
        X = span[0];
        Y = span[1];
        Z = span[2];
    }

    /// <summary>
    /// Returns v scaled to unit length by dividing each component by Length(v). When the length is
    /// not above double.Epsilon, the smallest positive double, it returns Zero and performs no
    /// division. Callers must therefore handle a Zero result, which is not a unit vector.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Double3 Normalize(Double3 v)
    {
        var mag = Length(v);
        // The comparison runs before the division, so the division never executes for a length at
        // or below double.Epsilon.
        return mag > double.Epsilon ? v / mag : Zero;
    }

    /// <summary>
    /// Uses the same length test as Normalize, but the caller picks the fallback, for example UnitY
    /// when a direction must never be Zero. The fallback is returned as given and is not
    /// normalized.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Double3 NormalizeSafe(Double3 v, Double3 defaultValue)
    {
        var mag = Length(v);
        return mag > double.Epsilon ? v / mag : defaultValue;
    }

    /// <summary>
    /// Returns Maths.Sqrt of LengthSquared. For comparing magnitudes, LengthSquared gives the same
    /// ordering without the root.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double Length(Double3 v)
    {
        return Maths.Sqrt(LengthSquared(v));
    }

    /// <summary>
    /// Sum of squared components, for example (1, 2, 2) gives 1 + 4 + 4 = 9. Components near 1e200
    /// square past the double range, so the sum becomes infinity.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double LengthSquared(Double3 v)
    {
        return (v.X * v.X) + (v.Y * v.Y) + (v.Z * v.Z);
    }

    /// <summary>
    /// Normalizes both inputs, so only their directions matter. It takes Maths.Acos of their dot
    /// product, clamped to the range -1 to 1. A Zero input normalizes to Zero and makes the dot 0,
    /// so it gets the same result as a perpendicular pair.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double AngleBetween(Double3 a, Double3 b)
    {
        var dot = Dot(Normalize(a), Normalize(b));
        // Rounding can give a dot of two unit vectors a little above 1 or below -1. The clamp
        // keeps the argument to Maths.Acos inside -1 to 1.
        return Maths.Acos(Maths.Clamp(dot, -1.0, 1.0));
    }

    /// <summary>
    /// Right-handed cross product. For x = (1,0,0) and y = (0,1,0) the three terms are 0*0 - 0*1 =
    /// 0, 0*0 - 1*0 = 0 and 1*1 - 0*0 = 1, giving (0,0,1). Swapping the arguments negates the
    /// result, and parallel inputs give Zero.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Double3 Cross(Double3 x, Double3 y)
    {
        return new Double3(
            x.Y * y.Z - x.Z * y.Y,
            x.Z * y.X - x.X * y.Z,
            x.X * y.Y - x.Y * y.X);
    }

    /// <summary>
    /// Length of the difference vector, so Distance(a, b) equals Distance(b, a).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double Distance(Double3 x, Double3 y)
    {
        return Length(x - y);
    }

    /// <summary>
    /// Squared distance without the root. It suits nearest-point searches and threshold tests when
    /// the threshold is squared as well.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double DistanceSquared(Double3 x, Double3 y)
    {
        return LengthSquared(x - y);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double Dot(Double3 x, Double3 y)
    {
        return (x.X * y.X) + (x.Y * y.Y) + (x.Z * y.Z);
    }

    /// <summary>
    /// Compares normalized directions, so lengths do not matter. It tests the absolute dot product,
    /// which makes opposite directions count as parallel too. A Zero argument normalizes to Zero
    /// and gives dot 0, so it never tests as parallel while the tolerance is below 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsParallel(Double3 a, Double3 b, double tolerance = 1e-15)
    {
        // With the default 1e-15 the threshold sits right at 1 in double precision, so only
        // directions that agree almost to the last bit pass. Pass a larger tolerance for measured
        // data.
        return Math.Abs(Dot(Normalize(a), Normalize(b))) >= 1 - tolerance;
    }

    /// <summary>
    /// Tests the raw dot product without normalizing, so the tolerance is absolute and scales with
    /// the product of the lengths. For example, (1000,0,0) and (0.001,1,0) give dot 1 and fail the
    /// test even though they are close to a right angle. A Zero argument always passes.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsPerpendicular(Double3 a, Double3 b, double tolerance = 1e-15)
    {
        return Math.Abs(Dot(a, b)) <= tolerance;
    }

    /// <summary>
    /// Gram-Schmidt step. The normal keeps its direction and is normalized. The tangent loses its
    /// component along the normal and is then normalized. The binormal is overwritten with
    /// Cross(normal, tangent), so its incoming value is ignored. If the tangent starts parallel to
    /// the normal, the subtraction leaves a near-zero vector that can normalize to Zero, which then
    /// makes the binormal Zero as well.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void OrthoNormalize(ref Double3 normal, ref Double3 tangent, ref Double3 binormal)
    {
        normal = Normalize(normal);
        // Must run after the normal is normalized above. Project itself divides by Dot(b, b), so
        // the order affects only the later Cross, which needs two unit vectors to give a unit
        // binormal.
        tangent = Normalize(tangent - Project(tangent, normal));
        // normal and tangent are unit length and perpendicular at this point, so their cross
        // product is a unit vector completing a right-handed frame.
        binormal = Cross(normal, tangent);
    }

    /// <summary>
    /// The same two steps as the three-argument overload, without building a binormal. The tangent
    /// can also end up Zero when it starts parallel to the normal.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void OrthoNormalize(ref Double3 normal, ref Double3 tangent)
    {
        normal = Normalize(normal);
        tangent = Normalize(tangent - Project(tangent, normal));
    }

    /// <summary>
    /// Projects a onto the line of b, which need not be unit length. For a = (2,3,0) and b =
    /// (0,2,0), Dot(a,b) = 6 and Dot(b,b) = 4, so the factor is 1.5 and the result is (0,3,0). The
    /// guard uses float.Epsilon, so any b whose squared length is at or below that value yields
    /// Zero.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Double3 Project(Double3 a, Double3 b)
    {
        var denominator = Dot(b, b);
        // Dividing by Dot(b, b) instead of normalizing b first avoids taking a root and handles
        // non-unit b in one step.
        return denominator <= float.Epsilon ? Zero : b * (Dot(a, b) / denominator);
    }

    /// <summary>
    /// Removes the part of vector along planeNormal. With vector (2,3,0) and normal (0,2,0), the
    /// projection is (0,3,0), which leaves (2,0,0). A Zero normal makes Project return Zero, so the
    /// vector comes back unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Double3 ProjectOntoPlane(Double3 vector, Double3 planeNormal)
    {
        return vector - Project(vector, planeNormal);
    }

    /// <summary>
    /// Mirrors vector across the plane with the given normal as v - 2(v·n)n. For v = (1,-1,0) and n
    /// = (0,1,0), the dot is -1, so the result is (1,-1,0) + (0,2,0) = (1,1,0). The normal must be
    /// unit length for a true mirror, because a normal of length L scales the removed part by L
    /// squared.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Double3 Reflect(Double3 vector, Double3 normal)
    {
        var dot = Dot(vector, normal);
        return vector - 2.0 * dot * normal;
    }

    /// <summary>
    /// Bends incident through a surface using eta, the ratio of refractive indices. Incident and
    /// normal are expected to be unit vectors, with the normal on the incident side. When the term
    /// k is negative the refracted ray does not exist, and Zero is returned.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Double3 Refract(Double3 incident, Double3 normal, double eta)
    {
        var dot = Dot(normal, incident);
        // k = 1 - eta²(1 - dot²). For eta = 1.5 at grazing incidence (dot = 0), k = 1 - 2.25 =
        // -1.25, so the method returns Zero.
        var k = 1.0 - eta * eta * (1.0 - dot * dot);
        // The root is taken only on the branch where k is at least 0.
        return k < 0.0 ? Zero : eta * incident - (eta * dot + Maths.Sqrt(k)) * normal;
    }

    /// <summary>
    /// The size of the angle comes from AngleBetween, and the sign depends on which side of axis
    /// the cross product falls. For a = UnitX and b = UnitY the cross is UnitZ. Axis UnitZ
    /// therefore gives a positive result and axis -UnitZ a negative one. A dot of exactly 0, from
    /// an axis lying in the a-b plane or from parallel inputs, counts as positive.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double SignedAngleBetween(Double3 a, Double3 b, Double3 axis)
    {
        var angle = AngleBetween(a, b);
        var sign = Dot(Cross(a, b), axis) < 0.0 ? -1.0 : 1.0;
        return angle * sign;
    }

    /// <summary>
    /// Passes t through Maths.Saturate and then delegates to SlerpUnclamped, so the two methods
    /// differ only in that preprocessing of t.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Double3 Slerp(Double3 a, Double3 b, double t)
    {
        t = Maths.Saturate(t);
        return SlerpUnclamped(a, b, t);
    }

    /// <summary>
    /// Interpolates direction along the arc between a and b, and separately blends their lengths
    /// with Maths.Lerp. The result's magnitude therefore moves from |a| to |b| instead of staying
    /// constant. Inputs need not be unit length.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Double3 SlerpUnclamped(Double3 a, Double3 b, double t)
    {
        var na = Normalize(a);
        var nb = Normalize(b);
        var dot = Dot(na, nb);
        // When the directions almost coincide, sinTheta is near zero and the weights below would
        // divide by almost nothing. This branch instead normalizes a straight-line blend of the
        // unit vectors, then applies the same length blend.
        if (dot > 0.999999999999999)
            return Normalize(na + t * (nb - na)) * Maths.Lerp(Length(a), Length(b), t);
        // The clamp keeps rounding from pushing the dot outside the -1 to 1 range that Math.Acos
        // accepts. Math.Acos returns radians, which Math.Sin below expects.
        var theta = Math.Acos(Maths.Clamp(dot, -1.0, 1.0));
        var sinTheta = Math.Sin(theta);
        // At t = 0 this weight is sin(theta)/sin(theta) = 1 and wb is sin(0) = 0, so the direction
        // is exactly na. At t = 1 the weights swap and the direction is nb.
        var wa = Math.Sin((1.0 - t) * theta) / sinTheta;
        var wb = Math.Sin(t * theta) / sinTheta;
        return (wa * na + wb * nb) * Maths.Lerp(Length(a), Length(b), t);
    }

    /// <summary>
    /// Steps current toward target by at most maxDistanceDelta. When the remaining distance is
    /// within the step, or below double.Epsilon, it returns target itself, so repeated calls land
    /// exactly on it without overshooting. A negative step makes the early return fire only for
    /// near-zero distance, so the point moves away from target.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Double3 MoveTowards(Double3 current, Double3 target, double maxDistanceDelta)
    {
        var diff = target - current;
        var len = Length(diff);
        // diff / len is the unit direction. It is computed only after the two tests above, which
        // rule out len below double.Epsilon.
        return len <= maxDistanceDelta || len < double.Epsilon ? target : current + (diff / len) * maxDistanceDelta;
    }
    /// <summary>
    /// Negates every component. NaN components stay NaN.
    /// </summary>
    public static Double3 operator -(Double3 v)
    {
        return new Double3(-v.X, -v.Y, -v.Z);
    }

    #region Double3 op Double3 Operations
    /// <summary>
    /// Component-wise sum.
    /// </summary>
    public static Double3 operator +(Double3 a, Double3 b)
    {
        return new Double3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    }

    /// <summary>
    /// Component-wise difference; Distance and MoveTowards build on this with target minus current
    /// ordering.
    /// </summary>
    public static Double3 operator -(Double3 a, Double3 b)
    {
        return new Double3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }

    /// <summary>
    /// Component-wise (Hadamard) product, not Dot or Cross: (1,2,3) * (4,5,6) gives (4,10,18).
    /// Useful for per-axis scaling or tinting colors.
    /// </summary>
    public static Double3 operator *(Double3 a, Double3 b)
    {
        return new Double3(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
    }

    /// <summary>
    /// Component-wise quotient with no guard. A zero component in b gives ±infinity or NaN in that
    /// slot instead of throwing, following double division.
    /// </summary>
    public static Double3 operator /(Double3 a, Double3 b)
    {
        return new Double3(a.X / b.X, a.Y / b.Y, a.Z / b.Z);
    }

    /// <summary>
    /// Component-wise double remainder. The result takes the sign of the dividend, and a zero
    /// divisor component gives NaN.
    /// </summary>
    public static Double3 operator %(Double3 a, Double3 b)
    {
        return new Double3(a.X % b.X, a.Y % b.Y, a.Z % b.Z);
    }
    #endregion

    #region Double3 op Double Operations
    /// <summary>
    /// Adds the scalar to every component, so (1,2,3) + 1 gives (2,3,4).
    /// </summary>
    public static Double3 operator +(Double3 v, double scalar)
    {
        return new Double3(v.X + scalar, v.Y + scalar, v.Z + scalar);
    }

    /// <summary>
    /// Subtracts the scalar from every component.
    /// </summary>
    public static Double3 operator -(Double3 v, double scalar)
    {
        return new Double3(v.X - scalar, v.Y - scalar, v.Z - scalar);
    }

    /// <summary>
    /// Uniform scaling; Normalize's fallback path, Project and Reflect multiply through this or its
    /// mirror overload.
    /// </summary>
    public static Double3 operator *(Double3 v, double scalar)
    {
        return new Double3(v.X * scalar, v.Y * scalar, v.Z * scalar);
    }

    /// <summary>
    /// Divides every component by the scalar with no zero check, unlike Normalize. A scalar of 0
    /// produces infinities or NaN.
    /// </summary>
    public static Double3 operator /(Double3 v, double scalar)
    {
        return new Double3(v.X / scalar, v.Y / scalar, v.Z / scalar);
    }

    /// <summary>
    /// Remainder of each component by the same scalar, with double rules for sign and zero.
    /// </summary>
    public static Double3 operator %(Double3 v, double scalar)
    {
        return new Double3(v.X % scalar, v.Y % scalar, v.Z % scalar);
    }
    #endregion

    #region Double op Double3 Operations
    /// <summary>
    /// Same as v + scalar; addition is commutative per component.
    /// </summary>
    public static Double3 operator +(double scalar, Double3 v)
    {
        return new Double3(scalar + v.X, scalar + v.Y, scalar + v.Z);
    }

    /// <summary>
    /// Order matters: the scalar is the minuend, so 1 - (1,2,3) gives (0,-1,-2), which is not the
    /// negation of (1,2,3) - 1.
    /// </summary>
    public static Double3 operator -(double scalar, Double3 v)
    {
        return new Double3(scalar - v.X, scalar - v.Y, scalar - v.Z);
    }

    /// <summary>
    /// Lets scalar-first expressions compile, such as 2.0 * dot * normal in Reflect and eta *
    /// incident in Refract.
    /// </summary>
    public static Double3 operator *(double scalar, Double3 v)
    {
        return new Double3(scalar * v.X, scalar * v.Y, scalar * v.Z);
    }

    /// <summary>
    /// Divides the scalar by each component, giving per-component reciprocals for a scalar of 1.
    /// For example, 1 / (2,4,0) gives (0.5, 0.25, +infinity).
    /// </summary>
    public static Double3 operator /(double scalar, Double3 v)
    {
        return new Double3(scalar / v.X, scalar / v.Y, scalar / v.Z);
    }

    /// <summary>
    /// Remainder of the scalar by each component; a zero component yields NaN in that slot.
    /// </summary>
    public static Double3 operator %(double scalar, Double3 v)
    {
        return new Double3(scalar % v.X, scalar % v.Y, scalar % v.Z);
    }

    #endregion


    #region Casts

    /// <summary>
    /// Widens a Double2 by setting Z to 0, which differs from the Double3(Double2, double)
    /// constructor only in that the third value is fixed.
    /// </summary>
    public static explicit operator Double3(Double2 value) => new Double3(value.X, value.Y, 0);

    /// <summary>
    /// Drops Z, so a round trip through Double2 loses the third component.
    /// </summary>
    public static explicit operator Double2(Double3 value) => new Double2(value.X, value.Y);

    /// <summary>
    /// Implicit, so a Float3 can be passed wherever a Double3 is expected. It goes through the
    /// Float3 constructor.
    /// </summary>
    public static implicit operator Double3(Float3 v) => new Double3(v);
    /// <summary>
    /// Explicit, so converting from Int3 needs a cast. It goes through the Int3 constructor.
    /// </summary>
    public static explicit operator Double3(Int3 v) => new Double3(v);
    #endregion

    #region Comparison and Equality (Double3)

    /// <summary>
    /// Delegates to Equals, so the comparison is exact per component with no tolerance.
    /// </summary>
    public static bool operator ==(Double3 left, Double3 right)
    {
        return left.Equals(right);
    }

    /// <summary>
    /// Exact negation of ==. Because a NaN component never equals itself, v != v is true when any
    /// component is NaN.
    /// </summary>
    public static bool operator !=(Double3 left, Double3 right)
    {
        return !left.Equals(right);
    }

    #endregion

    #region Object Overrides

    /// <summary>
    /// Returns true only for a boxed Double3 with equal components. null and any other type give
    /// false.
    /// </summary>
    public override bool Equals(object? obj)
    {
        return obj is Double3 d && Equals(d);
    }

    /// <summary>
    /// Exact double comparison: 0.1 + 0.2 computed twice the same way compares equal, but values
    /// off by rounding do not. For approximate tests, compare Distance or DistanceSquared against a
    /// tolerance. 0.0 and -0.0 compare equal here.
    /// </summary>
    public bool Equals(Double3 other)
    {
        return X == other.X && Y == other.Y && Z == other.Z;
    }

    /// <summary>
    /// Combines the component hashes with XOR after shifting Y left and Z right by two bits. A
    /// plain XOR would give (1,2,3) and (2,1,3) the same hash, and the shifts break that symmetry.
    /// </summary>
    public override int GetHashCode()
    {
        unchecked
        {
            return X.GetHashCode() ^ (Y.GetHashCode() << 2) ^ (Z.GetHashCode() >> 2);
        }
    }

    /// <summary>
    /// Returns a new three-element array on every call, so writes to it do not reach the vector.
    /// </summary>
    public double[] ToArray()
    {
        return new[] { X, Y, Z };
    }

    /// <summary>
    /// Uses the general "G" format and the current thread culture. The output, including the
    /// separator, can therefore differ between machines.
    /// </summary>
    public override string ToString()
    {
        return ToString("G", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Applies the given numeric format to each component with the current culture, so "F2" formats
    /// every component to two decimals.
    /// </summary>
    public string ToString(string? format)
    {
        return ToString(format, CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Formats each component with the same format and provider and wraps the three in parentheses.
    /// The separator comes from the culture's list separator when the provider is a CultureInfo.
    /// Any other provider, such as a NumberFormatInfo or null, falls back to ", ".
    /// </summary>
    public string ToString(string? format, IFormatProvider? formatProvider)
    {
        // With CultureInfo.InvariantCulture the list separator is ",", so (1, 2, 3) prints as
        // "(1,2,3)" with no spaces, unlike the fallback separator.
        var separator = formatProvider is CultureInfo culture ? culture.TextInfo.ListSeparator : ", ";
        return $"({X.ToString(format, formatProvider)}{separator}{Y.ToString(format, formatProvider)}{separator}{Z.ToString(format, formatProvider)})";
    }
    #endregion


    #region Swizzling


    #region Double X Axes Swizzling
    /// <summary>
    /// Swizzle that repeats X. Only swizzles naming each component at most once have setters,
    /// because assigning to a repeated component would write it twice. Like every swizzle getter
    /// here, it returns a new value.
    /// </summary>
    public Double2 XX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double2(X, X);
    }

    /// <summary>
    /// The setter writes value.X to X and value.Y to Y, leaving Z alone. It only affects a vector
    /// held in a variable, field or array element, not a temporary copy.
    /// </summary>
    public Double2 XY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double2(X, Y);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { X = value.X; Y = value.Y; }
    }

    /// <summary>
    /// Pairs X with Z; the setter stores value.X in X and value.Y in Z, skipping Y.
    /// </summary>
    public Double2 XZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double2(X, Z);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { X = value.X; Z = value.Y; }
    }

    /// <summary>
    /// Reversed order: setting v.YX = (5, 7) writes Y = 5 and X = 7.
    /// </summary>
    public Double2 YX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double2(Y, X);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { Y = value.X; X = value.Y; }
    }

    /// <summary>
    /// Read-only because Y appears twice.
    /// </summary>
    public Double2 YY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double2(Y, Y);
    }

    /// <summary>
    /// The setter writes value.X into Y and value.Y into Z.
    /// </summary>
    public Double2 YZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double2(Y, Z);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { Y = value.X; Z = value.Y; }
    }

    /// <summary>
    /// Reversed pair: value.X goes to Z and value.Y goes to X.
    /// </summary>
    public Double2 ZX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double2(Z, X);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { Z = value.X; X = value.Y; }
    }

    /// <summary>
    /// value.X goes to Z and value.Y goes to Y.
    /// </summary>
    public Double2 ZY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double2(Z, Y);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { Z = value.X; Y = value.Y; }
    }

    /// <summary>
    /// Read-only duplicate of Z.
    /// </summary>
    public Double2 ZZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double2(Z, Z);
    }

    /// <summary>
    /// Three-letter swizzles return new Double3 values. Only the six permutations of X, Y and Z
    /// have setters.
    /// </summary>
    public Double3 XXX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(X, X, X);
    }

    /// <summary>
    /// Read-only because X appears twice.
    /// </summary>
    public Double3 XXY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(X, X, Y);
    }

    public Double3 XXZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(X, X, Z);
    }

    public Double3 XYX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(X, Y, X);
    }

    public Double3 XYY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(X, Y, Y);
    }

    /// <summary>
    /// Getter copies the vector, and the setter assigns all three fields, giving the same result as
    /// assigning the whole struct.
    /// </summary>
    public Double3 XYZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(X, Y, Z);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { X = value.X; Y = value.Y; Z = value.Z; }
    }

    public Double3 XZX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(X, Z, X);
    }

    /// <summary>
    /// Setting v.XZY = (1, 2, 3) writes X = 1, Z = 2 and Y = 3, so the vector becomes (1, 3, 2).
    /// </summary>
    public Double3 XZY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(X, Z, Y);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { X = value.X; Z = value.Y; Y = value.Z; }
    }

    public Double3 XZZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(X, Z, Z);
    }

    public Double3 YXX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Y, X, X);
    }

    public Double3 YXY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Y, X, Y);
    }

    /// <summary>
    /// Setter swaps the first two slots: value.X goes to Y, value.Y to X and value.Z to Z.
    /// </summary>
    public Double3 YXZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Y, X, Z);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { Y = value.X; X = value.Y; Z = value.Z; }
    }

    public Double3 YYX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Y, Y, X);
    }

    public Double3 YYY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Y, Y, Y);
    }

    public Double3 YYZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Y, Y, Z);
    }

    /// <summary>
    /// Rotating permutation: setting v.YZX = (1, 2, 3) writes Y = 1, Z = 2 and X = 3, giving (3, 1,
    /// 2).
    /// </summary>
    public Double3 YZX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Y, Z, X);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { Y = value.X; Z = value.Y; X = value.Z; }
    }

    public Double3 YZY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Y, Z, Y);
    }

    public Double3 YZZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Y, Z, Z);
    }

    public Double3 ZXX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Z, X, X);
    }

    /// <summary>
    /// Setter writes value.X into Z, value.Y into X and value.Z into Y, the inverse rotation of
    /// YZX.
    /// </summary>
    public Double3 ZXY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Z, X, Y);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { Z = value.X; X = value.Y; Y = value.Z; }
    }

    public Double3 ZXZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Z, X, Z);
    }

    /// <summary>
    /// Reverses the components both ways: reading gives (Z, Y, X), and setting v.ZYX = (1, 2, 3)
    /// makes the vector (3, 2, 1).
    /// </summary>
    public Double3 ZYX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Z, Y, X);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { Z = value.X; Y = value.Y; X = value.Z; }
    }

    public Double3 ZYY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Z, Y, Y);
    }

    public Double3 ZYZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Z, Y, Z);
    }

    public Double3 ZZX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Z, Z, X);
    }

    public Double3 ZZY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Z, Z, Y);
    }

    /// <summary>
    /// Broadcast of Z into all three slots, read-only.
    /// </summary>
    public Double3 ZZZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Z, Z, Z);
    }

    /// <summary>
    /// Four-letter swizzles build Double4 values from the three components. Every one of the 81
    /// combinations is read-only, because four slots from three components always repeat at least
    /// one.
    /// </summary>
    public Double4 XXXX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, X, X, X);
    }

    public Double4 XXXY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, X, X, Y);
    }

    public Double4 XXXZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, X, X, Z);
    }

    public Double4 XXYX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, X, Y, X);
    }

    public Double4 XXYY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, X, Y, Y);
    }

    public Double4 XXYZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, X, Y, Z);
    }

    public Double4 XXZX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, X, Z, X);
    }

    public Double4 XXZY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, X, Z, Y);
    }

    public Double4 XXZZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, X, Z, Z);
    }

    public Double4 XYXX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Y, X, X);
    }

    public Double4 XYXY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Y, X, Y);
    }

    public Double4 XYXZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Y, X, Z);
    }

    public Double4 XYYX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Y, Y, X);
    }

    public Double4 XYYY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Y, Y, Y);
    }

    public Double4 XYYZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Y, Y, Z);
    }

    /// <summary>
    /// Appends a copy of X as the fourth component: (1,2,3) gives (1,2,3,1).
    /// </summary>
    public Double4 XYZX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Y, Z, X);
    }

    public Double4 XYZY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Y, Z, Y);
    }

    /// <summary>
    /// Repeats Z in the last slot, so (1,2,3) gives (1,2,3,3).
    /// </summary>
    public Double4 XYZZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Y, Z, Z);
    }

    public Double4 XZXX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Z, X, X);
    }

    public Double4 XZXY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Z, X, Y);
    }

    public Double4 XZXZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Z, X, Z);
    }

    public Double4 XZYX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Z, Y, X);
    }

    public Double4 XZYY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Z, Y, Y);
    }

    public Double4 XZYZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Z, Y, Z);
    }

    public Double4 XZZX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Z, Z, X);
    }

    public Double4 XZZY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Z, Z, Y);
    }

    public Double4 XZZZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Z, Z, Z);
    }

    public Double4 YXXX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, X, X, X);
    }

    public Double4 YXXY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, X, X, Y);
    }

    public Double4 YXXZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, X, X, Z);
    }

    public Double4 YXYX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, X, Y, X);
    }

    public Double4 YXYY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, X, Y, Y);
    }

    public Double4 YXYZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, X, Y, Z);
    }

    public Double4 YXZX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, X, Z, X);
    }

    public Double4 YXZY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, X, Z, Y);
    }

    public Double4 YXZZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, X, Z, Z);
    }

    public Double4 YYXX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Y, X, X);
    }

    public Double4 YYXY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Y, X, Y);
    }

    public Double4 YYXZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Y, X, Z);
    }

    public Double4 YYYX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Y, Y, X);
    }

    public Double4 YYYY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Y, Y, Y);
    }

    public Double4 YYYZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Y, Y, Z);
    }

    public Double4 YYZX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Y, Z, X);
    }

    public Double4 YYZY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Y, Z, Y);
    }

    public Double4 YYZZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Y, Z, Z);
    }

    public Double4 YZXX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Z, X, X);
    }

    public Double4 YZXY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Z, X, Y);
    }

    public Double4 YZXZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Z, X, Z);
    }

    public Double4 YZYX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Z, Y, X);
    }

    public Double4 YZYY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Z, Y, Y);
    }

    public Double4 YZYZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Z, Y, Z);
    }

    public Double4 YZZX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Z, Z, X);
    }

    public Double4 YZZY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Z, Z, Y);
    }

    public Double4 YZZZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Z, Z, Z);
    }

    public Double4 ZXXX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, X, X, X);
    }

    public Double4 ZXXY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, X, X, Y);
    }

    public Double4 ZXXZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, X, X, Z);
    }

    public Double4 ZXYX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, X, Y, X);
    }

    public Double4 ZXYY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, X, Y, Y);
    }

    public Double4 ZXYZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, X, Y, Z);
    }

    public Double4 ZXZX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, X, Z, X);
    }

    public Double4 ZXZY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, X, Z, Y);
    }

    public Double4 ZXZZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, X, Z, Z);
    }

    public Double4 ZYXX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Y, X, X);
    }

    public Double4 ZYXY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Y, X, Y);
    }

    public Double4 ZYXZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Y, X, Z);
    }

    public Double4 ZYYX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Y, Y, X);
    }

    public Double4 ZYYY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Y, Y, Y);
    }

    public Double4 ZYYZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Y, Y, Z);
    }

    public Double4 ZYZX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Y, Z, X);
    }

    public Double4 ZYZY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Y, Z, Y);
    }

    public Double4 ZYZZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Y, Z, Z);
    }

    public Double4 ZZXX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Z, X, X);
    }

    public Double4 ZZXY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Z, X, Y);
    }

    public Double4 ZZXZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Z, X, Z);
    }

    public Double4 ZZYX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Z, Y, X);
    }

    public Double4 ZZYY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Z, Y, Y);
    }

    public Double4 ZZYZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Z, Y, Z);
    }

    public Double4 ZZZX
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Z, Z, X);
    }

    public Double4 ZZZY
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Z, Z, Y);
    }

    /// <summary>
    /// Last of the XYZ four-letter swizzles; Z fills every slot.
    /// </summary>
    public Double4 ZZZZ
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Z, Z, Z);
    }
    #endregion

    #region Double RGB Components Swizzling
    /// <summary>
    /// Color alias for X. It shares the same storage, so setting R changes X and the reverse.
    /// </summary>
    public double R
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => X;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => X = value;
    }

    /// <summary>
    /// Color alias for Y with the same shared storage.
    /// </summary>
    public double G
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => Y;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => Y = value;
    }

    /// <summary>
    /// Color alias for Z; writing B is the same as writing Z.
    /// </summary>
    public double B
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => Z;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => Z = value;
    }

    /// <summary>
    /// RGB-named two-letter swizzles mirror the XYZ ones above: each reads or writes the same
    /// fields, and only non-repeating pairs have setters.
    /// </summary>
    public Double2 RR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double2(X, X);
    }

    /// <summary>
    /// Setter writes value.X into X (red) and value.Y into Y (green), leaving Z.
    /// </summary>
    public Double2 RG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double2(X, Y);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { X = value.X; Y = value.Y; }
    }

    public Double2 RB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double2(X, Z);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { X = value.X; Z = value.Y; }
    }

    /// <summary>
    /// Swapped pair: setting GR = (5, 7) writes Y = 5 and X = 7.
    /// </summary>
    public Double2 GR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double2(Y, X);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { Y = value.X; X = value.Y; }
    }

    public Double2 GG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double2(Y, Y);
    }

    public Double2 GB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double2(Y, Z);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { Y = value.X; Z = value.Y; }
    }

    /// <summary>
    /// Setter puts value.X into Z and value.Y into X.
    /// </summary>
    public Double2 BR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double2(Z, X);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { Z = value.X; X = value.Y; }
    }

    public Double2 BG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double2(Z, Y);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { Z = value.X; Y = value.Y; }
    }

    public Double2 BB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double2(Z, Z);
    }

    /// <summary>
    /// Three-letter RGB swizzles follow the same rule as the XYZ set: only the six permutations can
    /// be assigned.
    /// </summary>
    public Double3 RRR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(X, X, X);
    }

    public Double3 RRG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(X, X, Y);
    }

    public Double3 RRB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(X, X, Z);
    }

    public Double3 RGR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(X, Y, X);
    }

    public Double3 RGG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(X, Y, Y);
    }

    /// <summary>
    /// Same storage as XYZ; setting RGB replaces all three components.
    /// </summary>
    public Double3 RGB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(X, Y, Z);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { X = value.X; Y = value.Y; Z = value.Z; }
    }

    public Double3 RBR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(X, Z, X);
    }

    /// <summary>
    /// Setting RBG = (1, 2, 3) writes X = 1, Z = 2 and Y = 3.
    /// </summary>
    public Double3 RBG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(X, Z, Y);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { X = value.X; Z = value.Y; Y = value.Z; }
    }

    public Double3 RBB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(X, Z, Z);
    }

    public Double3 GRR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Y, X, X);
    }

    public Double3 GRG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Y, X, Y);
    }

    public Double3 GRB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Y, X, Z);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { Y = value.X; X = value.Y; Z = value.Z; }
    }

    public Double3 GGR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Y, Y, X);
    }

    public Double3 GGG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Y, Y, Y);
    }

    public Double3 GGB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Y, Y, Z);
    }

    /// <summary>
    /// Setter rotates: value.X into Y, value.Y into Z and value.Z into X.
    /// </summary>
    public Double3 GBR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Y, Z, X);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { Y = value.X; Z = value.Y; X = value.Z; }
    }

    public Double3 GBG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Y, Z, Y);
    }

    public Double3 GBB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Y, Z, Z);
    }

    public Double3 BRR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Z, X, X);
    }

    public Double3 BRG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Z, X, Y);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { Z = value.X; X = value.Y; Y = value.Z; }
    }

    public Double3 BRB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Z, X, Z);
    }

    /// <summary>
    /// Reverses channel order. Setting BGR from (1, 2, 3) stores X = 3, Y = 2 and Z = 1, and
    /// reading it back gives (1, 2, 3).
    /// </summary>
    public Double3 BGR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Z, Y, X);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set { Z = value.X; Y = value.Y; X = value.Z; }
    }

    public Double3 BGG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Z, Y, Y);
    }

    public Double3 BGB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Z, Y, Z);
    }

    public Double3 BBR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Z, Z, X);
    }

    public Double3 BBG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Z, Z, Y);
    }

    public Double3 BBB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double3(Z, Z, Z);
    }

    /// <summary>
    /// Four-letter RGB swizzles are read-only, like their XYZ counterparts, and each returns a new
    /// Double4.
    /// </summary>
    public Double4 RRRR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, X, X, X);
    }

    public Double4 RRRG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, X, X, Y);
    }

    public Double4 RRRB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, X, X, Z);
    }

    public Double4 RRGR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, X, Y, X);
    }

    public Double4 RRGG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, X, Y, Y);
    }

    public Double4 RRGB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, X, Y, Z);
    }

    public Double4 RRBR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, X, Z, X);
    }

    public Double4 RRBG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, X, Z, Y);
    }

    public Double4 RRBB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, X, Z, Z);
    }

    public Double4 RGRR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Y, X, X);
    }

    public Double4 RGRG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Y, X, Y);
    }

    public Double4 RGRB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Y, X, Z);
    }

    public Double4 RGGR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Y, Y, X);
    }

    public Double4 RGGG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Y, Y, Y);
    }

    public Double4 RGGB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Y, Y, Z);
    }

    /// <summary>
    /// Repeats the red component (X) in the fourth slot, so (0.2, 0.4, 0.6) gives (0.2, 0.4, 0.6,
    /// 0.2).
    /// </summary>
    public Double4 RGBR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Y, Z, X);
    }

    public Double4 RGBG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Y, Z, Y);
    }

    /// <summary>
    /// Duplicates blue into the fourth slot: (0.2, 0.4, 0.6) gives (0.2, 0.4, 0.6, 0.6).
    /// </summary>
    public Double4 RGBB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Y, Z, Z);
    }

    public Double4 RBRR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Z, X, X);
    }

    public Double4 RBRG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Z, X, Y);
    }

    public Double4 RBRB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Z, X, Z);
    }

    public Double4 RBGR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Z, Y, X);
    }

    public Double4 RBGG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Z, Y, Y);
    }

    public Double4 RBGB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Z, Y, Z);
    }

    public Double4 RBBR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Z, Z, X);
    }

    public Double4 RBBG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Z, Z, Y);
    }

    public Double4 RBBB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(X, Z, Z, Z);
    }

    public Double4 GRRR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, X, X, X);
    }

    public Double4 GRRG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, X, X, Y);
    }

    public Double4 GRRB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, X, X, Z);
    }

    public Double4 GRGR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, X, Y, X);
    }

    public Double4 GRGG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, X, Y, Y);
    }

    public Double4 GRGB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, X, Y, Z);
    }

    public Double4 GRBR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, X, Z, X);
    }

    public Double4 GRBG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, X, Z, Y);
    }

    public Double4 GRBB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, X, Z, Z);
    }

    public Double4 GGRR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Y, X, X);
    }

    public Double4 GGRG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Y, X, Y);
    }

    public Double4 GGRB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Y, X, Z);
    }

    public Double4 GGGR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Y, Y, X);
    }

    public Double4 GGGG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Y, Y, Y);
    }

    public Double4 GGGB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Y, Y, Z);
    }

    public Double4 GGBR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Y, Z, X);
    }

    public Double4 GGBG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Y, Z, Y);
    }

    public Double4 GGBB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Y, Z, Z);
    }

    public Double4 GBRR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Z, X, X);
    }

    public Double4 GBRG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Z, X, Y);
    }

    public Double4 GBRB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Z, X, Z);
    }

    public Double4 GBGR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Z, Y, X);
    }

    public Double4 GBGG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Z, Y, Y);
    }

    public Double4 GBGB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Z, Y, Z);
    }

    public Double4 GBBR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Z, Z, X);
    }

    public Double4 GBBG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Z, Z, Y);
    }

    public Double4 GBBB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Y, Z, Z, Z);
    }

    public Double4 BRRR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, X, X, X);
    }

    public Double4 BRRG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, X, X, Y);
    }

    public Double4 BRRB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, X, X, Z);
    }

    public Double4 BRGR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, X, Y, X);
    }

    public Double4 BRGG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, X, Y, Y);
    }

    public Double4 BRGB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, X, Y, Z);
    }

    public Double4 BRBR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, X, Z, X);
    }

    public Double4 BRBG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, X, Z, Y);
    }

    public Double4 BRBB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, X, Z, Z);
    }

    public Double4 BGRR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Y, X, X);
    }

    public Double4 BGRG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Y, X, Y);
    }

    public Double4 BGRB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Y, X, Z);
    }

    public Double4 BGGR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Y, Y, X);
    }

    public Double4 BGGG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Y, Y, Y);
    }

    public Double4 BGGB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Y, Y, Z);
    }

    public Double4 BGBR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Y, Z, X);
    }

    public Double4 BGBG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Y, Z, Y);
    }

    public Double4 BGBB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Y, Z, Z);
    }

    public Double4 BBRR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Z, X, X);
    }

    public Double4 BBRG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Z, X, Y);
    }

    public Double4 BBRB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Z, X, Z);
    }

    public Double4 BBGR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Z, Y, X);
    }

    public Double4 BBGG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Z, Y, Y);
    }

    public Double4 BBGB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Z, Y, Z);
    }

    public Double4 BBBR
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Z, Z, X);
    }

    public Double4 BBBG
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Z, Z, Y);
    }

    /// <summary>
    /// Last RGB swizzle: broadcasts Z into all four components of a new Double4.
    /// </summary>
    public Double4 BBBB
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => new Double4(Z, Z, Z, Z);
    }

    #endregion
    #endregion
}
