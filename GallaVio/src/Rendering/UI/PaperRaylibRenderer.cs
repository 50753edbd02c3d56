/*
 * Draws a UI canvas's triangles through Raylib's low-level rlgl layer with one custom shader that
 * handles SDF text, gradient and box brushes, texture brushes, rotated scissor masks and a frosted
 * backdrop blur. Textures are made by CreateTexture or WrapExternalTexture, filled by
 * SetTextureData and handed back as opaque objects that draw calls carry. RenderCalls flushes
 * Raylib's pending batch, uploads the whole canvas geometry once through EnsureAndUploadBuffers,
 * then walks the draw calls in order, setting per-call uniforms and drawing consecutive slices of
 * the index buffer. Afterwards it resets texture, shader, blend and culling state, and Dispose
 * frees owned textures, buffers, the VAO and the shader.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Alvavel.Quill;
using Alvavel.Vector;
using Rl = Raylib_cs.Raylib;
using Color = Raylib_cs.Color;
using DrawCall = Alvavel.Quill.DrawCall;
using Raylib_cs;

namespace GallaVio.Rendering.UI;

/// <summary>
/// Pairs a Raylib texture with its pixel size; OwnsTexture decides whether Dispose may unload it,
/// and only instances made by CreateTexture are tracked for disposal.
/// </summary>
internal sealed class PaperGpuTexture
{
    public Texture2D Texture;
    public int Width;
    public int Height;
    public readonly bool OwnsTexture;

    public PaperGpuTexture(Texture2D texture, int width, int height, bool ownsTexture)
    {
        Texture = texture;
        Width = width;
        Height = height;
        OwnsTexture = ownsTexture;
    }
}

public sealed class PaperRaylibRenderer : ICanvasRenderer, IDisposable
{
    /// <summary>
    /// OpenGL type enums (GL_FLOAT and GL_UNSIGNED_BYTE) passed to SetVertexAttribute for the
    /// position/UV floats and the byte color.
    /// </summary>
    private const int GlFloat = 5126;
    private const int GlUnsignedByte = 5121;

    private readonly Shader _shader;
    /// <summary>
    /// Uniform locations are looked up once in the constructor and reused on every RenderCalls.
    /// </summary>
    private readonly int _locScreenSize;
    private readonly int _locSdfRange;
    private readonly int _locFontAtlas;
    private readonly int _locBrushTex;
    private readonly int _locBackdropTex;
    private readonly int _locHasFontAtlas;
    private readonly int _locHasBrushTex;
    private readonly int _locHasBackdropTex;
    private readonly int _locBrushType;
    private readonly int _locBrushColor1;
    private readonly int _locBrushColor2;
    private readonly int _locBrushPoint1;
    private readonly int _locBrushPoint2;
    private readonly int _locCornerRadii;
    private readonly int _locFeather;
    private readonly int _locBackdropBlur;
    private readonly int _locBrushMat;
    private readonly int _locBrushPos;
    private readonly int _locTexMat;
    private readonly int _locTexPos;
    private readonly int _locScissorMat;
    private readonly int _locScissorPos;
    private readonly int _locScissorExt;

    /// <summary>
    /// The VAO is created in the constructor; VBO and EBO stay 0 until the first upload, and the
    /// capacity fields record their allocated byte sizes so they are only reallocated when a frame
    /// outgrows them.
    /// </summary>
    private uint _vao;
    private uint _vbo;
    private uint _ebo;
    private int _vboCapacityBytes;
    private int _eboCapacityBytes;

    /// <summary>
    /// Maps pixel positions to clip space and flips Y so pixel (0,0) is the top-left; with an
    /// 800x600 screen, aPos (0,0) gives ndc (-1,-1) and gl_Position (-1,1). The max with 1.0 avoids
    /// dividing by a zero size.
    /// </summary>
    const string VertexShaderSource = @"#version 330

layout(location = 0) in vec2 aPos;
layout(location = 1) in vec2 aUV;
layout(location = 2) in vec4 aColor;

uniform vec2 uScreenSize;

out vec2 vPos;
out vec2 vUV;
out vec4 vColor;

void main()
{
    vPos = aPos;
    vUV = aUV;
    vColor = aColor;
    vec2 ndc = (aPos / max(uScreenSize, vec2(1.0))) * 2.0 - 1.0;
    gl_Position = vec4(ndc.x, -ndc.y, 0.0, 1.0);
}";

    /// <summary>
    /// Per fragment: a negative scissor extent disables clipping, else coverage fades over one
    /// pixel at the rotated rectangle edge; UVs at or above 2 mark glyphs, shaded from the
    /// single-channel SDF atlas; other geometry takes the brush color, optionally times a
    /// premultiplied texture, optionally blended over a 13-tap golden-angle blur of the backdrop,
    /// and is scaled by edge antialiasing from vUV.x. Radial brushes read Point2 as inner and outer
    /// radius; box brushes map the rounded-rectangle distance through the feather width.
    /// </summary>
    const string FragmentShaderSource = @"#version 330

in vec2 vPos;
in vec2 vUV;
in vec4 vColor;

uniform vec2 uScreenSize;
uniform float uSdfRange;

uniform sampler2D uFontAtlas;
uniform sampler2D uBrushTex;
uniform sampler2D uBackdropTex;

uniform int uHasFontAtlas;
uniform int uHasBrushTex;
uniform int uHasBackdropTex;

uniform int uBrushType; // 0 = None, 1 = Linear, 2 = Radial, 3 = Box
uniform vec4 uBrushColor1;
uniform vec4 uBrushColor2;
uniform vec2 uBrushPoint1;
uniform vec2 uBrushPoint2;
uniform float uCornerRadii;
uniform float uFeather;
uniform float uBackdropBlur;

uniform vec4 uBrushMat;
uniform vec2 uBrushPos;
uniform vec4 uTexMat;
uniform vec2 uTexPos;

uniform vec4 uScissorMat;
uniform vec2 uScissorPos;
uniform vec2 uScissorExt;

out vec4 finalColor;

float computeScissorMask(vec2 p)
{
    if (uScissorExt.x < 0.0 || uScissorExt.y < 0.0) return 1.0;
    vec2 sc = vec2(dot(uScissorMat.xy, p), dot(uScissorMat.zw, p)) + uScissorPos;
    vec2 scd = uScissorExt - abs(sc);
    return clamp(scd.x, 0.0, 1.0) * clamp(scd.y, 0.0, 1.0);
}

float sdRoundRect(vec2 pt, vec2 ext, float rad)
{
    vec2 ext2 = ext - vec2(rad);
    vec2 d = abs(pt) - ext2;
    return min(max(d.x, d.y), 0.0) + length(max(d, 0.0)) - rad;
}

vec4 evaluateBrush(vec2 pos)
{
    if (uBrushType == 0)
        return vColor;

    vec2 pt = vec2(dot(uBrushMat.xy, pos), dot(uBrushMat.zw, pos)) + uBrushPos;

    if (uBrushType == 1)
    {
        vec2 d = uBrushPoint2 - uBrushPoint1;
        float lenSq = max(dot(d, d), 1e-6);
        float t = clamp(dot(pt - uBrushPoint1, d) / lenSq, 0.0, 1.0);
        return mix(uBrushColor1, uBrushColor2, t) * vColor;
    }
    if (uBrushType == 2)
    {
        float dist = length(pt - uBrushPoint1);
        float denom = max(uBrushPoint2.y - uBrushPoint2.x, 1e-4);
        float t = clamp((dist - uBrushPoint2.x) / denom, 0.0, 1.0);
        return mix(uBrushColor1, uBrushColor2, t) * vColor;
    }
    // BrushType.Box (rounded box shadow & box gradient)
    vec2 q = pt - uBrushPoint1;
    float d = clamp((sdRoundRect(q, uBrushPoint2, uCornerRadii) + uFeather * 0.5) / max(uFeather, 1e-4), 0.0, 1.0);
    return mix(uBrushColor1, uBrushColor2, d) * vColor;
}

vec3 sampleFrostedBackdrop(vec2 screenUv, float radiusPx)
{
    vec2 texel = 1.0 / max(uScreenSize, vec2(1.0));
    vec3 acc = texture(uBackdropTex, screenUv).rgb;
    const float golden = 2.39996323;
    const int TAPS = 12;
    for (int i = 1; i <= TAPS; i++)
    {
        float fi = float(i);
        float r = sqrt(fi / float(TAPS)) * radiusPx;
        float ang = fi * golden;
        vec2 ofs = vec2(cos(ang), sin(ang)) * r * texel;
        acc += texture(uBackdropTex, clamp(screenUv + ofs, vec2(0.002), vec2(0.998))).rgb;
    }
    return acc / float(TAPS + 1);
}

void main()
{
    float scissor = computeScissorMask(vPos);
    if (scissor <= 0.001) discard;

    // Text glyphs encode font atlas UVs offset by (+2, +2)
    if (vUV.x >= 2.0 && vUV.y >= 2.0 && uHasFontAtlas == 1)
    {
        vec2 atlasUv = vUV - vec2(2.0);
        vec2 texSize = vec2(textureSize(uFontAtlas, 0));
        vec2 unitRange = vec2(uSdfRange) / max(texSize, vec2(1.0));
        vec2 screenTexSize = vec2(1.0) / max(fwidth(atlasUv), vec2(1e-6));
        float screenPxRange = max(0.5 * dot(unitRange, screenTexSize), 1.0);

        float dist = texture(uFontAtlas, atlasUv).r;
        float screenPxDist = screenPxRange * (dist - 0.5);
        float alpha = clamp(screenPxDist + 0.5, 0.0, 1.0);
        finalColor = vColor * (alpha * scissor);
        return;
    }

    float edgeAA = clamp(vUV.x, 0.0, 1.0);
    vec4 col = evaluateBrush(vPos);

    if (uHasBrushTex == 1)
    {
        vec2 texUv = vec2(dot(uTexMat.xy, vPos), dot(uTexMat.zw, vPos)) + uTexPos;
        vec4 texelCol = texture(uBrushTex, texUv);
        texelCol.rgb *= texelCol.a;
        col *= texelCol;
    }

    if (uBackdropBlur > 0.25 && uHasBackdropTex == 1)
    {
        vec2 screenUv = gl_FragCoord.xy / max(uScreenSize, vec2(1.0));
        vec3 frosted = sampleFrostedBackdrop(screenUv, uBackdropBlur);
        vec3 glassRgb = frosted * 0.88 * (1.0 - col.a) + col.rgb;
        finalColor = vec4(glassRgb, 1.0) * (edgeAA * scissor);
        return;
    }

    finalColor = col * (edgeAA * scissor);
}";

    /// <summary>
    /// Distance range of the font atlas in atlas texels; the shader scales it by on-screen texel
    /// density, never below one pixel, to get sharp glyph edges at any size.
    /// </summary>
    public float SdfDistanceRange { get; set; } = 4.0f;
    /// <summary>
    /// Optional scene texture sampled for frosted-glass brushes; it is bound only when non-null
    /// with a nonzero Id.
    /// </summary>
    private Texture2D? _backdropSceneTexture;
    private readonly List<PaperGpuTexture> _ownedTextures = new();
    /// <summary>
    /// Reused buffer for indices narrowed to 16 bits; it grows to the larger of the needed count
    /// and double its size, and never shrinks.
    /// </summary>
    private ushort[] _shortIndices = new ushort[8192];
    /// <summary>
    /// Reused buffer for expanding single-channel uploads to RGBA; it only grows.
    /// </summary>
    private byte[] _rgbaScratch = Array.Empty<byte>();

    /// <summary>
    /// Takes effect on the next RenderCalls; passing null turns the frosted backdrop off.
    /// </summary>
    public void SetBackdropTexture(Texture2D? sceneTexture)
        => _backdropSceneTexture = sceneTexture;

    /// <summary>
    /// Compiles the shader and creates a VAO, so it needs a live Raylib GL context, meaning the
    /// window must already be initialised.
    /// </summary>
    public PaperRaylibRenderer()
    {
        _shader = Rl.LoadShaderFromMemory(VertexShaderSource, FragmentShaderSource);

        _locScreenSize = Rl.GetShaderLocation(_shader, "uScreenSize");
        _locSdfRange = Rl.GetShaderLocation(_shader, "uSdfRange");
        _locFontAtlas = Rl.GetShaderLocation(_shader, "uFontAtlas");
        _locBrushTex = Rl.GetShaderLocation(_shader, "uBrushTex");
        _locBackdropTex = Rl.GetShaderLocation(_shader, "uBackdropTex");
        _locHasFontAtlas = Rl.GetShaderLocation(_shader, "uHasFontAtlas");
        _locHasBrushTex = Rl.GetShaderLocation(_shader, "uHasBrushTex");
        _locHasBackdropTex = Rl.GetShaderLocation(_shader, "uHasBackdropTex");
        _locBrushType = Rl.GetShaderLocation(_shader, "uBrushType");
        _locBrushColor1 = Rl.GetShaderLocation(_shader, "uBrushColor1");
        _locBrushColor2 = Rl.GetShaderLocation(_shader, "uBrushColor2");
        _locBrushPoint1 = Rl.GetShaderLocation(_shader, "uBrushPoint1");
        _locBrushPoint2 = Rl.GetShaderLocation(_shader, "uBrushPoint2");
        _locCornerRadii = Rl.GetShaderLocation(_shader, "uCornerRadii");
        _locFeather = Rl.GetShaderLocation(_shader, "uFeather");
        _locBackdropBlur = Rl.GetShaderLocation(_shader, "uBackdropBlur");
        _locBrushMat = Rl.GetShaderLocation(_shader, "uBrushMat");
        _locBrushPos = Rl.GetShaderLocation(_shader, "uBrushPos");
        _locTexMat = Rl.GetShaderLocation(_shader, "uTexMat");
        _locTexPos = Rl.GetShaderLocation(_shader, "uTexPos");
        _locScissorMat = Rl.GetShaderLocation(_shader, "uScissorMat");
        _locScissorPos = Rl.GetShaderLocation(_shader, "uScissorPos");
        _locScissorExt = Rl.GetShaderLocation(_shader, "uScissorExt");

        // Only the VAO is created here; vertex and index buffers are allocated lazily on the first
        // upload, once their sizes are known.
        _vao = Rlgl.LoadVertexArray();
    }

    /// <summary>
    /// Sizes are clamped to at least 1, so a 0x0 request yields a 1x1 texture; it starts as
    /// transparent black RGBA8, the CPU image is freed once uploaded, and the result is tracked so
    /// Dispose unloads it.
    /// </summary>
    public object CreateTexture(uint width, uint height)
    {
        int w = Math.Max(1, (int)width);
        int h = Math.Max(1, (int)height);

        Image img = Rl.GenImageColor(w, h, new Color(0, 0, 0, 0));
        Texture2D tex = Rl.LoadTextureFromImage(img);
        Rl.UnloadImage(img);
        Rl.SetTextureFilter(tex, TextureFilter.Bilinear);
        Rl.SetTextureWrap(tex, TextureWrap.Clamp);

        var gpu = new PaperGpuTexture(tex, w, h, ownsTexture: true);
        _ownedTextures.Add(gpu);
        return gpu;
    }

    /// <summary>
    /// The wrapper is not added to the owned list and is marked not owning, so Dispose leaves the
    /// external texture alone.
    /// </summary>
    public object WrapExternalTexture(Texture2D texture)
    {
        return new PaperGpuTexture(texture, texture.Width, texture.Height, ownsTexture: false);
    }

    /// <summary>
    /// Anything that is not a PaperGpuTexture reports a 1x1 size rather than failing.
    /// </summary>
    public Int2 GetTextureSize(object texture)
    {
        if (texture is PaperGpuTexture gpu)
            return new Int2(gpu.Width, gpu.Height);
        return new Int2(1, 1);
    }

    /// <summary>
    /// The data length picks the format: for a 10x2 region, 80 or more bytes upload as RGBA, 20 to
    /// 79 bytes are single channel, and fewer than 20 are ignored. An unknown texture object or an
    /// empty region also does nothing.
    /// </summary>
    public unsafe void SetTextureData(object texture, IntRect bounds, byte[] data)
    {
        if (texture is not PaperGpuTexture gpu)
            return;

        int w = bounds.Size.X;
        int h = bounds.Size.Y;
        if (w <= 0 || h <= 0)
            return;

        int expectedPixels = w * h;
        Rectangle rect = new(bounds.Min.X, bounds.Min.Y, w, h);

        // RGBA data is uploaded as is; single-channel data is expanded to RGBA for Raylib.
        if (data.Length >= expectedPixels * 4)
        {
            fixed (byte* pData = data)
            {
                Rl.UpdateTextureRec(gpu.Texture, rect, pData);
            }
            return;
        }

        if (data.Length >= expectedPixels)
        {
            int rgbaBytes = expectedPixels * 4;
            if (_rgbaScratch.Length < rgbaBytes)
                _rgbaScratch = new byte[rgbaBytes];

            for (int i = 0; i < expectedPixels; i++)
            {
                // Each value is copied into all four channels, so the shader's .r read sees it and
                // alpha equals it, which keeps the texel premultiplied.
                byte v = data[i];
                int o = i * 4;
                _rgbaScratch[o] = v;
                _rgbaScratch[o + 1] = v;
                _rgbaScratch[o + 2] = v;
                _rgbaScratch[o + 3] = v;
            }

            fixed (byte* pScratch = _rgbaScratch)
            {
                Rl.UpdateTextureRec(gpu.Texture, rect, pScratch);
            }
        }
    }

    /// <summary>
    /// Draws the canvas's whole vertex and index buffers; each draw call consumes the next
    /// ElementCount indices in list order, so the calls' counts must follow the index buffer's
    /// layout. Empty geometry or no calls returns before any GL state is touched.
    /// </summary>
    public unsafe void RenderCalls(Alvavel.Quill.Canvas canvas, IReadOnlyList<DrawCall> drawCalls)
    {
        int vertCount = canvas.VertexCount;
        int idxCount = canvas.IndexCount;
        if (vertCount <= 0 || idxCount <= 0 || drawCalls.Count == 0)
            return;

        // Flush Raylib's immediate batch before drawing with our shader.
        Raylib_cs.Rlgl.DrawRenderBatchActive();

        // Geometry for every call is uploaded once before the loop; calls differ only in uniforms
        // and index range.
        EnsureAndUploadBuffers(canvas.VertexBuffer, vertCount, canvas.IndexBuffer, idxCount);

        // Screen size is in framebuffer pixels: an 800-wide canvas at scale 2 gives 1600, matching
        // the scaled vertex positions the shader divides by.
        float canvasW = Math.Max(1f, canvas.Width * canvas.FramebufferScale);
        float canvasH = Math.Max(1f, canvas.Height * canvas.FramebufferScale);
        // The scale is floored at 0.01 before being passed to the brush, texture and scissor
        // transform getters.
        float scale = Math.Max(0.01f, canvas.FramebufferScale);
        Vector2 screenSize = new Vector2(canvasW, canvasH);

        Raylib_cs.Rlgl.DisableDepthTest();
        Raylib_cs.Rlgl.DisableDepthMask();
        Raylib_cs.Rlgl.DisableBackfaceCulling();

        // Depth and culling are turned off because UI triangles are flat and may wind either way.
        // The end of this method restores Raylib's 2D defaults: culling and depth writes on, depth
        // test off.
        Raylib_cs.Rlgl.EnableColorBlend();
        // Premultiplied blending matches the shader output and ToVec4's premultiplied colors;
        // straight alpha blending would darken edges.
        Raylib_cs.Rlgl.SetBlendMode(Raylib_cs.BlendMode.AlphaPremultiply);

        // The shader must be enabled before the SetUniform calls below, since those write to the
        // currently bound program.
        Raylib_cs.Rlgl.EnableShader(_shader.Id);

        Rl.SetShaderValue(_shader, _locScreenSize, screenSize, ShaderUniformDataType.Vec2);
        Rl.SetShaderValue(_shader, _locSdfRange, SdfDistanceRange, ShaderUniformDataType.Float);

        // hasBackdrop is false for null or an Id of 0, and the shader then skips the blur branch.
        bool hasBackdrop = _backdropSceneTexture is { Id: > 0 };
        Rl.SetShaderValue(_shader, _locHasBackdropTex, hasBackdrop ? 1 : 0, ShaderUniformDataType.Int);
        if (hasBackdrop && _backdropSceneTexture is Texture2D backdropTex)
        {
            // Texture units are fixed: 0 for the font atlas, 1 for the brush texture, 2 for the
            // backdrop.
            Raylib_cs.Rlgl.ActiveTextureSlot(2);
            Raylib_cs.Rlgl.EnableTexture(backdropTex.Id);
            int slot = 2;
            Raylib_cs.Rlgl.SetUniform(_locBackdropTex, &slot, (int)Raylib_cs.ShaderUniformDataType.Int, 1);
        }

        // Bind our interleaved vertex layout as a dynamic VAO.
        Raylib_cs.Rlgl.EnableVertexArray(_vao);

        // Transform outputs are filled by ref on each call and reused across iterations.
        Float4 brushMat = default;
        Float2 brushPos = default;
        Float4 texMat = default;
        Float2 texPos = default;
        Float4 scissorMat = default;
        Float2 scissorPos = default, scissorExt = default;

        // Counts indices already drawn; the element draw uses 16-bit indices, so an offset of n
        // starts 2n bytes into the index buffer.
        int runningOffset = 0;
        for (int i = 0; i < drawCalls.Count; i++)
        {
            var draw = drawCalls[i];
            // A call with no elements draws nothing and leaves the running offset unchanged.
            if (draw.ElementCount <= 0)
                continue;

            // Font atlas (single channel)
            if (draw.FontAtlas is PaperGpuTexture fontGpu && fontGpu.Texture.Id > 0)
            {
                // The has-atlas flag is set on every call so a previous call's atlas does not make
                // plain geometry go down the glyph path.
                Raylib_cs.Rlgl.ActiveTextureSlot(0);
                Raylib_cs.Rlgl.EnableTexture(fontGpu.Texture.Id);
                int slot0 = 0;
                Raylib_cs.Rlgl.SetUniform(_locFontAtlas, &slot0, (int)Raylib_cs.ShaderUniformDataType.Int, 1);
                Rl.SetShaderValue(_shader, _locHasFontAtlas, 1, ShaderUniformDataType.Int);
            }
            else
            {
                Rl.SetShaderValue(_shader, _locHasFontAtlas, 0, ShaderUniformDataType.Int);
            }

            // Texture brush (RGBA)
            if (draw.Texture is PaperGpuTexture brushGpu && brushGpu.Texture.Id > 0)
            {
                Raylib_cs.Rlgl.ActiveTextureSlot(1);
                Raylib_cs.Rlgl.EnableTexture(brushGpu.Texture.Id);
                int slot1 = 1;
                Raylib_cs.Rlgl.SetUniform(_locBrushTex, &slot1, (int)Raylib_cs.ShaderUniformDataType.Int, 1);
                Rl.SetShaderValue(_shader, _locHasBrushTex, 1, ShaderUniformDataType.Int);
            }
            else
            {
                Rl.SetShaderValue(_shader, _locHasBrushTex, 0, ShaderUniformDataType.Int);
            }

            // Brush params
            Brush brush = draw.Brush;
            // The enum's integer value must match the shader numbering: 0 none, 1 linear, 2
            // radial, 3 box.
            Rl.SetShaderValue(_shader, _locBrushType, (int)brush.Type, ShaderUniformDataType.Int);
            // Colors are converted to premultiplied floats to match the blend mode.
            Rl.SetShaderValue(_shader, _locBrushColor1, ToVec4(brush.Color1), ShaderUniformDataType.Vec4);
            Rl.SetShaderValue(_shader, _locBrushColor2, ToVec4(brush.Color2), ShaderUniformDataType.Vec4);
            Rl.SetShaderValue(_shader, _locBrushPoint1, new Vector2((float)brush.Point1.X, (float)brush.Point1.Y), ShaderUniformDataType.Vec2);
            Rl.SetShaderValue(_shader, _locBrushPoint2, new Vector2((float)brush.Point2.X, (float)brush.Point2.Y), ShaderUniformDataType.Vec2);
            Rl.SetShaderValue(_shader, _locCornerRadii, brush.CornerRadii, ShaderUniformDataType.Float);
            Rl.SetShaderValue(_shader, _locFeather, brush.Feather, ShaderUniformDataType.Float);
            Rl.SetShaderValue(_shader, _locBackdropBlur, brush.BackdropBlur, ShaderUniformDataType.Float);

            // Matrix/context uniforms
            draw.GetBrushTransform(scale, ref brushMat, ref brushPos);
            // The transform's 2x2 matrix is packed as a Vec4 whose xy and zw halves are the rows
            // the shader dots with the pixel position before adding the offset.
            Rl.SetShaderValue(_shader, _locBrushMat, new Vector4(brushMat.X, brushMat.Y, brushMat.Z, brushMat.W), ShaderUniformDataType.Vec4);
            Rl.SetShaderValue(_shader, _locBrushPos, new Vector2(brushPos.X, brushPos.Y), ShaderUniformDataType.Vec2);

            draw.GetTextureTransform(scale, ref texMat, ref texPos);
            Rl.SetShaderValue(_shader, _locTexMat, new Vector4(texMat.X, texMat.Y, texMat.Z, texMat.W), ShaderUniformDataType.Vec4);
            Rl.SetShaderValue(_shader, _locTexPos, new Vector2(texPos.X, texPos.Y), ShaderUniformDataType.Vec2);

            // The scissor arrives in the same matrix, offset and extent form; the shader treats a
            // negative extent as no clipping.
            draw.GetScissor(scale, ref scissorMat, ref scissorPos, ref scissorExt);
            Rl.SetShaderValue(_shader, _locScissorMat, new Vector4(scissorMat.X, scissorMat.Y, scissorMat.Z, scissorMat.W), ShaderUniformDataType.Vec4);
            Rl.SetShaderValue(_shader, _locScissorPos, new Vector2(scissorPos.X, scissorPos.Y), ShaderUniformDataType.Vec2);
            Rl.SetShaderValue(_shader, _locScissorExt, new Vector2(scissorExt.X, scissorExt.Y), ShaderUniformDataType.Vec2);

            // Draws this call's slice of the shared index buffer starting at the running offset.
            Raylib_cs.Rlgl.DrawVertexArrayElements(runningOffset, draw.ElementCount, null);
            runningOffset += draw.ElementCount;
        }

        Raylib_cs.Rlgl.DisableVertexArray();

        // Reset bindings for Raylib's default rendering path.
        Raylib_cs.Rlgl.ActiveTextureSlot(2);
        Raylib_cs.Rlgl.DisableTexture();
        Raylib_cs.Rlgl.ActiveTextureSlot(1);
        Raylib_cs.Rlgl.DisableTexture();
        Raylib_cs.Rlgl.ActiveTextureSlot(0);
        Raylib_cs.Rlgl.DisableTexture();
        Raylib_cs.Rlgl.DisableShader();
        // Puts back Raylib's default straight-alpha blending for whatever draws next.
        Raylib_cs.Rlgl.SetBlendMode(Raylib_cs.BlendMode.Alpha);
        Raylib_cs.Rlgl.EnableBackfaceCulling();
        Raylib_cs.Rlgl.EnableDepthMask();
        Raylib_cs.Rlgl.DisableDepthTest();
    }

    /// <summary>
    /// Indices are cast to 16 bits to match the unsigned-short element type used when drawing, so
    /// every vertex index must stay below 65536. Buffers are reallocated only when a frame needs
    /// more bytes than their capacity.
    /// </summary>
    private unsafe void EnsureAndUploadBuffers(Vertex[] vertices, int vertCount, uint[] indices, int idxCount)
    {
        if (_shortIndices.Length < idxCount)
            _shortIndices = new ushort[Math.Max(idxCount, _shortIndices.Length * 2)];

        for (int i = 0; i < idxCount; i++)
            _shortIndices[i] = (ushort)indices[i];

        // Vertex is read as float2 position, float2 UV and four color bytes, matching the
        // attribute offsets set below.
        int vertexBytes = vertCount * sizeof(Vertex);
        int indexBytes = idxCount * sizeof(ushort);
        bool recreatedBuffers = false;

        Raylib_cs.Rlgl.EnableVertexArray(_vao);

        // (Re)create vertex buffer if needed.
        if (_vbo == 0 || vertexBytes > _vboCapacityBytes)
        {
            if (_vbo != 0)
                Raylib_cs.Rlgl.UnloadVertexBuffer(_vbo);

            // Capacity doubles the need but is at least 4096 vertices' worth, so steadily growing
            // frames reallocate rarely.
            _vboCapacityBytes = Math.Max(vertexBytes * 2, 4096 * sizeof(Vertex));
            // Null data with the dynamic flag only reserves storage; the real upload follows.
            _vbo = Raylib_cs.Rlgl.LoadVertexBuffer(null, _vboCapacityBytes, (Raylib_cs.CBool)true);
            recreatedBuffers = true;
        }

        fixed (Vertex* vPtr = vertices)
        {
            // Only the bytes in use are written, starting at offset 0.
            Raylib_cs.Rlgl.UpdateVertexBuffer(_vbo, vPtr, vertexBytes, 0);
        }

        // (Re)create index buffer if needed.
        if (_ebo == 0 || indexBytes > _eboCapacityBytes)
        {
            if (_ebo != 0)
                Raylib_cs.Rlgl.UnloadVertexBuffer(_ebo);

            // For example, 20000 indices need 40000 bytes, above the 16384-byte minimum, so
            // capacity becomes 80000 bytes.
            _eboCapacityBytes = Math.Max(indexBytes * 2, 16 * 1024);
            _ebo = Raylib_cs.Rlgl.LoadVertexBufferElement(null, _eboCapacityBytes, (Raylib_cs.CBool)true);
            recreatedBuffers = true;
        }

        fixed (ushort* iPtr = _shortIndices)
        {
            Raylib_cs.Rlgl.UpdateVertexBufferElements(_ebo, iPtr, indexBytes, 0);
        }

        // Re-specify layout after resize operations.
        if (recreatedBuffers)
        {
            // The VAO records attribute pointers and the element binding against specific buffer
            // ids, so after a reallocation they must be set again or draws would read the deleted
            // buffers.
            int stride = sizeof(Vertex);
            Raylib_cs.Rlgl.EnableVertexBuffer(_vbo);

            // aPos: float2
            Raylib_cs.Rlgl.SetVertexAttribute(0, 2, GlFloat, (Raylib_cs.CBool)false, stride, 0);
            Raylib_cs.Rlgl.EnableVertexAttribute(0);

            // aUV: float2
            Raylib_cs.Rlgl.SetVertexAttribute(1, 2, GlFloat, (Raylib_cs.CBool)false, stride, sizeof(float) * 2);
            Raylib_cs.Rlgl.EnableVertexAttribute(1);

            // aColor: normalized byte4
            Raylib_cs.Rlgl.SetVertexAttribute(2, 4, GlUnsignedByte, (Raylib_cs.CBool)true, stride, sizeof(float) * 4);
            Raylib_cs.Rlgl.EnableVertexAttribute(2);

            Raylib_cs.Rlgl.EnableVertexBufferElement(_ebo);
        }

        // Unbinding the VAO keeps later Raylib buffer setup from changing its recorded state.
        Raylib_cs.Rlgl.DisableVertexArray();
    }

    /// <summary>
    /// Premultiplies a byte color: (255, 0, 0, 128) gives a ≈ 0.502 and returns (0.502, 0, 0,
    /// 0.502).
    /// </summary>
    private static Vector4 ToVec4(Color32 c)
    {
        // Premultiplied alpha!
        float a = c.A / 255f;
        return new Vector4(
            (c.R / 255f) * a,
            (c.G / 255f) * a,
            (c.B / 255f) * a,
            a);
    }

    /// <summary>
    /// Unloads only textures this renderer created and still owns, then the VBO, EBO and VAO if
    /// they were created, and the shader; wrapped external textures are never tracked here.
    /// </summary>
    public void Dispose()
    {
        foreach (var tex in _ownedTextures)
        {
            if (tex.OwnsTexture && tex.Texture.Id != 0)
                Rl.UnloadTexture(tex.Texture);
        }
        _ownedTextures.Clear();

        if (_vbo != 0) Raylib_cs.Rlgl.UnloadVertexBuffer(_vbo);
        if (_ebo != 0) Raylib_cs.Rlgl.UnloadVertexBuffer(_ebo);
        if (_vao != 0) Raylib_cs.Rlgl.UnloadVertexArray(_vao);
        Rl.UnloadShader(_shader);
    }
}
