/*
 * Kinds of ball contact, with None as the default value 0.
 */
namespace GallaVio.Core;

public enum HitKind
{
    None,
    Serve,
    JumpServe,
    Bump,
    Set,
    Spike,
    PerfectSpike,
    Block,
    SoftBlock,
    DiveSave,
    Tip
}
