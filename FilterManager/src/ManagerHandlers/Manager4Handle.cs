/*
 * Records which character a client selects. It also rewrites the zone address the server returns,
 * so the client gets the configured transfer IP together with the server's port.
 */
using FilterAPI.Networking;

namespace FilterManager.ManagerHandlers
{
    internal class Manager4Handle
    {
        [ManagerPacketHandler(0x04, 0x01)]
        public static void HandleCharacterSelect(ManagerNetworking.ManagerClient ClientSocket, Packet ClientPacket)
        { 
            byte Slot = 0xFF;
            // Slot 0xFF or any slot above 4 disconnects the client. Slots 0 to 4 are looked up by
            // nUserNo to set sID and nCharNo before the packet is forwarded.
            if ((Slot = ClientPacket.PacketReader.ReadByte()) != 0xFF)
            {
                if (Slot > 4)
                {
                    ClientSocket.Dispose();

                    return;
                }

                string sID = Program.SQL.GetsIDFromnUserNoAndnSlotNo(ClientSocket.nUserNo, Slot);

                ClientSocket.nCharNo = Program.SQL.GetnCharNoFromsID(sID);
                ClientSocket.sID = sID;

                ClientSocket.SendPacketServer(ClientPacket);
            }
            else
            {
                ClientSocket.Dispose();

                return;
            }
        }

        [ManagerPacketHandler(0x04, 0x03)]
        public static void HandleZoneIP(ManagerNetworking.ManagerClient ClientSocket, Packet ServerPacket)
        {
            // The server's 16-byte IP is read only to move past it; only the port is kept.
            string _ = ServerPacket.ReadString(16);
            ushort ZonePort = ServerPacket.PacketReader.ReadUInt16();

            using (Packet ClientPacket = new Packet(0x04, 0x03))
            {
                // The IP is written as a fixed 16-byte field, the same layout as the one read from
                // the server.
                ClientPacket.WriteString(Program.Auth.ConfigValues["ManagerTransferIP"], 16);
                ClientPacket.PacketWriter.Write(ZonePort);

                ClientSocket.SendPacketClient(ClientPacket);
            }
        }
    }
}
