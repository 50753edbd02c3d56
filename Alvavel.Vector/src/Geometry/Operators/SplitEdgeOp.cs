namespace Alvavel.Vector.Geometry.Operators;

/// <summary>Splits an edge at a point, putting the new corner into every face that runs along it.</summary>
internal static class SplitEdgeOp
{
    /// <summary>
    /// Adds a vertex at fraction t of the way from <paramref name="from"/> to the edge's other end
    /// and returns it; newEdge is the half running from it to that other end.
    /// </summary>
    internal static GeometryData.Vertex SplitEdge(GeometryData mesh, GeometryData.Edge edge, GeometryData.Vertex from, float t, out GeometryData.Edge? newEdge)
    {
        var to = edge.OtherVertex(from);
        var vertex = mesh.AddVertex(from.Point + (to.Point - from.Point) * t);
        GeometryOperators.AttributeLerp(mesh, vertex, from, to, t);
        Insert(mesh, edge, vertex);
        newEdge = mesh.FindEdge(vertex, to);
        return vertex;
    }

    /// <summary>
    /// Puts an existing vertex into the edge: each face on it gets the corner between the two
    /// ends, and the edge becomes two that keep its attributes. Returns false, changing nothing,
    /// when a face on the edge already has that vertex.
    /// </summary>
    internal static bool Insert(GeometryData mesh, GeometryData.Edge edge, GeometryData.Vertex vertex)
    {
        GeometryData.Vertex a = edge.Vert1, b = edge.Vert2;
        var faces = edge.NeighborFaces().Distinct().ToList();
        if (edge.ContainsVertex(vertex) || faces.Any(f => f.GetLoop(vertex) != null)) return false;
        var attributes = AttributeTransfer.Copy(edge.Attributes);
        bool hadA = mesh.FindEdge(a, vertex) != null, hadB = mesh.FindEdge(vertex, b) != null;
        foreach (var face in faces)
        {
            var snapshot = mesh.LoopAttributes.Count > 0 ? FaceSnapshot.Capture(mesh, face) : null;
            var ring = face.NeighborVertices();
            var split = new List<GeometryData.Vertex>(ring.Count + 1);
            for (int i = 0; i < ring.Count; i++)
            {
                split.Add(ring[i]);
                var next = ring[(i + 1) % ring.Count];
                if (ReferenceEquals(ring[i], a) && ReferenceEquals(next, b) || ReferenceEquals(ring[i], b) && ReferenceEquals(next, a))
                    split.Add(vertex);
            }
            mesh.ReplaceFace(face, split);
            // The new corner takes loop data interpolated from the face; the old corners keep theirs.
            if (snapshot != null)
                FaceSnapshot.ApplyLoops(face, v => ReferenceEquals(v, vertex) ? snapshot.Sample(mesh, v.Point) : snapshot.LoopOf(v));
        }
        mesh.RemoveEdge(edge);
        var first = mesh.AddEdge(a, vertex);
        var second = mesh.AddEdge(vertex, b);
        if (!hadA && first != null) AttributeTransfer.Apply(attributes, first.Attributes);
        if (!hadB && second != null) AttributeTransfer.Apply(attributes, second.Attributes);
        return true;
    }
}
