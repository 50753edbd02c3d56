using GallaVio.Core;

namespace GallaVio.Rendering.Stages;

/// <summary>
/// Stage abstraction. Each stage draws its own 3D scenery.
/// </summary>
public interface IStageScene
{
    /// <summary>
    /// The stage this scene draws.
    /// </summary>
    StageType Stage { get; }
    /// <summary>
    /// Called every frame with the current time, which lets scenery animate.
    /// </summary>
    void DrawScenery3D(ProceduralAssets assets, LightingShader lighting, MatchState state, GraphicsQuality quality, float time);
}
