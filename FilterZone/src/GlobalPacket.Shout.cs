/*
 * Builds a chat packet of header 0x08 and type 0x1F from a formatted message and sends it to the
 * game client, so the filter can speak to the player under any sender name.
 */
using FilterAPI;
using FilterAPI.Networking;

using FilterZone.ZoneNetworking;

namespace FilterZone
{
    partial class GlobalPacket
    {
        public static void SendShoutMessageServer(ZoneClient ClientSocket, string sID, string Message, params object[] Args)
        {
            string Msg = string.Format(Message, Args);
            using (Packet ChatPacket = new Packet(0x08, 0x1F))
            {
                ChatPacket.WriteString(sID, 16);
                ChatPacket.PacketWriter.Write((byte)0x00);
                ChatPacket.PacketWriter.Write(Msg);
                ClientSocket.SendPacketClient(ChatPacket);
            }
        }
    }
}
