/*
 * Sets SCrypto on the connection from this packet's 16-bit value and Program.Auth, then calls
 * SendCrypto.
 */
using FilterAPI;
using FilterAPI.Networking;
using System.Timers;
using FilterZone.ZoneNetworking;

namespace FilterZone.ZoneHandlers
{
    class Zone2Handle
    {
        [ZonePacketHandler(2, 7)]
        public static void HandleSetXor(ZoneClient ClientSocket, Packet ServerPacket)
        {
            ClientSocket.SCrypto = new FiestaCrypto(Program.Auth, ServerPacket.PacketReader.ReadInt16(), false);
            ClientSocket.SendCrypto();
        }
    }
}
