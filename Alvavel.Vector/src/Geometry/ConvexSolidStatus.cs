using System.Numerics;

namespace Alvavel.Vector.Geometry;

/// <summary>Why a set of planes did or did not form a convex solid.</summary>
public enum ConvexSolidStatus
{
    /// <summary>
    /// Only Valid means the planes enclosed a usable solid.
    /// </summary>
    Valid,
    TooFewPlanes,
    Empty,
    Unbounded,
}
