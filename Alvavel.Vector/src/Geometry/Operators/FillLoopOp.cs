namespace Alvavel.Vector.Geometry.Operators;

internal static class FillLoopOp
{
    /// <summary>
    /// Caps one closed loop of edges and returns how many faces were created; throws if the edges
    /// are not a closed loop of at least three or enclose no area.
    /// </summary>
    internal static int FillLoop(GeometryData mesh, IEnumerable<GeometryData.Edge> edges, int material)
    {
        var chain = EditingCommon.OrderChain(edges, out var closed);
        if (chain == null || !closed || chain.Count < 3)
            throw new InvalidOperationException("Select edges that form one closed loop");
        Float3 normal = Float3.Zero;
        for (int i = 0; i < chain.Count; i++)
            normal += Float3.Cross(chain[i].Point, chain[(i + 1) % chain.Count].Point);
        if (Float3.LengthSquared(normal) < 1e-12f) throw new InvalidOperationException("The loop encloses no area");
        normal = Float3.Normalize(normal);
        for (int i = 0; i < chain.Count; i++)
        {
            var connected = mesh.FindEdge(chain[i], chain[(i + 1) % chain.Count]);
            if (connected?.Loop == null) continue;
            // The first edge that already has a face decides direction: the chain, and with it the
            // loop normal, is reversed so the new face runs that edge the opposite way.
            if (connected.Loop.Vert == chain[i]) { chain.Reverse(); normal = -normal; }
            break;
        }
        // The frame lies on the loop normal, so a reflex or collinear first corner cannot turn it
        // against the chain's direction.
        var frame = new PlaneFrame(normal, chain[0].Point);
        var points = chain.Select(v => frame.To2D(v.Point)).ToList();
        if (Polygon2D.SignedArea(points) < 0) { chain.Reverse(); points.Reverse(); }
        // Loops flat within 0.0002 get one n-gon; others are split into triangles with hidden
        // internal edges.
        if (chain.All(v => MathF.Abs(frame.Distance(v.Point)) < 0.0002f))
        {
            int before = mesh.Faces.Count;
            mesh.AddFace(chain, material);
            mesh.MarkChanged();
            return mesh.Faces.Count - before;
        }
        var triangles = Polygon2D.Triangulate(points);
        var boundary = new HashSet<(GeometryData.Vertex, GeometryData.Vertex)>();
        for (int i = 0; i < chain.Count; i++) { boundary.Add((chain[i], chain[(i + 1) % chain.Count])); boundary.Add((chain[(i + 1) % chain.Count], chain[i])); }
        int created = 0;
        for (int i = 0; i < triangles.Count; i += 3)
        {
            var a = chain[triangles[i]];
            var b = chain[triangles[i + 1]];
            var c = chain[triangles[i + 2]];
            if (mesh.AddFace([a, b, c], material) == null) continue;
            created++;
            foreach (var edge in new[] { (a, b), (b, c), (c, a) })
                if (!boundary.Contains(edge) && mesh.FindEdge(edge.Item1, edge.Item2) is { } internalEdge) internalEdge.IsHidden = true;
        }
        mesh.MarkChanged();
        return created;
    }
}
