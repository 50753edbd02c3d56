/*
 * Three rendering quality presets, ordered from Low up to High.
 */
namespace GallaVio.Core;

public enum GraphicsQuality
{
    Low,
    Medium,
    High
}
