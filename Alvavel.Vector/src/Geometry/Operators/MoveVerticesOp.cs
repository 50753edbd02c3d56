using static Alvavel.Vector.Geometry.Operators.EditingCommon;

namespace Alvavel.Vector.Geometry.Operators;

/// <summary>
/// Bulk vertex tools: group move / scale, merge endpoints to a point, and collapse or weld
/// geometry while keeping the tessellation valid.
/// </summary>
internal static class MoveVerticesOp
{
    /// <summary>Translates <paramref name="vertices"/> by <paramref name="delta"/>.</summary>
    internal static void MoveVertices(GeometryData mesh, IReadOnlyCollection<GeometryData.Vertex> vertices, Float3 delta)
    {
        // Deltas of length 1e-7 or less count as no movement, so the rebuild is skipped entirely.
        if (Float3.Length(delta) <= 1e-7f) return;
        TransformVertices(mesh, vertices, p => p + delta);
    }

    /// <summary>
    /// Repositions <paramref name="vertices"/> through an arbitrary point mapping, then updates
    /// the cached positions there and around each one. Used by fairing and the deformers.
    /// </summary>
    internal static void TransformVertices(GeometryData mesh, IReadOnlyCollection<GeometryData.Vertex> vertices,
        Func<Float3, Float3> transform)
    {
        // An empty group changes nothing, so the rebuild is skipped.
        if (vertices.Count == 0) return;
        foreach (var v in vertices) v.Point = transform(v.Point);
        // Positions are all written first and the cache is rebuilt once afterwards, so the rebuild
        // sees the final shape of every moved vertex.
        RebuildAround(mesh, vertices);
    }

    /// <summary>
    /// Scales <paramref name="vertices"/> about <paramref name="pivot"/> using per-axis factors
    /// measured in the supplied frame (use the current view / working axes so the scale go along
    /// what the user sees; pass the identity frame for object axes). Vertices are transformed
    /// back to world afterwards.
    /// </summary>
    internal static void Scale(GeometryData mesh, IReadOnlyCollection<GeometryData.Vertex> vertices,
        Float3 pivot, Float3 factors, Quaternion frame)
    {
        var inverse = Quaternion.Inverse(frame);
        TransformVertices(mesh, vertices, p =>
        {
            // Rotating by the inverse frame puts the offset into frame axes, so factors.X scales
            // along the frame's X rather than world X.
            var local = inverse * (p - pivot);
            local = new Float3(local.X * factors.X, local.Y * factors.Y, local.Z * factors.Z);
            // For example, pivot (1,0,0), identity frame and factors (2,1,1) send (2,0,0) to
            // (3,0,0).
            return pivot + frame * local;
        });
    }

    /// <summary>
    /// Merges the supplied vertices into one point at <paramref name="target"/>: edges whose
    /// endpoints coincide afterwards are welded and any face that turned degenerate is removed.
    /// </summary>
    internal static void MergeAt(GeometryData mesh, IReadOnlyCollection<GeometryData.Vertex> vertices, Float3 target)
    {
        // Merging fewer than two vertices cannot join anything, so nothing is moved.
        if (vertices.Count < 2) return;
        foreach (var v in vertices) v.Point = target;
        RebuildAround(mesh, vertices);
    }

    /// <summary>
    /// Collapses each selected edge into a single vertex by merging its endpoints at their
    /// midpoint. Vertex connectivity updates automatically (coincident edges weld, now degenerate
    /// ones are destroyed), and faces that lost their shape are removed.
    /// </summary>
    internal static int CollapseEdges(GeometryData mesh, IEnumerable<GeometryData.Edge> edges)
    {
        var groups = new Dictionary<GeometryData.Vertex, GeometryData.Vertex>();
        GeometryData.Vertex Find(GeometryData.Vertex v)
        {
            // A vertex seen for the first time becomes its own root.
            if (!groups.TryGetValue(v, out var root)) { groups[v] = v; return v; }
            // Walks up to the root, pointing each visited vertex at its grandparent to shorten
            // later lookups.
            while (root != v) { var up = groups[root]; groups[v] = up; v = root; root = up; }
            return v;
        }

        foreach (var edge in edges)
        {
            // Edges that are no longer in the mesh are skipped rather than joining their
            // endpoints.
            if (!mesh.Edges.Contains(edge)) continue;
            var v1 = Find(edge.Vert1);
            var v2 = Find(edge.Vert2);
            if (v1 != v2) groups[v1] = v2;
        }

        // Only groups of two or more vertices move; a lone root is left untouched.
        var clusters = groups.Keys.GroupBy(Find).Where(g => g.Count() > 1).Select(g => g.ToList()).ToList();
        var moved = 0;
        foreach (var cluster in clusters)
        {
            var mid = GeometryData.Centroid(cluster);
            foreach (var v in cluster) v.Point = mid;
            // Counts removed vertices: a cluster of three merged vertices adds two.
            moved += cluster.Count - 1;
        }
        if (clusters.Count > 0)
            RebuildAround(mesh, clusters.SelectMany(c => c).ToList());
        return moved;
    }

    /// <summary>
    /// Welds vertices that lie within <paramref name="distance"/> of one another (transitively)
    /// onto their cluster centroid. Pass a scope to weld only those vertices, or null for the
    /// whole mesh.
    /// </summary>
    internal static int WeldByDistance(GeometryData mesh, IReadOnlyCollection<GeometryData.Vertex>? scope, float distance)
    {
        var verts = (scope ?? mesh.Vertices).Where(mesh.Vertices.Contains).ToList();
        if (verts.Count < 2 || distance <= 0f) return 0;

        var parent = Enumerable.Range(0, verts.Count).ToArray();
        // Path halving: each step links x to its grandparent, keeping the chains short.
        int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }

        // The cell size matches the weld distance, so any partner within range sits in the same or
        // an adjacent cell; the 0.0001 floor keeps coordinate division from overflowing the int
        // cast.
        var cell = MathF.Max(distance, 0.0001f);
        var grid = new Dictionary<(int, int, int), List<int>>();
        (int, int, int) CellOf(Float3 p) => ((int)MathF.Floor(p.X / cell), (int)MathF.Floor(p.Y / cell), (int)MathF.Floor(p.Z / cell));

        for (var i = 0; i < verts.Count; i++)
        {
            var (gx, gy, gz) = CellOf(verts[i].Point);
            for (var dz = -1; dz <= 1; dz++)
                for (var dy = -1; dy <= 1; dy++)
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        // Only vertices that were already inserted are compared, so each pair is
                        // tested once and no vertex meets itself.
                        if (!grid.TryGetValue((gx + dx, gy + dy, gz + dz), out var bucket)) continue;
                        foreach (var j in bucket)
                            if (Float3.Length(verts[i].Point - verts[j].Point) <= distance)
                                parent[Find(i)] = Find(j);
                    }
            // A vertex is added to its own cell only after the search, which keeps it out of its
            // own comparisons.
            if (!grid.TryGetValue((gx, gy, gz), out var own)) grid[(gx, gy, gz)] = own = new List<int>();
            own.Add(i);
        }

        // Because the union is transitive, a chain of points each within distance of the next ends
        // up in one cluster, even when its ends are farther apart than distance.
        var clusters = Enumerable.Range(0, verts.Count)
            .GroupBy(Find)
            .Where(g => g.Count() > 1)
            .Select(g => g.Select(i => verts[i]).ToList())
            .ToList();

        var moved = 0;
        foreach (var cluster in clusters)
        {
            var mid = GeometryData.Centroid(cluster);
            foreach (var v in cluster) v.Point = mid;
            moved += cluster.Count - 1;
        }
        if (clusters.Count > 0)
            RebuildAround(mesh, clusters.SelectMany(c => c).ToList());
        return moved;
    }
}
