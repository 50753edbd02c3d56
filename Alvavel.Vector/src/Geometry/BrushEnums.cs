using System;

namespace Alvavel.Vector.Geometry;

/// <summary>Bitmask of validity problems found in a brush. Valid is the only zero flag.</summary>
[Flags]
public enum BrushValidity
{
    /// <summary>No problems found.</summary>
    Valid = 0,
    /// <summary>
    /// Flags combine, so one brush can report several problems at once.
    /// </summary>
    TooFewFaces = 1 << 0,
    NotClosed = 1 << 1,
    NotConvex = 1 << 2,
    DegenerateFace = 1 << 3,
    ZeroVolume = 1 << 4,
    InconsistentWinding = 1 << 5
}

/// <summary>Which kind of CSG operation.</summary>
public enum CSGOperation
{
    /// <summary>
    /// Numeric values fix the order of operations and should not be renumbered.
    /// </summary>
    Additive = 0,
    Subtractive = 1,
    Intersect = 2,
}
