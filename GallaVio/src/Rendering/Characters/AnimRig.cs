/*
 * Turns a player's simulation state into a small set of local joint positions and smooths them
 * frame to frame. UpdateRig first derives height and thickness scales from the player's
 * squash-and-stretch, then asks ComputeTargetPose for a target pose. On the rig's first update it
 * copies that pose directly; after that it damps each joint toward it. ComputeTargetPose layers
 * idle motion, running stride, a per-action override chosen by pose, and finally a dive blend that
 * can override everything else.
 */
using System;
using System.Numerics;
using GallaVio.Core;
using GallaVio.Simulation;

namespace GallaVio.Rendering.Characters;

public sealed class AnimRig
{
    /// <summary>
    /// While this is false, the next update snaps the rig to the target pose instead of easing
    /// toward it.
    /// </summary>
    public bool Initialized;
    public float TorsoLean, TorsoLift;
    public Vector3 HeadLocal, LeftShoulderLocal, LeftHandLocal, RightShoulderLocal, RightHandLocal;
    public Vector3 LeftLegTopLocal, LeftLegBotLocal, RightLegTopLocal, RightLegBotLocal;
}

public static class CharacterPoseSolver
{
    public static void UpdateRig(AnimRig rig, Player p, float time, float dt)
    {
        float heightScale = p.SquashStretch;
        // Thickness compensates for height: SquashStretch 1.21 gives 1/1.1 ≈ 0.909. Anything below
        // 0.55 is treated as 0.55, capping the widening at about 1.348.
        float thicknessScale = 1f / MathF.Sqrt(MathF.Max(0.55f, heightScale));
        ComputeTargetPose(p, time, heightScale, thicknessScale,
            out float targetLean, out float targetLift, out var targetHead,
            out var targetLSh, out var targetLHand, out var targetRSh, out var targetRHand,
            out var targetLLegTop, out var targetLLegBot, out var targetRLegTop, out var targetRLegBot);

        if (!rig.Initialized)
        {
            rig.Initialized = true;
            rig.TorsoLean = targetLean;
            rig.TorsoLift = targetLift;
            rig.HeadLocal = targetHead;
            rig.LeftShoulderLocal = targetLSh;
            rig.LeftHandLocal = targetLHand;
            rig.RightShoulderLocal = targetRSh;
            rig.RightHandLocal = targetRHand;
            rig.LeftLegTopLocal = targetLLegTop;
            rig.LeftLegBotLocal = targetLLegBot;
            rig.RightLegTopLocal = targetRLegTop;
            rig.RightLegBotLocal = targetRLegBot;
            return;
        }

        // Torso, head and arms are damped at rate 22, while the legs use 24.
        rig.TorsoLean = MathUtil.Damp(rig.TorsoLean, targetLean, 22f, dt);
        rig.TorsoLift = MathUtil.Damp(rig.TorsoLift, targetLift, 22f, dt);
        rig.HeadLocal = MathUtil.Damp(rig.HeadLocal, targetHead, 22f, dt);
        rig.LeftShoulderLocal = MathUtil.Damp(rig.LeftShoulderLocal, targetLSh, 22f, dt);
        rig.LeftHandLocal = MathUtil.Damp(rig.LeftHandLocal, targetLHand, 22f, dt);
        rig.RightShoulderLocal = MathUtil.Damp(rig.RightShoulderLocal, targetRSh, 22f, dt);
        rig.RightHandLocal = MathUtil.Damp(rig.RightHandLocal, targetRHand, 22f, dt);
        rig.LeftLegTopLocal = MathUtil.Damp(rig.LeftLegTopLocal, targetLLegTop, 24f, dt);
        rig.LeftLegBotLocal = MathUtil.Damp(rig.LeftLegBotLocal, targetLLegBot, 24f, dt);
        rig.RightLegTopLocal = MathUtil.Damp(rig.RightLegTopLocal, targetRLegTop, 24f, dt);
        rig.RightLegBotLocal = MathUtil.Damp(rig.RightLegBotLocal, targetRLegBot, 24f, dt);
    }

    private static void ComputeTargetPose(Player p, float time, float sy, float sxz,
        out float torsoLean, out float torsoLift, out Vector3 headLocal,
        out Vector3 lSh, out Vector3 lHand, out Vector3 rSh, out Vector3 rHand,
        out Vector3 lLegTop, out Vector3 lLegBot, out Vector3 rLegTop, out Vector3 rLegBot)
    {
        // Adding p.Id to the phase keeps different players out of sync with each other.
        float idle = MathF.Sin(time * 3.8f + p.Id * 1.7f);
        float celebrateShake = p.Pose == PlayerAnimPose.Celebrate ? MathF.Abs(MathF.Sin(time * 10f + p.Id)) * 0.26f : 0f;

        torsoLift = 0.45f * sy
                  + idle * 0.032f * (1f - p.RunBlend * 0.6f)
                  + celebrateShake;

        // The stride is scaled by RunBlend, so it is zero when standing; the legs take opposite
        // signs.
        float stride = MathF.Sin(p.RunCycle) * 0.36f * p.RunBlend;
        float airborne = p.IsGrounded ? 0f : 0.16f;

        lLegTop = new Vector3(-0.175f * sxz, 0.44f * sy + airborne * 0.38f, -stride * 0.22f);
        // Only the foot swinging forward gets raised. The left foot lifts when stride < 0, which
        // is exactly when its z is positive.
        lLegBot = new Vector3(-0.185f * sxz, 0.04f + MathF.Max(0f, -stride * 0.22f) + airborne * 0.62f,
            -stride * 0.68f - airborne * 0.15f);
        rLegTop = new Vector3(0.175f * sxz, 0.44f * sy + airborne * 0.38f, stride * 0.22f);
        rLegBot = new Vector3(0.185f * sxz, 0.04f + MathF.Max(0f, stride * 0.22f) + airborne * 0.62f,
            stride * 0.68f - airborne * 0.15f);

        torsoLean = p.Pose switch
        {
            PlayerAnimPose.Bump => 0.22f,
            PlayerAnimPose.Spike => -0.12f,
            PlayerAnimPose.Set => -0.06f,
            _ => 0.14f * p.RunBlend + 0.02f
        };

        float shoulderY = torsoLift + 0.5f * sy;
        float shoulderLift = torsoLean * 0.35f;
        // Hand swing uses the same phase as stride, but the left hand goes forward with the right
        // leg, giving opposite arm–leg motion.
        float handSwing = MathF.Sin(p.RunCycle) * 0.36f * p.RunBlend;
        float handIdle = MathF.Sin(time * 3.6f + p.Id) * 0.025f;

        lSh = new Vector3(-0.28f * sxz, shoulderY, shoulderLift);
        rSh = new Vector3(0.28f * sxz, shoulderY, shoulderLift);
        lHand = lSh + new Vector3(-0.26f, -0.31f + handIdle, handSwing * 0.7f + 0.07f);
        rHand = rSh + new Vector3(0.26f, -0.31f - handIdle, -handSwing * 0.7f + 0.07f);

        // The Bump and Set cases give hand positions relative to the torso rather than the
        // shoulder. Jump keeps the default shoulders, and any unlisted pose keeps the defaults.
        switch (p.Pose)
        {
            case PlayerAnimPose.Bump:
                lSh = new Vector3(-0.22f * sxz, shoulderY - 0.02f, shoulderLift + 0.08f);
                rSh = new Vector3(0.22f * sxz, shoulderY - 0.02f, shoulderLift + 0.08f);
                lHand = new Vector3(-0.085f, shoulderY - 0.14f, shoulderLift + 0.62f);
                rHand = new Vector3(0.085f, shoulderY - 0.14f, shoulderLift + 0.62f);
                break;
            case PlayerAnimPose.Set:
                lSh = new Vector3(-0.24f * sxz, shoulderY + 0.14f, shoulderLift + 0.04f);
                rSh = new Vector3(0.24f * sxz, shoulderY + 0.14f, shoulderLift + 0.04f);
                lHand = new Vector3(-0.13f, shoulderY + 0.66f, shoulderLift + 0.24f);
                rHand = new Vector3(0.13f, shoulderY + 0.66f, shoulderLift + 0.24f);
                break;
            case PlayerAnimPose.Spike:
                // PoseTimer 0.38 gives phase 0, with the hand raised 0.68 above the shoulder.
                // PoseTimer 0.19 gives dy 0.3 and dz 0.37. PoseTimer 0 or below gives dy -0.08 and
                // dz 0.7.
                float swingPhase = MathUtil.Clamp(1f - (p.PoseTimer / 0.38f), 0f, 1f);
                float swingSmooth = swingPhase * swingPhase * (3f - 2f * swingPhase);
                float dy = MathUtil.Lerp(0.68f, -0.08f, swingSmooth);
                float dz = MathUtil.Lerp(0.04f, 0.7f, swingSmooth);
                rSh = new Vector3(0.26f * sxz, shoulderY + 0.12f, shoulderLift);
                rHand = rSh + new Vector3(0.04f, dy, dz);
                lSh = new Vector3(-0.27f * sxz, shoulderY, shoulderLift);
                lHand = lSh + new Vector3(-0.22f, -0.24f, -0.1f);
                break;
            case PlayerAnimPose.Block:
                lSh = new Vector3(-0.24f * sxz, shoulderY + 0.16f, shoulderLift);
                rSh = new Vector3(0.24f * sxz, shoulderY + 0.16f, shoulderLift);
                lHand = lSh + new Vector3(-0.02f, 0.68f, 0.12f);
                rHand = rSh + new Vector3(0.02f, 0.68f, 0.12f);
                break;
            case PlayerAnimPose.Jump:
                lHand = lSh + new Vector3(-0.32f, 0.14f, -0.05f);
                rHand = rSh + new Vector3(0.32f, 0.14f, -0.05f);
                break;
            case PlayerAnimPose.Celebrate:
                float wave = MathF.Sin(time * 12f) * 0.12f;
                lSh = new Vector3(-0.25f * sxz, shoulderY + 0.12f, shoulderLift);
                rSh = new Vector3(0.25f * sxz, shoulderY + 0.12f, shoulderLift);
                lHand = lSh + new Vector3(-0.2f, 0.52f + wave, 0.05f);
                rHand = rSh + new Vector3(0.2f, 0.52f - wave, 0.05f);
                break;
        }

        // The head is placed from the pre-dive lean and lift, so the dive blend below starts from
        // the standing head position.
        headLocal = new Vector3(0f,
            torsoLift + 0.74f * sy + MathF.Sin(time * 4.8f + p.Id) * 0.015f,
            torsoLean * 0.6f);

        // The dive targets are fixed and ignore sy and sxz, so at DiveBlend 1 squash-and-stretch
        // has no effect on the pose.
        if (p.DiveBlend > 0.001f)
        {
            float d = p.DiveBlend;
            torsoLean = MathUtil.Lerp(torsoLean, 1.35f, d);
            torsoLift = MathUtil.Lerp(torsoLift, 0.24f, d);
            headLocal = Vector3.Lerp(headLocal, new Vector3(0f, 0.44f, 0.44f), d);
            lSh = Vector3.Lerp(lSh, new Vector3(-0.24f, 0.34f, 0.16f), d);
            rSh = Vector3.Lerp(rSh, new Vector3(0.24f, 0.34f, 0.16f), d);
            lHand = Vector3.Lerp(lHand, new Vector3(-0.15f, 0.24f, 0.86f), d);
            rHand = Vector3.Lerp(rHand, new Vector3(0.15f, 0.24f, 0.86f), d);
            lLegTop = Vector3.Lerp(lLegTop, new Vector3(-0.16f, 0.3f, -0.32f), d);
            rLegTop = Vector3.Lerp(rLegTop, new Vector3(0.16f, 0.3f, -0.32f), d);
            lLegBot = Vector3.Lerp(lLegBot, new Vector3(-0.2f, 0.38f, -0.78f), d);
            rLegBot = Vector3.Lerp(rLegBot, new Vector3(0.2f, 0.38f, -0.78f), d);
        }
    }
}
