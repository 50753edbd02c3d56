/*
 * Samples one frame of keyboard, gamepad and mouse state into a PlayerInput for the local human
 * player. Movement keys and the left stick build forward and right axes, which are combined with
 * the camera's ground-plane basis so directions follow the view. Each action combines its key
 * binding with gamepad slot 0 buttons, reading pressed state for one-shot actions and down state
 * for held ones. The method also drives the camera rig, applying wheel zoom and aim recentering
 * before asking it for a court aim point under the mouse, which goes both into the input and out
 * through aimXZ.
 */
using System;
using System.Numerics;
using Raylib_cs;
using GallaVio.Rendering;
using GallaVio.Simulation;

namespace GallaVio.Core;

/// <summary>Reads keyboard + mouse + gamepad into a PlayerInput.</summary>
public static class InputReader
{
    public static PlayerInput ReadHumanInput(CameraRig camRig, KeyBindings controls, out Vector2? aimXZ, Team localTeam = Team.Home)
    {
        // Scaling these camera directions by the axes makes the forward key move relative to the
        // view instead of a fixed world direction.
        var (fwd, right) = camRig.GetMovementBasisXZ();

        float forwardAxis = 0f;
        float rightAxis = 0f;
        if (controls.IsActionDown(HotkeyAction.MoveUp)) forwardAxis += 1f;
        if (controls.IsActionDown(HotkeyAction.MoveDown)) forwardAxis -= 1f;
        if (controls.IsActionDown(HotkeyAction.MoveRight)) rightAxis += 1f;
        if (controls.IsActionDown(HotkeyAction.MoveLeft)) rightAxis -= 1f;

        // Gamepad left stick (only used if connected)
        bool hasPad = Raylib.IsGamepadAvailable(0);
        if (hasPad)
        {
            float lx = Raylib.GetGamepadAxisMovement(0, GamepadAxis.LeftX);
            float ly = Raylib.GetGamepadAxisMovement(0, GamepadAxis.LeftY);
            // 0.18 is the stick dead zone, so a resting stick does not drift, and stick values add
            // to any key axes held at the same time.
            if (MathF.Abs(lx) > 0.18f) rightAxis += lx;
            if (MathF.Abs(ly) > 0.18f) forwardAxis -= ly;    // up = forward
        }

        var move = fwd * forwardAxis + right * rightAxis;
        // Caps the length at 1 so combining two directions is not faster, while a partial stick
        // tilt keeps its smaller magnitude.
        if (move.LengthSquared() > 1f) move = Vector2.Normalize(move);

        bool sprint = controls.IsActionDown(HotkeyAction.Sprint)
                      || (hasPad && Raylib.IsGamepadButtonDown(0, GamepadButton.LeftTrigger1));
        bool strafe = controls.IsActionDown(HotkeyAction.Strafe)
                      || (hasPad && Raylib.IsGamepadButtonDown(0, GamepadButton.LeftTrigger2));

        bool jumpPressed = controls.IsActionPressed(HotkeyAction.Jump) || (hasPad && Raylib.IsGamepadButtonPressed(0, GamepadButton.RightFaceDown));
        bool jumpHeld = controls.IsActionDown(HotkeyAction.Jump) || (hasPad && Raylib.IsGamepadButtonDown(0, GamepadButton.RightFaceDown));
        bool hitPressed = controls.IsActionPressed(HotkeyAction.Hit)
                       || (hasPad && (Raylib.IsGamepadButtonPressed(0, GamepadButton.RightFaceLeft) || Raylib.IsGamepadButtonPressed(0, GamepadButton.RightTrigger1)));
        bool hitHeld = controls.IsActionDown(HotkeyAction.Hit)
                       || (hasPad && (Raylib.IsGamepadButtonDown(0, GamepadButton.RightFaceLeft) || Raylib.IsGamepadButtonDown(0, GamepadButton.RightTrigger1)));

        bool setPressed = controls.IsActionPressed(HotkeyAction.Set) || (hasPad && Raylib.IsGamepadButtonPressed(0, GamepadButton.RightFaceUp));
        bool divePressed = controls.IsActionPressed(HotkeyAction.Dive) || (hasPad && Raylib.IsGamepadButtonPressed(0, GamepadButton.RightFaceRight));

        var callout = TeammateCallout.None;
        // Only one callout is taken per frame, and if several keys are pressed together the
        // earlier check wins, from Mine down to CoverNet.
        if (controls.IsActionPressed(HotkeyAction.CalloutMine))
            callout = TeammateCallout.Mine;
        else if (controls.IsActionPressed(HotkeyAction.CalloutSetMe))
            callout = TeammateCallout.SetMe;
        else if (controls.IsActionPressed(HotkeyAction.CalloutQuick))
            callout = TeammateCallout.QuickSet;
        else if (controls.IsActionPressed(HotkeyAction.CalloutNet))
            callout = TeammateCallout.CoverNet;

        // Mouse wheel → camera zoom
        float wheel = Raylib.GetMouseWheelMove();
        if (MathF.Abs(wheel) > 0.01f) camRig.AdjustZoom(wheel);

        // Runs before the aim query below, so a recenter made this frame comes before that query.
        if (controls.IsActionPressed(HotkeyAction.RecenterAim))
            camRig.RecenterMouseAim(localTeam);

        // AimTargetXZ still receives mouseAim when hasAim is false, so readers must check
        // HasExplicitAim.
        bool hasAim = camRig.TryGetMouseCourtAim(Raylib.GetMousePosition(), out var mouseAim, localTeam);
        // Null when no court aim was found, letting callers tell that apart from a real aim at the
        // origin.
        aimXZ = hasAim ? mouseAim : null;

        return new PlayerInput
        {
            MoveXZ = move,
            Sprint = sprint,
            Strafe = strafe,
            JumpPressed = jumpPressed,
            JumpHeld = jumpHeld,
            HitPressed = hitPressed,
            HitHeld = hitHeld,
            SetPressed = setPressed,
            DivePressed = divePressed,
            CalloutPressed = callout,
            AimTargetXZ = mouseAim,
            HasExplicitAim = hasAim,
        };
    }
}
