// Stand-in for the maker's Alvavel.Quill library (not available): written from the callers in this repo.
namespace Alvavel.Quill;

/// <summary>Settings of the glyph atlas a canvas's font engine packs into.</summary>
public sealed class FontAtlasSettings
{
    /// <summary>Width and height of the square atlas texture, in pixels.</summary>
    public int AtlasSize { get; set; } = 1024;
}
