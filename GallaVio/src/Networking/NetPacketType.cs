/*
 * Byte-sized packet tags numbered from 1, so a zero byte matches no packet type.
 */
namespace GallaVio.Networking;

public enum NetPacketType : byte
{
    HelloJoin = 1,
    HostWelcome = 2,
    HolePunch = 3,
    LobbyState = 4,
    SlotRequest = 5,
    StartMatch = 6,
    ClientInput = 7,
    WorldSnapshot = 8,
    Leave = 9,
}
