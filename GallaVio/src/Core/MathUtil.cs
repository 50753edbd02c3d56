/*
 * Provides math helpers for smoothing, angles, horizontal distance, ball flight and court bounds.
 * PredictLanding steps a copy of the ball's position and velocity forward at a fixed 1/60 step
 * until it reaches impact height. MakePrediction then labels that point as in or out and by court
 * side. The two ballistic solvers work in the other direction: they pick a launch velocity, and
 * they scale it up roughly to make up for the drag that PredictLanding applies. The court tests
 * treat z = 0 as the net, with positive z on the Home side.
 */
using System.Numerics;

namespace GallaVio.Core;

public static class MathUtil
{
    /// <summary>
    /// This is the fixed integration step of PredictLanding. 300 of these steps make up the
    /// 5-second cap.
    /// </summary>
    private const float StepDt = 1f / 60f;

    public static float Clamp(float v, float min, float max) => MathF.Max(min, MathF.Min(max, v));
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp(t, 0f, 1f);

    /// <summary>
    /// Exponential smoothing that does not depend on frame rate. The blend factor is 1 −
    /// e^(−lambda·dt), so two steps of dt/2 end where one step of dt would. Example: with lambda 10
    /// and dt 1/60, about 15.4% of the gap closes.
    /// </summary>
    public static float Damp(float current, float target, float lambda, float dt)
    {
        return Lerp(current, target, 1f - MathF.Exp(-lambda * dt));
    }

    public static Vector3 Damp(Vector3 current, Vector3 target, float lambda, float dt)
    {
        return Vector3.Lerp(current, target, 1f - MathF.Exp(-lambda * dt));
    }

    public static Vector2 Horizontal(Vector3 v) => new(v.X, v.Z);

    public static float HorizontalDist(Vector3 a, Vector3 b)
    {
        var dx = a.X - b.X;
        var dz = a.Z - b.Z;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    public static Vector3 NormalizeXZ(Vector3 v)
    {
        var n = new Vector3(v.X, 0, v.Z);
        var len = n.Length();
        // Near-zero horizontal vectors give zero instead of a division by a tiny length.
        return len > 1e-5f ? n / len : Vector3.Zero;
    }

    /// <summary>
    /// Wrapping the difference into [−π, π] makes the turn take the shorter direction. With current
    /// 3.0 and target −3.0, the raw −6.0 wraps to about +0.28, so the step goes positive. The
    /// returned angle is not wrapped itself.
    /// </summary>
    public static float MoveTowardsAngle(float current, float target, float maxDelta)
    {
        var da = WrapAngle(target - current);
        if (MathF.Abs(da) <= maxDelta) return target;
        return current + MathF.Sign(da) * maxDelta;
    }

    public static float WrapAngle(float radians)
    {
        while (radians > MathF.PI) radians -= MathF.PI * 2;
        while (radians < -MathF.PI) radians += MathF.PI * 2;
        return radians;
    }

    public static BallLandingPrediction PredictLanding(Vector3 pos, Vector3 vel, Vector3 angularVel = default, Vector3 windVel = default,
        float impactY = GameConfig.BallRadius, float gravity = GameConfig.BallGravity, float drag = GameConfig.BallAirDrag)
    {
        // 已落地：直接返回当前落点
        if (pos.Y <= impactY && vel.Y <= 0)
        {
            var p0 = pos;
            p0.Y = impactY;
            return MakePrediction(p0, 0f);
        }

        // 单步积分预测：
        //   a. 重力
        //   b. Magnus：ωxv
        //   c. 高球风偏：球越高风权重越大
        //   d. 空气阻力
        // 最多 300 步（5s 滞空）。
        var p = pos;
        var v = vel;
        // Spin counts only when |ω| is above 0.5, and wind only when its speed is above 0.01.
        // Below these limits the extra terms are skipped.
        var hasSpin = angularVel.LengthSquared() > 0.25f;
        var hasWind = windVel.LengthSquared() > 0.0001f;

        var t = 0f;
        for (var i = 0; i < 300; i++)
        {
            var prevP = p;

            // (a) 重力
            v.Y -= gravity * StepDt;

            // (b) Magnus 升力（每帧增量设上限，防 ω 极端值发散）
            if (hasSpin)
            {
                var magnus = Vector3.Cross(angularVel, v) * (GameConfig.BallMagnusStrength * StepDt);
                var magLen = magnus.Length();
                // This caps the Magnus velocity change at 3.5 units/s of acceleration, whatever
                // the spin.
                if (magLen > 3.5f * StepDt)
                {
                    magnus *= (3.5f * StepDt) / magLen;
                }
                v += magnus;
            }

            // (c) 高球风偏：height 0.6 → 3.8 权重线性外推，钳在 [0.25, 1.15] 防低球/超高球极端化
            if (hasWind)
            {
                // Example: at height 2.2 the weight is (2.2 − 0.6)/3.2 = 0.5. At or below 1.4 it
                // floors at 0.25.
                var windWeight = Clamp((p.Y - 0.6f) / 3.2f, 0.25f, 1.15f);
                var windAccel = new Vector3(windVel.X - v.X * 0.08f, 0f, windVel.Z - v.Z * 0.08f);
                v += windAccel * (0.28f * windWeight * StepDt);
            }

            // (d) 空气阻力：v *= (1 - drag·dt)；clamp ≥ 0 防反向
            v *= MathF.Max(0f, 1f - drag * StepDt);

            // 积分位置
            p += v * StepDt;
            t += StepDt;

            // 落点检测 + 线性插值到 impactY 处
            if (p.Y <= impactY && v.Y <= 0)
            {
                // Alpha is the fraction of the last step at which the ball crossed impactY. For
                // example, if the previous point was 0.15 above it and the new point is 0.05
                // below, alpha is 0.75, and the time backs off by a quarter step.
                var denom = prevP.Y - p.Y;
                var alpha = denom > 1e-5f ? Clamp((prevP.Y - impactY) / denom, 0f, 1f) : 1f;
                var landing = Vector3.Lerp(prevP, p, alpha);
                landing.Y = impactY;
                var time = t - StepDt * (1f - alpha);
                return MakePrediction(landing, time);
            }
        }

        // 300 步仍未落：返回当前估计点
        var lastPoint = p;
        lastPoint.Y = impactY;
        // This fallback has a false first flag, a time of 5 (the cap of 300 × 1/60) and
        // not-in-bounds, and it reports Team.Home.
        return new BallLandingPrediction(false, lastPoint, 5f, false, Team.Home);
    }

    private static BallLandingPrediction MakePrediction(Vector3 point, float time)
    {
        // These hard-coded half-extents decide in-bounds. A landing at z = 0 counts as Home.
        var inBounds = MathF.Abs(point.X) <= 4.608f && MathF.Abs(point.Z) <= 9.108f;
        var team = point.Z >= 0 ? Team.Home : Team.Away;
        return new BallLandingPrediction(true, point, MathF.Max(0f, time), inBounds, team);
    }

    public static Vector3 SolveBallisticByApex(Vector3 start, Vector3 target, float apexY,
        float gravity = GameConfig.BallGravity, float drag = GameConfig.BallAirDrag)
    {
        // The apex is kept at least 0.35 above the higher endpoint, and the heights are floored at
        // 0.15, so both square roots stay real. Example with gravity 10, both ends at 1 and apexY
        // 3: vy = √40 ≈ 6.32, and up and down take about 0.63 s each, so the time is about 1.26 s.
        var apex = MathF.Max(apexY, MathF.Max(start.Y, target.Y) + 0.35f);
        var vy = MathF.Sqrt(2f * gravity * MathF.Max(0.15f, apex - start.Y));
        var upTime = vy / gravity;
        var downTime = MathF.Sqrt(2f * MathF.Max(0.15f, apex - target.Y) / gravity);
        var time = MathF.Max(0.22f, upTime + downTime);
        var dragScale = 1f + 0.52f * drag * time;
        var vx = (target.X - start.X) / time * dragScale;
        var vz = (target.Z - start.Z) / time * dragScale;
        vy *= 1f + 0.32f * drag * upTime;
        return new Vector3(vx, vy, vz);
    }

    public static Vector3 SolveBallisticByTime(Vector3 start, Vector3 target, float flightTime, float minNetClearanceY,
        float gravity = GameConfig.BallGravity, float drag = GameConfig.BallAirDrag)
    {
        var time = MathF.Max(0.2f, flightTime);
        var dragScale = 1f + 0.5f * drag * time;
        var vx = (target.X - start.X) / time * dragScale;
        var vz = (target.Z - start.Z) / time * dragScale;
        // This comes from y = y0 + vy·t − ½g·t². The drag boost is added only when vy is positive.
        var vy = (target.Y - start.Y + 0.5f * gravity * time * time) / time;
        vy += MathF.Max(0f, vy) * 0.28f * drag * time;

        // The ball crosses the net only when start and target are on opposite z sides. The
        // crossing time assumes straight-line horizontal travel.
        if (MathF.Sign(start.Z) != MathF.Sign(target.Z) && MathF.Abs(target.Z - start.Z) > 0.1f)
        {
            var tCross = MathF.Abs(start.Z) / MathF.Abs(target.Z - start.Z) * time;
            var crossY = start.Y + vy * tCross - 0.5f * gravity * tCross * tCross - 0.18f * drag * MathF.Abs(vy) * tCross * tCross;
            if (crossY < minNetClearanceY)
            {
                // This raises vy until the ball passes 0.08 above the clearance at the crossing.
                var extraVy = (minNetClearanceY - crossY + 0.08f) / MathF.Max(0.07f, tCross);
                vy += extraVy;
                // The flight time is recomputed from the later root of vy·t − ½g·t² = Δy, and the
                // horizontal speed is rescaled so the target is still reached. If there is no real
                // root or the time is 0.18 or less, the horizontal speed is left unchanged.
                var discriminant = vy * vy - 2f * gravity * (target.Y - start.Y);
                if (discriminant > 0)
                {
                    var recalculated = (vy + MathF.Sqrt(discriminant)) / gravity;
                    if (recalculated > 0.18f)
                    {
                        var recalcDragScale = 1f + 0.5f * drag * recalculated;
                        vx = (target.X - start.X) / recalculated * recalcDragScale;
                        vz = (target.Z - start.Z) / recalculated * recalcDragScale;
                    }
                }
            }
        }

        return new Vector3(vx, vy, vz);
    }

    public static bool IsPointInCourt(float x, float z)
    {
        // With this margin, points a little beyond the half-width and half-length still count as
        // inside.
        var margin = 0.107999995f;
        return MathF.Abs(x) <= GameConfig.CourtHalfWidth + margin && MathF.Abs(z) <= GameConfig.CourtHalfLength + margin;
    }

    public static bool IsPointOnBoundaryLine(float x, float z)
    {
        // A point is on a line when it is inside the widened court and within the outer strip,
        // with |x| ≥ 4.36 or |z| ≥ 8.86.
        if (!IsPointInCourt(x, z)) return false;
        var nearSide = MathF.Abs(x) >= 4.36f;
        var nearEndLine = MathF.Abs(z) >= 8.86f;
        return nearSide || nearEndLine;
    }

    public static Team SideOfZ(float z) => z >= 0 ? Team.Home : Team.Away;

    public static Team Opponent(Team team) => team == Team.Home ? Team.Away : Team.Home;
}
