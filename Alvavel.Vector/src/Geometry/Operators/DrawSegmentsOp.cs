/*
 * Draws line segments into the mesh as edges, then rebuilds each relevant plane so the lines cut
 * into faces. Degenerate segments are dropped first. The new edges are added, and their vertices
 * are remembered for the later rebuilds. Candidate planes come from three sources: an explicit
 * normal, any face whose plane holds a whole segment, and the angle between a drawn edge and an
 * edge it touches. Each plane is then rebuilt with only the segments lying in it. ConnectVertices
 * turns chosen vertices into chords across the faces they share and feeds them through the same
 * path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Alvavel.Vector.Geometry.Operators;

internal static class DrawSegmentsOp
{
    internal static void DrawSegments(GeometryData mesh, IReadOnlyList<(Float3 a, Float3 b)> segments, Float3? planeNormal, Float3 viewDirection, int material)
    {
        // Segments no longer than Eps are dropped. If none remain, the mesh is left untouched.
        var usable = segments.Where(s => Float3.Length(s.b - s.a) > EditingCommon.Eps).ToList();
        if (usable.Count == 0) return;

        var vertices = new List<GeometryData.Vertex>();
        var drawn = new List<GeometryData.Edge>();
        foreach (var (a, b) in usable)
        {
            GeometryData.Vertex va = mesh.GetOrCreateVertex(a);
            GeometryData.Vertex vb = mesh.GetOrCreateVertex(b);
            vertices.Add(va);
            vertices.Add(vb);
            GeometryData.Edge e = mesh.AddEdge(va, vb, false, false);
            // AddEdge can return null. Only real edges are checked later for angle planes.
            if (e != null) drawn.Add(e);
        }

        // A segment that lies in the plane of a face gets that plane rebuilt, so a line on a face
        // comes out cut into the face.
        var planes = new List<EditingCommon.PlaneKey>();
        // The explicit plane is anchored at the start of the first usable segment.
        if (planeNormal is { } normal) EditingCommon.AddPlane(planes, normal, usable[0].a);
        foreach (var (a, b) in usable)
            foreach (var face in mesh.Faces)
            {
                Float3 n = face.Normal();
                Float3 origin = face.Loop.Vert.Point;
                // A face's plane is kept only when both ends of a segment lie within Eps of it
                // along the face normal.
                if (MathF.Abs(Float3.Dot(a - origin, n)) > EditingCommon.Eps
                    || MathF.Abs(Float3.Dot(b - origin, n)) > EditingCommon.Eps) continue;
                EditingCommon.AddPlane(planes, n, origin);
            }
        // A drawn edge that meets another edge at an angle adds the plane through the two of them
        // at the point they share.
        foreach (var drawnEdge in drawn.ToList())
        {
            if (!mesh.Edges.Contains(drawnEdge)) continue;
            Float3 along = Float3.Normalize(drawnEdge.Vert2.Point - drawnEdge.Vert1.Point);
            foreach (GeometryData.Vertex end in new[] { drawnEdge.Vert1, drawnEdge.Vert2 })
                foreach (GeometryData.Edge other in end.NeighborEdges())
                {
                    if (other == drawnEdge || other.IsHidden) continue;
                    Float3 onOther = Float3.Normalize(other.OtherVertex(end).Point - end.Point);
                    Float3 cross = Float3.Cross(along, onOther);
                    // Both directions are unit length, so a cross length under 1e-3 means the
                    // edges are nearly parallel and define no plane.
                    if (Float3.Length(cross) < 1e-3f) continue;
                    EditingCommon.AddPlane(planes, EditingCommon.OrientNew(Float3.Normalize(cross), viewDirection), end.Point);
                }
        }
        foreach (EditingCommon.PlaneKey plane in planes)
        {
            // A plane takes only the segments whose two ends both lie within Eps of it. Planes
            // holding none of them are skipped.
            var onPlane = usable.Where(s => MathF.Abs(Float3.Dot(s.a - plane.Origin, plane.Normal)) <= EditingCommon.Eps
                && MathF.Abs(Float3.Dot(s.b - plane.Origin, plane.Normal)) <= EditingCommon.Eps).ToList();
            if (onPlane.Count == 0) continue;
            // Vertices removed by earlier rebuilds are filtered out before each run.
            PlaneRebuildOp.Run(mesh, plane.Normal, plane.Origin,
                vertices.Where(mesh.Vertices.Contains), onPlane, material, null);
        }

        mesh.RemoveUnused();
        mesh.MarkChanged();
    }

    // Connects the selected vertices around every face they lie on. Returns the number of segments drawn.
    internal static int ConnectVertices(GeometryData mesh, IReadOnlyCollection<GeometryData.Vertex> vertices, int material, Float3 viewDirection)
    {
        var chosen = vertices.ToHashSet();
        var segments = new List<(Float3, Float3)>();
        foreach (var face in mesh.Faces.ToList())
        {
            List<GeometryData.Vertex> loop = face.NeighborVertices();
            // These are the loop positions of the chosen vertices, in order around the face.
            List<int> selected = Enumerable.Range(0, loop.Count).Where(i => chosen.Contains(loop[i])).ToList();
            if (selected.Count < 2) continue;
            for (int k = 0; k < selected.Count; k++)
            {
                // With exactly two chosen vertices, the pairs (0,1) and (1,0) give the same chord,
                // so only one is kept.
                if (selected.Count == 2 && k == 1) break;
                int a = selected[k], b = selected[(k + 1) % selected.Count];
                // This counts the steps forward from a to b. For a loop of 6 with a=4 and b=1, it
                // gives (1-4+6)%6=3. Pairs that are neighbours, or already joined by an edge, are
                // skipped.
                int between = (b - a + loop.Count) % loop.Count;
                if (between <= 1 || between >= loop.Count - 1 || mesh.FindEdge(loop[a], loop[b]) != null) continue;
                segments.Add((loop[a].Point, loop[b].Point));
            }
        }
        if (segments.Count == 0) return 0;
        DrawSegments(mesh, segments, null, viewDirection, material);
        // The count is the chords collected, not the edges that end up in the mesh.
        return segments.Count;
    }
}
