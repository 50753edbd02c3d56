/*
 * Runs one peer of an online match over a single non-blocking UDP socket plus an MQTT relay, as
 * host after HostLobby or as client after JoinLobby. PollNetwork drains both inbound paths into
 * HandleIncomingPacket, which splits into host and client handlers that update the Slots array,
 * the peer table and the host endpoints. StepOnlineMatch then either runs the host's fixed
 * simulation steps and snapshot broadcasts, or sends the client's input and steps its visuals.
 * Outbound traffic tries every known direct address and adds the relay until a datagram from the
 * other side marks the direct path confirmed. Stop tears down the socket, relay and connection
 * state, and both lobby entry points call it before opening a new session.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using GallaVio.Core;
using GallaVio.Simulation;

namespace GallaVio.Networking
{
    public sealed class NetworkSession : IDisposable
    {
        /// <summary>
        /// The one game socket, used for direct sends, hole punches and the background STUN query;
        /// null while no session is open, and SendRawUdp does nothing then.
        /// </summary>
        private Socket? _udp;
        /// <summary>
        /// Its queued packets are drained in PollNetwork, and it receives a copy of every packet
        /// that cannot yet go over a confirmed direct path.
        /// </summary>
        private MqttRendezvousRelay? _relay;

        /// <summary>
        /// Timestamps in seconds from _clock; each pairs with an interval check in PollNetwork or
        /// StepOnlineMatch.
        /// </summary>
        private double _lastLobbyBroadcastTime;
        private double _lastSnapshotSendTime;
        /// <summary>
        /// Host snapshot counter, incremented before each write so the first snapshot carries 1;
        /// Stop does not reset it.
        /// </summary>
        private uint _snapshotSeq;

        /// <summary>
        /// Client side: the address a host datagram actually came from, learned from HostWelcome,
        /// HolePunch, LobbyState or WorldSnapshot.
        /// </summary>
        private IPEndPoint? _hostDirectUdpEp;
        /// <summary>
        /// Client side: the host's self-reported public and LAN addresses from HostWelcome;
        /// _hostLanEp starts as a loopback guess set in JoinLobby.
        /// </summary>
        private IPEndPoint? _hostPublicEp;
        private IPEndPoint? _hostLanEp;
        /// <summary>
        /// Once true, SendToHost sends only to _hostDirectUdpEp and no longer publishes to the
        /// relay.
        /// </summary>
        private bool _hostDirectUdpConfirmed;
        private double _lastHelloSendTime;
        private double _lastInputSendTime;
        private double _lastHolePunchTime;
        /// <summary>
        /// Pre-incremented per input send, so the first input carries 1; the host drops inputs
        /// whose sequence is below the newest it has seen from this peer.
        /// </summary>
        private uint _clientInputSeq;
        /// <summary>
        /// Newest snapshot sequence applied; zeroed by Stop so the first snapshot of a new session
        /// is accepted.
        /// </summary>
        private uint _latestReceivedSnapshotSeq;

        /// <summary>
        /// Set when a start is seen (host trigger, StartMatch packet or a started LobbyState) and
        /// cleared by ConsumeStartMatchTrigger.
        /// </summary>
        private bool _pendingStartMatchTrigger;

        public bool IsActive { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsConnected { get; private set; }
        public bool MatchStarted { get; private set; }
        /// <summary>
        /// Random id in 10000..999998 chosen per instance; every handler skips packets carrying
        /// this id, so the session ignores its own packets if they come back to it.
        /// </summary>
        public int LocalPeerId { get; } = Random.Shared.Next(10000, 999999);
        public string JoinCode { get; private set; } = string.Empty;
        public string StatusText { get; private set; } = "Ready";
        public string ConnectionBadge { get; private set; } = "Worldwide + P2P";
        public int ClientPingMs { get; private set; } = 18;

        /// <summary>
        /// The host edits it directly; on a client it is overwritten by each LobbyState and
        /// StartMatch packet, with the stage always set to Beach.
        /// </summary>
        public MatchSettings LobbySettings { get; set; } = new(GameMode.Duel1v1, StageType.Beach, Difficulty.Pro, 15);
        /// <summary>
        /// Four fixed slots. In Duel1v1 only slots 0 and 2 can be chosen, and the host sits in slot
        /// 0 when the lobby opens.
        /// </summary>
        public readonly LobbySlotInfo[] Slots = new LobbySlotInfo[4];

        /// <summary>
        /// Own endpoints as address:port text, sent in hello and welcome packets; the public one
        /// stays empty until the background STUN query succeeds.
        /// </summary>
        private string _localPublicEpStr = string.Empty;
        private string _localLanEpStr = string.Empty;
        /// <summary>
        /// Host side: remote peers keyed by peer id. Entries are added on a peer's first HelloJoin
        /// and cleared only by Stop.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, ConnectedPeer> _peers = new();
        /// <summary>
        /// Host events not yet sent in a snapshot, kept in the order the simulation raised them.
        /// </summary>
        private readonly System.Collections.Generic.List<MatchEvent> _pendingSnapshotEvents = new();

        private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        /// <summary>
        /// Monotonic time base for every send interval, started when the instance is built.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        public NetworkSession()
        {
            // Fills the four slots with AI placeholders so Slots holds valid entries before any
            // lobby starts.
            ResetSlots();
        }

        public void HostLobby(PlayerProfile profile, MatchSettings initialSettings)
        {
            // Closes any previous socket and relay before new ones are opened.
            Stop();
            IsActive = true;
            IsHost = true;
            // The host counts as connected at once; only a client waits for a HostWelcome or
            // LobbyState.
            IsConnected = true;
            MatchStarted = false;
            JoinCode = GenerateRandomJoinCode();
            // Only the two lobby modes are kept. Any other mode becomes Duel1v1, and the other
            // settings are copied unchanged.
            LobbySettings = initialSettings.Mode is GameMode.Duel1v1 or GameMode.Team2v2
                ? initialSettings
                : initialSettings with { Mode = GameMode.Duel1v1 };

            ResetSlots();
            // The host takes slot 0 with ping 0; the other slots stay placeholders until peers say
            // hello.
            Slots[0] = new LobbySlotInfo
            {
                SlotIndex = 0,
                IsHumanOccupied = true,
                PeerId = LocalPeerId,
                Username = NetProtocol.SanitizeName(profile.Username),
                SkinId = profile.EquippedSkin,
                HatId = profile.EquippedHat,
                PingMs = 0
            };

            // Binding to the port derived from the code lets clients on the same machine or LAN
            // reach the host by loopback and broadcast without any lookup. If the port is taken,
            // OpenSocketAndRelay falls back to a random one.
            int preferredPort = GetDeterministicPortForCode(JoinCode);
            OpenSocketAndRelay(JoinCode, preferredPort);
            StatusText = $"Lobby Active · Share Join Code: {JoinCode}";
        }

        public void JoinLobby(string rawCode, PlayerProfile profile)
        {
            // Normalizes typed input, so "ab-c d12" becomes "ABCD12", the same form the host
            // generated.
            string code = (rawCode ?? string.Empty).Trim().ToUpperInvariant().Replace("-", "").Replace(" ", "");
            // Short codes are refused before Stop runs, so an existing session keeps running.
            if (code.Length < 4)
            {
                StatusText = "Please enter a valid 6-character Join Code.";
                return;
            }

            Stop();
            IsActive = true;
            IsHost = false;
            IsConnected = false;
            MatchStarted = false;
            JoinCode = code;
            ResetSlots();

            // Port 0 binds an ephemeral port; the host learns the client's address from the
            // packets it receives.
            OpenSocketAndRelay(JoinCode, 0);

            int likelyHostPort = GetDeterministicPortForCode(JoinCode);
            // Until a HostWelcome supplies real addresses, the host is guessed to be on this
            // machine at the code's derived port.
            _hostLanEp = new IPEndPoint(IPAddress.Loopback, likelyHostPort);

            StatusText = $"Connecting to Lobby {JoinCode}...";

            // The first hello goes out now; PollNetwork repeats it every 0.65 s until the client
            // is connected.
            SendClientHello(profile);
        }

        /// <summary>
        /// Resets the connection flags, peers, queued events, host endpoints and snapshot sequence,
        /// then disposes the relay and closes the socket, swallowing errors so a half-open session
        /// still resets. Slots, JoinCode and the send counters are left as they are. Calling it
        /// twice is harmless.
        /// </summary>
        public void Stop()
        {
            IsActive = false;
            IsHost = false;
            IsConnected = false;
            MatchStarted = false;
            _pendingStartMatchTrigger = false;
            _peers.Clear();
            _pendingSnapshotEvents.Clear();
            _hostDirectUdpEp = null;
            _hostPublicEp = null;
            _hostLanEp = null;
            _hostDirectUdpConfirmed = false;
            _latestReceivedSnapshotSeq = 0;

            try { _relay?.Dispose(); } catch { }
            // Nulling both fields makes later polls and sends see no session.
            _relay = null;

            try { _udp?.Close(); } catch { }
            _udp = null;
        }

        /// <summary>
        /// On the host, the local player's slot is edited in place, and the next periodic lobby
        /// broadcast carries the change while the match has not started. A connected client instead
        /// asks the host to re-seat it in its current slot with the new details.
        /// </summary>
        public void UpdateProfileInLobby(PlayerProfile profile)
        {
            if (!IsActive) return;
            string sanitizedName = NetProtocol.SanitizeName(profile.Username);

            if (IsHost)
            {
                for (int i = 0; i < 4; i++)
                {
                    if (Slots[i].IsHumanOccupied && Slots[i].PeerId == LocalPeerId)
                    {
                        Slots[i].Username = sanitizedName;
                        Slots[i].SkinId = profile.EquippedSkin;
                        Slots[i].HatId = profile.EquippedHat;
                    }
                }
            }
            else if (IsConnected)
            {
                // A client with no slot yet falls back to slot 2. The host refuses that request if
                // another peer holds slot 2.
                int currentSlot = GetLocalSlotIndex();
                byte[] pkt = NetProtocol.WriteSlotRequest(LocalPeerId, currentSlot, sanitizedName, profile.EquippedSkin, profile.EquippedHat);
                SendToHost(pkt);
            }
        }

        public void RequestSwitchSlot(int targetSlotIndex, PlayerProfile profile)
        {
            // Range and mode checks run on both roles; in Duel1v1 only slots 0 and 2 may be
            // chosen.
            if (!IsActive || targetSlotIndex < 0 || targetSlotIndex > 3) return;
            if (LobbySettings.Mode == GameMode.Duel1v1 && (targetSlotIndex == 1 || targetSlotIndex == 3)) return;

            if (IsHost)
            {
                // The host seats itself directly and broadcasts at once; a client only sends a
                // request and sees the outcome in the next LobbyState.
                AssignPeerToSlot(LocalPeerId, targetSlotIndex, NetProtocol.SanitizeName(profile.Username), profile.EquippedSkin, profile.EquippedHat);
                BroadcastLobbyState();
            }
            else
            {
                byte[] pkt = NetProtocol.WriteSlotRequest(LocalPeerId, targetSlotIndex, profile.Username, profile.EquippedSkin, profile.EquippedHat);
                SendToHost(pkt);
            }
        }

        public void TriggerHostStartMatch()
        {
            // Only the host starts a match. Its own game learns of the start through the pending
            // trigger, while clients get the StartMatch packet directly and via the relay.
            if (!IsActive || !IsHost) return;
            MatchStarted = true;
            _pendingStartMatchTrigger = true;
            byte[] pkt = NetProtocol.WriteStartMatch(LobbySettings, Slots);
            BroadcastToAllClients(pkt, alsoSendViaRelay: true);
        }

        public bool ConsumeStartMatchTrigger()
        {
            // Returns true once for each time the flag was set, and clears it.
            if (!_pendingStartMatchTrigger) return false;
            _pendingStartMatchTrigger = false;
            return true;
        }

        /// <summary>
        /// Finds the slot holding this peer id. With no such slot it returns 0 for a host and 2 for
        /// a client, the slots HostLobby and FindBestOpenSlot try first.
        /// </summary>
        public int GetLocalSlotIndex()
        {
            for (int i = 0; i < 4; i++)
                if (Slots[i].IsHumanOccupied && Slots[i].PeerId == LocalPeerId) return i;
            return IsHost ? 0 : 2;
        }

        public int ConnectedHumanCount
        {
            get
            {
                // Counts every occupied slot, the host included, so a lone host reports 1.
                int count = 0;
                for (int i = 0; i < 4; i++) if (Slots[i].IsHumanOccupied) count++;
                return count;
            }
        }

        /// <summary>
        /// Handles packets on the calling thread, with direct datagrams first and relay packets
        /// second, then runs the timed sends for this session's role.
        /// </summary>
        public void PollNetwork(PlayerProfile profile, VolleyballMatch match)
        {
            if (!IsActive) return;
            double now = _clock.Elapsed.TotalSeconds;

            // 1. Receive from direct UDP sockets (LAN + Public STUN See-Through Port)
            if (_udp != null)
            {
                // One buffer is reused for every datagram in this poll; each packet is copied out
                // at its exact length before handling.
                byte[] buf = new byte[2048];
                // Checking Available keeps the loop from waiting on the socket. Any exception,
                // from receiving or from handling a malformed packet, ends draining for this poll,
                // and the rest waits for the next call.
                while (_udp.Available > 0)
                {
                    try
                    {
                        EndPoint senderEp = new IPEndPoint(IPAddress.Any, 0);
                        int len = _udp.ReceiveFrom(buf, ref senderEp);
                        // Five bytes is the four-byte magic plus the type byte that
                        // HandleIncomingPacket reads first.
                        if (len >= 5)
                        {
                            byte[] pkt = new byte[len];
                            Buffer.BlockCopy(buf, 0, pkt, 0, len);
                            HandleIncomingPacket(pkt, senderEp as IPEndPoint, fromDirectUdp: true, now, match);
                        }
                    }
                    catch { break; }
                }
            }

            // 2. Receive from MQTT Worldwide Relays
            if (_relay != null)
            {
                // The queue is emptied fully each poll. Relay packets have no sender endpoint, so
                // they never confirm a direct path.
                while (_relay.IncomingPackets.TryDequeue(out byte[]? pkt))
                {
                    // A truncated or malformed packet is dropped, as on the direct socket.
                    try { if (pkt.Length >= 5) HandleIncomingPacket(pkt, null, fromDirectUdp: false, now, match); }
                    catch { }
                }
            }

            // 3. Periodic state serialization and NAT hole punching
            if (IsHost)
            {
                // The host's badge shows only the relay status, because each peer has its own
                // direct path.
                ConnectionBadge = _relay != null && _relay.IsConnected
                    ? $"Worldwide Ready ({_relay.ActiveBroker}) + UDP P2P"
                    : "LAN / Direct UDP Active";

                // Lobby state is re-sent every 0.35 s until the match starts, so a lost update is
                // replaced shortly.
                if (!MatchStarted && now - _lastLobbyBroadcastTime >= 0.350)
                {
                    _lastLobbyBroadcastTime = now;
                    BroadcastLobbyState();
                }

                // Punches go out every 0.45 s in every phase, during the match as well as in the
                // lobby.
                if (now - _lastHolePunchTime >= 0.450)
                {
                    _lastHolePunchTime = now;
                    SendUdpHolePunchesFromHost();
                }
            }
            else // CLIENT
            {
                // SendClientHello stamps _lastHelloSendTime itself, so the interval is kept
                // without setting it here.
                if (!IsConnected && now - _lastHelloSendTime >= 0.650)
                {
                    SendClientHello(profile);
                }

                if (now - _lastHolePunchTime >= 0.450)
                {
                    _lastHolePunchTime = now;
                    SendUdpHolePunchesFromClient();
                }

                // Prefers the confirmed direct path, then the relay, and shows the last measured
                // ping.
                ConnectionBadge = _hostDirectUdpConfirmed
                    ? $"Direct P2P UDP ({ClientPingMs} ms)"
                    : (_relay?.IsConnected == true ? $"Worldwide Relay ({ClientPingMs} ms)" : "Connecting...");
            }
        }

        /// <summary>
        /// One frame of an online match. The host runs the fixed steps with every lobby slot's input
        /// and sends snapshots; a client sends its input and moves the visuals between snapshots.
        /// </summary>
        public void StepOnlineMatch(float frameDt, ref float accumulator, VolleyballMatch match, ref PlayerInput latchedInput, Action<MatchEvent> onEvent)
        {
            // Snapshots and client inputs both go out at most 30 times a second, whatever the
            // frame rate.
            const double SnapshotInterval = 1.0 / 30.0;
            const double InputSendInterval = 1.0 / 30.0;
            double now = _clock.Elapsed.TotalSeconds;

            if (IsHost)
            {
                // The caller keeps the accumulator between frames, so leftover time carries over.
                // With frameDt at 2.5 times FixedDt, two steps run and half a step is kept.
                accumulator += frameDt;
                // One input per slot, rebuilt for each step. Empty slots, and peers missing from
                // _peers, get default input.
                Span<PlayerInput> slotInputs = stackalloc PlayerInput[4];
                while (accumulator >= GameConfig.FixedDt)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        slotInputs[i] = default;
                        if (!Slots[i].IsHumanOccupied) continue;
                        if (Slots[i].PeerId == LocalPeerId)
                        {
                            // The host's own slot uses the caller's latched input.
                            slotInputs[i] = latchedInput;
                        }
                        else if (_peers.TryGetValue(Slots[i].PeerId, out var peer))
                        {
                            // Held fields from the latest input; presses only from the latched edges,
                            // so a press that came in one packet acts once.
                            PlayerInput input = peer.LatestInput;
                            input.JumpPressed = peer.LatchedEdges.JumpPressed;
                            input.HitPressed = peer.LatchedEdges.HitPressed;
                            input.SetPressed = peer.LatchedEdges.SetPressed;
                            input.DivePressed = peer.LatchedEdges.DivePressed;
                            input.CalloutPressed = peer.LatchedEdges.CalloutPressed;
                            slotInputs[i] = input;
                        }
                    }

                    match.StepOnlineHost(GameConfig.FixedDt, slotInputs);
                    accumulator -= GameConfig.FixedDt;

                    // One-shot presses are used by one step only, as in a local match.
                    ClearPresses(ref latchedInput);
                    // Presses are cleared after every step. When two steps run in one frame, the
                    // second sees held input but no repeated press.
                    foreach (var peer in _peers.Values) peer.LatchedEdges = default;

                    // Each event goes to the local callback and into the snapshot queue, and then
                    // the match's list is cleared so no event is raised twice.
                    foreach (var evt in match.Events)
                    {
                        onEvent(evt);
                        _pendingSnapshotEvents.Add(evt);
                    }
                    match.ClearEvents();
                }

                // The last snapshot goes out at once: the host stops stepping when the match is over.
                bool finished = match.State.Phase == MatchPhase.MatchFinished;
                // Snapshots are limited to one per 1/30 s however many steps ran, so only the
                // latest state goes out after several quick steps.
                if (now - _lastSnapshotSendTime >= SnapshotInterval || finished)
                {
                    _lastSnapshotSendTime = now;
                    // The pre-incremented sequence lets clients drop older or repeated snapshots.
                    byte[] snapshot = NetProtocol.WriteWorldSnapshot(++_snapshotSeq, match, _pendingSnapshotEvents);
                    // A snapshot carries up to eight events; the rest wait for the next one.
                    _pendingSnapshotEvents.RemoveRange(0, Math.Min(8, _pendingSnapshotEvents.Count));
                    // Regular snapshots go by UDP to each peer, and SendToPeer adds the relay only
                    // for peers without a confirmed path; the final snapshot is also published to
                    // the relay.
                    BroadcastToAllClients(snapshot, alsoSendViaRelay: finished);
                }
            }
            else
            {
                if (now - _lastInputSendTime >= InputSendInterval)
                {
                    _lastInputSendTime = now;
                    // Each input carries a sequence and the current Stopwatch timestamp. Presses
                    // latched since the last send travel in this packet and are cleared only after
                    // it is sent, so each press is sent once.
                    SendToHost(NetProtocol.WriteClientInput(LocalPeerId, ++_clientInputSeq, Stopwatch.GetTimestamp(), latchedInput));
                    ClearPresses(ref latchedInput);
                }

                match.StepOnlineClientVisuals(frameDt);

                // Events arrive with the snapshots that PollNetwork applied.
                foreach (var evt in match.Events) onEvent(evt);
                match.ClearEvents();
            }
        }

        /// <summary>
        /// Only the one-shot fields are reset; other fields of the input keep their values.
        /// </summary>
        private static void ClearPresses(ref PlayerInput input)
        {
            input.JumpPressed = false;
            input.HitPressed = false;
            input.SetPressed = false;
            input.DivePressed = false;
            input.CalloutPressed = TeammateCallout.None;
        }

        /// <summary>
        /// BinaryReader reads the magic and type in little-endian order, and packets with any other
        /// magic are ignored. The reader, positioned after the type byte, then goes to the handler
        /// for this session's role, and types that role does not handle fall through its switch.
        /// </summary>
        private void HandleIncomingPacket(byte[] data, IPEndPoint? remoteUdpEp, bool fromDirectUdp, double now, VolleyballMatch match)
        {
            using var ms = new MemoryStream(data);
            using var br = new BinaryReader(ms);

            uint magic = br.ReadUInt32();
            if (magic != NetProtocol.MagicHeader) return;

            var type = (NetPacketType)br.ReadByte();

            if (IsHost)
            {
                HandleHostPacket(type, br, remoteUdpEp, fromDirectUdp, now);
            }
            else
            {
                HandleClientPacket(type, br, remoteUdpEp, fromDirectUdp, match);
            }
        }

        /// <summary>
        /// Each case reads its fields in the order the matching NetProtocol writer produced them. A
        /// short packet throws EndOfStreamException, which the catch blocks in PollNetwork absorb.
        /// </summary>
        private void HandleHostPacket(NetPacketType type, BinaryReader br, IPEndPoint? remoteUdpEp, bool fromDirectUdp, double now)
        {
            switch (type)
            {
                case NetPacketType.HelloJoin:
                {
                    int peerId = br.ReadInt32();
                    if (peerId == LocalPeerId) break;
                    string code = br.ReadString();
                    // Hellos for another lobby code are ignored, because two codes can derive the
                    // same port.
                    if (!string.Equals(code, JoinCode, StringComparison.OrdinalIgnoreCase)) break;

                    string userName = br.ReadString();
                    var skin = (AeroSkinId)br.ReadByte();
                    var hat = (AeroHatId)br.ReadByte();
                    string pubEpStr = br.ReadString();
                    string lanEpStr = br.ReadString();

                    // Only the first hello seats a peer. Repeated hellos, which arrive every 0.65
                    // s until the client connects, just refresh its addresses and resend the
                    // welcome.
                    if (!_peers.TryGetValue(peerId, out var peer))
                    {
                        // In Duel1v1, with the host in slot 0 and slot 2 free, the peer gets slot
                        // 2. A second peer finds both slots taken, gets the fallback 2, and
                        // AssignPeerToSlot refuses it.
                        int assignedSlot = FindBestOpenSlot();
                        peer = new ConnectedPeer
                        {
                            PeerId = peerId,
                            Username = userName,
                            SkinId = skin,
                            HatId = hat,
                            AssignedSlot = assignedSlot
                        };
                        _peers[peerId] = peer;
                        // With every slot taken the peer owns none.
                        if (!AssignPeerToSlot(peerId, assignedSlot, userName, skin, hat)) peer.AssignedSlot = -1;
                        StatusText = $"{userName} joined the lobby!";
                    }

                    peer.LastSeenTime = now;
                    // Only a datagram received on the socket proves a direct path; relay packets
                    // carry no endpoint.
                    if (fromDirectUdp && remoteUdpEp != null)
                    {
                        peer.DirectUdpEndpoint = remoteUdpEp;
                        peer.DirectUdpConfirmed = true;
                    }

                    // The peer's self-reported addresses become extra targets for sends and
                    // punches; empty or unparsable text leaves the old value.
                    if (TryParseEndpoint(pubEpStr, out var parsedPub)) peer.PublicStunEndpoint = parsedPub;
                    if (TryParseEndpoint(lanEpStr, out var parsedLan)) peer.LanEndpoint = parsedLan;

                    // The welcome goes both direct and via the relay, since the client may not yet
                    // be reachable directly. It also carries the host's own addresses, which the
                    // client then punches towards.
                    byte[] welcome = NetProtocol.WriteHostWelcome(LocalPeerId, peerId, JoinCode, _localPublicEpStr, _localLanEpStr);
                    SendToPeer(peer, welcome, alsoViaRelay: true);
                    // Every client hears about the new seat at once, without waiting for the next
                    // 0.35 s tick.
                    BroadcastLobbyState();
                    break;
                }

                case NetPacketType.HolePunch:
                {
                    int peerId = br.ReadInt32();
                    if (peerId == LocalPeerId) break;
                    string code = br.ReadString();
                    long stamp = br.ReadInt64();
                    if (!string.Equals(code, JoinCode, StringComparison.OrdinalIgnoreCase)) break;

                    // Punches from peers that never sent a hello are ignored.
                    if (_peers.TryGetValue(peerId, out var peer))
                    {
                        peer.LastSeenTime = now;
                        if (fromDirectUdp && remoteUdpEp != null)
                        {
                            peer.DirectUdpEndpoint = remoteUdpEp;
                            peer.DirectUdpConfirmed = true;
                            // Echo directly
                            byte[] echo = NetProtocol.WriteHolePunch(LocalPeerId, JoinCode, stamp);
                            // The echo returns the client's stamp unchanged so the client can time
                            // the round trip, and it goes only to the address the punch came from.
                            SendRawUdp(echo, remoteUdpEp);
                        }
                    }
                    break;
                }

                case NetPacketType.SlotRequest:
                {
                    int peerId = br.ReadInt32();
                    if (peerId == LocalPeerId) break;
                    int targetSlot = br.ReadInt32();
                    string name = br.ReadString();
                    var skin = (AeroSkinId)br.ReadByte();
                    var hat = (AeroHatId)br.ReadByte();

                    // The profile fields are stored even when the seat change is refused;
                    // AssignedSlot changes only on success, and the broadcast shows the client the
                    // result either way.
                    if (_peers.TryGetValue(peerId, out var peer))
                    {
                        peer.LastSeenTime = now;
                        peer.Username = name;
                        peer.SkinId = skin;
                        peer.HatId = hat;
                        if (AssignPeerToSlot(peerId, targetSlot, name, skin, hat))
                            peer.AssignedSlot = targetSlot;
                        BroadcastLobbyState();
                    }
                    break;
                }

                case NetPacketType.ClientInput:
                {
                    PlayerInput input = NetProtocol.ReadClientInput(br, out int peerId, out uint seq, out long stamp);
                    if (peerId == LocalPeerId) break;

                    if (_peers.TryGetValue(peerId, out var peer))
                    {
                        peer.LastSeenTime = now;
                        if (fromDirectUdp && remoteUdpEp != null)
                        {
                            peer.DirectUdpEndpoint = remoteUdpEp;
                            peer.DirectUdpConfirmed = true;
                        }

                        // Older inputs are dropped and an equal sequence is accepted again. For
                        // example, after seq 12 a late seq 11 is ignored.
                        if (seq >= peer.LatestInputSeq)
                        {
                            peer.LatestInputSeq = seq;
                            peer.LatestInput = input;
                            // Presses are OR-ed into LatchedEdges until a simulation step consumes
                            // them, so a press seen in any packet between two steps survives a
                            // later packet that has it cleared. For callouts, the newest value
                            // other than None wins.
                            PlayerInput latched = peer.LatchedEdges;
                            latched.JumpPressed = peer.LatchedEdges.JumpPressed || input.JumpPressed;
                            latched.HitPressed = peer.LatchedEdges.HitPressed || input.HitPressed;
                            latched.SetPressed = peer.LatchedEdges.SetPressed || input.SetPressed;
                            latched.DivePressed = peer.LatchedEdges.DivePressed || input.DivePressed;
                            latched.CalloutPressed = input.CalloutPressed != TeammateCallout.None ? input.CalloutPressed : peer.LatchedEdges.CalloutPressed;
                            peer.LatchedEdges = latched;
                        }
                    }
                    break;
                }
            }
        }

        private void HandleClientPacket(NetPacketType type, BinaryReader br, IPEndPoint? remoteUdpEp, bool fromDirectUdp, VolleyballMatch match)
        {
            switch (type)
            {
                case NetPacketType.HostWelcome:
                {
                    int peerId = br.ReadInt32();
                    int targetId = br.ReadInt32();
                    // Welcomes addressed to another peer are ignored, because the host also
                    // publishes every welcome to the relay.
                    if (peerId == LocalPeerId || targetId != LocalPeerId) break;

                    string code = br.ReadString();
                    if (!string.Equals(code, JoinCode, StringComparison.OrdinalIgnoreCase)) break;

                    string pubEpStr = br.ReadString();
                    string lanEpStr = br.ReadString();
                    // Parsed host addresses replace the loopback guess set in JoinLobby.
                    if (TryParseEndpoint(pubEpStr, out var parsedPub)) _hostPublicEp = parsedPub;
                    if (TryParseEndpoint(lanEpStr, out var parsedLan)) _hostLanEp = parsedLan;

                    if (fromDirectUdp && remoteUdpEp != null)
                    {
                        _hostDirectUdpEp = remoteUdpEp;
                        _hostDirectUdpConfirmed = true;
                    }

                    // The connected flag stops the repeated hellos in PollNetwork, and punches go
                    // out at once instead of waiting for the 0.45 s tick.
                    IsConnected = true;
                    StatusText = $"Connected to Lobby {JoinCode}!";

                    SendUdpHolePunchesFromClient();
                    break;
                }

                case NetPacketType.HolePunch:
                {
                    int peerId = br.ReadInt32();
                    if (peerId == LocalPeerId) break;
                    string code = br.ReadString();
                    long stamp = br.ReadInt64();
                    if (!string.Equals(code, JoinCode, StringComparison.OrdinalIgnoreCase)) break;

                    // Any punch from the host that arrives directly, echo or not, confirms the
                    // path.
                    if (fromDirectUdp && remoteUdpEp != null)
                    {
                        _hostDirectUdpEp = remoteUdpEp;
                        _hostDirectUdpConfirmed = true;
                    }

                    // Only an echo of this client's own stamp times the ping; the host's own punches
                    // carry no stamp.
                    long elapsedTicks = Stopwatch.GetTimestamp() - stamp;
                    // With a Stopwatch frequency of 10,000,000 ticks per second, 450,000 elapsed
                    // ticks give 45 ms. Results of 2000 ms or more are discarded.
                    if (stamp != 0 && elapsedTicks > 0)
                    {
                        int measured = (int)(elapsedTicks * 1000.0 / Stopwatch.Frequency);
                        if (measured >= 0 && measured < 2000) ClientPingMs = measured;
                    }
                    break;
                }

                case NetPacketType.LobbyState:
                {
                    string code = br.ReadString();
                    if (!string.Equals(code, JoinCode, StringComparison.OrdinalIgnoreCase)) break;

                    if (fromDirectUdp && remoteUdpEp != null)
                    {
                        _hostDirectUdpEp = remoteUdpEp;
                        _hostDirectUdpConfirmed = true;
                    }

                    var mode = (GameMode)br.ReadByte();
                    var diff = (Difficulty)br.ReadByte();
                    int winScore = br.ReadInt32();
                    bool started = br.ReadBoolean();

                    // The stage is not in the packet and is always Beach on the client.
                    LobbySettings = new MatchSettings(mode, StageType.Beach, diff, winScore);

                    int slotCount = br.ReadByte();
                    // At most four entries are read, and the per-slot fields, including the 16-bit
                    // ping, must match WriteLobbyState exactly. Slots missing from the packet keep
                    // their old contents, and entries with an index of 4 or more are read but
                    // discarded.
                    for (int s = 0; s < slotCount && s < 4; s++)
                    {
                        int idx = br.ReadByte();
                        var slotInfo = new LobbySlotInfo
                        {
                            SlotIndex = idx,
                            IsHumanOccupied = br.ReadBoolean(),
                            PeerId = br.ReadInt32(),
                            Username = br.ReadString(),
                            SkinId = (AeroSkinId)br.ReadByte(),
                            HatId = (AeroHatId)br.ReadByte(),
                            PingMs = br.ReadInt16()
                        };
                        if (idx < Slots.Length) Slots[idx] = slotInfo;
                    }

                    // A lobby state marks the client connected even if no HostWelcome has arrived.
                    IsConnected = true;
                    StatusText = $"In Lobby {JoinCode} ({ConnectedHumanCount} Players)";

                    // A started flag still starts the match on a client that did not get
                    // StartMatch, and it does so only once.
                    if (started && !MatchStarted)
                    {
                        MatchStarted = true;
                        _pendingStartMatchTrigger = true;
                    }
                    break;
                }

                case NetPacketType.StartMatch:
                {
                    var mode = (GameMode)br.ReadByte();
                    var diff = (Difficulty)br.ReadByte();
                    int winScore = br.ReadInt32();
                    LobbySettings = new MatchSettings(mode, StageType.Beach, diff, winScore);

                    int slotCount = br.ReadByte();
                    // This slot layout has no ping field, unlike LobbyState, so the reads must
                    // follow WriteStartMatch, and PingMs keeps its default.
                    for (int s = 0; s < slotCount && s < 4; s++)
                    {
                        int idx = br.ReadByte();
                        var slotInfo = new LobbySlotInfo
                        {
                            SlotIndex = idx,
                            IsHumanOccupied = br.ReadBoolean(),
                            PeerId = br.ReadInt32(),
                            Username = br.ReadString(),
                            SkinId = (AeroSkinId)br.ReadByte(),
                            HatId = (AeroHatId)br.ReadByte()
                        };
                        if (idx < Slots.Length) Slots[idx] = slotInfo;
                    }

                    // The trigger is set again by every StartMatch packet that arrives.
                    MatchStarted = true;
                    _pendingStartMatchTrigger = true;
                    break;
                }

                case NetPacketType.WorldSnapshot:
                {
                    uint snapSeq = br.ReadUInt32();
                    // Old or repeated snapshots are dropped unless they trail by 30000 or more,
                    // which lets a restarted or wrapped counter through. With newest 500, an
                    // incoming 499 is dropped; with newest 40000, an incoming 3 is accepted.
                    if (snapSeq <= _latestReceivedSnapshotSeq && _latestReceivedSnapshotSeq - snapSeq < 30000U) break;
                    _latestReceivedSnapshotSeq = snapSeq;

                    if (fromDirectUdp && remoteUdpEp != null)
                    {
                        _hostDirectUdpEp = remoteUdpEp;
                        _hostDirectUdpConfirmed = true;
                    }

                    // The reader stands just past the sequence, so ApplyOnlineSnapshot must read
                    // the rest in the layout WriteWorldSnapshot wrote.
                    match.ApplyOnlineSnapshot(br);
                    break;
                }
            }
        }

        /// <summary>
        /// Opens the shared socket, records its LAN endpoint, starts a STUN lookup on a worker task
        /// and starts the relay for this code. Of these steps, only the fallback bind to port 0 can
        /// throw to the caller.
        /// </summary>
        private void OpenSocketAndRelay(string joinCode, int preferredPort)
        {
            // Non-blocking mode lets the receive loop return at once, and broadcast must be
            // enabled for the LAN hello.
            _udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
            {
                Blocking = false,
                EnableBroadcast = true
            };

            try { _udp.IOControl((IOControlCode)(-1744830452), new byte[] { 0, 0, 0, 0 }, null); } catch { }

            bool portBound = false;
            // A host asks for the derived port. If it is taken, the socket gets an ephemeral port,
            // and clients reach the host through its reported addresses or the relay.
            if (preferredPort > 0)
            {
                try
                {
                    _udp.Bind(new IPEndPoint(IPAddress.Any, preferredPort));
                    portBound = true;
                }
                catch { }
            }

            if (!portBound)
            {
                _udp.Bind(new IPEndPoint(IPAddress.Any, 0));
            }

            int localPort = (_udp.LocalEndPoint as IPEndPoint)?.Port ?? preferredPort;

            // The task keeps this reference, so it goes on using the same socket even after Stop
            // sets _udp to null.
            var capturedSocket = _udp;

            // Discover local LAN IP
            string lanIp = StunHelper.GetLocalLanIp();
            _localLanEpStr = $"{lanIp}:{localPort}";

            // Non-blocking background STUN request (under 600ms, never stalls the game loop)
            _ = Task.Run(() =>
            {
                try
                {
                    // Asked from the game socket itself, so the mapping found is the one peers reach.
                    var pubEp = StunHelper.DiscoverPublicEndpoint(capturedSocket, 550);
                    // The field is written only when an endpoint is found. Hellos and welcomes
                    // sent before then carry an empty public address, and later ones pick up the
                    // value.
                    if (pubEp != null)
                    {
                        _localPublicEpStr = $"{pubEp.Address}:{pubEp.Port}";
                    }
                }
                catch { }
            });

            // Start relay in the background!
            _relay = new MqttRendezvousRelay();
            _relay.ConnectInBackground(joinCode);
        }

        /// <summary>
        /// Sends the hello over every path at once: the relay, loopback and broadcast on the
        /// derived port, and the host's known public and LAN addresses.
        /// </summary>
        private void SendClientHello(PlayerProfile profile)
        {
            // Stamping the time here lets both the first send and the repeats restart the 0.65 s
            // interval.
            _lastHelloSendTime = _clock.Elapsed.TotalSeconds;
            byte[] pkt = NetProtocol.WriteHelloJoin(LocalPeerId, JoinCode, profile.Username, profile.EquippedSkin, profile.EquippedHat, _localPublicEpStr, _localLanEpStr);

            // MQTT Worldwide Relay
            _relay?.Publish(pkt);

            // Fast Direct LAN Broadcast & Loopback; VOLLI_LAN_BROADCAST replaces the broadcast address
            int derivedPort = GetDeterministicPortForCode(JoinCode);
            SendRawUdp(pkt, new IPEndPoint(IPAddress.Loopback, derivedPort));
            // A missing or unparsable variable falls back to the limited broadcast address
            // 255.255.255.255.
            var broadcast = IPAddress.TryParse(Environment.GetEnvironmentVariable("VOLLI_LAN_BROADCAST"), out var lanBroadcast) ? lanBroadcast : IPAddress.Broadcast;
            SendRawUdp(pkt, new IPEndPoint(broadcast, derivedPort));

            if (_hostPublicEp != null) SendRawUdp(pkt, _hostPublicEp);
            if (_hostLanEp != null) SendRawUdp(pkt, _hostLanEp);
        }

        private void SendUdpHolePunchesFromHost()
        {
            // No stamp: the host's clock means nothing to a client's ping.
            byte[] pkt = NetProtocol.WriteHolePunch(LocalPeerId, JoinCode, 0);
            // Each peer gets the punch at every known address, so whichever one gets through can
            // confirm the path.
            foreach (var peer in _peers.Values)
            {
                if (peer.DirectUdpEndpoint != null) SendRawUdp(pkt, peer.DirectUdpEndpoint);
                if (peer.PublicStunEndpoint != null) SendRawUdp(pkt, peer.PublicStunEndpoint);
                if (peer.LanEndpoint != null) SendRawUdp(pkt, peer.LanEndpoint);
            }
        }

        private void SendUdpHolePunchesFromClient()
        {
            // The current Stopwatch timestamp rides in the punch; the host echoes it back, and
            // HandleClientPacket turns the difference into ClientPingMs.
            byte[] pkt = NetProtocol.WriteHolePunch(LocalPeerId, JoinCode, Stopwatch.GetTimestamp());
            if (_hostDirectUdpEp != null) SendRawUdp(pkt, _hostDirectUdpEp);
            if (_hostPublicEp != null) SendRawUdp(pkt, _hostPublicEp);
            if (_hostLanEp != null) SendRawUdp(pkt, _hostLanEp);
        }

        public void BroadcastLobbyState()
        {
            if (!IsHost) return;

            // In Duel1v1 a player found in slot 1 is moved to slot 2 when that slot is free,
            // because duels only use slots 0 and 2.
            if (LobbySettings.Mode == GameMode.Duel1v1 && Slots[1].IsHumanOccupied && !Slots[2].IsHumanOccupied)
            {
                Slots[2] = Slots[1] with { SlotIndex = 2 };
                Slots[1] = new LobbySlotInfo { SlotIndex = 1 };
            }

            // The started flag lets a client that missed StartMatch begin from this packet.
            byte[] pkt = NetProtocol.WriteLobbyState(JoinCode, LobbySettings, Slots, MatchStarted);
            BroadcastToAllClients(pkt, alsoSendViaRelay: true);
        }

        private void BroadcastToAllClients(byte[] pkt, bool alsoSendViaRelay)
        {
            // Every known peer gets the packet by its best direct route, and SendToPeer adds the
            // relay for unconfirmed peers. With alsoSendViaRelay set, the condition below holds
            // for any peer count, so the relay receives the packet whenever one exists.
            bool hasUnconfirmedPeer = _peers.Count == 0;
            foreach (var peer in _peers.Values)
            {
                SendToPeer(peer, pkt, alsoViaRelay: false);
                if (!peer.DirectUdpConfirmed) hasUnconfirmedPeer = true;
            }

            if (alsoSendViaRelay && (hasUnconfirmedPeer || _peers.Count > 0))
            {
                _relay?.Publish(pkt);
            }
        }

        private void SendToPeer(ConnectedPeer peer, byte[] pkt, bool alsoViaRelay)
        {
            // A known direct endpoint is used alone; otherwise both reported addresses are tried.
            // The relay copy goes out when asked for or while the direct path is unconfirmed.
            if (peer.DirectUdpEndpoint != null)
                SendRawUdp(pkt, peer.DirectUdpEndpoint);
            else
            {
                if (peer.PublicStunEndpoint != null) SendRawUdp(pkt, peer.PublicStunEndpoint);
                if (peer.LanEndpoint != null) SendRawUdp(pkt, peer.LanEndpoint);
            }

            if (alsoViaRelay || !peer.DirectUdpConfirmed)
                _relay?.Publish(pkt);
        }

        private void SendToHost(byte[] pkt)
        {
            // After confirmation the host is reached by direct UDP alone; before that, every
            // candidate address and the relay each get a copy.
            if (_hostDirectUdpConfirmed && _hostDirectUdpEp != null)
            {
                SendRawUdp(pkt, _hostDirectUdpEp);
                return;
            }

            if (_hostDirectUdpEp != null) SendRawUdp(pkt, _hostDirectUdpEp);
            if (_hostPublicEp != null) SendRawUdp(pkt, _hostPublicEp);
            if (_hostLanEp != null) SendRawUdp(pkt, _hostLanEp);

            _relay?.Publish(pkt);
        }

        private void SendRawUdp(byte[] pkt, IPEndPoint ep)
        {
            if (_udp == null) return;
            // Send errors are swallowed, so a failing address never stops the other targets being
            // tried.
            try
            {
                _udp.SendTo(pkt, ep);
            }
            catch
            {
                // Socket was disposed or closed concurrently by the main thread.
            }
        }

        private int FindBestOpenSlot()
        {
            var settings = LobbySettings;
            // Duels try slot 2 then 0, and teams try 2, 1, 3 and then 0. When all of them are
            // taken it still returns 2, and AssignPeerToSlot's refusal leaves the peer unseated.
            int[] preference = settings.Mode == GameMode.Duel1v1
                ? new[] { 2, 0 }
                : new[] { 2, 1, 3, 0 };

            foreach (int idx in preference)
                if (!Slots[idx].IsHumanOccupied) return idx;
            return 2;
        }

        private bool AssignPeerToSlot(int peerId, int targetSlot, string username, AeroSkinId skin, AeroHatId hat)
        {
            // Refuses slots out of range or held by someone else. Otherwise it frees any slot this
            // peer already holds and seats it in the target, so a peer never holds two slots, and
            // re-requesting its own slot just rewrites the details.
            if (targetSlot < 0 || targetSlot > 3) return false;
            if (Slots[targetSlot].IsHumanOccupied && Slots[targetSlot].PeerId != peerId) return false;

            for (int i = 0; i < 4; i++)
            {
                if (Slots[i].IsHumanOccupied && Slots[i].PeerId == peerId)
                {
                    Slots[i] = new LobbySlotInfo { SlotIndex = i };
                }
            }

            // The name is sanitized here, so callers may pass raw text.
            Slots[targetSlot] = new LobbySlotInfo
            {
                SlotIndex = targetSlot,
                IsHumanOccupied = true,
                PeerId = peerId,
                Username = NetProtocol.SanitizeName(username),
                SkinId = skin,
                HatId = hat,
                PingMs = peerId == LocalPeerId ? 0 : 22
            };
            return true;
        }

        private void ResetSlots()
        {
            // Each slot becomes unoccupied with peer id 0, a skin chosen by index and a visor on
            // odd slots only.
            for (int i = 0; i < 4; i++)
            {
                Slots[i] = new LobbySlotInfo
                {
                    SlotIndex = i,
                    IsHumanOccupied = false,
                    PeerId = 0,
                    Username = "AI BOT",
                    SkinId = i == 0 ? AeroSkinId.SkyAqua : i == 1 ? AeroSkinId.EmeraldMint : i == 2 ? AeroSkinId.SunsetCoral : AeroSkinId.GoldenSun,
                    HatId = i % 2 == 0 ? AeroHatId.None : AeroHatId.AeroVisor
                };
            }
        }

        private static string GenerateRandomJoinCode()
        {
            Span<char> chars = stackalloc char[6];
            // Each of the six characters is picked uniformly from CodeAlphabet into a stack
            // buffer.
            for (int i = 0; i < 6; i++)
            {
                chars[i] = CodeAlphabet[Random.Shared.Next(CodeAlphabet.Length)];
            }
            return new string(chars);
        }

        /// <summary>
        /// Host and client derive the same port from the code. Each uppercase character is XOR-ed
        /// into a 32-bit hash, which is then multiplied with uint wraparound, and the result is
        /// folded into 41000..46999. If the final hash mod 6000 is 1234, the port is 42234, and
        /// distinct codes can share a port.
        /// </summary>
        public static int GetDeterministicPortForCode(string code)
        {
            uint hash = 2166136261u;
            string cleaned = code.ToUpperInvariant();
            for (int i = 0; i < cleaned.Length; i++)
            {
                char c = cleaned[i];
                hash ^= c;
                hash *= 16777619u;
            }
            return 41000 + (int)(hash % 6000u);
        }

        /// <summary>
        /// Empty or whitespace text returns false with ep null; anything else is left to
        /// IPEndPoint.TryParse, which takes address:port text.
        /// </summary>
        private static bool TryParseEndpoint(string str, out IPEndPoint? ep)
        {
            ep = null;
            if (string.IsNullOrWhiteSpace(str)) return false;
            return IPEndPoint.TryParse(str, out ep);
        }

        /// <summary>
        /// Disposing only stops the session, so the same instance can host or join again.
        /// </summary>
        public void Dispose() => Stop();
    }
}
