using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using Alvavel.Vector.Geometry;

namespace Alvavel.Vector.Spatial;

/// <summary>Quality vs. build-time trade-off for BVH construction.</summary>
public enum BvhBuildQuality
{
    /// <summary>Fastest build, lowest trace quality.</summary>
    Fast = 0,
    /// <summary>Balance between build time and trace quality.</summary>
    Balanced = 1,
    /// <summary>Best trace quality, slowest build.</summary>
    High = 2,
}
