using System.Numerics;
using Raylib_cs;
using GallaVio.Core;
using GallaVio.Rendering.Stages;
using GallaVio.Simulation;

namespace GallaVio.Rendering;

/// <summary>
/// Draws the stage inside BeginMode3D with the lighting shader on: sky dome, ocean, sand, court
/// lines, the stage's scenery, net posts, antennas and the net itself. Sizes come from the
/// simulation: the net spans x ±4.75 between y 1.38 and 2.38 (NetClothSim), the posts stand at
/// x ±4.9 up to 2.55 and the antennas at x ±4.5 from the top cable to 3.1 (Ball).
/// </summary>
public sealed class StageRenderer
{
    private const float CourtHalfX = 4.5f;
    private const float CourtHalfZ = 9f;
    private const float LineWidth = 0.06f;
    private const float LineY = 0.012f;

    private const float NetHalfWidth = 4.75f;
    private const float NetBottom = 1.38f;
    private const float NetTop = 2.38f;
    /// <summary>The top tape covers the 0.08 below the cable, as Ball's cable contact does.</summary>
    private const float TapeBottom = NetTop - 0.08f;
    private const float BottomBandTop = NetBottom + 0.05f;

    private const float PostX = 4.9f;
    private const float PostRadius = 0.085f;
    private const float PostTop = 2.55f;

    private const float AntennaX = 4.5f;
    private const float AntennaRadius = 0.035f;
    private const float AntennaTop = 3.1f;

    /// <summary>
    /// The ocean plane reaches 120 from the centre, past the 96 where the horizon fog is full, and
    /// sits just under the dry sand, so the apron's slope into the sea makes the shoreline.
    /// </summary>
    private const float OceanHalfSize = 120f;
    private const float OceanY = -0.09f;

    private readonly Dictionary<StageType, IStageScene> _scenes = new();
    private Vector3[] _netPoints = Array.Empty<Vector3>();

    public StageRenderer()
    {
        foreach (IStageScene scene in new IStageScene[] { new BeachScene() })
            _scenes[scene.Stage] = scene;
    }

    public void DrawStage3D(StageType stage, Vector3 cameraPos, ProceduralAssets assets, LightingShader lighting, MatchState state, NetClothSim net, GraphicsQuality quality, float time)
    {
        // Whatever drew last may have left its transform and tint in the shared uniforms.
        lighting.ResetModelMatrix();

        DrawSkyDome(cameraPos, assets, lighting);

        // Mode 2: caustic water.
        lighting.SetMaterialMode(2);
        float oceanSize = OceanHalfSize * 2f;
        assets.DrawUnitPlane(new Vector3(0f, OceanY, 0f), new Vector2(oceanSize, oceanSize), Color.White,
            oceanSize / 8f, oceanSize / 8f, assets.OceanTex);

        // Mode 4: beach sand with the wet shoreline, for the dunes and the court alike (the
        // clearcoat sheen of mode 3 washes the flat court sand out to white).
        lighting.SetMaterialMode(4);
        assets.DrawBeachDunesApron(Color.White);
        assets.DrawBeachCourtSand(Color.White);

        lighting.SetMaterialMode(0);
        if (_scenes.TryGetValue(stage, out var scenery))
        {
            scenery.DrawScenery3D(assets, lighting, state, quality, time);
            lighting.SetMaterialMode(0);
        }

        DrawPostsAndAntennas(assets, net, quality);

        // The rest is immediate-mode geometry in world coordinates, which needs the identity model
        // matrix and a white tint in the uniforms when the batch is drawn.
        lighting.ResetModelMatrix();
        DrawCourtLines();
        DrawNet(net, quality);

        // Ends in world mode with the batch drawn, so the next renderer starts from a clean state.
        lighting.SetMaterialMode(0);
        lighting.ResetModelMatrix();
    }

    /// <summary>
    /// Mode 5 colours the dome from the view direction, so the sphere follows the camera. It is
    /// seen from inside, so culling is off, and it writes no depth, so everything else draws over
    /// it, even the ocean beyond its radius.
    /// </summary>
    private static void DrawSkyDome(Vector3 cameraPos, ProceduralAssets assets, LightingShader lighting)
    {
        lighting.SetMaterialMode(5);
        lighting.SetUvTransform(1f, 1f, 0f, 0f);
        Rlgl.DisableBackfaceCulling();
        Rlgl.DisableDepthMask();
        Raylib.DrawModelEx(assets.SkySphereModel, cameraPos, Vector3.UnitY, 0f, Vector3.One, Color.White);
        Rlgl.EnableDepthMask();
        Rlgl.EnableBackfaceCulling();
    }

    private static void DrawPostsAndAntennas(ProceduralAssets assets, NetClothSim net, GraphicsQuality quality)
    {
        var postTint = new Color(236, 242, 250, 255);
        var red = new Color(232, 52, 66, 255);
        var white = new Color(250, 250, 252, 255);
        // Eight stripes above the net on High, fewer on lower tiers.
        int stripes = quality switch { GraphicsQuality.Low => 4, GraphicsQuality.Medium => 6, _ => 8 };

        for (int side = -1; side <= 1; side += 2)
        {
            float px = side * PostX;
            // The post foot goes a little into the sand so the dunes never show a gap under it.
            assets.DrawUnitCylinder(new Vector3(px, -0.1f, 0f), new Vector3(px, PostTop, 0f), PostRadius,
                postTint, 1f, 3f, assets.MetalBrushedTex);
            assets.DrawUnitSphere(new Vector3(px, PostTop, 0f), new Vector3(PostRadius * 1.05f, PostRadius * 0.6f, PostRadius * 1.05f),
                Vector3.UnitY, 0f, postTint, 1f, 1f, assets.MetalBrushedTex);

            // The antenna runs straight down the net's side band, and the part above the top
            // cable bends with the simulated tip offset, growing with the square of the height.
            float ax = side * AntennaX;
            float bendX = side < 0 ? net.LeftAntennaBendX : net.RightAntennaBendX;
            float bendZ = side < 0 ? net.LeftAntennaBendZ : net.RightAntennaBendZ;
            assets.DrawUnitCylinder(new Vector3(ax, NetBottom, 0f), new Vector3(ax, NetTop, 0f), AntennaRadius,
                white, 1f, 1f, assets.WhiteTex);

            Vector3 prev = new Vector3(ax, NetTop, 0f);
            for (int i = 1; i <= stripes; i++)
            {
                float t = i / (float)stripes;
                float bend = t * t;
                var next = new Vector3(ax + bendX * bend, MathUtil.Lerp(NetTop, AntennaTop, t), bendZ * bend);
                assets.DrawUnitCylinder(prev, next, AntennaRadius, i % 2 == 1 ? red : white, 1f, 1f, assets.WhiteTex);
                prev = next;
            }
        }
    }

    /// <summary>Boundary lines lie inside the court, their outer edges on x ±4.5 and z ±9.</summary>
    private static void DrawCourtLines()
    {
        var lineCol = new Color(246, 250, 255, 255);
        float sideX = CourtHalfX - LineWidth * 0.5f;
        float endZ = CourtHalfZ - LineWidth * 0.5f;
        Raylib.DrawPlane(new Vector3(-sideX, LineY, 0f), new Vector2(LineWidth, CourtHalfZ * 2f), lineCol);
        Raylib.DrawPlane(new Vector3(sideX, LineY, 0f), new Vector2(LineWidth, CourtHalfZ * 2f), lineCol);
        Raylib.DrawPlane(new Vector3(0f, LineY, -endZ), new Vector2(CourtHalfX * 2f, LineWidth), lineCol);
        Raylib.DrawPlane(new Vector3(0f, LineY, endZ), new Vector2(CourtHalfX * 2f, LineWidth), lineCol);
    }

    /// <summary>
    /// Samples the cloth on a grid and draws the top tape and the bottom band as lit two-sided
    /// strips, then the mesh between them as unlit lines. The lines go last with a zero normal,
    /// which leaves raylib's immediate-mode normal at zero as it starts.
    /// </summary>
    private void DrawNet(NetClothSim net, GraphicsQuality quality)
    {
        int cols = quality switch { GraphicsQuality.Low => 24, GraphicsQuality.Medium => 36, _ => 48 };
        int rows = quality switch { GraphicsQuality.Low => 5, GraphicsQuality.Medium => 6, _ => 8 };

        // Row 0 is the bottom band's top edge and the last row the tape's lower edge; the band and
        // tape edges at the very bottom and top are sampled separately.
        int stride = cols + 1;
        int needed = stride * (rows + 1);
        if (_netPoints.Length < needed) _netPoints = new Vector3[needed];
        for (int r = 0; r <= rows; r++)
        {
            float y = MathUtil.Lerp(BottomBandTop, TapeBottom, r / (float)rows);
            for (int c = 0; c <= cols; c++)
            {
                float x = MathUtil.Lerp(-NetHalfWidth, NetHalfWidth, c / (float)cols);
                _netPoints[r * stride + c] = net.SampleDeformedPoint(x, y);
            }
        }

        var tapeCol = new Color(250, 252, 255, 255);
        DrawBand(net, cols, TapeBottom, NetTop, tapeCol);
        DrawBand(net, cols, NetBottom, BottomBandTop, tapeCol);

        var meshCol = new Color(22, 30, 46, 235);
        Rlgl.Begin((int)DrawMode.Lines);
        Rlgl.Normal3f(0f, 0f, 0f);
        Rlgl.Color4ub(meshCol.R, meshCol.G, meshCol.B, meshCol.A);
        for (int r = 0; r <= rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                Vertex(_netPoints[r * stride + c]);
                Vertex(_netPoints[r * stride + c + 1]);
            }
        }
        for (int c = 0; c <= cols; c++)
        {
            for (int r = 0; r < rows; r++)
            {
                Vertex(_netPoints[r * stride + c]);
                Vertex(_netPoints[(r + 1) * stride + c]);
            }
        }

        // Short cables tie the tape and the band to the posts.
        var cableCol = new Color(40, 48, 62, 255);
        Rlgl.Color4ub(cableCol.R, cableCol.G, cableCol.B, cableCol.A);
        for (int side = -1; side <= 1; side += 2)
        {
            Vector3 top = net.SampleDeformedPoint(side * NetHalfWidth, NetTop - 0.04f);
            Vector3 bottom = net.SampleDeformedPoint(side * NetHalfWidth, NetBottom + 0.025f);
            Vertex(top);
            Vertex(new Vector3(side * (PostX - PostRadius), top.Y, 0f));
            Vertex(bottom);
            Vertex(new Vector3(side * (PostX - PostRadius), bottom.Y, 0f));
        }
        Rlgl.End();
    }

    /// <summary>
    /// A strip following the cloth between two heights, drawn front and back with matching normals
    /// so it is lit from both sides of the net.
    /// </summary>
    private static void DrawBand(NetClothSim net, int cols, float yLow, float yHigh, Color color)
    {
        Rlgl.Begin((int)DrawMode.Triangles);
        Rlgl.Color4ub(color.R, color.G, color.B, color.A);
        for (int c = 0; c < cols; c++)
        {
            float x0 = MathUtil.Lerp(-NetHalfWidth, NetHalfWidth, c / (float)cols);
            float x1 = MathUtil.Lerp(-NetHalfWidth, NetHalfWidth, (c + 1) / (float)cols);
            Vector3 bl = net.SampleDeformedPoint(x0, yLow);
            Vector3 br = net.SampleDeformedPoint(x1, yLow);
            Vector3 tl = net.SampleDeformedPoint(x0, yHigh);
            Vector3 tr = net.SampleDeformedPoint(x1, yHigh);

            // Counter-clockwise seen from +Z.
            Rlgl.Normal3f(0f, 0f, 1f);
            Vertex(bl); Vertex(br); Vertex(tr);
            Vertex(bl); Vertex(tr); Vertex(tl);
            // Counter-clockwise seen from -Z.
            Rlgl.Normal3f(0f, 0f, -1f);
            Vertex(bl); Vertex(tr); Vertex(br);
            Vertex(bl); Vertex(tl); Vertex(tr);
        }
        Rlgl.End();
    }

    private static void Vertex(Vector3 v) => Rlgl.Vertex3f(v.X, v.Y, v.Z);
}
