/*
 * Builds every texture and model for the beach stage, the ball and the player avatars once, in the
 * constructor, and provides draw helpers that place those models. Each texture is first sought as
 * an embedded resource, then as an Assets/Textures file next to the executable, and otherwise
 * becomes a 16×16 solid colour, so construction still succeeds when image files are absent. Every
 * texture created here is recorded in one list, and Dispose frees that list after the models. Each
 * draw helper first sets the shared lighting shader's UV tiling, because that setting persists
 * from one draw to the next.
 */
using System.Numerics;
using Raylib_cs;
using GallaVio.Core;

namespace GallaVio.Rendering;

/// <summary>
/// Procedural and file-backed models and textures for the beach stage and the player avatars.
/// 
/// - <see cref="BallModel"/>: textured ball sphere.
/// - <see cref="BeachCourtSandModel"/> / <see cref="BeachDunesApronModel"/>: sand court and surrounding dunes.
/// - <see cref="AeroTorsoModel"/>, <see cref="AeroLimbModel"/>, <see cref="AeroSphereModel"/>: avatar body parts.
/// </summary>
public sealed partial class ProceduralAssets : IDisposable
{
    /// <summary>
    /// Shared with other code. This class sets its UV transform but never disposes it.
    /// </summary>
    private readonly LightingShader _lighting;

    /// <summary>
    /// Unit-sized primitive meshes, each paired with one of the stage textures. They are created
    /// and disposed together with the public models.
    /// </summary>
    private readonly Model _unitPlane;
    private readonly Model _unitCube;
    private readonly Model _unitCylinder;
    private readonly Model _unitCone;
    private readonly Model _unitSphere;

    public Texture2D BallTexture { get; }
    public Texture2D WhiteTex { get; }

    // Sunny Beach Sand Court & Frutiger Aero textures
    public Texture2D SkyBeachTex { get; }
    public Texture2D SandCourtTex { get; }
    public Texture2D SandApronTex { get; }
    public Texture2D OceanTex { get; }
    public Texture2D PalmBarkTex { get; }
    public Texture2D PalmFoliageTex { get; }
    public Texture2D UmbrellaTex { get; }
    public Texture2D TimberPlanksTex { get; }
    public Texture2D MetalBrushedTex { get; }

    public Model BallModel { get; }
    public Model AeroTorsoModel { get; }
    public Model AeroLimbModel { get; }
    public Model AeroSphereModel { get; }
    public Model SkySphereModel { get; }
    public Model BeachCourtSandModel { get; }
    public Model BeachDunesApronModel { get; }

    /// <summary>
    /// Holds each texture this instance creates exactly once, fallbacks included, so Dispose can
    /// release it.
    /// </summary>
    private readonly List<Texture2D> _loadedTextures = new();

    public unsafe ProceduralAssets(LightingShader lighting)
    {
        _lighting = lighting;

        // 1. Procedurally generate the ball texture in-memory (no file dependency)
        BallTexture = BuildProceduralTexture(512, 256, Characters.AeroMeshBuilder.FillWaterBallPixels, repeat: true);
        
        // A plain white texture lets avatar parts take their colour entirely from the tint given
        // to each draw call.
        var whiteImg = Raylib.GenImageColor(4, 4, Color.White);
        WhiteTex = Raylib.LoadTextureFromImage(whiteImg);
        Raylib.UnloadImage(whiteImg);
        _loadedTextures.Add(WhiteTex);

        // 2. Load all dedicated Frutiger Aero & Beach textures with solid-color fallbacks
        SkyBeachTex      = LoadAssetTexture("sky_beach.png",      new Color(82, 184, 248, 255), brightenGain: 1f);
        SandCourtTex     = LoadAssetTexture("sand_court.png",     new Color(240, 212, 152, 255), brightenGain: 1f);
        SandApronTex     = LoadAssetTexture("sand_apron.png",     new Color(224, 194, 134, 255), brightenGain: 1f);
        OceanTex         = LoadAssetTexture("ocean_water.png",    new Color(28, 174, 212, 255),  brightenGain: 1f);
        PalmBarkTex      = LoadAssetTexture("palm_bark.png",      new Color(148, 102, 58, 255),  brightenGain: 1f);
        PalmFoliageTex   = LoadAssetTexture("palm_foliage.png",   new Color(62, 172, 76, 255),   brightenGain: 1f);
        UmbrellaTex      = LoadAssetTexture("umbrella_cloth.png", new Color(245, 240, 230, 255), brightenGain: 1f);
        TimberPlanksTex  = LoadAssetTexture("timber_planks.png",  new Color(186, 136, 84, 255),  brightenGain: 1f);
        MetalBrushedTex  = LoadAssetTexture("metal_brushed.png",  new Color(190, 198, 210, 255), brightenGain: 1f);

        // 3. Build procedural Models
        BallModel = CreateLitModel(Raylib.GenMeshSphere(0.24f, 28, 28), BallTexture);
        AeroTorsoModel = CreateLitModel(Characters.AeroMeshBuilder.CreateBellTorsoMesh(), WhiteTex);
        AeroLimbModel = CreateLitModel(Characters.AeroMeshBuilder.CreateTeardropLimbMesh(), WhiteTex);
        AeroSphereModel = CreateLitModel(Raylib.GenMeshSphere(1.0f, 28, 28), WhiteTex);
        SkySphereModel = CreateLitModel(Raylib.GenMeshSphere(110.0f, 32, 24), SkyBeachTex);
        
        BeachCourtSandModel = CreateLitModel(Characters.AeroMeshBuilder.CreateBeachCourtSandMesh(), SandCourtTex);
        BeachDunesApronModel = CreateLitModel(Characters.AeroMeshBuilder.CreateBeachDunesApronMesh(), SandApronTex);

        _unitPlane    = CreateLitModel(Raylib.GenMeshPlane(1f, 1f, 1, 1), SandCourtTex);
        _unitCube     = CreateLitModel(Raylib.GenMeshCube(1f, 1f, 1f), TimberPlanksTex);
        _unitCylinder = CreateLitModel(Raylib.GenMeshCylinder(0.5f, 1f, 14), PalmBarkTex);
        _unitCone     = CreateLitModel(Raylib.GenMeshCone(1f, 1f, 16), UmbrellaTex);
        _unitSphere   = CreateLitModel(Raylib.GenMeshSphere(1f, 14, 12), PalmFoliageTex);
    }

    public void DrawBeachDunesApron(Color tint, float tileU = 14f, float tileV = 14f)
    {
        // The default 14×14 tiling repeats the sand image across the apron. This relies on the
        // repeat wrap that FinalizeTexture sets on loaded textures.
        _lighting.SetUvTransform(tileU, tileV, 0f, 0f);
        Raylib.DrawModelEx(BeachDunesApronModel, Vector3.Zero, Vector3.UnitY, 0f, Vector3.One, tint);
    }

    public void DrawBeachCourtSand(Color tint, float tileU = 4f, float tileV = 8f)
    {
        _lighting.SetUvTransform(tileU, tileV, 0f, 0f);
        Raylib.DrawModelEx(BeachCourtSandModel, Vector3.Zero, Vector3.UnitY, 0f, Vector3.One, tint);
    }

    public void DrawAeroTorso(Vector3 basePos, Vector3 rotAxis, float rotAngleDeg, Vector3 scale, Color color)
    {
        // Resetting the tiling to 1×1 stops a previous sand draw's tiling from carrying over onto
        // the avatar.
        _lighting.SetUvTransform(1f, 1f, 0f, 0f);
        Raylib.DrawModelEx(AeroTorsoModel, basePos, rotAxis, rotAngleDeg, scale, color);
    }

    public void DrawAeroSphere(Vector3 center, Vector3 scale, Color color, Vector3 rotAxis, float rotAngleDeg = 0f)
    {
        _lighting.SetUvTransform(1f, 1f, 0f, 0f);
        Raylib.DrawModelEx(AeroSphereModel, center, rotAxis, rotAngleDeg, scale, color);
    }

    public void DrawAeroLimb(Vector3 startPos, Vector3 endPos, float radius, Color color)
    {
        // A zero-length bone is skipped, since it gives no direction to align the limb with.
        if (!TryComputeBoneTransform(startPos, endPos, out var axis, out var angleDeg, out var len))
            return;

        _lighting.SetUvTransform(1f, 1f, 0f, 0f);
        // The limb is rotated from +Y onto the bone, then scaled so that its Y extent is the bone
        // length and its X and Z extents are the radius.
        Raylib.DrawModelEx(AeroLimbModel, startPos, axis, angleDeg, new Vector3(radius, len, radius), color);
    }

    private static bool TryComputeBoneTransform(Vector3 startPos, Vector3 endPos, out Vector3 axis, out float angleDeg, out float len)
    {
        // Finds the rotation that takes +Y onto the bone direction: the axis is Y × dir
        // normalised, and the angle is atan2(|Y × dir|, dir.Y). Example: start (0,0,0) and end
        // (1,0,0) give dir (1,0,0), axis (0,0,−1), cross 1, dot 0 and angle 90°, which turns +Y
        // onto +X.
        Vector3 diff = endPos - startPos;
        len = diff.Length();
        if (len < 0.0001f)
        {
            axis = Vector3.UnitX;
            angleDeg = 0f;
            return false;
        }

        Vector3 dir = diff / len;
        axis = Vector3.Cross(Vector3.UnitY, dir);
        float cross = axis.Length();
        float dot = MathUtil.Clamp(dir.Y, -1f, 1f);

        // When the bone is parallel to Y, the cross product vanishes and gives no axis. Any
        // perpendicular axis then works, so X is used, with 0° for a bone pointing up and 180° for
        // one pointing down.
        if (cross < 0.0001f)
        {
            axis = Vector3.UnitX;
            angleDeg = dot < 0f ? 180f : 0f;
        }
        else
        {
            axis /= cross;
            // 57.295776 is 180/π, which converts radians to the degrees that DrawModelEx expects.
            angleDeg = MathF.Atan2(cross, dot) * 57.295776f;
        }
        return true;
    }

    private Texture2D LoadAssetTexture(string fileName, Color fallbackColor, float brightenGain = 1f)
    {
        // A default Image has width 0, so a width above 0 serves as the "loaded" test for both
        // sources below.
        Image img = default;

        // 1. Attempt to load from embedded assembly resource
        using (var stream = typeof(ProceduralAssets).Assembly.GetManifestResourceStream(fileName))
        {
            if (stream != null)
            {
                var buffer = new byte[stream.Length];
                stream.ReadExactly(buffer);
                img = Raylib.LoadImageFromMemory(".png", buffer);
            }
        }

        // 2. Fallback to local output Assets directory if resource extraction failed
        if (img.Width <= 0)
        {
            // The path is built from the executable's directory rather than the working directory,
            // so the launch location does not matter.
            var localPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Textures", fileName);
            if (File.Exists(localPath))
            {
                img = Raylib.LoadImage(localPath);
            }
        }

        if (img.Width > 0)
        {
            // Optionally brighten and add contrast
            if (MathF.Abs(brightenGain - 1.0f) > 0.01f)
            {
                // Gains within 0.01 of 1 leave the image untouched. Otherwise brightness shifts by
                // (gain − 1)·95, so a gain of 2 brightens by 95, and contrast rises by a fixed 18.
                Raylib.ImageColorBrightness(ref img, (int)((brightenGain - 1.0f) * 95));
                Raylib.ImageColorContrast(ref img, 18.0f);
            }

            var tex = Raylib.LoadTextureFromImage(img);
            // The CPU-side image is freed as soon as it is uploaded; only the GPU texture is kept.
            Raylib.UnloadImage(img);
            
            // A failed upload gives id 0 and falls through to the solid-colour texture.
            if (tex.Id != 0)
            {
                return FinalizeTexture(tex, repeat: true);
            }
        }

        // 3. Fallback to simple solid color pixel texture
        var fallback = Raylib.GenImageColor(16, 16, fallbackColor);
        // The fallback skips FinalizeTexture, so it gets no mipmaps and no explicit wrap, but it
        // is still tracked for disposal.
        var tex2 = Raylib.LoadTextureFromImage(fallback);
        Raylib.UnloadImage(fallback);
        _loadedTextures.Add(tex2);
        return tex2;
    }

    private unsafe Texture2D BuildProceduralTexture(int w, int h, PixelWriter writer, bool repeat)
    {
        // GenImageColor produces 8-bit RGBA pixels, so the writer receives w·h·4 bytes that start
        // out white. For example, 512×256 gives 524,288 bytes.
        var img = Raylib.GenImageColor(w, h, Color.White);
        writer((byte*)img.Data, w, h);
        var tex = Raylib.LoadTextureFromImage(img);
        Raylib.UnloadImage(img);
        return FinalizeTexture(tex, repeat);
    }

    private Texture2D FinalizeTexture(Texture2D tex, bool repeat)
    {
        // Mipmaps are generated before trilinear filtering is set, because trilinear sampling
        // blends between mip levels. Repeat wrapping lets UV tiling above 1 repeat the image.
        Raylib.GenTextureMipmaps(ref tex);
        Raylib.SetTextureFilter(tex, TextureFilter.Trilinear);
        Raylib.SetTextureWrap(tex, repeat ? TextureWrap.Repeat : TextureWrap.Clamp);
        _loadedTextures.Add(tex);
        return tex;
    }

    public void Dispose()
    {
        // Models are unloaded first and the tracked textures after them. The lighting shader is
        // left to its owner.
        Raylib.UnloadModel(BallModel);
        Raylib.UnloadModel(AeroTorsoModel);
        Raylib.UnloadModel(AeroLimbModel);
        Raylib.UnloadModel(AeroSphereModel);
        
        Raylib.UnloadModel(SkySphereModel);
        Raylib.UnloadModel(BeachCourtSandModel);
        Raylib.UnloadModel(BeachDunesApronModel);

        Raylib.UnloadModel(_unitPlane);
        Raylib.UnloadModel(_unitCube);
        Raylib.UnloadModel(_unitCylinder);
        Raylib.UnloadModel(_unitCone);
        Raylib.UnloadModel(_unitSphere);

        foreach (var tex in _loadedTextures)
            Raylib.UnloadTexture(tex);
        _loadedTextures.Clear();
    }

    /// <summary>
    /// Receives a pointer to the raw RGBA pixel buffer together with its width and height, and must
    /// write within w·h·4 bytes.
    /// </summary>
    private unsafe delegate void PixelWriter(byte* rgba, int w, int h);
}
