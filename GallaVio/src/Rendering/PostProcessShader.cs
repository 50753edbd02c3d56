/*
 * Renders the 3D scene into an offscreen texture the size of the window, then draws that texture
 * full-screen through a fragment shader. The shader smooths edges, adds a glow from bright pixels,
 * grades colour and darkens the corners. Each frame must call BeginSceneCapture, draw the scene,
 * call EndSceneCapture, then call Present. The render texture is the state shared by those calls,
 * and it is recreated only when the window size changes. The quality tier and stage type passed to
 * Present decide which shader effects run.
 */
using System.Numerics;
using Raylib_cs;
using GallaVio.Core;

namespace GallaVio.Rendering;

public sealed class PostProcessShader : IDisposable
{
    private readonly Shader _shader;
    private readonly int _locResolution;
    private readonly int _locQualityTier;
    private readonly int _locStageType;
    private readonly int _locTime;

    private RenderTexture2D _target;
    private int _targetWidth;
    private int _targetHeight;
    private bool _hasTarget;

    // Smooth Screen-Space FXAA + Soft Frutiger Aero Cyan/Gold Bloom + Filmic Tone
    private const string FragmentSource = """
#version 330

in vec2 fragTexCoord;
in vec4 fragColor;

uniform sampler2D texture0;
uniform vec2 uResolution;
uniform int uQualityTier; // 0 = Low, 1 = Medium, 2 = High
uniform int uStageType;   // 0 = FrutigerAero, 1 = Beach, 2 = SchoolGym, 3 = Arena
uniform float uTime;

out vec4 finalColor;

float getLuma(vec3 c)
{
    return dot(c, vec3(0.299, 0.587, 0.114));
}

// Fast Luminance-Guided FXAA edge smoothing to eliminate jaggies on net cords, lines & 3D edges
vec3 sampleFxaa(vec2 uv, vec2 texel)
{
    vec3 rgbM  = texture(texture0, uv).rgb;
    if (uQualityTier == 0) return rgbM;

    vec3 rgbNW = texture(texture0, uv + vec2(-texel.x, -texel.y)).rgb;
    vec3 rgbNE = texture(texture0, uv + vec2( texel.x, -texel.y)).rgb;
    vec3 rgbSW = texture(texture0, uv + vec2(-texel.x,  texel.y)).rgb;
    vec3 rgbSE = texture(texture0, uv + vec2( texel.x,  texel.y)).rgb;

    float lumaM  = getLuma(rgbM);
    float lumaNW = getLuma(rgbNW);
    float lumaNE = getLuma(rgbNE);
    float lumaSW = getLuma(rgbSW);
    float lumaSE = getLuma(rgbSE);

    float lumaMin = min(lumaM, min(min(lumaNW, lumaNE), min(lumaSW, lumaSE)));
    float lumaMax = max(lumaM, max(max(lumaNW, lumaNE), max(lumaSW, lumaSE)));
    float contrast = lumaMax - lumaMin;

    if (contrast < max(0.035, lumaMax * 0.10))
        return rgbM;

    vec2 dir;
    dir.x = -((lumaNW + lumaNE) - (lumaSW + lumaSE));
    dir.y =  ((lumaNW + lumaSW) - (lumaNE + lumaSE));

    float dirReduce = max((lumaNW + lumaNE + lumaSW + lumaSE) * (0.25 * 0.125), 1.0 / 128.0);
    float rcpDirMin = 1.0 / (min(abs(dir.x), abs(dir.y)) + dirReduce);
    dir = clamp(dir * rcpDirMin, vec2(-6.0), vec2(6.0)) * texel;

    vec3 rgbA = 0.5 * (
        texture(texture0, uv + dir * (1.0 / 3.0 - 0.5)).rgb +
        texture(texture0, uv + dir * (2.0 / 3.0 - 0.5)).rgb);

    vec3 rgbB = rgbA * 0.5 + 0.25 * (
        texture(texture0, uv + dir * -0.5).rgb +
        texture(texture0, uv + dir *  0.5).rgb);

    float lumaB = getLuma(rgbB);
    return (lumaB < lumaMin || lumaB > lumaMax) ? rgbA : rgbB;
}

// Golden-angle multi-ring soft Frutiger Aero bloom for glossy highlights & water sparkles
vec3 computeSoftBloom(vec2 uv, vec2 texel)
{
    if (uQualityTier == 0) return vec3(0.0);

    int taps = (uQualityTier >= 2) ? 12 : 6;
    vec3 accum = vec3(0.0);
    float weightSum = 0.0;

    // Golden angle in radians (~2.3999632)
    for (int i = 0; i < 12; i++)
    {
        if (i >= taps) break;
        float fi = float(i);
        float angle = fi * 2.3999632;
        float radius = (2.2 + fi * 1.65);
        vec2 offset = vec2(cos(angle), sin(angle)) * texel * radius;

        vec3 s = texture(texture0, uv + offset).rgb;
        float l = getLuma(s);
        float brightMask = smoothstep(0.64, 0.98, l);
        float w = 1.0 / (1.0 + fi * 0.22);

        accum += s * brightMask * w;
        weightSum += w;
    }

    return (weightSum > 0.0) ? (accum / weightSum) : vec3(0.0);
}

// ACES-inspired filmic tone curve for smooth highlight roll-off
vec3 acesFilm(vec3 x)
{
    const float a = 2.51;
    const float b = 0.03;
    const float c = 2.43;
    const float d = 0.59;
    const float e = 0.14;
    return clamp((x * (a * x + b)) / (x * (c * x + d) + e), 0.0, 1.0);
}

void main()
{
    vec2 texel = 1.0 / max(uResolution, vec2(1.0));
    vec3 col = sampleFxaa(fragTexCoord, texel);

    // 1. Add dreamy Frutiger Aero / Sunny Beach soft bloom glow
    if (uQualityTier >= 1)
    {
        vec3 bloom = computeSoftBloom(fragTexCoord, texel);
        float bloomStrength = (uStageType <= 1) ? 0.36 : 0.26;
        col += bloom * bloomStrength;
    }

    // 2. Subtle atmospheric sky-crown light glow (note: fragTexCoord.y = 1.0 is top of screen)
    if (uQualityTier >= 2 && uStageType <= 1)
    {
        vec2 sunCenter = vec2(0.32, 0.88);
        float sunDist = length((fragTexCoord - sunCenter) * vec2(1.3, 1.0));
        float sunHalo = pow(clamp(1.0 - sunDist, 0.0, 1.0), 2.8) * 0.088;
        vec3 sunTint = (uStageType == 1) ? vec3(1.0, 0.96, 0.80) : vec3(0.55, 0.94, 1.0);
        col += sunTint * sunHalo;
    }

    // 3. Smooth contrast & vibrance boost (Sunny Beach & Frutiger Aero color grading)
    float luma = getLuma(col);
    float satBoost = (uStageType == 1) ? 1.16 : ((uStageType == 0) ? 1.15 : 1.10);
    col = mix(vec3(luma), col, satBoost);

    // Soft S-curve tone-map blend so bright highlights never look harsh
    vec3 filmic = acesFilm(col * 1.06);
    col = mix(col, filmic, 0.38);

    // 4. Gentle optical vignette at outer corners
    vec2 centered = fragTexCoord * 2.0 - 1.0;
    float vig = 1.0 - dot(centered, centered) * 0.095;
    col *= clamp(vig, 0.82, 1.0);

    finalColor = vec4(clamp(col, 0.0, 1.0), 1.0) * fragColor;
}
""";

    public PostProcessShader()
    {
        // A null vertex source makes raylib use its default vertex shader, which supplies the
        // fragTexCoord and fragColor inputs that the fragment source reads.
        _shader = Raylib.LoadShaderFromMemory(null!, FragmentSource);
        // Uniform locations are looked up once here and reused by Present on every frame.
        _locResolution = Raylib.GetShaderLocation(_shader, "uResolution");
        _locQualityTier = Raylib.GetShaderLocation(_shader, "uQualityTier");
        _locStageType   = Raylib.GetShaderLocation(_shader, "uStageType");
        _locTime        = Raylib.GetShaderLocation(_shader, "uTime");
    }

    public bool HasSceneTexture => _hasTarget;
    public Texture2D SceneTexture => _target.Texture;

    public void BeginSceneCapture()
    {
        // The window can report a zero size when minimised. Clamping to 1 keeps the render texture
        // valid and keeps the shader's texel size (1 / resolution) finite.
        int w = Math.Max(1, Raylib.GetScreenWidth());
        int h = Math.Max(1, Raylib.GetScreenHeight());
        EnsureTargetSize(w, h);
        Raylib.BeginTextureMode(_target);
        // Clearing every frame keeps the previous frame's pixels out of any area the scene does
        // not draw over.
        Raylib.ClearBackground(Color.Black);
    }

    public void EndSceneCapture()
    {
        // Must pair with BeginSceneCapture. Drawing after this call goes to the screen again, so
        // Present belongs after it.
        Raylib.EndTextureMode();
    }

    public void Present(StageType stage, GraphicsQuality quality, float time)
    {
        int w = Math.Max(1, Raylib.GetScreenWidth());
        int h = Math.Max(1, Raylib.GetScreenHeight());

        // Uniforms are sent on every call because quality and stage can change between frames. The
        // shader reads quality 0, 1 and 2 as Low, Medium and High, and stage 0 to 3 in its own
        // fixed order, so the enums' integer values must follow that order.
        Raylib.SetShaderValue(_shader, _locResolution, new Vector2(w, h), ShaderUniformDataType.Vec2);
        Raylib.SetShaderValue(_shader, _locQualityTier, (int)quality, ShaderUniformDataType.Int);
        Raylib.SetShaderValue(_shader, _locStageType,   (int)stage,   ShaderUniformDataType.Int);
        Raylib.SetShaderValue(_shader, _locTime,        time,         ShaderUniformDataType.Float);

        // At tier 0 the shader only grades, tone-maps and applies the vignette. Tier 1 adds edge
        // smoothing where local contrast is high and a 6-tap glow. Tier 2 uses 12 glow taps and
        // adds a sun halo on stages 0 and 1. The vignette multiplier is 1 − 0.095·|p|², with p
        // running from −1 to 1 and the result clamped to 0.82..1. At a corner |p|² = 2 gives 0.81,
        // which is clamped to 0.82.
        Raylib.BeginShaderMode(_shader);
        // The negative source height flips the image vertically, because OpenGL stores render
        // textures bottom-up. Without it the frame would appear upside down.
        var src = new Rectangle(0f, 0f, _target.Texture.Width, -_target.Texture.Height);
        Raylib.DrawTextureRec(_target.Texture, src, Vector2.Zero, Color.White);
        Raylib.EndShaderMode();
    }

    private void EnsureTargetSize(int width, int height)
    {
        // Reusing the texture while the size stays the same avoids reallocating GPU memory on
        // every frame.
        if (_hasTarget && _targetWidth == width && _targetHeight == height)
            return;

        if (_hasTarget)
        {
            // The old texture is freed before its replacement is created, so a resize does not
            // leak it.
            Raylib.UnloadRenderTexture(_target);
            _hasTarget = false;
        }

        _target = Raylib.LoadRenderTexture(width, height);
        // Bilinear filtering lets the shader's fractional-offset samples blend neighbouring
        // pixels. Clamp wrapping stops smoothing and glow samples near a border from reading
        // pixels on the opposite side.
        Raylib.SetTextureFilter(_target.Texture, TextureFilter.Bilinear);
        Raylib.SetTextureWrap(_target.Texture, TextureWrap.Clamp);
        _targetWidth = width;
        _targetHeight = height;
        _hasTarget = true;
    }

    public void Dispose()
    {
        // Frees the render texture only if one was created, then frees the shader. Both belong to
        // this instance.
        if (_hasTarget)
        {
            Raylib.UnloadRenderTexture(_target);
            _hasTarget = false;
        }

        Raylib.UnloadShader(_shader);
    }
}
