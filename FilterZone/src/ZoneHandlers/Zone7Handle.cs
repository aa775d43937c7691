/*
 * Forwards spawn and drop packets to the client and records each announced map object in
 * ClientSocket.MapObjects, the cache HandleSendTrade searches to find trade targets. Each record
 * first removes any entry with the same MapObjectID, so the cache holds one entry per ID and the
 * latest packet wins. Player spawns are forwarded and recorded only while ShowPlayers is set;
 * otherwise they are dropped entirely. Objects carry a MobID and drops an ItemID, and neither has
 * an sID.
 */
using FilterAPI.Networking;
using FilterZone.ZoneNetworking;

namespace FilterZone.ZoneHandlers
{
    class Zone7Handle
    {
        [ZonePacketHandler(7, 6)]
        public static void HandleSpawnSinglePlayer(ZoneClient ClientSocket, Packet ServerPacket)
        {
            // With ShowPlayers false, neither the client nor the cache sees the player, so trade
            // requests cannot find it.
            if (ClientSocket.ShowPlayers)
            {
                ClientSocket.SendPacketClient(ServerPacket);

                ushort MapObjectID = ServerPacket.PacketReader.ReadUInt16();
                string sID = ServerPacket.ReadString(16);
                ClientSocket.MapObjects.RemoveAll(MOID => MOID.MapObjectID == MapObjectID);
                ClientSocket.MapObjects.Add(new MapObject { MapObjectID = MapObjectID, sID = sID });
            }
        }

        [ZonePacketHandler(7, 7)]
        public static void HandleSpawnMultiPlayer(ZoneClient ClientSocket, Packet ServerPacket)
        {
            if (ClientSocket.ShowPlayers)
            {
                ClientSocket.SendPacketClient(ServerPacket);

                // Each record is a 2-byte ID, a 16-byte name and 129 skipped bytes, 147 bytes in
                // all. An nCount of 0 reads nothing.
                byte nCount = ServerPacket.PacketReader.ReadByte();
                for (int Count = 0; Count < nCount; Count++)
                {
                    ushort MapObjectID = ServerPacket.PacketReader.ReadUInt16();
                    string sID = ServerPacket.ReadString(16);
                    ServerPacket.PacketReader.ReadBytes(129);
                    ClientSocket.MapObjects.RemoveAll(MOID => MOID.MapObjectID == MapObjectID);
                    ClientSocket.MapObjects.Add(new MapObject { MapObjectID = MapObjectID, sID = sID });
                }
            }
        }

        [ZonePacketHandler(7, 8)]
        public static void HandleSpawnSingleObject(ZoneClient ClientSocket, Packet ServerPacket)
        {
            ClientSocket.SendPacketClient(ServerPacket);

            ushort MapObjectID = ServerPacket.PacketReader.ReadUInt16();
            // One byte between the ID and the mob number is skipped, and no position is recorded
            // for a single object.
            ServerPacket.PacketReader.ReadByte();
            ushort nMobID = ServerPacket.PacketReader.ReadUInt16();
            ClientSocket.MapObjects.RemoveAll(MOID => MOID.MapObjectID == MapObjectID);
            ClientSocket.MapObjects.Add(new MapObject { MapObjectID = MapObjectID, MobID = nMobID });
        }

        [ZonePacketHandler(7, 9)]
        public static void HandleSpawnMultiObject(ZoneClient ClientSocket, Packet ServerPacket)
        {
            ClientSocket.SendPacketClient(ServerPacket);

            // Each record is 67 bytes: the ID, one skipped byte, the mob number, X and Y, then 54
            // skipped bytes.
            byte nCount = ServerPacket.PacketReader.ReadByte();
            for (int Count = 0; Count < nCount; Count++)
            {
                ushort MapObjectID = ServerPacket.PacketReader.ReadUInt16();
                ServerPacket.PacketReader.ReadByte();
                ushort nMobID = ServerPacket.PacketReader.ReadUInt16();
                int X = ServerPacket.PacketReader.ReadInt32();
                int Y = ServerPacket.PacketReader.ReadInt32();
                ServerPacket.PacketReader.ReadBytes(54);
                ClientSocket.MapObjects.RemoveAll(MOID => MOID.MapObjectID == MapObjectID);
                ClientSocket.MapObjects.Add(new MapObject { MapObjectID = MapObjectID, MobID = nMobID, X = X, Y = Y });
            }
        }

        [ZonePacketHandler(7, 10)]
        public static void HandleShowDrop(ZoneClient ClientSocket, Packet ServerPacket)
        {
            ClientSocket.SendPacketClient(ServerPacket);

            ushort MapObjectID = ServerPacket.PacketReader.ReadUInt16();
            ushort nItemID = ServerPacket.PacketReader.ReadUInt16();
            // A drop that reuses an ID replaces whatever object was cached under it.
            ClientSocket.MapObjects.RemoveAll(MOID => MOID.MapObjectID == MapObjectID);
            ClientSocket.MapObjects.Add(new MapObject { MapObjectID = MapObjectID, ItemID = nItemID });
        }

        [ZonePacketHandler(7, 11)]
        public static void HandleShowDrops(ZoneClient ClientSocket, Packet ServerPacket)
        {
            ClientSocket.SendPacketClient(ServerPacket);

            // Each drop record is 15 bytes: the ID, the item number and 11 skipped bytes.
            byte nCount = ServerPacket.PacketReader.ReadByte();
            for (int Count = 0; Count < nCount; Count++)
            {
                ushort MapObjectID = ServerPacket.PacketReader.ReadUInt16();
                ushort nItemID = ServerPacket.PacketReader.ReadUInt16();
                ServerPacket.PacketReader.ReadBytes(11);
                ClientSocket.MapObjects.RemoveAll(MOID => MOID.MapObjectID == MapObjectID);
                ClientSocket.MapObjects.Add(new MapObject { MapObjectID = MapObjectID, ItemID = nItemID });
            }
        }
    }
}
