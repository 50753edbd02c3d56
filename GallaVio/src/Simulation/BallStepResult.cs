using System.Numerics;
using GallaVio.Core;

namespace GallaVio.Simulation;

/// <summary>Outcome of a simulation step.</summary>
public readonly record struct BallStepResult(
    bool HitFloor,
    bool HitNet,
    bool CrossedNet,
    Vector3 ContactPoint,
    float ImpactSpeed,
    bool CrossedOutsideAntenna = false,
    bool CrossedUnderNet = false,
    bool ClippedTopTape = false,
    Vector3 PreImpactVelocity = default);
