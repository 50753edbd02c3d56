namespace Alvavel.Vector.Geometry.Operators;

/// <summary>
/// Re-derives the faces lying in one plane from the edges lying in it. Edges that cross or T-join
/// are split, the edges then cut the plane into regions, and each region gets the face that
/// covered it before: faces wound along the normal count +1 and against it -1, so repeated faces
/// become one and back-to-back faces cancel. A closed region that no face covered gets a new face
/// when a drawn segment bounds it. Faces whose region did not change are left as they are.
/// </summary>
internal static class PlaneRebuildOp
{
    // A vertex this close to the plane counts as lying in it, and this close to an edge as on it.
    private const float Eps = EditingCommon.Eps;
    private const int MaxPasses = 64;

    // One region of the plane: a counter-clockwise outline, the outlines of what lies inside it,
    // and the face it ends up with (Outcome +1 along the normal, -1 against it, 0 none).
    private sealed class Region
    {
        public List<GeometryData.Vertex> Outer = [];
        public readonly List<List<GeometryData.Vertex>> Holes = [];
        public int Outcome;
        public GeometryData.Face? Parent;
    }

    /// <summary>
    /// Rebuilds the part of the plane connected to <paramref name="vertices"/> (read once).
    /// Segments are lines just drawn: a closed uncovered region they bound gets a new face with
    /// the material, facing the normal. Edges in <paramref name="deformable"/> go when the faces
    /// on their two sides agree, merging them; with it null, existing edges are only split.
    /// </summary>
    internal static void Run(GeometryData mesh, Float3 normal, Float3 origin, IEnumerable<GeometryData.Vertex> vertices,
        IReadOnlyList<(Float3 A, Float3 B)> segments, int material = 0, ISet<GeometryData.Edge>? deformable = null)
    {
        var seeds = vertices.ToList();
        var frame = new PlaneFrame(normal, origin);
        var flat = new Dictionary<GeometryData.Vertex, Float2>();
        Float2 P(GeometryData.Vertex v) => flat.TryGetValue(v, out var p) ? p : flat[v] = frame.To2D(v.Point);
        bool OnPlane(GeometryData.Vertex v) => MathF.Abs(frame.Distance(v.Point)) <= 2 * Eps;

        // ---- The connected part of the plane. ----
        var planeEdges = mesh.Edges.Where(e => OnPlane(e.Vert1) && OnPlane(e.Vert2)).ToHashSet();
        var planeFaces = mesh.Faces.Where(f => f.NeighborVerticesEnumerable().All(OnPlane)).ToHashSet();
        var regionVertices = new HashSet<GeometryData.Vertex>();
        var regionEdges = new HashSet<GeometryData.Edge>();
        var regionFaces = new HashSet<GeometryData.Face>();
        var work = new Stack<GeometryData.Vertex>();
        void Visit(GeometryData.Vertex v)
        {
            if (regionVertices.Add(v)) work.Push(v);
        }
        foreach (var v in seeds)
            if (mesh.Vertices.Contains(v) && OnPlane(v)) Visit(v);
        while (true)
        {
            while (work.Count > 0)
            {
                var v = work.Pop();
                foreach (var e in v.NeighborEdges())
                    if (planeEdges.Contains(e) && regionEdges.Add(e)) Visit(e.OtherVertex(v));
                foreach (var f in v.NeighborFaces())
                    if (planeFaces.Contains(f) && regionFaces.Add(f))
                        foreach (var u in f.NeighborVerticesEnumerable()) Visit(u);
            }
            // Pieces that touch without sharing a vertex belong together too: an edge crossing or
            // touching one of the part, a loose line lying on one of its faces, a face around it.
            bool grew = false;
            foreach (var e in planeEdges.Where(e => !regionEdges.Contains(e)).ToList())
                if (regionEdges.Any(r => Touch(P(e.Vert1), P(e.Vert2), P(r.Vert1), P(r.Vert2)))
                    || regionFaces.Any(f => Polygon2D.Contains(Ring2D(f), P(e.Vert1))))
                {
                    regionEdges.Add(e);
                    Visit(e.Vert1);
                    Visit(e.Vert2);
                    grew = true;
                }
            foreach (var f in planeFaces.Where(f => !regionFaces.Contains(f)).ToList())
            {
                var ring = Ring2D(f);
                if (!regionVertices.Any(v => Polygon2D.Contains(ring, P(v)))) continue;
                regionFaces.Add(f);
                foreach (var u in f.NeighborVerticesEnumerable()) Visit(u);
                grew = true;
            }
            if (!grew && work.Count == 0) break;
        }
        if (regionEdges.Count == 0) return;

        // ---- Split edges where a vertex sits on one or two of them cross. ----
        var refused = new HashSet<(GeometryData.Edge, GeometryData.Vertex)>();
        for (int pass = 0; pass < 100000 && SplitOnce(); pass++) { }

        // Edges whose every face lies in this plane: with deformable set, they go when those faces do.
        var faceEdges = regionEdges.Where(e => e.FaceCount > 0 && e.NeighborFaces().All(regionFaces.Contains)).ToList();

        // ---- Regions, merging across deformable edges and bridging holes until settled. ----
        var faces = mesh.Faces.Where(regionFaces.Contains).ToList();
        var signs = faces.ToDictionary(f => f, f =>
        {
            float d = Float3.Dot(f.Normal(), frame.Normal);
            return d > 0.5f ? 1 : d < -0.5f ? -1 : 0;
        });
        var polygons = faces.ToDictionary(f => f, Ring2D);
        var excluded = new HashSet<GeometryData.Edge>();
        List<Region> regions = [];
        for (int pass = 0; pass < MaxPasses; pass++)
        {
            var graph = regionEdges.Where(e => !excluded.Contains(e) && mesh.Edges.Contains(e)).ToList();
            regions = Arrange(graph, out var side);
            foreach (var r in regions) Decide(r);
            int Outcome((GeometryData.Vertex, GeometryData.Vertex) half) => side.TryGetValue(half, out int i) && i >= 0 ? regions[i].Outcome : 0;

            if (deformable != null)
            {
                var drop = graph.Where(e => deformable.Contains(e) && e.NeighborFaces().All(regionFaces.Contains)
                    && side.ContainsKey((e.Vert1, e.Vert2)) && Outcome((e.Vert1, e.Vert2)) == Outcome((e.Vert2, e.Vert1))).ToList();
                if (drop.Count > 0)
                {
                    excluded.UnionWith(drop);
                    continue;
                }
            }
            bool bridged = false;
            foreach (var r in regions)
                if (r.Outcome != 0 && r.Holes.Count > 0) bridged |= Bridge(r, graph);
            if (!bridged) break;
        }

        // ---- Faces: a face whose region is unchanged stays, the rest are made anew. ----
        var claimed = new HashSet<GeometryData.Face>();
        var plans = new List<(List<GeometryData.Vertex> Ring, GeometryData.Face? Parent)>();
        foreach (var r in regions)
        {
            if (r.Outcome == 0) continue;
            var ring = r.Outer.ToList();
            if (r.Outcome < 0) ring.Reverse();
            var same = faces.FirstOrDefault(f => !claimed.Contains(f) && signs[f] == r.Outcome && SameCycle(f.NeighborVertices(), ring));
            if (same != null) claimed.Add(same);
            else plans.Add((ring, r.Parent));
        }
        var snapshots = new Dictionary<GeometryData.Face, FaceSnapshot>();
        foreach (var f in faces.Where(f => !claimed.Contains(f)))
        {
            if (mesh.LoopAttributes.Count > 0) snapshots[f] = FaceSnapshot.Capture(mesh, f);
            mesh.RemoveFace(f);
        }
        foreach (var (ring, parent) in plans)
        {
            var made = parent != null ? mesh.AddFace(ring, parent) : mesh.AddFace(ring, material);
            if (made != null && parent != null && snapshots.TryGetValue(parent, out var snapshot))
                FaceSnapshot.ApplyLoops(made, v => snapshot.Sample(mesh, v.Point));
        }
        foreach (var e in excluded.Concat(deformable != null ? faceEdges : []))
            if (mesh.Edges.Contains(e) && e.FaceCount == 0) mesh.RemoveEdge(e);

        List<Float2> Ring2D(GeometryData.Face f) => f.NeighborVerticesEnumerable().Select(P).ToList();

        // Finds one T-join or crossing and splits there. Edges and points are swept in X order, so
        // only pairs whose extents overlap are compared.
        bool SplitOnce()
        {
            var edges = regionEdges.Where(mesh.Edges.Contains).ToList();
            var low = edges.Select(e => MathF.Min(P(e.Vert1).X, P(e.Vert2).X)).ToArray();
            var high = edges.Select(e => MathF.Max(P(e.Vert1).X, P(e.Vert2).X)).ToArray();
            var points = edges.SelectMany(e => new[] { e.Vert1, e.Vert2 }).Distinct().OrderBy(v => P(v).X).ToList();
            var xs = points.Select(v => P(v).X).ToArray();
            for (int i = 0; i < edges.Count; i++)
            {
                var e = edges[i];
                int k = 0;
                for (int step = xs.Length; step > 0; step /= 2)
                    while (k + step <= xs.Length && xs[k + step - 1] < low[i] - Eps) k += step;
                for (; k < xs.Length && xs[k] <= high[i] + Eps; k++)
                {
                    var v = points[k];
                    if (e.ContainsVertex(v) || !OnInterior(P(v), P(e.Vert1), P(e.Vert2)) || refused.Contains((e, v))) continue;
                    GeometryData.Vertex a = e.Vert1, b = e.Vert2;
                    if (!SplitEdgeOp.Insert(mesh, e, v))
                    {
                        refused.Add((e, v));
                        continue;
                    }
                    Replaced(e, a, v, b);
                    return true;
                }
            }
            var order = Enumerable.Range(0, edges.Count).OrderBy(i => low[i]).ToList();
            for (int s = 0; s < order.Count; s++)
                for (int r = s + 1; r < order.Count && low[order[r]] <= high[order[s]]; r++)
                {
                    GeometryData.Edge e1 = edges[order[s]], e2 = edges[order[r]];
                    if (e1.ContainsVertex(e2.Vert1) || e1.ContainsVertex(e2.Vert2)) continue;
                    if (!Polygon2D.ProperIntersection(P(e1.Vert1), P(e1.Vert2), P(e2.Vert1), P(e2.Vert2), Eps, out float t, out _)) continue;
                    GeometryData.Vertex a1 = e1.Vert1, b1 = e1.Vert2, a2 = e2.Vert1, b2 = e2.Vert2;
                    var cut = SplitEdgeOp.SplitEdge(mesh, e1, a1, t, out _);
                    Replaced(e1, a1, cut, b1);
                    if (SplitEdgeOp.Insert(mesh, e2, cut)) Replaced(e2, a2, cut, b2);
                    return true;
                }
            return false;
        }

        void Replaced(GeometryData.Edge old, GeometryData.Vertex a, GeometryData.Vertex v, GeometryData.Vertex b)
        {
            regionEdges.Remove(old);
            regionVertices.Add(v);
            foreach (var piece in new[] { mesh.FindEdge(a, v), mesh.FindEdge(v, b) })
                if (piece != null) regionEdges.Add(piece);
        }

        // Coverage is read at a point inside the region: the sum of the signs of the faces there.
        void Decide(Region r)
        {
            var sample = Inside(r);
            int net = 0;
            bool covered = false;
            foreach (var f in faces)
                if (signs[f] != 0 && Polygon2D.Contains(polygons[f], sample))
                {
                    net += signs[f];
                    covered = true;
                }
            r.Outcome = Math.Sign(net);
            r.Parent = faces.FirstOrDefault(f => signs[f] == r.Outcome && r.Outcome != 0 && Polygon2D.Contains(polygons[f], sample));
            // An uncovered region gets a face only when one of the drawn segments bounds it.
            if (!covered && segments.Count > 0 && Enumerable.Range(0, r.Outer.Count).Any(i => OnSegment(r.Outer[i], r.Outer[(i + 1) % r.Outer.Count])))
                r.Outcome = 1;
        }

        bool OnSegment(GeometryData.Vertex a, GeometryData.Vertex b) =>
            segments.Any(s => Distance3(a.Point, s.A, s.B) <= Eps && Distance3(b.Point, s.A, s.B) <= Eps);

        // A point inside the outline and outside every hole: a triangle centre of the outline, or
        // failing that a point just inside the longest side.
        Float2 Inside(Region r)
        {
            var outer = r.Outer.Select(P).ToList();
            var holes = r.Holes.Select(h => h.Select(P).ToList()).ToList();
            var tris = Polygon2D.Triangulate(outer);
            var candidates = new List<(float Area, Float2 Point)>();
            for (int i = 0; i + 2 < tris.Count; i += 3)
            {
                Float2 a = outer[tris[i]], b = outer[tris[i + 1]], c = outer[tris[i + 2]];
                candidates.Add((Polygon2D.Cross(a, b, c), (a + b + c) * (1f / 3f)));
            }
            foreach (var (_, point) in candidates.OrderByDescending(c => c.Area))
                if (!holes.Any(h => Polygon2D.Contains(h, point))) return point;
            int longest = Enumerable.Range(0, outer.Count).MaxBy(i => Float2.Length(outer[(i + 1) % outer.Count] - outer[i]));
            Float2 from = outer[longest], to = outer[(longest + 1) % outer.Count];
            var along = to - from;
            float length = Float2.Length(along);
            // The outline runs counter-clockwise, so the inside lies to the left of each side.
            var left = new Float2(-along.Y, along.X) / MathF.Max(length, 1e-12f);
            return (from + to) * 0.5f + left * MathF.Min(length * 0.01f, Eps);
        }

        // Two hidden edges from a hole to the outline split the region into two faces without holes.
        bool Bridge(Region r, List<GeometryData.Edge> graph)
        {
            var hole = r.Holes[0];
            var outer = r.Outer.Select(P).ToList();
            var holes = r.Holes.Select(h => h.Select(P).ToList()).ToList();
            var ends = graph.SelectMany(e => new[] { e.Vert1, e.Vert2 }).Distinct().ToList();
            var options = (from h in hole from o in r.Outer orderby Float2.LengthSquared(P(h) - P(o)) select (H: h, O: o)).ToList();
            foreach (var first in options.Where(x => Clear(x.H, x.O, null)))
                foreach (var second in options.Where(x => x.H != first.H && x.O != first.O))
                {
                    if (!Clear(second.H, second.O, first)) continue;
                    foreach (var (h, o) in new[] { first, second })
                    {
                        var made = mesh.AddEdge(h, o, true, false);
                        if (made != null) regionEdges.Add(made);
                    }
                    return true;
                }
            return false;

            bool Clear(GeometryData.Vertex h, GeometryData.Vertex o, (GeometryData.Vertex H, GeometryData.Vertex O)? other)
            {
                Float2 a = P(h), b = P(o);
                if (mesh.FindEdge(h, o) != null) return false;
                var middle = (a + b) * 0.5f;
                if (!Polygon2D.Contains(outer, middle) || holes.Any(x => Polygon2D.Contains(x, middle))) return false;
                foreach (var e in graph)
                    if (!e.ContainsVertex(h) && !e.ContainsVertex(o) && Polygon2D.ProperIntersection(a, b, P(e.Vert1), P(e.Vert2), 0, out _, out _))
                        return false;
                foreach (var w in ends)
                    if (w != h && w != o && Distance2(P(w), a, b) <= Eps) return false;
                return other is not { } x || !Polygon2D.ProperIntersection(a, b, P(x.H), P(x.O), 0, out _, out _);
            }
        }

        // The bounded regions cut by the edges. side maps each directed edge to the region on its
        // left (-1 outside all); edges hanging loose or bridging two parts bound no region.
        List<Region> Arrange(List<GeometryData.Edge> edges, out Dictionary<(GeometryData.Vertex, GeometryData.Vertex), int> side)
        {
            var around = new Dictionary<GeometryData.Vertex, List<GeometryData.Vertex>>();
            foreach (var e in edges)
            {
                if (Float2.LengthSquared(P(e.Vert1) - P(e.Vert2)) <= 1e-14f) continue;
                (around.TryGetValue(e.Vert1, out var l1) ? l1 : around[e.Vert1] = []).Add(e.Vert2);
                (around.TryGetValue(e.Vert2, out var l2) ? l2 : around[e.Vert2] = []).Add(e.Vert1);
            }
            List<List<GeometryData.Vertex>> cycles;
            Dictionary<(GeometryData.Vertex, GeometryData.Vertex), int> cycleOf;
            while (true)
            {
                var loose = new Stack<GeometryData.Vertex>(around.Where(p => p.Value.Count < 2).Select(p => p.Key));
                while (loose.Count > 0)
                {
                    var v = loose.Pop();
                    if (!around.TryGetValue(v, out var list) || list.Count >= 2) continue;
                    foreach (var u in list)
                    {
                        around[u].Remove(v);
                        if (around[u].Count < 2) loose.Push(u);
                    }
                    around.Remove(v);
                }
                foreach (var (v, list) in around)
                {
                    var p = P(v);
                    list.Sort((x, y) => Angle(P(x) - p).CompareTo(Angle(P(y) - p)));
                }
                cycles = [];
                cycleOf = [];
                foreach (var (v, list) in around)
                    foreach (var u in list)
                    {
                        if (cycleOf.ContainsKey((v, u))) continue;
                        var cycle = new List<GeometryData.Vertex>();
                        GeometryData.Vertex a = v, b = u;
                        // Turning as far right as possible at each vertex keeps the region on the left.
                        while (!cycleOf.ContainsKey((a, b)))
                        {
                            cycleOf[(a, b)] = cycles.Count;
                            cycle.Add(a);
                            var next = around[b];
                            var c = next[(next.IndexOf(a) + next.Count - 1) % next.Count];
                            (a, b) = (b, c);
                        }
                        cycles.Add(cycle);
                    }
                var bridges = cycleOf.Where(p => cycleOf[(p.Key.Item2, p.Key.Item1)] == p.Value).Select(p => p.Key).ToList();
                if (bridges.Count == 0) break;
                foreach (var (a, b) in bridges)
                {
                    around[a].Remove(b);
                    around[b].Remove(a);
                }
            }

            var areas = cycles.Select(c => Polygon2D.SignedArea(c.Select(P).ToList())).ToList();
            var result = new List<Region>();
            var regionOf = new int[cycles.Count];
            for (int i = 0; i < cycles.Count; i++)
            {
                regionOf[i] = -1;
                if (areas[i] <= 1e-12f) continue;
                regionOf[i] = result.Count;
                result.Add(new Region { Outer = cycles[i] });
            }
            // An outer boundary lies in the smallest region of another part that holds it.
            for (int i = 0; i < cycles.Count; i++)
            {
                if (areas[i] > 1e-12f) continue;
                var point = P(cycles[i][0]);
                int best = -1;
                for (int k = 0; k < cycles.Count; k++)
                    if (areas[k] > 1e-12f && (best < 0 || areas[k] < areas[best]) && !cycles[k].Contains(cycles[i][0])
                        && Polygon2D.Contains(cycles[k].Select(P).ToList(), point))
                        best = k;
                if (best < 0) continue;
                regionOf[i] = regionOf[best];
                result[regionOf[best]].Holes.Add(cycles[i]);
            }
            side = cycleOf.ToDictionary(p => p.Key, p => regionOf[p.Value]);
            return result;
        }
    }

    private static float Angle(Float2 d) => MathF.Atan2(d.Y, d.X);

    private static bool SameCycle(List<GeometryData.Vertex> a, List<GeometryData.Vertex> b)
    {
        if (a.Count != b.Count) return false;
        int start = b.IndexOf(a[0]);
        if (start < 0) return false;
        for (int i = 0; i < a.Count; i++)
            if (!ReferenceEquals(a[i], b[(start + i) % b.Count])) return false;
        return true;
    }

    // Strictly between the ends, within Eps of the segment.
    private static bool OnInterior(Float2 p, Float2 a, Float2 b)
    {
        var ab = b - a;
        float length = Float2.Length(ab);
        if (length <= Eps) return false;
        float s = Float2.Dot(p - a, ab) / length;
        return s > Eps && s < length - Eps && Distance2(p, a, b) <= Eps;
    }

    private static bool Touch(Float2 a, Float2 b, Float2 c, Float2 d) =>
        Polygon2D.ProperIntersection(a, b, c, d, 0, out _, out _)
        || Distance2(a, c, d) <= Eps || Distance2(b, c, d) <= Eps || Distance2(c, a, b) <= Eps || Distance2(d, a, b) <= Eps;

    private static float Distance2(Float2 p, Float2 a, Float2 b)
    {
        var ab = b - a;
        float l2 = Float2.LengthSquared(ab);
        float t = l2 > 0 ? Math.Clamp(Float2.Dot(p - a, ab) / l2, 0, 1) : 0;
        return Float2.Length(p - (a + ab * t));
    }

    private static float Distance3(Float3 p, Float3 a, Float3 b)
    {
        var ab = b - a;
        float l2 = Float3.LengthSquared(ab);
        float t = l2 > 0 ? Math.Clamp(Float3.Dot(p - a, ab) / l2, 0, 1) : 0;
        return Float3.Length(p - (a + ab * t));
    }
}
