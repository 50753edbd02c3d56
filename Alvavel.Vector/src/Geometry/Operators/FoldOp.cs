/*
 * Triangulates the logical faces of the given faces that are still in the mesh, through
 * EditingCommon.Fold, then marks the mesh changed.
 */
namespace Alvavel.Vector.Geometry.Operators;

internal static class FoldOp
{
    internal static void TriangulateFaces(GeometryData mesh, IEnumerable<GeometryData.Face> faces)
    {
        foreach (var face in faces.Where(mesh.Faces.Contains).SelectMany(f => f.LogicalFace()).Distinct().ToList())
            if (mesh.Faces.Contains(face)) EditingCommon.Fold(mesh, face);
        mesh.MarkChanged();
    }
}
