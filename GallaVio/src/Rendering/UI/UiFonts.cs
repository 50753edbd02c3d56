using System.Numerics;
using Raylib_cs;

namespace GallaVio.Rendering.UI;

/// <summary>
/// Raylib fonts, regular and bold, for text drawn straight onto the screen over the 3D scene:
/// popups, name tags and callout bubbles. The fonts come from the same folder and candidates as
/// <see cref="PaperUiHost"/>; when none loads, raylib's default font is used, so a missing font
/// never stops the start.
/// </summary>
public sealed class UiFonts : IDisposable
{
    /// <summary>
    /// Glyphs are rasterised once at this size and scaled at draw time; 64 px keeps the 28 px
    /// popups sharp when scaled down with bilinear filtering.
    /// </summary>
    private const int BaseFontSize = 64;

    private readonly Font _regular;
    private readonly Font _bold;
    private readonly bool _regularLoaded;
    private readonly bool _boldLoaded;

    public UiFonts()
    {
        _regularLoaded = TryLoadSystemFont(out _regular, "segoeui.ttf", "seguisb.ttf", "arial.ttf", "calibri.ttf");
        if (!_regularLoaded)
            _regular = Raylib.GetFontDefault();

        // Bold falls back to the regular font, so both always hold a usable font.
        _boldLoaded = TryLoadSystemFont(out _bold, "segoeuib.ttf", "arialbd.ttf", "calibrib.ttf", "bahnschrift.ttf");
        if (!_boldLoaded)
            _bold = _regular;
    }

    public Vector2 Measure(string text, float size, bool bold = false, float spacing = 0f)
    {
        if (string.IsNullOrEmpty(text)) return Vector2.Zero;
        return Raylib.MeasureTextEx(bold ? _bold : _regular, text, size, spacing);
    }

    /// <summary>
    /// Draws the text with its centre at (x, y). The shadow sits a little below and right of the
    /// text and fades with the text colour's alpha.
    /// </summary>
    public void DrawCentered(string text, float x, float y, float size, Color color, bool bold = false, bool shadow = false, float spacing = 0f)
    {
        if (string.IsNullOrEmpty(text)) return;

        Font font = bold ? _bold : _regular;
        Vector2 sz = Raylib.MeasureTextEx(font, text, size, spacing);
        // Rounded to whole pixels so scaled glyphs don't blur across pixel edges.
        var pos = new Vector2(MathF.Round(x - sz.X * 0.5f), MathF.Round(y - sz.Y * 0.5f));

        if (shadow)
        {
            float off = MathF.Max(1f, size * 0.06f);
            var shadowCol = new Color(8, 12, 22, (int)(color.A * 0.7f));
            Raylib.DrawTextEx(font, text, pos + new Vector2(off, off), size, spacing, shadowCol);
        }
        Raylib.DrawTextEx(font, text, pos, size, spacing, color);
    }

    /// <summary>Draws the text centred in the rectangle.</summary>
    public void DrawInRect(Rectangle rect, string text, float size, Color color, bool bold = false, bool shadow = false, float spacing = 0f)
    {
        DrawCentered(text, rect.X + rect.Width * 0.5f, rect.Y + rect.Height * 0.5f, size, color, bold, shadow, spacing);
    }

    /// <summary>
    /// Looks only in the Windows Fonts folder, as PaperUiHost does (on Linux that is the relative
    /// Fonts/ folder). A candidate that is missing or that raylib can't read is skipped.
    /// </summary>
    private static bool TryLoadSystemFont(out Font font, params string[] candidates)
    {
        string fontsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
        // Latin-1 covers the names and texts the overlays show; raylib draws '?' for anything else.
        int[] codepoints = new int[95 + 96];
        for (int i = 0; i < 95; i++) codepoints[i] = 32 + i;
        for (int i = 0; i < 96; i++) codepoints[95 + i] = 160 + i;

        uint defaultTexId = Raylib.GetFontDefault().Texture.Id;
        foreach (string cand in candidates)
        {
            string full = Path.Combine(fontsDir, cand);
            if (!File.Exists(full)) continue;

            Font loaded = Raylib.LoadFontEx(full, BaseFontSize, codepoints, codepoints.Length);
            // Raylib hands back its default font when a file can't be read.
            if (!Raylib.IsFontValid(loaded) || loaded.Texture.Id == defaultTexId) continue;

            Raylib.SetTextureFilter(loaded.Texture, TextureFilter.Bilinear);
            font = loaded;
            return true;
        }
        font = default;
        return false;
    }

    public void Dispose()
    {
        // The default font belongs to raylib and is never unloaded here.
        if (_boldLoaded) Raylib.UnloadFont(_bold);
        if (_regularLoaded) Raylib.UnloadFont(_regular);
    }
}
