/*
 * Holds one immutable set of input binds for the volleyball actions and answers per-frame input
 * queries about them. Get reads an action's bind and SetSingle replaces it, both keyed on
 * HotkeyAction. WithRebind chains these to swap a conflicting bind and produces a new instance.
 * IsActionDown and IsActionPressed poll the current bind. While an action still has its factory
 * bind, they also poll fallback aliases, which fire only when no other action owns them.
 * TryCaptureNextInput is a static per-frame poll that turns the next Raylib key or mouse press
 * into a bind.
 */
using Raylib_cs;

namespace GallaVio.Core;

/// <summary>
/// All volleyball hotkeys. Immutable record: rebinding returns a new instance
/// built with 'with'.
/// </summary>
public sealed record KeyBindings
{
    /// <summary>
    /// Factory instance built from the property initializers. IsActionDown and IsActionPressed
    /// compare against it to decide whether an action still has its default bind and may therefore
    /// use aliases.
    /// </summary>
    public static readonly KeyBindings Default = new();

    /// <summary>Rows shown on the Controls tab, in display order.</summary>
    public static readonly HotkeyEntry[] AllActions =
    [
        new(HotkeyAction.MoveUp,          "Move Forward"),
        new(HotkeyAction.MoveDown,        "Move Back"),
        new(HotkeyAction.MoveLeft,        "Move Left"),
        new(HotkeyAction.MoveRight,       "Move Right"),
        new(HotkeyAction.Sprint,          "Sprint"),
        new(HotkeyAction.Strafe,          "Strafe (Net Lock)"),
        new(HotkeyAction.Jump,            "Jump / Roof Block"),
        new(HotkeyAction.Hit,             "Bump / Spike / Serve"),
        new(HotkeyAction.Set,             "Set / Soft Tip"),
        new(HotkeyAction.Dive,            "Dive Save (Pancake)"),
        new(HotkeyAction.RecenterAim,     "Recenter Aim"),
        new(HotkeyAction.Camera,          "Cycle Camera"),
        new(HotkeyAction.Stats,           "Match Stats"),
        new(HotkeyAction.Mute,            "Mute Audio"),
        new(HotkeyAction.ControlsHint,    "Controls Overlay"),
        new(HotkeyAction.ToggleFps,       "FPS Counter"),
        new(HotkeyAction.ToggleFullscreen,"Fullscreen"),
        new(HotkeyAction.CalloutMine,     "Callout: Mine!"),
        new(HotkeyAction.CalloutSetMe,    "Callout: Set Me!"),
        new(HotkeyAction.CalloutQuick,    "Callout: Quick!"),
        new(HotkeyAction.CalloutNet,      "Callout: Net!"),
        new(HotkeyAction.PracticeSet,     "Practice: High Set"),
        new(HotkeyAction.PracticeServe,   "Practice: Receive"),
    ];

    /// <summary>
    /// Defaults for each action. A rebind replaces one of these through a with-copy in SetSingle,
    /// so an instance never changes after construction.
    /// </summary>
    public InputBind MoveUp         { get; init; } = InputBind.Key(KeyboardKey.W);
    public InputBind MoveDown       { get; init; } = InputBind.Key(KeyboardKey.S);
    public InputBind MoveLeft       { get; init; } = InputBind.Key(KeyboardKey.A);
    public InputBind MoveRight      { get; init; } = InputBind.Key(KeyboardKey.D);
    public InputBind Sprint         { get; init; } = InputBind.Key(KeyboardKey.LeftShift);
    public InputBind Strafe         { get; init; } = InputBind.Key(KeyboardKey.LeftAlt);
    public InputBind Jump           { get; init; } = InputBind.Key(KeyboardKey.Space);
    public InputBind Hit            { get; init; } = InputBind.Mouse(MouseButton.Left);
    public InputBind Set            { get; init; } = InputBind.Key(KeyboardKey.E);
    public InputBind Dive           { get; init; } = InputBind.Mouse(MouseButton.Right);
    public InputBind RecenterAim    { get; init; } = InputBind.Key(KeyboardKey.F);
    public InputBind Camera         { get; init; } = InputBind.Key(KeyboardKey.C);
    public InputBind Stats          { get; init; } = InputBind.Key(KeyboardKey.Tab);
    public InputBind Mute           { get; init; } = InputBind.Key(KeyboardKey.M);
    public InputBind ControlsHint   { get; init; } = InputBind.Key(KeyboardKey.F1);
    public InputBind ToggleFps      { get; init; } = InputBind.Key(KeyboardKey.F3);
    public InputBind ToggleFullscreen { get; init; } = InputBind.Key(KeyboardKey.F11);
    public InputBind CalloutMine    { get; init; } = InputBind.Key(KeyboardKey.One);
    public InputBind CalloutSetMe   { get; init; } = InputBind.Key(KeyboardKey.Two);
    public InputBind CalloutQuick   { get; init; } = InputBind.Key(KeyboardKey.Three);
    public InputBind CalloutNet     { get; init; } = InputBind.Key(KeyboardKey.Four);
    public InputBind PracticeSet    { get; init; } = InputBind.Key(KeyboardKey.R);
    public InputBind PracticeServe  { get; init; } = InputBind.Key(KeyboardKey.T);

    /// <summary>
    /// Maps an action to its property. An action with no arm here yields default, and WithRebind
    /// and the alias checks then compare against that value.
    /// </summary>
    public InputBind Get(HotkeyAction action) => action switch
    {
        HotkeyAction.MoveUp          => MoveUp,
        HotkeyAction.MoveDown        => MoveDown,
        HotkeyAction.MoveLeft        => MoveLeft,
        HotkeyAction.MoveRight       => MoveRight,
        HotkeyAction.Sprint          => Sprint,
        HotkeyAction.Strafe          => Strafe,
        HotkeyAction.Jump            => Jump,
        HotkeyAction.Hit             => Hit,
        HotkeyAction.Set             => Set,
        HotkeyAction.Dive            => Dive,
        HotkeyAction.RecenterAim     => RecenterAim,
        HotkeyAction.Camera          => Camera,
        HotkeyAction.Stats           => Stats,
        HotkeyAction.Mute            => Mute,
        HotkeyAction.ControlsHint    => ControlsHint,
        HotkeyAction.ToggleFps       => ToggleFps,
        HotkeyAction.ToggleFullscreen=> ToggleFullscreen,
        HotkeyAction.CalloutMine     => CalloutMine,
        HotkeyAction.CalloutSetMe    => CalloutSetMe,
        HotkeyAction.CalloutQuick    => CalloutQuick,
        HotkeyAction.CalloutNet      => CalloutNet,
        HotkeyAction.PracticeSet     => PracticeSet,
        HotkeyAction.PracticeServe   => PracticeServe,
        _ => default,
    };

    /// <summary>
    /// Rebinds one action, enforcing the one-bind-one-action rule: if the new
    /// bind is already taken by another action, that action takes over the
    /// displaced old bind (classic swap). Returns a new KeyBindings.
    /// </summary>
    public KeyBindings WithRebind(HotkeyAction action, InputBind newBind)
    {
        InputBind old = Get(action);
        // Returning this unchanged skips both the copy and the conflict search when the action
        // already holds newBind.
        if (old == newBind) return this; // already bound, nothing to do

        // The conflict search below calls Get on the original instance, not on rebound, so it
        // still sees every other action's pre-rebind bind.
        KeyBindings rebound = SetSingle(this, action, newBind);
        // Walks AllActions in display order and stops at the first other action holding newBind,
        // which receives old. With defaults, rebinding Hit to Right Mouse sets Hit to Right Mouse,
        // finds Dive on Right Mouse, and gives Dive the displaced Left Mouse. Only the first match
        // is swapped, and actions absent from AllActions are never searched.
        foreach (HotkeyEntry entry in AllActions)
        {
            if (entry.Action == action) continue;
            if (Get(entry.Action) == newBind)
            {
                rebound = SetSingle(rebound, entry.Action, old);
                break;
            }
        }
        return rebound;
    }

    /// <summary>
    /// True while the action's bind is held. Movement, Sprint, Strafe and Hit also accept a fixed
    /// alias key, but only while the action keeps its default bind. After MoveUp is rebound from W
    /// to I, the Up arrow no longer moves forward.
    /// </summary>
    public bool IsActionDown(HotkeyAction action)
    {
        InputBind bind = Get(action);
        if (bind.IsDown()) return true;

        // Aliases only apply while the action keeps its default bind.
        if (bind != Default.Get(action)) return false;
        // Each alias goes through CheckAliasDown, so it is ignored once another action is bound to
        // it. For example, binding Jump to J stops J from holding Hit. Enter counts as a Hit alias
        // only in IsActionPressed, not here.
        return action switch
        {
            HotkeyAction.MoveUp    => CheckAliasDown(InputBind.Key(KeyboardKey.Up), action),
            HotkeyAction.MoveDown  => CheckAliasDown(InputBind.Key(KeyboardKey.Down), action),
            HotkeyAction.MoveLeft  => CheckAliasDown(InputBind.Key(KeyboardKey.Left), action),
            HotkeyAction.MoveRight => CheckAliasDown(InputBind.Key(KeyboardKey.Right), action),
            HotkeyAction.Sprint    => CheckAliasDown(InputBind.Key(KeyboardKey.RightShift), action),
            HotkeyAction.Strafe    => CheckAliasDown(InputBind.Key(KeyboardKey.V), action),
            HotkeyAction.Hit       => CheckAliasDown(InputBind.Key(KeyboardKey.J), action),
            _ => false,
        };
    }

    /// <summary>
    /// Edge-triggered counterpart of IsActionDown with its own alias table. Hit, Set, Dive and
    /// RecenterAim have aliases here. The movement, Sprint and Strafe aliases of IsActionDown
    /// return false in this method.
    /// </summary>
    public bool IsActionPressed(HotkeyAction action)
    {
        InputBind bind = Get(action);
        if (bind.IsPressed()) return true;

        // Same default-bind gate as IsActionDown, so a rebound action answers only to its own
        // bind.
        if (bind != Default.Get(action)) return false;
        // For Hit and Dive, either alias is enough, and the || skips the second check once the
        // first reports a press.
        return action switch
        {
            // Bump aliases: J or Enter while Left Click is Hit.
            HotkeyAction.Hit    => CheckAliasPressed(InputBind.Key(KeyboardKey.J), action)
                                 || CheckAliasPressed(InputBind.Key(KeyboardKey.Enter), action),
            // K works as a Set alias while E sits on Set.
            HotkeyAction.Set    => CheckAliasPressed(InputBind.Key(KeyboardKey.K), action),
            // Q/Left Ctrl are Dive aliases while Right Click sits on Dive.
            HotkeyAction.Dive   => CheckAliasPressed(InputBind.Key(KeyboardKey.Q), action)
                                 || CheckAliasPressed(InputBind.Key(KeyboardKey.LeftControl), action),
            // Middle mouse recenters while F sits on RecenterAim.
            HotkeyAction.RecenterAim => CheckAliasPressed(InputBind.Mouse(MouseButton.Middle), action),
            _ => false,
        };
    }

    /// <summary>
    /// An alias fires only while no other action is bound to it.
    /// </summary>
    private bool CheckAliasDown(InputBind alias, HotkeyAction owner) =>
        !IsBoundToAnotherAction(alias, owner) && alias.IsDown();

    /// <summary>
    /// Press-edge form of CheckAliasDown. It runs the same ownership check before polling the
    /// alias.
    /// </summary>
    private bool CheckAliasPressed(InputBind alias, HotkeyAction owner) =>
        !IsBoundToAnotherAction(alias, owner) && alias.IsPressed();

    /// <summary>
    /// Linear scan over AllActions that compares each other action's current bind with bind. The
    /// owner is skipped so an action never blocks its own alias.
    /// </summary>
    private bool IsBoundToAnotherAction(InputBind bind, HotkeyAction owner)
    {
        foreach (HotkeyEntry entry in AllActions)
            if (entry.Action != owner && Get(entry.Action) == bind) return true;
        return false;
    }

    /// <summary>
    /// Copies kb with exactly one property replaced through the record's with expression. An action
    /// with no arm returns kb itself.
    /// </summary>
    private static KeyBindings SetSingle(KeyBindings kb, HotkeyAction action, InputBind bind) => action switch
    {
        HotkeyAction.MoveUp          => kb with { MoveUp = bind },
        HotkeyAction.MoveDown        => kb with { MoveDown = bind },
        HotkeyAction.MoveLeft        => kb with { MoveLeft = bind },
        HotkeyAction.MoveRight       => kb with { MoveRight = bind },
        HotkeyAction.Sprint          => kb with { Sprint = bind },
        HotkeyAction.Strafe          => kb with { Strafe = bind },
        HotkeyAction.Jump            => kb with { Jump = bind },
        HotkeyAction.Hit             => kb with { Hit = bind },
        HotkeyAction.Set             => kb with { Set = bind },
        HotkeyAction.Dive            => kb with { Dive = bind },
        HotkeyAction.RecenterAim     => kb with { RecenterAim = bind },
        HotkeyAction.Camera          => kb with { Camera = bind },
        HotkeyAction.Stats           => kb with { Stats = bind },
        HotkeyAction.Mute            => kb with { Mute = bind },
        HotkeyAction.ControlsHint    => kb with { ControlsHint = bind },
        HotkeyAction.ToggleFps       => kb with { ToggleFps = bind },
        HotkeyAction.ToggleFullscreen=> kb with { ToggleFullscreen = bind },
        HotkeyAction.CalloutMine     => kb with { CalloutMine = bind },
        HotkeyAction.CalloutSetMe    => kb with { CalloutSetMe = bind },
        HotkeyAction.CalloutQuick    => kb with { CalloutQuick = bind },
        HotkeyAction.CalloutNet      => kb with { CalloutNet = bind },
        HotkeyAction.PracticeSet     => kb with { PracticeSet = bind },
        HotkeyAction.PracticeServe   => kb with { PracticeServe = bind },
        _ => kb,
    };

    /// <summary>
    /// One-frame poll used by the rebind UI to grab the player's next press.
    /// Returns ESC as "cancel" (captured == false, canceled == true);
    /// modifier tapped alone still counts as a key, so LShift/LCtrl bind fine.
    /// </summary>
    public static bool TryCaptureNextInput(out InputBind captured, out bool canceled)
    {
        // Escape is checked first, so a frame where Escape and another input are both pressed
        // cancels rather than capturing.
        if (Raylib.IsKeyPressed(KeyboardKey.Escape))
        {
            captured = default;
            canceled = true;
            return false;
        }

        // From here on the result is never a cancel, and every remaining return path assigns
        // captured.
        canceled = false;

        // Mouse buttons first.
        foreach (MouseButton button in CaptureMouseButtons)
        {
            // Buttons are tried in CaptureMouseButtons order, so if two go down in the same frame,
            // the earlier entry wins.
            if (Raylib.IsMouseButtonPressed(button))
            {
                captured = InputBind.Mouse(button);
                return true;
            }
        }

        // Modifiers, navigation and F-row by name.
        foreach (KeyboardKey key in CaptureSpecialKeys)
        {
            // Named keys are polled directly with IsKeyPressed, and a match returns before the
            // GetKeyPressed fallback runs.
            if (Raylib.IsKeyPressed(key))
            {
                captured = InputBind.Key(key);
                return true;
            }
        }

        // Any other key pressed this frame; 0 means none. Escape is excluded.
        int keyCode = Raylib.GetKeyPressed();
        // GetKeyPressed takes the next key from Raylib's pressed-key queue and returns 0 when the
        // queue is empty. An Escape code from the queue falls through to the no-capture result
        // instead of becoming a bind.
        if (keyCode > 0 && keyCode != (int)KeyboardKey.Escape)
        {
            captured = InputBind.Key((KeyboardKey)keyCode);
            return true;
        }

        // Nothing was pressed this frame, so the method returns false with canceled false, which
        // lets the caller tell waiting apart from a cancel.
        captured = default;
        return false;
    }

    /// <summary>
    /// Polling order for mouse capture. A button missing here can never be captured as a bind.
    /// </summary>
    private static readonly MouseButton[] CaptureMouseButtons =
    {
        MouseButton.Left,
        MouseButton.Right,
        MouseButton.Middle,
        MouseButton.Side,
        MouseButton.Extra,
        MouseButton.Forward,
        MouseButton.Back,
    };

    /// <summary>
    /// Non-character keys captured by name (modifiers, tab, space, enter,
    /// keypad enter, backspace, arrows, F-row), checked before the
    /// GetKeyPressed() fallback in TryCaptureNextInput.
    /// </summary>
    private static readonly KeyboardKey[] CaptureSpecialKeys =
    {
        KeyboardKey.LeftShift,    KeyboardKey.RightShift,
        KeyboardKey.LeftControl,  KeyboardKey.RightControl,
        KeyboardKey.LeftAlt,      KeyboardKey.RightAlt,
        KeyboardKey.Tab,          KeyboardKey.Space,
        KeyboardKey.Enter,        KeyboardKey.KpEnter,
        KeyboardKey.Backspace,
        KeyboardKey.Up,           KeyboardKey.Down,
        KeyboardKey.Left,         KeyboardKey.Right,
        KeyboardKey.F1,           KeyboardKey.F2,
        KeyboardKey.F3,           KeyboardKey.F4,
        KeyboardKey.F5,           KeyboardKey.F6,
        KeyboardKey.F7,           KeyboardKey.F8,
        KeyboardKey.F9,           KeyboardKey.F10,
        KeyboardKey.F11,          KeyboardKey.F12,
    };
}
