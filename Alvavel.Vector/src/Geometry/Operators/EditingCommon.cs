/*
 * Shared helpers for the mesh-editing operators: orienting a new normal, collecting distinct
 * planes, splitting non-planar faces into triangles, rebuilding the faces around edited vertices,
 * and ordering edges into a chain. RebuildAround ties the helpers together. It folds non-planar
 * neighbour faces with Fold, merges coincident vertices, and gathers one PlaneKey per distinct
 * plane through AddPlane. It then runs PlaneRebuildOp once per plane and finishes with
 * RemoveUnused and MarkChanged. Eps is the shared distance tolerance.
 */
namespace Alvavel.Vector.Geometry.Operators;

internal static class EditingCommon
{
    internal const float Eps = 0.0001f;
    /// <summary>
    /// A near-vertical normal (|Y| above 0.999) is forced to point up; any other normal is turned
    /// against the view direction. For example, normal (0,0,1) with view (0,0,1) has dot 1, so
    /// (0,0,-1) is returned.
    /// </summary>
    internal static Float3 OrientNew(Float3 normal, Float3 viewDirection)
    {
        if (MathF.Abs(normal.Y) > 0.999f)
            return normal.Y > 0 ? normal : -normal;
        return Float3.Dot(normal, viewDirection) > 0 ? -normal : normal;
    }
    /// <summary>
    /// Planes with parallel or opposite normals whose origins lie within Eps of each other count as
    /// the same plane. For example, with (0,1,0) at the origin already stored, (0,-2,0) at (5,0,0)
    /// normalizes to (0,-1,0), |dot| is 1 and the distance is 0, so it is not added.
    /// </summary>
    internal static void AddPlane(List<PlaneKey> planes, Float3 normal, Float3 origin)
    {
        normal = Float3.Normalize(normal);
        foreach (PlaneKey p in planes)
            if (MathF.Abs(Float3.Dot(p.Normal, normal)) > 0.99999f && MathF.Abs(Float3.Dot(origin - p.Origin, p.Normal)) <= Eps)
                return;
        planes.Add(new(normal, origin));
    }
    internal static void RebuildAround(GeometryData mesh, IReadOnlyCollection<GeometryData.Vertex> vertices)
    {
        // The face list is materialized first because Fold removes faces and changes the neighbour
        // sets being enumerated.
        foreach (var face in vertices.SelectMany(v => v.NeighborFaces()).Distinct().ToList())
            if (!face.IsPlanar(Eps)) Fold(mesh, face);
        var ringVertices = mesh.MergeCoincident(vertices);
        var planes = new List<PlaneKey>();
        foreach (var face in ringVertices.SelectMany(v => v.NeighborFaces()).Distinct())
            if (face.IsPlanar(Eps)) AddPlane(planes, face.Normal(), face.Loop.Vert.Point);
        foreach (var plane in planes)
            PlaneRebuildOp.Run(mesh, plane.Normal, plane.Origin, ringVertices.Where(v => mesh.Vertices.Contains(v)), Array.Empty<(Float3 A, Float3 B)>());
        mesh.RemoveUnused();
        mesh.MarkChanged();
    }
    internal static void Fold(GeometryData mesh, GeometryData.Face face)
    {
        var ring = face.NeighborVertices();
        var normal = face.Normal();
        // A normal far from unit length falls back to UnitY so that a plane frame can still be
        // built.
        if (Float3.LengthSquared(normal) < 0.5f) normal = Float3.UnitY;
        var frame = new PlaneFrame(normal, ring[0].Point);
        var triangulation = Polygon2D.Triangulate(ring.Select(v => frame.To2D(v.Point)).ToList());
        var boundaryEdges = new HashSet<(GeometryData.Vertex, GeometryData.Vertex)>();
        // Both directions are stored so that a triangle edge matches whichever way it is walked.
        for (int i = 0; i < ring.Count; i++) { boundaryEdges.Add((ring[i], ring[(i + 1) % ring.Count])); boundaryEdges.Add((ring[(i + 1) % ring.Count], ring[i])); }
        mesh.RemoveFace(face);
        // The triangulation is a flat list of index triples into ring; a quad gives six indices,
        // two triangles and one hidden diagonal.
        for (int i = 0; i < triangulation.Count; i += 3)
        {
            var a = ring[triangulation[i]];
            var b = ring[triangulation[i + 1]];
            var c = ring[triangulation[i + 2]];
            mesh.AddFace([a, b, c], face);
            foreach (var edge in new[] { (a, b), (b, c), (c, a) })
                if (!boundaryEdges.Contains(edge) && mesh.FindEdge(edge.Item1, edge.Item2) is { } internalEdge) internalEdge.IsHidden = true;
        }
    }
    /// <summary>
    /// Returns the vertices of the visible edges in walk order when they form a single path or
    /// cycle; it returns null for empty input, branches or disconnected pieces.
    /// </summary>
    internal static List<GeometryData.Vertex>? OrderChain(IEnumerable<GeometryData.Edge> edges, out bool closed)
    {
        closed = false;
        var list = edges.Where(e => !e.IsHidden).Distinct().ToList();
        if (list.Count == 0) return null;
        var adjacency = new Dictionary<GeometryData.Vertex, List<GeometryData.Edge>>();
        foreach (var edge in list)
            foreach (var vertex in new[] { edge.Vert1, edge.Vert2 })
                (adjacency.TryGetValue(vertex, out var connected) ? connected : adjacency[vertex] = []).Add(edge);
        if (adjacency.Values.Any(l => l.Count > 2)) return null;
        var ends = adjacency.Where(p => p.Value.Count == 1).Select(p => p.Key).ToList();
        // A path has exactly two ends and a cycle has none; any other count means separate pieces.
        if (ends.Count != 0 && ends.Count != 2) return null;
        closed = ends.Count == 0;
        var start = closed ? list[0].Vert1 : ends[0];
        var chain = new List<GeometryData.Vertex> { start };
        var used = new HashSet<GeometryData.Edge>();
        var current = start;
        while (true)
        {
            var next = adjacency[current].FirstOrDefault(e => !used.Contains(e));
            if (next == null) break;
            used.Add(next);
            current = next.OtherVertex(current);
            // A closed chain does not repeat its start vertex at the end.
            if (closed && current == start) break;
            chain.Add(current);
        }
        // Edges left unwalked mean a second piece; two separate triangles both have zero ends, but
        // the walk covers only three of their six edges.
        if (used.Count != list.Count) return null;
        return chain;
    }
    internal readonly record struct PlaneKey(Float3 Normal, Float3 Origin);
}
