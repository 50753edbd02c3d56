/*
 * Holds an RGBA colour as four byte fields in declaration order, each channel 0..255; equality and
 * hashing use all four channels.
 */
using System.Runtime.InteropServices;

namespace Alvavel.Vector;

/// <summary>
/// A colour with one byte a channel, alpha straight (not premultiplied).
/// </summary>
[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct Color32 : IEquatable<Color32>
{
    public byte R;
    public byte G;
    public byte B;
    public byte A;

    public Color32(byte r, byte g, byte b, byte a)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    /// <summary>
    /// Every channel must match exactly for two colours to be equal; Equals and != both route
    /// through this operator.
    /// </summary>
    public static bool operator ==(Color32 a, Color32 b) => a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;

    public static bool operator !=(Color32 a, Color32 b) => !(a == b);

    public bool Equals(Color32 other) => this == other;

    public override bool Equals(object? obj) => obj is Color32 other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(R, G, B, A);
}
