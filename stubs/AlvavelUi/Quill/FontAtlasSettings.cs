// Stand-in replacing the maker's Alvavel.Quill library, which can't be had (see README.md): written from the game's calls.
namespace Alvavel.Quill;

/// <summary>Settings of the glyph atlas a canvas's font engine packs into.</summary>
public sealed class FontAtlasSettings
{
    /// <summary>Width and height of the square atlas texture, in pixels.</summary>
    public int AtlasSize { get; set; } = 1024;
}
