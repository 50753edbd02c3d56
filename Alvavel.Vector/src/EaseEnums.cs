namespace Alvavel.Vector;

/// <summary>The shape of an easing function.</summary>
public enum Ease
{
    /// <summary>
    /// Linear applies no easing; EaseDirection has no effect on it.
    /// </summary>
    Linear = 0,
    Sine = 1,
    Quad = 2,
    Cubic = 3,
    Quart = 4,
    Quint = 5,
    Expo = 6,
    Circ = 7,
    Back = 8,
    Elastic = 9,
    Bounce = 10,
}

/// <summary>Which end of an easing function is eased.</summary>
public enum EaseDirection
{
    In = 0,
    Out = 1,
    InOut = 2,
}
