/*
 * Stores the user number that the local connection sends for a transfer key, so that
 * Manager3Handle.HandleTransferKey can later find it by that key.
 */
using FilterManager.LocalNetworking;
using FilterAPI.Networking;

namespace FilterManager.LocalHandlers
{
    internal class Local3Handle
    {
        [LocalPacketHandler(0x03, 0x03)]
        public static void HandleTransferKey(LocalClient ClientSocket, Packet ClientPacket)
        {
            // The fields are read in the order the sender wrote them: the user number, then the
            // key.
            int nUserNo = ClientPacket.PacketReader.ReadInt32();
            string TransferKey = ClientPacket.PacketReader.ReadString();

            Program.GrabbednUserNos.Add(TransferKey, nUserNo);
        }
    }
}
