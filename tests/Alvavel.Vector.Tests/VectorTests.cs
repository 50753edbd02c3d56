/*
 * xUnit facts that pin down the vector library's observable behaviour: component-wise arithmetic
 * for Float3, Double2, Double3 and Int2, geometry and interpolation helpers, swizzle reads and
 * writes, conversions, exact equality, culture-aware formatting, and the Plane and Quaternion
 * types. The Near overloads compare by Euclidean distance within a tolerance for results that
 * carry rounding, while Assert.Equal is kept for results that are exactly representable.
 * CommaCulture builds a writable culture for the formatting facts. One fact swaps
 * CultureInfo.CurrentCulture and restores it in finally, so it is the only one that touches shared
 * thread state.
 */
using System.Globalization;
using Alvavel.Vector;
using Xunit;

namespace Alvavel.Vector.Tests;

public class VectorTests
{
    /// <summary>
    /// Absolute bound for single-precision results of magnitude near 1; float epsilon is about
    /// 1.19e-7, so this allows roughly 84 units of last-place error.
    /// </summary>
    private const float Tol = 1e-5f;
    /// <summary>
    /// Double bound; with epsilon about 2.2e-16 it leaves room for a few thousand last-place steps
    /// at magnitude 1.
    /// </summary>
    private const double DTol = 1e-12;

    /// <summary>
    /// Bounds the length of the error vector, not each component, so an error spread over three
    /// axes must fit inside one sphere of radius tol; values are printed with invariant formatting
    /// so the message reads the same under any current culture.
    /// </summary>
    private static void Near(Float3 expected, Float3 actual, float tol = Tol)
    {
        Assert.True(Float3.Distance(expected, actual) <= tol, $"expected {expected.ToString(null, CultureInfo.InvariantCulture)}, got {actual.ToString(null, CultureInfo.InvariantCulture)}");
    }

    private static void Near(Double3 expected, Double3 actual, double tol = DTol)
    {
        Assert.True(Double3.Distance(expected, actual) <= tol, $"expected {expected.ToString(null, CultureInfo.InvariantCulture)}, got {actual.ToString(null, CultureInfo.InvariantCulture)}");
    }

    private static void Near(Double2 expected, Double2 actual, double tol = DTol)
    {
        Assert.True(Double2.Distance(expected, actual) <= tol, $"expected {expected.ToString(null, CultureInfo.InvariantCulture)}, got {actual.ToString(null, CultureInfo.InvariantCulture)}");
    }

    // A culture whose decimal mark is a comma and whose list separator is ';', built from the
    // invariant culture so it exists even without ICU data.
    private static CultureInfo CommaCulture()
    {
        // InvariantCulture is read-only and setting its number format would throw; the clone is
        // writable.
        var c = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        c.NumberFormat.NumberDecimalSeparator = ",";
        // A ';' list separator lets the formatting facts tell the culture separator apart from
        // both the comma decimal mark and the ", " fallback.
        c.TextInfo.ListSeparator = ";";
        return c;
    }

    // ---- arithmetic -------------------------------------------------------------------------

    [Fact]
    public void Float3_Arithmetic_IsComponentWise()
    {
        var a = new Float3(1, 2, 3);
        Assert.Equal(new Float3(5, 7, 9), a + new Float3(4, 5, 6));
        Assert.Equal(new Float3(-3, -3, -3), a - new Float3(4, 5, 6));
        Assert.Equal(new Float3(4, 10, 18), a * new Float3(4, 5, 6));
        Assert.Equal(new Float3(0.5f, 1, 1.5f), a / new Float3(2, 2, 2));
        Assert.Equal(new Float3(2, 3, 4), a + 1);
        // A scalar on the left is subtracted from, not swapped: 10 - 1 = 9, 10 - 2 = 8, 10 - 3 =
        // 7.
        Assert.Equal(new Float3(9, 8, 7), 10 - a);
        Assert.Equal(new Float3(2, 4, 6), 2 * a);
        // Float division by zero yields +Infinity in that component instead of throwing.
        Assert.Equal(new Float3(0.5f, 0.25f, float.PositiveInfinity), 1 / new Float3(2, 4, 0));
        // The remainder's sign follows the dividend.
        Assert.Equal(new Float3(-1.5f, 1.5f, 0), new Float3(-5.5f, 5.5f, 4) % 2);
        Assert.Equal(new Float3(-1, -2, -3), -a);
    }

    [Fact]
    public void Double2_And_Double3_Arithmetic_IsComponentWise()
    {
        var d2 = new Double2(1, 2);
        Assert.Equal(new Double2(4, 6), d2 + new Double2(3, 4));
        Assert.Equal(new Double2(3, 8), d2 * new Double2(3, 4));
        Assert.Equal(new Double2(9, 8), 10 - d2);
        // -5 % 3 = -2 and 5 % 3 = 2, so double remainder also keeps the dividend's sign.
        Assert.Equal(new Double2(-2, 2), new Double2(-5, 5) % 3);
        Assert.Equal(new Double2(0.5, double.PositiveInfinity), 1 / new Double2(2, 0));

        var d3 = new Double3(1, 2, 3);
        Assert.Equal(new Double3(5, 7, 9), d3 + new Double3(4, 5, 6));
        Assert.Equal(new Double3(4, 10, 18), d3 * new Double3(4, 5, 6));
        Assert.Equal(new Double3(0, 1, 2), d3 - 1);
        // Vector-by-vector remainder: 0 % 3 stays 0.
        Assert.Equal(new Double3(-2, 2, 0), new Double3(-5, 5, 0) % new Double3(3, 3, 3));
        Assert.Equal(new Double3(0.5, 0.25, double.PositiveInfinity), 1 / new Double3(2, 4, 0));
        Assert.Equal(new Double3(-1, -2, -3), -d3);
    }

    [Fact]
    public void Int2_Arithmetic_TruncatesTowardZero_AndWraps()
    {
        // -7 / 2 gives -3, not -4: integer division truncates toward zero.
        Assert.Equal(new Int2(3, -3), new Int2(7, -7) / new Int2(2, 2));
        Assert.Equal(new Int2(2, -2), new Int2(9, -9) / 4);
        Assert.Equal(new Int2(1, -1), new Int2(7, -7) % new Int2(3, 3));
        // 7 % -3 is still 1; the divisor's sign does not affect an integer remainder.
        Assert.Equal(new Int2(1, 1), 7 % new Int2(3, -3));
        Assert.Equal(new Int2(7, 6), 10 - new Int2(3, 4));
        // Scalar on the right: 3 - 10 = -7 and 4 - 10 = -6.
        Assert.Equal(new Int2(-7, -6), new Int2(3, 4) - 10);
        Assert.Equal(new Int2(8, 15), new Int2(2, 3) * new Int2(4, 5));
        // 2*4 + 3*(-1) = 5, returned as an int.
        Assert.Equal(5, Int2.Dot(new Int2(2, 3), new Int2(4, -1)));
        // int.MaxValue + 1 wraps to int.MinValue rather than throwing OverflowException.
        Assert.Equal(new Int2(int.MinValue, 0), new Int2(int.MaxValue, 0) + new Int2(1, 0));
        // One zero component in the divisor is enough to throw, even though the other component
        // divides cleanly.
        Assert.Throws<DivideByZeroException>(() => new Int2(1, 1) / new Int2(1, 0));
        Assert.Throws<DivideByZeroException>(() => new Int2(1, 1) % 0);
    }

    [Fact]
    public void Int2_BitwiseOperators_WorkPerComponent()
    {
        // -1 has every bit set, so -1 & 5 = 5; 6 & 3 = 2.
        Assert.Equal(new Int2(5, 2), new Int2(-1, 6) & new Int2(5, 3));
        Assert.Equal(new Int2(7, 7), new Int2(5, 6) | new Int2(3, 1));
        Assert.Equal(new Int2(6, 7), new Int2(5, 6) ^ new Int2(3, 1));
        // ~x equals -x - 1: ~0 = -1 and ~5 = -6.
        Assert.Equal(new Int2(-1, -6), ~new Int2(0, 5));
        Assert.Equal(new Int2(4, 8), new Int2(1, 2) << 2);
        // Right shift on int is arithmetic, so -8 >> 1 keeps the sign and gives -4.
        Assert.Equal(new Int2(-4, 4), new Int2(-8, 8) >> 1);
        // 1 << 31 lands on the sign bit, giving int.MinValue in both components.
        Assert.Equal(new Int2(int.MinValue, int.MinValue), new Int2(1, 1) << 31);
    }

    // ---- geometry helpers ---------------------------------------------------------------------

    [Fact]
    public void Float3_GeometryHelpers()
    {
        Assert.Equal(Float3.UnitZ, Float3.Cross(Float3.UnitX, Float3.UnitY));
        Assert.Equal(-Float3.UnitZ, Float3.Cross(Float3.UnitY, Float3.UnitX));
        // 1*4 + 2*5 + 3*6 = 32.
        Assert.Equal(32f, Float3.Dot(new Float3(1, 2, 3), new Float3(4, 5, 6)));
        Assert.Equal(5f, Float3.Length(new Float3(3, 4, 0)));
        Assert.Equal(25f, Float3.DistanceSquared(new Float3(1, 1, 1), new Float3(4, 5, 1)));
        Near(new Float3(0.6f, 0.8f, 0), Float3.Normalize(new Float3(3, 4, 0)));
        // dot((2,3,0),(0,5,0)) = 15, divided by the squared length 25 gives 0.6, and 0.6 * (0,5,0)
        // = (0,3,0), so the target need not be unit length.
        Near(new Float3(0, 3, 0), Float3.Project(new Float3(2, 3, 0), new Float3(0, 5, 0)));
        // The vector minus its part along the normal: (2,3,0) - (0,3,0).
        Near(new Float3(2, 0, 0), Float3.ProjectOntoPlane(new Float3(2, 3, 0), new Float3(0, 1, 0)));
        // v - 2*dot(v,n)*n with dot = -1: (1,-1,0) + (0,2,0) = (1,1,0).
        Near(new Float3(1, 1, 0), Float3.Reflect(new Float3(1, -1, 0), Float3.UnitY));
        // The operands have lengths 2 and 7; only their directions affect the angle.
        Assert.Equal(MathF.PI / 2, Float3.AngleBetween(new Float3(2, 0, 0), new Float3(0, 0, 7)), 5);
        Assert.Equal(MathF.PI / 2, Float3.SignedAngleBetween(Float3.UnitX, Float3.UnitY, Float3.UnitZ), 5);
        // Flipping the reference axis flips the sign of the same right angle.
        Assert.Equal(-MathF.PI / 2, Float3.SignedAngleBetween(Float3.UnitX, Float3.UnitY, -Float3.UnitZ), 5);
        // Opposite directions count as parallel.
        Assert.True(Float3.IsParallel(new Float3(1, 1, 0), new Float3(-3, -3, 0)));
        Assert.True(Float3.IsPerpendicular(Float3.UnitX, Float3.UnitZ));

        // Refraction into a denser medium (eta 0.5) bends toward the normal; Snell: sin out = eta * sin in.
        var inc = Float3.Normalize(new Float3(1, -1, 0));
        var refr = Float3.Refract(inc, Float3.UnitY, 0.5f);
        // The tangential x part scales by eta to 0.5*sqrt(0.5); the normal part is -sqrt(1 -
        // 0.25*0.5) = -sqrt(0.875), which keeps the result unit length.
        Near(new Float3(0.5f * MathF.Sqrt(0.5f), -MathF.Sqrt(0.875f), 0), refr);
        // Head-on incidence with eta 1 passes straight through unchanged.
        Near(new Float3(0, -1, 0), Float3.Refract(new Float3(0, -1, 0), Float3.UnitY, 1f));

        Float3 n = new(0, 3, 0), t = new(1, 1, 0), b = default;
        // n is normalised to (0,1,0); t loses its part along n and becomes (1,0,0); b is
        // overwritten with -Z, equal to Cross(n, t), so its incoming value is not used.
        Float3.OrthoNormalize(ref n, ref t, ref b);
        Assert.Equal(Float3.UnitY, n);
        Near(Float3.UnitX, t);
        Near(-Float3.UnitZ, b);
    }

    [Fact]
    public void Float3_GeometryHelpers_ZeroAndDegenerateInputs()
    {
        Assert.Equal(Float3.Zero, Float3.Normalize(Float3.Zero));
        // Squares underflow to 0, so the length is 0 and the zero path is taken.
        Assert.Equal(Float3.Zero, Float3.Normalize(new Float3(1e-30f, 0, 0)));
        // The fallback is returned only because the input has zero length.
        Assert.Equal(Float3.UnitY, Float3.NormalizeSafe(Float3.Zero, Float3.UnitY));
        // Projecting onto a zero vector returns Zero instead of the NaN a 0/0 would give.
        Assert.Equal(Float3.Zero, Float3.Project(new Float3(1, 2, 3), Float3.Zero));
        Assert.Equal(new Float3(1, 2, 3), Float3.ProjectOntoPlane(new Float3(1, 2, 3), Float3.Zero));
        // An angle involving a zero vector comes out as a right angle.
        Assert.Equal(MathF.PI / 2, Float3.AngleBetween(Float3.Zero, Float3.UnitX), 5);
        Assert.False(Float3.IsParallel(Float3.Zero, Float3.UnitX));
        // dot with Zero is 0, so Zero is perpendicular to every vector yet, per the line above,
        // parallel to none.
        Assert.True(Float3.IsPerpendicular(Float3.Zero, new Float3(5, 5, 5)));
        // Raw dot: the tolerance scales with the lengths.
        Assert.False(Float3.IsPerpendicular(new Float3(1, 1e-3f, 0), new Float3(0, 1, 0), 1e-4f));
        // Total internal reflection gives the zero vector, not NaN.
        Assert.Equal(Float3.Zero, Float3.Refract(Float3.Normalize(new Float3(1, -1, 0)), Float3.UnitY, 1.5f));
        // A tangent along the normal leaves nothing: tangent and binormal become Zero.
        Float3 n = Float3.UnitX, t = new(4, 0, 0), b = Float3.One;
        Float3.OrthoNormalize(ref n, ref t, ref b);
        // t was (4,0,0), entirely along n, and b began as One, so both outputs are overwritten.
        Assert.Equal(Float3.Zero, t);
        Assert.Equal(Float3.Zero, b);
    }

    [Fact]
    public void Double3_GeometryHelpers()
    {
        Assert.Equal(Double3.UnitZ, Double3.Cross(Double3.UnitX, Double3.UnitY));
        // dot = 6, squared length 4, so 1.5 * (2,0,0) = (3,0,0).
        Near(new Double3(3, 0, 0), Double3.Project(new Double3(3, 4, 0), new Double3(2, 0, 0)));
        // The part along (0,2,0) is (10/4)*(0,2,0) = (0,5,0); removing it leaves (3,0,4), so a
        // non-unit normal is accepted.
        Near(new Double3(3, 0, 4), Double3.ProjectOntoPlane(new Double3(3, 5, 4), new Double3(0, 2, 0)));
        Near(new Double3(1, 1, 0), Double3.Reflect(new Double3(1, -1, 0), Double3.UnitY));
        // The normal is not normalised: the normal part scales with its squared length.
        Near(new Double3(1, 7, 0), Double3.Reflect(new Double3(1, -1, 0), new Double3(0, 2, 0)));
        Near(Double3.Zero, Double3.Refract(new Double3(Math.Sqrt(0.5), -Math.Sqrt(0.5), 0), Double3.UnitY, 1.5));
        Near(new Double3(0, -1, 0), Double3.Refract(new Double3(0, -1, 0), Double3.UnitY, 1));
        Assert.Equal(Math.PI / 2, Double3.AngleBetween(Double3.Zero, Double3.UnitX), 12);
        // X cross (1,0,-1) is (0,1,0), which points against the -Y axis, so the 45-degree angle
        // comes out negative, matching the sign pattern of the Float3 pair above.
        Assert.Equal(-Math.PI / 4, Double3.SignedAngleBetween(Double3.UnitX, new Double3(1, 0, -1), Double3.UnitY * -1), 12);
        // 1e-200 squared is 1e-400, below the smallest double, so the length underflows to 0 and
        // Zero comes back.
        Assert.Equal(Double3.Zero, Double3.Normalize(new Double3(1e-200, 0, 0)));
        Assert.True(Double3.IsParallel(new Double3(0, 2, 0), new Double3(0, -5, 0)));
        // dot = 100 - 99.9 = 0.1, above the 0.05 tolerance, though the vectors are almost at right
        // angles.
        Assert.False(Double3.IsPerpendicular(new Double3(10, 10, 0), new Double3(10, -9.99, 0), 0.05));

        Double3 n = new(0, 0, 2), t = new(0, 1, 1), b = default;
        // n becomes Z, t loses its Z part to become Y, and b is Cross(Z, Y) = -X.
        Double3.OrthoNormalize(ref n, ref t, ref b);
        Near(Double3.UnitZ, n);
        Near(Double3.UnitY, t);
        Near(-Double3.UnitX, b);
    }

    [Fact]
    public void Double2_GeometryHelpers()
    {
        // The 2D cross is the scalar x1*y2 - y1*x2 = 1*1 - 0*0; its sign decides the sign of the
        // signed angle below.
        Assert.Equal(1.0, Double2.Cross(Double2.UnitX, Double2.UnitY));
        Assert.Equal(Math.PI / 2, Double2.SignedAngleBetween(Double2.UnitX, Double2.UnitY), 12);
        Assert.Equal(-Math.PI / 2, Double2.SignedAngleBetween(Double2.UnitY, Double2.UnitX), 12);
        Assert.Equal(Math.PI / 4, Double2.AngleBetween(new Double2(3, 0), new Double2(2, 2)), 12);
        Near(new Double2(3, 0), Double2.Project(new Double2(3, 4), new Double2(2, 0)));
        Near(Double2.Zero, Double2.Project(new Double2(3, 4), Double2.Zero));
        // In 2D the plane is the line perpendicular to the normal: (3,4) minus its part along
        // (5,0), which is (3,0), leaves (0,4).
        Near(new Double2(0, 4), Double2.ProjectOntoPlane(new Double2(3, 4), new Double2(5, 0)));
        Near(new Double2(1, 1), Double2.Reflect(new Double2(1, -1), Double2.UnitY));
        Near(new Double2(0, -1), Double2.Refract(new Double2(0, -1), Double2.UnitY, 1));
        Near(Double2.Zero, Double2.Refract(new Double2(Math.Sqrt(0.5), -Math.Sqrt(0.5)), Double2.UnitY, 1.5));
        Near(new Double2(0.6, 0.8), Double2.Normalize(new Double2(3, 4)));
        // 1e-170 squared is 1e-340, under the smallest subnormal double, so the zero-length path
        // is taken.
        Near(Double2.Zero, Double2.Normalize(new Double2(1e-170, 0)));
        Near(Double2.UnitX, Double2.NormalizeSafe(Double2.Zero, Double2.UnitX));
        Assert.True(Double2.IsParallel(new Double2(1, 1), new Double2(-2, -2)));
        Assert.True(Double2.IsPerpendicular(Double2.Zero, new Double2(3, 4)));
    }

    // ---- interpolation ------------------------------------------------------------------------

    [Fact]
    public void Float3_Slerp_InterpolatesDirectionAndLength_AndClampsT()
    {
        float h = MathF.Sqrt(0.5f);
        // Lengths 2 and 4 at t = 0.5 give length 3 along the bisector.
        Near(new Float3(3 * h, 3 * h, 0), Float3.Slerp(new Float3(2, 0, 0), new Float3(0, 4, 0), 0.5f));
        // t above 1 clamps to 1 and returns b.
        Near(Float3.UnitY, Float3.Slerp(Float3.UnitX, Float3.UnitY, 2f));
        // t below 0 clamps to 0 and returns a.
        Near(Float3.UnitX, Float3.Slerp(Float3.UnitX, Float3.UnitY, -1f));
        // Unclamped t runs on along the arc: t = 2 over a right angle lands on -X.
        Near(-Float3.UnitX, Float3.SlerpUnclamped(Float3.UnitX, Float3.UnitY, 2f));
        // The inputs are 135 degrees apart, and t = 1 still lands exactly on b.
        Near(new Float3(-h, h, 0), Float3.Slerp(Float3.UnitX, new Float3(-h, h, 0), 1f));
        // Parallel inputs take the linear branch.
        Near(new Float3(1.5f, 0, 0), Float3.Slerp(Float3.UnitX, new Float3(2, 0, 0), 0.5f));
        // The linear branch extrapolates as well: length 1 + 2*(2 - 1) = 3.
        Near(new Float3(0, 0, 3), Float3.SlerpUnclamped(new Float3(0, 0, 1), new Float3(0, 0, 2), 2f));
    }

    [Fact]
    public void Double2_And_Double3_Slerp_InterpolateDirectionAndLength()
    {
        double h = Math.Sqrt(0.5);
        Near(new Double2(3 * h, 3 * h), Double2.Slerp(new Double2(2, 0), new Double2(0, 4), 0.5));
        // t = 5 clamps to 1.
        Near(Double2.UnitY, Double2.Slerp(Double2.UnitX, Double2.UnitY, 5));
        Near(-Double2.UnitX, Double2.SlerpUnclamped(Double2.UnitX, Double2.UnitY, 2));
        Near(new Double2(1.5, 0), Double2.Slerp(Double2.UnitX, new Double2(2, 0), 0.5));
        // Over 90 degrees apart the arc still ends on b.
        Near(new Double2(-h, h), Double2.Slerp(Double2.UnitX, new Double2(-h, h), 1));

        // Lengths 2 and 4 blend to 3 along the bisector of Y and Z.
        Near(new Double3(0, 3 * h, 3 * h), Double3.Slerp(new Double3(0, 2, 0), new Double3(0, 0, 4), 0.5));
        Near(Double3.UnitZ, Double3.Slerp(Double3.UnitY, Double3.UnitZ, 3));
        Near(-Double3.UnitY, Double3.SlerpUnclamped(Double3.UnitY, Double3.UnitZ, 2));
        // Parallel inputs blend lengths linearly: 1 + 0.5*(4 - 1) = 2.5.
        Near(new Double3(0, 0, 2.5), Double3.Slerp(Double3.UnitZ, new Double3(0, 0, 4), 0.5));
        Near(new Double3(0, -h, h), Double3.Slerp(Double3.UnitY, new Double3(0, -h, h), 1));
    }

    [Fact]
    public void MoveTowards_StepsWithoutOvershoot()
    {
        Assert.Equal(new Float3(3, 0, 0), Float3.MoveTowards(Float3.Zero, new Float3(10, 0, 0), 3));
        // Only 1 remains, less than the step of 3, so the result lands on the target without
        // passing it.
        Assert.Equal(new Float3(10, 0, 0), Float3.MoveTowards(new Float3(9, 0, 0), new Float3(10, 0, 0), 3));
        // A negative step moves away from the target.
        Assert.Equal(new Float3(-1, 0, 0), Float3.MoveTowards(Float3.Zero, new Float3(10, 0, 0), -1));
        // current == target: no division by zero, target comes back.
        Assert.Equal(Float3.One, Float3.MoveTowards(Float3.One, Float3.One, 0));

        // The direction (3,4)/5 = (0.6,0.8) times a step of 2 gives (1.2,1.6).
        Near(new Double2(1.2, 1.6), Double2.MoveTowards(Double2.Zero, new Double2(3, 4), 2));
        // The step equals the distance of 5 exactly, so the target is returned.
        Near(new Double2(3, 4), Double2.MoveTowards(Double2.Zero, new Double2(3, 4), 5));
        Near(new Double2(1, 1), Double2.MoveTowards(new Double2(1, 1), new Double2(1, 1), 0));

        Near(new Double3(3, 0, 0), Double3.MoveTowards(Double3.Zero, new Double3(10, 0, 0), 3));
        Near(new Double3(10, 0, 0), Double3.MoveTowards(new Double3(8, 0, 0), new Double3(10, 0, 0), 3));
        Near(Double3.One, Double3.MoveTowards(Double3.One, Double3.One, 0));
    }

    [Fact]
    public void Maths_Lerp_DoesNotClamp_ButSaturateAndClampDo()
    {
        // 5 + 2*(10 - 5) = 15: t beyond 1 extrapolates.
        Assert.Equal(15f, Maths.Lerp(5f, 10f, 2f));
        // 5 + (-1)*(10 - 5) = 0.
        Assert.Equal(0.0, Maths.Lerp(5.0, 10.0, -1.0));
        Assert.Equal(1f, Maths.Saturate(3f));
        Assert.Equal(0.0, Maths.Saturate(-3.0));
        // Argument order is value, min, max; -1.5 is raised to the minimum -1.
        Assert.Equal(-1.0, Maths.Clamp(-1.5, -1, 1));
    }

    // ---- swizzles -----------------------------------------------------------------------------

    [Fact]
    public void Float3_Swizzles_ReadAndWriteInNamedOrder()
    {
        var v = new Float3(1, 2, 3);
        Assert.Equal(new Float2(3, 1), v.ZX);
        Assert.Equal(new Float3(2, 3, 1), v.YZX);
        // Read swizzles may repeat a component.
        Assert.Equal(new Float3(1, 1, 2), v.XXY);
        var f4 = v.XYZX;
        Assert.Equal((1f, 2f, 3f, 1f), (f4.X, f4.Y, f4.Z, f4.W));
        // Colour names alias the axes: G reads Y.
        var g4 = v.GGGG;
        Assert.Equal((2f, 2f, 2f, 2f), (g4.X, g4.Y, g4.Z, g4.W));

        // Only the named components change: X = 7 and Z = 8, while Y keeps 2.
        v.XZ = new Float2(7, 8);
        Assert.Equal(new Float3(7, 2, 8), v);
        v = new Float3(1, 2, 3);
        // The right side is read first as (1,2), then Y = 1 and X = 2, so the swap needs no
        // temporary.
        v.YX = v.XY;
        Assert.Equal(new Float3(2, 1, 3), v);
        // Each named slot takes the matching component in turn: Y = 1, Z = 2, X = 3.
        v.YZX = new Float3(1, 2, 3);
        Assert.Equal(new Float3(3, 1, 2), v);
        v.ZXY = v.ZXY;
        Assert.Equal(new Float3(3, 1, 2), v);
        // BGR of (3,1,2) reads (2,1,3), which RGB then writes back in plain order.
        v.RGB = v.BGR;
        Assert.Equal(new Float3(2, 1, 3), v);
        v.G = 9;
        Assert.Equal(9f, v.Y);
        // Z = 1, X = 2, Y = 3.
        v.BRG = new Float3(1, 2, 3);
        Assert.Equal(new Float3(2, 3, 1), v);
    }

    [Fact]
    public void Double2_Double3_Int2_Swizzles_ReadAndWriteInNamedOrder()
    {
        var d2 = new Double2(1, 2);
        Assert.Equal(new Double3(1, 2, 2), d2.XYY);
        var d24 = d2.GRGG;
        Assert.Equal((2.0, 1.0, 2.0, 2.0), (d24.X, d24.Y, d24.Z, d24.W));
        // Y = 5 and X = 6.
        d2.YX = new Double2(5, 6);
        Assert.Equal(new Double2(6, 5), d2);
        d2.RG = new Double2(7, 8);
        Assert.Equal(new Double2(7, 8), d2);

        var d3 = new Double3(1, 2, 3);
        Assert.Equal(new Double2(3, 2), d3.ZY);
        Assert.Equal(new Double3(3, 1, 2), d3.ZXY);
        var d34 = d3.ZYXZ;
        Assert.Equal((3.0, 2.0, 1.0, 3.0), (d34.X, d34.Y, d34.Z, d34.W));
        // X = 1, Z = 2, Y = 3 gives (1,3,2).
        d3.XZY = new Double3(1, 2, 3);
        Assert.Equal(new Double3(1, 3, 2), d3);
        // Y = 1, Z = 2, X = 3.
        d3.GBR = new Double3(1, 2, 3);
        Assert.Equal(new Double3(3, 1, 2), d3);
        // Z = 9 and X = 8, while Y keeps the 1 left by the previous write.
        d3.ZX = new Double2(9, 8);
        Assert.Equal(new Double3(8, 1, 9), d3);

        var i2 = new Int2(1, 2);
        var i3 = i2.YXY;
        Assert.Equal((2, 1, 2), (i3.X, i3.Y, i3.Z));
        var i4 = i2.RGGR;
        Assert.Equal((1, 2, 2, 1), (i4.X, i4.Y, i4.Z, i4.W));
        i2.YX = new Int2(1, 2);
        Assert.Equal(new Int2(2, 1), i2);
        // RG reads (2,1); G = 2 and R = 1 restore (1,2).
        i2.GR = i2.RG;
        Assert.Equal(new Int2(1, 2), i2);
    }

    // ---- conversions --------------------------------------------------------------------------

    [Fact]
    public void Conversions_WidenNarrowAndTruncate()
    {
        // Widening from two to three components fills Z with 0; dropping back removes Z.
        Assert.Equal(new Float3(1, 2, 0), (Float3)new Float2(1, 2));
        Assert.Equal(new Float2(1, 2), (Float2)new Float3(1, 2, 3));
        Assert.Equal(new Float3(1, 2, 3), (Float3)new Int3(1, 2, 3));
        // Conversion to System.Numerics.Vector3 is implicit, while the way back needs an explicit
        // cast.
        System.Numerics.Vector3 sys = new Float3(1, 2, 3);
        Assert.Equal(new System.Numerics.Vector3(1, 2, 3), sys);
        Assert.Equal(new Float3(4, 5, 6), (Float3)new System.Numerics.Vector3(4, 5, 6));

        // Narrowing to float loses precision and overflows to infinity.
        var narrowed = (Float3)new Double3(1e40, 0.1, -1e40);
        // The middle value rounds to the nearest float, which equals the 0.1f literal.
        Assert.Equal((float.PositiveInfinity, 0.1f, float.NegativeInfinity), (narrowed.X, narrowed.Y, narrowed.Z));
        // Float3 to Double3 is implicit because every float is exactly a double.
        Double3 widened = new Float3(0.5f, 1, 2);
        Assert.Equal(new Double3(0.5, 1, 2), widened);
        Assert.Equal(new Double3(1, 2, 0), (Double3)new Double2(1, 2));
        Assert.Equal(new Double2(1, 2), (Double2)new Double3(1, 2, 3));
        Assert.Equal(new Double3(-1, 0, 7), (Double3)new Int3(-1, 0, 7));

        Double2 fromFloat = new Float2(0.25f, -1);
        Assert.Equal(new Double2(0.25, -1), fromFloat);
        Assert.Equal(new Double2(3, -4), (Double2)new Int2(3, -4));

        // Int2 casts truncate toward zero, not floor.
        Assert.Equal(new Int2(2, -2), (Int2)new Float2(2.7f, -2.7f));
        // -0.5 truncates to 0 and 1.99 to 1.
        Assert.Equal(new Int2(0, 1), (Int2)new Double2(-0.5, 1.99));
    }

    // ---- equality and formatting --------------------------------------------------------------

    [Fact]
    public void Equality_IsExact_ZeroSignsMatch_NaNNeverEqual()
    {
        // +0 and -0 compare equal under IEEE ==, and the next line requires their hash codes to
        // match too.
        Assert.True(new Float3(0, 1, 2) == new Float3(-0f, 1, 2));
        Assert.Equal(new Float3(0, 1, 2).GetHashCode(), new Float3(-0f, 1, 2).GetHashCode());
        // 3.0000005f rounds to the float just above 3, so equality uses no tolerance.
        Assert.True(new Float3(1, 2, 3) != new Float3(1, 2, 3.0000005f));
        var nan = new Float3(float.NaN, 0, 0);
        Assert.False(nan == nan);
        Assert.False(new Float3(1, 2, 3).Equals(new Double3(1, 2, 3)));

        Assert.True(new Double3(0, 1, 2) == new Double3(-0.0, 1, 2));
        Assert.Equal(new Double3(0, 1, 2).GetHashCode(), new Double3(-0.0, 1, 2).GetHashCode());
        // NaN components make Equals false as well as ==, so such a vector cannot be found again
        // as a hash key.
        Assert.False(new Double3(double.NaN, 0, 0).Equals(new Double3(double.NaN, 0, 0)));
        // 0.1 + 0.2 evaluates to 0.30000000000000004, which differs from 0.3.
        Assert.True(new Double2(0.1 + 0.2, 1) != new Double2(0.3, 1));
        // Equals through object also rejects a different vector type holding the same numbers.
        Assert.False(new Double2(1, 2).Equals((object)new Float2(1, 2)));

        Assert.True(new Int2(3, 4) == new Int2(3, 4));
        Assert.True(new Int2(3, 4) != new Int2(4, 3));
        Assert.False(new Int2(1, 2).Equals((object)new Float2(1, 2)));

        // Equal values must share a hash so they work as dictionary keys.
        var set = new HashSet<Float3> { new Float3(1, 2, 3) };
        Assert.Contains(new Float3(1, 2, 3), set);
    }

    [Fact]
    public void ToString_UsesCultureListSeparator_AndFallsBackForOtherProviders()
    {
        var comma = CommaCulture();
        // The decimal mark comes from the number format and the ';' from the list separator, with
        // no space after it and the whole wrapped in parentheses.
        Assert.Equal("(1,5;2;3)", new Float3(1.5f, 2, 3).ToString(null, comma));
        Assert.Equal("(1,5;2;3)", new Double3(1.5, 2, 3).ToString(null, comma));
        // The format string applies to each component in turn, so 2 becomes 2,0.
        Assert.Equal("(1,5;2,0)", new Double2(1.5, 2).ToString("F1", comma));
        Assert.Equal("(3;-4)", new Int2(3, -4).ToString(null, comma));

        // A provider that is not a CultureInfo gets ", " between components.
        Assert.Equal("(1.5, 2, 3)", new Float3(1.5f, 2, 3).ToString(null, NumberFormatInfo.InvariantInfo));
        Assert.Equal("(1.5, 2, 3)", new Double3(1.5, 2, 3).ToString(null, NumberFormatInfo.InvariantInfo));
        Assert.Equal("(1.5, 2)", new Double2(1.5, 2).ToString(null, NumberFormatInfo.InvariantInfo));
        // D3 pads each integer to three digits, and the minus sign goes in front of the padding.
        Assert.Equal("(003, -004)", new Int2(3, -4).ToString("D3", NumberFormatInfo.InvariantInfo));
    }

    [Fact]
    public void ToString_WithoutProvider_FollowsCurrentCulture()
    {
        // CurrentCulture belongs to the running thread; the finally block restores it even when an
        // assertion throws, so later tests on the same thread keep their culture.
        var saved = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = CommaCulture();
            // With no provider the current culture supplies both the decimal mark and the
            // separator.
            Assert.Equal("(0,5;2;3)", new Float3(0.5f, 2, 3).ToString());
            Assert.Equal("(0,50;2,00;3,00)", new Double3(0.5, 2, 3).ToString("F2"));
            Assert.Equal("(0,5;2)", new Double2(0.5, 2).ToString());
            Assert.Equal("(1;2)", new Int2(1, 2).ToString());
        }
        finally
        {
            CultureInfo.CurrentCulture = saved;
        }
    }

    // ---- Plane --------------------------------------------------------------------------------

    [Fact]
    public void Plane_SignedDistance_AndClosestPoint()
    {
        // A non-unit normal is normalised, so distances are true lengths.
        var plane = new Plane(new Float3(0, 2, 0), new Float3(4, 3, -1));
        // (0,2,0) divided by its length 2 is exactly UnitY.
        Assert.Equal(Float3.UnitY, plane.Normal);
        // The plane passes through (4,3,-1), so it is y = 3; the point at y = 10 lies 10 - 3 = 7
        // above it.
        Assert.Equal(7f, plane.GetSignedDistanceToPoint(new Float3(1, 10, 1)), 5);
        // 1 - 3 = -2: points on the far side of the normal get negative distances.
        Assert.Equal(-2f, plane.GetSignedDistanceToPoint(new Float3(5, 1, 2)), 5);
        // p minus distance times normal: (5,1,2) - (-2)*(0,1,0) = (5,3,2).
        Near(new Float3(5, 3, 2), plane.ClosestPointOnPlane(new Float3(5, 1, 2)));

        var tilted = new Plane(new Float3(1, 1, 0), Float3.Zero);
        var p = new Float3(2, 0, 5);
        // dot((2,0,5), (1,1,0)/sqrt(2)) = 2/sqrt(2) = sqrt(2).
        Assert.Equal(MathF.Sqrt(2), tilted.GetSignedDistanceToPoint(p), 5);
        var q = tilted.ClosestPointOnPlane(p);
        // (2,0,5) - sqrt(2) * (1,1,0)/sqrt(2) = (1,-1,5).
        Near(new Float3(1, -1, 5), q);
        Assert.Equal(0f, tilted.GetSignedDistanceToPoint(q), 5);
    }

    // ---- Quaternion ---------------------------------------------------------------------------

    [Fact]
    public void Quaternion_RotatesVectors_ComposesRightToLeft_AndInverts()
    {
        // AxisAngle takes a unit axis and an angle in radians.
        var qz = Quaternion.AxisAngle(Float3.UnitZ, MathF.PI / 2);
        var qx = Quaternion.AxisAngle(Float3.UnitX, MathF.PI / 2);
        // Counter-clockwise looking down the axis.
        Near(Float3.UnitY, qz * Float3.UnitX);
        Near(Float3.UnitZ, qx * Float3.UnitY);
        Near(Float3.UnitX, Quaternion.Identity * Float3.UnitX);
        // a * b applies b first.
        Near(Float3.UnitZ, (qx * qz) * Float3.UnitX);
        // qx first leaves X unchanged, then qz takes X to Y.
        Near(Float3.UnitY, (qz * qx) * Float3.UnitX);

        var v = new Float3(1, -2, 3);
        // An arbitrary unit axis (1,2,2)/3 and 1.1 radians, so the round trips below do not depend
        // on an axis-aligned case.
        var q = Quaternion.AxisAngle(Float3.Normalize(new Float3(1, 2, 2)), 1.1f);
        Near(v, Quaternion.Inverse(q) * (q * v), 1e-5f);
        Near(v, (Quaternion.Inverse(q) * q) * v, 1e-5f);
        // Rotation keeps length, checked to four decimal places.
        Assert.Equal(Float3.Length(v), Float3.Length(q * v), 4);
    }

    [Fact]
    public void Quaternion_ShortestArc_CarriesOneDirectionOntoAnother()
    {
        // FollowMeOp turns a sweep frame with AxisAngle(Normalize(Cross(a, b)), AngleBetween(a, b)).
        (Float3 a, Float3 b)[] pairs =
        [
            (Float3.UnitX, Float3.UnitY),
            (new Float3(1, 2, 3), new Float3(-2, 0.5f, 1)),
            (new Float3(0, 0, 1), new Float3(0.1f, -0.2f, -1)),
        ];
        // Both inputs are normalised because rotation keeps a's length while b is compared as a
        // unit vector.
        foreach (var (ra, rb) in pairs)
        {
            var a = Float3.Normalize(ra);
            var b = Float3.Normalize(rb);
            // None of the pairs is parallel, where the cross product would be zero and Normalize
            // would return Zero as the axis.
            var turn = Quaternion.AxisAngle(Float3.Normalize(Float3.Cross(a, b)), Float3.AngleBetween(a, b));
            Near(b, turn * a, 1e-5f);
        }
    }
}
