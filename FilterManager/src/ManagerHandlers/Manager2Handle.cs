/*
 * Replaces the client's SCrypto with a FiestaCrypto built from the 16-bit value the server sent,
 * then calls SendCrypto.
 */
using FilterAPI.Networking;
using FilterAPI.Networking.ServerData.Conversion;

namespace FilterManager.ManagerHandlers
{
    internal class Manager2Handle
    {
        [ManagerPacketHandler(0x02, 0x07)]
        public static void HandleSetXor(ManagerNetworking.ManagerClient ClientSocket, Packet ServerPacket)
        {
            ClientSocket.SCrypto = new FiestaCrypto(Program.Auth, ServerPacket.PacketReader.ReadInt16(), false);

            ClientSocket.SendCrypto();
        }
    }
}
