namespace Alvavel.Vector;

/// <summary>
/// An axis-aligned rectangle of whole pixels as its top-left corner and its size.
/// </summary>
[Serializable]
public struct IntRect
{
    public Int2 Min;
    public Int2 Size;

    public IntRect(Int2 min, Int2 size)
    {
        Min = min;
        Size = size;
    }

    public IntRect(int x, int y, int width, int height) : this(new Int2(x, y), new Int2(width, height)) { }
}
