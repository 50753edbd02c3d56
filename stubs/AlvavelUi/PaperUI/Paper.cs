// Stand-in replacing the maker's Alvavel.PaperUI library (not available): the immediate-mode UI
// context. Each frame the views rebuild the element tree between BeginFrame and EndFrame; EndFrame
// lays it out, runs this frame's input against it (handlers fire there), and paints it through the
// Quill canvas. Hover, press, focus, transitions, text-field state and AnimateFloat are kept across
// frames under IDs built from the parent's ID, the string ID, the int ID and the source line.
using System.Runtime.CompilerServices;
using Alvavel.Quill;
using Alvavel.Scribe;
using Alvavel.Vector;

namespace Alvavel.PaperUI;

public sealed partial class Paper
{
    private readonly ICanvasRenderer _renderer;
    private readonly FlowLayout _layout;
    private readonly List<FontFile> _fallbackFonts = new();
    private readonly List<Element> _parents = new();
    private readonly HashSet<ulong> _idsThisFrame = new();
    private readonly Dictionary<ulong, ElementMemory> _memory = new();
    private readonly Dictionary<ulong, (float Value, long Frame)> _animated = new();
    private IClipboardHandler? _clipboard;
    private Element _root = new() { Kind = ElementKind.Root };
    private float _pixelWidth, _pixelHeight, _scale = 1f, _dt;
    private long _frame;

    public Paper(ICanvasRenderer renderer, int width, int height, FontAtlasSettings atlasSettings)
    {
        _renderer = renderer;
        _pixelWidth = Math.Max(1, width);
        _pixelHeight = Math.Max(1, height);
        Canvas = new Canvas(renderer, atlasSettings);
        _layout = new FlowLayout(MeasureText);
    }

    /// <summary>The canvas every element paints into.</summary>
    public Canvas Canvas { get; }

    /// <summary>Width of the UI surface in UI units (pixels divided by the frame's scale).</summary>
    public float Width => _pixelWidth / _scale;
    public float Height => _pixelHeight / _scale;

    /// <summary>Framebuffer pixels per window pixel (HiDPI), handed to the canvas.</summary>
    public Float2 DisplayFramebufferScale { get; set; } = new(1f, 1f);

    /// <summary>Cursor the hovered element asks for, valid after EndFrame.</summary>
    public PaperCursor CurrentCursor { get; private set; } = PaperCursor.Arrow;

    public void SetClipboardHandler(IClipboardHandler handler) => _clipboard = handler;

    /// <summary>
    /// Fonts tried, in the order added, for characters the requested font lacks; the first also
    /// serves text that names no font.
    /// </summary>
    public void AddFallbackFont(FontFile font)
    {
        _fallbackFonts.Add(font);
        Canvas.Text.FontEngine.AddFallbackFont(font);
    }

    public void SetResolution(int width, int height)
    {
        _pixelWidth = Math.Max(1, width);
        _pixelHeight = Math.Max(1, height);
    }

    /// <summary>Starts a frame: <paramref name="scale"/> is UI units to pixels.</summary>
    public void BeginFrame(float dt, float scale)
    {
        _frame++;
        _dt = MathF.Max(0f, dt);
        _scale = scale > 0f ? scale : 1f;
        _root = new Element { Kind = ElementKind.Root, NotInteractable = true };
        _parents.Clear();
        _parents.Add(_root);
        _idsThisFrame.Clear();
    }

    /// <summary>Lays out this frame's tree, runs the frame's input against it, then paints it.</summary>
    public void EndFrame()
    {
        _parents.Clear();
        _layout.Run(_root, Width, Height);
        ProcessInput();
        Paint();

        foreach (var id in _memory.Where(kv => kv.Value.LastFrame < _frame - 1).Select(kv => kv.Key).ToList())
            _memory.Remove(id);
        foreach (var id in _animated.Where(kv => kv.Value.Frame < _frame - 1).Select(kv => kv.Key).ToList())
            _animated.Remove(id);
    }

    public ElementBuilder Box(string id, int intId = 0, [CallerLineNumber] int line = 0) => Add(ElementKind.Box, id, intId, line);
    public ElementBuilder Row(string id, int intId = 0, [CallerLineNumber] int line = 0) => Add(ElementKind.Row, id, intId, line);
    public ElementBuilder Column(string id, int intId = 0, [CallerLineNumber] int line = 0) => Add(ElementKind.Column, id, intId, line);
    public ElementBuilder Grid(string id, int intId = 0, [CallerLineNumber] int line = 0) => Add(ElementKind.Grid, id, intId, line);

    /// <summary>Adds a paint callback to the current element, run with its final rectangle.</summary>
    public void Draw(Action<Canvas, Rect> draw) => (CurrentParent.DrawCallbacks ??= new()).Add(draw);

    /// <summary>
    /// A value that eases towards <paramref name="target"/> at <paramref name="speed"/> (per second,
    /// exponential), kept under <paramref name="id"/>; it starts at the target.
    /// </summary>
    public float AnimateFloat(float target, float speed, string id)
    {
        ulong key = MakeId(CurrentParent.Id, id, 0, 0);
        float value = target;
        if (_animated.TryGetValue(key, out var prev))
        {
            value = prev.Value + (target - prev.Value) * (1f - MathF.Exp(-speed * _dt));
            if (MathF.Abs(target - value) < 0.01f) value = target;
        }
        _animated[key] = (value, _frame);
        return value;
    }

    private Element CurrentParent => _parents.Count > 0 ? _parents[^1] : _root;

    private ElementBuilder Add(ElementKind kind, string id, int intId, int line)
    {
        var parent = CurrentParent;
        ulong key = MakeId(parent.Id, id, intId, line);
        // The same ID twice under one parent in a frame gets a counted variant, so both stay apart.
        for (int n = 1; !_idsThisFrame.Add(key); n++)
            key = MakeId(key, "#", n, 0);
        var e = new Element { Id = key, Kind = kind, Parent = parent };
        parent.Children.Add(e);
        Memory(e).LastFrame = _frame;
        return new ElementBuilder(this, e);
    }

    internal ElementScope PushParent(Element e)
    {
        _parents.Add(e);
        return new ElementScope(this, e);
    }

    internal void PopParent(Element e)
    {
        int i = _parents.LastIndexOf(e);
        if (i > 0) _parents.RemoveRange(i, _parents.Count - i);
    }

    private ElementMemory Memory(Element e)
    {
        if (!_memory.TryGetValue(e.Id, out var m))
            _memory[e.Id] = m = new ElementMemory();
        return m;
    }

    private static ulong MakeId(ulong parent, string id, int intId, int line)
    {
        // FNV-1a over the parts.
        ulong h = 14695981039346656037UL;
        void Mix(ulong v)
        {
            for (int i = 0; i < 8; i++)
            {
                h ^= (v >> (i * 8)) & 0xFF;
                h *= 1099511628211UL;
            }
        }
        Mix(parent);
        foreach (char c in id) Mix(c);
        Mix((ulong)(uint)intId);
        Mix((ulong)(uint)line);
        return h;
    }

    private FontFile? FontOf(Element e)
        => e.TextField?.Settings.Font ?? e.Font ?? (_fallbackFonts.Count > 0 ? _fallbackFonts[0] : null);
}

/// <summary>What an element ID keeps from one frame to the next.</summary>
internal sealed class ElementMemory
{
    public long LastFrame;
    public Dictionary<GuiProp, Tween>? Tweens;
    public TextEditState? Edit;
}

/// <summary>A property easing from one value to another (a colour uses four lanes, a scale one).</summary>
internal sealed class Tween
{
    public float[] From = new float[4], To = new float[4], Current = new float[4];
    public float Elapsed;
}

internal sealed class TextEditState
{
    public int Caret, Anchor;
    public float ScrollX;
    public float Blink;
    public string? Undo;
}
