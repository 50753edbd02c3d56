using Alvavel.Vector.Geometry.Operators;

namespace Alvavel.Vector.Geometry;

/// <summary>
/// Editable polygon mesh in half-edge (loop) form: vertices, edges between them, and faces made
/// of a circle of loops, one per corner. Each element carries a dictionary of named attributes;
/// the edge flags (hidden, soft), the face material and the face mapping live there too, so a
/// snapshot or an attribute copy carries them along.
/// </summary>
public sealed partial class GeometryData
{
    #region Fields

    internal const string HiddenName = "hidden";
    internal const string SoftName = "soft";
    internal const string MaterialName = "material";
    internal const string MappingName = "mapping";

    /// <summary>Points closer than this count as the same spot.</summary>
    internal const float CoincidentDistance = 0.0001f;

    #endregion Fields

    #region Properties

    public ElementList<Vertex> Vertices { get; } = new();
    public ElementList<Edge> Edges { get; } = new();
    public ElementList<Face> Faces { get; } = new();

    public List<AttributeDefinition> VertexAttributes { get; } = [];
    public List<AttributeDefinition> EdgeAttributes { get; } = DefaultEdgeAttributes();
    public List<AttributeDefinition> LoopAttributes { get; } = [];
    public List<AttributeDefinition> FaceAttributes { get; } = DefaultFaceAttributes();

    /// <summary>Counts the edits announced through MarkChanged.</summary>
    public int Version { get; private set; }

    #endregion Properties

    #region Creation

    public Vertex AddVertex(Float3 point)
    {
        var vertex = new Vertex { Point = point };
        Vertices.Add(vertex);
        return vertex;
    }

    /// <summary>The nearest vertex within 1e-4 of the point, or a new one there.</summary>
    public Vertex GetOrCreateVertex(Float3 point)
    {
        Vertex? best = null;
        float bestDistance = CoincidentDistance;
        foreach (var vertex in Vertices)
        {
            float distance = Float3.Distance(vertex.Point, point);
            if (distance <= bestDistance) (best, bestDistance) = (vertex, distance);
        }
        return best ?? AddVertex(point);
    }

    /// <summary>
    /// The edge between a and b: the existing one (left as it is) when there is one, else a new
    /// edge with the given flags. Null when a and b are the same vertex.
    /// </summary>
    public Edge? AddEdge(Vertex a, Vertex b, bool hidden = false, bool soft = false)
    {
        if (ReferenceEquals(a, b)) return null;
        if (FindEdge(a, b) is { } existing) return existing;
        var edge = new Edge(a, b) { IsHidden = hidden, IsSoft = soft };
        a.Edges.Add(edge);
        b.Edges.Add(edge);
        Edges.Add(edge);
        return edge;
    }

    /// <summary>
    /// A face over the ring in its order, making the missing edges. Repeats of a vertex in a row
    /// count once; null when fewer than three vertices remain, one comes back later, or one is
    /// not in the mesh.
    /// </summary>
    public Face? AddFace(IReadOnlyList<Vertex> ring)
    {
        var corners = CleanRing(ring);
        if (corners == null) return null;
        var face = new Face();
        BuildLoops(face, corners, null);
        Faces.Add(face);
        return face;
    }

    /// <summary>
    /// As AddFace(ring), taking a copy of the parent's face attributes (material and mapping
    /// included) and, at corners the two share, its loop attributes. The parent may already be
    /// removed.
    /// </summary>
    public Face? AddFace(IReadOnlyList<Vertex> ring, Face? parent)
    {
        var face = AddFace(ring);
        if (face == null || parent == null) return face;
        face.Attributes = AttributeTransfer.Copy(parent.Attributes);
        foreach (var loop in face.Loops())
            if (parent.GetLoop(loop.Vert) is { } source)
                loop.Attributes = AttributeTransfer.Copy(source.Attributes);
        return face;
    }

    /// <summary>As AddFace(ring), with the material stored as the int face attribute "material".</summary>
    public Face? AddFace(IReadOnlyList<Vertex> ring, int material)
    {
        var face = AddFace(ring);
        if (face != null) face.Attributes[MaterialName] = new IntAttributeValue { Data = [material] };
        return face;
    }

    /// <summary>
    /// Gives the face a new ring while it keeps its identity and face attributes; corners at
    /// vertices it had before keep their loop attributes. Returns false, changing nothing, when
    /// the ring can make no face.
    /// </summary>
    public bool ReplaceFace(Face face, IReadOnlyList<Vertex> ring)
    {
        var corners = CleanRing(ring);
        if (corners == null) return false;
        var old = face.Loops().ToDictionary(l => l.Vert, l => l.Attributes);
        bool linked = Faces.Contains(face);
        if (linked) Detach(face);
        BuildLoops(face, corners, corners.Select(v => old.GetValueOrDefault(v)).ToList());
        if (!linked) Faces.Add(face);
        return true;
    }

    #endregion Creation

    #region Queries

    /// <summary>The edge joining a and b in either direction, or null.</summary>
    public Edge? FindEdge(Vertex a, Vertex b)
    {
        foreach (var edge in a.Edges)
            if (ReferenceEquals(edge.OtherVertex(a), b) && !ReferenceEquals(a, b)) return edge;
        return null;
    }

    /// <summary>The mean position of the vertices (zero for none).</summary>
    public static Float3 Centroid(IEnumerable<Vertex> vertices)
    {
        var sum = Float3.Zero;
        int count = 0;
        foreach (var vertex in vertices)
        {
            sum += vertex.Point;
            count++;
        }
        return count > 0 ? sum / count : Float3.Zero;
    }

    /// <summary>
    /// Each edge of the region used by just one of its faces, as (from, to, edge, face) in that
    /// face's winding.
    /// </summary>
    public static List<(Vertex From, Vertex To, Edge Edge, Face Face)> Boundary(IEnumerable<Face> faces)
    {
        var region = faces.ToHashSet();
        var result = new List<(Vertex, Vertex, Edge, Face)>();
        foreach (var face in region)
            foreach (var loop in face.Loops())
                if (loop.Edge.Loops.Count(l => region.Contains(l.Face)) == 1)
                    result.Add((loop.Vert, loop.Next.Vert, loop.Edge, face));
        return result;
    }

    /// <summary>
    /// The closed outlines of a region of faces, each a list of its corners in the faces' winding,
    /// every corner on the outline included (holes give outlines of their own).
    /// </summary>
    public static List<List<Vertex>> Outlines(IEnumerable<Face> faces)
    {
        var steps = Boundary(faces);
        var outgoing = new Dictionary<Vertex, List<int>>();
        for (int i = 0; i < steps.Count; i++)
            (outgoing.TryGetValue(steps[i].From, out var list) ? list : outgoing[steps[i].From] = []).Add(i);
        var used = new bool[steps.Count];
        var outlines = new List<List<Vertex>>();
        for (int first = 0; first < steps.Count; first++)
        {
            if (used[first]) continue;
            var outline = new List<Vertex>();
            int step = first;
            while (step >= 0 && !used[step])
            {
                used[step] = true;
                outline.Add(steps[step].From);
                var to = steps[step].To;
                if (ReferenceEquals(to, steps[first].From)) break;
                step = outgoing.TryGetValue(to, out var next) ? next.FirstOrDefault(i => !used[i], -1) : -1;
            }
            if (outline.Count >= 3) outlines.Add(outline);
        }
        return outlines;
    }

    #endregion Queries

    #region Removal

    /// <summary>Takes the face out of the mesh; its edges and vertices stay.</summary>
    public void RemoveFace(Face face)
    {
        if (!Faces.Contains(face)) return;
        Detach(face);
        Faces.Remove(face);
    }

    /// <summary>Takes the edge out with every face that uses it; its vertices stay.</summary>
    public void RemoveEdge(Edge edge)
    {
        if (!Edges.Contains(edge)) return;
        foreach (var face in edge.NeighborFaces()) RemoveFace(face);
        Unlink(edge);
    }

    /// <summary>Takes the vertex out with its edges and their faces.</summary>
    public void RemoveVertex(Vertex vertex)
    {
        foreach (var edge in vertex.NeighborEdges()) RemoveEdge(edge);
        Vertices.Remove(vertex);
    }

    /// <summary>
    /// Welds each given vertex to every vertex within 1e-4 of it (the earliest in the mesh
    /// survives). Edges that shrink to nothing go, edges that come to lie on one another become
    /// one, and faces left with fewer than three corners or a repeated corner are removed.
    /// Returns the survivors standing for the given vertices, each once.
    /// </summary>
    public List<Vertex> MergeCoincident(IEnumerable<Vertex> vertices)
    {
        var inputs = vertices.Where(Vertices.Contains).Distinct().ToList();
        var order = new Dictionary<Vertex, int>(Vertices.Count);
        var grid = new Dictionary<(int, int, int), List<Vertex>>();
        for (int i = 0; i < Vertices.Count; i++)
        {
            var v = Vertices[i];
            order[v] = i;
            var cell = CellOf(v.Point);
            (grid.TryGetValue(cell, out var bucket) ? bucket : grid[cell] = []).Add(v);
        }

        var parent = new Dictionary<Vertex, Vertex>();
        Vertex Find(Vertex v)
        {
            while (parent.TryGetValue(v, out var up) && !ReferenceEquals(up, v)) v = up;
            return v;
        }
        foreach (var v in inputs)
        {
            var (x, y, z) = CellOf(v.Point);
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (!grid.TryGetValue((x + dx, y + dy, z + dz), out var bucket)) continue;
                        foreach (var other in bucket)
                        {
                            if (ReferenceEquals(other, v) || Float3.Distance(other.Point, v.Point) > CoincidentDistance) continue;
                            Vertex ra = Find(v), rb = Find(other);
                            if (ReferenceEquals(ra, rb)) continue;
                            // The root is always the earliest vertex of its cluster.
                            if (order[ra] < order[rb]) parent[rb] = ra;
                            else parent[ra] = rb;
                        }
                    }
        }

        var map = new Dictionary<Vertex, Vertex>();
        foreach (var v in parent.Keys)
            if (!ReferenceEquals(Find(v), v)) map[v] = Find(v);
        if (map.Count > 0) Weld(map);
        return inputs.Select(v => map.GetValueOrDefault(v, v)).Distinct().ToList();
    }

    /// <summary>
    /// Removes a vertex that only splits a straight line: it has exactly two edges, both
    /// visible, and lies on the segment between their far ends. The two edges become one (with
    /// the first edge's attributes) and each face drops the corner. Anything else changes
    /// nothing and returns false.
    /// </summary>
    public bool DissolveVertex(Vertex vertex)
    {
        if (!Vertices.Contains(vertex) || vertex.Edges.Count != 2) return false;
        Edge first = vertex.Edges[0], second = vertex.Edges[1];
        if (first.IsHidden || second.IsHidden) return false;
        Vertex a = first.OtherVertex(vertex), b = second.OtherVertex(vertex);
        if (ReferenceEquals(a, b) || FindEdge(a, b) != null) return false;
        var span = b.Point - a.Point;
        float lengthSquared = Float3.LengthSquared(span);
        if (lengthSquared < CoincidentDistance * CoincidentDistance) return false;
        float t = Float3.Dot(vertex.Point - a.Point, span) / lengthSquared;
        if (t <= 0 || t >= 1 || Float3.Distance(a.Point + span * t, vertex.Point) > CoincidentDistance) return false;
        var faces = vertex.NeighborFaces();
        if (faces.Any(f => f.Loops().Count() < 4)) return false;

        var rings = faces.Select(f => f.Loops().Where(l => !ReferenceEquals(l.Vert, vertex)).ToList()).ToList();
        foreach (var face in faces) Detach(face);
        var attributes = first.Attributes;
        Unlink(first);
        Unlink(second);
        Vertices.Remove(vertex);
        AddEdge(a, b)!.Attributes = attributes;
        for (int i = 0; i < faces.Count; i++)
            BuildLoops(faces[i], rings[i].Select(l => l.Vert).ToList(), rings[i].Select(l => l.Attributes).ToList());
        return true;
    }

    /// <summary>
    /// Drops hidden edges that no face uses and then vertices with no edge. Loose visible edges
    /// stay: they are drawn lines.
    /// </summary>
    public void RemoveUnused()
    {
        foreach (var edge in Edges.Where(e => e.Loops.Count == 0 && e.IsHidden).ToList()) Unlink(edge);
        Vertices.RemoveWhere(v => v.Edges.Count == 0);
    }

    /// <summary>Announces that the mesh was edited.</summary>
    public void MarkChanged() => Version++;

    #endregion Removal

    #region Undo

    public GeometrySnapshot Capture() => GeometrySnapshot.From(this);

    /// <summary>Rebuilds the whole mesh from the snapshot, with new elements in the snapshot's vertex order.</summary>
    public void Restore(GeometrySnapshot snapshot)
    {
        Vertices.Clear();
        Edges.Clear();
        Faces.Clear();
        SetDefinitions(VertexAttributes, snapshot.VertexDefinitions);
        SetDefinitions(EdgeAttributes, snapshot.EdgeDefinitions);
        SetDefinitions(LoopAttributes, snapshot.LoopDefinitions);
        SetDefinitions(FaceAttributes, snapshot.FaceDefinitions);

        var vertices = new Vertex[snapshot.Points.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            vertices[i] = AddVertex(snapshot.Points[i]);
            vertices[i].Attributes = AttributeTransfer.Copy(snapshot.VertexData[i]);
        }
        foreach (var (a, b, attributes) in snapshot.EdgeData)
            if (AddEdge(vertices[a], vertices[b]) is { } edge) edge.Attributes = AttributeTransfer.Copy(attributes);
        foreach (var (indices, attributes, loops) in snapshot.FaceData)
        {
            var face = new Face { Attributes = AttributeTransfer.Copy(attributes) };
            BuildLoops(face, indices.Select(i => vertices[i]).ToList(), loops.Select(AttributeTransfer.Copy).ToList());
            Faces.Add(face);
        }
    }

    private static void SetDefinitions(List<AttributeDefinition> target, AttributeDefinition[] source)
    {
        target.Clear();
        target.AddRange(source);
    }

    #endregion Undo

    #region Private Methods

    private static List<AttributeDefinition> DefaultEdgeAttributes() =>
    [
        new(HiddenName, new AttributeType(AttributeBaseType.Int)),
        new(SoftName, new AttributeType(AttributeBaseType.Int)),
    ];

    private static List<AttributeDefinition> DefaultFaceAttributes() =>
    [
        new(MaterialName, new AttributeType(AttributeBaseType.Int)),
        new(MappingName, new AttributeType(AttributeBaseType.Float)),
    ];

    private static (int, int, int) CellOf(Float3 p) =>
        ((int)MathF.Floor(p.X / CoincidentDistance), (int)MathF.Floor(p.Y / CoincidentDistance), (int)MathF.Floor(p.Z / CoincidentDistance));

    /// <summary>The ring without repeats in a row (the wrap included), or null when it can make no face here.</summary>
    private List<Vertex>? CleanRing(IReadOnlyList<Vertex> ring)
    {
        var corners = new List<Vertex>(ring.Count);
        foreach (var v in ring)
            if (corners.Count == 0 || !ReferenceEquals(corners[^1], v)) corners.Add(v);
        while (corners.Count > 1 && ReferenceEquals(corners[0], corners[^1])) corners.RemoveAt(corners.Count - 1);
        if (corners.Count < 3 || corners.Distinct().Count() != corners.Count || !corners.All(Vertices.Contains)) return null;
        return corners;
    }

    /// <summary>Gives the face a fresh circle of loops over the corners, linking each to its edge.</summary>
    private void BuildLoops(Face face, List<Vertex> corners, IReadOnlyList<Dictionary<string, AttributeValue>?>? attributes)
    {
        var loops = new Loop[corners.Count];
        for (int i = 0; i < loops.Length; i++)
            loops[i] = new Loop { Vert = corners[i], Face = face, Attributes = attributes?[i] ?? [] };
        for (int i = 0; i < loops.Length; i++)
        {
            var loop = loops[i];
            loop.Next = loops[(i + 1) % loops.Length];
            loop.Prev = loops[(i + loops.Length - 1) % loops.Length];
            loop.Edge = AddEdge(loop.Vert, loop.Next.Vert)!;
            loop.Edge.Loops.Add(loop);
        }
        face.Loop = loops[0];
    }

    /// <summary>Unhooks the face's loops from their edges; the loops themselves stay intact.</summary>
    private static void Detach(Face face)
    {
        foreach (var loop in face.Loops()) loop.Edge.Loops.Remove(loop);
    }

    /// <summary>Takes an edge (with no loops left on it) off its vertices and out of the mesh.</summary>
    private void Unlink(Edge edge)
    {
        edge.Vert1.Edges.Remove(edge);
        edge.Vert2.Edges.Remove(edge);
        Edges.Remove(edge);
    }

    /// <summary>
    /// Moves everything on each key vertex over to its value: the faces around them get their
    /// rings remapped (corners that fall together collapse), edges are carried over or dropped
    /// when they shrink to nothing or double an existing edge, and the key vertices go.
    /// </summary>
    private void Weld(Dictionary<Vertex, Vertex> map)
    {
        Vertex Map(Vertex v) => map.GetValueOrDefault(v, v);
        var faces = map.Keys.SelectMany(v => v.NeighborFaces()).Distinct().ToList();
        var rings = new List<(List<Vertex> Corners, List<Dictionary<string, AttributeValue>?> Attributes)>();
        foreach (var face in faces)
        {
            var corners = new List<Vertex>();
            var attributes = new List<Dictionary<string, AttributeValue>?>();
            foreach (var loop in face.Loops())
            {
                var v = Map(loop.Vert);
                if (corners.Count > 0 && ReferenceEquals(corners[^1], v)) continue;
                corners.Add(v);
                attributes.Add(loop.Attributes);
            }
            while (corners.Count > 1 && ReferenceEquals(corners[0], corners[^1]))
            {
                corners.RemoveAt(corners.Count - 1);
                attributes.RemoveAt(attributes.Count - 1);
            }
            rings.Add((corners, attributes));
            Detach(face);
        }

        foreach (var from in map.Keys)
        {
            foreach (var edge in from.NeighborEdges())
            {
                Vertex a = Map(edge.Vert1), b = Map(edge.Vert2);
                edge.Vert1.Edges.Remove(edge);
                edge.Vert2.Edges.Remove(edge);
                if (ReferenceEquals(a, b) || FindEdge(a, b) != null)
                {
                    Edges.Remove(edge);
                    continue;
                }
                edge.Vert1 = a;
                edge.Vert2 = b;
                a.Edges.Add(edge);
                b.Edges.Add(edge);
            }
            Vertices.Remove(from);
        }

        for (int i = 0; i < faces.Count; i++)
        {
            var (corners, attributes) = rings[i];
            if (corners.Count >= 3 && corners.Distinct().Count() == corners.Count) BuildLoops(faces[i], corners, attributes);
            else Faces.Remove(faces[i]);
        }
    }

    #endregion Private Methods
}
