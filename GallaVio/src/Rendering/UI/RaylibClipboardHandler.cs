using Alvavel.PaperUI;
using Raylib_cs;

namespace GallaVio.Rendering.UI;

/// <summary>
/// Bridges Paper's clipboard interface to raylib's string clipboard so text
/// copy / cut / paste works against the OS clipboard.
/// </summary>
internal sealed class RaylibClipboardHandler : IClipboardHandler
{
    /// <summary>
    /// Raylib can hand back null when the clipboard holds no text, so null is mapped to an empty
    /// string for Paper.
    /// </summary>
    public string GetClipboardText() => Raylib.GetClipboardText_() ?? string.Empty;
    public void SetClipboardText(string text) => Raylib.SetClipboardText(text);
}
