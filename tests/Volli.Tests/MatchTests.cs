/*
 * Drives whole VolleyballMatch simulations at the fixed step to check how a match flows. Local and
 * attract matches must end won by two, a human serve that nobody touches must score an ace, the
 * casual bot's jump choice must not flip between calls, practice drills must run with no winner,
 * and a tournament must advance, restart or crown a champion. Human input comes from closures that
 * read the live match on each step, from the Pilot AI, or is left at default. The collection
 * attribute keeps these tests from running at the same time as others that repoint the data
 * directory.
 */
using System.Numerics;
using GallaVio.Core;
using GallaVio.Simulation;
using Xunit;

namespace Volli.Tests;

[Collection(TempDataDir.Collection)]
public class MatchTests
{
    private const float Dt = GameConfig.FixedDt;

    /// <summary>
    /// Steps the match at the fixed rate, as Program.StepSimulation does for a local match, until
    /// done() or maxSteps; collects and clears the events. The human input comes from input().
    /// </summary>
    private static List<MatchEvent> Run(VolleyballMatch match, Func<bool> done, int maxSteps, Func<PlayerInput>? input = null)
    {
        var events = new List<MatchEvent>();
        // done() is checked before every step, so a goal already met costs no steps; events are
        // cleared after each step so none is collected twice.
        for (int i = 0; i < maxSteps && !done(); i++)
        {
            match.Step(Dt, input?.Invoke() ?? default);
            events.AddRange(match.Events);
            match.ClearEvents();
        }
        // Running out of steps fails here with a message, rather than letting later assertions
        // trip over a half-played match.
        Assert.True(done(), "the match did not get there in time");
        return events;
    }

    /// <summary>The test's own AI plays the human's side through the human input slot.</summary>
    private static Func<PlayerInput> Pilot(VolleyballMatch match)
    {
        // One controller is captured by the closure, so any state it keeps carries over from step
        // to step. It always reads the current landing prediction.
        var ai = new AiController();
        return () => ai.ComputeInput(match.HumanPlayer, match.Players, match.Ball, match.State, match.Settings, match.CurrentLanding, Dt);
    }

    /// <summary>
    /// Accepts a winner who reached the target exactly or won an overtime by exactly two. To 5: 5-3
    /// and 7-5 pass, while 5-4 fails the margin and 6-3 fails because an overtime must end at two.
    /// </summary>
    private static void AssertWonByTwo(MatchState s, int pointsToWin)
    {
        Assert.NotNull(s.Winner);
        int win = s.Winner == Team.Home ? s.HomeScore : s.AwayScore;
        int lose = s.Winner == Team.Home ? s.AwayScore : s.HomeScore;
        Assert.True(win >= pointsToWin && win - lose >= 2 && (win == pointsToWin || win - lose == 2), $"{s.HomeScore}-{s.AwayScore}");
    }

    [Theory]
    [InlineData(GameMode.Duel1v1, 2)]
    [InlineData(GameMode.Team2v2, 4)]
    public void LocalMatch_WithHumanSide_RunsToMatchFinished(GameMode mode, int playerCount)
    {
        var match = new VolleyballMatch();
        match.StartNewMatch(new MatchSettings(mode, StageType.Beach, Difficulty.Pro, 5));
        Assert.False(match.AttractMode);
        Assert.Equal(playerCount, match.Players.Count);
        Assert.True(match.HumanPlayer.IsHuman);
        Assert.Single(match.Players, p => p.IsHuman);

        // The step budget is 120 * 60 * 15 = 108000 steps.
        var events = Run(match, () => match.State.Phase == MatchPhase.MatchFinished, 120 * 60 * 15, Pilot(match));

        AssertWonByTwo(match.State, 5);
        Assert.Contains(events, e => e.HitKind is HitKind.Serve or HitKind.JumpServe);
        // A home win must end on MatchWin and an away win on PointLose, each at full intensity.
        Assert.Contains(events, e => e.Sound == (match.State.Winner == Team.Home ? SoundEvent.MatchWin : SoundEvent.PointLose) && e.Intensity == 1.0f);
    }

    [Fact]
    public void AttractMatch_AllAi_LoopsIntoNewMatch()
    {
        var match = new VolleyballMatch();
        // A match built without StartNewMatch is in attract mode with four AI players.
        Assert.True(match.AttractMode);
        Assert.Equal(4, match.Players.Count);
        Assert.All(match.Players, p => Assert.False(p.IsHuman));
        match.StartNewMatch(match.Settings with { PointsToWin = 3 }, attractMode: true);

        // The goal is a winner, not MatchFinished, because attract mode never reaches that phase.
        Run(match, () => match.State.Winner != null, 120 * 60 * 10);
        AssertWonByTwo(match.State, 3);

        // After the point pause a fresh demo match starts instead of MatchFinished.
        Run(match, () => match.State.Winner == null, 120 * 3);
        Assert.Equal(MatchPhase.ServeReady, match.State.Phase);
        Assert.Equal(0, match.State.HomeScore + match.State.AwayScore);
    }

    [Theory]
    [InlineData(false, HitKind.Serve, -7f)]
    [InlineData(true, HitKind.JumpServe, -8.5f)]
    public void HumanServe_UntouchedInCourt_ScoresAceWithItsHitKind(bool jump, HitKind kind, float depthZ)
    {
        // Wind and net-cord bounces are random, so a serve may clip the tape; a fresh match retries.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            var match = new VolleyballMatch();
            match.StartNewMatch(new MatchSettings(GameMode.Duel1v1, StageType.Beach, Difficulty.Casual, 5));
            Player server = match.GetCurrentServer(), receiver = match.Players.Single(p => !p.IsHuman);
            // In a new duel the human serves first.
            Assert.Same(match.HumanPlayer, server);
            // Without explicit aim, the stick pulled back takes the short depth shorter still.
            var backStick = new PlayerInput { MoveXZ = new Vector2(0f, server.SideSign) };
            Assert.Equal(-server.SideSign * 2.0f, ShotSolver.ComputeAimPoint(server, backStick, 4.2f).Y, 3);
            Ball ball = match.Ball;
            bool tossed = false;

            // Presses hit once at ServeReady, and the tossed flag stops it from tossing again. A
            // standing serve hits as the ball falls below 2.2 m. A jump serve jumps while grounded
            // once the ball is above 2.5 m and rising slower than 1.8, then swings in the air
            // between 2.0 and 3.4 m.
            PlayerInput Serve()
            {
                // The receiver is held far from the target, so nothing touches the serve.
                receiver.Position = new Vector3(7.9f, 0f, -0.6f);
                var input = new PlayerInput { AimTargetXZ = new Vector2(0f, depthZ), HasExplicitAim = true };
                if (match.State.Phase == MatchPhase.ServeReady && !tossed)
                    input.HitPressed = tossed = true;
                else if (match.State.Phase == MatchPhase.ServeTossed && !jump)
                    input.HitPressed = ball.Velocity.Y < 0f && ball.Position.Y < 2.2f;
                else if (match.State.Phase == MatchPhase.ServeTossed)
                {
                    input.JumpPressed = server.IsGrounded && ball.Position.Y > 2.5f && ball.Velocity.Y < 1.8f;
                    input.HitPressed = !server.IsGrounded && ball.Position.Y is > 2.0f and < 3.4f && ball.Velocity.Y < 1.2f;
                }
                return input;
            }

            // 960 steps.
            var events = Run(match, () => match.State.Phase == MatchPhase.PointScored, 120 * 8, Serve);

            // Exactly one hit event is allowed, so any touch besides the serve itself fails here.
            var serve = Assert.Single(events, e => e.HitKind != HitKind.None);
            Assert.Equal(kind, serve.HitKind);
            // If home did not score, the serve clipped the net or went out, and a fresh match
            // tries again.
            if (match.State.HomeScore == 0) continue;
            Assert.Equal(kind, match.State.LastHitKind);
            Assert.Equal((1, 0, 1), (match.State.HomeScore, match.State.AwayScore, match.State.Stats.HomeAces));
            Assert.Equal("SERVICE ACE!", match.State.CalloutTitle);
            Assert.Contains(events, e => e.Sound == SoundEvent.PointWin);
            return;
        }
        Assert.Fail("no serve scored in four tries");
    }

    [Fact]
    public void CasualBot_KeepsItsJumpSetChoiceForTheWholeTouch()
    {
        var match = new VolleyballMatch();
        match.StartNewMatch(new MatchSettings(GameMode.Duel1v1, StageType.Beach, Difficulty.Casual, 5));
        Player bot = match.Players.Single(p => !p.IsHuman);
        // A third touch of the bot's side, falling 2 m from the net, right above the bot.
        var state = match.State;
        (state.Phase, state.RallyHits, state.LastTouchTeam, state.TouchesOnSide, state.IsServeRally) = (MatchPhase.Rally, 2, bot.Team, 2, false);
        var spot = new Vector3(0f, 0f, bot.SideSign * 2f);
        // The bot stands 0.2 m farther from the net than the spot, just under the ball.
        bot.Position = spot + new Vector3(0f, 0f, bot.SideSign * 0.2f);
        (match.Ball.Position, match.Ball.Velocity) = (spot + new Vector3(0f, 3f, 0f), Vector3.Zero);
        var landing = new BallLandingPrediction(true, spot, 0.5f, true, bot.Team);
        var ai = new AiController();
        // The query is lazy, so the 40 calls run when Distinct enumerates it, all with the same
        // state; a choice that re-rolled per call would give two distinct values.
        var jumps = Enumerable.Range(0, 40).Select(_ => ai.ComputeInput(bot, match.Players, match.Ball, state, match.Settings, landing, Dt).JumpPressed);
        Assert.Single(jumps.Distinct());
    }

    [Fact]
    public void Practice_SetDrill_HumanSpikesTheSet_AndNoMatchEnds()
    {
        var match = new VolleyballMatch();
        match.StartNewMatch(new MatchSettings(GameMode.Practice, StageType.Beach, Difficulty.Pro, 15));
        Player human = match.HumanPlayer;
        Ball ball = match.Ball;
        // The human is placed on the home side, near the net and off center.
        human.ResetTo(new Vector3(1.5f, 0f, 2.2f));

        match.TriggerPracticeSet();
        Assert.Equal(MatchPhase.Rally, match.State.Phase);

        // Jump as the set drops, and swing while in the air; note when the spike is over the net.
        bool spikeCrossed = false;
        PlayerInput Spiker()
        {
            // The |= latches the flag: it stays true once a spike has been the last hit while the
            // ball was on the away side (Z < 0).
            spikeCrossed |= match.State.LastHitKind is HitKind.Spike or HitKind.PerfectSpike && ball.Position.Z < 0f;
            return new()
            {
                JumpPressed = human.IsGrounded && ball.Velocity.Y < 0f && ball.Position.Y < 4.2f,
                HitPressed = !human.IsGrounded && ball.Velocity.Y < 0f,
            };
        }
        // 480 steps.
        var events = Run(match, () => spikeCrossed, 120 * 4, Spiker);

        Assert.Contains(events, e => e.Sound == SoundEvent.Set && e.PopupText == "SPIKE SET!");
        Assert.Contains(events, e => e.HitKind is HitKind.Spike or HitKind.PerfectSpike);

        // Practice keeps no winner: once the ball is down the next serve is set up.
        Run(match, () => match.State.Phase == MatchPhase.ServeReady, 120 * 15);
        Assert.Null(match.State.Winner);
        Assert.Equal(0, match.State.AwayScore);
    }

    [Fact]
    public void Practice_ReceiveDrill_ServeComesToHome_AndHumanBumpsIt()
    {
        var match = new VolleyballMatch();
        match.StartNewMatch(new MatchSettings(GameMode.Practice, StageType.Beach, Difficulty.Pro, 15));
        Player human = match.HumanPlayer;
        Ball ball = match.Ball;

        match.TriggerPracticeReceive();
        Assert.True(ball.IsLive);
        Assert.True(ball.Position.Z < 0f && ball.Velocity.Z > 0f, "the drill serve comes from the away side");

        // Run to the predicted landing and bump once as the ball drops in reach.
        PlayerInput Receiver()
        {
            // Falls back to the ball's own position while no valid landing prediction exists.
            var goal = match.CurrentLanding.Valid ? match.CurrentLanding.Point : ball.Position;
            var to = new Vector2(goal.X - human.Position.X, goal.Z - human.Position.Z);
            float reach = new Vector2(ball.Position.X - human.Position.X, ball.Position.Z - human.Position.Z).Length();
            return new PlayerInput
            {
                MoveXZ = to.Length() > 0.2f ? Vector2.Normalize(to) : Vector2.Zero,
                HitPressed = match.State.TouchesOnSide == 0 && ball.Velocity.Y < 0f && ball.Position.Y < 2.3f && reach < 1.3f,
            };
        }
        // 720 steps.
        var events = Run(match, () => match.State.Phase == MatchPhase.PointScored, 120 * 6, Receiver);

        Assert.Contains(events, e => e.PopupText == "INCOMING!");
        Assert.Contains(events, e => e.HitKind == HitKind.Bump);
        Assert.Equal(0, match.State.AwayScore);
    }

    [Fact]
    public void Tournament_NextRoundOnWin_NewCupOnLoss_ChampionAfterThird()
    {
        // Profile saves go to a fresh folder instead of the real data directory.
        TempDataDir.Use();
        var profile = new PlayerProfile { Username = "tester" };
        var cup = new TournamentState();
        var match = new VolleyballMatch();
        // Each match gets the profile and the name of the current round's opponent team.
        void Start(MatchSettings s) => match.StartNewMatch(s, false, profile, cup.CurrentRound.OpponentTeamName);

        // A finished match: rewards as StepSimulation records them, then the match-over restart rule.
        void Finish(Team winner)
        {
            match.State.Winner = winner;
            // The champion flag needs an active cup, the last round and a home win. Here index 2
            // is the last round, because 2 + 1 >= 3, while a semifinal win at index 1 leaves
            // CupsWon at 0.
            bool champion = cup.IsActive && cup.CurrentRoundIndex + 1 >= TournamentState.Rounds.Length && winner == Team.Home;
            profile.RecordMatchCompleted(match.Settings, match.State, champion, out _, out _);
            // A win that advances starts the next round. Any other result starts a new cup, unless
            // the cup has just been won, in which case nothing starts.
            if (winner == Team.Home && cup.TryAdvanceRound(out var next)) Start(next);
            else if (!cup.CupWon) Start(cup.StartNewCup());
        }

        Start(cup.StartNewCup());
        // The first round is Casual, to 11, with four players.
        Assert.Equal(new MatchSettings(GameMode.Tournament, StageType.Beach, Difficulty.Casual, 11), match.Settings);
        Assert.Equal(4, match.Players.Count);
        Assert.Equal("CORAL BREEZE", match.Players.Single(p => p.Team == Team.Away && p.Slot == 0).Name);

        Finish(Team.Home);
        Assert.Equal((1, "SEMIFINAL", Difficulty.Pro), (cup.CurrentRoundIndex, cup.CurrentRound.RoundTitle, match.Settings.Difficulty));
        Assert.Equal("LAGOON ACES", match.Players.Single(p => p.Team == Team.Away && p.Slot == 0).Name);

        // A loss restarts the cup at round 0 and at Casual.
        Finish(Team.Away);
        Assert.Equal(0, cup.CurrentRoundIndex);
        Assert.Equal(Difficulty.Casual, match.Settings.Difficulty);
        Assert.False(cup.CupWon);

        Finish(Team.Home);
        Finish(Team.Home);
        Assert.Equal((2, Difficulty.Ace), (cup.CurrentRoundIndex, match.Settings.Difficulty));
        Assert.Equal(0, profile.CupsWon);
        Finish(Team.Home);
        Assert.True(cup.CupWon);
        Assert.Equal(1, profile.CupsWon);
        Assert.Contains("cup_champion", profile.UnlockedAchievements);
        // Five matches were played (win, loss, win, win, win), so four were won.
        Assert.Equal((5, 4), (profile.MatchesPlayed, profile.MatchesWon));
    }
}
