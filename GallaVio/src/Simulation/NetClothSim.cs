/*
 * Animates the volleyball net as a 25 × 7 grid of nodes, each with out-of-plane (Z) and vertical
 * (Y) displacement, plus two antennas that bend like damped springs. `ApplyBallImpact` and the
 * wake helper add velocity to nodes in Gaussian patches. `Step` adds wakes from a fast ball and
 * from airborne players near the net, computes every node's acceleration from rest springs,
 * neighbor coupling, wind, ripple and damping, then integrates with clamped displacements.
 * `SampleDeformedPoint` reads the grid back by bilinear interpolation. Columns 0 and 24 are never
 * written, so they stay at rest and pin the net's ends.
 */
using System.Numerics;
using GallaVio.Core;

namespace GallaVio.Simulation;

public sealed class NetClothSim
{
    /// <summary>
    /// Column c maps linearly from −`NetHalfWidth` to +`NetHalfWidth`, and row r maps from
    /// `NetBottomY` (row 0) up to `NetTopY` (row 6).
    /// </summary>
    public const int Cols = 25, Rows = 7;
    private readonly float[,] _dispZ = new float[Cols, Rows], _velZ = new float[Cols, Rows];
    private readonly float[,] _dispY = new float[Cols, Rows], _velY = new float[Cols, Rows];
    /// <summary>
    /// All accelerations are computed before any velocity changes, so the result does not depend on
    /// loop order.
    /// </summary>
    private readonly float[,] _accZ = new float[Cols, Rows], _accY = new float[Cols, Rows];

    private float _simTime;
    /// <summary>
    /// `_simTime` phases the ripple and antenna sway. Only the Z antenna bend has spring dynamics;
    /// the X bend is set directly from the wind each step.
    /// </summary>
    private float _leftAntVelZ, _rightAntVelZ;
    public float LeftAntennaBendZ { get; private set; }
    public float LeftAntennaBendX { get; private set; }
    public float RightAntennaBendZ { get; private set; }
    public float RightAntennaBendX { get; private set; }

    public void Reset()
    {
        Array.Clear(_dispZ);
        Array.Clear(_velZ);
        Array.Clear(_dispY);
        Array.Clear(_velY);
        _leftAntVelZ = 0f;
        _rightAntVelZ = 0f;
        LeftAntennaBendZ = 0f;
        RightAntennaBendZ = 0f;
    }

    public void ApplyBallImpact(Vector3 contactPoint, Vector3 preImpactVelocity, float impactSpeed, bool hitTopTape)
    {
        const float netHalfWidth = GameConfig.NetHalfWidth;
        const float netBottom = GameConfig.NetBottomY;
        const float netTop = GameConfig.NetTopY;
        // Hits near the bottom cable, on the top tape or at |x| ≥ 4.15 count as tape-like. These
        // get a stronger, wider patch: poke 1.45 instead of 1.15 and radii 1.85 × 0.85 instead of
        // 1.35 × 0.72.
        var belowBottom = contactPoint.Y <= netBottom + 0.22f;

        var tapeish = hitTopTape || belowBottom || MathF.Abs(contactPoint.X) >= 4.15f;
        // Direction follows the incoming Z velocity; if that is negligible, it points away from
        // the contact's side.
        var zIn = MathF.Abs(preImpactVelocity.Z) > 0.1f ? MathF.Sign(preImpactVelocity.Z)
            : contactPoint.Z >= 0f ? -1f : 1f;
        var spd = MathUtil.Clamp(impactSpeed, 3f, 24f);
        var poke = tapeish ? 1.45f : 1.15f;
        // For example, speed 10 on open mesh gives push = ±(1.25 + 2.8) × 1.15 ≈ ±4.66.
        var push = zIn * (1.25f + spd * 0.28f) * poke;
        // The top tape pushes the wave down, the bottom cable pushes it up, and open mesh follows
        // 12% of the incoming vertical speed, clamped to ±1.2.
        var yWave = hitTopTape ? -MathUtil.Clamp(0.65f + spd * 0.11f, 0.45f, 2.2f)
            : belowBottom ? MathUtil.Clamp(0.55f + spd * 0.09f, 0.35f, 1.9f)
            : MathUtil.Clamp(preImpactVelocity.Y * 0.12f, -1.2f, 1.2f);
        var radiusU = tapeish ? 1.85f : 1.35f;
        var radiusV = tapeish ? 0.85f : 0.72f;
        var cu = MathUtil.Clamp(contactPoint.X, -netHalfWidth + 0.15f, netHalfWidth - 0.15f);
        var cv = MathUtil.Clamp(contactPoint.Y, netBottom, netTop);

        for (var c = 1; c < Cols - 1; c++)
        {
            var u = c / (float)(Cols - 1);
            var worldX = MathUtil.Lerp(-netHalfWidth, netHalfWidth, u);
            var du = (worldX - cu) / radiusU;
            if (MathF.Abs(du) > 3f) continue;
            // Tapers toward the pinned ends: about 0.52 at column 1 and 1 at the center column.
            var edgeFade = MathF.Pow(MathF.Max(0.02f, MathF.Sin(u * MathF.PI)), 0.32f);
            for (var r = 0; r < Rows; r++)
            {
                var worldY = MathUtil.Lerp(netBottom, netTop, r / (float)(Rows - 1));
                var dv = (worldY - cv) / radiusV;
                var rr = du * du + dv * dv;
                if (rr > 7.5f) continue;
                // Gaussian falloff of 1 at the center and about 0.40 one radius away; nodes beyond
                // rr = 7.5 are skipped.
                var g = MathF.Exp(-rr * 0.92f) * edgeFade;
                _velZ[c, r] += push * g;
                _velY[c, r] += yWave * g;
            }
        }

        // Each antenna is kicked harder the closer the hit, with a factor of 1.6 − gap/5.5 clamped
        // to [0.35, 1.35]. For a hit at x = 4.5 and speed 10, the right antenna gets 3.24 and the
        // left 0.84, both signed by zIn.
        var leftGap = MathF.Abs(cu - -4.5f);
        var rightGap = MathF.Abs(cu - 4.5f);
        _leftAntVelZ += zIn * spd * 0.24f * MathUtil.Clamp(1.6f - leftGap / 5.5f, 0.35f, 1.35f);
        _rightAntVelZ += zIn * spd * 0.24f * MathUtil.Clamp(1.6f - rightGap / 5.5f, 0.35f, 1.35f);
    }

    public void Step(float dt, Vector3 windVelocity, Ball ball, IReadOnlyList<Player> players)
    {
        _simTime += dt;

        const float netHalfWidth = GameConfig.NetHalfWidth;
        const float netBottom = GameConfig.NetBottomY;
        const float netTop = GameConfig.NetTopY;

        // A fast, live ball passing within 0.72 of the plane, in a band around the net height,
        // drags the mesh along with 4.5% of its velocity.
        if (ball.IsLive && MathF.Abs(ball.Position.Z) < 0.72f
                        && ball.Position.Y >= netBottom - 0.25f
                        && ball.Position.Y <= netTop + 0.45f
                        && ball.Velocity.Length() > 6.5f)
        {
            ApplyWakeImpulse(ball.Position, ball.Velocity * 0.045f, 0.85f, dt);
        }

        // Airborne players within 1.05 of the net press the mesh near 1.65 above their position,
        // always toward −`SideSign` in Z.
        foreach (var p in players)
        {
            if (p.IsGrounded) continue;
            if (MathF.Abs(p.Position.Z) >= 1.05f) continue;
            var contact = p.Position + new Vector3(0f, 1.65f, -p.SideSign * 0.35f);
            var wake = new Vector3(p.Velocity.X * 0.15f, p.Velocity.Y * 0.12f, -p.SideSign * 1.4f);
            ApplyWakeImpulse(contact, wake, 0.9f, dt);
        }

        for (var c = 1; c < Cols - 1; c++)
        {
            var u = c / (float)(Cols - 1);
            var worldX = MathUtil.Lerp(-netHalfWidth, netHalfWidth, u);
            var edge = MathF.Sin(u * MathF.PI);
            for (var r = 0; r < Rows; r++)
            {
                var vNorm = r / (float)(Rows - 1);
                var isTop = r == Rows - 1;
                var isBottom = r == 0;
                // Top-row nodes are stiffer and more damped, and the bottom row has its own Z and
                // Y stiffness.
                var kZ = isTop ? 135f : isBottom ? 72f : 52f;
                var kY = isTop ? 160f : isBottom ? 130f : 145f;
                var kU = isTop ? 185f : 135f;
                const float kV = 125f;
                var dispZ = _dispZ[c, r];
                var dispY = _dispY[c, r];
                // The horizontal Laplacian reads the untouched end columns as zero, which pulls
                // columns 1 and 23 toward rest.
                var lapU = _dispZ[c - 1, r] + _dispZ[c + 1, r] - 2f * dispZ;
                var lapVu = _dispY[c - 1, r] + _dispY[c + 1, r] - 2f * dispY;
                float lapV, lapVv;
                // Top and bottom rows use a one-sided difference to their single inner neighbor,
                // which leaves those edges free.
                if (r > 0 && r < Rows - 1)
                {
                    lapV = _dispZ[c, r - 1] + _dispZ[c, r + 1] - 2f * dispZ;
                    lapVv = _dispY[c, r - 1] + _dispY[c, r + 1] - 2f * dispY;
                }
                else if (r == 0)
                {
                    lapV = _dispZ[c, 1] - dispZ;
                    lapVv = _dispY[c, 1] - dispY;
                }
                else
                {
                    lapV = _dispZ[c, Rows - 2] - dispZ;
                    lapVv = _dispY[c, Rows - 2] - dispY;
                }
                var heightMod = isTop ? 0.16f : isBottom ? 0.92f : 1f - vNorm * 0.45f;
                // Two traveling waves whose sum stays within ±1. Their weight grows with wind
                // speed, so the net flutters a little even in still air.
                var ripple = MathF.Sin(worldX * 1.35f - _simTime * 4.2f + vNorm * 2.2f) * 0.55f
                    + MathF.Cos(worldX * 2.4f + _simTime * 6.1f - vNorm * 1.7f) * 0.45f;
                var speed = windVelocity.Length();
                // The Z wind plus a sideways term modulated along the net is scaled by the edge
                // taper and by row height; the top row gets only 16%.
                var wind = (((windVelocity.Z + windVelocity.X * 0.28f * MathF.Sin(worldX * 0.7f + _simTime * 1.8f)) * 1.85f)
                    + (ripple * (0.45f + speed * 0.55f))) * edge * heightMod;
                var damp = isTop ? 7.5f : 5.2f;
                _accZ[c, r] = -kZ * dispZ + kU * lapU + kV * lapV + wind - damp * _velZ[c, r];
                // Y motion uses half the neighbor coupling, 2.5 more damping and no wind forcing.
                _accY[c, r] = -kY * dispY + kU * 0.5f * lapVu + kV * 0.5f * lapVv - (damp + 2.5f) * _velY[c, r];
            }
        }

        // Semi-implicit Euler: velocity updates first, then position uses the new velocity. Z
        // displacement is clamped to ±0.45 and Y to [−0.14, 0.10], while velocities are left
        // unclamped.
        for (var c = 1; c < Cols - 1; c++)
            for (var r = 0; r < Rows; r++)
            {
                _velZ[c, r] += _accZ[c, r] * dt;
                _velY[c, r] += _accY[c, r] * dt;
                _dispZ[c, r] = MathUtil.Clamp(_dispZ[c, r] + _velZ[c, r] * dt, -0.45f, 0.45f);
                _dispY[c, r] = MathUtil.Clamp(_dispY[c, r] + _velY[c, r] * dt, -0.14f, 0.10f);
            }

        var windLeanZ = windVelocity.Z * 0.018f + MathF.Sin(_simTime * 5.2f) * (0.008f + windVelocity.Length() * 0.006f);
        var windLeanX = windVelocity.X * 0.016f + MathF.Cos(_simTime * 4.4f) * (0.006f + windVelocity.Length() * 0.005f);

        // The antennas spring toward the wind lean with stiffness 145, about 1.9 Hz, and damping
        // 6.5, with bend clamped to ±0.24.
        _leftAntVelZ += (-145f * (LeftAntennaBendZ - windLeanZ) - 6.5f * _leftAntVelZ) * dt;
        _rightAntVelZ += (-145f * (RightAntennaBendZ - windLeanZ) - 6.5f * _rightAntVelZ) * dt;
        LeftAntennaBendZ = MathUtil.Clamp(LeftAntennaBendZ + _leftAntVelZ * dt, -0.24f, 0.24f);
        RightAntennaBendZ = MathUtil.Clamp(RightAntennaBendZ + _rightAntVelZ * dt, -0.24f, 0.24f);
        LeftAntennaBendX = windLeanX;
        RightAntennaBendX = windLeanX;
    }

    /// <summary>
    /// The Gaussian exp(−d²) is scaled by dt, so wakeAccel acts as an acceleration over the frame.
    /// Its X component is ignored, and nodes beyond 2 radii in X or d² &gt; 3.5 are skipped.
    /// </summary>
    private void ApplyWakeImpulse(Vector3 worldPos, Vector3 wakeAccel, float radius, float dt)
    {
        const float halfWidth = GameConfig.NetHalfWidth;
        const float netBottom = GameConfig.NetBottomY;
        const float netTop = GameConfig.NetTopY;
        for (var c = 1; c < Cols - 1; c++)
        {
            var u = c / (float)(Cols - 1);
            var worldX = MathUtil.Lerp(-halfWidth, halfWidth, u);
            var du = (worldX - worldPos.X) / radius;
            if (MathF.Abs(du) > 2f) continue;
            for (var r = 0; r < Rows; r++)
            {
                var v = r / (float)(Rows - 1);
                var worldY = MathUtil.Lerp(netBottom, netTop, v);
                var dv = (worldY - worldPos.Y) / radius;
                var d2 = du * du + dv * dv;
                if (d2 > 3.5f) continue;
                var g = MathF.Exp(-d2) * dt;
                _velZ[c, r] += wakeAccel.Z * g;
                _velY[c, r] += wakeAccel.Y * g;
            }
        }
    }

    /// <summary>
    /// Clamps the world point into fractional grid coordinates and blends the four surrounding
    /// nodes. worldX = 0 lands exactly on column 12, and the far edge uses column 24 twice. The
    /// returned X is the input unchanged even when it lies outside the net, and Z is the
    /// displacement itself, since the rest plane is z = 0.
    /// </summary>
    public Vector3 SampleDeformedPoint(float worldX, float worldY)
    {
        const float halfWidth = GameConfig.NetHalfWidth;
        const float netBottom = GameConfig.NetBottomY;
        const float netTop = GameConfig.NetTopY;
        var cf = MathUtil.Clamp((worldX + halfWidth) / (2f * halfWidth), 0f, 1f) * (Cols - 1);
        var rf = MathUtil.Clamp((worldY - netBottom) / (netTop - netBottom), 0f, 1f) * (Rows - 1);
        var c0 = Math.Clamp((int)MathF.Floor(cf), 0, Cols - 1);
        var c1 = Math.Min(c0 + 1, Cols - 1);
        var tc = cf - c0;
        var r0 = Math.Clamp((int)MathF.Floor(rf), 0, Rows - 1);
        var r1 = Math.Min(r0 + 1, Rows - 1);
        var tr = rf - r0;
        var z00 = _dispZ[c0, r0];
        var z10 = _dispZ[c1, r0];
        var z01 = _dispZ[c0, r1];
        var z11 = _dispZ[c1, r1];
        var z = MathUtil.Lerp(MathUtil.Lerp(z00, z10, tc), MathUtil.Lerp(z01, z11, tc), tr);
        var y00 = _dispY[c0, r0];
        var y10 = _dispY[c1, r0];
        var y01 = _dispY[c0, r1];
        var y11 = _dispY[c1, r1];
        var displacementY = MathUtil.Lerp(MathUtil.Lerp(y00, y10, tc), MathUtil.Lerp(y01, y11, tc), tr);
        return new Vector3(worldX, worldY + displacementY, z);
    }
}
