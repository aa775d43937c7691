/*
 * Tracks the character's map, instance and coordinates from server location packets, and holds
 * back the admin-level packet from characters without SendAdmin.
 */
using System;
using FilterAPI.Networking;
using FilterZone.ZoneNetworking;

namespace FilterZone.ZoneHandlers
{
    class Zone4Handle
    {
        [ZonePacketHandler(4, 56)]
        public static void HandleCharacterLocation(ZoneClient ClientSocket, Packet ServerPacket)
        {
            ClientSocket.SendPacketClient(ServerPacket);

            // 58 bytes come before the 12-byte map name and the X and Y integers.
            ServerPacket.PacketReader.ReadBytes(58);
            string sMap = ServerPacket.ReadString(12);
            int nX = ServerPacket.PacketReader.ReadInt32(), nY = ServerPacket.PacketReader.ReadInt32();

            ClientSocket.sMap = sMap;
            // InstanceID is the database map string with every occurrence of sMap removed, so a
            // stored name of sMap plus a suffix leaves just the suffix.
            ClientSocket.InstanceID = Program.SQL.GetsMapFromsID(ClientSocket.sID).Replace(ClientSocket.sMap, "");
            ClientSocket.X = nX;
            ClientSocket.Y = nY;
        }

        [ZonePacketHandler(4, 198)]
        public static void HandleAdminLevel(ZoneClient ClientSocket, Packet ServerPacket)
        {
            if (Program.SQL.HasPermission(ClientSocket.nCharNo, "SendAdmin"))
            {
                ClientSocket.SendPacketClient(ServerPacket);
            }
        }
    }
}
