using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using GallaVio.Core;
using GallaVio.Networking;
using GallaVio.Simulation;
using Xunit;

namespace Volli.Tests;

/// <summary>
/// Host and client sessions in one process, through mosquitto on 127.0.0.1:1883 and coturn's STUN
/// on 127.0.0.1:3478 (started by .ci/run). Tests in one class run one at a time, so the settings
/// set here hold for each test.
/// </summary>
public class NetworkTests
{
    public NetworkTests()
    {
        Environment.SetEnvironmentVariable("VOLLI_MQTT_BROKERS", "127.0.0.1:1883");
        Environment.SetEnvironmentVariable("VOLLI_STUN_SERVERS", "127.0.0.1:3478");
        Environment.SetEnvironmentVariable("VOLLI_LAN_BROADCAST", "127.255.255.255");
    }

    private static bool Pump(Func<bool> done, Action step, int timeoutMs = 8000)
    {
        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < timeoutMs)
        {
            step();
            if (done()) return true;
            Thread.Sleep(10);
        }
        return false;
    }

    private static void AssertSameSlot(LobbySlotInfo expected, LobbySlotInfo actual, bool withPing)
    {
        Assert.Equal(expected.SlotIndex, actual.SlotIndex);
        Assert.Equal(expected.IsHumanOccupied, actual.IsHumanOccupied);
        Assert.Equal(expected.PeerId, actual.PeerId);
        Assert.Equal(expected.Username, actual.Username);
        Assert.Equal(expected.SkinId, actual.SkinId);
        Assert.Equal(expected.HatId, actual.HatId);
        if (withPing) Assert.Equal(expected.PingMs, actual.PingMs);
    }

    [Fact]
    public void ClientJoinsByCode_HostStarts_InputAndSnapshotsCrossBothWays()
    {
        var hostProfile = new PlayerProfile { Username = "HOSTY", EquippedSkin = AeroSkinId.GoldenSun, EquippedHat = AeroHatId.GoldenCrown };
        var clientProfile = new PlayerProfile { Username = "  CLIENTINA  ", EquippedSkin = AeroSkinId.CyberViolet, EquippedHat = AeroHatId.TwinAntennae };
        using var host = new NetworkSession();
        using var client = new NetworkSession();
        var clientClock = Stopwatch.StartNew(); // never ahead of the client session's own clock
        var hostMatch = new VolleyballMatch();
        var clientMatch = new VolleyballMatch();

        host.HostLobby(hostProfile, new MatchSettings(GameMode.Team2v2, StageType.Beach, Difficulty.Ace, 11));
        client.JoinLobby(host.JoinCode.ToLowerInvariant().Insert(3, "-"), clientProfile);
        void PollBoth()
        {
            host.PollNetwork(hostProfile, hostMatch);
            client.PollNetwork(clientProfile, clientMatch);
        }

        // The lobby state written by the host is read back field by field by the client.
        Assert.True(Pump(() => client.IsConnected && client.Slots[2].PeerId == client.LocalPeerId && host.Slots[2].IsHumanOccupied, PollBoth));
        Assert.Equal("CLIENTINA", host.Slots[2].Username);
        Assert.Equal(2, host.ConnectedHumanCount);
        Assert.Equal(host.LobbySettings, client.LobbySettings);
        for (int i = 0; i < 4; i++) AssertSameSlot(host.Slots[i], client.Slots[i], withPing: true);
        Assert.Equal(2, client.GetLocalSlotIndex());

        // Settings changed just before the start travel only in the start message.
        host.LobbySettings = new MatchSettings(GameMode.Team2v2, StageType.Beach, Difficulty.Casual, 7);
        host.TriggerHostStartMatch();
        Assert.True(host.ConsumeStartMatchTrigger());
        hostMatch.StartOnlineMatch(host.LobbySettings, host.Slots, host.LocalPeerId);
        Assert.True(Pump(client.ConsumeStartMatchTrigger, PollBoth));
        Assert.True(client.MatchStarted);
        Assert.Equal(host.LobbySettings, client.LobbySettings);
        for (int i = 0; i < 4; i++) AssertSameSlot(host.Slots[i], client.Slots[i], withPing: false);
        clientMatch.StartOnlineMatch(client.LobbySettings, client.Slots, client.LocalPeerId);
        Assert.Equal(2, clientMatch.LocalPlayerId);

        // The client walks toward +X; the host's match moves the client's player.
        float hostAcc = 0f, clientAcc = 0f;
        PlayerInput hostInput = default, clientInput = default;
        var clientEvents = new List<MatchEvent>();
        var hostEvents = new List<MatchEvent>();
        Player remote = hostMatch.Players.Single(p => p.LobbySlotIndex == 2);
        float startX = remote.Position.X;
        void Frame()
        {
            host.PollNetwork(hostProfile, hostMatch);
            host.StepOnlineMatch(1f / 60f, ref hostAcc, hostMatch, ref hostInput, hostEvents.Add);
            client.PollNetwork(clientProfile, clientMatch);
            client.StepOnlineMatch(1f / 60f, ref clientAcc, clientMatch, ref clientInput, clientEvents.Add);
        }

        clientInput = new PlayerInput { MoveXZ = new Vector2(1f, 0f), JumpPressed = true };
        hostInput = new PlayerInput { CalloutPressed = TeammateCallout.Mine };
        // The client sends its input once 1/30 s has passed on its session's clock.
        SpinWait.SpinUntil(() => clientClock.Elapsed.TotalSeconds >= 1.0 / 30.0);
        Frame();
        Assert.Equal(TeammateCallout.None, hostInput.CalloutPressed); // used by the first step
        Assert.False(clientInput.JumpPressed);                        // sent once
        Assert.True(Pump(() => remote.Position.X > startX + 1f, () => { clientInput.MoveXZ = new Vector2(1f, 0f); Frame(); }));

        // Once the client stands still, the snapshots bring the host's positions to the client.
        clientInput = default;
        Pump(() => false, Frame, 800);
        foreach (var p in hostMatch.Players.Where(p => p.IsHuman))
            Assert.True(Vector3.Distance(p.Position, clientMatch.Players.Single(c => c.Id == p.Id).Position) < 0.25f);
        Assert.Equal(hostMatch.State.Phase, clientMatch.State.Phase);
        Assert.True(Vector3.Distance(hostMatch.Wind.CurrentWind, clientMatch.Wind.CurrentWind) < 0.3f);
        // The client's own start whistle, and the host's, carried by a snapshot.
        Assert.Contains(hostEvents, e => e.Sound == SoundEvent.Whistle);
        Assert.True(clientEvents.Count(e => e.Sound == SoundEvent.Whistle) >= 2);
    }

    [Fact]
    public void RelayAlone_CarriesJoinAndWelcome_WithoutDirectUdp()
    {
        var hostProfile = new PlayerProfile { Username = "HOSTY" };
        using var host = new NetworkSession();
        var match = new VolleyballMatch();
        host.HostLobby(hostProfile, MatchSettings.Default);
        Assert.True(Pump(() => host.ConnectionBadge.StartsWith("Worldwide Ready (127.0.0.1)"), () => host.PollNetwork(hostProfile, match)));

        // A peer with no UDP socket and no endpoints to offer: only the broker links the two.
        using var relay = new MqttRendezvousRelay();
        relay.ConnectInBackground(host.JoinCode);
        const int peerId = 4242;
        byte[] hello = NetProtocol.WriteHelloJoin(peerId, host.JoinCode, "RELAYED", AeroSkinId.SunsetCoral, AeroHatId.BubbleHalo, "", "");
        // A truncated copy ahead of it is dropped, and the session goes on.
        relay.Publish(hello[..7]);
        relay.Publish(hello);

        bool welcomed = false;
        Assert.True(Pump(() => welcomed, () =>
        {
            host.PollNetwork(hostProfile, match);
            while (relay.IncomingPackets.TryDequeue(out byte[]? pkt))
            {
                using var br = new BinaryReader(new MemoryStream(pkt));
                if (br.ReadUInt32() == NetProtocol.MagicHeader && (NetPacketType)br.ReadByte() == NetPacketType.HostWelcome)
                    welcomed = br.ReadInt32() == host.LocalPeerId && br.ReadInt32() == peerId;
            }
        }));
        Assert.True(relay.IsConnected);
        Assert.Contains(host.Slots, s => s.PeerId == peerId && s.Username == "RELAYED" && s.HatId == AeroHatId.BubbleHalo);
    }

    [Fact]
    public void ClientInANewLobby_AppliesTheNewHostsSnapshotsFromTheFirst()
    {
        var profile = new PlayerProfile();
        using var client = new NetworkSession();
        var clientMatch = new VolleyballMatch();
        var hostMatch = new VolleyballMatch();
        hostMatch.State.HomeScore = 3;
        // A first lobby's host is far into its count; a second, new host starts again at 1.
        foreach (var (code, seq) in new[] { ("SEQFAR", 20000u), ("SEQNEW", 1u) })
        {
            client.JoinLobby(code, profile);
            using var relay = new MqttRendezvousRelay();
            relay.ConnectInBackground(code);
            clientMatch.State.HomeScore = 0;
            Assert.True(Pump(() => clientMatch.State.HomeScore == 3, () =>
            {
                if (relay.IsConnected) relay.Publish(NetProtocol.WriteWorldSnapshot(seq, hostMatch, []));
                client.PollNetwork(profile, clientMatch);
            }), code);
        }
    }

    [Fact]
    public void Stun_ReturnsMappedAddress_OrNullWhenNoServerAnswers()
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        Assert.Equal(socket.LocalEndPoint, StunHelper.DiscoverPublicEndpoint(socket, 1000));

        int silentPort;
        using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        {
            probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            silentPort = ((IPEndPoint)probe.LocalEndPoint!).Port;
        }
        Environment.SetEnvironmentVariable("VOLLI_STUN_SERVERS", $"127.0.0.1:{silentPort}");
        var watch = Stopwatch.StartNew();
        Assert.Null(StunHelper.DiscoverPublicEndpoint(socket, 300));
        Assert.InRange(watch.ElapsedMilliseconds, 250, 2000);
    }
}
