// Stand-in replacing the maker's Alvavel.Quill library, which can't be had (see README.md): written from the game's calls.
using Alvavel.Vector;

namespace Alvavel.Quill;

/// <summary>Brush kinds, numbered as the renderer's shader reads uBrushType.</summary>
public enum BrushType
{
    None = 0,
    Linear = 1,
    Radial = 2,
    Box = 3,
}

/// <summary>
/// Paint of one draw call. Colours are straight (the renderer premultiplies them); points are in the
/// brush's own space, which DrawCall.GetBrushTransform maps framebuffer pixels into.
/// Linear: Point1 to Point2. Box: Point1 centre, Point2 half extents, CornerRadii, Feather.
/// BackdropBlur is the frosted-glass radius in pixels (0 = none).
/// </summary>
public record struct Brush(
    BrushType Type,
    Color32 Color1,
    Color32 Color2,
    Float2 Point1,
    Float2 Point2,
    float CornerRadii,
    float Feather,
    float BackdropBlur);
