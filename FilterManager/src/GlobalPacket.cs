using FilterAPI.Networking;

using FilterManager.ManagerNetworking;

namespace FilterManager
{
    /// <summary>
    /// Packets the filter makes up for the game client.
    /// </summary>
    class GlobalPacket
    {
        /// <summary>
        /// A whisper from Sender (0x08 0x0D, the reply type of the whisper request 0x08 0x0C).
        /// </summary>
        public static void SendWhisperMessageFromServer(ManagerClient ClientSocket, string Sender, string Message, params object[] Args)
        {
            string Msg = string.Format(Message, Args);
            using (Packet ChatPacket = new Packet(0x08, 0x0D))
            {
                ChatPacket.WriteString(Sender, 16);
                ChatPacket.PacketWriter.Write((byte)0x00);
                ChatPacket.PacketWriter.Write(Msg);
                ClientSocket.SendPacketClient(ChatPacket);
            }
        }

        /// <summary>
        /// A world message (0x08 0x11, the server's message packet FilterZone reads).
        /// </summary>
        public static void SendWorldMessageClient(ManagerClient ClientSocket, string Message)
        {
            using (Packet ChatPacket = new Packet(0x08, 0x11))
            {
                ChatPacket.PacketWriter.Write(Message);
                ClientSocket.SendPacketClient(ChatPacket);
            }
        }

        /// <summary>
        /// Refuses a character creation (0x05 0x04, the failure reply of the request 0x05 0x01;
        /// 0x05 0x06 is the success) with the reason "name taken".
        /// </summary>
        public static void SendCharacterNameTaken(ManagerClient ClientSocket)
        {
            using (Packet CreatePacket = new Packet(0x05, 0x04))
            {
                CreatePacket.PacketWriter.Write((ushort)0x0001);
                ClientSocket.SendPacketClient(CreatePacket);
            }
        }
    }
}
