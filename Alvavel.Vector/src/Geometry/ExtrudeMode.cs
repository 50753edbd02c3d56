namespace Alvavel.Vector.Geometry;

/// <summary>How a mesh is extruded along its normals.</summary>
public enum ExtrudeMode
{
    /// <summary>Each vertex moves along its own normal.</summary>
    AlongNormals,
    /// <summary>Every vertex moves along the overall average normal of the mesh.</summary>
    AverageNormal,
    /// <summary>Each face is extruded along its own normal.</summary>
    PerFace,
}
