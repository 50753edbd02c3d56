namespace Alvavel.Vector;

/// <summary>How a curve's value is interpolated from one key to the next.</summary>
public enum CurveInterpolation : byte
{
    /// <summary>Linear interpolation between keys.</summary>
    Linear = 0,
    /// <summary>Hold previous value until the next key's time.</summary>
    Step = 1,
    /// <summary>Hermite cubic spline through the key using tangents.</summary>
    CubicSpline = 2,
}

/// <summary>How a curve key's tangents are derived when not explicitly edited.</summary>
public enum CurveTangentMode : byte
{
    /// <summary>Tangents are zero.</summary>
    Flat = 0,
    /// <summary>Tangents point toward neighboring keys in a straight line.</summary>
    Linear = 1,
    /// <summary>Tangents are computed from neighboring key positions.</summary>
    Auto = 2,
    /// <summary>Same as <see cref="Auto"/> but tangents are clamped to prevent overshoot.</summary>
    ClampedAuto = 3,
}

/// <summary>How the curve evaluates outside its range of keys.</summary>
public enum CurveWrapMode : byte
{
    /// <summary>Values are clamped to the first and last key values.</summary>
    Clamp = 0,
    /// <summary>Curve repeats from the first key after passing the last key.</summary>
    Loop = 1,
    /// <summary>Curve ping-pongs between the first and last key.</summary>
    PingPong = 2,
    /// <summary>Curve repeats and accumulates the value offset per cycle.</summary>
    CycleOffset = 3,
    /// <summary>Curve extrapolates beyond the first and last keys.</summary>
    Extrapolate = 4,
}
