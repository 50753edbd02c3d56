// Stand-in replacing the maker's Alvavel.Quill library, which can't be had (see README.md): written from the game's calls.
using Alvavel.Vector;

namespace Alvavel.Quill;

/// <summary>
/// A run of indices drawn with one brush, texture, scissor and font atlas. The transforms are handed
/// out in the form the renderer's shader uses: p' = (dot(mat.xy, p), dot(mat.zw, p)) + pos, where p
/// is a vertex position in framebuffer pixels and <c>scale</c> is the canvas framebuffer scale.
/// </summary>
public sealed class DrawCall
{
    public int ElementCount { get; internal set; }
    public Brush Brush { get; internal set; }
    /// <summary>Image texture sampled over the fill, or null.</summary>
    public object? Texture { get; internal set; }
    /// <summary>The font engine's SDF atlas, or null.</summary>
    public object? FontAtlas { get; internal set; }

    /// <summary>Canvas space to brush space.</summary>
    internal Transform2D BrushInverse;
    /// <summary>Canvas space to texture UV (0..1).</summary>
    internal Transform2D TextureInverse;
    /// <summary>Scissor in canvas space; empty when Max &lt; Min on either axis means none.</summary>
    internal Float4 ScissorBox;

    public void GetBrushTransform(float scale, ref Float4 mat, ref Float2 pos)
        => ToShader(BrushInverse, scale, ref mat, ref pos);

    public void GetTextureTransform(float scale, ref Float4 mat, ref Float2 pos)
        => ToShader(TextureInverse, scale, ref mat, ref pos);

    /// <summary>
    /// Gives the offset of a pixel from the scissor centre (mat, pos) and the half extents (ext), both
    /// in framebuffer pixels; ext is negative when there is no scissor.
    /// </summary>
    public void GetScissor(float scale, ref Float4 mat, ref Float2 pos, ref Float2 ext)
    {
        mat = new Float4(1, 0, 0, 1);
        if (!HasScissor)
        {
            pos = default;
            ext = new Float2(-1, -1);
            return;
        }
        pos = new Float2(-(ScissorBox.X + ScissorBox.Z) * 0.5f * scale, -(ScissorBox.Y + ScissorBox.W) * 0.5f * scale);
        ext = new Float2((ScissorBox.Z - ScissorBox.X) * 0.5f * scale, (ScissorBox.W - ScissorBox.Y) * 0.5f * scale);
    }

    internal bool HasScissor => ScissorBox.Z >= ScissorBox.X && ScissorBox.W >= ScissorBox.Y;

    private static void ToShader(Transform2D inv, float scale, ref Float4 mat, ref Float2 pos)
    {
        // The shader feeds framebuffer pixels; canvas units are pixels divided by the scale.
        mat = new Float4(inv.A / scale, inv.C / scale, inv.B / scale, inv.D / scale);
        pos = new Float2(inv.E, inv.F);
    }

    internal bool SameState(in DrawState s)
        => Brush == s.Brush && BrushInverse == s.BrushInverse && ReferenceEquals(Texture, s.Texture)
           && TextureInverse == s.TextureInverse && ReferenceEquals(FontAtlas, s.FontAtlas)
           && ScissorBox.X == s.ScissorBox.X && ScissorBox.Y == s.ScissorBox.Y
           && ScissorBox.Z == s.ScissorBox.Z && ScissorBox.W == s.ScissorBox.W;
}

/// <summary>The render state one batch of triangles is drawn with.</summary>
internal readonly record struct DrawState(
    Brush Brush, Transform2D BrushInverse, object? Texture, Transform2D TextureInverse, object? FontAtlas, Float4 ScissorBox);
