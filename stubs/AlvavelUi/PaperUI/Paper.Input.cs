// Stand-in replacing the maker's Alvavel.PaperUI library (not available): pointer, wheel, key and
// text input. The host reports input before BeginFrame; EndFrame runs it against the frame's laid
// out tree: hit-testing (clipped areas and IsNotInteractable elements let the pointer through),
// clicks on press and scrolls bubbling to the nearest handler, hover/press/focus states, the cursor,
// and text-field editing.
using Alvavel.PaperUI.Events;
using Alvavel.Vector;

namespace Alvavel.PaperUI;

public sealed partial class Paper
{
    private const float RepeatDelay = 0.45f, RepeatInterval = 0.045f;
    private static readonly int KeyCount = Enum.GetValues<PaperKey>().Length;

    private readonly List<(PaperMouseBtn Button, Float2 Pos, bool Down)> _pointerEvents = new();
    private readonly List<char> _typed = new();
    private readonly bool[] _keyDown = new bool[KeyCount], _keyWasDown = new bool[KeyCount];
    private readonly float[] _keyHeld = new float[KeyCount];
    private readonly HashSet<ulong> _hovered = new(), _active = new();
    private Float2 _pointer = new(-9999f, -9999f);
    private float _wheel;
    private ulong? _pressedId, _focusedId;

    /// <summary>Pointer position in pixels; -9999 means no pointer.</summary>
    public void SetPointerPosition(float x, float y) => _pointer = new Float2(x / _scale, y / _scale);

    /// <summary>A button went down (<paramref name="isDown"/>) or up at the given pixel position.</summary>
    public void SetPointerState(PaperMouseBtn button, float x, float y, bool isDown, bool isTouch)
        => _pointerEvents.Add((button, new Float2(x / _scale, y / _scale), isDown));

    /// <summary>Wheel movement of this frame (positive is up); it is used once, by the next EndFrame.</summary>
    public void SetPointerWheel(float delta) => _wheel += delta;

    /// <summary>A typed character for the focused text field.</summary>
    public void PushInputText(char c) => _typed.Add(c);

    /// <summary>Whether a key is held down now; presses are derived from the change between frames.</summary>
    public void SetKeyState(PaperKey key, bool isDown) => _keyDown[(int)key] = isDown;

    private void ProcessInput()
    {
        var byId = new Dictionary<ulong, Element>();
        Index(_root, byId);

        foreach (var (button, pos, down) in _pointerEvents)
        {
            if (button != PaperMouseBtn.Left)
                continue;
            if (!down)
            {
                _pressedId = null;
                continue;
            }
            var target = Target(HitTest(_root, pos));
            _pressedId = target?.Id;
            if (target?.TextField is { } field)
            {
                var st = Memory(target).Edit ??= new TextEditState();
                st.Caret = st.Anchor = CaretFromX(target, pos.X);
                st.Blink = 0f;
                _focusedId = target.Id;
            }
            else
            {
                _focusedId = null;
            }
            for (var e = target; e != null; e = e.Parent)
            {
                if (e.OnClick != null)
                {
                    e.OnClick(new ClickEvent(pos, button));
                    break;
                }
            }
        }
        _pointerEvents.Clear();

        var hovered = Target(HitTest(_root, _pointer));
        _hovered.Clear();
        for (var e = hovered; e != null; e = e.Parent) _hovered.Add(e.Id);
        _active.Clear();
        if (_pressedId is ulong pid && byId.TryGetValue(pid, out var pressed))
            for (var e = pressed; e != null; e = e.Parent) _active.Add(e.Id);
        else
            _pressedId = null;

        CurrentCursor = PaperCursor.Arrow;
        for (var e = hovered; e != null; e = e.Parent)
        {
            if (e.Cursor is PaperCursor c)
            {
                CurrentCursor = c;
                break;
            }
        }

        if (_wheel != 0f)
        {
            for (var e = hovered; e != null; e = e.Parent)
            {
                if (e.OnScroll != null)
                {
                    e.OnScroll(new ScrollEvent(_pointer, _wheel));
                    break;
                }
            }
        }
        _wheel = 0f;

        if (_focusedId is ulong fid && byId.TryGetValue(fid, out var focused) && focused.TextField != null)
            EditText(focused);
        else
            _focusedId = null;
        _typed.Clear();

        for (int k = 0; k < KeyCount; k++)
        {
            _keyHeld[k] = _keyDown[k] ? _keyHeld[k] + _dt : 0f;
            _keyWasDown[k] = _keyDown[k];
        }
    }

    private static void Index(Element e, Dictionary<ulong, Element> byId)
    {
        byId[e.Id] = e;
        foreach (var c in e.Children) Index(c, byId);
    }

    /// <summary>The topmost interactable element under <paramref name="p"/> (later siblings are on top).</summary>
    private static Element? HitTest(Element e, Float2 p)
    {
        if (e.Clip && !FlowLayout.Contains(e.ClipRect, p))
            return null;
        for (int i = e.Children.Count - 1; i >= 0; i--)
        {
            var hit = HitTest(e.Children[i], p);
            if (hit != null) return hit;
        }
        return !e.NotInteractable && FlowLayout.Contains(e.Rect, p) && FlowLayout.Contains(e.ClipRect, p) ? e : null;
    }

    /// <summary>An element hooked to its parent hands the pointer on to it.</summary>
    private static Element? Target(Element? hit)
    {
        while (hit is { HookToParent: true, Parent: { Kind: not ElementKind.Root } parent })
            hit = parent;
        return hit;
    }

    private bool Down(PaperKey k) => _keyDown[(int)k];

    /// <summary>Went down this frame, or is held long enough to repeat.</summary>
    private bool Pressed(PaperKey k)
    {
        int i = (int)k;
        if (!_keyDown[i]) return false;
        if (!_keyWasDown[i]) return true;
        float before = _keyHeld[i], after = before + _dt;
        if (after < RepeatDelay) return false;
        return before < RepeatDelay || (int)((after - RepeatDelay) / RepeatInterval) > (int)((before - RepeatDelay) / RepeatInterval);
    }

    private void EditText(Element field)
    {
        var data = field.TextField!;
        var st = Memory(field).Edit ??= new TextEditState { Caret = data.Value.Length, Anchor = data.Value.Length };
        string text = data.Value, before = text;
        st.Caret = Math.Clamp(st.Caret, 0, text.Length);
        st.Anchor = Math.Clamp(st.Anchor, 0, text.Length);
        bool ctrl = Down(PaperKey.LeftCtrl) || Down(PaperKey.RightCtrl);
        bool shift = Down(PaperKey.LeftShift) || Down(PaperKey.RightShift);
        int max = data.Settings.MaxLength;
        bool undone = false;

        int SelStart() => Math.Min(st.Caret, st.Anchor);
        int SelLength() => Math.Abs(st.Caret - st.Anchor);
        void DeleteSelection()
        {
            int s = SelStart();
            text = text.Remove(s, SelLength());
            st.Caret = st.Anchor = s;
        }
        void Insert(string s)
        {
            s = new string(s.Where(c => !char.IsControl(c)).ToArray());
            DeleteSelection();
            if (max > 0) s = s[..Math.Min(s.Length, Math.Max(0, max - text.Length))];
            text = text.Insert(st.Caret, s);
            st.Caret = st.Anchor = st.Caret + s.Length;
        }
        void Move(int to)
        {
            st.Caret = Math.Clamp(to, 0, text.Length);
            if (!shift) st.Anchor = st.Caret;
        }

        if (!ctrl)
            foreach (char c in _typed)
                Insert(c.ToString());

        if (ctrl && Pressed(PaperKey.A)) { st.Anchor = 0; st.Caret = text.Length; }
        if (ctrl && (Pressed(PaperKey.C) || Pressed(PaperKey.X)) && SelLength() > 0)
        {
            _clipboard?.SetClipboardText(text.Substring(SelStart(), SelLength()));
            if (Pressed(PaperKey.X)) DeleteSelection();
        }
        if (ctrl && Pressed(PaperKey.V) && _clipboard != null) Insert(_clipboard.GetClipboardText());
        if (ctrl && Pressed(PaperKey.Z) && st.Undo != null)
        {
            text = st.Undo;
            st.Caret = st.Anchor = text.Length;
            undone = true;
        }
        if (Pressed(PaperKey.Backspace))
        {
            if (SelLength() > 0) DeleteSelection();
            else if (st.Caret > 0) { text = text.Remove(st.Caret - 1, 1); st.Caret = st.Anchor = st.Caret - 1; }
        }
        if (Pressed(PaperKey.Delete))
        {
            if (SelLength() > 0) DeleteSelection();
            else if (st.Caret < text.Length) text = text.Remove(st.Caret, 1);
        }
        if (Pressed(PaperKey.LeftArrow)) Move(SelLength() > 0 && !shift ? SelStart() : st.Caret - 1);
        if (Pressed(PaperKey.RightArrow)) Move(SelLength() > 0 && !shift ? SelStart() + SelLength() : st.Caret + 1);
        if (Pressed(PaperKey.Home)) Move(0);
        if (Pressed(PaperKey.End)) Move(text.Length);
        if (Pressed(PaperKey.Enter) || Pressed(PaperKey.KeypadEnter) || Pressed(PaperKey.Escape) || Pressed(PaperKey.Tab))
            _focusedId = null;

        if (_typed.Count > 0 || Enumerable.Range(0, KeyCount).Any(k => _keyDown[k] && !_keyWasDown[k]))
            st.Blink = 0f;
        if (text != before)
        {
            st.Undo = undone ? null : before;
            data.Value = text;
            data.OnChange?.Invoke(text);
        }
    }
}
