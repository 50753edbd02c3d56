/*
 * Merges mesh vertices that lie within a threshold distance of each other into one shared vertex.
 * Candidates are bucketed into a grid whose cells are one threshold wide, so each vertex is only
 * compared against the 27 cells around it. Each cluster collapses into its lowest-index member,
 * which moves to the cluster centroid and takes averaged attributes. Faces touching merged
 * vertices are captured, removed and rebuilt with remapped corners, then edge attributes and loose
 * edges are restored and the merged-away vertices deleted. Both entry points return the number of
 * vertices merged away.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Alvavel.Vector.Geometry;

namespace Alvavel.Vector.Geometry.Operators;

/// <summary>Collapses nearly coincident vertices into a single shared vertex.</summary>
internal static class VertexWeldOp
{
    internal static int WeldVertices(GeometryData mesh, float threshold = GeometryData.CoincidentDistance)
    {
        return Weld(mesh, mesh.Vertices.ToList(), threshold);
    }

    /// <summary>
    /// Only vertices within threshold of at least one target become candidates; each vertex is
    /// tested against every target.
    /// </summary>
    internal static int WeldVerticesAtPositions(GeometryData mesh, IEnumerable<Float3> targetPositions, float threshold)
    {
        if (threshold <= 0) return 0;
        var targets = targetPositions.ToList();
        var candidates = mesh.Vertices
            .Where(v => targets.Any(t => Float3.Distance(v.Point, t) <= threshold))
            .ToList();
        return Weld(mesh, candidates, threshold);
    }

    private readonly record struct Cell(int X, int Y, int Z);

    /// <summary>
    /// With cell size equal to threshold, any two points within threshold share a cell or sit in
    /// adjacent ones. Example: size 0.1 and point (0.25, -0.05, 0) give cell (2, -1, 0).
    /// </summary>
    private static Cell CellOf(Float3 p, float size) => new(
        (int)MathF.Floor(p.X / size),
        (int)MathF.Floor(p.Y / size),
        (int)MathF.Floor(p.Z / size));

    private static int Weld(GeometryData mesh, List<GeometryData.Vertex> candidates, float threshold)
    {
        // The threshold check also keeps CellOf from dividing by zero.
        if (threshold <= 0 || candidates.Count < 2) return 0;

        var grid = new Dictionary<Cell, List<int>>();
        for (int i = 0; i < candidates.Count; i++)
        {
            var cell = CellOf(candidates[i].Point, threshold);
            if (!grid.TryGetValue(cell, out var bucket))
                grid[cell] = bucket = new List<int>();
            bucket.Add(i);
        }

        // consumed holds vertices already folded into an earlier cluster; mapping sends each of
        // them to its surviving vertex.
        var consumed = new HashSet<GeometryData.Vertex>();
        var mapping = new Dictionary<GeometryData.Vertex, GeometryData.Vertex>();

        for (int i = 0; i < candidates.Count; i++)
        {
            var v1 = candidates[i];
            if (consumed.Contains(v1)) continue;

            var cluster = new List<int> { i };
            var baseCell = CellOf(v1.Point, threshold);
            for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            for (int dz = -1; dz <= 1; dz++)
            {
                if (!grid.TryGetValue(new Cell(baseCell.X + dx, baseCell.Y + dy, baseCell.Z + dz), out var bucket)) continue;
                foreach (int j in bucket)
                {
                    // An earlier unconsumed candidate within range would already have pulled this
                    // one into its own cluster, so only later indices need checking. Clusters are
                    // measured from v1 alone, so two members can be up to twice the threshold
                    // apart.
                    if (j <= i) continue;
                    var v2 = candidates[j];
                    if (consumed.Contains(v2)) continue;
                    if (Float3.Distance(v1.Point, v2.Point) <= threshold)
                        cluster.Add(j);
                }
            }

            if (cluster.Count < 2) continue;
            // Every added index is greater than i, so after sorting v1 stays first and becomes the
            // survivor.
            cluster.Sort();

            var clusterVertices = cluster.Select(m => candidates[m]).ToList();
            var centroid = Float3.Zero;
            foreach (var cv in clusterVertices) centroid += cv.Point;

            // Example: members at x = 0 and x = 0.02 leave the survivor at x = 0.01.
            v1.Point = centroid / clusterVertices.Count;
            AverageAttributes(mesh, clusterVertices, v1);

            for (int k = 1; k < clusterVertices.Count; k++)
            {
                mapping[clusterVertices[k]] = v1;
                consumed.Add(clusterVertices[k]);
            }
        }

        if (mapping.Count == 0) return 0;

        GeometryData.Vertex MapVertex(GeometryData.Vertex v) => mapping.TryGetValue(v, out var t) ? t : v;

        // Affected faces are captured before removal so their corner order and loop attributes can
        // be rebuilt.
        var affected = mesh.Faces.Where(f => f.NeighborVerticesEnumerable().Any(mapping.ContainsKey)).ToList();
        var snapshots = affected.Select(f => FaceSnapshot.Capture(mesh, f)).ToList();

        // Loose records edges without a loop, so they can be recreated if no rebuilt face supplies
        // them.
        var edgeData = mesh.Edges
            .Where(e => mapping.ContainsKey(e.Vert1) || mapping.ContainsKey(e.Vert2))
            .Select(e => (A: MapVertex(e.Vert1), B: MapVertex(e.Vert2), Attrs: AttributeTransfer.Copy(e.Attributes), Loose: e.Loop == null))
            .ToList();

        foreach (var face in affected) mesh.RemoveFace(face);

        foreach (var snap in snapshots)
        {
            var loop = new List<GeometryData.Vertex>();
            var loopAttrs = new List<Dictionary<string, GeometryData.AttributeValue>>();
            for (int i = 0; i < snap.Vertices.Count; i++)
            {
                var nv = MapVertex(snap.Vertices[i]);
                // Consecutive corners mapping to the same survivor merge into one, keeping the
                // first corner's loop attributes. Example: a, b, c, d with b mapped to a becomes
                // a, c, d.
                if (loop.Count > 0 && ReferenceEquals(loop[^1], nv)) continue;
                loop.Add(nv);
                loopAttrs.Add(snap.Loops[i]);
            }
            if (loop.Count > 1 && ReferenceEquals(loop[0], loop[^1]))
            {
                loop.RemoveAt(loop.Count - 1);
                loopAttrs.RemoveAt(loopAttrs.Count - 1);
            }
            // Faces left with under three corners, or a vertex repeated at non-adjacent corners,
            // are dropped.
            if (loop.Count < 3 || loop.Distinct().Count() != loop.Count) continue;

            var face = mesh.AddFace(loop.ToArray());
            if (face == null) continue;

            snap.ApplyFaceAttributes(face, null);
            var byVertex = new Dictionary<GeometryData.Vertex, Dictionary<string, GeometryData.AttributeValue>>();
            for (int i = 0; i < loop.Count; i++) byVertex[loop[i]] = loopAttrs[i];
            FaceSnapshot.ApplyLoops(face, v => byVertex[v]);
        }

        var restored = new HashSet<GeometryData.Edge>();
        foreach (var ed in edgeData)
        {
            // Edges collapsed to a single vertex vanish; several old edges mapping onto one edge
            // apply only the first one's attributes.
            if (ReferenceEquals(ed.A, ed.B)) continue;
            var edge = mesh.FindEdge(ed.A, ed.B);
            if (edge == null)
            {
                if (!ed.Loose) continue;
                edge = mesh.AddEdge(ed.A, ed.B);
            }
            if (restored.Add(edge)) AttributeTransfer.Apply(ed.Attrs, edge.Attributes);
        }

        foreach (var v in consumed)
        {
            if (mesh.Vertices.Contains(v)) mesh.RemoveVertex(v);
        }

        return mapping.Count;
    }

    /// <summary>
    /// Takes a component-wise mean over cluster members holding the attribute, sized by the first
    /// one's array; shorter arrays count zero for missing components. Ints are averaged as floats
    /// and rounded, so 1 and 2 give 2. Other attribute types keep the survivor's own value.
    /// </summary>
    private static void AverageAttributes(GeometryData mesh, List<GeometryData.Vertex> cluster, GeometryData.Vertex target)
    {
        foreach (var attribute in mesh.VertexAttributes)
        {
            if (attribute.Type.BaseType == GeometryData.AttributeBaseType.Float)
            {
                var floats = cluster.Select(v => v.Attributes.TryGetValue(attribute.Name, out var a) ? a as GeometryData.FloatAttributeValue : null)
                    .Where(a => a != null).ToList();
                if (floats.Count == 0) continue;
                var avg = new float[floats[0]!.Data.Length];
                for (int i = 0; i < avg.Length; i++) avg[i] = floats.Sum(a => i < a!.Data.Length ? a.Data[i] : 0) / floats.Count;
                target.Attributes[attribute.Name] = new GeometryData.FloatAttributeValue { Data = avg };
            }
            else if (attribute.Type.BaseType == GeometryData.AttributeBaseType.Int)
            {
                var ints = cluster.Select(v => v.Attributes.TryGetValue(attribute.Name, out var a) ? a as GeometryData.IntAttributeValue : null)
                    .Where(a => a != null).ToList();
                if (ints.Count == 0) continue;
                var avg = new int[ints[0]!.Data.Length];
                for (int i = 0; i < avg.Length; i++) avg[i] = (int)MathF.Round(ints.Sum(a => i < a!.Data.Length ? a.Data[i] : 0f) / ints.Count);
                target.Attributes[attribute.Name] = new GeometryData.IntAttributeValue { Data = avg };
            }
        }
    }
}
