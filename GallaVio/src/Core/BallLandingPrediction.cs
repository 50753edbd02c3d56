/*
 * Describes a predicted ball landing point and timing; None, with Valid false, means no prediction
 * exists.
 */
using System.Numerics;

namespace GallaVio.Core;

public readonly record struct BallLandingPrediction(
    bool Valid,
    Vector3 Point,
    float TimeToImpact,
    bool InBounds,
    Team LandingSide)
{
    public static BallLandingPrediction None => new(false, Vector3.Zero, 0f, false, Team.Home);
}
