using Raylib_cs;

namespace GallaVio.Core;

/// <summary>
/// The device an InputBind listens to; None is the unbound default.
/// </summary>
public enum InputDevice
{
    None,
    Keyboard,
    Mouse,
}

/// <summary>
/// One key or mouse button. The device travels with the code, so Mouse(Left) (code 0) differs
/// from default, which is unbound and never reads as down or pressed. Saved in settings.json.
/// </summary>
public readonly record struct InputBind(InputDevice Device, int Code)
{
    public static InputBind Key(KeyboardKey key) => new(InputDevice.Keyboard, (int)key);
    public static InputBind Mouse(MouseButton button) => new(InputDevice.Mouse, (int)button);

    public bool IsDown() => Device switch
    {
        InputDevice.Keyboard => Raylib.IsKeyDown((KeyboardKey)Code),
        InputDevice.Mouse => Raylib.IsMouseButtonDown((MouseButton)Code),
        _ => false,
    };

    public bool IsPressed() => Device switch
    {
        InputDevice.Keyboard => Raylib.IsKeyPressed((KeyboardKey)Code),
        InputDevice.Mouse => Raylib.IsMouseButtonPressed((MouseButton)Code),
        _ => false,
    };

    /// <summary>
    /// Short label for the HUD badges and the controls list, e.g. "W", "Space", "L-Shift",
    /// "Left Click".
    /// </summary>
    public string FormatLabel() => Device switch
    {
        InputDevice.Keyboard => FormatKey((KeyboardKey)Code),
        InputDevice.Mouse => (MouseButton)Code switch
        {
            MouseButton.Left => "Left Click",
            MouseButton.Right => "Right Click",
            MouseButton.Middle => "Middle Click",
            MouseButton.Side => "Mouse Side",
            MouseButton.Extra => "Mouse Extra",
            MouseButton.Forward => "Mouse Fwd",
            MouseButton.Back => "Mouse Back",
            _ => $"Mouse {Code}",
        },
        _ => "Unbound",
    };

    private static string FormatKey(KeyboardKey key)
    {
        // Letters and the digit row are their own character.
        if (key is >= KeyboardKey.A and <= KeyboardKey.Z) return ((char)key).ToString();
        if (key is >= KeyboardKey.Zero and <= KeyboardKey.Nine) return ((char)key).ToString();
        if (key is >= KeyboardKey.F1 and <= KeyboardKey.F12) return $"F{key - KeyboardKey.F1 + 1}";
        if (key is >= KeyboardKey.Kp0 and <= KeyboardKey.Kp9) return $"Num {key - KeyboardKey.Kp0}";
        return key switch
        {
            KeyboardKey.Null => "Unbound",
            KeyboardKey.Space => "Space",
            KeyboardKey.Enter => "Enter",
            KeyboardKey.KpEnter => "Num Enter",
            KeyboardKey.Tab => "Tab",
            KeyboardKey.Backspace => "Backspace",
            KeyboardKey.Escape => "Esc",
            KeyboardKey.LeftShift => "L-Shift",
            KeyboardKey.RightShift => "R-Shift",
            KeyboardKey.LeftControl => "L-Ctrl",
            KeyboardKey.RightControl => "R-Ctrl",
            KeyboardKey.LeftAlt => "L-Alt",
            KeyboardKey.RightAlt => "R-Alt",
            KeyboardKey.LeftSuper => "L-Super",
            KeyboardKey.RightSuper => "R-Super",
            KeyboardKey.Up => "Up",
            KeyboardKey.Down => "Down",
            KeyboardKey.Left => "Left",
            KeyboardKey.Right => "Right",
            KeyboardKey.Insert => "Ins",
            KeyboardKey.Delete => "Del",
            KeyboardKey.Home => "Home",
            KeyboardKey.End => "End",
            KeyboardKey.PageUp => "PgUp",
            KeyboardKey.PageDown => "PgDn",
            KeyboardKey.CapsLock => "Caps",
            KeyboardKey.Apostrophe => "'",
            KeyboardKey.Comma => ",",
            KeyboardKey.Minus => "-",
            KeyboardKey.Period => ".",
            KeyboardKey.Slash => "/",
            KeyboardKey.Semicolon => ";",
            KeyboardKey.Equal => "=",
            KeyboardKey.LeftBracket => "[",
            KeyboardKey.Backslash => "\\",
            KeyboardKey.RightBracket => "]",
            KeyboardKey.Grave => "`",
            _ => key.ToString(),
        };
    }
}
