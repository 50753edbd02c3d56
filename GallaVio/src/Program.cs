/*
 * Starts the game: it reads command-line options, loads graphics settings and the player profile,
 * and opens the Raylib window. It then runs one loop per frame that polls the network, handles
 * hotkeys, reads and latches human input, advances the match on a fixed time step, renders the 3D
 * scene into an off-screen capture, composites it and draws the UI on top. The current screen and
 * the three overlay flags (settings, locker, online lobby) are locals of Main that are passed by
 * ref to the helpers, so any helper can move the app to another screen. The flags returned by
 * HudRenderer.RenderFrame drive most of these moves. Latched input and the rewards of the last
 * finished match live in static fields so they persist between frames.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Raylib_cs;
using GallaVio.Core;
using GallaVio.Networking;
using GallaVio.Simulation;
using GallaVio.Rendering;
using GallaVio.Rendering.Stages;
using GallaVio.Rendering.Characters;
using GallaVio.Rendering.UI;
using GallaVio.Audio;

namespace GallaVio;

internal static class Program
{
    /// <summary>
    /// Achievements unlocked by the most recently finished match, set in StepSimulation and passed
    /// to hud.RenderFrame on every frame until another match finishes.
    /// </summary>
    private static List<AchievementDef> _lastUnlockedAchievements = new();
    /// <summary>
    /// Coins and XP from the same RecordMatchCompleted call, kept alongside the achievements for
    /// the UI.
    /// </summary>
    private static int _lastEarnedCoins;
    private static int _lastEarnedXp;
    /// <summary>
    /// Human input gathered across render frames until a fixed simulation step consumes its
    /// one-shot presses; reset to default whenever the screen is not Playing.
    /// </summary>
    private static PlayerInput _latchedHumanInput;

    private static void Main(string[] args)
    {
        // With no flags given, dataDir stays null and instanceNum stays 0, which means a single
        // normal window.
        ParseCliArgs(args, out var dataDir, out var instanceNum);
        GameConfig.ConfigureStartup(dataDir, instanceNum);

        var gfx = GraphicsSettings.Load();
        var profile = PlayerProfile.Load();
        var tournament = new TournamentState();

        // Raylib reads config flags only at InitWindow, so these must be set before the window is
        // created; VSync is added as a hint only when the saved settings ask for it.
        var flags = ConfigFlags.ResizableWindow | ConfigFlags.Msaa4xHint | ConfigFlags.HighDpiWindow;
        if (gfx.VSync) flags |= ConfigFlags.VSyncHint;
        Raylib.SetConfigFlags(flags);

        // Instances 1 and 2 get a smaller 940x760 window and are placed at x 20 and x 970 below,
        // so two copies sit side by side on one screen; any other number uses the default size.
        int wWidth = instanceNum is 1 or 2 ? 940 : GameConfig.DefaultWidth;
        int wHeight = instanceNum is 1 or 2 ? 760 : GameConfig.DefaultHeight;
        string windowTitle = instanceNum > 0 ? $"{GameConfig.WindowTitle} [Instance {instanceNum} · {profile.Username}]" : GameConfig.WindowTitle;
        Raylib.InitWindow(wWidth, wHeight, windowTitle);
        ApplyWindowIcon();
        // Disabling the exit key stops Escape from closing the window, leaving Escape to
        // HandleShortcuts for back, pause and quit.
        Raylib.SetExitKey(KeyboardKey.Null);
        Raylib.SetTargetFPS(gfx.FpsLimit);

        // The saved Fullscreen setting is applied at startup only when this is not instance 1 or
        // 2.
        if (instanceNum == 1)
        {
            Raylib.SetWindowPosition(20, 60);
        }
        else if (instanceNum == 2)
        {
            Raylib.SetWindowPosition(970, 60);
        }
        else if (gfx.Fullscreen)
        {
            Raylib.ToggleBorderlessWindowed();
        }

        // The synth and the network session are disposed by using when Main returns, which is
        // after CloseWindow.
        using var synth = new SoundSynth { Muted = gfx.Muted };
        // The GL resources are released by hand before CloseWindow, while their context lives.
        var lightingShader = new LightingShader();
        var postProcess = new PostProcessShader();
        var assets = new ProceduralAssets(lightingShader);
        var fonts = new UiFonts();
        var paperUiHost = new PaperUiHost();
        using var netSession = new NetworkSession();

        var match = new VolleyballMatch();
        var cameraRig = new CameraRig();
        var stageRenderer = new StageRenderer();
        var charRenderer = new CharacterRenderer();
        var fxRenderer = new EffectsRenderer();
        var hud = new HudRenderer(paperUiHost);
        var updater = new AutoUpdater();
        // The background check fills updater.Snapshot, which the loop reads at the top of each
        // frame.
        updater.StartBackgroundCheck();

        // The match settings chosen on the main menu; they change only through the menu UI and are
        // reused whenever the game returns to attract mode.
        var settings = MatchSettings.Default;
        var screen = AppScreen.MainMenu;
        bool settingsOpen = false;
        bool lockerOpen = false;
        bool onlineLobbyOpen = false;

        // A match starts before the loop with attractMode, its second argument, set to true. The
        // same pattern is used whenever the code returns to the menu, and the camera below is told
        // when the screen is the main menu.
        match.StartNewMatch(settings, true, profile);

        // The accumulator carries leftover frame time between frames for the fixed-step loop; time
        // is the total elapsed seconds passed to the shaders and renderers.
        float accumulator = 0f;
        float time = 0f;
        bool shouldQuit = false;

        while (!Raylib.WindowShouldClose() && !shouldQuit)
        {
            // The snapshot is read once per frame, so the same value drives the quit check here
            // and the UI at the end of the frame.
            var updateInfo = updater.Snapshot;
            if (updateInfo.ShouldQuitForUpdate)
            {
                shouldQuit = true;
                break;
            }

            // Clamping limits catch-up after a stall: a 0.3 s frame adds only 0.05 s to the
            // accumulator, so the game slows down briefly instead of running a long burst of
            // steps.
            float frameDt = MathF.Min(Raylib.GetFrameTime(), 0.05f);
            time += frameDt;

            hud.Update(frameDt);
            netSession.PollNetwork(profile, match);

            // A network start trigger overrides whatever screen or overlay is open, clears
            // leftover effects and starts the online match from the lobby settings, slots and
            // local peer id.
            if (netSession.ConsumeStartMatchTrigger())
            {
                screen = AppScreen.Playing;
                settingsOpen = false;
                lockerOpen = false;
                onlineLobbyOpen = false;
                fxRenderer.Clear();
                match.StartOnlineMatch(netSession.LobbySettings, netSession.Slots, netSession.LocalPeerId);
                synth.Play(SoundEvent.Whistle, 0.85f);
            }

            // Shortcuts run before input is read, so a pause pressed this frame already makes the
            // screen non-Playing and clears the latched input below.
            HandleShortcuts(ref gfx, ref screen, ref settingsOpen, ref lockerOpen, ref onlineLobbyOpen, ref shouldQuit, match, settings, profile, tournament, netSession, cameraRig, fxRenderer, hud, synth);

            // Input reading
            Vector2? popupTarget = null;
            if (screen == AppScreen.Playing)
            {
                // With no human player, the Home team is used.
                var humanSide = match.HumanPlayer?.Team ?? Team.Home;
                // popupTarget is filled here and later passed to fxRenderer.Draw3D for the same
                // frame.
                var currentInput = InputReader.ReadHumanInput(cameraRig, gfx.EffectiveControls, out popupTarget, humanSide);
                // Merging keeps a press made in a frame where no fixed step runs until a later
                // step consumes it.
                _latchedHumanInput = MergeLatchedInput(in _latchedHumanInput, in currentInput);
            }
            else
            {
                // Clearing here keeps presses made before a pause or menu from firing when play
                // resumes.
                _latchedHumanInput = default;
            }

            // Simulation step
            if (screen == AppScreen.MainMenu || screen == AppScreen.Playing)
            {
                // The main menu still steps the attract-mode match behind the menu, while Paused
                // and MatchOver freeze the simulation.
                StepSimulation(frameDt, ref accumulator, ref screen, match, profile, tournament, netSession, ref _latchedHumanInput, fxRenderer, cameraRig, hud, synth, gfx.Quality);
            }

            // 3D Scene Drawing (Render Texture Capture)
            var activeStage = match.Settings.Stage;
            postProcess.BeginSceneCapture();
            Raylib.BeginMode3D(cameraRig.Camera);
            // The lighting uniforms are set before the shader mode begins, so every draw inside
            // uses this frame's stage, camera position and time.
            lightingShader.ConfigureForStage(activeStage, cameraRig.Camera.Position, gfx.Quality, time);
            Raylib.BeginShaderMode(lightingShader.Shader);
            stageRenderer.DrawStage3D(activeStage, cameraRig.Camera.Position, assets, lightingShader, match.State, match.NetCloth, gfx.Quality, time);
            charRenderer.DrawPlayers(match, assets, lightingShader, time);
            fxRenderer.Draw3D(match, assets, lightingShader, popupTarget, time, profile.EquippedBall);
            Raylib.EndMode3D();
            // The 3D mode is closed before the scene capture ends, so the whole 3D pass lands in
            // the capture texture that Present draws below.
            postProcess.EndSceneCapture();

            // Post-processing compositing and 2D Overlays
            Raylib.BeginDrawing();
            Raylib.ClearBackground(Color.Black);
            postProcess.Present(activeStage, gfx.Quality, time);

            // The UI receives the captured scene as a backdrop, or null when no scene texture
            // exists.
            Texture2D? sceneBackdrop = postProcess.HasSceneTexture ? postProcess.SceneTexture : null;
            RenderUiScreen(frameDt, sceneBackdrop, ref screen, ref settingsOpen, ref lockerOpen, ref onlineLobbyOpen, ref shouldQuit, ref settings, ref gfx, match, profile, tournament, netSession, cameraRig, fxRenderer, hud, fonts, synth, updater, updateInfo);

            Raylib.EndDrawing();
        }

        // GPU-backed objects are disposed here, in this order, before CloseWindow removes the GL
        // context.
        paperUiHost.Dispose();
        fonts.Dispose();
        assets.Dispose();
        postProcess.Dispose();
        lightingShader.Dispose();
        Raylib.CloseWindow();
    }

    /// <summary>
    /// Applies the frame's global hotkeys. While the online lobby is open, Escape, which only
    /// closes it, is the one key handled. While a hotkey is being rebound in settings, nothing is
    /// handled, so the key being pressed for the binding does not also trigger its current action.
    /// </summary>
    private static void HandleShortcuts(
        ref GraphicsSettings gfx,
        ref AppScreen screen,
        ref bool settingsOpen,
        ref bool lockerOpen,
        ref bool onlineLobbyOpen,
        ref bool shouldQuit,
        VolleyballMatch match,
        MatchSettings settings,
        PlayerProfile profile,
        TournamentState tournament,
        NetworkSession netSession,
        CameraRig cameraRig,
        EffectsRenderer fxRenderer,
        HudRenderer hud,
        SoundSynth audio)
    {
        if (onlineLobbyOpen)
        {
            if (Raylib.IsKeyPressed(KeyboardKey.Escape))
            {
                onlineLobbyOpen = false;
                audio.Play(SoundEvent.UiClick, 0.7f);
            }
            return;
        }

        if (settingsOpen && OverlaysView.IsRebindingHotkey) return;

        // All hotkeys below are checked against the user's effective bindings instead of fixed
        // keys.
        var controls = gfx.EffectiveControls;
        
        // Mute hotkey
        if (controls.IsActionPressed(HotkeyAction.Mute))
        {
            // Each toggle goes through ApplyGraphicsChange, so the new value is also saved right
            // away.
            gfx = ApplyGraphicsChange(gfx, gfx with { Muted = !gfx.Muted }, audio);
            hud.ShowToast(gfx.Muted ? "Audio: Off" : "Audio: On", 1.25f);
            audio.Play(SoundEvent.UiClick, 0.7f);
        }

        // FPS counter toggle
        if (controls.IsActionPressed(HotkeyAction.ToggleFps))
        {
            gfx = ApplyGraphicsChange(gfx, gfx with { ShowFps = !gfx.ShowFps }, audio);
        }

        // Fullscreen
        if (controls.IsActionPressed(HotkeyAction.ToggleFullscreen))
        {
            gfx = ApplyGraphicsChange(gfx, gfx with { Fullscreen = !gfx.Fullscreen }, audio);
            hud.ShowToast(gfx.Fullscreen ? "Fullscreen" : "Windowed", 1.25f);
        }

        // Controls help hint
        if (controls.IsActionPressed(HotkeyAction.ControlsHint))
        {
            hud.ShowControlsHint = !hud.ShowControlsHint;
        }

        // Camera cycle
        if (screen == AppScreen.Playing && !settingsOpen && !lockerOpen && controls.IsActionPressed(HotkeyAction.Camera))
        {
            cameraRig.CycleMode();
            // Any mode other than chase and full court is labelled as the broadcast side view.
            string modeLabel = cameraRig.Mode switch { ViewMode.DynamicChase => "Camera: Chase", ViewMode.FullCourt => "Camera: Full Court", _ => "Camera: Broadcast Side" };
            hud.ShowToast(modeLabel, 1.25f);
            audio.Play(SoundEvent.UiClick, 0.6f);
        }

        // Escape / P (Pause/Back)
        if (Raylib.IsKeyPressed(KeyboardKey.Escape) || (screen == AppScreen.Playing && Raylib.IsKeyPressed(KeyboardKey.P)))
        {
            if (settingsOpen)
            {
                OverlaysView.ResetSettingsTransientState();
                settingsOpen = false;
                audio.Play(SoundEvent.UiClick, 0.7f);
            }
            else if (lockerOpen)
            {
                lockerOpen = false;
                audio.Play(SoundEvent.UiClick, 0.7f);
            }
            else if (screen == AppScreen.Playing)
            {
                screen = AppScreen.Paused;
                audio.Play(SoundEvent.UiClick, 0.7f);
            }
            else if (screen == AppScreen.Paused)
            {
                screen = AppScreen.Playing;
                audio.Play(SoundEvent.UiClick, 0.7f);
            }
            else if (screen == AppScreen.MainMenu)
            {
                // Escape on the main menu quits the app, with no click sound.
                shouldQuit = true;
            }
            else if (screen == AppScreen.MatchOver)
            {
                // Escape on the match-over screen does the same as the Return to Menu button: it
                // stops the tournament and the network session and restarts the attract-mode
                // match.
                tournament.Stop();
                netSession.Stop();
                screen = AppScreen.MainMenu;
                fxRenderer.Clear();
                match.StartNewMatch(settings, true, profile);
            }
        }

        // Practice helpers
        if (screen == AppScreen.Playing && match.Settings.Mode == GameMode.Practice)
        {
            if (controls.IsActionPressed(HotkeyAction.PracticeSet))
            {
                match.TriggerPracticeSet();
            }
            if (controls.IsActionPressed(HotkeyAction.PracticeServe))
            {
                match.TriggerPracticeReceive();
            }
        }
    }

    /// <summary>
    /// The analog parts of the input, such as movement, always come from the current frame. The
    /// four button flags are ORed, so once a press is seen it stays true until StepSimulation
    /// clears it. For example, Jump pressed in frame A with no step and released in frame B still
    /// reaches the step in frame B. A new callout replaces the latched one, and None keeps the old
    /// one.
    /// </summary>
    private static PlayerInput MergeLatchedInput(in PlayerInput latched, in PlayerInput current)
    {
        var merged = current;
        merged.JumpPressed = latched.JumpPressed || current.JumpPressed;
        merged.HitPressed = latched.HitPressed || current.HitPressed;
        merged.SetPressed = latched.SetPressed || current.SetPressed;
        merged.DivePressed = latched.DivePressed || current.DivePressed;
        merged.CalloutPressed = current.CalloutPressed != TeammateCallout.None ? current.CalloutPressed : latched.CalloutPressed;
        return merged;
    }

    private static void StepSimulation(
        float frameDt,
        ref float accumulator,
        ref AppScreen screen,
        VolleyballMatch match,
        PlayerProfile profile,
        TournamentState tournament,
        NetworkSession netSession,
        ref PlayerInput latchedInput,
        EffectsRenderer fxRenderer,
        CameraRig cameraRig,
        HudRenderer hud,
        SoundSynth audio,
        GraphicsQuality quality)
    {
        // A ref parameter cannot be captured by a lambda, so the screen is copied into a local for
        // the online event callback.
        var curScreen = screen;

        if (screen == AppScreen.Playing && match.IsOnlineMatch && netSession.IsActive)
        {
            // Online play hands accumulation, stepping and event delivery to the network session;
            // effects always react to events, and sounds play only while Playing.
            netSession.StepOnlineMatch(frameDt, ref accumulator, match, ref latchedInput, evt =>
            {
                fxRenderer.OnMatchEvent(evt, quality, match.Settings.Stage);
                if (curScreen == AppScreen.Playing)
                {
                    audio.Play(evt.Sound, evt.Intensity);
                }
            });
        }
        else
        {
            // Offline fixed step: if frameDt is worth 2.5 steps and the accumulator starts at 0,
            // two steps run and half a step's time carries to the next frame.
            accumulator += frameDt;
            while (accumulator >= GameConfig.FixedDt)
            {
                match.Step(GameConfig.FixedDt, latchedInput);
                accumulator -= GameConfig.FixedDt;
                // One-shot presses are cleared after the first step, so a single press is not
                // repeated by the later steps that the same frame runs.
                latchedInput.JumpPressed = false;
                latchedInput.HitPressed = false;
                latchedInput.SetPressed = false;
                latchedInput.DivePressed = false;
                latchedInput.CalloutPressed = TeammateCallout.None;

                // Events are handled after every step and then cleared, so none is replayed by the
                // next step. Sound is limited to Playing, which keeps the attract-mode match on
                // the menu silent while its effects still show.
                if (match.Events.Count > 0)
                {
                    foreach (var evt in match.Events)
                    {
                        fxRenderer.OnMatchEvent(evt, quality, match.Settings.Stage);
                        if (screen == AppScreen.Playing)
                        {
                            audio.Play(evt.Sound, evt.Intensity);
                        }
                    }
                    match.ClearEvents();
                }
            }
        }

        // Camera & FX updates
        fxRenderer.Update(frameDt, match, quality);
        // The camera is told whether the main menu is showing, so it can frame the attract-mode
        // match differently.
        cameraRig.Update(frameDt, match, screen == AppScreen.MainMenu);

        // Match completion check
        if (screen == AppScreen.Playing && match.State.Phase == MatchPhase.MatchFinished)
        {
            // A match counts as a championship only in an active tournament, on its last round,
            // with Home winning; with three rounds, index 2 gives 2 + 1 >= 3.
            bool isChampion = tournament.IsActive && match.Settings.Mode == GameMode.Tournament && tournament.CurrentRoundIndex + 1 >= TournamentState.Rounds.Length && match.State.Winner == Team.Home;
            _lastUnlockedAchievements = profile.RecordMatchCompleted(match.Settings, match.State, isChampion, out _lastEarnedCoins, out _lastEarnedXp);
            if (_lastUnlockedAchievements.Count > 0)
            {
                // Only the first unlocked achievement gets a toast; the full list stays in the
                // static field for the UI.
                hud.ShowToast($"Achievement Unlocked: {_lastUnlockedAchievements[0].Title}!", 2.8f);
            }
            screen = AppScreen.MatchOver;
        }
    }

    /// <summary>
    /// Draws the 2D layer and applies the flags returned by the UI for this frame. The open overlay
    /// is checked first (lobby, then locker, then settings), and only when none is open are the
    /// current screen's actions applied, so the flags of one branch are acted on per frame.
    /// </summary>
    private static void RenderUiScreen(
        float frameDt,
        Texture2D? sceneBackdrop,
        ref AppScreen screen,
        ref bool settingsOpen,
        ref bool lockerOpen,
        ref bool onlineLobbyOpen,
        ref bool shouldQuit,
        ref MatchSettings settings,
        ref GraphicsSettings gfx,
        VolleyballMatch match,
        PlayerProfile profile,
        TournamentState tournament,
        NetworkSession netSession,
        CameraRig cameraRig,
        EffectsRenderer fxRenderer,
        HudRenderer hud,
        UiFonts fonts,
        SoundSynth audio,
        AutoUpdater updater,
        UpdateSnapshot updateInfo)
    {
        // Draw active popups overlays over 3D scene
        if (screen == AppScreen.Playing)
        {
            // Popups projected from the 3D scene are drawn only during play.
            fxRenderer.Draw2DOverlays(match, cameraRig.Camera, fonts);
        }

        // Hand off to mode-specific view (HudRenderer + the focused view classes)
        var modal = hud.RenderFrame(frameDt, sceneBackdrop, screen, settingsOpen, lockerOpen, onlineLobbyOpen,
            match, settings, gfx, profile, tournament, netSession, audio, _lastEarnedCoins, _lastEarnedXp,
            _lastUnlockedAchievements, updateInfo);

        if (onlineLobbyOpen)
        {
            if (modal.CloseModal)
            {
                audio.Play(SoundEvent.UiClick, 0.7f);
                onlineLobbyOpen = false;
            }
            // Starting from the lobby only notifies the network session; the screen is not changed
            // here.
            if (modal.HostStartMatch)
            {
                netSession.TriggerHostStartMatch();
            }
        }
        else if (lockerOpen)
        {
            if (modal.CloseModal)
            {
                audio.Play(SoundEvent.UiClick, 0.7f);
                lockerOpen = false;
            }
        }
        else if (settingsOpen)
        {
            // The settings are compared by value, so they are applied and saved only when some
            // field really changed.
            if (modal.UpdatedGraphics != gfx)
            {
                gfx = ApplyGraphicsChange(gfx, modal.UpdatedGraphics, audio);
                audio.Play(SoundEvent.UiHover, 0.7f);
            }
            if (modal.CloseSettings)
            {
                audio.Play(SoundEvent.UiClick, 0.7f);
                settingsOpen = false;
            }
        }
        else if (screen == AppScreen.MainMenu)
        {
            // The menu's match settings change only here, while the main menu is showing with no
            // overlay open.
            if (modal.UpdatedSettings != settings)
            {
                settings = modal.UpdatedSettings;
                audio.Play(SoundEvent.UiHover, 0.7f);
            }
            if (modal.OpenOnlineLobby)
            {
                audio.Play(SoundEvent.UiClick, 0.75f);
                onlineLobbyOpen = true;
            }
            if (modal.OpenLocker)
            {
                audio.Play(SoundEvent.UiClick, 0.7f);
                lockerOpen = true;
            }
            if (modal.OpenSettings)
            {
                audio.Play(SoundEvent.UiClick, 0.7f);
                settingsOpen = true;
            }
            if (modal.TriggerUpdate)
            {
                audio.Play(SoundEvent.UiClick, 0.8f);
                updater.BeginDownloadAndInstall();
            }
            if (modal.QuitApp)
            {
                shouldQuit = true;
            }
            // Any network session is stopped first, so an offline start never runs alongside an
            // online one. Tournament mode starts a new cup and plays its first-round settings
            // instead of the menu's.
            if (modal.StartMatch)
            {
                netSession.Stop();
                audio.Play(SoundEvent.UiClick, 0.9f);
                fxRenderer.Clear();
                if (settings.Mode == GameMode.Tournament)
                {
                    var round1Settings = tournament.StartNewCup();
                    match.StartNewMatch(round1Settings, false, profile, tournament.CurrentRound.OpponentTeamName);
                }
                else
                {
                    tournament.Stop();
                    match.StartNewMatch(settings, false, profile);
                }
                screen = AppScreen.Playing;
            }
        }
        else if (screen == AppScreen.Paused)
        {
            if (modal.ResumeMatch)
            {
                audio.Play(SoundEvent.UiClick, 0.7f);
                screen = AppScreen.Playing;
            }
            if (modal.RestartMatch)
            {
                audio.Play(SoundEvent.UiClick, 0.8f);
                fxRenderer.Clear();
                // Online, only the host can restart, through the start trigger; a client's click
                // just plays the sound and clears effects, and its screen stays Paused.
                if (match.IsOnlineMatch && netSession.IsActive)
                {
                    if (netSession.IsHost)
                    {
                        netSession.TriggerHostStartMatch();
                    }
                }
                else
                {
                    // Restarting reuses the running match's settings, and the opponent name is
                    // kept when in a tournament, so the current round is replayed.
                    string? opponent = (tournament.IsActive && match.Settings.Mode == GameMode.Tournament) ? tournament.CurrentRound.OpponentTeamName : null;
                    match.StartNewMatch(match.Settings, false, profile, opponent);
                    screen = AppScreen.Playing;
                }
            }
            if (modal.OpenSettings)
            {
                audio.Play(SoundEvent.UiClick, 0.7f);
                settingsOpen = true;
            }
            if (modal.ReturnToMenu)
            {
                tournament.Stop();
                netSession.Stop();
                audio.Play(SoundEvent.UiClick, 0.7f);
                fxRenderer.Clear();
                match.StartNewMatch(settings, true, profile);
                screen = AppScreen.MainMenu;
            }
        }
        else if (screen == AppScreen.MatchOver)
        {
            if (modal.RestartMatch)
            {
                audio.Play(SoundEvent.UiClick, 0.9f);
                fxRenderer.Clear();
                if (match.IsOnlineMatch && netSession.IsActive)
                {
                    if (netSession.IsHost)
                    {
                        netSession.TriggerHostStartMatch();
                    }
                }
                else
                {
                    // After a tournament match, a Home win that can advance goes to the next
                    // round; a loss, or a final round with no further round, starts a fresh cup
                    // from round 1.
                    if (tournament.IsActive && match.Settings.Mode == GameMode.Tournament)
                    {
                        if (match.State.Winner == Team.Home && tournament.TryAdvanceRound(out var nextRoundSettings))
                        {
                            match.StartNewMatch(nextRoundSettings, false, profile, tournament.CurrentRound.OpponentTeamName);
                        }
                        else
                        {
                            var newCup = tournament.StartNewCup();
                            match.StartNewMatch(newCup, false, profile, tournament.CurrentRound.OpponentTeamName);
                        }
                    }
                    else
                    {
                        // Outside a tournament, Play Again uses the menu settings rather than
                        // those of the match just finished.
                        match.StartNewMatch(settings, false, profile);
                    }
                    screen = AppScreen.Playing;
                }
            }
            if (modal.ReturnToMenu)
            {
                tournament.Stop();
                netSession.Stop();
                audio.Play(SoundEvent.UiClick, 0.7f);
                fxRenderer.Clear();
                match.StartNewMatch(settings, true, profile);
                screen = AppScreen.MainMenu;
            }
        }
    }

    /// <summary>
    /// Returns next so callers can assign it back to gfx; the mute state and the save are applied
    /// on every call, even when nothing changed.
    /// </summary>
    private static GraphicsSettings ApplyGraphicsChange(GraphicsSettings prev, GraphicsSettings next, SoundSynth audio)
    {
        // Only the settings that changed touch the window. ToggleBorderlessWindowed is a toggle,
        // so it is called only when the window's mode differs from the new Fullscreen (instances
        // 1 and 2 start windowed whatever was saved).
        if (prev.FpsLimit != next.FpsLimit)
        {
            Raylib.SetTargetFPS(next.FpsLimit);
        }
        if (prev.VSync != next.VSync)
        {
            // VSync is switched on the live window through its window state rather than the
            // startup hint.
            if (next.VSync) Raylib.SetWindowState(ConfigFlags.VSyncHint);
            else Raylib.ClearWindowState(ConfigFlags.VSyncHint);
        }
        // The window's actual borderless state is compared, not prev, so the toggle runs only when
        // it would change the mode.
        if (next.Fullscreen != Raylib.IsWindowState(ConfigFlags.BorderlessWindowMode))
        {
            Raylib.ToggleBorderlessWindowed();
        }

        audio.Muted = next.Muted;
        next.Save();
        return next;
    }

    /// <summary>
    /// Sets the window icon from the embedded PNG resource; if the resource is missing, fails to
    /// decode or throws, the window keeps its default icon.
    /// </summary>
    private static void ApplyWindowIcon()
    {
        try
        {
            using var stream = typeof(Program).Assembly.GetManifestResourceStream("volli_icon.png");
            if (stream is not null)
            {
                // The buffer is sized from the stream length and ReadExactly fills it completely.
                byte[] bytes = new byte[stream.Length];
                stream.ReadExactly(bytes);
                var img = Raylib.LoadImageFromMemory(".png", bytes);
                // A zero width means the image did not decode, so the icon is not set.
                if (img.Width > 0)
                {
                    Raylib.SetWindowIcon(img);
                    Raylib.UnloadImage(img);
                }
            }
        }
        catch
        {
            // Silently skip on failure
        }
    }

    /// <summary>
    /// Reads two optional flags, case-insensitively, each taking the next argument as its value and
    /// skipping it. A flag with no value after it, unknown arguments and a non-integer instance are
    /// ignored, and the last occurrence wins. For example, "--INSTANCE 2 --data-dir x" gives
    /// instance 2 and data dir "x".
    /// </summary>
    private static void ParseCliArgs(string[] args, out string? dataDir, out int instanceNum)
    {
        dataDir = null;
        instanceNum = 0;
        for (int i = 0; i < args.Length; i++)
        {
            if (string.Equals(args[i], "--data-dir", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                dataDir = args[++i];
            }
            else if (string.Equals(args[i], "--instance", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                if (int.TryParse(args[++i], out int parsed)) instanceNum = parsed;
            }
        }
    }
}
