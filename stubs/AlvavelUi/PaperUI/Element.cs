// Stand-in replacing the maker's Alvavel.PaperUI library (not available): the per-frame element
// node that the builders fill and the layout, input and painting passes read.
using Alvavel.PaperUI.Events;
using Alvavel.PaperUI.LayoutEngine;
using Alvavel.Quill;
using Alvavel.Scribe;
using Alvavel.Vector;

namespace Alvavel.PaperUI;

internal enum ElementKind { Root, Box, Row, Column, Grid }

/// <summary>A solid colour or a two-stop linear gradient (points relative to the element, 0..1).</summary>
internal struct Fill
{
    public bool IsSet;
    public bool IsGradient;
    public Color Color1, Color2;
    public float X1, Y1, X2, Y2;

    public static Fill Solid(Color c) => new() { IsSet = true, Color1 = c, Color2 = c };
}

/// <summary>Style values that a state (hovered, pressed, focused) may override.</summary>
internal sealed class StyleSet
{
    public Fill Background;
    public Color? Border;
    public Color? TextColor;
    public float? Scale;

    public void OverlayOnto(StyleSet target)
    {
        if (Background.IsSet) target.Background = Background;
        if (Border.HasValue) target.Border = Border;
        if (TextColor.HasValue) target.TextColor = TextColor;
        if (Scale.HasValue) target.Scale = Scale;
    }
}

internal sealed class TextFieldData
{
    public string Value = string.Empty;
    public ElementBuilder.TextInputSettings Settings = new();
    public Action<string>? OnChange;
}

internal sealed class Element
{
    public ulong Id;
    public Element? Parent;
    public ElementKind Kind;
    public readonly List<Element> Children = new();

    // Layout input.
    public UnitValue Width = UnitValue.Stretch();
    public UnitValue Height = UnitValue.Stretch();
    public float PadLeft, PadRight, PadTop, PadBottom;
    public float MarLeft, MarRight, MarTop, MarBottom;
    public float Gap, LineGap;
    public int Columns = 1;
    public LayoutAlignment Align;
    public LayoutJustification Justify;
    public PositionType Position;
    public UnitValue? Left, Right, Top, Bottom;
    public bool Clip;
    public float TranslateY;

    // Layout output: the final rectangle and the clip inherited from clipping ancestors (and itself).
    public Rect Rect;
    public Rect ClipRect;

    // Painting.
    public readonly StyleSet Style = new();
    public StyleSet? HoveredStyle, ActiveStyle, FocusedStyle;
    public float Radius;
    public float BorderWidth;
    public bool HasShadow;
    public Float2 ShadowOffset;
    public float ShadowBlur, ShadowSpread;
    public Color ShadowColor;
    public float BackdropBlur;
    public object? Image;
    public Color ImageTint;
    public float ImageRounding;
    public Rect ImageSource;
    public ImageScaleMode ImageMode;
    public string? Text;
    public FontFile? Font;
    public float FontSize = 16f;
    public TextAlignment TextAlign;
    public bool Truncate;
    public List<Action<Canvas, Rect>>? DrawCallbacks;
    public List<(GuiProp Prop, float Duration, Func<float, float>? Easing)>? Transitions;

    // Interaction.
    public bool NotInteractable;
    public bool HookToParent;
    public PaperCursor? Cursor;
    public Action<ClickEvent>? OnClick;
    public Action<ScrollEvent>? OnScroll;
    public TextFieldData? TextField;

    public bool IsAbsolute => Position != PositionType.ParentDirected;
}
