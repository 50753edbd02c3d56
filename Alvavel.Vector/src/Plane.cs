namespace Alvavel.Vector;

/// <summary>
/// A plane as a unit normal and the signed distance of the origin from it, so that points p on
/// the plane satisfy Dot(Normal, p) + Distance == 0.
/// </summary>
[Serializable]
public struct Plane
{
    public Float3 Normal;
    public float Distance;

    /// <summary>Builds the plane through <paramref name="point"/>; the normal need not be unit length.</summary>
    public Plane(Float3 normal, Float3 point)
    {
        Normal = Float3.Normalize(normal);
        Distance = -Float3.Dot(Normal, point);
    }

    public readonly float GetSignedDistanceToPoint(Float3 point) => Float3.Dot(Normal, point) + Distance;

    public readonly Float3 ClosestPointOnPlane(Float3 point) => point - Normal * GetSignedDistanceToPoint(point);
}
