/*
 * Duplicates chosen faces and loose edges inside the same mesh through a point transform; Mirror
 * and Array are both built on this. Each source vertex is copied once, so copied faces and edges
 * share corners just as the originals do. Faces are added with their source face passed along, and
 * hidden edges stay hidden. Afterwards the mesh is rebuilt around the new vertices, and only those
 * still present are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alvavel.Vector.Geometry.Operators;

internal static class CopyOp
{
    internal static List<GeometryData.Vertex> Copy(GeometryData mesh, IReadOnlyCollection<GeometryData.Face> faces, IReadOnlyCollection<GeometryData.Edge> edges,
        Func<Float3, Float3> transform, bool flip = false)
    {
        var map = new Dictionary<GeometryData.Vertex, GeometryData.Vertex>();
        // The first call adds the transformed point; later calls return that same vertex, so a
        // corner shared by two faces is copied only once.
        GeometryData.Vertex Map(GeometryData.Vertex v) => map.TryGetValue(v, out var n) ? n : map[v] = mesh.AddVertex(transform(v.Point));

        // Every face of a logical face is copied along with it.
        foreach (var face in faces.SelectMany(f => f.LogicalFace()).ToHashSet())
        {
            List<GeometryData.Vertex> ring = face.NeighborVertices().Select(Map).ToList();
            // Reflection inverts orientation, so Mirror reverses the winding.
            if (flip) ring.Reverse();
            mesh.AddFace(ring, face);
            foreach (var edge in face.NeighborEdges())
            {
                if (!edge.IsHidden) continue;
                // Hides the copied edge only when one exists between the mapped ends.
                GeometryData.Edge copy = mesh.FindEdge(Map(edge.Vert1), Map(edge.Vert2));
                if (copy != null) copy.IsHidden = true;
            }
        }
        foreach (var edge in edges)
            if (!edge.IsHidden) mesh.AddEdge(Map(edge.Vert1), Map(edge.Vert2), false, false);

        var created = map.Values.ToList();
        EditingCommon.RebuildAround(mesh, created);
        // The rebuild can remove new vertices, so only the survivors are returned.
        return created.Where(mesh.Vertices.Contains).ToList();
    }

    internal static List<GeometryData.Vertex> Mirror(GeometryData mesh, IReadOnlyCollection<GeometryData.Face> faces, IReadOnlyCollection<GeometryData.Edge> edges, Plane plane)
        => Copy(mesh, faces, edges, p => p - plane.Normal * (2f * plane.GetSignedDistanceToPoint(p)), flip: true);

    // Copy n is made with the transform at step n, counting from 1.
    internal static void Array(GeometryData mesh, IReadOnlyCollection<GeometryData.Face> faces, IReadOnlyCollection<GeometryData.Edge> edges,
        int copies, Func<Float3, int, Float3> transform)
    {
        for (int n = 1; n <= copies; n++)
        {
            // Each copy captures its own step for the lambda.
            int step = n;
            Copy(mesh, faces, edges, p => transform(p, step));
        }
    }
}
