using Alvavel.Quill;
using Alvavel.Scribe;
using Alvavel.Vector;
using Xunit;

namespace AlvavelUi.Tests;

public class QuillScribeTests
{
    private const string Sans = "/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf";
    private const string DejaVu = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    /// <summary>Records what the canvas hands a renderer, without any GPU.</summary>
    private sealed class RecordingRenderer : ICanvasRenderer
    {
        public readonly List<(object Texture, IntRect Bounds, byte[] Data)> Uploads = new();
        public int Created;

        public object CreateTexture(uint width, uint height) { Created++; return new Int2((int)width, (int)height); }
        public Int2 GetTextureSize(object texture) => (Int2)texture;
        public void SetTextureData(object texture, IntRect bounds, byte[] data) => Uploads.Add((texture, bounds, data));
        public void RenderCalls(Canvas canvas, IReadOnlyList<DrawCall> drawCalls) { }
    }

    private static Canvas NewCanvas(float scale = 1f)
    {
        var canvas = new Canvas(new RecordingRenderer(), new FontAtlasSettings { AtlasSize = 512 });
        canvas.BeginFrame(200, 100, scale);
        return canvas;
    }

    private static float TriangleArea(Canvas c, int firstIndex, int count)
    {
        float sum = 0;
        for (int i = firstIndex; i < firstIndex + count; i += 3)
        {
            Float2 a = c.VertexBuffer[c.IndexBuffer[i]].Position, b = c.VertexBuffer[c.IndexBuffer[i + 1]].Position, d = c.VertexBuffer[c.IndexBuffer[i + 2]].Position;
            sum += MathF.Abs((b.X - a.X) * (d.Y - a.Y) - (b.Y - a.Y) * (d.X - a.X)) * 0.5f;
        }
        return sum;
    }

    [Fact]
    public void FilledTriangle_GivesInteriorAndAntialiasedFringe()
    {
        Canvas c = NewCanvas();
        c.BeginPath();
        c.MoveTo(10, 10);
        c.LineTo(50, 10);
        c.LineTo(10, 50);
        c.ClosePath();
        c.SetFillColor(new Color32(200, 100, 0, 128));
        c.Fill();

        // One interior triangle and a quad (two triangles) along each of the three edges.
        Assert.Equal(6, c.VertexCount);
        Assert.Equal(3 + 3 * 6, c.IndexCount);
        DrawCall call = Assert.Single(c.DrawCalls);
        Assert.Equal(c.IndexCount, call.ElementCount);
        // Interior vertices are fully covered and half a pixel inside, fringe ones half a pixel outside.
        Vertex inner = c.VertexBuffer[0], outer = c.VertexBuffer[1];
        Assert.Equal(1f, inner.UV.X);
        Assert.Equal(0f, outer.UV.X);
        Assert.True(inner.Position.X > 10 && inner.Position.Y > 10);
        Assert.True(outer.Position.X < 10 && outer.Position.Y < 10);
        // Premultiplied colour, as the renderer's blending expects.
        Assert.Equal(new Color32(100, 50, 0, 128), inner.Color);
        // The interior covers the triangle less the half-pixel inset.
        Assert.InRange(TriangleArea(c, 0, 3), 700f, 800f);
    }

    [Fact]
    public void ConcaveFill_StaysInsideItsOutline()
    {
        // A U shape starting at a reflex corner: a plain fan from there would spill over the notch.
        Canvas c = NewCanvas();
        c.BeginPath();
        c.MoveTo(20, 0);
        c.LineTo(20, 20);
        c.LineTo(40, 20);
        c.LineTo(40, 0);
        c.LineTo(60, 0);
        c.LineTo(60, 40);
        c.LineTo(0, 40);
        c.LineTo(0, 0);
        c.ClosePath();
        c.Fill();

        int interior = c.IndexCount - 8 * 6;
        Assert.Equal((8 - 2) * 3, interior);
        float area = TriangleArea(c, 0, interior);
        Assert.InRange(area, 2000f - 120f, 2000f);
    }

    [Fact]
    public void StrokedLine_HasCoreFringeAndCaps()
    {
        Canvas c = NewCanvas(scale: 2f);
        c.SetStrokeColor(new Color32(74, 202, 255, 255));
        c.SetStrokeWidth(2f);
        c.BeginPath();
        c.MoveTo(10, 20);
        c.LineTo(30, 20);
        c.Stroke();

        // Rows of four (outer, core, core, outer) at both points plus a cap row at each end.
        Assert.Equal(16, c.VertexCount);
        Assert.Equal(3 * 3 * 6, c.IndexCount);
        Assert.Equal(c.IndexCount, Assert.Single(c.DrawCalls).ElementCount);
        // Framebuffer pixels at scale 2: the line is 4 px wide, core ±1.5 px, fringe ±2.5 px.
        Vertex[] row = c.VertexBuffer[4..8];
        Assert.Equal(new[] { 0f, 1f, 1f, 0f }, row.Select(v => v.UV.X));
        Assert.Equal(new[] { 2.5f, 1.5f, 1.5f, 2.5f }, row.Select(v => MathF.Round(MathF.Abs(v.Position.Y - 40f), 3)));
        // Caps reach half a pixel past the ends, fully faded.
        Assert.Equal(19.5f, c.VertexBuffer[0].Position.X, 3);
        Assert.Equal(60.5f, c.VertexBuffer[12].Position.X, 3);
        Assert.All(c.VertexBuffer[12..16], v => Assert.Equal(0f, v.UV.X));

        // A closed circle strokes as a ring without caps.
        c.BeginPath();
        c.Circle(100, 50, 10);
        int before = c.VertexCount;
        c.Stroke();
        int points = (c.VertexCount - before) / 4;
        Assert.Equal(before + points * 4, c.VertexCount);
        Assert.Equal(54 + points * 18, c.IndexCount);
    }

    [Fact]
    public void DrawCalls_BatchByStateAndGiveShaderTransforms()
    {
        Canvas c = NewCanvas(scale: 2f);
        c.IntersectScissor(10, 10, 40, 20);
        c.Rect(0, 0, 100, 100);
        c.Fill();
        c.BeginPath();
        c.RoundedRect(20, 20, 20, 10, 4);
        c.Fill();
        Assert.Single(c.DrawCalls);

        c.Translate(5, 0);
        c.SetLinearBrush(0, 0, 10, 0, new Color32(0, 0, 0, 255), new Color32(255, 255, 255, 255));
        c.Fill();
        Assert.Equal(2, c.DrawCalls.Count);
        DrawCall grad = c.DrawCalls[1];
        Assert.Equal(BrushType.Linear, grad.Brush.Type);

        // Shader form: p' = (dot(mat.xy, p), dot(mat.zw, p)) + pos, p in framebuffer pixels.
        static Float2 Apply(Float4 m, Float2 t, Float2 p) => new(m.X * p.X + m.Y * p.Y + t.X, m.Z * p.X + m.W * p.Y + t.Y);
        Float4 mat = default, smat = default;
        Float2 pos = default, spos = default, ext = default;
        grad.GetBrushTransform(2f, ref mat, ref pos);
        // Canvas point (15, 7) is brush point (10, 7) after the translation.
        Float2 b = Apply(mat, pos, new Float2(30, 14));
        Assert.Equal(10f, b.X, 4);
        Assert.Equal(7f, b.Y, 4);

        grad.GetScissor(2f, ref smat, ref spos, ref ext);
        Assert.Equal(new Float2(40, 20), ext);
        Assert.Equal(new Float2(0, 0), Apply(smat, spos, new Float2(60, 40)));

        c.ResetScissor();
        c.Fill();
        DrawCall none = c.DrawCalls[^1];
        none.GetScissor(2f, ref smat, ref spos, ref ext);
        Assert.True(ext.X < 0 && ext.Y < 0);
    }

    [Fact]
    public void Text_IsMeasuredAndPlacedInTheAtlasAsSdf()
    {
        var renderer = new RecordingRenderer();
        var canvas = new Canvas(renderer, new FontAtlasSettings { AtlasSize = 512 });
        canvas.BeginFrame(200, 100);
        var font = new FontFile(Sans);
        FontEngine engine = canvas.Text.FontEngine;

        Float2 small = engine.MeasureText("Volli", font, 10f), big = engine.MeasureText("Volli", font, 20f);
        Assert.InRange(small.X, 15f, 40f);
        Assert.Equal(small.X * 2f, big.X, 3);
        Assert.Equal(small.Y * 2f, big.Y, 3);
        Assert.True(engine.MeasureText("Vo", font, 20f).X < engine.MeasureText("V", font, 20f).X + engine.MeasureText("o", font, 20f).X);

        float width = canvas.DrawText("A A", 10, 5, font, 24f, new Color32(255, 255, 255, 255));
        Assert.Equal(engine.MeasureText("A A", font, 24f).X, width, 3);
        // The space has no bitmap; both As share one glyph in the atlas.
        (object atlas, IntRect bounds, byte[] sdf) = Assert.Single(renderer.Uploads);
        Assert.Equal(1, renderer.Created);
        Assert.Equal(new Int2(512, 512), (Int2)atlas);
        Assert.Equal(bounds.Size.X * bounds.Size.Y, sdf.Length);
        Assert.Equal(0, sdf[0]);
        Assert.Contains(sdf, v => v > 200);
        Assert.Contains(sdf, v => v is > 110 and < 145);

        DrawCall call = Assert.Single(canvas.DrawCalls);
        Assert.Same(atlas, call.FontAtlas);
        Assert.Equal(8, canvas.VertexCount);
        Vertex first = canvas.VertexBuffer[0], third = canvas.VertexBuffer[2];
        // Atlas UVs offset by +2 tell the shader it is text; they span the uploaded rectangle.
        Assert.Equal(2f + bounds.Min.X / 512f, first.UV.X, 5);
        Assert.Equal(2f + (bounds.Min.Y + bounds.Size.Y) / 512f, third.UV.Y, 5);
        // The glyph sits on the baseline below the top of the line.
        Assert.InRange(third.Position.Y, 5f + engine.GetAscent(font, 24f), 5f + engine.GetAscent(font, 24f) + 4f);
        Assert.True(canvas.VertexBuffer[4].Position.X > first.Position.X + 10f);

        // A character the font lacks comes from a fallback font.
        float missing = engine.MeasureText("\u2605", font, 20f).X;
        engine.AddFallbackFont(new FontFile(DejaVu));
        Assert.NotEqual(missing, engine.MeasureText("\u2605", font, 20f).X);
    }

    [Fact]
    public void BadFontFiles_Throw()
    {
        string junk = Path.GetTempFileName(), cut = Path.GetTempFileName();
        try
        {
            File.WriteAllText(junk, "not a font at all, just some text");
            File.WriteAllBytes(cut, File.ReadAllBytes(Sans)[..400]);
            Assert.ThrowsAny<Exception>(() => new FontFile(junk));
            Assert.ThrowsAny<Exception>(() => new FontFile(cut));
            Assert.ThrowsAny<Exception>(() => new FontFile(junk + ".missing"));
        }
        finally
        {
            File.Delete(junk);
            File.Delete(cut);
        }
    }
}
