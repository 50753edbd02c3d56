/*
 * Bevels a polygon mesh, either turning selected edges into strips of faces or cutting selected
 * vertices off with cap faces, and rejects widths whose new geometry would overlap or degenerate.
 * Edges and Vertices both run through Guarded, which verifies the faces around new vertices. On
 * any exception it restores the capture taken by Guard.Begin and drops the edgeless vertices added
 * since the start. For edges, the faces around each corner are walked into a Fan and split into
 * Sectors between selected edges; new points are then placed, widths checked, one profile built
 * per edge end and every touched face rebuilt before strips and caps are added. All width checks
 * run before Guard.Begin, so faces and edges are removed only after every rebuilt loop has passed
 * ValidateLoop. Afterwards edge flags, edge attributes and loop data are carried over, nearby new
 * vertices are welded and non-planar new faces are folded.
 */
namespace Alvavel.Vector.Geometry.Operators;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Makes faces across edges and around corners, with a chamfer or a rounded profile.</summary>
internal static class BevelOp
{
    /// <summary>
    /// Settings read only by the edge bevel. Width is the inward offset from each bevelled edge and
    /// must exceed 1e-6, Segments is clamped to at least 1 and gives the strips per edge, and
    /// Profile shapes the curve in BuildProfile.
    /// </summary>
    internal sealed class Options
    {
        public float Width = 0.1f;
        public int Segments = 1;
        /// <summary>
        /// The curve weight is sin(open / 2) * 2 * Profile, where open is the angle at the corner
        /// between the profile's ends, and 0 or less gives weight 0, so extra points lie on the
        /// straight chord. With 0.5 the weight is sin(open / 2), the weight of a circular arc when
        /// both ends are equally far from the corner; a 90 degree opening gives about 0.707.
        /// </summary>
        public float Profile = 0.5f;
    }

    /// <summary>
    /// Smallest allowed cosine between an unselected edge and the inward direction in PlaceSectors;
    /// since a slide is w / cos, a slide can be at most 25 times the width.
    /// </summary>
    private const float MinCosine = 0.04f;

    // One corner with every edge meeting at it, walked face to face
    private sealed class Fan
    {
        public GeometryData.Vertex Vertex;
        /// <summary>
        /// Edges at the vertex in the order the walk meets them; an open fan starts at an edge with
        /// a face on one side only.
        /// </summary>
        public readonly List<GeometryData.Edge> Order = new();
        /// <summary>
        /// Between[i] is the face between Order[i] and Order[i + 1]; a closed fan has one face per
        /// edge, the last closing back to Order[0], while an open fan ends at an edge with no
        /// further face.
        /// </summary>
        public readonly List<GeometryData.Face> Between = new();
        /// <summary>
        /// True when no edge at the vertex has just one face there, so the walk can return to its
        /// start.
        /// </summary>
        public bool Cyclic;
        public int N => Order.Count;

        // The face lying between two neighbouring edges. Open fans have no face past the last edge
        public GeometryData.Face After(int i) => Cyclic
            ? Between[((i % N) + N) % N]
            : i < 0 || i >= N - 1 ? null : Between[i];
    }

    // The part of a fan between two neighbouring selected edges
    private sealed class Sector
    {
        /// <summary>
        /// Fan indices of the selected edges bounding the sector, which runs forward in fan order
        /// from A to B; A equals B when the vertex has one selected edge.
        /// </summary>
        public int A, B;
        /// <summary>
        /// Set only on the last sector of an open fan, which runs from its selected edge past the
        /// open border round to the first selected edge.
        /// </summary>
        public bool Gap;
        /// <summary>
        /// Set when every unselected edge of the sector is hidden and its faces are coplanar with
        /// the first, so it is placed like a sector with no unselected edge, as one joint vertex.
        /// </summary>
        public bool Flat;
        /// <summary>
        /// True when the corner angles of the sector's inner faces sum to more than pi + 0.02, see
        /// TurnOf.
        /// </summary>
        public bool Reflex;
        /// <summary>
        /// Fan indices i whose face After(i) lies in the sector, in fan order.
        /// </summary>
        public readonly List<int> Faces = new();
        /// <summary>
        /// Fan indices of the edges strictly inside the sector, none of them selected; M counts
        /// them.
        /// </summary>
        public readonly List<int> Unselected = new();
        /// <summary>
        /// For each unselected edge, VA or VB as the point the faces on that edge connect to;
        /// filled only for non-hub sectors with two or more unselected edges.
        /// </summary>
        public readonly List<GeometryData.Vertex> Anchor = new();
        public int M => Unselected.Count;
        /// <summary>
        /// New points on the first and last unselected edge; both hold the same joint when the
        /// sector is flat, has no unselected edge, or has one edge whose two slides agree.
        /// </summary>
        public GeometryData.Vertex VA, VB;
        /// <summary>
        /// The single unselected edge of a sector whose two slides differ; Sa and Sb are the
        /// distances of VA and VB from the vertex along it.
        /// </summary>
        public GeometryData.Edge U;
        public float Sa, Sb;

        /// <summary>
        /// A reflex sector with two or more unselected edges keeps the original vertex in its inner
        /// faces and in the cap instead of using anchors.
        /// </summary>
        public bool Hub => Reflex && M >= 2;
        /// <summary>
        /// A sector with one unselected edge that received two distinct points on it.
        /// </summary>
        public bool Split => M == 1 && !Flat && !ReferenceEquals(VA, VB);
    }

    private sealed class FanData
    {
        public Fan Fan;
        /// <summary>
        /// Fan indices of the selected edges, in increasing order.
        /// </summary>
        public readonly List<int> Selected = new();
        /// <summary>
        /// One sector per selected edge; sector i runs from Selected[i] to the next selected index,
        /// wrapping round.
        /// </summary>
        public readonly List<Sector> Sectors = new();
    }

    /// <summary>
    /// Walks the faces around v into an ordered fan. Each face contributes its two edges at v, and
    /// each edge records the faces beside it along with that face's other edge at v, so the walk
    /// can step edge, face, edge. An edge with one face at v is taken as the start when one exists;
    /// otherwise any edge starts a closed walk. A vertex with no faces gives an empty fan.
    /// </summary>
    private static Fan BuildFan(GeometryData.Vertex v)
    {
        var fan = new Fan { Vertex = v };
        var corners = new Dictionary<GeometryData.Edge, List<(GeometryData.Face, GeometryData.Edge)>>();
        foreach (var fa in v.NeighborFaces())
        {
            var lp = fa.GetLoop(v);
            if (lp == null)
                continue;

            // A face visiting v twice would give more than two edges at v and break the pairing of
            // edges through faces.
            if (fa.NeighborVertices().Count(x => ReferenceEquals(x, v)) != 1)
                throw new InvalidOperationException("A face touches the same corner twice, bevel cannot continue there");

            // lp.Edge and lp.Prev.Edge are the face's two edges at v; each is recorded as the
            // other's neighbour across this face.
            var nxt = lp.Edge;
            var prv = lp.Prev.Edge;
            if (!corners.TryGetValue(nxt, out var nextSides))
                corners[nxt] = nextSides = new List<(GeometryData.Face, GeometryData.Edge)>();
            nextSides.Add((fa, prv));
            if (!corners.TryGetValue(prv, out var prevSides))
                corners[prv] = prevSides = new List<(GeometryData.Face, GeometryData.Edge)>();
            prevSides.Add((fa, nxt));
        }

        // An edge with three or more faces at v would leave the walk more than one way on.
        if (corners.Values.Any(l => l.Count > 2))
            throw new InvalidOperationException("Bevel needs a surface where no edge has more than two faces");
        if (corners.Count == 0)
            return fan;

        // An edge with one face at v lies on the open border; starting there lets one walk cover
        // the open fan to its other end.
        GeometryData.Edge start = corners.Keys.FirstOrDefault(e => corners[e].Count == 1);
        fan.Cyclic = start == null;
        if (start == null)
            start = corners.Keys.First();

        GeometryData.Edge cur = start;
        GeometryData.Face previous = null;
        var seen = new HashSet<GeometryData.Edge>();
        // seen.Add fails on a repeated edge, which stops a walk that loops without reaching start.
        while (seen.Add(cur))
        {
            fan.Order.Add(cur);
            // Takes the face on cur that was not just crossed; on the first step previous is null,
            // so the first recorded face is used. When none is left, as at the far end of an open
            // fan, the default tuple gives a null face and the walk ends.
            var (fa, other) = corners[cur].FirstOrDefault(o => !ReferenceEquals(o.Item1, previous));
            if (fa == null)
                break;
            fan.Between.Add(fa);
            previous = fa;
            cur = other;
            // A closed walk stops on stepping back to the start edge, before adding it a second
            // time.
            if (ReferenceEquals(cur, start))
                break;
        }

        // Edges left over belong to another part of the surface touching only at this vertex
        if (fan.Order.Count != corners.Count)
            throw new InvalidOperationException("Bevel cannot work at a vertex where the surface pinches together");
        // A closed walk that reached every edge must also have crossed one face per edge.
        if (fan.Cyclic && fan.Between.Count != fan.Order.Count)
            throw new InvalidOperationException("Bevel cannot work at a vertex where the surface pinches together");
        return fan;
    }

    /// <summary>
    /// Unit direction from v along e towards its other end.
    /// </summary>
    private static Float3 DirAlong(GeometryData.Vertex v, GeometryData.Edge e) =>
        Float3.Normalize(e.OtherVertex(v).Point - v.Point);

    // Points into the face from its corner
    private static Float3 Inward(GeometryData.Vertex v, GeometryData.Face face, GeometryData.Edge e)
    {
        var lp = face.GetLoop(v);
        var other = DirAlong(v, e);
        // The direction is reversed when e is the face's previous edge at v, so both of the face's
        // edges at v are taken along its winding and the cross product with the normal points to
        // the same side for either.
        var along = ReferenceEquals(lp.Edge, e) ? other : -other;
        return Float3.Normalize(Float3.Cross(Float3.Normalize(face.Normal()), along));
    }

    // A bevel that fails must give the mesh back as it was, even partway through
    private sealed class Guard
    {
        private readonly GeometryData _mesh;
        /// <summary>
        /// Vertices present before the bevel; Verify checks only faces touching vertices outside
        /// this set.
        /// </summary>
        private readonly HashSet<GeometryData.Vertex> _old;
        /// <summary>
        /// Vertex count before the bevel; Undo considers only vertices appended past it.
        /// </summary>
        private readonly int _count;
        private GeometrySnapshot _before;

        public Guard(GeometryData mesh)
        {
            _mesh = mesh;
            _old = mesh.Vertices.ToHashSet();
            _count = mesh.Vertices.Count;
        }

        /// <summary>
        /// The bevel calls this just before its first removal, so a failure before that point has
        /// only added vertices to clean up.
        /// </summary>
        public void Begin() => _before = _mesh.Capture();

        /// <summary>
        /// Restores the capture when Begin ran, then drops appended vertices left without an edge,
        /// which also covers points placed before Begin.
        /// </summary>
        public void Undo()
        {
            if (_before != null)
                _mesh.Restore(_before);
            // Walks backwards so RemoveAt does not shift indices still to be visited.
            for (int i = _mesh.Vertices.Count - 1; i >= _count; i--)
                if (_mesh.Vertices[i].Edge == null)
                    _mesh.Vertices.RemoveAt(i);
            _mesh.MarkChanged();
        }

        // Checks every face touching a new vertex
        public void Verify()
        {
            // Each face is checked once; it fails with fewer than three or repeated vertices, area
            // under 1e-8, non-planarity beyond 2e-4, an edge with more than two faces, or an edge
            // shorter than 5e-5.
            var made = _mesh.Vertices.Where(v => !_old.Contains(v)).SelectMany(v => v.NeighborFaces()).Distinct();
            foreach (var f in made)
            {
                var vs = f.NeighborVertices();
                if (vs.Count < 3 || vs.Distinct().Count() != vs.Count)
                    throw new InvalidOperationException("The bevel could not build clean faces here, try a smaller width");
                if (f.Area() < 1e-08f || !f.IsPlanar(2e-4f))
                    throw new InvalidOperationException("The bevel could not build clean faces here, try a smaller width");
                foreach (var e in f.NeighborEdges())
                    if (e.FaceCount > 2 || Float3.Length(e.Vert1.Point - e.Vert2.Point) < 5e-5f)
                        throw new InvalidOperationException("The bevel could not build clean faces here, try a smaller width");
            }
        }
    }

    /// <summary>
    /// Runs the bevel and then Verify; an exception from either rolls the mesh back through Undo
    /// and is rethrown unchanged.
    /// </summary>
    private static int Guarded(GeometryData mesh, Func<Guard, int> bevel)
    {
        var guard = new Guard(mesh);
        try
        {
            int result = bevel(guard);
            guard.Verify();
            return result;
        }
        catch
        {
            guard.Undo();
            throw;
        }
    }

    /// <summary>
    /// Bevels the given edges and returns the number of strip faces added.
    /// </summary>
    internal static int Edges(GeometryData mesh, IReadOnlyCollection<GeometryData.Edge> edges, Options options) =>
        Guarded(mesh, guard => BevelEdges(mesh, edges, options, guard));

    /// <summary>
    /// Steps that can reject the width, from sector placement through ValidateLoop, only add
    /// vertices; after guard.Begin the touched faces and their edges are removed and rebuilt,
    /// strips and caps are added, and flags and attributes are carried over.
    /// </summary>
    private static int BevelEdges(GeometryData mesh, IReadOnlyCollection<GeometryData.Edge> edges, Options options, Guard guard)
    {
        if (options.Width <= 1e-6f)
            throw new InvalidOperationException("The bevel width must be above zero");
        // Vertices added from here on sit at or past this index; WeldNew welds around them.
        int firstNew = mesh.Vertices.Count;
        float w = options.Width;
        // Segments below 1 are treated as 1.
        int n = Math.Max(1, options.Segments);

        var selected = new HashSet<GeometryData.Edge>();
        foreach (var e in edges)
        {
            // Edges not in the mesh or hidden are skipped without error, while border edges and
            // edges with one face on both sides throw.
            if (!mesh.Edges.Contains(e) || e.IsHidden)
                continue;
            var neighbours = e.NeighborFaces();
            if (neighbours.Count != 2)
                throw new InvalidOperationException("Bevel works on edges between two faces, select edges that are not on an open border");
            if (ReferenceEquals(neighbours[0], neighbours[1]))
                throw new InvalidOperationException("An edge with the same face on both sides cannot be beveled");
            // Only edges whose two faces are not coplanar are bevelled, so a flat edge is dropped
            // without error.
            if (!neighbours[0].IsCoplanarWith(neighbours[1]))
                selected.Add(e);
        }
        if (selected.Count == 0)
            throw new InvalidOperationException("No edges to bevel, flat edges between faces in one plane are skipped");

        // Each end of each selected edge, listed once even where several selected edges meet.
        var corners = selected.SelectMany(e => new[] { e.Vert1, e.Vert2 }).Distinct().ToList();
        var datas = new Dictionary<GeometryData.Vertex, FanData>();
        foreach (var v in corners)
        {
            var data = new FanData { Fan = BuildFan(v) };
            var fan = data.Fan;
            for (int i = 0; i < fan.N; i++)
                if (selected.Contains(fan.Order[i]))
                    data.Selected.Add(i);
            if (data.Selected.Count == 0)
                continue;

            BuildSectors(data);
            datas[v] = data;
        }

        // All sectors are placed before CheckWidths, which adds up reaches coming from both ends
        // of an edge.
        foreach (var data in datas.Values)
            PlaceSectors(mesh, data, w);
        CheckWidths(datas, selected);

        // The first neighbour face of each selected edge fixes a reference side used to orient its
        // profiles and strip faces, and serves as the strips' look face.
        var firstFace = selected.ToDictionary(e => e, e => e.NeighborFaces()[0]);
        var profiles = new Dictionary<(GeometryData.Edge, GeometryData.Vertex), List<GeometryData.Vertex>>();
        foreach (var edge in selected)
        {
            var fac = edge.NeighborFaces()[0];
            foreach (var v0 in new[] { edge.Vert1, edge.Vert2 })
            {
                var data = datas[v0];
                // s is the sector starting at the edge, on the side of face After(p), and t the
                // one ending at it; with one selected edge at the vertex they are the same sector.
                int p = data.Fan.Order.IndexOf(edge);
                var s = data.Sectors.First(x => x.A == p);
                var t = data.Sectors.First(x => x.B == p);
                // fwd means the reference face lies in s, so the profile begins at s.VA on that
                // face's side and ends at t.VB on the other; otherwise the ends swap. v0 is passed
                // as the curve's control point.
                bool fwd = ReferenceEquals(data.Fan.After(p), fac);
                var apex = fwd ? s.VA : t.VB;
                var far = fwd ? t.VB : s.VA;
                profiles[(edge, v0)] = BuildProfile(mesh, v0, apex, far, n, options.Profile);
            }
        }

        // Where the two profiles at a corner with two selected edges coincide, one is made to share the
        // other's vertices in the same order
        foreach (var data in datas.Values)
        {
            if (data.Selected.Count != 2)
                continue;
            // At a corner with exactly two selected edges both profiles are read in the same
            // direction around the fan; if one matches the other reversed point for point, drop's
            // stored profile is replaced by keep's vertices so both strips share them.
            var keep = data.Fan.Order[data.Selected[0]];
            var drop = data.Fan.Order[data.Selected[1]];
            var a = Oriented(data, keep, profiles, firstFace);
            var b = Oriented(data, drop, profiles, firstFace);
            // Needs at least one point between the ends, so single-segment chamfers and joints are
            // left alone.
            if (a.Count != b.Count || a.Count < 3)
                continue;
            bool same = true;
            for (int k = 0; k < a.Count && same; k++)
                same = Float3.Length(a[k].Point - b[b.Count - 1 - k].Point) < EditingCommon.Eps;
            if (!same)
                continue;
            // When atStart is true drop's list is stored opposite to its oriented order b, so it
            // receives keep's oriented order; otherwise it receives that order reversed, which
            // matches b, keeping drop's stored direction.
            var rev = a.AsEnumerable().Reverse().ToList();
            bool atStart = ReferenceEquals(data.Fan.After(data.Selected[1]), firstFace[drop]);
            profiles[(drop, data.Fan.Vertex)] = atStart ? rev.AsEnumerable().Reverse().ToList() : rev;
        }

        // Every face around a bevelled corner is rebuilt with the corner replaced by its new vertices
        var corner = new Dictionary<GeometryData.Face, List<GeometryData.Vertex>>();
        foreach (var data in datas.Values)
        {
            var fan = data.Fan;
            for (int i = 0; i < fan.N; i++)
            {
                var across = fan.After(i);
                if (across != null && !corner.ContainsKey(across))
                    corner[across] = new List<GeometryData.Vertex>();
            }
        }

        foreach (var face in corner.Keys.ToList())
        {
            var raw = face.NeighborVertices();
            var loop = new List<GeometryData.Vertex>();
            foreach (var v in raw)
            {
                // Each bevelled corner of the face is replaced by its CornerSequence; other
                // vertices stay as they are.
                if (datas.TryGetValue(v, out var data))
                    loop.AddRange(CornerSequence(data, face));
                else
                    loop.Add(v);
            }
            corner[face] = loop;
        }

        // Every rebuilt loop is checked before anything is removed, so a width that reaches other
        // geometry fails while the mesh only has extra vertices.
        foreach (var (face, raw) in corner)
            ValidateLoop(mesh, face, raw);

        // Face data is captured before the faces are removed, to be sampled later for the new
        // faces' loops.
        var snapshots = corner.Keys.ToDictionary(f => f, f => FaceSnapshot.Capture(mesh, f));
        // Each face-bearing edge at a bevelled vertex, listed once with its ends, flags and a copy
        // of its attributes, since those edges are about to be removed.
        var oldEdges = new List<(GeometryData.Vertex A, GeometryData.Vertex B, bool Hidden, bool Soft, GeometryData.Edge Edge, Dictionary<string, GeometryData.AttributeValue> Attributes)>();
        var seen = new List<GeometryData.Edge>();
        foreach (var v in datas.Keys)
            foreach (var e in v.NeighborEdges())
                if (e.Loop != null && !seen.Contains(e))
                {
                    seen.Add(e);
                    oldEdges.Add((e.Vert1, e.Vert2, e.IsHidden, e.IsSoft, e, AttributeTransfer.Copy(e.Attributes)));
                }

        // Records whether e is the reference face's loop edge at Vert1, which picks the vertex
        // order of each strip quad so it winds like that face.
        var flags = selected.ToDictionary(e => e, e => (firstFace[e].GetLoop(e.Vert1).Edge == e, firstFace[e]));
        // Snapshots of both faces of each selected edge, the sources for the strips' loop data.
        var neighbouring = selected.ToDictionary(e => e, e => e.NeighborFaces().Select(f => snapshots[f]).ToList());

        var created = new List<GeometryData.Face>();
        // From here the mesh changes beyond added vertices, so the capture is taken now.
        guard.Begin();
        foreach (var f in corner.Keys)
            mesh.RemoveFace(f);
        foreach (var e in seen)
            if (mesh.Edges.Contains(e))
                mesh.RemoveEdge(e);

        foreach (var (face, raw) in corner)
        {
            // The removed face is passed with its new loop; a null result is neither kept nor
            // counted.
            var made = mesh.AddFace(raw, face);
            if (made != null)
                created.Add(made);
        }

        int added = 0;
        foreach (var e in selected)
        {
            var v0 = e.Vert1;
            var v1 = e.Vert2;
            var p = profiles[(e, v0)];
            var q = profiles[(e, v1)];
            var (forward, fac) = flags[e];
            // One quad per profile step, joining points i and i + 1 of the profile at Vert1, p,
            // and at Vert2, q.
            for (int i = 0; i + 1 < p.Count; i++)
            {
                // Both orders hold the same four points; forward puts q first so the quad winds
                // consistently with the reference face.
                var loop = forward
                    ? new List<GeometryData.Vertex> { q[i], p[i], p[i + 1], q[i + 1] }
                    : new List<GeometryData.Vertex> { p[i], q[i], q[i + 1], p[i + 1] };
                var made = mesh.AddFace(loop, fac);
                if (made == null)
                    continue;
                made.Mapping = null;
                created.Add(made);
                Inherit(mesh, made, neighbouring[e]);
                added++;

                // With more than one segment the cross edges p[i] to q[i] and p[i + 1] to q[i + 1]
                // are made soft, which for the first and last step also softens the strip's outer
                // sides.
                if (n > 1)
                {
                    // The edges between segments are soft
                    var rims = new[] { mesh.FindEdge(p[i], q[i]), mesh.FindEdge(p[i + 1], q[i + 1]) };
                    foreach (var t in rims)
                        if (t != null)
                            t.IsSoft = true;
                }
            }
        }

        foreach (var data in datas.Values)
        {
            // The cap closes the hole left at the corner between the strips' ends.
            var loop = CapLoop(data, profiles, firstFace);
            // Fewer than three points leave nothing to close, as at the end of a lone
            // single-segment chamfer.
            if (loop.Count < 3)
                continue;

            // The outward direction summed over every face around the vertex
            var outward = Float3.Zero;
            // The faces around the vertex sum to an outward direction, which MakeCap uses to
            // choose the cap's winding.
            for (int i = 0; i < data.Fan.N; i++)
            {
                var fa = data.Fan.After(i);
                if (fa != null)
                    outward += fa.Normal();
            }

            int before = created.Count;
            // corner.Keys.First() is the look face for every cap; faces added from index before
            // onwards take loop data from the fan's snapshots.
            MakeCap(mesh, loop, outward, data.Fan.Vertex.Point, corner.Keys.First(), n > 1, created);
            InheritFromFan(mesh, created, before, data.Fan, snapshots);
        }

        // A split edge keeps the hidden and soft flags of the edge it came from
        foreach (var sector in datas.Values.SelectMany(d => d.Sectors))
        {
            if (!sector.Split || sector.U == null)
                continue;
            // No match yields the default tuple, whose flags are both false.
            var was = oldEdges.FirstOrDefault(o => ReferenceEquals(o.Edge, sector.U));
            if (was.Hidden || was.Soft)
            {
                var made = mesh.FindEdge(sector.VA, sector.VB);
                if (made != null)
                {
                    if (was.Hidden)
                        made.IsHidden = true;
                    if (was.Soft)
                        made.IsSoft = true;
                }
            }
        }

        // Edge data is carried over to the new edges that run where the old ones did
        bool layers = mesh.EdgeAttributes.Count > 2;
        foreach (var (a, b, hidden, soft, _, look) in oldEdges)
        {
            if (!hidden && !soft && !layers)
                continue;
            // Both ends of the old edge are widened to the original vertex plus every point its
            // sectors placed, and any existing edge between two of these takes the old attributes.
            foreach (var p in Terminals(datas, a))
                foreach (var q in Terminals(datas, b))
                {
                    if (ReferenceEquals(p, q))
                        continue;
                    // FindEdge is only asked about pairs whose vertices are both still in the
                    // mesh.
                    var edge = mesh.Vertices.Contains(p) && mesh.Vertices.Contains(q) ? mesh.FindEdge(p, q) : null;
                    // Old edges joining the same two vertices as a selected edge hand on nothing
                    // here.
                    if (edge == null || selected.Any(s => (ReferenceEquals(s.Vert1, a) && ReferenceEquals(s.Vert2, b))
                        || (ReferenceEquals(s.Vert1, b) && ReferenceEquals(s.Vert2, a))))
                        continue;
                    AttributeTransfer.Apply(look, edge.Attributes);
                }
        }

        // New vertices within 0.0003 of others are welded, then each created face still in the
        // mesh and not planar within 5e-5 is folded.
        WeldNew(mesh, firstNew);
        foreach (var f in created.ToList())
            if (mesh.Faces.Contains(f) && !f.IsPlanar(5e-5f))
                EditingCommon.Fold(mesh, f);
        mesh.RemoveUnused();
        mesh.MarkChanged();
        return added;
    }

    // Each loop takes its data from the source face whose plane lies closest to it
    private static void Inherit(GeometryData mesh, GeometryData.Face target, IReadOnlyList<FaceSnapshot> sources)
    {
        // Without loop attribute layers there is nothing to copy.
        if (mesh.LoopAttributes.Count == 0)
            return;
        // For each loop, the source whose plane is nearest the loop's point is sampled at that
        // point.
        FaceSnapshot.ApplyLoops(target, v =>
        {
            var best = sources[0];
            float bd = best.PlaneDistance(v.Point);
            for (int i = 1; i < sources.Count; i++)
            {
                float d = sources[i].PlaneDistance(v.Point);
                // A later source must be closer by more than 1e-6 to win, so near ties keep the
                // earlier one; e.g. distances 0.3 and 0.2999995 keep the first.
                if (d < bd - 1e-6f)
                    (best, bd) = (sources[i], d);
            }
            return best.Sample(mesh, v.Point);
        });
    }

    // Faces made from index from onwards take their data from the faces around the fan
    private static void InheritFromFan(GeometryData mesh, List<GeometryData.Face> created, int from,
        Fan fan, Dictionary<GeometryData.Face, FaceSnapshot> snapshots)
    {
        // Sources are the fan's faces that have a snapshot, in fan order; with none, the new faces
        // keep what AddFace gave them.
        var sources = Enumerable.Range(0, fan.N).Select(fan.After)
            .Where(f => f != null && snapshots.ContainsKey(f))
            .Select(f => snapshots[f]).ToList();
        if (sources.Count == 0)
            return;
        for (int i = from; i < created.Count; i++)
            Inherit(mesh, created[i], sources);
    }

    // Rejects a rebuilt face loop that collapses, crosses itself or crosses other edges in its plane
    private static void ValidateLoop(GeometryData mesh, GeometryData.Face face, List<GeometryData.Vertex> raw)
    {
        // Consecutive repeats, and repeats across the wrap, are merged before testing, so only a
        // loop that truly shrinks below three points fails here.
        var loop = new List<GeometryData.Vertex>();
        foreach (var v in raw)
            if (loop.Count == 0 || !ReferenceEquals(loop[^1], v))
                loop.Add(v);
        while (loop.Count > 1 && ReferenceEquals(loop[0], loop[^1]))
            loop.RemoveAt(loop.Count - 1);
        if (loop.Count < 3)
            throw new InvalidOperationException("The bevel width is too large, it reaches other geometry");

        // The tests run in 2D in the old face's plane, through its first loop vertex.
        var frame = new PlaneFrame(face.Normal(), face.Loop.Vert.Point);
        var flat = loop.Select(v => frame.To2D(v.Point)).ToList();
        // A signed area not above 1e-8 means the loop collapsed or winds the other way in that
        // frame.
        if (Polygon2D.SignedArea(flat) <= 1e-8f)
            throw new InvalidOperationException("The bevel width is too large, it reaches other geometry");

        int m = loop.Count;
        for (int i = 0; i < m; i++)
            for (int k = i + 2; k < m; k++)
            {
                // Sides 0 and m - 1 share the closing vertex, like the neighbouring pairs skipped
                // by starting k at i + 2.
                if (i == 0 && k == m - 1)
                    continue;
                if (Polygon2D.ProperIntersection(flat[i], flat[(i + 1) % m], flat[k], flat[(k + 1) % m],
                    EditingCommon.Eps, out _, out _))
                    throw new InvalidOperationException("The bevel width is too large, it reaches other geometry");
            }

        // A new side must not cross any other edge lying in the face's plane
        var own = face.NeighborEdges().ToHashSet();
        for (int i = 0; i < m; i++)
        {
            var a = loop[i];
            var b = loop[(i + 1) % m];
            var same = mesh.FindEdge(a, b);
            // A side that is already one of the face's own edges is not tested.
            if (same != null && own.Contains(same))
                continue;
            foreach (var e in mesh.Edges)
            {
                if (own.Contains(e) || e.ContainsVertex(a) || e.ContainsVertex(b))
                    continue;
                // Only edges with both ends within 2e-4 of the plane are tested; edges sharing an
                // end with the side were skipped above since they meet it there.
                if (MathF.Abs(frame.Distance(e.Vert1.Point)) > 2e-4f || MathF.Abs(frame.Distance(e.Vert2.Point)) > 2e-4f)
                    continue;
                if (Polygon2D.ProperIntersection(flat[i], flat[(i + 1) % m],
                    frame.To2D(e.Vert1.Point), frame.To2D(e.Vert2.Point), EditingCommon.Eps, out _, out _))
                    throw new InvalidOperationException("The bevel width is too large, it reaches other geometry");
            }
        }
    }

    // Merges connected vertices lying closer than a small threshold to a vertex added since firstNew
    private static void WeldNew(GeometryData mesh, int firstNew)
    {
        // The vertices appended since firstNew.
        var added = mesh.Vertices.Skip(firstNew).ToList();
        if (added.Count == 0) return;

        const float threshold = 0.0003f;
        // Every vertex with an edge lying within 0.0003 of an added vertex, added ones with edges
        // included, goes to the weld.
        var near = mesh.Vertices.Where(v => v.Edge != null && added.Any(n => Float3.Distance(v.Point, n.Point) <= threshold)).ToList();
        MoveVerticesOp.WeldByDistance(mesh, near, threshold);
    }

    // The vertex itself and, where it was bevelled, every vertex its sectors placed
    private static IEnumerable<GeometryData.Vertex> Terminals(Dictionary<GeometryData.Vertex, FanData> datas, GeometryData.Vertex v)
    {
        // A vertex that was not bevelled stands for itself alone; VA and VB are yielded for every
        // sector, so a shared joint can come out more than once.
        if (!datas.TryGetValue(v, out var data))
        {
            yield return v;
            yield break;
        }
        yield return v;
        foreach (var s in data.Sectors)
        {
            yield return s.VA;
            yield return s.VB;
        }
    }

    // The summed corner angles of the inner faces of a sector
    private static float TurnOf(Fan fan, Sector sector)
    {
        var v = fan.Vertex;
        float total = 0;
        // The first and last face of the sector touch its selected edges and are left out.
        foreach (int k in sector.Faces.Skip(1).SkipLast(1))
        {
            var fa = fan.After(k);
            var lp = fa.GetLoop(v);
            var u = Float3.Normalize(lp.Next.Vert.Point - v.Point);
            var q = Float3.Normalize(lp.Prev.Vert.Point - v.Point);
            var nrm = Float3.Normalize(fa.Normal());
            // The angle at v from the next loop vertex to the previous one, signed about the face
            // normal and moved into 0 to 2 pi; e.g. three inner faces of 90 degrees give 3 pi / 2,
            // a reflex sector.
            float angle = MathF.Atan2(Float3.Dot(Float3.Cross(u, q), nrm), Float3.Dot(u, q));
            if (angle < 0)
                angle += MathF.Tau;
            total += angle;
        }
        return total;
    }

    /// <summary>
    /// Splits the fan at each selected edge; Faces and Unselected hold fan indices from A forward
    /// to B, wrapping in a closed fan, and an open fan's last sector crosses the open border.
    /// </summary>
    private static void BuildSectors(FanData data)
    {
        var fan = data.Fan;
        int s = data.Selected.Count;
        int n = fan.N;
        for (int i = 0; i < s; i++)
        {
            int a = data.Selected[i];
            int b = data.Selected[(i + 1) % s];
            var sec = new Sector { A = a, B = b };
            if (fan.Cyclic)
            {
                // span counts the faces from A to B; it is 0 when A equals B, the single selected
                // edge, and then the sector covers the whole fan. E.g. N 5, A 3, B 1 gives faces
                // 3, 4, 0 and unselected edges 4 and 0.
                int span = (b - a + n) % n;
                if (span == 0)
                    span = n;
                for (int k = 0; k < span; k++)
                    sec.Faces.Add((a + k) % n);
                for (int k = 1; k < span; k++)
                    sec.Unselected.Add((a + k) % n);
            }
            else if (i < s - 1)
            {
                // Inside an open fan the sector holds faces A to B - 1 and the edges strictly
                // between A and B.
                for (int k = a; k < b; k++)
                    sec.Faces.Add(k);
                for (int k = a + 1; k < b; k++)
                    sec.Unselected.Add(k);
            }
            else
            {
                // The last sector of an open fan wraps across the open side
                sec.Gap = true;
                // Faces run from A to the last face, index N - 2, then from 0 up to the first
                // selected edge; the border edges N - 1 and 0 are among the unselected ones unless
                // selected.
                for (int k = a; k <= n - 2; k++)
                    sec.Faces.Add(k);
                for (int k = 0; k < data.Selected[0]; k++)
                    sec.Faces.Add(k);
                for (int k = a + 1; k <= n - 1; k++)
                    sec.Unselected.Add(k);
                for (int k = 0; k < data.Selected[0]; k++)
                    sec.Unselected.Add(k);
            }
            data.Sectors.Add(sec);
        }
    }

    /// <summary>
    /// Places each sector's new points so they lie at inward distance w from both of its selected
    /// edges, sliding along the first and last unselected edge when there are any.
    /// </summary>
    private static void PlaceSectors(GeometryData mesh, FanData data, float w)
    {
        var fan = data.Fan;
        var v = fan.Vertex;
        foreach (var sec in data.Sectors)
        {
            var ea = fan.Order[sec.A];
            var eb = fan.Order[sec.B];
            var fa0 = fan.After(sec.Faces[0]);
            var fa1 = fan.After(sec.Faces[^1]);
            // ia is the inward direction from edge A within the sector's first face, ib from edge
            // B within its last.
            var ia = Inward(v, fa0, ea);
            var ib = Inward(v, fa1, eb);
            // A sector whose inner edges are all hidden and whose faces lie in one plane is placed
            // as if it were a single face.
            bool flat = sec.M >= 1 && sec.Unselected.All(p => fan.Order[p].IsHidden)
                && sec.Faces.All(p => fa0.IsCoplanarWith(fan.After(p)));
            if (sec.M == 0 || flat)
            {
                sec.Flat = flat;
                // With unit ia and ib in one plane, the point (ia + ib) * w / (1 + cos) has dot
                // product w with each, so it sits at inward distance w from both edges; at a right
                // angle, cos 0, it lands at ia * w + ib * w.
                float cos = Float3.Dot(ia, ib);
                // Near -1 the edges are almost opposite and 1 + cos approaches zero.
                if (cos < -0.95f)
                    throw new InvalidOperationException("Two beveled edges meet in a straight fold, bevel cannot join them");
                var joint = mesh.AddVertex(v.Point + (ia + ib) * (w / (1 + cos)));
                sec.VA = sec.VB = joint;
                continue;
            }

            var ua = fan.Order[sec.Unselected[0]];
            var ub = fan.Order[sec.Unselected[^1]];
            var ta = DirAlong(v, ua);
            var tb = DirAlong(v, ub);
            // cosA is how far one unit along the unselected edge moves away from edge A.
            float cosA = Float3.Dot(ta, ia);
            float cosB = Float3.Dot(tb, ib);
            if (cosA < MinCosine || cosB < MinCosine)
                throw new InvalidOperationException("A beveled edge meets another edge at too sharp or too reflex an angle for this width");
            // A sector whose inner faces turn through more than a half turn at the vertex is
            // reflex.
            sec.Reflex = TurnOf(fan, sec) > MathF.PI + 0.02f;
            // Sliding along the unselected edge by w / cos reaches inward distance w from the
            // beveled edge. For example, w 0.1 with cosA 0.5 gives a slide of 0.2. The MinCosine
            // check above keeps this divisor away from zero.
            float slideA = w / cosA;
            float slideB = w / cosB;
            // With one unselected edge both slides run along it; if they agree within 1e-4
            // relative, with a 1e-3 floor on the scale, one vertex at their mean serves both
            // sides, otherwise two points make the sector split. E.g. slides 0.2 and 0.25 give two
            // points.
            if (sec.M == 1)
            {
                if (MathF.Abs(slideA - slideB) <= 1e-4f * MathF.Max(slideA, 1e-3f))
                {
                    sec.VA = sec.VB = mesh.AddVertex(v.Point + ta * ((slideA + slideB) * 0.5f));
                }
                else
                {
                    sec.VA = mesh.AddVertex(v.Point + ta * slideA);
                    sec.VB = mesh.AddVertex(v.Point + tb * slideB);
                    sec.U = ua;
                    sec.Sa = slideA;
                    sec.Sb = slideB;
                }
                continue;
            }

            sec.VA = mesh.AddVertex(v.Point + ta * slideA);
            sec.VB = mesh.AddVertex(v.Point + tb * slideB);
            // In a gap sector the first N - 1 - A unselected entries lie between edge A and the
            // open border.
            int across = fan.N - 1 - sec.A;
            for (int k = 0; k < sec.M && !sec.Hub; k++)
            {
                // The first edge takes VA and the last VB; in between, a gap sector divides at the
                // border and others at the middle. E.g. M 4 outside a gap gives VA, VA, VB, VB.
                bool takesA = k == 0 || k != sec.M - 1 && (sec.Gap ? k < across : k < sec.M / 2.0);
                sec.Anchor.Add(takesA ? sec.VA : sec.VB);
            }
        }
    }

    // Rejects widths whose cuts would reach past the end of an edge
    private static void CheckWidths(Dictionary<GeometryData.Vertex, FanData> datas, HashSet<GeometryData.Edge> selected)
    {
        // Sums, over both ends of each cut edge, how far along it the new points reach, and throws
        // once the total reaches 99.9% of its length; e.g. reaches 0.6 and 0.45 on an edge of
        // length 1 give 1.05 and fail.
        var edgeCut = new Dictionary<GeometryData.Edge, float>();
        foreach (var data in datas.Values)
        {
            var fan = data.Fan;
            var v = fan.Vertex;
            foreach (var sec in data.Sectors)
            {
                if (sec.M == 0 || sec.Flat)
                    continue;
                // The first and last unselected edges carry VA and VB, edges between them get no
                // point; with one unselected edge only the first is counted, using the farther
                // point when split.
                List<(int, GeometryData.Vertex)> tips = new() { (sec.Unselected[0], sec.VA), (sec.Unselected[^1], sec.VB) };
                foreach (var (i, far) in tips)
                {
                    var cut = fan.Order[i];
                    float len = Float3.Length(far.Point - v.Point);
                    if (sec.Split)
                        len = MathF.Max(len, Float3.Length(sec.VB.Point - v.Point));
                    edgeCut[cut] = edgeCut.TryGetValue(cut, out float old) ? old + len : len;
                    if (sec.M == 1)
                        break;
                }
            }
        }
        foreach (var (e, cut) in edgeCut)
            if (cut >= Float3.Length(e.Vert1.Point - e.Vert2.Point) * 0.999f)
                throw new InvalidOperationException("The bevel width is too large for the edges around it");

        // And along the bevelled edge itself
        foreach (var e in selected)
        {
            // For each face beside the edge, the new points at both ends on that face's side are
            // projected onto the edge; their summed reach must stay under 99.9% of its length.
            var v0 = e.Vert1;
            var v1 = e.Vert2;
            var dir = Float3.Normalize(v1.Point - v0.Point);
            float len = Float3.Length(v1.Point - v0.Point);
            foreach (var fac in e.NeighborFaces())
            {
                float reach = 0;
                foreach (var (v, tip, d) in new[] { (v0, v1, dir), (v1, v0, -dir) })
                {
                    var data = datas[v];
                    int pos = data.Fan.Order.IndexOf(e);
                    var sec = data.Sectors.First(s => s.A == pos);
                    var oth = data.Sectors.First(s => s.B == pos);
                    // The point on this face's side: VA of the sector starting at the edge when
                    // the face lies after it in fan order, else VB of the sector ending there.
                    var tipAt = ReferenceEquals(data.Fan.After(pos), fac) ? sec.VA : oth.VB;
                    reach += Float3.Dot(tipAt.Point - v.Point, d);
                }
                if (reach >= len * 0.999f)
                    throw new InvalidOperationException("The bevel width is too large for the edge");
            }
        }
    }

    // The vertices from first to last, with n - 1 new ones spaced evenly along the curve between them
    private static List<GeometryData.Vertex> BuildProfile(GeometryData mesh,
        GeometryData.Vertex apex, GeometryData.Vertex first, GeometryData.Vertex last, int n, float profile)
    {
        // The list always starts with first and, unless first and last are the same vertex, ends
        // with last; n of 1 gives just the two ends.
        var verts = new List<GeometryData.Vertex> { first };
        if (ReferenceEquals(first, last))
            return verts;
        if (n > 1)
        {
            var p0 = first.Point;
            var p2 = last.Point;
            var c = apex.Point;
            // A rational quadratic pulled towards the corner, more strongly the wider the ends open
            var qa = Float3.Normalize(p0 - c);
            var qb = Float3.Normalize(p2 - c);
            float open = MathF.Acos(Math.Clamp(Float3.Dot(qa, qb), -1, 1));
            // The control point is the original corner; as the opening angle there narrows towards
            // 0 the weight falls to 0 and the curve flattens onto the chord.
            float weight = MathF.Max(0, MathF.Sin(open * 0.5f) * 2 * profile);

            Float3 Curve(float t)
            {
                float a = (1 - t) * (1 - t);
                float m = 2 * (1 - t) * t * weight;
                float b = t * t;
                // Weights 1, weight, 1 on the first point, control point and last point,
                // normalised so t of 0 and 1 give the ends exactly.
                return (p0 * a + c * m + p2 * b) / (a + m + b);
            }

            // The curve is sampled and the cuts placed by arc length rather than by parameter
            const int steps = 48;
            var tAt = new float[steps + 1];
            var dist = new float[steps + 1];
            var prev = p0;
            for (int k = 1; k <= steps; k++)
            {
                var pt = Curve((float)k / steps);
                dist[k] = dist[k - 1] + Float3.Length(pt - prev);
                tAt[k] = (float)k / steps;
                prev = pt;
            }
            for (int k = 1; k < n; k++)
            {
                // Cut k of n aims at fraction k / n of the sampled length; the first sample
                // reaching it is found and t is interpolated linearly within that step, so n of 2
                // puts its one new point at half the length.
                float want = dist[steps] * k / n;
                int s = 1;
                while (s < steps && dist[s] < want)
                    s++;
                float span = dist[s] - dist[s - 1];
                // A zero-length step leaves t at the step's start.
                float t = tAt[s - 1] + (span > 1e-9f ? (want - dist[s - 1]) / span : 0) / steps;
                verts.Add(mesh.AddVertex(Curve(t)));
            }
        }
        verts.Add(last);
        return verts;
    }

    // The vertices that replace the fan's corner in the given face, in the face's winding
    private static List<GeometryData.Vertex> CornerSequence(FanData data, GeometryData.Face face)
    {
        var fan = data.Fan;
        var v = fan.Vertex;
        // The face lies between edges Order[i] and Order[next]; next wraps to 0 only in a closed
        // fan, as an open fan has no face after its last edge.
        int i = Enumerable.Range(0, fan.N).First(k => ReferenceEquals(fan.After(k), face));
        int next = (i + 1) % fan.N;
        bool si = data.Selected.Contains(i);
        bool sn = data.Selected.Contains(next);

        var seq = new List<GeometryData.Vertex>();
        // Both edges selected: the face sits in a sector with no unselected edge, whose joint
        // replaces the corner.
        if (si && sn)
        {
            seq.Add(data.Sectors.First(s => s.A == i).VA);
        }
        else if (si)
        {
            var s = data.Sectors.First(x => x.A == i);
            seq.Add(s.VA);
            // The face on A's side of the split edge takes VA, plus VB when VB lies farther along
            // it; the face on B's side mirrors this, so the farther point appears in both faces.
            if (s.Split && s.Sb > s.Sa)
                seq.Add(s.VB);
        }
        else if (sn)
        {
            var s = data.Sectors.First(x => x.B == next);
            if (s.Split && s.Sa > s.Sb)
                seq.Add(s.VA);
            seq.Add(s.VB);
        }
        else
        {
            // Neither edge selected: the face lies inside a sector.
            var s = data.Sectors.First(x => x.Faces.Contains(i));
            if (s.Flat)
                seq.Add(s.VA);
            else if (s.Hub)
            {
                // In a hub the corner keeps v; the first inner face also takes VA before it and
                // the last takes VB after it.
                int k = s.Unselected.IndexOf(i);
                if (k == 0)
                    seq.Add(s.VA);
                seq.Add(v);
                if (k + 1 == s.M - 1)
                    seq.Add(s.VB);
            }
            else
            {
                int k = s.Unselected.IndexOf(i);
                // Otherwise the anchors of the face's two edges, giving one point when both edges
                // use the same one.
                var near = s.Anchor[k];
                var far = s.Anchor[k + 1];
                seq.Add(near);
                if (!ReferenceEquals(far, near))
                    seq.Add(far);
            }
        }

        // seq is built from Order[i]'s side to Order[next]'s; it is reversed unless Order[i] is
        // the face's previous edge at v, so it follows the face's winding.
        if (!ReferenceEquals(face.GetLoop(v).Prev.Edge, fan.Order[i]))
            seq.Reverse();
        return seq;
    }

    /// <summary>
    /// Returns a copy of the edge's profile at this corner running from the face before the edge to
    /// the face after it in fan order; stored profiles start on the reference face's side, so they
    /// are reversed when that face comes after the edge.
    /// </summary>
    private static List<GeometryData.Vertex> Oriented(FanData data, GeometryData.Edge e,
        Dictionary<(GeometryData.Edge, GeometryData.Vertex), List<GeometryData.Vertex>> profiles,
        Dictionary<GeometryData.Edge, GeometryData.Face> firstFace)
    {
        int p = data.Fan.Order.IndexOf(e);
        var list = profiles[(e, data.Fan.Vertex)];
        return ReferenceEquals(data.Fan.After(p), firstFace[e]) ? list.AsEnumerable().Reverse().ToList() : list.ToList();
    }

    // The profiles of the selected edges in order around the corner, with repeated and
    // back-tracking vertices removed
    private static List<GeometryData.Vertex> CapLoop(FanData data,
        Dictionary<(GeometryData.Edge, GeometryData.Vertex), List<GeometryData.Vertex>> profiles,
        Dictionary<GeometryData.Edge, GeometryData.Face> firstFace)
    {
        var fan = data.Fan;
        var raw = new List<GeometryData.Vertex>();
        int s = data.Selected.Count;
        for (int k = 0; k < s; k++)
        {
            int p = data.Selected[k];
            var e = fan.Order[p];
            var sec = data.Sectors.First(x => x.A == p);
            _ = data.Sectors.First(x => x.B == p);
            var list = profiles[(e, fan.Vertex)];
            // Each profile is laid out in fan order as in Oriented, so consecutive selected edges
            // join end to start around the corner.
            var piece = ReferenceEquals(fan.After(p), firstFace[e]) ? list.AsEnumerable().Reverse() : list;
            raw.AddRange(piece);
            // A hub sector after this edge puts the original vertex into the cap.
            if (sec.Hub)
                raw.Add(fan.Vertex);
        }

        var loop = new List<GeometryData.Vertex>();
        foreach (var v in raw)
            if (loop.Count == 0 || !ReferenceEquals(loop[^1], v))
            {
                // A vertex equal to the one two places back undoes the last step, so that step is
                // removed; A, B, A becomes A.
                if (loop.Count > 1 && ReferenceEquals(loop[^2], v))
                    loop.RemoveAt(loop.Count - 1);
                else
                    loop.Add(v);
            }

        bool changed = true;
        // Repeats until nothing changes: copies of the first vertex at the end are dropped, and
        // each pass removes one spike whose two neighbours are the same vertex.
        while (changed && loop.Count > 2)
        {
            changed = false;
            while (loop.Count > 1 && ReferenceEquals(loop[0], loop[^1]))
            {
                loop.RemoveAt(loop.Count - 1);
                changed = true;
            }
            // A vertex where the loop turns straight back is removed
            for (int k = 0; k < loop.Count && loop.Count > 2; k++)
                if (ReferenceEquals(loop[(k + loop.Count - 1) % loop.Count], loop[(k + 1) % loop.Count]))
                {
                    loop.RemoveAt(k);
                    changed = true;
                    break;
                }
        }
        return loop;
    }

    // Closes the loop with one face, a fan around a new centre vertex, or a triangulation
    private static void MakeCap(GeometryData mesh, List<GeometryData.Vertex> loop, Float3 outward,
        Float3 origin, GeometryData.Face look, bool smooth, List<GeometryData.Face> created)
    {
        // Summing cross products of consecutive positions gives twice the loop's vector area,
        // whose direction is its normal; the loop is reversed when that points against outward.
        Float3 normal = Float3.Zero;
        for (int i = 0; i < loop.Count; i++)
            normal += Float3.Cross(loop[i].Point, loop[(i + 1) % loop.Count].Point);
        if (Float3.Dot(normal, outward) < 0)
        {
            loop.Reverse();
            normal = -normal;
        }

        // A triangle, or a flat loop on a non-smooth bevel, becomes a single face
        if (loop.Count <= 3 || !smooth && loop.All(v => MathF.Abs(Float3.Dot(Float3.Normalize(normal), v.Point - loop[0].Point)) < 1e-3f))
        {
            // Triangles, and on non-smooth bevels loops within 1e-3 of the plane through the first
            // point, become a single face.
            var made = mesh.AddFace(loop, look);
            if (made == null)
                return;
            made.Mapping = null;
            created.Add(made);
            return;
        }

        var frame = new PlaneFrame(normal, loop[0].Point);
        var flat = loop.Select(v => frame.To2D(v.Point)).ToList();
        // Convex when every turn in the loop's own plane is no less than -1e-9.
        bool convex = true;
        for (int i = 0; i < flat.Count && convex; i++)
            convex = Polygon2D.Cross(flat[i], flat[(i + 1) % flat.Count], flat[(i + 2) % flat.Count]) >= -1e-9f;

        var pieces = new List<List<GeometryData.Vertex>>();
        GeometryData.Vertex middle = null;
        if (convex)
        {
            Float3 c = Float3.Zero;
            foreach (var v in loop)
                c += v.Point;
            c /= loop.Count;
            // A convex loop is fanned from a centre placed 30% of the way from the centroid to the
            // original corner; a centroid at 0 and corner at 1 give 0.3.
            middle = mesh.AddVertex(c + (origin - c) * 0.3f);
            for (int i = 0; i < loop.Count; i++)
                pieces.Add(new() { middle, loop[i], loop[(i + 1) % loop.Count] });
        }
        else
        {
            // Otherwise the 2D triangulation returns index triples into the loop.
            var tris = Polygon2D.Triangulate(flat);
            for (int i = 0; i < tris.Count; i += 3)
                pieces.Add(new() { loop[tris[i]], loop[tris[i + 1]], loop[tris[i + 2]] });
        }

        foreach (var piece in pieces)
        {
            var made = mesh.AddFace(piece, look);
            if (made == null)
                continue;
            made.Mapping = null;
            created.Add(made);
        }

        // Inner edges of the cap are soft
        foreach (var piece in pieces)
            for (int i = 0; i < 3; i++)
            {
                var a = piece[i];
                var b = piece[(i + 1) % 3];
                // Edges between neighbouring loop points, including the pair joining the last to
                // the first, form the cap's rim and keep their flags.
                if (loop.Contains(a) && loop.Contains(b) && Math.Abs(loop.IndexOf(a) - loop.IndexOf(b)) == 1
                    || loop.Contains(a) && loop.Contains(b) && Math.Abs(loop.IndexOf(a) - loop.IndexOf(b)) == loop.Count - 1)
                    continue;
                var edge = mesh.FindEdge(a, b);
                if (edge != null)
                    edge.IsSoft = true;
            }
    }

    /// <summary>
    /// Bevels the given vertices; width is a distance or, with relative, a fraction of each edge's
    /// length. Returns the number of vertices bevelled.
    /// </summary>
    internal static int Vertices(GeometryData mesh, IReadOnlyCollection<GeometryData.Vertex> vertices, float width, bool relative = false) =>
        Guarded(mesh, guard => BevelVertices(mesh, vertices, width, relative, guard));

    private static int BevelVertices(GeometryData mesh, IReadOnlyCollection<GeometryData.Vertex> vertices, float width,
        bool relative, Guard guard)
    {
        if (width <= 1e-6f)
            throw new InvalidOperationException("The bevel width must be above zero");
        int firstNew = mesh.Vertices.Count;

        // Vertices not in the mesh or without a face-bearing edge are dropped; an empty result
        // throws.
        var corners = vertices.Where(mesh.Vertices.Contains)
            .Where(v => v.NeighborEdges().Any(e => e.Loop != null)).ToList();
        if (corners.Count == 0)
            throw new InvalidOperationException("No vertices to bevel");

        var datas = corners.ToDictionary(v => v, v => new FanData { Fan = BuildFan(v) });

        // A cut point on every edge at every bevelled end
        var cuts = new Dictionary<(GeometryData.Vertex, GeometryData.Edge), GeometryData.Vertex>();
        foreach (var (v, data) in datas)
            foreach (var e in data.Fan.Order)
            {
                float length = Float3.Length(e.OtherVertex(v).Point - v.Point);
                // Each edge at each corner gets a cut point at the width, or width times length;
                // relative 0.25 on an edge of length 2 cuts at 0.5.
                float cut = relative ? width * length : width;
                // A cut reaching 99.9% of the edge would meet or pass its far end.
                if (cut >= length * 0.999f)
                    throw new InvalidOperationException("The bevel width is too large for the edges around the vertex");
                cuts[(v, e)] = mesh.AddVertex(v.Point + DirAlong(v, e) * cut);
            }
        // Where both ends of an edge are bevelled, the two cuts together must stay under 99.9% of
        // its length unless the two cut points coincide within 1e-5; each such edge is checked
        // from both ends.
        foreach (var e in datas.Values.SelectMany(f => f.Fan.Order).Distinct())
            foreach (var near in new[] { e.Vert1, e.Vert2 })
            {
                var far = e.OtherVertex(near);
                if (!datas.ContainsKey(near) || !datas.ContainsKey(far))
                    continue;
                var rim = Float3.Length(cuts[(near, e)].Point - near.Point)
                    + Float3.Length(cuts[(far, e)].Point - far.Point);
                if (Float3.Length(cuts[(near, e)].Point - cuts[(far, e)].Point) > 1e-5f
                    && rim >= Float3.Length(near.Point - far.Point) * 0.999f)
                    throw new InvalidOperationException("The bevel width is too large for the edges between the vertices");
            }

        // Every face touching a bevelled corner is rebuilt with the corner replaced by its cut points
        var corner = new Dictionary<GeometryData.Face, List<GeometryData.Vertex>>();
        foreach (var data in datas.Values)
            foreach (var fa in data.Fan.Between)
                if (fa != null && !corner.ContainsKey(fa))
                    corner[fa] = new List<GeometryData.Vertex>();

        foreach (var face in corner.Keys.ToList())
        {
            var loop = new List<GeometryData.Vertex>();
            // Each bevelled corner is replaced by the cut on its previous edge and then the one on
            // its next edge, keeping the face's winding.
            foreach (var v in face.NeighborVertices())
            {
                if (!datas.TryGetValue(v, out var data))
                {
                    loop.Add(v);
                    continue;
                }
                var lp = face.GetLoop(v);
                var prev = lp.Prev.Edge;
                var nxt = lp.Edge;
                loop.Add(cuts[(v, prev)]);
                loop.Add(cuts[(v, nxt)]);
            }
            corner[face] = loop;
        }

        foreach (var (face, raw) in corner)
            ValidateLoop(mesh, face, raw);

        var snapshots = corner.Keys.ToDictionary(f => f, f => FaceSnapshot.Capture(mesh, f));
        var oldEdges = new List<(GeometryData.Vertex, GeometryData.Vertex, bool, bool, Dictionary<string, GeometryData.AttributeValue>)>();
        var seen = new List<GeometryData.Edge>();
        foreach (var v in datas.Keys)
            foreach (var e in v.NeighborEdges())
                if (e.Loop != null && !seen.Contains(e))
                {
                    seen.Add(e);
                    oldEdges.Add((e.Vert1, e.Vert2, e.IsHidden, e.IsSoft, AttributeTransfer.Copy(e.Attributes)));
                }

        // The snapshots are taken before anything is removed
        guard.Begin();
        foreach (var f in corner.Keys)
            mesh.RemoveFace(f);
        foreach (var e in seen)
            if (mesh.Edges.Contains(e))
                mesh.RemoveEdge(e);

        var created = new List<GeometryData.Face>();
        foreach (var (face, raw) in corner)
        {
            var made = mesh.AddFace(raw, face);
            if (made != null)
                created.Add(made);
        }

        foreach (var (v, data) in datas)
        {
            // The cap runs through the cut points in fan order; MakeCap fixes its winding against
            // the summed face normals and is never asked to smooth it here.
            var loop = data.Fan.Order.Select(e => cuts[(v, e)]).ToList();
            var outward = Float3.Zero;
            for (int i = 0; i < data.Fan.N; i++)
            {
                var fa = data.Fan.After(i);
                if (fa != null)
                    outward += fa.Normal();
            }
            int before = created.Count;
            MakeCap(mesh, loop, outward, v.Point, corner.Keys.First(), false, created);
            InheritFromFan(mesh, created, before, data.Fan, snapshots);
        }

        bool layers = mesh.EdgeAttributes.Count > 2;
        foreach (var (a, b, hidden, soft, look) in oldEdges)
        {
            if (!hidden && !soft && !layers)
                continue;
            // Each bevelled end is replaced by the cut point on the old edge, found as the cut at
            // that vertex whose edge contains the other end.
            var from = datas.ContainsKey(a) ? cuts.First(c => ReferenceEquals(c.Key.Item1, a) && c.Key.Item2.ContainsVertex(b)).Value : a;
            var to = datas.ContainsKey(b) ? cuts.First(c => ReferenceEquals(c.Key.Item1, b) && c.Key.Item2.ContainsVertex(a)).Value : b;
            var edge = mesh.FindEdge(from, to);
            if (edge != null)
                AttributeTransfer.Apply(look, edge.Attributes);
        }

        WeldNew(mesh, firstNew);
        foreach (var f in created.ToList())
            if (mesh.Faces.Contains(f) && !f.IsPlanar(5e-5f))
                EditingCommon.Fold(mesh, f);
        mesh.RemoveUnused();
        mesh.MarkChanged();
        // The count is of the corners kept after filtering, not of faces made.
        return corners.Count;
    }
}
