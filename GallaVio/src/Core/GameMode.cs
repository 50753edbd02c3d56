/*
 * Match formats: one-on-one, two-on-two, tournament, and practice.
 */
namespace GallaVio.Core;

public enum GameMode
{
    Duel1v1,
    Team2v2,
    Tournament,
    Practice,
}
