/*
 * Defines Float3, a mutable three-float vector that keeps its components in one
 * System.Numerics.Vector3 field and exposes them as X, Y, Z and through an index from 0 to 2. The
 * array, sequence and span constructors require at least three values and take only the first
 * three. The static geometry methods build on Dot, LengthSquared and Length. Normalize,
 * NormalizeSafe, Project and MoveTowards handle a zero or near-zero length by returning Zero, a
 * caller-chosen default or the target, instead of dividing by it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace Alvavel.Vector;

[Serializable]
[StructLayout(LayoutKind.Sequential)]
public partial struct Float3 : IEquatable<Float3>, IFormattable
{
    #region Public Static Fields

    /// <summary>
    /// Each access builds a fresh value, so a change made to one copy never shows up in later
    /// reads.
    /// </summary>
    public static Float3 Zero
    {
        get => new(0, 0, 0);
    }

    public static Float3 One
    {
        get => new(1, 1, 1);
    }

    public static Float3 UnitX
    {
        get => new(1, 0, 0);
    }

    public static Float3 UnitY
    {
        get => new(0, 1, 0);
    }

    public static Float3 UnitZ
    {
        get => new(0, 0, 1);
    }

    #endregion

    #region Private Fields

    /// <summary>
    /// Holds all three components. X, Y and Z read and write its fields, and the vector operators
    /// in Float3.Ops work on it directly.
    /// </summary>
    private System.Numerics.Vector3 _v;

    #endregion

    [DataMember]
    public float X
    {
        // Because the getter is readonly, reading X on a readonly field or an in parameter needs
        // no defensive copy.
        readonly get => _v.X;
        set => _v.X = value;
    }

    [DataMember]
    public float Y
    {
        readonly get => _v.Y;
        set => _v.Y = value;
    }

    [DataMember]
    public float Z
    {
        readonly get => _v.Z;
        set => _v.Z = value;
    }

    /// <summary>
    /// Indices 0, 1 and 2 map to X, Y and Z. Any other value, negative ones included, throws
    /// IndexOutOfRangeException on both get and set.
    /// </summary>
    public float this[int index]
    {
        get => index switch
        {
            0 => X,
            1 => Y,
            2 => Z,
            _ => throw new IndexOutOfRangeException($"Index must be between 0 and 2, but was {index}"),
        };
        set
        {
            switch (index)
            {
                case 0: X = value; break;
                case 1: Y = value; break;
                case 2: Z = value; break;
                default: throw new IndexOutOfRangeException($"Index must be between 0 and 2, but was {index}");
            }
        }
    }

    #region Constructors

    /// <summary>
    /// Spreads one value to all three components: new Float3(2) is (2,2,2).
    /// </summary>
    public Float3(float scalar) : this(scalar, scalar, scalar) { }
    public Float3(float x, float y, float z)
    {
        _v = new System.Numerics.Vector3(x, y, z);
    }

    /// <summary>
    /// Stores an existing Vector3 as it is. The operators and the implicit conversion from Vector3
    /// build their results through this constructor.
    /// </summary>
    private Float3(System.Numerics.Vector3 v) { _v = v; }

    public Float3(Float3 v) : this(v.X, v.Y, v.Z) { }

    public Float3(float[] array)
    {
        // _v is assigned before the checks and the property setters, so the struct's field is
        // definitely assigned before any property is called on this.
        _v = default;
        if (array == null)
            throw new ArgumentNullException(nameof(array));
        // Extra elements are ignored: {1,2,3,4} gives (1,2,3).
        if (array.Length < 3)
            throw new ArgumentException("Array must contain at least 3 elements.", nameof(array));
        X = array[0];
        Y = array[1];
        Z = array[2];
    }

    public Float3(Float2 xy, float z) : this(xy.X, xy.Y, z) { }

    public Float3(float x, Float2 yz) : this(x, yz.X, yz.Y) { }

    public Float3(Double3 v) : this((float)v.X, (float)v.Y, (float)v.Z) { }

    public Float3(Int3 v) : this(v.X, v.Y, v.Z) { }

    public Float3(IEnumerable<float> values)
    {
        _v = default;
        // The whole sequence is read into an array even though only the first three values are
        // used. A null sequence makes ToArray throw ArgumentNullException.
        float[] array = values.ToArray();
        if (array.Length < 3)
            throw new ArgumentException("Collection must contain at least 3 elements.", nameof(values));
        X = array[0];
        Y = array[1];
        Z = array[2];
    }

    public Float3(ReadOnlySpan<float> span)
    {
        _v = default;
        // Follows the same rule as the array form: at least three elements, with any extras
        // ignored.
        if (span.Length < 3)
            throw new ArgumentException("Span must contain at least 3 elements.", nameof(span));
        X = span[0];
        Y = span[1];
        Z = span[2];
    }

    public Float3(Span<float> span)
    {
        _v = default;
        if (span.Length < 3)
            throw new ArgumentException("Span must contain at least 3 elements.", nameof(span));
        X = span[0];
        Y = span[1];
        Z = span[2];
    }

    #endregion

    #region Public Static Methods

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Float3 Normalize(Float3 v)
    {
        // A length not above float.Epsilon, as for Zero, returns Zero instead of dividing by it.
        // Any other vector is divided by its own length.
        float length = Length(v);
        return length > float.Epsilon ? v / length : Zero;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Float3 NormalizeSafe(Float3 v, Float3 defaultValue)
    {
        // Uses the same test as Normalize, but the caller picks the result for a zero-length
        // input.
        float length = Length(v);
        return length > float.Epsilon ? v / length : defaultValue;
    }

    /// <summary>
    /// Takes Maths.Sqrt of LengthSquared. For example, (1,2,2) has a squared length of 9.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Length(Float3 v) => Maths.Sqrt(LengthSquared(v));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float LengthSquared(Float3 v) => v.X * v.X + v.Y * v.Y + v.Z * v.Z;

    /// <summary>
    /// Both inputs are normalised first, so only their directions count. The dot is passed through
    /// Maths.Clamp with bounds -1 and 1, so rounding just past 1 cannot reach Maths.Acos. A zero
    /// input normalises to Zero, which gives a dot of 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float AngleBetween(Float3 a, Float3 b) => Maths.Acos(Maths.Clamp(Dot(Normalize(a), Normalize(b)), -1.0f, 1.0f));

    /// <summary>
    /// UnitX crossed with UnitY is (0*0-0*1, 0*0-1*0, 1*1-0*0) = (0,0,1). Swapping the arguments
    /// negates the result.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Float3 Cross(Float3 x, Float3 y) => new(x.Y * y.Z - x.Z * y.Y, x.Z * y.X - x.X * y.Z, x.X * y.Y - x.Y * y.X);

    /// <summary>
    /// Distance is the Length of the difference, so it is the same in either argument order.
    /// DistanceSquared skips the root when only comparisons are needed.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Distance(Float3 x, Float3 y) => Length(x - y);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float DistanceSquared(Float3 x, Float3 y) => LengthSquared(x - y);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Dot(Float3 x, Float3 y) => x.X * y.X + x.Y * y.Y + x.Z * y.Z;

    /// <summary>
    /// Normalising first makes the test independent of length, and the absolute value counts
    /// opposite directions as parallel, so (1,0,0) and (-3,0,0) pass. A zero vector normalises to
    /// Zero, so it is never parallel to anything.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsParallel(Float3 a, Float3 b, float tolerance = 1e-6f) => MathF.Abs(Dot(Normalize(a), Normalize(b))) >= 1.0f - tolerance;

    /// <summary>
    /// Uses the raw dot product rather than normalised vectors, so the tolerance is an absolute
    /// bound and gets stricter as the vectors get longer. (1,0,0) and (0,5,0) give 0 and pass.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsPerpendicular(Float3 a, Float3 b, float tolerance = 1e-6f) => MathF.Abs(Dot(a, b)) <= tolerance;

    /// <summary>
    /// Order matters. The normal is normalised first, then the tangent loses its component along
    /// that normal before it is normalised, and the binormal is rebuilt from the two, so its
    /// incoming value is ignored. A tangent parallel to the normal becomes Zero, which makes the
    /// binormal Zero too.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void OrthoNormalize(ref Float3 normal, ref Float3 tangent, ref Float3 binormal)
    {
        normal = Normalize(normal);
        tangent = Normalize(tangent - Project(tangent, normal));
        binormal = Cross(normal, tangent);
    }

    /// <summary>
    /// Runs the same two steps without a binormal: the normal keeps only its direction, and the
    /// tangent is made perpendicular to it.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void OrthoNormalize(ref Float3 normal, ref Float3 tangent)
    {
        normal = Normalize(normal);
        tangent = Normalize(tangent - Project(tangent, normal));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Float3 Project(Float3 a, Float3 b)
    {
        // Scales b by (a·b)/(b·b). Projecting (2,3,0) onto (2,0,0) gives 4/4 = 1 times b, so the
        // result is (2,0,0). A b whose squared length is not above float.Epsilon yields Zero.
        float lengthSquared = Dot(b, b);
        return lengthSquared <= float.Epsilon ? Zero : b * (Dot(a, b) / lengthSquared);
    }

    /// <summary>
    /// Subtracts the part along the normal, so (2,3,0) with normal (0,1,0) becomes (2,0,0). The
    /// normal need not be unit length, because Project divides by its squared length.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Float3 ProjectOntoPlane(Float3 vector, Float3 planeNormal) => vector - Project(vector, planeNormal);

    /// <summary>
    /// (1,-1,0) with normal (0,1,0) has a dot of -1 and becomes (1,-1,0) - 2*(-1)*(0,1,0) =
    /// (1,1,0). The normal is not normalised here, so a non-unit normal scales the correction.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Float3 Reflect(Float3 vector, Float3 normal)
    {
        float dot = Dot(vector, normal);
        return vector - 2 * dot * normal;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Float3 Refract(Float3 incident, Float3 normal, float eta)
    {
        float dot = Dot(normal, incident);
        float k = 1.0f - eta * eta * (1.0f - dot * dot);
        // A negative k means no refracted direction exists, so Zero is returned. With eta 2,
        // incident (1,0,0) and normal (0,1,0), the dot is 0 and k = 1 - 4 = -3.
        return k < 0.0f ? Zero : eta * incident - (eta * dot + Maths.Sqrt(k)) * normal;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float SignedAngleBetween(Float3 a, Float3 b, Float3 axis)
    {
        float angle = AngleBetween(a, b);
        // The magnitude comes from AngleBetween, and the sign from whether Cross(a, b) points
        // along axis. A cross product at right angles to axis, including the Zero cross of
        // parallel inputs, counts as positive.
        float sign = Dot(Cross(a, b), axis) < 0 ? -1.0f : 1.0f;
        return angle * sign;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Float3 Slerp(Float3 a, Float3 b, float t)
    {
        // t is passed through Maths.Saturate before SlerpUnclamped is called, which puts no bound
        // on t itself.
        t = Maths.Saturate(t);
        return SlerpUnclamped(a, b, t);
    }

    /// <summary>
    /// Direction and length are interpolated separately. The unit directions are blended, and the
    /// result is scaled by Maths.Lerp of the two input lengths.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Float3 SlerpUnclamped(Float3 a, Float3 b, float t)
    {
        Float3 n1 = Normalize(a);
        Float3 n2 = Normalize(b);
        float dot = Dot(n1, n2);

        // For directions whose dot exceeds 0.999999, sinTheta would be close to zero, so a
        // normalised straight-line blend is used instead of dividing by it.
        if (dot > 0.999999f)
            return Normalize(n1 + t * (n2 - n1)) * Maths.Lerp(Length(a), Length(b), t);

        float theta = MathF.Acos(Maths.Clamp(dot, -1f, 1f));
        float sinTheta = MathF.Sin(theta);
        // For perpendicular inputs the dot is 0 and theta is π/2, so at t = 0.5 both weights are
        // sin(π/4) ≈ 0.7071, giving a unit direction halfway between the two.
        float w1 = MathF.Sin((1.0f - t) * theta) / sinTheta;
        float w2 = MathF.Sin(t * theta) / sinTheta;

        return (w1 * n1 + w2 * n2) * Maths.Lerp(Length(a), Length(b), t);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Float3 MoveTowards(Float3 current, Float3 target, float maxDistanceDelta)
    {
        // Steps at most maxDistanceDelta along the line to target, since diff / length is a unit
        // direction. When the remaining distance is within the step, or below float.Epsilon,
        // target is returned exactly, which also avoids dividing by zero. A negative step moves
        // away from target.
        Float3 diff = target - current;
        float length = Length(diff);
        return length <= maxDistanceDelta || length < float.Epsilon ? target : current + diff / length * maxDistanceDelta;
    }

    #endregion
}
