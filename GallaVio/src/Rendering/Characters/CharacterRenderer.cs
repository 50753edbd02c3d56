/*
 * Draws every player each frame as a procedural rounded character built from limbs, a capsule
 * torso, a squashable head, eyes and an optional hat. DrawPlayers runs two passes: ground shadows
 * and the local player's marker rings with material mode 0, then all bodies with mode 1. Each
 * player gets an animation rig, kept across frames by player id, which CharacterPoseSolver updates
 * before the body is placed along the player's yaw-rotated axes. The renderer keeps the previous
 * frame time to derive its own frame step.
 */
using System.Numerics;
using Raylib_cs;
using GallaVio.Core;
using GallaVio.Simulation;

namespace GallaVio.Rendering.Characters;

public sealed class CharacterRenderer
{
    /// <summary>
    /// Rigs are created on first draw of a player id and kept, so animation state carries over
    /// between frames.
    /// </summary>
    private readonly Dictionary<int, AnimRig> _rigs = new();
    private float _lastTime;

    public void DrawPlayers(VolleyballMatch match, ProceduralAssets assets, LightingShader lighting, float time)
    {
        // The step is clamped to 0.001–0.05 s; on the first call, with _lastTime at 0 and time at
        // 10, it becomes 0.05, so a large jump cannot overshoot the rig update.
        float dtFrame = MathUtil.Clamp(time - _lastTime, 0.001f, 1f / 20f);
        _lastTime = time;

        lighting.SetMaterialMode(0);
        lighting.ResetModelMatrix();

        // Pass 0: ground shadows + target rings only (no character geometry).
        foreach (Player p in match.Players)
            DrawPlayerShadowAndRing(p, match, time);

        // Pass 1: all character bodies.
        lighting.SetMaterialMode(1);
        foreach (Player p in match.Players)
            DrawFrutigerAeroWeeble(p, match.Wind.CurrentWind, assets, time, dtFrame);

        // Resets material mode and model matrix so later drawing starts from the same state as
        // pass 0.
        lighting.SetMaterialMode(0);
        lighting.ResetModelMatrix();
    }

    private static void DrawPlayerShadowAndRing(Player p, VolleyballMatch match, float time)
    {
        float airH = p.Position.Y;
        // The shadow shrinks and fades as the player rises: at height 1.0 the scale is 0.78, and
        // from height 2.5 up it stays at the 0.45 floor.
        float shadowScale = MathUtil.Clamp(1.0f - airH * 0.22f, 0.45f, 1.0f);

        // Flat ground shadow
        Raylib.DrawCylinder(new Vector3(p.Position.X, 0.014f, p.Position.Z),
            0.48f * shadowScale, 0.48f * shadowScale, 0.005f, 18, new Color(14, 24, 42, (int)(115 * shadowScale)));

        // Bright marker ring on the controlled player
        if (p.IsHuman && p.Id == match.LocalPlayerId)
        {
            // Uses horizontal distance only; height is limited separately by the 3.6 check below.
            float dist = MathUtil.HorizontalDist(p.Position, match.Ball.Position);
            bool canStrike = match.State.Phase == MatchPhase.Rally &&
                             dist <= 1.63f &&
                             match.Ball.Position.Y <= 3.6f;

            bool inAirRange = !p.IsGrounded &&
                              Vector3.Distance(p.Position + new Vector3(0, 1.45f, 0), match.Ball.Position) <= 1.62f;

            // Air range wins over strike range: yellow at 0.85, green pulsing between about 0.67
            // and 0.77, otherwise cyan at 0.62.
            Color markerColor = inAirRange ? new Color(255, 224, 58, 245)
                : (canStrike ? new Color(82, 250, 174, 230) : new Color(56, 214, 255, 200));
            float radius = inAirRange ? 0.85f : (canStrike ? 0.72f + MathF.Sin(time * 14f) * 0.05f : 0.62f);

            // Rotating the circle 90 degrees about X lays it flat on the ground; the second, 0.03
            // smaller circle thickens the ring.
            Raylib.DrawCircle3D(new Vector3(p.Position.X, 0.028f, p.Position.Z), radius, Vector3.UnitX, 90f, markerColor);
            Raylib.DrawCircle3D(new Vector3(p.Position.X, 0.028f, p.Position.Z), radius - 0.03f, Vector3.UnitX, 90f, markerColor);
            
            // Shot charge indicator ring
            if (p.ShotCharge > 0.05f)
            {
                // The ring grows with charge, from about 0.28 at 0.05 to 0.8 at full charge, and
                // turns gold above 0.75.
                float chargeRadius = 0.25f + p.ShotCharge * 0.55f;
                Color chargeColor = p.ShotCharge > 0.75f ? new Color(255, 214, 52, 245) : new Color(82, 240, 255, 225);
                Raylib.DrawCircle3D(new Vector3(p.Position.X, 0.035f, p.Position.Z), chargeRadius, Vector3.UnitX, 90f, chargeColor);
            }
        }
    }

    private void DrawFrutigerAeroWeeble(Player p, Vector3 windVel, ProceduralAssets assets, float time, float dt)
    {
        if (!_rigs.TryGetValue(p.Id, out AnimRig? rig))
        {
            rig = new AnimRig();
            _rigs[p.Id] = rig;
        }
        // The rig must be updated before any local rig point is turned into a world position
        // below.
        CharacterPoseSolver.UpdateRig(rig, p, time, dt);

        // Get chosen vibrant skin colors
        CosmeticSkinDef skin = PlayerProfile.GetSkin(p.SkinId);
        Color mainBodyColor = skin.BodyColor;
        Color eyeColor = skin.EyeColor;

        float sinY = MathF.Sin(p.FacingYaw);
        float cosY = MathF.Cos(p.FacingYaw);

        // Local axes definitions (rotated by parent's current dynamic facing yaw)
        Vector3 fwd = new Vector3(-sinY, 0f, -cosY);
        Vector3 right = new Vector3(cosY, 0f, -sinY);
        Vector3 up = Vector3.UnitY;

        Vector3 ToWorld(Vector3 local) => p.Position + (right * local.X) + (up * local.Y) + (fwd * local.Z);

        float stretch = p.SquashStretch;
        // Widens the body as it squashes and narrows it as it stretches; stretch 1.21 gives width
        // about 0.91, and any stretch under 0.55 is held there, so width never exceeds about 1.35.
        float width = 1f / MathF.Sqrt(MathF.Max(0.55f, stretch));

        // 1. Shiny Aero Legs (Solid chunky limbs)
        assets.DrawAeroLimb(ToWorld(rig.LeftLegTopLocal), ToWorld(rig.LeftLegBotLocal), 0.118f * width, mainBodyColor);
        assets.DrawAeroLimb(ToWorld(rig.RightLegTopLocal), ToWorld(rig.RightLegBotLocal), 0.118f * width, mainBodyColor);

        // 2. Shiny Capsule Torso (Squash/Stretch & Dive Lean)
        Vector3 torsoWorldPos = ToWorld(new Vector3(0f, rig.TorsoLift, -rig.TorsoLean * 0.22f));
        // Blends from the squash-stretch shape toward a flatter, longer diving shape as DiveBlend
        // goes from 0 to 1.
        Vector3 torsoScale = Vector3.Lerp(new Vector3(1.06f * width, 1.06f * stretch, 1.06f * width), new Vector3(0.96f, 0.88f, 1.18f), p.DiveBlend);
        float forwardTilt = -rig.TorsoLean * 42f;
        assets.DrawAeroTorso(torsoWorldPos, right, forwardTilt, torsoScale, mainBodyColor);

        // 3. Weeble Wobble Head with eyes and eye highlights
        Vector3 headWorldPos = ToWorld(rig.HeadLocal);
        float headRadius = 0.285f;
        Vector3 headStretch = new Vector3(headRadius * width, headRadius * stretch, headRadius * width);
        assets.DrawAeroSphere(headWorldPos, headStretch, mainBodyColor, up, 0f);

        float eyeYawDeg = p.FacingYaw * (180f / MathF.PI);
        for (int side = -1; side <= 1; side += 2)
        {
            // side -1 and 1 place the eyes left and right on the head's front surface.
            Vector3 eyePos = headWorldPos + (fwd * (headRadius * 0.88f * width)) + (right * (side * 0.088f * width)) + (up * (0.025f * stretch));
            assets.DrawAeroSphere(eyePos, new Vector3(0.046f, 0.092f * stretch, 0.035f), eyeColor, up, eyeYawDeg);

            // Each highlight is moved slightly toward the face's center line and upward from its
            // eye.
            Vector3 highlightPos = eyePos + (fwd * 0.024f) - (right * (side * 0.012f)) + (up * 0.032f);
            assets.DrawAeroSphere(highlightPos, new Vector3(0.016f, 0.022f, 0.016f), Color.White, up, 0f);
        }

        // Draw Headwear depending on selected cosmetic hat
        DrawHeadTopper(p.HatId, headWorldPos, headRadius * stretch, fwd, right, up, windVel, mainBodyColor, eyeYawDeg, time + p.Id, assets);

        // 4. Shiny Aero Reaching Arms
        assets.DrawAeroLimb(ToWorld(rig.LeftShoulderLocal), ToWorld(rig.LeftHandLocal), 0.105f * width, mainBodyColor);
        assets.DrawAeroLimb(ToWorld(rig.RightShoulderLocal), ToWorld(rig.RightHandLocal), 0.105f * width, mainBodyColor);
    }

    private static void DrawHeadTopper(AeroHatId hat, Vector3 headCenter, float headTopOffset, Vector3 fwd, Vector3 right, Vector3 up, Vector3 windVel, Color bodyColor, float yawDeg, float t, ProceduralAssets assets)
    {
        // The anchor sits at 95% of the head's half-height, so toppers start just below the top;
        // wind of (5, 0, 0) gives a bend of 0.08 along X.
        Vector3 baseAnchor = headCenter + up * (headTopOffset * 0.95f);
        Vector3 windBend = windVel * 0.016f;

        switch (hat)
        {
            case AeroHatId.None:
                break;
            case AeroHatId.LeafSprout:
                DrawLeafSprout(baseAnchor, fwd, right, up, windBend, t, isGold: false, assets);
                break;
            case AeroHatId.WaterDroplet:
                // Floats above the head, bobbing by up to 0.03 and leaning with only 60% of the
                // wind bend.
                Vector3 dropPos = headCenter + up * (headTopOffset + 0.14f + MathF.Sin(t * 5.5f) * 0.03f) + windBend * 0.6f;
                assets.DrawAeroSphere(dropPos, new Vector3(0.068f, 0.085f, 0.068f), bodyColor, up, 0f);
                break;
            case AeroHatId.BubbleHalo:
                Color haloCol = new Color(135, 245, 255, 255);
                for (int i = 0; i < 5; i++)
                {
                    // Five orbs 72 degrees apart circle the head at radius 0.21, alternating sizes
                    // 0.038 and 0.048.
                    float angle = t * 2.4f + i * (MathF.PI * 2f / 5f);
                    Vector3 orbPos = baseAnchor + (up * 0.10f) + (right * MathF.Cos(angle) * 0.21f) + (fwd * MathF.Sin(angle) * 0.21f);
                    float orbSize = 0.038f + (i % 2) * 0.010f;
                    assets.DrawAeroSphere(orbPos, new Vector3(orbSize, orbSize, orbSize), haloCol, up, 0f);
                }
                break;
            case AeroHatId.AeroVisor:
                Color visorCol = new Color(40, 232, 255, 255);
                // Placed from the head center rather than the top anchor and turned by the facing
                // yaw.
                Vector3 visorPos = headCenter + (fwd * 0.23f) + (up * 0.11f);
                assets.DrawAeroSphere(visorPos, new Vector3(0.24f, 0.048f, 0.14f), visorCol, up, yawDeg);
                break;
            case AeroHatId.TwinAntennae:
                Color antennaCol = new Color(96, 245, 180, 255);
                float flop = MathF.Sin(t * 5.0f) * 0.025f;
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 stalkBase = baseAnchor + (right * side * 0.08f);
                    // The tips sway together with the same flop value and lean with the full wind
                    // bend.
                    Vector3 stalkTip = stalkBase + (right * (side * 0.09f + flop)) + (up * 0.16f) + (fwd * 0.03f) + windBend;
                    assets.DrawAeroLimb(stalkBase, stalkTip, 0.022f, bodyColor);
                    assets.DrawAeroSphere(stalkTip, new Vector3(0.045f, 0.045f, 0.045f), antennaCol, up, 0f);
                }
                break;
            case AeroHatId.GoldenCrown:
                Color goldCol = new Color(255, 208, 42, 255);
                Vector3 crownPos = baseAnchor + (up * (0.09f + MathF.Sin(t * 4.0f) * 0.02f));
                assets.DrawAeroSphere(crownPos, new Vector3(0.15f, 0.045f, 0.15f), goldCol, up, 0f);
                for (int i = 0; i < 4; i++)
                {
                    // Four spikes 90 degrees apart rotate around the bobbing crown band.
                    float a = t * 1.2f + i * (MathF.PI / 2f);
                    Vector3 spikeBase = crownPos + (right * MathF.Cos(a) * 0.11f) + (fwd * MathF.Sin(a) * 0.11f);
                    Vector3 spikeTip = spikeBase + (up * 0.11f);
                    assets.DrawAeroLimb(spikeBase, spikeTip, 0.028f, goldCol);
                }
                break;
        }
    }

    private static void DrawLeafSprout(Vector3 basePos, Vector3 fwd, Vector3 right, Vector3 up, Vector3 windBend, float t, bool isGold, ProceduralAssets assets)
    {
        Color leafCol = isGold ? new Color(255, 210, 48, 255) : new Color(86, 228, 64, 255);
        float flutter = MathF.Sin(t * 4.2f) * 0.032f;
        // The stem leans with half the wind bend, while the leaf tips below take the full bend.
        Vector3 upperSprout = basePos + (up * 0.14f) + (right * flutter) + windBend * 0.5f;
        
        assets.DrawAeroLimb(basePos - (up * 0.02f), upperSprout, 0.026f, leafCol);
        
        // Small rounded leaves on both sides
        for (int side = -1; side <= 1; side += 2)
        {
            Vector3 leafTipPos = upperSprout + (right * (side * 0.17f + flutter)) + (up * 0.045f) + (fwd * 0.02f) + windBend;
            assets.DrawAeroLimb(upperSprout, leafTipPos, 0.044f, leafCol);
        }
    }
}
