/*
 * Builds the in-match heads-up display by declaring nested UI elements on the host's Paper
 * instance, reading the match, the tournament, the key bindings and the toast values passed in.
 * Build lays out, in order: a top column with the score pill, an optional wind chip, the
 * tournament badge, touch pips, one status label and a shot-speed readout; then a callout banner
 * and a bottom column with serve guidance and the human player's meters. After those come the
 * toast, either the controls card or a one-line hint, and a centred stats card while the Stats
 * action is down. Several elements fade by clamping a countdown timer over a short window.
 * BuildControlsCard is reached only from Build.
 */
using System;
using System.Numerics;
using Alvavel.PaperUI;
using Alvavel.Quill;
using Alvavel.Vector;
using GallaVio.Core;
using GallaVio.Simulation;
using Color32 = Alvavel.Vector.Color32;
using PUnit = Alvavel.PaperUI.LayoutEngine.UnitValue;

namespace GallaVio.Rendering.UI;

/// <summary>
/// Holds no state of its own; everything it produces goes through the Paper instance of the host
/// passed to Build.
/// </summary>
public sealed class InGameHudView
{
    /// <summary>
    /// Children declared inside each using block are nested under the element whose Enter opened
    /// it. TopHud, the callout banner, BottomHud, the toast, the hint and the controls card are all
    /// absolutely positioned, so they do not push one another around.
    /// </summary>
    public static void Build(
        PaperUiHost host,
        VolleyballMatch match,
        TournamentState tournament,
        bool showControlsHint,
        KeyBindings controls,
        string toastText,
        float toastTimer)
    {
        Paper ui = host.UI;
        // Short alias for the match state, read by almost every section below.
        MatchState s = match.State;

        // ── Top glass scoreboard ─────────────────────────────────────
        using (ui.Column("TopHud").PositionType(PositionType.Absolute).Top(14).Left(0).Width(PUnit.Percentage(100))
                   .Height(PUnit.Auto).AlignItems(LayoutAlignment.Center).Gap(7).IsNotInteractable().Enter())
        {
            using (ui.Row("ScoreRow").Width(PUnit.Auto).Height(44).Gap(10).AlignItems(LayoutAlignment.Center)
                       .IsNotInteractable().Enter())
            {
                // The 202-wide pill holds fixed edge bars, serve dots and a 12-wide colon; the two
                // score cells share the remaining width.
                using (ui.Row("ScorePill").Width(202).Height(44).Padding(12, 0)
                           .AlignItems(LayoutAlignment.Center).Rounded(22).BackgroundColor(PaperStyle.GlassPanel).BackdropBlur(14)
                           .BorderWidth(1).BorderColor(PaperStyle.BorderSoft).BoxShadow(0, 6, 18, -2, PaperStyle.ShadowSoft)
                           .IsNotInteractable().Enter())
                {
                    // Home bar and serve dot
                    ui.Box("HomeBar").Width(4).Height(22).Rounded(2).BackgroundColor(PaperStyle.Cyan);

                    // The serve dot is always declared and only turns transparent when not
                    // serving, so the score cells never shift as serve changes; Practice mode
                    // never shows a gold dot.
                    ui.Box("HomeServe").Size(7).Margin(8, 0, 0, 0).Rounded(3.5f)
                        .BackgroundColor(match.Settings.Mode != GameMode.Practice && s.ServingTeam == Team.Home ? PaperStyle.Gold : PaperStyle.Rgba(0, 0, 0, 0));

                    // Both score cells use Stretch(1), so they split the leftover width equally
                    // and keep the colon centred for any score length.
                    ui.Box("HScore").Width(PUnit.Stretch(1)).Height(44).Text(s.HomeScore.ToString(), host.FontBold)
                        .FontSize(28).TextColor(PaperStyle.TextLight).Alignment(TextAlignment.Center);
                    ui.Box("Colon").Width(12).Height(44).Text(":", host.FontBold).FontSize(22).TextColor(PaperStyle.TextMuted).Alignment(TextAlignment.Center);
                    ui.Box("AScore").Width(PUnit.Stretch(1)).Height(44).Text(s.AwayScore.ToString(), host.FontBold)
                        .FontSize(28).TextColor(PaperStyle.TextLight).Alignment(TextAlignment.Center);

                    ui.Box("AwayServe").Size(7).Margin(0, 8, 0, 0).Rounded(3.5f)
                        .BackgroundColor(match.Settings.Mode != GameMode.Practice && s.ServingTeam == Team.Away ? PaperStyle.Gold : PaperStyle.Rgba(0, 0, 0, 0));

                    ui.Box("AwayBar").Width(4).Height(22).Rounded(2).BackgroundColor(PaperStyle.Coral);
                }

                // Wind chip
                if (match.Wind.WindSpeed >= 0.45f)
                {
                    using (ui.Row("WindPill").Width(96).Height(34).Padding(10, 0).Gap(6).AlignItems(LayoutAlignment.Center)
                               .Rounded(17).BackgroundColor(PaperStyle.GlassPanel).BackdropBlur(12).BorderWidth(1)
                               .BorderColor(PaperStyle.BorderSoft).IsNotInteractable().Enter())
                    {
                        using (ui.Box("WindArrow").Size(18).Enter())
                        {
                            // The draw callback receives the 18-unit box's rect and reads the wind
                            // from the captured match at draw time.
                            ui.Draw((Canvas canvas, Rect rect) =>
                            {
                                float cx = rect.Min.X + rect.Size.X * 0.5f;
                                float cy = rect.Min.Y + rect.Size.Y * 0.5f;
                                // The horizontal X and Z components of the wind direction become
                                // the icon's screen x and y.
                                float dirX = match.Wind.WindDirection.X;
                                float dirY = match.Wind.WindDirection.Z;
                                // The 0.0001 floor avoids dividing by zero; a zero direction
                                // leaves dirX and dirY at zero, so the arrow collapses to the
                                // centre point.
                                float len = MathF.Max(0.0001f, MathF.Sqrt(dirX * dirX + dirY * dirY));
                                dirX /= len;
                                dirY /= len;
                                // Rotating the direction by 90 degrees gives the sideways axis
                                // used to spread the arrowhead.
                                float perpX = -dirY;
                                float perpY = dirX;
                                // Above 2.2 m/s the arrow turns gold-orange, matching the gold
                                // text tone chosen a few lines below.
                                Color32 stroke = match.Wind.WindSpeed > 2.2f ? new Color32(255, 192, 54, 255) : new Color32(74, 202, 255, 255);
                                canvas.SetStrokeColor(stroke);
                                canvas.SetStrokeWidth(1.8f);
                                canvas.BeginPath();
                                // The shaft runs from 5.5 behind the centre to 6.5 ahead of it, so
                                // it is 12 long and slightly forward of centre.
                                canvas.MoveTo(cx - dirX * 5.5f, cy - dirY * 5.5f);
                                canvas.LineTo(cx + dirX * 6.5f, cy + dirY * 6.5f);
                                canvas.Stroke();
                                canvas.BeginPath();
                                // Each head stroke starts 3.8 back from the tip and 3 to one side;
                                // for direction (1,0) the points are (cx+2.7, cy±3), meeting at
                                // (cx+6.5, cy).
                                canvas.MoveTo(cx + dirX * 6.5f - dirX * 3.8f + perpX * 3f, cy + dirY * 6.5f - dirY * 3.8f + perpY * 3f);
                                canvas.LineTo(cx + dirX * 6.5f, cy + dirY * 6.5f);
                                canvas.LineTo(cx + dirX * 6.5f - dirX * 3.8f - perpX * 3f, cy + dirY * 6.5f - dirY * 3.8f - perpY * 3f);
                                canvas.Stroke();
                            });
                        }
                        Color tone = match.Wind.WindSpeed > 2.2f ? PaperStyle.Gold : PaperStyle.Cyan;
                        ui.Box("WindVal").Width(PUnit.Stretch(1)).Height(34)
                            .Text($"{match.Wind.WindSpeed:0.0} m/s", host.FontBold).FontSize(13).TextColor(tone)
                            .Alignment(TextAlignment.Left);
                    }
                }
            }

            // Tournament badge
            if (tournament.IsActive && match.Settings.Mode == GameMode.Tournament)
                ui.Box("CupBadge").Height(16).Text($"Beach Cup · {tournament.CurrentRound.RoundTitle}", host.FontBold)
                    .FontSize(13).TextColor(PaperStyle.Gold).Alignment(TextAlignment.Center);

            // Touch pips appear only mid-rally and only after the current side has touched the
            // ball at least once.
            if (s.Phase == MatchPhase.Rally && s.TouchesOnSide > 0)
            {
                // The pip colour follows the last touching team; any value other than Home gives
                // coral.
                Color pip = s.LastTouchTeam == Team.Home ? PaperStyle.Cyan : PaperStyle.Coral;
                using (ui.Row("TouchPips").Width(PUnit.Auto).Height(10).Gap(6).AlignItems(LayoutAlignment.Center).Enter())
                {
                    // Exactly three pips are drawn, and the first TouchesOnSide of them are
                    // filled; for 2 touches, pip_0 and pip_1 are filled and pip_2 stays faint, and
                    // 3 or more fill all.
                    for (int i = 0; i < 3; i++)
                    {
                        bool filled = i < s.TouchesOnSide;
                        ui.Box($"pip_{i}").Size(8).Rounded(4)
                            .BackgroundColor(filled ? pip : PaperStyle.Rgba(255, 255, 255, 35));
                    }
                }
            }

            // Special states
            if (match.Settings.Mode != GameMode.Practice && s.IsDeuce(match.Settings.PointsToWin))
                ui.Box("Deuce").Height(16).Text("Deuce", host.FontBold).FontSize(13.5f).TextColor(PaperStyle.Gold).Alignment(TextAlignment.Center);
            else if (match.Settings.Mode != GameMode.Practice && s.IsMatchPoint(match.Settings.PointsToWin, out Team matchPointTeam))
                ui.Box("MP").Height(16).Text("Match Point", host.FontBold).FontSize(13.5f).TextColor(matchPointTeam == Team.Home ? PaperStyle.Cyan : PaperStyle.Coral).Alignment(TextAlignment.Center);
            else if (s.RallyHits >= 5 && s.Phase == MatchPhase.Rally)
                ui.Box("Rally").Height(16).Text($"Rally ×{s.RallyHits}", host.FontBold).FontSize(13.5f).TextColor(PaperStyle.Gold).Alignment(TextAlignment.Center);

            // Shot speed display
            if (s.ShotSpeedDisplayTimer > 0f && s.LastShotSpeedKmh >= 62f)
            {
                // Alpha stays full until the timer falls below 0.35 and then fades linearly; a
                // timer of 0.175 gives 0.5, which becomes 127.
                byte alpha = (byte)(255f * MathUtil.Clamp(s.ShotSpeedDisplayTimer / 0.35f, 0f, 1f));
                // A perfect spike is shown in gold; every other hit kind uses the coral-red tone.
                Color tone = s.LastDisplayedShotKind == HitKind.PerfectSpike ? PaperStyle.Rgba(255, 192, 54, alpha) : PaperStyle.Rgba(255, 106, 94, alpha);
                ui.Box("Speed").Height(24).Text($"{s.LastShotSpeedKmh:0} km/h", host.FontBold).FontSize(19).TextColor(tone).Alignment(TextAlignment.Center);
            }
        }

        // The banner needs a positive timer and a non-empty title; a subtitle alone never shows.
        if (s.CalloutTimer > 0f && !string.IsNullOrEmpty(s.CalloutTitle))
        {
            // This uses the same 0.35 fade window as the speed readout, but kept as a 0–1 float
            // for WithAlpha.
            float a = MathUtil.Clamp(s.CalloutTimer / 0.35f, 0f, 1f);
            // Home maps to cyan and Away to coral; any other CalloutTeam value falls back to gold.
            Color title = s.CalloutTeam switch
            {
                Team.Home => PaperStyle.Cyan,
                Team.Away => PaperStyle.Coral,
                _ => PaperStyle.Gold,
            };
            // The top offset is 21% of the UI height, so the banner keeps its relative place at
            // any resolution.
            using (ui.Column("CalloutBanner").PositionType(PositionType.Absolute).Top(ui.Height * 0.21f).Left(0)
                       .Width(PUnit.Percentage(100)).Height(PUnit.Auto).AlignItems(LayoutAlignment.Center).Gap(4)
                       .IsNotInteractable().Enter())
            {
                ui.Box("CTitle").Height(46).Text(s.CalloutTitle, host.FontBold).FontSize(42).TextColor(PaperStyle.WithAlpha(title, a))
                    .Alignment(TextAlignment.Center);
                // The null-forgiving operator only quiets the compiler after the IsNullOrEmpty
                // check has already ruled out null.
                if (!string.IsNullOrEmpty(s.CalloutSub))
                    ui.Box("CSub").Height(20).Text(s.CalloutSub!, host.FontRegular).FontSize(16.5f).TextColor(PaperStyle.WithAlpha(PaperStyle.TextLight, a))
                        .Alignment(TextAlignment.Center);
            }
        }

        // ── Bottom controls / serve power / charge meter ──────────────
        using (ui.Column("BottomHud").PositionType(PositionType.Absolute).Bottom(18).Left(0).Width(PUnit.Percentage(100))
                   .Height(PUnit.Auto).AlignItems(LayoutAlignment.Center).Gap(7).IsNotInteractable().Enter())
        {
            // Serve guidance appears only when the current server is human and the phase is
            // ServeReady or ServeTossed; the `or` pattern applies to s.Phase alone.
            if (match.GetCurrentServer().IsHuman && s.Phase is MatchPhase.ServeReady or MatchPhase.ServeTossed)
            {
                if (s.Phase == MatchPhase.ServeReady)
                {
                    // The labels come from the bindings, so the prompt follows any rebinding.
                    string hitLbl = controls.Hit.FormatLabel();
                    string jumpLbl = controls.Jump.FormatLabel();
                    ui.Box("ServePrompt").Height(22).Text($"{hitLbl} Serve   ·   {jumpLbl} + {hitLbl} Jump Serve", host.FontBold).FontSize(15).TextColor(PaperStyle.Gold).Alignment(TextAlignment.Center);
                }
                else
                {
                    // The sweet band bounds are fractions of the 210 bar width; the band starts at
                    // 210 × 0.375 = 78.75.
                    float sweetStart = 0.375f, sweetEnd = 0.80357146f;
                    // Ball height maps from 0.8 up to 3.6 onto 0–1 and is clamped; Y = 2.2 gives
                    // 1.4 / 2.8 = 0.5.
                    float heightNorm = MathUtil.Clamp((match.Ball.Position.Y - 0.8f) / 2.8f, 0f, 1f);
                    using (ui.Box("ServeBar").Width(210).Height(10).Rounded(5).BackgroundColor(PaperStyle.GlassPanel).Enter())
                    {
                        ui.Box("Sweet").PositionType(PositionType.Absolute).Left(210 * sweetStart).Width(210 * (sweetEnd - sweetStart)).Height(10).Rounded(5).BackgroundColor(PaperStyle.Mint);
                        // Subtracting 6 centres the 12-wide marker on the point, so 0.5 gives left
                        // 99 and a centre at 105. Top -1 centres the 12-high marker on the 10-high
                        // bar.
                        ui.Box("Marker").PositionType(PositionType.Absolute).Left(210 * heightNorm - 6).Top(-1).Size(12).Rounded(6).BackgroundColor(PaperStyle.Gold);
                    }
                }
            }

            // When there is no human player, all three meters are skipped.
            var human = match.HumanPlayer;
            if (human is not null)
            {
                // The charge track appears above 0.05; the fill is 136 × charge wide, so 0.5 gives
                // 68, and it turns gold above 0.72.
                if (human.ShotCharge > 0.05f)
                {
                    using (ui.Box("ChargeTrack").Width(136).Height(6).Rounded(3).BackgroundColor(PaperStyle.GlassPanel).Enter())
                        ui.Box("Fill").Width(136 * human.ShotCharge).Height(6).Rounded(3)
                            .BackgroundColor(human.ShotCharge > 0.72f ? PaperStyle.Gold : PaperStyle.Mint);
                }
                if (human.DiveCooldownTimer > 0.02f)
                {
                    // The bar shows recovery rather than time left: a timer at half of
                    // DiveCooldown gives 0.5, so 56 of 112; a timer above the cooldown clamps to
                    // an empty bar.
                    float recover = 1f - MathUtil.Clamp(human.DiveCooldownTimer / GameConfig.DiveCooldown, 0f, 1f);
                    using (ui.Box("DiveTrack").Width(112).Height(4).Rounded(2).BackgroundColor(PaperStyle.GlassPanel).Enter())
                        ui.Box("Fill").Width(112 * recover).Height(4).Rounded(2).BackgroundColor(PaperStyle.Gold);
                }
                // Stamina stays hidden while near full (0.98 or more); the fill turns coral at
                // 0.25 or below.
                if (human.Stamina < 0.98f)
                {
                    using (ui.Box("StamTrack").Width(160).Height(5).Rounded(2.5f).BackgroundColor(PaperStyle.GlassPanel).Enter())
                        ui.Box("Fill").Width(160 * human.Stamina).Height(5).Rounded(2.5f)
                            .BackgroundColor(human.Stamina > 0.25f ? PaperStyle.Cyan : PaperStyle.Coral);
                }
            }
        }

        // Toast
        if (toastTimer > 0f && !string.IsNullOrEmpty(toastText))
        {
            // The toast fades over its last 0.3 seconds up to a maximum alpha of 240, and the
            // background uses 75% of the text alpha; a timer of 0.15 gives 120 for the text and 90
            // for the background.
            byte a = (byte)(240f * MathUtil.Clamp(toastTimer / 0.3f, 0f, 1f));
            ui.Box("Toast").PositionType(PositionType.Absolute).Left(18).Top(16).Width(PUnit.Auto).Height(28).Padding(12, 0).Rounded(14)
                .BackgroundColor(PaperStyle.Rgba(15, 22, 36, (byte)(a * 0.75f)))
                .Text(toastText, host.FontBold).FontSize(14).TextColor(PaperStyle.Rgba(245, 248, 255, a)).Alignment(TextAlignment.Center).IsNotInteractable();
        }

        // Either the full controls card or a single hint line is shown, never both.
        if (showControlsHint)
            BuildControlsCard(host, controls, match.Settings.Mode == GameMode.Practice);
        else
        {
            string keys = controls.ControlsHint.FormatLabel();
            // Practice hints list the practice set and serve keys, while other modes point to the
            // Stats key instead.
            string hintText = match.Settings.Mode != GameMode.Practice
                ? $"{keys} Controls · {controls.Stats.FormatLabel()} Stats"
                : $"{controls.PracticeSet.FormatLabel()} Set · {controls.PracticeServe.FormatLabel()} Serve · {keys} Controls";
            ui.Box("HintText").PositionType(PositionType.Absolute).Left(18).Bottom(14).Width(PUnit.Auto).Height(20).Text(hintText, host.FontRegular).FontSize(13).TextColor(PaperStyle.Rgba(240, 245, 255, 145)).IsNotInteractable();
        }

        // The stats card is declared whenever IsActionDown reports the Stats action on this call.
        if (controls.IsActionDown(HotkeyAction.Stats))
        {
            // StatsWrap fills its parent and centres the card; both using scopes close together at
            // the end of the block.
            using (ui.Box("StatsWrap").Size(PUnit.Percentage(100), PUnit.Percentage(100)).AlignItems(LayoutAlignment.Center).JustifyContent(LayoutJustification.Center).IsNotInteractable().Enter())
            using (PaperStyle.ApplyGlassPanel(ui.Column("StatsCard").Width(350).Height(PUnit.Auto).Padding(22, 18).Gap(6), 16, 18).Enter())
            {
                ui.Box("Title").Height(26).Margin(0, 0, 0, 4).Text("Match Stats", host.FontBold).FontSize(18).TextColor(PaperStyle.TextLight).Alignment(TextAlignment.Center);
                var stats = match.State.Stats;
                // The ids ms0 to ms3 keep the four stat rows distinct, and each row shows the home
                // value against the away value.
                PaperStyle.StatRow(host, "ms0", "Spikes", stats.HomeSpikes.ToString(), stats.AwaySpikes.ToString());
                PaperStyle.StatRow(host, "ms1", "Blocks", stats.HomeBlocks.ToString(), stats.AwayBlocks.ToString());
                PaperStyle.StatRow(host, "ms2", "Aces", stats.HomeAces.ToString(), stats.AwayAces.ToString());
                PaperStyle.StatRow(host, "ms3", "Digs", stats.HomeDigs.ToString(), stats.AwayDigs.ToString());
                ui.Box("Foot").Height(20).Margin(0, 0, 4, 0).Text($"Best Rally {stats.LongestRally}  ·  Top {stats.FastestShotKmh:0} km/h", host.FontRegular).FontSize(13).TextColor(PaperStyle.TextMuted).Alignment(TextAlignment.Center);
            }
        }
    }

    /// <summary>
    /// Builds a bottom-left card of key-label and description pairs from the bindings. Practice
    /// gets seven rows, including its set/serve/camera keys; other modes get eight, adding partner
    /// callouts and camera, stats and mute.
    /// </summary>
    private static void BuildControlsCard(PaperUiHost host, KeyBindings kb, bool isPractice)
    {
        Paper ui = host.UI;
        (string K, string D)[] sections = isPractice
            ? new[]
            {
                ($"{kb.MoveUp.FormatLabel()}{kb.MoveLeft.FormatLabel()}{kb.MoveDown.FormatLabel()}{kb.MoveRight.FormatLabel()} / {kb.Sprint.FormatLabel()}", "Move & Sprint"),
                (kb.Strafe.FormatLabel(), "Strafe (Net Lock)"),
                (kb.Jump.FormatLabel(), "Jump / Block"),
                ($"Hold {kb.Hit.FormatLabel()}", "Hit & Curve Spin"),
                ($"{kb.Set.FormatLabel()} / {kb.Dive.FormatLabel()}", "Set / Dive Save"),
                ($"{kb.RecenterAim.FormatLabel()} / Wheel", "Recenter Aim & Zoom"),
                ($"{kb.PracticeSet.FormatLabel()} / {kb.PracticeServe.FormatLabel()} / {kb.Camera.FormatLabel()}", "Set / Serve / Cam"),
            }
            : new[]
            {
                ($"{kb.MoveUp.FormatLabel()}{kb.MoveLeft.FormatLabel()}{kb.MoveDown.FormatLabel()}{kb.MoveRight.FormatLabel()} / {kb.Sprint.FormatLabel()}", "Move & Sprint"),
                (kb.Strafe.FormatLabel(), "Strafe (Net Lock)"),
                (kb.Jump.FormatLabel(), "Jump / Block"),
                ($"Hold {kb.Hit.FormatLabel()}", "Hit & Curve Spin"),
                ($"{kb.Set.FormatLabel()} / {kb.Dive.FormatLabel()}", "Set / Dive Save"),
                ($"{kb.CalloutMine.FormatLabel()}–{kb.CalloutNet.FormatLabel()}", "Partner Callouts"),
                ($"{kb.RecenterAim.FormatLabel()} / Wheel", "Recenter Aim & Zoom"),
                ($"{kb.Camera.FormatLabel()} / {kb.Stats.FormatLabel()} / {kb.Mute.FormatLabel()}", "Cam / Stats / Mute"),
            };

        // The card sits 16 units from the bottom-left corner, in the same corner as the hint line
        // it replaces.
        using (PaperStyle.ApplyGlassPanel(ui.Column("ControlsCard").PositionType(PositionType.Absolute).Left(16).Bottom(16).Width(350).Height(PUnit.Auto).Padding(16, 14).Gap(4), 14, 16)
                   .IsNotInteractable().Enter())
        {
            ui.Box("Hdr").Height(20).Margin(0, 0, 0, 4).Text($"Controls ({kb.ControlsHint.FormatLabel()})", host.FontBold).FontSize(14).TextColor(PaperStyle.Gold);
            // Row ids use the index (cr_0, cr_1, …), so the rows stay distinct within the card.
            for (int i = 0; i < sections.Length; i++)
            {
                var (k, d) = sections[i];
                using (ui.Row($"cr_{i}").Height(20).Enter())
                {
                    // The fixed 148-wide monospace key column keeps the descriptions aligned, and
                    // the description column takes the remaining width.
                    ui.Box("K").Width(148).Height(20).Text(k, host.FontMono).FontSize(12.5f).TextColor(PaperStyle.Cyan).Alignment(TextAlignment.Left);
                    ui.Box("D").Width(PUnit.Stretch(1)).Height(20).Text(d, host.FontRegular).FontSize(13.5f).TextColor(PaperStyle.TextLight).Alignment(TextAlignment.Left);
                }
            }
        }
    }
}
