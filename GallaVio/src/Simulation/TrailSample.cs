/*
 * A value entry for a trail, pairing a world position with an intensity and an age.
 */
using System.Numerics;

namespace GallaVio.Simulation;

public struct TrailSample
{
    public Vector3 Position;
    public float Intensity;
    public float Age;
}
