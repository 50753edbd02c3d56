/*
 * Encodes the game's UDP packets into byte arrays and holds the lobby slot and connected-peer
 * records they are built from. Every writer starts with the same four-byte header and a one-byte
 * packet type, then writes fields in a fixed order with BinaryWriter. A reader must take them back
 * in exactly that order, since there are no field tags. Lobby state and match start share one slot
 * layout through WriteSlot. Client input is the one packet that also has a reader here.
 */
using System.Net;
using System.Numerics;
using System.Net.Sockets;
using System.Text.Json;
using Raylib_cs;
using GallaVio.Core;
using GallaVio.Simulation;

namespace GallaVio.Networking;

/// <summary>
/// One seat in the lobby, as sent in lobby state and match start packets.
/// </summary>
public struct LobbySlotInfo
{
    public int SlotIndex;
    public bool IsHumanOccupied;
    public int PeerId;
    public string Username;
    public AeroSkinId SkinId;
    public AeroHatId HatId;
    public int PingMs;

    /// <summary>
    /// Seats 0 and 1 are Home and every higher index is Away; for example, slot 3 gives Away with
    /// TeamSlot 1.
    /// </summary>
    public Team Team => SlotIndex < 2 ? Team.Home : Team.Away;
    public int TeamSlot => SlotIndex % 2;
}

public static class NetProtocol
{
    /// <summary>
    /// Every packet begins with this value, so a receiver can reject datagrams that are not from
    /// this protocol.
    /// </summary>
    public const uint MagicHeader = 0x534B5956; // "SKYV"

    /// <summary>
    /// Layout after the header and type: peer id, join code, sanitized name, skin byte, hat byte,
    /// public endpoint, LAN endpoint. Strings are length-prefixed by BinaryWriter, and null ones
    /// are written empty so the reader's field order never shifts.
    /// </summary>
    public static byte[] WriteHelloJoin(int clientPeerId, string joinCode, string username, AeroSkinId skin, AeroHatId hat, string publicEp, string lanEp)
    {
        using MemoryStream ms = new MemoryStream(128);
        using BinaryWriter bw = new BinaryWriter(ms);
        bw.Write(MagicHeader);
        bw.Write((byte)NetPacketType.HelloJoin); // CMD = Join Hello
        bw.Write(clientPeerId);
        bw.Write(joinCode ?? string.Empty);
        bw.Write(SanitizeName(username));
        bw.Write((byte)skin);
        bw.Write((byte)hat);
        bw.Write(publicEp ?? string.Empty);
        bw.Write(lanEp ?? string.Empty);
        return ms.ToArray();
    }

    /// <summary>
    /// Answers a join: host id, the id of the client being welcomed, the join code and the host's
    /// public and LAN endpoint strings.
    /// </summary>
    public static byte[] WriteHostWelcome(int hostPeerId, int targetClientPeerId, string joinCode, string hostPublicEp, string hostLanEp)
    {
        using MemoryStream ms = new MemoryStream(96);
        using BinaryWriter bw = new BinaryWriter(ms);
        bw.Write(MagicHeader);
        bw.Write((byte)NetPacketType.HostWelcome); // CMD = Host Welcome response
        bw.Write(hostPeerId);
        bw.Write(targetClientPeerId);
        bw.Write(joinCode ?? string.Empty);
        bw.Write(hostPublicEp ?? string.Empty);
        bw.Write(hostLanEp ?? string.Empty);
        return ms.ToArray();
    }

    /// <summary>
    /// Small packet carrying the sender id, join code and a send time in ticks, so the receiver can
    /// also measure delay from it.
    /// </summary>
    public static byte[] WriteHolePunch(int senderPeerId, string joinCode, long sentTicks)
    {
        using MemoryStream ms = new MemoryStream(32);
        using BinaryWriter bw = new BinaryWriter(ms);
        bw.Write(MagicHeader);
        bw.Write((byte)NetPacketType.HolePunch); // CMD = UDP Punch packet
        bw.Write(senderPeerId);
        bw.Write(joinCode ?? string.Empty);
        bw.Write(sentTicks);
        return ms.ToArray();
    }

    /// <summary>
    /// Writes the match settings, the started flag and a one-byte slot count, then each slot.
    /// Unlike the match start packet, each slot here is followed by its ping as a 16-bit value.
    /// </summary>
    public static byte[] WriteLobbyState(string joinCode, MatchSettings settings, LobbySlotInfo[] slots, bool matchStarted)
    {
        using MemoryStream ms = new MemoryStream(256);
        using BinaryWriter bw = new BinaryWriter(ms);
        bw.Write(MagicHeader);
        bw.Write((byte)NetPacketType.LobbyState); // CMD = Lobby State broadcast
        bw.Write(joinCode ?? string.Empty);
        bw.Write((byte)settings.Mode);
        bw.Write((byte)settings.Difficulty);
        bw.Write(settings.PointsToWin);
        bw.Write(matchStarted);
        // The count goes out as one byte, so only its low 8 bits reach the reader.
        bw.Write((byte)slots.Length);
        foreach (LobbySlotInfo slot in slots)
        {
            WriteSlot(bw, slot);
            bw.Write((short)slot.PingMs);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Asks the host for a seat by index and also carries the requester's current name, skin and
    /// hat.
    /// </summary>
    public static byte[] WriteSlotRequest(int peerId, int requestedSlotIndex, string username, AeroSkinId skin, AeroHatId hat)
    {
        using MemoryStream ms = new MemoryStream(64);
        using BinaryWriter bw = new BinaryWriter(ms);
        bw.Write(MagicHeader);
        bw.Write((byte)NetPacketType.SlotRequest); // CMD = Request Slot Swap/Claim
        bw.Write(peerId);
        bw.Write(requestedSlotIndex);
        bw.Write(SanitizeName(username));
        bw.Write((byte)skin);
        bw.Write((byte)hat);
        return ms.ToArray();
    }

    /// <summary>
    /// Same settings fields as the lobby state, without join code, started flag or per-slot ping.
    /// </summary>
    public static byte[] WriteStartMatch(MatchSettings settings, LobbySlotInfo[] slots)
    {
        using MemoryStream ms = new MemoryStream(192);
        using BinaryWriter bw = new BinaryWriter(ms);
        bw.Write(MagicHeader);
        bw.Write((byte)NetPacketType.StartMatch); // CMD = Start Match
        bw.Write((byte)settings.Mode);
        bw.Write((byte)settings.Difficulty);
        bw.Write(settings.PointsToWin);
        bw.Write((byte)slots.Length);
        foreach (LobbySlotInfo slot in slots)
            WriteSlot(bw, slot);
        return ms.ToArray();
    }

    /// <summary>The slot fields that the lobby state and the start match share, in the readers' order.</summary>
    private static void WriteSlot(BinaryWriter bw, LobbySlotInfo slot)
    {
        bw.Write((byte)slot.SlotIndex);
        bw.Write(slot.IsHumanOccupied);
        bw.Write(slot.PeerId);
        bw.Write(slot.Username ?? string.Empty);
        bw.Write((byte)slot.SkinId);
        bw.Write((byte)slot.HatId);
    }

    /// <summary>
    /// The eight button states are packed into one flags byte, one bit each, in the same order
    /// ReadClientInput unpacks them; for example, Sprint plus HitPressed gives 1 | 16 = 17.
    /// </summary>
    public static byte[] WriteClientInput(int peerId, uint seq, long clientTimestampTicks, in PlayerInput input)
    {
        using MemoryStream ms = new MemoryStream(64);
        using BinaryWriter bw = new BinaryWriter(ms);
        bw.Write(MagicHeader);
        bw.Write((byte)NetPacketType.ClientInput);
        bw.Write(peerId);
        bw.Write(seq);
        bw.Write(clientTimestampTicks);
        bw.Write(input.MoveXZ.X);
        bw.Write(input.MoveXZ.Y);
        byte flags = 0;
        if (input.Sprint) flags |= 1;
        if (input.Strafe) flags |= 2;
        if (input.JumpPressed) flags |= 4;
        if (input.JumpHeld) flags |= 8;
        if (input.HitPressed) flags |= 16;
        if (input.HitHeld) flags |= 32;
        if (input.SetPressed) flags |= 64;
        if (input.DivePressed) flags |= 128;
        bw.Write(flags);
        bw.Write((byte)input.CalloutPressed);
        bw.Write(input.HasExplicitAim);
        bw.Write(input.AimTargetXZ.X);
        bw.Write(input.AimTargetXZ.Y);
        return ms.ToArray();
    }

    /// <summary>
    /// Expects the reader to be positioned just after the header and type byte, so it starts at the
    /// peer id and reads the remaining fields in the writer's order.
    /// </summary>
    public static PlayerInput ReadClientInput(BinaryReader br, out int peerId, out uint seq, out long clientTimestampTicks)
    {
        peerId = br.ReadInt32();
        seq = br.ReadUInt32();
        clientTimestampTicks = br.ReadInt64();
        float mx = br.ReadSingle();
        float mz = br.ReadSingle();
        byte flags = br.ReadByte();
        TeammateCallout callout = (TeammateCallout)br.ReadByte();
        bool hasAim = br.ReadBoolean();
        float ax = br.ReadSingle();
        float az = br.ReadSingle();
        return new PlayerInput
        {
            MoveXZ = new Vector2(mx, mz),
            Sprint = (flags & 1) != 0,
            Strafe = (flags & 2) != 0,
            JumpPressed = (flags & 4) != 0,
            JumpHeld = (flags & 8) != 0,
            HitPressed = (flags & 16) != 0,
            HitHeld = (flags & 32) != 0,
            SetPressed = (flags & 64) != 0,
            DivePressed = (flags & 128) != 0,
            CalloutPressed = callout,
            HasExplicitAim = hasAim,
            AimTargetXZ = new Vector2(ax, az)
        };
    }

    /// <summary>
    /// Serializes the whole visible match: score and phase state, wind, ball, every player and up
    /// to eight recent events. Nullable CalloutTeam and Winner are sent as -1 when empty.
    /// </summary>
    public static byte[] WriteWorldSnapshot(uint seq, VolleyballMatch match, IReadOnlyList<MatchEvent> recentEvents)
    {
        using MemoryStream ms = new MemoryStream(512);
        using BinaryWriter bw = new BinaryWriter(ms);
        bw.Write(MagicHeader);
        bw.Write((byte)NetPacketType.WorldSnapshot); // CMD = World Snapshot
        bw.Write(seq);

        MatchState s = match.State;
        // Scores and rally hits go out as 16-bit values, while indices, phase and touch counts fit
        // in single bytes.
        bw.Write((short)s.HomeScore);
        bw.Write((short)s.AwayScore);
        bw.Write((byte)s.ServingTeam);
        bw.Write((byte)s.HomeServerIndex);
        bw.Write((byte)s.AwayServerIndex);
        bw.Write((byte)s.Phase);
        bw.Write(s.PhaseTimer);
        bw.Write((byte)s.LastTouchTeam);
        bw.Write((sbyte)s.LastTouchPlayerId);
        bw.Write((byte)s.LastHitKind);
        bw.Write((byte)s.TouchesOnSide);
        bw.Write((short)s.RallyHits);
        bw.Write(s.IsServeRally);
        bw.Write(s.ServeCrossedNet);
        bw.Write(s.LastShotSpeedKmh);
        bw.Write(s.ShotSpeedDisplayTimer);
        bw.Write((byte)s.LastDisplayedShotKind);
        bw.Write(s.CalloutTitle ?? string.Empty);
        bw.Write(s.CalloutSub ?? string.Empty);
        bw.Write(s.CalloutTimer);
        bw.Write(s.CalloutTeam.HasValue ? (sbyte)s.CalloutTeam.Value : (sbyte)-1);
        bw.Write(s.Winner.HasValue ? (sbyte)s.Winner.Value : (sbyte)-1);

        // Wind state
        WriteVec3(bw, match.Wind.CurrentWind);

        // Ball state
        Ball b = match.Ball;
        bw.Write(b.IsLive);
        WriteVec3(bw, b.Position);
        WriteVec3(bw, b.Velocity);
        WriteVec3(bw, b.AngularVelocity);
        bw.Write(b.PowerGlow);

        // All players arrays
        bw.Write((byte)match.Players.Count);
        foreach (Player p in match.Players)
        {
            bw.Write((byte)p.Id);
            WriteVec3(bw, p.Position);
            WriteVec3(bw, p.Velocity);
            bw.Write(p.FacingYaw);
            bw.Write(p.IsGrounded);
            bw.Write(p.IsDiving);
            bw.Write(p.Stamina);
            bw.Write(p.ShotCharge);
            bw.Write(p.DiveCooldownTimer);
            bw.Write((byte)p.Pose);
            bw.Write(p.PoseTimer);
            bw.Write(p.CalloutText ?? string.Empty);
            bw.Write(p.CalloutTimer);
        }

        // Recent combat events queue
        int evCount = Math.Min(recentEvents.Count, 8);
        bw.Write((byte)evCount);
        for (int i = 0; i < evCount; i++)
        {
            MatchEvent ev = recentEvents[i];
            bw.Write((byte)ev.Sound);
            WriteVec3(bw, ev.WorldPos);
            bw.Write(ev.Intensity);
            bw.Write(ev.PopupText ?? string.Empty);
            bw.Write((byte)ev.HitKind);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Three floats in X, Y, Z order, the order ReadVec3 expects.
    /// </summary>
    public static void WriteVec3(BinaryWriter bw, Vector3 v)
    {
        bw.Write(v.X);
        bw.Write(v.Y);
        bw.Write(v.Z);
    }

    public static Vector3 ReadVec3(BinaryReader br)
    {
        return new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
    }

    /// <summary>
    /// Null or blank names become "PLAYER"; others are trimmed and cut to 14 characters, so "
    /// BeachSpiker2000 " becomes "BeachSpiker200".
    /// </summary>
    public static string SanitizeName(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "PLAYER";
        string trimmed = raw.Trim();
        return trimmed.Length > 14 ? trimmed.Substring(0, 14) : trimmed;
    }
}

/// <summary>
/// Per-peer record: identity and cosmetics, the endpoints that may be reached, the newest input
/// with its sequence number, and timing values.
/// </summary>
public sealed class ConnectedPeer
{
    public int PeerId;
    public string Username = "PLAYER";
    public AeroSkinId SkinId;
    public AeroHatId HatId;

    public IPEndPoint? DirectUdpEndpoint;
    public IPEndPoint? PublicStunEndpoint;
    public IPEndPoint? LanEndpoint;
    public bool DirectUdpConfirmed;

    public PlayerInput LatestInput;
    /// <summary>
    /// Held apart from LatestInput, which is replaced by each newer input.
    /// </summary>
    public PlayerInput LatchedEdges;
    public uint LatestInputSeq;
    
    public double LastSeenTime;
    /// <summary>
    /// By LobbySlotInfo's seat numbering, slot 2 is the first Away seat.
    /// </summary>
    public int AssignedSlot = 2; // Default lobby slot
    public int PingMs = 24;
}
