namespace Alvavel.Vector.Geometry;

public sealed partial class GeometryData
{
    /// <summary>A point of the mesh. Edge is one of its edges, null while it has none.</summary>
    public sealed class Vertex
    {
        private static int _nextSerial;

        /// <summary>A creation number that orders vertices for canonical edge keys.</summary>
        internal readonly int Serial = Interlocked.Increment(ref _nextSerial);

        internal readonly List<Edge> Edges = [];

        public Float3 Point { get; set; }

        public Dictionary<string, AttributeValue> Attributes { get; internal set; } = [];

        public Edge? Edge => Edges.Count > 0 ? Edges[0] : null;

        /// <summary>Every face with a corner at this vertex, each once.</summary>
        public List<Face> NeighborFaces()
        {
            var faces = new List<Face>();
            foreach (var edge in Edges)
                foreach (var loop in edge.Loops)
                    if (!faces.Contains(loop.Face)) faces.Add(loop.Face);
            return faces;
        }

        /// <summary>A copy of the edges at this vertex, so callers may remove them while iterating.</summary>
        public List<Edge> NeighborEdges() => [.. Edges];
    }

    /// <summary>
    /// An edge between two vertices. Loop is one face corner running along it (null when no face
    /// uses it); every face that uses the edge has its own loop on it.
    /// </summary>
    public sealed class Edge
    {
        internal readonly List<Loop> Loops = [];

        public Vertex Vert1 { get; internal set; }

        public Vertex Vert2 { get; internal set; }

        public Dictionary<string, AttributeValue> Attributes { get; internal set; } = [];

        internal Edge(Vertex vert1, Vertex vert2)
        {
            Vert1 = vert1;
            Vert2 = vert2;
        }

        public Loop? Loop => Loops.Count > 0 ? Loops[0] : null;

        public int FaceCount => Loops.Count;

        /// <summary>Stored as the edge attribute "hidden".</summary>
        public bool IsHidden
        {
            get => GetFlag(Attributes, HiddenName);
            set => SetFlag(Attributes, HiddenName, value);
        }

        /// <summary>Stored as the edge attribute "soft".</summary>
        public bool IsSoft
        {
            get => GetFlag(Attributes, SoftName);
            set => SetFlag(Attributes, SoftName, value);
        }

        /// <summary>The face of each loop on the edge, so a face using the edge twice is listed twice.</summary>
        public List<Face> NeighborFaces() => Loops.Select(l => l.Face).ToList();

        public Vertex OtherVertex(Vertex v) => ReferenceEquals(v, Vert1) ? Vert2 : Vert1;

        public bool ContainsVertex(Vertex v) => ReferenceEquals(v, Vert1) || ReferenceEquals(v, Vert2);
    }

    /// <summary>
    /// One corner of a face. Edge runs from Vert to Next.Vert; Next and Prev walk the face's
    /// boundary in its winding and close into a circle.
    /// </summary>
    public sealed class Loop
    {
        public Vertex Vert { get; internal set; } = null!;

        public Edge Edge { get; internal set; } = null!;

        public Loop Next { get; internal set; } = null!;

        public Loop Prev { get; internal set; } = null!;

        internal Face Face { get; set; } = null!;

        public Dictionary<string, AttributeValue> Attributes { get; internal set; } = [];
    }

    /// <summary>
    /// A face with one boundary loop. A removed face keeps its corners, so it can still serve as
    /// a template and report its normal.
    /// </summary>
    public sealed class Face
    {
        public Loop Loop { get; internal set; } = null!;

        public Dictionary<string, AttributeValue> Attributes { get; internal set; } = [];

        /// <summary>
        /// The texture projection, stored as the float face attribute "mapping"; null when the
        /// face has none.
        /// </summary>
        public float[]? Mapping
        {
            get => Attributes.TryGetValue(MappingName, out var value) && value is FloatAttributeValue f ? f.Data : null;
            set
            {
                if (value == null) Attributes.Remove(MappingName);
                else Attributes[MappingName] = new FloatAttributeValue { Data = value };
            }
        }

        internal IEnumerable<Loop> Loops()
        {
            var loop = Loop;
            do
            {
                yield return loop;
                loop = loop.Next;
            } while (loop != Loop);
        }

        /// <summary>A new list of the corners in winding order, starting at Loop.</summary>
        public List<Vertex> NeighborVertices() => NeighborVerticesEnumerable().ToList();

        public IEnumerable<Vertex> NeighborVerticesEnumerable() => Loops().Select(l => l.Vert);

        public List<Edge> NeighborEdges() => Loops().Select(l => l.Edge).ToList();

        public Loop? GetLoop(Vertex v) => Loops().FirstOrDefault(l => ReferenceEquals(l.Vert, v));

        /// <summary>Twice the area vector (Newell's method), valid for concave faces too.</summary>
        private Float3 AreaVector()
        {
            var origin = Loop.Vert.Point;
            var sum = Float3.Zero;
            foreach (var loop in Loops())
                sum += Float3.Cross(loop.Vert.Point - origin, loop.Next.Vert.Point - origin);
            return sum;
        }

        /// <summary>The unit normal by the winding, or zero for a face with no area.</summary>
        public Float3 Normal()
        {
            var area = AreaVector();
            var length = MathF.Sqrt(Float3.LengthSquared(area));
            return length > 1e-12f ? area / length : Float3.Zero;
        }

        public float Area() => 0.5f * MathF.Sqrt(Float3.LengthSquared(AreaVector()));

        /// <summary>True when every corner lies within eps of the plane through the centroid; a face with no area counts as planar.</summary>
        public bool IsPlanar(float eps)
        {
            var normal = Normal();
            if (Float3.LengthSquared(normal) < 0.5f) return true;
            var centre = Centroid(NeighborVerticesEnumerable());
            return NeighborVerticesEnumerable().All(v => MathF.Abs(Float3.Dot(v.Point - centre, normal)) <= eps);
        }

        /// <summary>Same plane (within 1e-4) and facing the same way.</summary>
        public bool IsCoplanarWith(Face other)
        {
            var normal = Normal();
            var otherNormal = other.Normal();
            if (Float3.LengthSquared(normal) < 0.5f || Float3.LengthSquared(otherNormal) < 0.5f) return false;
            if (Float3.Dot(normal, otherNormal) < 0.99999f) return false;
            var origin = Loop.Vert.Point;
            return other.NeighborVerticesEnumerable().All(v => MathF.Abs(Float3.Dot(v.Point - origin, normal)) <= CoincidentDistance);
        }

        /// <summary>
        /// This face first, then every face reached from it across hidden edges: the pieces that
        /// together read as one face (holes, folded n-gons).
        /// </summary>
        public List<Face> LogicalFace()
        {
            var group = new List<Face> { this };
            var seen = new HashSet<Face> { this };
            for (int i = 0; i < group.Count; i++)
                foreach (var loop in group[i].Loops())
                {
                    if (!loop.Edge.IsHidden) continue;
                    foreach (var across in loop.Edge.Loops)
                        if (seen.Add(across.Face)) group.Add(across.Face);
                }
            return group;
        }
    }

    private static bool GetFlag(Dictionary<string, AttributeValue> attributes, string name) =>
        attributes.TryGetValue(name, out var value) && value is IntAttributeValue { Data.Length: > 0 } flag && flag.Data[0] != 0;

    private static void SetFlag(Dictionary<string, AttributeValue> attributes, string name, bool on)
    {
        if (on) attributes[name] = new IntAttributeValue { Data = [1] };
        else attributes.Remove(name);
    }
}
