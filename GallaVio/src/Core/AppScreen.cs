/*
 * Top-level screens the application moves between: menu, play, pause, match end.
 */
namespace GallaVio.Core;

public enum AppScreen
{
    MainMenu,
    Playing,
    Paused,
    MatchOver
}
