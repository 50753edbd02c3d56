using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Alvavel.Vector.Geometry.Operators;

internal static class DeleteOp
{
    // A face that is fused logically with another one is deleted together with that one.
    internal static void DeleteFaces(GeometryData mesh, IEnumerable<GeometryData.Face> faces)
    {
        // Faces already gone are filtered out before their logical groups are expanded.
        foreach (var face in faces.Where(mesh.Faces.Contains).SelectMany(f => f.LogicalFace()).ToHashSet())
            mesh.RemoveFace(face);
        mesh.RemoveUnused();
        mesh.MarkChanged();
    }

    // Deleting an edge that seams two coplanar faces must not open a hole in a flat surface,
    // so such an edge is relaxed through a plane rebuild first. Any other edge goes together
    // with the faces it borders. The endpoints are dissolved afterwards where possible.
    internal static void DeleteEdges(GeometryData mesh, IEnumerable<GeometryData.Edge> edges)
    {
        var tidy = new List<GeometryData.Vertex>();
        foreach (var edge in edges.ToList())
        {
            // Hidden edges are skipped, and so are edges already removed together with an earlier
            // face.
            if (!mesh.Edges.Contains(edge) || edge.IsHidden) continue; // gone along with a face above
            GeometryData.Vertex start = edge.Vert1, end = edge.Vert2;
            tidy.Add(start);
            tidy.Add(end);
            List<GeometryData.Face> around = edge.NeighborFaces();
            if (around.Count == 2 && around[0].IsCoplanarWith(around[1]))
            {
                Float3 normal = Float3.Normalize(around[0].Normal());
                // The rebuild is restricted to this single edge, at the shared plane through the
                // start point.
                PlaneRebuildOp.Run(mesh, normal, start.Point, new[] { start, end }, Array.Empty<(Float3, Float3)>(), 0, new HashSet<GeometryData.Edge> { edge });
                // If the rebuild did not remove the edge, it falls back to removal together with
                // its faces.
                if (mesh.Edges.Contains(edge)) RemoveWithLogical(mesh, edge);
            }
            else
            {
                RemoveWithLogical(mesh, edge);
            }
        }
        // Endpoints are dissolved only after every edge is processed, because an endpoint can be
        // shared by several edges.
        foreach (var vertex in tidy.Distinct())
            if (mesh.Vertices.Contains(vertex)) mesh.DissolveVertex(vertex);
        mesh.RemoveUnused();
        mesh.MarkChanged();
    }

    private static void RemoveWithLogical(GeometryData mesh, GeometryData.Edge e)
    {
        foreach (var face in e.NeighborFaces().SelectMany(f => f.LogicalFace()).ToHashSet())
            mesh.RemoveFace(face);
        mesh.RemoveEdge(e);
    }

    internal static void DeleteVertices(GeometryData mesh, IEnumerable<GeometryData.Vertex> vertices)
    {
        foreach (var vertex in vertices.ToList())
        {
            if (!mesh.Vertices.Contains(vertex)) continue;
            // A vertex that dissolves cleanly keeps the surrounding faces intact. Otherwise every
            // face around it is removed along with it.
            if (mesh.DissolveVertex(vertex)) continue;
            foreach (var edge in vertex.NeighborEdges())
                foreach (var face in edge.NeighborFaces().SelectMany(f => f.LogicalFace()).Distinct().ToList())
                    if (mesh.Faces.Contains(face)) mesh.RemoveFace(face);
            mesh.RemoveVertex(vertex);
        }
        mesh.RemoveUnused();
        mesh.MarkChanged();
    }
}
