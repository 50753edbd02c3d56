/*
 * Holds the mutable state of one match: the scores, which team serves and each side's server
 * index, the current phase and its timer, who touched the ball last, per-rally counters, a pending
 * callout, the shot-speed readout, a partner command and the winner. Timers are only stored here
 * and are never advanced by this class. Reset returns every field to its starting value.
 * ShowCallout fills in the callout fields. IsMatchPoint and IsDeuce only read the two scores
 * against a points-to-win target.
 */
namespace GallaVio.Core;

public sealed class MatchState
{
    public int HomeScore { get; set; }
    public int AwayScore { get; set; }

    public Team ServingTeam { get; set; } = Team.Home;
    public int HomeServerIndex { get; set; }
    public int AwayServerIndex { get; set; }

    public MatchPhase Phase { get; set; } = MatchPhase.ServeReady;
    public float PhaseTimer { get; set; }

    public Team LastTouchTeam { get; set; } = Team.Home;
    public int LastTouchPlayerId { get; set; } = -1;
    public HitKind LastHitKind { get; set; } = HitKind.None;
    public int TouchesOnSide { get; set; }
    public int RallyHits { get; set; }
    public bool ServeCrossedNet { get; set; }
    public bool IsServeRally { get; set; }

    public string CalloutTitle { get; set; } = string.Empty;
    public string CalloutSub { get; set; } = string.Empty;
    public float CalloutTimer { get; set; }
    public Team? CalloutTeam { get; set; }

    public float LastShotSpeedKmh { get; set; }
    public float ShotSpeedDisplayTimer { get; set; }
    public HitKind LastDisplayedShotKind { get; set; } = HitKind.None;

    public TeammateCallout ActivePartnerCommand { get; set; } = TeammateCallout.None;
    public float PartnerCommandTimer { get; set; }
    public float RequestedSetLaneX { get; set; }

    public Team? Winner { get; set; }

    /// <summary>
    /// The property is get-only, so Reset clears this same instance in place rather than replacing
    /// it.
    /// </summary>
    public MatchStats Stats { get; } = new();

    /// <summary>
    /// The team that serves first also becomes the last-touch team, and the next rally is marked as
    /// a serve rally.
    /// </summary>
    public void Reset(Team firstServer = Team.Home)
    {
        HomeScore = 0;
        AwayScore = 0;
        ServingTeam = firstServer;
        HomeServerIndex = 0;
        AwayServerIndex = 0;
        Phase = MatchPhase.ServeReady;
        PhaseTimer = 0f;
        LastTouchTeam = firstServer;
        LastTouchPlayerId = -1;
        LastHitKind = HitKind.None;
        TouchesOnSide = 0;
        RallyHits = 0;
        ServeCrossedNet = false;
        IsServeRally = true;
        CalloutTitle = string.Empty;
        CalloutSub = string.Empty;
        CalloutTimer = 0f;
        CalloutTeam = null;
        LastShotSpeedKmh = 0f;
        ShotSpeedDisplayTimer = 0f;
        LastDisplayedShotKind = HitKind.None;
        ActivePartnerCommand = TeammateCallout.None;
        PartnerCommandTimer = 0f;
        RequestedSetLaneX = 0f;
        Winner = null;
        Stats.Reset();
    }

    public void ShowCallout(string title, string sub, Team? team, float duration = 1.65f)
    {
        CalloutTitle = title;
        CalloutSub = sub;
        CalloutTeam = team;
        CalloutTimer = duration;
    }

    /// <summary>
    /// A side is at match point when it is one point short of the target or beyond, and strictly
    /// ahead. With pointsToWin 11, a score of 10–9 gives Home; 10–10 gives false. On false, team is
    /// still set to Home, so callers must check the return value first.
    /// </summary>
    public bool IsMatchPoint(int pointsToWin, out Team team)
    {
        if (HomeScore >= pointsToWin - 1 && HomeScore > AwayScore)
        {
            team = Team.Home;
            return true;
        }

        if (AwayScore >= pointsToWin - 1 && AwayScore > HomeScore)
        {
            team = Team.Away;
            return true;
        }

        team = Team.Home;
        return false;
    }

    /// <summary>
    /// Both sides must be at least one point short of the target and level. With pointsToWin 11,
    /// 10–10 and 12–12 are deuce, but 9–9 is not.
    /// </summary>
    public bool IsDeuce(int pointsToWin) => HomeScore >= pointsToWin - 1 && AwayScore >= pointsToWin - 1 && HomeScore == AwayScore;
}
