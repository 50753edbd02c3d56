/*
 * A mutable per-player input record holding a movement vector, sprint, strafe, jump, hit, set and
 * dive flags, a callout, and an aim point with HasExplicitAim.
 */
using System.Numerics;
using GallaVio.Core;

namespace GallaVio.Simulation;

public struct PlayerInput
{
    public Vector2 MoveXZ;
    public bool Sprint;
    public bool Strafe;
    public bool JumpPressed;
    public bool JumpHeld;
    public bool HitPressed;
    public bool HitHeld;
    public bool SetPressed;
    public bool DivePressed;
    public TeammateCallout CalloutPressed;
    public Vector2 AimTargetXZ;
    public bool HasExplicitAim;
}
