namespace Alvavel.Vector.Geometry.Operators;

/// <summary>Small helpers shared by the operators: edge keys and attribute interpolation.</summary>
internal static class GeometryOperators
{
    /// <summary>The same key for (a, b) and (b, a): the earlier created vertex comes first.</summary>
    internal static (GeometryData.Vertex, GeometryData.Vertex) GetCanonicalEdge(GeometryData.Vertex a, GeometryData.Vertex b) =>
        a.Serial <= b.Serial ? (a, b) : (b, a);

    /// <summary>
    /// Sets the target's vertex attributes to those of a and b blended at t (0 gives a, 1 gives
    /// b): float layers are interpolated, int layers taken from the nearer end.
    /// </summary>
    internal static void AttributeLerp(GeometryData mesh, GeometryData.Vertex target, GeometryData.Vertex a, GeometryData.Vertex b, float t)
    {
        var blended = Blend(mesh.VertexAttributes, [a.Attributes, b.Attributes], [1 - t, t]);
        AttributeTransfer.Apply(blended, target.Attributes);
    }

    /// <summary>
    /// The weighted blend of the sources for each defined layer. Float layers are summed with
    /// the weights renormalized over the sources that hold a value; int layers take the value of
    /// the heaviest source that holds one. Layers no source holds are left out.
    /// </summary>
    internal static Dictionary<string, GeometryData.AttributeValue> Blend(IEnumerable<GeometryData.AttributeDefinition> definitions,
        IReadOnlyList<Dictionary<string, GeometryData.AttributeValue>> sources, IReadOnlyList<float> weights)
    {
        var result = new Dictionary<string, GeometryData.AttributeValue>();
        foreach (var definition in definitions)
        {
            if (definition.Type.BaseType == GeometryData.AttributeBaseType.Float)
            {
                float total = 0;
                int length = 0;
                for (int i = 0; i < sources.Count; i++)
                    if (sources[i].TryGetValue(definition.Name, out var value) && value is GeometryData.FloatAttributeValue f)
                    {
                        total += weights[i];
                        length = Math.Max(length, f.Data.Length);
                    }
                if (MathF.Abs(total) < 1e-12f) continue;
                var data = new float[length];
                for (int i = 0; i < sources.Count; i++)
                    if (sources[i].TryGetValue(definition.Name, out var value) && value is GeometryData.FloatAttributeValue f)
                        for (int k = 0; k < f.Data.Length; k++)
                            data[k] += f.Data[k] * weights[i] / total;
                result[definition.Name] = new GeometryData.FloatAttributeValue { Data = data };
            }
            else
            {
                GeometryData.AttributeValue? best = null;
                float bestWeight = float.NegativeInfinity;
                for (int i = 0; i < sources.Count; i++)
                    if (sources[i].TryGetValue(definition.Name, out var value) && weights[i] > bestWeight)
                        (best, bestWeight) = (value, weights[i]);
                if (best != null) result[definition.Name] = best.Clone();
            }
        }
        return result;
    }
}
