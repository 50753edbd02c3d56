using System.Runtime.InteropServices;

namespace Alvavel.Vector;

/// <summary>
/// Sequential layout keeps X, Y and Z in declaration order as three packed ints.
/// </summary>
[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct Int3
{
    public int X;
    public int Y;
    public int Z;

    public Int3(int x, int y, int z)
    {
        X = x;
        Y = y;
        Z = z;
    }
}
