using System.Collections.Generic;

using FilterAPI;
using FilterAPI.Networking;

using FilterZone.ZoneNetworking;

namespace FilterZone
{
    /// <summary>
    /// Packets the filter makes itself: to the client, or to the server as the player (…Client).
    /// </summary>
    partial class GlobalPacket
    {
        /// <summary>
        /// The screen colour (6/14) for day and night.
        /// </summary>
        public static void SendRGB(ZoneClient ClientSocket, byte R, byte G, byte B)
        {
            using (Packet RGBPacket = new Packet(0x06, 0x0E))
            {
                RGBPacket.PacketWriter.Write(R);
                RGBPacket.PacketWriter.Write(G);
                RGBPacket.PacketWriter.Write(B);
                ClientSocket.SendPacketClient(RGBPacket);
            }
        }

        /// <summary>
        /// Closes the guild storage window (38/111) that the refused 38/110 would have opened.
        /// </summary>
        public static void SendCloseGuildStorage(ZoneClient ClientSocket)
        {
            using (Packet ClosePacket = new Packet(0x26, 0x6F))
            {
                ClientSocket.SendPacketClient(ClosePacket);
            }
        }

        /// <summary>
        /// Closes the NPC window (15/12), e.g. the storage that the refused 15/8 would have filled.
        /// </summary>
        public static void SendCloseNPCWindow(ZoneClient ClientSocket)
        {
            using (Packet ClosePacket = new Packet(0x0F, 0x0C))
            {
                ClientSocket.SendPacketClient(ClosePacket);
            }
        }

        /// <summary>
        /// A normal chat line (8/1) sent to the server as the player: join commands and the game
        /// commands of Command.
        /// </summary>
        public static void SendNormalMessageClient(ZoneClient ClientSocket, string Message)
        {
            using (Packet ChatPacket = new Packet(0x08, 0x01))
            {
                ChatPacket.PacketWriter.Write(Message);
                ClientSocket.SendPacketServer(ChatPacket);
            }
        }

        /// <summary>
        /// Rejects the pending trade request (19/3) as the player; the server answers with 19/4.
        /// </summary>
        public static void SendRejectTrade(ZoneClient ClientSocket)
        {
            using (Packet RejectPacket = new Packet(0x13, 0x03))
            {
                RejectPacket.PacketWriter.Write(ClientSocket.TradeMapObjectID);
                ClientSocket.SendPacketServer(RejectPacket);
            }
        }

        /// <summary>
        /// Closes the open trade (19/10) as the player; the server answers with 19/11 and 19/12.
        /// </summary>
        public static void SendCloseTrade(ZoneClient ClientSocket)
        {
            using (Packet ClosePacket = new Packet(0x13, 0x0A))
            {
                ClientSocket.SendPacketServer(ClosePacket);
            }
        }

        /// <summary>
        /// A question (15/1) with up to three answers; the client replies with 15/2 and the index
        /// of the answer chosen.
        /// </summary>
        public static void SendQuestion(ZoneClient ClientSocket, string Question, List<string> Answers)
        {
            using (Packet QuestionPacket = new Packet(0x0F, 0x01))
            {
                QuestionPacket.WriteString(Question, 128);
                QuestionPacket.PacketWriter.Write((byte)Answers.Count);
                for (byte Index = 0; Index < Answers.Count; Index++)
                {
                    QuestionPacket.PacketWriter.Write(Index);
                    QuestionPacket.WriteString(Answers[Index], 32);
                }
                ClientSocket.SendPacketClient(QuestionPacket);
            }
        }

        /// <summary>
        /// Stops the player's walk (8/24) where the filter last saw them.
        /// </summary>
        public static void SendCannotWalkHere(ZoneClient ClientSocket, int X, int Y)
        {
            using (Packet StopPacket = new Packet(0x08, 0x18))
            {
                StopPacket.PacketWriter.Write(X);
                StopPacket.PacketWriter.Write(Y);
                ClientSocket.SendPacketClient(StopPacket);
            }
        }

        /// <summary>
        /// The vendor-open reply (26/2) with the "too near an NPC" result instead of 0xA41.
        /// </summary>
        public static void SendNearNPCVendor(ZoneClient ClientSocket)
        {
            using (Packet VendorPacket = new Packet(0x1A, 0x02))
            {
                VendorPacket.PacketWriter.Write((ushort)0xA43);
                ClientSocket.SendPacketClient(VendorPacket);
            }
        }
    }
}
