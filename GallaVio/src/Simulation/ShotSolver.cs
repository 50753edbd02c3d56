/*
 * Turns a player's contact with the ball into a launch. Each Execute method reads the player's
 * position, stick input, buffered charge and touch count, and from them picks a landing point plus
 * either a flight time or an apex height. It solves a launch velocity through MathUtil and calls
 * ball.Launch with a magnus vector and a glow value. Most methods then update the player's pose,
 * charge or cooldowns, and each returns a ShotResult with hit kind, sound, callout and reported
 * speed. Serve, bump, set, tip and spike share ComputeAimPoint to turn stick input into a court
 * point.
 */
using System;
using System.Numerics;
using GallaVio.Core;

namespace GallaVio.Simulation
{
    public static class ShotSolver
    {
        public static ShotResult ExecuteServe(Player server, Ball ball, in PlayerInput input)
        {
            // Being airborne is not enough for a jump serve: the server must also be above 0.35,
            // so a small hop counts as a standing serve.
            bool isJump = !(server.IsGrounded) && server.Position.Y > 0.35f;
            float targetTossY = isJump ? 2.75f : 2.05f;

            float toleranceDist = MathF.Abs(ball.Position.Y - targetTossY);
            float chargeBonus = server.BufferedShotCharge * 0.22f;
            // Quality drops by 1 per 1.15 of toss-height error and gains up to 0.22 from charge,
            // then is clamped to 0.2–1. Example: a standing serve with the ball at 2.40 has error
            // 0.35, giving 1 − 0.304 = 0.696; charge 0.5 adds 0.11, for 0.806.
            float serveQuality = MathUtil.Clamp(1.0f - (toleranceDist / 1.15f) + chargeBonus, 0.2f, 1.0f);

            // SideSign flips the raw stick axis, so a positive value means pushing toward the
            // opponent on either side. A value below −0.35 means pulled back, which picks the
            // shorter depth.
            float forwardInput = -input.MoveXZ.Y * server.SideSign;
            float sideInput = input.MoveXZ.X;

            // Jump serve has longer range (high velocity)
            float targetDepthZ = isJump ? (forwardInput < -0.35f ? 4.4f : 6.6f) : (forwardInput < -0.35f ? 4.2f : 5.6f);

            Vector2 serveAimXZ = ComputeAimPoint(server, in input, targetDepthZ);
            var finalTargetPoint = new Vector3(serveAimXZ.X, GameConfig.BallRadius, serveAimXZ.Y);

            // Quality is the blend factor between the slow and the fast time, so a better toss
            // gives a quicker ball.
            float flightTime = isJump
                ? MathUtil.Lerp(1.02f, 0.68f, serveQuality)
                : MathUtil.Lerp(1.52f, 1.12f, serveQuality);
            // Clearance passed to the solver is 2.82 for a jump serve and 3.20 for a standing
            // serve.
            float netClearanceY = 2.62f + (isJump ? 0.2f : 0.58f);
            Vector3 serveVel = MathUtil.SolveBallisticByTime(ball.Position, finalTargetPoint, flightTime, netClearanceY);

            // Jump-serve curve grows by 8 per unit of forward stick; pulling back adds nothing
            // because of the Max with zero. Side stick feeds the second component with its sign
            // flipped.
            float curveMagnitude = isJump ? (-20.0f - (MathF.Max(0f, forwardInput) * 8.0f)) : -5.0f;
            float magnusX = -sideInput * (isJump ? 22.0f : 14.0f);
            var serveMagnus = new Vector3(server.SideSign * curveMagnitude, magnusX, 0f);

            var hitKind = isJump ? HitKind.JumpServe : HitKind.Serve;
            ball.Launch(serveVel, serveMagnus, powerGlow: (isJump ? 1.15f : 0.45f) + chargeBonus);

            // chargeBonus already captured BufferedShotCharge above, so clearing it here does not
            // change this serve.
            server.HitCooldownTimer = GameConfig.PlayerHitCooldown;
            server.ShotCharge = 0f;
            server.BufferedShotCharge = 0f;
            server.TriggerPose(isJump ? PlayerAnimPose.Spike : PlayerAnimPose.Bump, 0.35f);

            float speedKmh = serveVel.Length() * 4.6f;
            bool hasSide = MathF.Abs(sideInput) > 0.45f;
            string callout = isJump
                ? (hasSide ? "CURVE SERVE!" : "JUMP SERVE!")
                : (forwardInput < -0.45f ? "FLOAT SERVE!" : (hasSide ? "HOOK SERVE!" : "SERVE"));

            // Only a jump serve above 0.72 quality gets the perfect sound, full volume and nonzero
            // values in the two slots before speed.
            if (isJump && serveQuality > 0.72f)
            {
                return new ShotResult(hitKind, SoundEvent.PerfectSpike, 1.0f, callout, 0.038f, 0.35f, speedKmh);
            }
            return new ShotResult(hitKind, isJump ? SoundEvent.Spike : SoundEvent.Bump, 0.85f, callout, 0f, 0f, speedKmh);
        }

        public static ShotResult ExecuteBump(Player p, Player? teammate, Ball ball, MatchState state, in PlayerInput input)
        {
            bool isReceive = (state.TouchesOnSide == 1);
            // A ball faster than 9.5 counts as a serve rally even when the flag is off. That lets
            // a lone player still receive toward a setting spot.
            bool isServeRally = state.IsServeRally || ball.Velocity.Length() > 9.5f;
            bool isSetterReceive = isReceive && (teammate != null || isServeRally);

            Vector3 setterTarget;
            float apexY;

            // Without a teammate, the lane is 45% of the player's X plus 1.4 per unit of side
            // stick, clamped to ±2.4. Example: a teammate at X 3.0 gives a lane of 1.95.
            if (isSetterReceive)
            {
                // Esquiva un poco del centro: 65% de la X del pasador + inclinación suave del jugador
                float setterLaneX = teammate != null
                    ? MathUtil.Clamp(teammate.Position.X * 0.65f, -2.8f, 2.8f)
                    : MathUtil.Clamp(p.Position.X * 0.45f + input.MoveXZ.X * 1.4f, -2.4f, 2.4f);
                // The target sits on the player's own half (SideSign), so the receive stays on
                // this side for the next touch.
                setterTarget = new Vector3(setterLaneX, 2.15f, p.SideSign * 2.15f);
                apexY = 4.85f;
            }
            else
            {
                // A free ball aims over the net at default depth 5.5, with a slightly higher apex
                // than a receive.
                Vector2 aimXZ = ComputeAimPoint(p, in input, 5.5f);
                setterTarget = new Vector3(aimXZ.X, GameConfig.BallRadius, aimXZ.Y);
                apexY = 5.15f;
            }

            Vector3 bumpVel = MathUtil.SolveBallisticByApex(ball.Position, setterTarget, apexY);
            ball.Launch(bumpVel, new Vector3(p.SideSign * 4.5f, 0, 0), 0.25f);

            p.TriggerPose(PlayerAnimPose.Bump, 0.32f);
            p.SquashStretch = 1.14f;
            return new ShotResult(HitKind.Bump, SoundEvent.Bump, 0.8f, isSetterReceive ? "RECEIVE!" : "FREE BALL", 0.0f, 0.0f, bumpVel.Length() * 4.6f);
        }

        /// <summary>
        /// state is optional and is read only for partner commands. Touches below 2 set, and later
        /// touches send the ball across.
        /// </summary>
        public static ShotResult ExecuteSetOrTip(Player p, Player? teammate, Ball ball, int currentTouchesOnSide, in PlayerInput input, MatchState? state = null)
        {
            // Cara a cara en la red y en segundo toque -> Feint / Tip, pero NUNCA en un balón de SERVICIO (Primer Toque)
            if (p.IsGrounded == false && Math.Abs(p.Position.Z) < 2.6f && currentTouchesOnSide >= 1)
            {
                // En segundo toque cara a cara -> Head Tap (caída muerta plana pegada a la malla, aún válida)
                Vector2 tAim = ComputeAimPoint(p, in input, 2.4f);
                // Whatever the aim's sign, depth is forced onto the opponent's half, 1.4–3.8 from
                // the net, which keeps the tip short.
                var tapTarget = new Vector3(tAim.X, GameConfig.BallRadius, -p.SideSign * MathUtil.Clamp(MathF.Abs(tAim.Y), 1.4f, 3.8f));
                Vector3 tipVel = MathUtil.SolveBallisticByTime(ball.Position, tapTarget, 0.78f, 2.87f);
                ball.Launch(tipVel, new Vector3(0, 3.0f, 0), 0.35f);
                p.TriggerPose(PlayerAnimPose.Set, 0.32f);
                return new ShotResult(HitKind.Tip, SoundEvent.Set, 0.8f, "FEINT TIP!", 0.0f, 0.0f, tipVel.Length() * 4.6f);
            }

            string callout = null!;
            Vector3 setterTarget;
            float apexY;

            if (currentTouchesOnSide < 2)
            {
                if (teammate != null)
                {
                    // Partner commands steer the set only for the Home team and only while
                    // PartnerCommandTimer runs. Otherwise the lane follows the teammate.
                    bool partnerWantQuick = p.Team == Team.Home && state != null && state.PartnerCommandTimer > 0f && state.ActivePartnerCommand == TeammateCallout.QuickSet;
                    bool partnerWantDirect = p.Team == Team.Home && state != null && state.PartnerCommandTimer > 0f && state.ActivePartnerCommand == TeammateCallout.SetMe;

                    // For a human teammate, the setter's side stick nudges the lane by 1.2 per
                    // unit; an AI teammate's X is used as is.
                    float laneBaseX = partnerWantQuick || partnerWantDirect
                        ? state?.RequestedSetLaneX ?? 0f
                        : teammate.Position.X + (teammate.IsHuman ? input.MoveXZ.X * 1.2f : 0f);

                    float setterLaneX = MathUtil.Clamp(laneBaseX, -3.2f, 3.2f);
                    // A quick set is lower and nearer the net (2.55 up, 1.35 in, apex 3.95) than
                    // the regular set (2.75, 1.65, apex 4.95).
                    if (partnerWantQuick)
                    {
                        // Pegado a la red, apex bajo de 2.55m -> ataque de primera línea relámpago
                        setterTarget = new Vector3(setterLaneX, 2.55f, p.SideSign * 1.35f);
                        apexY = 3.95f;
                        callout = "QUICK SET!";
                    }
                    else
                    {
                        setterTarget = new Vector3(setterLaneX, 2.75f, p.SideSign * 1.65f);
                        apexY = 4.95f;
                        callout = partnerWantDirect ? "TARGET SET!" : "NICE SET!";
                    }
                }
                else
                {
                    // A self set moves 1.6 per unit of side stick from the player's own X, clamped
                    // to ±3.0.
                    float lateral = MathUtil.Clamp(p.Position.X + input.MoveXZ.X * 1.6f, -3.0f, 3.0f);
                    setterTarget = new Vector3(lateral, 2.75f, p.SideSign * 1.7f);
                    apexY = 5.1f;
                    callout = "SELF SET!";
                }
            }
            else
            {
                // Third touch: send it over
                Vector2 aim = ComputeAimPoint(p, in input, 6.4f);
                // The third-touch target is on the floor across the net, so this is a lob and
                // callout stays null.
                setterTarget = new Vector3(aim.X, GameConfig.BallRadius, aim.Y);
                apexY = 5.2f;
            }

            Vector3 setVel = MathUtil.SolveBallisticByApex(ball.Position, setterTarget, apexY);
            ball.Launch(setVel, new Vector3(0, 2.0f, 0), 0.35f);

            p.TriggerPose(PlayerAnimPose.Set, 0.32f);
            p.SquashStretch = 1.16f;
            return new ShotResult(HitKind.Set, SoundEvent.Set, 0.85f, currentTouchesOnSide < 2 ? callout : null, 0.0f, 0.0f, setVel.Length() * 4.6f);
        }

        public static ShotResult ExecuteSpike(Player p, Ball ball, in PlayerInput input)
        {
            float distToBall = Vector3.Distance(p.Position + new Vector3(0, 1.55f, 0), ball.Position);

            // Height counts from 2.15 and saturates 1.10 higher. Timing peaks when vertical speed
            // is near zero. Position measures from a point 1.55 above the player.
            float heightRatio = MathUtil.Clamp((ball.Position.Y - 2.15f) / 1.10f, 0f, 1f);
            float timingScore = 1.0f - MathUtil.Clamp(MathF.Abs(p.Velocity.Y) / 6.5f, 0f, 1f);
            float positionScore = 1.0f - MathUtil.Clamp(distToBall / GameConfig.AirHitRadius, 0f, 1f);

            float chargeBonus = p.BufferedShotCharge * 0.22f;
            // Example: ball at 2.70 (height 0.5), vertical speed 1.3 (timing 0.8), position 0.5,
            // no charge gives 0.21 + 0.224 + 0.11 = 0.544, below the perfect mark.
            float attackQuality = MathUtil.Clamp((heightRatio * 0.42f) + (timingScore * 0.28f) + (positionScore * 0.22f) + chargeBonus, 0.15f, 1.0f);

            // Contact below 2.32 is a roll shot: depth 5.8, slower reach and a 2.98 clearance.
            bool jumpedAtPeak = ball.Position.Y >= 2.32f;
            bool isPerfectSpike = jumpedAtPeak && (attackQuality >= 0.72f && ball.Position.Y >= 2.45f);
            HitKind spikeHitKind = isPerfectSpike ? HitKind.PerfectSpike : HitKind.Spike;

            float forwardInput = -input.MoveXZ.Y * p.SideSign;
            float sideInput = input.MoveXZ.X;

            float targetDepthZ = !jumpedAtPeak
                ? 5.8f
                : (isPerfectSpike
                    ? (forwardInput < -0.35f ? 3.2f : 4.2f)
                    : (forwardInput < -0.35f ? 3.8f : 5.2f));

            Vector2 spikeAimXZ = ComputeAimPoint(p, in input, targetDepthZ);
            var finalTargetPoint = new Vector3(spikeAimXZ.X, GameConfig.BallRadius, spikeAimXZ.Y);
            float distToTargetXZ = MathUtil.HorizontalDist(ball.Position, finalTargetPoint);

            // Charge scales the launch speed of a peak spike
            float chargeMultiplier = 1.0f + (p.BufferedShotCharge * 0.24f);
            // By the conditional's precedence, charge scales only the peak-spike branch. Example:
            // 7 m on a perfect spike gives 7 / 21 = 0.33 s, or 0.27 s with charge 1 (reach 26.04).
            float horizontalReach = !jumpedAtPeak ? MathUtil.Lerp(11.5f, 13.8f, attackQuality) : (isPerfectSpike ? 21.0f : MathUtil.Lerp(14.5f, 18.2f, attackQuality)) * chargeMultiplier;
            // The clamp keeps very near aims from asking for less than 0.24 s and far aims from
            // more than 0.92 s.
            float flightTime = MathUtil.Clamp(distToTargetXZ / horizontalReach, 0.24f, 0.92f);

            float netClearanceY = jumpedAtPeak ? (2.62f + (isPerfectSpike ? 0.14f : 0.22f)) : 2.98f;
            Vector3 spikeVel = MathUtil.SolveBallisticByTime(ball.Position, finalTargetPoint, flightTime, netClearanceY);

            // Perfect spikes curve harder, −28 against −19, plus 9 per unit of forward stick.
            float curveMagnitude = (isPerfectSpike ? -28.0f : -19.0f) - (MathF.Max(0f, forwardInput) * 9.0f);
            float magnusX = -sideInput * 24.0f;
            var spikeMagnus = new Vector3(p.SideSign * curveMagnitude, magnusX, 0f);

            ball.Launch(spikeVel, spikeMagnus, powerGlow: (isPerfectSpike ? 1.5f : (jumpedAtPeak ? 1.0f : 0.65f)) + chargeBonus);

            p.ShotCharge = 0f;
            p.BufferedShotCharge = 0f;
            p.TriggerPose(PlayerAnimPose.Spike, 0.38f);
            p.SquashStretch = 1.25f;
            float speedKmh = spikeVel.Length() * 4.6f;

            bool hasSide = MathF.Abs(sideInput) > 0.45f;
            bool hasCut = forwardInput < -0.45f;
            string callout = !jumpedAtPeak
                ? "ROLL SHOT!"
                : (isPerfectSpike
                    ? (hasSide ? "CURVE THUNDER!" : "PERFECT SPIKE!")
                    : (hasCut ? "CUT SHOT!" : (hasSide ? "CURVE SPIKE!" : "SPIKE!")));

            if (!isPerfectSpike)
            {
                return new ShotResult(spikeHitKind, SoundEvent.Spike, 0.9f, callout, 0.028f, 0.28f, speedKmh);
            }
            return new ShotResult(spikeHitKind, SoundEvent.PerfectSpike, 1.0f, callout, 0.05f, 0.55f, speedKmh);
        }

        public static ShotResult ExecuteBlock(Player p, Ball ball, Random rng)
        {
            p.HitCooldownTimer = GameConfig.PlayerHitCooldown;
            p.TriggerPose(PlayerAnimPose.Block, 0.42f);

            // Any one condition gives a roof block: still high, not falling faster than 1.0, or a
            // pending hit buffer. Either way, the buffer is consumed here.
            bool isRoofBlock = p.Position.Y >= 0.72f || p.Velocity.Y >= -1.0f || p.HitBufferTimer > 0f;
            p.HitBufferTimer = 0f;

            if (isRoofBlock)
            {
                var oppSideSign = p.SideSign == 1 ? -1 : 1;
                // The roof landing scatters ±1.1 around the ball's X, within ±3.7, and lands
                // 1.8–4.4 deep on the opponent's half.
                var blockLandingX = MathUtil.Clamp(ball.Position.X + ((float)rng.NextDouble() - 0.5f) * 2.2f, -3.7f, 3.7f);
                var blockLandingZ = oppSideSign * (1.8f + ((float)rng.NextDouble() * 2.6f));
                var roofTarget = new Vector3(blockLandingX, GameConfig.BallRadius, blockLandingZ);
                ball.NetHitCooldown = 0.16f;

                Vector3 blockVel = MathUtil.SolveBallisticByTime(ball.Position, roofTarget, 0.46f, 2.28f);
                ball.Launch(blockVel, new Vector3(oppSideSign * 14.0f, 0, 0), 1.2f);
                return new ShotResult(HitKind.Block, SoundEvent.Block, 1.0f, "ROOF BLOCK!", 0.048f, 0.5f, blockVel.Length() * 4.6f);
            }

            var safeSide = p.SideSign;
            // A soft block pulls toward centre (60% of ball X, ±0.8 jitter) and lands 2.6–4.4 deep
            // on the blocker's own half, 1.8 up, leaving a playable ball.
            var safeLandingX = MathUtil.Clamp(ball.Position.X * 0.6f + ((float)rng.NextDouble() - 0.5f) * 1.6f, -2.8f, 2.8f);
            var safeLandingZ = safeSide * (2.6f + ((float)rng.NextDouble() * 1.8f));
            var safeTarget = new Vector3(safeLandingX, 1.8f, safeLandingZ);
            ball.NetHitCooldown = 0.16f;

            Vector3 softBlockVel = MathUtil.SolveBallisticByApex(ball.Position, safeTarget, 4.75f);
            ball.Launch(softBlockVel, new Vector3(safeSide * 5.0f, 0, 0), 0.45f);
            return new ShotResult(HitKind.SoftBlock, SoundEvent.Bump, 0.85f, "SOFT BLOCK!", 0.02f, 0.18f, softBlockVel.Length() * 4.6f);
        }

        public static ShotResult ExecuteDiveSave(Player p, Player? teammate, Ball ball, int nextTouchesOnSide)
        {
            Vector3 diveTarget;
            // The ball goes to the teammate only while touches remain; otherwise it is sent to the
            // centre of the opponent's half. Dive saves leave player state unchanged.
            if (teammate != null && nextTouchesOnSide < GameConfig.MaxTouchesPerSide)
            {
                diveTarget = new Vector3(MathUtil.Clamp(teammate.Position.X, -2.5f, 2.5f), 2.0f, p.SideSign * 3.0f);
            }
            else
            {
                diveTarget = new Vector3(0f, GameConfig.BallRadius, -p.SideSign * 4.5f);
            }

            Vector3 diveVel = MathUtil.SolveBallisticByApex(ball.Position, diveTarget, 5.1f);
            ball.Launch(diveVel, new Vector3(p.SideSign * 6.0f, 0, 0), 0.55f);
            return new ShotResult(HitKind.DiveSave, SoundEvent.Dive, 0.95f, "PANCAKE SAVE!", 0.024f, 0.0f, diveVel.Length() * 4.6f);
        }

        public static Vector2 ComputeAimPoint(Player p, in PlayerInput input, float defaultDepth)
        {
            float forwardSign = -p.SideSign;

            // An explicit aim is only clamped to ±4.1 by ±8.5, and its sign is used as given.
            if (input.HasExplicitAim)
            {
                return new Vector2(
                    MathUtil.Clamp(input.AimTargetXZ.X, -4.1f, 4.1f),
                    MathUtil.Clamp(input.AimTargetXZ.Y, -8.5f, 8.5f));
            }

            // Example: a player at X 2.0 with side stick 0.5 gives 0.7 + 1.8 = 2.5; the stick
            // alone reaches 3.6 before the ±3.95 clamp.
            float lateralOffset = MathUtil.Clamp(p.Position.X * 0.35f + input.MoveXZ.X * 3.6f, -3.95f, 3.95f);
            // This equals 2.2 × forward input. Full forward stick therefore lengthens the default
            // depth by 2.2 m, and full back stick shortens it by 2.2 m, as the shorter cut and
            // short-serve depths the callers pick for a back stick expect.
            float forwardOffset = -input.MoveXZ.Y * p.SideSign * 2.2f;
            // Depth is clamped to 2.0–8.35 before the sign is applied. The point always lands on
            // the opponent's half, since forwardSign is −SideSign. For example, a default of 5.5
            // with full back stick gives 3.3.
            float targetDepthZ = forwardSign * MathUtil.Clamp(defaultDepth + forwardOffset, 2.0f, 8.35f);

            return new Vector2(lateralOffset, targetDepthZ);
        }
    }
}
