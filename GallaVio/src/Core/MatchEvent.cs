/*
 * Pairs a sound cue with its world position, intensity, optional popup text and hit kind.
 */
using System.Numerics;

namespace GallaVio.Core;

public readonly record struct MatchEvent(
    SoundEvent Sound,
    Vector3 WorldPos,
    float Intensity,
    string? PopupText = null,
    HitKind HitKind = HitKind.None);
