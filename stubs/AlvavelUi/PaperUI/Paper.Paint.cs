// Stand-in replacing the maker's Alvavel.PaperUI library (not available): painting. Each element is
// drawn through the Quill canvas in tree order: box shadow, background (colour or linear gradient,
// over the backdrop blur), image, border, text or text field, Draw callbacks, then its children
// (scissored when it clips). Hover, press and focus styles and the colour and scale transitions
// are resolved here, and the frame is handed to the renderer.
using Alvavel.Scribe;
using Alvavel.Vector;

namespace Alvavel.PaperUI;

public sealed partial class Paper
{
    private const string Ellipsis = "…";

    private void Paint()
    {
        Canvas.BeginFrame(Width, Height, MathF.Max(0.01f, DisplayFramebufferScale.X * _scale));
        foreach (var child in _root.Children)
            PaintElement(child);
        Canvas.Render();
    }

    private void PaintElement(Element e)
    {
        var c = Canvas;
        var style = ResolveStyle(e, out float scaleX, out float scaleY);
        Rect r = e.Rect;
        float x = r.Min.X, y = r.Min.Y, w = r.Size.X, h = r.Size.Y;

        c.Save();
        if (scaleX != 1f || scaleY != 1f)
        {
            float cx = x + w * 0.5f, cy = y + h * 0.5f;
            c.Translate(cx, cy);
            c.Scale(scaleX, scaleY);
            c.Translate(-cx, -cy);
        }

        if (e.HasShadow && e.ShadowColor.A > 0f)
        {
            float blur = MathF.Max(1f, e.ShadowBlur), s = e.ShadowSpread;
            float sx = x + e.ShadowOffset.X - s, sy = y + e.ShadowOffset.Y - s, sw = MathF.Max(0f, w + 2f * s), sh = MathF.Max(0f, h + 2f * s);
            Color32 col = ToColor32(e.ShadowColor);
            c.SetBoxBrush(sx, sy, sw, sh, MathF.Max(0f, e.Radius + s), blur, col, new Color32(col.R, col.G, col.B, 0));
            c.BeginPath();
            c.Rect(sx - blur, sy - blur, sw + 2f * blur, sh + 2f * blur);
            c.Fill();
            c.ClearBrush();
        }

        if (style.Background.IsSet || e.BackdropBlur > 0f)
        {
            Fill bg = style.Background;
            c.BeginPath();
            c.RoundedRect(x, y, w, h, e.Radius);
            if (bg.IsGradient)
                c.SetLinearBrush(x + bg.X1 * w, y + bg.Y1 * h, x + bg.X2 * w, y + bg.Y2 * h, ToColor32(bg.Color1), ToColor32(bg.Color2));
            else
                c.SetFillColor(bg.IsSet ? ToColor32(bg.Color1) : new Color32(0, 0, 0, 0));
            if (e.BackdropBlur > 0f)
                c.SetBackdropBlur(e.BackdropBlur);
            c.Fill();
            c.ClearBrush();
        }

        if (e.Image != null)
            PaintImage(e, x, y, w, h);

        if (e.BorderWidth > 0f && style.Border is Color border && border.A > 0f)
        {
            float bw = e.BorderWidth;
            c.SetStrokeColor(ToColor32(border));
            c.SetStrokeWidth(bw);
            c.BeginPath();
            c.RoundedRect(x + bw * 0.5f, y + bw * 0.5f, w - bw, h - bw, MathF.Max(0f, e.Radius - bw * 0.5f));
            c.Stroke();
        }

        if (e.TextField != null)
            PaintTextField(e);
        else if (!string.IsNullOrEmpty(e.Text) && FontOf(e) is FontFile font)
            PaintText(e, e.Text, font, style.TextColor ?? new Color(1f, 1f, 1f, 1f));

        if (e.DrawCallbacks != null)
        {
            foreach (var draw in e.DrawCallbacks)
            {
                c.Save();
                draw(c, r);
                c.Restore();
            }
        }

        if (e.Clip)
            c.IntersectScissor(x, y, w, h);
        foreach (var child in e.Children)
            PaintElement(child);
        c.Restore();
    }

    /// <summary>The element's style in its current states, with its transitions advanced by one frame.</summary>
    private StyleSet ResolveStyle(Element e, out float scaleX, out float scaleY)
    {
        var s = new StyleSet();
        e.Style.OverlayOnto(s);
        if (e.HoveredStyle != null && _hovered.Contains(e.Id)) e.HoveredStyle.OverlayOnto(s);
        if (e.ActiveStyle != null && _active.Contains(e.Id)) e.ActiveStyle.OverlayOnto(s);
        if (e.FocusedStyle != null && _focusedId == e.Id) e.FocusedStyle.OverlayOnto(s);
        scaleX = scaleY = s.Scale ?? 1f;
        if (e.Transitions == null)
            return s;

        var tweens = Memory(e).Tweens ??= new Dictionary<GuiProp, Tween>();
        foreach (var (prop, duration, easing) in e.Transitions)
        {
            float[] target;
            switch (prop)
            {
                case GuiProp.BackgroundColor when s.Background.IsSet && !s.Background.IsGradient:
                    target = Lanes(s.Background.Color1);
                    break;
                case GuiProp.BorderColor:
                    target = Lanes(s.Border ?? new Color(0f, 0f, 0f, 0f));
                    break;
                case GuiProp.ScaleX:
                    target = new[] { scaleX, 0f, 0f, 0f };
                    break;
                case GuiProp.ScaleY:
                    target = new[] { scaleY, 0f, 0f, 0f };
                    break;
                default:
                    // A gradient (or no background) is not animated: the next solid colour starts fresh.
                    tweens.Remove(prop);
                    continue;
            }

            if (!tweens.TryGetValue(prop, out var tw))
            {
                tweens[prop] = tw = new Tween();
                target.CopyTo(tw.From, 0);
                target.CopyTo(tw.To, 0);
                target.CopyTo(tw.Current, 0);
                tw.Elapsed = duration;
            }
            else if (!target.AsSpan().SequenceEqual(tw.To))
            {
                tw.Current.CopyTo(tw.From, 0);
                target.CopyTo(tw.To, 0);
                tw.Elapsed = 0f;
            }
            tw.Elapsed += _dt;
            float t = duration > 0f ? Math.Clamp(tw.Elapsed / duration, 0f, 1f) : 1f;
            t = easing?.Invoke(t) ?? t;
            for (int i = 0; i < 4; i++)
                tw.Current[i] = tw.From[i] + (tw.To[i] - tw.From[i]) * t;

            var v = tw.Current;
            switch (prop)
            {
                case GuiProp.BackgroundColor: s.Background = Fill.Solid(new Color(v[0], v[1], v[2], v[3])); break;
                case GuiProp.BorderColor: s.Border = new Color(v[0], v[1], v[2], v[3]); break;
                case GuiProp.ScaleX: scaleX = v[0]; break;
                case GuiProp.ScaleY: scaleY = v[0]; break;
            }
        }
        return s;
    }

    private void PaintImage(Element e, float x, float y, float w, float h)
    {
        var c = Canvas;
        Int2 texSize = _renderer.GetTextureSize(e.Image!);
        Rect src = e.ImageSource.Size.X > 0f && e.ImageSource.Size.Y > 0f
            ? e.ImageSource : new Rect(0f, 0f, texSize.X, texSize.Y);
        float sx = w / MathF.Max(1f, src.Size.X), sy = h / MathF.Max(1f, src.Size.Y);
        if (e.ImageMode == ImageScaleMode.Fit)
            sx = sy = MathF.Min(sx, sy);
        float dw = src.Size.X * sx, dh = src.Size.Y * sy;
        float dx = x + (w - dw) * 0.5f, dy = y + (h - dh) * 0.5f;

        c.SetTexture(e.Image, dx - src.Min.X * sx, dy - src.Min.Y * sy, texSize.X * sx, texSize.Y * sy);
        c.SetFillColor(ToColor32(e.ImageTint));
        c.BeginPath();
        c.RoundedRect(dx, dy, dw, dh, e.ImageRounding);
        c.Fill();
        c.SetTexture(null, 0f, 0f, 0f, 0f);
    }

    private Rect ContentRect(Element e)
    {
        Rect r = e.Rect;
        return new Rect(r.Min.X + e.PadLeft, r.Min.Y + e.PadTop,
            MathF.Max(0f, r.Size.X - e.PadLeft - e.PadRight), MathF.Max(0f, r.Size.Y - e.PadTop - e.PadBottom));
    }

    /// <summary>One line in the content box, centred vertically and aligned horizontally.</summary>
    private void PaintText(Element e, string text, FontFile font, Color color)
    {
        var engine = Canvas.Text.FontEngine;
        Rect box = ContentRect(e);
        float width = engine.MeasureText(text, font, e.FontSize).X;
        if (e.Truncate && width > box.Size.X)
        {
            int n = text.Length;
            while (n > 0 && engine.MeasureText(text[..n] + Ellipsis, font, e.FontSize).X > box.Size.X)
                n--;
            text = text[..n].TrimEnd() + Ellipsis;
            width = engine.MeasureText(text, font, e.FontSize).X;
        }

        float tx = e.TextAlign switch
        {
            TextAlignment.Center => box.Min.X + (box.Size.X - width) * 0.5f,
            TextAlignment.Right => box.Min.X + box.Size.X - width,
            _ => box.Min.X,
        };
        float ty = box.Min.Y + (box.Size.Y - engine.GetLineHeight(font, e.FontSize)) * 0.5f;
        Canvas.DrawText(text, tx, ty, font, e.FontSize, ToColor32(color));
    }

    private void PaintTextField(Element e)
    {
        var c = Canvas;
        var data = e.TextField!;
        if (FontOf(e) is not FontFile font)
            return;
        var engine = c.Text.FontEngine;
        var st = Memory(e).Edit ??= new TextEditState { Caret = data.Value.Length, Anchor = data.Value.Length };
        bool focused = _focusedId == e.Id;
        Rect box = ContentRect(e);
        string text = data.Value;
        st.Caret = Math.Clamp(st.Caret, 0, text.Length);
        st.Anchor = Math.Clamp(st.Anchor, 0, text.Length);

        float X(int index) => engine.MeasureText(text[..index], font, e.FontSize).X;
        float caretX = X(st.Caret), total = X(text.Length);
        // Scroll just enough to keep the caret in view.
        if (total <= box.Size.X) st.ScrollX = 0f;
        else if (caretX - st.ScrollX > box.Size.X) st.ScrollX = caretX - box.Size.X;
        else if (caretX < st.ScrollX) st.ScrollX = caretX;

        float lineH = engine.GetLineHeight(font, e.FontSize);
        float tx = box.Min.X - st.ScrollX, ty = box.Min.Y + (box.Size.Y - lineH) * 0.5f;
        c.Save();
        c.IntersectScissor(box.Min.X - 1f, e.Rect.Min.Y, box.Size.X + 2f, e.Rect.Size.Y);
        if (text.Length == 0)
        {
            if (!string.IsNullOrEmpty(data.Settings.Placeholder))
                c.DrawText(data.Settings.Placeholder, box.Min.X, ty, font, e.FontSize, ToColor32(data.Settings.PlaceholderColor));
        }
        else
        {
            if (focused && st.Caret != st.Anchor)
            {
                float a = X(Math.Min(st.Caret, st.Anchor)), b = X(Math.Max(st.Caret, st.Anchor));
                Color sel = data.Settings.TextColor;
                c.SetFillColor(ToColor32(new Color(sel.R, sel.G, sel.B, sel.A * 0.28f)));
                c.BeginPath();
                c.Rect(tx + a, ty, b - a, lineH);
                c.Fill();
            }
            c.DrawText(text, tx, ty, font, e.FontSize, ToColor32(data.Settings.TextColor));
        }

        if (focused)
        {
            st.Blink += _dt;
            if (st.Blink % 1.1f < 0.6f)
            {
                c.SetFillColor(ToColor32(data.Settings.TextColor));
                c.BeginPath();
                c.Rect(tx + caretX - 0.75f, ty, 1.5f, lineH);
                c.Fill();
            }
        }
        c.Restore();
    }

    /// <summary>Text index nearest to a pointer x inside a text field.</summary>
    private int CaretFromX(Element e, float x)
    {
        string text = e.TextField!.Value;
        if (FontOf(e) is not FontFile font)
            return text.Length;
        var engine = Canvas.Text.FontEngine;
        float local = x - ContentRect(e).Min.X + (Memory(e).Edit?.ScrollX ?? 0f);
        int best = 0;
        float bestDist = float.MaxValue;
        for (int i = 0; i <= text.Length; i++)
        {
            float d = MathF.Abs(engine.MeasureText(text[..i], font, e.FontSize).X - local);
            if (d < bestDist) { bestDist = d; best = i; }
        }
        return best;
    }

    /// <summary>Natural size of an element's text (a text field measures its text or its placeholder).</summary>
    private Float2 MeasureText(Element e)
    {
        if (FontOf(e) is not FontFile font)
            return default;
        string text = e.TextField is { } f ? (f.Value.Length > 0 ? f.Value : f.Settings.Placeholder) : e.Text ?? string.Empty;
        return Canvas.Text.FontEngine.MeasureText(text, font, e.FontSize);
    }

    private static float[] Lanes(Color c) => new[] { c.R, c.G, c.B, c.A };

    private static Color32 ToColor32(Color c)
    {
        static byte B(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);
        return new Color32(B(c.R), B(c.G), B(c.B), B(c.A));
    }
}
