/*
 * Rebindable input actions, plus teammate callouts whose default value is None; PracticeSet and
 * PracticeServe are listed last among the actions.
 */
namespace GallaVio.Core;

public enum HotkeyAction
{
    MoveUp,
    MoveDown,
    MoveLeft,
    MoveRight,
    Sprint,
    Strafe,
    Jump,
    Hit,
    Set,
    Dive,
    RecenterAim,
    Camera,
    Stats,
    Mute,
    ControlsHint,
    ToggleFps,
    ToggleFullscreen,
    CalloutMine,
    CalloutSetMe,
    CalloutQuick,
    CalloutNet,
    PracticeSet,
    PracticeServe,
}

public enum TeammateCallout
{
    None,
    Mine,
    SetMe,
    QuickSet,
    CoverNet,
}
