/*
 * Builds the procedural meshes and texture pixels for characters and the beach scene, all by
 * reshaping raylib-generated primitives on the CPU. Each mesh builder edits the vertex and normal
 * arrays in place and then pushes both arrays back to the GPU buffers (index 0 for positions, 2
 * for normals). The two sand meshes share their height functions with the public samplers. As a
 * result, the apron surface and its lighting come from the same formulas that callers can query.
 * The court mesh stays flat and only its normals carry the wave pattern.
 */
using System;
using System.Numerics;
using Raylib_cs;
using GallaVio.Core;

namespace GallaVio.Rendering.Characters;

public static unsafe class AeroMeshBuilder
{
    public static Mesh CreateBellTorsoMesh()
    {
        Mesh mesh = Raylib.GenMeshSphere(1f, 28, 28);
        int vertexCount = mesh.VertexCount;
        float* vertices = mesh.Vertices;
        float* normals = mesh.Normals;
        for (int i = 0; i < vertexCount; i++)
        {
            float x = vertices[i * 3 + 0];
            float y = vertices[i * 3 + 1];
            float z = vertices[i * 3 + 2];

            float h = MathUtil.Clamp(y * 0.5f + 0.5f, 0f, 1f);
            // The sphere's y in [-1, 1] is replaced rather than scaled: y = -1 maps to 0, y = 0 to
            // 0.1188 and y = 1 to 0.66, so the bottom pole sits at the origin and the upper half
            // is stretched.
            float scaleY = ((y < 0f ? -MathF.Pow(-y, 0.36f) * 0.18f : MathF.Pow(y, 0.86f) * 0.82f) + 0.18f) * 0.66f;

            // The radius blends from 0.4 at the base to 0.19 at the top; the remap starts at h =
            // 0.14 and saturates at h = 0.96, with smoothstep easing in between.
            float hs = MathUtil.Clamp((h - 0.14f) / 0.82f, 0f, 1f);
            float hsSmooth = hs * hs * (3f - 2f * hs);
            float scaleXZ = MathUtil.Lerp(0.4f, 0.19f, hsSmooth);

            vertices[i * 3 + 0] = x * scaleXZ;
            vertices[i * 3 + 1] = scaleY;
            vertices[i * 3 + 2] = z * scaleXZ;

            // These normals are shaped by hand rather than recomputed from the new surface; above
            // y = -0.38 they are tilted upward by the +0.34 bias.
            Vector3 normal = Vector3.Normalize(new Vector3(
                x * 1.15f,
                y < -0.38f ? y * 1.45f : y * 0.65f + 0.34f,
                z * 1.15f));
            normals[i * 3 + 0] = normal.X;
            normals[i * 3 + 1] = normal.Y;
            normals[i * 3 + 2] = normal.Z;
        }

        Raylib.UpdateMeshBuffer(mesh, 0, new ReadOnlySpan<float>(vertices, vertexCount * 3), 0);
        Raylib.UpdateMeshBuffer(mesh, 2, new ReadOnlySpan<float>(normals, vertexCount * 3), 0);
        return mesh;
    }

    public static Mesh CreateTeardropLimbMesh()
    {
        Mesh mesh = Raylib.GenMeshSphere(1f, 22, 22);
        int vertexCount = mesh.VertexCount;
        float* vertices = mesh.Vertices;
        float* normals = mesh.Normals;
        for (int i = 0; i < vertexCount; i++)
        {
            float x = vertices[i * 3 + 0];
            float y = vertices[i * 3 + 1];
            float z = vertices[i * 3 + 2];

            float r = MathUtil.Clamp(y * 0.5f + 0.5f, 0f, 1f);
            float rs = r * r * (3f - 2f * r);
            float scaleXZ = MathUtil.Lerp(0.65f, 1.22f, rs);

            vertices[i * 3 + 0] = x * scaleXZ;
            // The height becomes r in [0, 1], so the limb hangs from 0 up to 1, with radius 0.65
            // at the bottom and 1.22 at the top.
            vertices[i * 3 + 1] = r;
            vertices[i * 3 + 2] = z * scaleXZ;

            Vector3 normal = Vector3.Normalize(new Vector3(x, y * 0.58f - 0.16f, z));
            normals[i * 3 + 0] = normal.X;
            normals[i * 3 + 1] = normal.Y;
            normals[i * 3 + 2] = normal.Z;
        }

        Raylib.UpdateMeshBuffer(mesh, 0, new ReadOnlySpan<float>(vertices, vertexCount * 3), 0);
        Raylib.UpdateMeshBuffer(mesh, 2, new ReadOnlySpan<float>(normals, vertexCount * 3), 0);
        return mesh;
    }

    /// <summary>
    /// Writes w*h RGBA pixels, so buf must hold at least w*h*4 bytes; alpha is always 255.
    /// </summary>
    public static void FillWaterBallPixels(byte* buf, int w, int h)
    {
        for (int j = 0; j < h; j++)
        {
            // This is the absolute latitude in radians: 0 on the middle row and π/2 on the first
            // row.
            float equ = MathF.Abs((j / (float)h - 0.5f) * MathF.PI);
            for (int i = 0; i < w; i++)
            {
                float along = i / (float)w;
                // The cap test comes first, so on the cap side of the 1.24 boundary the cap colour
                // wins over the seam.
                bool polarCap = equ > 1.24f;
                bool capSeam = MathF.Abs(equ - 1.24f) < 0.028f;
                // Six equal longitude bands: for example, along = 0.55 gives u = 3.3, seg 3 and
                // localT ≈ 0.3.
                float u = along * 6f % 6f;
                int seg = (int)u % 6;
                float localT = u - MathF.Floor(u);
                float groove = MathF.Min(localT, 1f - localT);
                bool stripe = !polarCap && groove < 0.022f;
                // The shading peaks at 1.02 mid-band, which can push 255 to 260; the clamp below
                // keeps every channel in range.
                float shade = 0.88f + 0.14f * MathF.Sin(localT * MathF.PI);
                float r;
                float g;
                float b;
                if (polarCap)
                {
                    r = 250;
                    g = 253;
                    b = 255;
                }
                else if (capSeam || stripe)
                {
                    r = 215;
                    g = 240;
                    b = 252;
                }
                else
                {
                    (r, g, b) = seg switch
                    {
                        0 => (248f, 252f, 255f),
                        1 => (24f, 192f, 255f),
                        2 => (92f, 232f, 76f),
                        3 => (248f, 252f, 255f),
                        4 => (255f, 206f, 38f),
                        _ => (28f, 128f, 248f),
                    };
                    r *= shade;
                    g *= shade;
                    b *= shade;
                }

                int idx = (j * w + i) * 4;
                buf[idx] = (byte)MathUtil.Clamp(r, 0f, 255f);
                buf[idx + 1] = (byte)MathUtil.Clamp(g, 0f, 255f);
                buf[idx + 2] = (byte)MathUtil.Clamp(b, 0f, 255f);
                buf[idx + 3] = 255;
            }
        }
    }

    public static Mesh CreateBeachCourtSandMesh()
    {
        float planeW = 9f;
        float planeD = 18f;
        Mesh mesh = Raylib.GenMeshPlane(planeW, planeD, 36, 72);
        int n = mesh.VertexCount;
        float* verts = mesh.Vertices;
        float* norms = mesh.Normals;
        for (int k = 0; k < n; k++)
        {
            float worldX = verts[k * 3 + 0];
            float worldZ = verts[k * 3 + 2];
            // Vertex heights stay flat, and the ripple appears only through the normals computed
            // below.
            verts[k * 3 + 1] = 0.002f;

            // Forward differences with a 0.08 step give the slope, which is exaggerated ×1.45
            // before normalising.
            float h0 = SampleCourtSandWaveProfile(worldX, worldZ);
            float h1 = SampleCourtSandWaveProfile(worldX + 0.08f, worldZ);
            float h2 = SampleCourtSandWaveProfile(worldX, worldZ + 0.08f);
            Vector3 normal = Vector3.Normalize(new Vector3(
                -(h1 - h0) / 0.08f * 1.45f,
                1f,
                -(h2 - h0) / 0.08f * 1.45f));
            norms[k * 3 + 0] = normal.X;
            norms[k * 3 + 1] = normal.Y;
            norms[k * 3 + 2] = normal.Z;
        }

        Raylib.UpdateMeshBuffer(mesh, 0, new ReadOnlySpan<float>(verts, n * 3), 0);
        Raylib.UpdateMeshBuffer(mesh, 2, new ReadOnlySpan<float>(norms, n * 3), 0);
        return mesh;
    }

    public static Mesh CreateBeachDunesApronMesh()
    {
        Mesh mesh = Raylib.GenMeshPlane(56f, 62f, 96, 96);
        int n = mesh.VertexCount;
        float* verts = mesh.Vertices;
        float* norms = mesh.Normals;
        for (int k = 0; k < n; k++)
        {
            float worldX = verts[k * 3 + 0];
            float worldZ = verts[k * 3 + 2];
            // Unlike the court, the apron is actually displaced; the normal uses a 0.14 step and a
            // ×1.35 exaggeration.
            float h0 = SampleApronSandHeight(worldX, worldZ);
            float h1 = SampleApronSandHeight(worldX + 0.14f, worldZ);
            float h2 = SampleApronSandHeight(worldX, worldZ + 0.14f);
            verts[k * 3 + 1] = h0;
            Vector3 normal = Vector3.Normalize(new Vector3(
                -(h1 - h0) / 0.14f * 1.35f,
                1f,
                -(h2 - h0) / 0.14f * 1.35f));
            norms[k * 3 + 0] = normal.X;
            norms[k * 3 + 1] = normal.Y;
            norms[k * 3 + 2] = normal.Z;
        }

        Raylib.UpdateMeshBuffer(mesh, 0, new ReadOnlySpan<float>(verts, n * 3), 0);
        Raylib.UpdateMeshBuffer(mesh, 2, new ReadOnlySpan<float>(norms, n * 3), 0);
        return mesh;
    }

    /// <summary>
    /// The wave profile peaks at about ±0.031, so the returned height stays within roughly 0.002 ±
    /// 0.0016.
    /// </summary>
    public static float SampleCourtSandHeight(float x, float z) => 0.002f + SampleCourtSandWaveProfile(x, z) * 0.05f;

    private static float SampleCourtSandWaveProfile(float x, float z)
    {
        float w0 = MathF.Sin(x * 1.25f + z * 0.8f) * 0.015f;
        float w1 = MathF.Cos(x * 2.2f - z * 1.45f) * 0.01f;
        float w2 = MathF.Sin(x * 3.8f + MathF.Cos(z * 2.5f) * 1.4f) * 0.006f;
        return w0 + w1 + w2;
    }

    public static float SampleApronSandHeight(float wx, float wz)
    {
        // These half extents match the 9 × 18 court plane. The 0.65 margin and the 2.2 ramp mean
        // the relief starts at |z| = 9.65 and reaches full strength at |z| = 11.85 (for x = 0).
        float halfX = 4.5f;
        float halfZ = 9f;
        float dx = MathF.Max(0f, MathF.Abs(wx) - (halfX + 0.65f));
        float dz = MathF.Max(0f, MathF.Abs(wz) - (halfZ + 0.65f));
        float near01 = MathUtil.Clamp(MathF.Sqrt(dx * dx + dz * dz) / 2.2f, 0f, 1f);
        near01 = near01 * near01 * (3f - 2f * near01);

        float angle = MathF.Atan2(wz, wx);
        // The angle-dependent wobble (±0.075) keeps the shoreline ellipse from looking perfectly
        // regular.
        float organicRadius = 1f + MathF.Sin(angle * 3f + 0.5f) * 0.045f + MathF.Cos(angle * 5f - 0.8f) * 0.03f;
        float oval = (wx / (21f * organicRadius)) * (wx / (21f * organicRadius)) + (wz / (23.5f * organicRadius)) * (wz / (23.5f * organicRadius));
        // Inside 0.8 of the 21 × 23.5 ellipse the terrain is dry land; beyond 1.14 it is fully
        // submerged, with a smoothstep between.
        float farWater = MathUtil.Clamp((MathF.Sqrt(oval) - 0.8f) / 0.34f, 0f, 1f);
        farWater = farWater * farWater * (3f - 2f * farWater);
        float dry = near01 * (1f - farWater);

        float dune = (MathF.Sin(wx * 0.36f + 0.7f) * MathF.Cos(wz * 0.32f - 0.4f) * 0.5f + 0.5f) * 0.22f;
        float ridges = (MathF.Sin(wx * 0.78f - wz * 0.62f) * 0.5f + 0.5f) * 0.1f;
        float wind = MathF.Sin(wx * 1.95f + MathF.Sin(wz * 1.3f)) * 0.016f;
        // A Gaussian trough centred at z = -13.4 cuts the dune relief to 18% there; the rest of
        // the apron keeps close to full relief.
        float waterPull = 1f - MathF.Exp(-(wz + 13.4f) * (wz + 13.4f) / 1.8f) * 0.82f;
        float dryHeight = -0.004f + (0.035f + (dune + ridges + wind) * waterPull) * dry;
        float submergeHeight = -0.42f;
        // Right at the court edge (dry = 0) the height is -0.004; far out it sinks to -0.42.
        return MathUtil.Lerp(dryHeight, submergeHeight, farWater);
    }
}
