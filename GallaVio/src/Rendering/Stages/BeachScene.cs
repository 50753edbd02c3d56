using System.Numerics;
using Raylib_cs;
using GallaVio.Core;
using GallaVio.Rendering.Characters;

namespace GallaVio.Rendering.Stages;

/// <summary>
/// Scenery of the beach stage: palms, sun umbrellas with timber loungers, a players' bench and a
/// boardwalk into the lagoon.
///
/// Every prop stands outside the ball's walls (|x| = 12, |z| = 17), on the side strips of the
/// island, because the ends beyond z ±17 are the chase and full-court cameras' corridor and the
/// +x side between z -1 and 8 is the broadcast camera's. Palms lean out to sea so their fronds
/// (about 2.1 across) end outside the walls. Palms whose crowns come within reach of the menu
/// orbit (radius 16.5, height 6.6 and up) stay under 5.6 high; the taller ones lean out past it.
/// </summary>
public sealed class BeachScene : IStageScene
{
    private readonly record struct Palm(float X, float Z, float Height, float Lean, float Seed);
    private readonly record struct Umbrella(float X, float Z, Color Canopy, float TiltYaw);

    private static readonly Palm[] Palms =
    {
        new(-13.9f, -1.0f, 5.3f, 1.0f, 0.3f),
        new(-13.9f, 6.4f, 5.0f, 1.0f, 1.7f),
        new(-13.9f, -8.8f, 5.5f, 1.0f, 2.9f),
        new(-13.6f, 14.0f, 6.2f, 1.4f, 4.1f),
        new(-13.5f, -14.2f, 6.0f, 1.4f, 5.3f),
        new(14.5f, -9.0f, 5.4f, 1.0f, 0.9f),
        new(13.6f, -14.0f, 6.4f, 1.5f, 2.2f),
        new(13.6f, 14.0f, 6.0f, 1.4f, 3.6f),
    };

    /// <summary>Each canopy tilts away from the court, so its edge stays outside the wall.</summary>
    private static readonly Umbrella[] Umbrellas =
    {
        new(-13.6f, 2.8f, new Color(64, 214, 238, 255), 2.7f),
        new(-13.4f, -5.0f, new Color(255, 122, 98, 255), 3.5f),
        new(13.6f, -5.0f, new Color(156, 228, 84, 255), 5.9f),
    };

    private static readonly Color Timber = new(236, 222, 204, 255);

    public StageType Stage => StageType.Beach;

    public void DrawScenery3D(ProceduralAssets assets, LightingShader lighting, MatchState state, GraphicsQuality quality, float time)
    {
        // All scenery is lit with the world material.
        lighting.SetMaterialMode(0);

        foreach (var palm in Palms)
            DrawPalm(assets, palm, quality, time);

        foreach (var umbrella in Umbrellas)
        {
            DrawUmbrella(assets, umbrella);
            // Each umbrella shades a lounger on its far side from the court, foot end toward the
            // court's middle.
            float side = MathF.Sign(umbrella.X);
            var loungerPos = Ground(umbrella.X + side * 1.4f, umbrella.Z);
            DrawLounger(assets, loungerPos, Quaternion.CreateFromAxisAngle(Vector3.UnitY, umbrella.Z > 0f ? MathF.PI : 0f));
        }

        DrawBench(assets, Ground(-13.2f, 9.6f));
        DrawBoardwalk(assets, quality);
    }

    private static Vector3 Ground(float x, float z) => new(x, AeroMeshBuilder.SampleApronSandHeight(x, z), z);

    /// <summary>
    /// A curved trunk that leans away from the court, a crown of drooping fronds and a few
    /// coconuts. Trunk and fronds sway a little with time.
    /// </summary>
    private static void DrawPalm(ProceduralAssets assets, Palm palm, GraphicsQuality quality, float time)
    {
        int segments = quality switch { GraphicsQuality.Low => 3, GraphicsQuality.Medium => 4, _ => 6 };
        int fronds = quality switch { GraphicsQuality.Low => 5, GraphicsQuality.Medium => 6, _ => 8 };

        // The foot goes into the sand so a dune slope never shows a gap.
        Vector3 foot = Ground(palm.X, palm.Z) - new Vector3(0f, 0.15f, 0f);
        var outward = Vector3.Normalize(new Vector3(palm.X, 0f, palm.Z));
        var across = new Vector3(-outward.Z, 0f, outward.X);
        float sway = MathF.Sin(time * 0.9f + palm.Seed) * 0.07f;

        Vector3 TrunkPoint(float t) =>
            foot + new Vector3(0f, palm.Height * t, 0f) + outward * (palm.Lean * t * t) + across * (sway * t * t);

        var barkTint = new Color(214, 196, 176, 255);
        Vector3 prev = foot;
        for (int i = 1; i <= segments; i++)
        {
            float t = i / (float)segments;
            Vector3 next = TrunkPoint(t);
            float radius = MathUtil.Lerp(0.22f, 0.14f, t);
            float len = Vector3.Distance(prev, next);
            assets.DrawUnitCylinder(prev, next, radius, barkTint, 1f, len * 1.2f, assets.PalmBarkTex);
            prev = next;
        }

        Vector3 crown = prev;
        assets.DrawUnitSphere(crown, new Vector3(0.24f, 0.2f, 0.24f), Vector3.UnitY, 0f,
            new Color(118, 150, 70, 255), 1f, 1f, assets.PalmFoliageTex);

        for (int i = 0; i < fronds; i++)
        {
            float yaw = palm.Seed * 2.3f + i * (MathF.PI * 2f / fronds);
            // Alternate fronds hang lower; each one bobs on its own phase.
            float droop = 0.32f + (i % 2) * 0.22f + MathF.Sin(time * 1.6f + palm.Seed * 3f + i) * 0.04f;
            var tint = i % 3 == 0 ? new Color(190, 235, 170, 255) : new Color(225, 250, 205, 255);

            if (quality == GraphicsQuality.High)
            {
                // Two pieces, the outer one hanging further, give the frond its arch.
                Vector3 inner = FrondDirection(yaw, droop);
                DrawFrondPiece(assets, crown + inner * 0.72f, inner, 0.8f, 0.3f, tint);
                Vector3 outer = FrondDirection(yaw, droop + 0.5f);
                DrawFrondPiece(assets, crown + inner * 1.4f + outer * 0.6f, outer, 0.7f, 0.26f, tint);
            }
            else
            {
                Vector3 dir = FrondDirection(yaw, droop + 0.15f);
                DrawFrondPiece(assets, crown + dir * 1.1f, dir, 1.3f, 0.3f, tint);
            }
        }

        var coconut = new Color(120, 84, 48, 255);
        for (int i = 0; i < 3; i++)
        {
            float a = palm.Seed + i * (MathF.PI * 2f / 3f);
            var pos = crown + new Vector3(MathF.Cos(a) * 0.2f, -0.2f, MathF.Sin(a) * 0.2f);
            assets.DrawUnitSphere(pos, new Vector3(0.12f, 0.13f, 0.12f), Vector3.UnitY, 0f, coconut, 1f, 1f, assets.PalmBarkTex);
        }
    }

    private static Vector3 FrondDirection(float yaw, float droop) =>
        new(MathF.Cos(droop) * MathF.Cos(yaw), -MathF.Sin(droop), MathF.Cos(droop) * MathF.Sin(yaw));

    /// <summary>A flat ellipsoid whose long axis lies along dir and whose flat side faces up.</summary>
    private static void DrawFrondPiece(ProceduralAssets assets, Vector3 center, Vector3 dir, float halfLength, float halfWidth, Color tint)
    {
        ToAxisAngle(LookRotation(dir), out var axis, out float angleDeg);
        assets.DrawUnitSphere(center, new Vector3(halfWidth, 0.045f, halfLength), axis, angleDeg, tint, 2f, 1f);
    }

    /// <summary>A pole slightly tilted, a cone canopy and a small cap on top.</summary>
    private static void DrawUmbrella(ProceduralAssets assets, Umbrella umbrella)
    {
        Vector3 foot = Ground(umbrella.X, umbrella.Z) - new Vector3(0f, 0.25f, 0f);
        var tiltDir = new Vector3(MathF.Cos(umbrella.TiltYaw), 0f, MathF.Sin(umbrella.TiltYaw));
        Vector3 tiltAxis = Vector3.Normalize(Vector3.Cross(Vector3.UnitY, tiltDir));
        const float tiltDeg = 6f;
        Vector3 up = Vector3.Transform(Vector3.UnitY, Quaternion.CreateFromAxisAngle(tiltAxis, tiltDeg * MathF.PI / 180f));

        Vector3 top = foot + up * 2.75f;
        var metal = new Color(230, 236, 244, 255);
        assets.DrawUnitCylinder(foot, top, 0.035f, metal, 1f, 2f, assets.MetalBrushedTex);
        assets.DrawUnitCone(top - up * 0.5f, 1.3f, 0.55f, tiltAxis, tiltDeg, umbrella.Canopy);
        assets.DrawUnitSphere(top + up * 0.06f, new Vector3(0.06f, 0.06f, 0.06f), Vector3.UnitY, 0f, metal, 1f, 1f, assets.MetalBrushedTex);
    }

    /// <summary>Sun lounger of planks: a seat, a raised backrest and two trestles, 1.9 long along its local Z.</summary>
    private static void DrawLounger(ProceduralAssets assets, Vector3 origin, Quaternion rotation)
    {
        DrawTimberBox(assets, origin, rotation, Quaternion.Identity, new Vector3(0f, 0.34f, 0.25f), new Vector3(0.62f, 0.06f, 1.2f));
        DrawTimberBox(assets, origin, rotation, Quaternion.CreateFromAxisAngle(Vector3.UnitX, 0.65f),
            new Vector3(0f, 0.55f, -0.58f), new Vector3(0.62f, 0.06f, 0.7f));
        DrawTimberBox(assets, origin, rotation, Quaternion.Identity, new Vector3(0f, 0.16f, 0.7f), new Vector3(0.62f, 0.34f, 0.07f));
        DrawTimberBox(assets, origin, rotation, Quaternion.Identity, new Vector3(0f, 0.16f, -0.3f), new Vector3(0.62f, 0.34f, 0.07f));
    }

    /// <summary>Players' bench along the court side, 2.4 long, on three legs.</summary>
    private static void DrawBench(ProceduralAssets assets, Vector3 origin)
    {
        DrawTimberBox(assets, origin, Quaternion.Identity, Quaternion.Identity, new Vector3(0f, 0.46f, 0f), new Vector3(0.42f, 0.07f, 2.4f));
        for (int i = -1; i <= 1; i++)
            DrawTimberBox(assets, origin, Quaternion.Identity, Quaternion.Identity, new Vector3(0f, 0.2f, i * 1.05f), new Vector3(0.36f, 0.5f, 0.08f));
    }

    /// <summary>
    /// A deck of planks on posts from the +x side strip out over the shore, at a fixed height
    /// while the sand falls away under it into the water.
    /// </summary>
    private static void DrawBoardwalk(ProceduralAssets assets, GraphicsQuality quality)
    {
        const float startX = 12.6f, endX = 18.6f, centerZ = 11f, width = 1.5f, deckY = 0.5f;

        if (quality == GraphicsQuality.Low)
        {
            assets.DrawUnitCube(new Vector3((startX + endX) * 0.5f, deckY, centerZ), new Vector3(endX - startX, 0.06f, width),
                Vector3.UnitY, 0f, Timber, (endX - startX) / 1.5f, 1f, assets.TimberPlanksTex);
        }
        else
        {
            const float plank = 0.26f, gap = 0.04f;
            for (float x = startX + plank * 0.5f; x < endX; x += plank + gap)
            {
                assets.DrawUnitCube(new Vector3(x, deckY, centerZ), new Vector3(plank, 0.06f, width),
                    Vector3.UnitY, 0f, Timber, 0.2f, 1f, assets.TimberPlanksTex);
            }
        }

        // Two rails under the planks and posts every 1.5 down into the sand or the water.
        for (int side = -1; side <= 1; side += 2)
        {
            float z = centerZ + side * (width * 0.5f - 0.12f);
            assets.DrawUnitCube(new Vector3((startX + endX) * 0.5f, deckY - 0.08f, z), new Vector3(endX - startX, 0.1f, 0.1f),
                Vector3.UnitY, 0f, Timber, 4f, 1f, assets.TimberPlanksTex);
            for (float x = startX + 0.2f; x <= endX; x += 1.5f)
            {
                float bottom = MathF.Min(AeroMeshBuilder.SampleApronSandHeight(x, z), 0f) - 0.3f;
                assets.DrawUnitCylinder(new Vector3(x, bottom, z), new Vector3(x, deckY - 0.1f, z), 0.07f,
                    Timber, 1f, 1f, assets.TimberPlanksTex);
            }
        }
    }

    /// <summary>
    /// Draws a timber box at <paramref name="origin"/> turned by <paramref name="rotation"/>; the
    /// box's own turn <paramref name="local"/> applies first, about its centre.
    /// </summary>
    private static void DrawTimberBox(ProceduralAssets assets, Vector3 origin, Quaternion rotation, Quaternion local,
        Vector3 localCenter, Vector3 size)
    {
        Vector3 center = origin + Vector3.Transform(localCenter, rotation);
        ToAxisAngle(rotation * local, out var axis, out float angleDeg);
        assets.DrawUnitCube(center, size, axis, angleDeg, Timber, MathF.Max(1f, size.X / 0.6f), MathF.Max(1f, size.Z / 0.6f),
            assets.TimberPlanksTex);
    }

    /// <summary>
    /// The rotation that turns +Z onto dir while keeping +X level, so +Y stays on the upper side.
    /// </summary>
    private static Quaternion LookRotation(Vector3 dir)
    {
        Vector3 f = Vector3.Normalize(dir);
        Vector3 r = Vector3.Cross(Vector3.UnitY, f);
        // A straight up or down direction has no level side; any perpendicular will do.
        r = r.LengthSquared() < 1e-6f ? Vector3.UnitX : Vector3.Normalize(r);
        Vector3 u = Vector3.Cross(f, r);
        // System.Numerics matrices take row vectors, so each row is the image of one basis axis.
        var m = new Matrix4x4(
            r.X, r.Y, r.Z, 0f,
            u.X, u.Y, u.Z, 0f,
            f.X, f.Y, f.Z, 0f,
            0f, 0f, 0f, 1f);
        return Quaternion.CreateFromRotationMatrix(m);
    }

    /// <summary>Axis and angle in degrees for DrawModelEx; a turn of nearly nothing gives +Y and 0.</summary>
    private static void ToAxisAngle(Quaternion q, out Vector3 axis, out float angleDeg)
    {
        q = Quaternion.Normalize(q);
        // q and -q are the same turn; the positive-W one gives the shorter angle.
        if (q.W < 0f) q = -q;
        float s = MathF.Sqrt(MathF.Max(0f, 1f - q.W * q.W));
        if (s < 1e-5f)
        {
            axis = Vector3.UnitY;
            angleDeg = 0f;
            return;
        }
        axis = new Vector3(q.X, q.Y, q.Z) / s;
        angleDeg = 2f * MathF.Acos(MathUtil.Clamp(q.W, -1f, 1f)) * (180f / MathF.PI);
    }
}
