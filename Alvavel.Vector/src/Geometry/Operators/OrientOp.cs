namespace Alvavel.Vector.Geometry.Operators;

/// <summary>
/// Adjusts face orientation: by hand (flip) and by propagating a consistent winding across the
/// surface and sorting it out against the enclosed volume (orient).
/// </summary>
internal static class OrientOp
{
    /// <summary>Reverses the winding of each given face.</summary>
    internal static void FlipFaces(GeometryData mesh, IEnumerable<GeometryData.Face> faces)
    {
        // Expanding to logical faces and applying Distinct keeps a face that appears twice from
        // being flipped twice, which would undo the flip.
        foreach (var face in faces.Where(mesh.Faces.Contains).SelectMany(f => f.LogicalFace()).Distinct().ToList())
        {
            var reversed = face.NeighborVertices();
            reversed.Reverse();
            mesh.ReplaceFace(face, reversed);
        }
        mesh.MarkChanged();
    }

    /// <summary>
    /// Flood-fills a consistent winding across every component of the surface (each manifold edge
    /// must be traversed in opposite directions by its two faces), then turns each closed
    /// component outward according to its enclosed volume. Returns how many faces changed.
    /// </summary>
    internal static int OrientFaces(GeometryData mesh)
    {
        // Absence from this map means the face has not been reached yet; the value is true when
        // the face's winding must be reversed.
        var orient = new Dictionary<GeometryData.Face, bool>(); // face -> reversed
        var changed = 0;

        foreach (var start in mesh.Faces.ToList())
        {
            if (orient.ContainsKey(start)) continue;
            var component = new List<GeometryData.Face> { start };
            orient[start] = false;
            for (var i = 0; i < component.Count; i++)
            {
                var face = component[i];
                var loop = face.Loop;
                do
                {
                    var edge = loop.Edge;
                    var neighbors = edge.NeighborFaces();
                    // Only edges with exactly two faces carry winding across; boundary and
                    // non-manifold edges stop the flood.
                    if (neighbors.Count == 2)
                    {
                        var other = neighbors[0] == face ? neighbors[1] : neighbors[0];
                        if (other != face && !orient.ContainsKey(other))
                        {
                            // A face traverses an edge start->end or end->start; its neighbour
                            // must do the opposite. Work out whether `other` currently runs the
                            // shared edge forward or backward, then set its flip state so the
                            // two come out opposed.
                            var thisForward = ReferenceEquals(loop.Vert, edge.Vert1) ^ orient[face];
                            // The loop at Vert1 runs forward when its edge is this shared edge.
                            var otherLoop = other.GetLoop(edge.Vert1);
                            var otherForward = ReferenceEquals(otherLoop.Edge, edge);
                            // When both faces run the edge the same way, other must be reversed so
                            // the two come out opposed.
                            orient[other] = thisForward == otherForward;
                            component.Add(other);
                        }
                    }
                    loop = loop.Next;
                } while (!ReferenceEquals(loop, face.Loop));
            }

            // A component with any free edge has no inside, so only closed components are
            // checked against their volume.
            var closed = component.All(f => f.NeighborEdges().All(e => e.FaceCount == 2));
            if (closed)
            {
                // Signed volume of the component: positive means its faces point outward.
                var signed = 0d;
                foreach (var face in component)
                {
                    var pts = face.NeighborVertices().Select(v => v.Point).ToList();
                    // Points are reversed here to match the pending flip, so the volume reflects
                    // the final winding.
                    if (orient[face]) pts.Reverse();
                    // The normal comes from the first, second and last points, so the face is
                    // assumed to be convex at its first corner.
                    var frame = new PlaneFrame(Float3.Normalize(Float3.Cross(pts[1] - pts[0], pts[^1] - pts[0])), pts[0]);
                    var flat = pts.Select(frame.To2D).ToList();
                    var tris = Polygon2D.Triangulate(flat);
                    for (var t = 0; t < tris.Count; t += 3)
                        signed += Float3.Dot(pts[tris[t]], Float3.Cross(pts[tris[t + 1]], pts[tris[t + 2]])) / 6.0;
                }
                if (signed < 0)
                    foreach (var face in component) orient[face] = !orient[face];
            }
        }

        foreach (var (face, shouldReverse) in orient.ToList())
        {
            // Faces with no pending flip, or no longer in the mesh, are left as they are.
            if (!shouldReverse || !mesh.Faces.Contains(face)) continue;
            var reversed = face.NeighborVertices();
            reversed.Reverse();
            mesh.ReplaceFace(face, reversed);
            changed++;
        }
        mesh.MarkChanged();
        return changed;
    }
}
