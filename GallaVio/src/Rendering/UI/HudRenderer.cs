/*
 * Each frame, chooses one set of UI views from the current screen and the open-overlay flags,
 * builds them inside a single Paper UI frame, and returns the actions those views recorded. A
 * playing screen with no overlay gets the in-game HUD. Otherwise the online lobby, locker,
 * settings, main menu, pause and match-over checks are tried in that order, and the first that
 * applies wins. A toast message set by ShowToast is counted down by Update and passed to the HUD
 * views.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Raylib_cs;
using Alvavel.PaperUI;
using Alvavel.PaperUI.LayoutEngine;
using Alvavel.Vector;
using GallaVio.Core;
using GallaVio.Networking;
using GallaVio.Simulation;

namespace GallaVio.Rendering.UI;

public sealed class HudRenderer
{
    private readonly PaperUiHost _paperHost;

    public bool ShowControlsHint { get; set; } = false;

    // ── Apple Vision Liquid Glass View Models ──
    private readonly MainMenuView _mainMenu = new();
    private readonly ProfileShopView _profileShop = new();
    private readonly OnlineLobbyView _onlineLobby = new();

    public HudRenderer(PaperUiHost paperHost)
    {
        _paperHost = paperHost;
    }

    private string _toastText = string.Empty;
    /// <summary>
    /// Seconds left to show the toast. Update never takes it below 0.
    /// </summary>
    private float _toastTimer = 0f;

    public void ShowToast(string text, float duration = 1.25f)
    {
        _toastText = text;
        _toastTimer = duration;
    }

    public void Update(float dt)
    {
        if (_toastTimer > 0f) _toastTimer = MathF.Max(0, _toastTimer - dt);
    }

    public UiFrameResult RenderFrame(float frameDt, Texture2D? sceneBackdrop, AppScreen screen, bool settingsOpen, bool lockerOpen, bool onlineLobbyOpen, VolleyballMatch match, MatchSettings settings, GraphicsSettings gfx, PlayerProfile profile, TournamentState tournament, NetworkSession netSession, GallaVio.Audio.SoundSynth audio, int lastEarnedCoins, int lastEarnedXp, IReadOnlyList<AchievementDef> lastUnlockedAchievements, UpdateSnapshot updateInfo = default)
    {
        // Results start with the incoming settings, so they come back unchanged when no view edits
        // them.
        var result = new UiFrameResult { UpdatedSettings = settings, UpdatedGraphics = gfx };
        // The UI takes input whenever the match is not being actively played or any overlay is
        // open. The same flag is passed when opening and when closing the frame.
        bool uiCaptures = screen != AppScreen.Playing || settingsOpen || lockerOpen || onlineLobbyOpen;

        _paperHost.BeginFrame(frameDt, sceneBackdrop, uiCaptures);

        // ── Render active Apple Vision Liquid Glass views ──
        if (screen == AppScreen.Playing && !settingsOpen && !lockerOpen && !onlineLobbyOpen)
        {
            InGameHudView.Build(_paperHost, match, tournament, ShowControlsHint, gfx.EffectiveControls, _toastText, _toastTimer);
        }
        else if (onlineLobbyOpen)
        {
            _onlineLobby.Build(_paperHost, profile, netSession, audio, result);
        }
        else if (lockerOpen)
        {
            _profileShop.Build(_paperHost, profile, audio, result);
        }
        else if (settingsOpen)
        {
            // Settings opened from the pause screen still draw the match HUD underneath.
            if (screen == AppScreen.Paused)
            {
                // Render In-Game Pause Background HUD
                InGameHudView.Build(_paperHost, match, tournament, ShowControlsHint, gfx.EffectiveControls, _toastText, _toastTimer);
            }
            OverlaysView.BuildSettingsOverlay(_paperHost, gfx, result);
        }
        else if (screen == AppScreen.MainMenu)
        {
            _mainMenu.Build(_paperHost, settings, profile, updateInfo, result);
        }
        else if (screen == AppScreen.Paused)
        {
            InGameHudView.Build(_paperHost, match, tournament, ShowControlsHint, gfx.EffectiveControls, _toastText, _toastTimer);
            OverlaysView.BuildPauseMenu(_paperHost, result);
        }
        else if (screen == AppScreen.MatchOver)
        {
            OverlaysView.BuildMatchOverScreen(_paperHost, match, tournament, lastEarnedCoins, lastEarnedXp, lastUnlockedAchievements, result);
        }

        if (gfx.ShowFps)
            BuildFpsBadge();

        _paperHost.EndFrame(uiCaptures);

        return result;
    }

    private void BuildFpsBadge()
    {
        int fps = Raylib.GetFPS();
        float frameMs = Raylib.GetFrameTime() * 1000f;
        // At 58 FPS or more the badge is mint, from 35 to 57 it is gold, and below 35 it is coral.
        // For example, 40 FPS shows gold.
        var col = fps >= 58 ? PaperStyle.Mint : (fps >= 35 ? PaperStyle.Gold : PaperStyle.Coral);

        // The badge is absolutely positioned at the top right and is non-interactable, so it does
        // not shift the layout or take input.
        _paperHost.UI.Box("FpsOverlay")
            .PositionType(PositionType.Absolute).AnchorTop(14f).AnchorRight(16f).Width(UnitValue.Auto).Height(22f)
            .Text($"{fps} FPS · {frameMs:0.0} ms", _paperHost.FontBold).FontSize(13f).TextColor(col)
            .Alignment(TextAlignment.Right).IsNotInteractable();
    }
}
