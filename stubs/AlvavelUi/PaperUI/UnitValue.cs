// Stand-in replacing the maker's Alvavel.PaperUI.LayoutEngine library (not available): the size unit
// that volli's UI files pass to Width, Height, Size, Padding, Left, Top and Bottom.
namespace Alvavel.PaperUI.LayoutEngine;

public enum UnitType { Pixels, Percentage, Stretch, Auto }

/// <summary>
/// A length: fixed pixels, a percentage of the parent's content size, a share of the free space
/// (Stretch) or the size of the content (Auto). A plain number converts to pixels.
/// </summary>
public readonly struct UnitValue
{
    public readonly UnitType Type;
    public readonly float Value;

    public UnitValue(UnitType type, float value)
    {
        Type = type;
        Value = value;
    }

    public static UnitValue Pixels(float px) => new(UnitType.Pixels, px);
    public static UnitValue Percentage(float percent) => new(UnitType.Percentage, percent);
    public static UnitValue Stretch(float factor = 1f) => new(UnitType.Stretch, factor);
    public static UnitValue Auto => new(UnitType.Auto, 0f);

    public static implicit operator UnitValue(float px) => Pixels(px);

    /// <summary>Pixels for a fixed or percentage length; Stretch and Auto give <paramref name="fallback"/>.</summary>
    internal float Resolve(float parentSize, float fallback = 0f) => Type switch
    {
        UnitType.Pixels => Value,
        UnitType.Percentage => parentSize * Value / 100f,
        _ => fallback,
    };
}
