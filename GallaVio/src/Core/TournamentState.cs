/*
 * Steps a three-round cup through fixed opponents and turns each round into match settings.
 * StartNewCup resets to the first round and returns its settings. After each round,
 * TryAdvanceRound moves on until the final, where it sets CupWon and returns false. Stop clears
 * all state.
 */
using System;

namespace GallaVio.Core;

public readonly record struct TournamentRoundDef(int RoundIndex, string RoundTitle, string OpponentTeamName, StageType Stage, Difficulty Difficulty, int PointsToWin);

public sealed class TournamentState
{
    public bool IsActive { get; private set; }
    public int CurrentRoundIndex { get; private set; }
    public bool CupWon { get; private set; }

    public static readonly TournamentRoundDef[] Rounds = new[]
    {
        new TournamentRoundDef(0, "QUARTERFINAL", "CORAL BREEZE", StageType.Beach, Difficulty.Casual, 11),
        new TournamentRoundDef(1, "SEMIFINAL", "LAGOON ACES", StageType.Beach, Difficulty.Pro, 15),
        new TournamentRoundDef(2, "GRAND FINAL", "BEACH SOVEREIGNS", StageType.Beach, Difficulty.Ace, 15)
    };

    /// <summary>
    /// The clamp keeps the lookup inside the three rounds even if the index were out of range.
    /// </summary>
    public TournamentRoundDef CurrentRound => Rounds[Math.Clamp(CurrentRoundIndex, 0, Rounds.Length - 1)];

    public MatchSettings StartNewCup()
    {
        IsActive = true;
        CurrentRoundIndex = 0;
        CupWon = false;
        return ToMatchSettings(CurrentRound);
    }

    public bool TryAdvanceRound(out MatchSettings nextSettings)
    {
        // Without an active cup the caller gets default settings and false.
        if (!IsActive)
        {
            nextSettings = MatchSettings.Default;
            return false;
        }

        // Advances only while a later round exists: indexes 0 and 1 move on, index 2 is the final.
        if (CurrentRoundIndex + 1 < Rounds.Length)
        {
            CurrentRoundIndex++;
            nextSettings = ToMatchSettings(CurrentRound);
            return true;
        }

        // Champion!
        CupWon = true;
        // Past the final, the index stays on the last round, so the settings returned repeat the
        // grand final.
        nextSettings = ToMatchSettings(CurrentRound);
        return false;
    }

    public void Stop()
    {
        // Clears the champion flag along with the round, so CupWon must be read before stopping.
        IsActive = false;
        CupWon = false;
        CurrentRoundIndex = 0;
    }

    private static MatchSettings ToMatchSettings(TournamentRoundDef r)
    {
        return new MatchSettings(GameMode.Tournament, r.Stage, r.Difficulty, r.PointsToWin);
    }
}
