/*
 * Converts a linked GeometryData mesh into flat arrays in which edges and faces refer to vertices
 * by their position in Points. From first maps each vertex object to its list index, then uses
 * that map for edge endpoints and face corners, so the map must be built before those projections
 * run. Each attribute dictionary is passed through AttributeTransfer.Copy.
 */
using Alvavel.Vector.Geometry.Operators;

namespace Alvavel.Vector.Geometry;

/// <summary>
/// Attribute-aware topology description used by generated geometry operators.
/// Pass the snapshot into many operator invocations instead of rebuilding topology arrays by hand.
/// </summary>
public sealed class GeometrySnapshot
{
    #region Properties

    public int VertexCount => Points.Length;
    public int FaceCount => FaceData.Length;

    #endregion Properties

    #region Fields

    internal GeometryData.AttributeDefinition[] VertexDefinitions = [];
    internal GeometryData.AttributeDefinition[] EdgeDefinitions = [];
    internal GeometryData.AttributeDefinition[] LoopDefinitions = [];
    internal GeometryData.AttributeDefinition[] FaceDefinitions = [];
    internal Float3[] Points = [];
    internal Dictionary<string, GeometryData.AttributeValue>[] VertexData = [];
    /// <summary>
    /// A and B are indices into Points and VertexData.
    /// </summary>
    internal (int A, int B, Dictionary<string, GeometryData.AttributeValue> Attributes)[] EdgeData = [];
    /// <summary>
    /// Indices and LoopAttributes are parallel: entry i of each describes the same face corner.
    /// </summary>
    internal (int[] Indices, Dictionary<string, GeometryData.AttributeValue> Attributes, Dictionary<string, GeometryData.AttributeValue>[] LoopAttributes)[] FaceData = [];

    #endregion Fields

    #region Internal Methods

    internal static GeometrySnapshot From(GeometryData data)
    {
        // If an edge or face refers to a vertex that is not in data.Vertices, the later indexer
        // lookups throw KeyNotFoundException.
        var vertexIndex = new Dictionary<GeometryData.Vertex, int>(data.Vertices.Count);
        for (int i = 0; i < data.Vertices.Count; i++)
            vertexIndex[data.Vertices[i]] = i;

        return new GeometrySnapshot
        {
            VertexDefinitions = [.. data.VertexAttributes],
            EdgeDefinitions = [.. data.EdgeAttributes],
            LoopDefinitions = [.. data.LoopAttributes],
            FaceDefinitions = [.. data.FaceAttributes],
            Points = [.. data.Vertices.Select(v => v.Point)],
            VertexData = [.. data.Vertices.Select(v => AttributeTransfer.Copy(v.Attributes))],
            EdgeData = [.. data.Edges.Select(e => (vertexIndex[e.Vert1], vertexIndex[e.Vert2], AttributeTransfer.Copy(e.Attributes)))],
            FaceData = [.. data.Faces.Select(f =>
            {
                List<int> ids = [];
                List<Dictionary<string, GeometryData.AttributeValue>> loopAttributes = [];
                var loop = f.Loop;
                // The loops form a ring through Next. The do-while includes the starting loop and
                // stops on returning to it, so Next must cycle back to f.Loop. A triangle A→B→C→A
                // yields ids [iA, iB, iC].
                do
                {
                    ids.Add(vertexIndex[loop.Vert]);
                    loopAttributes.Add(AttributeTransfer.Copy(loop.Attributes));
                    loop = loop.Next;
                } while (loop != f.Loop);
                return (ids.ToArray(), AttributeTransfer.Copy(f.Attributes), loopAttributes.ToArray());
            })],
        };
    }

    #endregion Internal Methods
}
