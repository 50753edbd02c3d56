/*
 * Builds the pause menu, the settings dialog and the match-over screen on the host's UI. Buttons
 * and rows change no game state here: their callbacks set flags or write a new graphics record
 * onto the shared UiFrameResult for the caller to act on. Static fields keep settings state from
 * frame to frame: the selected tab, the scroll target and the action waiting for a new binding. A
 * rebind starts when a controls row is clicked. The next BuildSettingsOverlay call skips capture
 * once, and later calls capture or cancel the input and store it in res.UpdatedGraphics.
 */
using System;
using System.Collections.Generic;
using Raylib_cs;
using GallaVio.Core;
using GallaVio.Simulation;
using Alvavel.PaperUI;
using Alvavel.PaperUI.LayoutEngine;
using Alvavel.PaperUI.Events;
using static Alvavel.PaperUI.LayoutEngine.UnitValue;

namespace GallaVio.Rendering.UI;

public static class OverlaysView
{
    /// <summary>
    /// Selected settings tab: 0 shows the graphics rows and any other value shows the controls tab.
    /// ResetSettingsTransientState leaves it alone, so the last tab is still selected when settings
    /// reopen.
    /// </summary>
    static int _settingsTab;
    /// <summary>
    /// Scroll target in pixels. It is clamped to [0, maxScroll] each frame, and the drawn offset
    /// eases toward it.
    /// </summary>
    static float _controlsScrollTarget;
    
    // Key binding system
    static HotkeyAction? _rebindingAction = null;
    /// <summary>
    /// Set together with _rebindingAction by the row click handler, so the next overlay build
    /// clears it instead of capturing input.
    /// </summary>
    static bool _justStartedCapture;
    public static bool IsRebindingHotkey => _rebindingAction != null;

    /// <summary>
    /// Clears only the rebind capture. Tab and scroll position stay as they are.
    /// </summary>
    public static void ResetSettingsTransientState()
    {
        _rebindingAction = null;
        _justStartedCapture = false;
    }

    /// <summary>
    /// Each button sets one request flag on res. The modal closes or changes only when the caller
    /// reacts to that flag.
    /// </summary>
    public static void BuildPauseMenu(PaperUiHost host, UiFrameResult res)
    {
        var ui = host.UI;
        using (ui.Box("PauseBackdrop").Size(Percentage(100), Percentage(100)).BackgroundColor(PaperStyle.Scrim).AlignItems(LayoutAlignment.Center).JustifyContent(LayoutJustification.Center).Enter())
        {
            using (ui.Column("PauseModal").Width(296).Height(UnitValue.Auto)
                     .Padding(24, 22).Gap(10)
                     .ApplyGlassPanel(18f, 18f)
                     .Enter())
            {
                ui.Box("Title").Height(30).Margin(0, 0, 0, 6).Text("Paused", host.FontBold).FontSize(24).TextColor(PaperStyle.TextLight).Alignment(TextAlignment.MiddleCenter);
                PaperStyle.PrimaryButton(host, "Resume", "Resume", () => res.ResumeMatch = true, 42, 16f);
                PaperStyle.SecondaryButton(host, "Restart", "Restart", () => res.RestartMatch = true);
                PaperStyle.SecondaryButton(host, "Settings", "Settings", () => res.OpenSettings = true);
                PaperStyle.SecondaryButton(host, "Menu", "Main Menu", () => res.ReturnToMenu = true);
            }
        }
    }

    /// <summary>
    /// Capture is resolved before any widget is declared, so the hint, the row highlight and the
    /// click gating drawn this frame already show whether capture is still active.
    /// </summary>
    public static void BuildSettingsOverlay(PaperUiHost host, GraphicsSettings gfx, UiFrameResult res)
    {
        var ui = host.UI;
        bool blockClicks = false;

        // Handle input capture state completion
        if (_rebindingAction != null)
        {
            // On the first build after a row click, the skip keeps the click that started the
            // rebind from being captured as the new binding.
            if (_justStartedCapture)
            {
                _justStartedCapture = false;
            }
            else if (KeyBindings.TryCaptureNextInput(out InputBind capturedKey, out bool isCanceled))
            {
                // Starts from gfx's bindings. The with-expression replaces only Controls and keeps
                // the other pending edits in res.UpdatedGraphics.
                var currentBindings = gfx.EffectiveControls;
                var updatedKeyBindings = currentBindings.WithRebind(_rebindingAction.Value, capturedKey);
                res.UpdatedGraphics = res.UpdatedGraphics with { Controls = updatedKeyBindings };
                
                _rebindingAction = null;
                // Blocks UI clicks this frame, so the same press that finished the capture does
                // not also press a tab, row or button.
                blockClicks = true;
            }
            else if (isCanceled)
            {
                _rebindingAction = null;
                blockClicks = true;
            }
        }

        using (ui.Box("SettingsBackdrop").Size(Percentage(100), Percentage(100)).BackgroundColor(PaperStyle.Scrim).AlignItems(LayoutAlignment.Center).JustifyContent(LayoutJustification.Center).Enter())
        {
            using (ui.Column("SettingsModal").Width(480).Height(520)
                     .Padding(24, 20).Gap(12)
                     .ApplyGlassPanel(18f, 20f)
                     .Enter())
            {
                ui.Box("Title").Height(28).Text("Settings", host.FontBold).FontSize(23).TextColor(PaperStyle.TextLight).Alignment(TextAlignment.MiddleCenter);

                // Clicks are allowed only when no capture is pending and none ended this frame.
                bool allowUiClicks = !blockClicks && _rebindingAction == null;

                PaperStyle.SegmentedTabs(host, "SettingsTabs", new[] { "Graphics", "Controls" }, _settingsTab, idx =>
                {
                    _settingsTab = idx;
                    // Switching tabs drops any pending capture.
                    _rebindingAction = null; // Cancel capture on tab switch
                }, 36, allowClick: allowUiClicks);

                if (_settingsTab == 0)
                {
                    using (ui.Column("GfxRows").Height(Stretch()).Gap(8f).Enter())
                    {
                        // Each row's callback replaces res.UpdatedGraphics with a new record. The
                        // cycle rows pass the step d along, and the on/off rows ignore it.
                        PaperStyle.SelectorRow(host, "FpsRow", "FPS Limit", res.UpdatedGraphics.FpsLabel, d => res.UpdatedGraphics = res.UpdatedGraphics.CycleFps(d));
                        PaperStyle.SelectorRow(host, "VSyncRow", "VSync", res.UpdatedGraphics.VSync ? "On" : "Off", _ => res.UpdatedGraphics = res.UpdatedGraphics with { VSync = !res.UpdatedGraphics.VSync });
                        string[] qualityNames = { "Low", "Medium", "High" };
                        // Quality is used as an index into the three names, so its integer value
                        // must be 0, 1 or 2.
                        PaperStyle.SelectorRow(host, "QualRow", "Quality", qualityNames[(int)res.UpdatedGraphics.Quality], d => res.UpdatedGraphics = res.UpdatedGraphics.CycleQuality(d));
                        PaperStyle.SelectorRow(host, "FullRow", "Fullscreen", res.UpdatedGraphics.Fullscreen ? "On" : "Off", _ => res.UpdatedGraphics = res.UpdatedGraphics with { Fullscreen = !res.UpdatedGraphics.Fullscreen });
                        PaperStyle.SelectorRow(host, "CounterRow", "FPS Counter", res.UpdatedGraphics.ShowFps ? "On" : "Off", _ => res.UpdatedGraphics = res.UpdatedGraphics with { ShowFps = !res.UpdatedGraphics.ShowFps });
                        // The flag is inverted here: "On" means not muted.
                        PaperStyle.SelectorRow(host, "AudioRow", "Audio", res.UpdatedGraphics.Muted ? "Off" : "On", _ => res.UpdatedGraphics = res.UpdatedGraphics with { Muted = !res.UpdatedGraphics.Muted });
                    }
                    // Clears the capture as well, so the dialog never closes with a rebind
                    // pending.
                    PaperStyle.PrimaryButton(host, "DoneBtn", "Done", () => { _rebindingAction = null; res.CloseSettings = true; }, 40, 15.5f);
                }
                else
                {
                    BuildControlsTab(host, res, allowUiClicks);
                }
            }
        }
    }

    /// <summary>
    /// Lays out a hint line, a clipped list of binding rows scrolled by a custom offset, a
    /// scrollbar and a footer. Clicks go through the allowUiClicks flag computed by the caller.
    /// </summary>
    static void BuildControlsTab(PaperUiHost host, UiFrameResult res, bool allowUiClicks)
    {
        var ui = host.UI;
        // Reads from res.UpdatedGraphics, so unsaved edits such as a reset appear in the badges at
        // once.
        var controls = res.UpdatedGraphics.EffectiveControls;

        string hintText = _rebindingAction != null ? "Press any Key or Mouse Button  (Esc cancels)" : "Click a key badge to rebind · Scroll for more";

        // Hint
        ui.Box("CtrlHint").Height(16).Text(hintText, _rebindingAction != null ? host.FontBold : host.FontRegular)
          .FontSize(13).TextColor(_rebindingAction != null ? PaperStyle.Gold : PaperStyle.TextMuted).Alignment(TextAlignment.MiddleCenter);

        // Scrolling
        float rowH = 42, scrollViewH = 336;
        // Each row is 36 high plus a 6 gap, which is 42, and the last gap is dropped. With 10
        // actions: 10 × 42 − 6 = 414, and maxScroll = 414 − 336 = 78.
        float contentH = KeyBindings.AllActions.Length * rowH - 6;
        float maxScroll = MathF.Max(0, contentH - scrollViewH);

        // Clamping the stored target here keeps it valid even if maxScroll has changed since the
        // last frame.
        _controlsScrollTarget = Math.Clamp(_controlsScrollTarget, 0, maxScroll);
        // The animated value drives both the content offset and the thumb position, so the
        // scrollbar follows the eased motion rather than the target.
        var scroll = ui.AnimateFloat(_controlsScrollTarget, 18f, "ControlsScroll");

        using (ui.Row("ControlsListWrap").Height(scrollViewH).Gap(6).Enter())
        {
            var viewport = ui.Box("ControlsViewport").Width(Stretch()).Height(scrollViewH).Clip();
            if (allowUiClicks)
            {
                // One wheel unit moves one row height, 42 px. A positive delta lowers the target,
                // which moves the list toward the top.
                viewport.OnScroll((ScrollEvent e) => _controlsScrollTarget = Math.Clamp(_controlsScrollTarget - e.Delta * rowH, 0, maxScroll));
            }
            
            // The inner column is shifted up by the animated offset, and the viewport clips
            // whatever falls outside its 336 px.
            using (viewport.Enter())
            using (ui.Column("ScrollInner").Height(Auto).Gap(6).TranslateY(-scroll).Enter())
            {
                for (int i = 0; i < KeyBindings.AllActions.Length; i++)
                {
                    var entry = KeyBindings.AllActions[i];
                    // Compares a nullable action with the entry's action, so no row matches while
                    // no capture is pending.
                    bool isRebinding = _rebindingAction == entry.Action;

                    var rowBuilder = ui.Row($"kb_{i}")
                        .Height(36)
                        .Padding(12, 0)
                        .AlignItems(LayoutAlignment.Center)
                        .Rounded(9)
                        .BackgroundColor(isRebinding ? PaperStyle.Rgba(255, 192, 54, 24) : PaperStyle.CardBg)
                        .BorderWidth(1)
                        .BorderColor(isRebinding ? PaperStyle.Gold : PaperStyle.Rgba(255, 255, 255, 14))
                        .Transition(GuiProp.BackgroundColor, 0.12f, PaperStyle.EaseOutCubic);

                    // When clicks are not allowed, rows get no hover style or click handler, so a
                    // second capture cannot start while one is active.
                    if (allowUiClicks)
                    {
                        rowBuilder.Cursor(PaperCursor.Button)
                            .Hovered
                                .BackgroundColor(PaperStyle.CardHover)
                            .End()
                            .OnClick((ClickEvent _) =>
                            {
                                // entry is declared inside the loop, so each handler keeps its own
                                // action.
                                _rebindingAction = entry.Action;
                                _justStartedCapture = true;
                            });
                    }

                    using (rowBuilder.Enter())
                    {
                        // The label and badge are marked not interactable, so hover and click are
                        // handled by the row.
                        ui.Box("Lbl").Width(Stretch()).Height(36).Text(entry.Label, host.FontRegular).FontSize(14.5f).TextColor(PaperStyle.TextLight).Alignment(TextAlignment.MiddleLeft).HookToParent().IsNotInteractable();
                        // A row being rebound shows a placeholder. Other rows show the current
                        // binding from the effective controls.
                        string badge = isRebinding ? "Press..." : controls.Get(entry.Action).FormatLabel();
                        ui.Box("Badge").Width(118).Height(26).Rounded(7).BackgroundColor(isRebinding ? PaperStyle.Gold : PaperStyle.Rgba(255, 255, 255, 20)).Text(badge, host.FontBold).FontSize(13.5f).TextColor(isRebinding ? PaperStyle.TextInk : PaperStyle.TextLight).Alignment(TextAlignment.MiddleCenter).HookToParent().IsNotInteractable();
                    }
                }
            }

            // The scrollbar is drawn only when there is more than one pixel to scroll.
            if (maxScroll > 1f)
            {
                // The thumb height is the visible fraction of the track, with a minimum of 28. For
                // 414 px of content: 336 × 336 / 414 ≈ 272.7.
                float thumbH = MathF.Max(28, scrollViewH * (scrollViewH / contentH));
                // Maps the scroll fraction onto the thumb's travel. At scroll 39 of 78: (336 −
                // 272.7) × 0.5 ≈ 31.7.
                float thumbY = (scrollViewH - thumbH) * (scroll / maxScroll);
                using (ui.Box("Track").Width(4).Height(scrollViewH).Rounded(2).BackgroundColor(PaperStyle.Rgba(255, 255, 255, 16)).Enter())
                {
                    ui.Box("Thumb").PositionType(PositionType.SelfDirected).Top(thumbY).Width(4).Height(thumbH).Rounded(2).BackgroundColor(PaperStyle.Rgba(255, 255, 255, 96));
                }
            }
        }

        // Footer
        using (ui.Row("Footer").Height(40).Gap(10).Enter())
        {
            using (ui.Box("ResetWrap").Width(Stretch()).Enter())
            {
                PaperStyle.SecondaryButton(host, "ResetBtn", "Reset Defaults", () => 
                {
                    // The footer buttons take no allowClick argument, so the gate is checked
                    // inside the callback.
                    if (!allowUiClicks) return;
                    // Replaces only Controls with a newly constructed KeyBindings. The other
                    // graphics edits are kept.
                    res.UpdatedGraphics = res.UpdatedGraphics with { Controls = new KeyBindings() };
                }, 40, 14.5f);
            }
            using (ui.Box("DoneWrap").Width(Stretch()).Enter())
            {
                PaperStyle.PrimaryButton(host, "DoneBtn", "Done", () => 
                { 
                    if (!allowUiClicks) return;
                    _rebindingAction = null; 
                    res.CloseSettings = true; 
                }, 40, 15.5f);
            }
        }
    }

    /// <summary>
    /// Shows the result, score, rewards and stats. The primary button's label depends on the
    /// tournament state.
    /// </summary>
    public static void BuildMatchOverScreen(PaperUiHost host, VolleyballMatch match, TournamentState tournament, int lastEarnedCoins, int lastEarnedXp, IReadOnlyList<AchievementDef> lastUnlockedAchievements, UiFrameResult res)
    {
        // Enter requests a restart without a click, before any widget is built.
        if (Raylib.IsKeyPressed(KeyboardKey.Enter)) res.RestartMatch = true;
        var ui = host.UI;
        bool playerWon = match.State.Winner == Team.Home;
        bool inTournament = tournament.IsActive && match.Settings.Mode == GameMode.Tournament;
        // A next round exists only after a tournament win that is not the final round. With 3
        // rounds, index 1 gives 2 < 3, so there is a next round. Index 2 gives 3 < 3, which is
        // false, so the cup is complete.
        bool hasNext = inTournament && playerWon && (tournament.CurrentRoundIndex + 1 < TournamentState.Rounds.Length);
        bool completedTourney = inTournament && playerWon && !hasNext;
        // Checks in order: cup completed, round won, plain win, loss.
        string title = completedTourney ? "Beach Cup Champion!" : hasNext ? $"{tournament.CurrentRound.RoundTitle} Won" : playerWon ? "Victory" : "Defeat";
        Alvavel.Vector.Color tColor = playerWon ? PaperStyle.Gold : PaperStyle.Coral;

        using (ui.Box("OverBackdrop").Size(Percentage(100), Percentage(100)).BackgroundColor(PaperStyle.Scrim).AlignItems(LayoutAlignment.Center).JustifyContent(LayoutJustification.Center).Enter())
        {
            using (ui.Column("OverModal").Width(416).Height(Auto).Padding(26, 22).Gap(10).ApplyGlassPanel(18f, 20f).Enter())
            {
                ui.Box("Title").Height(32).Text(title, host.FontBold).FontSize(28).TextColor(tColor).Alignment(TextAlignment.MiddleCenter);
                ui.Box("Score").Height(36).Text($"{match.State.HomeScore}  :  {match.State.AwayScore}", host.FontBold).FontSize(32).TextColor(PaperStyle.TextLight).Alignment(TextAlignment.MiddleCenter);
                ui.Box("Rew").Height(20).Text($"+{lastEarnedCoins} Coins  ·  +{lastEarnedXp} XP", host.FontBold).FontSize(14).TextColor(PaperStyle.Gold).Alignment(TextAlignment.MiddleCenter);

                var stats = match.State.Stats;
                using (ui.Column("Stats").Height(Auto).Gap(5).Margin(0, 0, 4, 4).Enter())
                {
                    PaperStyle.StatRow(host, "s0", "Spikes", stats.HomeSpikes.ToString(), stats.AwaySpikes.ToString());
                    PaperStyle.StatRow(host, "s1", "Blocks", stats.HomeBlocks.ToString(), stats.AwayBlocks.ToString());
                    PaperStyle.StatRow(host, "s2", "Aces", stats.HomeAces.ToString(), stats.AwayAces.ToString());
                    PaperStyle.StatRow(host, "s3", "Digs", stats.HomeDigs.ToString(), stats.AwayDigs.ToString());
                }
                ui.Box("Best").Height(18).Text($"Best Rally {stats.LongestRally}  ·  Top {stats.FastestShotKmh:0} km/h", host.FontRegular).FontSize(13).TextColor(PaperStyle.TextMuted).Alignment(TextAlignment.MiddleCenter);

                // Only the first unlocked achievement is shown, even when several are in the list.
                if (lastUnlockedAchievements.Count > 0)
                {
                    var ach = lastUnlockedAchievements[0];
                    ui.Box("Ach").Height(18).Text($"Unlocked: {ach.Title} (+{ach.CoinReward} Coins)", host.FontBold).FontSize(13).TextColor(PaperStyle.Mint).Alignment(TextAlignment.MiddleCenter);
                }

                string primaryLabel = hasNext ? "Next Round" : "Rematch";
                // Both labels set the same RestartMatch flag.
                PaperStyle.PrimaryButton(host, "RematchBtn", primaryLabel, () => res.RestartMatch = true, 42, 16f);
                PaperStyle.SecondaryButton(host, "MenuBtn", "Main Menu", () => res.ReturnToMenu = true, 36, 14.5f);
            }
        }
    }
}
