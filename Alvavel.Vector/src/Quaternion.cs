namespace Alvavel.Vector;

/// <summary>
/// A rotation quaternion. a * b applies b first, then a; q * v rotates the vector v.
/// </summary>
[Serializable]
public struct Quaternion
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    public Quaternion(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    public static Quaternion Identity => new(0, 0, 0, 1);

    /// <summary>Rotation by <paramref name="radians"/> about the unit <paramref name="axis"/>, counter-clockwise looking down the axis.</summary>
    public static Quaternion AxisAngle(Float3 axis, float radians)
    {
        float s = MathF.Sin(radians * 0.5f);
        return new(axis.X * s, axis.Y * s, axis.Z * s, MathF.Cos(radians * 0.5f));
    }

    public static Quaternion Inverse(Quaternion q)
    {
        float n = q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W;
        return new(-q.X / n, -q.Y / n, -q.Z / n, q.W / n);
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
        a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
        a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
        a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);

    public static Float3 operator *(Quaternion q, Float3 v)
    {
        var u = new Float3(q.X, q.Y, q.Z);
        var t = 2f * Float3.Cross(u, v);
        return v + q.W * t + Float3.Cross(u, t);
    }
}
