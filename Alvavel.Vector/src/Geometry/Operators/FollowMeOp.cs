using System;
using System.Collections.Generic;
using System.Linq;

namespace Alvavel.Vector.Geometry.Operators;

internal static class FollowMeOp
{
    // The smallest turn that carries one direction onto another.
    private static Quaternion ShortestArc(Float3 from, Float3 to)
    {
        // The clamp keeps Acos below from getting NaN when rounding pushes the dot product just
        // past ±1.
        float dot = float.Clamp(Float3.Dot(from, to), -1f, 1f);
        // Nearly equal directions return no turn, so a near-zero cross product is never
        // normalized.
        if (dot > 0.9999999f)
            return Quaternion.Identity;

        var cross = Float3.Cross(from, to);
        if (Float3.LengthSquared(cross) < 1.0e-12f)
        {
            // Opposite directions - turn about any axis square to them.
            var axis = MathF.Abs(from.X) < 0.9f ? Float3.UnitX : Float3.UnitY;
            return Quaternion.AxisAngle(Float3.Normalize(Float3.Cross(from, axis)), MathF.PI);
        }

        return Quaternion.AxisAngle(Float3.Normalize(cross), MathF.Acos(dot));
    }

    /// <summary>
    /// Clears the mapping on a face the sweep has just made. A null face passes straight through,
    /// and those faces are not counted.
    /// </summary>
    private static GeometryData.Face? Plain(GeometryData.Face? face)
    {
        if (face != null)
            face.Mapping = null;
        return face;
    }

    // ==================== Follow Me ====================

    /// <summary>
    /// Sweeps a flat profile along a connected chain of edges, adding a cross section of the
    /// profile at each point of the path and joining consecutive cross sections with quads.
    /// <para>The profile carries the turns of the path from edge to edge, and each cross section
    /// is cut on the plane that bisects the turn of the path there. Where a profile vertex lies
    /// between two soft edges, the edges swept from it are made soft as well.</para>
    /// <para>An open path starts at its end nearer the profile; the profile's own faces close that
    /// end and a copy of them closes the other, with the profile's hidden edges hidden there too.
    /// A closed path leaves a ring: the profile's faces and their loose outline edges are removed.</para>
    /// <para>Fails on an empty profile, a path that is not one unbranched chain, a profile that is
    /// not flat, a zero length path edge, or a turn too sharp to sweep. The returned count is of
    /// the faces the sweep made.</para>
    /// </summary>
    internal static int FollowMe(GeometryData mesh,
        IReadOnlyCollection<GeometryData.Face> profile, IReadOnlyCollection<GeometryData.Edge> path)
    {
        if (profile.Count == 0)
            throw new InvalidOperationException("Select a face to sweep");

        // ---- The path, in order along it, starting at an end. ----
        var order = EditingCommon.OrderChain(path, out bool closed);
        // Fewer than two ordered vertices leaves no segment to sweep along.
        if (order == null || order.Count < 2)
            throw new InvalidOperationException(
                "The path must be one connected line of edges that does not branch");

        // ---- The profile: its island, which must be one flat face. ----
        var region = profile.SelectMany(f => f.LogicalFace()).Distinct().ToList();
        // The normal is taken from the first face only; the check below makes it stand for the
        // whole island.
        var normal = Float3.Normalize(region[0].Normal());
        if (!region.All(f => region[0].IsCoplanarWith(f)))
            throw new InvalidOperationException("The profile must be flat");

        // An open path starts at the end nearer the profile.
        var centre = GeometryData.Centroid(region.SelectMany(f => f.NeighborVertices()).Distinct());
        // This runs for open paths only. A closed path keeps the start point OrderChain gave it.
        if (!closed && Float3.Length(order[^1].Point - centre) < Float3.Length(order[0].Point - centre))
            order.Reverse();

        // ---- The profile outlines, each in order around it. ----
        var loops = GeometryData.Outlines(region);
        if (loops.Count == 0)
            throw new InvalidOperationException("The profile has no outline");

        // ---- The direction of each path segment. ----
        var count = order.Count;
        var segments = closed ? count : count - 1;
        var points = order.Select(v => v.Point).ToList();
        var directions = new List<Float3>(segments);
        for (int i = 0; i < segments; i++)
        {
            var delta = points[(i + 1) % count] - points[i];
            if (Float3.Length(delta) < EditingCommon.Eps)
                throw new InvalidOperationException("The path has a zero length edge");
            directions.Add(Float3.Normalize(delta));
        }

        // Each segment keeps carrying the turns the path has been through, so the path is followed
        // rather than the profile being put square to each edge of it in turn.
        var frames = new List<Quaternion> { Quaternion.Identity };
        for (int i = 1; i < segments; i++)
            frames.Add(ShortestArc(directions[i - 1], directions[i]) * frames[i - 1]);

        var look = region[0];

        // An open path needs a cross section at each of its points; a closed path's last point
        // is its first, so it has one fewer.
        var ringCount = closed ? segments : segments + 1;
        var start = points[0];

        // For each cross section, one vertex list per outline.
        var rings = new List<List<List<GeometryData.Vertex>>>();
        for (int r = 0; r < ringCount; r++)
            rings.Add(new List<List<GeometryData.Vertex>>());
        foreach (var outline in loops)
            for (int r = 0; r < ringCount; r++)
                rings[r].Add(new List<GeometryData.Vertex>(outline.Count));

        // Every vertex of the profile is carried to each cross section: turned with the segment
        // that reaches it, then slid along that segment onto the plane bisecting the turn there.
        for (int o = 0; o < loops.Count; o++)
        {
            var outline = loops[o];
            for (int i = 0; i < outline.Count; i++)
            {
                var v = outline[i];
                // This offset is measured from the first path point, so the profile keeps its
                // place relative to the path as it is carried along.
                var away = v.Point - start;
                for (int ring = 0; ring < ringCount; ring++)
                {
                    // An open path's first cross section is the profile itself.
                    if (ring == 0 && !closed)
                    {
                        rings[0][o].Add(v);
                        continue;
                    }

                    // On a closed path, cross section 0 sits at the first point and is reached by
                    // the last segment, so ring 0 takes segment segments-1.
                    int segment = closed ? (ring - 1 + segments) % segments : ring - 1;
                    var direction = directions[segment];

                    // The plane this cross section lies on: square to the mean of the segments
                    // either side of it, or to the last segment at the end of an open path.
                    Float3 cutNormal = (closed || ring < segments)
                        ? Float3.Normalize(direction + directions[closed ? ring % segments : ring]) : direction;

                    var carried = points[segment] + frames[segment] * away;
                    float onPath = Float3.Dot(direction, cutNormal);
                    // onPath is the cosine of half the turn, and it sits in the divisor below.
                    // Below 0.05 the half turn is over about 87°, meaning the path nearly doubles
                    // back, and the cross section would be thrown far away.
                    if (onPath < 0.05f)
                        throw new InvalidOperationException(
                            "The path turns back on itself too sharply to sweep along");
                    // The point is slid along the segment until it meets the plane through this path
                    // point whose normal is cutNormal. For a 90° turn from (1,0,0) to (0,1,0),
                    // cutNormal is about (0.707,0.707,0) and onPath is about 0.707, so the slide
                    // is the plane distance divided by 0.707.
                    var point = carried + direction * (Float3.Dot(points[ring % count] - carried, cutNormal) / onPath);

                    rings[ring][o].Add(mesh.AddVertex(point));
                }
            }
        }

        int made = 0;

        // Whether the profile faces along the start of the path; the sides are wound to match.
        var forward = Float3.Dot(normal, directions[0]) > 0f;
        // The corner lists are read before the profile faces are replaced or removed, because both
        // caps are rebuilt from them.
        var kept = region.Select(f => f.NeighborVertices()).ToList();

        // The profile's hidden edges, to be hidden again on the far cap of an open sweep.
        var hidden = new List<(GeometryData.Vertex A, GeometryData.Vertex B)>();
        foreach (var face in region)
            foreach (var edge in face.NeighborEdges())
                if (edge.IsHidden)
                    hidden.Add((edge.Vert1, edge.Vert2));

        // Sides between each cross section and the next.
        for (int from = 0; from + 1 < ringCount; from++)
            Bridge(from, from + 1);

        // A closed path also joins its last cross section back to the first.
        if (closed) Bridge(ringCount - 1, 0);

        // Where a profile vertex lies between two soft edges, the edges swept from it are soft too.
        for (int o = 0; o < loops.Count; o++)
        {
            var outline = loops[o];
            for (int i = 0; i < outline.Count; i++)
            {
                var before = mesh.FindEdge(outline[(i + outline.Count - 1) % outline.Count], outline[i]);
                var after = mesh.FindEdge(outline[i], outline[(i + 1) % outline.Count]);
                if (before == null || after == null || !before.IsSoft || !after.IsSoft)
                    continue;

                for (int ring = 0; ring < ringCount; ring++)
                {
                    var here = rings[ring][o][i];
                    var next = rings[(ring + 1) % ringCount][o][i];
                    // The last cross section of an open path has nothing after it. Edges are only
                    // looked for between distinct vertices.
                    if ((ring + 1 < ringCount || closed) && !ReferenceEquals(here, next))
                    {
                        var along = mesh.FindEdge(here, next);
                        if (along != null) along.IsSoft = true;
                    }
                }
            }
        }

        // One quad per outline edge between two cross sections.
        void Bridge(int from, int to)
        {
            for (int o = 0; o < loops.Count; o++)
            {
                var inner = rings[from][o];
                var outer = rings[to][o];
                for (int i = 0; i < inner.Count; i++)
                {
                    int ii = (i + 1) % inner.Count;
                    // Wound according to which way the profile faces along the path.
                    var quad = forward
                        ? new List<GeometryData.Vertex> { inner[i], inner[ii], outer[ii], outer[i] }
                        : new List<GeometryData.Vertex> { inner[i], outer[i], outer[ii], inner[ii] };
                    if (Plain(mesh.AddFace(quad, look)) != null) made++;
                }
            }
        }

        if (closed)
        {
            // A ring has no ends, so the profile's faces go.
            foreach (var face in region)
                mesh.RemoveFace(face);

            // Outline edges left without a face are removed as well.
            foreach (var outline in loops)
                for (int i = 0; i < outline.Count; i++)
                {
                    var edge = mesh.FindEdge(outline[i], outline[(i + 1) % outline.Count]);
                    // Only outline edges that no face uses any more are removed. Edges still
                    // bordering other faces stay.
                    if (edge != null && edge.Loop == null)
                        mesh.RemoveEdge(edge);
                }
        }
        else
        {
            // The profile's faces close the start of the sweep, rewound to face outward.
            for (int i = 0; i < region.Count; i++)
            {
                var replace = kept[i];
                // When the profile faces along the path, the start cap must face the other way,
                // back out of the solid.
                if (forward) replace = Enumerable.Reverse(replace).ToList();
                mesh.ReplaceFace(region[i], replace);
            }

            // Each profile vertex and its copy in the last cross section.
            var end = new Dictionary<GeometryData.Vertex, GeometryData.Vertex>();
            for (int o = 0; o < loops.Count; o++)
                for (int i = 0; i < loops[o].Count; i++)
                    end[loops[o][i]] = rings[ringCount - 1][o][i];

            var forwardOut = directions[^1];
            foreach (var corners in kept)
            {
                // Every corner of a profile face must be an outline vertex, otherwise this lookup
                // throws.
                var around = corners.Select(v => end[v]).ToList();

                // The far cap is wound to face along the last segment of the path.
                var areaNormal = Float3.Zero;
                // The sum of the cross products of consecutive corners is twice the cap's area
                // vector. Its sign against the last direction shows which way the cap is wound.
                for (int i = 0; i < around.Count; i++)
                    areaNormal += Float3.Cross(around[i].Point, around[(i + 1) % around.Count].Point);
                if (Float3.Dot(areaNormal, forwardOut) < 0f) around.Reverse();
                if (Plain(mesh.AddFace(around, look)) != null) made++;
            }

            // The profile's hidden edges are hidden on the far cap too.
            foreach (var (a, b) in hidden)
                if (end.TryGetValue(a, out var farA) && end.TryGetValue(b, out var farB))
                {
                    var across = mesh.FindEdge(farA, farB);
                    if (across != null) across.IsHidden = true;
                }
        }

        // ---- Joined where they lie along each other. ----
        // Only the vertices of the cross sections are looked at.
        mesh.MergeCoincident(rings.SelectMany(r => r).SelectMany(l => l).Distinct().ToList());

        // Profile vertices left without any edge are removed.
        foreach (var vertex in loops.SelectMany(l => l).Distinct().ToList())
            if (mesh.Vertices.Contains(vertex) && vertex.Edge == null)
                mesh.RemoveVertex(vertex);
        mesh.RemoveUnused();
        mesh.MarkChanged();
        return made;
    }
}
