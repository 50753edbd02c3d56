/*
 * Holds short-lived visual effects (particles, expanding ground rings and floating text popups) in
 * three lists, and draws them with the ball, its shadow, trail and glow, a landing reticle, wind
 * streaks and an aim marker. OnMatchEvent and the private spawners add entries. Update ages, moves
 * and removes them, and it also emits running, jump, landing and dive sand when a match is passed
 * in. Draw3D renders the world-space items, and Draw2DOverlays projects popups, name tags and
 * callout bubbles onto the screen. Per-player dictionaries keyed by player Id carry movement state
 * from frame to frame, and Clear empties everything. The match is only read here, never written.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Raylib_cs;
using GallaVio.Core;
using GallaVio.Simulation;

namespace GallaVio.Rendering;

/// <summary>
/// Juice effects: contact bursts, shockwave rings, trails, wind streamlines, landing preview, and floating popups.
/// Close-up contacts, shadow reads for every ball position, and visible aim telegraph.
/// Gameplay logic stays in simulation — renderer only visualizes deterministic state changes.
/// </summary>
public sealed class EffectsRenderer
{
    /// <summary>
    /// One spray mote; Life counts down from MaxLife, and Draw3D uses their ratio to fade and
    /// shrink it, while Gravity is its own downward acceleration so sand and mist fall at different
    /// rates.
    /// </summary>
    private struct Particle
    {
        public Vector3 Position;
        public Vector3 Velocity;
        public Color Color;
        public float Size;
        public float Life;
        public float MaxLife;
        public float Gravity;
    }

    /// <summary>
    /// Flat expanding ring; Update recomputes Radius from Life/MaxLife, so the stored Radius is
    /// only a cache for drawing.
    /// </summary>
    private struct ShockRing
    {
        public Vector3 Position;
        public float Radius;
        public float MaxRadius;
        public Color Color;
        public float Life;
        public float MaxLife;
    }

    /// <summary>
    /// Text that floats up from a world point; it is projected to the screen each frame in
    /// Draw2DOverlays.
    /// </summary>
    private struct WorldPopup
    {
        public Vector3 WorldPos;
        public string Text;
        public Color Color;
        public float Life;
        public float MaxLife;
    }

    /// <summary>
    /// The lists hold structs, so every update reads a copy, changes it and writes it back by
    /// index.
    /// </summary>
    private readonly List<Particle> _particles = new(320);
    private readonly List<ShockRing> _rings = new(32);
    private readonly List<WorldPopup> _popups = new(16);
    /// <summary>
    /// Horizontal distance run since the last stride kick, per player Id; the leftover after each
    /// kick carries over.
    /// </summary>
    private readonly Dictionary<int, float> _footstepAccum = new();
    /// <summary>
    /// Sign of the last foot that kicked sand (1 or -1), flipped for each new stride.
    /// </summary>
    private readonly Dictionary<int, int> _footstepSide = new();
    /// <summary>
    /// Grounded state from the previous Update, used to detect the exact frame of takeoff and
    /// landing.
    /// </summary>
    private readonly Dictionary<int, bool> _wasGrounded = new();
    /// <summary>
    /// Seconds since the last dive spray, per player Id.
    /// </summary>
    private readonly Dictionary<int, float> _diveSprayAccum = new();
    private readonly Random _rng = new();

    /// <summary>
    /// Also drops per-player history, so the next Update treats every player as first seen (and as
    /// grounded).
    /// </summary>
    public void Clear()
    {
        _particles.Clear();
        _rings.Clear();
        _popups.Clear();
        _footstepAccum.Clear();
        _footstepSide.Clear();
        _wasGrounded.Clear();
        _diveSprayAccum.Clear();
    }

    /// <summary>
    /// A single event can yield both a popup (when PopupText is set, colored by HitKind) and a
    /// burst (chosen by Sound); the two are decided independently.
    /// </summary>
    public void OnMatchEvent(
        in MatchEvent evt,
        GraphicsQuality quality = GraphicsQuality.High,
        StageType stage = StageType.Beach)
    {
        if (!string.IsNullOrEmpty(evt.PopupText))
        {
            Color popupCol = evt.HitKind switch
            {
                HitKind.PerfectSpike => new Color(255, 214, 52, 255),
                HitKind.Spike or HitKind.JumpServe => new Color(255, 118, 56, 255),
                HitKind.Block => new Color(82, 232, 255, 255),
                HitKind.DiveSave => new Color(110, 245, 152, 255),
                HitKind.Set => new Color(150, 220, 255, 255),
                _ => Color.White,
            };

            // The popup starts 0.55 above the contact point and lives 0.95 s.
            _popups.Add(new WorldPopup
            {
                WorldPos = evt.WorldPos + new Vector3(0f, 0.55f, 0f),
                Text = evt.PopupText,
                Color = popupCol,
                Life = 0.95f,
                MaxLife = 0.95f,
            });
        }

        // ── impact bursts (sand / ball) ─────────────────────────
        float q = quality switch
        {
            GraphicsQuality.Low    => 0.35f,
            GraphicsQuality.Medium => 0.65f,
            _                      => 1.0f,
        };

        // Counts scale with quality but are floored so Low still shows something: Spike on Low
        // gives (int)(14 × 0.35) = 4, Max(3, 4) = 4. Sounds not listed here spawn nothing.
        switch (evt.Sound)
        {
            case SoundEvent.PerfectSpike:
                SpawnBurst(evt.WorldPos, Math.Max(4, (int)(24f * q)),
                    new Color(86, 238, 255, 220), new Color(142, 255, 168, 220), 6.8f, 0.14f, 2.2f);
                SpawnRing(evt.WorldPos, 1.9f, new Color(110, 244, 255, 230), 0.32f);
                break;

            case SoundEvent.Spike:
                SpawnBurst(evt.WorldPos, Math.Max(3, (int)(14f * q)),
                    new Color(72, 224, 255, 215), new Color(220, 252, 255, 215), 5.2f, 0.11f, 2.6f);
                SpawnRing(evt.WorldPos, 1.3f, new Color(96, 234, 255, 210), 0.24f);
                break;

            case SoundEvent.Block:
                SpawnBurst(evt.WorldPos, Math.Max(4, (int)(18f * q)),
                    new Color(70, 225, 255, 230), new Color(138, 252, 184, 225), 5.8f, 0.12f, 2.4f);
                SpawnRing(evt.WorldPos, 1.6f, new Color(75, 230, 255, 220), 0.28f);
                break;

            case SoundEvent.Bump:
            case SoundEvent.Set:
                SpawnBurst(evt.WorldPos, Math.Max(2, (int)(8f * q)),
                    new Color(165, 245, 255, 210), new Color(235, 254, 255, 210), 2.8f, 0.08f, 1.5f);
                break;

            // Dive bursts are pinned to fixed heights near the sand, whatever height the contact
            // happened at.
            case SoundEvent.Dive:
            {
                // Heavy sand explosion on contact
                Vector3 diveOrigin = evt.WorldPos; diveOrigin.Y = 0.14f;
                // High gravity (6.5) makes this sand fall back quickly, while the second,
                // lighter-gravity burst hangs as mist.
                SpawnBurst(diveOrigin, Math.Max(6, (int)(22f * q)),
                    new Color(252, 224, 154, 240), new Color(228, 190, 120, 230), 4.6f, 0.095f, 6.5f);
                Vector3 diveMist = evt.WorldPos; diveMist.Y = 0.18f;
                SpawnBurst(diveMist, Math.Max(4, (int)(10f * q)),
                    new Color(246, 228, 184, 175), new Color(255, 244, 210, 160), 2.2f, 0.16f, 0.9f);
                Vector3 diveRing = evt.WorldPos; diveRing.Y = 0.05f;
                SpawnRing(diveRing, 1.55f, new Color(248, 218, 148, 210), 0.34f);
                break;
            }

            case SoundEvent.NetHit:
                SpawnBurst(evt.WorldPos, Math.Max(4, (int)(12f * q)),
                    new Color(220, 248, 255, 225), new Color(255, 234, 140, 215), 3.6f, 0.075f, 3.2f);
                break;

            // Intensity is clamped to 0.45–1.35 and scales counts, speeds and ring sizes. At
            // Intensity 1 on High there are 26 splash motes at up to 6.2 speed, 11 mist motes, and
            // rings reaching 1.5 and 0.9.
            case SoundEvent.Bounce:
            {
                // Impact-scaled twin-burst sand splash + concentric impact rings
                float k = MathUtil.Clamp(evt.Intensity, 0.45f, 1.35f);
                int bounceN = Math.Max(6, (int)(26f * q * k));
                // Just above the 0.05 floor that Update enforces, so motes do not start below it.
                Vector3 ground = evt.WorldPos; ground.Y = 0.06f;

                SpawnSandSplash(ground, bounceN,
                    new Color(252, 226, 156, 245), new Color(226, 186, 114, 240),
                    3.8f + k * 2.4f, 0.072f, 8.2f);

                int mistN = Math.Max(3, (int)(11f * q * k));
                Vector3 mist = evt.WorldPos; mist.Y = 0.1f;
                SpawnSandSplash(mist, mistN,
                    new Color(246, 228, 184, 175), new Color(238, 214, 162, 155),
                    1.85f + k * 0.8f, 0.155f, 0.85f);

                // The two rings sit at slightly different heights instead of sharing one plane.
                Vector3 ringPos = evt.WorldPos; ringPos.Y = 0.038f;
                SpawnRing(ringPos, 0.85f + k * 0.65f, new Color(250, 222, 148, 220), 0.28f);
                Vector3 ring2 = evt.WorldPos; ring2.Y = 0.042f;
                SpawnRing(ring2, 0.55f + k * 0.35f, new Color(255, 244, 204, 180), 0.2f);
                break;
            }
        }
    }

    /// <summary>
    /// Pass a match to get continuous movement sand; without one, existing effects still age and
    /// expire.
    /// </summary>
    public void Update(float dt, VolleyballMatch? match = null, GraphicsQuality quality = GraphicsQuality.High)
    {
        // Continuous footstep sand kicks for every player
        if (match is not null)
            EmitPlayerMovementParticles(dt, match, quality);

        // Particles
        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            // Loops run from the end so RemoveAt never shifts an entry that has not been visited
            // yet.
            var p = _particles[i];
            p.Life -= dt;
            if (p.Life <= 0f) { _particles.RemoveAt(i); continue; }
            // Velocity is updated before position, so gravity affects this frame's step.
            p.Velocity.Y -= p.Gravity * dt;
            p.Position += p.Velocity * dt;
            // Sand bounce on ground
            if (p.Position.Y < 0.05f)
            {
                // Motes that would sink below 0.05 are held there and bounce with 35% of their
                // vertical speed reversed (−2 becomes 0.7). Horizontal speed is kept, so they keep
                // sliding.
                p.Position.Y = 0.05f;
                p.Velocity.Y *= -0.35f;
            }
            _particles[i] = p;
        }

        // Rings
        for (int i = _rings.Count - 1; i >= 0; i--)
        {
            var r = _rings[i];
            r.Life -= dt;
            if (r.Life <= 0f) { _rings.RemoveAt(i); continue; }
            // t runs 0→1 over the ring's life; the ease-out curve makes most of the growth early.
            // At t = 0.5, 1 − 0.5^2.5 ≈ 0.82, so the ring is 82% of the way from 0.18 to
            // MaxRadius.
            float t = 1f - r.Life / r.MaxLife;
            r.Radius = MathUtil.Lerp(0.18f, r.MaxRadius, 1f - MathF.Pow(1f - t, 2.5f));
            _rings[i] = r;
        }

        // Popups
        for (int i = _popups.Count - 1; i >= 0; i--)
        {
            var p = _popups[i];
            p.Life -= dt;
            if (p.Life <= 0f) { _popups.RemoveAt(i); continue; }
            // Rises 1.15 units per second, about 1.09 over a full 0.95 s popup.
            p.WorldPos.Y += dt * 1.15f;
            _popups[i] = p;
        }
    }

    public void Draw3D(
        VolleyballMatch match,
        ProceduralAssets assets,
        LightingShader lighting,
        Vector2?        humanAimXZ,
        float           time,
        BallStyleId     ballStyle = BallStyleId.ClassicAqua)
    {
        var ball = match.Ball;
        var bdef = PlayerProfile.GetBall(ballStyle);

        lighting.SetMaterialMode(1);
        // DrawModelEx takes an axis and an angle in degrees, so the ball's quaternion is converted
        // first.
        ExtractAxisAngle(ball.Orientation, out var axis, out float angleDeg);
        Color ballTint = ballStyle switch
        {
            BallStyleId.TropicalSunset => new Color(255, 228, 196, 255),
            BallStyleId.EmeraldEco     => new Color(205, 255, 232, 255),
            BallStyleId.PrismaticGold  => new Color(255, 245, 195, 255),
            _ => Color.White,
        };
        Raylib.DrawModelEx(assets.BallModel, ball.Position, axis, angleDeg, Vector3.One, ballTint);
        lighting.SetMaterialMode(0);
        // Ends shader mode so the effects below draw with the default shader, not the lighting
        // one.
        Raylib.EndShaderMode();

        // ─ landing telegraph during rallies ─
        var landing = match.CurrentLanding;
        // The reticle shows only while a valid prediction exists and the rally is live.
        if (landing.Valid && match.State.Phase == MatchPhase.Rally)
        {
            DrawLandingReticle(match.CurrentLanding, match.State, time);
        }

        // ─ ground shadow under the ball ─
        var shadowPos = new Vector3(ball.Position.X, 0.015f, ball.Position.Z);
        // The shadow shrinks and fades as the ball rises. At Y = 0 the radius factor clamps to
        // 1.05 and alpha is 145; at Y = 5 the factor is 0.6 and alpha is 58. The final radius is
        // 0.3 × factor.
        float shadowR = MathUtil.Clamp(1.15f - ball.Position.Y * 0.11f, 0.35f, 1.05f);
        int   shadowA = (int)MathUtil.Clamp((1f - ball.Position.Y * 0.12f) * 145f, 35f, 145f);
        Color shadowInner = new Color(18, 24, 34, shadowA);
        Raylib.DrawCylinder(shadowPos, 0.24f * 1.25f * shadowR, 0.24f * 1.25f * shadowR, 0.006f, 20, shadowInner);

        // ─ elite trail (speed reads) ───────────────────────────────────────
        var trail = ball.Trail;
        for (int i = 0; i < trail.Length; i++)
        {
            var s = trail[i];
            // Opacity falls linearly with trail index and with sample age over 0.34 s. For a
            // 10-sample trail, i = 5 and age 0.17 give 0.5 × 0.5 = 0.25, and a radius of 0.24 ×
            // (0.24 + 0.14) ≈ 0.091.
            float a = 1f - i / (float)Math.Max(1, trail.Length);
            a *= MathUtil.Clamp(1f - s.Age / 0.34f, 0f, 1f);
            if (a <= 0.02f) continue;

            float r = 0.24f * (0.24f + 0.56f * a);
            // Samples above 0.70 intensity use the ball style's primary trail color.
            var baseCol = s.Intensity > 0.70f ? bdef.PrimaryTrail : bdef.SecondaryTrail;
            var trailCol = new Color((int)baseCol.R, (int)baseCol.G, (int)baseCol.B, (int)(a * 145f));
            Raylib.DrawSphere(s.Position, r, trailCol);
            // Every other sample gets a small offset white highlight.
            if (i % 2 == 0)
                Raylib.DrawSphere(s.Position + new Vector3(-r * 0.30f, r * 0.35f, 0f), r * 0.32f,
                    new Color(255, 255, 255, (int)(a * 175f)));
        }

        // Power charge glow on ball surface
        if (ball.PowerGlow > 0.70f)
        {
            // The pulse scales the 0.24 radius by 1.05–1.19. Alpha is (PowerGlow − 0.6) × 115,
            // capped at 110, so 0.8 gives 23; above 1.10 the glow turns gold instead of orange.
            float pulse = 1.12f + MathF.Sin(time * 36f) * 0.07f;
            int   glowA = (int)MathUtil.Clamp((ball.PowerGlow - 0.60f) * 115f, 0f, 110f);
            Color glowCol = ball.PowerGlow > 1.10f
                ? new Color(255, 215, 55,  glowA)
                : new Color(255, 120, 48, glowA);
            Raylib.DrawSphere(ball.Position, 0.24f * pulse, glowCol);
        }

        // ─ shock rings ─────────────────────────────────────────────────────
        foreach (var r in _rings)
        {
            // Rings fade linearly with remaining life. Each is drawn twice, the second at 88%
            // radius, for a thicker band. The 90° turn about X lays DrawCircle3D flat on the
            // ground.
            float a = MathUtil.Clamp(r.Life / r.MaxLife, 0f, 1f);
            var col = new Color(r.Color.R, r.Color.G, r.Color.B, (byte)(r.Color.A * a));
            Raylib.DrawCircle3D(r.Position, r.Radius, Vector3.UnitX, 90f, col);
            Raylib.DrawCircle3D(r.Position, r.Radius * 0.88f, Vector3.UnitX, 90f, col);
        }

        // ─ particles ───────────────────────────────────────────────────────
        foreach (var p in _particles)
        {
            // Size and alpha use the same factor, so motes shrink as they fade.
            float a = MathUtil.Clamp(p.Life / p.MaxLife, 0f, 1f);
            var col = new Color(p.Color.R, p.Color.G, p.Color.B, (byte)(p.Color.A * a));
            Raylib.DrawSphere(p.Position, p.Size * a, col);
        }

        // ─ wind streamlines ────────────────────────────────────────────────
        if (match.Wind.WindSpeed > 0.45f)
            DrawWindStreamlines3D(match.Wind, time);

        // ─ AIM MARKER: unmissable ground crosshair during human decisions ─
        bool drawAim =
            humanAimXZ.HasValue && !match.AttractMode &&
            (match.State.Phase == MatchPhase.ServeReady ||
             match.State.Phase == MatchPhase.ServeTossed ||
             match.State.Phase == MatchPhase.Rally);
        // Only for a human aim outside attract mode, and only during serve setup or a rally.
        if (drawAim)
        {
            // Aim is YOUR marker — premium arcade crosshair on the ground plane.
            Rlgl.DrawRenderBatchActive();
            Rlgl.DisableDepthTest();

            DrawAimMarker(humanAimXZ!.Value, time);

            Rlgl.DrawRenderBatchActive();
            Rlgl.EnableDepthTest();
        }
    }

    /// <summary>
    /// Meant for the 2D pass; each item is projected with the same camera used for the 3D scene.
    /// </summary>
    public void Draw2DOverlays(
        VolleyballMatch match,
        Camera3D        cam,
        GallaVio.Rendering.UI.UiFonts fonts)
    {
        int sw = Raylib.GetScreenWidth(), sh = Raylib.GetScreenHeight();

        // ─ popups in 2D screen space ───────────────────────────
        foreach (var popup in _popups)
        {
            var sp = Raylib.GetWorldToScreen(popup.WorldPos, cam);
            // Popups far off-screen are skipped; the margin lets partly visible text still draw.
            if (sp.X < -100 || sp.X > sw + 100 || sp.Y < -50 || sp.Y > sh + 50) continue;

            // Popups stay fully opaque until Life drops below 45% of MaxLife, then fade. With 0.95
            // s, fading starts at about 0.43 s left.
            float frac  = MathUtil.Clamp(popup.Life / (popup.MaxLife * 0.45f), 0f, 1f);
            float scale = 28f;
            var col     = new Color(popup.Color.R, popup.Color.G, popup.Color.B,
                                    (int)(255f * frac));
            fonts.DrawCentered(popup.Text, sp.X, sp.Y, scale, col,
                               bold: true, shadow: true, spacing: 0.6f);
        }

        foreach (var player in match.Players)
        {
            // ─ player name tag; local player tag is drawn in gold ──
            if (match.IsOnlineMatch || (player.IsHuman && !match.AttractMode))
            {
                var namePos = Raylib.GetWorldToScreen(player.Position + new Vector3(0f, 1.98f, 0f), cam);
                if (namePos.X >= -60 && namePos.X <= sw + 60 && namePos.Y >= -40 && namePos.Y <= sh + 40)
                {
                    Color nameCol = player.Id == match.LocalPlayerId
                        ? new Color(255, 194, 58, 255)
                        : (player.Team == Team.Home
                            ? new Color(74, 202, 255, 255)
                            : new Color(255, 106, 94, 255));

                    fonts.DrawCentered(player.Name, namePos.X, namePos.Y, 15f, nameCol,
                                       bold: true, shadow: true, spacing: 0.6f);
                }
            }

            // ─ player callout bubble ───
            if (string.IsNullOrEmpty(player.CalloutText))
                continue;

            var sp = Raylib.GetWorldToScreen(
                player.Position + new Vector3(0f, 2.38f, 0f), cam);

            string txt = player.CalloutText;
            // The box is sized from the text measured at 19 px plus 10/5 padding, then centered on
            // the projected point.
            var    sz  = fonts.Measure(txt, 19, bold: true, spacing: 0.6f);
            float  padX = 10f;
            float  padY = 5f;
            float  rw = sz.X + padX * 2;
            float  rh = sz.Y + padY * 2;
            var    box = new Rectangle(sp.X - rw * 0.5f, sp.Y - rh * 0.5f, rw, rh);
            Raylib.DrawRectangleRounded(box, 0.45f, 6, new Color(14, 22, 40, 228));
            Raylib.DrawRectangleRoundedLinesEx(box, 0.45f, 6, 1.5f, new Color(255, 220, 82, 220));
            fonts.DrawInRect(box, txt, 19,
                             new Color(255, 228, 96, 255), bold: true, shadow: false, spacing: 0.6f);
        }
    }

    // ── spawners ──────────────────────────────────────────────────────────

    private static void DrawWindStreamlines3D(WindEngine wind, float time)
    {
        // perp is the wind direction turned 90° in the ground plane; only X and Z of the direction
        // feed it.
        var dir = wind.WindDirection;
        var perp = new Vector3(-dir.Z, 0f, dir.X);
        float strength = wind.WindSpeed;

        for (int i = 0; i < 10; i++)
        {
            float phase = i * 1.732f;
            // Each of the 10 streaks cycles t from 0 to 1 with its own phase, faster in stronger
            // wind. sin(t·π) fades it in and out, and near-invisible ones are skipped.
            float t = ((time * (0.45f + strength * 0.22f)) + phase) % 3.2f / 3.2f;
            float spawnFade = MathF.Sin(t * MathF.PI);
            if (spawnFade <= 0.05f) continue;

            // i % 5 − 2 spreads the streaks over five lanes, 2.6 apart (±5.2 from the origin),
            // with a fixed wobble. Along the wind they travel from −7.5 to 7.5.
            float lane = (i % 5 - 2) * 2.6f + MathF.Sin(phase * 3.1f) * 0.8f;
            float along = -7.5f + t * 15f;
            float y = 1.35f + (i % 4) * 0.72f + MathF.Sin(time * 2.2f + i) * 0.18f;
            var pos = dir * along + perp * lane + new Vector3(0f, y, 0f);
            float trailLen = (0.85f + strength * 0.42f) * (0.6f + 0.4f * spawnFade);
            var tail = pos - dir * trailLen + new Vector3(0f, MathF.Sin(time * 3.5f + i) * 0.08f, 0f);

            // Peak alpha is wind speed × 32 clamped to 28–95; speed 2 gives 64. Even streaks add a
            // head sphere slightly brighter.
            int alpha = (int)(spawnFade * MathUtil.Clamp(strength * 32f, 28f, 95f));
            var streakCol = new Color(195, 248, 255, alpha);
            Raylib.DrawLine3D(tail, pos, streakCol);
            if (i % 2 == 0)
                Raylib.DrawSphere(pos, 0.036f, new Color(175, 246, 255, (int)(alpha * 1.1f)));
        }
    }

    /// <summary>World-space 3D landing reticle, colored by landing side and bounds.</summary>
    private static void DrawLandingReticle(BallLandingPrediction landing, MatchState state, float time)
    {
        // Drawn just above the sand at the predicted landing X/Z.
        var target = new Vector3(landing.Point.X, 0.03f, landing.Point.Z);

        // Contextual colors
        Color telegraph;
        // Gray when the ball lands out, red on the Away side, and cyan on Home, except gold when
        // Home has already touched twice and made the last touch.
        if (!landing.InBounds)
            telegraph = new Color(175, 182, 195, 190);   // muted slate for OUT
        else if (landing.LandingSide == Team.Home)
            telegraph = state.TouchesOnSide == 2 && state.LastTouchTeam == Team.Home
                ? new Color(255, 214, 52, 240)
                : new Color(56, 232, 255, 235);
        else
            telegraph = new Color(255, 100, 78, 225);

        // The outer ring shrinks as impact nears: 1.07 at 1.5 s or more, 0.745 at 0.75 s, 0.42 at
        // impact. The inner ring pulses by ±0.03.
        float urgency = MathUtil.Clamp(landing.TimeToImpact / 1.5f, 0f, 1f);
        float outerR  = 0.42f + urgency * 0.65f;
        float innerR  = 0.24f + MathF.Sin(time * 10f) * 0.03f;

        const float RingY = 0.02f;
        var shadowPos = target;
        shadowPos.Y = RingY;
        Raylib.DrawCylinder(shadowPos, innerR, innerR, 0.005f, 20,
            new Color(telegraph.R, telegraph.G, telegraph.B, (byte)75));

        Raylib.DrawCircle3D(target, outerR, Vector3.UnitX, 90f, telegraph);
        Raylib.DrawCircle3D(target, outerR * 0.96f, Vector3.UnitX, 90f, telegraph);
        Raylib.DrawCircle3D(target, innerR, Vector3.UnitX, 90f, Color.White);

        // Crosshair arms reach 0.34 each way along X and Z.
        float el = 0.34f;
        Raylib.DrawLine3D(target + new Vector3(-el, 0f, 0f), target + new Vector3(el, 0f, 0f), telegraph);
        Raylib.DrawLine3D(target + new Vector3(0f, 0f, -el), target + new Vector3(0f, 0f, el), telegraph);
    }

    /// <summary>
    /// Premium ground crosshair for human aim: gold ring + inner dot,
    /// drawn in XZ plane with enough separation to read against the sand.
    /// </summary>
    private static void DrawAimMarker(Vector2 aimXZ, float time)
    {
        // The aim's Y component is used as world Z.
        var center = new Vector3(aimXZ.X, 0.03f, aimXZ.Y);

        // The ring pulses between about 0.405 and 0.475 in radius.
        float rInner = 0.44f + MathF.Sin(time * 6f) * 0.035f;

        // Layers draw back to front, each over the last since depth testing is off: a faint gold
        // fill, a wider dark band for contrast on sand, the gold ring, then a bright center dot.
        DrawGroundDisc3D(center, rInner - 0.06f, 28, new Color(255, 224, 72, 48));
        DrawGroundRing3D(center, rInner - 0.085f, rInner + 0.025f, 32, new Color(10, 14, 24, 150));
        DrawGroundRing3D(center, rInner - 0.06f, rInner, 32, new Color(255, 224, 68, 240));
        DrawGroundDisc3D(center, 0.075f, 16, new Color(255, 250, 220, 235));
    }

    /// <summary>Flat ring (annulus) centered at <paramref name="center"/> in the XZ plane at its Y.</summary>
    private static void DrawGroundRing3D(Vector3 center, float innerR, float outerR, int segments, Color color)
    {
        // Each segment is a quad between the inner and outer arcs, split into two triangles with
        // the same winding as the disc's. Zero segments draws nothing.
        float step = MathF.PI * 2f / segments;
        for (int i = 0; i < segments; i++)
        {
            float a0 = i * step;
            float a1 = (i + 1) * step;
            float c0 = MathF.Cos(a0), s0 = MathF.Sin(a0);
            float c1 = MathF.Cos(a1), s1 = MathF.Sin(a1);
            var i0 = center + new Vector3(c0 * innerR, 0f, s0 * innerR);
            var i1 = center + new Vector3(c0 * outerR, 0f, s0 * outerR);
            var i2 = center + new Vector3(c1 * innerR, 0f, s1 * innerR);
            var i3 = center + new Vector3(c1 * outerR, 0f, s1 * outerR);
            Raylib.DrawTriangle3D(i0, i3, i1, color);
            Raylib.DrawTriangle3D(i0, i2, i3, color);
        }
    }

    /// <summary>Flat filled disc in the XZ plane centered at <paramref name="center"/>.</summary>
    private static void DrawGroundDisc3D(Vector3 center, float radius, int segments, Color color)
    {
        // Fan of triangles from the center to each pair of rim points.
        float step = MathF.PI * 2f / segments;
        for (int i = 0; i < segments; i++)
        {
            float a0 = i * step;
            float a1 = (i + 1) * step;
            var v0 = center + new Vector3(MathF.Cos(a0) * radius, 0f, MathF.Sin(a0) * radius);
            var v1 = center + new Vector3(MathF.Cos(a1) * radius, 0f, MathF.Sin(a1) * radius);
            Raylib.DrawTriangle3D(center, v1, v0, color);
        }
    }

    // ── continuous movement sand (every player) ───────────────────────────

    /// <summary>
    /// Beach sand feel: steady low sand kicks while a player runs, hops,
    /// lands, or scrambles.
    /// </summary>
    private void EmitPlayerMovementParticles(float dt, VolleyballMatch match, GraphicsQuality quality)
    {
        // Movement sand scales less steeply with quality than event bursts do (0.45 against 0.35
        // on Low).
        float q = quality switch
        {
            GraphicsQuality.Low    => 0.45f,
            GraphicsQuality.Medium => 0.75f,
            _                      => 1.0f,
        };

        var cHi  = new Color(250, 224, 154, 235);
        var cMid = new Color(226, 188, 118, 225);
        var cLo  = new Color(244, 224, 176, 155);

        foreach (var p in match.Players)
        {
            // A player seen for the first time counts as grounded, so no landing burst fires on
            // the first frame.
            bool wasG = _wasGrounded.TryGetValue(p.Id, out bool prevG) ? prevG : true;
            _wasGrounded[p.Id] = p.IsGrounded;

            // Jump / land bursts
            if (wasG && !p.IsGrounded && p.Velocity.Y > 3.0f)
            {
                var o = new Vector3(p.Position.X, 0.06f, p.Position.Z);
                SpawnSandSplash(o, Math.Max(4, (int)(11f * q)), cHi, cMid, 2.8f, 0.068f, 7.2f);
                SpawnSandSplash(o, Math.Max(2, (int)(5f * q)), cLo, cHi, 1.4f, 0.125f, 0.9f);
                var r = o; r.Y = 0.032f;
                SpawnRing(r, 0.68f, cHi, 0.22f);
            }
            else if (!wasG && p.IsGrounded)
            {
                var o = new Vector3(p.Position.X, 0.06f, p.Position.Z);
                SpawnSandSplash(o, Math.Max(5, (int)(15f * q)), cHi, cMid, 3.4f, 0.074f, 7.8f);
                SpawnSandSplash(o, Math.Max(3, (int)(7f * q)), cLo, cHi, 1.65f, 0.145f, 0.85f);
                var r = o; r.Y = 0.034f;
                SpawnRing(r, 0.82f, cHi, 0.25f);
            }

            // Dive streamline wake (separate from feet)
            if (p.IsDiving && p.Position.Y < 0.35f)
            {
                // While diving low, one spray goes off roughly every 0.032 s, thrown opposite the
                // dive direction. The timer resets to zero, so a frame emits at most one.
                float da = _diveSprayAccum.TryGetValue(p.Id, out float x) ? x : 0f;
                da += dt;
                if (da >= 0.032f)
                {
                    da = 0f;
                    var o = new Vector3(p.Position.X, 0.07f, p.Position.Z);
                    SpawnDirectionalFootKick(o, -p.DiveDirection, Math.Max(2, (int)(5f * q)), cHi, cLo, 2.9f, 0.085f, 5.5f);
                }
                _diveSprayAccum[p.Id] = da;
                // Diving players skip stride kicks; their jump and landing bursts above were
                // already handled.
                continue;
            }

            // Stride sand kicks
            float hSpeed = MathF.Sqrt(p.Velocity.X * p.Velocity.X + p.Velocity.Z * p.Velocity.Z);
            // Airborne players and players moving at 1.25 or less keep their stored distance
            // unchanged.
            if (!p.IsGrounded || hSpeed <= 1.25f) continue;

            float acc = _footstepAccum.TryGetValue(p.Id, out float a0) ? a0 : 0f;
            acc += hSpeed * dt;
            // A kick fires every 0.56 units run, and the surplus is kept. At speed 7 and 60 fps
            // each frame adds about 0.117, so a kick comes about every fifth frame. Only one can
            // fire per frame.
            if (acc < 0.56f)
            {
                _footstepAccum[p.Id] = acc;
                continue;
            }
            acc -= 0.56f;

            // The first kick uses side 1, then the side alternates; a stored 0 is forced back to
            // 1.
            int side = _footstepSide.TryGetValue(p.Id, out int s0) ? -s0 : 1;
            if (side == 0) side = 1;
            _footstepSide[p.Id] = side;

            var vel = new Vector3(p.Velocity.X / hSpeed, 0f, p.Velocity.Z / hSpeed);
            var perp = new Vector3(-vel.Z, 0f, vel.X);
            // The kick starts 0.16 to the side of the feet and 0.12 behind them.
            var origin = new Vector3(p.Position.X, 0.055f, p.Position.Z) + perp * (side * 0.16f) - vel * 0.12f;

            // Speed 9.6 gives intensity 1 and 6 main motes on High. Intensity is held between 0.5
            // and 1.2, so slow runs still spray.
            float intensity = MathUtil.Clamp(hSpeed / 9.6f, 0.5f, 1.2f);
            int   main      = Math.Max(2, (int)(6f * q * intensity));
            SpawnDirectionalFootKick(origin, -vel, main, cHi, cMid, 2.1f * intensity, 0.062f, 7.4f);
            SpawnDirectionalFootKick(origin, -vel * 0.5f, Math.Max(1, (int)(2f * q)), cLo, cHi, 1.15f, 0.118f, 0.85f);
            _footstepAccum[p.Id] = acc;
        }
    }

    /// <summary>Sand kick thrown along <paramref name="kickDir"/> (backward + outward).</summary>
    private void SpawnDirectionalFootKick(
        Vector3 origin, Vector3 kickDir, int count,
        Color c1, Color c2, float maxSpeed, float size, float gravity)
    {
        for (int i = 0; i < count; i++)
        {
            // Horizontal jitter is ±0.575 around the kick direction. The upward part is always at
            // least 0.55, so Normalize always gets a nonzero vector, even for a zero kick
            // direction.
            float jx = ((float)_rng.NextDouble() - 0.5f) * 1.15f;
            float jz = ((float)_rng.NextDouble() - 0.5f) * 1.15f;
            var dir = Vector3.Normalize(new Vector3(
                kickDir.X + jx,
                0.55f + (float)_rng.NextDouble() * 0.75f,
                kickDir.Z + jz));
            // Speed is 45–100% of maxSpeed, and life is 0.24–0.52 s.
            float speed = (0.45f + (float)_rng.NextDouble() * 0.55f) * maxSpeed;
            float life  = 0.24f + (float)_rng.NextDouble() * 0.28f;
            _particles.Add(new Particle
            {
                Position = origin,
                Velocity = dir * speed,
                Color    = i % 2 == 0 ? c1 : c2,
                Size     = size * (0.78f + (float)_rng.NextDouble() * 0.48f),
                Life     = life,
                MaxLife  = life,
                Gravity  = gravity,
            });
        }
    }

    /// <summary>Low beach-sand splash: particles launch at shallow angles from a jittered origin.</summary>
    private void SpawnSandSplash(Vector3 origin, int count, Color c1, Color c2, float maxSpeed, float size, float gravity)
    {
        for (int i = 0; i < count; i++)
        {
            // Elevation is 22–77% of 90° (about 20°–69°), with an extra 0.85 upward. The origin is
            // jittered up to ±0.08 in X and Z.
            float angle  = (float)_rng.NextDouble() * MathF.PI * 2f;
            float vAngle = (0.22f + (float)_rng.NextDouble() * 0.55f) * (MathF.PI / 2f);
            float speed  = (0.35f + (float)_rng.NextDouble() * 0.65f) * maxSpeed;
            var vel = new Vector3(
                MathF.Cos(angle) * MathF.Cos(vAngle) * speed,
                MathF.Sin(vAngle) * speed + 0.85f,
                MathF.Sin(angle) * MathF.Cos(vAngle) * speed);

            float life = 0.28f + (float)_rng.NextDouble() * 0.36f;

            _particles.Add(new Particle
            {
                Position = origin + new Vector3(
                    ((float)_rng.NextDouble() - 0.5f) * 0.16f,
                    0f,
                    ((float)_rng.NextDouble() - 0.5f) * 0.16f),
                Velocity = vel,
                Color    = i % 2 == 0 ? c1 : c2,
                Size     = size * (0.75f + (float)_rng.NextDouble() * 0.55f),
                Life     = life,
                MaxLife  = life,
                Gravity  = gravity,
            });
        }
    }

    private void SpawnBurst(Vector3 origin, int count, Color c1, Color c2, float maxSpeed, float size,
        float gravity = 2.5f)
    {
        for (int i = 0; i < count; i++)
        {
            float angle  = (float)_rng.NextDouble() * MathF.PI * 2f;
            // Elevation runs from −45° to 135°; past 90° the cosine turns negative and sends the
            // mote the opposite way horizontally. The +1.2 keeps most of them rising.
            float vAngle = ((float)_rng.NextDouble() - 0.25f) * MathF.PI;  // mostly upward
            float speed  = (0.3f + (float)_rng.NextDouble() * 0.7f) * maxSpeed;
            var vel = new Vector3(
                MathF.Cos(angle) * MathF.Cos(vAngle) * speed,
                MathF.Sin(vAngle) * speed + 1.2f,
                MathF.Sin(angle) * MathF.Cos(vAngle) * speed);

            float life = 0.32f + (float)_rng.NextDouble() * 0.34f;

            _particles.Add(new Particle
            {
                Position = origin,
                Velocity = vel,
                Color    = i % 2 == 0 ? c1 : c2,
                Size     = size * (0.75f + (float)_rng.NextDouble() * 0.55f),
                Life     = life,
                MaxLife  = life,
                Gravity  = gravity,
            });
        }
    }

    private void SpawnRing(Vector3 pos, float maxRadius, Color color, float duration)
    {
        // The 0.15 start radius lasts only until the first Update recomputes it.
        _rings.Add(new ShockRing
        {
            Position  = pos,
            Radius    = 0.15f,
            MaxRadius = maxRadius,
            Color     = color,
            Life      = duration,
            MaxLife   = duration,
        });
    }

    // ── helpers ───────────────────────────────────────────────────────────

    private static void ExtractAxisAngle(Quaternion q, out Vector3 axis, out float angleDeg)
    {
        // Normalizing and clamping W keeps Acos inside its domain for slightly off quaternions.
        q = Quaternion.Normalize(q);
        float w = MathUtil.Clamp(q.W, -1f, 1f);
        float angleRad = 2f * MathF.Acos(w);
        // s is the sine of half the angle; for 90° about Y, W = 0.7071 gives 90° and axis (0, 1,
        // 0).
        float s = MathF.Sqrt(MathF.Max(0f, 1f - w * w));
        // Near-zero rotation has no defined axis, so X with 0° is returned.
        if (s < 0.0001f)
        {
            axis = Vector3.UnitX;
            angleDeg = 0f;
            return;
        }
        axis = new Vector3(q.X / s, q.Y / s, q.Z / s);
        angleDeg = angleRad * (180f / MathF.PI);
    }
}
