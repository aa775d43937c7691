/*
 * Forwards the server's guild-storage-opened notice only to characters holding CanGuildStorage.
 * Others get the storage closed and a refusal message instead.
 */
using FilterAPI.Networking;
using FilterZone.ZoneNetworking;

namespace FilterZone.ZoneHandlers
{
    class Zone38Handle
    {
        [ZonePacketHandler(38, 110)]
        public static void HandleGuildStorageOpened(ZoneClient ClientSocket, Packet ServerPacket)
        {
            // The check runs on the server's reply, so the packet is held back rather than the
            // request being blocked.
            if (!Program.SQL.HasPermission(ClientSocket.nCharNo, "CanGuildStorage"))
            {
                GlobalPacket.SendCloseGuildStorage(ClientSocket);
                GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "Sorry \"{0}\", you are not allowed to open your guild's storage.", ClientSocket.sID);
            }
            else
            {
                ClientSocket.SendPacketClient(ServerPacket);
            }
        }
    }
}
