/*
 * Stages of a point, from serve setup through rally to match end.
 */
namespace GallaVio.Core;

public enum MatchPhase
{
    ServeReady,
    ServeTossed,
    Rally,
    PointScored,
    MatchFinished
}
