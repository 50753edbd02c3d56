// Stand-in replacing the maker's Alvavel.Quill library, which can't be had (see README.md): written from the game's calls.
using System.Runtime.InteropServices;
using Alvavel.Vector;

namespace Alvavel.Quill;

/// <summary>
/// One canvas vertex as PaperRaylibRenderer binds it: position in framebuffer pixels (float2), UV
/// (float2) and premultiplied colour (4 normalised bytes). UV.X is the edge antialias factor for
/// shapes; text glyphs carry their atlas UV offset by (+2, +2).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct Vertex
{
    public Float2 Position;
    public Float2 UV;
    public Color32 Color;

    public Vertex(Float2 position, Float2 uv, Color32 color)
    {
        Position = position;
        UV = uv;
        Color = color;
    }
}
