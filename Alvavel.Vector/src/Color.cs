/*
 * Holds an RGBA colour as four float fields in declaration order; equality and hashing use all
 * four channels, compared exactly.
 */
using System.Runtime.InteropServices;

namespace Alvavel.Vector;

/// <summary>
/// A colour with float channels, each 0..1, alpha straight (not premultiplied).
/// </summary>
[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    /// <summary>
    /// Stores the channels as given; nothing clamps them, so 1.5 or -0.2 stay as they are.
    /// </summary>
    public Color(float r, float g, float b, float a)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    /// <summary>Converts 0..255 channels, so 255 becomes 1 and 0 stays 0.</summary>
    public static Color FromBytes(byte r, byte g, byte b, byte a = 255) => new(r / 255f, g / 255f, b / 255f, a / 255f);

    /// <summary>
    /// No tolerance: a NaN channel makes a colour unequal to itself, and Equals follows this
    /// operator.
    /// </summary>
    public static bool operator ==(Color a, Color b) => a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;

    public static bool operator !=(Color a, Color b) => !(a == b);

    public bool Equals(Color other) => this == other;

    public override bool Equals(object? obj) => obj is Color other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(R, G, B, A);
}
