// Stand-in replacing the maker's Alvavel.Quill library, which can't be had (see README.md): written from the game's calls.
using Alvavel.Scribe;

namespace Alvavel.Quill;

/// <summary>The canvas's text side: the font engine that measures text and owns the glyph atlas.</summary>
public sealed class CanvasText
{
    public FontEngine FontEngine { get; }

    internal CanvasText(FontEngine fontEngine) => FontEngine = fontEngine;
}
