// Stand-in replacing the maker's Alvavel.Scribe library, which can't be had (see README.md): written from the game's calls.
using Alvavel.Quill;
using Alvavel.Vector;
using static StbTrueTypeSharp.StbTrueType;

namespace Alvavel.Scribe;

/// <summary>
/// Measures text and rasterises glyphs as single-channel signed distance fields into one square atlas
/// texture, uploaded through the canvas renderer. A texel holds 0.5 on the outline and changes by
/// 1/DistanceRange per atlas pixel (higher inside).
/// </summary>
public sealed class FontEngine
{
    /// <summary>Em size, in atlas pixels, that glyphs are rasterised at.</summary>
    internal const float BaseSize = 32f;
    private const int Gap = 1;

    private readonly ICanvasRenderer _renderer;
    private readonly List<FontFile> _fallbacks = new();
    private readonly Dictionary<(FontFile, int), AtlasGlyph> _glyphs = new();
    private int _penX = Gap, _penY = Gap, _shelfHeight;

    /// <summary>Distance, in atlas pixels, that the SDF spans from 0 to 1.</summary>
    public float DistanceRange { get; } = 4f;
    public int AtlasSize { get; }
    /// <summary>The renderer's atlas texture, created with the first glyph.</summary>
    public object? AtlasTexture { get; private set; }

    public FontEngine(ICanvasRenderer renderer, int atlasSize)
    {
        _renderer = renderer;
        AtlasSize = Math.Max(64, atlasSize);
    }

    /// <summary>Fonts tried in order for characters that the requested font lacks.</summary>
    public void AddFallbackFont(FontFile font)
    {
        if (!_fallbacks.Contains(font))
            _fallbacks.Add(font);
    }

    /// <summary>Width of a single line and its height (ascent to descent) at a size in pixels per em.</summary>
    public Float2 MeasureText(string text, FontFile font, float fontSize, float letterSpacing = 0f)
        => new(Layout(text, font, fontSize, letterSpacing, null), GetLineHeight(font, fontSize));

    public float GetLineHeight(FontFile font, float fontSize) => (font.Ascent - font.Descent) * font.ScaleForSize(fontSize);

    /// <summary>Distance from the top of the line to the baseline.</summary>
    private float GetAscent(FontFile font, float fontSize) => font.Ascent * font.ScaleForSize(fontSize);

    /// <summary>
    /// Walks a single line from the pen at x 0 with the top of the line at y 0 and returns its advance
    /// width. With <paramref name="placed"/> set, each visible glyph is rasterised if new and its quad
    /// and atlas UVs are added.
    /// </summary>
    internal unsafe float Layout(string text, FontFile font, float fontSize, float letterSpacing, List<PlacedGlyph>? placed)
    {
        float x = 0f;
        float baseline = GetAscent(font, fontSize);
        FontFile? prevFont = null;
        int prev = 0;
        for (int i = 0; i < text.Length; i++)
        {
            int cp = text[i];
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                cp = char.ConvertToUtf32(text[i], text[++i]);
            if (cp == '\n' || cp == '\r')
                continue;

            FontFile f = PickFont(font, cp);
            float scale = f.ScaleForSize(fontSize);
            if (prevFont == f)
                x += stbtt_GetCodepointKernAdvance(f.Info, prev, cp) * scale;

            if (placed != null)
            {
                AtlasGlyph g = GetGlyph(f, cp);
                if (g.W > 0)
                {
                    float k = fontSize / BaseSize, inv = 1f / AtlasSize;
                    float x0 = x + g.OffsetX * k, y0 = baseline + g.OffsetY * k;
                    placed.Add(new PlacedGlyph(x0, y0, x0 + g.W * k, y0 + g.H * k,
                        g.X * inv, g.Y * inv, (g.X + g.W) * inv, (g.Y + g.H) * inv));
                }
            }

            int advance, lsb;
            stbtt_GetCodepointHMetrics(f.Info, cp, &advance, &lsb);
            x += advance * scale + letterSpacing;
            prevFont = f;
            prev = cp;
        }
        return text.Length > 0 ? x - letterSpacing : 0f;
    }

    private FontFile PickFont(FontFile font, int cp)
    {
        if (font.HasGlyph(cp))
            return font;
        foreach (FontFile f in _fallbacks)
        {
            if (f.HasGlyph(cp))
                return f;
        }
        return font;
    }

    private unsafe AtlasGlyph GetGlyph(FontFile font, int cp)
    {
        if (_glyphs.TryGetValue((font, cp), out AtlasGlyph glyph))
            return glyph;

        int padding = (int)MathF.Ceiling(DistanceRange * 0.5f) + 1;
        int w, h, xoff, yoff;
        byte* sdf = stbtt_GetCodepointSDF(font.Info, font.ScaleForSize(BaseSize), cp, padding, 128,
            255f / DistanceRange, &w, &h, &xoff, &yoff);
        if (sdf == null || w <= 0 || h <= 0)
        {
            if (sdf != null)
                stbtt_FreeSDF(sdf, null);
            glyph = default;
        }
        else
        {
            var pixels = new byte[w * h];
            new ReadOnlySpan<byte>(sdf, pixels.Length).CopyTo(pixels);
            stbtt_FreeSDF(sdf, null);
            if (!Reserve(w, h, out int ax, out int ay))
            {
                // The atlas is full: start it over; glyphs are rasterised again as they are used.
                _glyphs.Clear();
                _penX = _penY = Gap;
                _shelfHeight = 0;
                Reserve(w, h, out ax, out ay);
            }
            AtlasTexture ??= _renderer.CreateTexture((uint)AtlasSize, (uint)AtlasSize);
            _renderer.SetTextureData(AtlasTexture, new IntRect(ax, ay, w, h), pixels);
            glyph = new AtlasGlyph(ax, ay, w, h, xoff, yoff);
        }
        _glyphs[(font, cp)] = glyph;
        return glyph;
    }

    /// <summary>Shelf packing: left to right, a new shelf below when the row is full.</summary>
    private bool Reserve(int w, int h, out int x, out int y)
    {
        if (_penX + w + Gap > AtlasSize)
        {
            _penX = Gap;
            _penY += _shelfHeight + Gap;
            _shelfHeight = 0;
        }
        x = _penX;
        y = _penY;
        if (_penY + h + Gap > AtlasSize || w + 2 * Gap > AtlasSize)
            return false;
        _penX += w + Gap;
        _shelfHeight = Math.Max(_shelfHeight, h);
        return true;
    }
}

/// <summary>A glyph's place in the atlas and its bitmap offset from the pen, in atlas pixels.</summary>
internal readonly record struct AtlasGlyph(int X, int Y, int W, int H, int OffsetX, int OffsetY);

/// <summary>A laid-out glyph quad (line space) and its atlas UVs.</summary>
internal readonly record struct PlacedGlyph(float X0, float Y0, float X1, float Y1, float U0, float V0, float U1, float V1);
