namespace Alvavel.Vector.Geometry.Operators;

/// <summary>
/// A right-handed 2D frame lying in a plane: U x V equals the normal, so a ring wound
/// counter-clockwise about the normal has a positive signed area in 2D.
/// </summary>
internal readonly struct PlaneFrame
{
    internal readonly Float3 Normal;
    internal readonly Float3 Origin;
    internal readonly Float3 U;
    internal readonly Float3 V;

    /// <summary>
    /// The normal is normalized here, so callers may pass a raw sum; a zero normal falls back to
    /// the Y axis.
    /// </summary>
    internal PlaneFrame(Float3 normal, Float3 origin)
    {
        Normal = Float3.NormalizeSafe(normal, Float3.UnitY);
        Origin = origin;
        // The helper axis is the one least aligned with the normal, so the projection never
        // collapses.
        var helper = MathF.Abs(Normal.X) < 0.9f ? Float3.UnitX : Float3.UnitY;
        U = Float3.Normalize(helper - Normal * Float3.Dot(helper, Normal));
        V = Float3.Cross(Normal, U);
    }

    internal Float2 To2D(Float3 point)
    {
        var d = point - Origin;
        return new Float2(Float3.Dot(d, U), Float3.Dot(d, V));
    }

    /// <summary>Signed distance from the plane, positive on the side the normal points to.</summary>
    internal float Distance(Float3 point) => Float3.Dot(point - Origin, Normal);
}
