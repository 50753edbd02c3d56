// Stand-in replacing the maker's Alvavel.Scribe library, which can't be had (see README.md): written from the game's calls.
using StbTrueTypeSharp;
using static StbTrueTypeSharp.StbTrueType;

namespace Alvavel.Scribe;

/// <summary>A TrueType/OpenType font loaded from a file and parsed by StbTrueTypeSharp.</summary>
public sealed class FontFile
{
    internal readonly stbtt_fontinfo Info;
    /// <summary>Ascent and descent (negative) in font units.</summary>
    internal readonly int Ascent, Descent;

    /// <summary>Loads and parses the font; throws when the file is missing or is not a usable font.</summary>
    public unsafe FontFile(string path)
    {
        byte[] data = File.ReadAllBytes(path);
        // stb_truetype does no range checks, so the table directory is checked against the file
        // before it is handed over.
        if (!HasSaneTables(data))
            throw new InvalidDataException($"Not a TrueType/OpenType font: {path}");
        Info = CreateFont(data, 0) ?? throw new InvalidDataException($"Unreadable font: {path}");
        int ascent, descent, lineGap;
        stbtt_GetFontVMetrics(Info, &ascent, &descent, &lineGap);
        Ascent = ascent;
        Descent = descent;
        if (Ascent - Descent <= 0)
            throw new InvalidDataException($"Font has no vertical metrics: {path}");
    }

    /// <summary>Scale from font units to pixels for a font size in pixels per em.</summary>
    internal float ScaleForSize(float fontSize) => stbtt_ScaleForMappingEmToPixels(Info, fontSize);

    internal bool HasGlyph(int codepoint) => stbtt_FindGlyphIndex(Info, codepoint) != 0;

    private static bool HasSaneTables(byte[] d)
    {
        if (d.Length < 12)
            return false;
        uint tag = U32(d, 0);
        if (tag != 0x00010000 && tag != 0x74727565 /* true */ && tag != 0x4F54544F /* OTTO */)
            return false;
        int numTables = (d[4] << 8) | d[5];
        if (numTables == 0 || 12 + numTables * 16 > d.Length)
            return false;
        int required = 0;
        for (int i = 0; i < numTables; i++)
        {
            int rec = 12 + i * 16;
            long offset = U32(d, rec + 8), length = U32(d, rec + 12);
            if (offset + length > d.Length)
                return false;
            switch (U32(d, rec))
            {
                case 0x636D6170: // cmap
                case 0x68656164: // head
                case 0x68686561: // hhea
                case 0x686D7478: // hmtx
                    required++;
                    break;
            }
        }
        return required == 4;
    }

    private static uint U32(byte[] d, int o) => (uint)(d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3]);
}
