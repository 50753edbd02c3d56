/*
 * Groups four floats X, Y, Z, W in declaration order as a plain mutable value with no operations
 * or equality.
 */
using System.Runtime.InteropServices;

namespace Alvavel.Vector;

[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct Float4
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    public Float4(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }
}
