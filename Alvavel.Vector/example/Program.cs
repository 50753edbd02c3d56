// Alvavel.Vector example: a few vector operations, a Quaternion rotation, a Plane distance and a
// small GeometryData box with its GeometrySnapshot counts.
using System.Globalization;
using Alvavel.Vector;
using Alvavel.Vector.Geometry;

var inv = CultureInfo.InvariantCulture;
string S(Float3 v) => v.ToString("0.###;-0.###;0", NumberFormatInfo.InvariantInfo);

// Vectors
var a = new Float3(3, 4, 0);
var b = new Float3(0, 0, 2);
Console.WriteLine($"a + b            = {S(a + b)}");
Console.WriteLine($"|a|              = {Float3.Length(a).ToString(inv)}");
Console.WriteLine($"normalize(a)     = {S(Float3.Normalize(a))}");
Console.WriteLine($"cross(a, b)      = {S(Float3.Cross(a, b))}");
Console.WriteLine($"angle(a, b) deg  = {(Float3.AngleBetween(a, b) * 180 / MathF.PI).ToString("0.#", inv)}");
Console.WriteLine($"slerp(a, b, 0.5) = {S(Float3.Slerp(a, b, 0.5f))}");
Console.WriteLine($"a.ZYX swizzle    = {S(a.ZYX)}");
Console.WriteLine($"Double2 reflect  = {Double2.Reflect(new Double2(1, -1), Double2.UnitY).ToString("0.###", NumberFormatInfo.InvariantInfo)}");
Console.WriteLine($"(Int2)(2.7,-2.7) = {((Int2)new Float2(2.7f, -2.7f)).ToString("G", NumberFormatInfo.InvariantInfo)}");

// A quarter turn about Z carries X onto Y; the shortest arc carries a onto b's direction.
var quarter = Quaternion.AxisAngle(Float3.UnitZ, MathF.PI / 2);
Console.WriteLine($"rotZ(90) * X     = {S(quarter * Float3.UnitX)}");
var na = Float3.Normalize(a);
var nb = Float3.Normalize(b);
var arc = Quaternion.AxisAngle(Float3.Normalize(Float3.Cross(na, nb)), Float3.AngleBetween(na, nb));
Console.WriteLine($"arc * unit a     = {S(arc * na)}, unit b = {S(nb)}");

// A plane through (0, 1, 0) facing up.
var floor = new Plane(Float3.UnitY, new Float3(0, 1, 0));
var p = new Float3(2, 5, -1);
Console.WriteLine($"distance(p)      = {floor.GetSignedDistanceToPoint(p).ToString(inv)}");
Console.WriteLine($"closest(p)       = {S(floor.ClosestPointOnPlane(p))}");

// A unit box: eight corners, six quads wound counter-clockwise seen from outside.
var mesh = new GeometryData();
var corners = new List<GeometryData.Vertex>();
for (int i = 0; i < 8; i++)
    corners.Add(mesh.AddVertex(new Float3(i & 1, (i >> 1) & 1, (i >> 2) & 1)));
int[][] quads = [[0, 2, 3, 1], [4, 5, 7, 6], [0, 1, 5, 4], [2, 6, 7, 3], [0, 4, 6, 2], [1, 3, 7, 5]];
foreach (var q in quads)
    mesh.AddFace([.. q.Select(i => corners[i])]);
var snapshot = mesh.Capture();
Console.WriteLine($"box: {snapshot.VertexCount} vertices, {mesh.Edges.Count} edges, {snapshot.FaceCount} faces");
