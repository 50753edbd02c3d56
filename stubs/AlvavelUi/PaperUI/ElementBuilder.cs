// Stand-in replacing the maker's Alvavel.PaperUI library (not available): the fluent element
// builder. It is a handle on this frame's element, so a builder kept in a local can be configured
// further without using the return values.
using Alvavel.PaperUI.Events;
using Alvavel.PaperUI.LayoutEngine;
using Alvavel.Quill;
using Alvavel.Scribe;
using Alvavel.Vector;

namespace Alvavel.PaperUI;

public readonly struct ElementBuilder
{
    /// <summary>Look and limits of a one-line text field.</summary>
    public sealed class TextInputSettings
    {
        public FontFile? Font { get; set; }
        public Color TextColor { get; set; } = new(1f, 1f, 1f, 1f);
        public string Placeholder { get; set; } = string.Empty;
        public Color PlaceholderColor { get; set; } = new(1f, 1f, 1f, 0.5f);
        /// <summary>Largest number of characters; 0 or less means no limit.</summary>
        public int MaxLength { get; set; }
    }

    private readonly Paper _paper;
    internal readonly Element Element;

    internal ElementBuilder(Paper paper, Element element)
    {
        _paper = paper;
        Element = element;
    }

    /// <summary>Makes the following builder calls create children of this element until disposed.</summary>
    public ElementScope Enter() => _paper.PushParent(Element);

    // ── Layout ────────────────────────────────────────────────────
    public ElementBuilder Width(UnitValue w) { Element.Width = w; return this; }
    public ElementBuilder Height(UnitValue h) { Element.Height = h; return this; }
    public ElementBuilder Size(UnitValue both) { Element.Width = both; Element.Height = both; return this; }
    public ElementBuilder Size(UnitValue w, UnitValue h) { Element.Width = w; Element.Height = h; return this; }

    public ElementBuilder Padding(UnitValue all) => Padding(all, all);

    public ElementBuilder Padding(UnitValue horizontal, UnitValue vertical)
    {
        Element.PadLeft = Element.PadRight = horizontal.Resolve(0f);
        Element.PadTop = Element.PadBottom = vertical.Resolve(0f);
        return this;
    }

    public ElementBuilder Margin(float left, float right, float top, float bottom)
    {
        Element.MarLeft = left; Element.MarRight = right; Element.MarTop = top; Element.MarBottom = bottom;
        return this;
    }

    /// <summary>Space between children along the main axis (between columns in a grid).</summary>
    public ElementBuilder Gap(float gap) { Element.Gap = gap; return this; }
    /// <summary>Space between the lines of a grid.</summary>
    public ElementBuilder LineGap(float gap) { Element.LineGap = gap; return this; }
    public ElementBuilder Columns(int count) { Element.Columns = Math.Max(1, count); return this; }
    public ElementBuilder AlignItems(LayoutAlignment a) { Element.Align = a; return this; }
    public ElementBuilder JustifyContent(LayoutJustification j) { Element.Justify = j; return this; }
    public ElementBuilder PositionType(PositionType p) { Element.Position = p; return this; }
    public ElementBuilder Left(UnitValue v) { Element.Left = v; return this; }
    public ElementBuilder Top(UnitValue v) { Element.Top = v; return this; }
    public ElementBuilder Bottom(UnitValue v) { Element.Bottom = v; return this; }
    public ElementBuilder AnchorTop(UnitValue v) { Element.Top = v; return this; }
    public ElementBuilder AnchorRight(UnitValue v) { Element.Right = v; return this; }
    /// <summary>Clips the painting and the pointer of the children to this element.</summary>
    public ElementBuilder Clip() { Element.Clip = true; return this; }
    /// <summary>Moves the element and its children down by <paramref name="y"/> after layout.</summary>
    public ElementBuilder TranslateY(float y) { Element.TranslateY = y; return this; }

    // ── Painting ──────────────────────────────────────────────────
    public ElementBuilder BackgroundColor(Color c) { Element.Style.Background = Fill.Solid(c); return this; }

    public ElementBuilder BackgroundLinearGradient(float x1, float y1, float x2, float y2, Color from, Color to)
    {
        Element.Style.Background = Gradient(x1, y1, x2, y2, from, to);
        return this;
    }

    public ElementBuilder BorderColor(Color c) { Element.Style.Border = c; return this; }
    public ElementBuilder BorderWidth(float w) { Element.BorderWidth = w; return this; }
    public ElementBuilder Rounded(float radius) { Element.Radius = radius; return this; }
    public ElementBuilder BackdropBlur(float radius) { Element.BackdropBlur = radius; return this; }

    public ElementBuilder BoxShadow(float offsetX, float offsetY, float blur, float spread, Color color)
    {
        Element.HasShadow = true;
        Element.ShadowOffset = new Float2(offsetX, offsetY);
        Element.ShadowBlur = blur;
        Element.ShadowSpread = spread;
        Element.ShadowColor = color;
        return this;
    }

    /// <summary>
    /// Paints a renderer texture over the background. A default <paramref name="tint"/> shows the
    /// image as it is, <paramref name="rounding"/> rounds its corners and a default
    /// <paramref name="source"/> (texture pixels) takes the whole texture.
    /// </summary>
    public ElementBuilder Image(object texture, Color tint, float rounding, Rect source, ImageScaleMode mode)
    {
        Element.Image = texture;
        Element.ImageTint = tint == default ? new Color(1f, 1f, 1f, 1f) : tint;
        Element.ImageRounding = rounding;
        Element.ImageSource = source;
        Element.ImageMode = mode;
        return this;
    }

    public ElementBuilder Text(string text, FontFile? font)
    {
        Element.Text = text;
        Element.Font = font;
        return this;
    }

    public ElementBuilder FontSize(float size) { Element.FontSize = size; return this; }
    public ElementBuilder TextColor(Color c) { Element.Style.TextColor = c; return this; }
    public ElementBuilder Alignment(TextAlignment a) { Element.TextAlign = a; return this; }
    /// <summary>Cuts text that does not fit and ends it with an ellipsis.</summary>
    public ElementBuilder TextTruncate(bool truncate) { Element.Truncate = truncate; return this; }

    /// <summary>Animates a style property towards each new value over <paramref name="duration"/> seconds.</summary>
    public ElementBuilder Transition(GuiProp prop, float duration, Func<float, float>? easing = null)
    {
        (Element.Transitions ??= new()).Add((prop, duration, easing));
        return this;
    }

    public StyleBuilder Hovered => new(this, Element.HoveredStyle ??= new StyleSet());
    public StyleBuilder Active => new(this, Element.ActiveStyle ??= new StyleSet());
    public StyleBuilder Focused => new(this, Element.FocusedStyle ??= new StyleSet());

    // ── Interaction ───────────────────────────────────────────────
    public ElementBuilder Cursor(PaperCursor cursor) { Element.Cursor = cursor; return this; }
    public ElementBuilder OnClick(Action<ClickEvent> handler) { Element.OnClick = handler; return this; }
    public ElementBuilder OnScroll(Action<ScrollEvent> handler) { Element.OnScroll = handler; return this; }
    /// <summary>The pointer passes through this element to whatever lies beneath (its children still take it).</summary>
    public ElementBuilder IsNotInteractable() { Element.NotInteractable = true; return this; }
    /// <summary>Hover, press and clicks on this element count as on its parent.</summary>
    public ElementBuilder HookToParent() { Element.HookToParent = true; return this; }

    /// <summary>
    /// Makes the element a one-line text field showing <paramref name="value"/>. A click focuses it;
    /// edits call <paramref name="onChange"/> with the new text in the same frame.
    /// </summary>
    public ElementBuilder TextField(string value, TextInputSettings settings, Action<string> onChange, int line = 0)
    {
        Element.TextField = new TextFieldData { Value = value ?? string.Empty, Settings = settings, OnChange = onChange };
        return this;
    }

    internal static Fill Gradient(float x1, float y1, float x2, float y2, Color from, Color to) => new()
    {
        IsSet = true, IsGradient = true, Color1 = from, Color2 = to, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
    };
}

/// <summary>Sets the style values of one state (hovered, pressed or focused); End returns to the element.</summary>
public readonly struct StyleBuilder
{
    private readonly ElementBuilder _owner;
    private readonly StyleSet _set;

    internal StyleBuilder(ElementBuilder owner, StyleSet set)
    {
        _owner = owner;
        _set = set;
    }

    public StyleBuilder BackgroundColor(Color c) { _set.Background = Fill.Solid(c); return this; }

    public StyleBuilder BackgroundLinearGradient(float x1, float y1, float x2, float y2, Color from, Color to)
    {
        _set.Background = ElementBuilder.Gradient(x1, y1, x2, y2, from, to);
        return this;
    }

    public StyleBuilder BorderColor(Color c) { _set.Border = c; return this; }
    public StyleBuilder TextColor(Color c) { _set.TextColor = c; return this; }
    public StyleBuilder Scale(float s) { _set.Scale = s; return this; }
    public ElementBuilder End() => _owner;
}

/// <summary>Returned by Enter: disposing it ends the element's children.</summary>
public readonly struct ElementScope : IDisposable
{
    private readonly Paper? _paper;
    private readonly Element? _element;

    internal ElementScope(Paper paper, Element element)
    {
        _paper = paper;
        _element = element;
    }

    public void Dispose() => _paper?.PopParent(_element!);
}
