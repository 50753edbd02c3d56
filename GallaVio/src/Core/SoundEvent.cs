/*
 * Sound identifiers; SoundSynth.Play treats Whistle through MatchWin as one contiguous range, so
 * their order matters.
 */
namespace GallaVio.Core;

public enum SoundEvent
{
    Bump,
    Set,
    Spike,
    PerfectSpike,
    Block,
    Dive,
    NetHit,
    Bounce,
    Whistle,
    PointWin,
    PointLose,
    MatchWin,
    UiClick,
    UiHover,
}
