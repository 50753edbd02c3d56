namespace Alvavel.Vector.Geometry.Operators;

/// <summary>Cuts a face in two along the chord between two of its corners.</summary>
internal static class SplitFaceOp
{
    /// <summary>
    /// Replaces the face by the two halves on either side of the chord a-b, both taking the face's
    /// data; chord is the edge between them. Returns nulls, changing nothing, when a or b is not a
    /// corner of the face or the two are the same or neighbouring corners.
    /// </summary>
    internal static (GeometryData.Face? First, GeometryData.Face? Second) SplitFaceBoth(GeometryData mesh, GeometryData.Face face,
        GeometryData.Vertex a, GeometryData.Vertex b, out GeometryData.Edge? chord)
    {
        chord = null;
        var ring = face.NeighborVertices();
        int n = ring.Count, ia = ring.IndexOf(a), ib = ring.IndexOf(b);
        if (ia < 0 || ib < 0 || ia == ib || (ib - ia + n) % n == 1 || (ia - ib + n) % n == 1) return (null, null);
        var first = new List<GeometryData.Vertex>();
        for (int i = ia; ; i = (i + 1) % n) { first.Add(ring[i]); if (i == ib) break; }
        var second = new List<GeometryData.Vertex>();
        for (int i = ib; ; i = (i + 1) % n) { second.Add(ring[i]); if (i == ia) break; }
        mesh.RemoveFace(face);
        var one = mesh.AddFace(first, face);
        var two = one == null ? null : mesh.AddFace(second, face);
        if (two == null)
        {
            // Either half failing puts the face back as it was.
            if (one != null) mesh.RemoveFace(one);
            mesh.ReplaceFace(face, ring);
            return (null, null);
        }
        chord = mesh.FindEdge(a, b);
        return (one, two);
    }
}
