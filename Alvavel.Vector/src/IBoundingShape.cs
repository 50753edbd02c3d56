using Alvavel.Vector.Geometry;

namespace Alvavel.Vector;

/// <summary>
/// Represents a convex boundary shape that maps a direction vector to its farthest point
/// along that direction in local space.
/// </summary>
public interface IBoundingShape
{
    /// <summary>
    /// Returns the farthest point of the bounding shape along the given direction.
    /// </summary>
    /// <param name="direction">A normalized direction vector in local space.</param>
    /// <returns>The point on the surface of the bounding shape that lies farthest in the given direction.</returns>
    Float3 SupportMap(Float3 direction);

    /// <summary>
    /// Generates editable geometry data approximating this bounding shape.
    /// </summary>
    /// <param name="resolution">The number of sides or subdivisions for the mesh.</param>
    /// <returns>Geometry data for this bounding volume.</returns>
    GeometryData GetGeometryData(int resolution = 16);
}
