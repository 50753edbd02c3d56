using System.Numerics;
using Raylib_cs;

namespace GallaVio.Rendering;

/// <summary>
/// Model creation and the draw helpers for the unit models that the stage scenery is built from:
/// a 1 x 1 plane, a 1 x 1 x 1 cube, a cylinder and a cone that stand on y = 0 and reach y = 1, and
/// a sphere of radius 1.
/// </summary>
public sealed partial class ProceduralAssets
{
    /// <summary>
    /// Wraps an uploaded mesh in a model whose single material uses the shared lighting shader and
    /// the given albedo texture. UnloadModel frees only the mesh and the material maps, so the
    /// shader and the texture stay owned by their own holders.
    /// </summary>
    private unsafe Model CreateLitModel(Mesh mesh, Texture2D texture)
    {
        Model model = Raylib.LoadModelFromMesh(mesh);
        model.Materials[0].Shader = _lighting.Shader;
        model.Materials[0].Maps[(int)MaterialMapIndex.Albedo].Texture = texture;
        return model;
    }

    /// <summary>Flat quad in the XZ plane, centred on <paramref name="center"/>.</summary>
    public void DrawUnitPlane(Vector3 center, Vector2 size, Color tint, float tileU = 1f, float tileV = 1f, Texture2D? texture = null)
    {
        _lighting.SetUvTransform(tileU, tileV, 0f, 0f);
        DrawUnitModel(_unitPlane, texture, center, Vector3.UnitY, 0f, new Vector3(size.X, 1f, size.Y), tint);
    }

    /// <summary>Box centred on <paramref name="center"/>; the size is applied before the rotation.</summary>
    public void DrawUnitCube(Vector3 center, Vector3 size, Vector3 rotAxis, float rotAngleDeg, Color tint, float tileU = 1f, float tileV = 1f, Texture2D? texture = null)
    {
        _lighting.SetUvTransform(tileU, tileV, 0f, 0f);
        DrawUnitModel(_unitCube, texture, center, rotAxis, rotAngleDeg, size, tint);
    }

    /// <summary>
    /// Round bar from <paramref name="startPos"/> to <paramref name="endPos"/>, placed like the
    /// avatar limbs. Zero-length bars draw nothing.
    /// </summary>
    public void DrawUnitCylinder(Vector3 startPos, Vector3 endPos, float radius, Color tint, float tileU = 1f, float tileV = 1f, Texture2D? texture = null)
    {
        if (!TryComputeBoneTransform(startPos, endPos, out var axis, out var angleDeg, out var len))
            return;

        _lighting.SetUvTransform(tileU, tileV, 0f, 0f);
        // The unit cylinder has radius 0.5, so its X and Z scale is the diameter.
        DrawUnitModel(_unitCylinder, texture, startPos, axis, angleDeg, new Vector3(radius * 2f, len, radius * 2f), tint);
    }

    /// <summary>Cone whose base circle is centred on <paramref name="basePos"/>; the apex points along the rotated +Y.</summary>
    public void DrawUnitCone(Vector3 basePos, float radius, float height, Vector3 rotAxis, float rotAngleDeg, Color tint, float tileU = 1f, float tileV = 1f, Texture2D? texture = null)
    {
        _lighting.SetUvTransform(tileU, tileV, 0f, 0f);
        DrawUnitModel(_unitCone, texture, basePos, rotAxis, rotAngleDeg, new Vector3(radius, height, radius), tint);
    }

    /// <summary>Ellipsoid centred on <paramref name="center"/> with the given semi-axes before rotation.</summary>
    public void DrawUnitSphere(Vector3 center, Vector3 scale, Vector3 rotAxis, float rotAngleDeg, Color tint, float tileU = 1f, float tileV = 1f, Texture2D? texture = null)
    {
        _lighting.SetUvTransform(tileU, tileV, 0f, 0f);
        DrawUnitModel(_unitSphere, texture, center, rotAxis, rotAngleDeg, scale, tint);
    }

    /// <summary>
    /// Draws a unit model, with another albedo texture for this draw only when one is given.
    /// DrawModelEx issues its draw at once, so the model's own texture can be put back straight
    /// after.
    /// </summary>
    private static unsafe void DrawUnitModel(Model model, Texture2D? texture, Vector3 position, Vector3 rotAxis, float rotAngleDeg, Vector3 scale, Color tint)
    {
        MaterialMap* albedo = &model.Materials[0].Maps[(int)MaterialMapIndex.Albedo];
        Texture2D own = albedo->Texture;
        if (texture is { } tex) albedo->Texture = tex;
        Raylib.DrawModelEx(model, position, rotAxis, rotAngleDeg, scale, tint);
        albedo->Texture = own;
    }
}
