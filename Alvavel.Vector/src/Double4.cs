/*
 * Groups four doubles X, Y, Z, W in declaration order as a plain mutable value with no operations.
 */
using System.Runtime.InteropServices;

namespace Alvavel.Vector;

[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct Double4
{
    public double X;
    public double Y;
    public double Z;
    public double W;

    public Double4(double x, double y, double z, double w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }
}
