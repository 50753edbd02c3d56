/*
 * Defines immutable records for the shop's skins, hats and ball trails, with their prices and
 * Raylib colors, and for achievements with their coin and XP rewards.
 */
using Raylib_cs;

namespace GallaVio.Core;

public readonly record struct CosmeticSkinDef(AeroSkinId Id, string Name, int Cost, Color BodyColor, Color EyeColor);
public readonly record struct CosmeticHatDef(AeroHatId Id, string Name, int Cost);
public readonly record struct CosmeticBallDef(BallStyleId Id, string Name, int Cost, Color PrimaryTrail, Color SecondaryTrail);
public readonly record struct AchievementDef(string Id, string Title, string Description, int CoinReward, int XpReward);
