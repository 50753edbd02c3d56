using System.Numerics;
using GallaVio.Core;

namespace GallaVio.Simulation;

/// <summary>
/// Team-aware AI controlling computer players on either team.
/// It handles difficulty-based reaction delays, teammate lock communication,
/// net blocking logic, and automatic serve toss decisions.
/// </summary>
public sealed class AiController
{
    private readonly Random _rng = new();
    
    // Reaction timers & state tracking per Rally chain
    private int _observedRallyHits = -1;
    private readonly Dictionary<int, float> _reactionTimers = [];
    private readonly Dictionary<int, Vector2> _readOffset = [];
    private readonly Dictionary<int, Vector2> _cachedAimTarget = [];
    // A Casual bot's roll, once per touch, for the third-touch step-back and jump set
    private readonly Dictionary<int, bool> _conservativeSetRoll = [];

    // Serve state
    private float _serveDelayTimer;
    private bool _wantsJumpServe;
    private Vector2 _chosenServeTarget;
    private bool _servePrepared;

    // Persistent smoothed targets per player ID to prevent side-switching shudders in doubles
    private readonly Dictionary<int, Vector3> _smoothedMoveTarget = [];
    // Dynamic locked chaser per team to establish decisive lane ownership and prevent dual-chase collisions
    private readonly Dictionary<Team, int> _lockedChaserId = [];

    /// <summary>
    /// Resets serve preparation flag when moving to a new match serve.
    /// </summary>
    public void ResetServeDecision()
    {
        _servePrepared = false;
        _serveDelayTimer = 0.55f + (float)_rng.NextDouble() * 0.45f;
        // Sentinel: RallyHits from zero up always differs from it, so the first rally frame after
        // a reset refreshes the per-player state.
        _observedRallyHits = -1;
        _reactionTimers.Clear();
        _readOffset.Clear();
        _cachedAimTarget.Clear();
        _smoothedMoveTarget.Clear();
        _lockedChaserId.Clear();
    }

    /// <summary>
    /// Computes input commands for the AI controller. Handles reaction latencies,
    /// formation spots, net blocking and teammate communication overrides.
    /// </summary>
    public PlayerInput ComputeInput(
        Player player,
        IReadOnlyList<Player> allPlayers,
        Ball ball,
        MatchState state,
        MatchSettings settings,
        BallLandingPrediction landing,
        float dt)
    {
        var input = new PlayerInput();

        // Difficulty scaling factors
        float speedScale = settings.Difficulty switch
        {
            Difficulty.Casual => 0.72f,
            Difficulty.Pro => 0.85f,
            Difficulty.Ace => 0.95f,
            _ => 0.85f,
        };
        float errorRadius = settings.Difficulty switch
        {
            Difficulty.Casual => 0.85f,
            Difficulty.Pro => 0.42f,
            Difficulty.Ace => 0.18f,
            _ => 0.42f,
        };
        float reactionBase = settings.Difficulty switch
        {
            Difficulty.Casual => 0.38f,
            Difficulty.Pro => 0.24f,
            Difficulty.Ace => 0.13f,
            _ => 0.24f,
        };
        bool aceAggressiveness = settings.Difficulty == Difficulty.Ace;

        // 1. OBSERVE RALLY CHAIN CHANGES
        if (state.Phase == MatchPhase.Rally && state.RallyHits != _observedRallyHits)
        {
            _observedRallyHits = state.RallyHits;
            _lockedChaserId.Clear(); // Reset chasing ownership lock on new hit
            foreach (var p in allPlayers)
            {
                if (p.IsHuman) continue;

                // Dynamic reaction based on hit kind
                float kindPenalty = (state.LastHitKind is HitKind.Spike or HitKind.PerfectSpike) ? 0.1f : 0f;
                float teamPenalty = (p.Team == Team.Home) ? -0.05f : 0f;
                // Floor of 0.04 s. For example, an Ace Home bot gets 0.13 - 0.05 = 0.08 s, and
                // 0.18 s after a hard or perfect spike.
                _reactionTimers[p.Id] = MathF.Max(0.04f, reactionBase + kindPenalty + teamPenalty);

                // Sample a random target offset
                float offsetScale = state.LastHitKind == HitKind.PerfectSpike ? errorRadius * 1.45f : errorRadius * 0.65f;
                _readOffset[p.Id] = new Vector2(
                    ((float)_rng.NextDouble() * 2f - 1f) * offsetScale,
                    ((float)_rng.NextDouble() * 2f - 1f) * offsetScale
                );

                // Cache a stable attack target
                var rivals = new List<Player>(2);
                foreach (var op in allPlayers)
                {
                    if (op.Team != p.Team) rivals.Add(op);
                }
                _cachedAimTarget[p.Id] = ChooseAttackTarget(p.Team, rivals, errorRadius);
                _conservativeSetRoll[p.Id] = _rng.NextDouble() < 0.35;
            }
        }
        bool allowConservativeSets = settings.Difficulty != Difficulty.Casual || _conservativeSetRoll.GetValueOrDefault(player.Id);

        // Tick reaction timers
        if (_reactionTimers.TryGetValue(player.Id, out float remaining) && remaining > 0f)
        {
            // This only decrements for the player being computed, so each timer ticks once per
            // call for that player and stops at zero.
            _reactionTimers[player.Id] = MathF.Max(0f, remaining - dt);
        }

        // Special practice bot targeting (AI in Practice mode)
        if (settings.Mode == GameMode.Practice && player.Team == Team.Away)
        {
            return ComputePracticeBotInput(player, ball, state, landing);
        }

        // Serve phase decisions
        if (state.Phase is MatchPhase.ServeReady or MatchPhase.ServeTossed)
        {
            if (!IsCurrentServer(player, allPlayers, state))
            {
                var formationSpot = GetFormationSpot(player, allPlayers, state.ServingTeam == player.Team);
                MoveTowards(ref input, player.Position, formationSpot, 0.85f, sprint: false);
                return input;
            }

            return ComputeServeInput(player, allPlayers, ball, state, settings, dt);
        }

        // Rally phase decisions
        if (state.Phase != MatchPhase.Rally)
        {
            return input; // Point delays / matched end state
        }

        // Roster mapping of friendly & hostile players
        Player? friend = null;
        var opponents = new List<Player>(2);
        foreach (var other in allPlayers)
        {
            if (other.Id == player.Id) continue;
            if (other.Team == player.Team) friend = other;
            else opponents.Add(other);
        }

        // 2. COMMUNICATION & COVERAGE LOGIC
        bool incomingBallOnMySide = landing.Valid && landing.LandingSide == player.Team;
        bool ballIsOnMySide = incomingBallOnMySide || MathUtil.SideOfZ(ball.Position.Z) == player.Team;

        // Determine if I already touched the ball prior to a direction switch
        bool iAlreadyTouchedIt = state.LastTouchPlayerId == player.Id && 
                                 state.LastTouchTeam == player.Team && 
                                 state.TouchesOnSide > 0 &&
                                 state.LastHitKind is not (HitKind.Block or HitKind.DiveSave);

        // Partner overriding coordination
        bool partnerOverride = friend != null && iAlreadyTouchedIt;
        if (player.Team == Team.Home && friend != null && friend.IsHuman && state.PartnerCommandTimer > 0f)
        {
            if (state.ActivePartnerCommand == TeammateCallout.Mine)
            {
                partnerOverride = true;
            }
        }

        // Determine who is the primary chaser for this team
        bool amPrimaryChaser = false;
        Vector3 predictedImpact = landing.Valid ? landing.Point : ball.Position;
        // Height is dropped so distances compare on the floor plane only.
        predictedImpact.Y = 0f;

        if (ballIsOnMySide && !partnerOverride)
        {
            if (friend == null)
            {
                amPrimaryChaser = true; // I am alone on my side
            }
            else
            {
                // Partner touched the ball last on our side
                bool friendTouchedLast = state.LastTouchPlayerId == friend.Id && 
                                         state.LastTouchTeam == player.Team && 
                                         state.TouchesOnSide >= 1;

                // Human partner issued an explicit "YOU GO" command
                bool friendTellMeToGo = player.Team == Team.Home && 
                                        friend.IsHuman && 
                                        state.PartnerCommandTimer > 0f && 
                                        (state.ActivePartnerCommand == TeammateCallout.SetMe || state.ActivePartnerCommand == TeammateCallout.QuickSet) &&
                                        state.LastTouchTeam == Team.Home &&
                                        state.TouchesOnSide == 1;

                if (friendTouchedLast || friendTellMeToGo)
                {
                    amPrimaryChaser = true;
                }
                else
                {
                    // TRIGGER EARLIER: Determine if I am closer to intercept the incoming trajectory
                    if (friend.IsHuman)
                    {
                        // Protect human friend's way: ONLY intercept if I am clearly closer (beats friend by at least 0.95m)
                        float distMe = MathUtil.HorizontalDist(player.Position, predictedImpact);
                        float distFriend = MathUtil.HorizontalDist(friend.Position, predictedImpact);
                        // Hysteresis on the claim: a bot already holding the lock keeps it while
                        // 0.45 m closer than its human partner, but needs to be 0.95 m closer to
                        // take it. For example, 3.0 m against 3.6 m keeps an existing claim but
                        // does not start one. The lock is cleared on every new hit, so it never
                        // lasts past one touch.
                        float threshold = _lockedChaserId.TryGetValue(player.Team, out int currentLock) && currentLock == player.Id ? 0.45f : 0.95f;
                        amPrimaryChaser = (distMe + threshold) < distFriend;
                        if (amPrimaryChaser) _lockedChaserId[player.Team] = player.Id;
                        else _lockedChaserId[player.Team] = friend.Id;
                    }
                    else
                    {
                        // AI partner: Use robust distance comparison with a lock to prevent out-and-back shudders
                        if (!_lockedChaserId.TryGetValue(player.Team, out int lockedId))
                        {
                            float distMe = MathUtil.HorizontalDist(player.Position, predictedImpact);
                            float distFriend = MathUtil.HorizontalDist(friend.Position, predictedImpact);
                            // A near-tie within 0.1 m goes to slot 0, so two equally placed AI
                            // teammates never both claim or both yield.
                            lockedId = (distMe < distFriend - 0.1f || (MathF.Abs(distMe - distFriend) <= 0.1f && player.Slot == 0)) ? player.Id : friend.Id;
                            _lockedChaserId[player.Team] = lockedId;
                        }
                        amPrimaryChaser = (lockedId == player.Id);
                    }
                }
            }
        }

        // Calculate cached attack target aim for this player
        input.AimTargetXZ = _cachedAimTarget.TryGetValue(player.Id, out var cachedTarget) ? cachedTarget : ChooseAttackTarget(player.Team, opponents, errorRadius);
        input.HasExplicitAim = true;

        // 3. EXECUTE PRIMARY CHASE & PASS ACTIONS
        if (amPrimaryChaser)
        {

            // IGNORE opponent balls that will land well outside the court
            bool wildFloater = landing.Valid && !landing.InBounds && state.LastTouchTeam != player.Team &&
                               (MathF.Abs(landing.Point.X) > 5.35f ||
                               MathF.Abs(landing.Point.Z) > 9.85f);
            
            if (wildFloater)
            {
                Vector3 defensiveSpot = GetFormationSpot(player, allPlayers, isServingTeam: false);
                MoveTowardsSmooth(player.Id, ref input, player.Position, defensiveSpot, 0.7f, false, dt);
                return input;
            }

            // The touch count restarts at 1 when the ball comes from the other team. Otherwise it
            // continues the count on our side.
            int incomingHitNumber = state.LastTouchTeam == player.Team ? state.TouchesOnSide + 1 : 1;
            // The first touch of a serve rally is a reception, never a set, even though its hit
            // number is 1.
            bool isServeReception = state.IsServeRally && state.RallyHits == 1 && state.LastTouchTeam != player.Team;
            bool intendsSet = !isServeReception && incomingHitNumber == 2;
            
            // Expect a third touch close to the net
            bool closeToNet = MathF.Abs(predictedImpact.Z) < 4.2f;
            // Only a third touch landing within 4.2 m of the net triggers the step-back and
            // jump-set logic. Casual bots get it 35% of the time.
            bool anticipatingThirdTouch = allowConservativeSets && !isServeReception && closeToNet && incomingHitNumber == 3;

            // Clamp the chase spot to our own side of the court
            Vector3 chaseTarget = predictedImpact;

            // Bots misread the incoming ball by a sampled offset
            if (_readOffset.TryGetValue(player.Id, out var readOff) && state.LastTouchTeam != player.Team)
            {
                chaseTarget.X += readOff.X;
                chaseTarget.Z += readOff.Y;
            }

            if (anticipatingThirdTouch)
            {
                // Step back from the net to make room for the third touch
                chaseTarget.Z += player.SideSign * 0.42f;
            }

            float minNetDistance = 0.74f;
            float maxNetDistance = 10.5f;
            // Keeps the chase spot on our own half, between 0.74 m and 10.5 m from the net, so a
            // bot never crosses the centre line chasing an overpass.
            chaseTarget.Z = Team.Home == player.Team
                ? MathUtil.Clamp(chaseTarget.Z, minNetDistance, maxNetDistance)
                : MathUtil.Clamp(chaseTarget.Z, -maxNetDistance, -minNetDistance);

            // Bots wait out their reaction delay after an opponent's touch
            bool forceWaitingReaction = state.LastTouchTeam != player.Team && _reactionTimers.TryGetValue(player.Id, out float remWait) && remWait > 0f;
            
            float horizDist = MathUtil.HorizontalDist(player.Position, chaseTarget);
            // Sprinting needs the spot more than 2.4 m away and impact within 1.25 s. While the
            // reaction delay runs, the bot neither moves nor sprints.
            bool shouldSprintChase = !forceWaitingReaction && horizDist > 2.4f && landing.TimeToImpact < 1.25f;

            if (!forceWaitingReaction)
            {
                MoveTowardsSmooth(player.Id, ref input, player.Position, chaseTarget, speedScale, shouldSprintChase, dt);
            }

            // ACE DIVE INTELLIGENCE
            float ballDist = MathUtil.HorizontalDist(player.Position, ball.Position);
            // An Ace dive fires when the ball is 1.75 to 4.4 m away horizontally, 0.08 to 0.42 s
            // from landing and below 2.2 m. Returning here skips the normal hit logic for this
            // frame.
            if (aceAggressiveness && player.IsGrounded && horizDist > 1.75f && horizDist < 4.4f)
            {
                float tti = landing.TimeToImpact;
                if (tti > 0.08f && tti < 0.42f && ball.Position.Y < 2.2f)
                {
                    input.DivePressed = true;
                    input.HitPressed = true;
                    return input;
                }
            }

            // JUMP SET JUDGMENT
            if (anticipatingThirdTouch && player.IsGrounded && horizDist < 1.35f)
            {
                float h = ball.Position.Y;
                if (h > 2.35f && h < 5.0f && ball.Velocity.Y < 3.0f && landing.TimeToImpact < 0.78f)
                {
                    input.JumpPressed = true;
                }
            }

            if (!player.IsGrounded)
            {
                // The contact point is taken 1.45 m above the player's position. An airborne
                // player swings once the ball is within 1.74 m of it and above 1.6 m.
                if (Vector3.Distance(player.Position + new Vector3(0f, 1.45f, 0f), ball.Position) < 1.74f && ball.Position.Y > 1.6f)
                {
                    input.HitPressed = true;
                }
            }
            else if (ballDist < GameConfig.GroundHitRadius + 0.08f && ball.Position.Y <= 2.7f && ball.Velocity.Y < 3.5f)
            {
                if (intendsSet)
                {
                    input.SetPressed = true;
                    // Callouts fire only when the previous line has expired, so the text is not
                    // restarted every frame.
                    if (player.CalloutTimer <= 0f) player.Say("SET!", 0.7f);
                }
                else
                {
                    input.HitPressed = true;
                    if (incomingHitNumber == 1 && friend != null && player.CalloutTimer <= 0f)
                    {
                        player.Say("MINE!", 0.65f);
                    }
                }
            }
        }
        else
        {
            // 4. EXECUTE SUPPORT & NET BLOCKING ACTIONS
            bool blockCommand = player.Team == Team.Home && state.PartnerCommandTimer > 0f && 
                                state.ActivePartnerCommand == TeammateCallout.CoverNet;

            bool autoBlockContextual = !ballIsOnMySide &&
                                       MathF.Abs(ball.Position.Z) < 3.2f &&
                                       ball.Position.Y > 2.4f &&
                                       IsAnyOpponentAirborneNearNet(opponents);

            // Auto-blocking is limited to slot 0 outside Casual, so only one AI player leaves to
            // block and the other keeps covering.
            if (blockCommand || (autoBlockContextual && settings.Difficulty != Difficulty.Casual && player.Slot == 0))
            {
                // Snap to the net in the lane of the ball
                float ballNearOpponentLaneX = MathUtil.Clamp(ball.Position.X, -3.6f, 3.6f);
                // The block spot sits 0.92 m from the net on our side, with X clamped to ±3.6 m to
                // stay inside the court lane.
                var target = new Vector3(ballNearOpponentLaneX, 0f, player.SideSign * 0.92f);
                MoveTowardsSmooth(player.Id, ref input, player.Position, target, speedScale, true, dt, true);
                    
                // Meet the ball at the highest valid contact height
                if (player.IsGrounded && MathUtil.HorizontalDist(player.Position, target) < 0.85f &&
                    ball.Position.Y > 2.35f && MathF.Abs(ball.Position.Z) < 2.0f)
                {
                    input.JumpPressed = true;
                }
                if (!player.IsGrounded && MathF.Abs(ball.Position.Z) < GameConfig.BlockNetDistance)
                {
                    input.HitPressed = true;
                }
            }
            else if (ballIsOnMySide && friend != null)
            {
                // Line up 1.75m beside the chaser at a fixed depth
                float xDelta = player.Slot == 0 ? -1.75f * player.SideSign : 1.75f * player.SideSign;
                // The support player stands 1.75 m on the side opposite the chaser. When the
                // chaser is within 0.65 m of centre, it falls back to a slot-based side.
                float chaserX = MathF.Abs(friend.Position.X) > 0.65f ? -MathF.Sign(friend.Position.X) * 1.75f : xDelta;
                float depthZ = player.SideSign * 2.15f;

                MoveTowardsSmooth(player.Id, ref input, player.Position, new Vector3(chaserX, 0f, depthZ), speedScale * 0.9f, false, dt, forceStrafe: true);
            }
            else
            {
                // Return to neutral formation center ready for pass
                var defensiveSpot = GetFormationSpot(player, allPlayers, isServingTeam: false);
                MoveTowardsSmooth(player.Id, ref input, player.Position, defensiveSpot, speedScale * 0.8f, false, dt);
            }
        }

        return input;
    }

    /// <summary>
    /// Computes practice bot input (AI plays on the away side when practicing).
    /// </summary>
    private PlayerInput ComputePracticeBotInput(Player player, Ball ball, MatchState state, BallLandingPrediction landing)
    {
        var input = new PlayerInput();
        
        // Practice bots always aim at +Z 4.6, random X in ±2.2, into the Home half.
        input.AimTargetXZ = new Vector2((float)(_rng.NextDouble() * 4.4 - 2.2), 4.6f);
        input.HasExplicitAim = true;

        bool ballComing = state.Phase == MatchPhase.Rally &&
                          (landing.LandingSide == Team.Away || ball.Position.Z < 0f);
        if (ballComing)
        {
            var chaseTarget = landing.Valid ? landing.Point : ball.Position;
            chaseTarget.Y = 0f;
            // Practice chase stays between 0.7 m and 9 m on the Away (-Z) side.
            chaseTarget.Z = MathUtil.Clamp(chaseTarget.Z, -GameConfig.CourtHalfLength, -0.7f);
            MoveTowards(ref input, player.Position, chaseTarget, 0.96f, true);

            if (MathUtil.HorizontalDist(player.Position, ball.Position) < GameConfig.GroundHitRadius &&
                ball.Position.Y < GameConfig.GroundHitMaxY && ball.Velocity.Y < 2.5f)
            {
                input.HitPressed = true;
            }
        }
        else
        {
            MoveTowards(ref input, player.Position, new Vector3(0f, 0f, -5f), 0.7f, false);
        }

        return input;
    }

    /// <summary>
    /// Computes calculated serve behavior: jump-serve decision, serve target, toss timing, and toss swing.
    /// </summary>
    private PlayerInput ComputeServeInput(
        Player player,
        IReadOnlyList<Player> allPlayers,
        Ball ball,
        MatchState state,
        MatchSettings settings,
        float dt)
    {
        var input = new PlayerInput();

        // Initial serve behavior preparation
        if (!_servePrepared)
        {
            _servePrepared = true;
            // This value replaces the one set at reset. The toss comes 0.65 to 1.1 s after the
            // server starts preparing.
            _serveDelayTimer = 0.65f + (float)_rng.NextDouble() * 0.45f;
            
            _wantsJumpServe = settings.Difficulty == Difficulty.Ace ||
                              (settings.Difficulty == Difficulty.Pro && _rng.NextDouble() < 0.45);

            // Target orientation: always serve to the opposite side
            // Home team is on +Z, serves to -Z side. Away team is on -Z, serves to +Z side.
            float oppositeSideSign = -player.SideSign;
            float targetX = ((float)_rng.NextDouble() * 2f - 1f) * 3.6f;
            // Depth is 4 to 8 m into the opponent's half, with X within ±3.6 m.
            float targetZ = oppositeSideSign * (4.0f + (float)_rng.NextDouble() * 4.0f);
            _chosenServeTarget = new Vector2(targetX, targetZ);
        }

        input.AimTargetXZ = _chosenServeTarget;
        input.HasExplicitAim = true;

        if (state.Phase == MatchPhase.ServeReady)
        {
            _serveDelayTimer -= dt;
            if (_serveDelayTimer <= 0f)
            {
                input.HitPressed = true;
            }
        }
        else if (state.Phase == MatchPhase.ServeTossed)
        {
            // If jump-serving, jump when ball reaches high enough parabolic ascent window
            if (_wantsJumpServe && player.IsGrounded && ball.Position.Y > 2.5f && ball.Velocity.Y < 1.8f)
            {
                input.JumpPressed = true;
            }

            // STICK-SERVE OR JUMP-CONTACT POINT:
            // Standing: swing as the ball falls through the 1.55m - 2.55m height window
            // Jumping: swing in mid-air as ball rolls up to apex or slightly falls (2.0m - 3.4m height window)
            bool shouldSwing = !_wantsJumpServe
                ? (ball.Position.Y is > 1.55f and < 2.55f && ball.Velocity.Y < 0.2f)
                : (!player.IsGrounded && ball.Position.Y is > 2.0f and < 3.4f && ball.Velocity.Y < 1.2f);

            if (shouldSwing)
            {
                input.HitPressed = true;
                // Clearing the flag makes the next serve re-roll its jump choice, target and
                // delay.
                _servePrepared = false; // Reset decisions for next serve
            }
        }

        return input;
    }

    /// <summary>Checks if player is scheduled to serve under current indices.</summary>
    private static bool IsCurrentServer(Player player, IReadOnlyList<Player> allPlayers, MatchState state)
    {
        if (player.Team != state.ServingTeam) return false;
        int serverIndex = player.Team == Team.Home ? state.HomeServerIndex : state.AwayServerIndex;
        
        int teamSize = 0;
        foreach (var p in allPlayers)
        {
            if (p.Team == player.Team) teamSize++;
        }
        if (teamSize <= 1) return true;

        // Rotation by modulo. With two players, server index 3 picks slot 1.
        return player.Slot == (serverIndex % teamSize);
    }

    /// <summary>Verifies if an opponent player is near the net and airborne jumping for a net block attack.</summary>
    private static bool IsAnyOpponentAirborneNearNet(List<Player> opponents)
    {
        foreach (var opp in opponents)
        {
            if (!opp.IsGrounded && MathF.Abs(opp.Position.Z) < 3.0f)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Formation spot per slot. Slot 0 stands closer to the net than slot 1; the serving team stands shallower.</summary>
    private static Vector3 GetFormationSpot(
        Player player,
        IReadOnlyList<Player> allPlayers,
        bool isServingTeam)
    {
        int teamSize = 0;
        foreach (var p in allPlayers)
        {
            if (p.Team == player.Team) teamSize++;
        }

        float s = player.SideSign;
        if (teamSize <= 1)
        {
            // Solo player: defend center field deep positioning
            return new Vector3(0f, 0f, s * 4.7f);
        }

        // Slots mirror with SideSign, so slot 0 is on the same court side for either team as seen
        // from its own baseline.
        float x = player.Slot == 0 ? -2f * s : 2f * s;
        float z = isServingTeam
            ? s * (player.Slot == 0 ? 3.2f : 5.4f)
            : s * (player.Slot == 0 ? 4.4f : 5.6f);
        return new Vector3(x, 0f, z);
    }

    /// <summary>Searches for an open attacking spot away from opponent positions.</summary>
    private Vector2 ChooseAttackTarget(Team attackerTeam, List<Player> opponents, float errorRadius)
    {
        float oppZ = attackerTeam == Team.Home ? -1f : 1f;
        var best = new Vector2(0f, oppZ * 5.2f);
        float bestScore = -1f;

        // Grid candidate search
        for (int i = 0; i < 9; i++)
        {
            // This is a 3x3 grid. Columns are at -2.8, 0 and 2.8 m, each ±0.55 m, and rows are
            // 2.6, 5.0 and 7.4 m deep, each ±0.45 m.
            float px = ((i % 3) - 1) * 2.8f + ((float)_rng.NextDouble() - 0.5f) * 1.1f;
            float pz = oppZ * (2.6f + (i / 3) * 2.4f + ((float)_rng.NextDouble() - 0.5f) * 0.9f);

            px = MathUtil.Clamp(px, -3.8f, 3.8f);
            pz = MathUtil.Clamp(pz, -8.3f, 8.3f);
            
            float minDistOpp = 99f;
            foreach (var opp in opponents)
            {
                float d = Vector2.Distance(new Vector2(opp.Position.X, opp.Position.Z), new Vector2(px, pz));
                if (d < minDistOpp) minDistOpp = d;
            }

            float noise = (float)_rng.NextDouble() * 1.4f;
            // The open-space score is the distance to the nearest opponent plus up to 1.4 m of
            // noise, so the pick varies between equally open spots. With no opponents, every spot
            // scores 99 or more.
            float score = minDistOpp + noise;
            if (score > bestScore)
            {
                bestScore = score;
                best = new Vector2(px, pz);
            }
        }

        // Add aiming error margin sampling
        best.X += ((float)_rng.NextDouble() * 2f - 1f) * errorRadius;
        best.Y += ((float)_rng.NextDouble() * 2f - 1f) * errorRadius;

        return best;
    }

    /// <summary>Applies smooth termination blending to target coordinates to prevent side shudders under deep pursuing.</summary>
    private void MoveTowardsSmooth(int playerId, ref PlayerInput input, Vector3 from, Vector3 rawTarget, float speedScale, bool sprint, float dt, bool forceStrafe = false)
    {
        Vector3 smoothed;
        // On first use the raw target is taken directly, so there is no glide from the origin.
        if (!_smoothedMoveTarget.TryGetValue(playerId, out smoothed))
        {
            smoothed = rawTarget;
        }
        else
        {
            // Snappy but fluid damped pursuit of coordinates
            smoothed = MathUtil.Damp(smoothed, rawTarget, 14f, dt);
        }

        _smoothedMoveTarget[playerId] = smoothed;
        MoveTowards(ref input, from, smoothed, speedScale, sprint, forceStrafe);
    }

    /// <summary>Computes directional movement axes from player coordinates to target coordinates.</summary>
    private static void MoveTowards(ref PlayerInput input, Vector3 from, Vector3 to, float speedScale, bool sprint, bool forceStrafe = false)
    {
        Vector2 delta = new Vector2(to.X - from.X, to.Z - from.Z);
        float dist = delta.Length();

        const float snapDeadband = 0.14f;
        const float slowingDistance = 1.15f;
        const float strafeDistance = 0.95f;

        if (dist < snapDeadband)
        {
            input.MoveXZ = Vector2.Zero;
            input.Sprint = false;
            input.Strafe = true;
            return;
        }

        float remaining = dist - snapDeadband;
        // Speed ramps linearly from zero at the 0.14 m deadband to full at 1.15 m. For example,
        // 0.645 m gives 0.505 / 1.01 = 0.5 of speedScale.
        float speedRatio = MathUtil.Clamp(remaining / (slowingDistance - snapDeadband), 0f, 1f);
        float commandMag = speedRatio * speedScale;

        input.MoveXZ = (delta / dist) * commandMag;
        // Sprint is dropped within 1.5 m even when requested, to avoid overshooting.
        input.Sprint = sprint && dist > 1.5f;
        input.Strafe = forceStrafe || dist < strafeDistance;
    }
}
