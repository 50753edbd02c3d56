namespace Alvavel.Vector;

/// <summary>
/// Scalar helpers shared by the vector types, each in a float and a double form.
/// </summary>
public static class Maths
{
    public static float Sqrt(float x) => MathF.Sqrt(x);

    public static double Sqrt(double x) => Math.Sqrt(x);

    public static float Acos(float x) => MathF.Acos(x);

    public static double Acos(double x) => Math.Acos(x);

    public static float Abs(float x) => MathF.Abs(x);

    public static double Abs(double x) => Math.Abs(x);

    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;

    public static float Saturate(float value) => Clamp(value, 0f, 1f);

    public static double Saturate(double value) => Clamp(value, 0.0, 1.0);

    /// <summary>t is not clamped: values outside 0..1 extrapolate.</summary>
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>t is not clamped: values outside 0..1 extrapolate.</summary>
    public static double Lerp(double a, double b, double t) => a + (b - a) * t;
}
