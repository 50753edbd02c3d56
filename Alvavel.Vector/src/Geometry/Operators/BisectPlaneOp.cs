using System;
using System.Collections.Generic;
using System.Linq;

namespace Alvavel.Vector.Geometry.Operators;

internal static class BisectPlaneOp
{
    // Cuts the mesh along a plane: vertices are classified by signed distance and, with snapToPlane,
    // those close to it are pulled onto the plane. Every edge that straddles the plane gets a vertex,
    // and every face that then spans both sides is split between two of its on-plane vertices.
    internal static void BisectPlane(GeometryData mesh, Plane plane, float epsilon = EditingCommon.Eps, bool snapToPlane = true)
    {
        // Side is -1 below the plane, 1 above and 0 within epsilon of it. Vertices added later by
        // an edge split are recorded here as 0.
        var side = new Dictionary<GeometryData.Vertex, int>();
        var distances = new Dictionary<GeometryData.Vertex, float>();
        // The vertex set is copied to an array first, so the loop does not run over a live
        // collection.
        foreach (var vertex in mesh.Vertices.ToArray())
        {
            float distance = plane.GetSignedDistanceToPoint(vertex.Point);
            distances[vertex] = distance;
            if (distance <= -epsilon)
            {
                side[vertex] = -1;
            }
            else if (distance >= epsilon)
            {
                side[vertex] = 1;
            }
            else
            {
                side[vertex] = 0;
                // The point moves, but the stored distance keeps the value from before the snap.
                if (snapToPlane) vertex.Point = plane.ClosestPointOnPlane(vertex.Point);
            }
        }

        // The edges in question are collected before anything moves, since splitting changes the connectivity.
        var cutEdges = new List<(GeometryData.Edge edge, float fraction)>();
        foreach (var edge in mesh.Edges.ToArray())
        {
            if (!side.TryGetValue(edge.Vert1, out int s1) || !side.TryGetValue(edge.Vert2, out int s2)) continue;
            // An edge that has an on-plane end, or both ends on one side, needs no new vertex.
            if (s1 == 0 || s2 == 0 || s1 == s2) continue; // snapped onto the plane, already sits on the cut
            float d1 = distances[edge.Vert1];
            float d2 = distances[edge.Vert2];
            // This is the interpolation parameter measured from Vert1. For d1 = 0.3 and d2 = -0.1
            // it gives 0.3 / 0.4 = 0.75. The sides differ and both ends are at least epsilon from
            // the plane, so d1 - d2 is never zero.
            cutEdges.Add((edge, d1 / (d1 - d2)));
        }

        foreach (var (edge, fraction) in cutEdges)
        {
            // The split is anchored at Vert1, matching the direction in which the fraction was
            // measured.
            GeometryData.Vertex cut = SplitEdgeOp.SplitEdge(mesh, edge, edge.Vert1, fraction, out _);
            side[cut] = 0;
            distances[cut] = 0;
        }

        // Faces are split as long as they straddle. Each split happens once and the pieces join the queue.
        var queue = new Queue<GeometryData.Face>(mesh.Faces);
        while (queue.Count > 0)
        {
            GeometryData.Face face = queue.Dequeue();
            // A face that was split earlier is no longer in the mesh, but its old queue entry is
            // still waiting.
            if (!mesh.Faces.Contains(face)) continue; // already split from below
            (GeometryData.Vertex first, GeometryData.Vertex second)? cut = FindCut(face, side, plane);
            if (cut == null) continue;

            (GeometryData.Face front, GeometryData.Face back) = SplitFaceOp.SplitFaceBoth(mesh, face, cut.Value.first, cut.Value.second, out _);
            if (front != null) queue.Enqueue(front);
            if (back != null) queue.Enqueue(back);
        }
    }

    // A genuine cut runs between two on-plane vertices sitting at least two apart on the loop,
    // so it never repeats an existing edge. A chord that leaves the face or crosses its outline is rejected.
    private static (GeometryData.Vertex, GeometryData.Vertex)? FindCut(GeometryData.Face face, Dictionary<GeometryData.Vertex, int> side, Plane plane)
    {
        List<GeometryData.Vertex> verts = face.NeighborVertices();
        bool pos = false, neg = false;
        var onPlane = new List<int>();
        for (int i = 0; i < verts.Count; i++)
        {
            if (!side.TryGetValue(verts[i], out int s)) continue;
            if (s > 0) pos = true;
            else if (s < 0) neg = true;
            else onPlane.Add(i);
        }
        // A cut is needed only when the face has vertices on both sides and at least two on-plane
        // vertices to join.
        if (!pos || !neg || onPlane.Count < 2) return null;

        // The face is projected into its own plane so the chord can be tested in 2D.
        var frame = new PlaneFrame(face.Normal(), verts[0].Point);
        List<Float2> polygon = verts.Select(v => frame.To2D(v.Point)).ToList();

        var pairs = new List<(int a, int b, int span)>();
        for (int i = 0; i < onPlane.Count; i++)
            for (int j = i + 1; j < onPlane.Count; j++)
            {
                // Span is the shorter distance around the loop. In a 6-vertex loop, indices 1 and
                // 5 have span min(4, 2) = 2. A span of 1 would be an existing edge.
                int span = Math.Min(onPlane[j] - onPlane[i], verts.Count - (onPlane[j] - onPlane[i]));
                if (span > 1) pairs.Add((onPlane[i], onPlane[j], span));
            }
        // Prefer a cut strictly between the two sides, fall back to any cut that stays inside the face.
        pairs.Sort((x, y) => y.span.CompareTo(x.span));
        foreach (bool stripeBorder in new[] { true, false })
            foreach (var (a, b, _) in pairs)
            {
                if (stripeBorder && !SeparatesSides(verts, a, b, side)) continue;
                if (!ChordInside(polygon, a, b)) continue;
                return (verts[a], verts[b]);
            }
        return null;
    }

    private static bool ChordInside(List<Float2> polygon, int a, int b)
    {
        // The midpoint test rejects chords that run outside a concave outline.
        if (!Polygon2D.Contains(polygon, (polygon[a] + polygon[b]) * 0.5f)) return false;
        for (int i = 0; i < polygon.Count; i++)
        {
            int j = (i + 1) % polygon.Count;
            // Edges that touch an endpoint of the chord would meet it there, so they are skipped.
            if (i == a || i == b || j == a || j == b) continue;
            if (Polygon2D.ProperIntersection(polygon[a], polygon[b], polygon[i], polygon[j], 1e-6f, out _, out _)) return false;
        }
        return true;
    }

    // A cut counts as a stripe border when each arc from one end to the other holds exactly one side, and not the same one.
    private static bool SeparatesSides(List<GeometryData.Vertex> verts, int a, int b, Dictionary<GeometryData.Vertex, int> side)
    {
        static (bool hasPos, bool hasNeg) Arc(List<GeometryData.Vertex> verts, int from, int to, Dictionary<GeometryData.Vertex, int> side)
        {
            bool pos = false, neg = false;
            for (int i = (from + 1) % verts.Count; i != to; i = (i + 1) % verts.Count)
                if (side.TryGetValue(verts[i], out int s))
                {
                    if (s > 0) pos = true;
                    if (s < 0) neg = true;
                }
            return (pos, neg);
        }
        var ab = Arc(verts, a, b, side);
        var ba = Arc(verts, b, a, side);
        // Each arc must hold exactly one of the two sides. An arc that is empty, or that holds
        // both sides, fails.
        bool bothSides = ab.hasPos != ab.hasNeg && ba.hasPos != ba.hasNeg;
        return bothSides && ((ab.hasPos && ba.hasNeg) || (ab.hasNeg && ba.hasPos));
    }
}
