/*
 * Extrudes faces. ExtrudeFaces widens the selection to logical faces and in PerFace mode extrudes
 * each logical-face group separately with one average normal; otherwise it extrudes everything as
 * a single region. ExtrudeRegion snapshots the faces, edge attributes and offsets before removing
 * anything. It then adds moved copies of the vertices, re-adds each face on the copies with its
 * snapshot attributes, and builds side walls on the region's boundary edges. Last, it deletes the
 * original edges and vertices that no longer carry faces or edges.
 */
namespace Alvavel.Vector.Geometry.Operators;

internal static class ExtrudeOp
{
    internal static void ExtrudeFaces(GeometryData mesh, IEnumerable<GeometryData.Face> facesToExtrude, float distance, ExtrudeMode mode = ExtrudeMode.AlongNormals)
    {
        var faces = facesToExtrude.Where(mesh.Faces.Contains).SelectMany(f => f.LogicalFace()).Distinct().ToList();
        if (faces.Count == 0) return;
        if (mode == ExtrudeMode.PerFace)
        {
            var done = new HashSet<GeometryData.Face>();
            foreach (var face in faces)
            {
                if (done.Contains(face)) continue;
                var group = face.LogicalFace();
                done.UnionWith(group);
                ExtrudeRegion(mesh, group, distance, ExtrudeMode.AverageNormal);
            }
            return;
        }
        ExtrudeRegion(mesh, faces, distance, mode);
    }

    private static void ExtrudeRegion(GeometryData mesh, List<GeometryData.Face> faces, float distance, ExtrudeMode mode)
    {
        // Snapshots must be taken before the faces are removed, because the capped faces and side
        // walls are built from them.
        var snapshots = faces.Select(f => FaceSnapshot.Capture(mesh, f)).ToList();
        var normals = faces.Select(f => f.Normal()).ToList();
        var originalEdges = faces.SelectMany(f => f.NeighborEdges()).Distinct().ToList();
        var edgeAttributes = originalEdges.ToDictionary(e => GeometryOperators.GetCanonicalEdge(e.Vert1, e.Vert2), e => AttributeTransfer.Copy(e.Attributes));
        var sourceVertices = snapshots.SelectMany(s => s.Vertices).Distinct().ToList();
        Float3 region = Float3.Zero;
        foreach (var n in normals) region += n;
        // The summed normals can cancel, as with (0,1,0) and (0,-1,0); the first face's normal is
        // then used.
        region = Float3.LengthSquared(region) > 1e-12f ? Float3.Normalize(region) : normals[0];
        var vertexNormal = new Dictionary<GeometryData.Vertex, Float3>();
        for (int i = 0; i < faces.Count; i++)
            foreach (var v in snapshots[i].Vertices)
                vertexNormal[v] = (vertexNormal.TryGetValue(v, out var sum) ? sum : Float3.Zero) + normals[i];
        // Counts how many selected faces use each undirected edge; only edges used once lie on the
        // region border and get a side wall.
        var count = new Dictionary<(GeometryData.Vertex, GeometryData.Vertex), int>();
        foreach (var snapshot in snapshots)
        {
            var cycle = snapshot.Vertices;
            for (int i = 0; i < cycle.Count; i++)
            {
                var key = GeometryOperators.GetCanonicalEdge(cycle[i], cycle[(i + 1) % cycle.Count]);
                count[key] = count.TryGetValue(key, out var current) ? current + 1 : 1;
            }
        }
        var moved = new Dictionary<GeometryData.Vertex, GeometryData.Vertex>();
        foreach (var v in sourceVertices)
        {
            var offset = region;
            // In AlongNormals mode each vertex moves along the normalized sum of its selected
            // faces' normals. A vertex on faces (0,1,0) and (1,0,0) moves about (0.707,0.707,0)
            // times distance; other modes and cancelled sums use the region normal.
            if (mode == ExtrudeMode.AlongNormals && Float3.LengthSquared(vertexNormal[v]) > 1e-12f)
                offset = Float3.Normalize(vertexNormal[v]);
            var copy = mesh.AddVertex(v.Point + offset * distance);
            GeometryOperators.AttributeLerp(mesh, copy, v, v, 1f);
            moved[v] = copy;
        }
        foreach (var face in faces) mesh.RemoveFace(face);
        foreach (var snapshot in snapshots)
        {
            var child = mesh.AddFace(snapshot.Vertices.Select(v => moved[v]).ToArray());
            if (child == null) continue;
            // Maps each moved copy back to its source vertex so the copy receives the source's
            // loop attributes.
            var origin = snapshot.Vertices.ToDictionary(v => moved[v]);
            snapshot.ApplyFaceAttributes(child);
            FaceSnapshot.ApplyLoops(child, v => snapshot.LoopOf(origin[v]));
        }
        // Attributes are keyed by the original canonical vertex pair and applied to the edge
        // between the two moved copies, if it exists.
        foreach (var item in edgeAttributes)
            if (mesh.FindEdge(moved[item.Key.Item1], moved[item.Key.Item2]) is { } child) AttributeTransfer.Apply(item.Value, child.Attributes);
        foreach (var snapshot in snapshots)
        {
            var cycle = snapshot.Vertices;
            for (int i = 0; i < cycle.Count; i++)
            {
                var v1 = cycle[i];
                var v2 = cycle[(i + 1) % cycle.Count];
                if (count[GeometryOperators.GetCanonicalEdge(v1, v2)] != 1) continue;
                var m1 = moved[v1];
                var m2 = moved[v2];
                // The side quad runs the boundary edge v1 to v2 and then back along the copies;
                // its loops reuse the source vertices' attributes and its Mapping is cleared.
                var side = mesh.AddFace([v1, v2, m2, m1]);
                if (side == null) continue;
                snapshot.ApplyFaceAttributes(side);
                side.Mapping = null;
                FaceSnapshot.ApplyLoops(side, v => snapshot.LoopOf(v == m1 ? v1 : v == m2 ? v2 : v));
            }
        }
        // Once the faces are removed, original edges without a face (the interior ones, and
        // boundary edges that got no wall) are deleted; vertices left without any edge follow.
        foreach (var edge in originalEdges)
            if (edge.Loop == null && mesh.Edges.Contains(edge)) mesh.RemoveEdge(edge);
        foreach (var vertex in sourceVertices)
            if (vertex.Edge == null && mesh.Vertices.Contains(vertex)) mesh.RemoveVertex(vertex);
    }
}
