using GallaVio.Core;

namespace GallaVio.Simulation;

/// <summary>What a hit / spike produced - kind of hit, sound event, intensity,
/// popup text (or null), hit-stop, screen-shake amount, and speed in km/h.</summary>
public readonly record struct ShotResult(
    HitKind Kind,
    SoundEvent Sound,
    float Intensity,
    string? PopupText,
    float HitStop,
    float ScreenShake,
    float SpeedKmh);
