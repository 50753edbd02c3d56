// Stand-in replacing the maker's Alvavel.PaperUI library (not available): the enums, settings and
// the clipboard interface that volli's UI files name. Written from the game's calls only.
namespace Alvavel.PaperUI;

/// <summary>
/// OS cursor an element asks for. The names the views use (Pointer, Button, Text, Default) are
/// aliases of the shapes the host maps (Hand, IBeam, Arrow).
/// </summary>
public enum PaperCursor
{
    Arrow,
    Hand,
    IBeam,
    ResizeH,
    ResizeV,
    Default = Arrow,
    Pointer = Hand,
    Button = Hand,
    Text = IBeam,
}

public enum PaperMouseBtn { Left, Right, Middle }

/// <summary>Keys whose held-down level the host reports every frame.</summary>
public enum PaperKey
{
    Backspace, Delete, Enter, KeypadEnter, Tab, Escape,
    LeftArrow, RightArrow, UpArrow, DownArrow, Home, End,
    LeftCtrl, RightCtrl, LeftShift, RightShift, LeftAlt, RightAlt,
    A, C, V, X, Z,
}

/// <summary>Horizontal placement of a single line of text; the line is always centred vertically.</summary>
public enum TextAlignment
{
    Left,
    Center,
    Right,
    MiddleLeft = Left,
    MiddleCenter = Center,
    MiddleRight = Right,
}

public enum ImageScaleMode
{
    /// <summary>The image fills the element, ignoring its aspect ratio.</summary>
    Stretch,
    /// <summary>The whole image shows, centred, at its own aspect ratio.</summary>
    Fit,
}

/// <summary>Style properties that <c>Transition</c> can animate.</summary>
public enum GuiProp { BackgroundColor, BorderColor, ScaleX, ScaleY }

public enum PositionType
{
    /// <summary>In the parent's flow; Left/Top shift it from its flow place.</summary>
    ParentDirected,
    /// <summary>Out of the flow, placed by Left/Top/Right/Bottom inside the parent.</summary>
    SelfDirected,
    /// <summary>Same placement as <see cref="SelfDirected"/>.</summary>
    Absolute,
}

/// <summary>Cross-axis placement of children (vertical in a row, horizontal in a column).</summary>
public enum LayoutAlignment
{
    Start,
    Center,
    /// <summary>Vertical centring: the cross axis of a row, so the same as Center there.</summary>
    CenterY,
}

/// <summary>Main-axis placement of children when none of them stretches.</summary>
public enum LayoutJustification { Start, Center, End }

/// <summary>Reads and writes the system clipboard for text fields (copy, cut, paste).</summary>
public interface IClipboardHandler
{
    string GetClipboardText();
    void SetClipboardText(string text);
}
