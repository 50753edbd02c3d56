/*
 * Extrudes visible edges by a fixed offset. GetMoved makes one moved copy per source vertex, so
 * edges that share a vertex share its copy and their new quads join. After a quad is added per
 * edge, RebuildAround cleans up around the copies, and only the copies still in the mesh are
 * returned.
 */
namespace Alvavel.Vector.Geometry.Operators;

internal static class ExtrudeEdgesOp
{
    internal static List<GeometryData.Vertex> ExtrudeEdges(GeometryData mesh, IReadOnlyCollection<GeometryData.Edge> edges, Float3 offset, int material)
    {
        var moved = new Dictionary<GeometryData.Vertex, GeometryData.Vertex>();
        foreach (var edge in edges.ToList())
        {
            if (edge.IsHidden || !mesh.Edges.Contains(edge)) continue;
            var v1 = edge.Vert1;
            var v2 = edge.Vert2;
            var v3 = GetMoved(v1);
            var v4 = GetMoved(v2);
            mesh.AddEdge(v3, v4, false, false);
            bool forward = false;
            // An edge with a face gets a quad that runs it the other way, v2 to v1 when the loop
            // starts at v1. A free edge takes its winding from the sign of the cross product's Y
            // component.
            if (edge.Loop != null) forward = edge.Loop.Vert == v1;
            else forward = Float3.Dot(Float3.Cross(v2.Point - v1.Point, offset), Float3.UnitY) < 0;
            var face = forward
                ? mesh.AddFace([v2, v1, v3, v4], material)
                : mesh.AddFace([v1, v2, v4, v3], material);
        }
        var ring = moved.Values.ToList();
        EditingCommon.RebuildAround(mesh, ring);
        return ring.Where(mesh.Vertices.Contains).ToList();

        GeometryData.Vertex GetMoved(GeometryData.Vertex v)
        {
            if (!moved.TryGetValue(v, out var n)) moved[v] = n = mesh.AddVertex(v.Point + offset);
            return n;
        }
    }
}
