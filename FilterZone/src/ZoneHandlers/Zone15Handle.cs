using FilterAPI.Networking;
using FilterZone.ZoneNetworking;

namespace FilterZone.ZoneHandlers
{
    class Zone15Handle
    {
        [ZonePacketHandler(15, 1)]
        public static void HandleQuestion(ZoneClient ClientSocket, Packet ServerPacket)
        {
            // A new question clears Portal, so a later response is only redirected when Portal was
            // set after this point.
            ClientSocket.SendPacketClient(ServerPacket);

            ClientSocket.Portal = null;
        }

        [ZonePacketHandler(15, 2)]
        public static void HandleResponse(ZoneClient ClientSocket, Packet ClientPacket)
        {
            // Without Portal the response is not a map-link choice and goes to the server unchanged.
            if (ClientSocket.Portal == null)
            {
                ClientSocket.SendPacketServer(ClientPacket);

                return;
            }

            // Choices 0 to 2 pick one of Portal's three destinations. Any other byte is dropped and
            // forwarded nowhere.
            switch (ClientPacket.PacketReader.ReadByte())
            {
                case 0:
                    Command.Linkto(ClientSocket, ClientSocket.Portal.Map1Index, ClientSocket.Portal.Map1X, ClientSocket.Portal.Map1Y);
                    break;

                case 1:
                    Command.Linkto(ClientSocket, ClientSocket.Portal.Map2Index, ClientSocket.Portal.Map2X, ClientSocket.Portal.Map2Y);
                    break;

                case 2:
                    Command.Linkto(ClientSocket, ClientSocket.Portal.Map3Index, ClientSocket.Portal.Map3X, ClientSocket.Portal.Map3Y);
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
