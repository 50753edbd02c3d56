/*
 * Holds one volleyball player's movement, input-buffer, stamina and animation state and advances
 * it one frame at a time. ResetTo puts a player back into a resting state at a given position, and
 * Step then advances it each frame using that frame's input. Step always runs in the same order:
 * tick the timers, buffer hit, set and jump input, resolve jump cancels and dives, apply movement
 * or damping, integrate gravity and position, clamp to the team's half or serve box, then update
 * the animation blends. TriggerPose and Say set a short-lived pose and callout, and Step counts
 * them down and clears them.
 */
using System;
using System.Numerics;
using GallaVio.Core;

namespace GallaVio.Simulation;

/// <summary>
/// A volleyball player - either human-piloted or bot-driven.
/// </summary>
public sealed class Player
{
    public int Id              { get; }
    public string Name         { get; set; }
    public Team Team           { get; }
    public int Slot            { get; }
    public int LobbySlotIndex  { get; set; }
    public bool IsHuman        { get; set; }
    public AeroSkinId SkinId   { get; set; }
    public AeroHatId HatId     { get; set; }

    public Vector3 Position;
    public Vector3 Velocity;
    public float FacingYaw;
    public bool IsGrounded = true;
    public float Stamina = 1f;
    public bool IsStrafing;
    /// <summary>
    /// Ranges from 0 to 1 and rises at 1.85 per second while hit is held, so it is full after about
    /// 0.54 s.
    /// </summary>
    public float ShotCharge;
    /// <summary>
    /// The charge a buffered hit carries: at least 0.20 on a press, and reset to 0 once the hit
    /// buffer expires while hit is not held.
    /// </summary>
    public float BufferedShotCharge;
    /// <summary>
    /// The previous frame's HitHeld, kept so that Step can detect a release.
    /// </summary>
    private bool _wasHitHeld;
    public bool IsDiving;
    public float DiveTimer;
    public float DiveRecoveryTimer;
    public float DiveCooldownTimer;
    public Vector3 DiveDirection;
    public float HitBufferTimer;
    public float SetBufferTimer;
    public float JumpBufferTimer;
    public float HitCooldownTimer;
    /// <summary>
    /// A grace window that lets a buffered jump still fire for up to 0.15 s after the player leaves
    /// the ground.
    /// </summary>
    public float CoyoteTimer;
    /// <summary>
    /// A visual scale that Step relaxes toward 1; it is set to 0.78 on a dive, 1.24 on a jump and
    /// 0.80 on a hard landing.
    /// </summary>
    public float SquashStretch = 1f;
    public PlayerAnimPose Pose = PlayerAnimPose.Idle;
    public float PoseTimer;
    public float RunCycle;
    public float RunBlend;
    public float DiveBlend;
    public string? CalloutText;
    public float CalloutTimer;

    /// <summary>+1 for Home (+Z), -1 for Away (-Z).</summary>
    public float SideSign => Team == Team.Home ? 1f : -1f;

    public Player(int id, string name, Team team, int slot, bool isHuman)
    {
        Id = id; Name = name; Team = team; Slot = slot; IsHuman = isHuman;
        // Step measures yaw as Atan2(-x, -z), so 0 looks along -Z. Home, which plays on +Z,
        // therefore starts facing the net side, and Away gets π.
        FacingYaw = team == Team.Home ? 0f : MathF.PI;

        // Any pairing not listed, such as Away slot 1 or a slot above 1, gets GoldenSun.
        SkinId = (team, slot) switch
        {
            (Team.Home, 0) => AeroSkinId.SkyAqua,
            (Team.Home, 1) => AeroSkinId.EmeraldMint,
            (Team.Away, 0) => AeroSkinId.SunsetCoral,
            _              => AeroSkinId.GoldenSun,
        };
        // Slot 0 gets hat value 0 and every other slot gets value 1.
        HatId = (AeroHatId)(slot == 0 ? 0 : 1);
    }

    public void ResetTo(Vector3 pos)
    {
        // Clears motion, timers, pose and callout but leaves Name, IsHuman, LobbySlotIndex, SkinId
        // and HatId unchanged.
        Position = pos;
        Velocity = Vector3.Zero;
        FacingYaw = Team == Team.Home ? 0f : MathF.PI;
        IsGrounded = true;
        Stamina = 1f;
        IsStrafing = false;
        ShotCharge = 0f;
        BufferedShotCharge = 0f;
        _wasHitHeld = false;
        IsDiving = false;
        DiveTimer = 0f;
        DiveRecoveryTimer = 0f;
        DiveCooldownTimer = 0f;
        HitBufferTimer = 0f;
        SetBufferTimer = 0f;
        JumpBufferTimer = 0f;
        HitCooldownTimer = 0f;
        CoyoteTimer = 0f;
        Pose = PlayerAnimPose.Idle;
        PoseTimer = 0f;
        RunCycle = 0f;
        RunBlend = 0f;
        DiveBlend = 0f;
        SquashStretch = 1f;
        CalloutText = null;
        CalloutTimer = 0f;
    }

    public void TriggerPose(PlayerAnimPose pose, float duration)
    {
        Pose = pose;
        // The pose holds until PoseTimer reaches 0. After that, Step picks the pose from the
        // player's state each frame.
        PoseTimer = duration;
    }

    public void Say(string text, float duration = 0.85f)
    {
        CalloutText = text;
        // Step clears the text once the timer runs out.
        CalloutTimer = duration;
    }

    /// <summary>Advance <paramref name="dt"/> seconds with the given input.</summary>
    /// <param name="ballPos">Where the ball is (used for dive heading / facing).</param>
    /// <param name="restrictToServeBox">While true, the player is held in their
    /// back-court service zone.</param>
    public void Step(float dt, in PlayerInput input, bool allowMove,
                     bool restrictToServeBox, Vector3 ballPos)
    {
        // ---- timers
        if (HitBufferTimer > 0f) HitBufferTimer = MathF.Max(0f, HitBufferTimer - dt);
        // Each timer counts down and is floored at 0, so a 0.3 s timer reaches exactly 0 and never
        // goes negative.
        if (SetBufferTimer > 0f) SetBufferTimer = MathF.Max(0f, SetBufferTimer - dt);
        if (JumpBufferTimer > 0f) JumpBufferTimer = MathF.Max(0f, JumpBufferTimer - dt);
        if (HitCooldownTimer > 0f) HitCooldownTimer = MathF.Max(0f, HitCooldownTimer - dt);
        if (DiveCooldownTimer > 0f) DiveCooldownTimer = MathF.Max(0f, DiveCooldownTimer - dt);
        if (PoseTimer > 0f) PoseTimer = MathF.Max(0f, PoseTimer - dt);
        if (CalloutTimer > 0f)
        {
            CalloutTimer = MathF.Max(0f, CalloutTimer - dt);
            if (CalloutTimer <= 0f) CalloutText = null;
        }

        // ---- input buffering
        if (input.HitPressed) { HitBufferTimer = GameConfig.HitBufferTime; BufferedShotCharge = MathF.Max(BufferedShotCharge, 0.20f); }
        if (input.HitHeld)
        {
            // Example: starting from 0, holding for 0.3 s gives 0.555.
            ShotCharge = MathUtil.Clamp(ShotCharge + dt * 1.85f, 0f, 1f);
            BufferedShotCharge = MathF.Max(BufferedShotCharge, ShotCharge);
            // While airborne with more than 0.15 charge, the hit buffer is kept at 0.08 s or more,
            // so a held hit can connect without a release.
            if (!IsGrounded && ShotCharge > 0.15f) HitBufferTimer = MathF.Max(HitBufferTimer, 0.08f);
        }
        else
        {
            // Releasing after charging past 0.12 buffers a hit that carries the charge reached.
            if (_wasHitHeld && ShotCharge > 0.12f) { HitBufferTimer = GameConfig.HitBufferTime; BufferedShotCharge = ShotCharge; }
            ShotCharge = MathUtil.Damp(ShotCharge, 0f, 16f, dt);
            // Drops the stored charge once the buffer has lapsed, so it cannot carry into a later
            // hit.
            if (HitBufferTimer <= 0f) BufferedShotCharge = 0f;
        }
        _wasHitHeld = input.HitHeld;
        if (input.SetPressed) SetBufferTimer = GameConfig.HitBufferTime;
        // In the else branch, holding jump while falling below 0.48 m keeps a 0.10 s buffer, so
        // the jump fires on landing.
        if (input.JumpPressed) JumpBufferTimer = GameConfig.JumpBufferTime;
        else if (input.JumpHeld && !IsGrounded && Velocity.Y < 0f && Position.Y < 0.48f)
            JumpBufferTimer = MathF.Max(JumpBufferTimer, 0.10f);

        IsStrafing = input.Strafe;
        SquashStretch = MathUtil.Damp(SquashStretch, 1f, 14f, dt);

        // Refreshed while grounded or nearly grounded (0.06 m or lower and rising no faster than
        // 0.25); otherwise it decays in the air.
        if (IsGrounded || (Position.Y <= 0.06f && Velocity.Y <= 0.25f)) CoyoteTimer = 0.15f;
        else CoyoteTimer = MathF.Max(0f, CoyoteTimer - dt);

        // A buffered jump cancels dive recovery, or the tail end of a dive.
        if (JumpBufferTimer > 0f && CoyoteTimer > 0f && DiveRecoveryTimer > 0f)
            DiveRecoveryTimer = 0f;
        // Ends a low dive during its last 0.14 s. Because recovery is zeroed and coyote time is
        // set to 0.12, the movement branch below can jump in the same frame when allowMove is
        // true.
        if (JumpBufferTimer > 0f && IsDiving && DiveTimer < 0.14f && Position.Y <= 0.20f)
        {
            IsDiving = false;
            DiveTimer = 0f;
            DiveRecoveryTimer = 0f;
            CoyoteTimer = 0.12f;
        }

        // ---- dive trigger
        if (allowMove && !restrictToServeBox && input.DivePressed && IsGrounded && !IsDiving &&
            DiveRecoveryTimer <= 0f && DiveCooldownTimer <= 0f)
        {
            Vector3 dir = new(input.MoveXZ.X, 0f, input.MoveXZ.Y);
            // Stick input below 0.2 magnitude (0.04 squared) counts as none, so the dive heads
            // toward the ball instead.
            if (dir.LengthSquared() < 0.04f) dir = MathUtil.NormalizeXZ(ballPos - Position);
            // If the ball is also too close, the dive heads toward -SideSign along Z: -Z for Home,
            // +Z for Away.
            if (dir.LengthSquared() < 0.04f) dir = new Vector3(0f, 0f, -SideSign); else dir = Vector3.Normalize(dir);

            IsDiving = true;
            DiveTimer = GameConfig.DiveDuration;
            DiveCooldownTimer = GameConfig.DiveCooldown;
            DiveDirection = dir;
            Velocity.X = dir.X * GameConfig.DiveSpeed;
            Velocity.Z = dir.Z * GameConfig.DiveSpeed;
            // A small upward hop so the dive leaves the ground and gravity applies.
            Velocity.Y = 1.6f;
            IsGrounded = false;
            FacingYaw = MathF.Atan2(-dir.X, -dir.Z);
            TriggerPose(PlayerAnimPose.Dive, 0.51f);
            SquashStretch = 0.78f;
        }

        if (IsDiving)
        {
            DiveTimer -= dt;
            // Example: at dt = 1/60 the factor is 0.96 per frame. The floor at 0 stops a large dt
            // from reversing the velocity.
            float decay = MathF.Max(0f, 1f - 2.4f * dt);
            Velocity.X *= decay; Velocity.Z *= decay;
            // A finished dive moves straight into recovery, which blocks movement control.
            if (DiveTimer <= 0f) { IsDiving = false; DiveRecoveryTimer = GameConfig.DiveRecovery; }
        }
        else if (DiveRecoveryTimer > 0f)
        {
            // During recovery there is no steering; horizontal speed only damps toward 0.
            DiveRecoveryTimer -= dt;
            Velocity.X = MathUtil.Damp(Velocity.X, 0f, 12f, dt);
            Velocity.Z = MathUtil.Damp(Velocity.Z, 0f, 12f, dt);
        }
        else if (allowMove)
        {
            Vector2 m = input.MoveXZ;
            float mag = m.Length();
            // Caps stick length at 1, so the diagonal (1,1) becomes about (0.707, 0.707) and is
            // not faster.
            if (mag > 1f) m /= mag;
            // Sprinting needs real input, more than 0.05 stamina and ground contact; in every
            // other case stamina regenerates.
            bool sprinting = input.Sprint && mag > 0.15f && Stamina > 0.05f && IsGrounded;
            float speed = sprinting ? GameConfig.PlayerSprintSpeed : GameConfig.PlayerMoveSpeed;
            if (sprinting) Stamina = MathF.Max(0f, Stamina - GameConfig.StaminaDrainPerSec * dt);
            else Stamina = MathF.Min(1f, Stamina + GameConfig.StaminaRegenPerSec * dt);

            Vector3 target = new(m.X * speed, 0f, m.Y * speed);
            float accel = IsGrounded ? GameConfig.PlayerAccel : GameConfig.PlayerAirAccel;
            Vector3 horiz = new(Velocity.X, 0f, Velocity.Z);
            Vector3 diff = target - horiz;
            float maxChange = accel * dt;
            // Moves the horizontal velocity toward the target by at most accel·dt, and snaps to
            // the target once it is within reach.
            if (diff.Length() <= maxChange) horiz = target;
            else horiz += Vector3.Normalize(diff) * maxChange;
            Velocity.X = horiz.X; Velocity.Z = horiz.Z;

            // Both timers are cleared so that one press produces only one jump.
            if (JumpBufferTimer > 0f && CoyoteTimer > 0f)
            {
                Velocity.Y = GameConfig.PlayerJumpVel;
                IsGrounded = false;
                CoyoteTimer = 0f;
                JumpBufferTimer = 0f;
                SquashStretch = 1.24f;
                TriggerPose(PlayerAnimPose.Jump, 0.35f);
            }

            // Facing: toward the net when strafing, otherwise toward the move
            // direction; if you're standing still, face the ball (or the net
            // when the ball is close).
            float toHomeYaw = Team == Team.Home ? 0f : MathF.PI;
            if (IsStrafing)
            {
                FacingYaw = MathUtil.MoveTowardsAngle(FacingYaw, toHomeYaw, 16f * dt);
            }
            else if (mag > 0.5f)
            {
                float yaw = MathF.Atan2(-m.X, -m.Y);
                FacingYaw = MathUtil.MoveTowardsAngle(FacingYaw, yaw, 11f * dt);
            }
            else
            {
                Vector3 toBall = ballPos - Position;
                // Faces the ball only when it is more than 1.1 m away horizontally; closer than
                // that, the player faces the same way it does when strafing.
                float yaw = MathF.Sqrt(toBall.X * toBall.X + toBall.Z * toBall.Z) > 1.1f
                    ? MathF.Atan2(-toBall.X, -toBall.Z) : toHomeYaw;
                FacingYaw = MathUtil.MoveTowardsAngle(FacingYaw, yaw, 7.5f * dt);
            }
        }
        else
        {
            // With movement disallowed, horizontal speed damps to rest and stamina still
            // regenerates.
            Velocity.X = MathUtil.Damp(Velocity.X, 0f, 10f, dt);
            Velocity.Z = MathUtil.Damp(Velocity.Z, 0f, 10f, dt);
            Stamina = MathF.Min(1f, Stamina + GameConfig.StaminaRegenPerSec * dt);
        }

        // Gravity also applies whenever the player is rising, not only when IsGrounded is false.
        if (!IsGrounded || Velocity.Y > 0f)
            Velocity.Y -= GameConfig.PlayerGravity * dt;

        Position += Velocity * dt;
        // Landing snaps the player to Y = 0; landing faster than 3 m/s downward adds a squash.
        if (Position.Y <= 0f)
        {
            if (!IsGrounded && Velocity.Y < -3.0f) SquashStretch = 0.80f;
            Position.Y = 0f;
            Velocity.Y = 0f;
            IsGrounded = true;
        }

        // ---- clamp to own half (serving window aside)
        float sideLimit = 7.9f; // X clamp applies in both states
        // The X limit applies in both branches, and the serve box then narrows it further to ±4.3.
        Position.X = MathUtil.Clamp(Position.X, -sideLimit, sideLimit);
        if (restrictToServeBox)
        {
            // Home is held between 9.28 and 11.4 on Z, mirrored for Away. While airborne the front
            // bound relaxes to 7.75, and once grounded the clamp pushes the player back to 9.28.
            float minZ = IsGrounded ? 9.28f : 7.75f;
            float maxZ = 11.4f;
            if (Team == Team.Home) Position.Z = MathUtil.Clamp(Position.Z, minZ, maxZ);
            else                   Position.Z = MathUtil.Clamp(Position.Z, -maxZ, -minZ);
            Position.X = MathUtil.Clamp(Position.X, -4.3f, 4.3f);
        }
        else
        {
            // Keeps each team between 0.58 and 12.8 from Z = 0 on its own side.
            const float minZ = 0.58f;
            const float maxZ = 12.8f;
            if (Team == Team.Home) Position.Z = MathUtil.Clamp(Position.Z, minZ, maxZ);
            else                   Position.Z = MathUtil.Clamp(Position.Z, -maxZ, -minZ);
        }

        // ---- animation blends
        float horizSpeed = MathF.Sqrt(Velocity.X * Velocity.X + Velocity.Z * Velocity.Z);
        // Example: moving at 1.5 times PlayerMoveSpeed gives the 1.2 cap. The target is 0 while
        // airborne or diving.
        float targetRun = IsGrounded && !IsDiving ? MathUtil.Clamp(horizSpeed / GameConfig.PlayerMoveSpeed, 0f, 1.2f) : 0f;
        RunBlend = MathUtil.Damp(RunBlend, targetRun, 14f, dt);
        DiveBlend = MathUtil.Damp(DiveBlend, IsDiving ? 1f : 0f, 18f, dt);
        // Advances at no less than the rate for speed 1.8, so slow shuffles still animate.
        if (RunBlend > 0.01f) RunCycle += MathF.Max(1.8f, horizSpeed) * dt * 1.55f;

        // Once a triggered pose has expired, the pose comes from state in priority order: dive,
        // then airborne, then running above 0.45, then idle.
        if (PoseTimer <= 0f)
        {
            if (IsDiving) Pose = PlayerAnimPose.Dive;
            else if (!IsGrounded) Pose = PlayerAnimPose.Jump;
            else if (horizSpeed > 0.45f) Pose = PlayerAnimPose.Run;
            else Pose = PlayerAnimPose.Idle;
        }
    }
}
