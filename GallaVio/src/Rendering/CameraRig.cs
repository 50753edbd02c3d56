/*
 * Drives the 3D match camera: each frame Update picks a desired position, target and field of
 * view, either from a slow menu orbit or from one of three view modes. It scales the viewing
 * distance by the wheel zoom, eases the live camera toward those values, then jitters the target
 * by any pending shake. Shake comes from AddShake or from a request left on the match, which
 * Update consumes and zeroes. The movement-basis and mouse-aim helpers read the camera as Update
 * last left it. Mouse aim projects a screen point onto the ground plane and clamps it into the
 * opponent half.
 */
using System;
using System.Numerics;
using Raylib_cs;
using GallaVio.Core;
using GallaVio.Simulation;

namespace GallaVio.Rendering
{
    public sealed class CameraRig
    {
        /// <summary>
        /// Starting pose; Update eases away from it from the first frame.
        /// </summary>
        public Camera3D Camera = new()
        {
            Position = new Vector3(0f, 7.2f, 15.8f),
            Target = new Vector3(0f, 1.8f, -1.2f),
            Up = Vector3.UnitY,
            FovY = 48f,
            Projection = CameraProjection.Perspective
        };

        public ViewMode Mode { get; set; }
        private readonly Random _rng = new();
        private float _shakeTrauma;
        public float ZoomScale { get; private set; } = 1f;
        private float _menuAngle;

        /// <summary>
        /// Steps through the first three enum values and wraps from 2 back to 0.
        /// </summary>
        public void CycleMode() => Mode = (ViewMode)(((int)Mode + 1) % 3);

        /// <summary>
        /// Trauma accumulates but saturates at 1, so 0.7 plus 0.5 gives 1.
        /// </summary>
        public void AddShake(float trauma) => _shakeTrauma = MathUtil.Clamp(_shakeTrauma + trauma, 0f, 1f);

        public void AdjustZoom(float wheelDelta)
        {
            if (MathF.Abs(wheelDelta) < 0.001f) return;
            // A positive wheel delta lowers the scale and pulls the camera closer; one notch of 1
            // from 1.0 gives 0.92, kept within 0.72 to 1.35.
            ZoomScale = MathUtil.Clamp(ZoomScale - wheelDelta * 0.08f, 0.72f, 1.35f);
        }

        public void RecenterMouseAim(Team localTeam = Team.Home)
        {
            // Move the mouse to the center of the opponent half the local player aims into,
            // if that point is on screen.
            float z = localTeam == Team.Home ? -5f : 5f;
            Vector2 screen = Raylib.GetWorldToScreen(new Vector3(0f, 0.05f, z), Camera);
            int w = Raylib.GetScreenWidth();
            int h = Raylib.GetScreenHeight();
            // The mouse is moved only when the projected point lies inside the window.
            if (screen.X >= 0f && screen.X <= w && screen.Y >= 0f && screen.Y <= h)
                Raylib.SetMousePosition((int)screen.X, (int)screen.Y);
        }

        public void Update(float dt, VolleyballMatch match, bool isMenu)
        {
            // The request is zeroed once taken so it is not added again next frame.
            if (match.ScreenShakeRequest > 0f)
            {
                AddShake(match.ScreenShakeRequest);
                match.ScreenShakeRequest = 0f;
            }

            Vector3 desiredPos, desiredTarget;
            float desiredFov = 48f;

            if (isMenu)
            {
                // Orbits at 0.14 radians per second while the height bobs by up to 1 at 1.7 times
                // the orbit rate.
                _menuAngle += dt * 0.14f;
                float radius = 16.5f;
                float camHeight = 7.6f + MathF.Sin(_menuAngle * 1.7f) * 1.0f;
                desiredPos = new Vector3(MathF.Sin(_menuAngle) * radius, camHeight, MathF.Cos(_menuAngle) * radius);
                desiredTarget = new Vector3(match.Ball.Position.X * 0.2f, 2.0f + match.Ball.Position.Y * 0.15f, match.Ball.Position.Z * 0.2f);
                desiredFov = 46f;
            }
            else
            {
                Vector3 ballPos = match.Ball.Position;
                Player player = match.HumanPlayer;
                // The sign places the camera behind the human player's half; with no human player
                // it defaults to +1.
                float side = player?.SideSign ?? 1f;

                switch (Mode)
                {
                    case ViewMode.DynamicChase:
                    {
                        // Anchored behind the player's own half, leaning toward the ball.
                        float anchorX = player != null ? MathUtil.Lerp(player.Position.X, ballPos.X, 0.32f) : ballPos.X * 0.45f;
                        anchorX = MathUtil.Clamp(anchorX, -3.6f, 3.6f);
                        // Distance grows with the player's depth, e.g. a player at z 5 gives 14.2,
                        // kept within 12.6 to 17.4.
                        float dist = MathUtil.Clamp((player != null ? MathF.Abs(player.Position.Z) : 5.5f) + 9.2f, 12.6f, 17.4f);
                        float height = 5.6f + MathUtil.Clamp(ballPos.Y * 0.24f, 0f, 1.9f);
                        desiredPos = new Vector3(anchorX * 0.72f, height, side * dist);
                        desiredTarget = new Vector3(
                            anchorX * 0.42f,
                            1.75f + MathUtil.Clamp((ballPos.Y - 2.0f) * 0.25f, -0.3f, 1.8f),
                            MathUtil.Clamp(ballPos.Z * 0.35f - side * 1.4f, -4.5f, 4.5f));
                        desiredFov = 49f;
                        break;
                    }
                    case ViewMode.FullCourt:
                        desiredPos = new Vector3(ballPos.X * 0.18f, 9.2f, side * 17.6f);
                        desiredTarget = new Vector3(ballPos.X * 0.12f, 1.6f, -side * 0.6f);
                        desiredFov = 46f;
                        break;
                    case ViewMode.BroadcastSide:
                    default:
                        desiredPos = new Vector3(14.8f, 6.8f, 3.6f + ballPos.Z * 0.18f);
                        desiredTarget = new Vector3(0f, 1.9f + ballPos.Y * 0.12f, ballPos.Z * 0.28f);
                        desiredFov = 45f;
                        break;
                }

                // Only the offset from the target is scaled, so zoom changes distance without
                // moving the point looked at; 0.72 brings the camera 28% closer.
                Vector3 offsets = desiredPos - desiredTarget;
                desiredPos = desiredTarget + offsets * ZoomScale;
            }

            // The menu uses lower rates, giving a slower, floatier follow than in play.
            Camera.Position = MathUtil.Damp(Camera.Position, desiredPos, isMenu ? 3.5f : 6.5f, dt);
            Camera.Target = MathUtil.Damp(Camera.Target, desiredTarget, isMenu ? 4.5f : 8.5f, dt);
            Camera.FovY = MathUtil.Damp(Camera.FovY, desiredFov, 5f, dt);

            // Shake is added after damping and only to the target, so the next frame's damping
            // pulls it back.
            if (_shakeTrauma > 0.001f)
            {
                // Squaring keeps light trauma subtle: trauma 0.5 allows at most 0.105 of offset,
                // and at 2.6 per second full trauma fades in about 0.38 s.
                float shake = _shakeTrauma * _shakeTrauma * 0.42f;
                float dx = ((float)_rng.NextDouble() * 2f - 1f) * shake;
                float dy = ((float)_rng.NextDouble() * 2f - 1f) * shake * 0.8f;
                Camera.Target += new Vector3(dx, dy, 0f);
                _shakeTrauma = MathF.Max(0f, _shakeTrauma - dt * 2.6f);
            }
        }

        /// <summary>Camera ground forward/right axes on the XZ plane (matches W/A/S/D along the viewing direction).</summary>
        public (Vector2 Forward, Vector2 Right) GetMovementBasisXZ()
        {
            Vector3 v = Camera.Target - Camera.Position;
            var forward = new Vector2(v.X, v.Z);
            float len = forward.Length();
            if (len < 1e-4f)
            {
                // Looking straight down leaves no horizontal direction, so -Z is used.
                forward = new Vector2(0f, -1f);
            }
            else
            {
                forward /= len;
            }

            // Rotates forward a quarter turn; forward (0, -1) gives right (1, 0).
            var right = new Vector2(-forward.Y, forward.X);
            return (forward, right);
        }

        /// <summary>
        /// Ray from camera through mouse onto the ground plane, clamped to the opponent half of the court.
        /// Returns XZ in world space. If the ray cannot hit the plane sensibly, falls back to a fixed point in the opponent half.
        /// </summary>
        public bool TryGetMouseCourtAim(Vector2 mousePos, out Vector2 opponentCourtXZ, Team localTeam = Team.Home)
        {
            float planeY = 0f;
            float fallbackZ = localTeam == Team.Home ? -5f : 5f;

            Ray ray = Raylib.GetScreenToWorldRay(mousePos, Camera);
            // A ray almost parallel to the ground never meets it usefully.
            if (MathF.Abs(ray.Direction.Y) < 1e-4f)
            {
                opponentCourtXZ = new Vector2(0f, fallbackZ);
                return false;
            }

            float t = (planeY - ray.Position.Y) / ray.Direction.Y;
            // A non-positive t means the plane is behind the camera; very large t means a hit too
            // far away to aim at.
            if (t <= 0f || t > 120f)
            {
                opponentCourtXZ = new Vector2(0f, fallbackZ);
                return false;
            }

            Vector3 hit = ray.Position + ray.Direction * t;
            // The hit is clamped to the court width and to the opponent half, kept at least 1.25
            // from z = 0.
            float x = MathUtil.Clamp(hit.X, -4.05f, 4.05f);
            float z;
            if (localTeam == Team.Home)
            {
                z = MathUtil.Clamp(hit.Z, -8.45f, -1.25f);
            }
            else
            {
                z = MathUtil.Clamp(hit.Z, 1.25f, 8.45f);
            }

            opponentCourtXZ = new Vector2(x, z);
            return true;
        }
    }
}
