/*
 * Compiles an embedded GLSL 330 vertex and fragment program pair, looks up its uniform locations
 * once, and exposes setters that upload lighting, camera, UV and mode values into it. The fragment
 * program branches on an integer material mode into skydome, glassy, water, sand or a shared
 * world/court path, and the quality tier turns extra terms on or off. The material mode, quality
 * and UV setters cache the last value they uploaded. On a change they flush raylib's active render
 * batch before uploading, so geometry that is already queued is drawn with the old value. The
 * constructor leaves the program with an identity model matrix, untinted colour, unscaled UVs,
 * high quality and mode 0, and Dispose unloads it.
 */
using System.Numerics;
using Raylib_cs;
using GallaVio.Core;

namespace GallaVio.Rendering;

/// <summary>
/// Stylized 3D lighting shader with hemisphere ambient, wrap-around sun diffuse in the core,
/// crisp Fresnel rim light on volumetric surfaces, and atmospheric horizon fog.
/// </summary>
public sealed class LightingShader : IDisposable
{
    /// <summary>
    /// Uniform locations are resolved by name in the constructor and reused for every upload.
    /// raylib returns -1 for a name that the linked program does not expose.
    /// </summary>
    private readonly int _locViewPos;
    /// <summary>
    /// matModel gives the world-space fragPosition and the normal matrix, while gl_Position comes
    /// from mvp alone. Both must describe the same model transform, or lighting and fog are
    /// evaluated at a different place from where the triangle is drawn.
    /// </summary>
    private readonly int _locMatModel;
    /// <summary>
    /// colDiffuse multiplies the texel and the vertex colour, and a product alpha below 0.01
    /// discards the fragment. In skydome mode only its rgb is used, to tint the sky texture.
    /// </summary>
    private readonly int _locColDiffuse;
    /// <summary>
    /// sunDir is renormalized in the shader, so its length does not matter. In the skydome the disc
    /// uses smoothstep(0.9978, 0.9993) on the cosine to the view ray. That makes it fully bright
    /// within about 2.1 degrees of the sun and gone by about 3.8 degrees.
    /// </summary>
    private readonly int _locSunDir;
    /// <summary>
    /// sunColor may exceed 1. Every lit path clamps its result to 0..1, but a fragment with a zero
    /// normal outputs baseCol directly, with no lighting and no clamp.
    /// </summary>
    private readonly int _locSunCol;
    /// <summary>
    /// Sky and ground colours form the default path's hemisphere ambient, mix(ground, sky,
    /// N.y*0.5+0.5)*0.58. A normal pointing straight down gets pure ground colour, and a horizontal
    /// one gets an even blend.
    /// </summary>
    private readonly int _locSkyCol;
    private readonly int _locGroundCol;
    /// <summary>
    /// fogColor blended 35% toward skyColor is the horizon tint in both applyHorizonFog and the
    /// skydome band, so distant geometry and the bottom of the sky meet in one colour. Fog distance
    /// is max(0.82*viewDist, radial xz distance). A fragment 40 units from the origin and 10 from
    /// the camera gives smoothstep(26,96,40)=0.104, and after pow 1.35 the fog factor is about
    /// 0.047.
    /// </summary>
    private readonly int _locFogCol;
    /// <summary>
    /// The shader reads fogParams.w as specular strength on the tier-2 default path: the exponent
    /// is mix(20,52,w) and the result is also scaled by w. With the uploaded 0.38 the exponent is
    /// 20+32*0.38=32.16.
    /// </summary>
    private readonly int _locFogParams;
    /// <summary>
    /// The vertex stage computes fragTexCoord = uv*xy + zw. For example (2,2,0.1,0) maps uv
    /// (0.5,0.5) to (1.1,1.0), and how coordinates past 1 sample depends on the texture's wrap
    /// mode.
    /// </summary>
    private readonly int _locUvTransform;
    /// <summary>
    /// On the default path, tier 0 gets only ambient plus wrap diffuse and no fog. Tier 1 and above
    /// adds luminance relief, rim light, court sheen and fog, and tier 2 and above adds contact
    /// occlusion and Blinn-Phong. Water and sand apply fog at every tier, and sand gates only its
    /// relief and sparkles on tier 1.
    /// </summary>
    private readonly int _locQualityTier;
    /// <summary>
    /// The shader tests mode 5 first, then 1, 2 and 4, each returning early. Any other value,
    /// including 0 and 3, reaches the default path, where 3 only lowers the bump strength and adds
    /// a clearcoat sheen.
    /// </summary>
    private readonly int _locMaterialMode;

    /// <summary>
    /// uTime scrolls the skydome texture and animates the water normals, caustics and surf foam.
    /// The default and sand paths do not read it.
    /// </summary>
    private readonly int _locTime;

        /// <summary>
        /// The normal is transformed by the inverse-transpose of the model's 3x3 so it stays
        /// perpendicular under non-uniform scale. A vertex normal of length 0.001 or less becomes a
        /// zero vector, which the fragment stage treats as a signal to output the base colour
        /// unlit.
        /// </summary>
        private const string VertexSource = """
#version 330

in vec3 vertexPosition;
in vec2 vertexTexCoord;
in vec3 vertexNormal;
in vec4 vertexColor;

uniform mat4 mvp;
uniform mat4 matModel;
uniform vec4 uvTransform;

out vec3 fragPosition;
out vec2 fragTexCoord;
out vec4 fragColor;
out vec3 fragNormal;

void main()
{
    vec4 worldPos = matModel * vec4(vertexPosition, 1.0);
    fragPosition = worldPos.xyz;
    fragTexCoord = vertexTexCoord * uvTransform.xy + uvTransform.zw;
    fragColor = vertexColor;

    float nLen = length(vertexNormal);
    if (nLen > 0.001)
    {
        mat3 normalMat = transpose(inverse(mat3(matModel)));
        fragNormal = normalize(normalMat * vertexNormal);
    }
    else
    {
        fragNormal = vec3(0.0);
    }

    gl_Position = mvp * vec4(vertexPosition, 1.0);
}
""";

    /// <summary>
    /// Mode 5 returns before sampling at fragTexCoord: it projects the sky texture through the view
    /// ray as dir.xz/(max(dir.y,0)+0.46)*0.44, so UVs spread fastest near the horizon. Otherwise
    /// the base colour is sampled, near-transparent fragments are discarded and zero-normal
    /// fragments return unlit. Then modes 1, 2 and 4 produce their own result, and everything else
    /// uses wrap diffuse. In that wrap diffuse, (ndotl+0.22)/1.22 gives 0.18 at ndotl 0 and reaches
    /// 0 only at ndotl -0.22.
    /// </summary>
    private const string FragmentSource = """
#version 330

in vec3 fragPosition;
in vec2 fragTexCoord;
in vec4 fragColor;
in vec3 fragNormal;

uniform sampler2D texture0;
uniform vec4 colDiffuse;

uniform vec3 viewPos;
uniform vec3 sunDir;
uniform vec3 sunColor;
uniform vec3 skyColor;
uniform vec3 groundColor;
uniform vec3 fogColor;
uniform vec4 fogParams;   // x=fogStart, y=fogEnd, z=fogMax, w=specStrength
uniform int qualityTier;  // 0=Low, 1=Medium, 2=High
uniform int materialMode; // 0=World, 1=Aero Glassy Jelly, 2=Caustic Water, 3=Clearcoat Court
uniform float uTime;

out vec4 finalColor;

// Procedural dual-layer water caustics pattern
float computeCaustics(vec2 p, float t)
{
    vec2 uv1 = p * 1.35 + vec2(t * 0.45, -t * 0.32);
    vec2 uv2 = p * 1.75 + vec2(-t * 0.38, t * 0.52);
    float w1 = sin(uv1.x * 3.2 + sin(uv1.y * 2.7 + t)) * cos(uv1.y * 3.1 + cos(uv1.x * 2.4 - t));
    float w2 = sin(uv2.x * 2.8 - cos(uv2.y * 3.4 - t * 1.2)) * cos(uv2.y * 2.9 + sin(uv2.x * 3.0 + t));
    float c = pow(clamp((w1 + w2) * 0.5 + 0.5, 0.0, 1.0), 3.2);
    return c;
}

// Shared seamless horizon fog that fades 100% into the exact 3D Skybox horizon color at the map edge
vec3 applyHorizonFog(vec3 col, vec3 V, vec3 L)
{
    float viewDist = length(viewPos - fragPosition);
    float radialDist = length(fragPosition.xz);
    float d = max(viewDist * 0.82, radialDist);

    // Smooth distance fog starting around 26m and reaching 100% at 96m (before the 120m water plane edge!)
    float fogFactor = smoothstep(26.0, 96.0, d);
    fogFactor = pow(fogFactor, 1.35);

    vec3 horizonCol = mix(fogColor, skyColor, 0.35);
    float sunScatter = pow(max(dot(-V, L), 0.0), 6.0) * 0.24;
    vec3 targetFog = mix(horizonCol, sunColor, sunScatter);
    return mix(col, targetFog, clamp(fogFactor, 0.0, 1.0));
}

void main()
{
    // ==================== MODE 5: 3D SPHERICAL SKYBOX / SKYDOME ====================
    if (materialMode == 5)
    {
        vec3 dir = normalize(fragPosition - viewPos);
        vec3 L = normalize(sunDir);

        // Smooth 3D hemisphere dome projection of the seamless sky texture (zero seams, natural 3D horizon perspective!)
        float domeY = max(dir.y, 0.0);
        vec2 skyUv = (dir.xz / (domeY + 0.46)) * 0.44 + vec2(uTime * 0.0045, uTime * 0.0022);
        vec3 skyTexCol = texture(texture0, skyUv).rgb * colDiffuse.rgb;

        // Blend sky texture across the upper dome into a smooth atmospheric horizon band
        float horizonBlend = smoothstep(0.01, 0.28, dir.y);
        vec3 horizonCol = mix(fogColor, skyColor, 0.35);
        float sunScatter = pow(max(dot(dir, L), 0.0), 6.0) * 0.24;
        vec3 targetHorizon = mix(horizonCol, sunColor, sunScatter);
        vec3 domeCol = mix(targetHorizon, skyTexCol, horizonBlend);

        // Subtle zenith deepening high overhead
        float zenith = smoothstep(0.35, 0.98, dir.y);
        domeCol = mix(domeCol, domeCol * vec3(0.88, 0.94, 1.04), zenith * 0.35);

        // 3D Sun Disc & Mie Atmospheric Corona locked in true 3D sunDir
        float sunCos = max(dot(dir, L), 0.0);
        float sunCorona = pow(sunCos, 10.0) * 0.28 + pow(sunCos, 64.0) * 0.45;
        float sunDisc = smoothstep(0.9978, 0.9993, sunCos);
        domeCol += sunColor * (sunCorona + sunDisc * 1.35) * smoothstep(-0.05, 0.12, dir.y);

        finalColor = vec4(clamp(domeCol, 0.0, 1.0), 1.0);
        return;
    }

    vec4 texel = texture(texture0, fragTexCoord);
    vec4 baseCol = texel * colDiffuse * fragColor;
    if (baseCol.a < 0.01) discard;

    float nLen = length(fragNormal);
    if (nLen < 0.01)
    {
        finalColor = baseCol;
        return;
    }

    vec3 N = fragNormal / nLen;
    vec3 L = normalize(sunDir);
    vec3 V = normalize(viewPos - fragPosition);
    vec3 H = normalize(L + V);

    // ==================== MODE 1: FRUTIGER AERO IRIDESCENT GLASSY JELLY ====================
    if (materialMode == 1)
    {
        float ndotl = dot(N, L);
        float wrapDiff = clamp((ndotl + 0.24) / 1.24, 0.0, 1.0);
        float ndotv = clamp(dot(N, V), 0.0, 1.0);
        float fresnel = pow(1.0 - ndotv, 2.15);

        // Smooth translucent jelly core with internal subsurface warmth
        vec3 coreCol = baseCol.rgb * (0.74 + 0.36 * smoothstep(0.0, 1.0, wrapDiff));

        // Soft glossy upper-dome sky reflection (signature MSN / Frutiger Aero icon look)
        float topDome = smoothstep(0.15, 0.92, N.y) * 0.40;

        // Inner bottom-rim subsurface bounce glow
        float botRim = smoothstep(-0.18, -0.86, N.y) * 0.35;
        vec3 subGlow = mix(baseCol.rgb, vec3(0.85, 0.98, 1.0), 0.60) * botRim;

        // Subtle thin-film soap-bubble iridescence along grazing Fresnel edge
        vec3 iridescence = 0.5 + 0.5 * cos(ndotv * 7.5 + vec3(0.0, 1.9, 3.8));
        vec3 rimTint = mix(mix(baseCol.rgb, iridescence, 0.25), vec3(1.0), 0.72);
        vec3 rimGlow = rimTint * fresnel * 0.84;

        // Dual clearcoat specular: broad soft sheen + razor-sharp window highlight
        float specBroad = pow(max(dot(N, H), 0.0), 16.0) * 0.34;
        float specSharp = pow(max(dot(N, H), 0.0), 72.0) * 0.78;

        vec3 aero = coreCol + vec3(topDome) + subGlow + rimGlow + vec3(specBroad + specSharp);
        finalColor = vec4(clamp(aero, 0.0, 1.0), baseCol.a);
        return;
    }

    // ==================== MODE 2: 360-DEGREE CAUSTIC OCEAN & TROPICAL ISLAND LAGOON ====================
    if (materialMode == 2)
    {
        vec2 wp = fragPosition.xz * 0.42;
        float wX = cos(wp.x * 2.8 + uTime * 1.9) * 0.048 + sin(wp.y * 3.4 - uTime * 1.5) * 0.038;
        float wZ = sin(wp.y * 2.6 + uTime * 1.7) * 0.048 + cos(wp.x * 3.1 + uTime * 1.3) * 0.038;
        vec3 waterN = normalize(vec3(wX, 1.0, wZ));

        float caust = computeCaustics(wp, uTime);
        float fres = pow(1.0 - clamp(dot(waterN, V), 0.0, 1.0), 2.7);

        // 360-degree elliptical radial distance from the round island coastline
        float angle = atan(fragPosition.z, fragPosition.x);
        float coastWobble = 1.0 + sin(angle * 3.0 + 0.5) * 0.045 + cos(angle * 5.0 - 0.8) * 0.030;
        vec2 normXZ = fragPosition.xz / (vec2(21.0, 23.5) * coastWobble);
        float islandRad = length(normXZ);

        // Shallow turquoise-emerald coral lagoon ring around the entire island (islandRad ~ 0.85 .. 1.75)
        float shoreProx = 1.0 - smoothstep(0.88, 1.85, islandRad);
        vec3 deepCol = baseCol.rgb * vec3(0.72, 0.88, 1.04);
        vec3 lagoonCol = mix(baseCol.rgb, vec3(0.22, 0.95, 0.90), 0.50);
        vec3 baseWater = mix(deepCol, lagoonCol, shoreProx);

        vec3 waterCol = mix(baseWater, mix(baseWater, vec3(0.62, 0.99, 1.0), 0.42), caust * 0.80)
                        + vec3(0.45, 0.96, 1.0) * (caust * 0.28);

        // 360-degree concentric white surf-foam rings washing inward onto the circular island beach!
        if (islandRad > 0.84 && islandRad < 1.52)
        {
            float shoreDist = (islandRad - 0.90) * 22.0;
            float wavePhase = shoreDist * 1.65 + uTime * 2.2 + sin(angle * 6.0 + uTime * 0.8) * 0.75;
            float foamBand = pow(clamp(cos(wavePhase) * 0.5 + 0.5, 0.0, 1.0), 6.5);
            float foamEnv = smoothstep(8.5, 0.4, abs(shoreDist - 2.6));
            waterCol = mix(waterCol, vec3(0.96, 0.99, 1.0), clamp(foamBand * foamEnv * 0.80, 0.0, 0.85));
        }

        // Sky Fresnel reflection
        waterCol = mix(waterCol, mix(skyColor, vec3(0.90, 0.98, 1.0), 0.48), fres * 0.50);

        // Sun sparkles on wave crests
        float sunGlint = pow(max(dot(waterN, H), 0.0), 88.0) * 1.25;
        waterCol += sunColor * sunGlint;

        // Seamless 360-degree horizon fog fade at the outer ocean edge
        waterCol = applyHorizonFog(waterCol, V, L);

        finalColor = vec4(clamp(waterCol, 0.0, 1.0), baseCol.a);
        return;
    }

    // ==================== MODE 4: TROPICAL SUNLIT BEACH SAND & 360-DEGREE WET SHORELINE ====================
    if (materialMode == 4)
    {
        // Multi-scale 3D sand grain & wind-swept dune micro-normal detail
        float luma = dot(texel.rgb, vec3(0.299, 0.587, 0.114));
        if (qualityTier >= 1)
        {
            float dlx = dFdx(luma);
            float dly = dFdy(luma);
            vec3 dPdx = dFdx(fragPosition);
            vec3 dPdy = dFdy(fragPosition);
            vec3 surfGrad = (dPdx * dlx + dPdy * dly);
            float gradLen = length(surfGrad);
            if (gradLen > 1e-5)
            {
                N = normalize(N - (surfGrad / max(gradLen, 0.10)) * clamp(gradLen * 1.45, 0.0, 0.28));
            }
        }

        // Multi-octave wind-carved sand ripples + fine granular sand bump
        vec2 pXZ = fragPosition.xz;
        float r1X = cos(pXZ.x * 2.4 + sin(pXZ.y * 1.6)) * 0.055;
        float r1Z = cos(pXZ.y * 3.2 + sin(pXZ.x * 1.8)) * 0.055;
        float r2X = sin(pXZ.x * 11.5 + pXZ.y * 7.2) * 0.032;
        float r2Z = cos(pXZ.y * 12.8 - pXZ.x * 8.4) * 0.032;
        N = normalize(N + vec3(r1X + r2X, 0.0, r1Z + r2Z));

        float ndotl = dot(N, L);
        float wrapDiff = clamp((ndotl + 0.24) / 1.24, 0.0, 1.0);

        // Warm golden-amber shadow valleys & sun-kissed dune crests
        vec3 shadowSandTint = vec3(0.84, 0.63, 0.40);
        vec3 litSandTint = sunColor * 1.04;
        float duneContour = smoothstep(0.18, 0.86, wrapDiff);
        vec3 sandLighting = mix(shadowSandTint, litSandTint, duneContour);

        // Subtle height-based warm occlusion in court hollows & dune troughs
        float heightShade = clamp(0.94 + fragPosition.y * 0.26, 0.86, 1.10);
        vec3 sandLit = baseCol.rgb * sandLighting * heightShade;

        // 360-degree Wet Shoreline Ring: wherever the island perimeter slopes down toward water level (Y <= 0.025m outside court)
        float radialOut = length(fragPosition.xz / vec2(21.0, 23.5));
        float wetness = smoothstep(0.76, 0.94, radialOut) * smoothstep(0.035, -0.10, fragPosition.y);
        if (wetness > 0.001)
        {
            sandLit *= mix(1.0, 0.75, wetness);
            float wetFresnel = pow(1.0 - max(dot(N, V), 0.0), 3.2);
            float wetSpec = pow(max(dot(N, H), 0.0), 76.0) * 0.85;
            vec3 skyRefl = mix(skyColor, vec3(0.75, 0.96, 1.0), 0.45);
            sandLit = mix(sandLit, skyRefl, wetness * wetFresnel * 0.55) + sunColor * (wetness * wetSpec);
        }

        // Sunlit Quartz Sand Micro-Sparkles on dry court & beach sand
        if (qualityTier >= 1)
        {
            vec2 sp = floor(fragPosition.xz * 42.0);
            float grainHash = fract(sin(dot(sp, vec2(12.9898, 78.233))) * 43758.5453);
            float viewGlint = fract(sin(dot(sp + floor(viewPos.xz * 3.0), vec2(39.346, 11.135))) * 24634.6345);
            float sparkle = step(0.955, grainHash) * pow(viewGlint, 5.5) * pow(max(dot(N, H), 0.0), 10.0);
            sandLit += sunColor * sparkle * (1.0 - wetness) * 0.85;

            float broadSpec = pow(max(dot(N, H), 0.0), 18.0) * 0.16;
            sandLit += sunColor * broadSpec;
        }

        sandLit = applyHorizonFog(sandLit, V, L);
        finalColor = vec4(clamp(sandLit, 0.0, 1.0), baseCol.a);
        return;
    }

    // ==================== MODE 0 & 3: WORLD & CLEARCOAT COURT ====================
    // Screen-space derivative micro-normal relief from texture luminance (gives sand, wood & grass real 3D texture depth!)
    if (qualityTier >= 1)
    {
        float luma = dot(texel.rgb, vec3(0.299, 0.587, 0.114));
        float dlx = dFdx(luma);
        float dly = dFdy(luma);
        float bumpStrength = (materialMode == 3) ? 0.55 : 0.95;
        vec3 dPdx = dFdx(fragPosition);
        vec3 dPdy = dFdy(fragPosition);
        vec3 surfGrad = (dPdx * dlx + dPdy * dly);
        float gradLen = length(surfGrad);
        if (gradLen > 1e-5)
        {
            N = normalize(N - (surfGrad / max(gradLen, 0.15)) * clamp(gradLen * bumpStrength, 0.0, 0.18));
        }
    }

    float ndotl = dot(N, L);
    float wrapDiff = clamp((ndotl + 0.22) / 1.22, 0.0, 1.0);
    float stylized = smoothstep(0.05, 0.68, wrapDiff) * 0.38 + wrapDiff * 0.62;
    vec3 direct = sunColor * stylized * 0.88;

    // Hemisphere sky/ground GI bounce
    float hemi = N.y * 0.5 + 0.5;
    vec3 ambient = mix(groundColor, skyColor, hemi) * 0.58;

    vec3 lit = baseCol.rgb * (ambient + direct);

    if (qualityTier >= 1)
    {
        // Crisp Fresnel rim light on vertical/curved surfaces
        float ndotv = max(dot(N, V), 0.0);
        float rim = pow(1.0 - ndotv, 3.2);
        float rimMask = (1.0 - smoothstep(0.72, 0.98, abs(N.y))) * smoothstep(-0.2, 0.6, ndotl + 0.35);
        lit += mix(skyColor, sunColor, 0.45) * rim * rimMask * 0.30;

        // Mode 3: Polished Clearcoat Court Floor Sheen (Gym parquet / Arena floor / Beach wet sand sheen)
        if (materialMode == 3)
        {
            float courtFresnel = pow(1.0 - ndotv, 3.8);
            float clearSpec = pow(max(dot(N, H), 0.0), 64.0) * 0.48;
            lit += mix(skyColor, vec3(1.0), 0.5) * courtFresnel * 0.22 + sunColor * clearSpec;
        }

        if (qualityTier >= 2)
        {
            // Ground contact AO
            float contactAo = mix(0.84, 1.0, smoothstep(0.0, 0.45, abs(fragPosition.y)));
            contactAo = mix(contactAo, 1.0, smoothstep(0.86, 0.98, N.y));
            lit *= contactAo;

            // Blinn-Phong specular highlight
            float specPow = mix(20.0, 52.0, fogParams.w);
            float spec = pow(max(dot(N, H), 0.0), specPow) * fogParams.w * smoothstep(0.0, 0.35, ndotl);
            lit += sunColor * spec * 0.46;
        }

        // Seamless 360-degree horizon fog fade at the outer map edge
        lit = applyHorizonFog(lit, V, L);
    }

    finalColor = vec4(clamp(lit, 0.0, 1.0), baseCol.a);
}
""";
    /// <summary>
    /// This is the program handle loaded in the constructor; every setter writes its uniforms and
    /// Dispose unloads it.
    /// </summary>
    public Shader Shader { get; }

    /// <summary>
    /// A NaN component makes the cached vector compare unequal to every value, so the first
    /// comparison counts as a change. In the constructor, ResetModelMatrix therefore uploads
    /// identity, and the SetUvTransform(1,1,0,0) that follows then matches and returns without a
    /// flush.
    /// </summary>
    private Vector4 _lastUvTransform = new(float.NaN, 0f, 0f, 0f);
    /// <summary>
    /// -1 means nothing has been uploaded yet, so the first call uploads unless its argument also
    /// casts to -1.
    /// </summary>
    private int _lastQuality = -1;
    private int _lastMaterialMode = -1;

    /// <summary>
    /// Locations must be resolved before any setter runs, because every setter uploads through
    /// them. The four calls after the lookups then put the program into its default state.
    /// </summary>
    public LightingShader()
    {
        Shader = Raylib.LoadShaderFromMemory(VertexSource, FragmentSource);
        _locViewPos = Raylib.GetShaderLocation(Shader, "viewPos");
        _locMatModel = Raylib.GetShaderLocation(Shader, "matModel");
        _locColDiffuse = Raylib.GetShaderLocation(Shader, "colDiffuse");
        _locSunDir = Raylib.GetShaderLocation(Shader, "sunDir");
        _locSunCol = Raylib.GetShaderLocation(Shader, "sunColor");
        _locSkyCol = Raylib.GetShaderLocation(Shader, "skyColor");
        _locGroundCol = Raylib.GetShaderLocation(Shader, "groundColor");
        _locFogCol = Raylib.GetShaderLocation(Shader, "fogColor");
        _locFogParams = Raylib.GetShaderLocation(Shader, "fogParams");
        _locUvTransform = Raylib.GetShaderLocation(Shader, "uvTransform");
        _locQualityTier = Raylib.GetShaderLocation(Shader, "qualityTier");
        _locMaterialMode = Raylib.GetShaderLocation(Shader, "materialMode");
        _locTime = Raylib.GetShaderLocation(Shader, "uTime");

        // This writes the identity model matrix, white colDiffuse and identity UV transform.
        ResetModelMatrix();
        SetUvTransform(1f, 1f, 0f, 0f);
        // Because _lastQuality starts at -1, this call always reaches the upload.
        SetQuality(GraphicsQuality.High);
        SetMaterialMode(0);
    }

    /// <summary>
    /// Modes are the integers the fragment shader dispatches on; see _locMaterialMode.
    /// </summary>
    public void SetMaterialMode(int mode)
    {
        // An unchanged mode returns with no flush, so repeated calls between draws of the same
        // material cost nothing.
        if (mode == _lastMaterialMode) return;
        _lastMaterialMode = mode;
        // Queued geometry is rendered with whatever uniforms are current when the batch is drawn.
        // Flushing first keeps already-submitted triangles in the previous mode.
        Rlgl.DrawRenderBatchActive();
        Raylib.SetShaderValue(Shader, _locMaterialMode, mode, ShaderUniformDataType.Int);
    }

    public void SetQuality(GraphicsQuality quality)
    {
        // The cast gives the int that the shader compares with >= 1 and >= 2.
        int q = (int)quality;
        if (q == _lastQuality)
        {
            return;
        }

        _lastQuality = q;
        // This flushes for the same reason as in SetMaterialMode, so earlier triangles keep the
        // previous tier.
        Rlgl.DrawRenderBatchActive();
        Raylib.SetShaderValue(Shader, _locQualityTier, q, ShaderUniformDataType.Int);
    }

    /// <summary>
    /// Quality goes through the cached setter, while camera position, time and every lighting
    /// constant are uploaded on each call without a flush. The UV transform is finally reset to
    /// identity.
    /// </summary>
    public void ConfigureForStage(StageType stage, Vector3 cameraPos, GraphicsQuality quality, float time = 0f)
    {
        SetQuality(quality);
        // viewPos drives the view vector, half-vector and fog distance. Sand sparkles hash
        // floor(viewPos.xz*3), so the glints reshuffle each time the camera crosses a third of a
        // unit.
        Raylib.SetShaderValue(Shader, _locViewPos, cameraPos, ShaderUniformDataType.Vec3);
        // With the default time of 0 the sky scroll, water waves, caustics and foam stay frozen.
        Raylib.SetShaderValue(Shader, _locTime, time, ShaderUniformDataType.Float);

        // Golden-hour tropical sun direction
        Raylib.SetShaderValue(Shader, _locSunDir,
            Vector3.Normalize(new Vector3(-0.42f, 0.80f, -0.43f)),
            ShaderUniformDataType.Vec3);
        // Red and green above 1 let direct light brighten past the texture colour before the final
        // clamp.
        Raylib.SetShaderValue(Shader, _locSunCol,
            new Vector3(1.08f, 1.01f, 0.88f),
            ShaderUniformDataType.Vec3);

        // Sky colour also tints the rim light, water and wet-sand reflections, and the horizon
        // fog.
        Raylib.SetShaderValue(Shader, _locSkyCol,
            new Vector3(0.58f, 0.88f, 1.08f),
            ShaderUniformDataType.Vec3);
        // Only the default path's hemisphere ambient reads the ground colour.
        Raylib.SetShaderValue(Shader, _locGroundCol,
            new Vector3(0.92f, 0.78f, 0.54f),
            ShaderUniformDataType.Vec3);
        // Before fogging, this colour is blended 35% toward the sky colour and then up to 24%
        // toward the sun colour when looking toward the sun.
        Raylib.SetShaderValue(Shader, _locFogCol,
            new Vector3(0.64f, 0.9f, 1f),
            ShaderUniformDataType.Vec3);
        // x=fogStart, y=fogEnd, z=fogMax, w=specStrength
        Raylib.SetShaderValue(Shader, _locFogParams,
            new Vector4(30f, 98f, 0.44f, 0.38f),
            ShaderUniformDataType.Vec4);

        // Resetting here stops a previous frame's tiling from carrying over. It is free when the
        // value is already identity.
        SetUvTransform(1f, 1f, 0f, 0f);
    }

    /// <summary>
    /// Scale multiplies the mesh UVs and offset is added after scaling. The cache compares all four
    /// floats exactly.
    /// </summary>
    public void SetUvTransform(float scaleU, float scaleV, float offsetU = 0f, float offsetV = 0f)
    {
        var value = new Vector4(scaleU, scaleV, offsetU, offsetV);
        // Exact float equality is used here, so a tiny difference still counts as a change and
        // flushes.
        if (value == _lastUvTransform)
        {
            return;
        }

        _lastUvTransform = value;
        // This flush keeps already-queued geometry on the old tiling.
        Rlgl.DrawRenderBatchActive();
        Raylib.SetShaderValue(Shader, _locUvTransform, value, ShaderUniformDataType.Vec4);
    }

    /// <summary>
    /// This restores per-object state after a transformed, tinted or tiled draw. The model matrix
    /// and colDiffuse are flushed and rewritten on every call with no cache; the UV transform is
    /// rewritten only if it differs.
    /// </summary>
    public void ResetModelMatrix()
    {
        // A single flush covers all three uploads below, including the conditional UV one.
        Rlgl.DrawRenderBatchActive();
        Raylib.SetShaderValueMatrix(Shader, _locMatModel, Matrix4x4.Identity);
        // White with alpha 1 makes baseCol equal texel times vertex colour.
        Raylib.SetShaderValue(Shader, _locColDiffuse, Vector4.One, ShaderUniformDataType.Vec4);
        var identity = new Vector4(1f, 1f, 0f, 0f);
        // This bypasses SetUvTransform to avoid a second flush while keeping its cache consistent.
        if (_lastUvTransform != identity)
        {
            _lastUvTransform = identity;
            Raylib.SetShaderValue(Shader, _locUvTransform, identity, ShaderUniformDataType.Vec4);
        }
    }

    /// <summary>
    /// The shader program is unloaded through raylib.
    /// </summary>
    public void Dispose()
    {
        Raylib.UnloadShader(Shader);
    }
}
