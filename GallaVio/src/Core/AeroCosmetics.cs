/*
 * Identifier sets for player skins, hats and ball styles; the default AeroHatId is LeafSprout, not
 * None.
 */
namespace GallaVio.Core;

public enum AeroSkinId
{
    SkyAqua,
    EmeraldMint,
    SunsetCoral,
    CyberViolet,
    GoldenSun,
    CrystalFrost,
    BubblegumPink,
    CobaltLagoon,
}

public enum AeroHatId
{
    LeafSprout,
    WaterDroplet,
    BubbleHalo,
    AeroVisor,
    TwinAntennae,
    GoldenCrown,
    None,
}

public enum BallStyleId
{
    ClassicAqua,
    TropicalSunset,
    EmeraldEco,
    PrismaticGold,
}
