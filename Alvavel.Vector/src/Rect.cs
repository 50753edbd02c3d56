namespace Alvavel.Vector;

/// <summary>
/// An axis-aligned rectangle as its top-left corner and its size.
/// </summary>
[Serializable]
public struct Rect
{
    public Float2 Min;
    public Float2 Size;

    public Rect(Float2 min, Float2 size)
    {
        Min = min;
        Size = size;
    }

    public Rect(float x, float y, float width, float height) : this(new Float2(x, y), new Float2(width, height)) { }
}
