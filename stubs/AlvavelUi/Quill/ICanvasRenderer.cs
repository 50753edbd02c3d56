// Stand-in replacing the maker's Alvavel.Quill library, which can't be had (see README.md): written from the game's calls.
using Alvavel.Vector;

namespace Alvavel.Quill;

/// <summary>The backend a Canvas draws through (PaperRaylibRenderer in the game).</summary>
public interface ICanvasRenderer
{
    /// <summary>Creates an empty texture and returns the backend's handle for it.</summary>
    object CreateTexture(uint width, uint height);

    Int2 GetTextureSize(object texture);

    /// <summary>Uploads a sub-rectangle: RGBA (4 bytes a pixel) or single channel (1 byte a pixel).</summary>
    void SetTextureData(object texture, IntRect bounds, byte[] data);

    /// <summary>Draws the canvas buffers; each call takes the next ElementCount indices.</summary>
    void RenderCalls(Canvas canvas, IReadOnlyList<DrawCall> drawCalls);
}
