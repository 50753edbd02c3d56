// Stand-in replacing the maker's Alvavel.Quill library, which can't be had (see README.md): written from the game's calls.
using Alvavel.Scribe;
using Alvavel.Vector;

namespace Alvavel.Quill;

/// <summary>
/// A vector canvas: paths are flattened, filled or stroked into triangles with a one-pixel
/// antialiased fringe and batched into draw calls for an <see cref="ICanvasRenderer"/>. Coordinates
/// are logical pixels with (0,0) at the top-left; vertices are written in framebuffer pixels.
/// </summary>
public sealed class Canvas
{
    private struct State
    {
        public Transform2D Transform;
        public Color32 FillColor, StrokeColor;
        public float StrokeWidth;
        public Brush Brush;
        public Transform2D BrushInverse;
        public object? Texture;
        public Transform2D TextureInverse;
        public Float4 Scissor;
    }

    private sealed class SubPath
    {
        public readonly List<Float2> Points = new();
        public bool Closed;
    }

    private static readonly Float4 NoScissor = new(0, 0, -1, -1);
    private const float MaxMiterSq = 16f;

    private State _state;
    private readonly Stack<State> _stack = new();
    private readonly List<SubPath> _path = new();
    private readonly List<DrawCall> _calls = new();
    private readonly List<PlacedGlyph> _glyphs = new();
    private readonly List<Float2> _offsets = new();
    private Vertex[] _vertices = new Vertex[4096];
    private uint[] _indices = new uint[8192];

    public ICanvasRenderer Renderer { get; }
    public CanvasText Text { get; }
    public float Width { get; private set; }
    public float Height { get; private set; }
    public float FramebufferScale { get; private set; } = 1f;

    public Vertex[] VertexBuffer => _vertices;
    public uint[] IndexBuffer => _indices;
    public int VertexCount { get; private set; }
    public int IndexCount { get; private set; }

    public Canvas(ICanvasRenderer renderer, FontAtlasSettings? settings = null)
    {
        Renderer = renderer;
        Text = new CanvasText(new FontEngine(renderer, (settings ?? new FontAtlasSettings()).AtlasSize));
        ResetState();
    }

    /// <summary>Clears the geometry and state for a new frame of the given logical size.</summary>
    public void BeginFrame(float width, float height, float framebufferScale = 1f)
    {
        Width = width;
        Height = height;
        FramebufferScale = MathF.Max(0.01f, framebufferScale);
        VertexCount = 0;
        IndexCount = 0;
        _calls.Clear();
        _path.Clear();
        _stack.Clear();
        ResetState();
    }

    /// <summary>Hands this frame's buffers and draw calls to the renderer.</summary>
    public void Render() => Renderer.RenderCalls(this, _calls);

    // ---- State --------------------------------------------------------------------------------

    public void Save() => _stack.Push(_state);

    public void Restore()
    {
        if (_stack.Count > 0)
            _state = _stack.Pop();
    }

    public void ResetState()
    {
        _state = new State
        {
            Transform = Transform2D.Identity,
            FillColor = new Color32(255, 255, 255, 255),
            StrokeColor = new Color32(0, 0, 0, 255),
            StrokeWidth = 1f,
            BrushInverse = Transform2D.Identity,
            TextureInverse = Transform2D.Identity,
            Scissor = NoScissor,
        };
    }

    public void Translate(float x, float y) => _state.Transform = _state.Transform.Then(new Transform2D(1, 0, 0, 1, x, y));

    public void Scale(float sx, float sy) => _state.Transform = _state.Transform.Then(new Transform2D(sx, 0, 0, sy, 0, 0));

    public void SetFillColor(Color32 color) => _state.FillColor = color;

    public void SetStrokeColor(Color32 color) => _state.StrokeColor = color;

    public void SetStrokeWidth(float width) => _state.StrokeWidth = width;

    /// <summary>Fills with a gradient from c1 at (x1,y1) to c2 at (x2,y2), instead of the fill colour.</summary>
    public void SetLinearBrush(float x1, float y1, float x2, float y2, Color32 c1, Color32 c2)
        => SetBrush(new Brush(BrushType.Linear, c1, c2, new Float2(x1, y1), new Float2(x2, y2), 0, 0, _state.Brush.BackdropBlur));

    /// <summary>
    /// Fills with a rounded-box gradient (box shadows): <paramref name="inner"/> inside the rounded
    /// rectangle, fading to <paramref name="outer"/> across <paramref name="feather"/> pixels around its edge.
    /// </summary>
    public void SetBoxBrush(float x, float y, float w, float h, float radius, float feather, Color32 inner, Color32 outer)
        => SetBrush(new Brush(BrushType.Box, inner, outer, new Float2(x + w * 0.5f, y + h * 0.5f),
            new Float2(w * 0.5f, h * 0.5f), radius, feather, _state.Brush.BackdropBlur));

    /// <summary>Fills show the renderer's scene blurred by this radius behind the fill colour.</summary>
    public void SetBackdropBlur(float radius) => _state.Brush = _state.Brush with { BackdropBlur = MathF.Max(0f, radius) };

    /// <summary>Back to the plain fill colour: no gradient, no backdrop blur.</summary>
    public void ClearBrush() => _state.Brush = default;

    /// <summary>
    /// Fills sample <paramref name="texture"/> (a renderer handle) stretched over the rectangle, tinted
    /// by the fill colour; null stops.
    /// </summary>
    public void SetTexture(object? texture, float x, float y, float w, float h)
    {
        _state.Texture = texture;
        _state.TextureInverse = _state.Transform.Then(new Transform2D(w, 0, 0, h, x, y)).Inverse();
    }

    /// <summary>Limits drawing to the intersection of the current scissor and this rectangle.</summary>
    public void IntersectScissor(float x, float y, float w, float h)
    {
        Float2 a = _state.Transform.Apply(x, y), b = _state.Transform.Apply(x + w, y + h);
        Float4 box = new(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y));
        Float4 s = _state.Scissor;
        if (s.Z >= s.X && s.W >= s.Y)
        {
            box = new Float4(MathF.Max(box.X, s.X), MathF.Max(box.Y, s.Y), MathF.Min(box.Z, s.Z), MathF.Min(box.W, s.W));
            box.Z = MathF.Max(box.Z, box.X);
            box.W = MathF.Max(box.W, box.Y);
        }
        _state.Scissor = box;
    }

    // ---- Path ---------------------------------------------------------------------------------

    public void BeginPath() => _path.Clear();

    public void MoveTo(float x, float y)
    {
        var sub = new SubPath();
        sub.Points.Add(_state.Transform.Apply(x, y));
        _path.Add(sub);
    }

    public void LineTo(float x, float y)
    {
        if (_path.Count == 0 || _path[^1].Closed)
            MoveTo(x, y);
        else
            _path[^1].Points.Add(_state.Transform.Apply(x, y));
    }

    public void ClosePath()
    {
        if (_path.Count > 0)
            _path[^1].Closed = true;
    }

    public void Rect(float x, float y, float w, float h)
    {
        MoveTo(x, y);
        LineTo(x + w, y);
        LineTo(x + w, y + h);
        LineTo(x, y + h);
        ClosePath();
    }

    public void RoundedRect(float x, float y, float w, float h, float radius)
        => RoundedRect(x, y, w, h, radius, radius, radius, radius);

    /// <summary>A rectangle with its own radius at each corner, each clamped to half the shorter side.</summary>
    public void RoundedRect(float x, float y, float w, float h, float topLeft, float topRight, float bottomRight, float bottomLeft)
    {
        float max = MathF.Max(0f, MathF.Min(w, h) * 0.5f);
        var sub = new SubPath { Closed = true };
        _path.Add(sub);
        Corner(sub, x, y, 1, 1, Math.Clamp(topLeft, 0f, max), MathF.PI);
        Corner(sub, x + w, y, -1, 1, Math.Clamp(topRight, 0f, max), MathF.PI * 1.5f);
        Corner(sub, x + w, y + h, -1, -1, Math.Clamp(bottomRight, 0f, max), 0f);
        Corner(sub, x, y + h, 1, -1, Math.Clamp(bottomLeft, 0f, max), MathF.PI * 0.5f);
    }

    public void Circle(float cx, float cy, float radius) => Ellipse(cx, cy, radius, radius);

    public void Ellipse(float cx, float cy, float rx, float ry)
    {
        int n = Segments(MathF.Max(rx, ry), 1f);
        var sub = new SubPath { Closed = true };
        for (int i = 0; i < n; i++)
        {
            float a = i * MathF.Tau / n;
            sub.Points.Add(_state.Transform.Apply(cx + MathF.Cos(a) * rx, cy + MathF.Sin(a) * ry));
        }
        _path.Add(sub);
    }

    private void Corner(SubPath sub, float px, float py, int sx, int sy, float r, float startAngle)
    {
        if (r <= 0f)
        {
            sub.Points.Add(_state.Transform.Apply(px, py));
            return;
        }
        float cx = px + sx * r, cy = py + sy * r;
        int n = Segments(r, 0.25f);
        for (int i = 0; i <= n; i++)
        {
            float a = startAngle + i * (MathF.PI * 0.5f) / n;
            sub.Points.Add(_state.Transform.Apply(cx + MathF.Cos(a) * r, cy + MathF.Sin(a) * r));
        }
    }

    /// <summary>Segments for an arc of the given fraction of a turn, finer for bigger on-screen radii.</summary>
    private int Segments(float radius, float turn)
    {
        float px = MathF.Abs(radius) * TransformScale() * FramebufferScale;
        return Math.Max(2, (int)MathF.Ceiling(Math.Clamp(MathF.Sqrt(px) * 6f, 12f, 96f) * turn));
    }

    private float TransformScale()
    {
        Transform2D t = _state.Transform;
        return MathF.Sqrt(MathF.Abs(t.A * t.D - t.B * t.C));
    }

    // ---- Fill and stroke ----------------------------------------------------------------------

    /// <summary>Fills every closed or open sub-path of the current path with the fill paint.</summary>
    public void Fill()
    {
        Color32 color = Premultiply(_state.Brush.Type == BrushType.None ? _state.FillColor : new Color32(255, 255, 255, 255), 1f);
        var draw = new DrawState(_state.Brush, _state.BrushInverse, _state.Texture, _state.TextureInverse,
            Text.FontEngine.AtlasTexture, _state.Scissor);
        float half = 0.5f / FramebufferScale;
        foreach (SubPath sub in _path)
        {
            List<Float2> pts = Cleaned(sub.Points, true);
            int n = pts.Count;
            if (n < 3)
                continue;
            float area = SignedArea(pts);
            if (MathF.Abs(area) < 1e-6f)
                continue;
            ComputeOffsets(pts, true, area > 0 ? 1f : -1f);

            EnsureCapacity(n * 2, (n - 2) * 3 + n * 6);
            int inner = VertexCount;
            for (int i = 0; i < n; i++)
            {
                AddVertex(pts[i] - _offsets[i] * half, 1f, color);
                AddVertex(pts[i] + _offsets[i] * half, 0f, color);
            }
            int start = IndexCount;
            Triangulate(pts, area, inner);
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                AddQuad(inner + i * 2, inner + i * 2 + 1, inner + j * 2 + 1, inner + j * 2);
            }
            Commit(draw, IndexCount - start);
        }
    }

    /// <summary>Strokes every sub-path of the current path with the stroke colour and width (butt caps, miter joins).</summary>
    public void Stroke()
    {
        float aa = 1f / FramebufferScale;
        float width = _state.StrokeWidth * TransformScale();
        float alpha = 1f;
        if (width < aa)
        {
            // Hairlines are drawn one pixel wide and faded by their true width.
            alpha *= MathF.Max(0f, width / aa);
            width = aa;
        }
        Color32 color = Premultiply(_state.StrokeColor, alpha);
        var draw = new DrawState(default, Transform2D.Identity, null, Transform2D.Identity,
            Text.FontEngine.AtlasTexture, _state.Scissor);
        float core = width * 0.5f - aa * 0.5f, outer = width * 0.5f + aa * 0.5f;

        foreach (SubPath sub in _path)
        {
            bool closed = sub.Closed && sub.Points.Count >= 3;
            List<Float2> pts = Cleaned(sub.Points, closed);
            int n = pts.Count;
            if (n < 2)
                continue;
            ComputeOffsets(pts, closed, 1f);

            int rows = closed ? n : n + 2;
            EnsureCapacity(rows * 4, rows * 18);
            int first = VertexCount;
            int start = IndexCount;
            if (!closed)
                AddRow(pts[0] - Direction(pts[0], pts[1]) * (aa * 0.5f), _offsets[0], core, outer, 0f, color);
            for (int i = 0; i < n; i++)
                AddRow(pts[i], _offsets[i], core, outer, 1f, color);
            if (!closed)
                AddRow(pts[n - 1] + Direction(pts[n - 2], pts[n - 1]) * (aa * 0.5f), _offsets[n - 1], core, outer, 0f, color);

            int links = closed ? rows : rows - 1;
            for (int r = 0; r < links; r++)
            {
                int a = first + r * 4, b = first + (r + 1) % rows * 4;
                AddQuad(a, a + 1, b + 1, b);
                AddQuad(a + 1, a + 2, b + 2, b + 1);
                AddQuad(a + 2, a + 3, b + 3, b + 2);
            }
            Commit(draw, IndexCount - start);
        }
    }

    // ---- Text ---------------------------------------------------------------------------------

    /// <summary>
    /// Draws a single line of text with the top of its line box at (x, y), at a size in pixels per em,
    /// and returns its advance width. Missing characters come from the font engine's fallback fonts.
    /// </summary>
    public float DrawText(string text, float x, float y, FontFile font, float fontSize, Color32 color, float letterSpacing = 0f)
    {
        _glyphs.Clear();
        float width = Text.FontEngine.Layout(text, font, fontSize, letterSpacing, _glyphs);
        if (_glyphs.Count == 0)
            return width;
        Color32 c = Premultiply(color, 1f);
        var draw = new DrawState(default, Transform2D.Identity, null, Transform2D.Identity,
            Text.FontEngine.AtlasTexture, _state.Scissor);
        EnsureCapacity(_glyphs.Count * 4, _glyphs.Count * 6);
        int start = IndexCount;
        foreach (PlacedGlyph g in _glyphs)
        {
            int v = VertexCount;
            AddTextVertex(x + g.X0, y + g.Y0, g.U0, g.V0, c);
            AddTextVertex(x + g.X1, y + g.Y0, g.U1, g.V0, c);
            AddTextVertex(x + g.X1, y + g.Y1, g.U1, g.V1, c);
            AddTextVertex(x + g.X0, y + g.Y1, g.U0, g.V1, c);
            AddQuad(v, v + 1, v + 2, v + 3);
        }
        Commit(draw, IndexCount - start);
        return width;
    }

    // ---- Geometry helpers ---------------------------------------------------------------------

    private void SetBrush(Brush brush)
    {
        _state.Brush = brush;
        _state.BrushInverse = _state.Transform.Inverse();
    }

    private static List<Float2> Cleaned(List<Float2> src, bool closed)
    {
        var pts = new List<Float2>(src.Count);
        foreach (Float2 p in src)
        {
            if (pts.Count == 0 || Float2.LengthSquared(p - pts[^1]) > 1e-8f)
                pts.Add(p);
        }
        if (closed && pts.Count > 1 && Float2.LengthSquared(pts[0] - pts[^1]) <= 1e-8f)
            pts.RemoveAt(pts.Count - 1);
        return pts;
    }

    private static float SignedArea(List<Float2> pts)
    {
        float a = 0f;
        for (int i = 0, n = pts.Count; i < n; i++)
        {
            Float2 p = pts[i], q = pts[(i + 1) % n];
            a += p.X * q.Y - q.X * p.Y;
        }
        return a * 0.5f;
    }

    private static Float2 Direction(Float2 from, Float2 to)
    {
        Float2 d = to - from;
        float len = Float2.Length(d);
        return len > 0f ? d / len : new Float2(1, 0);
    }

    /// <summary>
    /// Per point, the offset that moves both adjacent edges one unit along their normal (a miter,
    /// limited for sharp corners). The normal is (dy, -dx) times <paramref name="side"/>, which points
    /// outwards for a polygon of positive signed area when side is 1.
    /// </summary>
    private void ComputeOffsets(List<Float2> pts, bool closed, float side)
    {
        _offsets.Clear();
        int n = pts.Count;
        for (int i = 0; i < n; i++)
        {
            bool hasPrev = closed || i > 0, hasNext = closed || i < n - 1;
            Float2 n0 = hasPrev ? Normal(pts[(i - 1 + n) % n], pts[i], side) : default;
            Float2 n1 = hasNext ? Normal(pts[i], pts[(i + 1) % n], side) : default;
            if (!hasPrev) n0 = n1;
            if (!hasNext) n1 = n0;
            Float2 m = (n0 + n1) * 0.5f;
            float len2 = Float2.LengthSquared(m);
            if (len2 > 1e-6f)
                m /= len2;
            else
                m = n1;
            if (Float2.LengthSquared(m) > MaxMiterSq)
                m = m / Float2.Length(m) * MathF.Sqrt(MaxMiterSq);
            _offsets.Add(m);
        }
    }

    private static Float2 Normal(Float2 a, Float2 b, float side)
    {
        Float2 d = Direction(a, b);
        return new Float2(d.Y, -d.X) * side;
    }

    /// <summary>Triangulates the polygon's inner ring (a fan when convex, else ear clipping).</summary>
    private void Triangulate(List<Float2> pts, float area, int firstVertex)
    {
        int n = pts.Count;
        float sign = area > 0 ? 1f : -1f;
        bool convex = true;
        for (int i = 0; i < n && convex; i++)
            convex = Cross(pts[i], pts[(i + 1) % n], pts[(i + 2) % n]) * sign >= -1e-6f;
        if (convex)
        {
            for (int i = 1; i < n - 1; i++)
                AddTriangle(firstVertex, firstVertex + i * 2, firstVertex + (i + 1) * 2);
            return;
        }

        var idx = new List<int>(n);
        for (int i = 0; i < n; i++)
            idx.Add(i);
        int guard = n * n;
        while (idx.Count > 3 && guard-- > 0)
        {
            bool clipped = false;
            for (int k = 0; k < idx.Count; k++)
            {
                int ia = idx[(k - 1 + idx.Count) % idx.Count], ib = idx[k], ic = idx[(k + 1) % idx.Count];
                if (Cross(pts[ia], pts[ib], pts[ic]) * sign <= 1e-9f)
                    continue;
                bool empty = true;
                foreach (int o in idx)
                {
                    if (o != ia && o != ib && o != ic && InTriangle(pts[o], pts[ia], pts[ib], pts[ic], sign))
                    {
                        empty = false;
                        break;
                    }
                }
                if (!empty)
                    continue;
                AddTriangle(firstVertex + ia * 2, firstVertex + ib * 2, firstVertex + ic * 2);
                idx.RemoveAt(k);
                clipped = true;
                break;
            }
            if (!clipped)
                break;
        }
        // Whatever is left (a self-intersecting remainder) is closed with a fan.
        for (int i = 1; i < idx.Count - 1; i++)
            AddTriangle(firstVertex + idx[0] * 2, firstVertex + idx[i] * 2, firstVertex + idx[i + 1] * 2);
    }

    private static float Cross(Float2 a, Float2 b, Float2 c) => (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);

    private static bool InTriangle(Float2 p, Float2 a, Float2 b, Float2 c, float sign)
        => Cross(a, b, p) * sign >= 0 && Cross(b, c, p) * sign >= 0 && Cross(c, a, p) * sign >= 0;

    // ---- Buffers ------------------------------------------------------------------------------

    private void AddRow(Float2 p, Float2 offset, float core, float outer, float coreAa, Color32 color)
    {
        AddVertex(p + offset * outer, 0f, color);
        AddVertex(p + offset * core, coreAa, color);
        AddVertex(p - offset * core, coreAa, color);
        AddVertex(p - offset * outer, 0f, color);
    }

    private void AddVertex(Float2 p, float aa, Color32 color)
        => _vertices[VertexCount++] = new Vertex(p * FramebufferScale, new Float2(aa, aa), color);

    private void AddTextVertex(float x, float y, float u, float v, Color32 color)
        => _vertices[VertexCount++] = new Vertex(_state.Transform.Apply(x, y) * FramebufferScale, new Float2(u + 2f, v + 2f), color);

    private void AddTriangle(int a, int b, int c)
    {
        _indices[IndexCount++] = (uint)a;
        _indices[IndexCount++] = (uint)b;
        _indices[IndexCount++] = (uint)c;
    }

    private void AddQuad(int a, int b, int c, int d)
    {
        AddTriangle(a, b, c);
        AddTriangle(a, c, d);
    }

    private void EnsureCapacity(int vertices, int indices)
    {
        if (VertexCount + vertices > _vertices.Length)
            Array.Resize(ref _vertices, Math.Max(VertexCount + vertices, _vertices.Length * 2));
        if (IndexCount + indices > _indices.Length)
            Array.Resize(ref _indices, Math.Max(IndexCount + indices, _indices.Length * 2));
    }

    /// <summary>Adds the last <paramref name="elements"/> indices to the open draw call, or opens one.</summary>
    private void Commit(in DrawState state, int elements)
    {
        if (elements <= 0)
            return;
        if (_calls.Count > 0 && _calls[^1].SameState(state))
        {
            _calls[^1].ElementCount += elements;
            return;
        }
        _calls.Add(new DrawCall
        {
            ElementCount = elements,
            Brush = state.Brush,
            BrushInverse = state.BrushInverse,
            Texture = state.Texture,
            TextureInverse = state.TextureInverse,
            FontAtlas = state.FontAtlas,
            ScissorBox = state.ScissorBox,
        });
    }

    private static Color32 Premultiply(Color32 c, float alpha)
    {
        float a = c.A / 255f * alpha;
        return new Color32((byte)(c.R * a + 0.5f), (byte)(c.G * a + 0.5f), (byte)(c.B * a + 0.5f), (byte)(a * 255f + 0.5f));
    }
}
