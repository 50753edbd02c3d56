namespace Alvavel.Vector.Geometry.Operators;

/// <summary>Deep copies of element attribute dictionaries.</summary>
internal static class AttributeTransfer
{
    /// <summary>A new dictionary holding clones of every value.</summary>
    internal static Dictionary<string, GeometryData.AttributeValue> Copy(Dictionary<string, GeometryData.AttributeValue> source)
    {
        var copy = new Dictionary<string, GeometryData.AttributeValue>(source.Count);
        foreach (var (name, value) in source)
            copy[name] = value.Clone();
        return copy;
    }

    /// <summary>
    /// Makes target hold clones of exactly the values of source, so flags that source lacks are
    /// cleared on target too. A null source leaves target as it is.
    /// </summary>
    internal static void Apply(Dictionary<string, GeometryData.AttributeValue>? source, Dictionary<string, GeometryData.AttributeValue> target)
    {
        if (source == null || ReferenceEquals(source, target)) return;
        target.Clear();
        foreach (var (name, value) in source)
            target[name] = value.Clone();
    }
}
