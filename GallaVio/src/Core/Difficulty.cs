/*
 * Three AI or challenge difficulty levels, ordered Casual, Pro, then Ace.
 */
namespace GallaVio.Core;

public enum Difficulty
{
    Casual,
    Pro,
    Ace
}
