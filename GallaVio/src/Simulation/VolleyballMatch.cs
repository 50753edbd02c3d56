/*
 * Runs one volleyball match: it builds the roster, advances the simulation each frame and decides
 * points. Local play calls Step, which puts the one human input into slot 0 and runs the same
 * StepOnlineHost used by an online host. An online client instead calls ApplyOnlineSnapshot with
 * host data, then StepOnlineClientVisuals to move things between snapshots. State, Ball, Players
 * and the event list are shared by all these paths, and events pile up until ClearEvents is
 * called. The phase moves from ServeReady to ServeTossed to Rally to PointScored, then to the next
 * serve or to MatchFinished.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using GallaVio.Core;

namespace GallaVio.Simulation
{
    public sealed class VolleyballMatch
    {
        // The popup of a ball clipping the top tape; a client reads the clip back from it.
        private const string NetCordPopup = "NET CORD!";

        public MatchSettings Settings { get; private set; }
        public MatchState State { get; } = new MatchState();

        public Ball Ball { get; } = new Ball();
        public WindEngine Wind { get; } = new WindEngine();
        public NetClothSim NetCloth { get; } = new NetClothSim();

        public List<Player> Players { get; } = new List<Player>();
        /// <summary>
        /// Recomputed on every host step and client visual step. While the ball is not live it
        /// holds a prediction at the ball's current position, tagged with the serving team.
        /// </summary>
        public BallLandingPrediction CurrentLanding { get; private set; }
        public bool AttractMode { get; private set; }
        public bool IsOnlineMatch { get; private set; }
        public int LocalPlayerId { get; private set; }
        /// <summary>
        /// Set from a shot's HitStop in ApplyShotResult. While it is positive, StepOnlineHost only
        /// ticks UI timers and handles callouts, then returns, so the players, the ball and scoring
        /// stay frozen.
        /// </summary>
        public float HitStopTimer { get; private set; }

        /// <summary>
        /// This class only ever raises it, to the larger of its current value and a shot's shake.
        /// The setter is public so a consumer can lower it again.
        /// </summary>
        public float ScreenShakeRequest { get; set; }

        private readonly AiController _ai = new AiController();
        /// <summary>
        /// Filled only through EmitEvent and emptied only by ClearEvents, so events from several
        /// steps pile up until a consumer clears them.
        /// </summary>
        private readonly List<MatchEvent> _events = new List<MatchEvent>();
        private readonly Random _rng = new Random();

        public IReadOnlyList<MatchEvent> Events => _events;

        /// <summary>
        /// Looks up LocalPlayerId first. Player ids start at 0 and LocalPlayerId defaults to 0, so
        /// this returns player 0 whenever one exists, even when that player is not human (for
        /// example KAI in attract mode). The IsHuman fallback and a null result happen only when no
        /// player has that id.
        /// </summary>
        public Player HumanPlayer => Players.Find(p => p.Id == LocalPlayerId) ?? Players.Find(p => p.IsHuman);

        public VolleyballMatch()
        {
            // Starts an attract-mode match with default settings, so a new instance already has a
            // roster, a state and a placed ball.
            Settings = MatchSettings.Default;
            StartNewMatch(Settings, true);
        }

        public void ClearEvents()
        {
            _events.Clear();
        }

        /// <summary>
        /// Player ids always equal list positions. Home players use lobby slots 0 and 1 and away
        /// players use 2 and 3, matching the layout of the online roster, so a 1v1 opponent sits in
        /// slot 2. Any mode other than attract, Duel1v1, Team2v2 and Tournament (such as Practice)
        /// gets the human against one BOT.
        /// </summary>
        public void StartNewMatch(MatchSettings settings, bool attractMode = false, PlayerProfile profile = null, string customOpponentName = null)
        {
            Settings = settings;
            AttractMode = attractMode;
            IsOnlineMatch = false;
            LocalPlayerId = 0;
            Players.Clear();

            AeroSkinId humanSkin = profile?.EquippedSkin ?? AeroSkinId.SkyAqua;
            AeroHatId humanHat = profile?.EquippedHat ?? AeroHatId.LeafSprout;
            // With no profile the human is named "YOU"; a profile name goes through the same
            // sanitizer used for online names.
            string humanName = profile != null ? Networking.NetProtocol.SanitizeName(profile.Username) : "YOU";
            // Keeps the AI partner from wearing the human's skin: a human in EmeraldMint gets a
            // SkyAqua partner, and anyone else gets an EmeraldMint partner.
            AeroSkinId partnerSkin = humanSkin == AeroSkinId.EmeraldMint ? AeroSkinId.SkyAqua : AeroSkinId.EmeraldMint;

            if (attractMode)
            {
                Players.Add(new Player(0, "KAI", Team.Home, 0, false) { SkinId = AeroSkinId.SkyAqua, HatId = AeroHatId.LeafSprout, LobbySlotIndex = 0 });
                Players.Add(new Player(1, "SORA", Team.Home, 1, false) { SkinId = AeroSkinId.EmeraldMint, HatId = AeroHatId.BubbleHalo, LobbySlotIndex = 1 });
                Players.Add(new Player(2, "REN", Team.Away, 0, false) { SkinId = AeroSkinId.SunsetCoral, HatId = AeroHatId.AeroVisor, LobbySlotIndex = 2 });
                Players.Add(new Player(3, "HINA", Team.Away, 1, false) { SkinId = AeroSkinId.CyberViolet, HatId = AeroHatId.TwinAntennae, LobbySlotIndex = 3 });
            }
            else if (settings.Mode == GameMode.Duel1v1)
            {
                Players.Add(new Player(0, humanName, Team.Home, 0, true) { SkinId = humanSkin, HatId = humanHat, LobbySlotIndex = 0 });
                Players.Add(new Player(1, customOpponentName ?? "CPU", Team.Away, 0, false) { SkinId = AeroSkinId.SunsetCoral, HatId = AeroHatId.AeroVisor, LobbySlotIndex = 2 });
            }
            else if (settings.Mode == GameMode.Team2v2 || settings.Mode == GameMode.Tournament)
            {
                // Ace difficulty changes only the opponents' and the AI partner's skins and the
                // first opponent's hat; nothing here changes how they play.
                AeroSkinId oppSkin = settings.Difficulty == Difficulty.Ace ? AeroSkinId.CobaltLagoon : AeroSkinId.BubblegumPink;
                AeroSkinId partSkin = settings.Difficulty == Difficulty.Ace ? AeroSkinId.SunsetCoral : AeroSkinId.CyberViolet;
                AeroHatId oppHat = settings.Difficulty == Difficulty.Ace ? AeroHatId.AeroVisor : AeroHatId.WaterDroplet;
                
                Players.Add(new Player(0, humanName, Team.Home, 0, true) { SkinId = humanSkin, HatId = humanHat, LobbySlotIndex = 0 });
                Players.Add(new Player(1, "PARTNER", Team.Home, 1, false) { SkinId = partnerSkin, HatId = AeroHatId.WaterDroplet, LobbySlotIndex = 1 });
                Players.Add(new Player(2, customOpponentName ?? "ACE-1", Team.Away, 0, false) { SkinId = oppSkin, HatId = oppHat, LobbySlotIndex = 2 });
                Players.Add(new Player(3, "ACE-2", Team.Away, 1, false) { SkinId = partSkin, HatId = AeroHatId.TwinAntennae, LobbySlotIndex = 3 });
            }
            else
            {
                Players.Add(new Player(0, humanName, Team.Home, 0, true) { SkinId = humanSkin, HatId = humanHat, LobbySlotIndex = 0 });
                Players.Add(new Player(1, "BOT", Team.Away, 0, false) { SkinId = AeroSkinId.CobaltLagoon, HatId = AeroHatId.WaterDroplet, LobbySlotIndex = 2 });
            }

            // Home serves first. SetupNextServe must run after the roster is built and State is
            // reset, because it reads ServingTeam and the server indexes to place every player and
            // the ball.
            State.Reset(Team.Home);
            Wind.ResetForStage(settings.Stage);
            NetCloth.Reset();
            SetupNextServe();

            if (!attractMode)
            {
                // Practice shows "PRACTICE COURT". Tournament shows "VS " plus the opponent name
                // when one is given, or "BEACH CUP!" otherwise. Every other mode shows "MATCH
                // START!".
                string headline = settings.Mode == GameMode.Practice ? "PRACTICE COURT" :
                                  (settings.Mode == GameMode.Tournament ? (customOpponentName != null ? "VS " + customOpponentName : "BEACH CUP!") : "MATCH START!");
                string sub = settings.Mode == GameMode.Practice ? "R: Toss Set   |   T: Receive Drill" : $"First to {settings.PointsToWin} pts (Win by 2)";
                State.ShowCallout(headline, sub, Team.Home, 2.0f);
                EmitEvent(SoundEvent.Whistle, Vector3.Zero, 0.75f);
            }
        }

        /// <summary>Creates an online match from the host's lobby slot roster (length 4 in both modes; 1v1 uses slots 0 and 2).</summary>
        public void StartOnlineMatch(MatchSettings settings, ReadOnlySpan<Networking.LobbySlotInfo> slots, int localPeerId)
        {
            Settings = settings;
            AttractMode = false;
            IsOnlineMatch = true;
            LocalPlayerId = 0;
            Players.Clear();

            // 1v1 uses only lobby slots 0 and 2. Player ids come from the running count, not the
            // slot, so in 1v1 slot 2 becomes player id 1 and the ids stay contiguous from 0.
            int[] activeSlots = settings.Mode == GameMode.Duel1v1 ? new[] { 0, 2 } : new[] { 0, 1, 2, 3 };
            int created = 0;
            foreach (int slotIdx in activeSlots)
            {
                // The span must have at least four entries; in 2v2 slot 3 is read, and a shorter
                // span throws.
                ref readonly var info = ref slots[slotIdx];
                Team team = slotIdx < 2 ? Team.Home : Team.Away;
                // In 2v2 the odd slots (1 and 3) become team slot 1. In 1v1 both players are team
                // slot 0.
                int teamSlot = settings.Mode == GameMode.Duel1v1 ? 0 : (slotIdx % 2);
                string name = info.IsHumanOccupied ? Networking.NetProtocol.SanitizeName(info.Username) : $"BOT-{slotIdx + 1}";
                var player = new Player(created, name, team, teamSlot, info.IsHumanOccupied) { SkinId = info.SkinId, HatId = info.HatId, LobbySlotIndex = slotIdx };
                // If no occupied slot matches localPeerId, LocalPlayerId stays 0, so HumanPlayer
                // resolves to the first created player.
                if (info.IsHumanOccupied && info.PeerId == localPeerId)
                    LocalPlayerId = created;
                Players.Add(player);
                created++;
            }

            State.Reset(Team.Home);
            Wind.ResetForStage(settings.Stage);
            NetCloth.Reset();
            SetupNextServe();
            State.ShowCallout("ONLINE MATCH!", $"First to {settings.PointsToWin} pts (Win by 2)", Team.Home, 2.0f);
            EmitEvent(SoundEvent.Whistle, Vector3.Zero, 0.75f);
        }

        /// <summary>
        /// Plays a home teammate's set straight to the human: TouchesOnSide is 1, so the human's
        /// hit counts as the second touch. LastTouchPlayerId -1 matches no player, so the
        /// double-touch check cannot reject the hit. ServeCrossedNet is true, so an own-side
        /// landing scores "POINT!" rather than "NET FAULT!".
        /// </summary>
        public void TriggerPracticeSet()
        {
            var human = HumanPlayer;
            if (human == null) return;
            State.Phase = MatchPhase.Rally;
            State.LastTouchTeam = Team.Home;
            State.LastTouchPlayerId = -1;
            State.TouchesOnSide = 1;
            State.IsServeRally = false;
            State.ServeCrossedNet = true;

            // The contact point follows the human's lateral position at 40%, clamped to ±2.5; for
            // example human X 5.0 gives contact X 2.0. The target sits 1.85 from the net at height
            // 2.8, over the human's X clamped to ±3.2, and the arc is solved for a 4.9 apex.
            Vector3 contact = new Vector3(MathUtil.Clamp(human.Position.X * 0.4f, -2.5f, 2.5f), 1.5f, 4.2f);
            Vector3 target = new Vector3(MathUtil.Clamp(human.Position.X, -3.2f, 3.2f), 2.8f, 1.85f);
            Ball.Reset(contact);
            Vector3 sp = MathUtil.SolveBallisticByApex(contact, target, 4.9f, GameConfig.BallGravity, GameConfig.BallAirDrag);
            Ball.Launch(sp, new Vector3(3.0f, 0f, 0f), 0.25f);
            EmitEvent(SoundEvent.Set, contact, 0.8f, "SPIKE SET!");
        }

        public void TriggerPracticeReceive()
        {
            if (HumanPlayer == null) return;
            State.Phase = MatchPhase.Rally;
            State.LastTouchTeam = Team.Away;
            State.LastTouchPlayerId = -1;
            State.TouchesOnSide = 0;
            State.IsServeRally = true;
            State.ServeCrossedNet = false;

            // Launches from a random X within ±2.5 deep on the away side (Z -8.5). It lands at
            // floor height on the home side at a random X within ±3.0 and Z from 5.2 to 7.7, with
            // a 1.35 s flight and a height argument 0.65 above the net top.
            Vector3 from = new Vector3(((float)_rng.NextDouble() * 2f - 1f) * 2.5f, 2.5f, -8.5f);
            Vector3 to = new Vector3(((float)_rng.NextDouble() * 2f - 1f) * 3.0f, GameConfig.BallRadius, 5.2f + (float)_rng.NextDouble() * 2.5f);
            Ball.Reset(from);
            Vector3 sp = MathUtil.SolveBallisticByTime(from, to, 1.35f, GameConfig.NetTopY + 0.65f, GameConfig.BallGravity, GameConfig.BallAirDrag);
            Ball.Launch(sp, new Vector3(-8.0f, 0f, 0f), 0.5f);
            EmitEvent(SoundEvent.Spike, from, 0.8f, "INCOMING!");
        }

        /// <summary>
        /// The server index only counts up, at each side-out, and wraps by modulo team size; for
        /// example HomeServerIndex 3 with two home players picks the second home player. If the
        /// serving team has no players it falls back to Players[0], which throws on an empty
        /// roster.
        /// </summary>
        public Player GetCurrentServer()
        {
            Team team = State.ServingTeam;
            int idx = team == Team.Home ? State.HomeServerIndex : State.AwayServerIndex;
            var teamPlayers = Players.FindAll(p => p.Team == team);
            if (teamPlayers.Count == 0) return Players[0];
            return teamPlayers[idx % teamPlayers.Count];
        }

        public void Step(float dt, in PlayerInput humanInput)
        {
            // Slot 0 snapshot; avoids allocating a strip of PlayerInput per local frame.
            Span<PlayerInput> single = stackalloc PlayerInput[4];
            // Every local human made by StartNewMatch has lobby slot 0. The other entries are only
            // read for human players, so a local match never uses them.
            single[0] = humanInput;
            StepOnlineHost(dt, single);
        }

        /// <summary>Inputs are indexed by lobby slot; players that are not human are driven by the AI.</summary>
        public void StepOnlineHost(float dt, ReadOnlySpan<PlayerInput> slotInputs)
        {
            // These UI timers run before the hit-stop return, so banners and speed readouts keep
            // counting down during a freeze.
            if (State.CalloutTimer > 0) State.CalloutTimer = MathF.Max(0, State.CalloutTimer - dt);
            if (State.ShotSpeedDisplayTimer > 0) State.ShotSpeedDisplayTimer = MathF.Max(0, State.ShotSpeedDisplayTimer - dt);

            // A partner command lasts 3.5 s after its last callout, then resets to None.
            if (State.PartnerCommandTimer > 0)
            {
                State.PartnerCommandTimer = MathF.Max(0, State.PartnerCommandTimer - dt);
                if (State.PartnerCommandTimer <= 0)
                    State.ActivePartnerCommand = TeammateCallout.None;
            }

            // Callouts are handled before the hit-stop check, so a callout pressed during a freeze
            // still registers. The caller's X is stored as the lane where a set is requested.
            foreach (var p in Players)
            {
                if (p.IsHuman)
                {
                    // The clamp keeps the index within 0..3, so slotInputs must hold at least four
                    // inputs.
                    PlayerInput input = slotInputs[Math.Clamp(p.LobbySlotIndex, 0, 3)];
                    if (input.CalloutPressed != TeammateCallout.None)
                    {
                        State.ActivePartnerCommand = input.CalloutPressed;
                        State.PartnerCommandTimer = 3.5f;
                        State.RequestedSetLaneX = p.Position.X;

                        string speechText = input.CalloutPressed switch
                        {
                            TeammateCallout.Mine => "MINE!",
                            TeammateCallout.SetMe => "SET ME!",
                            TeammateCallout.QuickSet => "QUICK SET!",
                            TeammateCallout.CoverNet => "COVER NET!",
                            _ => "HEY!"
                        };
                        p.Say(speechText, 1.15f);

                        var partner = FindTeammate(p);
                        // Only an AI teammate replies; in 1v1 FindTeammate returns null and there
                        // is no reply.
                        if (partner != null && !partner.IsHuman)
                        {
                            string replyText = input.CalloutPressed switch
                            {
                                TeammateCallout.Mine => "YOURS!",
                                TeammateCallout.SetMe => "ON IT!",
                                TeammateCallout.QuickSet => "FAST SET!",
                                TeammateCallout.CoverNet => "BLOCKING!",
                                _ => "OK!"
                            };
                            partner.Say(replyText, 0.95f);
                        }
                    }
                }
            }

            // A frame spent in hit stop is used up entirely by the timer, so no player, ball or
            // scoring update happens in it.
            if (HitStopTimer > 0)
            {
                HitStopTimer = MathF.Max(0, HitStopTimer - dt);
                return;
            }

            // The PointScored branch below waits on this timer to reach the celebration length
            // before moving on.
            State.PhaseTimer += dt;
            Wind.Step(dt, Settings.Stage);
            // Computed before the players act, so the AI reads a landing prediction based on where
            // the ball was at the start of this frame.
            CurrentLanding = Ball.IsLive
                ? MathUtil.PredictLanding(Ball.Position, Ball.Velocity, Ball.AngularVelocity, Wind.CurrentWind, GameConfig.BallRadius, GameConfig.BallGravity, GameConfig.BallAirDrag)
                : new BallLandingPrediction(false, Ball.Position, 0.0f, true, State.ServingTeam);

            // The server is fetched once per frame. A point awarded inside the loop can change
            // ServingTeam, but the phase is then PointScored, so the serve branches no longer use
            // this value.
            var server = GetCurrentServer();
            bool playPhaseActive = State.Phase == MatchPhase.ServeReady || State.Phase == MatchPhase.ServeTossed || State.Phase == MatchPhase.Rally;

            foreach (var player in Players)
            {
                PlayerInput inputAction = player.IsHuman
                    ? slotInputs[Math.Clamp(player.LobbySlotIndex, 0, 3)]
                    : _ai.ComputeInput(player, Players, Ball, State, Settings, CurrentLanding, dt);

                // While waiting to serve, the server's jump press counts as a hit press.
                if (State.Phase == MatchPhase.ServeReady && player.Id == server.Id && inputAction.JumpPressed)
                {
                    // Clears the jump so the waiting server stays on the ground, and turns the
                    // press into a hit press. The serve code below reacts to the hit or set buffer
                    // timers after player.Step has run.
                    inputAction.JumpPressed = false;
                    inputAction.JumpHeld = false;
                    inputAction.HitPressed = true;
                }

                // The server's velocity is locked through both serve phases, so the toss is taken
                // standing still.
                bool lockVelocity = (State.Phase == MatchPhase.ServeReady || State.Phase == MatchPhase.ServeTossed) && player.Id == server.Id;
                player.Step(dt, inputAction, playPhaseActive, lockVelocity, Ball.Position);

                if (player.Id == server.Id && State.Phase == MatchPhase.ServeReady)
                {
                    // Forward comes from yaw; yaw 0 gives (0, 0, -1). The ball is pinned 1.25 up
                    // and 0.52 ahead of the server and kept dead on every ServeReady frame, so it
                    // follows the server's walk until the toss.
                    var serveForward = new Vector3(-MathF.Sin(player.FacingYaw), 0f, -MathF.Cos(player.FacingYaw));
                    Ball.Position = player.Position + new Vector3(0, 1.25f, 0f) + serveForward * 0.52f;
                    Ball.Velocity = Vector3.Zero;
                    Ball.IsLive = false;

                    // Either a hit or a set buffer starts the toss. Both buffers are cleared so
                    // that the same press cannot also count as the serve strike once the phase is
                    // ServeTossed.
                    if (player.HitBufferTimer > 0f || player.SetBufferTimer > 0f)
                    {
                        player.HitBufferTimer = 0f;
                        player.SetBufferTimer = 0f;
                        StartServeToss(player);
                    }
                }
                else if (player.Id == server.Id && State.Phase == MatchPhase.ServeTossed)
                {
                    if (player.HitBufferTimer > 0f)
                    {
                        float contactY = Ball.Position.Y;
                        // The strike only connects while the ball is between 0.9 and 4.5 high.
                        // Outside that window the buffer is left as it is; if the ball reaches the
                        // floor, the RE-TOSS branch below resets the serve.
                        if (contactY > 0.9f && contactY < 4.5f)
                        {
                            player.HitBufferTimer = 0f;
                            var serveRes = ShotSolver.ExecuteServe(player, Ball, inputAction);
                            State.Phase = MatchPhase.Rally;
                            State.PhaseTimer = 0f;
                            State.LastTouchTeam = player.Team;
                            State.LastTouchPlayerId = player.Id;
                            State.LastHitKind = serveRes.Kind;
                            State.TouchesOnSide = 1;
                            // RallyHits 1 together with IsServeRally is what later marks the
                            // opponent's first touch as a serve receive, and marks an untouched
                            // landing as a SERVICE ACE.
                            State.RallyHits = 1;
                            State.IsServeRally = true;
                            State.ServeCrossedNet = false;
                            ApplyShotResult(serveRes);
                        }
                    }
                }
                else if (State.Phase == MatchPhase.Rally)
                {
                    // Players are checked in roster order. The first one to connect sets
                    // Ball.ContactCooldown, and that blocks every later player in the same frame.
                    TryPlayerBallContact(player, inputAction);
                }
            }

            // The ball moves only after every player has acted, so contacts this frame change its
            // velocity before it is integrated.
            BallStepResult res = Ball.Step(dt, Wind.CurrentWind);
            if (res.CrossedNet && State.Phase == MatchPhase.Rally)
            {
                // Set on any net crossing during a rally, not only on the serve;
                // ResolveFloorBounce reads it only while IsServeRally is still set.
                State.ServeCrossedNet = true;
            }

            if (res.HitNet)
            {
                NetCloth.ApplyBallImpact(res.ContactPoint, res.PreImpactVelocity, res.ImpactSpeed, res.ClippedTopTape);
                // The client checks the popup for this exact text to tell a tape clip from a body
                // hit.
                string label = res.ClippedTopTape ? NetCordPopup : null;
                // Impact speed over 12, clamped to 0.3..1.0; for example a speed of 6 gives 0.5,
                // and anything at or above 12 gives 1.0.
                EmitEvent(SoundEvent.NetHit, res.ContactPoint, MathUtil.Clamp(res.ImpactSpeed / 12.0f, 0.3f, 1.0f), label);
            }

            NetCloth.Step(dt, Wind.CurrentWind, Ball, Players);

            // Under-net and outside-antenna crossings give the point to the team that did not
            // touch last. Practice skips these faults. The return stops a floor bounce in the same
            // frame from being judged after the point.
            if (State.Phase == MatchPhase.Rally && Settings.Mode != GameMode.Practice)
            {
                if (res.CrossedUnderNet)
                {
                    Team winner = MathUtil.Opponent(State.LastTouchTeam);
                    AwardPoint(winner, "UNDER NET!", "Ball crossed beneath the net (FIVB Rule 10.1.3)");
                    return;
                }
                if (res.CrossedOutsideAntenna)
                {
                    Team winner = MathUtil.Opponent(State.LastTouchTeam);
                    AwardPoint(winner, "ANTENNA OUT!", "Ball crossed outside the net antenna (FIVB Rule 8.4.3)");
                    return;
                }
            }

            // A toss that lands with no strike goes back to ServeReady without a point. The banner
            // shows only when the server is human.
            if (State.Phase == MatchPhase.ServeTossed && res.HitFloor)
            {
                EmitEvent(SoundEvent.Bounce, res.ContactPoint, 0.5f);
                State.Phase = MatchPhase.ServeReady;
                State.PhaseTimer = 0f;
                Ball.ClearTrail();
                if (server.IsHuman) State.ShowCallout("RE-TOSS", "Press Left Click to toss, click again to serve!", Team.Home, 1.3f);
            }
            else if (State.Phase == MatchPhase.Rally && res.HitFloor)
            {
                EmitEvent(SoundEvent.Bounce, res.ContactPoint, MathUtil.Clamp(res.ImpactSpeed / 10.0f, 0.35f, 1.0f));
                ResolveFloorBounce(res.ContactPoint);
            }
            else if (State.Phase == MatchPhase.PointScored && State.PhaseTimer >= GameConfig.PointCelebrationDuration)
            {
                if (State.Winner.HasValue)
                {
                    // Attract mode restarts a fresh match as soon as one is won, so it loops on
                    // its own.
                    if (AttractMode) StartNewMatch(Settings, true);
                    else State.Phase = MatchPhase.MatchFinished;
                }
                else
                {
                    SetupNextServe();
                }
            }
        }

        /// <summary>
        /// The toss speed follows from v² = 2·g·h for the rise to ServeTossApex; for example g 9.8
        /// and a 2.0 rise give about 6.26 upward. The ball also drifts 0.55 toward the net and gets
        /// sideways spin.
        /// </summary>
        private void StartServeToss(Player server)
        {
            State.Phase = MatchPhase.ServeTossed;
            State.PhaseTimer = 0;
            float tossSpeed = MathF.Sqrt(2f * GameConfig.BallGravity * (GameConfig.ServeTossApex - Ball.Position.Y));
            Ball.Launch(new Vector3(0, tossSpeed, -server.SideSign * 0.55f), new Vector3(-server.SideSign * 5.0f, 0f, 0f), 0.15f);
            server.TriggerPose(PlayerAnimPose.Set, 0.25f);
            EmitEvent(SoundEvent.Set, Ball.Position, 0.55f);
        }

        /// <summary>
        /// Checks contacts in a fixed priority: block, dive save, set, air hit (bump or spike),
        /// then ground dig. It returns after the first one that applies, so a player makes at most
        /// one contact per frame.
        /// </summary>
        private void TryPlayerBallContact(Player p, in PlayerInput input)
        {
            if (p.HitCooldownTimer > 0.0f || Ball.ContactCooldown > 0.0f) return;
            // The ball must be on the player's side of the net, with 0.04 of grace; with SideSign
            // +1, Z -0.03 passes and Z -0.05 is rejected.
            if (Ball.Position.Z * p.SideSign < -0.04f) return;

            Player teammate = FindTeammate(p);
            // A player touching twice in a row is simply ignored, not faulted. The check is
            // skipped when the player has no teammate, and when the last hit was a serve.
            bool isDoubleTouch = (teammate != null && State.LastTouchTeam == p.Team && State.LastTouchPlayerId == p.Id &&
                                   State.LastHitKind != HitKind.Serve && State.LastHitKind != HitKind.JumpServe);
            if (isDoubleTouch) return;

            var handContact = p.Position + new Vector3(0f, 1.15f, 0f);
            float distHand = Vector3.Distance(handContact, Ball.Position);
            float distHoriz = MathUtil.HorizontalDist(p.Position, Ball.Position);
            bool isFromOpponent = (State.LastTouchTeam != p.Team);
            // A serve receive is the first touch after the opponent's serve, since a serve leaves
            // RallyHits at 1.
            bool isServeReceive = (isFromOpponent && State.IsServeRally && State.RallyHits == 1);
            bool isOpponentRallyBall = (isFromOpponent && !isServeReceive && State.LastHitKind != HitKind.Serve &&
                                          State.LastHitKind != HitKind.JumpServe);

            // A block needs all of these: the player is airborne, within BlockNetDistance of the
            // net and above 0.45, the ball is no more than 0.35 below the net top and within
            // reach, and the ball moves toward the player's side faster than 0.5. Blocks are
            // allowed only against rally balls, never against a serve.
            if (!p.IsGrounded && isOpponentRallyBall && MathF.Abs(p.Position.Z) <= GameConfig.BlockNetDistance &&
                p.Position.Y > 0.45f && Ball.Position.Y >= GameConfig.NetTopY - 0.35f &&
                distHand <= GameConfig.BlockReachRadius && Ball.Velocity.Z * p.SideSign > 0.5f)
            {
                ShotResult blockRes = ShotSolver.ExecuteBlock(p, Ball, _rng);
                Ball.ContactCooldown = 0.16f;
                State.LastTouchTeam = p.Team;
                State.LastTouchPlayerId = p.Id;
                State.LastHitKind = blockRes.Kind;
                // A block resets TouchesOnSide to 0, so it does not count toward the side's
                // touches. It skips RegisterTouch, so the player gets no hit cooldown and the ball
                // cooldown is 0.16 instead of 0.14.
                State.TouchesOnSide = 0;
                State.RallyHits++;
                State.IsServeRally = false;
                // Updated here because the block path skips RegisterTouch, which normally tracks
                // the longest rally.
                if (State.RallyHits > State.Stats.LongestRally) State.Stats.LongestRally = State.RallyHits;
                // ExecuteBlock can return a kind other than Block, and only a true Block is
                // counted in the stats.
                if (blockRes.Kind == HitKind.Block)
                {
                    if (p.Team == Team.Home) State.Stats.HomeBlocks++;
                    else State.Stats.AwayBlocks++;
                }
                ApplyShotResult(blockRes);
                return;
            }

            if (p.IsDiving && distHoriz <= GameConfig.DiveHitRadius && Ball.Position.Y <= 2.25f)
            {
                // The touch is registered before the fault check, so a fourth touch is counted and
                // faulted. ExecuteDiveSave then receives a TouchesOnSide that already includes
                // this dive.
                RegisterTouch(p, HitKind.DiveSave);
                if (CheckFourTouchFault(p)) return;

                var res = ShotSolver.ExecuteDiveSave(p, teammate, Ball, State.TouchesOnSide);
                if (p.Team == Team.Home) State.Stats.HomeDigs++;
                else State.Stats.AwayDigs++;
                ApplyShotResult(res);
                return;
            }

            if (p.SetBufferTimer > 0f)
            {
                // A grounded set needs the ball within 1.63 horizontally and at most 3.0 high. An
                // airborne set needs the hand within 1.72.
                bool canSet = (p.IsGrounded && distHoriz <= 1.63f && Ball.Position.Y <= 3.0f) ||
                              (!p.IsGrounded && distHand <= 1.72f);
                if (canSet)
                {
                    p.SetBufferTimer = 0f;
                    p.HitBufferTimer = 0f;
                    // Counts the touches made before this one, or 0 when the ball came from the
                    // opponent. It is computed before RegisterTouch because the touch kind comes
                    // from the set result.
                    int setNext = (State.LastTouchTeam == p.Team) ? State.TouchesOnSide : 0;
                    var setRes = ShotSolver.ExecuteSetOrTip(p, teammate, Ball, setNext, input, State);
                    RegisterTouch(p, setRes.Kind);
                    if (CheckFourTouchFault(p)) return;
                    ApplyShotResult(setRes);
                    return;
                }
            }

            if (p.HitBufferTimer > 0f)
            {
                // A high serve received near the net (ball at least 2.38 up, player within 3.0 of
                // the net) is bumped rather than spiked on an airborne swing.
                bool canBump = isServeReceive && MathF.Abs(p.Position.Z) < 3.0f && Ball.Position.Y >= 2.38f;

                if (!p.IsGrounded && p.Position.Y > 0.28f && distHand <= GameConfig.AirHitRadius && Ball.Position.Y >= 1.55f)
                {
                    p.HitBufferTimer = 0f; // can only strike once, even if the bump/spike connects
                    if (canBump)
                    {
                        RegisterTouch(p, HitKind.Bump);
                        if (CheckFourTouchFault(p)) return;

                        var bumpRes = ShotSolver.ExecuteBump(p, teammate, Ball, State, input);
                        ApplyShotResult(bumpRes);
                        return;
                    }

                    // The spike result is computed before RegisterTouch, because the touch kind
                    // (such as Spike or PerfectSpike) comes from it.
                    var spikeRes = ShotSolver.ExecuteSpike(p, Ball, input);
                    RegisterTouch(p, spikeRes.Kind);
                    if (CheckFourTouchFault(p)) return;
                    if (p.Team == Team.Home) State.Stats.HomeSpikes++;
                    else State.Stats.AwaySpikes++;
                    ApplyShotResult(spikeRes);
                }
                else if ((p.IsGrounded || p.Position.Y <= 0.35f) && distHoriz <= GameConfig.GroundHitRadius && Ball.Position.Y <= GameConfig.GroundHitMaxY)
                {
                    p.HitBufferTimer = 0f; // now a deliberate floor dig; a later airborne close call can't bump this same swing
                    // Saved before RegisterTouch overwrites it, so a dig is counted only when it
                    // answers a spike.
                    HitKind prevKind = State.LastHitKind;
                    RegisterTouch(p, HitKind.Bump);
                    if (CheckFourTouchFault(p)) return;

                    var digRes = ShotSolver.ExecuteBump(p, teammate, Ball, State, input);
                    if (prevKind == HitKind.Spike || prevKind == HitKind.PerfectSpike)
                    {
                        if (p.Team == Team.Home) State.Stats.HomeDigs++;
                        else State.Stats.AwayDigs++;
                    }
                    ApplyShotResult(digRes);
                }
            }
        }

        /// <summary>
        /// Hit stop replaces any running freeze, while screen shake keeps the larger request. The
        /// sound event is placed at the ball's position after the shot.
        /// </summary>
        private void ApplyShotResult(in ShotResult res)
        {
            if (res.HitStop > 0) HitStopTimer = res.HitStop;
            if (res.ScreenShake > 0) ScreenShakeRequest = MathF.Max(ScreenShakeRequest, res.ScreenShake);

            State.LastShotSpeedKmh = res.SpeedKmh;
            State.LastDisplayedShotKind = res.Kind;
            // Only shots of 54 km/h or more show the speed readout, and it stays up for 1.6 s.
            if (res.SpeedKmh >= 54.0f) State.ShotSpeedDisplayTimer = 1.6f;
            if (res.SpeedKmh > State.Stats.FastestShotKmh) State.Stats.FastestShotKmh = res.SpeedKmh;

            EmitEvent(res.Sound, Ball.Position, res.Intensity, res.PopupText, res.Kind);
        }

        /// <summary>
        /// TouchesOnSide counts up while the same team keeps touching and restarts at 1 when the
        /// other team touches. For example, Home at 2 touching again gives 3, and Away touching
        /// next gives 1. Any hit after the first ends IsServeRally.
        /// </summary>
        private void RegisterTouch(Player p, HitKind kind)
        {
            if (State.LastTouchTeam == p.Team) State.TouchesOnSide++;
            else State.TouchesOnSide = 1;

            State.LastTouchTeam = p.Team;
            State.LastTouchPlayerId = p.Id;
            State.LastHitKind = kind;
            State.RallyHits++;
            if (State.RallyHits > 1) State.IsServeRally = false;
            if (State.RallyHits > State.Stats.LongestRally) State.Stats.LongestRally = State.RallyHits;

            p.HitCooldownTimer = GameConfig.PlayerHitCooldown;
            Ball.ContactCooldown = 0.14f;
        }

        private bool CheckFourTouchFault(Player p)
        {
            // This runs after RegisterTouch, so it trips on the touch that goes past the limit.
            // AwardPoint then moves the match to PointScored.
            if (State.TouchesOnSide > GameConfig.MaxTouchesPerSide)
            {
                AwardPoint(MathUtil.Opponent(p.Team), "4 TOUCHES!", $"{p.Team} exceeded 3 touches");
                return true;
            }
            return false;
        }

        private void ResolveFloorBounce(Vector3 contactPoint)
        {
            // Practice never calls AwardPoint, so the serve never rotates and no one can win. Only
            // an in-court landing on the away side adds a home point. Either way the phase pauses
            // in PointScored with PhaseTimer already at 0.65.
            if (Settings.Mode == GameMode.Practice && !AttractMode)
            {
                bool inCourt = MathUtil.IsPointInCourt(contactPoint.X, contactPoint.Z);
                Team bounceSide = MathUtil.SideOfZ(contactPoint.Z);
                
                if (inCourt && bounceSide == Team.Away)
                {
                    State.HomeScore++;
                    State.ShowCallout("NICE SHOT!", $"Speed: {State.LastShotSpeedKmh:0} km/h  |  Press R for Set", Team.Home, 1.4f);
                    EmitEvent(SoundEvent.PointWin, contactPoint, 0.8f);
                }
                else
                {
                    State.ShowCallout(inCourt ? "BALL DOWN" : "OUT!", "Press R for Spike Set  |  T for Receive", null, 1.2f);
                }
                State.Phase = MatchPhase.PointScored;
                State.PhaseTimer = 0.65f;
                return;
            }

            // Outside the court, the point goes against the last toucher. An in-court landing on
            // the last toucher's own side also goes against them. An in-court landing on the other
            // side goes to the last toucher.
            bool realInCourt = MathUtil.IsPointInCourt(contactPoint.X, contactPoint.Z);
            Team bounceTeam = MathUtil.SideOfZ(contactPoint.Z);

            string title, sub;
            Team winner;

            if (!realInCourt)
            {
                // Ball landed outside the boundary lines
                winner = MathUtil.Opponent(State.LastTouchTeam);
                title = "OUT!";
                sub = $"{TeamLabel(winner)} point";
            }
            else if (bounceTeam == State.LastTouchTeam)
            {
                // Ball landed on the SAME side of the net as the last toucher (own side)
                winner = MathUtil.Opponent(State.LastTouchTeam);
                // An own-side landing during the serve rally, before the ball has crossed the net,
                // is shown as a net fault.
                title = (State.IsServeRally && !State.ServeCrossedNet) ? "NET FAULT!" : "POINT!";
                sub = $"{TeamLabel(winner)} scores";
            }
            else
            {
                // Landed on the opponent's side of the net: it landed IN. Decide who wins the rally.
                winner = State.LastTouchTeam;
                bool onLine = MathUtil.IsPointOnBoundaryLine(contactPoint.X, contactPoint.Z);
                string lineNote = onLine ? " (ON THE LINE — IN!)" : string.Empty;

                // Counts as an ace only when the serve was the one and only hit of the rally.
                if (State.IsServeRally && State.RallyHits == 1)
                {
                    title = "SERVICE ACE!";
                    sub = $"{State.LastShotSpeedKmh:0} km/h unstoppable serve{lineNote}";
                    if (winner == Team.Home) State.Stats.HomeAces++; else State.Stats.AwayAces++;
                }
                else if (State.LastHitKind == HitKind.Block)
                {
                    title = "MONSTER BLOCK!";
                    sub = "Shut down at the net!" + lineNote;
                }
                else if (State.LastHitKind == HitKind.Spike || State.LastHitKind == HitKind.PerfectSpike)
                {
                    title = State.LastHitKind == HitKind.PerfectSpike ? "THUNDER SPIKE!" : "SPIKE POINT!";
                    sub = ((State.LastShotSpeedKmh > 10.0f) ? $"{State.LastShotSpeedKmh:0} km/h winner" : "Clean finish!") + lineNote;
                }
                else if (State.LastHitKind == HitKind.Tip)
                {
                    title = "CLUTCH TIP!";
                    sub = "Caught them off guard!" + lineNote;
                }
                else
                {
                    title = onLine ? "LINE SHOT — IN!" : "POINT!";
                    sub = $"{TeamLabel(winner)} takes the rally{lineNote}";
                }
            }

            AwardPoint(winner, title, sub);
        }

        private void AwardPoint(Team winner, string title, string sub)
        {
            // Once a point is awarded the phase is PointScored, so a second fault or a bounce in
            // the same rally cannot score again.
            if (State.Phase == MatchPhase.PointScored || State.Phase == MatchPhase.MatchFinished) return;

            if (winner == Team.Home) State.HomeScore++;
            else State.AwayScore++;

            // On a side-out the serve passes to the winner and that team's server index moves up,
            // so GetCurrentServer picks the next teammate.
            if (State.ServingTeam != winner)
            {
                State.ServingTeam = winner;
                if (winner == Team.Home) State.HomeServerIndex++;
                else State.AwayServerIndex++;
            }

            int targetPts = Settings.PointsToWin;
            bool matchWon = false;
            // The match is won only once a team has reached the target and leads by 2. For
            // example, with a target of 15, 15-14 plays on and 16-14 ends the match.
            if (State.HomeScore >= targetPts || State.AwayScore >= targetPts)
            {
                if (Math.Abs(State.HomeScore - State.AwayScore) >= 2)
                {
                    State.Winner = winner;
                    title = winner == Team.Home ? "VICTORY!" : "DEFEAT";
                    sub = $"Final Score {State.HomeScore} - {State.AwayScore}";
                    if (!AttractMode) EmitEvent(winner == Team.Home ? SoundEvent.MatchWin : SoundEvent.PointLose, Ball.Position, 1.0f);
                    matchWon = true;
                }
            }

            if (!matchWon)
            {
                // A point that does not end the match swaps the subtitle for a deuce or
                // match-point notice when either one applies.
                if (State.IsDeuce(targetPts)) sub = "DEUCE — Win by 2!";
                else if (State.IsMatchPoint(targetPts, out Team mpTeam)) sub = "MATCH POINT — " + TeamLabel(mpTeam) + "!";

                if (!AttractMode)
                {
                    EmitEvent(SoundEvent.Whistle, Ball.Position, 0.65f);
                    EmitEvent(winner == Team.Home ? SoundEvent.PointWin : SoundEvent.PointLose, Ball.Position, 0.85f);
                }
            }

            foreach (var pScored in Players)
            {
                if (pScored.Team == winner)
                    pScored.TriggerPose(PlayerAnimPose.Celebrate, GameConfig.PointCelebrationDuration);
            }

            State.ShowCallout(title, sub, winner, GameConfig.PointCelebrationDuration);
            State.Phase = MatchPhase.PointScored;
            State.PhaseTimer = 0.0f;
        }

        /// <summary>
        /// Resets the touch and rally state so that the coming serve is judged as a fresh serve
        /// rally. LastTouchTeam starts as the serving team so that RegisterTouch and the fault
        /// checks attribute the serve to that team.
        /// </summary>
        private void SetupNextServe()
        {
            State.Phase = MatchPhase.ServeReady;
            State.PhaseTimer = 0;
            State.TouchesOnSide = 0;
            State.RallyHits = 0;
            State.LastTouchTeam = State.ServingTeam;
            State.LastTouchPlayerId = -1;
            State.LastHitKind = HitKind.None;
            State.IsServeRally = true;
            State.ServeCrossedNet = false;
            _ai.ResetServeDecision();
            Wind.OnNewServe(Settings.Stage);

            var server = GetCurrentServer();
            foreach (var player in Players)
            {
                float sideZ = player.SideSign;
                if (player.Id == server.Id)
                {
                    if (Players.Count <= 2)
                        player.ResetTo(new Vector3(0f, 0f, sideZ * 9.9f));
                    else
                    {
                        float xSpread = player.Slot == 0 ? 1.8f * sideZ : -1.8f * sideZ;
                        player.ResetTo(new Vector3(xSpread, 0f, sideZ * 9.9f));
                    }
                }
                else
                {
                    // A player who is alone on the team stands at X 0; otherwise players stand 1.9
                    // to a side by team slot. The serving team's other players wait 3.8 from the
                    // net and the receivers wait at 5.2.
                    float xPos = Players.FindAll(pl => pl.Team == player.Team).Count == 1 ? 0f : (player.Slot == 0 ? -1.9f * sideZ : 1.9f * sideZ);
                    float zDepth = (player.Team == State.ServingTeam) ? sideZ * 3.8f : sideZ * 5.2f;
                    player.ResetTo(new Vector3(xPos, 0f, zDepth));
                }
            }

            // Places the ball above the server and 0.5 toward the net. The first ServeReady frame
            // then pins it again to the facing-based spot.
            Ball.Reset(server.Position + new Vector3(0, 1.25f, -server.SideSign * 0.5f));
        }

        private Player FindTeammate(Player p)
        {
            // Returns the first other player on the same team, or null when the player is alone on
            // that team (1v1).
            return Players.Find(other => other.Id != p.Id && other.Team == p.Team);
        }

        private void EmitEvent(SoundEvent sound, Vector3 pos, float intensity, string popup = null, HitKind hitKind = HitKind.None)
        {
            _events.Add(new MatchEvent(sound, pos, intensity, popup, hitKind));
        }

        private static string TeamLabel(Team team) => team == Team.Home ? "HOME" : "AWAY";

        /// <summary>
        /// Advances the client between snapshots with no game rules. The ball moves only while it
        /// is live; players move at their last received velocity, and the floor clamp resets only
        /// their height. Animation blends then ease toward values implied by that motion.
        /// </summary>
        public void StepOnlineClientVisuals(float dt)
        {
            if (State.CalloutTimer > 0) State.CalloutTimer = MathF.Max(0, State.CalloutTimer - dt);
            if (State.ShotSpeedDisplayTimer > 0) State.ShotSpeedDisplayTimer = MathF.Max(0, State.ShotSpeedDisplayTimer - dt);

            if (Ball.IsLive)
            {
                Ball.Step(dt, Wind.CurrentWind);
                CurrentLanding = MathUtil.PredictLanding(Ball.Position, Ball.Velocity, Ball.AngularVelocity, Wind.CurrentWind, GameConfig.BallRadius, GameConfig.BallGravity, GameConfig.BallAirDrag);
            }
            else
            {
                CurrentLanding = new BallLandingPrediction(false, Ball.Position, 0.0f, true, State.ServingTeam);
            }

            foreach (var p in Players)
            {
                p.Position += p.Velocity * dt;
                if (p.Position.Y <= 0)
                {
                    p.Position.Y = 0;
                    p.IsGrounded = true;
                }

                float speed = MathF.Sqrt(p.Velocity.X * p.Velocity.X + p.Velocity.Z * p.Velocity.Z);
                // The run blend aims at horizontal speed over move speed, capped at 1.2, and is 0
                // while airborne or diving.
                float targetRun = (p.IsGrounded && !p.IsDiving) ? MathUtil.Clamp(speed / GameConfig.PlayerMoveSpeed, 0f, 1.2f) : 0f;
                p.RunBlend = MathUtil.Damp(p.RunBlend, targetRun, 14f, dt);
                p.DiveBlend = MathUtil.Damp(p.DiveBlend, p.IsDiving ? 1.0f : 0f, 18f, dt);
                p.SquashStretch = MathUtil.Damp(p.SquashStretch, 1f, 14f, dt);
                // The run cycle advances at least 1.8 × 1.55 per second once the run blend is
                // visible, even at very low speed.
                if (p.RunBlend > 0.01f) p.RunCycle += MathF.Max(1.8f, speed) * dt * 1.55f;
            }

            NetCloth.Step(dt, Wind.CurrentWind, Ball, Players);
        }

        /// <summary>
        /// Fields must be read in exactly the order and widths the host writes them: match state,
        /// wind, ball, players, then events. Any change on either side shifts every later read.
        /// </summary>
        public void ApplyOnlineSnapshot(System.IO.BinaryReader br)
        {
            // 1. Match State
            State.HomeScore = br.ReadInt16();
            State.AwayScore = br.ReadInt16();
            State.ServingTeam = (Team)br.ReadByte();
            State.HomeServerIndex = br.ReadByte();
            State.AwayServerIndex = br.ReadByte();
            State.Phase = (MatchPhase)br.ReadByte();
            State.PhaseTimer = br.ReadSingle();
            State.LastTouchTeam = (Team)br.ReadByte();
            // Read as a signed byte so that -1 for no last toucher survives.
            State.LastTouchPlayerId = br.ReadSByte();
            State.LastHitKind = (HitKind)br.ReadByte();
            State.TouchesOnSide = br.ReadByte();
            State.RallyHits = br.ReadInt16();
            State.IsServeRally = br.ReadBoolean();
            State.ServeCrossedNet = br.ReadBoolean();
            State.LastShotSpeedKmh = br.ReadSingle();
            State.ShotSpeedDisplayTimer = br.ReadSingle();
            State.LastDisplayedShotKind = (HitKind)br.ReadByte();
            State.CalloutTitle = br.ReadString();
            State.CalloutSub = br.ReadString();
            State.CalloutTimer = br.ReadSingle();
            sbyte calloutTeam = br.ReadSByte();
            // A negative byte means no team, for both the callout team and the winner.
            State.CalloutTeam = calloutTeam < 0 ? null : (Team)calloutTeam;
            sbyte winnerTeam = br.ReadSByte();
            State.Winner = winnerTeam < 0 ? null : (Team)winnerTeam;

            // 2. Wind (the client doesn't step its own), then the ball
            Wind.ApplyRemote(Networking.NetProtocol.ReadVec3(br));
            Ball.IsLive = br.ReadBoolean();
            var ballPos = Networking.NetProtocol.ReadVec3(br);
            var ballVel = Networking.NetProtocol.ReadVec3(br);
            var ballAngVel = Networking.NetProtocol.ReadVec3(br);
            Ball.PowerGlow = br.ReadSingle();

            // Snaps when the ball is more than 1.8 away from the host position or is not live.
            // Otherwise it moves 65% of the way; for example a 1.0 gap shrinks to 0.35.
            if (Vector3.Distance(Ball.Position, ballPos) > 1.8f || !Ball.IsLive)
            {
                Ball.Position = ballPos;
            }
            else
            {
                Ball.Position = Vector3.Lerp(Ball.Position, ballPos, 0.65f);
            }
            Ball.Velocity = ballVel;
            Ball.AngularVelocity = ballAngVel;

            // 3. Players
            int pCount = br.ReadByte();
            // Every record is read in full even when no local player has that id, so the stream
            // stays aligned for the records that follow.
            for (int i = 0; i < pCount; i++)
            {
                int pid = br.ReadByte();
                var pPos = Networking.NetProtocol.ReadVec3(br);
                var pVel = Networking.NetProtocol.ReadVec3(br);
                float facing = br.ReadSingle();
                bool grounded = br.ReadBoolean();
                bool diving = br.ReadBoolean();
                float stamina = br.ReadSingle();
                float charge = br.ReadSingle();
                float diveCd = br.ReadSingle();
                PlayerAnimPose pose = (PlayerAnimPose)br.ReadByte();
                float poseTimer = br.ReadSingle();
                string callout = br.ReadString();
                float calloutTimer = br.ReadSingle();

                var p = Players.Find(pl => pl.Id == pid);
                if (p != null)
                {
                    // Players snap beyond a 2.2 gap and otherwise move 55% of the way toward the
                    // host position.
                    if (Vector3.Distance(p.Position, pPos) > 2.2f)
                    {
                        p.Position = pPos;
                    }
                    else
                    {
                        p.Position = Vector3.Lerp(p.Position, pPos, 0.55f);
                    }
                    p.Velocity = pVel;
                    p.FacingYaw = facing;
                    p.IsGrounded = grounded;
                    p.IsDiving = diving;
                    p.Stamina = stamina;
                    p.ShotCharge = charge;
                    p.DiveCooldownTimer = diveCd;
                    p.Pose = pose;
                    p.PoseTimer = poseTimer;
                    // An empty string on the wire means no callout.
                    p.CalloutText = string.IsNullOrEmpty(callout) ? null : callout;
                    p.CalloutTimer = calloutTimer;
                }
            }

            // 4. Events
            int eCount = br.ReadByte();
            // Host events join the local list through EmitEvent. A net hit also replays the cloth
            // impact using the ball velocity just read from this snapshot.
            for (int i = 0; i < eCount; i++)
            {
                var sound = (SoundEvent)br.ReadByte();
                var pos = Networking.NetProtocol.ReadVec3(br);
                float intensity = br.ReadSingle();
                string popup = br.ReadString();
                var hit = (HitKind)br.ReadByte();
                
                if (sound == SoundEvent.NetHit)
                {
                    // The host sent intensity as impact speed divided by 12, clamped to 0.3..1.0.
                    // Multiplying by 12 gives an impact speed of 3.6 to 12 back.
                    // The host labels a clip of the top tape with NetCordPopup and sends no hit kind.
                    NetCloth.ApplyBallImpact(pos, Ball.Velocity, intensity * 12.0f, popup == NetCordPopup);
                }
                // An empty popup string becomes null, matching locally emitted events that have no
                // popup.
                EmitEvent(sound, pos, intensity, string.IsNullOrEmpty(popup) ? null : popup, hit);
            }
        }
    }
}
