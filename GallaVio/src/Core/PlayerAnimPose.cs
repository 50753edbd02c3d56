/*
 * Body poses a player model can display, with Idle as the default.
 */
namespace GallaVio.Core;

public enum PlayerAnimPose
{
    Idle,
    Run,
    Jump,
    Bump,
    Set,
    Spike,
    Block,
    Dive,
    Celebrate,
}
