using FilterAPI.Networking;
using FilterZone.ZoneNetworking;

namespace FilterZone.ZoneHandlers
{
    class Zone15Handle
    {
        [ZonePacketHandler(15, 1)]
        public static void HandleQuestion(ZoneClient ClientSocket, Packet ServerPacket)
        {
            // A new question clears MP, so a later response is only redirected when MP was set
            // after this point.
            ClientSocket.SendPacketClient(ServerPacket);

            ClientSocket.MP = null;
        }

        [ZonePacketHandler(15, 2)]
        public static void HandleResponse(ZoneClient ClientSocket, Packet ClientPacket)
        {
            // Without MP the response is not a map-link choice and goes to the server unchanged.
            if (ClientSocket.MP == null)
            {
                ClientSocket.SendPacketServer(ClientPacket);

                return;
            }

            ushort nSelected = 0xFFFF;

            // Choices 0 to 2 pick one of MP's three destinations. Any other byte is dropped and
            // forwarded nowhere.
            switch (nSelected = ClientPacket.PacketReader.ReadByte())
            {
                case 0:
                    Command.Linkto(ClientSocket, ClientSocket.MP.Map1Index, ClientSocket.MP.Map1X, ClientSocket.MP.Map1Y);
                    break;

                case 1:
                    Command.Linkto(ClientSocket, ClientSocket.MP.Map2Index, ClientSocket.MP.Map2X, ClientSocket.MP.Map2Y);
                    break;

                case 2:
                    Command.Linkto(ClientSocket, ClientSocket.MP.Map3Index, ClientSocket.MP.Map3X, ClientSocket.MP.Map3Y);
                    break;
            }
        }

        [ZonePacketHandler(15, 8)]
        public static void HandleStorageOpened(ZoneClient ClientSocket, Packet ServerPacket)
        {
            // Without CanStorage the NPC window is closed and the storage contents are withheld.
            if (!Program.SQL.HasPermission(ClientSocket.nCharNo, "CanStorage"))
            {
                GlobalPacket.SendCloseNPCWindow(ClientSocket);
                GlobalPacket.SendShoutMessageServer(ClientSocket, "Server", "Sorry \"{0}\", you are not allowed to open your storage.", ClientSocket.sID);
            }
            else
            {
                ClientSocket.SendPacketClient(ServerPacket);
            }
        }
    }
}
