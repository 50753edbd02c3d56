/*
 * Builds small meshes through GeometryData's own calls and checks what its editing calls leave
 * behind: counts of vertices, edges and faces, winding, hidden flags and attributes. Box builds
 * the unit cube most tests start from and hands back its corners so tests can reach them by index,
 * and AssertClosedOutward is the shared check that a mesh is closed and wound outward. Each test
 * builds its own mesh and the helpers keep no state, so nothing carries over between tests.
 */
using Alvavel.Vector.Geometry;
using Xunit;
using static Alvavel.Vector.Geometry.GeometryData;

namespace Alvavel.Vector.Tests;

public class GeometryDataTests
{
    // Unit cube, every face wound counter-clockwise seen from outside.
    private static GeometryData Box(out List<Vertex> v)
    {
        var mesh = new GeometryData();
        var corners = new[] { (0, 0, 0), (1, 0, 0), (1, 1, 0), (0, 1, 0), (0, 0, 1), (1, 0, 1), (1, 1, 1), (0, 1, 1) }
            .Select(p => mesh.AddVertex(new Float3(p.Item1, p.Item2, p.Item3))).ToList();
        // The rings are, in order, the z = 0, z = 1, y = 0, y = 1, x = 0 and x = 1 faces, so
        // Faces[0] is the z = 0 face and Faces[1] is the z = 1 face holding v[6]; the tests below
        // rely on that order.
        foreach (var ring in new[] { new[] { 0, 3, 2, 1 }, [4, 5, 6, 7], [0, 1, 5, 4], [3, 7, 6, 2], [0, 4, 7, 3], [1, 2, 6, 5] })
            Assert.NotNull(mesh.AddFace(ring.Select(i => corners[i]).ToList()));
        // v[i] is the corner made from the i-th point above, e.g. v[6] is (1, 1, 1).
        v = corners;
        return mesh;
    }

    /// <summary>
    /// The outward part compares each face's centroid with centre, which suits convex solids such
    /// as the box with centre inside it.
    /// </summary>
    private static void AssertClosedOutward(GeometryData mesh, Float3 centre)
    {
        foreach (var edge in mesh.Edges)
        {
            Assert.Equal(2, edge.FaceCount);
            // GetLoop(Vert1).Edge == edge holds only in the face whose loop at Vert1 runs along
            // this edge, so the two results must differ.
            var faces = edge.NeighborFaces();
            // The two faces run the shared edge in opposite directions.
            Assert.NotEqual(faces[0].GetLoop(edge.Vert1)!.Edge == edge, faces[1].GetLoop(edge.Vert1)!.Edge == edge);
        }
        foreach (var face in mesh.Faces)
            Assert.True(Float3.Dot(face.Normal(), GeometryData.Centroid(face.NeighborVertices()) - centre) > 0.4f);
    }

    /// <summary>
    /// z defaults to 0, so the flat meshes below lie in the z = 0 plane.
    /// </summary>
    private static Float3 P(float x, float y, float z = 0) => new(x, y, z);

    [Fact]
    public void BoxIsClosedFacesOutwardAndSnapshotCountsIt()
    {
        var mesh = Box(out var v);
        // 8 corners, 12 edges, 6 faces: each cube edge is shared by two faces yet made only once.
        Assert.Equal((8, 12, 6), (mesh.Vertices.Count, mesh.Edges.Count, mesh.Faces.Count));
        AssertClosedOutward(mesh, P(0.5f, 0.5f, 0.5f));
        // Faces[0] is the z = 0 unit square, so its area is 1 to five decimals.
        Assert.Equal(1f, mesh.Faces[0].Area(), 5);

        var snapshot = mesh.Capture();
        Assert.Equal(8, snapshot.VertexCount);
        Assert.Equal(6, snapshot.FaceCount);

        // An edge is made once; a face needs three distinct vertices of this mesh.
        Assert.Same(mesh.FindEdge(v[1], v[0]), mesh.AddEdge(v[0], v[1]));
        // An edge from a vertex to itself gives null.
        Assert.Null(mesh.AddEdge(v[0], v[0]));
        Assert.Null(mesh.AddFace([v[0], v[1], v[0], v[2]]));
        // The third vertex belongs to a fresh GeometryData, so the face is refused.
        Assert.Null(mesh.AddFace([v[0], v[1], new GeometryData().AddVertex(P(5, 5))]));
        // Still 12: the refused calls left none of their edges behind, e.g. no diagonal from v[2]
        // back to v[0].
        Assert.Equal(12, mesh.Edges.Count);
    }

    [Fact]
    public void RestoreGivesBackPositionsFlagsAndAttributes()
    {
        var mesh = Box(out var v);
        // Registers "uv" before any loop gets a value for it; the later Clear and the Single check
        // after Restore show the definition list is part of the snapshot.
        mesh.LoopAttributes.Add(new AttributeDefinition("uv", new AttributeType(AttributeBaseType.Float)));
        mesh.FindEdge(v[0], v[1])!.IsHidden = true;
        mesh.Faces[1].Attributes["material"] = new IntAttributeValue { Data = [7] };
        mesh.Faces[1].GetLoop(v[6])!.Attributes["uv"] = new FloatAttributeValue { Data = [0.25f, 0.75f] };
        var snapshot = mesh.Capture();

        // Every change from here to Restore comes after Capture and must be undone: a loop value,
        // a removed corner, a moved point, an extra vertex and the cleared definitions.
        mesh.Faces[1].GetLoop(v[6])!.Attributes["uv"] = new FloatAttributeValue { Data = [9, 9] };
        // Removing v[0] takes the three faces that meet at it (z = 0, y = 0, x = 0), hence 3 faces
        // left.
        mesh.RemoveVertex(v[0]);
        v[6].Point = P(3, 3, 3);
        mesh.AddVertex(P(9, 9, 9));
        mesh.LoopAttributes.Clear();
        Assert.Equal(3, mesh.Faces.Count);

        mesh.Restore(snapshot);
        Assert.Equal((8, 12, 6), (mesh.Vertices.Count, mesh.Edges.Count, mesh.Faces.Count));
        // Take(6) stops before v[6], whose Point was set to (3, 3, 3) after the capture; index 6
        // is checked against (1, 1, 1) on its own, through mesh.Vertices so the check does not
        // depend on Restore bringing back the same Vertex objects.
        Assert.Equal(v.Select(x => x.Point).Take(6), mesh.Vertices.Select(x => x.Point).Take(6));
        Assert.Equal(P(1, 1, 1), mesh.Vertices[6].Point);
        AssertClosedOutward(mesh, P(0.5f, 0.5f, 0.5f));
        // Looked up with the ends swapped, the v[0]-v[1] edge is hidden again.
        Assert.True(mesh.FindEdge(mesh.Vertices[1], mesh.Vertices[0])!.IsHidden);
        Assert.Equal(1, mesh.Edges.Count(e => e.IsHidden));
        Assert.Single(mesh.LoopAttributes);
        var top = mesh.Faces[1];
        Assert.Equal(new[] { 7 }, ((IntAttributeValue)top.Attributes["material"]).Data);
        // 0.25, 0.75 is the value at capture, not the 9, 9 written after it.
        Assert.Equal(new[] { 0.25f, 0.75f }, ((FloatAttributeValue)top.GetLoop(mesh.Vertices[6])!.Attributes["uv"]).Data);
    }

    [Fact]
    public void MergeCoincidentWeldsSeamsAndDropsCollapsedFaces()
    {
        var mesh = new GeometryData();
        var left = new[] { P(0, 0), P(1, 0), P(1, 1), P(0, 1) }.Select(mesh.AddVertex).ToList();
        // right[0] sits exactly on left[1]; right[3] is 0.00005 above left[2] and still counts as
        // the same point.
        var right = new[] { P(1, 0), P(2, 0), P(2, 1), P(1, 1.00005f) }.Select(mesh.AddVertex).ToList();
        mesh.AddFace(left);
        var face = mesh.AddFace(right)!;

        // The result follows the order of right, with each merged vertex replaced by the one it
        // merged into.
        var kept = mesh.MergeCoincident(right);
        // The earlier vertices survive and stand for the later ones; the seam becomes one edge.
        Assert.Equal(new[] { left[1], right[1], right[2], left[2] }, kept);
        // 8 - 2 = 6 vertices and 4 + 4 - 1 = 7 edges, since the two x = 1 edges become one seam.
        Assert.Equal((6, 7, 2), (mesh.Vertices.Count, mesh.Edges.Count, mesh.Faces.Count));
        var seam = mesh.FindEdge(left[1], left[2])!;
        Assert.Equal(2, seam.FaceCount);
        Assert.Equal(new[] { left[1], right[1], right[2], left[2] }, face.NeighborVertices());

        // A triangle whose corner lands on another corner shrinks to an edge and goes.
        var tri = mesh.AddFace([right[1], mesh.AddVertex(P(3, 0)), mesh.AddVertex(P(3, 1))])!;
        // NeighborVertices keeps the order given to AddFace, so index 2 is the vertex at (3, 1).
        var moved = tri.NeighborVertices()[2];
        moved.Point = P(3, 0);
        // On (3, 0) the triangle collapses: its (3, 0)-(3, 1) edge shrinks to nothing and its two
        // edges from right[1] coincide.
        mesh.MergeCoincident([moved]);
        Assert.DoesNotContain(tri, mesh.Faces);
        Assert.DoesNotContain(moved, mesh.Vertices);
        // 10 edges after the triangle, less the collapsed one and one of the two coinciding ones,
        // leave 8.
        Assert.Equal(8, mesh.Edges.Count);
        // Vertices[^1] is the (3, 0) vertex, the last left in the list, now joined to right[1] by
        // a single edge.
        Assert.Single(mesh.Vertices[^1].NeighborEdges());
    }

    [Fact]
    public void DissolveVertexJoinsOnlyStraightVisibleMidpoints()
    {
        var mesh = new GeometryData();
        // A 1 x 1 square with extra vertices halfway along its bottom (v[1]) and top (v[4]) sides.
        var v = new[] { P(0, 0), P(0.5f, 0), P(1, 0), P(1, 1), P(0.5f, 1), P(0, 1) }.Select(mesh.AddVertex).ToList();
        var face = mesh.AddFace(v)!;
        mesh.FindEdge(v[4], v[5])!.IsHidden = true;

        // A corner, or a midpoint on a hidden edge, stays as it is.
        Assert.False(mesh.DissolveVertex(v[2]));
        // v[4] lies on the straight top, but its edge to v[5] is hidden.
        Assert.False(mesh.DissolveVertex(v[4]));
        // Neither refusal changed the mesh.
        Assert.Equal((6, 6), (mesh.Vertices.Count, mesh.Edges.Count));

        // A 0.00005 offset over a 0.5 span still counts as straight, so v[1] goes and v[0]-v[2]
        // becomes one edge.
        v[1].Point = P(0.5f, 0.00005f);
        Assert.True(mesh.DissolveVertex(v[1]));
        Assert.Equal(new[] { v[0], v[2], v[3], v[4], v[5] }, face.NeighborVertices());
        Assert.Single(mesh.FindEdge(v[0], v[2])!.NeighborFaces());
        Assert.DoesNotContain(v[1], mesh.Vertices);

        // A vertex that bends the line is a corner too.
        v[4].Point = P(0.5f, 1.1f);
        // With the edge visible again, the bend is the only reason left for v[4] to stay.
        mesh.FindEdge(v[4], v[5])!.IsHidden = false;
        Assert.False(mesh.DissolveVertex(v[4]));
        Assert.Equal(5, face.NeighborVertices().Count);
    }

    [Fact]
    public void LogicalFaceFloodsThroughHiddenEdgesOnly()
    {
        var mesh = new GeometryData();
        var v = new[] { P(0, 0), P(1, 0), P(1, 1), P(0, 1), P(2, 0) }.Select(mesh.AddVertex).ToList();
        // a and b share the diagonal v[0]-v[2]; a and c share v[1]-v[2], which stays visible.
        var a = mesh.AddFace([v[0], v[1], v[2]])!;
        var b = mesh.AddFace([v[0], v[2], v[3]])!;
        var c = mesh.AddFace([v[1], v[4], v[2]])!;
        var diagonal = mesh.FindEdge(v[0], v[2])!;

        Assert.Equal(new[] { a }, a.LogicalFace());
        diagonal.IsHidden = true;
        // The face asked for comes first, then the faces reached across hidden edges.
        Assert.Equal(new[] { b, a }, b.LogicalFace());
        Assert.Equal(new[] { c }, c.LogicalFace());
    }

    [Fact]
    public void OutlinesAndBoundaryFollowTheFacesWinding()
    {
        // A 3 x 3 grid of quads with the middle one left out: an outer outline and a hole.
        var mesh = new GeometryData();
        var grid = new Vertex[4, 4];
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                grid[i, j] = mesh.AddVertex(P(i, j));
        var faces = new List<Face>();
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                if (i != 1 || j != 1)
                    faces.Add(mesh.AddFace([grid[i, j], grid[i + 1, j], grid[i + 1, j + 1], grid[i, j + 1]])!);

        // True when some face's loop goes straight from from to to, i.e. the pair follows that
        // face's winding.
        bool Winds(Vertex from, Vertex to) => faces.Any(f => f.GetLoop(from)?.Next.Vert == to);

        var outlines = GeometryData.Outlines(faces);
        // Order() makes the check independent of which outline comes first: 4 vertices round the
        // hole and 12 round the outside.
        Assert.Equal(new[] { 4, 12 }, outlines.Select(o => o.Count).Order());
        foreach (var outline in outlines)
            for (int i = 0; i < outline.Count; i++)
                Assert.True(Winds(outline[i], outline[(i + 1) % outline.Count]));

        var boundary = GeometryData.Boundary(faces);
        // 16 boundary edges: 12 on the outside and 4 round the missing middle quad.
        Assert.Equal(16, boundary.Count);
        Assert.All(boundary, b => Assert.Same(b.Face.GetLoop(b.From)!.Next.Vert, b.To));
        Assert.All(boundary, b => Assert.True(b.Edge.ContainsVertex(b.From) && b.Edge.ContainsVertex(b.To)));
    }

    [Fact]
    public void RemoveUnusedKeepsLooseVisibleEdges()
    {
        var mesh = Box(out var v);
        // A loose edge with its own two vertices: 10 vertices and 13 edges so far.
        var line = mesh.AddEdge(mesh.AddVertex(P(5, 0)), mesh.AddVertex(P(6, 0)))!;
        var hiddenEnd = mesh.AddVertex(P(7, 0));
        // Joined with the flags true, false; this edge and hiddenEnd are expected to go.
        mesh.AddEdge(v[6], hiddenEnd, true, false);
        // A vertex with no edges at all, also expected to go.
        mesh.AddVertex(P(8, 0));
        mesh.RemoveFace(mesh.Faces[0]);

        mesh.RemoveUnused();
        Assert.Contains(line, mesh.Edges);
        // 12 vertices less hiddenEnd and the lone one at (8, 0).
        Assert.Equal(10, mesh.Vertices.Count);
        Assert.DoesNotContain(hiddenEnd, mesh.Vertices);
        // The removed face's edges stay, as do its vertices.
        Assert.Equal(13, mesh.Edges.Count);
    }
}
