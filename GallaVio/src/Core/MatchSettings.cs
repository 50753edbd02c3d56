namespace GallaVio.Core;

/// <summary>
/// Game configuration chosen before entering the match.
/// </summary>
public readonly record struct MatchSettings(GameMode Mode, StageType Stage, Difficulty Difficulty, int PointsToWin)
{
    /// <summary>
    /// Defaults to a 2v2 beach match on Pro difficulty, played to 15 points.
    /// </summary>
    public static MatchSettings Default => new(GameMode.Team2v2, StageType.Beach, Difficulty.Pro, 15);
}
