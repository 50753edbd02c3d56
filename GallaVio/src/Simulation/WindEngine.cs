using System;
using System.Numerics;
using GallaVio.Core;

namespace GallaVio.Simulation
{
    /// <summary>
    /// Wind state for the current stage. The base angle eases toward a target angle that shifts at
    /// each serve, and gust and swirl harmonics run on top of it.
    /// </summary>
    public sealed class WindEngine
    {
        private float _time;
        private float _baseAngle;
        private float _targetAngle;
        private float _baseSpeed;
        private readonly Random _rng = new();

        public Vector3 CurrentWind { get; private set; }
        public float WindSpeed { get; private set; }
        public Vector3 WindDirection { get; private set; } = Vector3.UnitX;
        public float GustFactor { get; private set; }

        public WindEngine()
        {
            ResetForStage(StageType.Beach);
        }

        public void ResetForStage(StageType stage)
        {
            // A random time offset starts the harmonics at a different phase on every reset, so
            // gusts don't repeat the same pattern.
            _time = (float)_rng.NextDouble() * 100f;
            // This gives a random heading in [-π, π).
            _baseAngle = ((float)_rng.NextDouble() * 2f - 1f) * MathF.PI;
            _targetAngle = _baseAngle;
            _baseSpeed = 2.15f;
            UpdateWindVector();
        }

        /// <summary>Called when a new serve starts so the wind shifts between points.</summary>
        public void OnNewServe(StageType stage)
        {
            // Shift the target angle; Step blends the base angle toward it.
            float phase = ((float)_rng.NextDouble() - 0.5f) * 0.85f;
            // The phase is in ±0.425 rad, so each serve turns the wind by at most about 24°.
            _targetAngle = MathUtil.WrapAngle(_targetAngle + phase);
            // This gives a base speed in [1.6, 3.2). It applies at once, while the direction only
            // eases toward its new target.
            _baseSpeed = 1.6f + (float)_rng.NextDouble() * 1.6f;
        }

        public void Step(float dt, StageType stage)
        {
            _time += dt;

            // The heading turns by at most 0.35 rad per second, so a full 0.425 rad shift takes
            // about 1.2 s.
            _baseAngle = MathUtil.MoveTowardsAngle(_baseAngle, _targetAngle, dt * 0.35f);
            UpdateWindVector();
        }

        /// <summary>Takes the host's wind on an online client.</summary>
        public void ApplyRemote(Vector3 wind)
        {
            CurrentWind = wind;
            WindSpeed = wind.Length();
            if (WindSpeed > 1e-4f)
                WindDirection = wind / WindSpeed;
        }

        private void UpdateWindVector()
        {
            // Multi-layered gust (sine harmonics) – independent smooth drift.
            float a0 = MathF.Sin(_time * 0.75f);
            float a1 = MathF.Sin(_time * 1.85f + 1.3f);
            float a2 = MathF.Cos(_time * 3.1f + 0.7f);
            // The weights 0.5, 0.32 and 0.18 sum to 1, so the sum stays within [-1, 1] and maps to
            // [0, 1]. The clamp only absorbs rounding.
            float rawGust = (a0 * 0.5f + a1 * 0.32f + a2 * 0.18f) * 0.5f + 0.5f;
            GustFactor = MathUtil.Clamp(rawGust, 0f, 1f);

            // Direction has its own slower harmonics so the wind visibly "swirls".
            float swirl = MathF.Sin(_time * 0.45f) * 0.32f + MathF.Cos(_time * 1.15f) * 0.12f;
            float angle = _baseAngle + swirl;

            // Speed also evolves so gust moments have noticeably more bite.
            float gustMul = 0.65f + GustFactor * 0.85f;
            WindSpeed = _baseSpeed * gustMul;

            // Horizontal direction on the XZ plane only, no Y component.
            WindDirection = new Vector3(
                MathF.Cos(angle),
                0f,
                MathF.Sin(angle)
            );
            CurrentWind = WindDirection * WindSpeed;
        }

        /// <summary>
        /// Lateral (XZ) drift from wind while the ball is in the air; gives a persistent directional bias.
        /// </summary>
        public static Vector3 ComputeBallWindAccel(Vector3 ballPos, Vector3 ballVel, Vector3 windVel)
        {
            // Near-zero wind returns zero without doing any other work.
            if (windVel.LengthSquared() < 0.0001f) return Vector3.Zero;
            // Higher balls feel more of the wind; the ball's own velocity damps the push.
            float height = MathUtil.Clamp((ballPos.Y - 0.6f) / 3.2f, 0.25f, 1.15f);
            float damping = 0.08f;
            return new Vector3(windVel.X - ballVel.X * damping, 0f, windVel.Z - ballVel.Z * damping) * (0.28f * height);
        }
    }
}
