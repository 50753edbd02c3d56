/*
 * Simulates one ball per tick: it advances the flight, resolves contact with the net, antennas,
 * posts, floor and outer walls, and keeps a short trail of recent positions. `Launch` sets
 * `IsLive` so that `Step` integrates the ball, and `Reset` parks it motionless at a position.
 * `Step` applies gravity, spin, wind and drag, then moves and rotates the ball, then calls
 * `ResolveNetCollision`, then tests for a net-plane crossing, a floor bounce and the wall limits,
 * in that order. Each `Step` returns a `BallStepResult` with the event flags, a contact point, an
 * impact speed and the velocity before any collision. Collision responses draw from one shared
 * `Random`, so repeated identical shots scatter differently.
 */
using System.Numerics;
using GallaVio.Core;

namespace GallaVio.Simulation;

public sealed class Ball
{
    public Vector3 Position;
    public Vector3 Velocity;
    public Quaternion Orientation = Quaternion.Identity;
    public Vector3 AngularVelocity;
    public float PowerGlow;
    public bool IsLive;
    /// <summary>
    /// Each of these three timers counts down to zero in `Step`, including steps where the ball is
    /// not live. `NetHitCooldown` is set to 0.14 or 0.15 on a reported net contact; while it is
    /// positive, net contacts still deflect the ball but are not reported.
    /// </summary>
    public float NetHitCooldown;
    public float ContactCooldown;
    /// <summary>
    /// Set to 0.45 on each reported net hit, with `NetRippleX` holding the contact X clamped to the
    /// net's half width.
    /// </summary>
    public float NetRippleTimer;
    public float NetRippleX;

    /// <summary>
    /// Newest sample sits at index 0 and older samples at higher indices; only the first
    /// `_trailCount` entries are valid.
    /// </summary>
    private readonly TrailSample[] _trail = new TrailSample[MaxTrailSamples];
    private int _trailCount;
    private float _trailEmitAccum;
    private readonly Random _rng = new();

    public const int MaxTrailSamples = 28;
    /// <summary>
    /// The span views the internal array, so its contents shift on the next `Step` or `ClearTrail`.
    /// </summary>
    public ReadOnlySpan<TrailSample> Trail => _trail.AsSpan(0, _trailCount);

    /// <summary>
    /// Discards the trail too, so a reset ball draws no streak from its old position.
    /// </summary>
    public void Reset(Vector3 pos)
    {
        Position = pos;
        Velocity = Vector3.Zero;
        Orientation = Quaternion.Identity;
        AngularVelocity = Vector3.Zero;
        PowerGlow = 0f;
        IsLive = false;
        NetHitCooldown = 0f;
        ContactCooldown = 0f;
        NetRippleTimer = 0f;
        _trailCount = 0;
        _trailEmitAccum = 0f;
    }

    public void ClearTrail()
    {
        _trailCount = 0;
        _trailEmitAccum = 0f;
    }

    /// <summary>
    /// Leaves `Position` and `Orientation` untouched; the ball starts moving from wherever `Reset`
    /// or the last step left it.
    /// </summary>
    public void Launch(Vector3 velocity, Vector3 angularVelocity, float powerGlow)
    {
        Velocity = velocity;
        AngularVelocity = angularVelocity;
        PowerGlow = powerGlow;
        IsLive = true;
    }

    /// <summary>
    /// A default `windVelocity` of zero skips the wind term entirely.
    /// </summary>
    public BallStepResult Step(float dt, Vector3 windVelocity = default)
    {
        var floorHit = false;
        var netHit = false;
        var crossingNet = false;
        var impactAntenna = false;
        var passedUnder = false;
        var netTape = false;
        var cp = Position;
        var impact = 0f;
        // This is overwritten after drag, so the reported velocity includes this step's gravity,
        // spin, wind and drag but no collision response.
        var preImpactVel = Velocity;

        if (NetHitCooldown > 0) NetHitCooldown = MathF.Max(0f, NetHitCooldown - dt);
        if (ContactCooldown > 0) ContactCooldown = MathF.Max(0f, ContactCooldown - dt);
        if (NetRippleTimer > 0) NetRippleTimer = MathF.Max(0f, NetRippleTimer - dt);

        // Runs before integration and even when not live, so old samples keep aging out and any
        // new sample records the position from before this step's move.
        UpdateTrail(dt);
        if (!IsLive)
            return new BallStepResult(false, false, false, Position, 0f, false, false, false, default);

        var prevZ = Position.Z;
        var prevPos = Position;

        Velocity.Y -= GameConfig.BallGravity * dt;

        // The threshold is on the squared length, so spin must exceed 0.5 rad/s. The Magnus change
        // is capped at 3.5 × dt per step, for example 0.035 at dt = 0.01.
        if (AngularVelocity.LengthSquared() > 0.25f)
        {
            var magnus = Vector3.Cross(AngularVelocity, Velocity) * (GameConfig.BallMagnusStrength * dt);
            var ml = magnus.Length();
            if (ml > 3.5f * dt) magnus *= (3.5f * dt) / ml;
            Velocity += magnus;
        }

        // Wind is skipped below a speed of 0.01.
        if (windVelocity.LengthSquared() > 0.0001f)
            Velocity += WindEngine.ComputeBallWindAccel(Position, Velocity, windVelocity) * dt;

        // The factor is floored at zero, so an oversized dt stops the ball instead of reversing
        // it.
        Velocity *= MathF.Max(0f, 1f - GameConfig.BallAirDrag * dt);
        preImpactVel = Velocity;
        Position += Velocity * dt;

        // Rotates by angle w·dt about the spin axis; pre-multiplying applies the rotation in world
        // space, and renormalizing keeps float error from accumulating in the quaternion.
        var w = AngularVelocity.Length();
        if (w > 0.0001f)
        {
            var dq = Quaternion.CreateFromAxisAngle(AngularVelocity / w, w * dt);
            Orientation = Quaternion.Normalize(dq * Orientation);
        }

        // Glow fades at 0.45 per second, so a glow of 1 is gone after about 2.2 s.
        PowerGlow = MathF.Max(0f, PowerGlow - dt * 0.45f);

        // Runs after the move and may push `Position` and change `Velocity` and `AngularVelocity`.
        if (ResolveNetCollision(prevZ, out var cPt, out var imp, out var antennaHit, out var tapeGraze))
        {
            netHit = true;
            cp = cPt;
            impact = imp;
            NetRippleTimer = 0.45f;
            NetRippleX = MathUtil.Clamp(cPt.X, -GameConfig.NetHalfWidth, GameConfig.NetHalfWidth);
            if (antennaHit) impactAntenna = true;
            if (tapeGraze) netTape = true;
        }

        // Uses the position after net resolution, so a ball pushed back to its own side does not
        // count as crossing; a position of exactly z = 0 on either end never counts. The fraction
        // u places the crossing on the segment. For example, prevZ = 0.3 and Z = −0.1 give u =
        // 0.75.
        if (MathF.Sign(prevZ) != MathF.Sign(Position.Z) && prevZ != 0f && Position.Z != 0f)
        {
            crossingNet = true;
            var den = MathF.Abs(prevZ - Position.Z);
            var u = den > 1e-5f ? MathF.Abs(prevZ) / den : 0.5f;
            var x = MathUtil.Lerp(prevPos.X, Position.X, u);
            var y = MathUtil.Lerp(prevPos.Y, Position.Y, u);
            if (MathF.Abs(x) > 4.584f) impactAntenna = true;
            if (y < GameConfig.NetBottomY) passedUnder = true;
        }

        // The floor contact replaces any net contact point and impact speed from this step. Impact
        // is recorded even for a resting ball.
        if (Position.Y <= GameConfig.BallRadius)
        {
            Position.Y = GameConfig.BallRadius;
            impact = MathF.Abs(Velocity.Y);
            cp = Position;
            // Fast downward contact bounces with restitution and loses horizontal speed, spin and
            // glow. Slower contact kills the vertical motion and applies rolling friction of 1 −
            // 3·dt per step, about 0.95 at 60 Hz.
            if (Velocity.Y < -0.55f)
            {
                floorHit = true;
                Velocity.Y = -Velocity.Y * GameConfig.BallBounceRestitution;
                Velocity.X *= 0.84f;
                Velocity.Z *= 0.84f;
                AngularVelocity *= 0.7f;
                PowerGlow *= 0.35f;
            }
            else
            {
                if (Velocity.Y < 0f) { floorHit = true; Velocity.Y = 0f; }
                Velocity.X *= MathF.Max(0f, 1f - 3f * dt);
                Velocity.Z *= MathF.Max(0f, 1f - 3f * dt);
            }
        }

        // The ball is confined to a box of ±12 in X and ±17 in Z, and each wall reflects the
        // normal velocity at 45%.
        var side = 12f;
        var end = 17f;
        if (MathF.Abs(Position.X) > side)
        {
            Position.X = MathF.Sign(Position.X) * side;
            Velocity.X = -Velocity.X * 0.45f;
        }
        if (MathF.Abs(Position.Z) > end)
        {
            Position.Z = MathF.Sign(Position.Z) * end;
            Velocity.Z = -Velocity.Z * 0.45f;
        }

        return new BallStepResult(floorHit, netHit, crossingNet, cp, impact,
            impactAntenna, passedUnder, netTape, preImpactVel);
    }

    /// <summary>
    /// Tests the antennas, then the posts, then the top cable, the bottom cable and the mesh, and
    /// stops at the first contact that resolves. A true return means a reportable hit; several
    /// branches change the ball's motion yet still return false while `NetHitCooldown` is running.
    /// </summary>
    private bool ResolveNetCollision(float prevZ, out Vector3 contactPoint, out float impactSpeed, out bool hitAntenna, out bool grazedTape)
    {
        contactPoint = Position;
        impactSpeed = 0f;
        hitAntenna = false;
        grazedTape = false;
        var br = GameConfig.BallRadius;
        const float cableTopY = GameConfig.NetTopY;
        const float cableBottomY = cableTopY - 0.08f;
        const float bottomCableY = GameConfig.NetBottomY;

        // Each antenna is a vertical cylinder at x = ±4.5 in the XZ plane, active only from the
        // top cable up to 3.1 + radius. Positions within 1e-6 of its axis are skipped so the
        // normal division is defined.
        for (var side = -1; side <= 1; side += 2)
        {
            var antX = side * 4.5f;
            if (Position.Y < cableTopY || Position.Y > 3.1f + br) continue;
            var dx = Position.X - antX;
            var dz = Position.Z;
            var d2 = dx * dx + dz * dz;
            var hit = br + 0.035f;
            if (d2 >= hit * hit || d2 <= 1e-6f) continue;

            var d = MathF.Sqrt(d2);
            var n = new Vector2(dx / d, dz / d);
            Position.X = antX + n.X * hit;
            Position.Z = n.Y * hit;

            var rel = Velocity.X * n.X + Velocity.Z * n.Y;
            // Reflects only an approaching ball, with a factor of 1.45 on the normal component
            // plus random jitter. The hit is reported regardless of direction or cooldown.
            if (rel < 0f)
            {
                Velocity.X -= (1.45f * rel) * n.X + RandomSigned(1.2f);
                Velocity.Z -= (1.45f * rel) * n.Y + RandomSigned(1.2f);
                Velocity.Y += RandomSigned(0.8f);
            }

            hitAntenna = true;
            impactSpeed = Velocity.Length();
            contactPoint = new Vector3(antX, Position.Y, 0f);
            return true;
        }

        for (var side = -1; side <= 1; side += 2)
        {
            var postX = side * GameConfig.PostX;
            // Posts are cylinders of radius ball + 0.085 at ±`PostX`. The ball is pushed out even
            // when receding, but only an approaching ball returns a hit, with restitution drawn in
            // 0.52–0.70.
            if (Position.Y > GameConfig.PostHeight + br) continue;
            var dx = Position.X - postX;
            var dz = Position.Z;
            var d2 = dx * dx + dz * dz;
            var r = br + 0.085f;
            if (d2 >= r * r || d2 <= 1e-6f) continue;

            var d = MathF.Sqrt(d2);
            var n = new Vector2(dx / d, dz / d);
            Position.X = postX + n.X * r;
            Position.Z = n.Y * r;

            var rel = Velocity.X * n.X + Velocity.Z * n.Y;
            if (rel < 0f)
            {
                impactSpeed = -rel;
                var restitutionN = 0.52f + (float)_rng.NextDouble() * 0.18f;
                Velocity.X -= (1f + restitutionN) * rel * n.X + RandomSigned(1.4f);
                Velocity.Z -= (1f + restitutionN) * rel * n.Y + RandomSigned(1.4f);
                Velocity.Y += 0.35f + RandomSigned(0.75f);
                AngularVelocity += new Vector3(RandomSigned(8f), RandomSigned(10f), 0f);
                contactPoint = new Vector3(postX, MathUtil.Clamp(Position.Y, bottomCableY, cableTopY), 0f);
                return true;
            }
        }

        // The rest treats the net as a slab of half thickness 0.04 + radius, and a sign change of
        // Z since the last step also counts so a fast ball cannot tunnel through.
        if (MathF.Abs(Position.X) > GameConfig.NetHalfWidth + br) return false;
        var halfNet = 0.04f + br;
        // Per-frame CCD: when prevZ/Position.Z straddle the net between frames, clamp to the near face.
        if (MathF.Abs(Position.Z) <= halfNet || (MathF.Sign(prevZ) != MathF.Sign(Position.Z) && prevZ != 0f))
        {
            var dx = Position.Y - cableTopY;
            var dz = Position.Z;
            var d2 = dx * dx + dz * dz;
            var cableR = br + 0.065f;

            // Models the top cable as a cylinder along X at (Y = `cableTopY`, Z = 0), checked only
            // from 0.08 below the top upward.
            if (Position.Y >= cableBottomY && d2 < cableR * cableR && d2 > 1e-6f)
            {
                var d = MathF.Sqrt(d2);
                var n = new Vector2(dx / d, dz / d);
                Position.Y = cableTopY + n.X * cableR;
                // A center at least 0.005 above the cable counts as a graze. Forward speed is
                // scraped to 42–68%, the ball is lifted by at least 1.05–2.4 plus 6% of its Z
                // speed, and Z is not pushed out.
                if (dx >= 0.005f)
                {
                    grazedTape = true;
                    impactSpeed = MathF.Max(3.5f, MathF.Abs(Velocity.Z) * 0.75f);
                    var zScrape = 0.42f + (float)_rng.NextDouble() * 0.26f;
                    var xDeflect = Velocity.X * (0.8f + (float)_rng.NextDouble() * 0.25f)
                        + AngularVelocity.Y * 0.06f + RandomSigned(1.45f);
                    var upLift = 1.05f + (float)_rng.NextDouble() * 1.35f + MathF.Abs(Velocity.Z) * 0.06f;
                    Velocity.Z *= zScrape;
                    Velocity.X = xDeflect;
                    Velocity.Y = MathF.Max(Velocity.Y * 0.45f, upLift);
                    AngularVelocity = new Vector3(
                        Velocity.Z * -1.8f + RandomSigned(5f),
                        AngularVelocity.Y * 0.6f + RandomSigned(6f),
                        RandomSigned(4f));
                    PowerGlow *= 0.4f;
                    contactPoint = new Vector3(Position.X, cableTopY, 0f);
                    if (NetHitCooldown <= 0f) { NetHitCooldown = 0.14f; return true; }
                    return false;
                }
                // Otherwise the ball is pushed out in Y and Z and bounced with restitution
                // 0.38–0.62 only if approaching; Z speed is damped further and upward kick added.
                Position.Z = n.Y * cableR;
                var rel = Velocity.Y * n.X + Velocity.Z * n.Y;
                if (rel < 0f)
                {
                    impactSpeed = MathF.Max(3.5f, -rel);
                    var restitutionN = 0.38f + (float)_rng.NextDouble() * 0.24f;
                    Velocity.Y -= (1f + restitutionN) * rel * n.X;
                    Velocity.Z -= (1f + restitutionN) * rel * n.Y;
                    Velocity.Z *= 0.62f + (float)_rng.NextDouble() * 0.2f;
                    Velocity.X += AngularVelocity.Y * 0.05f + RandomSigned(1.55f);
                    Velocity.Y += 0.65f + (float)_rng.NextDouble() * 1.15f;
                    AngularVelocity = new Vector3(RandomSigned(9f), RandomSigned(9f), RandomSigned(5f));
                    PowerGlow *= 0.4f;
                    contactPoint = new Vector3(Position.X, cableTopY, 0f);
                    if (NetHitCooldown <= 0f) { NetHitCooldown = 0.14f; return true; }
                }
                return false;
            }

            var dy2 = Position.Y - bottomCableY;
            var dz2 = Position.Z;
            var d2b = dy2 * dy2 + dz2 * dz2;
            var r2 = br + 0.055f;

            // The bottom cable uses a cylinder of radius ball + 0.055 limited to a vertical band.
            // `zSign` sends the ball back to the side it came from, and a near-vertical normal
            // (|nZ| < 0.25) is forced to that side.
            if (Position.Y <= bottomCableY + 0.08f
                && Position.Y >= bottomCableY - br - 0.04f
                && d2b < r2 * r2 && d2b > 1e-6f)
            {
                var d = MathF.Sqrt(d2b);
                var nUp = dy2 / d;
                var nZ = dz2 / d;
                var zSign = prevZ != 0f ? MathF.Sign(prevZ) : (Position.Z >= 0 ? 1f : -1f);
                if (MathF.Abs(nZ) < 0.25f) nZ = zSign;
                Position.Y = bottomCableY + nUp * r2;
                // Keeps the ball at least one slab half-thickness off the plane, with outgoing Z
                // speed of at least 1.6 before jitter. Vertical speed is 1.1 up above the cable
                // center or 0.6 down below it.
                Position.Z = zSign * MathF.Max(MathF.Abs(nZ * r2), halfNet);
                impactSpeed = MathF.Max(3.5f, Velocity.Length() * 0.8f);
                var zBounce = 0.42f + (float)_rng.NextDouble() * 0.24f;
                Velocity.Z = zSign * MathF.Max(1.6f, MathF.Abs(Velocity.Z) * zBounce) + RandomSigned(0.8f);
                Velocity.X = Velocity.X * (0.75f + (float)_rng.NextDouble() * 0.22f) + RandomSigned(1.65f);
                Velocity.Y = (nUp >= 0 ? 1.1f : -0.6f) + RandomSigned(1.15f);
                AngularVelocity = new Vector3(RandomSigned(10f), RandomSigned(10f), RandomSigned(6f));
                PowerGlow *= 0.3f;
                contactPoint = new Vector3(Position.X, bottomCableY, 0f);
                if (NetHitCooldown <= 0f) { NetHitCooldown = 0.15f; return true; }
                return false;
            }

            // Mesh hit: the ball is placed on the face of its origin side and returned with a Z
            // speed of zOut × zBounce + 0.35–1.0. For example, with Vz = −10 away from the net
            // center, this gives 3.0–5.4 back toward +Z.
            if (Position.Y >= bottomCableY - br * 0.5f && Position.Y < cableTopY)
            {
                var zSign = prevZ != 0f ? MathF.Sign(prevZ) : (Position.Z >= 0 ? 1f : -1f);
                Position.Z = zSign * halfNet;
                impactSpeed = MathF.Max(3f, Velocity.Length());
                var postDist = MathF.Abs(MathF.Abs(Position.X) - 4.5f);
                var railDist = MathF.Abs(MathF.Abs(Position.X) - GameConfig.NetHalfWidth);
                // Within 0.24 of |x| = 4.5 or 0.26 of the net edge, the bounce is livelier and a
                // sideways kick of 1.2–2.6 pushes away from x = ±4.5.
                var nearPole = postDist < 0.24f || railDist < 0.26f;
                var zBounce = nearPole ? 0.46f + (float)_rng.NextDouble() * 0.2f
                                       : 0.34f * (0.78f + (float)_rng.NextDouble() * 0.52f);
                var zOut = MathF.Max(2.2f, MathF.Abs(Velocity.Z));
                var zPen = zSign * zOut * zBounce + zSign * (0.35f + (float)_rng.NextDouble() * 0.65f);
                var lateralKick = nearPole ? MathF.Sign(Position.X - MathF.Sign(Position.X) * 4.5f)
                    * (1.2f + (float)_rng.NextDouble() * 1.4f) : 0f;
                var xNew = Velocity.X * (0.62f + (float)_rng.NextDouble() * 0.26f)
                    + AngularVelocity.Y * 0.06f + lateralKick + RandomSigned(1.45f);
                // heightAlong runs from 0 at the bottom cable to 1 at the top, so the bias goes
                // from −0.49 (low hits dip) to +0.91 (high hits pop up).
                var heightAlong = (Position.Y - bottomCableY) / (cableTopY - bottomCableY);
                var yBulge = (heightAlong - 0.35f) * 1.4f + RandomSigned(1.25f);
                var yNew = Velocity.Y * 0.45f + yBulge;
                Velocity = new Vector3(xNew, yNew, zPen);
                AngularVelocity = new Vector3(zSign * 6f + RandomSigned(8f), RandomSigned(10f), RandomSigned(6f));
                PowerGlow *= 0.25f;
                contactPoint = new Vector3(Position.X, Position.Y, 0f);
                if (NetHitCooldown <= 0f) { NetHitCooldown = 0.15f; return true; }
            }
        }
        return false;
    }

    /// <summary>
    /// Uniform in [−maxAbs, maxAbs).
    /// </summary>
    private float RandomSigned(float maxAbs)
        => ((float)_rng.NextDouble() * 2f - 1f) * maxAbs;

    private void UpdateTrail(float dt)
    {
        // Walks from the oldest end, so `_trailCount` ends at the first (newest) index whose age
        // exceeds 0.36 s, dropping it and everything older.
        for (var i = _trailCount - 1; i >= 0; i--)
        {
            _trail[i].Age += dt;
            if (_trail[i].Age > 0.36f) _trailCount = i;
        }
        // Emits only while live and faster than about 2.45 (speed squared 6).
        if (!IsLive || Velocity.LengthSquared() < 6f) return;

        _trailEmitAccum += dt;
        // The accumulator resets to zero rather than carrying its remainder, so emission is at
        // most once per step. At 60 Hz, where dt exceeds 1/75, it emits every step.
        if (_trailEmitAccum < 1f / 75f) return;
        _trailEmitAccum = 0f;
        // Shifts samples toward older indices, overwriting the oldest one when the buffer is full.
        for (var i = Math.Min(_trailCount, MaxTrailSamples - 1); i > 0; i--)
            _trail[i] = _trail[i - 1];
        _trail[0] = new TrailSample { Position = Position, Intensity = PowerGlow, Age = 0f };
        if (_trailCount < MaxTrailSamples) _trailCount++;
    }
}
