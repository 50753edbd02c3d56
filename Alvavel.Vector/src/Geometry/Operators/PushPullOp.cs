/*
 * Extrudes a face region by a signed distance along the first face's normal. Each outer vertex
 * gets one shifted copy, the copied faces are rebuilt on those copies, and each boundary edge gets
 * a quad wall joining it to its copy. The base faces are removed, kept or flipped depending on
 * keepBase and whether the region is open. Afterwards coincident vertices are merged, coplanar
 * geometry on the top and on each wall plane is rebuilt, and leftover vertices are dissolved.
 */
namespace Alvavel.Vector.Geometry.Operators;

internal static class PushPullOp {
    internal static void PushPull(GeometryData mesh, IReadOnlyCollection<GeometryData.Face> region, float distance, bool keepBase) {
        if (MathF.Abs(distance) <= EditingCommon.Eps || region.Count == 0) return;
        var faces = new HashSet<GeometryData.Face>(region);
        var normal = Float3.Normalize(faces.First().Normal());
        var offset = normal * distance;
        var boundary = GeometryData.Boundary(faces);
        // The region is open when every boundary edge borders a single face. Extruding inward from
        // an open region flips the winding of every new face.
        bool open = boundary.All(b => b.Edge.FaceCount == 1);
        bool sealedRegion = keepBase || open;
        bool openReverse = open && distance < 0;

        var perFace = faces.Select(f => (Outer: f.NeighborVertices(), Face: f)).ToList();
        var interior = faces.SelectMany(f => f.NeighborEdges()).Distinct().ToList();
        var hidden = interior.Where(e => e.IsHidden).Select(e => (e.Vert1, e.Vert2)).ToList();
        var wallEdges = boundary.Select(b => (b.From, b.To, b.Face)).ToList();

        // Counts soft boundary edges at each vertex. A vertex with exactly two gets its vertical
        // corner edge softened below.
        var degree = new Dictionary<GeometryData.Vertex, int>();
        foreach (var (v1, v2, edge, _) in boundary) {
            if (!edge.IsSoft) continue;
            degree[v1] = degree.GetValueOrDefault(v1) + 1;
            degree[v2] = degree.GetValueOrDefault(v2) + 1;
        }

        // One raised copy per vertex, shared by every face that uses it, so the copied faces stay
        // connected.
        var moved = new Dictionary<GeometryData.Vertex, GeometryData.Vertex>();
        foreach (var (outer, _) in perFace)
            foreach (var v in outer)
                if (!moved.ContainsKey(v)) moved[v] = mesh.AddVertex(v.Point + offset);

        // The base faces are dropped unless keepBase is set or the region is open. An open region
        // pushed outward keeps its base with reversed vertex order.
        if (!sealedRegion) foreach (var f in faces) mesh.RemoveFace(f);
        else if (open && distance > 0) foreach (var f in faces) { var ov = f.NeighborVertices(); ov.Reverse(); mesh.ReplaceFace(f, ov); }

        foreach (var (outer, face) in perFace) {
            var nv = outer.Select(v => moved[v]).ToList();
            if (openReverse) nv.Reverse();
            mesh.AddFace(nv, face);
        }
        // Hidden flags are copied by endpoints because the raised edges are new objects.
        foreach (var (a, b) in hidden) {
            var e = mesh.FindEdge(moved[a], moved[b]);
            if (e is not null) e.IsHidden = true;
        }
        foreach (var (b1, b2, face) in wallEdges) {
            // The quad runs b1, b2, raised b2, raised b1, joining the boundary edge to its copy.
            var nv = new List<GeometryData.Vertex> { b1, b2, moved[b2], moved[b1] };
            if (openReverse) nv.Reverse();
            var wall = mesh.AddFace(nv, face);
            if (wall is not null) wall.Mapping = null;
        }
        // Drops interior edges that are left without a loop once the base faces are gone.
        foreach (var e in interior)
            if (e.Loop is null && mesh.Edges.Contains(e)) mesh.RemoveEdge(e);

        foreach (var (source, count) in degree) {
            if (count != 2 || !moved.TryGetValue(source, out var raised)) continue;
            if (!mesh.Vertices.Contains(source) || !mesh.Vertices.Contains(raised)) continue;
            var corner = mesh.FindEdge(source, raised);
            if (corner is not null) corner.IsSoft = true;
        }
        var merged = mesh.MergeCoincident(moved.Values);
        if (merged.Count > 0)
            PlaneRebuildOp.Run(mesh, normal, merged[0].Point, merged, [], 0);

        // Groups wall edges by plane: nearly parallel normals of either sign, and b1 within Eps of
        // the plane.
        var walls = new List<(EditingCommon.PlaneKey Key, List<GeometryData.Vertex> Coincident, List<(GeometryData.Vertex A, GeometryData.Vertex B)> Chain)>();
        foreach (var (b1, b2, _) in wallEdges) {
            if (!mesh.Vertices.Contains(b1) || !mesh.Vertices.Contains(b2)) continue;
            var wallNormal = Float3.Cross(b2.Point - b1.Point, offset);
            // The cross product is near zero when the boundary edge is parallel to the offset, so
            // there is no wall plane.
            if (Float3.Length(wallNormal) < 1e-9f) continue;
            wallNormal = Float3.Normalize(wallNormal);
            int i = walls.FindIndex(w => MathF.Abs(Float3.Dot(w.Key.Normal, wallNormal)) > 0.99999f
                && MathF.Abs(Float3.Dot(b1.Point - w.Key.Origin, w.Key.Normal)) <= EditingCommon.Eps);
            if (i < 0) { walls.Add((new EditingCommon.PlaneKey(wallNormal, b1.Point), [], [])); i = walls.Count - 1; }
            walls[i].Coincident.AddRange([b1, b2]);
            walls[i].Chain.Add((b1, b2));
        }
        foreach (var w in walls) {
            // Only chain edges that still exist may be reshaped by the rebuild.
            var deformable = w.Chain.Select(p => mesh.Vertices.Contains(p.A) && mesh.Vertices.Contains(p.B) ? mesh.FindEdge(p.A, p.B) : null).OfType<GeometryData.Edge>().ToHashSet();
            PlaneRebuildOp.Run(mesh, w.Key.Normal, w.Key.Origin, w.Coincident.Where(v => mesh.Vertices.Contains(v)), [], 0, deformable);
        }
        foreach (var v in wallEdges.SelectMany(w => new[] { w.From, w.To }).Concat(merged).Distinct().ToList())
            if (mesh.Vertices.Contains(v)) mesh.DissolveVertex(v);
        mesh.RemoveUnused();
        mesh.MarkChanged();
    }
}
