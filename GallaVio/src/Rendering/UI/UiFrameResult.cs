/*
 * Carries one frame's UI actions back to the caller: flags that views set for the caller to act
 * on, plus the settings and graphics values after any edits.
 */
using GallaVio.Core;

namespace GallaVio.Rendering.UI;

public sealed class UiFrameResult
{
    public bool StartMatch;
    public bool ResumeMatch;
    public bool RestartMatch;
    public bool ReturnToMenu;
    public bool OpenSettings;
    public bool CloseSettings;
    public bool QuitApp;
    public bool OpenLocker;
    public bool OpenOnlineLobby;
    public bool CloseModal;
    public bool HostStartMatch;
    public bool TriggerUpdate;
    public MatchSettings UpdatedSettings;
    public GraphicsSettings UpdatedGraphics = new GraphicsSettings();
}
