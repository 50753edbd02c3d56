namespace Alvavel.Vector;

/// <summary>How gradient color is determined at a location.</summary>
public enum GradientMode : byte
{
    /// <summary>Color is interpolated between color stops.</summary>
    Blend = 0,
    /// <summary>Color is fixed to the lowest color stop at or below the location.</summary>
    Fixed = 1,
}
