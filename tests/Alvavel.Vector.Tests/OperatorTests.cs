/*
 * Runs each mesh operator on small boxes and floors and checks the result by measure rather than
 * by exact structure: counts, closedness, signed volume and area. The helpers at the end build the
 * meshes, find their parts by position or normal, and measure them; AssertSolid joins the
 * closedness check with a face count and a volume within 1e-3. Volume is signed, so it also proves
 * the faces point out. The last groups test Polygon2D and PlaneRebuildOp directly.
 */
using Alvavel.Vector;
using Alvavel.Vector.Geometry;
using Alvavel.Vector.Geometry.Operators;
using Xunit;
using Face = Alvavel.Vector.Geometry.GeometryData.Face;
using Vertex = Alvavel.Vector.Geometry.GeometryData.Vertex;

namespace Alvavel.Vector.Tests;

public class OperatorTests
{
    // ---- BevelOp ----

    [Fact]
    public void BevelEdgesChamfersABoxEdge()
    {
        var mesh = Cube();
        // The edge runs along Z where the x = 0 and y = 1 faces meet; made is 1 for a plain
        // chamfer and matches Segments = 4 in the next test.
        int made = BevelOp.Edges(mesh, [EdgeAt(mesh, F(0, 1, 0), F(0, 1, 1))], new BevelOp.Options { Width = 0.1f });
        Assert.Equal(1, made);
        // A width of 0.1 cuts a prism of cross-section 0.1 x 0.1 / 2 = 0.005 along the unit edge:
        // volume 0.995 and faces 6 + 1.
        AssertSolid(mesh, 1 - 0.1f * 0.1f / 2, 7);
        // Each end of the edge splits in two: 8 + 2 = 10.
        Assert.Equal(10, mesh.Vertices.Count);
    }

    [Fact]
    public void BevelEdgesRoundsWithSegments()
    {
        var mesh = Cube();
        int made = BevelOp.Edges(mesh, [EdgeAt(mesh, F(0, 1, 0), F(0, 1, 1))], new BevelOp.Options { Width = 0.2f, Segments = 4 });
        Assert.Equal(4, made);
        AssertClosed(mesh);
        // The arc cuts less than the chamfer but more than nothing: 1 - (1 - pi/4) * w^2 for a true arc.
        float volume = Volume(mesh);
        // For w = 0.2 the range runs from the chamfer's 1 - 0.02 = 0.98 to the true arc's 1 -
        // 0.0086, about 0.9914; four flat segments lie between the two.
        Assert.InRange(volume, 1 - 0.2f * 0.2f / 2, 1 - 0.2f * 0.2f * (1 - MathF.PI / 4) + 1e-4f);
        // The rims between the four segments and at their sides are soft, running along the edge.
        Assert.Equal(5, mesh.Edges.Count(e => e.IsSoft && MathF.Abs(e.Vert1.Point.Z - e.Vert2.Point.Z) > 0.99f));
    }

    [Fact]
    public void BevelEdgesTooWideThrowsAndLeavesTheMesh()
    {
        var mesh = Cube();
        var before = mesh.Vertices.Select(v => v.Point).ToList();
        Assert.Throws<InvalidOperationException>(() =>
            BevelOp.Edges(mesh, [EdgeAt(mesh, F(0, 1, 0), F(0, 1, 1))], new BevelOp.Options { Width = 1.5f }));
        // The cube is 1 wide, so a width of 1.5 fails, and the points and the solid must be as
        // they were before the call.
        Assert.Equal(before, mesh.Vertices.Select(v => v.Point).ToList());
        AssertSolid(mesh, 1, 6);
    }

    [Fact]
    public void BevelVerticesCutsACorner()
    {
        var mesh = Cube();
        Assert.Equal(1, BevelOp.Vertices(mesh, [VertexAt(mesh, F(1, 1, 1))], 0.3f));
        // The corner cut is a tetrahedron with three legs of 0.3: 0.027 / 6 = 0.0045 off the
        // volume, and one new face.
        AssertSolid(mesh, 1 - 0.3f * 0.3f * 0.3f / 6, 7);
        // The corner becomes three: 8 - 1 + 3 = 10.
        Assert.Equal(10, mesh.Vertices.Count);
        var cap = mesh.Faces.Single(f => f.NeighborVertices().Count == 3);
        // The cap faces along the cube's diagonal, so its normal's X is 1/sqrt(3), about 0.5774.
        Assert.Equal(Float3.Normalize(F(1, 1, 1)).X, cap.Normal().X, 4);
    }

    // ---- BisectPlaneOp ----

    [Fact]
    public void BisectPlaneCutsEveryFaceItCrosses()
    {
        var mesh = Cube();
        BisectPlaneOp.BisectPlane(mesh, new Plane(Float3.UnitY, F(0, 0.25f, 0)));
        // The plane y = 0.25 splits each of the 4 side faces in two: 6 + 4 = 10 faces, volume
        // unchanged.
        AssertSolid(mesh, 1, 10);
        Assert.Equal(4, mesh.Vertices.Count(v => MathF.Abs(v.Point.Y - 0.25f) < 1e-5f));
        // Faces at or below the cut are the bottom (area 1) and four 1 x 0.25 strips (area 1), 2
        // in all, so the difference from 1 is 1.
        Assert.Equal(1, mesh.Faces.Where(f => f.NeighborVertices().All(v => v.Point.Y <= 0.25f + 1e-5f)).Sum(f => f.Area()) - 1, 4);
    }

    // ---- CopyOp ----

    [Fact]
    public void CopyMakesAMovedSecondBox()
    {
        var mesh = Cube();
        // Copies all six faces moved 3 along X; made holds the 8 new vertices.
        var made = CopyOp.Copy(mesh, mesh.Faces.ToList(), [], p => p + F(3, 0, 0));
        Assert.Equal(8, made.Count);
        // The copy does not touch the cube, so volumes and faces simply add: 2 and 12.
        AssertSolid(mesh, 2, 12);
        Assert.All(made, v => Assert.True(v.Point.X >= 3));
    }

    [Fact]
    public void MirrorKeepsTheCopyFacingOut()
    {
        var mesh = Cube();
        // The plane x = -1 maps the cube's x range [0, 1] to [-3, -2] and (1, 1, 1) to (-3, 1, 1);
        // a bare reflection reverses each copied ring's winding and would give -1 for the copy, so
        // a total of 2 means the copy faces out.
        CopyOp.Mirror(mesh, mesh.Faces.ToList(), [], new Plane(Float3.UnitX, F(-1, 0, 0)));
        AssertSolid(mesh, 2, 12);
        Assert.Contains(mesh.Vertices, v => Float3.Distance(v.Point, F(-3, 1, 1)) < 1e-5f);
    }

    [Fact]
    public void ArrayCopiesOnceForEachStep()
    {
        var mesh = Cube();
        // The far corner (7, 1, 1) shows n reaching 3: copies at X offsets 2, 4 and 6 make four
        // unit boxes and 24 faces.
        CopyOp.Array(mesh, mesh.Faces.ToList(), [], 3, (p, n) => p + F(2 * n, 0, 0));
        AssertSolid(mesh, 4, 24);
        Assert.Contains(mesh.Vertices, v => Float3.Distance(v.Point, F(7, 1, 1)) < 1e-5f);
    }

    // ---- DeleteOp ----

    [Fact]
    public void DeleteFacesOpensTheBox()
    {
        var mesh = Cube();
        // Only the face goes: all 12 edges stay, and the top's four rim edges now border one face
        // each.
        DeleteOp.DeleteFaces(mesh, [FaceAt(mesh, Float3.UnitY)]);
        Assert.Equal(5, mesh.Faces.Count);
        Assert.Equal(12, mesh.Edges.Count);
        Assert.Equal(4, mesh.Edges.Count(e => e.FaceCount == 1));
    }

    [Fact]
    public void DeleteEdgesMergesCoplanarFaces()
    {
        // Two unit quads side by side in y = 0 sharing the x = 1 edge, 7 edges in all.
        var mesh = Mesh([F(0, 0, 0), F(0, 0, 1), F(1, 0, 1), F(1, 0, 0)], [F(1, 0, 0), F(1, 0, 1), F(2, 0, 1), F(2, 0, 0)]);
        DeleteOp.DeleteEdges(mesh, [EdgeAt(mesh, F(1, 0, 0), F(1, 0, 1))]);
        var face = Assert.Single(mesh.Faces);
        // The shared edge's ends now lie midway on straight sides and are left out of the ring, so
        // the 2 x 1 face has 4 corners and 4 edges.
        Assert.Equal(4, face.NeighborVertices().Count);
        Assert.Equal(2, face.Area(), 4);
        Assert.Equal(1, face.Normal().Y, 4);
        Assert.Equal(4, mesh.Edges.Count);
    }

    [Fact]
    public void DeleteEdgesRemovesAFoldEdgeWithItsFaces()
    {
        var mesh = Cube();
        // This edge is a fold between the x = 0 and y = 1 faces, so both faces go with it: 4
        // faces, 11 edges.
        DeleteOp.DeleteEdges(mesh, [EdgeAt(mesh, F(0, 1, 0), F(0, 1, 1))]);
        Assert.Equal(4, mesh.Faces.Count);
        Assert.Equal(11, mesh.Edges.Count);
        Assert.Null(mesh.FindEdge(VertexAt(mesh, F(0, 1, 0)), VertexAt(mesh, F(0, 1, 1))));
    }

    [Fact]
    public void DeleteVerticesTakesTheCornerFaces()
    {
        var mesh = Cube();
        // Its three faces (x = 1, y = 1, z = 1) go with it.
        DeleteOp.DeleteVertices(mesh, [VertexAt(mesh, F(1, 1, 1))]);
        Assert.Equal(3, mesh.Faces.Count);
        Assert.Equal(7, mesh.Vertices.Count);
        Assert.DoesNotContain(mesh.Vertices, v => Float3.Distance(v.Point, F(1, 1, 1)) < 1e-4f);
    }

    // ---- DrawSegmentsOp ----

    private static GeometryData Floor() => Mesh([F(0, 0, 0), F(0, 0, 2), F(2, 0, 2), F(2, 0, 0)]);

    [Fact]
    public void DrawSegmentsCutsAFace()
    {
        var mesh = Floor();
        // A segment at x = 1 across the floor splits it into two 1 x 2 halves and splits two floor
        // edges: 4 + 2 = 6 vertices and 4 + 2 + 1 = 7 edges.
        DrawSegmentsOp.DrawSegments(mesh, [(F(1, 0, 0), F(1, 0, 2))], null, -Float3.UnitY, 5);
        Assert.Equal(2, mesh.Faces.Count);
        Assert.All(mesh.Faces, f => { Assert.Equal(2, f.Area(), 4); Assert.Equal(1, f.Normal().Y, 4); });
        Assert.Equal(6, mesh.Vertices.Count);
        Assert.Equal(7, mesh.Edges.Count);
    }

    [Fact]
    public void DrawSegmentsClosingALoopMakesAFace()
    {
        var mesh = new GeometryData();
        // Three segments close a right triangle with legs 1, so one face of area 0.5; the 7 passed
        // last comes back as its material.
        DrawSegmentsOp.DrawSegments(mesh, [(F(0, 0, 0), F(1, 0, 0)), (F(1, 0, 0), F(0, 0, 1)), (F(0, 0, 1), F(0, 0, 0))], Float3.UnitY, -Float3.UnitY, 7);
        var face = Assert.Single(mesh.Faces);
        Assert.Equal(1, face.Normal().Y, 4);
        Assert.Equal(0.5f, face.Area(), 4);
        Assert.Equal(7, ((GeometryData.IntAttributeValue)face.Attributes["material"]).Data[0]);
    }

    [Fact]
    public void DrawSegmentsLoopInsideAFaceLeavesAHole()
    {
        var mesh = Floor();
        // A 1 x 1 square centred on the 2 x 2 floor, drawn as a closed loop.
        Float3 a = F(0.5f, 0, 0.5f), b = F(0.5f, 0, 1.5f), c = F(1.5f, 0, 1.5f), d = F(1.5f, 0, 0.5f);
        DrawSegmentsOp.DrawSegments(mesh, [(a, b), (b, c), (c, d), (d, a)], null, -Float3.UnitY, 0);
        // Total area stays the floor's 4: the inner square takes 1, the pieces round it 3.
        Assert.Equal(4, Area(mesh), 4);
        Assert.All(mesh.Faces, f => Assert.Equal(1, f.Normal().Y, 4));
        var inner = mesh.Faces.Single(f => f.NeighborVertices().All(v => v.Point.X > 0.4f && v.Point.X < 1.6f && v.Point.Z > 0.4f && v.Point.Z < 1.6f));
        Assert.Equal(1, inner.Area(), 4);
        Assert.Single(inner.LogicalFace());
        var outer = mesh.Faces.First(f => f != inner).LogicalFace();
        // The ring round the hole is held together by hidden edges into one logical face made of
        // every face but the inner one.
        Assert.Equal(mesh.Faces.Count - 1, outer.Count);
        Assert.Equal(3, outer.Sum(f => f.Area()), 4);
        // Visible edges are the floor's 4 outline edges and the 4 drawn ones; any other edge added
        // is hidden.
        Assert.Equal(8, mesh.Edges.Count(e => !e.IsHidden));
    }

    [Fact]
    public void ConnectVerticesSplitsAFaceAlongTheChord()
    {
        var mesh = Floor();
        // Joins opposite corners of the floor, one chord across one face, and drawn is 1.
        int drawn = DrawSegmentsOp.ConnectVertices(mesh, [VertexAt(mesh, F(0, 0, 0)), VertexAt(mesh, F(2, 0, 2))], 0, -Float3.UnitY);
        Assert.Equal(1, drawn);
        Assert.Equal(2, mesh.Faces.Count);
        // Two right triangles with legs 2, area 2 each.
        Assert.All(mesh.Faces, f => { Assert.Equal(3, f.NeighborVertices().Count); Assert.Equal(2, f.Area(), 4); });
        Assert.NotNull(EdgeAt(mesh, F(0, 0, 0), F(2, 0, 2)));
    }

    // ---- ExtrudeEdgesOp / ExtrudeOp ----

    [Fact]
    public void ExtrudeEdgesRaisesAWall()
    {
        var mesh = Floor();
        // The moved vertices are the 2 new ones, both at y = 1, and the wall between the edges is
        // 2 long and 1 high.
        var moved = ExtrudeEdgesOp.ExtrudeEdges(mesh, [EdgeAt(mesh, F(2, 0, 0), F(2, 0, 2))], F(0, 1, 0), 3);
        Assert.Equal(2, moved.Count);
        Assert.All(moved, v => Assert.Equal(1, v.Point.Y, 5));
        Assert.Equal(2, mesh.Faces.Count);
        var wall = mesh.Faces.Single(f => MathF.Abs(f.Normal().X) > 0.999f);
        Assert.Equal(2, wall.Area(), 4);
        // The wall runs the shared edge against the floor, so the two read as one surface.
        Assert.Equal(-1, wall.Normal().X, 4);
        // The original edge now borders both the floor and the wall.
        Assert.Equal(2, EdgeAt(mesh, F(2, 0, 0), F(2, 0, 2)).FaceCount);
    }

    [Theory]
    [InlineData(ExtrudeMode.AlongNormals)]
    [InlineData(ExtrudeMode.AverageNormal)]
    [InlineData(ExtrudeMode.PerFace)]
    public void ExtrudeFacesInEachMode(ExtrudeMode mode)
    {
        var mesh = Cube();
        // The top and the +X face share the edge from (1, 1, 0) to (1, 1, 1), and the checks look
        // at its corner (1, 1, 1); 0.5 * sqrt(0.5), about 0.354 on X and Y, is a move of 0.5 along
        // the unit diagonal (1, 1, 0) / sqrt(2).
        ExtrudeOp.ExtrudeFaces(mesh, [FaceAt(mesh, Float3.UnitY), FaceAt(mesh, Float3.UnitX)], 0.5f, mode);
        AssertClosed(mesh);
        // The corner shared by the two faces moves along the sum of their normals, the mean normal,
        // or (per face) each face gets its own copy moved along its own normal.
        if (mode == ExtrudeMode.AlongNormals)
            Assert.Contains(mesh.Vertices, v => Float3.Distance(v.Point, F(1 + 0.5f * MathF.Sqrt(0.5f), 1 + 0.5f * MathF.Sqrt(0.5f), 1)) < 1e-4f);
        else if (mode == ExtrudeMode.AverageNormal)
            Assert.Contains(mesh.Vertices, v => Float3.Distance(v.Point, F(1, 1, 1) + 0.5f * Float3.Normalize(F(1, 1, 0))) < 1e-4f);
        else
        {
            // Per face, the corner gets one copy on the top raised 0.5 in Y and another on the +X
            // face pushed 0.5 in X.
            Assert.Contains(mesh.Vertices, v => Float3.Distance(v.Point, F(1, 1.5f, 1)) < 1e-4f);
            Assert.Contains(mesh.Vertices, v => Float3.Distance(v.Point, F(1.5f, 1, 1)) < 1e-4f);
        }
        Assert.True(Volume(mesh) > 1.2f);
    }

    // ---- FillLoopOp / FoldOp ----

    [Fact]
    public void FillLoopCapsAFlatLoopWithOneFace()
    {
        var mesh = Cube();
        DeleteOp.DeleteFaces(mesh, [FaceAt(mesh, Float3.UnitY)]);
        var rim = mesh.Edges.Where(e => e.FaceCount == 1).ToList();
        // Removing the top leaves a square rim of four edges with one face each, and one face
        // fills it.
        Assert.Equal(1, FillLoopOp.FillLoop(mesh, rim, 2));
        AssertSolid(mesh, 1, 6);

        // An L-shaped loop beside a floor face, whose chain the floor turns round so that the
        // reflex corner (3, 0, 1) leads, is filled facing the floor's way.
        var floor = Floor();
        // GetOrCreateVertex reuses the floor's corners at (2, 0, 2) and (2, 0, 0), so the loop's
        // side between them is the floor's own edge, handed back by AddEdge.
        var l = new[] { F(3, 0, 2), F(2, 0, 2), F(2, 0, 0), F(4, 0, 0), F(4, 0, 1), F(3, 0, 1) }.Select(floor.GetOrCreateVertex).ToList();
        var loop = l.Select((v, i) => floor.AddEdge(v, l[(i + 1) % 6])!).ToList();
        Assert.Equal(1, FillLoopOp.FillLoop(floor, loop, 0));
        Assert.All(floor.Faces, f => Assert.Equal(1, f.Normal().Y, 4));
    }

    [Fact]
    public void FillLoopFoldsANonFlatLoop()
    {
        var mesh = Cube();
        DeleteOp.DeleteFaces(mesh, [FaceAt(mesh, Float3.UnitY)]);
        // Lifting one rim corner by 0.5 takes the rim out of its plane, so it is filled with two
        // triangles joined by one hidden edge.
        VertexAt(mesh, F(1, 1, 1)).Point = F(1, 1.5f, 1);
        var rim = mesh.Edges.Where(e => e.FaceCount == 1).ToList();
        Assert.Equal(2, FillLoopOp.FillLoop(mesh, rim, 0));
        AssertClosed(mesh);
        Assert.Equal(1, mesh.Edges.Count(e => e.IsHidden));
        Assert.True(Volume(mesh) > 1);
    }

    [Fact]
    public void TriangulateFacesFoldsIntoHiddenTriangles()
    {
        var mesh = Cube();
        var top = FaceAt(mesh, Float3.UnitY);
        // The top quad becomes two triangles; the solid keeps volume 1 with 7 faces.
        FoldOp.TriangulateFaces(mesh, [top]);
        AssertSolid(mesh, 1, 7);
        var halves = mesh.Faces.Where(f => f.Normal().Y > 0.999f).ToList();
        Assert.Equal(2, halves.Count);
        // Each half reaches the other across the hidden diagonal.
        Assert.Equal(2, halves[0].LogicalFace().Count);
    }

    // ---- FollowMeOp ----

    [Fact]
    public void FollowMeSweepsAProfileAlongABentPath()
    {
        // A unit square profile in x = 0, with y and z from 0 to 1.
        var mesh = Mesh([F(0, 0, 0), F(0, 1, 0), F(0, 1, 1), F(0, 0, 1)]);
        var profile = mesh.Faces.ToList();
        var p0 = mesh.AddVertex(F(0, 0, 0.5f));
        var p1 = mesh.AddVertex(F(4, 0, 0.5f));
        var p2 = mesh.AddVertex(F(4, 0, 4.5f));
        // The path runs 4 along X at z = 0.5, then turns a right angle and runs 4 along Z.
        var path = new List<GeometryData.Edge> { mesh.AddEdge(p0, p1)!, mesh.AddEdge(p1, p2)! };
        int made = FollowMeOp.FollowMe(mesh, profile, path);
        Assert.Equal(9, made);
        var solid = mesh.Faces.ToList();
        Assert.Equal(10, solid.Count);
        // The path edges keep no faces, hence the FaceCount > 0 filter; every other edge is shared
        // by exactly two faces.
        Assert.All(mesh.Edges.Where(e => e.FaceCount > 0), e => Assert.Equal(2, e.FaceCount));
        // An L of two 1x1 bars of 4.5 and 4 along their centre line, less the overlap at the bend.
        Assert.Equal(8, Volume(mesh), 2);
    }

    // ---- MoveVerticesOp ----

    private static List<Vertex> Top(GeometryData mesh) => mesh.Vertices.Where(v => v.Point.Y > 0.5f).ToList();

    [Fact]
    public void MoveVerticesStretchesTheBox()
    {
        var mesh = Cube();
        // Raising the top four corners by 1 doubles the height while every face stays flat.
        MoveVerticesOp.MoveVertices(mesh, Top(mesh), F(0, 1, 0));
        AssertSolid(mesh, 2, 6);
    }

    [Fact]
    public void TransformVerticesFoldsFacesThatBend()
    {
        var mesh = Cube();
        var corner = VertexAt(mesh, F(1, 1, 1));
        // The corner lies on the top, +X and +Z faces; a move in Y keeps it in the x = 1 and z = 1
        // planes, so only the top bends.
        MoveVerticesOp.TransformVertices(mesh, [corner], p => p + F(0, 0.5f, 0));
        AssertClosed(mesh);
        // Only the top leaves its plane; it folds along one diagonal or the other.
        Assert.Equal(1, mesh.Edges.Count(e => e.IsHidden));
        Assert.Equal(7, mesh.Faces.Count);
        // Folding along the diagonal through the raised corner gives two triangles each adding 0.5
        // x 0.5 / 3 = 1/12, 1/6 in all; along the other diagonal only one triangle rises, adding
        // 1/12.
        Assert.InRange(Volume(mesh), 1 + 1 / 12f - 1e-4f, 1 + 1 / 6f + 1e-4f);
    }

    [Fact]
    public void ScaleWorksInTheFrameAxes()
    {
        var mesh = Cube();
        // A quarter turn about Y; the scale of 2 along the frame's X is taken about the origin.
        var turn = Quaternion.AxisAngle(Float3.UnitY, MathF.PI / 2);
        MoveVerticesOp.Scale(mesh, mesh.Vertices.ToList(), Float3.Zero, F(2, 1, 1), turn);
        AssertSolid(mesh, 2, 6);
        // The frame's X is world -Z, so the box doubles along Z.
        Assert.Contains(mesh.Vertices, v => Float3.Distance(v.Point, F(1, 1, 2)) < 1e-4f);
    }

    [Fact]
    public void MergeAtJoinsVerticesIntoOne()
    {
        var mesh = Cube();
        // Both ends of the z = 1 edge on the top meet at its midpoint, so the two faces on that
        // edge each lose a corner.
        MoveVerticesOp.MergeAt(mesh, [VertexAt(mesh, F(0, 1, 1)), VertexAt(mesh, F(1, 1, 1))], F(0.5f, 1, 1));
        // 8 - 1 = 7.
        Assert.Equal(7, mesh.Vertices.Count);
        AssertClosed(mesh);
        Assert.InRange(Volume(mesh), 0.75f, 0.9f);
    }

    [Fact]
    public void CollapseEdgesMergesEndsAtTheMiddle()
    {
        var mesh = Cube();
        // The same edge as above, merged at its midpoint (0.5, 1, 1); 1 comes back for the one
        // edge.
        Assert.Equal(1, MoveVerticesOp.CollapseEdges(mesh, [EdgeAt(mesh, F(0, 1, 1), F(1, 1, 1))]));
        Assert.Equal(7, mesh.Vertices.Count);
        AssertClosed(mesh);
        Assert.Contains(mesh.Vertices, v => Float3.Distance(v.Point, F(0.5f, 1, 1)) < 1e-5f);
    }

    [Fact]
    public void WeldByDistanceJoinsNearVertices()
    {
        // The second quad starts 0.001 from the first, well inside the 0.01 radius, so two vertex
        // pairs weld: 8 becomes 6.
        var mesh = Mesh([F(0, 0, 0), F(0, 0, 1), F(1, 0, 1), F(1, 0, 0)], [F(1.001f, 0, 0), F(1.001f, 0, 1), F(2, 0, 1), F(2, 0, 0)]);
        Assert.Equal(2, MoveVerticesOp.WeldByDistance(mesh, null, 0.01f));
        Assert.Equal(6, mesh.Vertices.Count);
        Assert.Equal(2, mesh.Faces.Count);
        // Each welded pair meets halfway, (1 + 1.001) / 2 = 1.0005, where the shared edge now
        // borders both faces.
        Assert.Equal(2, EdgeAt(mesh, F(1.0005f, 0, 0), F(1.0005f, 0, 1)).FaceCount);
    }

    // ---- OrientOp ----

    [Fact]
    public void FlipFacesTurnsTheBoxInsideOut()
    {
        var mesh = Cube();
        OrientOp.FlipFaces(mesh, mesh.Faces.ToList());
        // Every face reversed: the unit cube's signed volume becomes -1.
        Assert.Equal(-1, Volume(mesh), 4);
        AssertClosed(mesh);
    }

    [Fact]
    public void OrientFacesTurnsAClosedSurfaceOutward()
    {
        var mesh = Cube();
        OrientOp.FlipFaces(mesh, [FaceAt(mesh, Float3.UnitY), FaceAt(mesh, Float3.UnitX)]);
        // Two faces were flipped and 2 comes back, one for each face turned round.
        Assert.Equal(2, OrientOp.OrientFaces(mesh));
        AssertSolid(mesh, 1, 6);
        OrientOp.FlipFaces(mesh, mesh.Faces.ToList());
        // With every face inward the surface is still consistent, yet all 6 are turned, so outward
        // is decided by the solid, not only by agreement between neighbours.
        Assert.Equal(6, OrientOp.OrientFaces(mesh));
        Assert.Equal(1, Volume(mesh), 4);
    }

    // ---- PushPullOp ----

    [Theory]
    [InlineData(1.5f)]
    [InlineData(-1.5f)]
    public void PushPullRaisesAFloorIntoABox(float distance)
    {
        var mesh = Floor();
        // Either way the floor becomes a 2 x 2 x 1.5 box of volume 6; a positive volume for -1.5
        // means the faces still point out.
        PushPullOp.PushPull(mesh, mesh.Faces.ToList(), distance, false);
        AssertSolid(mesh, 6, 6);
        Assert.Equal(4, mesh.Vertices.Count(v => MathF.Abs(v.Point.Y - distance) < 1e-5f));
    }

    [Fact]
    public void PushPullKeepingTheBaseStacksABox()
    {
        var mesh = Cube();
        var top = FaceAt(mesh, Float3.UnitY);
        PushPullOp.PushPull(mesh, [top], 0.5f, true);
        // Keeping the base leaves the top in place and adds 4 walls and a cap: 6 + 5 = 11.
        Assert.Equal(11, mesh.Faces.Count);
        Assert.Contains(top, mesh.Faces);
        Assert.Equal(2, mesh.Faces.Count(f => f.Normal().Y > 0.999f));
        Assert.Contains(mesh.Faces, f => f.Normal().Y > 0.999f && f.NeighborVertices().All(v => MathF.Abs(v.Point.Y - 1.5f) < 1e-5f));
        // Each rim edge of the kept top borders it, its cube side and a new wall: 3 faces.
        Assert.Equal(4, mesh.Edges.Count(e => e.FaceCount == 3));
    }

    [Theory]
    [InlineData(0.5f)]
    [InlineData(-0.4f)]
    public void PushPullMovesTheTopOfABox(float distance)
    {
        var mesh = Cube();
        // Without keeping the base the top just moves: the same 8 vertices and 12 edges, volume 1
        // plus the distance.
        PushPullOp.PushPull(mesh, [FaceAt(mesh, Float3.UnitY)], distance, false);
        AssertSolid(mesh, 1 + distance, 6);
        Assert.Equal(8, mesh.Vertices.Count);
        Assert.Equal(12, mesh.Edges.Count);
    }

    [Fact]
    public void PushPullFlushOntoABiggerFaceJoinsTheSolids()
    {
        var mesh = Cube();
        // A 1 x 3 x 3 box from x = 2 to 3, volume 9, one unit beyond the cube's +X face.
        Box(F(2, -1, -1), F(3, 2, 2), mesh);
        // Faces[1] is the cube's +X face, since Box adds -X first and +X second; pulled 1 it lands
        // flush on the bigger box at x = 2.
        PushPullOp.PushPull(mesh, [mesh.Faces[1]], 1, false);
        // The cap cancels against the face it lands on, which keeps the rest as pieces around a
        // hole joined by hidden edges; the new walls absorb the old sides.
        AssertSolid(mesh, 1 + 1 + 9, 12);
        Assert.Equal(2, mesh.Edges.Count(e => e.IsHidden));
        // The bigger box's -X face survives as two pieces round the hole.
        Assert.Equal(2, mesh.Faces.Count(f => f.Normal().X < -0.999f && f.NeighborVertices().All(v => v.Point.X > 1.5f)));
    }

    // ---- VertexWeldOp ----

    [Fact]
    public void WeldVerticesJoinsCoincidentCorners()
    {
        var mesh = Cube();
        // A second unit box from x = 1 to 2 whose four x = 1 corners coincide with the cube's.
        Box(F(1, 0, 0), F(2, 1, 1), mesh);
        // 4 welded pairs take 16 vertices to 12; both x = 1 faces stay back to back, so each edge
        // of that square borders 4 faces.
        Assert.Equal(4, VertexWeldOp.WeldVertices(mesh));
        Assert.Equal(12, mesh.Vertices.Count);
        Assert.Equal(12, mesh.Faces.Count);
        Assert.Equal(4, mesh.Edges.Count(e => e.FaceCount == 4));
    }

    [Fact]
    public void WeldVerticesAtPositionsOnlyWeldsThere()
    {
        var mesh = Cube();
        Box(F(1, 0, 0), F(2, 1, 1), mesh);
        // Only the pair at (1, 1, 1) welds; the others, such as at (1, 0, 0), stay doubled: 16 - 1
        // = 15.
        Assert.Equal(1, VertexWeldOp.WeldVerticesAtPositions(mesh, [F(1, 1, 1)], 0.001f));
        Assert.Equal(15, mesh.Vertices.Count);
        Assert.Single(mesh.Vertices, v => Float3.Distance(v.Point, F(1, 1, 1)) < 1e-4f);
        Assert.Equal(2, mesh.Vertices.Count(v => Float3.Distance(v.Point, F(1, 0, 0)) < 1e-4f));
    }

    // ---- Rules under the operators: Polygon2D ----

    private static readonly Float2[] LShape = [new(0, 0), new(2, 0), new(2, 1), new(1, 1), new(1, 2), new(0, 2)];

    /// <summary>
    /// Sums the signed areas of the index triples in tris and counts the triangles with positive
    /// area.
    /// </summary>
    private static float TriangleAreas(List<Float2> points, List<int> tris, out int positive)
    {
        float sum = 0;
        positive = 0;
        for (int i = 0; i < tris.Count; i += 3)
        {
            float a = Polygon2D.SignedArea([points[tris[i]], points[tris[i + 1]], points[tris[i + 2]]]);
            sum += a;
            if (a > 0) positive++;
        }
        return sum;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TriangulateCoversAConcaveRingInItsWinding(bool clockwise)
    {
        var ring = LShape.ToList();
        if (clockwise) ring.Reverse();
        var tris = Polygon2D.Triangulate(ring);
        // 6 points give 6 - 2 = 4 triangles, 12 indices.
        Assert.Equal(12, tris.Count);
        // 2 x 2 less the 1 x 1 notch is 3, positive when counter-clockwise.
        Assert.Equal(clockwise ? -3 : 3, Polygon2D.SignedArea(ring), 5);
        Assert.Equal(Polygon2D.SignedArea(ring), TriangleAreas(ring, tris, out int positive), 4);
        // Every triangle keeps the ring's winding: all 4 positive counter-clockwise, none
        // clockwise.
        Assert.Equal(clockwise ? 0 : 4, positive);
    }

    [Fact]
    public void TriangulateCopesWithCollinearAndRepeatedPoints()
    {
        var ring = new List<Float2> { new(0, 0), new(1, 0), new(2, 0), new(2, 2), new(2, 2.0000001f), new(0, 2), new(0, 1) };
        var tris = Polygon2D.Triangulate(ring);
        // 7 points give 5 triangles (15 indices) even with (1, 0) on a straight side and two
        // points 1e-7 apart, and the area is still the 2 x 2 square's 4.
        Assert.Equal(15, tris.Count);
        Assert.Equal(4, TriangleAreas(ring, tris, out _), 4);
        // Two points make no triangle.
        Assert.Empty(Polygon2D.Triangulate([new(0, 0), new(1, 0)]));
    }

    [Fact]
    public void CrossingAndContainmentAreStrict()
    {
        // The diagonals of the 2 x 2 square cross at (1, 1), halfway along each: t = u = 0.5.
        Assert.True(Polygon2D.ProperIntersection(new(0, 0), new(2, 2), new(0, 2), new(2, 0), 1e-6f, out float t, out float u));
        Assert.Equal(0.5f, t, 5);
        Assert.Equal(0.5f, u, 5);
        // Touching at an end, running along each other or missing is no crossing.
        Assert.False(Polygon2D.ProperIntersection(new(0, 0), new(2, 0), new(1, 0), new(1, 2), 1e-6f, out _, out _));
        Assert.False(Polygon2D.ProperIntersection(new(0, 0), new(2, 0), new(1, 0), new(3, 0), 1e-6f, out _, out _));
        Assert.False(Polygon2D.ProperIntersection(new(0, 0), new(1, 1), new(2, 0), new(3, -1), 1e-6f, out _, out _));
        // (0.5, 1.5) lies in the L's upper arm; (1.5, 1.5) lies in its missing corner.
        Assert.True(Polygon2D.Contains(LShape, new(0.5f, 1.5f)));
        Assert.False(Polygon2D.Contains(LShape, new(1.5f, 1.5f)));
        // Positive for this counter-clockwise turn from (0, 0) through (1, 0) to (1, 1).
        Assert.True(Polygon2D.Cross(new(0, 0), new(1, 0), new(1, 1)) > 0);
    }

    // ---- Rules under the operators: PlaneRebuildOp ----

    private static void RebuildFloor(GeometryData mesh, ISet<GeometryData.Edge>? deformable = null) =>
        PlaneRebuildOp.Run(mesh, Float3.UnitY, Float3.Zero, mesh.Vertices.ToList(), [], 0, deformable);

    [Fact]
    public void RebuildLeavesASettledPlaneAlone()
    {
        var mesh = Mesh([F(0, 0, 0), F(0, 0, 1), F(1, 0, 1), F(1, 0, 0)], [F(1, 0, 0), F(1, 0, 1), F(2, 0, 1), F(2, 0, 0)]);
        var faces = mesh.Faces.ToList();
        var rings = faces.Select(f => f.NeighborVertices()).ToList();
        // Two clean adjacent quads: nothing to split, merge or cancel, so the same face objects
        // and rings survive with 7 edges.
        RebuildFloor(mesh);
        Assert.Equal(faces, mesh.Faces.ToList());
        Assert.Equal(rings, faces.Select(f => f.NeighborVertices()).ToList());
        Assert.Equal(7, mesh.Edges.Count);
    }

    [Fact]
    public void RebuildMergesRepeatsAndCancelsBackToBackFaces()
    {
        var mesh = Floor();
        var ring = mesh.Faces[0].NeighborVertices();
        // A second face on the same ring, wound the same way.
        mesh.AddFace(ring, 3);
        // The repeat merges into one face.
        RebuildFloor(mesh);
        Assert.Single(mesh.Faces);
        ring.Reverse();
        // A face on the reversed ring lies back to back with the first.
        mesh.AddFace(ring);
        RebuildFloor(mesh);
        // Back-to-back faces cancel, leaving none, while the 4 edges stay.
        Assert.Empty(mesh.Faces);
        Assert.Equal(4, mesh.Edges.Count);
    }

    [Fact]
    public void RebuildSplitsCrossingsAndResolvesOverlap()
    {
        // Two 2 x 2 squares overlapping in the unit square from (1, 1) to (2, 2) in x and z.
        var mesh = Mesh([F(0, 0, 0), F(0, 0, 2), F(2, 0, 2), F(2, 0, 0)], [F(1, 0, 1), F(1, 0, 3), F(3, 0, 3), F(3, 0, 1)]);
        RebuildFloor(mesh);
        // Two crossings split four edges; the overlap is covered once, so the area is the union's.
        Assert.Equal(10, mesh.Vertices.Count);
        // 8 corners plus the crossings at (2, 0, 1) and (1, 0, 2) make 10 vertices; the union's
        // area is 4 + 4 - 1 = 7.
        Assert.Equal(7, Area(mesh), 4);
        Assert.Equal(3, mesh.Faces.Count);
        Assert.All(mesh.Faces, f => Assert.Equal(1, f.Normal().Y, 4));
        // No edge is left without a face or shared by more than two.
        Assert.All(mesh.Edges, e => Assert.InRange(e.FaceCount, 1, 2));
    }

    // ---- Meshes and measures ----

    private static Float3 F(float x, float y, float z) => new(x, y, z);

    /// <summary>An axis box from min to max, wound outward; the faces come -X, +X, -Y, +Y, -Z, +Z.</summary>
    private static GeometryData Box(Float3 min, Float3 max, GeometryData? mesh = null)
    {
        // Adds to the given mesh when one is passed, so a second box can join a cube.
        mesh ??= new GeometryData();
        var c = new Vertex[8];
        for (int i = 0; i < 8; i++)
            c[i] = mesh.AddVertex(F((i & 1) != 0 ? max.X : min.X, (i & 2) != 0 ? max.Y : min.Y, (i & 4) != 0 ? max.Z : min.Z));
        foreach (var ring in new[] { new[] { 0, 4, 6, 2 }, [1, 3, 7, 5], [0, 1, 5, 4], [2, 6, 7, 3], [0, 2, 3, 1], [4, 5, 7, 6] })
            mesh.AddFace(ring.Select(i => c[i]).ToList());
        return mesh;
    }

    private static GeometryData Cube() => Box(Float3.Zero, Float3.One);

    /// <summary>Faces made from point rings, sharing vertices at equal points.</summary>
    private static GeometryData Mesh(params Float3[][] rings)
    {
        var mesh = new GeometryData();
        // GetOrCreateVertex lets rings with equal points share vertices, so quads side by side
        // share their edge.
        foreach (var ring in rings) mesh.AddFace(ring.Select(mesh.GetOrCreateVertex).ToList());
        return mesh;
    }

    /// <summary>
    /// Single makes the test fail here unless exactly one face points along normal within 0.999.
    /// </summary>
    private static Face FaceAt(GeometryData mesh, Float3 normal) => mesh.Faces.Single(f => Float3.Dot(f.Normal(), normal) > 0.999f);

    private static Vertex VertexAt(GeometryData mesh, Float3 p) => mesh.Vertices.Single(v => Float3.Distance(v.Point, p) < 1e-4f);

    private static GeometryData.Edge EdgeAt(GeometryData mesh, Float3 a, Float3 b) => mesh.FindEdge(VertexAt(mesh, a), VertexAt(mesh, b))!;

    /// <summary>Positive when a closed mesh's faces point out.</summary>
    private static float Volume(GeometryData mesh)
    {
        double sum = 0;
        foreach (var face in mesh.Faces)
        {
            var p = face.NeighborVertices().Select(v => v.Point).ToList();
            // Sums signed tetrahedra from the origin over a fan of each face: for the unit cube
            // the faces through the origin add 0 and the x, y and z = 1 faces add 1/3 each, giving
            // 1.
            for (int i = 1; i + 1 < p.Count; i++) sum += Float3.Dot(p[0], Float3.Cross(p[i], p[i + 1])) / 6.0;
        }
        return (float)sum;
    }

    private static float Area(GeometryData mesh) => mesh.Faces.Sum(f => f.Area());

    /// <summary>Every edge has two faces, run in opposite directions, and no face repeats a corner.</summary>
    private static void AssertClosed(GeometryData mesh)
    {
        foreach (var e in mesh.Edges)
        {
            Assert.Equal(2, e.FaceCount);
            var faces = e.NeighborFaces();
            Assert.NotEqual(faces[0].GetLoop(e.Vert1)!.Edge == e, faces[1].GetLoop(e.Vert1)!.Edge == e);
        }
        // No face may list the same vertex twice.
        foreach (var f in mesh.Faces) Assert.Equal(f.NeighborVertices().Count, f.NeighborVertices().Distinct().Count());
    }

    private static void AssertSolid(GeometryData mesh, float volume, int faces)
    {
        AssertClosed(mesh);
        Assert.Equal(faces, mesh.Faces.Count);
        // Within 1e-3 of the expected volume.
        Assert.Equal(volume, Volume(mesh), 1e-3f);
    }
}
