// Stand-in replacing the maker's Alvavel.Quill library, which can't be had (see README.md): written from the game's calls.
using Alvavel.Vector;

namespace Alvavel.Quill;

/// <summary>2D affine transform: x' = A*x + C*y + E, y' = B*x + D*y + F.</summary>
internal readonly record struct Transform2D(float A, float B, float C, float D, float E, float F)
{
    public static readonly Transform2D Identity = new(1, 0, 0, 1, 0, 0);

    public Float2 Apply(float x, float y) => new(A * x + C * y + E, B * x + D * y + F);

    /// <summary>This transform applied after <paramref name="inner"/>.</summary>
    public Transform2D Then(Transform2D inner)
        => new(A * inner.A + C * inner.B, B * inner.A + D * inner.B,
               A * inner.C + C * inner.D, B * inner.C + D * inner.D,
               A * inner.E + C * inner.F + E, B * inner.E + D * inner.F + F);

    public Transform2D Inverse()
    {
        float det = A * D - B * C;
        if (MathF.Abs(det) < 1e-12f)
            return Identity;
        float inv = 1f / det;
        return new(D * inv, -B * inv, -C * inv, A * inv,
                   (C * F - D * E) * inv, (B * E - A * F) * inv);
    }
}
