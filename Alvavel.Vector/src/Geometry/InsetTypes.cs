namespace Alvavel.Vector.Geometry;

/// <summary>How a selection is inset: each face on its own, or as one continuous frame.</summary>
public enum InsetMode
{
    /// <summary>Each selected face is inset independently within itself.</summary>
    PerFace = 1,
    /// <summary>One continuous frame shared by the whole selection.</summary>
    Shared = 0,
}

/// <summary>How the inset distance is interpreted.</summary>
public enum InsetMeasure
{
    /// <summary>Distance is a 0..1 fraction of each face's size.</summary>
    Fraction = 0,
    /// <summary>Distance is a world-space distance from the face border.</summary>
    Distance = 1,
}
