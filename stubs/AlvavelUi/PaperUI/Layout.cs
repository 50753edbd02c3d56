// Stand-in replacing the maker's Alvavel.PaperUI.LayoutEngine library (not available): the layout
// pass. Rows and columns (a Box is a column) place their in-flow children one after another with
// gaps; the root stacks its children on the whole screen; grids fill columns line by line.
// Unset sizes stretch; Auto fits the content (text included); percentages are of the parent's
// content box. Absolute (or SelfDirected) children sit in the parent's box by Left/Top/Right/Bottom.
using Alvavel.PaperUI.LayoutEngine;
using Alvavel.Vector;

namespace Alvavel.PaperUI;

internal sealed class FlowLayout
{
    private static readonly Rect NoClip = new(-1e7f, -1e7f, 2e7f, 2e7f);
    private readonly Func<Element, Float2> _measureText;
    private readonly Dictionary<Element, Float2> _measured = new();

    public FlowLayout(Func<Element, Float2> measureText) => _measureText = measureText;

    public void Run(Element root, float width, float height)
    {
        _measured.Clear();
        root.ClipRect = NoClip;
        Place(root, new Rect(0f, 0f, width, height));
    }

    /// <summary>Size of the element around its content (padding included), fixed pixels kept.</summary>
    public Float2 Measure(Element e)
    {
        if (_measured.TryGetValue(e, out Float2 known))
            return known;
        if (e.Width.Type == UnitType.Pixels && e.Height.Type == UnitType.Pixels)
            return _measured[e] = new Float2(e.Width.Value, e.Height.Value);

        float w = 0f, h = 0f;
        if (e.Text != null || e.TextField != null)
        {
            Float2 t = _measureText(e);
            w = t.X;
            h = t.Y;
        }

        var flow = e.Children.Where(c => !c.IsAbsolute).ToList();
        if (flow.Count > 0)
        {
            switch (e.Kind)
            {
                case ElementKind.Row:
                    foreach (var c in flow)
                    {
                        w += NaturalWidth(c) + c.MarLeft + c.MarRight;
                        h = MathF.Max(h, NaturalHeight(c) + c.MarTop + c.MarBottom);
                    }
                    w += e.Gap * (flow.Count - 1);
                    break;
                case ElementKind.Grid:
                {
                    int cols = Math.Max(1, e.Columns);
                    float cellW = 0f;
                    int lines = (flow.Count + cols - 1) / cols;
                    for (int line = 0; line < lines; line++)
                    {
                        float lineH = 0f;
                        for (int i = line * cols; i < Math.Min(flow.Count, (line + 1) * cols); i++)
                        {
                            cellW = MathF.Max(cellW, NaturalWidth(flow[i]) + flow[i].MarLeft + flow[i].MarRight);
                            lineH = MathF.Max(lineH, NaturalHeight(flow[i]) + flow[i].MarTop + flow[i].MarBottom);
                        }
                        h += lineH;
                    }
                    w = cellW * cols + e.Gap * (cols - 1);
                    h += e.LineGap * (lines - 1);
                    break;
                }
                case ElementKind.Root:
                    foreach (var c in flow)
                    {
                        w = MathF.Max(w, NaturalWidth(c) + c.MarLeft + c.MarRight);
                        h = MathF.Max(h, NaturalHeight(c) + c.MarTop + c.MarBottom);
                    }
                    break;
                default:
                    foreach (var c in flow)
                    {
                        w = MathF.Max(w, NaturalWidth(c) + c.MarLeft + c.MarRight);
                        h += NaturalHeight(c) + c.MarTop + c.MarBottom;
                    }
                    h += e.Gap * (flow.Count - 1);
                    break;
            }
        }

        w += e.PadLeft + e.PadRight;
        h += e.PadTop + e.PadBottom;
        if (e.Width.Type == UnitType.Pixels) w = e.Width.Value;
        if (e.Height.Type == UnitType.Pixels) h = e.Height.Value;
        return _measured[e] = new Float2(w, h);
    }

    // Inside a parent that is being measured a percentage has nothing to refer to, so it counts as 0.
    private float NaturalWidth(Element c) => c.Width.Type == UnitType.Percentage ? 0f : Measure(c).X;
    private float NaturalHeight(Element c) => c.Height.Type == UnitType.Percentage ? 0f : Measure(c).Y;

    private void Place(Element e, Rect rect)
    {
        e.Rect = rect;
        var parentClip = e.Parent?.ClipRect ?? NoClip;
        e.ClipRect = e.Clip ? Intersect(parentClip, rect) : parentClip;

        var content = new Rect(rect.Min.X + e.PadLeft, rect.Min.Y + e.PadTop,
            MathF.Max(0f, rect.Size.X - e.PadLeft - e.PadRight), MathF.Max(0f, rect.Size.Y - e.PadTop - e.PadBottom));

        var flow = e.Children.Where(c => !c.IsAbsolute).ToList();
        switch (e.Kind)
        {
            case ElementKind.Root:
                foreach (var c in flow)
                {
                    float w = CrossSize(c, c.Width, content.Size.X, c.MarLeft + c.MarRight, true);
                    float h = CrossSize(c, c.Height, content.Size.Y, c.MarTop + c.MarBottom, false);
                    PlaceChild(c, content.Min.X + c.MarLeft, content.Min.Y + c.MarTop, w, h, content);
                }
                break;
            case ElementKind.Grid:
                PlaceGrid(e, flow, content);
                break;
            default:
                PlaceLine(e, flow, content, e.Kind == ElementKind.Row);
                break;
        }

        foreach (var c in e.Children.Where(c => c.IsAbsolute))
        {
            float left = c.Left?.Resolve(rect.Size.X) ?? 0f, right = c.Right?.Resolve(rect.Size.X) ?? 0f;
            float top = c.Top?.Resolve(rect.Size.Y) ?? 0f, bottom = c.Bottom?.Resolve(rect.Size.Y) ?? 0f;
            float w = AbsSize(c, c.Width, rect.Size.X, left + right, true);
            float h = AbsSize(c, c.Height, rect.Size.Y, top + bottom, false);
            float x = c.Left.HasValue || !c.Right.HasValue ? rect.Min.X + left : rect.Min.X + rect.Size.X - right - w;
            float y = c.Top.HasValue || !c.Bottom.HasValue ? rect.Min.Y + top : rect.Min.Y + rect.Size.Y - bottom - h;
            Place(c, new Rect(x, y + c.TranslateY, w, h));
        }
    }

    private void PlaceLine(Element e, List<Element> flow, Rect content, bool row)
    {
        float mainSpace = row ? content.Size.X : content.Size.Y;
        float crossSpace = row ? content.Size.Y : content.Size.X;
        var main = new float[flow.Count];
        float used = e.Gap * Math.Max(0, flow.Count - 1), stretchSum = 0f;
        for (int i = 0; i < flow.Count; i++)
        {
            var c = flow[i];
            UnitValue u = row ? c.Width : c.Height;
            main[i] = u.Type switch
            {
                UnitType.Auto => row ? Measure(c).X : Measure(c).Y,
                UnitType.Stretch => 0f,
                _ => u.Resolve(mainSpace),
            };
            if (u.Type == UnitType.Stretch) stretchSum += u.Value;
            used += main[i] + (row ? c.MarLeft + c.MarRight : c.MarTop + c.MarBottom);
        }

        float free = mainSpace - used;
        float pos = 0f;
        if (stretchSum > 0f)
        {
            for (int i = 0; i < flow.Count; i++)
            {
                UnitValue u = row ? flow[i].Width : flow[i].Height;
                if (u.Type == UnitType.Stretch) main[i] = MathF.Max(0f, free) * u.Value / stretchSum;
            }
        }
        else if (free > 0f)
        {
            pos = e.Justify switch
            {
                LayoutJustification.Center => free * 0.5f,
                LayoutJustification.End => free,
                _ => 0f,
            };
        }

        for (int i = 0; i < flow.Count; i++)
        {
            var c = flow[i];
            float mStart = row ? c.MarLeft : c.MarTop, mEnd = row ? c.MarRight : c.MarBottom;
            float cStart = row ? c.MarTop : c.MarLeft, cEnd = row ? c.MarBottom : c.MarRight;
            float cross = CrossSize(c, row ? c.Height : c.Width, crossSpace, cStart + cEnd, !row);
            float crossFree = crossSpace - cross - cStart - cEnd;
            float crossPos = cStart + (e.Align == LayoutAlignment.Start ? 0f : crossFree * 0.5f);
            pos += mStart;
            if (row) PlaceChild(c, content.Min.X + pos, content.Min.Y + crossPos, main[i], cross, content);
            else PlaceChild(c, content.Min.X + crossPos, content.Min.Y + pos, cross, main[i], content);
            pos += main[i] + mEnd + e.Gap;
        }
    }

    private void PlaceGrid(Element e, List<Element> flow, Rect content)
    {
        int cols = Math.Max(1, e.Columns);
        float cellW = MathF.Max(0f, (content.Size.X - e.Gap * (cols - 1)) / cols);
        float y = content.Min.Y;
        for (int start = 0; start < flow.Count; start += cols)
        {
            float lineH = 0f;
            var heights = new float[cols];
            for (int i = start; i < Math.Min(flow.Count, start + cols); i++)
            {
                var c = flow[i];
                heights[i - start] = c.Height.Type is UnitType.Pixels or UnitType.Percentage
                    ? c.Height.Resolve(content.Size.Y) : Measure(c).Y;
                lineH = MathF.Max(lineH, heights[i - start] + c.MarTop + c.MarBottom);
            }
            for (int i = start; i < Math.Min(flow.Count, start + cols); i++)
            {
                var c = flow[i];
                float w = CrossSize(c, c.Width, cellW, c.MarLeft + c.MarRight, true);
                float x = content.Min.X + (i - start) * (cellW + e.Gap) + c.MarLeft;
                PlaceChild(c, x, y + c.MarTop, w, heights[i - start], content);
            }
            y += lineH + e.LineGap;
        }
    }

    /// <summary>Size across the flow: stretch fills the space left by the margins.</summary>
    private float CrossSize(Element c, UnitValue u, float space, float margins, bool horizontal) => u.Type switch
    {
        UnitType.Stretch => MathF.Max(0f, space - margins),
        UnitType.Auto => horizontal ? Measure(c).X : Measure(c).Y,
        _ => u.Resolve(space),
    };

    private float AbsSize(Element c, UnitValue u, float space, float insets, bool horizontal) => u.Type switch
    {
        UnitType.Stretch => MathF.Max(0f, space - insets),
        UnitType.Auto => horizontal ? Measure(c).X : Measure(c).Y,
        _ => u.Resolve(space),
    };

    /// <summary>In-flow children are shifted from their flow place by Left/Top and TranslateY.</summary>
    private void PlaceChild(Element c, float x, float y, float w, float h, Rect content)
    {
        x += c.Left?.Resolve(content.Size.X) ?? 0f;
        y += (c.Top?.Resolve(content.Size.Y) ?? 0f) + c.TranslateY;
        Place(c, new Rect(x, y, w, h));
    }

    internal static Rect Intersect(Rect a, Rect b)
    {
        float x0 = MathF.Max(a.Min.X, b.Min.X), y0 = MathF.Max(a.Min.Y, b.Min.Y);
        float x1 = MathF.Min(a.Min.X + a.Size.X, b.Min.X + b.Size.X), y1 = MathF.Min(a.Min.Y + a.Size.Y, b.Min.Y + b.Size.Y);
        return new Rect(x0, y0, MathF.Max(0f, x1 - x0), MathF.Max(0f, y1 - y0));
    }

    internal static bool Contains(Rect r, Float2 p)
        => p.X >= r.Min.X && p.Y >= r.Min.Y && p.X < r.Min.X + r.Size.X && p.Y < r.Min.Y + r.Size.Y;
}
