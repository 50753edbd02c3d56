using System.Runtime.InteropServices;

namespace Alvavel.Vector;

/// <summary>
/// Sequential layout keeps X, Y, Z and W in declaration order as four packed ints.
/// </summary>
[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct Int4
{
    public int X;
    public int Y;
    public int Z;
    public int W;

    public Int4(int x, int y, int z, int w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }
}
