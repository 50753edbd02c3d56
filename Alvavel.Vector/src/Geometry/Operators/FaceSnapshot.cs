namespace Alvavel.Vector.Geometry.Operators;

/// <summary>
/// A face's corners, positions and attributes copied before an edit removes it, so the faces
/// that replace it can take its data over.
/// </summary>
internal sealed class FaceSnapshot
{
    private readonly Dictionary<string, GeometryData.AttributeValue> _attributes;
    private readonly Float3[] _points;
    private readonly Float3 _normal;

    /// <summary>The corners in the face's winding.</summary>
    internal List<GeometryData.Vertex> Vertices { get; }

    /// <summary>The loop attributes of each corner, matching Vertices by index.</summary>
    internal List<Dictionary<string, GeometryData.AttributeValue>> Loops { get; }

    private FaceSnapshot(GeometryData.Face face)
    {
        Vertices = face.NeighborVertices();
        Loops = face.Loops().Select(l => AttributeTransfer.Copy(l.Attributes)).ToList();
        _attributes = AttributeTransfer.Copy(face.Attributes);
        _points = Vertices.Select(v => v.Point).ToArray();
        _normal = face.Normal();
    }

    internal static FaceSnapshot Capture(GeometryData mesh, GeometryData.Face face) => new(face);

    /// <summary>Gives the face the captured face attributes, then writes any overrides over them.</summary>
    internal void ApplyFaceAttributes(GeometryData.Face face, Dictionary<string, GeometryData.AttributeValue>? overrides = null)
    {
        AttributeTransfer.Apply(_attributes, face.Attributes);
        if (overrides != null)
            foreach (var (name, value) in overrides)
                face.Attributes[name] = value.Clone();
    }

    /// <summary>The captured loop attributes of the corner at v, or null when v was no corner.</summary>
    internal Dictionary<string, GeometryData.AttributeValue>? LoopOf(GeometryData.Vertex v)
    {
        int index = Vertices.IndexOf(v);
        return index < 0 ? null : Loops[index];
    }

    /// <summary>Sets each corner's loop attributes from the source for its vertex; a null answer leaves the corner as it is.</summary>
    internal static void ApplyLoops(GeometryData.Face face, Func<GeometryData.Vertex, Dictionary<string, GeometryData.AttributeValue>?> source)
    {
        foreach (var loop in face.Loops())
            AttributeTransfer.Apply(source(loop.Vert), loop.Attributes);
    }

    /// <summary>How far the point lies from the captured face's plane.</summary>
    internal float PlaneDistance(Float3 p) => MathF.Abs(Float3.Dot(p - _points[0], _normal));

    /// <summary>
    /// The loop attributes interpolated at the point (projected onto the face's plane) with mean
    /// value weights of the corners: exact at a corner, linear along a side.
    /// </summary>
    internal Dictionary<string, GeometryData.AttributeValue> Sample(GeometryData mesh, Float3 p) =>
        GeometryOperators.Blend(mesh.LoopAttributes, Loops, Weights(p));

    private float[] Weights(Float3 p)
    {
        int n = _points.Length;
        var weights = new float[n];
        var axis = MathF.Abs(_normal.X) < 0.9f ? Float3.UnitX : Float3.UnitY;
        var u = Float3.Normalize(Float3.Cross(_normal, axis));
        var w = Float3.Cross(_normal, u);
        var s = new (double X, double Y)[n];
        var r = new double[n];
        int nearest = 0;
        for (int i = 0; i < n; i++)
        {
            var d = _points[i] - p;
            s[i] = (Float3.Dot(d, u), Float3.Dot(d, w));
            r[i] = Math.Sqrt(s[i].X * s[i].X + s[i].Y * s[i].Y);
            if (r[i] < r[nearest]) nearest = i;
        }
        // A face with no plane, or a point on a corner, takes that corner alone.
        if (Float3.LengthSquared(_normal) < 0.5f || r[nearest] < 1e-6)
        {
            weights[nearest] = 1;
            return weights;
        }

        var tanHalf = new double[n];
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            double area = s[i].X * s[j].Y - s[i].Y * s[j].X;
            double dot = s[i].X * s[j].X + s[i].Y * s[j].Y;
            if (Math.Abs(area) <= 1e-9 * r[i] * r[j])
            {
                // On the side between corners i and j: linear between the two.
                if (dot < 0)
                {
                    weights[i] = (float)(r[j] / (r[i] + r[j]));
                    weights[j] = (float)(r[i] / (r[i] + r[j]));
                    return weights;
                }
                continue;
            }
            tanHalf[i] = (r[i] * r[j] - dot) / area;
        }
        double sum = 0;
        var raw = new double[n];
        for (int i = 0; i < n; i++)
        {
            raw[i] = (tanHalf[(i + n - 1) % n] + tanHalf[i]) / r[i];
            sum += raw[i];
        }
        if (Math.Abs(sum) < 1e-12)
        {
            weights[nearest] = 1;
            return weights;
        }
        for (int i = 0; i < n; i++) weights[i] = (float)(raw[i] / sum);
        return weights;
    }
}
