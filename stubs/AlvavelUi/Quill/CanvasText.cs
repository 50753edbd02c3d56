// Stand-in for the maker's Alvavel.Quill library (not available): written from the callers in this repo.
using Alvavel.Scribe;

namespace Alvavel.Quill;

/// <summary>The canvas's text side: the font engine that measures text and owns the glyph atlas.</summary>
public sealed class CanvasText
{
    public FontEngine FontEngine { get; }

    internal CanvasText(FontEngine fontEngine) => FontEngine = fontEngine;
}
